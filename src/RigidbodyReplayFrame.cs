/*
 * One sample of a body's pose at a time into the recording, plus a steer angle. Write and Read
 * handle the fields in the same order: timestamp, position, rotation, steer angle.
 */
using System.IO;
using UnityEngine;

public struct RigidbodyReplayFrame
{
    public float Timestamp;
    public Vector3 Position;
    public Quaternion Rotation;
    /// <summary>
    /// Set by the car recording; the base CreateSnapshot leaves it at 0.
    /// </summary>
    public float SteerAngle;

    public static void Write(RigidbodyReplayFrame frame, BinaryWriter writer)
    {
        writer.Write(frame.Timestamp);
        SerializationUtils.Write(writer, frame.Position);
        SerializationUtils.Write(writer, frame.Rotation);
        writer.Write(frame.SteerAngle);
    }

    public static RigidbodyReplayFrame Read(BinaryReader reader)
    { 
        return new RigidbodyReplayFrame
        {
            Timestamp = reader.ReadSingle(),
            Position = SerializationUtils.ReadVector3(reader),
            Rotation = SerializationUtils.ReadQuaternion(reader),
            SteerAngle = reader.ReadSingle()
        };
    }
}
