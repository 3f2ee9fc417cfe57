#if MATCH_3_CORE
using MetaMind.Engine;
#endif	// #if MATCH_3_CORE
using MiniJSON;

using Rennelor;
using Rennelor.Tools;
using Rennelor.Tools.Gamefuel;
using Localisation;

using Newtonsoft.Json;

using System;
using System.Net;
using System.IO;
using Unicorn.Net;
using UnityEngine;


namespace CMS
{
	public static class CMSLoadingUtils
	{
		static Action onBackToTitle = null;

		const string kPrelocalisedStringsFilename = "PrelocalisedStrings.json";

		public static void UpdateBundledCms(string url)
		{
			var webRequest = WebRequest.Create(url);
			WebResponse webResponse = webRequest.GetResponse();
			
			Stream responseStream = webResponse.GetResponseStream();
			string cmsContentOutputFilePath = Path.Combine(Application.streamingAssetsPath, "LocalCMSData.json");
			using (StreamReader reader = new StreamReader(responseStream))
			{
				File.WriteAllText(cmsContentOutputFilePath, reader.ReadToEnd());
			}
			
			HttpWebResponse webResp = (HttpWebResponse)webResponse;
			VersionInfo versionInfo = VersionInfo.FromResponse(webResp);
			
			string json = JsonConvert.SerializeObject(versionInfo);

			string cmsVersionOutputFilePath = Path.Combine(Application.streamingAssetsPath, "LocalCMSVersion.json");
			File.WriteAllText(cmsVersionOutputFilePath, json);
			
			responseStream.Close();
			webResponse.Close();
			
			Debug.LogFormat("Updated {0} from {1}", cmsContentOutputFilePath, url);

			// Build the Prelocalised strings and output if available
			string prelocalisedStringsJson = BuildPrelocalisedStrings(url);
			if (prelocalisedStringsJson != null)
			{
				string prelocalisedStringsOutputFilePath = BuildPrelocalisedStringPath();
				File.WriteAllText(prelocalisedStringsOutputFilePath, prelocalisedStringsJson);
			}
		}

		private static string BuildPrelocalisedStringPath()
		{
			return Path.Combine(Application.dataPath + "/Common/Resources/PrelocalisedStrings", kPrelocalisedStringsFilename);
		}

		private static string BuildPrelocalisedStrings(string contentUrl)
		{
			PrelocalisedStrings prelocalisedStrings = PrelocalisedStrings.Build(contentUrl);
			if (prelocalisedStrings != null)
			{
				return JsonConvert.SerializeObject(prelocalisedStrings);
			}

			return null;
		}

		public static void ShowAppUpdateRequired()
		{
			string appStoreUrl = string.Empty;

				appStoreUrl = Rennelor.Config.AndroidURL;

			MainController.Instance.PopupController.Error.ShowPrompt(
				Localiser.Localise("client_update"),
				Localiser.Localise("app_update_message"),
				Localiser.Localise("button_ok"),
				() => {
					Application.OpenURL(appStoreUrl);
				},
				null, null, null,
				true, null, null, null, 1f,
				"UI/GenericPopup/UI_1920x1080");
		}

		internal static void ShowCmsUpdateRequired()
		{
			MainController.Instance.PopupController.Error.ShowPrompt(
				Localiser.Localise("cms_update_required"),
				Localiser.Localise("cms_update_required_message"),
				Localiser.Localise("button_ok"),
				() => {
					DoCmsUpdate();
				},
				null, null, null,
				true, null, null, null, 1f,
				"UI/GenericPopup/UI_1920x1080");
		}

		private static void DoCmsUpdate()
		{
			var main = MainController.Instance;

			MainController.Instance.PopupController.Game.ShowPrompt((popupUI) => {
				popupUI.Init(
					Localiser.Localise("cms_update_downloading_header"),
					Localiser.Localise("cms_update_donwloading"),
					string.Empty);

				popupUI.GetSingleConfirmButton().gameObject.SetActive(false);

				main.LoadCMS(GamefuelCMS.Source.Remote, (result) =>
				{
					MainController.Instance.PopupController.Game.HidePrompt(() =>
					{
						switch (result.result)
						{
							case GamefuelCMS.Result.Success:
							case GamefuelCMS.Result.Aborted_CachedVersionMatches:
								main.RestartGame();
								break;
							case GamefuelCMS.Result.Fail_ForceUpdate:
								ShowAppUpdateRequired();
								break;
							case GamefuelCMS.Result.Fail_ParsingError:
							default:
								MainController.Instance.PopupController.Error.ShowPrompt(
									Localiser.Localise("cms_update_required"),
									Localiser.Localise("cms_update_required_failed"),
									Localiser.Localise("button_ok"),
									() => {
										DoCmsUpdate();
									},
									null, null, null,
									true, null, null, null, 1f,
									"UI/GenericPopup/UI_1920x1080");
								break;
						}
					});
				}, false, null);
			}, "UI/GenericPopup/UI_1920x1080");
		}

		public static bool ShouldReloadCms()
		{
			var main = MainController.Instance;
			var serverResponse = main.UnicornClient;

			string serverCmsVersion = serverResponse.ServerCmsVersion;
			string currentCmsVersion = GamefuelCMS.VersionInfo.contentVersion;
	
			bool haveServerResponse = (serverResponse.OfflineMode == false && serverCmsVersion != null);
			bool serverContentMismatch = (currentCmsVersion != serverCmsVersion);
			
			// update cms if:
			if (haveServerResponse && serverContentMismatch && main.HasExternalStoragePermission)
			{
				return true;	
			}

			return false;
		}

		public static void HandleCmsReload(Action<bool> onComplete, bool ignoreCachedVersionMatch = false, MainController.VerifyLoadCancelled callbackCancelled = null)
		{
			var main = MainController.Instance;
			var serverResponse = main.UnicornClient;

			string serverCmsVersion = serverResponse.ServerCmsVersion;
			string currentCmsVersion = GamefuelCMS.VersionInfo.contentVersion;

			main.LoadCMS(GamefuelCMS.Source.Remote, (result) =>
			{
				switch (result.result)
				{
					case GamefuelCMS.Result.Success:
						onComplete(true);
						break;
					
					case GamefuelCMS.Result.Fail_ForceUpdate:
						ShowAppUpdateRequired();
						break;
					
					case GamefuelCMS.Result.Aborted_CachedVersionMatches:
						if (ignoreCachedVersionMatch)
						{
							onComplete(true);
						}
						else
						{
							onComplete(false);
						}

						break;
					
					default:
						onComplete(false);
						break;
				}

			}, false, callbackCancelled);
		}

		public static PrelocalisedStrings LoadPrelocalisedStrings()
		{
			try
			{
				TextAsset textAsset = Resources.Load("PrelocalisedStrings/PrelocalisedStrings") as TextAsset;
				string jsonDataString = textAsset.text;
				PrelocalisedStrings prelocalisedStrings = JsonConvert.DeserializeObject<PrelocalisedStrings>(jsonDataString);
				Resources.UnloadAsset(textAsset);
				return prelocalisedStrings;
				
			}
			catch (Exception)
			{
				// loading failed
				return null;
			}
		}
	}
}
