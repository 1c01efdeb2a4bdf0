/*
 * Bundles a car's movement recording and its mesh deformation recording into one aggregate, built
 * only through three static factories. The factories record a live car, load saved data, or replay
 * another recording's data as a ghost on a different car. Saved data begins with a format version
 * int. When that version does not match, null is passed to both parts instead of the reader.
 * Duration, race start time, read-only state and lap times all come from the movement part.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// A recording of the data necessary to reconstruct a car over time - uses a combination of CarMovementReplayRecording and MeshDeformationRecording
/// </summary>
public class CarReplayRecording : AggregateReplayRecording
{
    /// <summary>
    /// Private, so callers must use one of the factories. The base is given both parts as a
    /// two-element array, movement first.
    /// </summary>
    private CarReplayRecording(CarScript carScript, CarMovementReplayRecording movementRecording, MeshDeformationRecording meshDeformationRecording)
        : base(new IReplayRecording[] { movementRecording, meshDeformationRecording })
    {
        this.CarScript = carScript;
        this.movementRecording = movementRecording;
        this.meshDeformationRecording = meshDeformationRecording;
    }

    public static CarReplayRecording CreateToRecordCar(CarScript carScript, Transform playerCarPosition, int initialCapacity, RaceStartManager raceStartManager)
    {
        // Freeze means that past the end, PlaybackPaused applies nothing, so the car stays at the
        // last pose it was given.
        CarMovementReplayRecording movementRecording = new CarMovementReplayRecording(carScript,
            playerCarPosition, initialCapacity, raceStartManager, AfterEndBehaviour.Freeze);
        MeshDeformationRecording meshDeformationRecording = new MeshDeformationRecording(carScript, raceStartManager);
        return new CarReplayRecording(carScript, movementRecording, meshDeformationRecording);
    }

    /// <summary>
    /// Written first by WriteToBinaryWriter and compared on load.
    /// </summary>
    private const int CarReplayRecordingFileFormatVersion = 2;

    public static CarReplayRecording CreateToPlayBackFromBinaryReader(CarScript carScript, BinaryReader reader, RaceStartManager raceStartManager, AfterEndBehaviour afterEndBehaviour)
    {
        int fileFormatVersion = reader.ReadInt32();

        // When the version differs, the movement part gets a null reader, loads no frames and
        // stays writable.
        bool playBackData = fileFormatVersion == CarReplayRecordingFileFormatVersion;

        CarMovementReplayRecording movementRecording = new CarMovementReplayRecording(carScript, playBackData ? reader : null, raceStartManager, afterEndBehaviour);
        MeshDeformationRecording meshDeformationRecording = new MeshDeformationRecording(carScript, playBackData ? reader : null, raceStartManager);
        return new CarReplayRecording(carScript, movementRecording, meshDeformationRecording);
    }

    public static CarReplayRecording CreateAsGhostForOtherRecording(CarScript carScript, CarReplayRecording viewOtherRecording, RaceStartManager raceStartManager)
    {
        // Hide makes the ghost jump to the base class's invisibility frame once playback time
        // passes the end of the other recording.
        CarMovementReplayRecording movementRecording = new CarMovementReplayRecording(carScript, viewOtherRecording.movementRecording, raceStartManager, AfterEndBehaviour.Hide);
        MeshDeformationRecording meshDeformationRecording = new MeshDeformationRecording(carScript, viewOtherRecording.meshDeformationRecording, raceStartManager);
        return new CarReplayRecording(carScript, movementRecording, meshDeformationRecording);
    }


    public float GetLapStartTimeIntoRecording(int lapNumberOneBased)
    {
        return movementRecording.GetLapStartTimeIntoRecording(lapNumberOneBased);
    }
    public CarScript CarScript { get; private set; }
    /// <summary>
    /// The deformation part's read-only flag is not consulted.
    /// </summary>
    public override bool IsReadOnly { get { return movementRecording.IsReadOnly; } }

    public override void WriteToBinaryWriter(BinaryWriter writer)
    {
        // Writes the version, then movement data, then deformation data, which is the order
        // CreateToPlayBackFromBinaryReader reads them.
        writer.Write(CarReplayRecordingFileFormatVersion);
        movementRecording.WriteToBinaryWriter(writer);
        meshDeformationRecording.WriteToBinaryWriter(writer);
    }


    public override float TotalDuration { get { return movementRecording.TotalDuration; } }
    public override float RaceStartTimeIntoRecording { get { return movementRecording.RaceStartTimeIntoRecording; } }


    public override RigidbodyReplayRecording MovementRecording
    {
        get { return movementRecording; }
    }
    
    
    private readonly CarMovementReplayRecording movementRecording;
    private readonly MeshDeformationRecording meshDeformationRecording;
}
