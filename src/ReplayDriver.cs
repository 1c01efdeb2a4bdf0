using System;
using UnityEngine;

/// <summary>
/// Driver with more information applicable to Replay mode.
/// </summary>
/// Note that since Npc and Pc drivers also feed into their own
/// COM-driven transient races, this is something of a special
/// driver for replays only.
public class ReplayDriver : Driver
{
    private string _fullNameFormatted;
    /// <summary>
    /// Only the GUID, nationality and formatted name are copied; subtype data such as NPC skill or
    /// car is not kept.
    /// </summary>
    private ReplayDriver(Driver copyDriverInfo, bool isSolid, float timeScale, string replayGuidIfApplicable)
        : base(copyDriverInfo.DriverGuid, copyDriverInfo.Nationality)
    {
        // Solid cars need a replay to drive them, so they cannot be built without a GUID.
        if (isSolid && string.IsNullOrEmpty(replayGuidIfApplicable))
            throw new ArgumentException("For solid ReplayDrivers, you must specify a replay GUID.");

        // The name is captured once at creation, so later changes to the source driver's name are
        // not seen here.
        _fullNameFormatted = copyDriverInfo.FullNameFormatted;
        IsSolid = isSolid;
        TimeScale = timeScale;
        ReplayGuidIfApplicable = replayGuidIfApplicable;
    }
    public override string FullNameFormatted { get { return _fullNameFormatted; } }
    public bool IsSolid { get; private set; }
    public float TimeScale { get; private set; }
    public string ReplayGuidIfApplicable { get; private set; }

    /// <summary>
    /// Only solid cars take a time scale; ghost and invisible cars always run at 1.0.
    /// </summary>
    public static ReplayDriver NewAsSolidCar(Driver copyDriverInfo, string replayGuid, float timeScale)
    {
        if (string.IsNullOrEmpty(replayGuid))
            throw new ArgumentNullException("replayGuid");
        return new ReplayDriver(copyDriverInfo, true, timeScale, replayGuid);
    }
    public static ReplayDriver NewAsGhostCar(Driver copyDriverInfo, string replayGuid)
    {
        if (string.IsNullOrEmpty(replayGuid))
            throw new ArgumentNullException("replayGuid");
        return new ReplayDriver(copyDriverInfo, false, 1.0f, replayGuid);
    }
    public static ReplayDriver NewAsInvisibleCompetitor(Driver copyDriverInfo)
    {
        // Invisible competitors have no replay, so the GUID stays null; this is allowed only
        // because the car is not solid.
        return new ReplayDriver(copyDriverInfo, false, 1.0f, null);
    }
}
