/// <summary>
/// Runs the season start. Before showing, it unlocks any outstanding tracks and prepares the season
/// overlay so that its races include a newly unlocked track. On show it either runs the unlock
/// overlay, whose callback stores the unlocked track code and shows this pane again, or opens the
/// season overlay as a modal. The stored code is consumed once.
/// </summary>
public class Pane_SinglePlayerSeasonStarting : MenuPaneBase
{
	public SinglePlayerSeasonStartingOverlay SinglePlayerSeasonStartingOverlay;

	public ReadyToUnlockTrackOverlay ReadyToUnlockTrackOverlay;

	private string recentlyUnlockedTrackSkuOrNull;

	public override IBackgroundTask BeforeShowAsync()
	{
		return ReadyToUnlockTrackOverlay.UnlockOutstandingTracksIfApplicable(delegate(string unlockedTrackSkuOrNull)
		{
			string ensureUsesTrackSkuOrNull = unlockedTrackSkuOrNull ?? recentlyUnlockedTrackSkuOrNull;
			recentlyUnlockedTrackSkuOrNull = null;
			return SinglePlayerSeasonStartingOverlay.PerformBeforeShowActions(ensureUsesTrackSkuOrNull);
		});
	}

	public override void OnShow()
	{
		if (ReadyToUnlockTrackOverlay.ShouldShow)
		{
			ReadyToUnlockTrackOverlay.Show(delegate(string unlockedTrackSkuOrNull)
			{
				recentlyUnlockedTrackSkuOrNull = unlockedTrackSkuOrNull;
				MenuManager.ShowPane(this);
			});
		}
		else
		{
			MenuManager.ShowModalOverlay(SinglePlayerSeasonStartingOverlay);
		}
	}
}
