using UnityEngine;
using System;

/* Represents a mutable deformable hull.
 * This is built of a pristine mesh (never deformed) and a deformed mesh, as well as sources for calculating the damage proportion at any given time.
 * The deformed mesh data is stored and mutated internally, and deformed meshes are exposed as a Mesh from this class.
 * The mesh itself has no knowledge of this OOP structure; it's just a name for the triangles and associated vertex information.
 */
public class Hull
{
	public Hull(Mesh mesh)
	{	// Store a mutable copy of the mesh's vertices in the deformed state,
		// and a pristine immutable copy of the mesh's vertices in the undeformed state.
		// Initially the deformed and pristine state are identical:
		m_DeformedVertices = new Vector3[mesh.vertices.Length];
		m_PristineVertices = new Vector3[mesh.vertices.Length];
		// The source mesh is never written to, so its other users stay undented.
		Array.Copy(mesh.vertices, m_DeformedVertices, mesh.vertices.Length);
		Array.Copy(mesh.vertices, m_PristineVertices, mesh.vertices.Length);

		// Store a copy of vertex normals, in a simply-owned array, and to save
		// having to keep a reference to the potentially-live-loaded mesh to
		// copy in the fallback case that recalculation of them is requested.
		// Initially these are identical to the pristine normals, so we could store references 
		// to that, but it's pointless as it will only use more memory over time.
		m_Normals = new Vector3[mesh.normals.Length];
		Array.Copy(mesh.normals, m_Normals, mesh.normals.Length);

		// For rendering, we need a mesh to actually deform.  We create our own here.
		m_DeformedMesh = new Mesh();
		// ...fill it with all the pristine values; then only the vertices will be deformed later.
		m_DeformedMesh.vertices = m_DeformedVertices;
		m_DeformedMesh.triangles = mesh.triangles;
		m_DeformedMesh.normals = m_Normals;
		m_DeformedMesh.uv = mesh.uv;
		// We'll be modifying and deforming this mesh, so mark it as dynamic for repeated deformations (GPU bandwidth).
		m_DeformedMesh.MarkDynamic();
	}

	public float DamageProportion
	{
		get
		{
			return m_DamageProportion;
		}
	}

	public void Impact(
		Vector3 impactPoint,
		float impactRadius,
		Vector3 displacement,
		float maxVertexDisplacementFromOriginal)
	{
		float squaredImpactRadius = impactRadius * impactRadius;
		// Pushedness is the squared offset divided by this, so it is 0 at the pristine position
		// and 1 at the limit, and half the limit scores 0.25.
		float squaredMaximumDistanceFromOriginal = maxVertexDisplacementFromOriginal * maxVertexDisplacementFromOriginal;
		for (int i = 0; i < m_DeformedVertices.Length; i++)
		{
			Vector3 deformedVertex = m_DeformedVertices[i];
			Vector3 vertexDisplacementFromImpactPoint = deformedVertex - impactPoint;

			// Distance is measured from the current, already dented position. Vertices exactly on
			// the radius are skipped, which keeps dent_proportion above zero.
			if (vertexDisplacementFromImpactPoint.sqrMagnitude >= squaredImpactRadius)
			{
				// The vertex is too far away to be affected by the dent.
				continue;
			}

			// We recalculate these quantities, not only to use them in a moment, but to "diff" them later.
			float oldVertexPushedness = (m_DeformedVertices[i] - m_PristineVertices[i]).sqrMagnitude / squaredMaximumDistanceFromOriginal;

			// The pushedness factor:
			// dent_proportion is inversely proportional to distance from impactPoint.
			// limit_proportion ensures we don't exceed a maximum difference between the deformed vertex and
			//   the underlying pristine vertex.
			float dent_proportion = 1.0f - vertexDisplacementFromImpactPoint.magnitude / impactRadius;
			// With radius 2, a vertex 0.5 from the impact point has dent_proportion 0.75 and moves
			// by three quarters of the displacement.
			m_DeformedVertices[i] = deformedVertex + displacement * dent_proportion;
			{
				Vector3 vector_from_pristine = m_DeformedVertices[i] - m_PristineVertices[i];
				if (vector_from_pristine.sqrMagnitude > squaredMaximumDistanceFromOriginal)
				{
					// Clamping around the pristine vertex keeps every vertex within the maximum
					// distance, so new pushedness stays at about 1 at most.
					m_DeformedVertices[i] = m_PristineVertices[i] + Vector3.ClampMagnitude(
						vector_from_pristine,
						maxVertexDisplacementFromOriginal);
				}
			}

			// We recalculate these quantities, not only to use them in a moment, but to "diff" them later.
			float newVertexPushedness = (m_DeformedVertices[i] - m_PristineVertices[i]).sqrMagnitude / squaredMaximumDistanceFromOriginal;

			// Proportional damage only.  This is the remaining damage-sensitive source; so we only need to update it here.
			float deltaVertexPushedness = newVertexPushedness - oldVertexPushedness;
			// Each vertex adds at most 1/N, so the total reaches 1 only when every vertex sits at
			// the limit. With 1000 vertices, one vertex moving from pristine to half the limit
			// gives pushedness 0.25 and adds 0.00025.
			m_DamageProportion += deltaVertexPushedness / m_DeformedVertices.Length;
		}
	}

	public Mesh GetDeformedMesh(bool recalculateNormals)
	{
		// We do this every time for safety; this may or may not be duplicative.
		m_DeformedMesh.vertices = m_DeformedVertices;
		if (recalculateNormals)
		{
			m_DeformedMesh.RecalculateNormals();
		}
		return m_DeformedMesh;
	}

	public void RepairAllDamage()
	{
		// Only the arrays change here; the rendered mesh keeps its dents until GetDeformedMesh
		// copies the vertices in again.
		Array.Copy(m_PristineVertices, m_DeformedVertices, m_DeformedVertices.Length);
		m_DamageProportion = 0.0f;
	}

	// These vertices get deformed over time by impacts:
	Vector3[] m_DeformedVertices;
	// These vertices remain the same (as long as we never load a different mesh):
	Vector3[] m_PristineVertices;
	// These vertices remain the same (given that our deformation algorithm doesn't rotate the vertices):
	Vector3[] m_Normals;
	// This convenient copy can be mutated by deforming it, then later deformed meshes can be exposed.
	Mesh m_DeformedMesh;
	// This metric can be incrementally updated as the mesh deforms.
	float m_DamageProportion;
}
