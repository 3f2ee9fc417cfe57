using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections;

using UnityEngine;

using Rennelor.Tools.Utils;
using MiniJSON;

using Json = System.Collections.Generic.Dictionary<string, object>;

namespace Rennelor
{
	/// <summary>
	/// Stores external runtime configuration data loaded from Config.json
	/// </summary>
	public static class Config
	{
		// URL Endpoints - see Config.json for actual values

		public static string AnalyticsURL { get; private set; }
		public static string AnalyticsId { get; private set; }
		public static string AndroidURL { get; private set; }


		// Generic

		public static int    BuildNumber      { get; private set; }
		public static string SvnBuildVersion  { get; private set; }
		public static string VersionNumber    { get; private set; }

		public static string VersionOverride { get; private set; }

		public static bool   OverrideCmsUrl { get; private set; }
		public static string CmsURL       { get; private set; }

		public static bool DevelopmentBuild { get; private set; }
		public static string Environment    { get; private set; }

		public static string iOSURL { get; private set; }

		public static bool UseDataServices     { get; private set; }
		public static bool PerformHttpLogging  { get; private set; }
		public static string DataServicesURL   { get; private set; }

		public static bool ShowDebugConsole { get; private set; }

		// Elastic Stats

		public static string ElasticURL      { get; private set; }
		public static string ElasticUsername { get; private set; }
		public static string ElasticPassword { get; private set; }

		// IAP
		public static bool InternalIAP { get; private set; }

		// Gamecenter / GPG
		public static bool SandboxAchievements { get; private set; }

		// Parature
		public static string ParatureToken {get; private set; }
		public static string ParatureAccountId { get; private set; }
		public static string ParatureDepartmentId {get; private set; }
		public static string ParatureHost {get; private set; }

		// Adjust
		public static bool AdjustSandbox { get; private set; }
		public static string AdjustTokenAndroid { get; private set; }
		public static string AdjustTokenIOS { get; private set; }

		// Swrve
		public static bool SwrveSandbox { get; private set; }
		public static int SwrveAppIdAndroid { get; private set; }
		public static int SwrveAppIdIOS { get; private set; }
		public static string SwrveApiKeyAndroid { get; private set; }
		public static string SwrveApiKeyIOS { get; private set; }
		public static int SwrveAppIdAndroidSandbox { get; private set; }
		public static int SwrveAppIdIOSSandbox { get; private set; }
		public static string SwrveApiKeyAndroidSandbox { get; private set; }
		public static string SwrveApiKeyIOSSandbox { get; private set; }

		// Hmac
		public static bool HmacEnabled { get; private set; }
		public static string HmacPublicKey { get; private set; }
		public static int HmacPrivateKeyByteCount { get; private set; }

		public static int LoginEndpointVersion { get; private set; }


		public static string GetBaseUrl(string contentEndpoint)
		{
			// the cms system needs the base url. it uses that url + other directories to access resources.
			// so we need to trim off the /content to get to the base

			if (contentEndpoint.EndsWith("/content"))
			{
				return contentEndpoint.Substring(0, contentEndpoint.Length - "/content".Length);
			}

			return null;
		}

		public static bool Initialised;
		public static void Init(Action callback, MonoBehaviour delegateBehaviour = null)
		{
			var filePath = System.IO.Path.Combine(Application.streamingAssetsPath, "Config.json");
			if( delegateBehaviour == null )
			{
				string jsonText = System.IO.File.ReadAllText(filePath);
				ParseFileContent( jsonText );
				
				if (callback != null)
				{
					callback();
					Initialised = true;
				}
			}
			else
			{
				delegateBehaviour.StartCoroutine( LoadFileContentRoutine( filePath, delegateBehaviour, callback ) );
			}
		}

