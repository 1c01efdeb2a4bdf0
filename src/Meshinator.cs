/*
 * Turns physics collisions on this rigidbody into dents in a mesh. HandleCollision filters by
 * impulse, picks a contact and derives an inward motion scaled by impulse strength.
 * ApplyImpactAtPointInternal converts that point and motion into the mesh's local space and stores
 * them in fields. Start builds two closures: one runs Hull.Impact on those fields, and the other
 * swaps the deformed mesh into the MeshFilter and clears m_Calculating. That flag lets only one
 * impact be pending at a time, and Start must run before any impact or repair, because it creates
 * the closures.
 */
using UnityEngine;
using System;

public sealed class MonoPInvokeCallbackAttribute : System.Attribute
{
    public MonoPInvokeCallbackAttribute(System.Type type) { }
}

[RequireComponent(typeof(Rigidbody))]
public class Meshinator : MonoBehaviour
{
	public static bool EnableMeshDeformation = true;
	
	// These instance fields are exposed for convenient editing, and for collaboration with other components.
	public float MinSqrtImpulse;
	public float MaxSqrtImpulse;
	public float MinDentRadius;
	public float MaxDentRadius;
	public float MaxVertexDisplacementFromOriginal;
	public float DisplacementScale;
	public MeshFilter DeformableMesh;
	public delegate void OnDeformedByCollisionHandler(Vector3 localPoint, Vector3 localDisplacementZeroToOne);
	public event OnDeformedByCollisionHandler OnDeformedByCollision;

	public float CurrentDamageProportion { get { return m_Hull.DamageProportion; } }
	bool m_Calculating;
	Vector3 m_NextImpactPointLocalToMesh;
	Vector3 m_NextImpactDisplacementLocalToMesh;
	float m_NextImpactDentRadius;
	Action m_DeformMeshPossiblyOnBackgroundThread;
	Action<bool> m_ApplyDeformationResultOnForegroundThread;
	Hull m_Hull;

	float minImpulseSquared;
	Matrix4x4 fromThisLocalSpaceToDeformableMeshLocalSpace;

	public void Start()
	{
		if (DeformableMesh.sharedMesh == null) {
			Debug.LogWarning("Meshinator is associated with a null mesh, so will not run. This can happen if (e.g.) Blender imports have failed.");
			// Leaving the busy flag set blocks every later impact and repair for good, since the
			// hull and closures are never built.
			m_Calculating = true;
			return;
		}

		PopulatePrivateProperties();
		m_DeformMeshPossiblyOnBackgroundThread = () => {
			m_Hull.Impact(
						  m_NextImpactPointLocalToMesh,
						  m_NextImpactDentRadius,
						  m_NextImpactDisplacementLocalToMesh,
						  MaxVertexDisplacementFromOriginal
						  );
		};
		m_ApplyDeformationResultOnForegroundThread = (bool didMutateMesh) => {
			if (didMutateMesh)
			{
				DeformableMesh.sharedMesh = m_Hull.GetDeformedMesh(/*recalculateNormals:*/true);
			}
			m_Calculating = false;
		};
	}

	void OnValidate()
	{
		if (DeformableMesh == null || DeformableMesh.sharedMesh == null) {
			return;
		}
		PopulatePrivateProperties();
	}

	void PopulatePrivateProperties() {
		m_Hull = new Hull(DeformableMesh.sharedMesh);
		// Raising MinSqrtImpulse to the fourth power makes it comparable with
		// impulse.sqrMagnitude: a MinSqrtImpulse of 2 gives 16, which matches an impulse magnitude
		// of 4, whose square root is 2.
		minImpulseSquared = Mathf.Pow(MinSqrtImpulse, 4.0f);
		// Maps this object's local space through world space into the mesh filter's local space;
		// it is computed once here, so later transform changes are not picked up.
		fromThisLocalSpaceToDeformableMeshLocalSpace = DeformableMesh.transform.worldToLocalMatrix * transform.localToWorldMatrix;
	}

