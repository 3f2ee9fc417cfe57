using System;
using System.Collections.Generic;

using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Unicorn;

namespace CMS
{
	// -- container class to load asset bundle data from CMS
	public class AssetBundleData : Dictionary<string, AssetBundleDefinition>
	{

	}


	// -- definition class from the AssetBundle asset
	public class AssetBundleDefinition : CMSDataGroup
	{

		[CMSField("android_bundle")]
		public GamefuelAssetDefinition AndroidBundle { get; private set; }

		[CMSField("ios_bundle")]
		public GamefuelAssetDefinition IOSBundle { get; private set; }


		// for local desktop testing. server can set this to null if not necessary.
		[CMSField("standalone_bundle")]
		public GamefuelAssetDefinition StandaloneBundle { get; private set; }

		[CMSField("osx_bundle")]
		public GamefuelAssetDefinition OsxBundle { get; private set; }


		public string URL
		{
			get
			{
				return this.GetPlatformSpecificBundleDefinition().URL;
			}
		}

		public int Version
		{
			get
			{
				return this.GetPlatformSpecificBundleDefinition().Version;
			}
		}

		public string Base
		{
			get
			{
				return this.GetPlatformSpecificBundleDefinition().Base;
			}
		}

		public string Path
		{
			get
			{
				return this.GetPlatformSpecificBundleDefinition().Path;
			}
		}


		/// <summary>
		/// Always answers with the Android entry, whatever platform is running. Throws when that
		/// entry is missing. An empty Path only logs a warning and still returns the entry.
		/// </summary>
		private GamefuelAssetDefinition GetPlatformSpecificBundleDefinition()
		{
			GamefuelAssetDefinition platformDefinition = null;

			// REAL DEVICES
			platformDefinition = this.AndroidBundle;

			if (platformDefinition == null)
			{
				throw new UnityException("Failed to parse Gamefuel Asset Definition");
			}


			if (string.IsNullOrEmpty(platformDefinition.Path))
			{
				Debug.LogWarning(string.Format("Gamefuel Asset URL has not been set in the CMS for '{0}'", this.Id));
			}

			return platformDefinition;
		}

		protected virtual string GetPlaceholderUri()
		{
			throw new System.NotSupportedException();
		}

		protected string GetStreamingAssetsUri(string relativePath)
		{
			string uri = Application.streamingAssetsPath + relativePath;
			uri = Uri.EscapeUriString(uri);
			return uri;
		}

		/// <summary>
		/// Prefers the StreamingAssets copy when the bundle version is not newer than the build
		/// number (or in the editor) and the versionless path is listed as present. Otherwise it
		/// returns the remote URL. Example: path "/b/42/x" with build 50 looks up "/b/x".
		/// </summary>
		public string GetAssetBundleUri()
		{
			int svnNumber = -1;
			GamefuelAssetDefinition platformDefinition = this.GetPlatformSpecificBundleDefinition();

			if (string.IsNullOrEmpty(platformDefinition.Path))
			{
				Debug.LogErrorFormat("Gamefuel Asset URL should not be empty on release builds (id: '{0}')", this.Id);
				// The base class throws NotSupportedException here, so only subclasses that
				// override GetPlaceholderUri survive an empty path.
				return this.GetPlaceholderUri();
			}
	
			// A SvnBuildVersion that is not numeric skips the local lookup entirely.
			if (int.TryParse(Rennelor.Config.SvnBuildVersion, out svnNumber))
			{
				if (platformDefinition.Version <= svnNumber || Application.isEditor)
				{
					string suffix = platformDefinition.Path.Replace(string.Format("/{0}/", platformDefinition.Version.ToString()), "/");
					string uri = this.GetStreamingAssetsUri(suffix);
				
					// if the AssetBundlePresentPaths has the suffix, the bundle was copied to StreamingAssets as part of the nightly build. use it
					if (Unicorn.AssetBundlePaths.PresentPaths.Contains(suffix))
					{
						return uri;
					}
				}
			}


			// Nothing found
			return platformDefinition.URL;
		}

		/// <summary>
		/// Same test as GetAssetBundleUri but without the editor exception, so the result can
		/// differ from the URI it returns in the editor.
		/// </summary>
		public bool IsBundleInStreamingAssets()
		{
			GamefuelAssetDefinition platformDefinition = this.GetPlatformSpecificBundleDefinition();

			int svnNumber = -1;

			if (platformDefinition != null && !string.IsNullOrEmpty(platformDefinition.Path) &&
			    int.TryParse(Rennelor.Config.SvnBuildVersion, out svnNumber) && platformDefinition.Version <= svnNumber)
			{
				string suffix = platformDefinition.Path.Replace(string.Format("/{0}/", platformDefinition.Version.ToString()), "/");

				// if the AssetBundlePresentPaths has the suffix, the bundle was copied to StreamingAssets as part of the nightly build. use it
				return Unicorn.AssetBundlePaths.PresentPaths.Contains(suffix);
			}

			return false;
		}

		public bool IsBundleCached()
		{
			return Caching.IsVersionCached(this.GetAssetBundleUri(), this.GetAssetBundleCacheVersion());
		}

		/// <summary>
		/// Example: bundle version 42 with build 50 gives 50; bundle version 60 gives 60.
		/// </summary>
		public int GetAssetBundleCacheVersion()
		{
			// workaround for Caching versioning.
			// Caching does not consider the uri passed in, it does not discern between streamingAssets and external.
			// it flags the version of THAT uri only.
			// if you ever load one bundle from streamingAssets then an external version, it will dodge caching and redownload often because its flagged
			// as local only. so need to increment version to force cache system to recognize it if this occurs.

			int svnNumber = 0;

			GamefuelAssetDefinition platformDefinition = this.GetPlatformSpecificBundleDefinition();

			if (int.TryParse(Rennelor.Config.SvnBuildVersion, out svnNumber) && platformDefinition.Version <= svnNumber)
			{
				return svnNumber;

			}

			return platformDefinition.Version;
		}
	}
}
