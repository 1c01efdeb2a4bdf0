using UnityEngine;

/// <summary>
/// Allows globally accessing a user/device-specific identifier, which is
/// generated the first time the method is called.
///
/// It is stored in UnityPrefs as AndroidDeviceUniqueId.
/// </summary>
public static class DeviceUniqueId
{
    /// <summary>
    /// Generates and stores the value if it does not yet exist.
    /// When generating a new value, it must be called on the UI thread.
    /// When fetching an existing value, no thread requirements.
    /// </summary>
    /// <returns></returns>
    public static string Get_CallOnUIThread()
    {
        var result = UnityPrefs.AndroidDeviceUniqueId;
        if (string.IsNullOrEmpty(result))
        {
            // Generated once, then persisted and reused. The "droid-" prefix is added on every
            // platform.
            result = UnityPrefs.AndroidDeviceUniqueId =  "droid-" + GuidUtils.NewStrongGuid().ToString("D");
        }
        return result;
    }
}
