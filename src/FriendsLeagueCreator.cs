/*
 * Runs the friends-league creation overlay, where the player picks a league name, a lap count and
 * up to MaxSelectedTracks tracks, then submits through the background worker. Show resets all of
 * that state each time before opening the modal overlay. A successful create slides the creation
 * controls away and shows the invite controls for the new league. CanExitNow then decides how
 * leaving ends: asking for push permission after invites, confirming a discard otherwise, or
 * allowing exit straight away. Each of these paths records analytics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class FriendsLeagueCreator : MenuPaneBase
{
	/// <summary>
	/// Inclusive bounds for currentLapCount, which OnChangeLapCountClicked clamps to; for example 5
	/// + 1 stays 5.
	/// </summary>
	private const int MinLaps = 1;
	private const int MaxLaps = 5;
	private const int DefaultLapCount = 3;

	private const string TrackPickerLabelPluralTextFormat = "Choose up to <size=16>{0}</size> tracks";
	private const string TrackPickerLabelSingularTextFormat = "Choose up to <size=16>{0}</size> track";
	private const string TrackPickerLabelZeroTextFormat = "OK, no more!";

	/// <summary>
	/// Cap on selected tracks; the caption counts down from it and older selections are evicted
	/// past it.
	/// </summary>
	public int MaxSelectedTracks = 5;

	// Creation controls
	public InputField LeagueNameField;
	public TextMeshProUGUI LapCountLabel;
	public TextMeshProUGUI LapCountLapTextLabel;
	public Button CreateButton;
	public NetworkProblemBar NetworkProblemBar;

	public Transform TrackPickerItemsContainer;
	public TextMeshProUGUI TrackPickerCaption;

	public UnityEvent OnCreateSuccess;

    public RectTransform CreationControls;

	// Invite controls
	public RectTransform InviteControls;
	public Image InviteControlsBackground;
	public FriendsLeagueInviteControls InviteControlsPrefab;
	public DiscardFriendsLeagueConfirmationPrompt DiscardFriendsLeagueConfirmationPrompt;

	public RequestPushNotificationPermission RequestPushNotificationPermission;

	/// <summary>
	/// Kept in selection order, oldest first, so the eviction in OnTrackSelected removes the
	/// earliest pick.
	/// </summary>
	private List<TrackPickerEntry> selectedTrackPickerEntries = new List<TrackPickerEntry>();

	private int currentLapCount;
	private bool hasPopulatedTrackPicker;

	// Tracks that were added to the player's garage as a result of unlocking them
	// in this overlay screen. You should gain achievements for such tracks exactly as
	// if you'd navigated over to the track garage.
	private Action<TrackInfo> onTrackUnlockedCallback;

	/// <summary>
	/// Resets every creation field each time it is called, so nothing from an earlier league
	/// carries over.
	/// </summary>
	public void Show(Dictionary<string, TrackInfo> unlockedTracksBySku, Action<TrackInfo> onTrackUnlockedCallback)
	{
		this.onTrackUnlockedCallback = onTrackUnlockedCallback;
		EnsureTrackPickerPopulated(unlockedTracksBySku);

		currentLapCount = DefaultLapCount;
		LeagueNameField.text = LeagueNameMaker.MakeRandomLeagueName(LeagueNameField.characterLimit);
		ClearSelectedTracks();
		UpdateTrackPickerCaption();
		// A delta of 0 only refreshes both lap labels with the default of 3.
		OnChangeLapCountClicked(0);

		CreateButton.interactable = true;

        CreationControls.gameObject.SetActive(true);
        CreationControls.anchoredPosition = Vector2.zero;
        CreationControls.GetComponent<CanvasGroup>().alpha = 1;
        CreationControls.GetComponent<CanvasGroup>().blocksRaycasts = true;

		// Invite controls start hidden and their offset is reset, because MoveToInvitesView slides
		// them in from a relative position.
		InviteControls.gameObject.SetActive(false);
		InviteControlsBackground.gameObject.SetActive(false);
		InviteControls.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;

		MenuManager.ShowModalOverlay(this);
	}

	public override void OnShow()
	{
		StartCoroutine(AnimationUtils.FloatUpOverlay(GetComponent<RectTransform>()));
	}

	/// <summary>
	/// The second label switches wording at exactly one lap, so 1 shows "Lap" and 2 to 5 show
	/// "Laps".
	/// </summary>
	public void OnChangeLapCountClicked(int delta)
	{
		currentLapCount = Mathf.Clamp(currentLapCount + delta, MinLaps, MaxLaps);
		LapCountLabel.text = currentLapCount.ToString();
		LapCountLapTextLabel.text = (currentLapCount == 1 ? "Lap" : "Laps");
	}

	// "Create" clicked, do the action
	public void OnCreateClicked()
	{
		var leagueName = LeagueNameField.text;
		// An empty name focuses the field and wobbles it instead of submitting.
		if (string.IsNullOrEmpty(leagueName))
		{
			// DID NOT PASS VALIDATION: No name!
			LeagueNameField.Select();
			StartCoroutine(AnimationUtils.ValidationWobble(LeagueNameField.GetComponent<RectTransform>()));
			return;
		}

		var trackCodes = selectedTrackPickerEntries.Select(x => x.TrackInfo.TrackCode).ToArray();
		if (selectedTrackPickerEntries.Count < 1)
		{
			// DID NOT PASS VALIDATION: No tracks selected!
			StartCoroutine(AnimationUtils.ValidationWobble(TrackPickerCaption.GetComponent<RectTransform>()));
			return;
		}

		NetworkProblemBar.Hide();
		// Nothing is sent unless a connection is confirmed; the button is disabled so the request
		// can't be sent twice.
		if (MenuManager.NetworkUnavailableOverlay.EnsureConnectedOrShowDialog())
		{
			// PASSED VALIDATION: Create the league!
			CreateButton.interactable = false;
			BackgroundWorker.Instance.ExecuteBackgroundTask(
				() => FriendsMultiplayer.CreateNewLeague(leagueName, currentLapCount, trackCodes),
				(newLeagueGuid) =>
				{
					MoveToInvitesView(newLeagueGuid);
				},
				(ex) =>
				{
					// On failure the button is re-enabled and the problem bar is shown, so the
					// player can retry.
					Debug.LogException(ex);
					CreateButton.interactable = true;
					NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
				}, ExitEvent);
		}
	}
              
	private void EnsureTrackPickerPopulated(Dictionary<string, TrackInfo> unlockedTracksBySku)
	{
		// The container's first child is used as the template entry for every track in picker
		// order.
		var template = TrackPickerItemsContainer.transform.GetChild(0).GetComponent<TrackPickerEntry>();
		CollectionUtils.MapCollectionToTemplateSiblings(Tracks.AllTracksInPickerOrder, template, (index, trackInfo, pickerEntry) =>
        {
            pickerEntry.PopulateWithUnlockInfo(unlockedTracksBySku, trackInfo, OnTrackSelected);
            pickerEntry.ToggleHighlight(false);
        });	
		UpdateTrackPickerCaption();
	}

	private void ClearSelectedTracks()
	{
		foreach (var entry in selectedTrackPickerEntries)
		{
			entry.ToggleHighlight(false);
		}
		selectedTrackPickerEntries.Clear();
	}

	/// <summary>
	/// Clicking a selected entry deselects it. A newly unlocked track is first reported through the
	/// callback, whether or not it ends up selected.
	/// </summary>
	private void OnTrackSelected(TrackPickerEntry pickerEntry, bool wasJustUnlocked)
	{
		if (wasJustUnlocked)
		{
			onTrackUnlockedCallback(pickerEntry.TrackInfo);
		}

		var alreadySelected = selectedTrackPickerEntries.Contains(pickerEntry);
		if (alreadySelected)
		{
			pickerEntry.ToggleHighlight(false);
			selectedTrackPickerEntries.Remove(pickerEntry);
		}
		else
		{
			pickerEntry.ToggleHighlight(true);
			selectedTrackPickerEntries.Add(pickerEntry);
			// With a max of 5, picking a sixth track drops the first pick and clears its
			// highlight.
			while (selectedTrackPickerEntries.Count > MaxSelectedTracks)
			{
				var nextToRemove = selectedTrackPickerEntries[0];
				selectedTrackPickerEntries.RemoveAt(0);
				nextToRemove.ToggleHighlight(false);
			}
		}
		UpdateTrackPickerCaption();
	}

	private void UpdateTrackPickerCaption()
	{
		var remainingSelections = MaxSelectedTracks - selectedTrackPickerEntries.Count;
		// With 5 allowed, 3 picked gives "up to 2 tracks", 4 picked gives the singular text, and 5
		// picked gives the zero text, which ignores the number.
		var format = remainingSelections > 1 ? TrackPickerLabelPluralTextFormat : 
			remainingSelections > 0 ? TrackPickerLabelSingularTextFormat :
				TrackPickerLabelZeroTextFormat;
		TrackPickerCaption.text = string.Format(format, remainingSelections);
	}

	private void MoveToInvitesView(string newLeagueGuid)
	{
		// The creation controls slide 150 units left while the invite controls come in from the
		// opposite offset.
		var relativeMovementToHide = new Vector2(-150, 0);
		InviteControlsPrefab.Populate(this, newLeagueGuid);

		StartCoroutine(AnimationUtils.SlideToOffsetAndHide(CreationControls,
			relativeMovementToHide, 0.65f, new AnimationUtils.Tweening(AnimationUtils.easeInOutQuart)));

		StartCoroutine(AnimationUtils.SlideFromOffsetAndShow(InviteControls.GetComponent<RectTransform>(),
			-relativeMovementToHide, 0.65f, new AnimationUtils.Tweening(AnimationUtils.easeInOutQuart)));

		InviteControlsBackground.gameObject.SetActive(true);
		// Alpha is set to 0 instantly so the half-second fade to 1 always starts from transparent.
		InviteControlsBackground.CrossFadeAlpha(0, 0, true);
		InviteControlsBackground.CrossFadeAlpha(1, 0.5f, true);
	}

	/// <summary>
	/// Returns false while the invite controls are showing, because those paths close the overlay
	/// themselves from their prompt callbacks.
	/// </summary>
	public override bool CanExitNow()
	{
		if (InviteControls.gameObject.activeInHierarchy)
		{
			// Any invite counts as a finished league: success is signalled and the achievement
			// unlocked after the permission prompt.
			if (InviteControlsPrefab.InvitesSentSinceShow.Count > 0)
			{
				// We have invited others. Confirm how they'll be notified when the league opens up.
				RequestPushNotificationPermission.ShowIfApplicable("Do you want to be notified when your friends have raced?", () =>
				{
					OnCreateSuccess.Invoke();
					RecordAnalytics(reachedInviteControls: true, createdActiveLeague: true,
						invitesSentOrNull: InviteControlsPrefab.InvitesSentSinceShow);
					InviteControls.gameObject.SetActive(false);
					MenuManager.CloseModalOverlay();
					GameServiceUtil.UnlockAchievement(AchievementType.FriendsLeagueCreated);
				});
				return false;
			}

			// No invites sent -- prompt for leaving without completing.
			DiscardFriendsLeagueConfirmationPrompt.Show(() =>
			{
				InviteControls.gameObject.SetActive(false);
				MenuManager.CloseModalOverlay();
				var discardedLeagueGuid = InviteControlsPrefab.DisplayedLeagueGuid;
				// After a confirmed discard the league is deleted in the background with no result
				// or error handling.
				BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
					FriendsMultiplayer.AttemptDeleteDiscardedLeague(discardedLeagueGuid), null, null);
				RecordAnalytics(reachedInviteControls: true, createdActiveLeague: false, invitesSentOrNull: null);
			});
			return false;
		}

		// We left before creating a league at all.
		RecordAnalytics(reachedInviteControls: false, createdActiveLeague: false, invitesSentOrNull: null);
		return true;
	}

	/// <summary>
	/// The player driver is loaded on the background worker so analytics can include its
	/// DriverGuid.
	/// </summary>
	private void RecordAnalytics(bool reachedInviteControls, bool createdActiveLeague,
		IDictionary<Invite.InviteDestination, int> invitesSentOrNull)
	{
		BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false),
			(playerDriver) =>
			{
				AnalyticsService.RecordExitedFriendsLeagueCreator(
					driverGuid: playerDriver.DriverGuid,
					reachedInviteControls: reachedInviteControls,
					createdActiveLeague: createdActiveLeague,
					invitesSentOrNull: invitesSentOrNull);
			});
	}
}
