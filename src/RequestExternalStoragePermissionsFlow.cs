/*
 * Drives the Android WRITE_EXTERNAL_STORAGE request and caches the device's internal and external
 * storage paths. A caller gives the static RequestPermission a message key and granted and denied
 * callbacks. The single instance stores those callbacks. It then calls granted directly, shows an
 * explanatory prompt followed by the system request, or shows a settings message or fires denied.
 * The stored callbacks are shared state: TriggerOnGranted and TriggerOnDenied each invoke one of
 * them and then clear both. MainController's HasExternalStoragePermission flag is read to pick the
 * branch and written when the system request returns.
 */
using UnityEngine;
using AndroidNativePlugin;
using AndroidNativePlugin.SA.Pattern;

public class RequestExternalStoragePermissionsFlow : Singleton<RequestExternalStoragePermissionsFlow> {

    public string InternalStoragePath { get; private set; }
    public string ExternalStoragePath { get; private set; }

    private System.Action _onGrantedPermissionAction = null;
    private System.Action _onDeniedPermissionAction = null;

	void Awake () {
		// Keeps this object, and with it any stored callbacks and loaded paths, alive across scene
		// loads.
		DontDestroyOnLoad(gameObject);
	}

	/*
	 *	Public
	 */

    public static void RequestStoragePaths()
    {
        // The handlers are subscribed before the Get calls, so a result delivered during those
        // calls is still caught. Each handler unsubscribes itself after its first value.
        if (RequestExternalStoragePermissionsFlow.Instance != null)
        {
            AndroidNativeUtility.ExternalStoragePathLoaded += RequestExternalStoragePermissionsFlow.Instance.StoreExternalPath;
            AndroidNativeUtility.InternalStoragePathLoaded += RequestExternalStoragePermissionsFlow.Instance.StoreInternalPath;
            AndroidNativeUtility.Instance.GetExternalStoragePath();
            AndroidNativeUtility.Instance.GetInternalStoragePath();
        }
    }

    void StoreExternalPath(string path)
    {
        ExternalStoragePath = path;
        AndroidNativeUtility.ExternalStoragePathLoaded -= StoreExternalPath;
    }

    void StoreInternalPath(string path)
    {
        InternalStoragePath = path;
        AndroidNativeUtility.InternalStoragePathLoaded -= StoreInternalPath;
    }

	/// <summary>
	/// Returns false without calling either callback when no instance exists. Otherwise it returns
	/// whatever RequestPermissionInternal returns.
	/// </summary>
	public static bool RequestPermission(string permissions_msg, System.Action onGrantedPermissionAction, System.Action onDeniedPermissionAction, bool showSettingsMsgIfDenied)
	{
        if (RequestExternalStoragePermissionsFlow.Instance != null)
        {
            return RequestExternalStoragePermissionsFlow.Instance.RequestPermissionInternal(permissions_msg, onGrantedPermissionAction, onDeniedPermissionAction, showSettingsMsgIfDenied);
        }
        else
        {
            Log("No Instance for RequestExternalStoragePermissions");
        }
        return false;
	}

    bool RequestPermissionInternal(string permissions_msg, System.Action onGrantedPermissionAction, System.Action onDeniedPermissionAction, bool showSettingsMsgIfDenied)
    {
        // Stored for the asynchronous prompt and request paths. Each call replaces them, and a
        // trigger clears them.
        _onGrantedPermissionAction = onGrantedPermissionAction;
        _onDeniedPermissionAction = onDeniedPermissionAction;

        bool hasPermissionAlready = UniAndroidPermission.IsPermitted(AndroidPermission.WRITE_EXTERNAL_STORAGE);
        // In this branch the callback runs directly rather than through TriggerOnGranted. The
        // stored callbacks are therefore not cleared, and the method ends at the final return
        // false.
        if (!Rennelor.MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission && hasPermissionAlready)
        {
            //  User has allowed permission before, but previously did not.  Let them know that they can use it now
            if (onGrantedPermissionAction != null) 
				onGrantedPermissionAction.Invoke();
        }
        else if (!hasPermissionAlready && UniAndroidPermission.ShouldRequestPermission(AndroidPermission.WRITE_EXTERNAL_STORAGE))
        {
            ShowInfoAndThenRequest(permissions_msg);
            return true;
        }
        else if (!hasPermissionAlready && !UniAndroidPermission.shouldShowRequestPermissionRationale(AndroidPermission.WRITE_EXTERNAL_STORAGE))
        {
            // Reached when the permission is missing and the plugin neither asks for a request nor
            // for a rationale. True is returned whether the settings prompt is shown or denied
            // fires at once.
            Log("Don't have permission already && !shouldShowRequestPermissionRationale");
            if (showSettingsMsgIfDenied)
            {
                ShowNeedToChangeInSettingsMessage();
            }
            else
            {
                TriggerOnDenied();
            }
            return true;
        }
        // Reached when the permission is held and MainController already records it, or when the
        // permission is missing but a rationale is wanted. No callback runs on this path.
        Log("Didn't request permission or show message.  hasPermissionAlready = " + hasPermissionAlready + ", showSettingsMsgIfDenied = " + showSettingsMsgIfDenied);
        return false;
    }

    void TriggerOnDenied()
    {
        Log("TriggerOnDenied called");
        if (_onDeniedPermissionAction != null)
        {
            _onDeniedPermissionAction.Invoke();
        }
        // Clearing both after one fires stops a later trigger from invoking callbacks left over
        // from an earlier request.
        ResetCallbacks();
    }

    void TriggerOnGranted()
    {
        Log("TriggerOnGranted called");
        if (_onGrantedPermissionAction != null)
        {
            Log("_onGrantedPermissionAction is non-null");
            _onGrantedPermissionAction.Invoke();
        }
        else
        {
            Log("_onGrantedPermissionAction is NULL");
        }
        ResetCallbacks();
    }

    void ResetCallbacks()
    {
        _onGrantedPermissionAction = null;
        _onDeniedPermissionAction = null;
    }

	/*
	 * 	Private
	 */

	void ShowInfoAndThenRequest(string permissions_msg)
	{
		Log ("REQUESTING WRITE_EXTERNAL permission");

		// The system request starts only from the prompt's OK delegate. Its grant or deny delegate
		// records the result on MainController before invoking the stored callback.
		Rennelor.MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(Localisation.Localiser.Localise("permissions_request_title"), Localisation.Localiser.Localise(permissions_msg), Localisation.Localiser.Localise("button_ok"), 
			delegate (){
			UniAndroidPermission.RequestPermission(AndroidPermission.WRITE_EXTERNAL_STORAGE, delegate () {
				Rennelor.MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission = true;
                TriggerOnGranted();
				Log ("Allowed WRITE_EXTERNAL permission");
			}, delegate () {
				Rennelor.MonoBehaviourSingleton<MainController>.Instance.HasExternalStoragePermission = false;
                TriggerOnDenied();
                Log ("Denied WRITE_EXTERNAL permission");
			}); 
		});
	}

	void ShowNeedToChangeInSettingsMessage()
	{
		Log ("Showing change in settings message");
		// Dismissing this prompt reports denial; no system request is made on this path.
		Rennelor.MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(Localisation.Localiser.Localise("permissions_request_settings_change_title"), Localisation.Localiser.Localise("permissions_request_settings_change_msg"), Localisation.Localiser.Localise("button_ok"), delegate () {
			TriggerOnDenied();
		});
	}

	public static void Log(string msg)
	{
	}
}
