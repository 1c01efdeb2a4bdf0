/*
 * Holds a hinged body at the pose it had relative to its hinge when this object was created,
 * rather than recording anything over time. The constructor stores the connected body's position
 * and rotation in the hinge's local frame. BeginPlayback, PlaybackPaused and EndPlayback put the
 * body back there with zero velocity, while Snapshot and Playback do nothing. The members for
 * saving, duration and read-only state throw NotSupportedException.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Tracks the position of a hinged object relative to its hinge joint.
/// IMPORTANT - only works if the rigidbody-enabled parent of the hinge joint never changes attitude.
/// Currently used for flat tyres hinged to car body.
/// </summary>
public class HingeJointRecording : IReplayRecording
{
    private HingeJoint hingeJoint;

    private Transform hingeJointTransform;
    private Transform connectedBodyTransform;
    private Vector3 connectedBodyOriginalRelativePosition;
    private Quaternion connectedBodyOriginalRelativeRotation;

    public HingeJointRecording(HingeJoint hingeJoint)
    {
        this.hingeJoint = hingeJoint;
        this.hingeJointTransform = this.hingeJoint.transform;
        this.connectedBodyTransform = hingeJoint.connectedBody.transform;
        // The position is stored in the hinge's local space, so TransformPoint can rebuild it
        // wherever the hinge object is now.
        this.connectedBodyOriginalRelativePosition = hingeJointTransform.InverseTransformPoint(connectedBodyTransform.position);
        // The rotation is stored relative to the hinge: hinge × relative gives the body rotation
        // back, which is what ResetConnectedBodyPosition applies.
        this.connectedBodyOriginalRelativeRotation = Quaternion.Inverse(hingeJointTransform.rotation) * connectedBodyTransform.rotation;
    }

    public void Snapshot(float timeIntoRecording)
    {
    }

    public void Playback(float timeSinceRaceStarted)
    {
    }

    public void PlaybackPaused(float timeSinceRaceStarted)
    {
        ResetConnectedBodyPosition();
    }

    public void BeginPlayback(float timeSinceRaceStarted)
    {
        ResetConnectedBodyPosition();
    }

    public void EndPlayback()
    {
        ResetConnectedBodyPosition();
    }

    private void ResetConnectedBodyPosition()
    {
        // Velocities are zeroed so that motion from before the reset does not carry on after the
        // body is moved.
        hingeJoint.connectedBody.velocity = Vector3.zero;
        hingeJoint.connectedBody.angularVelocity = Vector3.zero;

        connectedBodyTransform.position = hingeJointTransform.TransformPoint(connectedBodyOriginalRelativePosition);
        connectedBodyTransform.rotation = hingeJointTransform.rotation * connectedBodyOriginalRelativeRotation;
    }
    public void MakeReadOnly()
    {
        throw new NotSupportedException();
    }

    public bool IsReadOnly { get { throw new NotSupportedException(); } }
    public void WriteToBinaryWriter(BinaryWriter writer)
    {
        throw new NotSupportedException();
    }

    public float TotalDuration { get { throw new NotSupportedException(); } }
    public float RaceStartTimeIntoRecording { get { throw new NotSupportedException(); } }
}
