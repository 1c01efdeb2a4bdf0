using UnityEngine;

/// <summary>
/// A country a driver can race for, with its flag.
/// </summary>
public class Nationality {
	public Nationality(string countryCode, Sprite flagHires) {
		CountryCode = countryCode;
		FlagHires = flagHires;
	}

	/// <summary>
	/// ISO 3166-1 alpha-2, upper case, e.g. "GB". Stored as the driver's nationality.
	/// </summary>
	public string CountryCode { get; private set; }

	public Sprite FlagHires { get; private set; }
}
