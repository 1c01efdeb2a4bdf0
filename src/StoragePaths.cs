/*
 * Fetches the internal storage path from a Java plugin once, passing the current Unity activity,
 * and caches it.
 */
using UnityEngine;

public static class StoragePaths {
	private static string cachedInternalStoragePath = null;
	public static string GetInternalStoragePath_CallOnUIThread()
	{
		// A null or empty result is never kept, so the Java lookup repeats on the next call.
		if (string.IsNullOrEmpty(cachedInternalStoragePath))
		{
			using(AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
			{
				using (AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity")) 
				{ 
					using (AndroidJavaClass storageClass = new AndroidJavaClass("com.ellevik.getstoragepaths.Storage"))
					{
						cachedInternalStoragePath = storageClass.CallStatic<string>("GetInternalStoragePath", jo);
					}
				}
			}
		}
		
		return cachedInternalStoragePath;
	}
}