	public void HandleCollision(Collision collision)
	{
		if (m_Calculating || collision.impulse.sqrMagnitude < minImpulseSquared || !EnableMeshDeformation)
		{
			return;
		}

		ContactPoint selectedContact;
		if (!SelectContactPoint(collision, out selectedContact)) {
			return;
		}

		// The fourth root of the squared magnitude is the square root of the impulse magnitude;
		// with min 2, max 6 and an impulse of 16, this gives 4 and a fraction of 0.5, and
		// InverseLerp clamps the fraction to 0..1.
		float sqrtImpulse = Mathf.Pow(collision.impulse.sqrMagnitude, 0.25f);
		float impulseFraction = Mathf.InverseLerp(
			MinSqrtImpulse,
			MaxSqrtImpulse,
			sqrtImpulse);

		// This is the point in our local space strongly dependent on the contact point.
		Vector3 localContactPoint = transform.InverseTransformPoint(selectedContact.point);
		// The motion is a function of the normalized collision vector (but needs to be clipped... otherwise deep penetrations can cause instantaneous explosions).
		Vector3 localCollisionVector = transform.InverseTransformVector(collision.impulse.normalized);
		// Make sure the motion points inwards, towards our local origin.
		bool originIsOnPositiveSide = new Plane(localCollisionVector, localContactPoint).GetSide(Vector3.zero);
		// If the origin lies behind the plane's normal, flip the vector so the motion points
		// toward the origin.
		if (!originIsOnPositiveSide) {
			localCollisionVector *= -1.0f;
		}
		Vector3 localMotion = localCollisionVector * impulseFraction;

		ApplyImpactAtPointInternal(localContactPoint, localMotion, true);

		if (OnDeformedByCollision != null) {
			OnDeformedByCollision(localContactPoint, localMotion);
		}
	}

	static bool SelectContactPoint(Collision collision, out ContactPoint selectedContact)
	{
		int numContacts = collision.contacts.Length;
		for (int i = 0; i < numContacts; i++)
		{
			ContactPoint contact = collision.contacts[i];
			// Takes the first contact whose other collider is the collision's collider; if none
			// match, the collision is ignored.
			if (contact.otherCollider == collision.collider) {
				selectedContact = contact;
				return true;
			}
		}
		selectedContact = default(ContactPoint);
		return false;
	}

	public void ApplyImpactAtPoint(Vector3 localPoint, Vector3 localDisplacementZeroToOne)
	{
		if (!m_Calculating)
		{
			ApplyImpactAtPointInternal(localPoint, localDisplacementZeroToOne, false);
		}
	}

	public void RepairAllDamage()
	{
		if (!m_Calculating)
		{
			m_Hull.RepairAllDamage();
			// Passing true pushes the restored vertices into the mesh filter and recalculates
			// normals.
			m_ApplyDeformationResultOnForegroundThread(true);
		}
	}

	void ApplyImpactAtPointInternal(Vector3 localPoint, Vector3 localDisplacementZeroToOne, bool applyAsynchronously)
	{
		if (!m_Calculating)
		{
			m_Calculating = true;
			// MultiplyPoint3x4 applies the translation to the point, while MultiplyVector ignores
			// it for the displacement.
			m_NextImpactPointLocalToMesh = fromThisLocalSpaceToDeformableMeshLocalSpace.MultiplyPoint3x4(localPoint);
			m_NextImpactDisplacementLocalToMesh = DisplacementScale * fromThisLocalSpaceToDeformableMeshLocalSpace.MultiplyVector(localDisplacementZeroToOne);
			// The radius grows with displacement length: a magnitude of 0.5 with radii 1 and 3
			// gives 2, and Lerp clamps magnitudes above 1.
			m_NextImpactDentRadius = Mathf.Lerp(
									 MinDentRadius,
									 MaxDentRadius,
									 localDisplacementZeroToOne.magnitude);

			if (applyAsynchronously) {
				// Until the apply callback runs, m_Calculating stays set and further impacts and
				// repairs are ignored.
				BestEffortBackgroundWorker.Instance.AddBestEffortTask(
					m_DeformMeshPossiblyOnBackgroundThread,
					m_ApplyDeformationResultOnForegroundThread
				);
			} else {
				m_DeformMeshPossiblyOnBackgroundThread();
				m_ApplyDeformationResultOnForegroundThread(true);
			}
		}
	}
}
