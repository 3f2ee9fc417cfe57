/*
 * Keeps two sprites placed beside the left and right edges of a TextMeshPro's rendered bounds.
 * Awake measures each sprite center's x offset from the matching text edge and subscribes to the
 * global text-changed event. Whenever the watched text changes, UpdateLayout rebuilds the mesh and
 * sets each sprite's x to the new edge plus its stored offset. OnDestroy unsubscribes.
 */
using UnityEngine;
using Rennelor.Tools.Extensions;
using TMPro;


namespace Unicorn.UI
{
  /// <summary>
  /// For text that has decoration adjacent to it. 
  /// Keeps the decorations anchored to either side of the text as it changes.
  /// </summary>
  internal class TextDecorationPositioner : MonoBehaviour
  {
    [SerializeField] private tk2dBaseSprite LeftDecoration = null;
    [SerializeField] private tk2dBaseSprite RightDecoration = null;
    [SerializeField] private TextMeshPro TextMeshPro = null;

    private Renderer _textRenderer;
    private Renderer _leftDecorationRenderer;
    private Renderer _rightDecorationRenderer;
    /// <summary>
    /// Measured once in Awake. Example: a left sprite centered at x -2.5 with the text's left edge
    /// at -2 gives -0.5, so the sprite stays half a unit left of the text however wide it grows.
    /// </summary>
    private float _leftOffset;
    private float _rightOffset;

    private void Update()
    {
 
    }


    private void UpdateLayout()
    {
      TextMeshPro.ForceMeshUpdate();
      Bounds textBounds = _textRenderer.bounds;

      // Place decoration on either side of text
      Vector3 textBoundsMin = textBounds.min;
      float focusPoint = textBoundsMin.x + _leftOffset;
      LeftDecoration.transform.position = LeftDecoration.transform.position.WithX(focusPoint);
      focusPoint = textBounds.max.x + _rightOffset;
      RightDecoration.transform.position = RightDecoration.transform.position.WithX(focusPoint);
    }


    private void Awake()
    {
      // The mesh is built first so the renderer bounds match the current text when the offsets are
      // measured.
      TextMeshPro.ForceMeshUpdate();
      _textRenderer = TextMeshPro.GetComponent<Renderer>();
      var textBounds = _textRenderer.bounds;

      _leftDecorationRenderer = LeftDecoration.GetComponent<Renderer>();
      Bounds leftBounds = _leftDecorationRenderer.bounds;
      _leftOffset = leftBounds.center.x - textBounds.min.x;

      _rightDecorationRenderer = RightDecoration.GetComponent<Renderer>();
      Bounds rightBounds = _rightDecorationRenderer.bounds;
      _rightOffset = rightBounds.center.x - textBounds.max.x;

      // Listen for text changed event
      TMPro_EventManager.TEXT_CHANGED_EVENT.Add(HandleTextChanged);
    }


    private void OnDestroy()
    {
      TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(HandleTextChanged);
    }


    private void HandleTextChanged(Object obj)
    {
      // The event fires for changes to any TextMeshPro object, so only the assigned one triggers a
      // relayout.
      if (obj == TextMeshPro)
        UpdateLayout();
    }
  }
}
