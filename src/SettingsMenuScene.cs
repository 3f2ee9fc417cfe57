/*
 * During scene init, runs base setup and creates and fades in an abstract background. It then
 * loads the settings menu prefab from Resources, places it at depth 1.5 on z and activates it.
 */
using Rennelor;
using UnityEngine;
using Unicorn;

public class SettingsMenuScene : SceneController
{
	private float kSettingsMenuDepth = 1.5f;

	protected override void Init ()
	{
		base.Init ();

		AbstractBackground background = MonoBehaviourSingleton<MainController>.Instance.BackgroundController.CreateInstanceOfAbstractBackground (5f);
		background.FadeInAbstractBackground (0.1f, null, 1f);

		GameObject settingsMenu = Instantiate (Resources.Load ("UI/SettingsMenu/UI_1920x1080")) as GameObject;
		settingsMenu.transform.position = Vector3.forward * kSettingsMenuDepth;
		settingsMenu.SetActive (true);
	}
}
