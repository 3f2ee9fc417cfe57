/*
 * Runs a download popup that fetches the first language bundle when it is needed, reloads CMS text
 * when the device language differs from the loaded one, and waits for font materials before it
 * reports completion. Init shows the popup and calls StartDownload. StartDownload handles storage
 * permission, downloads or skips the bundle, then calls VerifyCMSVersion, which ends in either
 * OnDownloadComplete or OnServerQueryError. The popup's single button acts according to
 * _buttonState: Cancel waits for any CMS request to finish and then calls the failure callback,
 * Refresh retries StartDownload, and OK calls the success callback.
 */
using System.Collections;
using System.Collections.Generic;
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools.Net;
using UnityEngine;

public class FontAssetDownload : MonoBehaviour
{
    /// <summary>
    /// Z position of the popup; Init places it at (0, 0, -15).
    /// </summary>
    private const float kDownloadingPopup = -15f;

    private DownloadingPopup _popupUI;
    private List<AssetBundleDefinition> _bundles;
    private System.Action<List<AssetBundleDefinition>> _pollBundles;
    private System.Action _callback;
    private System.Action _callbackFailure;
    /// <summary>
    /// Decides what DoCallback does when the popup's single confirm button is pressed.
    /// </summary>
    private ButtonState _buttonState;

    private enum ButtonState
    {
        Cancel,
        Refresh,
        OK
    }
    /// <summary>
    /// Sets whether the confirm button is visible while a download runs; when this is false, a
    /// denied storage permission goes straight to the retry state.
    /// </summary>
    private bool _showCancelButton;
    /// <summary>
    /// Set when the user cancels or when the object is disabled during the wait;
    /// VerifyLoadCancelled reports it to the CMS reload.
    /// </summary>
    private bool cancelled = false;
    /// <summary>
    /// True while WaitForCMSRequestRoutine is polling, so a second Cancel press does not start
    /// another wait.
    /// </summary>
    private bool _waitingForCmsRequest;

    private void OnDisable()
    {
        // If the object is disabled during the wait, the failure callback runs at once instead of
        // after the CMS request ends.
        if (_waitingForCmsRequest)
        {
            //Try opt-out of CMS alerts given another system has already worked out we need to update
            Debug.LogError("Disabled whilst waiting for CMS request, future CMS requests may cause game to hang");

            if (null != _callbackFailure)
            {
                cancelled = true;
                _callbackFailure();
            }
        }
    }

    public void Init(System.Action<List<AssetBundleDefinition>> pollBundles, System.Action callback, System.Action callbackFailure, bool showCancelButton)
    {
        _showCancelButton = showCancelButton;

        GameObject popup = Instantiate(Resources.Load("UI/GenericPopup/UI_Downloading_1920x1080")) as GameObject;
        // When the prefab fails to load, the callbacks are never stored and the download never
        // starts.
        if (null != popup)
        {
            popup.name = "DownloadingPopup";
            popup.transform.position = Vector3.forward * kDownloadingPopup;

            DownloadingPopup popupUI = popup.GetComponent<DownloadingPopup>();
            popupUI.Init(
                        Localiser.LocaliseDefault("download_assets_title", "DOWNLOAD DATA"),
                        Localiser.LocaliseDefault("cms_update_donwloading", "Downloading language data..."),
                        Localiser.LocaliseDefault("button_cancel", "CANCEL"),
                        DoCallback);

            _buttonState = ButtonState.Cancel;
            popupUI.SetSingleConfirmButtonActive(_showCancelButton, false);

            _callback = callback;
            _callbackFailure = callbackFailure;
            _popupUI = popupUI;
            _pollBundles = pollBundles;

            StartDownload();
        }
    }

    private void DoCallback()
    {
        // Refresh restores the Cancel label and state before retrying, so a second failure lands
        // back in the Refresh state set by OnServerQueryError.
        if (_buttonState == ButtonState.Refresh)
        {
            //Reset button and retry download
            _popupUI.SetSingleConfirmLabel(Localiser.LocaliseDefault("button_cancel", "CANCEL"));
            _buttonState = ButtonState.Cancel;
            // Undoes the false set by OnServerQueryError.
            _popupUI.SetDestroyOnConfirm(true);
            _popupUI.SetSingleConfirmButtonActive(_showCancelButton, false);

            StartDownload();
        }
        else
        {
            // Cancel and OK both hide the popup first; with Cancel and no failure callback,
            // nothing else happens.
            _popupUI.gameObject.SetActive(false);

            if (_buttonState == ButtonState.OK)
            {
                if (null != _callback)
                    _callback();
            }

            //Callback failure to continue to fail screen
            if (_buttonState == ButtonState.Cancel && null != _callbackFailure && !_waitingForCmsRequest)
            {
                _waitingForCmsRequest = true;
                cancelled = true;

                StartCoroutine(WaitForCMSRequestRoutine());//cannot restart Game during a CMS request
            }
        }


    }
    /// <summary>
    /// Polls once per frame until the CMS reports no request in progress, then clears the waiting
    /// flag and calls the failure callback.
    /// </summary>
    private IEnumerator WaitForCMSRequestRoutine()
    {
        while (Rennelor.Tools.Gamefuel.GamefuelCMS.IsRequestInProgress())
        {
            yield return null;
        }

        _waitingForCmsRequest = false;
        if(null != _callbackFailure)
        {
            _callbackFailure();
        }
    }

    bool VerifyLoadCancelled()
    {
        // Unity's overloaded null check is also true once this object has been destroyed.
        if (null == gameObject || cancelled)
        {
            return true;
        }
        // When the load is not cancelled, each check also hides the confirm button during the
        // reload.
        _popupUI.SetSingleConfirmButtonActive(false, false);

        return false;
    }

