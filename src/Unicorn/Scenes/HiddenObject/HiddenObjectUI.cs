/*
 * Drives the on-screen HUD of a hidden-object round: timer, score, list of items to find, progress
 * bars, combo multiplier, hints, potions, countdown and game-complete text. Awake builds a
 * potion-to-icon/VFX lookup, and Init must then run once before the other public methods, because
 * it picks which item-text list and holder the round uses, stores the pinch-and-zoom helper and
 * creates the abstract background. Init parks the score and lower panels off screen, and TweenInUI
 * slides them back in and then fades the item names in. During play the scene pushes values in
 * through the Set methods, most of which animate with LeanTween or coroutines. The multiplier
 * methods share _currentMultiplierLevel and a single count-up coroutine.
 */
using Localisation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unicorn.Gateway.Api;
using UnityEngine;

namespace Unicorn.Scenes.HiddenObject
{
	public class HiddenObjectUI : MonoBehaviour
	{
		/// <summary>
		/// Pairs the icon sprite and the VFX object found for one potion; both are always filled
		/// before being stored, or the lookup build throws.
		/// </summary>
		struct PotionObjects
		{
			public tk2dBaseSprite _sprite;
			public PotionVfx _vfx;
		}

		[Header("Containers")]
		[SerializeField]
		private GameObject ScoreContainer;
		[SerializeField]
		private GameObject LowerPanel;
		[SerializeField]
		private GameObject StandarUIContainer;
		[SerializeField]
		private GameObject TimeAttackUIContainer;
		[SerializeField]
		private GameObject SpotTheDifferenceUIContainer;

		[SerializeField, Header("Time")]
		private TMPro.TextMeshPro TimeValue;
		[SerializeField]
		private GameObject InfinitySymbol;

		[Header("Score")]
		[SerializeField]
		private TMPro.TextMeshPro ScoreLabel;
		[SerializeField]
		private TMPro.TextMeshPro ScoreValue;

		[Header("Item Info Panel")]
		[SerializeField]
		private TMPro.TextMeshPro ItemsLeftValue;
		[SerializeField]
		private ItemNameHolder TextItemsHolderStandard;
		[SerializeField]
		private ItemNameHolder TextItemsHolderTimeAttack;
		[SerializeField]
		private tk2dUIItem PauseButton;
		[SerializeField]
		private GameObject StandardIcon;
		[SerializeField]
		private GameObject SpotTheDifferenceIcon;

		[Header("Spot The Difference UI")]
		[SerializeField]
		private tk2dSprite CentralDivider;
		[SerializeField]
		private tk2dClippedSprite SpotTheDifferenceProgressBar;
		[SerializeField]
		private SpotTheDifferenceItemSeparator SpotTheDifferenceItemSeparatorTemplate;

		[Header("Time Attack UI")]
		[SerializeField]
		private tk2dClippedSprite TimeAttackProgressBar;
		[SerializeField]
		private Animator AnimatorTimeAttack;

		[Header("Multiplier")]
		[SerializeField]
		private tk2dSprite MultiplierHighlight;
		[SerializeField]
		private GameObject MutliplierHolder;
		[SerializeField]
		private TMPro.TextMeshPro MultiplierLabel;
		[SerializeField]
        private TMPro.TextMeshPro MultiplierXLabel;

		[Header("Hints")]
		[SerializeField]
		private HintHudUI HintHud;

		[Header("Potions")]
		[SerializeField] private tk2dBaseSprite[] Potions;
		[SerializeField] private PotionVfx[] PotionVfx;

		[SerializeField, Header("Countdown")]
		private TMPro.TextMeshPro ObjectiveText;
		[SerializeField]
		private TMPro.TextMeshPro gameCompleteText;

		[Header("VFX")]
		[SerializeField]
		private HiddenObjectSceneEffectsLayer EffectsLayer;
		[SerializeField]
		private Animator CountdownAnimator;
		[SerializeField]
		private Animator PulseAnimator;
		[SerializeField]
		private Animator ComboBarExpandAnimator;
		[SerializeField]
		private GameObject MistapFX;

