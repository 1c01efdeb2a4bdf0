/// <summary>
/// Car models, named after their prefabs in a Resources folder. The names are stored in the
/// database (car_model.model_name) and in prefs, and parsed back by name.
/// </summary>
public enum CarPrefabName {
	HatchbackCar,
	BigPickupTruck,
	CheapSedan,
	StreetModifiedCar,
	VintageSportsCar,
	LargeSUV,
	StreetPerformanceCar,
	TinyCityCar,
	ExecutiveSedan,
	SmallSUV,
	PoliceCar,
	SportSedan,
	SportOffRoader,
	HighPoweredCoupe,
	MillionaireSedan,
	FutureOffRoader,
	DrivingSchoolCar
}
