/*
 * A Unity HUD that shows the current user's energy, XP and level, soft currency and hard currency,
 * all read from MainController.Instance.User. Its buttons open sections of the store or a settings
 * menu. Awake fills in the values, subscribes the click handlers and spawns stopped glow
 * particles, then deactivates the object; while the object is active, a coroutine refreshes energy
 * once per second. The settings button builds a settings menu and a background, and swaps the
 * Android back-button action, which closing restores. From settings, further handlers cover
 * language selection, Facebook link and unlink, achievements sign-in and sign-out, and external
 * links. _settingsMenuGO, _languageMenu and _abstractSettingsBackground are shared by the open,
 * language and close paths.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Localisation;
using Rennelor.Tools.Extensions;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;
using Unicorn;
using UnityEngine;
using Rennelor.Tools;
using Facebook.Unity;
using Unicorn.Store;
using Unicorn.Gateway.Api;
using Unicorn.Gateway.Api.Dto;
using TMPro;
using Unicorn.Gateway.CompiledProtocol;

public class UserStatUI : MonoBehaviour
{
	[SerializeField] tk2dUIProgressBar EnergyBar = null;
	[SerializeField] TextMeshPro EnergyBarText 	= null;
	[SerializeField] Transform EnergyIcon 		= null;
	
	[SerializeField] tk2dUIProgressBar XpBar 	 = null;
	[SerializeField] TextMeshPro PlayerLevel 	= null;
	[SerializeField] TextMeshPro XpText 		= null;
	[SerializeField] Transform XPIcon 			= null;
	
	[SerializeField] TextMeshPro SoftCurrencyText 	= null;
	[SerializeField] Transform SoftCurrencyIcon 	= null;
	
	[SerializeField] TextMeshPro HardCurrencyText 	= null;
	[SerializeField] Transform HardCurrencyIcon 	= null;
	
	[SerializeField] tk2dUIItem ReplenishEnergyButton 	= null;
	[SerializeField] tk2dUIItem AddHCButton 			= null;
	
	[SerializeField] tk2dUIItem SettingsButton 			= null;
	[SerializeField] tk2dSprite SettingsButtonIcon 		= null;
	[SerializeField] BoxCollider SettingsButtonCollider = null;
	
	[SerializeField] tk2dUIItem StoreButton 			= null;

	/// <summary>
	/// Last values written to the HUD. SetEnergyValues stores the rounded ints. _currentDisplayedSC
	/// is returned by GetCurrentDisplayedSC, so after FakeSoftCurrencyValue it can differ from the
	/// user's real balance.
	/// </summary>
	int _currentDisplayedEnergy 	= 0;
	int _currentDisplayedEnergyMax 	= 0;
	int _currentDisplayedSC 		= 0;
	
	/// <summary>
	/// Emitters under each instantiated glow prefab. They are stopped in Awake and replayed by the
	/// matching Play...Glow method.
	/// </summary>
	ParticleSystem[] _xPGlowParticles;
	ParticleSystem[] _energyGlowParticles;
	ParticleSystem[] _softCurrencyGlowParticles;
	ParticleSystem[] _hardCurrencyGlowParticles;

	/// <summary>
	/// Saved by BringToFront and written back by HideBarRoutine.
	/// </summary>
	Vector3 _previousPosition;
	
	/// <summary>
	/// Depth handed to BackgroundController when the settings background is created.
	/// </summary>
	float kSettingsMenuDepth 	= -6f;
	GameObject _settingsMenuGO 	= null;

	SettingsMenuUI _settingsMenuUI 					= null;
	/// <summary>
	/// Seconds taken by each settings icon fade, in either direction.
	/// </summary>
	float _settingsButtonFadeTime 					= 0.4f;

	AbstractBackground _abstractSettingsBackground;
	
	/// <summary>
	/// Set by DisableInput and cleared by EnableInput. The store and settings click handlers return
	/// early while it is true.
	/// </summary>
	bool _disableInput = false;
	
	/// <summary>
	/// Back-button action that was in effect when settings opened. SettingsScreenBackButtonPressed
	/// restores it and then clears it.
	/// </summary>
	Action _onBackButtonActionToRevertTo = null;

	AudioClip _currencyAddedSound;

	LanguageMenu _languageMenu = null;
	/// <summary>
	/// True while WaitForCMSRequestRoutine is pending, so repeated language back presses start only
	/// one wait.
	/// </summary>
	bool _waitingForCmsRequest = false;
	
	public bool InputDisabled { get { return _disableInput; } }
	
	/// <summary>
	/// World positions of the stat icons. Awake spawns each glow prefab at the matching point.
	/// </summary>
	public Vector3 XpEffectPoint 		{ get { return XPIcon.position; } }
	public Vector3 EnergyEffectPoint 		{ get { return EnergyIcon.position; } }
	public Vector3 SoftCurrencyEffectPoint 	{ get { return SoftCurrencyIcon.transform.position; } }
	public Vector3 HardCurrencyEffectPoint 	{ get { return HardCurrencyIcon.transform.position; } }

	/// <summary>
	/// Values are filled before anything else so the HUD is correct when first shown. The four
	/// subscriptions are removed in OnDestroy. The final SetActive(false) keeps the HUD hidden
	/// until something activates it, for example FakeSoftCurrencyValue.
	/// </summary>
	void Awake()
	{
        UpdateValues();
		
		// If the clip is missing the field stays null, and PlayCurrencyReceivedClip then plays
		// nothing.
		_currencyAddedSound = Resources.Load("sfx_projectunicorn_receiving_currency") as AudioClip;
		ReplenishEnergyButton.OnClick 	+= ReplenishAllEnergy;
		AddHCButton.OnClick 			+= OnAddHCButtonClicked;		
		SettingsButton.OnClick 			+= SettingsButtonOnClickHandler;
		StoreButton.OnClick 			+= StoreButtonOnClickHandler;

        _xPGlowParticles            = SpawnAndStopGlowParticles("ParticleFX/LevelPulse", 			XpEffectPoint);
		_energyGlowParticles        = SpawnAndStopGlowParticles("ParticleFX/EnergyPulse", 			EnergyEffectPoint);
		_softCurrencyGlowParticles	= SpawnAndStopGlowParticles("ParticleFX/SoftCurrencyPulse", 	SoftCurrencyEffectPoint);
		_hardCurrencyGlowParticles 	= SpawnAndStopGlowParticles("ParticleFX/HardCurrencyPulse", 	HardCurrencyEffectPoint);

		SetActive(false);
	}
	
	private void PlayCurrencyReceivedClip()
	{
		if (_currencyAddedSound != null)
		{
			AudioLib.Instance.PlayOneShotSFX(_currencyAddedSound);
		}
	}

	/// <summary>
	/// Each enable starts a fresh poll chain. Unity stops a MonoBehaviour's coroutines when its
	/// GameObject is deactivated, so toggling the HUD does not stack chains.
	/// </summary>
	void OnEnable()
	{
		StartCoroutine(EnergyUpdateRoutine(1.0f));
	}

	/// <summary>
	/// Only the four handlers from Awake are removed. Delegates added through RegisterForStoreOpen
	/// stay until UnRegisterForStoreOpen is called.
	/// </summary>
	void OnDestroy()
	{
		ReplenishEnergyButton.OnClick 	-= ReplenishAllEnergy;
		AddHCButton.OnClick 			-= OnAddHCButtonClicked;
		SettingsButton.OnClick 			-= SettingsButtonOnClickHandler;
		StoreButton.OnClick 			-= StoreButtonOnClickHandler;
	}

	/// <summary>
	/// Hides all four buttons and sets the flag the click handlers check. EnableInput reverses
	/// both.
	/// </summary>
	public void DisableInput()
	{
		ReplenishEnergyButton.gameObject.SetActive(false);
		AddHCButton.gameObject.SetActive(false);
		SettingsButton.gameObject.SetActive(false);
		StoreButton.gameObject.SetActive(false); 

		_disableInput = true;
	}
	
	public void EnableInput()
	{
		ReplenishEnergyButton.gameObject.SetActive(true);
		AddHCButton.gameObject.SetActive(true);
		SettingsButton.gameObject.SetActive(true);
		StoreButton.gameObject.SetActive(true); 

		_disableInput = false;
	}

	/// <summary>
	/// Saves the current position, then changes only z, to -14. A second call before HideAfterDelay
	/// restores the position overwrites the saved value with the already-moved one.
	/// </summary>
	public void BringToFront()
	{
		_previousPosition = transform.position;
		transform.position = new Vector3(transform.position.x, transform.position.y, -14f);
	}

	/// <summary>
	/// If the HUD is deactivated before the delay ends, the coroutine stops and the position is not
	/// restored.
	/// </summary>
	public void HideAfterDelay(float delay)
	{
		StartCoroutine(HideBarRoutine(delay));
	}

	private IEnumerator HideBarRoutine(float delay)
	{
		yield return new WaitForSeconds(delay);
		transform.position = _previousPosition;
	}

	/// <summary>
	/// Rather than looping, it waits, refreshes, then starts a new copy of itself. While the object
	/// stays active, energy is re-read about once every pollTime seconds.
	/// </summary>
	private IEnumerator EnergyUpdateRoutine(float pollTime)
	{
		yield return new WaitForSeconds(pollTime);
		ForceUpdateEnergy();
		StartCoroutine(EnergyUpdateRoutine(pollTime));
	}

	/// <summary>
	/// Re-reads all four stats from the user, replacing any value set with the Fake... methods.
	/// </summary>
	public void ForceUpdate()
	{
		ForceUpdateEnergy();
		ForceUpdateHardCurrency();
		ForceUpdateSoftCurrency();
		ForceUpdateXp();
	}
	
	public void ForceUpdateEnergy()
	{
		// These fields are written again, as rounded ints, inside SetEnergyValues when both energy
		// references exist.
		_currentDisplayedEnergy = MainController.Instance.User.CurrentEnergy;
		_currentDisplayedEnergyMax = MainController.Instance.User.MaximumEnergy;
		SetEnergyValues(_currentDisplayedEnergy, _currentDisplayedEnergyMax);
	}
	
	public void ForceUpdateXp()
	{
		User user = MainController.Instance.User;
		
		// xpInLevel becomes the bar numerator and GetXpInUserLevel the denominator. For example,
		// 250 and 1000 fill the bar to 0.25 and show 250/1,000; the separators depend on
		// Locale.Culture.
		int xpInLevel = user.GetCurrentXpInLevel();
		int xp = user.GetXpInUserLevel();
		int level = user.GetLevel();
		
		SetXpValues(xpInLevel, xp, level);
	}
	
	public void ForceUpdateSoftCurrency()
	{
		SetSoftCurrencyValue(MainController.Instance.User.GetSoftCurrency());
	}
	
	public void ForceUpdateHardCurrency()
	{
		SetHardCurrencyValue(MainController.Instance.User.GetHardCurrency());
	}
	
	/// <summary>
	/// Shows a number without changing user data. The next ForceUpdate or ForceUpdateHardCurrency
	/// overwrites it.
	/// </summary>
	public void FakeHardCurrencyValue(int value)
	{
		SetHardCurrencyValue(value);
	}
	
	/// <summary>
	/// Also stores the value in _currentDisplayedSC, so GetCurrentDisplayedSC returns the faked
	/// number. It also activates the HUD.
	/// </summary>
	public void FakeSoftCurrencyValue(int value)
	{
		SetSoftCurrencyValue(value);
		SetActive(true);
	}
	
	public void SetActive(bool isActive)
	{
		gameObject.SetActive(isActive);
	}

    /// <summary>
    /// Instantiates the prefab at spawnPosition under this HUD so it moves with it. It stops every
    /// ParticleSystem found beneath the prefab and returns them so the glow methods can replay
    /// them.
    /// </summary>
    private ParticleSystem[] SpawnAndStopGlowParticles(string resourcePath, Vector3 spawnPosition)
    {
        var go = Instantiate(Resources.Load(resourcePath)) as GameObject;
        go.transform.position = spawnPosition;
        // Setting transform.parent keeps the world position, so the emitter stays on the icon
        // after being parented.
        go.transform.parent = transform;
        var emitters = go.GetComponentsInChildren<ParticleSystem>();
        for (int index = 0; index < emitters.Length; index++)
        {
            emitters[index].Stop();
        }
        return emitters;
    }
    
    /// <summary>
    /// Same reads as ForceUpdate, done in one pass; called from Awake.
    /// </summary>
    private void UpdateValues()
	{
		var currentUser = MainController.Instance.User;
		int energy = currentUser.CurrentEnergy;
		int energyMax = currentUser.MaximumEnergy;
		int xPInLevel = currentUser.GetCurrentXpInLevel();
		int xP = currentUser.GetXpInUserLevel();
		int level = currentUser.GetLevel();
		
		SetSoftCurrencyValue(currentUser.GetSoftCurrency());
		SetHardCurrencyValue(currentUser.GetHardCurrency());
		SetXpValues(xPInLevel, xP, level);
		SetEnergyValues(energy, energyMax);
	}
	
	/// <summary>
	/// _currentDisplayedSC changes only when the text reference exists; otherwise
	/// GetCurrentDisplayedSC keeps the old number. The "N0" format groups digits and drops
	/// decimals, so 12345 shows as 12,345 in an English culture.
	/// </summary>
	private void SetSoftCurrencyValue(int sc)
	{
		if (SoftCurrencyText != null)
		{
			_currentDisplayedSC = sc;
			SoftCurrencyText.text = sc.ToString("N0", Locale.Culture);
		}
		else
		{
			Debug.LogWarning("SetSoftCurrency was called but the SoftCurrencyText reference was null");
		}
	}
	
	public int GetCurrentDisplayedSC()
	{
		return _currentDisplayedSC;
	}
	
	/// <summary>
	/// Unlike soft currency, no displayed value is kept.
	/// </summary>
	private void SetHardCurrencyValue(int hc)
	{
		if (HardCurrencyText != null)
		{
			HardCurrencyText.text = hc.ToString("N0", Locale.Culture);
		}
		else
		{
			Debug.LogWarning("SetHardCurrency was called but the HardCurrencyText reference was null");
		}
	}

	/// <summary>
	/// numerator is the XP earned within the level, and denominator is the XP the level needs.
	/// </summary>
	private void SetXpValues(int numerator, int denominator, int level)
	{
		if (PlayerLevel != null)
		{
			PlayerLevel.text = level.ToString();
		}
		else
		{
			Debug.LogWarning("SetXpValues called but PlayerLevel reference is null");
		}
		
		if (XpBar != null && XpText != null)
		{
			// At the level cap, the text becomes a localised string and the bar keeps its previous
			// value. At any other level the fill is computed.
			if (level == MainController.Instance.CMSData.PlayerXpSettings.LevelCap)
			{
				Localiser.LocaliseMesh(XpText, "xp_levelcap_full");
			}
			else
			{
				// The float cast avoids integer division. With a denominator of 0, float division
				// yields infinity or NaN rather than throwing.
				XpBar.Value = numerator / (float)denominator;
				XpText.text = string.Format("{0}/{1}", numerator.ToString("N0", Locale.Culture), denominator.ToString("N0", Locale.Culture));
			}
		}
		else
		{
			Debug.LogWarning("SetXpValues called but XpBar and/or XpText references are null");
		}
	}
	
	/// <summary>
	/// The text shows rounded values, while the bar uses the raw ratio clamped to 0..1. For
	/// example, 12 of 10 energy shows 12/10 with a full bar.
	/// </summary>
	private void SetEnergyValues(float value, float max)
	{
		if (EnergyBar != null	&& EnergyBarText != null)
		{
			int intValue = Mathf.RoundToInt(value);
			int intMax = Mathf.RoundToInt(max);
			EnergyBarText.text 			= string.Format("{0}/{1}", intValue.ToString("N0", Locale.Culture), intMax.ToString("N0", Locale.Culture));
			EnergyBar.Value 			= Mathf.Clamp(value / max, 0, 1);
			
			_currentDisplayedEnergy = intValue;
			_currentDisplayedEnergyMax = intMax; 
		}
		else
		{
			Debug.LogWarning("Set energy values called but either energy bar or energy bar text reference is null");
		}
	}
	
	/// <summary>
	/// The settings icon fades before the input check, so it fades even while input is disabled.
	/// Opens the Energy section of the store at depth -10 and passes the back action captured at
	/// click time. The close callback re-shows the store button.
	/// </summary>
	private void ReplenishAllEnergy()
	{        
		// Goes through MainController's HUD reference. FadeSettingsIcon(false) does nothing while
		// a tutorial is unfinished.
		MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
		
		if (_disableInput)
		{
			return;
		}
		
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		StoreManager storeManager = MainController.Instance.StoreManager;
			
		Action currentAndroidBackButton = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
		storeManager.Open(StoreManager.Sections.Energy, () =>
		                                                                  {
			StoreButton.gameObject.SetActive(true);												
		}, -10f, null, null, currentAndroidBackButton);
	}

	/// <summary>
	/// Adds the action to all three store-opening buttons, so it runs alongside the built-in
	/// handlers on each click. Remove it by passing the same delegate to UnRegisterForStoreOpen.
	/// Null button references are skipped.
	/// </summary>
	public void RegisterForStoreOpen(Action action)
	{
		if (StoreButton != null)
		{
			StoreButton.OnClick += action;
		}
		
		if (ReplenishEnergyButton != null)
		{
			ReplenishEnergyButton.OnClick += action;
		}
		
		if (AddHCButton != null)
		{
			AddHCButton.OnClick += action;
		}		
	}
	
	public void UnRegisterForStoreOpen(Action action)
	{
		if (StoreButton != null)
		{
			StoreButton.OnClick -= action;
		}
		
		if (ReplenishEnergyButton != null)
		{
			ReplenishEnergyButton.OnClick -= action;
		}
		
		if (AddHCButton != null)
		{
			AddHCButton.OnClick -= action;
		}	
	}

	/// <summary>
	/// Same flow as ReplenishAllEnergy, but opens the Gems section.
	/// </summary>
	private void OnAddHCButtonClicked()
	{
		MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
		
		if (_disableInput)
		{
			return;
		}
		
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		StoreManager storeManager = MainController.Instance.StoreManager;

        Action currentAndroidBackButton = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
		storeManager.Open(StoreManager.Sections.Gems, () =>
		                                                                  {
			StoreButton.gameObject.SetActive(true);
		}, -10f, null, null, currentAndroidBackButton);	
	}
	
	/// <summary>
	/// Unlike the energy and gem handlers, this one does not fade the settings icon.
	/// </summary>
	private void StoreButtonOnClickHandler()
	{
		if (_disableInput)
		{
			return;
		}
		
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		StoreManager storeManager = MainController.Instance.StoreManager;

        Action currentAndroidBackButton = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
        storeManager.Open(StoreManager.Sections.Offers, () =>
		                                                                  {
			StoreButton.gameObject.SetActive(true);
		}, -10f, null, null, currentAndroidBackButton);
	}
	
	/// <summary>
	/// Each click builds a fresh menu and background, shows both and fades the background in over
	/// 0.1 s. It then saves the current Android back action and replaces it with the settings close
	/// handler, which puts the saved action back.
	/// </summary>
	public void SettingsButtonOnClickHandler()
	{
		if (_disableInput)
		{
			return;
		}

        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);

        FadeSettingsIcon(false);

		// Must come before the lines below, which use the objects it creates.
		InstantiateSettings();

        _abstractSettingsBackground.gameObject.SetActive(true);
		
		_settingsMenuGO.SetActive(true);

		_abstractSettingsBackground.FadeInAbstractBackground(0.1f);

		_onBackButtonActionToRevertTo = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
		MainController.Instance.AndroidBackButton.SetBackButton(SettingsScreenBackButtonPressed);
	}

    /// <summary>
    /// While a tutorial is unfinished, the button is hidden with alpha 0 and no collider, whatever
    /// setActive is. Otherwise the change happens at once, with no tween.
    /// </summary>
    public void SetSettingsIconActive(bool setActive)
    {
		if (MainController.Instance.User.IsTutorialInProgressButNotComplete() || setActive == false)
        {
            SettingsButtonIcon.color = SettingsButtonIcon.color.WithA(0);
            SettingsButton.gameObject.SetActive(false);
            SettingsButtonCollider.enabled = false;
        }
		else
		{
			SettingsButton.gameObject.SetActive(setActive);
	        SettingsButtonIcon.color = SettingsButtonIcon.color.WithA(1);
	        SettingsButtonCollider.enabled = true;
		}
    }

    /// <summary>
    /// Fade-in always runs. Fade-out is skipped while a tutorial is unfinished, leaving the icon as
    /// it is.
    /// </summary>
    public void FadeSettingsIcon(bool fadeIn)
    {
        if (fadeIn)
        {
                FadeInSettingsButton();
        }
        else if (!MainController.Instance.User.IsTutorialInProgressButNotComplete())
        {
            FadeOutSettingsButton();
        }
    }

    /// <summary>
    /// Any running tween on the icon is cancelled first so two fades never run together. If any
    /// alpha remains, the collider is disabled at once and alpha is tweened from 1, not from its
    /// current value, down to 0. The button is deactivated when the tween completes.
    /// </summary>
    void FadeOutSettingsButton()
    {
        LeanTween.cancel(SettingsButtonIcon.gameObject);

        if (SettingsButtonIcon.color.a > 0)
        {
            SettingsButtonCollider.enabled = false;

            LeanTween.value(SettingsButtonIcon.gameObject, 1f, 0f, _settingsButtonFadeTime)
             .setOnUpdate((float value) =>
             {
                 SettingsButtonIcon.color = SettingsButtonIcon.color.WithA(value);
             })
             .setOnComplete(() =>
             {
	             SettingsButton.gameObject.SetActive(false);
             });
        }
    }

    /// <summary>
    /// The button is activated before the tween so the fade is visible. The collider is enabled
    /// only when the fade completes, so clicks are ignored mid-fade.
    /// </summary>
    void FadeInSettingsButton()
    {
        LeanTween.cancel(SettingsButtonIcon.gameObject);

        if (SettingsButtonIcon.color.a < 1)
        {
            SettingsButton.gameObject.SetActive(true);

            LeanTween.value(SettingsButtonIcon.gameObject, 0f, 1f, _settingsButtonFadeTime)
             .setOnUpdate((float value) =>
             {
                 SettingsButtonIcon.color = SettingsButtonIcon.color.WithA(value);
             })
             .setOnComplete(() =>
             {
                SettingsButtonCollider.enabled = true;
             });
        }
    }
    
    /// <summary>
    /// Creates the menu at z = -10 and a background at kSettingsMenuDepth, both inactive; the
    /// caller activates them. If the prefab has no SettingsMenuUI, InitSettingsMenu does nothing.
    /// </summary>
    private void InstantiateSettings()
    {
		_settingsMenuGO = Instantiate(Resources.Load("UI/SettingsMenu/UI_1920x1080")) as GameObject;
		
		_settingsMenuGO.name = "SettingsMenu";
		_settingsMenuGO.transform.position = new Vector3(0, 0, -10f);
		_settingsMenuGO.SetActive(false);

        _abstractSettingsBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(kSettingsMenuDepth);
		_abstractSettingsBackground.gameObject.SetActive(false);
        
	    _settingsMenuUI = _settingsMenuGO.GetComponent<SettingsMenuUI>();

        InitSettingsMenu();
    }

    void InitSettingsMenu ()
    {
        if (_settingsMenuUI != null)
        {
            // The callbacks are positional, so their order must match the parameter order of
            // SettingsMenuUI.Init.
            _settingsMenuUI.Init(PrivacyPolicyButtonPressed,
                                    CreditsButtonPressed,
                                    SettingsScreenBackButtonPressed,
                                    MusicButtonPressed,
                                    SFXButtonPressed,
                                    LanguageButtonPressed,
                                    LicencesButtonPressed,
                                    FacebookButtonPressed,
                                    SignOutButtonPressed,
                                    SignInButtonPressed,
                                    OnSupportCentrePressed,
                                    OnContactCustomerServicePressed,
                                    OnTermsOfServicePressed);
        }
    }

	/// <summary>
	/// Skipped when no settings menu has been built or it has no SettingsMenuUI.
	/// </summary>
	private void RefreshSignInButtonOnAuthentication()
	{
	    if (_settingsMenuUI != null)
	    {
	        _settingsMenuUI.RefreshSignInButton();
	    }
	}

	private void PrivacyPolicyButtonPressed()
	{
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		Application.OpenURL(Localiser.Localise("privacy_policy_website"));	
	}

	private void CreditsButtonPressed()
	{
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
	}
	
	/// <summary>
	/// Hides the menu, restores the settings icon and fades the background out over 0.1 s. The
	/// completion callback destroys the menu, any language menu and the background. The saved back
	/// action is then restored.
	/// </summary>
	private void SettingsScreenBackButtonPressed()
	{
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		if (_settingsMenuGO != null)
		{
			_settingsMenuGO.SetActive(false);
		    SetSettingsIconActive(true);
		}

        _abstractSettingsBackground.FadeOutAbstractBackground(0.1f, () => {
		    									        										  // this is a bit of a hack
		    	if (_settingsMenuGO != null)													  // but the prev-scene sometimes calls it
		    	{																				  // as well so check to make sure we haven't 
		        	GameObject.Destroy(_settingsMenuGO);										  // freed it first
		    	}
				
				if(_languageMenu != null)
				{
					GameObject.Destroy(_languageMenu.gameObject);	
				}
				
				if(_abstractSettingsBackground.gameObject != null)
				{
					GameObject.Destroy(_abstractSettingsBackground.gameObject);	
				}
		    });
		
		// If nothing was saved, the current back action is left as it is.
		if (_onBackButtonActionToRevertTo != null)
		{
			MainController.Instance.AndroidBackButton.SetBackButton(_onBackButtonActionToRevertTo);
			_onBackButtonActionToRevertTo = null;
		}
	}
	
	private void MusicButtonPressed()
	{
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		const bool enabled = true;
		const bool disabled = false;
		// Flips the stored flag: true becomes false and false becomes true.
		bool toggleMusic = MainController.Instance.GetMusicStatus() != enabled ? enabled : disabled;
		MainController.Instance.SetMusicStatus(toggleMusic);
	}

	private void SFXButtonPressed()
	{
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		const bool enabled = true;
		const bool disabled = false;
		// Same flip as the music toggle, applied to sound effects.
		bool toggleSFX = MainController.Instance.GetSFXStatus() != enabled ? enabled : disabled;
		MainController.Instance.SetSFXStatus(toggleSFX);
	}

	/// <summary>
	/// Shows the language menu at z = -10 and only hides the settings menu. Settings is shown again
	/// from the language back path or from a failed download.
	/// </summary>
	private void DisplayLanguageMenu()
	{
		GameObject loaded = Instantiate(Resources.Load("UI/Languages/UI_1920x1080")) as GameObject;
		loaded.name = "LanguageMenu";
		loaded.transform.position = new Vector3(0, 0, -10f);
		loaded.SetActive(true);

		_settingsMenuGO.SetActive(false);
		_languageMenu = loaded.GetComponent<LanguageMenu>();
		_languageMenu.Init(LanguageChosen, OnLanguageBackButtonPressed);
	}

	/// <summary>
	/// Without storage permission, it asks through RequestExternalStoragePermissionsFlow and opens
	/// the menu only if the request is granted; a denial only logs.
	/// </summary>
	private void LanguageButtonPressed()
	{
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		RequestExternalStoragePermissionsFlow.Log("Language button pressed");

        if (MainController.Instance.HasExternalStoragePermission == false)
		{
            RequestExternalStoragePermissionsFlow.Log("Don't have external storage permission, ask for it");
            RequestExternalStoragePermissionsFlow.RequestPermission("permissions_external_language_msg",
				() => 
				{
					RequestExternalStoragePermissionsFlow.Log("LanguageButton permission granted");
					MainController.Instance.HasExternalStoragePermission = true;
					DisplayLanguageMenu();
				},
				() => 
				{
					RequestExternalStoragePermissionsFlow.Log("LanguageButton permission DENIED");
				}, true);
		}
		else
		{
			DisplayLanguageMenu();
		}
	}

	/// <summary>
	/// The wait runs as a coroutine on MainController, not on this HUD.
	/// </summary>
	private void OnLanguageBackButtonPressed()
	{
        if (!_waitingForCmsRequest) // if request in progress wait
        {
            _waitingForCmsRequest = true;
            MainController.Instance.StartCoroutine(WaitForCMSRequestRoutine());
        }
	}

	/// <summary>
	/// Checks each frame until no CMS request is in progress. It then clears the flag, destroys the
	/// language menu and shows settings again.
	/// </summary>
	private IEnumerator WaitForCMSRequestRoutine()
	{        
		while(GamefuelCMS.IsRequestInProgress())
		{
			yield return null;
		}
		_waitingForCmsRequest = false;
		Destroy(_languageMenu.gameObject);

		_settingsMenuGO.SetActive(true);
	}

	/// <summary>
	/// Destroys the language menu, saves the three Locale codes, applies the chosen ones and
	/// reloads the localisation. On success it destroys the settings background and restarts the
	/// game. On failure it restores the saved codes and shows the settings menu again.
	/// </summary>
	private void LanguageChosen(CMS.Language language)
	{
		Destroy(_languageMenu.gameObject);

		// store the old locale settings just incase the download fails
		string oldLanguage = Locale.LanguageCode;
	    string oldLocale = Locale.LocaleCode;
		string oldCulture = Locale.CultureCode;

        // set the new language
		if (language.LanguageId == null || language.LanguageId == string.Empty)
		{
			Locale.LanguageCode = string.Empty;
		}
		else
		{
			// Only the text before the first space is kept; for example "pt BR" becomes "pt". The
			// locale id below is treated the same way.
			Locale.LanguageCode = language.LanguageId.Split(' ')[0];
		}

		if (language.LocaleId == null || language.LocaleId == string.Empty)
		{
			Locale.LocaleCode = string.Empty;
		}
		else
		{
			Locale.LocaleCode = language.LocaleId.Split(' ')[0];
		}

		// CultureId is assigned as given, with no empty or null check.
		Locale.CultureCode = language.CultureId;

        // download new language, revert to old language if we fail
        Localiser.InitWithLoad(MainController.Instance.gameObject, (success) =>
		{
			if (!success)
			{
				Locale.LanguageCode = oldLanguage;
				Locale.LocaleCode = oldLocale;
				Locale.CultureCode = oldCulture;
        		
				_settingsMenuGO.SetActive(true);
				return;
			}
            
            if (_settingsMenuGO != null)
	        {
	            GameObject.Destroy(_abstractSettingsBackground.gameObject);
	        }

	        MainController.Instance.RestartGame();
		});
	}
	
	private void LicencesButtonPressed()
	{
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
	}
	
	/// <summary>
	/// If linked, a prompt asks for confirmation. Confirm unlinks on the server, resets the button,
	/// logs out of Facebook and restarts once the token clears. The unlink error callback and
	/// Cancel do nothing. If not linked, it logs in; on success it sends a signup event tagged
	/// "settings_menu" and resets the button.
	/// </summary>
	private void FacebookButtonPressed()
	{
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);

		if (FacebookManager.Instance.IsFacebookLinked())
		{
			Action confirmAction = ()=>{
                MainController.Instance.UnicornClient.FacebookUnlink((status) =>
                    {
                        if (_settingsMenuUI != null)
                        {
                            _settingsMenuUI.ResetFacebookButtonStatus();
                        }

                        FacebookManager.Instance.Logout(); // removes token from facebooklibrary

                        MainController.Instance.StartCoroutine(BlockUntilLoggedOutThenRestart());
                    },
                    (error) =>
                    {
                    });
            };

			MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("facebook_logout_title"), 
			                                                   Localiser.Localise("facebook_logout_text"), 
			                                                   Localiser.Localise("button_confirm"), 
			                                                   confirmAction, 
			                                                   Localiser.Localise("button_cancel"),
			                                                   () => {}, null, true);
		}
		else
		{
			FacebookManager.Instance.Login((success) =>
			{
                if (success)
                {
                    User user = MainController.Instance.User;
                    if (user != null)
                    {
                        user.SendFBSignupEvent("settings_menu");
                    }

                    if (_settingsMenuUI != null)
                    {
                        _settingsMenuUI.ResetFacebookButtonStatus();
                    }
                }
			});
		}
	}
	
	/// <summary>
	/// Shows a spinner and checks each frame until the Facebook SDK's current access token is null,
	/// then hides the spinner and restarts the game. It is started on MainController.
	/// </summary>
	IEnumerator BlockUntilLoggedOutThenRestart()
	{
        MainController.Instance.PopupController.ShowSpinner();

		while(AccessToken.CurrentAccessToken != null)
		{
			yield return null;
		}
		
		MainController.Instance.PopupController.HideSpinner();

		MainController.Instance.RestartGame();
	}
	
	/// <summary>
	/// Acts only when achievements are authenticated. Both prompt answers restore the back action
	/// captured before the prompt. Yes then signs out and refreshes the sign-in button.
	/// </summary>
	void SignOutButtonPressed()
	{
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		if(MainController.Instance.Achievements.IsAuthenticated)
		{
            Action curBackButton = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();

			MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("authentication_android_sign_out_title"),
				Localiser.Localise("authentication_android_sign_out_msg"),
				Localiser.Localise("yes"),
				() =>
				{
					// note, the android achievements uses the BackButton so we unset the backbutton for turning off,
					// then which sets the back button to whatever it was previously used for till it is turned off.
					if (curBackButton != null)
					{
						MainController.Instance.AndroidBackButton.SetBackButton(curBackButton);
					}

					MainController.Instance.Achievements.SignOutAndroid ();
					RefreshSignInButtonOnAuthentication();
				},
				Localiser.Localise("no"),
				() =>
				{
					if (curBackButton != null)
					{
						MainController.Instance.AndroidBackButton.SetBackButton(curBackButton);
					}
				},
				null, true);
		}
	}

	/// <summary>
	/// Does nothing if already authenticated. Either outcome refreshes the sign-in button, and a
	/// failure also shows a message.
	/// </summary>
	void SignInButtonPressed()
	{  
		if(!MainController.Instance.Achievements.IsAuthenticated)
		{
			MainController.Instance.Achievements.Authenticate(() => {
				RefreshSignInButtonOnAuthentication();
			},
			() => {
				RefreshSignInButtonOnAuthentication();
				MainController.Instance.Achievements.ShowAuthenticationFailedMsg();
			});
		}	
	}

    private void OnSupportCentrePressed()
    {
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
        Application.OpenURL(Localiser.Localise("support_website"));
    }

    private void OnContactCustomerServicePressed()
    {
		GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
        
        // Opens the localised support URL. The Close action and the third callback do nothing.
        Action onPressVisit = () =>
        {
            Application.OpenURL(Localiser.Localise("customer_support_url"));
        };

        Action onPressClose = () =>
        {

        };

        MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("customer_support_title"),
            Localiser.Localise("customer_support_message"),
            Localiser.Localise("button_visit"),
            onPressVisit,
            Localiser.Localise("button_close"),
            onPressClose,
                () => { }, true
        );
    }

    private void OnTermsOfServicePressed()
    {
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
		Application.OpenURL(Localiser.Localise("terms_of_service_website")); 
    }

    /// <summary>
    /// Replays every emitter under the XP glow prefab and plays the currency clip. The three
    /// methods below do the same for their own stats.
    /// </summary>
    public void PlayXPBarGlow()
    {
        for (int i = 0; i < _xPGlowParticles.Length; i++)
        {
            _xPGlowParticles[i].Play();
        }
		PlayCurrencyReceivedClip();
    }

    public void PlayEnergyBarGlow()
    {
        for (int i = 0; i < _energyGlowParticles.Length; i++)
        {
            _energyGlowParticles[i].Play();
        }
		PlayCurrencyReceivedClip();
    }

	public void PlaySoftCurrencyBarGlow()
    {
        for (int i = 0; i < _softCurrencyGlowParticles.Length; i++)
        {
            _softCurrencyGlowParticles[i].Play();
        }
		PlayCurrencyReceivedClip();
    }

	public void PlayHardCurrencyBarGlow()
    {
        for (int i = 0; i < _hardCurrencyGlowParticles.Length; i++)
        {
            _hardCurrencyGlowParticles[i].Play();
        }
		PlayCurrencyReceivedClip();
    }

    public bool SettingsOrLanguageMenuVisible()
    {
        // && binds tighter than ||, so this is true if the settings menu is active, or if a
        // language menu exists and is active.
        return (_settingsMenuGO != null && _settingsMenuGO.activeInHierarchy) || _languageMenu != null && _languageMenu.gameObject.activeInHierarchy;
    }
}
