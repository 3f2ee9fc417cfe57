/*
 * Hides its object on Awake unless SetLabel already ran, since SetLabel sets _active before
 * SetActive(true) and so the Awake this triggers keeps the banner shown.
 */
using Localisation;
using Rennelor;
using UnityEngine;
using TMPro;

public class PromotionalBanner : MonoBehaviour
{
    [SerializeField]
    private TextMeshPro Label1;

    private bool _active;

    private void Awake()
    {
        if (!_active)
        {
            this.gameObject.SetActive(false);
        }
        Localiser.ReassignMeshMaterial(Label1);
    }

    public void SetLabel(string label)
    {
        _active = true;
        this.gameObject.SetActive(true);
        Label1.text = label;
    }
}
