/*
 * A debug options screen drawn with immediate-mode GUI that edits the session's GameOptions. Init
 * caches those options and sets sceneLoaded, and OnGUI draws nothing before that. Each pass draws
 * one row of buttons per option, one button per enum value, by casting the loop index. It writes
 * the chosen value back and labels the current one. OK returns to the Intro scene, and Reset
 * replaces both option groups with new defaults.
 */
using Unicorn;
using UnityEngine;

public class OptionsScene : SceneController
{
	private bool sceneLoaded = false;
	
	private GameOptions _gameOptions;

    protected override void Awake ()
    {
        base.Awake();
    }

	protected override void Init()
	{
        base.Init();

		// Cached once; every OnGUI pass reads and writes through this field.
		_gameOptions = SessionState.Instance.GameOptions;

		sceneLoaded = true;
	}

	private void OnGUI()
	{
		if (!sceneLoaded)
		{
			return;
		}

		// Inset 50 pixels on each side: on a 1920x1080 screen the area is 1820x980 starting at
		// (50,50).
		GUILayout.BeginArea(new Rect(50, 50, Screen.width - 100, Screen.height - 100));
		GUILayout.Label("Hidden Object Scene options:");
		// Item display mode
		int itemDisplayOption = (int)_gameOptions.HiddenObjectSceneGameOptions.ItemDisplayOption;
		GUILayout.BeginHorizontal("box");
		// Only enum values 0 and 1 get buttons; casting i gives each value's name, e.g. i=1 shows
		// the name of value 1.
		for (int i = 0; i < 2; ++i)
		{
			string displayMode = ((HiddenObjectSceneGameOptions.ItemDisplayMode)i).ToString();
			// Each button is 20% of the screen width, 384 pixels at 1920.
			if (GUILayout.Button(displayMode, GUILayout.Width(Screen.width * 0.2f), GUILayout.Height(Screen.height * 0.05f)))
			{
				itemDisplayOption = i;
			}
		}
		// Written back on every pass; with no click, the value read above is stored again
		// unchanged.
		_gameOptions.HiddenObjectSceneGameOptions.ItemDisplayOption = (HiddenObjectSceneGameOptions.ItemDisplayMode)itemDisplayOption;
		GUILayout.Label("Item display mode: " + _gameOptions.HiddenObjectSceneGameOptions.ItemDisplayOption);
		GUILayout.EndHorizontal();

		// Mistap option
		int mistapPenaltyOption = (int)_gameOptions.HiddenObjectSceneGameOptions.MistapPenaltyOption;
		GUILayout.BeginHorizontal("box");
		// Three mistap modes, values 0 to 2.
		for (int i = 0; i < 3; ++i)
		{
			string mistapMode = ((HiddenObjectSceneGameOptions.MistapPenaltyMode)i).ToString();
			if (GUILayout.Button(mistapMode, GUILayout.Width(Screen.width * 0.2f), GUILayout.Height(Screen.height * 0.05f)))
			{
				mistapPenaltyOption = i;
			}
		}
		_gameOptions.HiddenObjectSceneGameOptions.MistapPenaltyOption = (HiddenObjectSceneGameOptions.MistapPenaltyMode)mistapPenaltyOption;
		GUILayout.Label("Mistap option: " + _gameOptions.HiddenObjectSceneGameOptions.MistapPenaltyOption);
		GUILayout.EndHorizontal();

		// Object search mode
		int objectSearchMode = (int)_gameOptions.HiddenObjectSceneGameOptions.ObjectSearchMode;
		GUILayout.BeginHorizontal("box");
		for (int i = 0; i < 2; ++i)
		{
			string searchMode = ((HiddenObjectSceneGameOptions.SearchMode)i).ToString();
			if (GUILayout.Button(searchMode, GUILayout.Width(Screen.width * 0.2f), GUILayout.Height(Screen.height * 0.05f)))
			{
				objectSearchMode = i;
			}
		}
		_gameOptions.HiddenObjectSceneGameOptions.ObjectSearchMode = (HiddenObjectSceneGameOptions.SearchMode)objectSearchMode;
		GUILayout.Label("Object search mode: " + _gameOptions.HiddenObjectSceneGameOptions.ObjectSearchMode);
		GUILayout.EndHorizontal();

		// Multiplier cap
		_gameOptions.HiddenObjectSceneGameOptions.IsMultiplierCapped =
			GUILayout.Toggle(_gameOptions.HiddenObjectSceneGameOptions.IsMultiplierCapped, "Cap multiplier",
				GUILayout.Width(Screen.width * 0.2f), GUILayout.Height(Screen.height * 0.05f));


		GUILayout.Label("Jigsaw scene play modes:");

		// Jigsaw options
		GUILayout.BeginHorizontal("box");

		int jigsawTimeMode = (int)_gameOptions.JigsawSceneOptions.JigsawTimeOption;
		// Jigsaw buttons are narrower, at 15% of the width, or 288 pixels at 1920.
		for (int i = 0; i < 2; ++i)
		{
			string searchMode = ((JigsawSceneOptions.JigsawTimeOptions)i).ToString();
			if (GUILayout.Button(searchMode, GUILayout.Width(Screen.width * 0.15f), GUILayout.Height(Screen.height * 0.05f)))
			{
				jigsawTimeMode = i;
			}
		}
		_gameOptions.JigsawSceneOptions.JigsawTimeOption = (JigsawSceneOptions.JigsawTimeOptions)jigsawTimeMode;
		GUILayout.Label("Jigsaw time mode: " + _gameOptions.JigsawSceneOptions.JigsawTimeOption);
		GUILayout.EndHorizontal();

		GUILayout.BeginHorizontal("box");
		// JigsawScene reads this orientation from the session options and passes it to its puzzle
		// generator.
		int jigsawOrientationMode = (int)_gameOptions.JigsawSceneOptions.JigsawOrientationOption;
		for (int i = 0; i < 2; ++i)
		{
			string searchMode = ((JigsawSceneOptions.JigsawOrientation)i).ToString();
			if (GUILayout.Button(searchMode, GUILayout.Width(Screen.width * 0.15f), GUILayout.Height(Screen.height * 0.05f)))
			{
				jigsawOrientationMode = i;
			}
		}
		_gameOptions.JigsawSceneOptions.JigsawOrientationOption = (JigsawSceneOptions.JigsawOrientation)jigsawOrientationMode;
		GUILayout.Label("Jigsaw orientation: " + _gameOptions.JigsawSceneOptions.JigsawOrientationOption);
		GUILayout.EndHorizontal();

		// OK button
		GUILayout.BeginHorizontal("box");
		// OK only loads Intro; choices were already written during the passes above.
		if (GUILayout.Button("OK", GUILayout.Height(Screen.height * 0.05f)))
		{
			ReturnToIntroScreen();
		}

		if (GUILayout.Button("Reset To Default", GUILayout.Height(Screen.height * 0.05f)))
		{
			ResetToDefault();
		}
		GUILayout.EndHorizontal();

		GUILayout.EndArea();
	}

	private void ReturnToIntroScreen()
	{
		SceneManager.LoadScene(SceneManager.SceneName.Intro);
	}

	private void ResetToDefault()
	{
		// The next OnGUI pass reads from these new default objects.
		_gameOptions.HiddenObjectSceneGameOptions = new HiddenObjectSceneGameOptions();

		_gameOptions.JigsawSceneOptions = new JigsawSceneOptions();
	}
}
