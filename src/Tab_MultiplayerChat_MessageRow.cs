/*
 * Fills one chat row with the author's flag and name, the message text and a relative posting
 * time.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Tab_MultiplayerChat_MessageRow : MonoBehaviour {
    public Image DriverFlag;
    public TextMeshProUGUI DriverName;
    public TextMeshProUGUI MessageText;
    public TextMeshProUGUI TimeLabel;
    public NationalityService NationalityService;
    private long messagePostedDateTicks;

    public void Populate(ChatMessage message) {
        // If the country code matches no nationality, the flag image is hidden and its sprite
        // cleared.
        var nationality = NationalityService.TryFindByCountryCode(message.author.Nationality);
        DriverFlag.enabled = nationality != null;
        DriverFlag.sprite = nationality == null ? null : nationality.FlagHires;

        DriverName.text = message.author.FullNameFormatted;
        MessageText.text = message.messageText;

        messagePostedDateTicks = message.postedDateTicks;
        UpdateTimeLabel();
    }

    private void UpdateTimeLabel() {
        TimeLabel.text = GetFriendlyTimeDescription(messagePostedDateTicks);
    }

    /// <summary>
    /// Under 30 seconds gives "Just now", then minutes under an hour, hours under 20 hours, days
    /// under a week, and weeks after that. Math.Round rounds halves to even, so 90 seconds gives
    /// 1.5, which becomes "2 minutes ago".
    /// </summary>
    private string GetFriendlyTimeDescription(long postedDateTicks) {
        // Both values are in milliseconds, as the thresholds below assume.
        long timeMillisAgo = NumericUtils.GetClientDateNowJavaScriptTicks() - postedDateTicks;

        if (timeMillisAgo < 30 * 1000) { // <30 seconds
            return "Just now"; 
        }

        if (timeMillisAgo < 3600 * 1000) { // <1 hour
            int minutes = (int) Math.Round(timeMillisAgo / (60 * 1000.0f));
            return minutes == 1 ? "1 minute ago" : minutes + " minutes ago";
        }

        if (timeMillisAgo < 20 * 3600 * 1000) { // <20 hours
            int hours = (int) Math.Round(timeMillisAgo / (3600 * 1000.0f));
            return hours == 1 ? "1 hour ago" : hours + " hours ago";
        }

        if (timeMillisAgo < 7 * 24 * 3600 * 1000) { // <1 week
            int days = (int) Math.Round(timeMillisAgo / (24 * 3600 * 1000.0f));
            return days == 1 ? "1 day ago" : days + " days ago";
        }

        int weeks = (int) Math.Round(timeMillisAgo / (7 * 24 * 3600 * 1000.0f));
        return weeks == 1 ? "1 week ago" : weeks + " weeks ago";
    }
}
