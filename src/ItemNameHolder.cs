/*
 * Exposes a serialized array of TextMeshPro labels for other code to reach.
 */
using UnityEngine;

public class ItemNameHolder : MonoBehaviour
{
    [SerializeField]
    public TMPro.TextMeshPro[] TextItems = null;
}
