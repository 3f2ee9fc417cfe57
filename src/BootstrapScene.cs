/*
 * Waits a fixed 1.6 s after start, attempts a silent achievements sign-in, and then loads the logo
 * scene.
 */
using System.Collections;
using Rennelor;
using UnityEngine;

public class BootstrapScene : MonoBehaviour
{
	private void Start()
	{
		StartCoroutine(StartUpSystemsWithDelay (1.6f));
	}
	
    private IEnumerator StartUpSystemsWithDelay(float delayTime)
    {
        yield return new WaitForSeconds(delayTime);
        LoginToSocialGamesServices();
        Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.Logo);
    }

    private void LoginToSocialGamesServices()
    {
		if(MainController.Instance != null)
		{
            var achievements = MainController.Instance.Achievements;
            // Signs in only if the player has signed in successfully before and has not logged out
            // by hand. A missing MainController or achievements object just skips to the scene
            // load.
            if (achievements != null && (!achievements.HasManuallyLoggedOut && achievements.HasEverSuccessfullyAuthenticated))
            {
                // Called with null callbacks, and the scene load does not wait for the result.
                achievements.Authenticate(null, null);
            }
        }
    }
}