		/// <summary>
		/// Load file content routine.
		/// </summary>
		/// <returns>The file content routine.</returns>
		/// <param name="path">Path.</param>
		/// <param name="delegateBehaviour">Delegate behaviour.</param>
		private static IEnumerator LoadFileContentRoutine( string path, MonoBehaviour delegateBehaviour, Action callback )
		{
			WWW www = new WWW( path );
			
			yield return www;

			if (string.IsNullOrEmpty(www.error))
			{
#if RUN_PERFORMANCE_TIMER
				PerformanceTimer.instance.StartTimer(560);
#endif	// #if RUN_PERFORMANCE_TIMER

				string json = www.text;
				yield return delegateBehaviour.StartCoroutine( ParseFileContentRoutine( json, delegateBehaviour ) );

				if (callback != null)
				{
					callback();
					Initialised = true;
				}
#if RUN_PERFORMANCE_TIMER
				PerformanceTimer.instance.EndTimer(560, "Main/Utils/Bootstrap/Config:188");
#endif	// #if RUN_PERFORMANCE_TIMER
			}
			else
			{
				Debug.LogError(www.error);
			}
		}
		
		/// <summary>
		/// Parses the file content.
		/// </summary>
		/// <param name="fileContent">File content.</param>
		private static void ParseFileContent( string fileContent )
		{
#if RUN_PERFORMANCE_TIMER
			PerformanceTimer.instance.StartTimer(561);
#endif	// #if RUN_PERFORMANCE_TIMER

			Json data = MiniJSON.Json.Deserialize(fileContent) as Json;

			if (data == null)
			{
				// Json parsing error! Dealt with later!
				return;
			}
			
			var properties = typeof(Config).GetProperties(
				BindingFlags.Static | BindingFlags.Public );

			PropertyInfo propertyInfo;

			foreach (var info in properties)
			{
				propertyInfo 	= info;
				var propertyName = propertyInfo.Name;

				ParseValue( data, propertyInfo, propertyName  );
			}
#if RUN_PERFORMANCE_TIMER
			PerformanceTimer.instance.EndTimer(561, "Main/Utils/Bootstrap/Config:231");
#endif	// #if RUN_PERFORMANCE_TIMER
		}

		/// <summary>
		/// Parses the file content routine.
		/// </summary>
		/// <returns>The file content.</returns>
		/// <param name="fileContent">File content.</param>
		private static IEnumerator ParseFileContentRoutine( string fileContent, MonoBehaviour delegateBehaviour )
		{
			Json data = null;
			ThreadedAction parseAction = new ThreadedAction( () =>
			{
#if RUN_PERFORMANCE_TIMER
			PerformanceTimer.instance.StartTimer(562);
#endif	// #if RUN_PERFORMANCE_TIMER

				data = MiniJSON.Json.Deserialize(fileContent) as Json;

#if RUN_PERFORMANCE_TIMER
			PerformanceTimer.instance.EndTimer(562, "Main/Utils/Bootstrap/Config:252");
#endif	// #if RUN_PERFORMANCE_TIMER
			});

			yield return delegateBehaviour.StartCoroutine( parseAction.WaitForComplete() );
			
			if (data == null)
			{
				// Json parsing error! Dealt with later!
				yield break;
			}

			yield return null;

			
			var configProperties = typeof(Config).GetProperties(
				BindingFlags.Static | BindingFlags.Public );

			PropertyInfo propertyInfo;
			int startTick = System.Environment.TickCount;

			for (int i = 0; i < configProperties.Length; i++)
			{
				propertyInfo 	     = configProperties[ i ];
				var propertyName = propertyInfo.Name;

				ParseValue( data, propertyInfo, propertyName );

				int nowTick = System.Environment.TickCount;
				if( nowTick - startTick >= 20 )
				{
					yield return null;
					startTick = System.Environment.TickCount;
				}
			}
		}

		/// <summary>
		/// Parses the value.
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="propertyInfo">Property info.</param>
		/// <param name="propertyName">Property name.</param>
		private static void ParseValue( Json data, PropertyInfo propertyInfo, string propertyName  )
		{
			if( data.ContainsKey( propertyName ) )
			{
				propertyInfo.SetValue( null, Convert.ChangeType( data[ propertyName ], propertyInfo.PropertyType ), null );
			}
		}
	}
}
