/*
 * Base for player and NPC drivers: holds the GUID and nationality, read from a row's driver_guid
 * and nationality columns, and a factory that picks the subclass from driver_type.
 */
using LinqUtils;

public abstract class Driver {
	public const string DriverTypePc = "pc";
	public const string DriverTypeNpc = "npc";

	protected Driver(string driverGuid, string nationality) {
		this.DriverGuid = driverGuid;
		this.Nationality = nationality;
	}

	protected Driver(SQLiteQuery fromCurrentRow) : this(fromCurrentRow.GetString("driver_guid"), fromCurrentRow.GetString("nationality")) {}

	public abstract string FullNameFormatted { get; }

	/// <summary>
	/// A GUID uniquely identifying the driver.
	/// </summary>
	/// <value>The driver guid.</value>
	public string DriverGuid { get; set; }

	public string Nationality { get; set; }

	public static Driver FromCurrentRowDetectingType(SQLiteQuery row) {
		Driver driver;
		// Any driver_type other than "npc" falls through to PcDriver.
		if (row.GetString("driver_type") == Driver.DriverTypeNpc) {
			driver = new NpcDriver(row);
		} else {
			driver = new PcDriver(row);
		}
		return driver;
	}
}
