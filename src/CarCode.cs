using System;
using UnityEngine;

/// <summary>
/// An immutable struct that represents the design factors (model and paint style) which determine the appearance of a
/// <see cref="CarScript"/>. Being a struct, this is lightweight and cheap to create, so is passed around in
/// parameters etc whenever convenient.
/// Can be serialized to a compact JSON string and deserialized again.
/// </summary>
public struct CarCode {
	/// <summary>
	/// How many decimal places the compact string-encoded representation uses to round off float values.
	/// </summary>
	private const int floatValueRoundingDecimalPlaces = 3;

	/// <summary>
	/// The fallback car model to use in error scenarios, e.g. if we were passed an invalid JSON-encoded car code string.
	/// </summary>
	private static readonly CarModel errorFallbackCarModel = CarModels.Find(CarPrefabName.StreetPerformanceCar, true);

	private CarModel _model;
	private CarPaintStyle _paintStyle;
	
	public CarCode(CarModel model, CarPaintStyle paintStyle) {
		this._model = model;
		this._paintStyle = paintStyle;
	}

	public CarModel Model { get { return _model; } }

	public CarPaintStyle PaintStyle { get { return _paintStyle; } }

	/// <summary>
	/// Creates a carcode instance using random values for each of the model/paint style.
	/// </summary>
	public static CarCode CreateRandomCarCode() {
		return CreateRandomCarCode(CarModels.GetRandomCarModel());
	}
	
	/// <summary>
	/// Creates a new carcode instance with random paint style and the specified or random model.
	/// </summary>
	/// <param name="prefabNameOrNullForRandom">The prefab name of the car model to use, or null for a random model.</param>
	public static CarCode CreateRandomCarCode(CarPrefabName? prefabNameOrNullForRandom) {
		CarModel carModel = prefabNameOrNullForRandom.HasValue ?
			CarModels.Find(prefabNameOrNullForRandom.Value, true) : CarModels.GetRandomCarModel();
		return CreateRandomCarCode(carModel);
	}

	/// <summary>
	/// Creates a carcode with a car design related to the NPC's level of skill.
	/// 
	/// Choosing a model: weights each model by a simple bell-curve via an exponential function, where the mean is the
	///   model at a percentile value in the <see cref="CarModels.ModelsAllowingNpcUse"/> array equal to the NPC skill
	///   level (0 = first model, 1 = last model). Standard deviation (dictating how tightly distributed the
	///   results are around the mean) is very arbitrarily chosen to be 20% of the length of the list.
	/// </summary>
	/// <param name="npcSkill">The NPC's level of skill in the scale 0..1.</param>
	public static CarCode CreateRandomCarCodeForNpcSkill(float npcSkill, CarPrefabName? prefabNameOrNullForRandom = null) {
		CarModel carModel = prefabNameOrNullForRandom.HasValue ?
			CarModels.Find(prefabNameOrNullForRandom.Value, true) : ChooseRandomCarModelForNpcSkill(npcSkill);
		CarPaintStyle paintStyle = CarPaintStyle.ChooseRandomCarPaintForNpcSkill(npcSkill);
		return new CarCode(carModel, paintStyle);
	}

	public static CarCode CreateRandomCarCode(CarModel model) {
		return new CarCode(model, CarPaintStyle.GetRandomStyle());
	}

	/// <summary>
	/// Weights fall off as exp(-d²), where d is the distance from the mean index in units of
	/// stdDev. With 16 NPC models, stdDev is 3.2 and skill 0.5 gives mean index round(7.5) = 8.
	/// Index 11 is then about 0.94 deviations away and gets a weight of about 0.41.
	/// </summary>
	private static CarModel ChooseRandomCarModelForNpcSkill(float npcSkill) {
		int numAvailableModels = CarModels.ModelsAllowingNpcUse.Length;
		float stdDev = 0.2f * numAvailableModels;
		int meanModelIndex = Mathf.RoundToInt(npcSkill * (numAvailableModels - 1));
		return NumericUtils.SelectRandomItem(CarModels.ModelsAllowingNpcUse,
			(modelIndex, model) => {
				float numStandardDeviationsDistance=((float)modelIndex - meanModelIndex)/stdDev;
				return Mathf.Exp(-(numStandardDeviationsDistance*numStandardDeviationsDistance));
			}
		);
	}

