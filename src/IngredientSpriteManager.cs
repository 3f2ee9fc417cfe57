/*
 * Swaps the displayed image of one serialized tk2d sprite by sprite id.
 */
using UnityEngine;

public class IngredientSpriteManager : MonoBehaviour {

    [SerializeField]
    private tk2dSprite potionCollection;

    public void SetSprite(string spriteId)
    {
        potionCollection.SetSprite(spriteId);
    }
}
