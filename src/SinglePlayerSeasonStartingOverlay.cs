/*
 * Modal overlay that lists the races of the player's current career league before a season and can
 * advertise a track that coins can unlock. PerformBeforeShowActions loads the league and its races
 * on a background worker, recomputing the tracks when a requested track code is unused, then fills
 * the UI on the main thread. Start closes the overlay and moves to car selection for the next
 * race, or to game mode when there is none. Unlocking through GetMoreTracksOverlay collapses the
 * advert, recomputes the league's tracks and animates the race rows from the old list to the new
 * one.
 */
using System.Collections;
using System.Collections.Generic;
using LinqUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SinglePlayerSeasonStartingOverlay : MenuPaneBase
{
	private const float NewTrackAdContainerExpandedWidth = 150f;

	public Pane_PreRaceCarSelection PreRaceCarSelectionPane;

	public TextMeshProUGUI LeagueName;

	public SinglePlayerSeasonStartingRaceEntry RaceEntryTemplate;

	public TrackLogos TrackLogos;

	public LayoutElement NewTrackAdContainer;

	public GameObject NewTrackAdContent;

	public GameObject NextSeasonInfoContent;

	public TextMeshProUGUI NewTrackAdTrackNameLine1;

	public TextMeshProUGUI NewTrackAdTrackNameLine2;

	public Image NewTrackAdTrackImage;

	public GameObject NewTrackAdMirrorModeSticker;

	public Button NewTrackAdUnlockButton;

	public GetMoreTracksOverlay GetMoreTracksOverlay;

	private RaceWithLeagueType nextCareerRace;

	private CareerLeagueInfo nextCareerLeagueInfo;

	private TrackInfo offerUnlockTrackViaCoins;

	/// <summary>
	/// False from OnShow until Start is clicked, so CanExitNow keeps the overlay from being left
	/// any other way.
	/// </summary>
	private bool allowExitNow;

	public IBackgroundTask PerformBeforeShowActions(string ensureUsesTrackSkuOrNull)
	{
		// Cleared before loading, so a Start click during the load leads to game mode rather than
		// to a race from an earlier show.
		nextCareerRace = null;
		nextCareerLeagueInfo = null;
		return BackgroundWorker.Instance.ExecuteBackgroundTask(delegate
		{
			GameDb.Instance.FinaliseAllInProgressRaces();
			LeagueStatusOverview leagueStatusOverview = GameDb.Instance.GetCurrentCareerLeagueStatusOverview();
			IList<Race> racesInLeague = GameDb.Instance.GetRacesByLeague(leagueStatusOverview.LeagueGuid);
			// When a track was just unlocked and no race in the league uses it, the league's
			// tracks are recomputed and the overview and races are read again, so the new track
			// can appear.
			if (ensureUsesTrackSkuOrNull != null && !racesInLeague.Any((Race r) => r.Track.UnlockableItemSkuOrNull == ensureUsesTrackSkuOrNull))
			{
				CareerLeagueInfo currentCareerLeagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo();
				GameDb.Instance.RecomputeTracksForCurrentCareerLeague(currentCareerLeagueInfo);
				leagueStatusOverview = GameDb.Instance.GetCurrentCareerLeagueStatusOverview();
				racesInLeague = GameDb.Instance.GetRacesByLeague(leagueStatusOverview.LeagueGuid);
			}
			return new
			{
				leagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo(),
				leagueStatusOverview = leagueStatusOverview,
				racesInLeague = racesInLeague,
				unlockableTrack = Tracks.GetNextTrackUnlockableWithCoins()
			};
		}, data =>
		{
			NextSeasonInfoContent.SetActive(value: true);
			nextCareerRace = data.leagueStatusOverview.NextRace;
			nextCareerLeagueInfo = data.leagueInfo;
			LeagueName.text = data.leagueInfo.DisplayNameIncludingGroup;
			RefreshRacesList(data.racesInLeague);
			offerUnlockTrackViaCoins = data.unlockableTrack;
			NewTrackAdUnlockButton.enabled = true;
			// The advert is hidden when no track can be unlocked or when the league is the first
			// in LeaguesSortedBySeniorityAscending; a preferred width of 0 collapses its space.
			bool isLeastSeniorLeague = data.leagueInfo == CareerLeagues.LeaguesSortedBySeniorityAscending[0];
			if (data.unlockableTrack == null || isLeastSeniorLeague)
			{
				NewTrackAdContent.SetActive(value: false);
				NewTrackAdContainer.preferredWidth = 0f;
			}
			else
			{
				NewTrackAdContent.SetActive(value: true);
				NewTrackAdContainer.preferredWidth = NewTrackAdContainerExpandedWidth;
				TrackSceneInfo sceneInfo = data.unlockableTrack.SceneInfo;
				NewTrackAdTrackNameLine1.text = sceneInfo.DisplayNameLine1;
				NewTrackAdTrackNameLine2.text = sceneInfo.DisplayNameLine2;
				NewTrackAdTrackImage.sprite = TrackLogos.GetLogo(data.unlockableTrack, false);
				NewTrackAdMirrorModeSticker.SetActive(data.unlockableTrack.IsMirrorMode);
			}
		});
	}

	private void RefreshRacesList(IList<Race> races)
	{
		CollectionUtils.MapCollectionToTemplateSiblings(races, RaceEntryTemplate, delegate(int index, Race raceInfo, SinglePlayerSeasonStartingRaceEntry raceRow)
		{
			raceRow.Populate(index, raceInfo);
		});
	}

	public override void OnShow()
	{
		base.OnShow();
		allowExitNow = false;
		// The auto-show depends on the advert being active, so it never happens when the advert
		// was hidden during loading.
		if (NewTrackAdContent.activeSelf && GetMoreTracksOverlay.CanAutoShowNow())
		{
			ShowGetMoreTracksOverlay(isAutoShow: true);
		}
	}

	public void OnStartClicked()
	{
		allowExitNow = true;
		MenuManager.CloseModalOverlay();
		if (nextCareerRace != null)
		{
			PreRaceCarSelectionPane.SelectCarThenStartRace(nextCareerRace, nextCareerLeagueInfo, null, MenuManager.Panes.Pane_SinglePlayerLeaguesList);
		}
		else
		{
			MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
		}
	}

	public override bool CanExitNow()
	{
		return allowExitNow;
	}

	public void OnUnlockTrackClicked()
	{
		ShowGetMoreTracksOverlay(isAutoShow: false);
	}

	private void ShowGetMoreTracksOverlay(bool isAutoShow)
	{
		if (offerUnlockTrackViaCoins != null)
		{
			NewTrackAdContent.SetActive(value: false);
			NextSeasonInfoContent.SetActive(value: false);
			// The source label gets an "Auto" suffix when auto-shown, giving
			// "CareerLeagueStartingAuto".
			GetMoreTracksOverlay.Show("CareerLeagueStarting" + (isAutoShow ? "Auto" : string.Empty), isAutoShow, delegate(bool hasUnlockedTracks)
			{
				NewTrackAdContent.SetActive(value: true);
				NextSeasonInfoContent.SetActive(value: true);
				if (hasUnlockedTracks)
				{
					// After an unlock, the advert's button is disabled and the advert shrinks
					// away. The background step reads nextCareerRace.LeagueGuid, so a next race
					// must exist at this point.
					NewTrackAdUnlockButton.enabled = false;
					NewTrackAdContent.SetActive(value: false);
					StartCoroutine(AnimationUtils.ShrinkLayoutElementPreferredWidthToZero(NewTrackAdContainer));
					BackgroundWorker.Instance.ExecuteBackgroundTask(delegate
					{
						GameDb.Instance.RecomputeTracksForCurrentCareerLeague(nextCareerLeagueInfo);
						return GameDb.Instance.GetRacesByLeague(nextCareerRace.LeagueGuid);
					}, delegate(IList<Race> newRaces)
					{
						StartCoroutine(AnimateChangeToNewRaces(newRaces));
					});
				}
			});
		}
	}

	private IEnumerator AnimateChangeToNewRaces(IList<Race> newRaces)
	{
		// Hides the current rows one at a time, 0.15 s apart, then reactivates them all before the
		// refresh repopulates them.
		List<SinglePlayerSeasonStartingRaceEntry> oldActiveRows = RaceEntryTemplate.transform.parent.GetComponentsInChildren<SinglePlayerSeasonStartingRaceEntry>().Where((SinglePlayerSeasonStartingRaceEntry r) => r.gameObject.activeSelf).ToList();
		for (int i = 0; i < oldActiveRows.Count; i++)
		{
			oldActiveRows[i].gameObject.SetActive(value: false);
			yield return StartCoroutine(AnimationUtils.WaitForSecondsIgnoreTimescale(0.15f));
		}
		for (int j = 0; j < oldActiveRows.Count; j++)
		{
			oldActiveRows[j].gameObject.SetActive(value: true);
		}
		RefreshRacesList(newRaces);
		// Only the rows still active after the refresh belong to the new list. They are hidden
		// together and revealed one by one 0.15 s apart, so five rows take 0.75 s.
		List<SinglePlayerSeasonStartingRaceEntry> newRows = RaceEntryTemplate.transform.parent.GetComponentsInChildren<SinglePlayerSeasonStartingRaceEntry>().Where((SinglePlayerSeasonStartingRaceEntry r) => r.gameObject.activeSelf).ToList();
		for (int k = 0; k < newRows.Count; k++)
		{
			newRows[k].gameObject.SetActive(value: false);
		}
		for (int l = 0; l < newRows.Count; l++)
		{
			yield return StartCoroutine(AnimationUtils.WaitForSecondsIgnoreTimescale(0.15f));
			newRows[l].gameObject.SetActive(value: true);
		}
	}
}
