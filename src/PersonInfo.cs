/// <summary>
/// A random person for a computer driver, from PopulationDb.
/// </summary>
public class PersonInfo {
	public string FirstName { get; set; }

	public string LastName { get; set; }

	/// <summary>
	/// "LAST, First", as shown in league tables.
	/// </summary>
	public string FullNameFormatted { get; set; }

	public Nationality Nationality { get; set; }
}
