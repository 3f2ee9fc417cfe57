/*
 * Builds and runs a settings screen from template objects. Init stores thirteen caller callbacks
 * and fills in the header, the user or device id and the version line. It then clones
 * SmallMenuButton into a two-column, three-row grid with three backing strips, and clones
 * SecondaryButton for each footer action whose callback is non-null. Every button and backing
 * clone is parented to ButtonsContainer, so deactivating that one object hides the menu while the
 * licences or credits view is open. Those views take over BackButton by swapping its OnClick
 * handler, and the matching hide method swaps it back. OnEnable lays out the credits and stores
 * the scroll length that ShowCreditsScreen later passes on.
 */
using System;
using System.Collections;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using UnityEngine;

/// <summary>
/// Destroying it before Init is harmless: OnDestroy only touches a button when that button's
/// callback is non-null, and the callbacks are only set by Init.
/// </summary>
public class SettingsMenuUI : MonoBehaviour
{
    [SerializeField]
    [Header("Menu Buttons")]
    private GameObject LargeMenuButton;

    /// <summary>
    /// Template for all six grid buttons. Its world position anchors the grid: row one is 1.02
    /// above it, and every grid button takes its z.
    /// </summary>
    [SerializeField]
    private GameObject SmallMenuButton;

    /// <summary>
    /// Template cloned three times by InitBacking, giving one strip behind each grid row.
    /// </summary>
    [SerializeField]
    private GameObject LargeButtonBacking;

    /// <summary>
    /// Parent of every cloned button and backing. Init moves it under this object, and the licences
    /// and credits views hide the grid and footer together by deactivating it.
    /// </summary>
    [SerializeField]
    private GameObject ButtonsContainer;

    /// <summary>
    /// Used only as a position anchor. Its x is footer column one and its y plus 1.2 is the
    /// footer's middle row. It is never cloned here.
    /// </summary>
    [SerializeField]
    [Header("Bottom Buttons")]
    private GameObject PrimaryButton;

    /// <summary>
    /// Template cloned for each footer button whose callback was supplied.
    /// </summary>
    [SerializeField]
    private GameObject SecondaryButton;

    [SerializeField]
    private tk2dUIItem CentralButton;

    [Header("UserID")]
    [SerializeField]
    private TMPro.TextMeshPro UserIDNameText;

    [SerializeField]
    private TMPro.TextMeshPro UserIDNumberText;

    /// <summary>
    /// Its tk2dUIScrollableArea receives the length computed in WaitForTextUpdate.
    /// </summary>
    [Header("Credits")][SerializeField]
    private GameObject CreditsTextBox;

    /// <summary>
    /// Reset to local zero each time the credits view opens, so the credits restart from their
    /// initial position.
    /// </summary>
    [SerializeField]
    private Transform CreditsContent;

    [SerializeField]
    private TMPro.TextMeshPro CreditsText1;

    [SerializeField]
    private TMPro.TextMeshPro CreditsText2;

    [SerializeField]
    private TMPro.TextMeshPro CreditsText3;

    [SerializeField]
    private TMPro.TextMeshPro CreditsText4;

    /// <summary>
    /// The three logos sit between the four credits texts, and their heights count toward the
    /// scroll length.
    /// </summary>
    [SerializeField]
    private tk2dSprite RennelorLogo;

    [SerializeField]
    private tk2dSprite UnityLogo;

    [SerializeField]
    private tk2dSprite MonotypeLogo;

    /// <summary>
    /// The licences and credits views swap its handler between _onBackButtonPressed and their own
    /// hide method, so back closes the open view rather than calling the outer callback.
    /// </summary>
    [Header("Others")]
    [SerializeField]
    private tk2dUIItem BackButton;

    [SerializeField]
    private TMPro.TextMeshPro GameVersion;

    [SerializeField]
    private TMPro.TextMeshPro HeaderText;

    [SerializeField]
    private GameObject HeaderGO;

    /// <summary>
    /// Hidden while the credits are shown; Init and HideCreditsScreen turn it back on.
    /// </summary>
    [SerializeField]
    private GameObject LinebreakGO;

    /// <summary>
    /// Callbacks stored by Init, used both to subscribe and, in OnDestroy, to unsubscribe. A null
    /// footer callback means that footer button is never created.
    /// </summary>
    private Action _onPrivacyPolicyButtonPressed;
    private Action _onCreditsButtonPressed;
    private Action _onBackButtonPressed;
    private Action _onMusicButtonPressed;
    private Action _onSFXButtonPressed;
    private Action _onLanguageButtonPressed;
    private Action _onLicencesButtonPressed;
    private Action _onFacebookButtonPressed;
    private Action _onSignOutButtonPressed;
    private Action _onSignInButtonPressed;
    private Action _onSupportCentreButtonPressed;
    private Action _onContactCustomerServiceButtonPressed;
    private Action _onTermsOfServiceButtonPressed;

