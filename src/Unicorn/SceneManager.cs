/*
 * Loads scenes by enum name and drops new requests while a load is in progress. Heavier target
 * scenes go through the loading screen, then an intermediate LoadingScene, asset unloading and a
 * short pause before the target. Lighter ones load directly under a grey overlay that darkens
 * after a quarter second. Both paths flush audio, force a garbage collection, unload unused assets
 * and clear the in-progress marker when done. The class also records the scene being left and
 * hands out tips in a rotating order.
 */
using Rennelor;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CMS;

namespace Unicorn
{
    public class SceneManager : MonoBehaviourSingleton<SceneManager>
    {
        [SerializeField]
        private LoadingScreen _loadingScreen;
        private static SceneName _previousScene;
        private static List<string> _tips;
        private static int _nextTipIndex;
        private static GameObject _greyOutGO;
        private static tk2dSlicedSprite _greyOutSprite;
        /// <summary>
        /// Non-null while a load runs; both loading coroutines reset it at the end.
        /// </summary>
        private static SceneName? _isloadingScene = null;        
        private static readonly float kGreyOutDepth = -16f;

        public enum SceneName
        {
            Bootstrap,
            Startup,
            Logo,
            Intro,
            Options,
            Profile,
            HiddenObject,
            Dialogue,
            BeastIdentification,
            Jigsaw,
            Rub,
            Outro,
            CaseSelect,
            CaseHub,
            Codex,
            Store,
            Loading,
            ProfileDisplay
        }

        /// <summary>
        /// Briefly activates an inactive loading screen object and deactivates it again, then
        /// creates the shared overlay.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (!_loadingScreen.gameObject.activeInHierarchy)
            {
                _loadingScreen.gameObject.SetActive(true);

                if (LoadingScreen.InstanceExists)
                {
                }

                _loadingScreen.gameObject.SetActive(false);
            }

            InstantiateGreyOut();
        }

        void OnDisable()
        {
        }

        /// <summary>
        /// Loads the overlay prefab, places it at z -16, hides it and keeps it across scene
        /// changes, because the static fields point at it for every later load.
        /// </summary>
        private void InstantiateGreyOut()
        {
            _greyOutGO = GameObject.Instantiate(Resources.Load("Popups/GreyOut")) as GameObject;
            _greyOutGO.transform.position = Vector3.forward * kGreyOutDepth;
            _greyOutSprite = _greyOutGO.GetComponent<tk2dSlicedSprite>();
            _greyOutGO.SetActive(false);
            GameObject.DontDestroyOnLoad(_greyOutGO);
        }      

        /// <summary>
        /// Going to the case hub may first need a content reload. In that case the loading screen
        /// is shown, the reload runs, and the scene load follows whatever the reload reports.
        /// </summary>
        public static void LoadScene(SceneName scene)
        {
            if(scene == SceneName.CaseHub && CMSLoadingUtils.ShouldReloadCms())
            {
                Instance._loadingScreen.ShowLoadingScreen(
                delegate
                {
                    CMSLoadingUtils.HandleCmsReload(
                    (bool cmsReloaded) =>
                    {
                        LoadSceneInternal(scene);
                    }
                    , false, null);
                });
            }
            else
            {
                LoadSceneInternal(scene);
            }
        }

        private static void LoadSceneInternal(SceneName scene)
        {
            // A request made while another load runs is dropped, not queued.
            if (_isloadingScene != null)
            {
                return;
            }

            _previousScene = DetermineCurrentScene();

            // These targets take the loading screen path, as do Startup when not coming from Logo
            // or Bootstrap, Dialogue when not already in Dialogue, and Intro when coming from
            // CaseSelect. All other targets load directly.
            if (scene == SceneName.Bootstrap ||
                scene == SceneName.Startup && _previousScene != SceneName.Logo && _previousScene != SceneName.Bootstrap ||
                scene == SceneName.CaseSelect || scene == SceneName.Jigsaw || scene == SceneName.Codex || scene == SceneName.HiddenObject || scene == SceneName.Rub ||
                scene == SceneName.Dialogue && _previousScene != SceneName.Dialogue ||
                scene == SceneName.Profile || scene == SceneName.ProfileDisplay || scene == SceneName.BeastIdentification ||
                scene == SceneName.Intro && _previousScene == SceneName.CaseSelect)
            {
                Instance._loadingScreen.ShowLoadingScreen(
                delegate
                {
                    // A load may have begun between the request and this callback; in that case
                    // this request is skipped.
                    if (_isloadingScene == null)
                    {
                        _isloadingScene = scene;
                        LoadSceneAsyncWithBuffer(scene, true);
                    }
                });
            }
            else
            {
                _isloadingScene = scene;
                LoadSceneAsync(scene);
            }
        }

