/*
 * A menu pane where the player enters a display name and picks a nationality flag, which are then
 * saved as the player driver, optionally through the backend. Callers store their OK and cancel
 * actions with ShowThenReturnToPane or ShowThenCallback before the pane is shown. BeforeShowAsync
 * then loads any existing driver on a background task and fills the fields. OKButtonClick checks
 * the name, then the flag, then connectivity, and saves on a background task. On success the
 * stored OK action runs; a taken name re-enables OK and shows a message.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using LinqUtils;

public class Pane_NameEntry : MenuPaneBase
{
	public NationalityService NationalityService;

	public InputField NameField;
	public Image Flag;
	public FlagPicker FlagSelector;
	public Sprite NoNationalityChosenSprite;

	public Button OKButton;

	public NetworkUnavailableOverlay NetworkUnavailableOverlay;
	public NetworkProblemBar NetworkProblemBar;

	public RectTransform NameTakenMessage;

	/// <summary>
	/// Set when OK is pressed without a flag, so picking a flag afterwards resubmits automatically
	/// through the handler in Start.
	/// </summary>
	private bool hasClickedOk;
	private Nationality chosenNationality;
	private Action onOkCallback;
	private Action onCancelCallback;
	private bool registerForMultiplayer;
	/// <summary>
	/// Computed in BeforeShowAsync: true when the caller asked to register or the driver is already
	/// multiplayer enabled.
	/// </summary>
	private bool sendNameChangesToBackend;
	private string prepopulateNameText;

	void Start()
	{
		FlagSelector.OnSelection = nationality =>
		{
			chosenNationality = nationality;
			Flag.sprite = nationality.FlagHires;
			if (hasClickedOk)
			{
				OKButtonClick();
			}
		};
	}

	public void ShowThenReturnToPane(MenuPaneBase onOkReturnToPane, MenuPaneBase onCancelReturnToPane, bool registerForMultiplayer = false, string prepopulateNameText = null)
	{
		Action onOk = () => MenuManager.ShowPane(onOkReturnToPane);
		Action onCancel = () => MenuManager.ShowPane(onCancelReturnToPane);
		ShowThenCallback(onOk, onCancel, registerForMultiplayer, prepopulateNameText);
	}

	public void ShowThenCallback(Action onOk, Action onCancel, bool registerForMultiplayer = false, string prepopulateNameText = null)
	{
		// These values must be stored before ShowPane, because BeforeShowAsync reads
		// registerForMultiplayer and prepopulateNameText.
		this.onOkCallback = onOk;
		this.onCancelCallback = onCancel;
		this.registerForMultiplayer = registerForMultiplayer;
		this.prepopulateNameText = prepopulateNameText;
		MenuManager.ShowPane(this);
	}

	public override IBackgroundTask BeforeShowAsync()
	{
		// Resets the pane's state on every show, so a previous visit's pending resubmit or message
		// does not carry over.
		hasClickedOk = false;
		OKButton.gameObject.SetActive(true);
		OKButton.interactable = true;
		NameTakenMessage.gameObject.SetActive(false);
		return BackgroundWorker.Instance.ExecuteBackgroundTask(
			() =>
			{
				var existingDriver = GameDb.Instance.LoadPlayerDriver(false);
				bool alreadyMultiplayerEnabled = GameDb.Instance.IsPlayerDriverMultiplayerEnabled();
				return new { existingDriver, alreadyMultiplayerEnabled };
			},
			data =>
			{
				sendNameChangesToBackend = registerForMultiplayer || data.alreadyMultiplayerEnabled;
				if (data.existingDriver != null)
				{
					// An unknown country code yields null. The placeholder sprite is then shown,
					// and OK will open the flag picker.
					chosenNationality = NationalityService.TryFindByCountryCode(data.existingDriver.Nationality);
					Flag.sprite = chosenNationality != null ? chosenNationality.FlagHires : NoNationalityChosenSprite;
					NameField.text = data.existingDriver.DisplayName;
				}
				else
				{
					chosenNationality = null;
					Flag.sprite = NoNationalityChosenSprite;
					// The prepopulated text is used only when no driver exists yet. An existing
					// driver's name always wins.
					NameField.text = prepopulateNameText ?? string.Empty;
				}
			});
	}

	public void ChooseFlag()
	{
		MenuManager.ShowModalOverlay(FlagSelector);
    }

	public void OKButtonClick()
	{
		// Hide the name taken notification, it will reappear if necessary
		NameTakenMessage.gameObject.SetActive(false);

		if (string.IsNullOrEmpty(NameField.text))
		{
			NameField.Select();
			StartCoroutine(AnimationUtils.ValidationWobble(NameField.GetComponent<RectTransform>()));
		}
		else if (chosenNationality == null)
		{
			hasClickedOk = true;
			ChooseFlag();
		}
		else if (sendNameChangesToBackend && !NetworkUnavailableOverlay.EnsureConnectedOrShowDialog())
		{
			// No internet connection
		}
		else
		{
			// Trim name first before updating field
			NameField.text = NormaliseDisplayName(NameField.text);

			// Disabled while the background save runs so a second click cannot send a second
			// update. Each failure path re-enables it.
			OKButton.interactable = false;

			BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
			{
				var guid = GameDb.Instance.GetOrCreatePlayerDriverGuid();
				var driverInfo = new PcDriver(guid, chosenNationality.CountryCode, NameField.text);
				if (sendNameChangesToBackend)
				{
					// Send it to backend
					var result = Sync.UpdatePlayerDriverInfo(driverInfo.DisplayName, driverInfo.Nationality);
					// The driver is saved locally and marked multiplayer enabled only after the
					// backend accepts the update. A NameAlreadyTaken result leaves local data
					// unchanged.
					if (result == Sync.UpdatePlayerDriverInfoResult.OK)
					{
						GameDb.Instance.SavePcDriver(driverInfo);
						GameDb.Instance.SetIsPlayerDriverMultiplayerEnabled(true);
					}
					return result;
				}
				else
				{
					// Without backend sync the save always reports OK.
					GameDb.Instance.SavePcDriver(driverInfo);
					return Sync.UpdatePlayerDriverInfoResult.OK;
				}
			},
			result =>
			{
				if (result == Sync.UpdatePlayerDriverInfoResult.OK)
				{
					OKButton.gameObject.SetActive(false);
					if (onOkCallback != null)
					{
						onOkCallback();
					}
					else
					{
						MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
					}
				}
				else if (result == Sync.UpdatePlayerDriverInfoResult.NameAlreadyTaken)
				{
					OKButton.interactable = true;
					StartCoroutine(AnimationUtils.ValidationWobble(NameField.GetComponent<RectTransform>()));
					NameTakenMessage.gameObject.SetActive(true);
					StartCoroutine(AnimationUtils.FloatUpOverlay(NameTakenMessage));
				}
				else
				{
					// Any result other than OK or NameAlreadyTaken throws.
					throw new InvalidOperationException("Unknown UpdatePlayerDriverInfoResult value: " + result);
				}
			},
			ex =>
			{
				// When the background work throws, the exception is logged, the network problem
				// bar is shown and the player can retry.
				Debug.LogException(ex);
				NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
				OKButton.interactable = true;
			}, this.ExitEvent);
		}
	}

	public void BackButtonClick()
	{
		// Without a stored cancel action, the pane goes back to the game mode pane.
		if (onCancelCallback != null)
		{
			onCancelCallback();
		}
		else
		{
			MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
		}
	}

	private string NormaliseDisplayName(string text)
	{
		text = (text ?? string.Empty).Trim();;
		// Example: "  Ana   Lee " becomes "Ana Lee".
		text = Regex.Replace(text, @"\s+", " ");
		return text;
	}
}
