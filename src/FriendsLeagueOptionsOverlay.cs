using UnityEngine;

/// <summary>
/// Options for one friends league: edit the player's driver, or invite more players.
/// </summary>
public class FriendsLeagueOptionsOverlay : MenuPaneBase
{
	public Pane_NameEntry NameEntryPane;
	public FriendsLeagueInviterOverlay FriendsLeagueInviterOverlay;

	private string leagueGuid;

	public void Show(string leagueGuid)
	{
		this.leagueGuid = leagueGuid;
		MenuManager.ShowModalOverlay(this);
	}

	public override void OnShow()
	{
		// Starts transparent so the fade-in runs from zero on every show.
		CanvasGroup.alpha = 0;
		StartCoroutine(AnimationUtils.CrossfadeAlpha(CanvasGroup, 1, 0.15f));
		StartCoroutine(AnimationUtils.ExpandFlyout(GetComponent<RectTransform>()));
	}

	public void OnEditDriverClicked()
	{
		// Closed before switching panes so the overlay doesn't stay over the name entry pane. The
		// league table shows the same league again when it returns.
		MenuManager.CloseModalOverlay();
		NameEntryPane.ShowThenReturnToPane(MenuManager.Panes.Pane_MultiplayerFriendsLeagueTable, MenuManager.Panes.Pane_MultiplayerFriendsLeagueTable);
	}

	public void OnInviteMorePlayersClicked()
	{
		// Closed first so the inviter opens as the only modal overlay.
		MenuManager.CloseModalOverlay();
		FriendsLeagueInviterOverlay.Show(leagueGuid);
	}
}
