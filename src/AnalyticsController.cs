/*
 * Collects game analytics events, filters each one against the user's tracking level, tags it with
 * the server user id and hands it to Gamefuel as either a tracked or a stored event. Init has to
 * run first: until it has built the Gamefuel sender and the event table, SendAnalytic logs a
 * warning and drops every event. The helper methods (Boot, Set, Error, DownloadOfData) each build
 * a property dictionary and pass it through SendAnalytic. The event table maps an event id to the
 * tracking levels that allow it, and ShouldTrack checks the user's current level against it on
 * each send.
 */
using System;
using System.Collections.Generic;
using CMS;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;
using UnityEngine;
using Unicorn;
using Unicorn.Net;

public class AnalyticsController : MonoBehaviour
{
    private Rennelor.Tools.Gamefuel.GamefuelAnalytics _gamefuelAnalytics;
    /// <summary>
    /// Guards the one-time setup in Init, so repeated Init calls reuse the same connector and
    /// senders.
    /// </summary>
    private bool _init;

    public GamefuelAnalytics GamefuelAnalytics { get { return _gamefuelAnalytics; } }
    public Connector _analyticsConnector;
    private UnicornAnalytics _unicornAnalytics;

    public UnicornAnalytics UnicornAnalytics { get { return _unicornAnalytics; } }

	/// <summary>
	/// Maps an event id to every tracking level under which it may be sent; an id missing from the
	/// table is never sent.
	/// </summary>
	Dictionary<string, List<AnalyticsSettings.TrackingType>> _trackingListDictionary;
    public void Init()
    {
        if (!_init)
        {
            _analyticsConnector = new Connector(this);
            _gamefuelAnalytics = new GamefuelAnalytics(Rennelor.Config.AnalyticsURL, Rennelor.Config.AnalyticsId, Rennelor.Config.VersionNumber, false);
			InitTrackingList ();
            _unicornAnalytics = new UnicornAnalytics();
            _unicornAnalytics.Init();
            _init = true;
        }

        // These two events go out on every Init call, including repeated ones, because they sit
        // outside the one-time guard.
        SendAnalytic(kInit);
        Dictionary<string, object> props = new Dictionary<string, object>();
        props.Add("device_model", SystemInfo.deviceModel);
        props.Add("device_name", SystemInfo.deviceName);
        props.Add("device_type", SystemInfo.deviceType);
        props.Add("graphics_device_id", SystemInfo.graphicsDeviceID);
        props.Add("graphics_device_name", SystemInfo.graphicsDeviceName);
        props.Add("graphics_device_type", SystemInfo.graphicsDeviceType);
        props.Add("graphics_device_vendor", SystemInfo.graphicsDeviceVendor);
        props.Add("graphics_device_vendor_id", SystemInfo.graphicsDeviceVendorID);
        props.Add("graphics_device_version", SystemInfo.graphicsDeviceVersion);
        props.Add("graphics_memory_size", SystemInfo.graphicsMemorySize);
        props.Add("graphics_multi_threaded", SystemInfo.graphicsMultiThreaded);
        props.Add("max_texture_size", SystemInfo.maxTextureSize);
        props.Add("operating_system", SystemInfo.operatingSystem);
        props.Add("processor_count", SystemInfo.processorCount);
        props.Add("processor_type", SystemInfo.processorType);
        props.Add("system_memory_size", SystemInfo.systemMemorySize);

        SendAnalytic(kSystem, props);
    }

	/// <summary>
	/// The server user id is added straight into the caller's dictionary, so passing the same
	/// dictionary to a second call makes Dictionary.Add throw for the duplicate key.
	/// </summary>
	public void SendAnalytic(string type, Dictionary<string, object> trackingProps = null, bool isStoreEvent = false)
    {
		if (_gamefuelAnalytics == null) 
		{
            Debug.LogWarning ("Trying to send analytic before analytics controller has been init!");
			return;
		} 
		if (!ShouldTrack (type)) 
		{			
			return;
		}

		if (MainController.Instance.UnicornClient.UserId != null) 
		{
			var sessionToken = MainController.Instance.UnicornClient.UserId;
			if (sessionToken != null)
			{
				if (trackingProps != null)
				{
					trackingProps.Add("server_user_id", sessionToken);
				}
				else
				{
					trackingProps = new Dictionary<string, object>();
					trackingProps.Add("server_user_id", sessionToken);
				}
			}		
		
		}

		// Only Set passes true here, so its user-state event goes through Store while all the
		// other events go through Track.
		if (isStoreEvent) {
			GamefuelAnalytics.Store (type, trackingProps);
		} else {
			GamefuelAnalytics.Track (type, trackingProps);
		}
    }

    /// <summary>
    /// Event ids that double as keys into the tracking table; kAction is also used as a property
    /// key in DownloadOfData.
    /// </summary>
    public const string kInstall = "install";
    public const string kStart = "start";
    public const string kEnd = "end";
    public const string kSet = "set";
    public const string kBoot = "boot";
    public const string kInit = "init";
    public const string kSystem = "system";
    public const string kAction = "action";
    public void Boot(string id)
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        props.Add("id", id);

