/*
 * Drives the visuals of a loading screen: fading a picked image, text, ornaments and spinner icons
 * in and out over a background prefab it creates itself. Awake builds the background, moves every
 * loading image one unit lower on z, and swaps the serialized LoadingText for an active clone.
 * FadeIn places the object at depth -17, picks one image, recreates and localises the text clone,
 * and raises all alphas from 0 to 1 over 0.9 s. FadeOut lowers them over 0.6 s, then hides the
 * picked image. Both call the caller's callback only when their tween completes, and FadeOut
 * relies on an earlier FadeIn having set _ImageToDisplay.
 */
using System;
using Localisation;
using UnityEngine;

public class LoadingContent : MonoBehaviour, ILoadingContent
{
	[SerializeField]
	private TMPro.TextMeshPro LoadingText;

	[SerializeField]
	private TMPro.TextMeshPro LoadingTipText;

	[SerializeField]
	private tk2dSprite LoadingOrnaments;

	[SerializeField]
	private tk2dSprite LoadingIcon;

	[SerializeField]
	private tk2dSprite LoadingIconGlow;

	[SerializeField]
	private tk2dSprite LoadingIconSpinner;

	[SerializeField]
	private tk2dSprite HippogriffImage;

	[SerializeField]
	private tk2dSprite[] LandscapeLoadingImages;

	[SerializeField]
	private tk2dSprite[] PortraitLoadingImages;

	/// <summary>
	/// Active clone that is actually shown; the serialized LoadingText stays inactive and only
	/// serves as the template each clone is copied from.
	/// </summary>
	private TMPro.TextMeshPro _loadingTextNew;

	private AbstractBackground _abstractBackground;

	/// <summary>
	/// Image chosen by the last FadeIn; it stays unset until FadeIn has run, and FadeOut fades and
	/// deactivates this same sprite.
	/// </summary>
	private tk2dSprite _ImageToDisplay;

	/// <summary>
	/// Seconds used for the FadeIn alpha tween and for both background fades.
	/// </summary>
	private float _longFadeTime = 0.9f;

	/// <summary>
	/// Seconds for the FadeOut alpha tween, so the content is fully clear 0.3 s before the 0.9 s
	/// background fade-out ends.
	/// </summary>
	private float _shortFadeTime = 0.6f;

	/// <summary>
	/// The background is put at this plus 2, so at z = -15, while the object itself is moved to -17
	/// by FadeIn.
	/// </summary>
	private float kLoadingScreenDepth = -17f;

