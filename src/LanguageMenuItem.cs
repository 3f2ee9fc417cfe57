/*
 * A row of language buttons, filled by index in LanguageMenu.
 */
using UnityEngine;

public class LanguageMenuItem : MonoBehaviour
{
	public LanguageMenuButton[] buttons;
}
