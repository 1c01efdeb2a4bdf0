/*
 * Keeps the static list of every car model and the views and lookups built from it. Field
 * initializers run in source order, so the filtered arrays are built from AllModels first; the
 * static constructor then fills the prefab lookup and assigns unlock prices. The filtered arrays
 * hold the same CarModel objects, so prices set afterwards are visible through them too. Lookups
 * go by enum value or by string, throwing or returning null depending on assertExists.
 */
using System;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;

/// <summary>
/// Data about each car model selectable by the player.
/// </summary>
public static class CarModels {
	/// <summary>
	/// Added to every unlock price, so even the first unlockable model costs at least this much.
	/// </summary>
	public const float PriceFloor = 3000;
	private const float PriceGrowthMultiplier = 1.3f;
	private const float AbsolutePriceFactor = 3600;
	/// <summary>
	/// Data about car models. Models with UnlockableItemSkuOrNull!=null must be unlocked; their unlock price
	/// grows with their position among the unlockable models in this list.
	/// </summary>
	public static readonly CarModel[] AllModels = {
		new CarModel(null, CarPrefabName.HatchbackCar, "GENERICAR", "DULLO", CarPaintStyleName.Gold),
		new CarModel("c-BPic", CarPrefabName.BigPickupTruck, "MOBIUS", "MATSUKU", CarPaintStyleName.Green),
		new CarModel("c-ChSe", CarPrefabName.CheapSedan, "SHOPPER", "CiTi", CarPaintStyleName.White),
		new CarModel("c-StMo", CarPrefabName.StreetModifiedCar, "PRIME 355", "MATSUKU", CarPaintStyleName.Red),		
		new CarModel("c-VnSp", CarPrefabName.VintageSportsCar, "TALLY-HO", "SPIFFING", CarPaintStyleName.RacingGreen),
		new CarModel("c-LSUV", CarPrefabName.LargeSUV, "BRUTE", "NEVADA", CarPaintStyleName.Black),
		new CarModel("c-StPe", CarPrefabName.StreetPerformanceCar, "BURST GTi", "EUROPA", CarPaintStyleName.White),
		new CarModel("c-TiCC", CarPrefabName.TinyCityCar, "KEVIN", "CiTi", CarPaintStyleName.Green),
		new CarModel("c-ExSe", CarPrefabName.ExecutiveSedan, "BERLINER", "HANS-MERKEL", CarPaintStyleName.CherryMetal),
		new CarModel("c-SSUV", CarPrefabName.SmallSUV, "G-SERIES", "LUXSTER", CarPaintStyleName.BlueGray),
		new CarModel("c-Poli", CarPrefabName.PoliceCar, "ENFORCER", "NEVADA", CarPaintStyleName.BlueGrayDark),
		new CarModel("c-SpSe", CarPrefabName.SportSedan, "MODEL F", "LUXSTER", CarPaintStyleName.SilverVeryMetallic),
		new CarModel("c-SpOf", CarPrefabName.SportOffRoader, "VORPAL", "FUTURTEK", CarPaintStyleName.Aqua),
		new CarModel("c-HiCo", CarPrefabName.HighPoweredCoupe, "SHRIEK GT-R", "EUROPA", CarPaintStyleName.Aqua),
		new CarModel("c-MiSe", CarPrefabName.MillionaireSedan, "SCHNELL", "HANS-MERKEL", CarPaintStyleName.WhiteGold),
		new CarModel("c-FuOf", CarPrefabName.FutureOffRoader, "X-CALIBUR", "FUTURTEK", CarPaintStyleName.RoughGreen),
		new CarModel("c-DSch", CarPrefabName.DrivingSchoolCar, "Learner Driver", "Acme", CarPaintStyleName.RoughGreen, false, false, true),
	};
	/// <summary>
	/// The models NPC drivers may use.
	/// </summary>
	public static readonly CarModel[] ModelsAllowingNpcUse = AllModels.Where(m => m.AllowNpcUse).ToArray();
	/// <summary>
	/// The models counted in the expected player progress calculation.
	/// </summary>
	public static readonly CarModel[] ModelsExpectedForPlayerProgress = AllModels.Where(m => !m.ExcludeFromPlayerProgress).ToArray();
	/// <summary>
	/// Models with Selectable true; with the flags as given, every model except DrivingSchoolCar.
	/// </summary>
	public static readonly CarModel[] SelectableModels = AllModels.Where(m => m.Selectable).ToArray();

