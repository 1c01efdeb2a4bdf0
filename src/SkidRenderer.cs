/*
 * Owns one dynamic mesh of 600 quads used as a ring buffer of skid marks; once it wraps, each
 * AddQuad overwrites the oldest quad. Triangles, UVs and translucent black colours are built once,
 * and later only vertex positions change. Vertices are uploaded in LateUpdate only on frames where
 * AddQuad or ClearAllSkidMarks ran.
 */
using UnityEngine;

public class SkidRenderer : MonoBehaviour
{
	const int NumQuads = 600;
	const int NumTriangles = NumQuads * 2;
	/// <summary>
	/// Four vertices per quad, 2400 in all.
	/// </summary>
	const int NumVertices = NumTriangles * 2;

	private Vector3[] vertices;

	private Mesh mesh;
	private int nextQuadIndex;
	private int lastModifiedVerticesOnFrameNumber;

	void Start() {
		mesh = new Mesh ();
		mesh.MarkDynamic ();
		GetComponent <MeshFilter> ().mesh = mesh;

		vertices = new Vector3[NumVertices];
		int[] triangles = new int[NumTriangles * 3];
		Vector2[] uv = new Vector2[NumVertices];
		Color[] colors = new Color[NumVertices];
		Color skidColor = Color.black;
		skidColor.a = 0.4f;
		for (var i = 0; i < NumQuads; i++)
		{
			triangles[i * 6 + 0] = i * 4 + 0;
			triangles[i * 6 + 1] = i * 4 + 1;
			triangles[i * 6 + 2] = i * 4 + 2;
			
			triangles[i * 6 + 3] = i * 4 + 0;
			triangles[i * 6 + 4] = i * 4 + 2;
			triangles[i * 6 + 5] = i * 4 + 3;
			
			uv[i * 4 + 0] = new Vector2(0, 0);
			uv[i * 4 + 1] = new Vector2(0, 1);
			uv[i * 4 + 2] = new Vector2(1, 1);
			uv[i * 4 + 3] = new Vector2(1, 0);

			colors[i * 4 + 0] = skidColor;
			colors[i * 4 + 1] = skidColor;
			colors[i * 4 + 2] = skidColor;
			colors[i * 4 + 3] = skidColor;
		}

		mesh.vertices = vertices;
		mesh.uv = uv;
		mesh.triangles = triangles;
		mesh.colors = colors;
		mesh.RecalculateNormals ();
		// Vertices can sit anywhere on the track, so a fixed 10000-unit box is set rather than
		// recomputing bounds as they change.
		mesh.bounds = new Bounds (Vector3.zero, 10000 * Vector3.one);
	}

	public void AddQuad(Vector3 backLeft, Vector3 backRight, Vector3 frontLeft, Vector3 frontRight) {
		vertices [nextQuadIndex * 4 + 0] = backLeft;
		vertices [nextQuadIndex * 4 + 1] = backRight;
		vertices [nextQuadIndex * 4 + 2] = frontRight;
		vertices [nextQuadIndex * 4 + 3] = frontLeft;
		// Wraps to 0 after quad 599, so the oldest mark is reused.
		nextQuadIndex = (nextQuadIndex + 1) % NumQuads;
		lastModifiedVerticesOnFrameNumber = Time.frameCount;
	}

	public void ClearAllSkidMarks() {
		// All-zero vertices collapse every quad to a point, so nothing is drawn.
		System.Array.Clear (vertices, 0, vertices.Length);
		lastModifiedVerticesOnFrameNumber = Time.frameCount;
	}

	void LateUpdate() {
		if (Time.frameCount == lastModifiedVerticesOnFrameNumber) {
			mesh.vertices = vertices;
		}
	}

}
