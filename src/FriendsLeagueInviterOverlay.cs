using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Invites more players to an existing friends league, through the shared invite controls. What
/// was sent is recorded for analytics when the overlay closes.
/// </summary>
public class FriendsLeagueInviterOverlay : MenuPaneBase
{
	public FriendsLeagueInviteControls InviteControls;

	private string leagueGuid;

	public void Show(string leagueGuid)
	{
		this.leagueGuid = leagueGuid;
		MenuManager.ShowModalOverlay(this);
		InviteControls.Populate(this, leagueGuid);
	}

	public override void OnShow()
	{
		StartCoroutine(AnimationUtils.FloatUpOverlay(GetComponent<RectTransform>()));
	}

	public void OnCloseClicked()
	{
		MenuManager.CloseModalOverlay();
	}

	protected override void OnExitWillOccur()
	{
		// Copied now: the controls start counting afresh when next populated, maybe before the
		// player driver has loaded.
		var invitesSent = new Dictionary<Invite.InviteDestination, int>(InviteControls.InvitesSentSinceShow);
		var exitedLeagueGuid = leagueGuid;
		BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.LoadPlayerDriver(),
			playerDriver =>
			{
				AnalyticsService.RecordExitedFriendsLeagueInviteAdditionalPlayers(playerDriver.DriverGuid, exitedLeagueGuid, invitesSent);
			});
	}
}
