/*
 * Static helpers that read typed values from a Dictionary<string, object> by key, treating some
 * null entries as 0 or empty and passing nested objects to converters the caller supplies. A
 * missing key makes the indexer throw KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

namespace Rennelor.Tools
{
	public static class ParsingUtils
	{
		public static void ValidateInput(Dictionary<string, object> input, string[] keys)
		{
			// Only warns when the counts differ; it does not check which keys are present.
			if(input.Count != keys.Length) UnityEngine.Debug.LogWarning("Expected " + keys.Length.ToString() + " elements. Has schema changed?");
		}

		public static int ParseInt(Dictionary<string, object> input, string key)
		{
			if(input[key] == null) return 0;
			// The value must be boxed as Int64, because unboxing needs the exact type, so a boxed
			// int throws InvalidCastException. A long outside int range is truncated, not
			// rejected.
			return (int)(Int64)input[key];
		}

		public static float ParseFloat(Dictionary<string, object> input, string key)
		{
			return Parsing.ParseFloat(input[key]);
		}

		public static string ParseString(Dictionary<string, object> input, string key)
		{
			if(input[key] == null) return string.Empty;
			return (string)input[key];
		}

		public static string[] ParseStringArray(Dictionary<string, object> input, string key)
		{
			List<object> l = input[key] as List<object>;

			string[] arr = new string[l.Count];

			int index = 0;
			foreach(object str in l)
			{
				arr[index++] = (string)str;
			}
			return arr;
		}

		public static arrType[] ParseCollectionArray<arrType>(Dictionary<string, object> input, string key, Func<Dictionary<string, object>, arrType> f)
		{
			List<object> l = input[key] as List<object>;

			arrType[] arr = new arrType[l.Count];

			int index = 0;
			foreach(object o in l)
			{
				// Each element is cast with as, so an element that is not a dictionary reaches f
				// as null.
				arr[index++] = f.Invoke(o as Dictionary<string, object>);
			}
			return arr;
		}

		public static objType ParseCollection<objType>(Dictionary<string, object> input, string key, Func<Dictionary<string, object>, objType> f)
		{
			return f.Invoke(input[key] as Dictionary<string, object>);
		}

		public static int ParseEnum<enumType>(Dictionary<string, object> input, string key)
		{
			string val = (string)input[key];
			if(val == null) return 0;
			// Returns the enum's underlying value as an int; an unknown name makes Enum.Parse
			// throw ArgumentException.
			return (int)Enum.Parse(typeof(enumType), val);
		}
	}
}
