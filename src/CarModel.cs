/*
 * Holds the fixed data for one car model, with its default paint style resolved from a name
 * through CarPaintStyle.ByName. Its properties are set once in the constructor, except
 * UnlockPriceCoins, which CarModels assigns later in its static constructor. LoadAndInstantiate
 * turns the model into a live CarScript in the scene.
 */
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

public class CarModel {
	public CarModel(string unlockableItemSkuOrNull, CarPrefabName prefabName, string displayName, string manufacturerName,
	                CarPaintStyleName defaultPaintStyle, bool selectable=true, bool allowNpcUse=true, bool excludeFromPlayerProgress=false) {
		UnlockableItemSkuOrNull = unlockableItemSkuOrNull;
		PrefabName = prefabName;
		DisplayName = displayName;
		ManufacturerName = manufacturerName;
		DefaultPaintStyle = CarPaintStyle.ByName(defaultPaintStyle);
		Selectable = selectable;
		AllowNpcUse = allowNpcUse;
		ExcludeFromPlayerProgress = excludeFromPlayerProgress;
	}

	public string UnlockableItemSkuOrNull { get; private set; }
	/// <summary>
	/// Publicly settable because the price is worked out after construction, from the model's
	/// position in CarModels.AllModels.
	/// </summary>
	public ObscuredInt UnlockPriceCoins { get; set; }
	public CarPrefabName PrefabName { get; private set; }
	public string DisplayName { get; private set; }
	public string ManufacturerName { get; private set; }
	public CarPaintStyle DefaultPaintStyle { get; private set; }
	public bool Selectable { get; private set; }
	public bool AllowNpcUse { get; private set; }
	public bool ExcludeFromPlayerProgress { get; private set; }

	public CarScript LoadAndInstantiate() {
		// The Resources path is the enum value's name, so the prefab must sit under a Resources
		// folder with exactly that name and carry a CarScript on its root object.
		GameObject model = Resources.Load<GameObject>(PrefabName.ToString());
		return Object.Instantiate(model).GetComponent<CarScript>();
	}
}
