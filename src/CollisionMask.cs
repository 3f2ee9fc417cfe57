/*
 * Builds a blocking layer with a square hole in it: four box colliders fill a width by height area
 * around the local origin, leaving uncovered only a square of half-width size around a chosen
 * center. Init must run before SetActiveArea, since both sizes start at zero. Awake hides the mask
 * until SetActiveArea or BlockScreen shows it.
 */
using UnityEngine;

public class CollisionMask : MonoBehaviour
{
    private const float kColliderDepth = 0.01f;

    [SerializeField]
    private BoxCollider TopCollider;

    [SerializeField]
    private BoxCollider RightCollider;

    [SerializeField]
    private BoxCollider BottomCollider;

    [SerializeField]
    private BoxCollider LeftCollider;

    private float _width;

    private float _height;

    private void Awake()
    {
        RemoveMask();
    }

    public void Init(float widthWorldSpace, float heightWorldSpace)
    {
        _width = widthWorldSpace;
        _height = heightWorldSpace;
    }

    public void SetActiveArea(Vector3 activeAreaCenter, float size)
    {
        base.gameObject.SetActive(value: true);
        // The left strip runs from the left edge at -width/2 to center.x - size and spans the full
        // height. Example with width 10, height 6, center (1,0) and size 1: leftWidth is 5 and
        // leftX is -2.5, so it covers -5 to 0. The right strip covers 2 to 5, the top strip covers
        // y 1 to 3 and the bottom strip covers y -3 to -1.
        float leftWidth = activeAreaCenter.x - size + _width * 0.5f;
        float leftX = -_width * 0.5f + leftWidth * 0.5f;
        LeftCollider.size = new Vector3(leftWidth, _height, kColliderDepth);
        LeftCollider.transform.localPosition = new Vector3(leftX, 0f, 0f);
        float rightWidth = _width * 0.5f - (activeAreaCenter.x + size);
        float rightX = _width * 0.5f - rightWidth * 0.5f;
        RightCollider.size = new Vector3(rightWidth, _height, kColliderDepth);
        RightCollider.transform.localPosition = new Vector3(rightX, 0f, 0f);
        // The top and bottom strips are only 2*size wide and are centered on the hole, because the
        // left and right strips already cover the full height on either side.
        float topHeight = _height * 0.5f - (activeAreaCenter.y + size);
        float topY = _height * 0.5f - topHeight * 0.5f;
        TopCollider.size = new Vector3(2f * size, topHeight, kColliderDepth);
        TopCollider.transform.localPosition = new Vector3(activeAreaCenter.x, topY, 0f);
        // This works out to height/2 + center.y - size, the span from the bottom edge up to the
        // hole.
        float bottomHeight = _height - size * 2f - topHeight;
        float bottomY = (-0.5f * _height) + bottomHeight * 0.5f;
        BottomCollider.size = new Vector3(2f * size, bottomHeight, kColliderDepth);
        BottomCollider.transform.localPosition = new Vector3(activeAreaCenter.x, bottomY, 0f);
    }

    public void BlockScreen()
    {
        base.gameObject.SetActive(value: true);
        // With size zero at the origin, the left and right strips each take half the width and the
        // top and bottom strips have zero width, so the whole area is blocked.
        SetActiveArea(Vector3.zero, 0f);
    }

    public void RemoveMask()
    {
        base.gameObject.SetActive(value: false);
    }
}