        private static void LoadSceneAsync(SceneName scene)
        {
            if (MonoBehaviourSingleton<SceneManager>.Instance != null)
            {
                Instance.StartCoroutine(LoadSceneAsyncCoroutine(scene));
            }
        }

        private static IEnumerator LoadSceneAsyncCoroutine(SceneName scene)
        {
            _greyOutGO.SetActive(true);
            SetGreyOutAlpha(_greyOutSprite, 0f);
            // Scene assets are named after the enum with a "Scene" suffix, so CaseHub loads
            // "CaseHubScene".
            AsyncOperation asyncOperation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(scene.ToString() + "Scene");
            float startLoadingTime = Time.time;

            AudioLib.Instance.Flush();

            GC.Collect();
            GC.WaitForPendingFinalizers();

            bool fadeInStarted = false;

            while (!asyncOperation.isDone)
            {
                // Loads shorter than 0.25 s never show the grey; longer ones set it to half alpha.
                if (Time.time > startLoadingTime + 0.25f)
                {
                    fadeInStarted = true;
                    SetGreyOutAlpha(_greyOutSprite, 0.5f);
                } 
                yield return null;
            }

            AsyncOperation unloadUnusedAssetsOperation = Resources.UnloadUnusedAssets();

            while(!unloadUnusedAssetsOperation.isDone)
            {
                // The half-alpha step is repeated here for loads that finished the scene within
                // 0.25 s but are still unloading assets.
                if (!fadeInStarted && Time.time > startLoadingTime + 0.25f)
                {
                    fadeInStarted = true;
                    SetGreyOutAlpha(_greyOutSprite, 0.5f);
                }

                yield return null;
            }

            _greyOutGO.SetActive(false);
            fadeInStarted = false;
            _isloadingScene = null;
            yield return null;
        }

        private static void SetGreyOutAlpha(tk2dSlicedSprite sprite, float value)
        {
            Color oldColor = sprite.color;
            sprite.color = new Color(oldColor.r, oldColor.g, oldColor.b, value);
        }

        private static void LoadSceneAsyncWithBuffer(SceneName scene, bool loadingScreenEnabled)
        {
            Instance.StartCoroutine(LoadSceneAsyncWithBufferCoroutine(scene, loadingScreenEnabled));
        }

        private static IEnumerator LoadSceneAsyncWithBufferCoroutine(SceneName scene, bool loadingScreenEnabled)
        {
            // Cleanup runs only after the previous scene has been replaced by the intermediate
            // one, so its assets count as unused.
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("LoadingScene");

            AudioLib.Instance.Flush();

            GC.Collect();
            GC.WaitForPendingFinalizers();

            yield return Resources.UnloadUnusedAssets();

            if(loadingScreenEnabled)
            {
                // With the loading screen enabled, waits half a second before loading the target.
                yield return new WaitForSeconds(0.5f);
            }

            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(scene.ToString() + "Scene");
            _isloadingScene = null;
        }

        /// <summary>
        /// Reverses the naming rule by removing "Scene" from the active scene's name, so
        /// "LoadingScene" gives Loading. A name with no matching member makes Enum.Parse throw.
        /// </summary>
        public static SceneName DetermineCurrentScene()
        {
            return (SceneName)Enum.Parse(typeof(SceneName), UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.Replace("Scene", string.Empty));
        }

        public static SceneName GetPreviousScene()
        {
            return _previousScene;
        }
        
        /// <summary>
        /// Returns an empty string while content data is missing. Tips are fetched once and cached.
        /// The starting point is random, and each call advances one step with wrap-around, so with
        /// 5 tips and a start of 3 the calls return indexes 4, 0, 1 and so on.
        /// </summary>
        public static string GetRandomTip()
        {
            if (MainController.Instance.CMSData == null)
            {
                return string.Empty;
            }

            if(_tips == null)
            {
                _tips = MainController.Instance.CMSData.TipData.GetTips();
                _nextTipIndex = UnityEngine.Random.Range(0, _tips.Count);
            }

            _nextTipIndex = ++_nextTipIndex % _tips.Count;
            return _tips[_nextTipIndex];
        }       
    }
}
