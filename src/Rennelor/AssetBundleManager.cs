using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rennelor
{
	public class AssetBundleManager : MonoBehaviourSingleton<AssetBundleManager>
	{
		#region Variables 

		/// <summary>
		/// In-flight requests by URL; an entry exists only between the WWW being created and its
		/// result being handled.
		/// </summary>
		static Dictionary <string, WWW> bundlesCurrentlyDownloading = new Dictionary <string, WWW> ();

		/// <summary>
		/// Counts prompts shown since the last successful load; reset by any success or by a
		/// restart.
		/// </summary>
		static int _attemptedRetriesSinceLastSucess = 0;
		/// <summary>
		/// Keeps at most one error prompt open; failures while it is open only add to
		/// _pendingRetries.
		/// </summary>
		static bool _retryPromptShown = false;
		/// <summary>
		/// Loads of required bundles waiting for the user to press retry.
		/// </summary>
		static List <Action> _pendingRetries = new List <Action> ();

		#endregion

		protected override void Awake ()
		{
			base.Awake();	
			DontDestroyOnLoad (gameObject);
		}

		/// <summary>
		/// Returns live progress while a download is registered, otherwise 1 if this version is in
		/// the cache and 0 if not.
		/// </summary>
		public static float GetProgress(string url, int version){
			
			if( bundlesCurrentlyDownloading.ContainsKey(url) ){
				
				return bundlesCurrentlyDownloading[url].progress;
			}
			
			return Caching.IsVersionCached(url, version)?1:0;
		}


		
		/// <summary>
		/// Averages the per-bundle progress, so two bundles, one cached (1) and one at 0.5, give
		/// 0.75; an empty dictionary divides 0 by 0 and yields NaN.
		/// </summary>
		public static float GetProgress(Dictionary <string, int> bundles){
			
			float progress = 0;
			
			foreach(string url in bundles.Keys ){
				progress += GetProgress(url, bundles[url]);	
			}
			
			return progress / (float) bundles.Count;
		}
		
		public static void LoadGroupFromCacheOrDownload(Dictionary <string, int> assetBundleURLs, Action <Dictionary <string, AssetBundle>> onAllBundlesLoaded, bool unloadAfterCallback = true, bool requiredAssets = true ) {
			
			Dictionary <string, AssetBundle> loadedAssetBundles = new Dictionary <string, AssetBundle> ();
			
			foreach(KeyValuePair <string, int> urlAndVersion in assetBundleURLs) {
				
				string url = urlAndVersion.Key;
				int version = urlAndVersion.Value;
				
				// Each bundle is loaded with unloading off, so every bundle stays in memory until
				// the whole group has been handed to onAllBundlesLoaded; an optional bundle that
				// failed arrives here as null.
				LoadFromCacheOrDownload(url, version, (string callbackUrl, AssetBundle loadedBundle) => {
					
					loadedAssetBundles.Add(url, loadedBundle);
					
					// Only the last bundle to answer reaches this branch, so the group callback
					// runs once.
					if(loadedAssetBundles.Count == assetBundleURLs.Count) {
						
						try{
							onAllBundlesLoaded(loadedAssetBundles);
						} finally {
							
							if( unloadAfterCallback ){
								foreach( var bundle in loadedAssetBundles ){
									try {
										bundle.Value.Unload (false);
									} catch( Exception e ){
										Debug.LogWarning( "Error when unloading asset bundle, probably already unloaded:\n" +
											"Error Message: " + e.Message );
									}
								}
							}
						}
					}
				}, () => {
					
					//Unload bundles immediately
					foreach( var bundle in loadedAssetBundles ){
						// Runs only if the restart prompt fires, releasing whichever bundles of
						// the group had already loaded.
						try {
							bundle.Value.Unload (false);
						} catch( Exception e ){
							Debug.LogWarning( "Error when unloading asset bundle, probably already unloaded:\n" +
								"Error Message: " + e.Message );
						}
					}
				}, false /*don't unload immediately*/, requiredAssets);
			}
		}
		
		public static void RemoveAllCallbacks() {
			// Waiting coroutines for those URLs stop waiting, and GetProgress falls back to the
			// cache check.
			bundlesCurrentlyDownloading.Clear();
		}
		
		/**
		 * Load an AssetBundle into memory from the Unity WWW cache (if it's already been cached) or from URL.
		 */
		public static void LoadFromCacheOrDownload(string url, int version, Action<string, AssetBundle> onBundleLoaded = null, Action unloadOnFailureCallback = null, bool unloadAfterCallback = true, bool requiredAsset = true)
		{
			// Returns at once; the result arrives later through onBundleLoaded.
			MonoBehaviourSingleton<AssetBundleManager>.Instance.StartCoroutine(LoadCoroutine(url, version, onBundleLoaded, unloadOnFailureCallback, unloadAfterCallback, requiredAsset));
		}

		public static void PreloadGroupAndCache(Dictionary <string, int> assetBundleURLs, Action onAllCached = null, bool requiredAssets = false)
		{
			int loadedAssetBundles = 0;

			foreach(KeyValuePair<string, int> urlAndVersion in assetBundleURLs) {

				string url = urlAndVersion.Key;
				int version = urlAndVersion.Value;

				// Loads run side by side; optional failures still call back, so they count towards
				// the total, while a required failure holds the count until its retry succeeds. An
				// empty dictionary never fires onAllCached.
				PreloadAndCache(url, version, (string callbackUrl) => {
					
					loadedAssetBundles++;
					
					if( onAllCached != null ) {
						if(loadedAssetBundles == assetBundleURLs.Count) {
							//Callback cached anyway instead of manually unloading it
							onAllCached();
						}
					}	
				}, requiredAssets);	
			}
		}
		
		public static void PreloadGroupAndCacheSequentially(Dictionary <string, int> assetBundleURLs, Action onAllCached = null, bool requiredAssets = false )
		{
			MonoBehaviourSingleton<AssetBundleManager>.Instance.StartCoroutine(SequentialCacheRoutine(assetBundleURLs, onAllCached, requiredAssets));
		}

		public static void PreloadAndCache(string url, int version, Action<string> onBundleCached = null, bool requiredAsset = false )
		{
			// A cached version calls back synchronously without starting a coroutine; otherwise
			// the bundle is unloaded after the callback, leaving only the cached copy.
			if (!Caching.IsVersionCached(url, version)) {

				bool tempRequiredAsset = requiredAsset;

				LoadFromCacheOrDownload(url, version, (string callbackUrl, AssetBundle assetBundle) => {

					if (onBundleCached != null){
						//Callback cached anyway instead of manually unloading it
						onBundleCached(url);
					}
				}, null, true, tempRequiredAsset) ;
		
			} else if( onBundleCached != null) {
				onBundleCached(url);
			}
		}

		/**
		 * Loads from either the cache or downloads from the given url. If "callback" is specified, the coroutine will wait until after the AssetBundle has 
		 * been downloaded and pass it in as a parameter.
		 **/
		static private IEnumerator LoadCoroutine (string url, int version, Action<string, AssetBundle> callback, Action unloadOnFailureCallback, bool unloadBundleAfterCallback, bool requiredAsset)
		{	
			// WWW caching cannot be used until the cache system is ready.
			while (!Caching.ready)
				yield return null;

			//Wait until the same bundle is no longer being downloaded by another coroutine
			while(bundlesCurrentlyDownloading.ContainsKey(url)){

				yield return null;
			} 

			WWW www = WWW.LoadFromCacheOrDownload(url, version);

			// Registering here makes later requests for the same URL wait in the loop above.
			bundlesCurrentlyDownloading.Add(url, www);

			yield return www;

			if(!string.IsNullOrEmpty( www.error )) { 

				Debug.LogErrorFormat( "Error Loading AssetBundle: {0}: {1}", www.error, url );
				
				if( requiredAsset ){

					// The entry is removed before the half-second wait so the queued retry is not
					// blocked by it.
					if(bundlesCurrentlyDownloading.ContainsKey(url)) {
						bundlesCurrentlyDownloading.Remove(url);
					}

					_pendingRetries.Add(CreateRetry(url, version, callback, unloadOnFailureCallback, unloadBundleAfterCallback, requiredAsset));

					//wait half a second before prompting for a retry
					yield return new WaitForSeconds( .5f);

					TryShowConnectionErrorPrompt(unloadOnFailureCallback);
				} else {
					
					if(callback != null) {
						// Optional bundles report failure as a null bundle, so callers still get
						// an answer.
						callback(url, null);
					}

					if(bundlesCurrentlyDownloading.ContainsKey(url)) {
						bundlesCurrentlyDownloading.Remove(url);
					}
				}
				
				yield break;
			}

			//Reset the connection error count
			_attemptedRetriesSinceLastSucess = 0;

			if(callback != null) {

				// Kept in a local so the finally block can unload it even if the callback throws.
				AssetBundle bundle = www.assetBundle;
				
				try{
					callback(url, www.assetBundle);
				} finally {
					if( unloadBundleAfterCallback && bundle != null ) {
						bundle.Unload(false);
						bundle = null;
					}

					if(bundlesCurrentlyDownloading.ContainsKey(url)) {
						bundlesCurrentlyDownloading.Remove(url);
					}
				}
			}
			
			// Covers the case with no callback, where the block above did not remove the entry.
			if(bundlesCurrentlyDownloading.ContainsKey(url)) {
				bundlesCurrentlyDownloading.Remove(url);
			}
		}

		static Action CreateRetry(string url, int version, Action<string, AssetBundle> callback, Action unloadOnFailureCallback, bool unloadBundleAfterCallback, bool requiredAsset){

			// Repeats the whole load from the start, including the waits for the cache and for
			// other requests.
			return ()=>LoadFromCacheOrDownload(url, version, callback, unloadOnFailureCallback, unloadBundleAfterCallback, requiredAsset);
		}


		static void TryShowConnectionErrorPrompt(Action unloadOnErrorCallback){

			if (!_retryPromptShown) {

				_attemptedRetriesSinceLastSucess++;
				_retryPromptShown = true;
				
				// The counter is 1 and 2 on the first two prompts, which offer retry; from 3 on
				// the user can only restart.
				if( _attemptedRetriesSinceLastSucess < 3 ) {
					
					MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(
						Localisation.Localiser.Localise("gamefuel_connection_error"),
						Localisation.Localiser.Localise("gamefuel_loading_error_retry"),
						Localisation.Localiser.Localise("label_retry"),
						()=>{
							_retryPromptShown = false;
							RetryPendingAssets();
						});
				} else { 
					
					MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(
						Localisation.Localiser.Localise("gamefuel_connection_error"),
						Localisation.Localiser.Localise("gamefuel_loading_error_restart"),
						Localisation.Localiser.Localise("label_restart"),
						()=>{
							
							// Marks the "case_select" tutorial sequence as viewed before the game
							// restarts.
							if(!MonoBehaviourSingleton<MainController>.Instance.User.IsTutorialSequenceViewed("case_select")) {
								MonoBehaviourSingleton<MainController>.Instance.User.TutorialSequenceViewed("case_select");
							}
							
							_retryPromptShown = false;
							_attemptedRetriesSinceLastSucess = 0;
							
							if(unloadOnErrorCallback != null) {
								unloadOnErrorCallback();
							}
							
							MonoBehaviourSingleton<MainController>.Instance.RestartGame();
						});
				}
			}
		}

		static void RetryPendingAssets(){

			//Retry pending actions and clear the pending actions list
			foreach( Action a in _pendingRetries ){

				// Each action starts a fresh coroutine; a retry that fails again queues itself
				// anew through LoadCoroutine.
				a ();
			}

			_pendingRetries.Clear ();
		}

		static IEnumerator SequentialCacheRoutine(Dictionary <string, int> assetBundleURLs, Action onAllCached, bool requiredAssets ){

			int loadedAssetBundles = 0;
			
			foreach(KeyValuePair<string, int> assetBundle in assetBundleURLs) {
				
				string url = assetBundle.Key;
				int version = assetBundle.Value;

				bool loadNextBundle = false;
				
				// The flag and counter are set together in the same callback, and a required
				// failure leaves both unset until its retry succeeds.
				PreloadAndCache(url, version, (string callbackUrl) => {
					
					loadNextBundle = true;
					loadedAssetBundles++;
					
				}, requiredAssets );	

				//Wait for next frame
				while(!loadNextBundle){
					// Holds the loop so only one bundle is loading at any time.
					yield return null;
				}

				//Release the asset bundle memory
				GC.Collect();
			}

			if( loadedAssetBundles == assetBundleURLs.Count ) {

				//Callback cached anyway instead of manually unloading it
				if( onAllCached != null ) {
					onAllCached();
				}	

			} else if( requiredAssets ) {

				// Setting 5 makes TryShowConnectionErrorPrompt raise it to 6, past the limit of 3,
				// so the restart prompt appears directly.
				_attemptedRetriesSinceLastSucess = 5;
				TryShowConnectionErrorPrompt( null );
			}
		}
	}
}
