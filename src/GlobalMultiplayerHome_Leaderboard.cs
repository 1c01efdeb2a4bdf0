/*
 * Fills one leaderboard panel on the global multiplayer home screen. Populate keeps the top-ranked
 * lines plus the player's line and the line just above it, builds one row per entry from the
 * template, and places a single separator where ranks jump. The details button passes the stored
 * leaderboard back to the callback given to Populate.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static GlobalMultiplayer;

public class GlobalMultiplayerHome_Leaderboard : MonoBehaviour {
    public GlobalMultiplayerHome_LeaderboardLine LineTemplate;
    public GameObject LineSeparator;

    public TextMeshProUGUI LeaderboardName;

    public Button ShowDetailsButton;

    private GlobalMultiplayerLeaderboard currentLeaderboard;
    private Action<GlobalMultiplayerLeaderboard, bool> onShowDetailsCallback;

    public void Populate(GlobalMultiplayerLeaderboard data, Action<GlobalMultiplayerLeaderboard, bool> onShowDetailsCallback, int maxLinesExcludingPlayer) {
        LineSeparator.transform.SetParent(null, false);  // for easier splicing later

        this.currentLeaderboard = data;
        this.LeaderboardName.text = data.name;
        this.onShowDetailsCallback = onShowDetailsCallback;
        // Example: with maxLinesExcludingPlayer 3 and the player ranked 48, the kept lines are 1
        // to 3, 47 and 48.
        var linesWithinMaxRank = data.lines
            .Where(line => (line.rank.HasValue && line.rank <= maxLinesExcludingPlayer) || line.isPlayer || line.addedBecauseImmediatelyAbovePlayer)
            .ToList();
        int? prevLineToShowRank = null;
        GlobalMultiplayerHome_LeaderboardLine showSeparatorAboveRow = null;
        CollectionUtils.MapCollectionToTemplateSiblings(linesWithinMaxRank, LineTemplate,
            (index, itemData, ui) => {
                ui.Populate(itemData, false);
                // A gap is a jump of more than one rank: after rank 3, rank 47 marks its row. Only
                // the last gap found gets the separator, and an unranked line resets the
                // comparison.
                if (prevLineToShowRank.HasValue && itemData.rank.HasValue && itemData.rank.Value > prevLineToShowRank.Value + 1)
                    showSeparatorAboveRow = ui;
                prevLineToShowRank = itemData.rank;
            });
        
        LineSeparator.transform.SetParent(LineTemplate.transform.parent, false);  // for easier splicing later
        if (showSeparatorAboveRow != null) {
            LineSeparator.SetActive(true);
            // Taking the marked row's sibling index pushes that row down one place, so the
            // separator sits directly above it.
            LineSeparator.transform.SetSiblingIndex(showSeparatorAboveRow.transform.GetSiblingIndex());
        } else
            LineSeparator.SetActive(false);
    }

    public void OnShowDetailsClicked() {
        onShowDetailsCallback(currentLeaderboard, false);
    }
}
