/*
 * Fills one row of the friends-league list from a league summary and the player's rank info, which
 * may be null. It keeps the league guid so Pane_MultiplayerHome can find and refresh this row
 * later. A click first records the league as opened in a background task, and only then shows the
 * league table pane for that guid.
 */
using TMPro;
using UnityEngine;

public class FriendsLeagueSummaryItem : MonoBehaviour
{
    /// <summary>
    /// Shows completed races over total races, with the total in smaller text; for example, 3 and
    /// 10 give "3&lt;size=10&gt;/10&lt;/size&gt;".
    /// </summary>
    private const string RaceCountTextFormat = "{0}<size=10>/{1}</size>";
    private const string NoValue = "—";
    
    public Pane_MultiplayerFriendsLeagueTable MultiplayerFriendsLeagueTablePane;
    public TextMeshProUGUI LeagueName;
    public TextMeshProUGUI PlayerRankText;
    public TextMeshProUGUI RaceCountText;
    public TextMeshProUGUI CompetitorsText;
    public GameObject News;
    public TextMeshProUGUI NewsText;
    public GameObject Badge;
    public TextMeshProUGUI BadgeText;

    [HideInInspector]
    public string LeagueGuid;

    public void Populate(FriendsLeaguesSummary summaryData, PlayerRankInfo playerRankInfo)
    {
        this.LeagueGuid = summaryData.LeagueGuid;

        this.LeagueName.text = summaryData.LeagueName;
        this.RaceCountText.text = string.Format(RaceCountTextFormat, summaryData.PlayerNumRacesCompleted, summaryData.TotalRaces);

        if (playerRankInfo != null)
        {
            this.CompetitorsText.text = playerRankInfo.GetDriverNamesListRichText();
            this.PlayerRankText.text = playerRankInfo.PlayerRankText;
        }
        else
        {
            this.CompetitorsText.text = string.Empty;
            this.PlayerRankText.text = NoValue;
        }

        // The unread count is the server's highest sequence number minus the highest fetched, e.g.
        // 57 − 50 = 7. It is clamped at zero so a fetched value ahead of the server hides the
        // badge.
        var numUnreadMessages = System.Math.Max(0, summaryData.ServerMaxChatMessageSeqNum - summaryData.MaxChatMessageSeqNumFetched);
        if (numUnreadMessages > 0)
        {
            this.Badge.SetActive(true);
            // At 100 or more unread, the badge stays visible but shows no number.
            this.BadgeText.text = numUnreadMessages < 100 ? numUnreadMessages.ToString() : string.Empty;
        }
        else
        {
            this.Badge.SetActive(false);
        }

        // For now we're not ready to show a News item (which would instead show the leading player).
        this.News.SetActive(false);
    }

    public void OnShowLeagueClicked()
    {
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                GameDb.Instance.MarkFriendsLeagueAsOpenedNow(this.LeagueGuid);
            },
            () =>
            {
                this.MultiplayerFriendsLeagueTablePane.Show(this.LeagueGuid);
            });
    }
}
