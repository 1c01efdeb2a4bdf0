/// <summary>
/// Represents a fake driver for a league.
/// </summary>
public class NpcDriver : Driver
{
    /// <summary>
    /// The last name goes first and the first name second, so FullNameFormatted turns "Ana" and
    /// "Silva" into "SILVA, Ana".
    /// </summary>
    private const string FullNameFormat = "{0}, {1}";
    public NpcDriver(string driverGuid, string nationality, CarCode carCode,
        string firstName, string lastName,
        float skill) : base(driverGuid, nationality)
    {
        FirstName = firstName;
        LastName = lastName;
        Skill = skill;
        CarCode = carCode;
    }
    /// <summary>
    /// The base Driver constructor reads its columns from the same row first. This constructor then
    /// reads the npc_ columns, narrows the stored double skill to float, and parses the car code
    /// from its string with CarCode.Deserialize.
    /// </summary>
    public NpcDriver(SQLiteQuery fromCurrentRow) : base(fromCurrentRow)
    {
        FirstName = fromCurrentRow.GetString("npc_firstname");
        LastName = fromCurrentRow.GetString("npc_lastname");
        Skill = (float)fromCurrentRow.GetDouble("npc_skill");
        CarCode = CarCode.Deserialize(fromCurrentRow.GetString("npc_car_code"));
    }

    public string FirstName { get; set; }
    public string LastName { get; set; }
    public float Skill { get; set; }
    public CarCode CarCode { get; set; }
    /// <summary>
    /// ToUpperInvariant is called on LastName, so a null last name throws when this is read.
    /// </summary>
    public override string FullNameFormatted { get { return string.Format(FullNameFormat, LastName.ToUpperInvariant(), FirstName); } }
}
