/*
 * Presents an age picker: a scrolling column of the numbers 1 to 150, a continue button, and a
 * panel for confirmation or an invalid-age message. Init builds the entries, wires the arrows and
 * the continue button, and opens the ChooseName screen. On continue, the scroll's chosen index is
 * converted back to its number and checked against a per-locale minimum age from CMS settings,
 * which either invokes the caller's callback or switches to the invalid-age message. ChooseName
 * and Confirmation transitions fade the current screen out, swap visibility in a callback, then
 * fade the new screen in, with ClickMask blocking input until the fade-in ends. _actualScreen and
 * its label and sprite arrays record which elements the next transition must fade out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using TMPro;
using Unicorn.Gateway.Api.Dto;
using UnityEngine;

public class AgeCheckUI : MonoBehaviour
{
    public delegate List<string> GetFirstNamesDelegate(Gender gender);

    public enum Screens {
        ChooseName,
        Confirmation,
        InvalidAge
    };
    [Header("Screens")]
    [SerializeField] private GameObject ScreenChooseName;
    [SerializeField] private GameObject ScreenConfirmation;

    [Header("Header")]
    [SerializeField] private GameObject HeaderGameObject;

    [SerializeField] private TextMeshPro HeaderText;

    [Header("Choose Name Screen")]
    [SerializeField] private Transform AgeContentContainer;
    [SerializeField] private ContainerScroll AgeContainerScroll;
    [SerializeField] private GameObject EntryText;
    [SerializeField] private Transform Mask;

    [Header("Confirmation Screen")]
    [SerializeField] private TextMeshPro ConfirmationText;

    [Header("Fade Elements")]
    [SerializeField] private TextMeshPro[] ChooseNameLabels;
    [SerializeField] private tk2dSprite[] ChooseNameSprites;

    [SerializeField] private TextMeshPro[] ConfirmationLabels;
    [SerializeField] private tk2dSprite[] ConfirmationSprites;

    [Header("Buttons")]
    [SerializeField] private tk2dUIItem AcceptButton;
    [SerializeField] private TextMeshPro AcceptButtonText;
    [SerializeField] private tk2dSprite AcceptButtonSprite;
    [SerializeField] private tk2dSprite AcceptButtonBackingSprite;

    [SerializeField] private tk2dUIItem BackButton;
    [SerializeField] private TextMeshPro BackButtonText;
    [SerializeField] private tk2dSprite BackButtonSprite;
    [SerializeField] private tk2dSprite BackButtonBackingSprite;

    [SerializeField] private tk2dUIItem ContinueButton;
    [SerializeField] private TextMeshPro ContinueButtonText;
    [SerializeField] private tk2dSprite ContinueButtonSprite;
    [SerializeField] private tk2dSprite ContinueButtonBackingSprite;

    [Header("Others")]
    [SerializeField] private GameObject UpArrowGameObject;
    [SerializeField] private GameObject DownArrowGameObject;
    [SerializeField] private GameObject ClickMask;

    /// <summary>
    /// Supplied by Init and invoked only once the chosen age passes IsAgeAppropriateToLocale.
    /// </summary>
    private Action _onAcceptName;
    private Action _onIdentityConfirmation;
    private GetFirstNamesDelegate _getFirstNames;

    /// <summary>
    /// Guards OnIdentityChosen so the continue handler is subscribed at most once.
    /// </summary>
    private bool _identityChosen;

    private float _maxAlphaGlow = 0.6f;
    private float _minAlphaGlow = 0.0f;
    /// <summary>
    /// Vertical spacing in world units between age entries; the same value is handed to
    /// AgeContainerScroll.Init so the scroll steps match the layout built in CreateNamesGO.
    /// </summary>
    private float _entryHeight = 0.9f;

    private IdentityType _identity;

    private string _firstName;
    private string _lastName;

    private int _randomStartingIndexFirstNames;
    private int _randomStartingIndexLastNames;
    
    private GameObject _lastNameUpArrow;
    private GameObject _lastNameDownArrow;


    /// <summary>
    /// Screen currently shown and the fade elements that belong to it; HandleScreenTransition fades
    /// these out and replaces them when its fade-out completes. Before the first transition they
    /// hold ChooseName (the enum default) and null arrays, so that first fade-out only touches the
    /// header and the age entries.
    /// </summary>
    private Screens _actualScreen;
    private TextMeshPro[] _actualScreenLabels;
    private tk2dSprite[] _actualScreenSprites;

    public void Init( Action onAcceptName)
    {
        // Entries are created first, then the scroll is initialised with the same _entryHeight
        // that was used to space them.
        CreateNamesGO(AgeContentContainer);

        AgeContainerScroll.Init(_entryHeight);

        SetupScreen(Screens.ChooseName);

        _onAcceptName = onAcceptName;
        
        ContinueButton.OnClick += OnAcceptName;
        
        Localiser.LocaliseMesh( ContinueButtonText, "button_continue" );
        
        // Both arrows are centred horizontally on the entry column and given the same z, 2.6 less
        // than the up arrow's current z; their y positions are kept.
        float correctSizeUpArrow = UpArrowGameObject.transform.position.z - 2.6f;
        UpArrowGameObject.transform.position = new Vector3(AgeContentContainer.position.x, UpArrowGameObject.transform.position.y, correctSizeUpArrow);
        DownArrowGameObject.transform.position = new Vector3(AgeContentContainer.position.x, DownArrowGameObject.transform.position.y, correctSizeUpArrow);

        //Add functions
        UpArrowGameObject.GetComponent<tk2dUIItem>().OnDown += AgeContainerScroll.OnArrowUpPressed;
        DownArrowGameObject.GetComponent<tk2dUIItem>().OnDown += AgeContainerScroll.OnArrowDownPressed;
        UpArrowGameObject.GetComponent<tk2dUIItem>().OnRelease += AgeContainerScroll.OnArrowUpReleased;
        DownArrowGameObject.GetComponent<tk2dUIItem>().OnRelease += AgeContainerScroll.OnArrowDownReleased;

        // SetupScreen above has already turned ClickMask on for its fade-out, so switching it off
        // here leaves the opening fade clickable; FadeInScreen turns it off again when it
        // finishes.
        ClickMask.SetActive(false);

        // Registers TakeStepBack as the Android back handler while this picker is open.
        Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(TakeStepBack);
    }

    /// <summary>
    /// Changes only the alpha of the continue text and sprite to 0.15, keeping their colours; the
    /// backing sprite is left as it is.
    /// </summary>
    private void GreyOutContinueButton()
    {
        ContinueButtonText.color = ContinueButtonText.color.WithA(0.15f);
        ContinueButtonSprite.color = ContinueButtonSprite.color.WithA(0.15f);
    }

    private void CreateNamesGO(Transform contentContainer)
    {
        // Entries run top-down from y + 67.3 (container y minus 0.2 plus 75 entries of 0.9),
        // stepping down 0.9 each, so the last lands at y - 66.8 and entry 75, the number 1, sits
        // 0.2 below the container's y.
        float offset = contentContainer.position.y - .2f + (75 * _entryHeight);
        float depth = Mask.GetComponent<tk2dUIMask>().depth;

        for (int i = 0; i < 150; i++)
        {
            GameObject entryGO = Instantiate(EntryText);
            Localiser.ReassignMeshMaterial(entryGO.GetComponent<TextMeshPro>());
            // Labels are rotated so the list reads 76 to 150 then 1 to 75: i = 0 gives ((0 + 75) %
            // 150) + 1 = 76, i = 74 gives 150, i = 75 gives 1. OnAcceptName maps a chosen index
            // back with the same formula.
            entryGO.GetComponent<TextMeshPro>().text = (((i + 75) % 150) + 1).ToString();

            //Parent and Position
            entryGO.transform.SetParent(contentContainer, false);
            // SetParent keeps local values because worldPositionStays is false, so the world
            // position is assigned afterwards to override them.
            entryGO.transform.position = new Vector3(contentContainer.position.x, offset, (Mask.position.z - (depth / 2)));
            offset -= _entryHeight;

            entryGO.SetActive(true);
        }
    }


    /// <summary>
    /// ChooseName and Confirmation go through a fade transition whose callback does the actual
    /// swap; InvalidAge switches immediately, with no fade and no ClickMask change.
    /// </summary>
    private void SetupScreen(Screens screen)
    {

        switch (screen)
        {
            case Screens.ChooseName:
                // The current screen fields are passed by value here, so the fade-out targets
                // whatever was showing when the switch began.
                HandleScreenTransition(this._actualScreen, this._actualScreenLabels, this._actualScreenSprites,
                    Screens.ChooseName, ChooseNameLabels, ChooseNameSprites,
                    delegate
                    {
                        Localiser.LocaliseMesh(HeaderText, "age_select_title");

                        ScreenChooseName.SetActive(true);
                        ScreenConfirmation.SetActive(false);

                        ContinueButton.gameObject.SetActive(true);
                        AcceptButton.gameObject.SetActive(false);
                        BackButton.gameObject.SetActive(false);

                        Localiser.LocaliseMesh(AcceptButtonText, "accept");

                        Localiser.LocaliseMesh(BackButtonText, "back");
                    });
                break;

            case Screens.Confirmation:
                HandleScreenTransition(this._actualScreen, this._actualScreenLabels, this._actualScreenSprites,
                    Screens.Confirmation, ConfirmationLabels, ConfirmationSprites,
                    delegate
                    {
                        Localiser.LocaliseMesh(HeaderText, "age_select_title");

                        ScreenChooseName.SetActive(false);
                        ScreenConfirmation.SetActive(true);

                        // Only Wizard and Witch get a localised word; any other identity leaves
                        // this part of the confirmation sentence empty.
                        string identity = string.Empty;
                        if (_identity == IdentityType.Wizard)
                            identity = Localiser.Localise("wizard");
                        else if (_identity == IdentityType.Witch)
                            identity = Localiser.Localise("witch");

                        Localiser.ReassignMeshMaterial(ConfirmationText);
                        ConfirmationText.text = Localiser.Localise("profile_identity_confirmation", _firstName, _lastName, identity);

                        ContinueButton.gameObject.SetActive(false);
                        AcceptButton.gameObject.SetActive(true);
                        BackButton.gameObject.SetActive(true);

                        Localiser.LocaliseMesh(AcceptButtonText, "yes");

                        Localiser.LocaliseMesh(BackButtonText, "no");
                    });
                break;

            case Screens.InvalidAge:
                // Reuses the confirmation panel to show the invalid-age text and hides all three
                // buttons.
                Localiser.LocaliseMesh(HeaderText, "age_select_title");

                ScreenChooseName.SetActive(false);
                ScreenConfirmation.SetActive(true);

                Localiser.ReassignMeshMaterial(ConfirmationText);
                ConfirmationText.text = Localiser.Localise("age_select_invalid");

                ContinueButton.gameObject.SetActive(false);
                AcceptButton.gameObject.SetActive(false);
                BackButton.gameObject.SetActive(false);

                break;
        }
    }

    /// <summary>
    /// Sets the elements to alpha 0 before activating the screen so it never appears at full
    /// opacity, then tweens 0 to 1; completion releases ClickMask, ending the input block that
    /// HandleScreenTransition began. newScreen must be ChooseName or Confirmation, because
    /// GetScreenGO returns null for anything else.
    /// </summary>
    private void FadeInScreen(Screens newScreen, TextMeshPro[] labels, tk2dSprite[] sprites, float fadeTime = 0.4f)
    {
        GameObject screenTobeFade = GetScreenGO(newScreen);

        ChangeScreenAlpha(0, newScreen, labels, sprites, true);

        screenTobeFade.SetActive(true);

        LeanTween.value(gameObject, 0f, 1f, fadeTime)
            .setOnUpdate(delegate (float value)
            {
                ChangeScreenAlpha(value, newScreen, labels, sprites, true);
            }).setOnComplete(delegate
            {
                ClickMask.SetActive(false);
            });
    }

    /// <summary>
    /// Null label or sprite arrays are skipped. The header follows the alpha only for ChooseName
    /// and Confirmation, and the age entries follow it only for ChooseName.
    /// </summary>
    private void ChangeScreenAlpha(float value, Screens screen, TextMeshPro[] labels, tk2dSprite[] sprites, bool fadingIn)
    {
        bool chooseNameScreen = screen == Screens.ChooseName;

        bool confirmationScreen = screen == Screens.Confirmation;


        if (labels != null)
        {
            foreach (TextMeshPro label in labels)
            {
                label.color = label.color.WithA(value);
            }
        }
        if (sprites != null)
        {
            foreach (tk2dSprite sprite in sprites)
            {
                sprite.color = sprite.color.WithA(value);
            }
        }

        if (chooseNameScreen)
        {
            HeaderText.color = HeaderText.color.WithA(value);
            AgeContainerScroll.ChangeAlphaNames(value);

        }
        else if (confirmationScreen)
        {
            HeaderText.color = HeaderText.color.WithA(value);
        }
    }

    private 
        GameObject GetScreenGO(Screens screen)
    {
        switch (screen)
        {
            case Screens.ChooseName:
                return ScreenChooseName;

            case Screens.Confirmation:
                return ScreenConfirmation;

            default:
                return null;
        }
    }

    /// <summary>
    /// Blocks input and tweens the outgoing screen from 1 to 0. On completion it runs
    /// onFadeOutComplete to swap the screens, records the new screen as current, and starts
    /// FadeInScreen. With the default 0.4 s in both directions, input stays blocked for about 0.8
    /// s.
    /// </summary>
    private void HandleScreenTransition(Screens actualScreen, TextMeshPro[] actualScreenLabels, tk2dSprite[] actualScreenSprites, Screens newScreen, TextMeshPro[] newScreenLabels, tk2dSprite[] newScreenSprites, Action onFadeOutComplete, float fadeTime = 0.4f)
    {
        ClickMask.SetActive(true);

        LeanTween.value(gameObject, 1f, 0f, fadeTime)
            .setOnUpdate(delegate (float value)
            {
                ChangeScreenAlpha(value, actualScreen, actualScreenLabels, actualScreenSprites, false);
            }).setOnComplete(delegate
            {
                if (onFadeOutComplete != null)
                    onFadeOutComplete();

                // The fields are updated only after the fade-out, so a transition started later
                // fades out the screen that is now showing.
                _actualScreen = newScreen;
                _actualScreenLabels = newScreenLabels;
                _actualScreenSprites = newScreenSprites;


                FadeInScreen(newScreen, newScreenLabels, newScreenSprites);
            });
    }

    /// <summary>
    /// Waits 0.15 s of game time frame by frame, preceded by another 0.15 s when needsToFadeOut is
    /// true; it changes no state.
    /// </summary>
    private IEnumerator FadeCharacterGlowCoroutine(Vector3 targetPosition, bool needsToFadeOut)
    {
        float fadeTime = 0.15f;

        if (needsToFadeOut)
        {
            float startFadingTime = Time.time;

            while (Time.time < startFadingTime + fadeTime)
            {
                yield return null;
            }
        }

        float startTime = Time.time;

        while (Time.time < startTime + fadeTime)
        {
            yield return null;
        }
    }

    private void OnContinuePressed()
    {
    }
    
    private void OnAcceptName()
    {
        // Does nothing until the scroll reports a selection.
        if (AgeContainerScroll.IsNameChosen())
        {

            // Inverts the scroll index with the labelling formula from CreateNamesGO; for example,
            // index 0 gives 76 and index 75 gives 1.
            int chosenNumber = (((AgeContainerScroll.GetIndexChosenName() + 75) % 150) + 1); ;

            if (IsAgeAppropriateToLocale(chosenNumber))
            {
                _onAcceptName();
                Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
            }
            else
            {
                // Ages that fail the check switch to the invalid-age message without calling the
                // caller's callback.
                SetupScreen(Screens.InvalidAge); 
            }
        }
    }

    /// <summary>
    /// Destroys every age entry under AgeContentContainer; Unity's Destroy takes effect at the end
    /// of the frame, so the children remain enumerable during the loop.
    /// </summary>
    void emptyContentContainers()
    {
        foreach (Transform child in this.AgeContentContainer)
        {
            Destroy(child.gameObject);
        }
    }

    private void OnIdentityConfirmation()
    {
        // Detaches the scroll's gesture handlers before handing control on, so the list stops
        // reacting once the identity is confirmed.
        AgeContainerScroll.RemoveGestureFunctions();

        _onIdentityConfirmation();

        Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
    }

    private void BackToChooseName()
    {        
        // The first name is cleared before fading back to ChooseName.
        _firstName = string.Empty;

        SetupScreen(Screens.ChooseName);
        Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
    }

    private void OnIdentityChosen()
    {
        if (!_identityChosen)
        {
            ContinueButton.OnClick += OnContinuePressed;

            _identityChosen = true;

            Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
        }
    }

    /// <summary>
    /// Returns whether age meets the minimum for the device locale. A CMS entry matches when either
    /// locale string contains the other, and the first match in array order wins: a device code
    /// "en-GB" matches an entry "en", so with Age 13 an age of 12 fails and 13 passes. No locale,
    /// no table or no match falls back to AgeDefault.
    /// </summary>
    public bool IsAgeAppropriateToLocale(int age)
    {
        string locale = Locale.DeviceLocaleCode;
        CMSData cmsData = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData;

        MiscSettings settings = cmsData.MiscSettings;

        Debug.Log("age " + age);
        Debug.Log("locale " + locale);
        Debug.Log("settings.AgeByLocale " + (settings.AgeByLocale == null ? "null" : settings.AgeByLocale.Length.ToString()));

        if (string.IsNullOrEmpty(locale) || settings.AgeByLocale == null)
            return age >= settings.AgeDefault;

        foreach (LocaleAge localAge in settings.AgeByLocale)
        {
            if (locale.Contains(localAge.LocaleId) || localAge.LocaleId.Contains(locale))
                return age >= localAge.Age;
        }

        return age >= settings.AgeDefault;
    }

    private void TakeStepBack()
    {
        // Re-registers itself as the Android back handler, so a back press leaves the picker on
        // screen and keeps the handler in place.
        Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(TakeStepBack);
    }

}
