using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Paint swatches for the selected car in the car selection pane. Choosing an unlocked paint
/// repaints the car and saves it as that model's paint and as the menu's current car; choosing a
/// locked one opens the unlock overlay first.
/// </summary>
public class PaintPicker : MonoBehaviour
{
	private const string LockedPaintLabelFormat = "{0}\n<size=12>{1}</size>";

	public Pane_PreRaceCarSelection CarSelectionPane;
	public UnlockPaintOverlay UnlockPaintOverlay;
	/// <summary>
	/// First child of the swatch container; its image shows the paint colour and its label the
	/// paint's name (and price while locked).
	/// </summary>
	public Button SwatchTemplate;
	public TextMeshProUGUI SelectedPaintName;

	/// <summary>
	/// Swatch rows are reused between shows, so each gets one click listener that looks its
	/// current choice up here.
	/// </summary>
	private readonly Dictionary<Button, PaintChoice> choicesBySwatch = new Dictionary<Button, PaintChoice>();
	private Action onHidePaintPickerFinished;

	public void Show(Action onHidePaintPickerFinished)
	{
		this.onHidePaintPickerFinished = onHidePaintPickerFinished;
		gameObject.SetActive(true);
		UpdateSelectedPaintName();

		BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
		{
			var unlockedPaintSkus = new HashSet<string>();
			foreach (var item in GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Paint))
				unlockedPaintSkus.Add(item.ItemSku);
			return unlockedPaintSkus;
		},
		unlockedPaintSkus =>
		{
			var paintChoices = new List<PaintChoice>();
			foreach (var style in CarPaintStyle.KnownStyles)
			{
				var isLocked = style.UnlockableItemSkuOrNull != null && !unlockedPaintSkus.Contains(style.UnlockableItemSkuOrNull);
				paintChoices.Add(new PaintChoice(style, isLocked));
			}
			CollectionUtils.MapCollectionToTemplateSiblings(paintChoices, SwatchTemplate, PopulateSwatch);
		});
	}

	/// <summary>
	/// Hides the picker, then tells the caller that set it up through Show.
	/// </summary>
	public void Hide()
	{
		gameObject.SetActive(false);
		var callback = onHidePaintPickerFinished;
		onHidePaintPickerFinished = null;
		if (callback != null)
			callback();
	}

	public void OnSelectedCarChanged()
	{
		if (isActiveAndEnabled)
			UpdateSelectedPaintName();
	}

	private void PopulateSwatch(int index, PaintChoice choice, Button swatch)
	{
		swatch.image.color = choice.PaintStyle.BodyColor;
		swatch.GetComponentInChildren<TextMeshProUGUI>().text = choice.IsLocked
			? string.Format(LockedPaintLabelFormat, choice.PaintStyle.DisplayName, choice.PaintStyle.UnlockPriceCoins)
			: choice.PaintStyle.DisplayName;
		if (!choicesBySwatch.ContainsKey(swatch))
			swatch.onClick.AddListener(() => OnSwatchClicked(swatch));
		choicesBySwatch[swatch] = choice;
	}

	private void OnSwatchClicked(Button swatch)
	{
		var choice = choicesBySwatch[swatch];
		if (choice.IsLocked)
		{
			UnlockPaintOverlay.Show(choice, () =>
			{
				PopulateSwatch(-1, choice, swatch);
				ApplyPaint(choice.PaintStyle);
			},
			() => { });
		}
		else
		{
			ApplyPaint(choice.PaintStyle);
		}
	}

	private void ApplyPaint(CarPaintStyle paintStyle)
	{
		var car = CarSelectionPane.SelectedCar;
		car.CarPainter.PaintStyle = paintStyle;
		car.CarPainter.UpdateMeshColor();
		UpdateSelectedPaintName();

		var carCode = new CarCode(car.Car.CarCode.Model, paintStyle);
		UnityPrefs.SetCurrentCarCodeForMenu(carCode);
		BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.SaveCarPaintState(carCode));
	}

	private void UpdateSelectedPaintName()
	{
		var car = CarSelectionPane.SelectedCar;
		SelectedPaintName.text = car != null ? car.CarPainter.PaintStyle.DisplayName : string.Empty;
	}
}
