using UnityEngine;

namespace Rennelor.Tools
{
	/// <summary>
	/// Where the game keeps its files: the cache (downloaded content, pictures) and the persistent
	/// data folder (logs).
	/// </summary>
	public static class FileIO
	{
		private const string kFileProtocol = "file://";

		/// <summary>
		/// With withFileProtocol the path is given as a file:// URL that WWW can load.
		/// </summary>
		public static string GetCachePath(bool withFileProtocol)
		{
			string path = Application.temporaryCachePath;
			return withFileProtocol ? kFileProtocol + path : path;
		}

		public static string GetPersistentDataPath()
		{
			return Application.persistentDataPath;
		}
	}
}
