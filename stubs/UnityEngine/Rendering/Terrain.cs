// Stand-in for Unity's Terrain: a heightmapped ground; nothing is drawn, but SampleHeight reads its TerrainData
// (bilinear between heightmap samples), relative to the terrain's own position as in Unity.
namespace UnityEngine
{
	public class Terrain : Behaviour
	{
		public enum MaterialType
		{
			BuiltInStandard,
			BuiltInLegacyDiffuse,
			BuiltInLegacySpecular,
			Custom
		}

		public TerrainData terrainData { get; set; }
		public Material materialTemplate { get; }
		public MaterialType materialType { get; }
		public float basemapDistance { get; set; } = 1000f;
		public float heightmapPixelError { get; set; } = 5f;

		public float SampleHeight(Vector3 worldPosition)
		{
			if (terrainData == null)
				return 0f;
			Vector3 size = terrainData.size;
			Vector3 local = worldPosition - transform.position;
			int last = terrainData.heightmapResolution - 1;
			float x = Mathf.Clamp01(size.x > 0f ? local.x / size.x : 0f) * last;
			float z = Mathf.Clamp01(size.z > 0f ? local.z / size.z : 0f) * last;
			int x0 = Mathf.Min(Mathf.FloorToInt(x), last - 1), z0 = Mathf.Min(Mathf.FloorToInt(z), last - 1);
			if (last < 1)
				return terrainData.HeightAt(0, 0) * size.y;
			float fx = x - x0, fz = z - z0;
			float near = Mathf.Lerp(terrainData.HeightAt(x0, z0), terrainData.HeightAt(x0 + 1, z0), fx);
			float far = Mathf.Lerp(terrainData.HeightAt(x0, z0 + 1), terrainData.HeightAt(x0 + 1, z0 + 1), fx);
			return Mathf.Lerp(near, far, fz) * size.y;
		}
	}
}
