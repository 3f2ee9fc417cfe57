/*
 * Loads the list of asset bundle paths shipped in AssetBundles.json under StreamingAssets into the
 * PresentPaths set. It either reads the file at once or uses a WWW coroutine on a supplied
 * MonoBehaviour. Initialised becomes true and the callback runs only after a successful read.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Rennelor.Tools.Diagnostics;

namespace Unicorn
{
    public static class AssetBundlePaths
    {
        public static bool Initialised = false;

        public static HashSet<string> PresentPaths = new HashSet<string>();

        /// <summary>
        /// Without a delegateBehaviour the file is read and parsed before returning and the
        /// callback runs synchronously; with one, both happen in a later frame.
        /// </summary>
        public static void Init(System.Action callback, MonoBehaviour delegateBehaviour = null)
        {
            string generatedFilePath = Path.Combine(Application.streamingAssetsPath, "AssetBundles.json");

            if (delegateBehaviour == null)
            {
                //we expect this to happen immediately for windows
                ParseFileContent(File.ReadAllText(generatedFilePath));
   
                Initialised = true;

                if (callback != null)
                {
                    callback();
                }
            }
            else
            {
                delegateBehaviour.StartCoroutine(LoadFileContentRoutine(generatedFilePath, callback));
            }
        }

        //copied from StreamingAssetLoader, but I simplified the code context since it warns in coroutines...
        private static System.Collections.IEnumerator LoadFileContentRoutine(string path, System.Action callback)
        {
            WWW www = new WWW(path);

            yield return www;

            // On a load error only the error is logged, so Initialised stays false and the
            // callback never runs.
            if (string.IsNullOrEmpty(www.error))
            {
                ParseFileContent(www.text);

                Initialised = true;

                if (callback != null)
                {
                    callback();
                }
            }
            else
            {
                Debug.LogError(www.error);
            }
        }

        /// <summary>
        /// Expects a JSON object with a paths array of strings and adds each one to PresentPaths.
        /// That set is never cleared, so repeated calls merge their results and duplicates
        /// collapse.
        /// </summary>
        private static void ParseFileContent(string fileContent)
        {
            using( new ScopeTimer("AssetBundlePaths.ParseFileContent") ) 
            {
                object jsonObjects = MiniJSON.Json.Deserialize(fileContent);

                Dictionary<string, object> rootObject = jsonObjects as Dictionary<string, object>;

                //parse out asset bundle paths
                if (rootObject != null && rootObject.ContainsKey("paths"))
                {
                    List<object> assetBundlePaths = rootObject["paths"] as List<object>;
                    foreach (string assetBundlePath in assetBundlePaths)
                    {
                        PresentPaths.Add(assetBundlePath);
                    }
                }
                else
                {
                    Debug.LogError("Failed to parse AssetBundles.json");
                    return;
                }
            }
        }
    }
}
