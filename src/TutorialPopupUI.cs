/*
 * Popup with body text, a localised continue button and an optional gem icon. AlphaFader fades it
 * over 0.25 seconds in each direction.
 */
using Localisation;
using System;
using TMPro;
using UnityEngine;

public class TutorialPopupUI : MonoBehaviour
{
    [SerializeField] private tk2dUIItem ContinueButton;
    [SerializeField] private TextMeshPro ButtonText;
    [SerializeField] private TextMeshPro Text;
    [SerializeField] private tk2dSprite GemIcon;
    [SerializeField] private AlphaFader AlphaFader;

    public void Init(Action onContinueClick)
    {
        // Each call adds another handler; TutorialView calls it once, from Start.
        ContinueButton.OnClick += () => { onContinueClick(); };

        // The gem stays hidden until SetText is called with gemVisible set.
        GemIcon.gameObject.SetActive(false);
    }

    #region Public Methods

    public void FadeInPopup()
    {
        LeanTween.value(gameObject, 0f, 1f, 0.25f).setOnUpdate(value =>
        {
            AlphaFader.Alpha = value;
        });
    }

    public void FadeOutPopup(Action onComplete)
    {
        var tween = LeanTween.value(gameObject, 1f, 0f, 0.25f);
        tween.setOnUpdate(value => { AlphaFader.Alpha = value; });
        tween.setOnComplete(() =>
        {
            if (onComplete != null) { onComplete(); }  
        });
    }


    public void SetText(string text, bool gemVisible = false)
    {
        Localiser.ReassignMeshMaterial(Text);
        Text.text = text;
        // The button label is relocalised on every SetText call.
        Localiser.LocaliseMesh(ButtonText, "button_continue");

        GemIcon.gameObject.SetActive(gemVisible);
    }

    public Transform GetGemTransfrom()
    {
        return GemIcon.transform;
    }

    #endregion Public Methods
}
