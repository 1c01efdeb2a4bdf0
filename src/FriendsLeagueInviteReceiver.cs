/*
 * Shows the league invites the player has received, one at a time, with previous and next buttons.
 * It gives the sender's name and flag, the league name and its track list. Show copies the invite
 * list, and every change of index or failed request calls Populate to rebuild the view. Accepting
 * or rejecting runs in the background, then raises InviteAcceptedOrRejected, records analytics and
 * closes the overlay. If the client doesn't know one of the league's tracks, a must-upgrade notice
 * is shown instead of the track list and buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class FriendsLeagueInviteReceiver : MenuPaneBase
{
	public Image SenderFlag;
	public TextMeshProUGUI SenderNameLabel;
	public TextMeshProUGUI LeagueNameLabel;
	public TrackPickerEntry TrackItemTemplate;

	public Button MovePrevButton;
	public Button MoveNextButton;
	public ScrollRect TracksScroller;
	public NationalityService NationalityService;

	public GameObject TrackList;
	public Button AcceptButton;
	public Button DeclineButton;
	public GameObject MustUpgradeNotice;

	public GameObject DeclineConfirmationOverlay;
	public Button DeclineConfirmationButton;

	public UnityEvent InviteAcceptedOrRejected;

	public NetworkUnavailableOverlay NetworkUnavailableOverlay;
	public NetworkProblemBar NetworkProblemBar;

	public RequestPushNotificationPermission RequestPushNotificationPermission;

	private int currentInviteIndex;
	private IList<InviteReceived> invites;

	/// <summary>
	/// Returns null instead of throwing when the list is unset or the index is out of range.
	/// </summary>
	private InviteReceived CurrentInvite
	{
		get
		{
			if (invites != null && currentInviteIndex >= 0 && currentInviteIndex < invites.Count)
			{
				return invites[currentInviteIndex];
			}
			return null;
		}
	}

	/// <summary>
	/// A null or empty list opens nothing; a copy is kept so changes to the caller's list don't
	/// affect navigation.
	/// </summary>
	public void Show(IList<InviteReceived> invites)
	{
		currentInviteIndex = 0;
		if (invites != null && invites.Count > 0)
		{
			this.invites = new List<InviteReceived>(invites);
			Populate();
			MenuManager.ShowModalOverlay(this);
		}
	}

	public override void OnShow()
	{
		StartCoroutine(AnimationUtils.FloatUpOverlay(GetComponent<RectTransform>()));
	}

	public void OnCloseClicked()
	{
		MenuManager.CloseModalOverlay();
	}

    /// <summary>
    /// Re-applies every button state on each call, which is what restores the view after a failed
    /// accept or decline.
    /// </summary>
    private void Populate()
    {
        if (CurrentInvite == null) throw new InvalidOperationException("Trying to populate while there are no invites");

        LeagueNameLabel.text = CurrentInvite.InfoFromJson.leagueInfo.leagueName;
        DeclineConfirmationOverlay.SetActive(false);

        var inviter = CurrentInvite.InfoFromJson.inviterOrNull;
        if (inviter != null)
        {
            var displayName = inviter.displayName;
            // Names longer than 15 characters keep their first 15 and gain an ellipsis, so a
            // 20-character name becomes 16 characters.
            if (displayName.Length > 15)
            {
                displayName = displayName.Substring(0, 15) + '…';
            }
            SenderNameLabel.text = displayName;
            
            // An unrecognized country code hides the flag instead of showing a stale sprite.
            Nationality nationality = NationalityService.TryFindByCountryCode(inviter.countryCode);
            if (nationality != null)
            {
                SenderFlag.gameObject.SetActive(true);
                SenderFlag.sprite = nationality.FlagHires;
            }
            else
            {
                SenderFlag.gameObject.SetActive(false);
            }
        }
        else
        {
            SenderNameLabel.text = "Somebody";
            SenderFlag.gameObject.SetActive(false);
        }

        // assertExists is false so unknown codes become null entries rather than failing.
        var trackInfos = CurrentInvite.InfoFromJson.leagueInfo.trackCodes.Select(trackCode => Tracks.Find(trackCode, assertExists: false)).ToList();
        if (!trackInfos.Any(x => x == null)) // any == null means that the client couldn't find a matching track, which means the player is out of date
        {
            MustUpgradeNotice.SetActive(false);
            TrackList.SetActive(true);
            AcceptButton.gameObject.SetActive(true);
            DeclineButton.gameObject.SetActive(true);
            AcceptButton.interactable = true;
            DeclineButton.interactable = true;

            CollectionUtils.MapCollectionToTemplateSiblings(trackInfos, TrackItemTemplate,
                (index, trackInfo, pickerEntry) =>
                {
                    // No click callback is passed, so these entries are display-only.
                    pickerEntry.PopulateWithoutUnlockInfo(trackInfo, null);
                });
            // The canvas layout is refreshed first so that resetting the scroll to the start uses
            // the new content size.
            Canvas.ForceUpdateCanvases();
            TracksScroller.horizontalNormalizedPosition = 0f;
        }
        else
        {
            TrackList.SetActive(false);
            AcceptButton.gameObject.SetActive(false);
            DeclineButton.gameObject.SetActive(false);
            MustUpgradeNotice.SetActive(true);
        }

        // Previous is shown only after the first invite, and next only before the last.
        MovePrevButton.gameObject.SetActive(currentInviteIndex > 0);
        MoveNextButton.gameObject.SetActive(currentInviteIndex < invites.Count - 1);
    }

    public void OnMovePrevClicked()
    {
        if (currentInviteIndex > 0)
        {
            currentInviteIndex--;
            Populate();
        }
    }

    public void OnMoveNextClicked()
    {
        if (invites != null && currentInviteIndex < invites.Count - 1)
        {
            currentInviteIndex++;
            Populate();
        }
    }

    public void OnAcceptClicked()
    {
        var invite = CurrentInvite;
        if (invite != null && this.NetworkUnavailableOverlay.EnsureConnectedOrShowDialog())
        {
            // Navigation and decline are hidden and accept is disabled while the request runs; the
            // error path restores them through Populate.
            MovePrevButton.gameObject.SetActive(false);
            MoveNextButton.gameObject.SetActive(false);
            DeclineButton.gameObject.SetActive(false);
            AcceptButton.interactable = false;

            BackgroundWorker.Instance.ExecuteBackgroundTask(() => 
                {
                    // Accepting and loading the driver run together, so a failure in either goes
                    // to the error handler.
                    Invite.AcceptInvite(invite.InviteGuid);
                    return GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
                },
                (playerDriver) =>
                {
                    RequestPushNotificationPermission.ShowIfApplicable(
                        "Do you want to be notified when friends race or message you?", () =>
                    {
                        this.InviteAcceptedOrRejected.Invoke();
                        AnalyticsService.RecordInviteResponse(playerDriver.DriverGuid, true);
                        this.OnCloseClicked();
                        GameServiceUtil.UnlockAchievement(AchievementType.FriendsLeagueJoined);
                    });
                },
                (ex) =>
                {
                    Debug.LogException(ex);
                    NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
                    Populate();
                }, ExitEvent);
        }
    }

    public void OnDeclineClicked()
    {
        DeclineConfirmationOverlay.SetActive(true);
        StartCoroutine(AnimationUtils.ExpandFlyout(DeclineConfirmationOverlay.GetComponent<RectTransform>()));
    }

    /// <summary>
    /// Clicking anywhere dismisses an open decline confirmation.
    /// </summary>
    public void OnClickedAnywhere()
    {
        if (DeclineConfirmationOverlay.activeSelf == true)
        {
            DeclineConfirmationOverlay.SetActive(false);
        }
    }

    public void OnConfirmDeclineClicked()
    {
        var invite = CurrentInvite;
        if (invite != null && this.NetworkUnavailableOverlay.EnsureConnectedOrShowDialog())
        {
            DeclineConfirmationOverlay.SetActive(false);
            MovePrevButton.gameObject.SetActive(false);
            MoveNextButton.gameObject.SetActive(false);
            AcceptButton.gameObject.SetActive(false);
            DeclineButton.interactable = false;

            BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
                {
                    Invite.RejectInvite(invite.InviteGuid);
                    return GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
                },
                (playerDriver) =>
                {
                    this.InviteAcceptedOrRejected.Invoke();
                    this.OnCloseClicked();
                    AnalyticsService.RecordInviteResponse(playerDriver.DriverGuid, false);
                },
                (ex) =>
                {
                    Debug.LogException(ex);
                    NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
                    Populate();
                }, ExitEvent);
        }
    }
}
