/*
 * Holds scene references and race settings on one component at the scene root. The race fields are
 * hidden from the Unity inspector with HideInInspector. The terrain, containers, splines and fog
 * flag are shown there, for scene elements assigned in the editor.
 */
using UnityEngine;

/// <summary>
/// Assigned to the root of a game scene. Holds references to key scene elements 
/// and race data.
/// </summary>
public class SceneSetup : MonoBehaviour
{
    [HideInInspector]
    public CarScript PlayerCar;
    [HideInInspector]
    public Transform RaceCarsContainer;
    
    [HideInInspector]
    public int NumLapsInRace;
    [HideInInspector]
    public int RaceId;
    [HideInInspector]
    public int RaceSequenceNumber;
    [HideInInspector]
    public string RaceLeagueGuid;
    [HideInInspector]
    public LeagueType RaceLeagueType;
    [HideInInspector]
    public CareerLeagueInfo RaceCareerLeagueInfoOrNull;
    [HideInInspector]
    public GlobalMultiplayerLeagueSummary RaceGlobalMultiplayerLeagueSummaryOrNull;
    [HideInInspector]
    public float QuickRaceMaxPrize;

    public Terrain Terrain;
    
    public Transform StaticSceneryContainer;
    public Transform DynamicSceneryContainer;
    
    public CurvySpline WaypointsSpline;
    /// <summary>
    /// An array, so a scene can list several racing-line splines alongside the single waypoints
    /// spline.
    /// </summary>
    public CurvySpline[] RacingLineSplines;
    public Transform CheckpointsContainer;
    public Transform NoRespawnZonesContainer;
    
    public bool FogAtRuntime;
}