		/// <summary>
		/// Kept from Init; the Image mode is no longer handled, and only an error is logged for it.
		/// </summary>
		private HiddenObjectSceneGameOptions.ItemDisplayMode _itemDisplayMode;
		/// <summary>
		/// Points to the standard or the time-attack item-text holder, whichever Init chose for the
		/// game mode; SetItemHolderActive toggles it.
		/// </summary>
		private GameObject _itemsHolder;
		private Color _originalTimerTextColor;
		private ParticleSystem[] _multiplierAnimParticleSystems;
		/// <summary>
		/// Target scale of the multiplier highlight when the fraction is 1; set in Init to (0, 0.1,
		/// 1).
		/// </summary>
		private Vector3 _multiplierHighlightShrinkScale;
		/// <summary>
		/// Level last shown by UpdateMultiplierLabel; the count-up coroutine steps from this value
		/// and starts from the int default of 0.
		/// </summary>
		private int _currentMultiplierLevel;
		private Coroutine _countUpMultiplierCoroutine;
		/// <summary>
		/// Despite the name, this holds the starting local position of MultiplierHighlight and is
		/// the anchor for SetMultiplierFraction.
		/// </summary>
		private Vector3 _progressBarOriginalLocalPosition;
		private Vector3 _animatorTimeAttackOriginalLocalPosition;
		private AbstractBackground _abstractBackground;
		private GameObject _highlightTextItem;
		private PinchAndZoom _pinchAndZoom;
		private SpotTheDifferenceItemSeparator[] _separators;
		private Dictionary<CMS.Potion, PotionObjects> _potionObjects;

		private TMPro.TextMeshPro[] _textItems;

		/// <summary>
		/// World-space positions are read live from the transforms on each access, so they follow
		/// any tweening of the panels.
		/// </summary>
		public Vector3 ScoreValueLabelPosition { get { return ScoreValue.transform.position; } }
		public Vector3 TimeValueLabelPosition { get { return TimeValue.transform.position; } }
		public Vector3 HintButtonPosition { get { return HintHud.PortraitPosition; } }

		private void Awake()
		{
			BuildIconSpriteDictionary();
		}

		private void OnDestroy()
		{
			if(_highlightTextItem != null)
				Destroy(_highlightTextItem);
		}

		/// <summary>
		/// Runs in Awake, so the MainController singleton and its CMS potion data must already
		/// exist. For each allowed potion id it looks up the potion and scans the serialized
		/// Potions and PotionVfx arrays for a GameObject whose name equals the potion's Id. The
		/// first match wins, and a potion with no matching sprite or VFX throws, which stops the
		/// lookup being built.
		/// </summary>
		private void BuildIconSpriteDictionary()
		{
			_potionObjects = new Dictionary<CMS.Potion, PotionObjects>();
			for(int i = 0; i < CMS.Potion.kAllowedPotionIds.Length; ++i)
			{
				var potion = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.PotionData[CMS.Potion.kAllowedPotionIds[i]];
				tk2dBaseSprite sprite = null;
				PotionVfx vfx = null;

				for(int j = 0; j < Potions.Length; ++j)
				{
					var potionIcon = Potions[j];
					if(potionIcon.name == potion.Id)
					{
						sprite = potionIcon;
						break;
					}
				}

				for(int k = 0; k < PotionVfx.Length; ++k)
				{
					var vfxIcon = PotionVfx[k];
					if(vfxIcon.name == potion.Id)
					{
						vfx = vfxIcon;
						break;
					}
				}

				var potionObjects = new PotionObjects();
				if(sprite != null)
					potionObjects._sprite = sprite;
				else
					throw new Exception("No icon sprite found for potion '" + potion.Id + "'!");

				if(vfx != null)
					potionObjects._vfx = vfx;
				else
					throw new Exception("No vfx object found for potion '" + potion.Id + "'!");

				// Keyed by the potion object taken from PotionData, so later lookups must use
				// potions that match these keys.
				_potionObjects[potion] = potionObjects;
			}
		}

		private void SetAsTutorial()
		{
			TimeValue.gameObject.SetActive(false);
			PauseButton.gameObject.SetActive(false);
		}

		#region Tutorial

		/// <summary>
		/// Clones the third standard item text (index 2) so it can sit above the tutorial overlay.
		/// The clone is placed 18 units along -Z from the original and reparented under the
		/// tutorial message transform. Because it is not a child of this UI, OnDestroy removes it
		/// if RemoveHighlightItemText was never called.
		/// </summary>
		public void HighlightItemTextForTutorial()
		{
			var itemName = TextItemsHolderStandard.TextItems[2].transform;
			_highlightTextItem = GameObject.Instantiate(TextItemsHolderStandard.TextItems[2].gameObject);
			_highlightTextItem.transform.position = itemName.position + 18f * Vector3.back;
			_highlightTextItem.transform.parent = Tutorial.TutorialView.Instance.GetMessageUITransform();
		}

		public void RemoveHighlightItemText()
		{
			Destroy(_highlightTextItem);
		}

		#endregion

		public void DisablePauseButton()
		{
			PauseButton.gameObject.SetActive(false);
		}

