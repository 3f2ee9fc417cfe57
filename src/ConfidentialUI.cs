/*
 * Drives a case-opening stamp. The inner and outer rings spin in opposite directions every frame.
 * Init fills in the localised case number and the case name. Callers toggle the text and set the
 * stamp's transparency separately.
 */
using UnityEngine;
using TMPro;
using Text = Localisation.Localiser;

public class ConfidentialUI : MonoBehaviour
{
    [SerializeField] private tk2dBaseSprite InnerRing;
    [SerializeField] private tk2dBaseSprite OuterRing;
    [SerializeField] private tk2dBaseSprite Chains;
    [SerializeField] private TextMeshPro OpeningCaseTMP;
    [SerializeField] private TextMeshPro CaseNameTMP;

    public void Init(int caseIndex, string caseName)
    {
        Text.ReassignMeshMaterial(OpeningCaseTMP);
        Text.ReassignMeshMaterial(CaseNameTMP);
        // caseIndex is zero-based, so index 0 is shown as 1.
        OpeningCaseTMP.text = Text.Localise("case_opening", (caseIndex+1).ToString());
        CaseNameTMP.text = caseName;
    }

    private void Update()
    {
        // Each frame's rotation is scaled by deltaTime, giving 20 degrees per second in each
        // direction whatever the frame rate.
        InnerRing.gameObject.transform.rotation = Quaternion.Euler(0, 0, -Time.deltaTime * 20) * InnerRing.gameObject.transform.rotation;
        OuterRing.gameObject.transform.rotation = Quaternion.Euler(0, 0, Time.deltaTime * 20)  * OuterRing.gameObject.transform.rotation;
    }
    public void SetTextActive(bool isActive)
    {
        OpeningCaseTMP.gameObject.SetActive(isActive);
        CaseNameTMP.gameObject.SetActive(isActive);
    }
    
    public void SetStampAlpha(float alpha)
    {
        // Only alpha changes: each sprite keeps its own colour, and the two text meshes are not
        // faded.
        InnerRing.color = new Color(InnerRing.color.r, InnerRing.color.g, InnerRing.color.b, alpha);
        OuterRing.color = new Color(OuterRing.color.r, OuterRing.color.g, OuterRing.color.b, alpha);
        Chains.color = new Color(Chains.color.r, Chains.color.g, Chains.color.b, alpha);
    }
}
