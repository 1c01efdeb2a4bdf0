/*
 * Feeds a shader the player's position along the track so the mesh material can react to it. Init
 * must run first: it caches the player's lap progress and the spline length, then samples the
 * position every 0.2 s. Each frame eases a smoothed position toward the latest sample and writes
 * both values to the shared material.
 */
using UnityEngine;

[RequireComponent(typeof (MeshRenderer))]
[RequireComponent(typeof (MeshFilter))]
public class CornerVisionMesh : MonoBehaviour
{
    public float InterpolationAngle = 12;
    public float Height = 1.5f;
    public float ElevationAboveRoad = 0.3f;

    private Material material;
    private float trackLength;
    private LapProgressWatcher playerProgressWatcher;
    private float instantPlayerTrackPos;
    private float smoothedPlayerTrackPos;
    
    public void Init(CarScript playerCar)
    {
        playerProgressWatcher = playerCar.LapProgressWatcher;
        var setup = FindObjectOfType<SceneSetup>();
        material = GetComponent<MeshRenderer>().sharedMaterial;
        // The spline is refreshed before its Length is read.
        setup.WaypointsSpline.RefreshImmediately();
        trackLength = setup.WaypointsSpline.Length;
        this.ScheduleRepeating("UpdateFocusTarget", 0.2f);
    }

    void UpdateFocusTarget()
    {
        instantPlayerTrackPos = playerProgressWatcher.ProportionOfLapCompleted * trackLength;
        var signedDifference = smoothedPlayerTrackPos - instantPlayerTrackPos;
        // Stops the smoothing from sweeping backwards across the start line. For example, on a
        // 1000-unit track, smoothed 990 and sample 10 differ by 980, so the smoothed value becomes
        // -10 and then eases forward to 10.
        if (Mathf.Abs(signedDifference) > trackLength/2)
        {
            smoothedPlayerTrackPos += -Mathf.Sign(signedDifference) * trackLength;
        }
    }

    void Update()
    {
        const float ninetyFivePercentResponseTimeSecs = 0.15f;
        // The value reaches 95% of the way to the sample in about 0.15 s, whatever the frame rate.
        smoothedPlayerTrackPos = ExpTween.Next(smoothedPlayerTrackPos, instantPlayerTrackPos, Time.deltaTime, ninetyFivePercentResponseTimeSecs);
     
        material.SetFloat("_TrackLength", trackLength);
        material.SetFloat("_PlayerTrackPos", smoothedPlayerTrackPos);
    }
}