		/// <summary>
		/// Must be called before any other public method. It hides every mode container, then turns
		/// on the one for gameMode and records which text list and holder the round uses. gameMode
		/// must be one of the four handled modes, because the loops below read _textItems. The
		/// score and lower panels are pushed off screen here (1.5 up, 3 down) so TweenInUI can
		/// slide them in.
		/// </summary>
		public void Init(HiddenObjectSceneGameOptions.SearchMode searchMode, HiddenObjectSceneGameOptions.ItemDisplayMode itemDisplayMode,
			CMS.Potion[] activePotions, Action useHintCallback, Action pauseCallback, HiddenObjectScene.GameMode gameMode, PinchAndZoom pinchAndZoom, bool isTutorial = false)
		{
			if(isTutorial)
			{
				// Tutorial rounds hide the timer and pause button; other rounds hide the infinity
				// symbol instead.
				SetAsTutorial();
			}
			else
			{
				InfinitySymbol.SetActive(false);
			}
			_pinchAndZoom = pinchAndZoom;

			StandarUIContainer.SetActive(false);
			TimeAttackUIContainer.SetActive(false);
			SpotTheDifferenceUIContainer.SetActive(false);
			CentralDivider.gameObject.SetActive(false);

			switch(gameMode)
			{
				case HiddenObjectScene.GameMode.SpotTheDifference:
					SpotTheDifferenceUIContainer.SetActive(true);
					StandardIcon.SetActive(false);
					_itemsHolder = TextItemsHolderStandard.gameObject;
					_textItems = TextItemsHolderStandard.TextItems;
					MultiplierLabel.gameObject.SetActive(true);
					MultiplierXLabel.gameObject.SetActive(true);
					break;
				case HiddenObjectScene.GameMode.TimeAttack:
					TimeAttackUIContainer.SetActive(true);
					StandarUIContainer.SetActive(false);
					SpotTheDifferenceIcon.SetActive(false);
					TextItemsHolderStandard.gameObject.SetActive(false);
					TextItemsHolderTimeAttack.gameObject.SetActive(true);
					_itemsHolder = TextItemsHolderTimeAttack.gameObject;
					_textItems = TextItemsHolderTimeAttack.TextItems;
					MultiplierLabel.gameObject.SetActive(false);
					MultiplierXLabel.gameObject.SetActive(false);
					// The time-attack animator is lifted to its grandparent and enabled while the
					// panel is off screen. TweenInUI puts it back under LowerPanel at this saved
					// local position once the slide-in ends.
					_animatorTimeAttackOriginalLocalPosition = AnimatorTimeAttack.transform.localPosition;
					AnimatorTimeAttack.transform.SetParent(AnimatorTimeAttack.transform.parent.parent);
					AnimatorTimeAttack.enabled = true;
					break;
				case HiddenObjectScene.GameMode.Standard:
				case HiddenObjectScene.GameMode.Mirror:
					StandarUIContainer.SetActive(true);
					SpotTheDifferenceIcon.SetActive(false);
					TextItemsHolderStandard.gameObject.SetActive(true);
					TextItemsHolderTimeAttack.gameObject.SetActive(false);
					_itemsHolder = TextItemsHolderStandard.gameObject;
					_textItems = TextItemsHolderStandard.TextItems;
					MultiplierLabel.gameObject.SetActive(true);
					MultiplierXLabel.gameObject.SetActive(true);
                    break;
			}

			// Each text mesh gets its material reassigned by the localisation system before any
			// text is written.
			foreach (var item in _textItems)
				Localiser.ReassignMeshMaterial(item);

			ScoreContainer.transform.position += Vector3.up * 1.5f;
			LowerPanel.transform.position += Vector3.down * 3f;

			HintHud.Init(useHintCallback);
			PauseButton.OnClick += pauseCallback;

			_itemDisplayMode = itemDisplayMode;
			if(_itemDisplayMode == HiddenObjectSceneGameOptions.ItemDisplayMode.Image)
			{
				Debug.LogError("Item Display mode no longer supported");
			}

			// Clears every item slot; in Mirror mode each text is also turned 180 degrees about Y.
			for(int i = 0, iEnd = _textItems.Length; i < iEnd; i++)
			{
				_textItems[i].text = string.Empty;

				if(gameMode == HiddenObjectScene.GameMode.Mirror)
				{
					_textItems[i].transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
				}
			}

			HideGameCompleteElements();

			// Hide all potions to start
			for(int i = 0; i < Potions.Length; ++i)
				Potions[i].gameObject.SetActive(false);

			if(activePotions != null)
			{
				for(int i = 0, iEnd = activePotions.Length; i < iEnd; ++i)
					SetPotionVisible(activePotions[i]);
			}

			// The countdown animator stays off until WaitForCountdownAnimation turns it on.
			CountdownAnimator.enabled = false;

			_abstractBackground = Rennelor.MonoBehaviourSingleton<MainController>.Instance.BackgroundController.CreateInstanceOfAbstractBackground(0f);

			// The true argument also collects particle systems on inactive children, so later
			// pulses can restart them all.
			_multiplierAnimParticleSystems = PulseAnimator.GetComponentsInChildren<ParticleSystem>(true);
			_multiplierHighlightShrinkScale = new Vector3(0f, 0.1f, 1f);
			_progressBarOriginalLocalPosition = MultiplierHighlight.transform.localPosition;

			// Saved so StopTimerPulse can undo the warning tint. SetDefaults runs last because it
			// uses _itemsHolder, which the switch above sets.
			_originalTimerTextColor = TimeValue.color;
			SetDefaults();
		}

