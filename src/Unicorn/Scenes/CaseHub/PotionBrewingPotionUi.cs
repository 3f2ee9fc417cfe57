/*
 * Drives one potion entry in the brewing popup: the potion sprite, a row of ingredient widgets
 * joined by plus signs, the name and description labels, and a brew button whose enabled state,
 * alpha, glow and label come from recipe ownership, ingredient quantities and the user's level.
 * The first Init builds the ingredient row, the effects overlay and the particle object once, and
 * later Inits only rebind data. UpdateUi, Gain and the ghosting methods index _ingredientUis, so
 * Init must run before them. Clicking brew hands the potion to the callback given to Init.
 * StartBrewingAnimation plays the fill sequence, and the info button toggles a timed swap between
 * the potion and its description.
 */
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unicorn.UI;
using Unicorn.Maths;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
	class PotionBrewingPotionUi : MonoBehaviour
	{
		/// <summary>
		/// Durations in seconds for the description toggle: fade over 0.5, hold for 2, fade back
		/// over 0.5.
		/// </summary>
		const float _fadeInTime = 0.5f;
		const float _descriptionReadTime = 2;
		const float _fadeOutTime = 0.5f;

		[SerializeField] private PotionBrewingIngredientUi IngredientPrefab;
		[SerializeField] private TMPro.TextMeshPro PotionNameLabel;
		[SerializeField] private TMPro.TextMeshPro PotionDescriptionLabel;
		[SerializeField] private tk2dUIItem InfoShowButton;
		[SerializeField] private tk2dBaseSprite InfoShowBG;
		[SerializeField] private tk2dBaseSprite PlusPrefab;
		/// <summary>
		/// Horizontal spacing added per slot to both the ingredient and the plus-sign positions in
		/// InitialSetup.
		/// </summary>
		[SerializeField] private float IngredientOffset;
		[SerializeField] private tk2dBaseSprite PotionSprite;
		[SerializeField] private tk2dBaseSprite GlowSprite;
		[SerializeField] private tk2dUIItem BrewButton;
		[SerializeField] private tk2dBaseSprite BrewButtonBg;
		[SerializeField] private TMPro.TextMeshPro BrewButtonLabel;
		[SerializeField] private TMPro.TextMeshPro InvigorationQuantity;
		[SerializeField] private TMPro.TextMeshPro MemoryQuantity;
		[SerializeField] private TMPro.TextMeshPro WitQuantity;
		[SerializeField] private tk2dSpriteCollectionData PotionSprites;
		[SerializeField] private tk2dSpriteCollectionData PotionFXSprites;
		[SerializeField] private GameObject PotionBrewFxPrefab;
		[SerializeField] private Shader PotionEffectsShader;
		[SerializeField] private PotionGlow PotionGlow;
		[SerializeField] private GameObject ButtonGlowFX;

		public CMS.Potion PotionDef => _potionInfo.Potion;

		private GameObject _potionParent;
		private PotionBrewingPopupUi.PotionInfo _potionInfo;
		private PotionBrewingIngredientUi[] _ingredientUis;
		/// <summary>
		/// Set by each Init and invoked with the potion when the brew button is clicked.
		/// </summary>
		private Action<CMS.Potion> _onHandlePotionBrewed;

		/// <summary>
		/// Clone of the potion sprite showing the "_effects" sprite; null when the FX collection
		/// has no such sprite.
		/// </summary>
		private tk2dBaseSprite _animationSprite;
		private Renderer _animationSpriteRenderer;
		/// <summary>
		/// Instanced copy of the overlay's sprite material, owned by this component, so setting its
		/// _GlowColor and _FillAmount leaves the shared collection material unchanged.
		/// </summary>
		private Material _animationSpriteMaterial;

		private GameObject _potionBrewFx;

		private bool _descriptionShowing;
		private AudioClip _potionBrewedSound;

		/// <summary>
		/// Handle of the running glow fade, kept so a new fade can stop the previous one instead of
		/// both writing GlowSprite alpha.
		/// </summary>
		private Coroutine _glowFadeCoroutine;
		private PotionGlow.State _glowState;

		private bool _buttonEnabled;

		/// <summary>
		/// Alphas captured when the description coroutine starts, so ResetDescriptionState restores
		/// them whether the sequence finishes or is cancelled midway.
		/// </summary>
		private float _descriptionOriginalA;
		private float _potionOriginalA = 1;
		private float _buttonOriginalA = 1;
		private float _infoButtonOriginalA = 1;

		/// <summary>
		/// Fill level the spring chases; each arriving ingredient raises it by 1/ingredientCount,
		/// so 4 ingredients step it 0.25, 0.5, 0.75, 1.
		/// </summary>
		private float _brewingAnimationFillTarget;
		private bool _brewButtonWasEnabled = true;

		/// <summary>
		/// Peak overlay glow, multiplied by the cross-fade value, so 0 gives black (no glow) and 1
		/// gives this colour.
		/// </summary>
		private static readonly Color kGlowColor = new Color(214 / 255.0f, 240 / 255.0f, 1);


		/// <summary>
		/// Setting this re-runs UpdateUi at once, which needs Init to have built _ingredientUis.
		/// </summary>
		public bool ButtonEnabled
		{
			get => _buttonEnabled;
			set
			{
				_buttonEnabled = value;
				UpdateUi();
			}
		}

		/// <summary>
		/// Removes the brew click handler added in InitialSetup.
		/// </summary>
		void OnDestroy()
		{
			BrewButton.OnClick -= HandleBrewButtonClicked;
		}

		/// <summary>
		/// If the overlay renderer's shared material has been replaced, the instanced effects
		/// material is put back each frame so its fill and glow properties stay visible.
		/// </summary>
		void Update()
		{
			if (_animationSprite != null)
			{
				if (_animationSpriteRenderer.sharedMaterial != _animationSpriteMaterial)
				{
					_animationSpriteRenderer.material = _animationSpriteMaterial;
				}
			}
		}

		/// <summary>
		/// The ingredient row is sized from the first potion passed in; later calls reuse it and
		/// read Ingredients[i] for that many slots. _buttonEnabled is set directly rather than
		/// through ButtonEnabled, and UpdateGlow is called so the glow fade restarts even when the
		/// state has not changed.
		/// </summary>
		public void Init(PotionBrewingPopupUi.PotionInfo potionInfo, Action<CMS.Potion> onPotionBrewed)
		{
			_potionInfo = potionInfo;

			if (_ingredientUis == null)
			{
				InitialSetup(potionInfo.Potion);
			}

			// Keeps the particle object inactive until the brewing animation toggles it on.
			_potionBrewFx.SetActive(false);

			for (int i = 0; i < _ingredientUis.Length; ++i)
			{
				_ingredientUis[i].Init(_potionInfo.Ingredients[i], _potionInfo.HasReceipe, PotionSprites);
			}

			_onHandlePotionBrewed = onPotionBrewed;

			_buttonEnabled = true;
			UpdateGlow();
			UpdateUi();

			// Resources.Load yields null when the clip is absent, which PlaySoundIfLoaded
			// tolerates.
			_potionBrewedSound = Resources.Load("sfx_projectunicorn_brewing_potion") as AudioClip;
		}

		/// <summary>
		/// Increments the stored count and refreshes the quantity label chosen by the potion type.
		/// </summary>
		public void Gain()
		{
			_potionInfo.Count += 1;
			UpdateUi();
		}

		/// <summary>
		/// Clones are laid out from the prefabs' own x positions. With ingredient x 0, plus x 0.5,
		/// offset 1 and three ingredients, ingredients land at 0, 1, 2 and plus signs at 0.5 and
		/// 1.5; no plus follows the last.
		/// </summary>
		void InitialSetup(CMS.Potion potion)
		{
			BrewButton.OnClick += HandleBrewButtonClicked;
			InfoShowButton.OnClick += HandleInfoButtonClicked;

			_ingredientUis = new PotionBrewingIngredientUi[potion.Ingredients.Length];
			float x = IngredientPrefab.transform.localPosition.x;
			float plusOffset = PlusPrefab.transform.localPosition.x;

			GameObject ingredientsParent = new GameObject("Ingredients");
			ingredientsParent.transform.SetParent(IngredientPrefab.transform.parent, false);

			for (int i = 0; i < _ingredientUis.Length; ++i)
			{
				_ingredientUis[i] = Instantiate(IngredientPrefab);
				_ingredientUis[i].transform.SetParent(ingredientsParent.transform, false);
				_ingredientUis[i].transform.localPosition = _ingredientUis[i].transform.localPosition.WithX(x);

				if (i < _ingredientUis.Length - 1)
				{
					tk2dBaseSprite plusSprite = Instantiate(PlusPrefab);
					plusSprite.transform.SetParent(ingredientsParent.transform, false);
					plusSprite.transform.localPosition = plusSprite.transform.localPosition.WithX(plusOffset);
				}

				x += IngredientOffset;
				plusOffset += IngredientOffset;
			}

			// The prefabs stay as hidden templates; the clones were made while they were still
			// active.
			IngredientPrefab.gameObject.SetActive(false);
			PlusPrefab.gameObject.SetActive(false);

			PotionSprite.SetSprite(PotionSprites, _potionInfo.Potion.SpriteID);
			_potionParent = PotionSprite.transform.parent.gameObject;
			// 0.65 is the rest scale that the brew pop returns to.
			_potionParent.transform.localScale = new Vector3(0.65f, 0.65f, 1);

			PotionGlow.Init(_potionInfo.Potion, PotionFXSprites);

			// The fill and glow overlay exists only when the FX collection has
			// "<SpriteID>_effects". Without it, _animationSpriteMaterial stays null and the
			// brewing animation skips setting material properties.
			if (_animationSprite == null)
			{
				string potionFxSpriteName = _potionInfo.Potion.SpriteID + "_effects";
				if (PotionFXSprites.GetSpriteDefinition(potionFxSpriteName) != null)
				{
					// The overlay sits 0.1 units along -z from the potion and shares its parent,
					// so it follows the same pop scaling.
					_animationSprite = Instantiate(PotionSprite);
					_animationSprite.name = "AnimationPotion";
					_animationSprite.gameObject.transform.SetParent(PotionSprite.transform.parent, false);
					_animationSprite.transform.position += Vector3.back * 0.1f;
					_animationSprite.SetSprite(PotionFXSprites, potionFxSpriteName);

					_animationSpriteRenderer = _animationSprite.GetComponent<Renderer>();

					if (_animationSpriteMaterial == null)
					{
						tk2dSpriteDefinition spriteDefinition = _animationSprite.GetCurrentSpriteDef();
						// _GlowColor starts black so the overlay adds no glow until
						// CrossFadeToEffect raises it.
						_animationSpriteMaterial = Instantiate(spriteDefinition.material);
						_animationSpriteMaterial.shader = PotionEffectsShader;
						_animationSpriteMaterial.SetColor("_GlowColor", Color.black);
						var spriteRegion = SpriteUtils.CalculateSpriteRegion(spriteDefinition);
						_animationSpriteMaterial.SetVector("_SpriteRegion", spriteRegion);
						_animationSpriteMaterial.SetFloat("_Theta", 0.33f);
					}
				}
			}

			Localiser.ReassignMeshMaterial(PotionNameLabel);
			Localiser.ReassignMeshMaterial(PotionDescriptionLabel);

			PotionNameLabel.text = potion.Name;
			PotionDescriptionLabel.text = potion.Description;

			// Parented under the potion sprite, so the burst follows the potion's position and
			// scale.
			_potionBrewFx = Instantiate(PotionBrewFxPrefab);
			_potionBrewFx.transform.SetParent(PotionSprite.transform);
			_potionBrewFx.transform.position = PotionSprite.transform.position + (Vector3.back * 0.1f);
		}

		/// <summary>
		/// Brewing itself is left to the callback; this only fades the settings icon and forwards
		/// the potion.
		/// </summary>
		void HandleBrewButtonClicked()
		{
			MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
			_onHandlePotionBrewed?.Invoke(_potionInfo.Potion);
		}

		/// <summary>
		/// The coroutine is started by name because StopCoroutine with a string only stops
		/// coroutines started that way; a second click cancels it and snaps alphas back.
		/// </summary>
		void HandleInfoButtonClicked()
		{
			if (!_descriptionShowing)
			{
				StartCoroutine("ShowDescriptionOverTime");
			}
			else
			{
				StopCoroutine("ShowDescriptionOverTime");
				ResetDescriptionState();
			}
		}

		/// <summary>
		/// Disables the brew button, fades potion, name, glow, button and info icon toward 0.1
		/// while the description fades in, holds, then reverses. With potion alpha 1, a quarter
		/// second in gives Lerp(1, 0.1, 0.5) = 0.55. Lerp clamps t, so a timer overshooting the
		/// duration still lands exactly on the end value.
		/// </summary>
		IEnumerator ShowDescriptionOverTime()
		{
			_descriptionShowing = true;
			_brewButtonWasEnabled = BrewButton.enabled;
			BrewButton.enabled = false;

			// The description always starts from 0, matching the alpha UpdateUi leaves it at.
			_descriptionOriginalA = 0;

			// Potion, brew button and info icon fade out over 0.5 seconds
			_potionOriginalA = PotionSprite.color.a;
			_buttonOriginalA = BrewButtonBg.color.a;
			_infoButtonOriginalA = InfoShowBG.color.a;

			float timer = 0;
			while (timer < _fadeInTime)
			{
				timer += Time.deltaTime;
				PotionNameLabel.color = PotionNameLabel.color.WithA(Mathf.Lerp(_potionOriginalA, 0.1f, (timer / _fadeInTime)));
				PotionDescriptionLabel.color = PotionDescriptionLabel.color.WithA(Mathf.Lerp(_descriptionOriginalA, 1, (timer / _fadeInTime)));
				PotionSprite.color = PotionSprite.color.WithA(Mathf.Lerp(_potionOriginalA, 0.1f, (timer / _fadeInTime)));
				GlowSprite.color = GlowSprite.color.WithA(Mathf.Lerp(_potionOriginalA, 0.1f, (timer / _fadeInTime)));
				BrewButtonBg.color = BrewButtonBg.color.WithA(Mathf.Lerp(_buttonOriginalA, 0.1f, (timer / _fadeInTime)));
				BrewButtonLabel.color = BrewButtonLabel.color.WithA(Mathf.Lerp(_buttonOriginalA, 0.1f, (timer / _fadeInTime)));
				InfoShowBG.color = InfoShowBG.color.WithA(Mathf.Lerp(_infoButtonOriginalA, 0.1f, (timer / _fadeInTime)));
				PotionGlow.SetGlowAlpha(Mathf.Lerp(_potionOriginalA, 0.1f, (timer / _fadeInTime)));
				yield return null;
			}

			yield return new WaitForSeconds(_descriptionReadTime);

			// Potion, brew button and info icon fade in and the description fades out over 0.5 seconds
			timer = 0;
			while (timer < _fadeOutTime)
			{
				timer += Time.deltaTime;
				PotionNameLabel.color = PotionNameLabel.color.WithA(Mathf.Lerp(0.1f, _potionOriginalA, (timer / _fadeOutTime)));
				PotionDescriptionLabel.color = PotionDescriptionLabel.color.WithA(Mathf.Lerp(1, _descriptionOriginalA, (timer / _fadeOutTime)));
				PotionSprite.color = PotionSprite.color.WithA(Mathf.Lerp(0.1f, _potionOriginalA, (timer / _fadeOutTime)));
				GlowSprite.color = GlowSprite.color.WithA(Mathf.Lerp(0.1f, _potionOriginalA, (timer / _fadeOutTime)));
				BrewButtonBg.color = BrewButtonBg.color.WithA(Mathf.Lerp(0.1f, _buttonOriginalA, (timer / _fadeOutTime)));
				BrewButtonLabel.color = BrewButtonLabel.color.WithA(Mathf.Lerp(0.1f, _buttonOriginalA, (timer / _fadeOutTime)));
				InfoShowBG.color = InfoShowBG.color.WithA(Mathf.Lerp(0.1f, _infoButtonOriginalA, (timer / _fadeOutTime)));
				PotionGlow.SetGlowAlpha(Mathf.Lerp(0.1f, _potionOriginalA, (timer / _fadeOutTime)));
				yield return null;
			}

			ResetDescriptionState();
		}

		/// <summary>
		/// Shared by normal completion and cancellation, restoring the saved alphas and the brew
		/// button's earlier enabled flag.
		/// </summary>
		void ResetDescriptionState()
		{
			PotionNameLabel.color = PotionNameLabel.color.WithA(_potionOriginalA);
			PotionDescriptionLabel.color = PotionDescriptionLabel.color.WithA(_descriptionOriginalA);
			PotionSprite.color = PotionSprite.color.WithA(_potionOriginalA);
			GlowSprite.color = GlowSprite.color.WithA(_potionOriginalA);
			BrewButtonBg.color = BrewButtonBg.color.WithA(_buttonOriginalA);
			BrewButtonLabel.color = BrewButtonLabel.color.WithA(_buttonOriginalA);
			InfoShowBG.color = InfoShowBG.color.WithA(_infoButtonOriginalA);
			PotionGlow.SetGlowAlpha(_potionOriginalA);
			BrewButton.enabled = _brewButtonWasEnabled;
			_descriptionShowing = false;
		}

		/// <summary>
		/// The smallest ingredient quantity decides whether a brew is possible; with no ingredients
		/// it stays int.MaxValue and counts as available. Example: recipe owned and quantities 3,
		/// 0, 2 give a minimum of 0, so the button stays enabled but drawn at 0.1 alpha, with no
		/// glow and the brew label.
		/// </summary>
		void UpdateUi()
		{
			int ingredientCount = int.MaxValue;

			for (int i = 0; i < _ingredientUis.Length; ++i)
			{
				PotionBrewingIngredientUi ui = _ingredientUis[i];
				ingredientCount = Math.Min(ui.Quantity, ingredientCount);
			}

			bool hasReceipe = (_potionInfo.HasReceipe && _buttonEnabled);
			bool hasIngredients = ((ingredientCount > 0) && _buttonEnabled);

			// Unlocking only applies to potions without a recipe, and only once the user's level
			// allows it.
			bool userCanUnlockPotion = (!_potionInfo.HasReceipe) && MainController.Instance.User.AtLevelRequiredForPotionUnlock(_potionInfo.Potion.Id);

			BrewButton.enabled = (hasReceipe) ? true : userCanUnlockPotion;

			SetGlowEnabled((hasReceipe && hasIngredients) ? PotionGlow.State.Active : PotionGlow.State.None);

			// Potions without a recipe are drawn at half alpha.
			float potionAlpha = (_potionInfo.HasReceipe) ? 1 : 0.5f;
			PotionSprite.color = PotionSprite.color.WithA(potionAlpha);

			float buttonAlpha = ((hasReceipe && hasIngredients) || userCanUnlockPotion) ? 1 : 0.1f;
			BrewButtonLabel.color = BrewButtonLabel.color.WithA(buttonAlpha);
			BrewButtonBg.color = BrewButtonBg.color.WithA(buttonAlpha);
			ButtonGlowFX.SetActive(hasReceipe && hasIngredients || userCanUnlockPotion);


			if (userCanUnlockPotion)
			{
				Localiser.LocaliseMesh(BrewButtonLabel, "potion_brewing_get_button");
			}
			else
			{
				Localiser.LocaliseMesh(BrewButtonLabel, "potion_brewing_brew_button");
			}
			Localiser.ReassignMeshMaterial(PotionDescriptionLabel);

			if (_potionInfo.HasReceipe)
			{
				PotionDescriptionLabel.text = _potionInfo.Potion.Description;
			}
			else
			{
				if (userCanUnlockPotion)
				{
					PotionDescriptionLabel.text = Localiser.Localise("potion_brewing_upgrade_available");
				}
				else
				{
					PotionDescriptionLabel.text = Localiser.Localise("potion_brewing_upgrade_available_at_level", new string[] { MainController.Instance.User.GetLevelRequiredForPotionUnlock(_potionInfo.Potion.Id).ToString() });
				}
			}

			// The description stays hidden until the info coroutine fades it in.
			PotionDescriptionLabel.color = PotionDescriptionLabel.color.WithA(0);

			// The count is written to one of three labels by potion type; other types update none.
			switch (_potionInfo.Potion.TypeSettings.Type)
			{
				case CMS.Potion.Types.FreezeTime:
					WitQuantity.text = _potionInfo.Count.ToString();
					break;
				case CMS.Potion.Types.MaxOutMultiplier:
					MemoryQuantity.text = _potionInfo.Count.ToString();
					break;
				case CMS.Potion.Types.MaxOutHints:
					InvigorationQuantity.text = _potionInfo.Count.ToString();
					break;
			}
		}

		/// <summary>
		/// Restarts the glow fade only on an actual state change.
		/// </summary>
		void SetGlowEnabled(PotionGlow.State state)
		{
			if (_glowState != state)
			{
				_glowState = state;
				UpdateGlow();
			}
		}

		/// <summary>
		/// Any state but Active fades out. At 2 alpha per second a full fade takes 0.5 seconds.
		/// </summary>
		void UpdateGlow()
		{
			if (_glowFadeCoroutine != null)
			{
				StopCoroutine(_glowFadeCoroutine);
			}

			float speed = (_glowState == PotionGlow.State.Active) ? 2 : -2;
			_glowFadeCoroutine = StartCoroutine(FadeGlowCoroutine(speed));
			PotionGlow.SetState(_glowState);
		}

		/// <summary>
		/// The value is tracked unclamped and the loop ends on the first frame it leaves 0..1. From
		/// alpha 0.4 at speed -2 that takes just over 0.2 seconds.
		/// </summary>
		IEnumerator FadeGlowCoroutine(float speed)
		{
			float currentValue = GlowSprite.color.a;

			while (true)
			{
				currentValue += speed * Time.deltaTime;

				float alpha = currentValue;
				alpha = Mathf.Clamp01(alpha);
				GlowSprite.color = GlowSprite.color.WithA(alpha);

				if ((currentValue >= 0) && (currentValue <= 1))
				{
					yield return null;
				}
				else
				{
					break;
				}
			}
		}

		public void StartBrewingAnimation(Action onComplete)
		{
			StartCoroutine(BrewingAnimationCoroutine(onComplete));
		}

		/// <summary>
		/// The fill spring starts before the cross-fade and runs alongside it. Ingredients launch
		/// at shrinking gaps of 0.3, 0.27, 0.243 seconds, and the sequence waits for the fill to
		/// report full, which needs the arrivals to have pushed the target near 1.
		/// </summary>
		IEnumerator BrewingAnimationCoroutine(Action onComplete)
		{
			SetGlowEnabled(PotionGlow.State.None);
			
			_brewingAnimationFillTarget = 0;

			bool potionIsFull = false;
			StartCoroutine(StartPotionFillAnimation(() => potionIsFull = true));

			yield return StartCoroutine(CrossFadeToEffect(0, 1, _fadeInTime));

			int ingredientCount = _ingredientUis.Length;
			float ingredientDelta = 1.0f / ingredientCount;
			float ingredientDelay = 0.3f;
			for (int i = 0 ; i < ingredientCount; ++i)
			{
				_ingredientUis[i].AnimateToPotion(PotionSprite.transform.position, () => _brewingAnimationFillTarget += ingredientDelta);
				yield return new WaitForSeconds(ingredientDelay);
				ingredientDelay *= 0.9f;
			}

			while (!potionIsFull)
			{
				yield return null;
			}

			// Play particle fx
			_potionBrewFx.gameObject.SetActive(false);
			_potionBrewFx.gameObject.SetActive(true);
			PlaySoundIfLoaded(_potionBrewedSound);

			// Pop
			Vector3 scaleMax = new Vector3(0.85f, 0.85f, 1);
			// Scales 0.65 to 0.85 and back over 0.4 seconds each way; it is not awaited, so the
			// fade-out runs alongside it.
			LeanTween.scale(_potionParent, scaleMax, 0.4f).setEase(LeanTweenType.easeInOutSine).setOnComplete(() =>
			{
				LeanTween.scale(_potionParent, new Vector3(0.65f, 0.65f, 1), 0.4f).setEase(LeanTweenType.easeInOutSine);
			});

			yield return StartCoroutine(CrossFadeToEffect(1, 0, _fadeOutTime));

			onComplete?.Invoke();
		}

		/// <summary>
		/// Tweens a value from one end to the other over 0.8 seconds: the overlay glow scales with
		/// it while potion alpha is 1 minus it, so 1 means the potion is hidden and the overlay
		/// glows fully. Yields until the tween's completion callback fires.
		/// </summary>
		IEnumerator CrossFadeToEffect(float from, float to, float time)
		{
			bool fadeComplete = false;
			LeanTween.value(gameObject, from, to, 0.8f).setOnUpdate((value) =>
			{
				if (_animationSpriteMaterial != null)
				{
					_animationSpriteMaterial.SetColor("_GlowColor", kGlowColor * value);
				}
				PotionSprite.color = PotionSprite.color.WithA(1 - value);
			}).setOnComplete(() =>
			{
				fadeComplete = true;
			});
			
			while (!fadeComplete)
			{
				yield return null;
			}
		}	

		/// <summary>
		/// The spring eases toward a target that moves as ingredients arrive, with a smoothing time
		/// of 0.2. It finishes at 0.95 rather than 1. Without an overlay it still runs and
		/// completes; it just writes nothing.
		/// </summary>
		IEnumerator StartPotionFillAnimation(Action onComplete)
		{
			CriticallyDampedSpringFloat spring = new CriticallyDampedSpringFloat
			{
				Target = _brewingAnimationFillTarget = 0,
				Current = 0,
				SmoothTime = 0.2f
			};

			while (spring.Current < 0.95f)
			{
				spring.Target = _brewingAnimationFillTarget;
				spring.Update(Time.deltaTime);
				if (_animationSpriteMaterial != null)
				{
					_animationSpriteMaterial.SetFloat("_FillAmount", spring.Current);
				}
				yield return null;
			}

			onComplete();
		}
		
		/// <summary>
		/// The Inactive glow fades out like None, and the potion drops to 0.3 alpha.
		/// </summary>
		public void GhostPotionAndIngredients()
		{
			PotionSprite.color = PotionSprite.color.WithA(0.3f);
			SetGlowEnabled(PotionGlow.State.Inactive);
			for (int i = 0 ; i < _ingredientUis.Length; ++i)
			{
				_ingredientUis[i].GhostIngredientAppearance();
			}
		}

		/// <summary>
		/// Restores full alpha and the Active glow directly; UpdateUi is not rerun.
		/// </summary>
		public void UnGhostPotionAndIngredients()
		{
			PotionSprite.color = PotionSprite.color.WithA(1);
			SetGlowEnabled(PotionGlow.State.Active);
			for (int i = 0; i < _ingredientUis.Length; ++i)
			{
				_ingredientUis[i].UnGhostIngredientAppearance();
			}
		}

		public void RefreshPotionAppearance(PotionBrewingPopupUi.PotionInfo newPotionInfo)
		{
			_potionInfo = newPotionInfo;
			// RefreshPotionAppearance can be called before Init. In that case the ingredient
			// rebinding and the UI refresh are skipped.
			if (_ingredientUis != null) // we need to be init'd first
			{

				for (int i = 0; i < _ingredientUis.Length; ++i)
				{
					_ingredientUis[i].Init(_potionInfo.Ingredients[i], _potionInfo.HasReceipe, PotionSprites);
				}
				UpdateUi();
			}
		}

		/// <summary>
		/// Skips silently when the clip failed to load.
		/// </summary>
		void PlaySoundIfLoaded(AudioClip clip)
		{
			if (clip != null)
			{
				MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(clip, 1f, 0f);
			}
		}
	}
}
