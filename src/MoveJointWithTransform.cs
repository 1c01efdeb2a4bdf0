/*
 * Keeps a joint's anchor following another transform every physics step, so the attachment point
 * moves as that transform moves relative to this body. The anchor is recomputed from its starting
 * position taken as a point in MoveWithTransform's space. For a hinge with limits, the original
 * limits are shifted by the relative Z rotation.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class MoveJointWithTransform : MonoBehaviour
{
	public Joint Joint;
	public Transform MoveWithTransform;

	private Transform thisTransform;
	private Vector3 origJointAnchor;
    private HingeJoint jointAsHingeJoint;
    private JointLimits origHingeJointLimits;

    private void Start()
	{
		if (Joint.gameObject != gameObject)
		{
			throw new ArgumentException("MoveJointWithTransform needs to be placed on the same GameObject as the Joint it works with");
		}

		thisTransform = transform;
		origJointAnchor = Joint.anchor;
		Joint.autoConfigureConnectedAnchor = false; // Allow us to change the anchor without reseting the connectedAnchor on every update

        jointAsHingeJoint = Joint as HingeJoint;
        if (jointAsHingeJoint != null) {
            origHingeJointLimits = jointAsHingeJoint.limits;
        }
	}

	private void FixedUpdate()
	{
		Joint.anchor = thisTransform.InverseTransformPoint(MoveWithTransform.TransformPoint(origJointAnchor));

        if (jointAsHingeJoint != null && jointAsHingeJoint.useLimits) {
            Quaternion rot = Quaternion.Inverse(thisTransform.rotation) * MoveWithTransform.rotation;
            // Wraps the angle into -180..180; e.g. 350 becomes -10, so limits of -20..20 shift to
            // -10..30.
            float eulerZ = Mathf.Repeat(rot.eulerAngles.z + 180, 360) - 180;

            JointLimits limits = origHingeJointLimits;
            limits.min -= eulerZ;
            limits.max -= eulerZ;
            jointAsHingeJoint.limits = limits;
        }
    }
}
