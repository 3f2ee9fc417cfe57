// Stand-in for the Unity engine's Java bridge (UnityEngine.AndroidJavaClass, AndroidJavaObject):
// there is no Java runtime, so every call returns the default value of its type.
namespace UnityEngine
{
	public class AndroidJavaObject
	{
		public T Call<T>(string methodName, params object[] args)
		{
			return default(T);
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className)
		{
		}

		public T CallStatic<T>(string methodName, params object[] args)
		{
			return default(T);
		}
	}
}
