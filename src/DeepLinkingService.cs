using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Provides support for Deep Linking / App Linking / Universal Linking
/// which can be used to provide app referrals or campaign acquisition attribution.
/// </summary>
public static class DeepLinkingService
{
    public static void Connect_CallFromStart()
    {
        Branch.initSession(OnBranchSessionStarted);
    }

    /// <summary>
    /// Assumes we're always on the UI thread.
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="error"></param>
    private static void OnBranchSessionStarted(Dictionary<string, object> parameters, string error)
    {
        // The error is logged, but any parameters that arrived are still processed.
        if (!string.IsNullOrEmpty(error))
        {
            Debug.LogError("Error starting Branch session: " + error);
        }
        if (parameters != null)
        {
            // Could add more parameters from what we get in the link. Works like assoc array.
            var referrer = parameters.ContainsKey("referrer") ? parameters["referrer"] as string : null;
            if (parameters.ContainsKey("invite"))
            {
                var inviteShortCode = parameters["invite"] as string;
                latestReceivedInviteShortCode = inviteShortCode;
                if (string.IsNullOrEmpty(referrer))
                {
                   // An invite without an explicit referrer is attributed as "invite:" plus its
                   // code.
                   referrer = "invite:" + inviteShortCode;
                }
            }
            if (!string.IsNullOrEmpty(referrer))
            {
                AcquisitionTracking.OnReceivedDeepLinkingReferrer_CallOnUIThread(referrer);
            }
        }
    }

    private static string latestReceivedInviteShortCode;

    /// <summary>
    /// Returns the latest invite short code, a single-threaded app global.
    /// Clears the value so again will return null until the next invite is received.
    /// 
    /// Invites are kept in memory until retrieved and used.
    /// </summary>
    /// <returns></returns>
    public static string GetAndClearLatestReceivedInviteShortCode()
    {
        // An empty code is treated like none. Each code is handed out at most once.
        if (string.IsNullOrEmpty(latestReceivedInviteShortCode))
        {
            return null;
        }
        var to_return = latestReceivedInviteShortCode;
        latestReceivedInviteShortCode = null;
        return to_return;
    }
}
