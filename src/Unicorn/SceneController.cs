/*
 * Base for scene controllers: Awake runs Init, which by default pushes user data to the server and
 * removes the loading screen when the call finishes. Subclasses can override Init,
 * KillLoadingScreen and AllowMessageDisplay to change that flow.
 */
using UnityEngine;
using System.Collections;
using CMS;
using Unicorn;
using Rennelor;
using Localisation;
using Rennelor.Tools.Net;
using SceneNames = Unicorn.SceneManager.SceneName;

namespace Unicorn
{
    public class SceneController : MonoBehaviour
    {
        protected bool _standaloneMode;

        protected virtual void Awake()
        {
            _standaloneMode = false;
            Init();
        }
        
        /// <summary>
        /// Message display is switched off whenever this controller is disabled.
        /// </summary>
        private void OnDisable()
        {
            if (SwrveComponent.Instance != null)
            {
                SwrveComponent.Instance.SDK.EnableShowMessages = false;
            }
        }

        /// <summary>
        /// Polls the predicate once per frame and calls onLoaded after the first true result; it
        /// keeps waiting while the predicate stays false.
        /// </summary>
        protected IEnumerator WaitForAssetsRoutine(System.Func<bool> predicate, System.Action onLoaded)
        {
            while (!predicate())
                yield return null;

            onLoaded();
        }

        protected virtual void Init()
        {
            SynchroniseDataToServer(() => { KillLoadingScreen();});
        }

        /// <summary>
        /// Success and error both run onComplete, so the loading screen is dismissed whatever the
        /// sync result.
        /// </summary>
        private void SynchroniseDataToServer(System.Action onComplete)
        {
            MainController.Instance.User.SynchroniseToServer((User.SynchronisationResult statusCode) =>
            {
                onComplete();
            },
            (ErrorResult errorResult) =>
            {
                onComplete();
            });
        }

        protected virtual void KillLoadingScreen(System.Action callback = null)
        {
            if (LoadingScreen.Instance != null)
            {
                LoadingScreen.Instance.Kill(callback);
            }
        }

        protected virtual bool AllowMessageDisplay()
        {
            
            return MainController.Instance.User.IsIdentitySet()  && MainController.Instance.User.IsTutorialCaseComplete();
        }
    }
}
