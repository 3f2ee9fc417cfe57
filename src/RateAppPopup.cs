/*
 * Shows a standalone three-choice prompt (rate, remind later, refuse) outside the popup queues. A
 * caller gets an instance from the static Instantiate and then calls Init with one action per
 * choice. Init creates and fades in its own dimming background, takes over the back button,
 * animates the content in and wires each button to run its action followed by RemovePopup. It also
 * localises the texts and starts loading a character portrait from an asset bundle. RemovePopup
 * restores the earlier back-button binding and destroys the popup once the background has faded
 * out.
 */
using UnityEngine;
using System;
using TMPro;
using Rennelor;
using Localisation;

public class RateAppPopup : MonoBehaviour 
{
	private const float kAppearTime = 0.5f;
	private const float kBackingAppearTime = 0.3f;

	/// <summary>
	/// The world z that Instantiate places the popup at. InstantiateBG puts the background 3 units
	/// beyond it, at -15.1.
	/// </summary>
	private const float kMoveFwdAmount = -18.1f;
	#region UIFields
	[Header("Visuals & Text")]
	[SerializeField] private TextMeshPro Title = null;
	[SerializeField] private TextMeshPro Message = null;
	[SerializeField] private TextMeshPro RateText = null;
	[SerializeField] private TextMeshPro RemindText = null;
	[SerializeField] private TextMeshPro RefuseText = null;
	[SerializeField] private tk2dSprite CharacterSprite = null;
	[SerializeField] private GameObject Holder = null;
	[SerializeField] private AlphaFader Fader = null;
	
	[Header("Buttons")]
	[SerializeField] private tk2dUIItem RateButton = null;
	[SerializeField] private tk2dUIItem RemindButton = null;
	[SerializeField] private tk2dUIItem NoButton = null;
	#endregion
		
	private tk2dSpriteCollectionData _characterSpriteCollection = null;
	private AbstractBackground _abstractBackground;
	/// <summary>
	/// The back-button binding that was active before Init; RemovePopup restores it.
	/// </summary>
	private Action _onBackButtonOnOpen;
	
	void InstantiateBG()
	{
		_abstractBackground =  MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground();
		_abstractBackground.transform.parent = MainController.Instance.BackgroundController.transform;

        // Set it's position to infront of the prompt.
        _abstractBackground.transform.position = new Vector3(
            _abstractBackground.transform.position.x,
            _abstractBackground.transform.position.y, 
            gameObject.transform.position.z + 3);

        _abstractBackground.FadeInAbstractBackground(0.5f);
    }

	void SetHolderEnabled(bool enabled)
	{
		if (Holder != null)
		{
			Holder.SetActive(enabled);
		}
	}
		
	public void Init(Action onRate, Action onRemind, Action onRefuse)
	{
		InstantiateBG();

		// The back button counts as choosing to be reminded later.
		_onBackButtonOnOpen = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
		// A back press counts as "remind later": it runs onRemind and then closes the popup.
		MainController.Instance.AndroidBackButton.SetBackButton(() => { onRemind(); RemovePopup(); });

		SetHolderEnabled(true);
		
		if (Fader != null)
		{
			Fader.Add(Holder);
			Fader.Alpha = 0.0f;
			// Fades alpha and scales uniformly together from 0 to 1 over 0.5 s. At value 0.5 the
			// holder is half opaque and half size.
			LeanTween.value(Holder, 0.0f, 1.0f, kAppearTime).setOnUpdate((float value) => { Fader.Alpha = value; Holder.transform.localScale = new Vector3(value, value, value); });
		}
		
		ApplyActionToButton(RateButton, onRate);
		ApplyActionToButton(RemindButton, onRemind);
		ApplyActionToButton(NoButton, onRefuse);
		
		SetText(Title, Localiser.Localise("rate_app_title"));
		SetText(Message, Localiser.Localise("rate_app_msg"));
		SetText(RateText, Localiser.Localise("rate_app_yes"));
		SetText(RemindText, Localiser.Localise("rate_app_later"));
		SetText(RefuseText, Localiser.Localise("rate_app_no"));
		
		StartLoadOfCharacterAssetBundle();
	}
	
