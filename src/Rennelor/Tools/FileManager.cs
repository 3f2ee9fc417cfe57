using System.IO;
using System.Text;

namespace Rennelor.Tools
{
	/// <summary>
	/// Writes files into the cache folder; paths are relative to it and missing folders are
	/// created.
	/// </summary>
	public static class FileManager
	{
		public static void WriteFileToCache(string pathRelativeToCache, byte[] bytes)
		{
			string path = FileManagerUtils.GetPathInCache(pathRelativeToCache);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, bytes);
		}

		public static void WriteFileToCache(string pathRelativeToCache, string text)
		{
			WriteFileToCache(pathRelativeToCache, Encoding.UTF8.GetBytes(text));
		}
	}
}
