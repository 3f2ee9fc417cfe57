/*
 * Builds a jigsaw from a source picture and per-piece mask textures, then runs the drag-and-merge
 * play on it. Init spawns one holder prefab per piece definition, scatters the holders with random
 * rotation and offset, and stacks them in z. Once the gesture events are subscribed, a press
 * raycasts and picks the topmost holder whose alpha mask covers the point. Drags move that holder,
 * and a release merges it into the first connectable holder lying within the snap distance.
 * _jigsawPieceHolders is both the set of live holders and the draw order, and Init must run before
 * the handlers, which read it and _jigsawTexture.
 */
using System;
using System.Collections.Generic;
using CMS;
using Rennelor;
using Rennelor.Tools.Extensions;
using UnityEngine;

public partial class JigsawGenerator : MonoBehaviour
{
    [SerializeField]
    private GameObject      _jigsawPieceHolderPrefab;

    /// <summary>
    /// Full source picture; its width and height also turn hit offsets into mask UV fractions in
    /// OnMouseDown.
    /// </summary>
    private Texture2D       _jigsawTexture;

    /// <summary>
    /// Holder picked by the last successful press; while it is null, OnDrag and OnDragEnd leave
    /// everything alone.
    /// </summary>
    private JigsawPieceHolder       _draggingPiece;
    /// <summary>
    /// Live holders in draw order, last on top: OrderPieces gives index i the z value -0.1 * i.
    /// Merged-away holders are removed from it.
    /// </summary>
    private List<JigsawPieceHolder> _jigsawPieceHolders;
    /// <summary>
    /// Holder position and world hit point at press time; OnDrag adds the finger's world movement
    /// since the press to this position, so the grab offset is kept.
    /// </summary>
    private Vector3                 _initialPiecePosition;
    private Vector3                 _initialMousePosition;
    private Action                  _jigsawCompleteCallback;
    private Action                  _jigsawAnimationOverCallback;
    /// <summary>
    /// Snap distance in hundredths of a world unit; ArePiecesTouching divides it by 100, so 30
    /// means 0.3 units.
    /// </summary>
    private float _autofitTolerance;
    private bool  _isGameOver;
    /// <summary>
    /// Piece count at start; a holder whose child pieces reach this count holds the whole picture.
    /// </summary>
    private int   _noPieces;
    /// <summary>
    /// When true, the press, drag and release handlers return at once, so a drag in progress stays
    /// set until a release after unpausing.
    /// </summary>
    private bool  _isPaused = false;

    [SerializeField]
    private GameObject JigsawConnectParticleEffect;
    [SerializeField]
    private GameObject _jigsawCompleteParticleEffect;

    AudioClip _connectionSFX;