	public static RateAppPopup Instantiate()
	{
		// Returns null when the loaded resource does not instantiate as a GameObject.
		GameObject popupGo = Instantiate(Resources.Load("UI/GenericPopup/UI_Rate_1920x1080")) as GameObject;
		
		if (popupGo != null)
		{
			popupGo.name = "RateAppPopup";
			popupGo.transform.position = Vector3.forward * kMoveFwdAmount;
			return popupGo.GetComponent<RateAppPopup>();
		}
		
		return null;
	}

	void StartLoadOfCharacterAssetBundle()
	{
		CMS.RateAppSettings rateAppSettings = MainController.Instance.CMSData.RateAppSettings;
		
		if (rateAppSettings.Character != null && rateAppSettings.Character.PortraitIds.Length > 0)
		{
			string characterAssetBundleURI = rateAppSettings.Character.GetAssetBundleUri();
			int cacheKey = rateAppSettings.Character.GetAssetBundleCacheVersion();
			// SetupCharacter runs as the load callback. Nothing is loaded when no character or no
			// portrait ids are configured.
			AssetBundleManager.LoadFromCacheOrDownload(characterAssetBundleURI, cacheKey, SetupCharacter, null, true, true);
		}
	}
	
	void SetupCharacter(string callbackUrl , AssetBundle assetBundle) 
	{
		if (CharacterSprite != null && assetBundle != null)
		{
			// Takes the first asset in the bundle as the object that carries the sprite
			// collection.
			UnityEngine.Object obj = assetBundle.LoadAllAssets()[0];
			
			_characterSpriteCollection = (Instantiate(obj) as GameObject).GetComponent<tk2dSpriteCollectionData>();
			
			if (_characterSpriteCollection != null)
			{
				CMS.RateAppSettings rateAppSettings = MainController.Instance.CMSData.RateAppSettings;
					
				if (rateAppSettings.Character != null && rateAppSettings.Character.PortraitIds.Length > 0)
				{
					int characterIndex = rateAppSettings.CharacterSpriteIndex;
					
					// An out-of-range index falls back to the first portrait; for example, index 3
					// with two portraits shows portrait 0.
					if (characterIndex >= rateAppSettings.Character.PortraitIds.Length)
					{
						characterIndex = 0;
					}

					CharacterSprite.SetSprite(_characterSpriteCollection, rateAppSettings.Character.PortraitIds[characterIndex]);
										
					Vector3 scale = new Vector3(rateAppSettings.CharacterScale,rateAppSettings.CharacterScale, 1f);
					
					if (rateAppSettings.CharacterFlippedHorizontally)
					{
						// A negative x scale mirrors the sprite horizontally.
						scale.x = scale.x * -1;
					}						
					
					CharacterSprite.scale = scale;
					CharacterSprite.transform.Rotate(new Vector3(0, 0, rateAppSettings.CharacterZRotation));
				}
			}
			else
			{
				Debug.Log("Got asset bundle, but can instantiate character sprite collection!");
			}						
		}
	}
	
	void ApplyActionToButton(tk2dUIItem button, Action onClickAction)
	{
		// A null button or a null action leaves that button without a click handler. Otherwise the
		// action runs before the popup is removed.
		if (button != null && onClickAction != null)
		{
			Action onClick = () => { onClickAction(); RemovePopup(); };
			button.OnClick += onClick;

			tk2dUITweenItem tweenUI = button.GetComponentInChildren<tk2dUITweenItem>();
			
			if (tweenUI)
			{
				tweenUI.uiItem = button;
    		}
        }
	}
	
	void RemovePopup()
	{
		MainController.Instance.AndroidBackButton.SetBackButton(_onBackButtonOnOpen);

		// The content disappears at once, while the popup object itself is destroyed only after
		// the 0.5 s background fade completes.
		SetHolderEnabled(false);

		// Fade out abstract background and destroy when complete.
		_abstractBackground.FadeOutAbstractBackground(0.5f, () => { GameObject.Destroy(gameObject); });
	}

	void SetText(TextMeshPro textItem, string text)
	{
		if (textItem != null)
		{
			Localiser.ReassignMeshMaterial(textItem);
			textItem.text = text;
		}
	}
}
