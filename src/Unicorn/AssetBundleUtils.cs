using UnityEngine;
using CMS;
using Rennelor;

namespace Unicorn {
	public static class AssetBundleUtils {
		public static string GetPlatformString() {
			// Always returns the Android folder name, on every platform.
			return "android";
		}

		/// The returned url is appropriately escaped, e.g. escape spaces with '%20'.
		public static string GetAssetBundleFileUrl(string assetBundlePath) {
			string url = Application.streamingAssetsPath + "/AssetBundles/" + GetPlatformString() + "/" + assetBundlePath;
			url = System.Uri.EscapeUriString(url);
			return url;
		}
	}
}