		/// <summary>
		/// Fades only the standard item holder, through its AlphaFader, from 1 to 0 over 0.5 s; if
		/// the component is absent nothing happens.
		/// </summary>
		public void HideObjectNames()
		{
			var textFader = TextItemsHolderStandard.gameObject.GetComponent<AlphaFader>();
			if(textFader == null)
				return;

			LeanTween.value(gameObject, 1f, 0f, 0.5f).setOnUpdate((float value) => textFader.Alpha = value);
		}

		public void ShowObjectNames()
		{
			var textFader = TextItemsHolderStandard.gameObject.GetComponent<AlphaFader>();
			if(textFader == null)
				return;

			LeanTween.value(gameObject, 0f, 1f, 0.5f).setOnUpdate((float value) => textFader.Alpha = value);
		}

		/// <summary>
		/// Creates numDifferences - 1 dividers on the progress bar, each segment being bar width /
		/// n. Each divider's local x is (i + 1 - n/2) * width / n. For example, n = 4 and width 8
		/// give a segment width of 2 and dividers at -2, 0 and 2, symmetric about the bar's local
		/// origin. With n = 1 no dividers are made, and with n = 0 the array size is -1 and
		/// construction throws.
		/// </summary>
		public void SetupSpotTheDifferenceSeparators(int numDifferences)
		{
			_separators = new SpotTheDifferenceItemSeparator[numDifferences - 1];
			float itemWidth = SpotTheDifferenceProgressBar.GetBounds().size.x / numDifferences;
			for(int i = 0; i < numDifferences - 1; ++i)
			{
				var newSeprator = GameObject.Instantiate(SpotTheDifferenceItemSeparatorTemplate.gameObject);
				newSeprator.transform.parent = SpotTheDifferenceProgressBar.transform;
				newSeprator.transform.localPosition = Vector3.right * ((i + 1 - numDifferences / 2f) * itemWidth);
				_separators[i] = newSeprator.GetComponent<SpotTheDifferenceItemSeparator>();
				_separators[i].SetSeparatorActive(false);
			}
			// After cloning, the template object is destroyed, and the bar is clipped to zero
			// width so it starts empty.
			GameObject.Destroy(SpotTheDifferenceItemSeparatorTemplate.gameObject);
			SpotTheDifferenceProgressBar.clipTopRight = new Vector2(0, 1);
		}

		/// <summary>
		/// Requires SetupSpotTheDifferenceSeparators to have run first. For example, 2 of 5 found
		/// clips the bar to 0.4, lights dividers 0 and 1, and shows 3 left. A totalItems of 0 gives
		/// a non-finite clip value.
		/// </summary>
		public void SetNumberOfItemsFound(int numItems, int totalItems)
		{
			SpotTheDifferenceProgressBar.clipTopRight = new Vector2(numItems / (float)totalItems, 1);
			for(int i = 0; i < _separators.Length; ++i)
				_separators[i].SetSeparatorActive(i < numItems);
			SetNumberOfItemsToFind(totalItems - numItems);
		}

		private void SetPotionVisible(CMS.Potion potion)
		{
			_potionObjects[potion]._sprite.gameObject.SetActive(true);
		}

		/// <summary>
		/// The provided display time is slightly too short for everyone to be ready, but slightly too long to wait. 
		/// Since this is just for flavor, just instantly complete the transition and dramatically reduce the time wasted.
		/// </summary>
		public void ShowReadyPrompt(Action onReady)
		{
			onReady();
		}

