/*
 * Exposes a single tk2d sprite field for other code to use.
 */
using UnityEngine;

public class JournalBeastIcon : MonoBehaviour
{
    [SerializeField]
    public tk2dBaseSprite spriteIcon;
}
