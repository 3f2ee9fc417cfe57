/*
 * Starts the game systems through the main controller and loads the intro scene once they report
 * completion.
 */
using Rennelor;
using UnityEngine;

public class StartupScene : MonoBehaviour
{
    void Start()
    {
        MonoBehaviourSingleton<MainController>.Instance.StartupGameSystems(OnStartupComplete);
    }

    void OnStartupComplete()
    {
        Unicorn.SceneManager.LoadScene( Unicorn.SceneManager.SceneName.Intro );
    }
}