    /// <summary>
    /// Clones made by Init. The footer ones stay null when their callback was null.
    /// </summary>
    private GameObject _privacyPolicyButton;
    private GameObject _creditsButton;
    private GameObject _musicButton;
    private GameObject _SFXButton;
    private GameObject _languageButton;
    private GameObject _licencesButton;
    private GameObject _facebookButton;
    private GameObject _signOutButton;
    private GameObject _supportCentreButton;
    private GameObject _contactCustomerServiceButton;
    private GameObject _termsOfServiceButton;
    /// <summary>
    /// Licences view, instantiated on first open and reused afterwards.
    /// </summary>
    private GameObject _licencesGO;

    /// <summary>
    /// Credits scroll length from WaitForTextUpdate; it is 0 until that coroutine has completed
    /// once.
    /// </summary>
    private float _newContentLength;

    /// <summary>
    /// Only read by RefreshSignInButton.
    /// </summary>
    private float disabledButtonAlpha = 0.25f;
    /// <summary>
    /// World z given to the licences view when it is created.
    /// </summary>
    private float kZLicencesScreen = -10f;

    /// <summary>
    /// The null checks mirror creation in Init: a footer button exists only when its callback was
    /// given, so no uncreated footer object is dereferenced here.
    /// </summary>
    private void OnDestroy()
    {
        if (_onPrivacyPolicyButtonPressed != null)
            _privacyPolicyButton.GetComponent<tk2dUIItem>().OnClick -= _onPrivacyPolicyButtonPressed;
        
        if (_onCreditsButtonPressed != null)
            _creditsButton.GetComponent<tk2dUIItem>().OnClick -= _onCreditsButtonPressed;

        if (_onBackButtonPressed != null)
            BackButton.OnClick -= _onBackButtonPressed;

        if (_onMusicButtonPressed != null)
            _musicButton.GetComponent<tk2dUIItem>().OnClick -= _onMusicButtonPressed;

        if (_onSFXButtonPressed != null)
            _SFXButton.GetComponent<tk2dUIItem>().OnClick -= _onSFXButtonPressed;
        
        if (_onLanguageButtonPressed != null)
            _languageButton.GetComponent<tk2dUIItem>().OnClick -= _onLanguageButtonPressed;

        if (_onLicencesButtonPressed != null)
            _licencesButton.GetComponent<tk2dUIItem>().OnClick -= _onLicencesButtonPressed;

        if (_onFacebookButtonPressed != null)
            _facebookButton.GetComponent<tk2dUIItem>().OnClick -= _onFacebookButtonPressed;

        if (_onSignOutButtonPressed != null)
            _signOutButton.GetComponent<tk2dUIItem>().OnClick -= _onSignOutButtonPressed;

        // Sign-in and sign-out share _signOutButton, which holds one handler or the other
        // depending on authentication, so both are removed from it.
        if (_onSignInButtonPressed != null)
            _signOutButton.GetComponent<tk2dUIItem>().OnClick -= _onSignInButtonPressed;

        if (_onSupportCentreButtonPressed != null)
            _supportCentreButton.GetComponent<tk2dUIItem>().OnClick -= _onSupportCentreButtonPressed;

        if (_onContactCustomerServiceButtonPressed != null)
            _contactCustomerServiceButton.GetComponent<tk2dUIItem>().OnClick -= _onContactCustomerServiceButtonPressed;
        
        if (_onTermsOfServiceButtonPressed != null)
            _termsOfServiceButton.GetComponent<tk2dUIItem>().OnClick -= _onTermsOfServiceButtonPressed;
    }
    
