/*
 * Drives a found-item effect. SetSprite shows a sprite from a given collection with the particles
 * hidden. Separate calls can then turn the particles on, stop them, hide the sprite or toggle the
 * burst object.
 */
using Rennelor;
using UnityEngine;

public class ItemFoundVFX : MonoBehaviour 
{
    [SerializeField] tk2dSprite ItemSprite = null;
    [SerializeField] ParticleSystem Particles = null;
    [SerializeField] GameObject BurstHolder = null;

    public void SetSprite(tk2dSpriteCollectionData spriteCollection, string spriteId, bool isMirrored = false)
    {
        // Particles stay inactive until ActivateParticles, so setting a new sprite does not show
        // the burst.
        Particles.gameObject.SetActive(false);
        ItemSprite.SetSprite(spriteCollection, spriteId);
        // Reading renderer.material gives this renderer its own material instance, so the shader
        // swap does not reach other sprites sharing the material.
        ItemSprite.GetComponent<MeshRenderer>().material.shader = Shader.Find("tk2d/BlendVertexColor");
        if (isMirrored)
        {
            SetItemToMirrored();
        }
    }

    public void SetItemToMirrored()
    {
        // A 180° turn about Y shows the flat sprite's back, which reads as a horizontal mirror.
        ItemSprite.gameObject.transform.rotation = Quaternion.Euler(0, 180, 0);
    }

    public void ActivateParticles()
    {
        Particles.gameObject.SetActive(true);
    }

    public void StopParticles()
    {
        Particles.Stop();
    }

    public void HideSprite()
    {
        ItemSprite.gameObject.SetActive(false);
    }

    public void SetBurstHolder(bool active)
    {
        BurstHolder.SetActive(active);
    }
}
