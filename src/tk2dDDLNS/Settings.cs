/*
 * Holds input and output paths plus a pixels-per-meter scale, and offers ParseEnum, a
 * case-insensitive enum parser that reports failures by a readable type name.
 */
using System;
using System.Collections.Generic;

namespace tk2dDDLNS
{
	public class Settings
	{
		public string InputPath = string.Empty;
		public string OutputPath = string.Empty;
		public float PixelsPerMeter = 100;
	}

	public static class Helper
	{
		public static Dictionary<Type, string> friendlyNames;
		static Helper()
		{
			friendlyNames = new Dictionary<Type, string>();
			friendlyNames.Add(typeof(tk2dSpriteAnimationClip.WrapMode), "WrapMode");
		}

		public static T ParseEnum<T>(string str)
		{
			try
			{
				return (T)Enum.Parse(typeof(T), str, true);
			}
			catch (Exception)
			{
				// Any parse failure, e.g. ParseEnum<tk2dSpriteAnimationClip.WrapMode>("xyz"),
				// throws "Error parsing WrapMode: 'xyz'"; types not in the map use their full type
				// name.
				string typeName = friendlyNames.ContainsKey(typeof(T)) ? friendlyNames[typeof(T)] : typeof(T).ToString();
				throw new Exception(string.Format("Error parsing {0}: '{1}'", typeName, str));
			}
		}
	}
}