	/// <summary>
	/// Creates a carcode instance for the fallback model and the first known paint style.
	/// </summary>
	public static CarCode CreateFallbackCarForErrorScenario() {
		return new CarCode(errorFallbackCarModel, CarPaintStyle.KnownStyles[0]);
	}

	public static bool IsSupportedOnThisClientVersion(string serializedCarCode) {
		try {
			SerializedCarCode deserialized = JsonUtils.Parse<SerializedCarCode>(serializedCarCode);
			// A missing colour counts as unsupported rather than being parsed, so an older client
			// rejects the code instead of falling back.
			if (string.IsNullOrEmpty(deserialized.v1.ps.c)) {
				return false;
			}
			// The colour must parse as hex here, because Deserialize would otherwise swallow the
			// failure and show the fallback car.
			try { CarPaintStyle.ParseHexColor(deserialized.v1.ps.c); }
			catch (Exception) { return false; }
			if (!IsSupportedCarPrefab(deserialized.v1.pf)) {
				return false;
			}
			return true;
		} catch (Exception ex) {
			Debug.LogException(ex);
			return false;
		}
	}

	private static bool IsSupportedCarPrefab(string prefabNameOrNull) {
		if (string.IsNullOrEmpty(prefabNameOrNull)) {
			return false;
		}
		CarModel carModel = CarModels.FindByPrefabName(prefabNameOrNull, assertExists: false);
		return carModel != null;
	}

	public static CarCode Deserialize(string serializedCarCode) {
		try {
			// The decimals are cast back to float, so values carry only the three decimal places
			// written by SerializeAsString.
			SerializedCarCode deserialized = JsonUtils.Parse<SerializedCarCode>(serializedCarCode);
			// An unknown prefab name falls back to errorFallbackCarModel.
			CarModel carModel = CarModels.FindByPrefabName(deserialized.v1.pf, false) ?? errorFallbackCarModel;
			SerializedPaintStyleV1 paintStyle = deserialized.v1.ps;
			return new CarCode(carModel, new CarPaintStyle(CarPaintStyleName.Unnamed, null, "Unnamed",
				paintStyle.c, (float)paintStyle.se, (float)paintStyle.ss, (float)paintStyle.rs, 0));
		} catch (Exception ex) {
			Debug.LogException(ex);
			// Fallback, so nothing is entirely broken in game (just a bit imperfect).
			return CreateFallbackCarForErrorScenario();
		}
	}

	/// <summary>
	/// The output is always the v1 shape, and IsSupportedOnThisClientVersion and Deserialize read
	/// only v1.
	/// </summary>
	public string SerializeAsString() {
		return JsonUtils.Stringify(new SerializedCarCode() {
			v1 = new SerializedCarCodeV1() {
				pf = Model.PrefabName.ToString(),
				ps = new SerializedPaintStyleV1() {
					// Round the values to a fixed number of decimal places.
					c = ColorUtils.ToHtmlStringRGBAllowingBackgroundThread(PaintStyle.BodyColor),
					se = RoundDecimal(PaintStyle.BodySpecularExponent),
					ss = RoundDecimal(PaintStyle.BodySpecularStrength),
					rs = RoundDecimal(PaintStyle.BodyReflectionStrength)
				}
			}
		});
	}

	/// <summary>
	/// Example: 0.12345f becomes 0.123. The decimal cast keeps the JSON free of float noise such as
	/// 0.12299999.
	/// </summary>
	private static decimal RoundDecimal(float value) {
		return decimal.Round((decimal) value, floatValueRoundingDecimalPlaces);
	}

	/// <summary>
	/// The short field names are the wire format, so renaming one breaks codes that were already
	/// shared.
	/// </summary>
	private struct SerializedCarCode {
		public SerializedCarCodeV1 v1;
	}

	private struct SerializedCarCodeV1 {
		public string pf;
		public SerializedPaintStyleV1 ps;
	}

	private struct SerializedPaintStyleV1 {
		public string c;
		public decimal se;
		public decimal ss;
		public decimal rs;
	}
}
