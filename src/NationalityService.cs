using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The nationalities drivers can have, found in each scene with FindObjectOfType. The random pick
/// for computer drivers runs on background threads (PopulationDb), so the list is built once in
/// Awake and only read afterwards.
/// </summary>
public class NationalityService : MonoBehaviour {
	/// <summary>
	/// ISO 3166-1 alpha-2 codes in order of nominal GDP, largest first. population.db holds names
	/// for each of these.
	/// </summary>
	private static readonly string[] CountryCodesByGdpDescending = {
		"US", "CN", "DE", "JP", "IN", "GB", "FR", "IT", "BR", "CA",
		"MX", "KR", "AU", "ES", "ID", "NL", "TR", "CH", "PL", "SE"
	};

	private List<Nationality> nationalities;
	private Dictionary<string, Nationality> nationalitiesByCountryCode;

	void Awake() {
		nationalities = new List<Nationality>();
		nationalitiesByCountryCode = new Dictionary<string, Nationality>(System.StringComparer.OrdinalIgnoreCase);
		foreach (var code in CountryCodesByGdpDescending) {
			// Flags are art, which is not shipped: every flag is a blank placeholder.
			var nationality = new Nationality(code, new Sprite());
			nationalities.Add(nationality);
			nationalitiesByCountryCode.Add(code, nationality);
		}
	}

	public IList<Nationality> NationalitiesByGdpDecending {
		get { return nationalities; }
	}

	/// <summary>
	/// Any offered nationality, each as likely as the others. Safe on any thread.
	/// </summary>
	public Nationality GetRandomNationalityForNPC() {
		return nationalities[NumericUtils.ThreadSafeRandomInRange(0, nationalities.Count)];
	}

	/// <summary>
	/// Null for a null or unknown code. The code's case is ignored.
	/// </summary>
	public Nationality TryFindByCountryCode(string countryCode) {
		Nationality result;
		return countryCode != null && nationalitiesByCountryCode.TryGetValue(countryCode, out result) ? result : null;
	}
}
