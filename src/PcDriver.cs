/*
 * Models a player driver, built either from explicit values or from the current row of a
 * SQLiteQuery, with an optional location and global multiplayer level. The row constructor reads
 * location and level only if the query returned those columns, so rows without them leave both
 * null.
 */
using System;

/// <summary>
/// Represents a player of Project C.
/// </summary>
public class PcDriver : Driver
{
    public PcDriver(string driverGuid, string nationality, string displayName) : base(driverGuid, nationality)
    {
        DisplayName = displayName;
    }
    /// <summary>
    /// Chains to the three-argument constructor so DisplayName is set first. It always creates a
    /// location, even if every part is null.
    /// </summary>
    public PcDriver(string driverGuid, string nationality, string displayName, int? globalMultiplayerLevel, 
        string locCity, string locRegion, string locCountry, string locContinent) : this(driverGuid, nationality, displayName)
    {
        GlobalMultiplayerLevel = globalMultiplayerLevel;
        LocationOrNull = new PcDriverLocation(locCity, locRegion, locCountry, locContinent);
    }
    public PcDriver(SQLiteQuery fromCurrentRow) : base(fromCurrentRow)
    {
        DisplayName = fromCurrentRow.GetString("pc_display_name");
        // Checking the column names lets one constructor serve queries with or without location
        // columns.
        if (Array.IndexOf(fromCurrentRow.Names, "pc_loc_city") >= 0)
            LocationOrNull = new PcDriverLocation(fromCurrentRow);
        // If the column is present but holds null, the level is still null.
        if (Array.IndexOf(fromCurrentRow.Names, "pc_gm_level") >= 0)
            GlobalMultiplayerLevel = fromCurrentRow.GetIntegerWithNullCheck("pc_gm_level");
    }
    public string DisplayName { get; set; }
    public override string FullNameFormatted { get { return DisplayName; } }
    /// <summary>
    /// Null for the three-argument constructor or a row lacking pc_loc_city.
    /// </summary>
    public PcDriverLocation LocationOrNull { get; private set; }
    public int? GlobalMultiplayerLevel { get; private set; }
}

public class PcDriverLocation
{
    public PcDriverLocation(string locCity, string locRegion, string locCountry, string locContinent)
    {
        City = locCity;
        Region = locRegion;
        Country = locCountry;
        Continent = locContinent;
    }
    /// <summary>
    /// Every part is read with a null check, so single parts can be null while the location object
    /// exists.
    /// </summary>
    public PcDriverLocation(SQLiteQuery fromCurrentRow) : this(
        fromCurrentRow.GetStringWithNullCheck("pc_loc_city"),
        fromCurrentRow.GetStringWithNullCheck("pc_loc_region"),
        fromCurrentRow.GetStringWithNullCheck("pc_loc_country"),
        fromCurrentRow.GetStringWithNullCheck("pc_loc_continent"))
    {
    }
    public string City { get; private set; }
    public string Region { get; private set; }
    public string Country { get; private set; }
    public string Continent { get; private set; }
}
