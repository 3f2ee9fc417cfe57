/*
 * Binds one language to a button: it sets the flag sprite by language id and toggles the active
 * and download icons. Clicks pass the language to the callback.
 */
using System;
using Rennelor;
using UnityEngine;

public class LanguageMenuButton : MonoBehaviour
{
	[SerializeField]
	private GameObject ActiveIcon;
	[SerializeField]
	private GameObject DownloadIcon;
	[SerializeField]
	private tk2dUIItem Button;
	[SerializeField]
	private tk2dBaseSprite LanguageSprite;

	private Action<CMS.Language> _callback;
	private CMS.Language _language;

	public void Init (CMS.Language language, bool active, bool download, Action<CMS.Language> callback)
	{
		_language = language;
		LanguageSprite.SetSprite (language.Id);
		ActiveIcon.SetActive (active);
		// The download icon can show only when the language is not active.
		if (!active) {
			DownloadIcon.SetActive (download);
		} else {
			DownloadIcon.SetActive (false);
		}
		_callback = callback;
		Button.OnClick += () => {
			_callback (_language);
		};
	}
}
