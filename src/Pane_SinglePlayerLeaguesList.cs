/*
 * Shows the career league ladder as grouped rows and animates a highlight from the player's
 * previous league to their current one. Start builds the group and league rows once from templates
 * and fills a map from league code to row. BeforeShowAsync loads the player and their league on a
 * background worker, then finds the previous and new rows and expands only the groups that hold
 * them. OnShow resets the scroll, arrow and start button, and Update then runs a timed sequence
 * that scrolls, highlights and finally reveals the start button. A static promotion or demotion
 * record, set through StorePromotionDemotionInfoForNextDisplay, is read and cleared by the next
 * BeforeShowAsync.
 */
using System;
using System.Collections.Generic;
using LinqUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Pane_SinglePlayerLeaguesList : MenuPaneBase
{
	private const string PromotedMessage = "You're promoted!";
	private const string DemotedMessage = "You've been demoted!";
	public RectTransform ScrollAreaContainer;

	public RectTransform GroupsListContainer;

	public Image HighlighterArrow;

	public int HighlighterArrowXPos;

	public Button StartButton;

	public Image PlayerFlag;

	public TextMeshProUGUI PlayerNameLabel;

	public TextMeshProUGUI PromotedLabel;

	public SinglePlayerLeagueGroup GroupTemplate;

	public NationalityService NationalityService;

	public string DebugDisplayLeagueCode;

	/// <summary>
	/// The row the list eases toward each frame; OnShow resets it to the list's first child.
	/// </summary>
	private RectTransform scrollToListRow;

	/// <summary>
	/// The row the arrow points at and whose text is brightened; null fades the arrow out.
	/// </summary>
	private RectTransform highlightLeagueRow;

	/// <summary>
	/// Last frame's highlight, compared with the current one so the arrow fades in or out only when
	/// the highlight appears or disappears.
	/// </summary>
	private RectTransform prevHighlight;

	private RectTransform highlighterArrowRectTransform;

	/// <summary>
	/// Taken in OnShow; Update times its reveal sequence from it using unscaled time, so a paused
	/// timeScale does not stall the sequence.
	/// </summary>
	private float displayStartUnscaledTime;

	private List<SinglePlayerLeagueGroup> leagueGroupRows;

	/// <summary>
	/// Filled in Start; league codes must be unique, because Dictionary.Add throws on a duplicate
	/// key.
	/// </summary>
	private Dictionary<string, RectTransform> listEntryByLeagueCode;

	/// <summary>
	/// Every text in the list (group headers and league rows), captured once in Start and re-tinted
	/// each frame.
	/// </summary>
	private TextMeshProUGUI[] listRowTextMeshes;

	/// <summary>
	/// True when the current league has no completed races; decides whether Start leads to the
	/// season-starting pane or the league table.
	/// </summary>
	private bool isStartingNewSeason;

	private RectTransform playerPreviousLeague;

	private RectTransform playerNewLeague;

	public float DisabledTextBrightness = 0.35f;

	/// <summary>
	/// Static so a caller can set it before this pane is shown; BeforeShowAsync consumes it once
	/// and sets it back to null.
	/// </summary>
	private static PromotionDemotionDisplay NextPromotionDemotionDisplay;

	public void OnExitClicked()
	{
		MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
	}

	public void OnStartClicked()
	{
		if (isStartingNewSeason)
		{
			MenuManager.ShowPane(MenuManager.Panes.Pane_SinglePlayerSeasonStarting);
		}
		else
		{
			MenuManager.ShowPane(MenuManager.Panes.Pane_SinglePlayerLeagueTable);
		}
	}

	public void OnEditPlayerNameClicked()
	{
		Pane_NameEntry nameEntryPane = (Pane_NameEntry)MenuManager.Panes.Pane_NameEntry;
		nameEntryPane.ShowThenReturnToPane(this, this);
	}

	public override IBackgroundTask BeforeShowAsync()
	{
		// Cleared up front so that, if the player has no league or its code has no row, no stale
		// row from an earlier show is highlighted.
		playerNewLeague = null;
		// The first delegate does the database work off the main thread; the second applies the
		// results to the UI.
		return BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
		{
			GameDb.Instance.EnsureCareerIsStarted(NationalityService);
			return new
			{
				playerDriver = GameDb.Instance.LoadPlayerDriver(false),
				playerLeagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo(),
				leagueStatusOverview = GameDb.Instance.GetCurrentCareerLeagueStatusOverview()
			};
		}, data =>
		{
			isStartingNewSeason = data.leagueStatusOverview.NumCompletedRaces == 0;
			Nationality nationality = NationalityService.TryFindByCountryCode(data.playerDriver.Nationality);
			if (nationality != null)
			{
				PlayerFlag.sprite = nationality.FlagHires;
			}
			PlayerNameLabel.text = data.playerDriver.DisplayName;
			if (data.playerLeagueInfo != null)
			{
				// TryGetValue leaves the out value null when the code is unknown, which disables
				// the new-league part of the sequence in Update.
				listEntryByLeagueCode.TryGetValue(data.playerLeagueInfo.LeagueCode, out playerNewLeague);
			}
			PromotionDemotionDisplay nextPromotionDemotionDisplay = NextPromotionDemotionDisplay;
			if (nextPromotionDemotionDisplay != null)
			{
				// The record is cleared right after being read, so the promotion message is shown
				// on only one display.
				listEntryByLeagueCode.TryGetValue(nextPromotionDemotionDisplay.PreviousLeagueCode, out playerPreviousLeague);
				NextPromotionDemotionDisplay = null;
			}
			else
			{
				playerPreviousLeague = null;
			}
			foreach (SinglePlayerLeagueGroup leagueGroupRow in leagueGroupRows)
			{
				Transform groupContainer = leagueGroupRow.LeaguesInGroupContainer.transform;
				// A group stays expanded only if it contains the new or the previous league row. A
				// promotion across groups therefore expands two groups, and with neither row known
				// every group collapses.
				bool active = (playerNewLeague != null && playerNewLeague.transform.parent == groupContainer) || (playerPreviousLeague != null && playerPreviousLeague.transform.parent == groupContainer);
				leagueGroupRow.LeaguesInGroupContainer.SetActive(active);
			}
			PromotedLabel.gameObject.SetActive(nextPromotionDemotionDisplay != null);
			// The text is set even while the label is hidden; without a record it falls back to
			// the demoted message.
			PromotedLabel.text = (((nextPromotionDemotionDisplay != null && nextPromotionDemotionDisplay.IsPromotion) ? PromotedMessage : DemotedMessage));
			// The name and flag swap places with the promotion label, so only one of the two is
			// visible.
			PlayerNameLabel.gameObject.SetActive(!PromotedLabel.gameObject.activeSelf);
			PlayerFlag.gameObject.SetActive(!PromotedLabel.gameObject.activeSelf);
		});
	}

	public override void OnShow()
	{
		scrollToListRow = GroupsListContainer.transform.GetChild(0).GetComponent<RectTransform>();
		highlightLeagueRow = null;
		prevHighlight = null;
		displayStartUnscaledTime = Time.unscaledTime;
		// A duration of 0 hides the arrow at once, ready for the fade-in when the first highlight
		// appears.
		HighlighterArrow.CrossFadeAlpha(0f, 0f, ignoreTimeScale: true);
		GroupsListContainer.anchoredPosition = new Vector2(0f, 0f);
		StartButton.gameObject.SetActive(value: false);
	}

	private void Start()
	{
		listEntryByLeagueCode = new Dictionary<string, RectTransform>();
		leagueGroupRows = new List<SinglePlayerLeagueGroup>();
		// The groups are reversed from AllCareerLeagueGroups order before their rows are
		// generated, and each group's leagues are reversed the same way below.
		List<CareerLeagueGroup> leagueGroupsSeniorFirst = CareerLeagueGroup.AllCareerLeagueGroups.Reverse().ToList();
		CollectionUtils.MapCollectionToTemplateSiblings(leagueGroupsSeniorFirst, GroupTemplate, delegate(int index, CareerLeagueGroup leagueGroup, SinglePlayerLeagueGroup newRowForGroup)
		{
			leagueGroupRows.Add(newRowForGroup);
			newRowForGroup.GroupName.text = leagueGroup.DisplayName;
			List<CareerLeagueInfo> leaguesSeniorFirst = leagueGroup.Leagues.Reverse().ToList();
			CollectionUtils.MapCollectionToTemplateSiblings(leaguesSeniorFirst, newRowForGroup.LeagueInGroupTemplate, delegate(int leagueIndex, CareerLeagueInfo leagueInfo, RectTransform newRowForLeagueInGroup)
			{
				newRowForLeagueInGroup.GetComponent<TextMeshProUGUI>().text = leagueInfo.DisplayName;
				listEntryByLeagueCode.Add(leagueInfo.LeagueCode, newRowForLeagueInGroup.GetComponent<RectTransform>());
			});
		});
		// Collected only after both template passes, so it covers the generated headers and league
		// rows.
		listRowTextMeshes = GroupsListContainer.GetComponentsInChildren<TextMeshProUGUI>();
		scrollToListRow = GroupsListContainer.transform.GetChild(0).GetComponent<RectTransform>();
		// Moving the arrow under the list container puts it in the same coordinate space that
		// GetRectPositionRelativeToAncestor returns, and it scrolls with the rows.
		HighlighterArrow.transform.SetParent(GroupsListContainer);
		highlighterArrowRectTransform = HighlighterArrow.rectTransform;
	}

	private void Update()
	{
		RectTransform debugLeagueRow;
		// A debug code overrides both the scroll target and the highlight for this frame's
		// drawing; the timed sequence below reassigns them, so the override takes effect on every
		// frame the field stays set.
		if (!string.IsNullOrEmpty(DebugDisplayLeagueCode) && listEntryByLeagueCode.TryGetValue(DebugDisplayLeagueCode, out debugLeagueRow))
		{
			scrollToListRow = (highlightLeagueRow = debugLeagueRow);
		}
		ScrollListToRect(scrollToListRow);
		UpdateHighlighterArrow();
		UpdateRowTextHighlighting();
		// The sequence runs by elapsed time: before 1.5 s the previous league is highlighted (null
		// when there was no promotion record). After 1.5 s the list scrolls to the new league, and
		// after 2.8 s that league is highlighted and the start button appears.
		float secondsSinceDisplayStart = Time.unscaledTime - displayStartUnscaledTime;
		if (secondsSinceDisplayStart > 0f)
		{
			highlightLeagueRow = playerPreviousLeague;
			if (secondsSinceDisplayStart > 1.5f && playerNewLeague != null)
			{
				scrollToListRow = playerNewLeague;
				if (secondsSinceDisplayStart > 2.8f)
				{
					highlightLeagueRow = playerNewLeague;
					if (!StartButton.IsActive())
					{
						StartButton.gameObject.SetActive(value: true);
					}
				}
			}
		}
	}

	/// <summary>
	/// Centres the row in the view. For a 400-high view, a row at y -600 relative to the container
	/// and 40 high: -200 + 600 + 20 = 420, clamped to 0 up to content height minus 400, then eased
	/// toward over 0.3 s.
	/// </summary>
	private void ScrollListToRect(RectTransform scrollToRowRect)
	{
		float height = ScrollAreaContainer.rect.height;
		float halfViewHeight = height / 2f;
		Vector2 rectPositionRelativeToAncestor = GetRectPositionRelativeToAncestor(scrollToRowRect, GroupsListContainer);
		float targetScrollY = (0f - halfViewHeight - rectPositionRelativeToAncestor.y + scrollToRowRect.rect.height / 2f);
		targetScrollY = Mathf.Clamp(targetScrollY, 0f, GroupsListContainer.rect.height - height);
		float y = GroupsListContainer.anchoredPosition.y;
		y = ExpTween.Next(y, targetScrollY, Time.unscaledDeltaTime, 0.3f);
		GroupsListContainer.anchoredPosition = new Vector2(0f, y);
	}

	/// <summary>
	/// Sums anchored positions up the parent chain until the ancestor. The target must be a
	/// descendant of the ancestor, with a RectTransform on each parent in between.
	/// </summary>
	private static Vector2 GetRectPositionRelativeToAncestor(RectTransform target, RectTransform ancestor)
	{
		Vector2 position = target.anchoredPosition;
		while (target.parent != ancestor.transform)
		{
			target = target.parent.GetComponent<RectTransform>();
			position += target.anchoredPosition;
		}
		return position;
	}

	/// <summary>
	/// On a fresh highlight the arrow is placed 10 units left of its resting X and fades in, so the
	/// easing slides it right into place. Moving between rows eases only vertically.
	/// </summary>
	private void UpdateHighlighterArrow()
	{
		if (highlightLeagueRow == null)
		{
			if (prevHighlight != null)
			{
				HighlighterArrow.CrossFadeAlpha(0f, 0.3f, ignoreTimeScale: true);
			}
		}
		else
		{
			// The row's y minus half its height gives the y the arrow is aligned to.
			float rowCentreY = GetRectPositionRelativeToAncestor(highlightLeagueRow, GroupsListContainer).y - highlightLeagueRow.rect.height / 2f;
			if (prevHighlight == null)
			{
				HighlighterArrow.CrossFadeAlpha(1f, 0.3f, ignoreTimeScale: true);
				highlighterArrowRectTransform.anchoredPosition = new Vector2(HighlighterArrowXPos - 10, rowCentreY);
			}
			Vector2 anchoredPosition = highlighterArrowRectTransform.anchoredPosition;
			Vector2 targetPosition = new Vector2(HighlighterArrowXPos, rowCentreY);
			highlighterArrowRectTransform.anchoredPosition = ExpTween.Next(anchoredPosition, targetPosition, Time.unscaledDeltaTime, 0.3f);
		}
		prevHighlight = highlightLeagueRow;
	}

	private void UpdateRowTextHighlighting()
	{
		// The highlighted row's group is the one whose league container is the row's parent, so
		// that group's header is brightened too.
		SinglePlayerLeagueGroup highlightedGroup = ((highlightLeagueRow == null) ? null : leagueGroupRows.FirstOrDefault((SinglePlayerLeagueGroup r) => r.LeaguesInGroupContainer.transform == highlightLeagueRow.parent));
		for (int i = 0; i < listRowTextMeshes.Length; i++)
		{
			TextMeshProUGUI rowText = listRowTextMeshes[i];
			Color color = rowText.color;
			bool isHighlighted = (highlightLeagueRow != null && highlightLeagueRow.gameObject == rowText.gameObject) || (highlightedGroup != null && highlightedGroup.GroupName == rowText);
			float target = (isHighlighted ? 1f : DisabledTextBrightness);
			// The text is greyscale, so the red channel serves as the current brightness; the new
			// Color is opaque.
			float brightness = ExpTween.Next(color.r, target, Time.unscaledDeltaTime, 0.2f);
			rowText.color = new Color(brightness, brightness, brightness);
		}
	}

	/// <summary>
	/// Call this before the pane is shown; the next BeforeShowAsync picks it up.
	/// </summary>
	public static void StorePromotionDemotionInfoForNextDisplay(string previousLeagueCode, bool isPromotion)
	{
		NextPromotionDemotionDisplay = new PromotionDemotionDisplay {
			PreviousLeagueCode = previousLeagueCode,
			IsPromotion = isPromotion
		};
	}

	private class PromotionDemotionDisplay
	{
		public string PreviousLeagueCode;

		public bool IsPromotion;
	}
}