	private void Awake()
	{
		GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("UIBackgrounds/AbstractBackgroundHigh"));
		gameObject.transform.position = new Vector3(gameObject.transform.position.x, gameObject.transform.position.y, kLoadingScreenDepth + 2f);
		gameObject.transform.parent = base.transform;
		_abstractBackground = gameObject.GetComponent<AbstractBackground>();
		// Each landscape and portrait image gets its z lowered by 1 from its scene position, e.g.
		// z = 0 becomes -1.
		tk2dSprite[] landscapeLoadingImages = LandscapeLoadingImages;
		Vector3 position;
		foreach (tk2dSprite landscapeImage in landscapeLoadingImages)
		{
			position = landscapeImage.transform.position;
			landscapeImage.transform.position = new Vector3(position.x, position.y, position.z - 1f);
		}
		tk2dSprite[] portraitLoadingImages = PortraitLoadingImages;
		foreach (tk2dSprite portraitImage in portraitLoadingImages)
		{
			position = portraitImage.transform.position;
			portraitImage.transform.position = new Vector3(position.x, position.y, position.z - 1f);
		}
		// The original is hidden and a clone is shown under the same parent at the same local
		// position.
		LoadingText.gameObject.SetActive(value: false);
		_loadingTextNew = UnityEngine.Object.Instantiate(LoadingText);
		_loadingTextNew.gameObject.SetActive(value: true);
		_loadingTextNew.transform.SetParent(LoadingText.transform.parent);
		_loadingTextNew.transform.localPosition = LoadingText.transform.localPosition;
	}

	public void DisableBackground()
	{
		_abstractBackground.gameObject.SetActive(value: false);
	}

	public void FadeIn(Action onComplete)
	{
		Vector3 position = base.transform.position;
		base.transform.position = new Vector3(position.x, position.y, kLoadingScreenDepth);
		_ImageToDisplay = PickImageToDisplay();
		_ImageToDisplay.gameObject.SetActive(value: true);
		// Destroying the previous clone keeps repeated FadeIn calls from leaving several text
		// copies stacked on top of each other.
		if (_loadingTextNew != null)
		{
			UnityEngine.Object.Destroy(_loadingTextNew.gameObject);
		}
		_loadingTextNew = UnityEngine.Object.Instantiate(LoadingText);
		_loadingTextNew.gameObject.SetActive(value: true);
		_loadingTextNew.transform.SetParent(LoadingText.transform.parent);
		_loadingTextNew.transform.localPosition = LoadingText.transform.localPosition;
		// Only the fresh clone gets the localised "loading" string; the hidden original keeps
		// whatever text it had.
		Localiser.LocaliseMesh(_loadingTextNew, "loading");
		// The background depth is reapplied on every FadeIn.
		_abstractBackground.transform.position = new Vector3(_abstractBackground.transform.position.x, _abstractBackground.transform.position.y, kLoadingScreenDepth + 2f);
		_abstractBackground.FadeInAbstractBackground(_longFadeTime);
		// Each update keeps every part's rgb and writes only the tweened value to alpha, so all
		// parts fade together; onComplete runs only after the full 0.9 s.
		LeanTween.value(base.gameObject, 0f, 1f, _longFadeTime).setOnUpdate((Action<float>)delegate(float value)
		{
			LoadingText.color = new Color(LoadingText.color.r, LoadingText.color.g, LoadingText.color.b, value);
			_loadingTextNew.color = new Color(_loadingTextNew.color.r, _loadingTextNew.color.g, _loadingTextNew.color.b, value);
			LoadingTipText.color = new Color(LoadingTipText.color.r, LoadingTipText.color.g, LoadingTipText.color.b, value);
			LoadingOrnaments.color = new Color(LoadingOrnaments.color.r, LoadingOrnaments.color.g, LoadingOrnaments.color.b, value);
			_ImageToDisplay.color = new Color(_ImageToDisplay.color.r, _ImageToDisplay.color.g, _ImageToDisplay.color.b, value);
			LoadingIcon.color = new Color(LoadingIcon.color.r, LoadingIcon.color.g, LoadingIcon.color.b, value);
			LoadingIconGlow.color = new Color(LoadingIconGlow.color.r, LoadingIconGlow.color.g, LoadingIconGlow.color.b, value);
			LoadingIconSpinner.color = new Color(LoadingIconSpinner.color.r, LoadingIconSpinner.color.g, LoadingIconSpinner.color.b, value);
		}).setOnComplete((Action)delegate
		{
			onComplete();
		});
	}

	/// <summary>
	/// Images are indexed as one list: landscape first, then portrait. With 4 landscape and 3
	/// portrait images, portrait[1] is index 5. hippogriffIndex stays -1 if HippogriffImage is in neither
	/// array.
	/// </summary>
	private tk2dSprite PickImageToDisplay()
	{
		int hippogriffIndex = -1;
		for (int i = 0; i < LandscapeLoadingImages.Length; i++)
		{
			if (LandscapeLoadingImages[i] == HippogriffImage)
			{
				hippogriffIndex = i;
				break;
			}
		}
		if (hippogriffIndex == -1)
		{
			for (int j = 0; j < PortraitLoadingImages.Length; j++)
			{
				if (PortraitLoadingImages[j] == HippogriffImage)
				{
					hippogriffIndex = j + LandscapeLoadingImages.Length;
					break;
				}
			}
		}
		// Portrait images join the pool only on screens whose diagonal exceeds 7 inches. With 4
		// landscape and 3 portrait images the pool is 7 on a large screen, else 4, so any portrait
		// index (4 to 6) is unreachable on smaller screens.
		bool includePortrait = MainController.ScreenDiagonalInInches() > 7f;
		int poolSize = LandscapeLoadingImages.Length;
		if (includePortrait)
		{
			poolSize += PortraitLoadingImages.Length;
		}
		// The upper bound is exclusive. LandscapeLoadingImages must not be empty, because
		// pickedFrom[pickedIndex] is read unconditionally.
		int pickedIndex = UnityEngine.Random.Range(0, poolSize);
		// Until the tutorial is complete, the HippogriffImage index is bumped to the next one,
		// wrapping around. With a pool of 7 and hippogriffIndex = 6, the result is 0. With a single-image pool
		// it wraps back to itself.
		if (!MainController.Instance.User.IsTutorialCaseComplete() && pickedIndex == hippogriffIndex)
		{
			pickedIndex = (pickedIndex + 1) % poolSize;
		}
		tk2dSprite[] pickedFrom;
		// Maps the combined index back to its array: with 4 landscape images, index 5 becomes
		// PortraitLoadingImages[1], and index 3 stays LandscapeLoadingImages[3].
		if (pickedIndex >= LandscapeLoadingImages.Length)
		{
			pickedIndex -= LandscapeLoadingImages.Length;
			pickedFrom = PortraitLoadingImages;
		}
		else
		{
			pickedFrom = LandscapeLoadingImages;
		}
		return pickedFrom[pickedIndex];
	}

	/// <summary>
	/// Progress is ignored; no bar is drawn.
	/// </summary>
	public void ProgressLoadingBar(float loadingFraction)
	{
	}

	/// <summary>
	/// The background fades over 0.9 s while the content fades over 0.6 s; onComplete follows the
	/// shorter content tween, not the background.
	/// </summary>
	public void FadeOut(Action onComplete)
	{
		_abstractBackground.FadeOutAbstractBackground(_longFadeTime);
		LeanTween.value(base.gameObject, 1f, 0f, _shortFadeTime).setOnUpdate((Action<float>)delegate(float value)
		{
			LoadingText.color = new Color(LoadingText.color.r, LoadingText.color.g, LoadingText.color.b, value);
			_loadingTextNew.color = new Color(_loadingTextNew.color.r, _loadingTextNew.color.g, _loadingTextNew.color.b, value);
			LoadingTipText.color = new Color(LoadingTipText.color.r, LoadingTipText.color.g, LoadingTipText.color.b, value);
			LoadingOrnaments.color = new Color(LoadingOrnaments.color.r, LoadingOrnaments.color.g, LoadingOrnaments.color.b, value);
			_ImageToDisplay.color = new Color(_ImageToDisplay.color.r, _ImageToDisplay.color.g, _ImageToDisplay.color.b, value);
			LoadingIcon.color = new Color(LoadingIcon.color.r, LoadingIcon.color.g, LoadingIcon.color.b, value);
			LoadingIconGlow.color = new Color(LoadingIconGlow.color.r, LoadingIconGlow.color.g, LoadingIconGlow.color.b, value);
			LoadingIconSpinner.color = new Color(LoadingIconSpinner.color.r, LoadingIconSpinner.color.g, LoadingIconSpinner.color.b, value);
		}).setOnComplete((Action)delegate
		{
			// Hiding the picked image leaves every image inactive until the next FadeIn activates
			// its own pick, so only one shows at a time.
			_ImageToDisplay.gameObject.SetActive(value: false);
			onComplete();
		});
	}

	public void DisplayHint(string hint)
	{
		// The tip mesh's material is reassigned through Localiser before its text is replaced.
		Localiser.ReassignMeshMaterial(LoadingTipText);
		LoadingTipText.text = hint;
	}

	/// <summary>
	/// LoadingScreen reads this to parent the content under itself and zero its local position.
	/// </summary>
	public Transform GetTransform()
	{
		return base.transform;
	}
}
