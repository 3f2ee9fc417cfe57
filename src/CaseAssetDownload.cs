/*
 * Shows a downloading popup and fetches the asset bundles that one case needs and that are neither
 * shipped in streaming assets nor already cached. For placeholder cases it first asks the server
 * for the content version and reloads the CMS if required; a failed query still goes on to the
 * download. A coroutine refreshes the percentage on the popup until completion empties the
 * requested set, and the popup's OK button then runs the caller's callback. The component removes
 * itself once it reaches either completion or the error path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Localisation;
using Rennelor;
using Rennelor.Tools.Net;
using Unicorn;
using Unicorn.Gateway.Api.Dto;
using UnityEngine;

public class CaseAssetDownload : MonoBehaviour {

	/// <summary>
	/// Set before a concurrent download and removed only when one completes, so a concurrent
	/// attempt that never finishes makes every later download sequential.
	/// </summary>
	const string CONCURRENT_CASE_ASSET_DOWNLOAD_ATTEMPTED_KEY = "concurrent_case_asset_download_attempted";
    const float kDownloadingPopup = -15f;

	Dictionary<string, int> _requestedBundles;
    string _caseId;
    Action _callback;
    DownloadingPopup _downloadingPopup;

    public void Init(CMS.Case caseData, Action callback) {

        GameObject downloadingPopupGo = Instantiate(Resources.Load("UI/GenericPopup/UI_Downloading_1920x1080")) as GameObject;

        // If the popup prefab fails to load, nothing is stored, and neither the download nor the
        // callback happens.
        if (downloadingPopupGo != null) {
            downloadingPopupGo.name = "DownloadingPopup";
            downloadingPopupGo.transform.position = UnityEngine.Vector3.forward * kDownloadingPopup;
            _downloadingPopup = downloadingPopupGo.GetComponent<DownloadingPopup>();
            _downloadingPopup.Init(Localiser.Localise(LocString.Download_case_assets_title),
                                    Localiser.Localise(LocString.CMS_Update_donwloading),
                                    Localiser.Localise(LocString.Button_Ok),
                                    OnConfirmButtonPressed);
            _callback = callback;
            _caseId = caseData.Id;

            if (caseData.Placeholder) {
                MainController.Instance.UnicornClient.QueryServerContentVersion(VerifyCMSVersion, (ErrorResult error) => {
                    StartDownload();
                });
            }
            else
            {
                StartDownload();
            }
        }
    }

	void OnConfirmButtonPressed() {
        _downloadingPopup.gameObject.SetActive(false);
        // This is null after OnServerQueryError, so OK then only hides the popup.
        if (_callback != null) {
            _callback();
        }
	}

    public void VerifyCMSVersion(GameContentInfo gameContentInfo) {
		// The download starts after the reload, whatever the reload's result.
		if (CMS.CMSLoadingUtils.ShouldReloadCms()) {
			_downloadingPopup.SetIcon(false, true);
            _downloadingPopup.SetMessage(Localiser.Localise(LocString.CMS_Update_donwloading));

			CMS.CMSLoadingUtils.HandleCmsReload((bool cmsReloaded) => {
				StartDownload();
			}, false, null);

			return;
		}

        StartDownload();
    }

    public void OnServerQueryError(ErrorResult result) {
        Debug.LogError(result.ToString());
        _downloadingPopup.SetIcon(true, false);
        _downloadingPopup.SetSingleConfirmButtonActive(true, false);
        _downloadingPopup.SetMessage(Localiser.Localise(LocString.CMS_Update_required_failed));
        // Clearing the callback makes the OK button only dismiss the error; Destroy(this) removes
        // this component, not its GameObject.
        _callback = null;
        Destroy(this);
    }

    public void StartDownload() {
    	_requestedBundles = GetAssetBundlesToCache(MainController.Instance.CMSData.CasesData[_caseId]);
    	

        // Started by name because StopCoroutine with a string only stops coroutines that were
        // started the same way.
        StartCoroutine("DownloadingRoutine");

        // systemMemorySize is in megabytes, so Android devices with 1024 MB or less use sequential
        // caching.
        if ((Application.platform == RuntimePlatform.Android && SystemInfo.systemMemorySize < 1025) || PlayerPrefs.GetInt(CONCURRENT_CASE_ASSET_DOWNLOAD_ATTEMPTED_KEY, 0) > 0) {
        	AssetBundleManager.PreloadGroupAndCacheSequentially(_requestedBundles, OnDownloadComplete, true);
        } else {
            // some devices on iOS 10+ incorrectly reset / fail AFTER the download is truly complete
            // we fudge in a retry that explicitly uses cache only and ignores any potential "failed" 
            // callbacks if we detect something goes wrong after that
            PlayerPrefs.SetInt(CONCURRENT_CASE_ASSET_DOWNLOAD_ATTEMPTED_KEY, 1);
            PlayerPrefs.Save();
            AssetBundleManager.PreloadGroupAndCache(_requestedBundles, OnConcurrentDownloadComplete, true);
        }

        // Tracked with true here at the start and with false from OnDownloadComplete.
        MainController.Instance.AnalyticsController.UnicornAnalytics.TrackCaseDownload(_caseId, true);
    }

	/// <summary>
	/// Adds the beast thumbnail and identifier bundles to the case's own dependencies when they are
	/// found, then keeps only bundles that are neither in streaming assets nor cached. Keys are
	/// URIs, so duplicates collapse. An empty result means there is nothing to fetch, and the
	/// progress loop exits at once.
	/// </summary>
	public static Dictionary<string, int> GetAssetBundlesToCache(CMS.Case caseData) {
    	var requestedBundles = new Dictionary<string, int>();
    	List<CMS.AssetBundleDefinition> requestedDefinitions = caseData.DetermineCaseAssetBundleDependencies();
        
        var thumbnail = BeastFilesUtils.FindBeastThumbnail(CaseManagerUtils.FindBeast(caseData));
        if (thumbnail != null)
        {
            requestedDefinitions.Add(thumbnail);
        }

        var identifier = BeastFilesUtils.FindIdentifierBundle(caseData);
        if (identifier != null)
        {
            requestedDefinitions.Add(identifier);
        }

    	for (int i = 0, iMax = requestedDefinitions.Count; i < iMax; ++i) {
    		if (!requestedDefinitions[i].IsBundleInStreamingAssets() && !requestedDefinitions[i].IsBundleCached()) {
	    		requestedBundles[requestedDefinitions[i].GetAssetBundleUri()] = requestedDefinitions[i].GetAssetBundleCacheVersion();
	    	}
	    }

    	return requestedBundles;
    }

	void OnConcurrentDownloadComplete() {
        PlayerPrefs.DeleteKey(CONCURRENT_CASE_ASSET_DOWNLOAD_ATTEMPTED_KEY);
        PlayerPrefs.Save();
	    OnDownloadComplete ();
	}

	void OnDownloadComplete() {
    	StopCoroutine("DownloadingRoutine");

    	// Emptying the set also ends the progress loop's condition.
    	if (_requestedBundles != null) {
    		_requestedBundles.Clear();
    	}

        if (_downloadingPopup != null) {
            _downloadingPopup.SetIcon(false, false);
            _downloadingPopup.SetSingleConfirmButtonActive(true, false);
            _downloadingPopup.SetMessage(Localiser.Localise(LocString.Download_case_assets_complete_message));
        } else {
            Debug.LogError("Downloading Popup has become null, restart case select scene.");
            SceneManager.LoadScene(SceneManager.SceneName.CaseSelect);
        }

		MainController.Instance.AnalyticsController.UnicornAnalytics.TrackCaseDownload(_caseId, false);
        Destroy(this);
    }

    IEnumerator DownloadingRoutine() {
        while (_downloadingPopup != null && _requestedBundles != null && _requestedBundles.Count > 0) {
            // Yields first, so progress is read from the next frame onwards.
            yield return null;

            // Truncated, not rounded: a progress of 0.456 shows 45.
            int progress = (int)(100f * AssetBundleManager.GetProgress(_requestedBundles));

            string message = Localiser.Localise(LocString.Download_case_assets_in_progress_message) + "\n" + Localiser.Localise(LocString.Percentage_completion, progress.ToString());

            _downloadingPopup.SetIcon(false, true);
            _downloadingPopup.SetMessage(message);
        }
    }
}
