using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(MenuPaneBase))]
public class PollForInvites : MonoBehaviour
{
    /// <summary>
    /// Only brings the next poll forward to within 2 seconds; a poll already due sooner is left
    /// alone.
    /// </summary>
    public static void PollSoon()
    {
        nextPollAtUnscaledTime = Mathf.Min(nextPollAtUnscaledTime, Time.unscaledTime + 2f);
    }

    /// <summary>
    /// 4 to 16 letters, digits, hyphens or underscores, covering the whole string.
    /// </summary>
    public static Regex validInviteShortCodeRegex = new Regex(@"\A[a-zA-Z0-9\-_]{4,16}\Z");

    const float MinSecondsBetweenPolls = 10f;
    public UnityEvent ReceivedNewInvites;

    MenuPaneBase menuPane;
    /// <summary>
    /// Static, so the schedule is shared by every instance and by PollSoon.
    /// </summary>
    static float nextPollAtUnscaledTime = 0f;

    void Start()
    {
        menuPane = GetComponent<MenuPaneBase>();
    }

    void OnEnable()
    {
        // Poll soon
        PollSoon();
    }

    void Update()
    {
        string inviteShortCode = DeepLinkingService.GetAndClearLatestReceivedInviteShortCode();
        if (inviteShortCode != null)
        {
            handleReceivedInviteShortCode(inviteShortCode);
        }

        if (Time.unscaledTime > nextPollAtUnscaledTime)
        {
            // Guard against multiple requests
            nextPollAtUnscaledTime = float.MaxValue;

            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                // With no network, retries in 3 seconds without making a request.
                nextPollAtUnscaledTime = Time.unscaledTime + 3f;
                return;
            }

            BackgroundWorker.Instance.ExecuteBackgroundTask(
                () =>
                {
                    return (GameDb.Instance.DatabaseExists() && GameDb.Instance.InviteMayBeReceived())
                        ? new
                        {
                            secondsUntilNextPoll = IssuePollRequest_CallOnBackgroundThread(out var receivedCount),
                            receivedCount = receivedCount,
                        } : null;
                },
                data =>
                {
                    if (data != null)
                    {
                        // The server's delay is honoured but never below 10 seconds.
                        nextPollAtUnscaledTime = Time.unscaledTime + Mathf.Max(MinSecondsBetweenPolls, data.secondsUntilNextPoll);

                        if (data.receivedCount > 0)
                        {
                            ReceivedNewInvites.Invoke();
                        }
                    }
                    else
                    {
                        // Don't request again until something else triggers polling
                    }
                },
                ex =>
                {
                    Debug.LogException(ex);
                    nextPollAtUnscaledTime = Time.unscaledTime + 30f;
                },
                menuPane.ExitEvent);
        }
    }

    float IssuePollRequest_CallOnBackgroundThread(out int receivedCount)
    {
        // First upload whatever codes we have for the server to resolve, to minimise wasted requests
        int maxReceivedSequence = GameDb.Instance.InviteGetMaxReceivedSequenceNumber();
        // At most 20 stored codes are sent per poll.
        IList<string> unresolvedReceivedCodes = GameDb.Instance.InviteGetUnfetchedShortCodes(20);
        return Sync.InboundInvites(maxReceivedSequence, unresolvedReceivedCodes.ToArray(), out receivedCount);
    }

    static void handleReceivedInviteShortCode(string inviteShortCode)
    {
        // Trim because it appears there are some cases where the short code is received with spaces around it
        if (inviteShortCode != null)
        {
            inviteShortCode = inviteShortCode.Trim();
        }

        // Server already validates this; only do the simple client-side check to avoid wasted network requests
        if (!string.IsNullOrEmpty(inviteShortCode) && validInviteShortCodeRegex.IsMatch(inviteShortCode))
        {
            // Store it locally ASAP so we don't lose it in case e.g. the player has a cellular connection to slow to do the necessary network requests right now
            BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
            {
                GameDb.Instance.InviteStoreReceivedShortCode(inviteShortCode);
            }, () => {
                // Upload it ASAP so the player can get their reward in case they just want to play the game
                nextPollAtUnscaledTime = 0f;
            }, null, null);
        }
    }
}
