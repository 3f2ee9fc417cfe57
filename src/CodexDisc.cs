using UnityEngine;
using Rennelor;
using Rennelor.Tools.Extensions;
using Unicorn.UI;

/// <summary>
/// One codex disc whose image sections each get a sprite and an alpha-mask material for their own
/// ring.
/// </summary>
public class CodexDisc : MonoBehaviour
{
    [SerializeField] public Texture2D[]    MaskTextures;
    [SerializeField] public tk2dSprite[]   ImageSections;

    /// <summary>
    /// spriteIds[0] is used only when index is 0, and then for every section. Otherwise sprites are
    /// chosen from the rest of the array with a one-based index.
    /// </summary>
    public void Init(tk2dSpriteCollectionData spriteCollectionData, string[] spriteIds, int index, int topSectionOffset, int bottomSectionOffset)
    {
        // Clone string[] but remove the first element
        string[] sprites = new string[spriteIds.Length-1];
        for (int j = 0; j < spriteIds.Length-1; ++j)
        {
            sprites[j] = spriteIds[j+1];
        }

        for (int imageSectionIndex = 0; imageSectionIndex < ImageSections.Length; ++imageSectionIndex)
        {
            int spriteArrayIndex = 0;
            if (index != 0)
            {
                switch (imageSectionIndex)
                {
                    case 0: // Top
                        // Example: 5 remaining sprites, index 4, offset 2 gives (4+2-1)%5 = 0.
                        spriteArrayIndex = (index + topSectionOffset - 1) % sprites.Length;
                        break;
                    case 1: // Middle
                        // The middle section has no wrap, so index must not exceed the number of
                        // remaining sprites.
                        spriteArrayIndex = (index - 1);
                        break;
                    case 2: // Bottom
                        spriteArrayIndex = (index + bottomSectionOffset - 1) % sprites.Length;
                        break;
                }
                ImageSections[imageSectionIndex].SetSprite(spriteCollectionData, sprites[spriteArrayIndex]);
            }
            else
            {
                ImageSections[imageSectionIndex].SetSprite(spriteCollectionData, spriteIds[spriteArrayIndex]);
            }
        
            // Calculate the UV coordinates for the mask that are specific to the current sprite
            var spriteDefinition = ImageSections[imageSectionIndex].GetCurrentSpriteDef();
            var spriteRegion     = spriteDefinition.CalculateSpriteRegion();

            // Put the sprite region and the material override for the masking into place
            Material mat     = ImageSections[imageSectionIndex].GetComponent<MeshRenderer>().material;
            mat.shader       = Shader.Find("tk2d/BlendVertexColorAlphaMask");
            mat.SetVector("_SpriteRegion", spriteRegion);

            // Finally hand in the mask texture that is specific to this particular sprite section
            mat.SetTexture("_AlphaMaskTex", MaskTextures[imageSectionIndex]);
        }
    }
}
