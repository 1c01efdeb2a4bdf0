using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// After a good race result, now and then asks the player whether they enjoy the game, rewarding
/// the answer with coins; a player who does is then asked to rate the game in the store. Each
/// question and answer is recorded for analytics under one correlation guid per showing.
/// </summary>
public class RequestFeedbackPanel : MonoBehaviour
{
	private const string StoreRatingsUrlFormat = "market://details?id={0}";
	private const string EnjoyingQuestion = "enjoying";
	private const string RateQuestion = "rate";
	private const string EnjoyingQuestionText = "Are you enjoying the game?";
	private const string RateQuestionText = "Great! Would you rate it in the store?";
	/// <summary>
	/// Nobody is asked before finishing this many races, whatever the pref says.
	/// </summary>
	private const int MinFinishedRacesBeforeFirstRequest = 5;
	private const int FinishedRacesBetweenRequests = 15;
	/// <summary>
	/// Only a finish in the top three (rank 0 to 2) counts as a good moment to ask.
	/// </summary>
	private const int AskOnlyWhenRankZeroBasedBelow = 3;

	public int RewardCoins = 100;
	public TextMeshProUGUI QuestionText;
	public Button YesButton;
	public Button NoButton;

	private string playerDriverGuid;
	private string correlationGuid;
	private string currentQuestion;
	private Action<int> onGrantedReward;
	private Action onCompleted;

	void Start()
	{
		YesButton.onClick.AddListener(() => OnAnswered(true));
		NoButton.onClick.AddListener(() => OnAnswered(false));
	}

	/// <summary>
	/// Shows the panel and returns true only when no ad offer is showing, the player has finished
	/// enough races since the last request, and this race ended on the podium.
	/// </summary>
	public bool ShowIfCriteriaMet(RaceResultsDisplay.PlayerRaceResult result, int playerAllTimeFinishedRacesCount, bool isDisplayingAdOffer,
		Action<int> onGrantedReward, Action onCompleted)
	{
		var minFinishedRaces = Mathf.Max(MinFinishedRacesBeforeFirstRequest, UnityPrefs.AllowRequestFeedbackAfterFinishedRaceCount);
		if (isDisplayingAdOffer
			|| playerAllTimeFinishedRacesCount < minFinishedRaces
			|| result.RankZeroBased >= AskOnlyWhenRankZeroBasedBelow)
		{
			return false;
		}

		// Pushed back as soon as the request is shown, so an unanswered request isn't repeated
		// straight away either.
		UnityPrefs.AllowRequestFeedbackAfterFinishedRaceCount = playerAllTimeFinishedRacesCount + FinishedRacesBetweenRequests;

		playerDriverGuid = result.PlayerDriverGuid;
		correlationGuid = GuidUtils.NewStrongGuid().ToString("D");
		this.onGrantedReward = onGrantedReward;
		this.onCompleted = onCompleted;

		gameObject.SetActive(true);
		AskQuestion(EnjoyingQuestion, EnjoyingQuestionText);
		return true;
	}

	public static void RedirectToAppStoreRatingsPage()
	{
		Application.OpenURL(string.Format(StoreRatingsUrlFormat, BuildInfo.Current.BundleIdentifier));
	}

	private void AskQuestion(string question, string questionText)
	{
		currentQuestion = question;
		QuestionText.text = questionText;
		AnalyticsService.RecordRequestUserFeedbackAction(playerDriverGuid, correlationGuid, question, null);
	}

	private void OnAnswered(bool answer)
	{
		AnalyticsService.RecordRequestUserFeedbackAction(playerDriverGuid, correlationGuid, currentQuestion, answer);

		if (currentQuestion == EnjoyingQuestion)
		{
			// Any answer earns the reward; the shown winnings count up by it.
			var reward = RewardCoins;
			BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.AdjustCoinsBalance(reward));
			onGrantedReward(reward);

			if (answer)
			{
				AskQuestion(RateQuestion, RateQuestionText);
				return;
			}
		}
		else if (answer)
		{
			// Rated (or on the way to): never ask again.
			UnityPrefs.AllowRequestFeedbackAfterFinishedRaceCount = int.MaxValue;
			RedirectToAppStoreRatingsPage();
		}

		gameObject.SetActive(false);
		var completed = onCompleted;
		onGrantedReward = null;
		onCompleted = null;
		completed();
	}
}
