/*
 * Shows or hides the linked separator object when asked.
 */
using UnityEngine;

public class SpotTheDifferenceItemSeparator : MonoBehaviour
{
    [SerializeField] private GameObject SeparatorActive;

    public void SetSeparatorActive(bool isActive)
    {
        SeparatorActive.SetActive(isActive);
    }
}
