// Stand-in for the Unity engine's Java bridge (UnityEngine.AndroidJavaClass, AndroidJavaObject):
// there is no Java runtime. java.util.Locale.getDefault() answers the machine's own culture (its
// toString, e.g. "en_GB", and getLanguage, e.g. "en"; English where the machine names none); every
// other call returns the default value of its type.
using System.Globalization;

namespace UnityEngine
{
	public class AndroidJavaObject
	{
		// The java.util.Locale this object stands for, if it is one.
		private readonly CultureInfo _locale;

		internal AndroidJavaObject()
		{
		}

		private AndroidJavaObject(CultureInfo locale)
		{
			_locale = locale;
		}

		internal static AndroidJavaObject DefaultLocale()
		{
			return new AndroidJavaObject(CultureInfo.CurrentCulture);
		}

		public T Call<T>(string methodName, params object[] args)
		{
			if (_locale != null && typeof(T) == typeof(string))
			{
				// A culture's name is language[-Script][-REGION]; Java writes language_REGION[_#Script].
				string[] parts = _locale.Name.Split('-');
				string language = parts[0].Length > 0 ? parts[0] : "en", script = "", region = "";
				for (int i = 1; i < parts.Length; i++)
				{
					if (parts[i].Length == 4) script = parts[i];
					else region = parts[i];
				}
				if (methodName == "getLanguage") return (T)(object)language;
				if (methodName == "toString") return (T)(object)(language + (region.Length > 0 || script.Length > 0 ? "_" + region : "") + (script.Length > 0 ? "_#" + script : ""));
			}
			return default(T);
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		private readonly string _className;

		public AndroidJavaClass(string className)
		{
			_className = className;
		}

		public T CallStatic<T>(string methodName, params object[] args)
		{
			if (_className == "java.util.Locale" && methodName == "getDefault" && typeof(T) == typeof(AndroidJavaObject))
			{
				return (T)(object)DefaultLocale();
			}
			return default(T);
		}
	}
}
