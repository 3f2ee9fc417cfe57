/*
 * Runs a three-step profile creation flow inside one scene: picking a witch or wizard identity,
 * scrolling two name lists to pick a first and last name, then confirming the combination. Every
 * move between steps goes through SetupScreen, which rebinds the accept and back handlers and
 * hands off to HandleScreenTransition. That method fades the current screen out, swaps which
 * screen objects are active, then fades the new one in while ClickMask is up. The name lists are
 * built on entering the name step from a rotated copy of each array, and the chosen list rows are
 * mapped back through the same rotation when a name is accepted. Init must run first, as it stores
 * the callbacks and last names and wires the buttons and arrows; callers learn of each step
 * through those callbacks and read the result with the two getters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rennelor;
using Localisation;
using Rennelor.Tools.Extensions;
using TMPro;
using UnityEngine;
using Unicorn;
using CMS;
using Unicorn.Gateway.Api.Dto;

public class ProfileUI : MonoBehaviour
{
	/// <summary>
	/// Supplies the first-name pool for a gender; it is called on each entry into the name screen
	/// and its list is copied to an array.
	/// </summary>
	public delegate List<string> GetFirstNamesDelegate(Gender gender);
	
	[Header("Screens")]
	[SerializeField] private GameObject ScreenChooseIdentity;
	[SerializeField] private GameObject ScreenChooseName;
	[SerializeField] private GameObject ScreenConfirmation;
	
	[Header("Header")]
	[SerializeField] private GameObject HeaderGameObject;
	[SerializeField] private TextMeshPro HeaderText;
	
	[Header("Choose Identity Screen")]
	[SerializeField] private tk2dSprite CharacterGlowSprite;
	[SerializeField] private tk2dUIItem WitchButton;
	[SerializeField] private tk2dUIItem WizardButton;
	[SerializeField] private Transform WitchButtonSprite;
	[SerializeField] private Transform WizardButtonSprite;
	
	[Header("Choose Name Screen")]
	[SerializeField] private Transform FirstNameContentContainer;
	[SerializeField] private ContainerScroll FirstNameContainerScroll;
	[SerializeField] private Transform LastNameContentContainer;
	[SerializeField] private ContainerScroll LastNameContainerScroll;
	[SerializeField] private tk2dUIItem RandomButton;
	[SerializeField] private GameObject EntryText;
	[SerializeField] private Transform Mask;

	[Header("Confirmation Screen")]
	[SerializeField] private TextMeshPro ConfirmationText;

	[Header("Fade Elements")]
	[SerializeField] private TextMeshPro[] ChooseIdentityLabels;
	[SerializeField] private tk2dSprite[] ChooseIdentitySprites;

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
    /// Callbacks from Init, each invoked after the matching step has updated local state: witch or
    /// wizard picked, name accepted, identity confirmed.
    /// </summary>
    private Action _onWitchPressed;
    private Action _onWizardPressed;
    private Action _onAcceptName;
    private Action _onIdentityConfirmation;
	private GetFirstNamesDelegate _getFirstNames;
	
	/// <summary>
	/// Guards OnIdentityChosen so the continue handler is attached once per visit to the identity
	/// screen; BackToChooseIdentity clears it again.
	/// </summary>
	private bool _identityChosen = false;
	/// <summary>
	/// Vertical spacing between name entries, given by Init; used both to lay out entries and to
	/// initialise the two scroll lists.
	/// </summary>
	private float _entryHeight;

	/// <summary>
	/// Glow alpha range; the glow fades between these, and the identity-screen fade multiplies its
	/// alpha by the maximum.
	/// </summary>
	private float _maxAlphaGlow = 0.6f;
	private float _minAlphaGlow = 0;

	private string[] _firstNames;
	private string[] _lastNames;
	
	private IdentityType _identity;
	private string _firstName;
	private string _lastName;
	
	/// <summary>
	/// Offsets by which each name list is rotated when displayed; OnAcceptName adds them back to
	/// the scroll index to find the array entry.
	/// </summary>
	private int _randomStartingIndexFirstNames;
	private int _randomStartingIndexLastNames;

	/// <summary>
	/// Copies of the first-name arrows, made in Init for the last-name list.
	/// </summary>
	private GameObject _lastNameUpArrow;
	private GameObject _lastNameDownArrow;

	/// <summary>
	/// The screen currently shown, recorded after each fade-out so the next transition fades out
	/// the right elements. Before the first transition the label and sprite arrays are null, and
	/// ChangeScreenAlpha skips them.
	/// </summary>
	private ProfileScene.Screens _actualScreen;
	private TextMeshPro[] _actualScreenLabels;
	private tk2dSprite[] _actualScreenSprites;



	public void Init(Action onWitchPressed, Action onWizardPressed, Action onAcceptName, Action onIdentityConfirmation, GetFirstNamesDelegate GetFirstNames, string[] lastNames, ProfileScene.Screens currentScreen, float entryHeight)
	{
		// The first transition starts here, before the callbacks are stored; its fade-out and
		// screen swap finish later through LeanTween.
		SetupScreen(currentScreen);
		_entryHeight = entryHeight;
		
		_onWitchPressed = onWitchPressed;
		_onWizardPressed = onWizardPressed;
		_onAcceptName = onAcceptName;
		_onIdentityConfirmation = onIdentityConfirmation;
		_getFirstNames = GetFirstNames;
		_lastNames = lastNames;

		// Continue starts dimmed, as no identity is picked yet; OnIdentityChosen restores it to
		// full alpha.
		GreyOutContinueButton();
		Localiser.LocaliseMesh(ContinueButtonText, "button_continue");
		
		WitchButton.OnClick += OnWitchPressed;
		WizardButton.OnClick += OnWizardPressed;
		RandomButton.OnClick += OnRandomPressed;

		// The glow stays invisible until a character button is pressed.
		CharacterGlowSprite.color = CharacterGlowSprite.color.WithA(0);

		// All four arrows share this z, 2.6 below the original up arrow's z.
		float zTemp = UpArrowGameObject.transform.position.z - 2.6f;

		// The last-name list gets its own up and down arrows, placed at that list's x, keeping the
		// originals' y, and parented beside its scroll object.
		_lastNameUpArrow = Instantiate(UpArrowGameObject);
		_lastNameUpArrow.transform.position = new Vector3(LastNameContentContainer.position.x, _lastNameUpArrow.transform.position.y, zTemp);
		_lastNameUpArrow.transform.parent = LastNameContainerScroll.transform.parent;
		
		_lastNameDownArrow = Instantiate(DownArrowGameObject);
		_lastNameDownArrow.transform.position = new Vector3(LastNameContentContainer.position.x, _lastNameDownArrow.transform.position.y, zTemp);
		_lastNameDownArrow.transform.parent = LastNameContainerScroll.transform.parent;

		// The original arrows are moved over the first-name list and serve it from here on.
		UpArrowGameObject.transform.position = new Vector3(FirstNameContentContainer.position.x, UpArrowGameObject.transform.position.y, zTemp);
		DownArrowGameObject.transform.position = new Vector3(FirstNameContentContainer.position.x, DownArrowGameObject.transform.position.y, zTemp);

		// Each arrow's press and release go to the matching Pressed and Released handlers: the
		// clones drive the last-name scroll, the originals the first-name scroll.
		_lastNameUpArrow.GetComponent<tk2dUIItem>().OnDown += LastNameContainerScroll.OnArrowUpPressed;
		_lastNameDownArrow.GetComponent<tk2dUIItem>().OnDown += LastNameContainerScroll.OnArrowDownPressed;

		UpArrowGameObject.GetComponent<tk2dUIItem>().OnDown += FirstNameContainerScroll.OnArrowUpPressed;
		DownArrowGameObject.GetComponent<tk2dUIItem>().OnDown += FirstNameContainerScroll.OnArrowDownPressed;

		_lastNameUpArrow.GetComponent<tk2dUIItem>().OnRelease += LastNameContainerScroll.OnArrowUpReleased;
		_lastNameDownArrow.GetComponent<tk2dUIItem>().OnRelease += LastNameContainerScroll.OnArrowDownReleased;

		UpArrowGameObject.GetComponent<tk2dUIItem>().OnRelease += FirstNameContainerScroll.OnArrowUpReleased;
		DownArrowGameObject.GetComponent<tk2dUIItem>().OnRelease += FirstNameContainerScroll.OnArrowDownReleased;
		
		// Input is unblocked at the end of setup; each later transition raises ClickMask again
		// until its fade-in completes.
		ClickMask.SetActive(false);

		// Android's back key is routed to TakeStepBack, which steps back one screen.
		MainController.Instance.AndroidBackButton.SetBackButton(TakeStepBack);
	}

	/// <summary>
	/// Dims text and icon to 0.15 alpha. This is the same factor ChangeScreenAlpha applies to the
	/// continue button while fading the identity screen in, so that fade ends on the dimmed look.
	/// </summary>
	private void GreyOutContinueButton()
	{
		ContinueButtonText.color = ContinueButtonText.color.WithA(0.15f);
		ContinueButtonSprite.color = ContinueButtonSprite.color.WithA(0.15f);
	}
	
	/// <summary>
	/// Lays out one text entry per name from top to bottom, with the entry at index length / 2
	/// sitting 0.2 below the container's y. Entry i shows names[(randomStartingIndex + i) %
	/// length]. Example: with 5 names, entryHeight 0.5 and start 3, the first y is y - 0.2 + 2 *
	/// 0.5 = y + 0.8. The entries step down to y - 1.2 and show names 3, 4, 0, 1, 2.
	/// </summary>
	private void CreateNamesGO(string[] names, Transform contentContainer, int randomStartingIndex)
	{
		int length = names.Length;
		float yPosition = contentContainer.position.y - 0.2f + (length / 2) * _entryHeight;
		
		float zMask = Mask.GetComponent<tk2dUIMask>().depth;
		
		for (int i = 0; i < length; i++)
		{
			GameObject nameTextGO = Instantiate(EntryText);
			Localiser.ReassignMeshMaterial(nameTextGO.GetComponent<TextMeshPro>());
			nameTextGO.GetComponent<TextMeshPro>().text = names[(randomStartingIndex + i) % length];
			// Parenting keeps the local values, and the world position is set right after, so
			// placement comes only from the computed position and the mask's z minus half its
			// depth.
			nameTextGO.transform.SetParent(contentContainer, false);
			nameTextGO.transform.position = new Vector3(contentContainer.position.x, yPosition, Mask.position.z - zMask/2);
			yPosition -= _entryHeight;
			// Each copy is activated only once its text and position are set.
			nameTextGO.SetActive(true);
		}
	}

	/// <summary>
	/// Rebinds accept and back to the target screen's handlers before starting the fade. Each
	/// handler is removed before it is added, and removing a handler that is not attached does
	/// nothing in C#, so repeated visits never stack duplicates. The screen objects, header and
	/// buttons are switched only in the fade-out callback, so the old screen stays visible while it
	/// fades.
	/// </summary>
	private void SetupScreen(ProfileScene.Screens screen)
	{
		switch (screen)
		{
			case ProfileScene.Screens.ChooseIdentity:
				// The identity screen uses continue instead, so accept and back lose all their
				// handlers here.
				AcceptButton.OnClick -= OnIdentityConfirmation;
				AcceptButton.OnClick -= OnAcceptName;
				BackButton.OnClick -= BackToChooseName;
				BackButton.OnClick -= BackToChooseIdentity;
				
				HandleScreenTransition(_actualScreen, _actualScreenLabels, _actualScreenSprites, ProfileScene.Screens.ChooseIdentity, ChooseIdentityLabels, ChooseIdentitySprites, () =>
				{
					Localiser.LocaliseMesh(HeaderText, "profile_choose_identity");
					
					ScreenChooseIdentity.SetActive(true);
					ScreenChooseName.SetActive(false);
					ScreenConfirmation.SetActive(false);
					
					ContinueButton.gameObject.SetActive(true);
					AcceptButton.gameObject.SetActive(false);
					BackButton.gameObject.SetActive(false);

					CharacterGlowSprite.gameObject.SetActive(false);

					// Entries from an earlier visit to the name screen are destroyed, so
					// OnContinuePressed can build fresh lists.
					emptyContentContainers();
				}, 0.4f);

				break;
			case ProfileScene.Screens.ChooseName:
				AcceptButton.OnClick -= OnIdentityConfirmation;
				AcceptButton.OnClick += OnAcceptName;
				BackButton.OnClick -= BackToChooseName;
				BackButton.OnClick += BackToChooseIdentity;
				
				HandleScreenTransition(_actualScreen, _actualScreenLabels, _actualScreenSprites, ProfileScene.Screens.ChooseName, ChooseNameLabels, ChooseNameSprites, () =>
				{
					Localiser.LocaliseMesh(HeaderText, "profile_choose_identity");

					ScreenChooseIdentity.SetActive(false);
					ScreenChooseName.SetActive(true);
					ScreenConfirmation.SetActive(false);
					
					ContinueButton.gameObject.SetActive(false);
					AcceptButton.gameObject.SetActive(true);
					BackButton.gameObject.SetActive(true);
					
					Localiser.LocaliseMesh(AcceptButtonText, "accept");
					Localiser.LocaliseMesh(BackButtonText, "back");
				}, 0.4f);
				break;
			case ProfileScene.Screens.Confirmation:
				AcceptButton.OnClick -= OnAcceptName;
				AcceptButton.OnClick += OnIdentityConfirmation;
				BackButton.OnClick -= BackToChooseIdentity;
				BackButton.OnClick += BackToChooseName;

				HandleScreenTransition(_actualScreen, _actualScreenLabels, _actualScreenSprites, ProfileScene.Screens.Confirmation, ConfirmationLabels, ConfirmationSprites, () =>
				{
					Localiser.LocaliseMesh(HeaderText, "profile_confirmation");

					ScreenChooseIdentity.SetActive(false);
					ScreenChooseName.SetActive(false);
					ScreenConfirmation.SetActive(true);
					
					// Stays empty if the identity is neither wizard nor witch.
					string identityLocalised = string.Empty;
					
					if (_identity == IdentityType.Wizard) {
						identityLocalised = Localiser.Localise("wizard");
					} else if (_identity == IdentityType.Witch) {
						identityLocalised = Localiser.Localise("witch");
					}

					Localiser.ReassignMeshMaterial(ConfirmationText);
					// The confirmation sentence is filled with the accepted first and last names
					// and the localised identity word.
					ConfirmationText.text = Localiser.Localise("profile_identity_confirmation", _firstName, _lastName, identityLocalised);
					
					ContinueButton.gameObject.SetActive(false);
					AcceptButton.gameObject.SetActive(true);
					BackButton.gameObject.SetActive(true);
					
					// On this screen accept means yes and confirms the identity, and back means no
					// and returns to the name screen.
					Localiser.LocaliseMesh(AcceptButtonText, "yes");
					Localiser.LocaliseMesh(BackButtonText, "no");
				}, 0.4f);
				break;
		}
	}

	/// <summary>
	/// Fades a screen's elements from 0 to 1, then lowers ClickMask, ending the input block that
	/// HandleScreenTransition raised.
	/// </summary>
	private void FadeInScreen(ProfileScene.Screens newScreen, TextMeshPro[] labels, tk2dSprite[] sprites, float fadeTime = 0.4f)
	{
		GameObject screenToLoad = GetScreenGO(newScreen);

		// Alpha is zeroed before the screen is activated, so it never shows at full opacity for a
		// frame.
		ChangeScreenAlpha(0, newScreen, labels, sprites, true);
		
		screenToLoad.SetActive(true);
		LeanTween.value(gameObject, 0f, 1f, fadeTime).setOnUpdate(value =>
		{
			ChangeScreenAlpha(value, newScreen, labels, sprites, true);
		}).setOnComplete(() =>
		{
			ClickMask.SetActive(false);
		});
	}
	
	/// <summary>
	/// Sets alpha on the screen's own labels and sprites, plus the shared header and button
	/// elements of that screen; null arrays are skipped. On the identity screen, continue gets
	/// value * 0.15 when fading in and value * 1 when fading out, and the glow gets value * 0.6. So
	/// at value 0.5, continue is at 0.075 going in and the glow is at 0.3.
	/// </summary>
	private void ChangeScreenAlpha(float value, ProfileScene.Screens screen, TextMeshPro[] labels, tk2dSprite[] sprites, bool fadingIn)
	{
		bool chooseIdentityScreen = screen == ProfileScene.Screens.ChooseIdentity;
		bool chooseNameScreen = screen == ProfileScene.Screens.ChooseName;
		bool confirmationScreen = screen == ProfileScene.Screens.Confirmation;
		
		if (labels != null) { foreach (var label in labels) { label.color = label.color.WithA(value); } }
		if (sprites != null) { foreach (var sprite in sprites) { sprite.color = sprite.color.WithA(value); } }
		
		if (chooseIdentityScreen)
		{
			HeaderText.color = HeaderText.color.WithA(value);
			float valueCorrection = fadingIn ? 0.15f : +1f;
			ContinueButtonText.color = ContinueButtonText.color.WithA(value*valueCorrection);
			ContinueButtonSprite.color = ContinueButtonSprite.color.WithA(value*valueCorrection);
			ContinueButtonBackingSprite.color = ContinueButtonBackingSprite.color.WithA(value*valueCorrection);
			CharacterGlowSprite.color = CharacterGlowSprite.color.WithA(value*_maxAlphaGlow);
		}
		
		else if (chooseNameScreen)
		{
			HeaderText.color = HeaderText.color.WithA(value);
			AcceptButtonText.color = AcceptButtonText.color.WithA(value);
			AcceptButtonSprite.color = AcceptButtonSprite.color.WithA(value);
			AcceptButtonBackingSprite.color = AcceptButtonBackingSprite.color.WithA(value);
			BackButtonText.color = BackButtonText.color.WithA(value);
			BackButtonSprite.color = BackButtonSprite.color.WithA(value);
			BackButtonBackingSprite.color = BackButtonBackingSprite.color.WithA(value);

			// Name entries are faded by each scroll list and the last-name arrow copies directly,
			// since both are created at runtime.
			FirstNameContainerScroll.ChangeAlphaNames(value);
			LastNameContainerScroll.ChangeAlphaNames(value);
			_lastNameUpArrow.GetComponent<tk2dSprite>().color = _lastNameUpArrow.GetComponent<tk2dSprite>().color.WithA(value);
			_lastNameDownArrow.GetComponent<tk2dSprite>().color = _lastNameDownArrow.GetComponent<tk2dSprite>().color.WithA(value);
		}
		
		else if (confirmationScreen)
		{
			HeaderText.color = HeaderText.color.WithA(value);
			AcceptButtonText.color = AcceptButtonText.color.WithA(value);
			AcceptButtonSprite.color = AcceptButtonSprite.color.WithA(value);
			AcceptButtonBackingSprite.color = AcceptButtonBackingSprite.color.WithA(value);
			BackButtonText.color = BackButtonText.color.WithA(value);
			BackButtonSprite.color = BackButtonSprite.color.WithA(value);
			BackButtonBackingSprite.color = BackButtonBackingSprite.color.WithA(value);
		}
	}

	/// <summary>
	/// Maps a screen value to its root object; any other value gives null.
	/// </summary>
	private GameObject GetScreenGO(ProfileScene.Screens screen)
	{
		switch (screen)
		{
			case ProfileScene.Screens.ChooseIdentity:
				return ScreenChooseIdentity;
			case ProfileScene.Screens.ChooseName:
				return ScreenChooseName;
			case ProfileScene.Screens.Confirmation:
				return ScreenConfirmation;
			default:
				return null;
		}
	}

	/// <summary>
	/// Raises ClickMask, fades the outgoing screen from 1 to 0, runs the swap callback, records the
	/// new screen as current, then starts its fade-in. The fade-in always uses 0.4 seconds whatever
	/// fadeTime is. The current-screen fields change only after the fade-out, and the next call
	/// uses them as its outgoing screen.
	/// </summary>
	private void HandleScreenTransition(ProfileScene.Screens actualScreen, TextMeshPro[] actualScreenLabels, tk2dSprite[] actualScreenSprites, ProfileScene.Screens newScreen, TextMeshPro[] newScreenLabels, tk2dSprite[] newScreenSprites, Action onFadeOutComplete, float fadeTime = 0.4f)
	{
		ClickMask.SetActive(true);
		
		LeanTween
			.value(gameObject, 1f, 0f, fadeTime)
			.setOnUpdate(value => { ChangeScreenAlpha(value, actualScreen, actualScreenLabels, actualScreenSprites, false); })
			.setOnComplete(() =>
			{
				onFadeOutComplete?.Invoke();

				_actualScreen = newScreen;
				_actualScreenLabels = newScreenLabels;
				_actualScreenSprites = newScreenSprites;
				FadeInScreen(newScreen, newScreenLabels, newScreenSprites, 0.4f);
			});
	}
	
    /// <summary>
    /// Acts only when the glow is hidden or not yet on the witch button, so a second press on the
    /// same character does nothing. Going back to identity deactivates the glow, which makes the
    /// button respond again. needsToFadeOut is read before anything activates the glow, so a glow
    /// that is already shown fades out at its old spot before moving.
    /// </summary>
    private void OnWitchPressed()
    {
	    if (CharacterGlowSprite.transform.position != WitchButtonSprite.transform.position || !CharacterGlowSprite.gameObject.activeInHierarchy)
	    {
		    bool needsToFadeOut = CharacterGlowSprite.gameObject.activeSelf;
		    
		    StartCoroutine(FadeCharacterGlowCoroutine(WitchButtonSprite.transform.position, needsToFadeOut));
		    OnIdentityChosen();
		    
		    _identity = IdentityType.Witch;
		    _onWitchPressed();
		    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
	    }
    }

    /// <summary>
    /// Mirrors OnWitchPressed for the wizard; here the glow is activated before the coroutine
    /// starts.
    /// </summary>
    private void OnWizardPressed()
    {
	    if (CharacterGlowSprite.transform.position != WizardButtonSprite.transform.position || !CharacterGlowSprite.gameObject.activeInHierarchy)
	    {
		    bool needsToFadeOut = CharacterGlowSprite.gameObject.activeSelf;
		    
		    CharacterGlowSprite.gameObject.SetActive(true);
		    StartCoroutine(FadeCharacterGlowCoroutine(WizardButtonSprite.transform.position, needsToFadeOut));
		    OnIdentityChosen();
		    
		    _identity = IdentityType.Wizard;
		    _onWizardPressed();
		    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
	    }
    }
    
    /// <summary>
    /// Moves the glow in up to two 0.15-second phases. If it was shown, it is set to 0.6 alpha and
    /// tweened to 0 while the coroutine waits out the same time. It is then placed at the target at
    /// 0 alpha and tweened back up to 0.6. Both waits poll Time.time once per frame.
    /// </summary>
    private IEnumerator FadeCharacterGlowCoroutine(Vector3 targetPosition, bool needsToFadeOut)
    {
	    float fadeTime = 0.15f;
	    float startFadingTime;
	    
	    if (needsToFadeOut)
	    {
	    	CharacterGlowSprite.color = CharacterGlowSprite.color.WithA(_maxAlphaGlow);
		    CharacterGlowSprite.gameObject.SetActive(true);
		    
		    LeanTween.value(gameObject, _maxAlphaGlow, _minAlphaGlow, fadeTime)
			    .setOnUpdate(value => { CharacterGlowSprite.color = CharacterGlowSprite.color.WithA(value); });

		    startFadingTime = Time.time;
		    while (Time.time < startFadingTime + fadeTime)
		    {
			    yield return null;
		    }
	    }
	    
	    CharacterGlowSprite.color = CharacterGlowSprite.color.WithA(_minAlphaGlow);
	    CharacterGlowSprite.gameObject.SetActive(true);
	    CharacterGlowSprite.gameObject.transform.position = targetPosition;
	    
	    LeanTween.value(gameObject, _minAlphaGlow, _maxAlphaGlow, fadeTime)
		    .setOnUpdate(value => { CharacterGlowSprite.color = CharacterGlowSprite.color.WithA(value); });

	    startFadingTime = Time.time;
	    while (Time.time < startFadingTime + fadeTime)
	    {
		    yield return null;
	    }
    }

    /// <summary>
    /// Builds the name screen: loads the first-name pool for the chosen identity, picks a random
    /// rotation offset per list, lays out the entries, and initialises both scroll lists with the
    /// entry height before fading over.
    /// </summary>
    private void OnContinuePressed()
    {
	    SetupNames();
	    _randomStartingIndexFirstNames = UnityEngine.Random.Range(0, _firstNames.Length - 1);
	    _randomStartingIndexLastNames = UnityEngine.Random.Range(0, _lastNames.Length - 1);
	    
	    CreateNamesGO(_firstNames, FirstNameContentContainer, _randomStartingIndexFirstNames);
	    CreateNamesGO(_lastNames, LastNameContentContainer, _randomStartingIndexLastNames);
	    
	    FirstNameContainerScroll.Init(_entryHeight);
	    LastNameContainerScroll.Init(_entryHeight);

	    SetupScreen(ProfileScene.Screens.ChooseName);
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
    }
    
    /// <summary>
    /// Only witch and wizard set the pool; any other identity leaves _firstNames as it was.
    /// </summary>
    private void SetupNames()
    {
	    if (_identity == IdentityType.Witch)
	    {
		    _firstNames = _getFirstNames(Gender.Witch).ToArray();
	    }
	    else if (_identity == IdentityType.Wizard)
	    {
		    _firstNames = _getFirstNames(Gender.Wizard).ToArray();
	    }
    }
	
	/// <summary>
	/// Acts only when both lists report a chosen entry. The scroll index counts displayed rows, so
	/// the rotation offset is added back modulo the length. With offset 3, index 4 and 5 names, (3
	/// + 4) % 5 = 2 picks names[2], the same name CreateNamesGO put in that row.
	/// </summary>
	private void OnAcceptName()
    {
	    if (FirstNameContainerScroll.IsNameChosen() && LastNameContainerScroll.IsNameChosen())
	    {
		    int indexFirstName = (_randomStartingIndexFirstNames + FirstNameContainerScroll.GetIndexChosenName()) % _firstNames.Length;
		    int indexLastName = (_randomStartingIndexLastNames + LastNameContainerScroll.GetIndexChosenName()) % _lastNames.Length;
		    
		    _firstName = _firstNames[indexFirstName];
		    _lastName = _lastNames[indexLastName];
		    
		    // The names are stored before the transition, so the confirmation text built after the
		    // fade-out can read them.
		    SetupScreen(ProfileScene.Screens.Confirmation);
		    _onAcceptName();
		    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
	    }
    }

	/// <summary>
	/// Returns to identity only when both lists report a chosen entry. The identity flag and
	/// continue handler are reset so a new pick must enable continue again. The glow is hidden by
	/// alpha here, and its object is deactivated in the fade-out callback.
	/// </summary>
	private void BackToChooseIdentity()
	{
		if (FirstNameContainerScroll.IsNameChosen() && LastNameContainerScroll.IsNameChosen())
		{
			_identityChosen = false;
			ContinueButton.OnClick -= OnContinuePressed;

			GreyOutContinueButton();
			CharacterGlowSprite.color = CharacterGlowSprite.color.WithA(_minAlphaGlow);

			SetupScreen(ProfileScene.Screens.ChooseIdentity);
			GreyOutContinueButton();
			GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
		}
	}

    /// <summary>
    /// Destroys every entry in both name containers; Unity destroys objects at the end of the
    /// frame, so the loops still visit every child.
    /// </summary>
    private void emptyContentContainers()
    {
	    // The lists' scrolling stops with their entries, as Android's back stops it on the name screen.
	    FirstNameContainerScroll.StopAnyScrolling();
	    LastNameContainerScroll.StopAnyScrolling();
	    foreach (Transform child in FirstNameContentContainer) {
		    Destroy(child.gameObject);
	    }
	    
	    foreach (Transform child in LastNameContentContainer) {
		    Destroy(child.gameObject);
	    }
    }

    /// <summary>
    /// Detaches the scroll lists' gesture handlers before passing control out through the
    /// confirmation callback.
    /// </summary>
    private void OnIdentityConfirmation()
    {
	    FirstNameContainerScroll.RemoveGestureFunctions();
	    LastNameContainerScroll.RemoveGestureFunctions();
	    
	    _onIdentityConfirmation();
	    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
    }
    
    /// <summary>
    /// Clears the accepted names, so the getters return empty strings until a name is accepted
    /// again.
    /// </summary>
    private void BackToChooseName()
    {
	    _firstName = string.Empty;
	    _lastName = string.Empty;
	    
	    SetupScreen(ProfileScene.Screens.ChooseName);
	    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
    }

    /// <summary>
    /// Enables continue only on the first identity pick of a visit, by attaching OnContinuePressed
    /// and restoring full alpha. Later picks skip this, so the handler is never attached twice. The
    /// select sound plays here as well as in the witch or wizard handler.
    /// </summary>
    private void OnIdentityChosen()
    {
	    if (!_identityChosen)
	    {
		    ContinueButton.OnClick += OnContinuePressed;
		    _identityChosen = true;
            
		    ContinueButtonText.color = ContinueButtonText.color.WithA(1f);
		    ContinueButtonSprite.color = ContinueButtonSprite.color.WithA(1f);
		    
		    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
	    }
    }
    
    /// <summary>
    /// Has both lists jump to a random entry, passing a different flag to each list.
    /// </summary>
    private void OnRandomPressed()
    {
	    FirstNameContainerScroll.RandomizeName(true);
	    LastNameContainerScroll.RandomizeName(false);
	    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
    }

	/// <summary>
	/// Holds the name from the last accepted choice; null before any acceptance, and empty after
	/// going back from confirmation.
	/// </summary>
	public string GetChosenFirstName()
    {
	    return _firstName;
    }

    public string GetChosenLastName()
    {
	    return _lastName;
    }

    /// <summary>
    /// Handles Android back. While ClickMask is up a transition is running, so the press is ignored
    /// but the handler is registered again. Otherwise the active screen decides the step. From
    /// identity it loads the case select scene. From the name screen it stops both lists and goes
    /// back to identity. From confirmation it goes back to the name screen.
    /// </summary>
    private void TakeStepBack()
    {
	    if (ClickMask.activeSelf)
	    {
		    MainController.Instance.AndroidBackButton.SetBackButton(TakeStepBack);
		    return;
	    }

	    if (ScreenChooseIdentity.activeInHierarchy)
	    {
		    SceneManager.LoadScene(SceneManager.SceneName.CaseSelect);
	    }

	    else if (ScreenChooseName.activeInHierarchy)
	    {
		    FirstNameContainerScroll.StopAnyScrolling();
		    LastNameContainerScroll.StopAnyScrolling();
		    
		    BackToChooseIdentity();
	    }
	    else
	    {
		    BackToChooseName(); 
	    }
	    
	    // Registered again after every handled press, as on the early return above.
	    MainController.Instance.AndroidBackButton.SetBackButton(TakeStepBack);
    }
}