		/// <summary>
		/// Fraction 1 leaves the multiplier highlight at its fully shrunk state. The item holder
		/// stays hidden until the round shows it.
		/// </summary>
		public void SetDefaults()
		{
			SetTime(0);
			SetScore(0);
			SetNumberOfItemsToFind(0);
			SetMultiplierFraction(1);
			SetItemHolderActive(false);
		}

		/// <summary>
		/// Fades all child renderers in and slides the panels back to Y = 0 over 0.6 s:
		/// ScoreContainer in local space, LowerPanel in world space. The completion handler fires
		/// only from the LowerPanel tween. It restores the time-attack animator only if Init
		/// enabled it, then calls onComplete, then fades the item names in.
		/// </summary>
		public void TweenInUI(Action onComplete, bool showDivider)
		{
			if(showDivider)
				CentralDivider.gameObject.SetActive(true);
			FadeUI(0f, 1f, 0.6f);
			LeanTween.moveLocalY(ScoreContainer, 0f, 0.6f).setEase(LeanTweenType.easeOutCubic);
			LeanTween.moveY(LowerPanel, 0f, 0.6f).setEase(LeanTweenType.easeOutCubic).setOnComplete(
				() => 
				{
					if(AnimatorTimeAttack.enabled)
					{
						AnimatorTimeAttack.transform.SetParent(LowerPanel.transform);
						AnimatorTimeAttack.enabled = false;
						AnimatorTimeAttack.transform.localPosition = _animatorTimeAttackOriginalLocalPosition;
					}

					if(onComplete != null)
						onComplete();

					ShowObjectNames();
				});
		}

		/// <summary>
		/// Undoes the slide-in by moving the panels by the same offsets Init uses, over 0.2 s;
		/// HideUI does the same instantly.
		/// </summary>
		public void TweenOutUI()
		{
			CentralDivider.gameObject.SetActive(false);
			LeanTween.moveY(ScoreContainer, ScoreContainer.transform.position.y + 1.5f, 0.2f);
			LeanTween.moveY(LowerPanel, LowerPanel.transform.position.y - 3f, 0.2f);
		}

		public void HideUI()
		{
			CentralDivider.gameObject.SetActive(false); 
			ScoreContainer.transform.position = ScoreContainer.transform.position + Vector3.up * 1.5f;
			LowerPanel.transform.position = LowerPanel.transform.position - Vector3.up * 3f;
		}

		/// <summary>
		/// Snapshots the colour of every child renderer whose material has _Color and sets its
		/// alpha to from. On each tween step the alpha becomes value times the snapshot alpha, so a
		/// renderer that started at 0.5 alpha ends at 0.5 when to is 1. Reading renderer.material
		/// gives each renderer its own material instance.
		/// </summary>
		private void FadeUI(float from, float to, float time)
		{
			var renderers = GetComponentsInChildren<Renderer>();
			var colours = new Dictionary<Renderer, Color>();
			Color color;
			foreach(var renderer in renderers)
			{
				if(renderer.material.HasProperty("_Color"))
				{
					colours[renderer] = renderer.material.color;
					color = colours[renderer];
					color.a = from;
					renderer.material.color = color;
				}
			}

			LeanTween.value(gameObject, from, to, time).setEase(LeanTweenType.easeOutCubic).setOnUpdate(
				(float value) =>
				{
					foreach(var renderer in colours.Keys)
					{
						color = colours[renderer];
						color.a = value * color.a;
						renderer.material.color = color;
					}
				});
		}

		/// <summary>
		/// Clips the time-attack bar to time / maxTime; for example, 3 of 10 seconds leaves 30%
		/// visible.
		/// </summary>
		public void SetItemTime(float time, float maxTime)
		{
			TimeAttackProgressBar.clipTopRight = new Vector2(time / maxTime, 1);
		}

		/// <summary>
		/// Shows whole minutes, unpadded, and two-digit seconds: 125 gives "2:05" and 3725 gives
		/// "62:05". Minutes do not roll over into hours.
		/// </summary>
		public void SetTime(int timeInSeconds)
		{
			TimeSpan timeSpan = TimeSpan.FromSeconds(timeInSeconds);
			TimeValue.text = string.Format("{0:0}:{1:00}", (int)timeSpan.TotalMinutes, timeSpan.Seconds);
		}

		/// <summary>
		/// Loops the timer between scale 1 and 1.25 every second and tints it reddish until
		/// StopTimerPulse is called.
		/// </summary>
		public void StartTimerPulse()
		{
			LeanTween.scale(TimeValue.gameObject, Vector3.one * 1.25f, 1f).setEase(LeanTweenType.easeInOutQuad).setLoopType(LeanTweenType.pingPong);
			TimeValue.color = new Color(0.9f, 0.5f, 0.5f, 1f);
		}

