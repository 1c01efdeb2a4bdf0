/*
 * Menu pane that settles any pending track unlocks before showing the league-starting overlay.
 * BeforeShowAsync resets the overlay's exit event, runs the unlock step, and then starts the
 * overlay's sync. That sync forces a new league if a track was unlocked either during this step or
 * through the unlock overlay in OnShow. OnShow opens that unlock overlay first when it is needed;
 * its callback records the unlocked SKU and shows this pane again, which repeats BeforeShowAsync.
 */
using UnityEngine;

public class Pane_GlobalMultiplayerLevelStarting : MenuPaneBase
{
    public GlobalMultiplayerLevelStartingOverlay GlobalMultiplayerLevelStartingOverlay;
    public ReadyToUnlockTrackOverlay ReadyToUnlockTrackOverlay;

    private string recentlyUnlockedTrackSkuOrNull;

    public override IBackgroundTask BeforeShowAsync()
    {
        GlobalMultiplayerLevelStartingOverlay.ResetExitMenuEvent();

        return ReadyToUnlockTrackOverlay.UnlockOutstandingTracksIfApplicable(
            justUnlockedTrackSkuOrNull =>
            {
                var mustRecreateLeague = justUnlockedTrackSkuOrNull != null || recentlyUnlockedTrackSkuOrNull != null;
                // Cleared once it has been used, so a single unlock forces only one league
                // rebuild.
                this.recentlyUnlockedTrackSkuOrNull = null;
                return GlobalMultiplayerLevelStartingOverlay.BeginSyncingAndPopulatingUI(forceRecreateNewLeague: mustRecreateLeague);
            });
    }

    public override void OnShow()
    {
        if (ReadyToUnlockTrackOverlay.ShouldShow)
        {
            ReadyToUnlockTrackOverlay.Show(recentlyUnlockedTrackSkuOrNull =>
            {
                this.recentlyUnlockedTrackSkuOrNull = recentlyUnlockedTrackSkuOrNull;
                MenuManager.ShowPane(this);
            });
        }
        else
        {
            // Reached only when no unlock is waiting, so the league overlay is opened directly as
            // a modal.
            MenuManager.ShowModalOverlay(GlobalMultiplayerLevelStartingOverlay);
        }
    }
}
