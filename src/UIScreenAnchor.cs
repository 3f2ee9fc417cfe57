/*
 * Pins this object's world position to an edge or the center of a camera's screen. UpdateTransform
 * projects the position to screen space, replaces x and/or y with the chosen snap line and keeps
 * depth, then projects back to world space. It runs on enable, whenever SetCamera is called, and
 * every frame if SnapOnUpdate is set.
 */
using UnityEngine;

public class UIScreenAnchor : MonoBehaviour
{
  [SerializeField] private SnapHorizontalPosition SnapHorizontal = SnapHorizontalPosition.None;
  [SerializeField] private SnapVerticalPosition SnapVertical = SnapVerticalPosition.None;
  [SerializeField] private bool SnapOnUpdate = false;
  [SerializeField] public bool AnchorToNativeBounds = false;
  [SerializeField] private Camera AnchorCamera = null;
  [SerializeField] private string AnchorCameraName = null;

  private enum SnapHorizontalPosition
  {
    None = 0,
    Left = 1,
    Center = 2,
    Right = 3
  }


  private enum SnapVerticalPosition
  {
    None = 0,
    Top = 1,
    Center = 2,
    Bottom = 3
  }

 
  private void OnEnable()
  {
    UpdateTransform();
  }


  public void SetCamera(Camera camera)
  {
    AnchorCamera = camera;
    UpdateTransform();
  }


  private void Update()
  {
    if (SnapOnUpdate)
      UpdateTransform();
  }


  private void UpdateTransform()
  {
    // The camera is resolved only while none is assigned, then cached. If the named object is
    // missing or has no Camera, the method returns without moving and tries again on the next
    // call.
    if (AnchorCamera == null)
    {
      if (AnchorCameraName != null && AnchorCameraName != string.Empty)
      {
        var anchorCamGameObject = GameObject.Find(AnchorCameraName);
        if (anchorCamGameObject != null)
          AnchorCamera = anchorCamGameObject.GetComponent<Camera>();
      }
      else
      {
        AnchorCamera = Camera.main;
      }
    }

    if (AnchorCamera == null)
      return;

    var pos = AnchorCamera.WorldToScreenPoint(transform.position);

    Rect cameraScreenPixelRect;
    cameraScreenPixelRect = new Rect();
    // The rect spans the camera's pixel size from the origin, so for a 1920x1080 camera Right
    // snaps x to 1920 and vertical Center snaps y to 540.
    cameraScreenPixelRect.Set(0, 0, AnchorCamera.pixelWidth, AnchorCamera.pixelHeight);
    var verticalBottom = cameraScreenPixelRect.yMin;
    var verticalTop = cameraScreenPixelRect.yMax;
    var verticalCenter = (verticalBottom + verticalTop) * 0.5f;
    var horizontalLeft = cameraScreenPixelRect.xMin;
    var horizontalRight = cameraScreenPixelRect.xMax;
    var horizontalCenter = (horizontalLeft + horizontalRight) * 0.5f;
    var targetPositionScreenSpace = Vector3.zero;
    targetPositionScreenSpace.x = pos.x;
    targetPositionScreenSpace.y = pos.y;
    // Keeping the projected z preserves the object's distance from the camera, so
    // ScreenToWorldPoint returns a point at the same depth.
    targetPositionScreenSpace.z = pos.z;
    // None, in either switch, leaves that axis at its projected value.
    switch (SnapHorizontal)
    {
      case SnapHorizontalPosition.Left:
        targetPositionScreenSpace.x = horizontalLeft;
        break;
      case SnapHorizontalPosition.Center:
        targetPositionScreenSpace.x = horizontalCenter;
        break;
      case SnapHorizontalPosition.Right:
        targetPositionScreenSpace.x = horizontalRight;
        break;
    }

    switch (SnapVertical)
    {
      case SnapVerticalPosition.Top:
        targetPositionScreenSpace.y = verticalTop;
        break;
      case SnapVerticalPosition.Center:
        targetPositionScreenSpace.y = verticalCenter;
        break;
      case SnapVerticalPosition.Bottom:
        targetPositionScreenSpace.y = verticalBottom;
        break;
    }

    var worldTargetPosition = AnchorCamera.ScreenToWorldPoint(targetPositionScreenSpace);
    // Writing only on a change leaves the transform untouched on frames where SnapOnUpdate runs
    // and nothing moved.
    if (transform.position != worldTargetPosition)
      transform.position = worldTargetPosition;
  }
}
