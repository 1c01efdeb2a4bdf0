using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Invites people to one friends league: by sharing an invite code and link (email and SMS through
/// the device's mail and message apps, Twitter and the share sheet through the share plugin,
/// Facebook through its feed), or by inviting drivers met in the player's other friends leagues. Shared by the league creator and the invite-more-players overlay, which read the
/// invites sent since Populate for analytics.
/// </summary>
public class FriendsLeagueInviteControls : MonoBehaviour
{
	private const string CreateInviteUrl = "/multiplayer/invites/create";
	private const string SendInvitesUrl = "/multiplayer/invites/send";
	private const int MaxPreviousCompetitors = 20;
	private const string InviteSubjectFormat = "Join my racing league \"{0}\"";
	private const string InviteMessageFormat = "Race me in my league \"{0}\"! Get the game and enter invite code {1}, or open {2}";

	public Button EmailButton;
	public Button SMSButton;
	public Button TwitterButton;
	public Button FacebookButton;
	public Button NativeShareButton;
	public GameObject PreviousCompetitorsContainer;
	/// <summary>
	/// First child of its container; each copy is one previous competitor, labelled with their name.
	/// </summary>
	public Button PreviousCompetitorTemplate;
	public Button InviteAllPreviousCompetitorsButton;
	public OperationCompletedBar OperationCompletedBar;
	public NetworkProblemBar NetworkProblemBar;

	private readonly Dictionary<Invite.InviteDestination, int> invitesSentSinceShow = new Dictionary<Invite.InviteDestination, int>();
	private readonly Dictionary<Button, Driver> competitorsByRow = new Dictionary<Button, Driver>();
	private MenuPaneBase owner;
	private string leagueName;

	public string DisplayedLeagueGuid { get; private set; }

	public IDictionary<Invite.InviteDestination, int> InvitesSentSinceShow { get { return invitesSentSinceShow; } }

	void Awake()
	{
		EmailButton.onClick.AddListener(() => OnShareClicked(Invite.InviteDestination.Email));
		SMSButton.onClick.AddListener(() => OnShareClicked(Invite.InviteDestination.SMS));
		TwitterButton.onClick.AddListener(() => OnShareClicked(Invite.InviteDestination.Twitter));
		FacebookButton.onClick.AddListener(() => OnShareClicked(Invite.InviteDestination.FacebookFeed));
		NativeShareButton.onClick.AddListener(() => OnShareClicked(Invite.InviteDestination.NativeShare));
		InviteAllPreviousCompetitorsButton.onClick.AddListener(OnInviteAllPreviousCompetitorsClicked);
	}

	/// <summary>
	/// Starts afresh for the given league: no invites counted, and the previous competitors not yet
	/// in it loaded in the background. The owner's exit discards answers that come back too late.
	/// </summary>
	public void Populate(MenuPaneBase owner, string leagueGuid)
	{
		this.owner = owner;
		DisplayedLeagueGuid = leagueGuid;
		invitesSentSinceShow.Clear();
		SetShareButtonsInteractable(true);
		PreviousCompetitorsContainer.SetActive(false);

		BackgroundWorker.Instance.ExecuteBackgroundTask(() => new
		{
			leagueName = GameDb.Instance.LoadFriendsLeagueSummary(leagueGuid).LeagueName,
			candidates = GameDb.Instance.GetInvitationCandidatesForFriendsLeague(leagueGuid, MaxPreviousCompetitors),
		},
		data =>
		{
			leagueName = data.leagueName;
			PreviousCompetitorsContainer.SetActive(data.candidates.Count > 0);
			CollectionUtils.MapCollectionToTemplateSiblings(data.candidates, PreviousCompetitorTemplate, PopulateCompetitorRow);
			InviteAllPreviousCompetitorsButton.interactable = data.candidates.Count > 0;
		}, null, owner.ExitEvent);
	}

	private void PopulateCompetitorRow(int index, Driver driver, Button row)
	{
		row.GetComponentInChildren<TextMeshProUGUI>().text = driver.FullNameFormatted;
		row.interactable = true;
		if (!competitorsByRow.ContainsKey(row))
			row.onClick.AddListener(() => InvitePreviousCompetitors(new List<Button> { row }));
		competitorsByRow[row] = driver;
	}

	private void OnInviteAllPreviousCompetitorsClicked()
	{
		var rows = new List<Button>();
		foreach (var row in competitorsByRow.Keys)
		{
			if (row != null && row.gameObject.activeSelf && row.interactable)
				rows.Add(row);
		}
		if (rows.Count > 0)
			InvitePreviousCompetitors(rows);
	}

	private void InvitePreviousCompetitors(List<Button> rows)
	{
		if (!owner.MenuManager.NetworkUnavailableOverlay.EnsureConnectedOrShowDialog())
			return;

		var request = new SendInvitesRequest { leagueGuid = DisplayedLeagueGuid, recipientDriverGuids = new string[rows.Count] };
		for (int i = 0; i < rows.Count; i++)
		{
			request.recipientDriverGuids[i] = competitorsByRow[rows[i]].DriverGuid;
			rows[i].interactable = false;
		}
		InviteAllPreviousCompetitorsButton.interactable = false;

		BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
		{
			ApiRequest.MakeApiRequestVoid(ApiRequestMethod.POST, SendInvitesUrl, request);
		},
		() =>
		{
			CountInvites(Invite.InviteDestination.PreviousCompetitors, rows.Count);
			OperationCompletedBar.Show(rows.Count == 1 ? OperationCompletedBar.Reason.InvitationSentSingular : OperationCompletedBar.Reason.InvitationSentPlural);
			InviteAllPreviousCompetitorsButton.interactable = true;
		},
		ex =>
		{
			Debug.LogException(ex);
			foreach (var row in rows)
				row.interactable = true;
			InviteAllPreviousCompetitorsButton.interactable = true;
			NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
		}, owner.ExitEvent);
	}

	/// <summary>
	/// Each share gets its own invite code from the server, then hands a message with the code and
	/// the invite link to the chosen destination.
	/// </summary>
	private void OnShareClicked(Invite.InviteDestination destination)
	{
		if (!owner.MenuManager.NetworkUnavailableOverlay.EnsureConnectedOrShowDialog())
			return;

		SetShareButtonsInteractable(false);
		var request = new CreateInviteRequest { leagueGuid = DisplayedLeagueGuid, destination = destination.ToString() };
		BackgroundWorker.Instance.ExecuteBackgroundTask(
			() => ApiRequest.MakeApiRequest<CreateInviteRequest, CreateInviteResponse>(ApiRequestMethod.POST, CreateInviteUrl, request),
			invite =>
			{
				SetShareButtonsInteractable(true);
				ShareInvite(destination, invite);
			},
			ex =>
			{
				Debug.LogException(ex);
				SetShareButtonsInteractable(true);
				NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
			}, owner.ExitEvent);
	}

	private void ShareInvite(Invite.InviteDestination destination, CreateInviteResponse invite)
	{
		var subject = string.Format(InviteSubjectFormat, leagueName);
		var message = string.Format(InviteMessageFormat, leagueName, invite.inviteShortCode, invite.linkUrl);
		switch (destination)
		{
			case Invite.InviteDestination.Email:
				Application.OpenURL("mailto:?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(message));
				break;
			case Invite.InviteDestination.SMS:
				Application.OpenURL("sms:?body=" + Uri.EscapeDataString(message));
				break;
			case Invite.InviteDestination.Twitter:
				UM_ShareUtility.TwitterShare(message, null);
				break;
			case Invite.InviteDestination.NativeShare:
				UM_ShareUtility.ShareMedia(subject, message, null);
				break;
			case Invite.InviteDestination.FacebookFeed:
				// Only a post that went out counts as an invite.
				FacebookPoster.PostToFeed(invite.linkUrl, subject, invite.inviteShortCode, message, null, result =>
				{
					if (result.didSend)
						CountInvites(destination, 1);
					else if (!string.IsNullOrEmpty(result.error))
						NetworkProblemBar.Show(NetworkProblemBar.Reason.FacebookError);
				});
				return;
		}
		CountInvites(destination, 1);
	}

	private void CountInvites(Invite.InviteDestination destination, int count)
	{
		int sentSoFar;
		invitesSentSinceShow.TryGetValue(destination, out sentSoFar);
		invitesSentSinceShow[destination] = sentSoFar + count;
	}

	private void SetShareButtonsInteractable(bool interactable)
	{
		EmailButton.interactable = interactable;
		SMSButton.interactable = interactable;
		TwitterButton.interactable = interactable;
		FacebookButton.interactable = interactable;
		NativeShareButton.interactable = interactable;
	}

	private class CreateInviteRequest
	{
		public string leagueGuid;
		public string destination;
	}

	private class CreateInviteResponse
	{
		public string inviteShortCode;
		public string linkUrl;
	}

	private class SendInvitesRequest
	{
		public string leagueGuid;
		public string[] recipientDriverGuids;
	}
}