    /// <summary>
    /// Each call clones a fresh grid, set of backings and footer into ButtonsContainer. Positions
    /// come from the two anchor objects and the offsets below.
    /// </summary>
    public void Init(Action OnPrivacyButtonPressed, Action OnCreditsButtonPressed, Action OnBackButtonPressed, Action OnMusicButtonPressed, Action OnSFXButtonPressed, Action OnLanguageButtonPressed,Action OnLicencesButtonPressed, Action OnFacebookButtonPressed, Action OnSignOutButtonPressed, Action OnSignInButtonPressed, Action OnSupportCentrePressed, Action OnContactCustomerServicePressed, Action OnTermsOfServiceButtonPressed) 
    {
        // Grid rows step down 1.35 from a first row 1.02 above SmallMenuButton. With
        // SmallMenuButton at y 0, the rows sit at 1.02, -0.33 and -1.68.
        var coordinateZ = SmallMenuButton.transform.position.z;
        var rowOneY = SmallMenuButton.transform.position.y + 1.02f;
        var rowTwoY = rowOneY - 1.35f;
        var rowThreeY = rowTwoY - 1.35f;

        // Footer columns are PrimaryButton's x and 5.5 to its right, with a midpoint for the
        // centred button. For x 0 that gives 0, 5.5 and 2.75.
        var c1x = PrimaryButton.transform.position.x;
        var c2x = c1x + 5.5f;
        var midC1C2x = (c1x + c2x) / 2;

        // rowTwo lies above rowOne and rowThree below it, 0.95 apart. For PrimaryButton at y 0
        // they are 2.15, 1.2 and 0.25, and InitFooterButtons receives them top to bottom.
        var rowOne = PrimaryButton.transform.position.y + 1.2f;
        var rowTwo = rowOne + 0.95f;
        var rowThree = rowOne - 0.95f;
        
        // Clearing the reference makes the next ShowLicencesScreen instantiate the view again.
        _licencesGO = null;
        LinebreakGO.SetActive(true);

        _onPrivacyPolicyButtonPressed = OnPrivacyButtonPressed;
        _onCreditsButtonPressed = OnCreditsButtonPressed;
        _onBackButtonPressed = OnBackButtonPressed;
        _onMusicButtonPressed = OnMusicButtonPressed;
        _onSFXButtonPressed = OnSFXButtonPressed;
        _onLanguageButtonPressed = OnLanguageButtonPressed;
        _onLicencesButtonPressed = OnLicencesButtonPressed;
        _onFacebookButtonPressed = OnFacebookButtonPressed;
        _onSignOutButtonPressed = OnSignOutButtonPressed;
        _onSignInButtonPressed = OnSignInButtonPressed;
        _onSupportCentreButtonPressed = OnSupportCentrePressed;
        _onContactCustomerServiceButtonPressed = OnContactCustomerServicePressed;
        _onTermsOfServiceButtonPressed = OnTermsOfServiceButtonPressed;

        // Parenting the container here makes it follow the upward shift at the end of Init.
        ButtonsContainer.transform.parent = transform;
        ButtonsContainer.SetActive(true);

        // set localised text
        Localiser.LocaliseMesh(HeaderText, "settings");

        // Shows the signed-in user id when the client has one; otherwise falls back to the device
        // id with the matching label.
        if (MainController.Instance.UnicornClient.UserId != null)
        {
            Localiser.LocaliseMesh(UserIDNameText, "user_id");
            UserIDNumberText.text = MainController.Instance.UnicornClient.UserId;
        }
        else
        {
            Localiser.LocaliseMesh(UserIDNameText, "device_id");
            UserIDNumberText.text = Unicorn.User.GetDeviceId();
        }

        Localiser.ReassignMeshMaterial(GameVersion);
        // The line reads: the localised version label, the version number, the build number in
        // brackets, a spaced bar, then the localised CMS label and the content version.
        GameVersion.text = string.Format(
            "{0} {1} ({2})   |   {3} {4}",
            Localiser.Localise("version"),
            Rennelor.Config.VersionNumber,
            Rennelor.Config.BuildNumber,
            Localiser.Localise("cms_version"),
            Rennelor.Tools.Gamefuel.GamefuelCMS.VersionInfo.contentVersion);


        // InitButtons and the refresh methods it calls read the stored callbacks, so the
        // assignments above have to come first.
        InitButtons(c1x, c2x, rowOneY, rowTwoY, rowThreeY, coordinateZ);
        InitBacking(rowOneY, rowTwoY, rowThreeY, coordinateZ);
        InitFooterButtons(c1x, c2x, midC1C2x, rowTwo, rowOne, rowThree, coordinateZ);
        InitBackButton();

        // Raises the whole menu, container and clones included, 0.6 above the positions computed
        // above.
        transform.position = transform.position + Vector3.up * 0.6f;
    }

    private void InitBackButton()
    {
        // With a null callback the back button has no handler until a subview adds its hide
        // method.
        if (_onBackButtonPressed != null)
            BackButton.OnClick += _onBackButtonPressed;
    }

    /// <summary>
    /// Grid layout: music and SFX in row one, Facebook and sign-in in row two, language and credits
    /// in row three, with column one on the left.
    /// </summary>
    private void InitButtons(float xCoordinateCol1, float xCoordinateCol2, float yCoordinateRow1, float yCoordinateRow2, float yCoordinateRow3, float zCoordinate)
    {
        // Music and SFX subscribe the private wrappers, which run the callback and then refresh
        // the icon; the two sprite names are the on and off icons.
        _musicButton = (GameObject)Instantiate(SmallMenuButton);
        InitButton(_musicButton, new Vector3(xCoordinateCol1, yCoordinateRow1, zCoordinate), "MusicButton",
                   Localiser.Localise("game_settings_music"), OnMusicButtonPressed, "Tick_Icon_Png", "Toggle_Bg_Png");

        _SFXButton = (GameObject)Instantiate(SmallMenuButton);
        InitButton(_SFXButton, new Vector3(xCoordinateCol2, yCoordinateRow1, zCoordinate), "SFXButton",
                   Localiser.Localise("game_settings_sfx"), OnSFXButtonPressed, "Tick_Icon_Png", "Toggle_Bg_Png");

        // Built through the public refresh methods, which can later be called without a position
        // to relabel the button in place.
        _facebookButton = (GameObject)Instantiate(SmallMenuButton);
        ResetFacebookButtonStatus(new Vector3(xCoordinateCol1, yCoordinateRow2, zCoordinate));

        _signOutButton = (GameObject)Instantiate(SmallMenuButton);
        RefreshSignInButton (new Vector3(xCoordinateCol2, yCoordinateRow2, zCoordinate));

        // No icon name is passed, so InitButton hides both icons and shifts the label 0.32 left.
        _languageButton = (GameObject)Instantiate(SmallMenuButton);
        InitButton(_languageButton, new Vector3(xCoordinateCol1, yCoordinateRow3, zCoordinate), "LanguageButton",
                   Localiser.Localise("game_settings_language"), _onLanguageButtonPressed);

        // The wrapper runs the callback and then opens the credits view.
        _creditsButton = (GameObject)Instantiate(SmallMenuButton);
        InitButton(_creditsButton, new Vector3(xCoordinateCol2, yCoordinateRow3, zCoordinate), "CreditsButton",
                   Localiser.Localise("game_settings_credits"), OnCreditsButtonPressed);
    }

