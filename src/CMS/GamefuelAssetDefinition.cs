/*
 * Describes one platform's downloadable asset, with a base and a path joined into its URL, a
 * version and a file size.
 */
using System;
using Rennelor.Tools;
using UnityEngine;

namespace CMS
{
	public class GamefuelAssetDefinition : CMSDataCollection
	{
		[CMSField("base")]
		public string Base { get; private set; }

		[CMSField("path")]
		public string Path { get; private set; }

		[CMSParseFunction("ParseToInt")]
		[CMSField("version")]
		public int Version { get; private set; }

		[CMSField("filesize")]
		public int FileSize { get; private set; }

		public string URL { get { return Base + Path; } }

		/// <summary>
		/// The version comes in as a string. The cast throws for non-string data, and int.Parse
		/// throws for non-numeric text.
		/// </summary>
		public static object ParseToInt(object data)
		{
			return int.Parse((string)data);
		}
	}
}
