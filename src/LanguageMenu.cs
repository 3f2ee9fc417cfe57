/*
 * Builds the language list from the CMS locale settings, two buttons per row. Each row is a clone
 * of the prefab row, placed 1.4 units below the previous one. The scroll length is set from the
 * final row position. The prefab itself is then hidden, and the back button forwards to the stored
 * action.
 */
using System;
using Rennelor;
using Rennelor.Tools.Extensions;
using UnityEngine;

public class LanguageMenu : MonoBehaviour
{
	[SerializeField]
	private LanguageMenuItem PrefabMenuItem;
	[SerializeField]
	private tk2dUIScrollableArea ScrollableArea;
	[SerializeField]
	private Transform ScrollableAreaHolder;
	[SerializeField]
	private tk2dUIItem BackButton;

	private Action _onBackButtonPressed;

	public void Init (Action<CMS.Language> callback, Action onBackButtonPressed)
	{
		int index = 0;
		var yPos = PrefabMenuItem.transform.position.y;
		LanguageMenuItem item = null;
		var languages = MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleSettings.Languages;
		foreach (var language in languages) {
			// Index alternates 0,1, so a new row starts every second language; its second button
			// stays hidden until filled, leaving odd counts one slot empty.
			if (index == 0) {
				item = Instantiate (PrefabMenuItem);
				item.transform.SetParent (ScrollableAreaHolder);
				item.transform.position = PrefabMenuItem.transform.position.WithY (yPos);
				yPos -= 1.4f;
				item.buttons [1].gameObject.SetActive (false);
			}
			item.buttons [index].Init (language, false, false, callback);
			item.buttons [index].gameObject.SetActive (true);
			index = (index + 1) % 2;
		}

		// Example: prefab at y=0 and three languages gives two rows, yPos ends at -2.8, so the
		// content length is 5.8.
		ScrollableArea.ContentLength = -yPos + 3f;
		PrefabMenuItem.gameObject.SetActive (false);

		_onBackButtonPressed = onBackButtonPressed;
		BackButton.OnClick += OnBackButtonClick;
	}

	private void OnBackButtonClick ()
	{
		if (_onBackButtonPressed != null)
			_onBackButtonPressed ();
	}
}
