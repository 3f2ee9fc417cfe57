using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Rennelor.Library;
using Rennelor.Tools.Net;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Rennelor.Tools.Gamefuel
{
    [LibraryInfo("GamefuelCMS", 2f, "Unicorn", "JQ")]
    public static class GamefuelCMS
    {
        /// <summary>
        /// Each value is reported through the LoadData callback; remote paths produce every value
        /// except Fail_ParsingError.
        /// </summary>
        public enum Result
        {
            // CMS was successfully download from remote URL.
            Success,
            // Local file should be used (either bundled or in cache).
            Aborted_CachedVersionMatches,
            // CMS could not be loaded.
            Fail_UnknownErrorReturned,
            // CMS was not successfully downloaded from network URL (i.e. a timeout).
            Fail_NetworkError,
            // App update is required, a 410 error code was given
            Fail_ForceUpdate,
            // Data was loaded but is invalid
            Fail_ParsingError,
        }

        /// <summary>
        /// LoadLocal may switch a LocalCached request to LocalBundled, so the source in a result is
        /// where the data really came from.
        /// </summary>
        public enum Source
        {
            // Bundled in app, probably downloaded in a previous session.
            LocalBundled,
            // Cached (per-version) on player's device, downloaded during this or a previous session.
            LocalCached,
            // From network.
            Remote
        }

        public const string kDebugFilter = "Gamefuel";
        
        public static readonly Version Version = new Version(2, 0);

        /// <summary>
        /// Holds the build version that last wrote the cache, so a new build can delete the cache
        /// file left by the previous one.
        /// </summary>
        private const string kPrefsBuildVersionOfLastUpdate = "GamefuelCMS-Build-Version-Of-Last-Update";

        public const string kCacheInStreamingAssetsFilename = "LocalCMSData.json";
        public const string kVersionInStreamingAssetsFilename = "LocalCMSVersion.json";
        /// <summary>
        /// Downloads are written here first and then renamed to the per-version name, so a partial
        /// write never takes that name.
        /// </summary>
        public const string kTempCacheFilename = "temp_cms_data.json";

        /// <summary>
        /// HTTP status the server uses to require an app update; it maps to Fail_ForceUpdate.
        /// </summary>
        private const int kErrorForceAppUpdate = 410;

        private const string kHeaderIfNoneMatch = "If-None-Match";
        private const string kHeaderIfModifiedSince = "If-Modified-Since";
        private const string kHeaderAcceptEncoding = "Accept-Encoding";

        public struct LoadDataResult
        {
            public Result result;
            public VersionInfo version;
            public string data;
            public Source source;
        }
        
        private static Source          ms_source;
        private static string          ms_url;
        private static string          ms_buildVersion;
        private static MonoBehaviour   ms_root;
        private static Action<LoadDataResult>   ms_callback;
        private static bool            ms_requestInProgress;
        private static string          ms_gamefuelCacheFileName;

        private static VersionInfo ms_versionInfo;

        public static VersionInfo VersionInfo => ms_versionInfo;
        public static bool IsRequestInProgress() => ms_requestInProgress;

        /// <summary>
        /// Deletes the cache file for the current build and the stored version headers together, so
        /// a later request sends no If-None-Match for a file that is gone.
        /// </summary>
        public static void ClearCachedData()
        {
            string fileName = GamefuelUtils.GetGamefuelCacheFileNameForVersion(ms_buildVersion);
            FileManagerUtils.DeleteFileFromCacheIfItExists(fileName);
            VersionInfo.ClearPlayerPrefs();
        }

        /// <summary>
        /// Only one request runs at a time; a call made while one is in progress returns at once
        /// and its callback is never invoked.
        /// </summary>
        public static void LoadData(Source source, string cmsUrl, string currentBuildVersion, MonoBehaviour rootBehaviour, Action<LoadDataResult> callbackAction)
        {
            if (ms_requestInProgress)
            {
                return;
            }

            ms_requestInProgress = true;

            ms_source       = source;
            ms_url          = cmsUrl;
            ms_buildVersion = currentBuildVersion;
            ms_root         = rootBehaviour;
            ms_callback     = callbackAction;

            // The cache file name depends on the build version, e.g. "1.2.3" gives
            // cms_data_1_2_3.json.
            ms_gamefuelCacheFileName = GamefuelUtils.GetGamefuelCacheFileNameForVersion(ms_buildVersion);

            // Must run before loading, so a previous build's cache and any leftover temp file are
            // removed first.
            CheckBuildVersionToClearOldDataIfNecessary();

            DoLoad();
        }

        private static void DoLoad()
        {
            switch (ms_source)
            {
                case Source.LocalBundled:
                case Source.LocalCached:
                    ms_root.StartCoroutine(LoadLocal());
                    break;

                case Source.Remote:
                    LoadRemote();
                    break;
            }
        }

        /// <summary>
        /// Uses the cache only when LocalCached is asked for, the file exists and all three version
        /// prefs are present; otherwise it loads the bundled version file and data from
        /// StreamingAssets.
        /// </summary>
        private static System.Collections.IEnumerator LoadLocal()
        {
            string path = null;
            VersionInfo version = VersionInfo.FromPrefs();
            bool cacheExists = FileManagerUtils.DoesFileExistInCache(ms_gamefuelCacheFileName);

            if (ms_source == Source.LocalCached && cacheExists && version != null)
            {
                // Cache exists and has version, load it!
                path = CustomWWW.GetCacheRelativePath(ms_gamefuelCacheFileName);
            }
            else
            {
                // If the cache doesn't exist or version wasn't found, we clear local cache and explicitly load from StreamingAssets
                // Useful for locally loading the cms when cache is empty, or to reset the cache when the version doesn't match
                // Example: Going from trunk to branch, the CMS url does not change (so does not trigger a fresh load of the CMS) we will have both a cache created from the trunk, and a cms file loaded from the branch. Version never matched due to different url used, therefore we must reset cache. The same occurs when we switch from branch to trunk.
                if (ms_source == Source.LocalCached)
                {
                    // Cached data without stored version info cannot be matched against the
                    // server, so both are removed before the bundled copy is used.
                    ClearCachedData();                
                }

                string versionPath = CustomWWW.GetStreamingAssetsRelativePath(kVersionInStreamingAssetsFilename);

                // Load version from streaming assets.
                CustomWWW versionWww = new CustomWWW(null, versionPath, ms_root);
                yield return versionWww.TryLoad();

                if (versionWww.Failed)
                {
                    // A missing bundled version file ends the load as Fail_UnknownErrorReturned
                    // before any data file is read.
                    OnLocalLoadFailure(versionWww);
                    yield break;
                }

                string versionJson = versionWww.WWW.text;
                version = JsonConvert.DeserializeObject<VersionInfo>(versionJson);

                path = CustomWWW.GetStreamingAssetsRelativePath(kCacheInStreamingAssetsFilename);

                // Reports the fallback to the caller as bundled data.
                ms_source = Source.LocalBundled;
            }

            CustomWWW www = new CustomWWW(null, path, ms_root);
            yield return www.TryLoad();
            HandleLocalLoadDataResult(www, version);
        }

        private static void HandleLocalLoadDataResult(CustomWWW request, VersionInfo version)
        {
            if (request.Failed)
            {
                OnLocalLoadFailure(request);
            }
            else
            {
                OnLocalLoadSuccess(request, version);
            }
        }

        private static void OnLocalLoadFailure(CustomWWW request)
        {
            HandleLoadDataFailed(Result.Fail_UnknownErrorReturned);
        }

        private static void OnLocalLoadSuccess(CustomWWW request, VersionInfo version)
        {
            HandleLoadDataSucceeded(request.WWW.text, version);
        }

        /// <summary>
        /// Aborted_CachedVersionMatches is passed to the failure handler, so the caller gets no
        /// data and should load its local copy.
        /// </summary>
        private static void LoadRemote()
        {
            string url = ms_url;
            DownloadCMS
            (
                url,
                (Result result, HttpCms content) =>
                {
                    // Cleared here as well as in the handlers, so a result not matched by the
                    // switch still allows a new request.
                    ms_requestInProgress = false;
                    
                    switch (result)
                    {
                        case Result.Success:
                            CacheContent(content);
                            HandleLoadDataSucceeded(content.Content, content.Version);
                            break;

                        case Result.Aborted_CachedVersionMatches:
                        case Result.Fail_UnknownErrorReturned:
                        case Result.Fail_NetworkError:
                        case Result.Fail_ForceUpdate:
                            HandleLoadDataFailed(result);
                            break;
                    }
                }
            );
        }

        private static void CacheContent(HttpCms content)
        {
            FileManager.WriteFileToCache(kTempCacheFilename, content.Content);
            // The rename comes after the write succeeds, then the version prefs are saved, so
            // stored headers only ever describe a complete file.
            FileManagerUtils.RenameFileInCache(kTempCacheFilename, ms_gamefuelCacheFileName);
            PlayerPrefs.SetString(kPrefsBuildVersionOfLastUpdate, ms_buildVersion);
            if (content.Version != null)
            {
                content.Version.SaveToPrefs();
            }
            else
            {
                VersionInfo.ClearPlayerPrefs();
            }
        }

        private static void HandleLoadDataSucceeded(string content, VersionInfo version)
        {
            ms_requestInProgress = false;

            LoadDataResult result = new LoadDataResult();
            result.result = Result.Success;
            result.version = version;
            result.data = content;
            result.source = ms_source;

            ms_versionInfo = version;
            
            ms_callback?.Invoke(result);
        }

        private static void HandleLoadDataFailed(Result result)
        {
            ms_requestInProgress = false;

            LoadDataResult loadResult = new LoadDataResult();
            loadResult.result = result;
            loadResult.version = null;
            loadResult.data = null;
            loadResult.source = ms_source;

            ms_callback?.Invoke(loadResult);
        }
        
        /// <summary>
        /// A build version differing from the one stored at the last update deletes that build's
        /// cache file and version prefs; an empty stored value means nothing was cached yet.
        /// </summary>
        private static void CheckBuildVersionToClearOldDataIfNecessary()
        {
            string buildVersionOfLastUpdate = PlayerPrefs.GetString(kPrefsBuildVersionOfLastUpdate);

            if (!string.IsNullOrEmpty(buildVersionOfLastUpdate) && buildVersionOfLastUpdate != ms_buildVersion)
            {
                string oldVersionGamefuelCacheFilename = GamefuelUtils.GetGamefuelCacheFileNameForVersion(buildVersionOfLastUpdate);
                FileManagerUtils.DeleteFileFromCacheIfItExists(oldVersionGamefuelCacheFilename);
                VersionInfo.ClearPlayerPrefs();
            }

            FileManagerUtils.DeleteFileFromCacheIfItExists(kTempCacheFilename);
        }

        // ============================================================================================================================

        public delegate void HttpHandler(Result result, HttpCms cms);
        public class HttpCms
        {
            public string Content;
            public VersionInfo Version;
        }
        
        /// <summary>
        /// Request timeout in milliseconds, passed to HttpUtils for every download.
        /// </summary>
        public static int TimeoutMs = 5000;
        
        /// <summary>
        /// Uses one static callback and result object; a second call before the first completes
        /// replaces both.
        /// </summary>
        public static void DownloadCMS(string url, HttpHandler onComplete)
        {
            ms_httpCallback = onComplete;
            ms_httpCms = new HttpCms();

            HttpUtils.Instance
                .Get
                (
                    url,
                    typeof(string),
                    HttpStatusCode.OK,
                    OnRemoteLoadFailure,
                    TimeoutMs,
                    PostProcessRequest,
                    PostProcessResponse,
                    OnSuccess,
                    HttpUtils.LoggingFlags.Local | HttpUtils.LoggingFlags.RequestContent
                );
        }

        // The headers are how the server determines whether to send a 304 or the actual json payload.
        // Server has flipped this from sending etag versions/content versions in the body json to this.
        // More in line with CloudKit semantics. content-versions are for client consumption.
        private static void PostProcessRequest(HttpWebRequest request, byte[] contentBytes)
        {
            VersionInfo version = VersionInfo.FromPrefs();

            // Conditional headers are sent only when both the version prefs and the cache file
            // exist, otherwise a 304 would leave nothing to load.
            if (version != null && FileManagerUtils.DoesFileExistInCache(ms_gamefuelCacheFileName))
            {
                request.Headers[kHeaderIfNoneMatch] = version.eTag;

                // Parsed with en-US culture, so the stored Last-Modified string reads the same
                // whatever the device locale.
                DateTime storedDateTime = DateTime.Parse(version.lastModified, new System.Globalization.CultureInfo("en-US"));
                request.IfModifiedSince = storedDateTime;
            }
            
            request.Headers[kHeaderAcceptEncoding] = "gzip";
        }
        
        private static void PostProcessResponse(HttpWebResponse response)
        {
            // Null when any of the three version headers is missing; CacheContent then clears
            // the stored version prefs.
            ms_httpCms.Version = VersionInfo.FromResponse(response);
        }

        private static void OnSuccess(object response)
        {
            ms_httpCms.Content = response as string;
            
            // A success with an empty body is treated like a 304: keep the cached copy.
            if (string.IsNullOrEmpty(ms_httpCms.Content))
            {
                // The server may return an empty body on 200 OK.
                ms_httpCallback.Invoke(Result.Aborted_CachedVersionMatches, null);
            }
            else
            {
                ms_httpCallback.Invoke(Result.Success, ms_httpCms);   
            }
        }

        private static void OnRemoteLoadFailure(ErrorResult errorResult)
        {
            ms_requestInProgress = false;
            
            switch (errorResult.Type)
            {
                case ErrorResult.ErrorType.UnhandledException:
                    ms_httpCallback.Invoke(Result.Fail_UnknownErrorReturned, null);
                    break;
                    
                case ErrorResult.ErrorType.HttpError:
                {
                    switch (errorResult.HttpStatusCode)
                    {
                        case HttpStatusCode.NotModified:
                            Debug.Log($"{kDebugFilter} - No remote update needed, cached data up to date: {errorResult}");
                            ms_httpCallback.Invoke(Result.Aborted_CachedVersionMatches, null);
                            break;
                            
                        // 410 Gone is the server's signal to force an app update.
                        case (HttpStatusCode)kErrorForceAppUpdate:
                            Debug.LogWarning($"{kDebugFilter} - Force app update, load local data if necessary for text strings: {errorResult}");
                            ms_httpCallback.Invoke(Result.Fail_ForceUpdate, null);
                            break;
                        
                        default:
                            Debug.LogError($"{kDebugFilter} - Error downloading Gamefuel: {errorResult}");
                            ms_httpCallback.Invoke(Result.Fail_UnknownErrorReturned, null);
                            break;
                    }
                    
                    break;
                }

                case ErrorResult.ErrorType.WebException:
                    {
                        switch (errorResult.WebExceptionStatus)
                        {
                            // Connection-level failures, not only timeouts, are all reported as
                            // Fail_NetworkError.
                            case WebExceptionStatus.Timeout:
                            case WebExceptionStatus.NameResolutionFailure:
                            case WebExceptionStatus.ConnectFailure:
                            case WebExceptionStatus.ReceiveFailure:
                            case WebExceptionStatus.SendFailure:
                            case WebExceptionStatus.PipelineFailure:
                            case WebExceptionStatus.ConnectionClosed:
                            case WebExceptionStatus.SecureChannelFailure:
                            case WebExceptionStatus.KeepAliveFailure:
                            case WebExceptionStatus.ProxyNameResolutionFailure:
                            case WebExceptionStatus.RequestCanceled:
                                Debug.LogError($"{kDebugFilter} - Gamefuel download timed out.");
                                ms_httpCallback.Invoke(Result.Fail_NetworkError, null);
                                break;

                            default:
                                Debug.LogError($"{kDebugFilter} - Error downloading Gamefuel: {errorResult}");
                                ms_httpCallback.Invoke(Result.Fail_UnknownErrorReturned, null);
                                break;
                        }
                        break;
                    }
                
                default:
                    // Any new ErrorType throws here, so callers never get a result for it.
                    throw new Exception("Unhandled error type!");
            }
        }

        private static HttpHandler  ms_httpCallback;
        private static HttpCms ms_httpCms;
    }

    public static class GamefuelUtils
    {
        // This file name is VERSION aware.
        // We never want to cross-over contexts by loading content built for another version..
        // Therefore we dynamically build the name here for every version.
        public static string GetGamefuelCacheFileNameForVersion(string versionString)
        {
            // Example: version of 10.10.10 will have a GF file name of this:
            // cms_data_10_10_10.json

            return $"cms_data_{versionString.Replace('.', '_')}.json";
        }
    }
    
    public class VersionInfo
    {
        // The keys refer to the stuff stored in player prefs. Every time we download a new version, we compare these
        // cached items against the latest response; if there's a discrepancy we know we need to download the CMS.
        private const string kPrefsEtagKey                  = "GamefuelCMS-Etag";
        private const string kPrefsContentVersionKey        = "GamefuelCMS-Content-Version";
        private const string kPrefsLastModifiedKey          = "GamefuelCMS-Last-Modified";
        
        // These are the header key names that are returned from the Gamefuel server.
        private const string kHeadersEtagKey                = "ETAG";
        private const string kHeadersContentVersionKey      = "CONTENT-VERSION";
        private const string kHeadersLastModifiedKey        = "LAST-MODIFIED";
        
        public string eTag;
        public string lastModified;
        public string contentVersion;

        #region Persistence and Parsing

        // Used when reloading the app, to retrieve previously saved version details that we use for comparison between
        // those saved versions and the latest versions from a CMS download.
        public static VersionInfo FromPrefs()
        {
            // All three keys must exist; a partial set counts as no stored version.
            if (PlayerPrefs.HasKey(kPrefsEtagKey) && PlayerPrefs.HasKey(kPrefsLastModifiedKey) && PlayerPrefs.HasKey(kPrefsContentVersionKey))
            {
                string etag = PlayerPrefs.GetString(kPrefsEtagKey);
                string modified = PlayerPrefs.GetString(kPrefsLastModifiedKey);
                string version = PlayerPrefs.GetString(kPrefsContentVersionKey);
                                
                VersionInfo result = new VersionInfo();
                result.eTag = etag;
                result.lastModified = modified;
                result.contentVersion = version;

                return result;
            }

            return null;
        }

        // Gamefuel returns version info in headers instead of body. This retrieves that info.
        public static VersionInfo FromResponse(HttpWebResponse response)
        {
            if (response == null || response.Headers == null)
            {
                return null;
            }
            
            VersionInfo result = new VersionInfo();
            result.eTag = response.Headers.Get(kHeadersEtagKey);
            result.contentVersion = response.Headers.Get(kHeadersContentVersionKey);
            result.lastModified = response.Headers.Get(kHeadersLastModifiedKey);
            
            // Check for missing field handling
            bool valid = true;
            // Any missing header makes the whole result null, so partial version info is never
            // returned.
            valid &= result.eTag !=  null;
            valid &= result.contentVersion != null;
            valid &= result.lastModified != null;
            return valid ? result : null;
        }
        
        public void SaveToPrefs()
        {
            UpdatePlayerPref(kPrefsEtagKey, eTag);
            UpdatePlayerPref(kPrefsLastModifiedKey, lastModified);
            UpdatePlayerPref(kPrefsContentVersionKey, contentVersion);
            PlayerPrefs.Save();
        }

        private void UpdatePlayerPref(string key, string value)
        {
            PlayerPrefs.SetString(key, value);
            Debug.Log($"Gamefuel - '{key}' updated to {value}");
        }

        public static void ClearPlayerPrefs()
        {
            // PlayerPrefs.Save runs only when a key was actually deleted.
            bool save = false;
            
            if (PlayerPrefs.HasKey(kPrefsEtagKey))
            {
                PlayerPrefs.DeleteKey(kPrefsEtagKey);
                save = true;
            }
            
            if (PlayerPrefs.HasKey(kPrefsLastModifiedKey))
            {
                PlayerPrefs.DeleteKey(kPrefsLastModifiedKey);
                save = true;
            }
            
            if (PlayerPrefs.HasKey(kPrefsContentVersionKey))
            {
                PlayerPrefs.DeleteKey(kPrefsContentVersionKey);
                save = true;
            }

            if (save)
            {
                PlayerPrefs.Save();
            }
        }

        #endregion
    }
}