		public void StopTimerPulse()
		{
			// Cancels every tween on the timer object, including the ping-pong loop, before easing
			// the scale back to 1.
			LeanTween.cancel(TimeValue.gameObject);
			LeanTween.scale(TimeValue.gameObject, Vector3.one, 0.5f);
			TimeValue.color = _originalTimerTextColor;
		}

		public void SetScore(int score)
		{
			// N0 gives a rounded integer with the locale's digit grouping, for example 12345 as
			// "12,345" in English cultures.
			ScoreValue.text = score.ToString("N0", Locale.Culture);
		}

		public void SetNumberOfItemsToFind(int numberOfItemsLeft)
		{
			ItemsLeftValue.text = numberOfItemsLeft.ToString();
		}

		public void HideNumberOfItemsToFind()
		{
			ItemsLeftValue.gameObject.SetActive(false);
		}

		/// <summary>
		/// Pops the slot to double size over 0.2 s, swaps the text at the peak, then shrinks it
		/// back, so the name change is hidden by the pop. The index must be within the text list
		/// Init selected.
		/// </summary>
		public void SetItemsToFind(int index, string displayName)
		{
			LeanTween.scale(_textItems[index].gameObject, 2f * Vector3.one, 0.2f).setEase(LeanTweenType.easeInOutCubic).onComplete += () =>
			{
				_textItems[index].text = displayName;
				LeanTween.scale(_textItems[index].gameObject, Vector3.one, 0.2f).setEase(LeanTweenType.easeInOutCubic);
			};
		}

		public void SetItemHolderActive(bool isActive)
		{
			_itemsHolder.SetActive(isActive);
		}

		/// <summary>
		/// Same pop as SetItemsToFind, but the slot is deactivated once it has shrunk back;
		/// ResetItem turns it on again.
		/// </summary>
		public void SetItemToFindInactive(int index)
		{
			LeanTween.scale(_textItems[index].gameObject, 2f * Vector3.one, 0.2f).setEase(LeanTweenType.easeInOutCubic).onComplete += () =>
			{
				LeanTween.scale(_textItems[index].gameObject, Vector3.one, 0.2f).setEase(LeanTweenType.easeInOutCubic).onComplete += () =>
				{
					_textItems[index].gameObject.SetActive(false);
				};
			};
		}

		public void ResetItem(int index)
		{
			// Stops any pop still running on this slot before it is re-enabled and cleared.
			LeanTween.cancel(_textItems[index].gameObject);
			_textItems[index].gameObject.SetActive(true);
			_textItems[index].text = string.Empty;
		}

		/// <summary>
		/// The item's world position is mapped through the current pinch-and-zoom view, so the
		/// effect starts where the player sees the item. This needs Init to have stored
		/// _pinchAndZoom.
		/// </summary>
		public void ShowVFXForItem(HiddenObjectItem hiddenObjectItem, tk2dSpriteCollectionData spriteCollection, int numberOfItemsLeft, HiddenObjectScene.GameMode gameMode, Action onComplete = null)
		{
			var startPosition = _pinchAndZoom.GetApparentPositionFromWorldPosition(hiddenObjectItem.transform.position);

			EffectsLayer.GenerateItemVFX(hiddenObjectItem, startPosition, spriteCollection, () =>
			{
				// We want to wait until after our vfx is complete to set the number of items left, else it'll change before the
				// tweening is done
				SetNumberOfItemsToFind(numberOfItemsLeft);

				if(onComplete != null)
					onComplete();
			}, gameMode);
		}

		/// <summary>
		/// Any count-up already running is stopped first, so only one coroutine ever changes the
		/// multiplier label. Without a pulse, the label jumps straight to the new level.
		/// </summary>
		public void SetMultiplier(int multiplierLevel, bool pulseBadge)
		{
			if(_countUpMultiplierCoroutine != null)
				StopCoroutine(_countUpMultiplierCoroutine);

			if(pulseBadge)
				_countUpMultiplierCoroutine = StartCoroutine(CountUpMultiplierUpCoroutine(multiplierLevel));
			else
				UpdateMultiplierLabel(multiplierLevel);
		}

		/// <summary>
		/// Steps one level every 0.1 s from the current level to the target, with a pulse each
		/// time, because PulseMultiplier raises _currentMultiplierLevel by one. For example, from 1
		/// to 3 it pulses at levels 2 and 3. If the target is at or below the current level, the
		/// loop does nothing and the label is left as it is.
		/// </summary>
		private IEnumerator CountUpMultiplierUpCoroutine(int multiplierLevel)
		{
			while(_currentMultiplierLevel < multiplierLevel)
			{
				PulseMultiplier(_currentMultiplierLevel + 1);
				yield return new WaitForSeconds(0.1f);
			}
		}

