/*
 * Collects drivers one at a time into a comma-separated rich-text list of names and works out the
 * player's rank text. A driver's rank is their 1-based position in the order AddDriver is called.
 */
using System.Text;

public class PlayerRankInfo {
	const int maxDriverNamesInString = 10;

	/// <summary>
	/// Drivers who have points are wrapped in a green colour tag; the others are shown plain.
	/// </summary>
	const string DriverHavingParticipatedFormat = "<#25C725>{0}</color>";
	const string DriverNotHavingParticipatedFormat = "{0}";
	const string NoValue = "—";
	const string PlayerRankTextFormat = "#{0}";

	string playerDriverGuid;
	StringBuilder driverNames;
	int numDrivers;
	
	public PlayerRankInfo(string leagueGuid, string playerDriverGuid) {
		this.LeagueGuid = leagueGuid;
		this.driverNames = new StringBuilder();
		this.numDrivers = 0;
		this.PlayerRankText = string.Empty;
		this.playerDriverGuid = playerDriverGuid;
	}

	public string LeagueGuid { get; private set; }
	public string PlayerRankText { get; private set; }
	
	public void AddDriver(Driver driver, int? totalPoints) {
		bool driverParticipated = totalPoints != null;

        // Names after the tenth are left out of the list, but numDrivers still counts them, so a
        // player added twelfth still gets "#12".
        if (this.numDrivers < maxDriverNamesInString) {
			if (this.numDrivers > 0) this.driverNames.Append(", ");
			this.driverNames.AppendFormat(driverParticipated ? DriverHavingParticipatedFormat: DriverNotHavingParticipatedFormat, driver.FullNameFormatted);
		}

		this.numDrivers++;

		bool isPlayer = driver.DriverGuid == this.playerDriverGuid;
		// A player with null points gets "—" instead of a rank number.
		if (isPlayer) {	PlayerRankText = driverParticipated ? string.Format(PlayerRankTextFormat, this.numDrivers) : NoValue; }
	}

	public string GetDriverNamesListRichText() {
		return this.driverNames.ToString();
	}
}