	/// <summary>
	/// Filled by the static constructor; Find reads only this dictionary.
	/// </summary>
	private static Dictionary<CarPrefabName, CarModel> modelsByPrefabName;

	static CarModels() {
		modelsByPrefabName = AllModels.ToDictionary(x => x.PrefabName, x => x);
		IEnumerable<CarModel> unlockableModels = AllModels.Where(x => x.UnlockableItemSkuOrNull != null);
		Dictionary<string, CarModel> unlockableModelsBySku = unlockableModels.ToDictionary(x => x.UnlockableItemSkuOrNull, x => x);
		// Counts only models that have a SKU, so HatchbackCar gets no price and BigPickupTruck is
		// unlockable model number 1.
		int unlockableModelNumber = 0;
		for (int i = 0; i < AllModels.Length; i++) {
			if (AllModels[i].UnlockableItemSkuOrNull != null) {
				unlockableModelNumber++;
				// Price grows geometrically with the unlockable number: model 1 is 3600+3000=6600,
				// model 2 is 4680+3000=7680, rounded to 7700, and model 3 is 6084+3000=9084,
				// rounded to 9100.
				AllModels[i].UnlockPriceCoins = RoundTo100(Mathf.Pow(PriceGrowthMultiplier, unlockableModelNumber - 1) *
					AbsolutePriceFactor + PriceFloor);
			}
		}
	}

	private static int RoundTo100(float val) {
		// Mathf.RoundToInt sends exact halves to the even integer, so 6650 gives 66.5, rounded to
		// 66, which becomes 6600.
		return 100 * Mathf.RoundToInt(val/100f);
	}

	/// <remarks> Allocates. </remarks>
	public static bool TryParseCarPrefabName(string prefabNameString, out CarPrefabName result) {
		// Enum.IsDefined with a string matches exact, case-sensitive names only, so a null string,
		// a numeric string or a wrong-case name fails the check instead of reaching Enum.Parse.
		if (prefabNameString != null && Enum.IsDefined(typeof(CarPrefabName), prefabNameString)) {
			result = (CarPrefabName) Enum.Parse(typeof(CarPrefabName), prefabNameString);
			return true;
		} else {
			// An out parameter must be assigned, so it is given a definite value here; callers
			// should rely on the false return and ignore this value.
			result = CarPrefabName.StreetPerformanceCar;
			return false;
		}
	}

	/// <summary>
	/// Failure can come from the string (not an enum name) or from the enum value having no model;
	/// with assertExists false both give null, otherwise both throw ArgumentException.
	/// </summary>
	public static CarModel FindByPrefabName(string prefabNameString, bool assertExists) {
		CarPrefabName enumPrefab;
		if (TryParseCarPrefabName(prefabNameString, out enumPrefab)) {
			return Find(enumPrefab, assertExists);
		} else if (assertExists) {
			throw new ArgumentException("Unknown car model (no such enum value for prefab name): "+
				(prefabNameString ?? "(null)"));
		} else {
			return null;
		}
	}

	public static CarModel Find(CarPrefabName prefabName, bool assertExists) {
		CarModel model;
		if (modelsByPrefabName.TryGetValue(prefabName, out model)) {
			return model;
		} else if (assertExists) {
			throw new ArgumentException("Unknown car model (no such dictionary entry for prefab name): "+
				prefabName.ToString());
		} else {
			return null;
		}
	}
	
	/// <summary>
	/// Returns a random car model. 
	/// </summary>
	/// <returns>The car model from the prefabs array in this class.</returns>
	public static CarModel GetRandomCarModel() {
		// Never returns the driving school car.
		while (true) {
			// Draws until a model other than DrivingSchoolCar comes up; each draw is independent,
			// so the loop ends as long as AllModels holds another model.
			int randomId = NumericUtils.ThreadSafeRandomInRange(0, AllModels.Length);
			CarModel model = AllModels[randomId];
			if (model.PrefabName != CarPrefabName.DrivingSchoolCar) {
				return model;
			}
		}
	}
}