		private void PulseMultiplier(int multiplierLevel)
		{
			UpdateMultiplierLabel(multiplierLevel);
			PulseAnimator.SetTrigger("IncreaseMultipler");
			ComboBarExpandAnimator.SetTrigger("PlayComboExpand");
			ResetAndPlayMultiplierFX();
		}

		/// <summary>
		/// Levels are zero-based and shown plus one. Below 0, the label and highlight are hidden.
		/// Level 0 shows the highlight but hides the number and "x", because the shown value would
		/// be 1. Level 2 shows "3" with "x".
		/// </summary>
		private void UpdateMultiplierLabel(int multiplierLevel)
		{
			var isLabelVisible = multiplierLevel > -1;
			MultiplierLabel.gameObject.SetActive(isLabelVisible);
			MultiplierHighlight.gameObject.SetActive(isLabelVisible);

			if(isLabelVisible)
			{
				MultiplierLabel.gameObject.SetActive(multiplierLevel + 1 > 1);
				MultiplierXLabel.gameObject.SetActive(multiplierLevel + 1 > 1);
				MultiplierLabel.text = (multiplierLevel + 1).ToString();
				MultiplierXLabel.text = !isLabelVisible ? string.Empty : "x";
			}
			_currentMultiplierLevel = multiplierLevel;
		}

		/// <summary>
		/// Stopping and clearing before Play restarts each system from empty, so quick successive
		/// pulses each show a fresh burst.
		/// </summary>
		private void ResetAndPlayMultiplierFX()
		{
			for(int i = 0; i < _multiplierAnimParticleSystems.Length; i++)
			{
				_multiplierAnimParticleSystems[i].Stop();
				_multiplierAnimParticleSystems[i].Clear();
				_multiplierAnimParticleSystems[i].Play();
			}
		}

		/// <summary>
		/// Lerps the highlight from its start position to 0.1 lower and from scale 1 to the shrink
		/// scale. For example, 0.5 gives 0.05 lower and a scale of (0.5, 0.55, 1).
		/// </summary>
		public void SetMultiplierFraction(float multiplierFraction)
		{
			MultiplierHighlight.transform.localPosition = Vector3.Lerp(_progressBarOriginalLocalPosition, _progressBarOriginalLocalPosition + Vector3.down * 0.1f, multiplierFraction);
			MultiplierHighlight.scale = Vector3.Lerp(Vector3.one, _multiplierHighlightShrinkScale, multiplierFraction);
		}

		public void ShowHintButton()
		{
			HintHud.ShowButton();
		}

		public void SetPartner(IPartner partner)
		{
			if(partner != null)
				HintHud.SetPartnerPortrait(partner.GetBakedPortrait(), partner.GetWebPortrait());
		}

		public void SetHintsLeft(int hintsLeft, bool animateFill)
		{
			HintHud.SetHintsLeft(hintsLeft, animateFill);
		}

		public void ShowHintDepleteAnimation(int hintsLeft)
		{
			HintHud.ShowHintDepleteAnimation(hintsLeft);
		}

		public void DisableHintButton()
		{
			HintHud.DisableButton();
		}

		public IEnumerator DisableHintButtonForDuration(int duration)
		{
			return HintHud.DisableHintButtonForDuration(duration);
		}

		public void EnableHintButton()
		{
			HintHud.EnableButton();
		}

		public void ShowHintUsedVFX(HiddenObjectItem chosenHiddenObjectItem, Vector3 itemPosition, float hintFXUsedDuration, AudioClip hintSound)
		{
			HintHud.ShowHintUsedVFX(EffectsLayer, chosenHiddenObjectItem, itemPosition, hintFXUsedDuration, hintSound);
		}

		public void StopHintVFX()
		{
			HintHud.StopHintVFX();
		}

		/// <summary>
		/// The back-button block is set to false for the countdown; WaitForCountdownAnimation sets
		/// it to true once the countdown ends.
		/// </summary>
		public void PlayCountdownAnimation(Action onComplete)
		{
			Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButtonBlocked(false);
			StartCoroutine(WaitForCountdownAnimation(onComplete));
		}

