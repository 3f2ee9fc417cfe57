/*
 * Forces a set of TextMeshPro labels to share the smallest font size among them. Labels come from
 * children when FindTextInChildren is set, otherwise from the Inspector. Equalising runs once in
 * Awake and again in every LateUpdate.
 */
using UnityEngine;

public class FontSizeEqualiser : MonoBehaviour
{
    [Header("Uses these if unticked")]
    [SerializeField]
    private TMPro.TextMeshPro[] TextMeshesToEqualise;

    private float _lowestFontSize;

    [SerializeField]
    private bool FindTextInChildren = true;

    void Awake()
    {
        if (FindTextInChildren)
        {
            TextMeshesToEqualise = GetComponentsInChildren<TMPro.TextMeshPro>();
        }

        EqualiseFontSizes();
    }

    void LateUpdate()
    {
        EqualiseFontSizes();
    }

    void EqualiseFontSizes()
    {
        // Starting above any real size makes the first label set the minimum. For example, sizes
        // 36, 30 and 40 all end at 30, and an empty list changes nothing.
        _lowestFontSize = int.MaxValue;

        for (int i = 0; i < TextMeshesToEqualise.Length; i++)
        {
            if (_lowestFontSize > TextMeshesToEqualise[i].fontSize)
            {
                _lowestFontSize = TextMeshesToEqualise[i].fontSize;
            }
        }

        for (int i = 0; i < TextMeshesToEqualise.Length; i++)
        {
            TextMeshesToEqualise[i].fontSize = _lowestFontSize;
        }
    }
}
