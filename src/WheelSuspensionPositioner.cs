/*
 * Each frame, moves every child wheel mesh to the world position its WheelCollider reports,
 * without touching rotation. Start pairs each collider with the first MeshFilter beneath it, so
 * both arrays share indices.
 */
using UnityEngine;

public class WheelSuspensionPositioner : MonoBehaviour
{
	private WheelCollider[] wheelColliders;
	private int numWheels;
	private Transform[] wheelMeshes;

	void Start()
	{
		wheelColliders = GetComponentsInChildren<WheelCollider>();
		numWheels = wheelColliders.Length;
		wheelMeshes = new Transform[numWheels];
		for (var i = 0; i < numWheels; i++)
		{
			wheelMeshes[i] = wheelColliders[i].GetComponentInChildren<MeshFilter>().transform;
		}
	}

	// Update is called once per frame
	void Update()
	{
		Vector3 Position;
		Quaternion Rotation;
		for (var i = 0; i < numWheels; i++)
		{
			wheelColliders[i].GetWorldPose(out Position, out Rotation);
			wheelMeshes[i].position = Position;
		}
	}
}
