/*
 * Holds four inspector-assigned parts of a button (background, small icon, large icon and text) in
 * private fields and returns each through its own getter.
 */
using UnityEngine;

public class ReferenceManager : MonoBehaviour
{
	[SerializeField]
	private tk2dSprite ButtonBackground;
	[SerializeField]
	private tk2dSprite ButtonSmallIcon;
	[SerializeField]
	private tk2dSprite ButtonLargeIcon;
	[SerializeField]
	private TMPro.TextMeshPro ButtonText;

	public tk2dSprite GetButtonBackground ()
	{
		return ButtonBackground;
	}

	public tk2dSprite GetButtonSmallIcon ()
	{
		return ButtonSmallIcon;
	}

	public tk2dSprite GetButtonLargeIcon ()
	{
		return ButtonLargeIcon;
	}

	public TMPro.TextMeshPro GetButtonText ()
	{
		return ButtonText;
	}
}