		/// <summary>
		/// Waits 1 s and starts the countdown animator, then after 1.5 s more begins a 2 s fade of
		/// the abstract background. It then polls layer 0 each frame until its normalized time
		/// reaches 1 before calling onComplete.
		/// </summary>
		private IEnumerator WaitForCountdownAnimation(Action onComplete)
		{
			yield return new WaitForSeconds(1f);

			CountdownAnimator.enabled = true;

			yield return new WaitForSeconds(1.5f);
			_abstractBackground.FadeOutAbstractBackground(2f);

			while(CountdownAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f)
			{
				yield return null;
			}

			if(onComplete != null)
				onComplete();

			Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButtonBlocked(true);
		}

		public void SetObjectiveText(string objective)
		{
			Localiser.ReassignMeshMaterial(ObjectiveText);
			ObjectiveText.text = objective;
		}

		/// <summary>
		/// After a 0.8 s delay, counts the shown score down to 0 over 0.8 s, truncating each step
		/// to an int.
		/// </summary>
		public void TweenDownScore(int score)
		{
			LeanTween.value(gameObject, score, 0f, 0.8f).setOnUpdate((value) => SetScore((int)value)).setDelay(0.8f);
		}

		/// <summary>
		/// Spawns the completion particles 3 units along -Z from the text, pops the text to 1.1
		/// with an overshoot ease, then grows it to 2.4 while its alpha fades over 0.4 s.
		/// </summary>
		public void AnimateGameCompleteElements()
		{
			Instantiate(Resources.Load("ParticleFX/GameCompleteFX"), gameCompleteText.transform.position - Vector3.forward * 3f, Quaternion.identity);
			gameCompleteText.gameObject.SetActive(true);
			LeanTween.scale(gameCompleteText.gameObject, 1.1f * Vector3.one, 0.6f).setEase(LeanTweenType.easeOutBack).setOnComplete(
				() => 
				{
					LeanTween.scale(gameCompleteText.gameObject, 2.4f * Vector3.one, 0.6f);
					LeanTween.value(gameCompleteText.gameObject, 1f, 0f, 0.4f).setOnUpdate((float value) => 
					{
						gameCompleteText.alpha = value;
					});
				});
			Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.FadeTransition);
		}

		public void FadeOutGameCompleteElements(float duration)
		{
			var from = gameCompleteText.color;
			var to = new Color(from.r, from.g, from.b, 0f);
			StartCoroutine(FadeGameCompleteElements(from, to, duration));
		}

		/// <summary>
		/// Advances the colour by elapsed Time.time / duration after each frame; Color.Lerp clamps
		/// the ratio, and the final assignment lands exactly on the target colour.
		/// </summary>
		IEnumerator FadeGameCompleteElements(Color from, Color to, float duration)
		{
			gameCompleteText.color = from;
			var startTime = Time.time;
			var ratio = 0f;
			while(ratio < 1f)
			{
				yield return null;
				ratio = (Time.time - startTime)/duration;
				gameCompleteText.color = Color.Lerp(from, to, ratio);
			}
			gameCompleteText.color = to;
		}

		public void SetGameCompleteElements(string finalMessage)
		{
			Localiser.ReassignMeshMaterial(gameCompleteText);
			gameCompleteText.gameObject.SetActive(true);
			gameCompleteText.text = finalMessage;
		}

		public void HideGameCompleteElements()
		{
			gameCompleteText.gameObject.SetActive(false);
		}

		/// <summary>
		/// The particle systems are switched off before the effect is moved and then restarted, so
		/// they begin at the touch point. The 2D touch position is placed at z = 0, and the whole
		/// effect is destroyed after 1 s.
		/// </summary>
		public void SpawnMistapIcon(Vector2 touchPosition)
		{
			var mistapEffect = Instantiate(MistapFX, touchPosition, Quaternion.identity) as GameObject;
			var systems = mistapEffect.GetComponentsInChildren<ParticleSystem>(true);
			for(var i = 0; i < systems.Length; i++)
				systems[i].gameObject.SetActive(false);

			mistapEffect.transform.position = touchPosition;
			for(var i = 0; i < systems.Length; i++)
			{
				systems[i].gameObject.SetActive(true);
				systems[i].Play();
			}
			Destroy(mistapEffect, 1f);
		}

		/// <summary>
		/// Potions missing from the lookup are ignored, and in that case onComplete is never
		/// called.
		/// </summary>
		public void UsePotion(CMS.Potion potion, Action onComplete)
		{
			if(_potionObjects.ContainsKey(potion))
				_potionObjects[potion]._vfx.Play(onComplete);
		}

		public void EndPotion(CMS.Potion potion)
		{
			if(_potionObjects.ContainsKey(potion))
				_potionObjects[potion]._vfx.End();
		}
	}
}