    public void Init(JigsawSceneDefinition jigsawSceneDefinition, JigsawSceneSettings jigsawSceneSettings, JigsawSceneOptions.JigsawOrientation jigsawOrientation, JigsawTextures jigsawTextures, Action jigsawCompleteCallback, Action jigsawAnimationOverCallback)
    {
        _jigsawTexture = jigsawTextures.Source;

        JigsawMask jigsawMask = jigsawSceneDefinition.JigsawMask;
        JigsawPieceDefinition[] jigsawPieceDefinitions = jigsawMask.MaskPieces;

        _jigsawCompleteCallback = jigsawCompleteCallback;
        _jigsawAnimationOverCallback = jigsawAnimationOverCallback;
        _autofitTolerance = jigsawSceneSettings.AutofitTolerance;

        _connectionSFX = (AudioClip)Resources.Load("sfx_projectunicorn_fragments_join_together");

        _jigsawPieceHolders = new List<JigsawPieceHolder>();
        _noPieces = jigsawPieceDefinitions.Length;

        // Masks and OverlapMasks are read at the same index as MaskPieces, so each must have at
        // least as many entries as there are definitions.
        for (int j = 0; j < jigsawPieceDefinitions.Length; j++)
        {
            JigsawPieceDefinition jpd = jigsawPieceDefinitions[j];
            Texture2D mask = jigsawTextures.Masks[j];
            Texture2D overlapMask = jigsawTextures.OverlapMasks[j];
            // Each holder gets its own copy because JigsawPieceHolder writes merged alpha into
            // this texture, and that must not change jigsawTextures.OverlapMasks[j].
            Texture2D copy = new Texture2D(overlapMask.width, overlapMask.height);
            copy.SetPixels32(overlapMask.GetPixels32());
            copy.Apply();

            GameObject go = (GameObject)Instantiate(_jigsawPieceHolderPrefab, Vector3.zero, Quaternion.identity);
            JigsawPieceHolder jigsawPieceHolder = go.GetComponent<JigsawPieceHolder>();
            JigsawPiece jigsawPiece = go.GetComponentInChildren<JigsawPiece>();
            go.name = jpd.MaskPiece.Id;
            go.transform.parent = transform;
            Rect jigsawPieceAreaRect = new Rect();
            // The collider is fitted to the bounds returned for the mask's non-transparent area,
            // and the same call fills the rect handed to the piece.
            Bounds jigsawPieceBound = GetNonTransparentBounds(mask, ref jigsawPieceAreaRect);
            BoxCollider boxCollider = go.GetComponentInChildren<BoxCollider>();
            boxCollider.center = jigsawPieceBound.center;
            boxCollider.size = jigsawPieceBound.size;
            jigsawPiece.Init(_jigsawTexture, mask, jpd, jigsawPieceAreaRect);

            float rotation = 0f;
            if (jigsawOrientation == JigsawSceneOptions.JigsawOrientation.UpsideDown)
            {
                rotation = 180f;
            }
            // Rotation is uniform in [-R/2, R/2) around 0, or around 180 for upside-down; R = 20
            // gives -10 to 10 degrees, or 170 to 190.
            jigsawPieceHolder.transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.value * jigsawSceneSettings.RandomPieceRotation - jigsawSceneSettings.RandomPieceRotation / 2f + rotation);
            // Rotation is set first because the collider-centre position depends on it; moving the
            // holder to its negation puts the piece's visible centre at the origin.
            jigsawPieceHolder.transform.position = -jigsawPiece.GetWorldPositionOfColliderCenter();
            // Each axis adds a value in [-X/200, X/200); X = 100 gives up to half a unit either
            // way.
            jigsawPieceHolder.transform.localPosition += new Vector3(UnityEngine.Random.value * jigsawSceneSettings.RandomPieceOffsetX / 100f - jigsawSceneSettings.RandomPieceOffsetX / 200f, UnityEngine.Random.value * jigsawSceneSettings.RandomPieceOffsetY / 100f - jigsawSceneSettings.RandomPieceOffsetY / 200f);

            _jigsawPieceHolders.Add(jigsawPieceHolder);
            // Refresh runs after setup so the holder's cached pieces and definitions exist before
            // selection or CheckForFit read them.
            jigsawPieceHolder.InitOverlapTexture(copy);
            jigsawPieceHolder.SetTargetTexture(_jigsawTexture);
            jigsawPieceHolder.Refresh();
        }
        OrderPieces();
    }

    /// <summary>
    /// A mouse button or a touch both count as a press. Releases go through OnMouseUp to OnDragEnd.
    /// </summary>
    public void SubscribeToGestureEvents()
    {
        IT_Gesture.onDraggingStartE += OnDragStart;
        IT_Gesture.onDraggingE += OnDrag;
        IT_Gesture.onDraggingEndE += OnDragEnd;
        IT_Gesture.onMouse1DownE += OnMouseDown;
        IT_Gesture.onTouchDownPosE += OnMouseDown;
        IT_Gesture.onMouse1UpE += OnMouseUp;
        IT_Gesture.onTouchUpPosE += OnMouseUp;
    }

    public void UnsubscribeFromGestureEvents()
    {
        IT_Gesture.onDraggingStartE -= OnDragStart;
        IT_Gesture.onDraggingE -= OnDrag;
        IT_Gesture.onDraggingEndE -= OnDragEnd;
        IT_Gesture.onMouse1DownE -= OnMouseDown;
        IT_Gesture.onTouchDownPosE -= OnMouseDown;
        IT_Gesture.onMouse1UpE -= OnMouseUp;
        IT_Gesture.onTouchUpPosE -= OnMouseUp;
    }

    #region Gestures
    private void OnMouseUp(Vector2 mousePosition)
    {
        OnDragEnd();
    }

    private void OnMouseDown (Vector2 mouseDownPosition)
    {
        if (_isPaused)
        {
            return;
        }

        var cam = Rennelor.MonoBehaviourSingleton<GUICamera>.Instance.GetCamera();
        var ray = cam.ScreenPointToRay(mouseDownPosition);
        // Hits are sorted by z ascending, and OrderPieces gives upper holders more negative z, so
        // the topmost holder is tested first. Hits without a JigsawPieceHolder are skipped.
        RaycastHit[] raycastHits = Physics.RaycastAll(ray, 60);

        Array.Sort(raycastHits, delegate (RaycastHit a, RaycastHit b)
        {
            Vector3 posA = a.transform.position;
            if (posA.z < b.transform.position.z)
            {
                return -1;
            }
            return 1;
        });

        foreach (RaycastHit raycastHit in raycastHits)
        {
            GameObject pieceHit = raycastHit.transform.gameObject;
            JigsawPieceHolder jigsawPiece = pieceHit.GetComponent<JigsawPieceHolder>();

            if (jigsawPiece != null)
            {
                // The hit offset is taken from the holder and unrotated into its frame. Pieces are
                // 0.01 units per pixel and centred on the holder, so offset * 100 / size + 0.5
                // gives a UV fraction; width 800 and x offset 2 give 0.75.
                Vector2 normHit = raycastHit.point - pieceHit.transform.gameObject.transform.position;
                normHit = (Vector2)(Quaternion.Inverse(pieceHit.transform.gameObject.transform.rotation) * normHit);

                var xFraction = (normHit.x * 100f / _jigsawTexture.width) + 0.5f;
                var yFraction = (normHit.y * 100f / _jigsawTexture.height) + 0.5f;

                JigsawPiece[] jigsawPieces = jigsawPiece.GetComponentsInChildren<JigsawPiece>();
                foreach (JigsawPiece distObject in jigsawPieces)
                {
                    // The first child piece whose mask covers the point starts the drag. The
                    // holder is lifted to the top, and the press ends here even if lower holders
                    // were also hit.
                    if (distObject.AlphaMaskHitTest(xFraction, yFraction))
                    {
                        _draggingPiece = jigsawPiece;
                        _draggingPiece.SetPieceSelected();
                        _initialPiecePosition = pieceHit.transform.gameObject.transform.position;
                        _initialMousePosition = raycastHit.point;
                        SetPieceToTop(jigsawPiece);
                        return;
                    }
                }
            }
        }
    }
        
    /// <summary>
    /// The start of a drag already moves the piece, so it follows the finger with no lag.
    /// </summary>
    private void OnDragStart(DragInfo dragStartInfo)
    {
        OnDrag(dragStartInfo);
    }

    private void OnDrag(DragInfo dragInfo)
    {
        if (_isPaused)
        {
            return;
        }

        if (_draggingPiece != null && !_isGameOver)
        {
            // Within 10% of any screen edge that axis stays where it is; on a 1000-pixel-wide
            // screen x freezes below 100 or above 900. The piece's own z is kept, so drag never
            // changes its stacking.
            var edge = Screen.width * 0.1f;
            var xEdge = dragInfo.pos.x < edge || dragInfo.pos.x > (Screen.width - edge);
            var yEdge = dragInfo.pos.y < Screen.height * 0.1f || dragInfo.pos.y > (Screen.height * 0.9f);

            Vector3 draggingFingerPosition = Rennelor.MonoBehaviourSingleton<GUICamera>.Instance.GetCamera().ScreenToWorldPoint(dragInfo.pos) - _initialMousePosition + _initialPiecePosition;
            Vector3 draggingEndPosition = new Vector3(draggingFingerPosition.x, draggingFingerPosition.y, _draggingPiece.gameObject.transform.position.z);

            Vector3 draggingStartPosition = _draggingPiece.gameObject.transform.position;
            if (xEdge)
            {
                draggingEndPosition = draggingEndPosition.WithX(draggingStartPosition.x);
            }
            if (yEdge)
            {
                draggingEndPosition = draggingEndPosition.WithY(draggingStartPosition.y);
            }

            _draggingPiece.gameObject.transform.position = draggingEndPosition;
        }
    }

    /// <summary>
    /// The argument defaults to null so OnMouseUp can end a drag with no drag data.
    /// </summary>
    private void OnDragEnd(DragInfo dragEndInfo = null)
    {
        if (_isPaused)
        {
            return;
        }

        if (_draggingPiece != null)
        {
            // CheckForFit may destroy the holder, but Unity destroys objects at frame end, so
            // unselecting it straight after still works.
            CheckForFit(_draggingPiece);
            _draggingPiece.SetPieceUnselected();
            _draggingPiece = null;
        }
    }

    #endregion

    #region Piece handling
    private void CheckForFit(JigsawPieceHolder currentPiece)
    {
        JigsawPiece[] currentJigsawPieces = currentPiece.GetComponentsInChildren<JigsawPiece>();

        Vector3 touchPiecePosA = new Vector3();
        Vector3 touchPiecePosB = new Vector3();

        foreach (JigsawPieceHolder pieceHolder in _jigsawPieceHolders)
        {
            // Holders are told apart by name, which Init sets to the piece id; a holder that
            // absorbs others keeps its own name.
            if (pieceHolder.name != currentPiece.name && pieceHolder != null)
            {
                JigsawPiece[] otherJigsawPieces = pieceHolder.GetComponentsInChildren<JigsawPiece>();

                bool connectedPieces = JigsawPieceUtils.AreHoldersConnected(currentPiece.GetJigsawPieceDefinitions(), pieceHolder.GetJigsawPieceDefinitions());
                bool nearbyPieces = ArePiecesTouching(currentJigsawPieces, otherJigsawPieces, ref touchPiecePosA, ref touchPiecePosB);

                // Both the piece definitions must say the holders connect and a pair of their
                // pieces must lie within the snap distance. The still holder absorbs the dragged
                // one.
                if (connectedPieces && nearbyPieces)
                {
                    Rennelor.MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_connectionSFX, 0.6f, 0f);

                    // Pieces are reparented before the dragged holder is destroyed, so they
                    // survive it. The list is changed inside the foreach, so the return below is
                    // needed to stop the loop going on.
                    pieceHolder.ConsumeChildPieces(currentJigsawPieces, currentPiece.GetOverlapMask());
                    pieceHolder.Refresh();
                    SetPieceToTop(pieceHolder);
                    RemovePieceHolder(currentPiece);

                    JigsawPiece[] jigsawPieces = pieceHolder.GetComponentsInChildren<JigsawPiece>();

                    // Every merge removes one holder, so when one holder has all N pieces, N - 1
                    // merges have happened and it is the only one left.
                    if (jigsawPieces.Length == _noPieces)
                    {
                        PuzzleComplete();
                    }
                    return;
                }
            }
        }
    }

    private bool ArePiecesTouching(JigsawPiece[] setA, JigsawPiece[] setB, ref Vector3 touchPiecePosA, ref Vector3 touchPiecePosB)
    {
        for (int i = 0; i < setA.Length; i++)
        {
            for (int j = 0; j < setB.Length; j++)
            {
                if (i < j)
                {
                    continue;
                }
                else if (Vector2.Distance(setA[i].transform.position, setB[j].transform.position) < _autofitTolerance / 100f)
                {
                    touchPiecePosA = setA[i].transform.position + setA[i].GetComponent<BoxCollider>().center;
                    touchPiecePosB = setB[j].transform.position + setB[j].GetComponent<BoxCollider>().center;
                    return true;
                }
            }
        }
        return false;
    }
    #endregion

    #region Piece ordering
    /// <summary>
    /// Z comes from list index: index 0 gets 0 and index 3 gets -0.3. Null entries are logged and
    /// keep their index.
    /// </summary>
    private void OrderPieces()
    {
        for (int i = 0; i < _jigsawPieceHolders.Count; i++)
        {
            if (_jigsawPieceHolders[i] != null && _jigsawPieceHolders[i].gameObject != null)
            {
                var trans = _jigsawPieceHolders[i].gameObject.transform;
                var newZpos = -1f * i * 0.1f;
                trans.localPosition = new Vector3(trans.localPosition.x, trans.localPosition.y, newZpos);
            }
            else
            {
                Debug.LogErrorFormat("Jigsaw Piece Holder {0} is null", i.ToString());
            }
        }
    }

    /// <summary>
    /// Moving the holder to the list end and reordering gives it the most negative z; with one
    /// holder nothing changes.
    /// </summary>
    private void SetPieceToTop(JigsawPieceHolder topPiece)
    {
        if (_jigsawPieceHolders.Count > 1)
        {
            _jigsawPieceHolders.Remove(topPiece);
            _jigsawPieceHolders.Add(topPiece);
            OrderPieces();
        }
    }
    #endregion

    #region Puzzle Complete

    public void SetIsPaused (bool isPaused )
    {
        _isPaused = isPaused;
    }

    /// <summary>
    /// The holder leaves the list before it is destroyed, so ordering and fit checks no longer see
    /// it.
    /// </summary>
    private void RemovePieceHolder(JigsawPieceHolder pieceHolder)
    {
        _jigsawPieceHolders.Remove(pieceHolder);
        Destroy(pieceHolder.gameObject);
    }

    /// <summary>
    /// A single remaining holder also counts as completion; _isGameOver keeps PuzzleComplete from
    /// running twice.
    /// </summary>
    private void CheckForPuzzleComplete()
    {
        if (_jigsawPieceHolders != null && _jigsawPieceHolders.Count == 1 && !_isGameOver)
        {
            PuzzleComplete();
        }
    }

    private void PuzzleComplete()
    {
        _isGameOver = true;

        // Unsubscribing stops further presses, and index 0 is the one holder left, as
        // CheckForFit's count shows.
        UnsubscribeFromGestureEvents();
        AnimateCompletedPhoto(_jigsawPieceHolders[0]);
    }

    private void AnimateCompletedPhoto(JigsawPieceHolder finalPicture)
    {
        // The completion callback fires before any animation starts and must be set. The
        // animation-over callback may be null.
        _jigsawCompleteCallback();
        float delay = 0.3f;
        // After 0.3 s the picture moves to the local origin and turns upright over 0.45 s. After
        // another 0.1 s it scales to 1.3 over 0.32 s, so the particles appear about 1.17 s in.
        LeanTween.moveLocal(finalPicture.gameObject, Vector3.zero, 0.45f).setDelay(delay).setEase(LeanTweenType.easeInOutQuad);
        LeanTween.rotateZ(finalPicture.gameObject, 0f, 0.45f).setEase(LeanTweenType.easeInOutQuad).setDelay(delay).onComplete += delegate
        {
            LeanTween.scale(finalPicture.gameObject, 1.3f * Vector3.one, 0.32f).setEase(LeanTweenType.easeOutBack).setDelay(0.1f).setOnComplete(() =>
                {
                    if (_jigsawAnimationOverCallback != null) _jigsawAnimationOverCallback();
                    GameObject particleHit = (GameObject)Instantiate(_jigsawCompleteParticleEffect, finalPicture.transform.position, finalPicture.transform.rotation);
                    particleHit.layer = LayerMask.NameToLayer("UI");
                });
        };

    }
    #endregion
}
