/*
 * Shows a download popup, works out which asset bundles still need fetching, and downloads them
 * while showing a percentage. Init opens the prompt, and the prompt's setup callback stores the
 * UI, the caller's callback and the bundle-polling delegate before starting the download. A
 * coroutine updates the progress text each frame while the manager downloads the group. On
 * completion or a server error, the confirm button reappears with a final message and the
 * component destroys itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools.Net;
using UnityEngine;

public class AssetDownload : MonoBehaviour 
{
    private PopupUI _popupUI;

    private Dictionary<string, int> _requestedBundles;
    private List<AssetBundleDefinition> _bundles;

    private Action<List<AssetBundleDefinition>> _pollBundles;
    private Action _callback;

    public void Init(Action<List<AssetBundleDefinition>> pollBundles, Action callback)
    {
        MainController.Instance.PopupController.Game.ShowPrompt((ui) => {

            MainController.Instance.PopupController.Game.FadeInAbstractBackgroundForPrompt(ui, 1f);


            ui.Init(Localiser.Localise("download_assets_title"),
                            Localiser.Localise("cms_update_donwloading"),
                            Localiser.Localise("button_ok"));

            // The confirm button stays hidden until the download ends or fails, so the popup
            // cannot be dismissed through it early.
            ui.GetSingleConfirmButton().gameObject.SetActive(false);
            ui.OnConfirm += HideAndDoCallback;
            ui.OnCancel += () => { MainController.Instance.PopupController.Game.HidePrompt(null); };

            // These fields are set before StartDownload because it calls _pollBundles and the
            // coroutine reads _popupUI.
            _callback = callback;
            _popupUI = ui;
            _pollBundles = pollBundles;

            StartDownload();

        }, "UI/GenericPopup/UI_1920x1080");

    }

    private void HideAndDoCallback()
    {
        MainController.Instance.PopupController.Game.HidePrompt(_callback);
    }

    public void OnServerQueryError(ErrorResult result)
    {
        Debug.LogError(result.ToString());
        _popupUI.GetSingleConfirmButton().gameObject.SetActive(true);
        _popupUI.SetMessage(Localiser.Localise("cms_update_required_failed"));
        // Clearing the callback means that confirming after a failure passes null to HidePrompt.
        _callback = null;
        Destroy(this);
    }

    public void StartDownload()
    {
        _bundles = new List<AssetBundleDefinition>();
        _pollBundles(_bundles);

        // Only bundles that are neither in streaming assets nor cached are requested; if none
        // remain, the dictionary is empty and the coroutine loop exits at its first check.
        _requestedBundles = GetAssetBundlesToCache(_bundles);
        StartCoroutine(DownloadingRoutine());
        AssetBundleManager.PreloadGroupAndCache(_requestedBundles, OnDownloadComplete, true);
    }

    public static Dictionary<string, int> GetAssetBundlesToCache(List<AssetBundleDefinition> dependencies)
    {
        Dictionary<string, int> uriAndVersion = new Dictionary<string, int>();
        for(int i = 0, n = dependencies.Count; i < n; i++)
        {
            if(!dependencies[i].IsBundleInStreamingAssets() && !dependencies[i].IsBundleCached())
            {
                // Entries are keyed by URI, so a duplicated URI keeps the version of its last
                // occurrence.
                uriAndVersion[dependencies[i].GetAssetBundleUri()] = dependencies[i].GetAssetBundleCacheVersion();
            }
        }
        return uriAndVersion;
    }

    void OnDownloadComplete()
    {
        StopCoroutine("DownloadingRoutine");
        // Emptying the dictionary and nulling _popupUI both make the coroutine's loop condition
        // false at its next check.
        _requestedBundles.Clear();
        
        _popupUI.GetSingleConfirmButton().gameObject.SetActive(true);
        _popupUI.SetMessage(Localiser.Localise("download_assets_complete_message"));
        _popupUI = null;

        Destroy(this);
    }

    IEnumerator DownloadingRoutine()
    {
        while(_popupUI != null && _requestedBundles != null && _requestedBundles.Count > 0)
        {
            yield return null; // situation: Loosing connection renders popup null on yield and wont hide properly
            // The cast truncates progress to a whole percent, so 0.429 gives 42.
            int progress = (int)(100 * AssetBundleManager.GetProgress(_requestedBundles));
            var message = Localiser.Localise("download_assets_in_progress_message", new string[] { progress.ToString() });
            _popupUI.SetMessage(message);
        }
    }
}
