using System;

/// <summary>
/// Answers to a received friends-league invite. Both calls block on the network, so call them on a
/// background thread; the local invite status changes only after the server has answered.
/// </summary>
public static class Invite
{
	private const string AcceptUrlFormat = "/multiplayer/invites/accept/{0}";
	private const string RejectUrlFormat = "/multiplayer/invites/reject/{0}";

	/// <summary>
	/// Where an invite (or a leaderboard share) is sent.
	/// </summary>
	public enum InviteDestination
	{
		Email,
		FacebookFeed,
		NativeShare,
		PreviousCompetitors,
		SMS,
		Twitter,
	}

	/// <exception cref="System.InvalidOperationException">The league could not be joined.</exception>
	public static void AcceptInvite(string inviteGuid)
	{
		InviteAnswerResponse response = ApiRequest.MakeApiRequest<InviteAnswerRequest, InviteAnswerResponse>(ApiRequestMethod.POST, String.Format(AcceptUrlFormat, inviteGuid), new InviteAnswerRequest
		{
			inviteGuid = inviteGuid,
		});

		// An invite to a league already stored locally needs no join, only the new status.
		if (!GameDb.Instance.InviteIsForLeagueAlreadyInLocalDb(inviteGuid))
		{
			FriendsMultiplayer.JoinExistingLeague(response.leagueGuid);
		}
		GameDb.Instance.InviteSetStatus(inviteGuid, InviteReceived.InviteStatus.Accepted);
	}

	public static void RejectInvite(string inviteGuid)
	{
		ApiRequest.MakeApiRequestVoid(ApiRequestMethod.POST, String.Format(RejectUrlFormat, inviteGuid), new InviteAnswerRequest
		{
			inviteGuid = inviteGuid,
		});
		GameDb.Instance.InviteSetStatus(inviteGuid, InviteReceived.InviteStatus.Declined);
	}

	private class InviteAnswerRequest
	{
		public string inviteGuid;
	}

	private class InviteAnswerResponse
	{
		public string leagueGuid;
	}
}
