/*
 * Holds a clipped-sprite background, set in the inspector or through SetBackground and read back
 * by GetBackground.
 */
using UnityEngine;


public class LocationView : MonoBehaviour
{
    [SerializeField]
    tk2dClippedSprite Background;
    public void SetBackground(tk2dClippedSprite background)
    {
        Background = background;
    }

    public tk2dClippedSprite GetBackground()
    {
        return Background;
    }
}
