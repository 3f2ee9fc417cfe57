/*
 * Draws one piece as a quad textured with the full picture and cut out by its alpha mask, with a
 * shadow child that uses the same textures. It keeps the piece definition and mask for hit tests
 * and connection checks, and shifts the piece and shadow to show selection. Init must run first,
 * since the other methods use the mask, definition and saved shadow offset.
 */
using CMS;
using Rennelor;
using UnityEngine;

public class JigsawPiece : MonoBehaviour
{
    [SerializeField]
    GameObject PuzzleShadow;

    private JigsawPieceDefinition   _jigsawPieceDefinition;
    private Texture2D               _alphaMask;
    private Rect                    _activeArea;
    private Vector3                 _pieceShadowOffset;

    public void Init(Texture2D targetTexture, Texture2D alphaMask, JigsawPieceDefinition jigsawPieceDefinition, Rect activeArea)
    {
        GetComponent<MeshRenderer>().material.SetTexture("_MainTex", targetTexture);
        GetComponent<MeshRenderer>().material.SetTexture("_AlphaTex", alphaMask);
        PuzzleShadow.GetComponent<MeshRenderer>().material.SetTexture("_MainTex", targetTexture);
        PuzzleShadow.GetComponent<MeshRenderer>().material.SetTexture("_AlphaTex", alphaMask);

        _alphaMask = alphaMask;
        _jigsawPieceDefinition = jigsawPieceDefinition;
        _activeArea = activeArea;
        _pieceShadowOffset = PuzzleShadow.transform.localPosition;
        // 0.01 units per texture pixel makes a 1024x768 picture a 10.24 by 7.68 quad, and the mask
        // chooses which part shows.
        transform.localScale = new Vector3(targetTexture.width * 0.01f, targetTexture.height * 0.01f, 1f);
        PuzzleShadow.transform.localScale = Vector3.one;
    }

    public void SetToSelected()
    {
        // The piece moves to (-0.05, 0.05, -0.05z) and the shadow the opposite way by 0.3 of that,
        // (0.015, -0.015) plus its rest offset.
        transform.localPosition = -0.05f * new Vector3(1f, -1f, transform.localPosition.z);
        PuzzleShadow.transform.localPosition = -0.3f * transform.localPosition + _pieceShadowOffset;
    }

    public void SetToUnselected()
    {
        transform.localPosition = Vector3.zero;
        PuzzleShadow.transform.localPosition = _pieceShadowOffset;
    }

    public Rect GetActiveArea()
    {
        return _activeArea;
    }

    public JigsawPieceDefinition GetJigsawPieceDefinition()
    {
        return _jigsawPieceDefinition;
    }

    public bool AlphaMaskHitTest(float xFraction, float yFraction)
    {
        // With a bounding-box hit area, any point the collider ray reached counts as a hit.
        if ( _jigsawPieceDefinition.UseBoundingBoxHitArea )
        {
            return true;
        }
        // The fractions are the UV position on the full-picture mask, and alpha above 0.5 counts
        // as part of the piece.
        return _alphaMask.GetPixelBilinear( xFraction, yFraction ).a > 0.5f;
    }

    public Vector3 GetWorldPositionOfColliderCenter()
    {
        BoxCollider boxCollider = GetComponent<BoxCollider>();
        // The collider centre is in unscaled local units, so it is scaled by the quad's size, then
        // rotated and added to the position. Z is dropped.
        return transform.position + transform.rotation * new Vector3(boxCollider.center.x * gameObject.transform.localScale.x, boxCollider.center.y * gameObject.transform.localScale.y);
    }

    public Vector3 GetLocalPositionOfColliderCenter()
    {
        BoxCollider boxCollider = GetComponent<BoxCollider>();
        Vector3 offset = boxCollider.center;
        return new Vector3(offset.x * gameObject.transform.localScale.x, boxCollider.center.y * gameObject.transform.localScale.y);
    }
}