    /// <summary>
    /// Does nothing before InitButtons has created the button. Removing both handlers first stops
    /// repeated calls from stacking them. When signed in it uses the sign-out handler and label;
    /// otherwise the sign-in ones.
    /// </summary>
    public void RefreshSignInButton(Vector3? coords = null)
    {
        if (_signOutButton != null) 
        {
            var button = _signOutButton.GetComponent<tk2dUIItem>();
            if (button != null)
            {
                button.OnClick -= _onSignInButtonPressed;
                button.OnClick -= _onSignOutButtonPressed;
            }

            var onClick = _onSignOutButtonPressed;
            var label = "game_settings_signout";

            if (!MainController.Instance.Achievements.IsAuthenticated)
            {
                onClick = _onSignInButtonPressed;
                label = "game_settings_signin";
            }

            // After the override below, alpha ends at 1 whether or not the player is
            // authenticated, so InitButton leaves this button unfaded.
            float alpha = (!MainController.Instance.Achievements.IsAuthenticated ? 1f : disabledButtonAlpha);

            var iconName = "Googleplay_Icon_Png";

            if (MainController.Instance.Achievements.IsAuthenticated)
            {
                onClick = _onSignOutButtonPressed;
                alpha = 1f;
            }

            // The button is named SignOutButton in both states so InitButton's name check gives it
            // the large icon. A null coords keeps its current position.
            InitButton(_signOutButton, coords, "SignOutButton", Localiser.Localise(label), onClick, iconName, string.Empty, alpha);
        }
    }

    /// <summary>
    /// Needs _facebookButton to exist already, as there is no null check here. Unsubscribing before
    /// InitButton subscribes again leaves a single handler. The label follows IsFacebookLinked.
    /// </summary>
    public void ResetFacebookButtonStatus(Vector3? pos = null)
    {
        _facebookButton.GetComponent<tk2dUIItem>().OnClick -= _onFacebookButtonPressed;
        InitButton(_facebookButton, pos, 
            "FacebookButton",
            Unicorn.FacebookManager.Instance.IsFacebookLinked() ? Localiser.Localise("game_settings_logout") : Localiser.Localise("game_settings_login"),
            _onFacebookButtonPressed,
            "Facebook_Icon_Png");
    }

    /// <summary>
    /// The outer callback runs before the view opens.
    /// </summary>
    private void OnLicencesButtonPressed()
    {
        if (_onLicencesButtonPressed != null)
            _onLicencesButtonPressed();
        
        ShowLicencesScreen();
    }
	
    private void OnCreditsButtonPressed()
    {
        if (_onCreditsButtonPressed != null)
            _onCreditsButtonPressed();

        ShowCreditsScreen();
    }

    /// <summary>
    /// Loads the prefab from Resources on first use and places it at kZLicencesScreen under this
    /// object. It then hides everything the view covers and redirects back to HideLicencesScreen.
    /// </summary>
    private void ShowLicencesScreen() 
    {
        if (_licencesGO == null)
        {
            _licencesGO = (GameObject)Instantiate(Resources.Load("UI/Licences/UI_1920x1080"));
            _licencesGO.name = "Licences";
            _licencesGO.transform.SetPositionZ(kZLicencesScreen);
            _licencesGO.transform.parent = transform;
        }

        _licencesGO.SetActive(true);
        GameVersion.gameObject.SetActive(false);
        ButtonsContainer.SetActive(false);
        HeaderGO.SetActive(false);
        UserIDNameText.gameObject.SetActive(false);
        UserIDNumberText.gameObject.SetActive(false);

        // Swapping the handler makes back close this view instead of running the outer back
        // callback.
        BackButton.OnClick -= _onBackButtonPressed;
        BackButton.OnClick += HideLicencesScreen;
    }

