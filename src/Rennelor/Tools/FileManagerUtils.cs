using System.IO;

namespace Rennelor.Tools
{
	/// <summary>
	/// Checks, deletes and renames files in the cache folder; paths are relative to it.
	/// </summary>
	public static class FileManagerUtils
	{
		internal static string GetPathInCache(string pathRelativeToCache)
		{
			return Path.Combine(FileIO.GetCachePath(false), pathRelativeToCache);
		}

		public static bool DoesFileExistInCache(string pathRelativeToCache)
		{
			return File.Exists(GetPathInCache(pathRelativeToCache));
		}

		public static void DeleteFileFromCacheIfItExists(string pathRelativeToCache)
		{
			string path = GetPathInCache(pathRelativeToCache);
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// A file already under the new name is replaced.
		/// </summary>
		public static void RenameFileInCache(string oldPathRelativeToCache, string newPathRelativeToCache)
		{
			File.Move(GetPathInCache(oldPathRelativeToCache), GetPathInCache(newPathRelativeToCache), true);
		}
	}
}
