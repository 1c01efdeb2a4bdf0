// Stand-in for Unity's AndroidJavaClass: static calls into a Java class. There is no device; the app's own storage
// plugin call (GetInternalStoragePath) answers with the internal-storage folder under EngineHost.DataFolder, other calls give defaults.
namespace UnityEngine
{
	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className)
		{
		}

		public T GetStatic<T>(string fieldName)
		{
			// The player's currentActivity (and any other object field) is a plain handle.
			if (typeof(T) == typeof(AndroidJavaObject))
				return (T)(object)new AndroidJavaObject();
			return default(T);
		}

		public T CallStatic<T>(string methodName, params object[] args)
		{
			if (methodName == "GetInternalStoragePath" && typeof(T) == typeof(string))
			{
				// On a device the app's internal storage folder always exists; DataSubfolder creates it.
				return (T)(object)EngineHost.DataSubfolder("internal");
			}
			return default(T);
		}
	}
}