    /// <summary>
    /// Reverses ShowLicencesScreen. It dereferences _licencesGO unchecked, so it relies on that
    /// view having been opened.
    /// </summary>
    private void HideLicencesScreen()
    {
        _licencesGO.SetActive(false);
        GameVersion.gameObject.SetActive(true);
        ButtonsContainer.SetActive(true);
        HeaderGO.SetActive(true);
        UserIDNameText.gameObject.SetActive(true);
        UserIDNumberText.gameObject.SetActive(true);

        BackButton.OnClick -= HideLicencesScreen;
        BackButton.OnClick += _onBackButtonPressed;
    }

    /// <summary>
    /// Unlike the licences view, this keeps the header visible and retitles it, and also hides the
    /// line break.
    /// </summary>
    private void ShowCreditsScreen()
    {
        ButtonsContainer.SetActive(false);
        CreditsTextBox.SetActive(true);

        // The length comes from WaitForTextUpdate; if the credits open before that coroutine has
        // finished, 0 is passed.
        var autoScrollCredits = FindObjectOfType<AutoscrollCredits>();

        if (autoScrollCredits != null)
            FindObjectOfType<AutoscrollCredits>().SetContentLength(_newContentLength);

        Localiser.LocaliseMesh(HeaderText, "game_settings_credits");

        BackButton.OnClick -= _onBackButtonPressed;
        BackButton.OnClick += HideCreditsScreen;

        CreditsContent.localPosition = Vector3.zero;

        LinebreakGO.SetActive(false);
        UserIDNameText.gameObject.SetActive(false);
        UserIDNumberText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Restores the settings title, the line break, the user id and the outer back callback.
    /// </summary>
    private void HideCreditsScreen()
    {
        ButtonsContainer.SetActive(true);
        CreditsTextBox.SetActive(false);

        BackButton.OnClick -= HideCreditsScreen;
        BackButton.OnClick += _onBackButtonPressed;

        Localiser.LocaliseMesh(HeaderText, "settings");

        LinebreakGO.SetActive(true);
        UserIDNameText.gameObject.SetActive(true);
        UserIDNumberText.gameObject.SetActive(true);
    }
    	
    /// <summary>
    /// The icon is chosen from the music status read after the callback has run, so it shows
    /// whatever state the callback left: Tick_Icon_Png for on, Toggle_Bg_Png for off.
    /// </summary>
    private void OnMusicButtonPressed()
    {
        if (_onMusicButtonPressed != null)
            _onMusicButtonPressed();

        // check status of Music
        if (MainController.Instance.GetMusicStatus())
            _musicButton.GetComponent<ReferenceManager>().GetButtonSmallIcon().SetSprite("Tick_Icon_Png");
        else
            _musicButton.GetComponent<ReferenceManager>().GetButtonSmallIcon().SetSprite("Toggle_Bg_Png");
    }
	
    /// <summary>
    /// Same pattern as the music wrapper, using the SFX status.
    /// </summary>
    private void OnSFXButtonPressed()
    {
        if (_onSFXButtonPressed != null)
            _onSFXButtonPressed();

        // check status of SFX
        if (MainController.Instance.GetSFXStatus())
            _SFXButton.GetComponent<ReferenceManager>().GetButtonSmallIcon().SetSprite("Tick_Icon_Png");
        else
            _SFXButton.GetComponent<ReferenceManager>().GetButtonSmallIcon().SetSprite("Toggle_Bg_Png");
    }

    /// <summary>
    /// Shared setup for grid buttons: optional move, rename, reparent, subscribe, label, 0.7
    /// background alpha, optional fade, then icon choice. The icon branch is picked from the name
    /// just set, so buttonName decides the icon kind. For example, "SignOutButton" contains
    /// "SignOut" and gets the large icon, while "MusicButton" gets the small one set from
    /// GetMusicStatus.
    /// </summary>
    private void InitButton(GameObject button, Vector3? coordinates, string buttonName, string buttonLabel, 
                            Action onButtonPressed, string iconSpriteName = "", string iconDisabledName = "", float disabledButtonAlpha = 1f)
    {
        // A null position leaves the button where it is, which the refresh methods rely on.
        if (coordinates != null) 
        {
            button.transform.position = (Vector3)coordinates;
        }

        button.name = buttonName;
        button.transform.parent = ButtonsContainer.transform;

        // A null handler is skipped, so that button gets no click handler from here.
        if (onButtonPressed != null)
            button.GetComponent<tk2dUIItem>().OnClick += onButtonPressed;
        
        var referenceManager = button.GetComponent<ReferenceManager>();

        Localiser.ReassignMeshMaterial(referenceManager.GetButtonText());
        referenceManager.GetButtonText().text = buttonLabel;
        referenceManager.GetButtonBackground().color = referenceManager.GetButtonBackground().color.WithA(0.7f);

        // An alpha in [0,1) fades the text, background and any icons and disables the press tween.
        // The default of 1 skips this.
        if (disabledButtonAlpha >= 0.0f && disabledButtonAlpha < 1.0f)
        {
            Color c = referenceManager.GetButtonText().color;
            referenceManager.GetButtonText().color = new Color(c.r, c.g, c.b, disabledButtonAlpha);

            c = referenceManager.GetButtonBackground().color;
            referenceManager.GetButtonBackground().color = new Color(c.r, c.g, c.b, disabledButtonAlpha);

            // according to the current locale of the settings menu buttons the language button (if localised), will not have
            // a small or large icon - this was from the legacy code in the settings menu.
            // for this reason there has been some extra checks for null objects below to ensure that it does not crash.
            // note the alpha of the icon object if present will also be set - several refernces to the 'GetButtonSmallIcon'
            // object have been tied into the functionality contained within this method (below),

            if (referenceManager.GetButtonSmallIcon() != null)
            {
                c = referenceManager.GetButtonSmallIcon().color;
                referenceManager.GetButtonSmallIcon().color = new Color(c.r, c.g, c.b, disabledButtonAlpha);
            }

            if (referenceManager.GetButtonLargeIcon() != null)
            {
                c = referenceManager.GetButtonLargeIcon().color;
                referenceManager.GetButtonLargeIcon().color = new Color(c.r, c.g, c.b, disabledButtonAlpha);
            }

            referenceManager.GetButtonBackground().color = new Color(c.r, c.g, c.b, disabledButtonAlpha);
            button.GetComponentInChildren<tk2dUITweenItem>().enabled = false;
        }
		
        // distinguish between large buttons (Facebook / Sign out) and small slider buttons by name.
        if (iconSpriteName == string.Empty)
        {
            // No icon: both icons are hidden and the label moves 0.32 left, as for the language
            // and credits buttons.
            referenceManager.GetButtonSmallIcon().gameObject.SetActive(false);
            referenceManager.GetButtonLargeIcon().gameObject.SetActive(false);
			
            referenceManager.GetButtonText().transform.position += Vector3.right * -0.32f;
        }
        else
        {
            // These offsets are relative, so each InitButton call on the same button, such as
            // every refresh of the Facebook or sign-in button, moves the icons another 0.15 along
            // z.
            referenceManager.GetButtonSmallIcon().transform.position += Vector3.forward * 0.15f; 
            referenceManager.GetButtonLargeIcon().transform.position += Vector3.forward * 0.15f; 
			
            // Facebook or SignOut should be large buttons
            if (button.name.Contains("Facebook") || button.name.Contains("SignOut"))
            {
                referenceManager.GetButtonLargeIcon().SetSprite(iconSpriteName);
				
                referenceManager.GetButtonSmallIcon().gameObject.SetActive(false);
                referenceManager.GetButtonLargeIcon().gameObject.SetActive(true);
            }
            // Music and SFX < should be small buttons
            else if (button.name.Contains("Music"))
            {
                referenceManager.GetButtonLargeIcon().gameObject.SetActive(false);
                referenceManager.GetButtonSmallIcon().gameObject.SetActive(true);

                // The small icon starts as the on sprite when music is on, otherwise the disabled
                // sprite.
                if (MainController.Instance.GetMusicStatus())
                {
                    referenceManager.GetButtonSmallIcon().SetSprite(iconSpriteName);
                }
                else
                {
                    referenceManager.GetButtonSmallIcon().SetSprite(iconDisabledName);
                }      				
            }
            else if (button.name.Contains("SFX"))
            {
                referenceManager.GetButtonLargeIcon().gameObject.SetActive(false);
                referenceManager.GetButtonSmallIcon().gameObject.SetActive(true);
							
                if (MainController.Instance.GetSFXStatus())
                {
                    referenceManager.GetButtonSmallIcon().SetSprite(iconSpriteName);
                }
                else
                {
                    referenceManager.GetButtonSmallIcon().SetSprite(iconDisabledName);
                }
            }
            else
            {
                // Any other named button with an icon uses the small icon.
                referenceManager.GetButtonSmallIcon().SetSprite(iconSpriteName);
                referenceManager.GetButtonSmallIcon().gameObject.SetActive(true);
                referenceManager.GetButtonLargeIcon().gameObject.SetActive(false);
            }
        }
        
        button.SetActive(true);
    }
	
    /// <summary>
    /// Three strips, one per grid row, set 1.46 above each row's y and 0.01 along z from the
    /// buttons. Instantiate keeps the template's x, which is shifted by -0.025. With row one at
    /// 1.02, the first strip sits at y 2.48.
    /// </summary>
    private void InitBacking(float yCoordinateRow1, float yCoordinateRow2, float yCoordinateRow3, float zCoordinate)
    {
        var yOffset = 1.46f;
        var xOffset = -0.025f;

        var backingButton = (GameObject)Instantiate(LargeButtonBacking);
        backingButton.transform.position = new Vector3(backingButton.transform.position.x + xOffset, yCoordinateRow1 + yOffset, zCoordinate + 0.01f);
        backingButton.transform.parent = ButtonsContainer.transform;
        backingButton.SetActive(true);

        backingButton = (GameObject)Instantiate(LargeButtonBacking);
        backingButton.transform.position = new Vector3(backingButton.transform.position.x + xOffset, yCoordinateRow2 + yOffset, zCoordinate + 0.01f);
        backingButton.transform.parent = ButtonsContainer.transform;
        backingButton.SetActive(true);

        backingButton = (GameObject)Instantiate(LargeButtonBacking);
        backingButton.transform.position = new Vector3(backingButton.transform.position.x + xOffset, yCoordinateRow3 + yOffset, zCoordinate + 0.01f);
        backingButton.transform.parent = ButtonsContainer.transform;
        backingButton.SetActive(true);
    }

    /// <summary>
    /// Each footer button is created only when its callback exists, and each has a fixed slot, so a
    /// missing one leaves a gap rather than shifting the rest. Support centre and contact fill the
    /// top row, privacy policy and licences the middle, and terms of service is centred below.
    /// </summary>
    private void InitFooterButtons(float xCoordinateCol1, float xCoordinateCol2, float xCoordinateMidCol, float yCoordinateRow1, float yCoordinateRow2, float yCoordinateRow3, float zCoordinate)
    {
        if (_onSupportCentreButtonPressed != null)
        {
            _supportCentreButton = (GameObject)Instantiate(SecondaryButton);
            InitFooterButton(_supportCentreButton, new Vector3(xCoordinateCol1, yCoordinateRow1, zCoordinate), 
                             "SupportCentreButton", Localiser.Localise("game_settings_support_centre"), _onSupportCentreButtonPressed);
        }

        if (_onContactCustomerServiceButtonPressed != null)
        {
            _contactCustomerServiceButton = (GameObject)Instantiate(SecondaryButton);
            InitFooterButton(_contactCustomerServiceButton, new Vector3(xCoordinateCol2, yCoordinateRow1, zCoordinate), 
                             "ContactCustomerServiceButton", Localiser.Localise("game_settings_contact_customer_service"), _onContactCustomerServiceButtonPressed);
        }

        if (_onPrivacyPolicyButtonPressed != null)
        {
            _privacyPolicyButton = (GameObject)Instantiate(SecondaryButton);
            InitFooterButton(_privacyPolicyButton, new Vector3(xCoordinateCol1, yCoordinateRow2, zCoordinate), 
                             "PrivacyPolicyButton", Localiser.Localise("game_settings_privacy_policy"), _onPrivacyPolicyButtonPressed);
        }

        if (_onLicencesButtonPressed != null)
        {
            _licencesButton = (GameObject)Instantiate(SecondaryButton);
            // Subscribes the wrapper, which also opens the licences view.
            InitFooterButton(_licencesButton, new Vector3(xCoordinateCol2, yCoordinateRow2, zCoordinate), 
                             "LicencesButton", Localiser.Localise("game_settings_licences"), OnLicencesButtonPressed);
        }

        if (_onTermsOfServiceButtonPressed != null)
        {
            _termsOfServiceButton = (GameObject)Instantiate(SecondaryButton);
            InitFooterButton(_termsOfServiceButton, new Vector3(xCoordinateMidCol, yCoordinateRow3, zCoordinate), 
                             "TermsOfServiceButton", Localiser.Localise("game_settings_terms_of_service"), _onTermsOfServiceButtonPressed);
        }
    }

    /// <summary>
    /// Like InitButton but without icons, with a fixed 4.0 font size, and subscribing through
    /// GetComponentInChildren. The callers already skip null callbacks and all use the default
    /// alpha of 1, so the fade branch is not taken.
    /// </summary>
    private void InitFooterButton (GameObject button, Vector3 position, string buttonName, string buttonLabel, 
                                   Action onButtonPressed, float disabledButtonAlpha = 1f)
    {
        button.transform.position = position;
        button.name = buttonName;
        button.transform.parent = ButtonsContainer.transform;
        button.GetComponentInChildren<tk2dUIItem>().OnClick += onButtonPressed;
        
        var referenceManager = button.GetComponent<ReferenceManager>();

        Localiser.ReassignMeshMaterial(referenceManager.GetButtonText());
        referenceManager.GetButtonText().text = buttonLabel;
        referenceManager.GetButtonText().fontSize = 4.0f;
        referenceManager.GetButtonBackground().color = referenceManager.GetButtonBackground().color.WithA(0.7f);

        if (disabledButtonAlpha >= 0.0f && disabledButtonAlpha < 1.0f)
        {
            Color c = button.GetComponentInChildren<TMPro.TextMeshPro>().color;
            button.GetComponentInChildren<TMPro.TextMeshPro>().color = new Color(c.r, c.g, c.b, disabledButtonAlpha);

            c = referenceManager.GetButtonBackground().color;
            referenceManager.GetButtonBackground().color = new Color(c.r, c.g, c.b, disabledButtonAlpha);
        }

        button.SetActive(true);
    }
    /// <summary>
    /// Runs on every enable. The credits box is switched on so its text can be measured, the four
    /// texts are localised, and the coroutine finishes the layout and switches the box off again.
    /// </summary>
    void OnEnable()
    {
        CreditsTextBox.SetActive(true);

        LocaliseMesh(CreditsText1, "credits_1");
        LocaliseMesh(CreditsText2, "credits_2");
        LocaliseMesh(CreditsText3, "credits_3");
        LocaliseMesh(CreditsText4, "credits_4");

        StartCoroutine(WaitForTextUpdate());
    }

    /// <summary>
    /// Besides localising, it turns off auto-sizing and swaps symbols. "™" becomes the rich-text
    /// "&lt;sup&gt;TM&lt;/sup&gt;", so "Game™" shows a superscript TM, and "©" is replaced by
    /// whatever Localiser.GetCopyrightSymbol returns.
    /// </summary>
    void LocaliseMesh(TMPro.TextMeshPro mesh, string field)
    {
        var text = Localiser.Localise(field);
        Localiser.ReassignMeshMaterial(mesh);
        mesh.enableAutoSizing = false;

        // if the legal symbols can be displayed, overwrite the copyright symbol
        mesh.text = text.Replace("™", "<sup>TM</sup>").Replace("©", Localiser.GetCopyrightSymbol());
    }

    IEnumerator WaitForTextUpdate()
    {
        // Waiting for the end of the frame lets the new text be rendered first, so the bounds read
        // below match the localised content.
        yield return new WaitForEndOfFrame();
        // The length is the four text heights plus the three logo heights plus 4.5. For example,
        // texts 2 high and logos 1 high give 8 + 3 + 4.5 = 15.5.
        _newContentLength = CreditsText1.bounds.size.y + CreditsText2.bounds.size.y + CreditsText3.bounds.size.y + CreditsText4.bounds.size.y +
            RennelorLogo.GetBounds().size.y + UnityLogo.GetBounds().size.y + MonotypeLogo.GetBounds().size.y + 4.5f;

        CreditsTextBox.GetComponent<tk2dUIScrollableArea>().ContentLength = _newContentLength;
        // Positions are set from the same bounds just measured.
        SetCreditsComponentsPositions();

        // Switched back off so the credits stay hidden until ShowCreditsScreen.
        CreditsTextBox.SetActive(false);
    }

    /// <summary>
    /// Stacks the elements top down in world space from y -3.3. Each logo goes below the previous
    /// text by that text's height plus its own height, with a small gap; each following text goes
    /// below the logo by the logo's height. Logos are centred at x 0, texts keep CreditsText1's x,
    /// and all share its z.
    /// </summary>
    private void SetCreditsComponentsPositions()
    {
        float x = 0.0f;
        
        // Ordering/layout is important as there are no layout groups to help us out,
        // as this was an early adaptation of moving to tmpro from GUI text components in
        // stacked game. we are forced to seperately stack elements.

        float textX = CreditsText1.transform.position.x;
        float topY = -3.3f;
        float topZ = CreditsText1.transform.position.z;

        CreditsText1.transform.position = new Vector3(textX, topY, topZ);

        // With CreditsText1 2 high and RennelorLogo 1 high, the logo lands at -3.3 - 2 - 1 - 0.35
        // = -6.65 and CreditsText2 at -6.65 - 1 = -7.65.
        RennelorLogo.transform.position = new Vector3(x, 
            CreditsText1.transform.position.y - CreditsText1.bounds.size.y - RennelorLogo.GetBounds().size.y - 0.35f,
            topZ);

        CreditsText2.transform.position = new Vector3(textX, RennelorLogo.transform.position.y - RennelorLogo.GetBounds().size.y,
                                                      topZ);
        
        // The gaps differ per pair: +0.1 and +0.15 pull UnityLogo and CreditsText3 up, while -0.1
        // pushes MonotypeLogo down.
        UnityLogo.transform.position = new Vector3(x, CreditsText2.transform.position.y - 
            CreditsText2.bounds.size.y - UnityLogo.GetBounds().size.y + 0.1f, topZ);

        CreditsText3.transform.position = new Vector3(textX, UnityLogo.transform.position.y - 
            UnityLogo.GetBounds().size.y + 0.15f, topZ);
        
        MonotypeLogo.transform.position = new Vector3(x, CreditsText3.transform.position.y - 
            CreditsText3.bounds.size.y - MonotypeLogo.GetBounds().size.y - 0.1f, topZ);
        
        CreditsText4.transform.position = new Vector3(textX, MonotypeLogo.transform.position.y - 
            MonotypeLogo.GetBounds().size.y + 0.1f, topZ);
    }
}
