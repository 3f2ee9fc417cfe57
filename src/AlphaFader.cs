/*
 * Pushes one shared alpha value onto tk2d sprites, TextMeshPro texts and plain renderers. Add
 * appends the matching components found under a GameObject to the three arrays, and LateUpdate
 * writes the last accepted alpha into all of them. With NeverDrop set, the accepted alpha only
 * rises; ForceUpdate rewrites the values even when Alpha is unchanged.
 */
using Rennelor.Tools.Extensions;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class AlphaFader : MonoBehaviour
{
    [SerializeField] private tk2dBaseSprite[] Sprites;
    [SerializeField] private TextMeshPro[] TextMeshes;
    [SerializeField] private Renderer[] Renderers;

    [SerializeField] private bool ForceUpdate;
    [SerializeField] private bool NeverDrop;

    public float Alpha = 0;
    /// <summary>
    /// Starts at -1 so that the first LateUpdate sees a change from any alpha from 0 to 1 and
    /// writes it.
    /// </summary>
    private float _alphaPrevious = -1;

    public void Add (GameObject gameObject)
    {
        var sprites = new List<tk2dBaseSprite>(Sprites);
        var textmeshs = new List<TextMeshPro>(TextMeshes);
        var renderers = new List<Renderer>(Renderers);

        foreach (var sprite in gameObject.GetComponentsInChildren<tk2dBaseSprite>(true))
        {
            sprites.Add(sprite);
        }

        foreach (var textmesh in gameObject.GetComponentsInChildren<TextMeshPro>(true))
        {
            textmeshs.Add(textmesh);
        }

        foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(true))
        {
            // Only renderers whose material has a _Color property are kept, because LateUpdate
            // sets that property on each of them.
            if (!renderer.material.HasProperty("_Color")) continue;

            renderers.Add(renderer);
        }

        Sprites = sprites.ToArray();
        TextMeshes = textmeshs.ToArray();
        Renderers = renderers.ToArray();
    }

    public void LateUpdate ()
    {
        if (Alpha == _alphaPrevious && !ForceUpdate) return;

        // With NeverDrop, a drop from 0.8 to 0.5 is ignored, and 0.8 is rewritten every frame
        // until Alpha returns to 0.8 or goes above it.
        if (Alpha > _alphaPrevious || !NeverDrop)
        {
            _alphaPrevious = Alpha;
        }

        for (int i = 0; i < Sprites.Length; i++)
            Sprites[i].color = Sprites[i].color.WithA(_alphaPrevious);

        for (int i = 0; i < TextMeshes.Length; i++)
            TextMeshes[i].color = TextMeshes[i].color.WithA(_alphaPrevious);

        for (int i = 0; i < Renderers.Length; i++)
            Renderers[i].material.SetColor("_Color", new Color(1.0f, 1.0f, 1.0f, _alphaPrevious));
    }
}