    public void VerifyCMSVersion(bool forceCMS)
    {
        // The language that the device locale maps to; if it differs from the current language,
        // the CMS strings must be reloaded before Localiser.Init.
        Language fontLanguage = Localiser.GetLanguageForLocale(Locale.LanguageCode, Locale.LocaleCMSCode);

        if (Localiser.GetCurrentLanguage() != fontLanguage)
        {
            _popupUI.SetMessage(Localiser.LocaliseDefault("cms_update_donwloading", "Downloading language data..."));

            // The final true and VerifyLoadCancelled are passed through to the reload; a false
            // result puts the popup into its Refresh state.
            CMSLoadingUtils.HandleCmsReload((bool cmsReloaded) =>
                                        {
                                            if (!cmsReloaded)
                                            {
                                                //no retry, the class is working this out
                                                OnServerQueryError();
                                            }
                                            else
                                            {
                                                Localiser.Init( MonoBehaviourSingleton<MainController>.Instance.CMSData.GameStringData,
                                                                MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleSettings);

                                                StartCoroutine(CoroutineWaitFontCache());
                                            }
                                        }, true, VerifyLoadCancelled);
        }
        else
        {
            // When the language matches, Localiser is set up again from the CMS data already
            // loaded, without a reload.
            Localiser.Init(MonoBehaviourSingleton<MainController>.Instance.CMSData.GameStringData,
                                MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleSettings);

            StartCoroutine(CoroutineWaitFontCache());
        }
    }

    public IEnumerator CoroutineWaitFontCache()
    {
        // Checks Localiser.MaterialsLoaded once per frame with no timeout, so the popup waits
        // until the fonts are ready.
        yield return new WaitUntil(() =>
        {
            return Localiser.MaterialsLoaded;
        });

        OnDownloadComplete();
    }

    /// <summary>
    /// Puts the popup into its retry state: the button is shown and relabelled REFRESH, and
    /// destroy-on-confirm is turned off so that the next press reaches DoCallback and restarts the
    /// download.
    /// </summary>
    public void OnServerQueryError(ErrorResult result = null)
    {
        if (result != null)
            Debug.LogError(result.ToString());

        _popupUI.SetIcon(true, false);
        _popupUI.SetSingleConfirmButtonActive(true, true);
        _popupUI.SetMessage(Localiser.LocaliseDefault("cms_update_required_failed", "Download failed. Check your connection and try again."));
        _popupUI.SetSingleConfirmLabel(Localiser.LocaliseDefault("button_refresh", "REFRESH"));
        _buttonState = ButtonState.Refresh;
        _popupUI.SetDestroyOnConfirm(false);
    }

    public void StartDownload()
    {
        if (MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission)
        {
            // A fresh list on each call; pollBundles fills it, and only the first entry is checked
            // or downloaded.
            _bundles = new List<AssetBundleDefinition>();
            _pollBundles(_bundles);

            _popupUI.SetIcon(false, true);

            // Having no bundles, or a first bundle already in StreamingAssets or the cache, skips
            // straight to the language check.
            if (_bundles.Count == 0 ||
                _bundles[0].IsBundleInStreamingAssets() || _bundles[0].IsBundleCached())
            {
                VerifyCMSVersion(true);
            }
            else
            {
                AssetBundleManager.LoadFromCacheOrDownload(_bundles[0].GetAssetBundleUri(),
                                _bundles[0].GetAssetBundleCacheVersion(), (string url, AssetBundle bundle) =>
                                {

                                    //Async method has come back to us after the popup has been closed (this will be a dummy object)
                                    if (null == gameObject)
                                    {
                                        return;
                                    }

                                    // A null bundle means the download failed, and the popup
                                    // switches to Refresh.
                                    if (null == bundle)
                                    {
                                        OnServerQueryError();
                                    }
                                    else
                                    {
                                        VerifyCMSVersion(true);
                                    }
                                });
            }
        }
        else
        {
            // On a granted permission the download restarts. On denial the popup stays in its
            // current state, or switches to its retry state when it has no cancel button.
            System.Action doneCB = () =>
            {
                MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission = true;
                StartDownload();
            };

            System.Action failedCB = () =>
            {
                MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission = false;
                if (!_showCancelButton)
                {
                    OnServerQueryError();
                }
            };

            RequestExternalStoragePermissionsFlow.RequestPermission("permissions_external_language_msg", doneCB, failedCB, true);
        }
    }

    /// <summary>
    /// Final success state: the button becomes OK, and pressing it hides the popup and calls the
    /// success callback.
    /// </summary>
    private void OnDownloadComplete()
    {
        _popupUI.SetSingleConfirmButtonActive(true, false);
        _popupUI.SetTitle(Localiser.LocaliseDefault("download_assets_title", "DOWNLOAD DATA"));
        _popupUI.SetMessage(Localiser.LocaliseDefault("download_assets_complete_message", "Download complete!"));
        _popupUI.SetSingleConfirmLabel(Localiser.LocaliseDefault("button_ok", "OK"));
        _popupUI.SetIcon(false, false);
        _buttonState = ButtonState.OK;
    }

    private IEnumerator DownloadingRoutine()
    {
        // Updates the message once per frame while the popup exists and at least one bundle is
        // listed.
        while (_popupUI != null && null != _bundles && _bundles.Count > 0)
        {
            yield return null;

            // Progress is a fraction from 0 to 1 turned into a whole percentage, so 0.456 becomes
            // 45.
            int progress = (int)(100f * AssetBundleManager.GetProgress(_bundles[0].GetAssetBundleUri(),
                _bundles[0].GetAssetBundleCacheVersion()));

            _popupUI.SetMessage(Localiser.LocaliseDefault("cms_update_donwloading", "Downloading language data...") + " " + progress + "%");
        }
    }
}