        SendAnalytic(kBoot, props);
    }

    /// <summary>
    /// The bucket comes from the live client when it is online, otherwise from the user's saved
    /// value. For example, a null client with a null user gives bucket 0 and trusted_bucket false.
    /// </summary>
    public void Set()
    {
        User user = MainController.Instance.User;
        DataServicesClient client = MainController.Instance.UnicornClient;
        bool client_trusted = (client != null) ? !client.OfflineMode : false;
        Dictionary<string, object> props = new Dictionary<string, object>();
        props.Add("app_version", Rennelor.Config.VersionNumber);
        int bucket = 0;
        if(client_trusted) bucket = MainController.Instance.UnicornClient.Bucket;
        else bucket = user == null ? 0 : user.GetSavedBucket();

        props.Add("bucket", bucket);
        props.Add("trusted_bucket", client_trusted);
        props.Add("cms_version", Rennelor.Tools.Gamefuel.GamefuelCMS.VersionInfo.contentVersion);
        props.Add("device", SystemInfo.deviceModel);
        props.Add("locale", Localisation.Locale.LocaleCode);
        props.Add("language", Localisation.Locale.LanguageCode);
        props.Add("monetised", user != null && user.HasMonetised());
		props.Add("platform", Unicorn.Platform.Type);
        props.Add("tag", Rennelor.Tools.Gamefuel.GamefuelCMS.VersionInfo.eTag);

        SendAnalytic(kSet, props, true);
    }

    public void Error(string id, string statusCode, string errorCode)
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        props.Add("id", id);
        props.Add("status_code", statusCode);
        props.Add("error_code", errorCode);

        SendAnalytic(kAction, props);
    }

    public enum DownloadAction { Start, Complete, Fail }
    public enum Server { Gamefuel, DataService}

    private enum Connection { None, Wifi, Cellular }

    /// <summary>
    /// An unlisted reachability value falls to the default branch and counts as None. The action is
    /// sent in lowercase, so Complete becomes "complete", while connection and server are added as
    /// enum values.
    /// </summary>
    public void DownloadOfData(DownloadAction action, Server server, string url, int attempts, int timeMs)
    {
        Connection connection;
        switch (Application.internetReachability)
        {
            default:
            case NetworkReachability.NotReachable:
                connection = Connection.None;
                break;
            case NetworkReachability.ReachableViaLocalAreaNetwork:
                connection = Connection.Wifi;
                break;
            case NetworkReachability.ReachableViaCarrierDataNetwork:
                connection = Connection.Cellular;
                break;
        }

        Dictionary<string, object> props = new Dictionary<string, object>();
        props.Add(kAction, action.ToString().ToLower());
        props.Add("attempts", attempts);
        props.Add("connection", connection);
        props.Add("type", server);
        props.Add("url", url);
        props.Add("time", timeMs);

        SendAnalytic(kAction, props);
    }



	/// <summary>
	/// Events set to Minimal are sent at every level except None; system and boot need Reduced or
	/// Full; action is sent only under Full.
	/// </summary>
	void InitTrackingList()
	{
		_trackingListDictionary = new Dictionary<string, List<AnalyticsSettings.TrackingType>> ();
		AddToTrackingList (kStart, AnalyticsSettings.TrackingType.Minimal);
		AddToTrackingList (kEnd, AnalyticsSettings.TrackingType.Minimal);
		AddToTrackingList (kInstall, AnalyticsSettings.TrackingType.Minimal);
		AddToTrackingList (kSet, AnalyticsSettings.TrackingType.Minimal);
		AddToTrackingList (kInit, AnalyticsSettings.TrackingType.Minimal);
		AddToTrackingList (kSystem, AnalyticsSettings.TrackingType.Reduced);
		AddToTrackingList (kBoot, AnalyticsSettings.TrackingType.Reduced);
		AddToTrackingList (kAction, AnalyticsSettings.TrackingType.Full);
	}

    /// <summary>
    /// Expands a minimum level into the list of user levels that allow the event: Minimal gives
    /// [Full, Reduced, Minimal] and Full gives [Full]. None produces an empty list, so the event is
    /// left out. The method does nothing before the table exists, and adding an id twice throws.
    /// </summary>
    public void AddToTrackingList(string eventId, AnalyticsSettings.TrackingType minTrackingType)
	{
		List<AnalyticsSettings.TrackingType> list = new List<AnalyticsSettings.TrackingType> ();
		switch (minTrackingType) 
		{
		case AnalyticsSettings.TrackingType.Full:
			list.Add (AnalyticsSettings.TrackingType.Full);
			break;
		case AnalyticsSettings.TrackingType.Reduced:
			list.Add (AnalyticsSettings.TrackingType.Full);
			list.Add (AnalyticsSettings.TrackingType.Reduced);
			break;
		case AnalyticsSettings.TrackingType.Minimal:
			list.Add (AnalyticsSettings.TrackingType.Full);
			list.Add (AnalyticsSettings.TrackingType.Reduced);
			list.Add (AnalyticsSettings.TrackingType.Minimal);
			break;
		case AnalyticsSettings.TrackingType.None:
			break;
		}

		if (list.Count > 0 && _trackingListDictionary != null) 
		{
			_trackingListDictionary.Add (eventId, list);
		}
	}

	/// <summary>
	/// Falls back to Full when there is no user, no settings provider or no analytics settings.
	/// </summary>
	AnalyticsSettings.TrackingType GetTrackingType()
	{
		var userTrackingType = AnalyticsSettings.TrackingType.Full; //Full by default
		User user = MainController.Instance.User;
		if (user != null && user.SettingsProvider != null && user.SettingsProvider.AnalyticsSettings != null) 
		{
			userTrackingType = user.SettingsProvider.AnalyticsSettings.AnalysisType;
		}
		return userTrackingType;
	}

	/// <summary>
	/// Returns false when the table has not been built or the event is unknown, and true only when
	/// the user's level is in the event's list.
	/// </summary>
	bool ShouldTrack(string trackingEvent)
	{
		bool shouldTrack = false;
		if (_trackingListDictionary != null) 
		{
			if (_trackingListDictionary.ContainsKey (trackingEvent)) 
			{
				var allowedTrackingTypes = _trackingListDictionary [trackingEvent];
				if (allowedTrackingTypes.Contains (GetTrackingType())) 
				{
					shouldTrack = true;
				}			
			}
		}
		return shouldTrack;
	}
}
