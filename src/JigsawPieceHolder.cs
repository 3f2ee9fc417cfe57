/*
 * Groups the JigsawPiece children that move as one unit and keeps cached arrays of them and their
 * definitions. It also owns the writable overlap mask that grows as other holders merge in.
 * Refresh rebuilds the caches and must follow any change of children. Merging reparents the
 * incoming pieces and gives both overlap masks to the overlap renderer. After 0.8 s it writes
 * their combined alpha into the composite mask.
 */
using CMS;
using System.Collections;
using UnityEngine;

public class JigsawPieceHolder : MonoBehaviour
{
    private JigsawPieceDefinition[] _jigsawPieceDefinitions;
    private JigsawPiece[] _jigsawPieces;
    private Texture2D _compositeOverlapMask;

    [SerializeField]
    private OverlapJigsawPiece OverlapJigsawPiece;

    public void Refresh()
    {
        _jigsawPieces = GetComponentsInChildren<JigsawPiece>();
        // The definitions array follows the child order, one entry per piece.
        _jigsawPieceDefinitions = new JigsawPieceDefinition[_jigsawPieces.Length];
        for (int i = 0; i < _jigsawPieces.Length; i++)
        {
            _jigsawPieceDefinitions[i] = _jigsawPieces[i].GetJigsawPieceDefinition();
        }
    }

    public void SetPieceSelected()
    {
        foreach (JigsawPiece piece in _jigsawPieces)
        {
            piece.SetToSelected();
        }
    }

    public void SetPieceUnselected()
    {
        foreach (JigsawPiece piece in _jigsawPieces)
        {
            piece.SetToUnselected();
        }
    }

    public void InitOverlapTexture(Texture2D overlapTexture)
    {
        _compositeOverlapMask = overlapTexture;
    }

    public void SetTargetTexture(Texture2D renderTexture)
    {
        OverlapJigsawPiece.SetTargetTexture(renderTexture);
    }

    public Texture2D GetOverlapMask()
    {
        return _compositeOverlapMask;
    }

    public JigsawPieceDefinition[] GetJigsawPieceDefinitions()
    {
        return _jigsawPieceDefinitions;
    }

    public void ConsumeChildPieces(JigsawPiece[] childPieces, Texture2D childOverlapMask)
    {
        OverlapJigsawPiece.SetAlphaMasks(_compositeOverlapMask, childOverlapMask);

        foreach (JigsawPiece piece in childPieces)
        {
            // Every piece spans the whole picture, so placing it at the holder origin with the
            // holder's rotation lines its art up with the pieces already there.
            piece.transform.parent = transform;
            piece.transform.localPosition = Vector3.zero;
            piece.transform.rotation = transform.rotation;
        }

        // The coroutine runs on this holder, so it outlives the dragged holder that is destroyed
        // after the merge.
        StartCoroutine(CombineMasksAfterDelay(childOverlapMask));
    }

    IEnumerator CombineMasksAfterDelay(Texture2D mask)
    {
        yield return new WaitForSeconds(0.8f);
        CombineMaskTextures(mask);
    }

    /// <summary>
    /// Alpha is the per-pixel maximum: 0 and 255 give 255, 120 and 80 give 120. The RGB bytes are
    /// set to 1. Both masks must be the same size, because the old composite is read at the same
    /// index.
    /// </summary>
    private void CombineMaskTextures(Texture2D maskTexture)
    {
        Color32[] maskTexturePixels = maskTexture.GetPixels32();
        Color32[] oldCompositeMaskTexturePixels = _compositeOverlapMask.GetPixels32();
        Color32[] newCompositeMaskTexturePixels = new Color32[maskTexturePixels.Length];

        for (int i = 0; i < maskTexturePixels.Length; i++)
        {
            newCompositeMaskTexturePixels[i] = new Color32(1, 1, 1, System.Math.Max(maskTexturePixels[i].a, oldCompositeMaskTexturePixels[i].a));
        }

        _compositeOverlapMask.SetPixels32(newCompositeMaskTexturePixels);
        _compositeOverlapMask.Apply();

        newCompositeMaskTexturePixels = null;
    }
}
