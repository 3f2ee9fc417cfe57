/*
 * Closing screen: Awake hides the stat UI, plays menu music and makes the finish button play a
 * click and load the Intro scene.
 */
using Rennelor;
using Unicorn;
using UnityEngine;

public class OutroScene : MonoBehaviour
{
	[SerializeField] private tk2dUIItem FinishGameButton;

    private void Awake()
	{
		MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().SetActive(false);

		MonoBehaviourSingleton<MusicPlayer>.Instance.PlayMusic(MusicPlayer.MusicType.BrowsingMenus, 0.5f, MusicPlayer.MusicType.Undefined);

		FinishGameButton.OnClick += () =>
		{
			MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
			SceneManager.LoadScene(SceneManager.SceneName.Intro);
		};
	}
}
