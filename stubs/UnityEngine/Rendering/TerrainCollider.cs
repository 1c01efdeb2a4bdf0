// Stand-in for Unity's TerrainCollider: the terrain's physics shape (nothing collides); its data is kept.
namespace UnityEngine
{
	public class TerrainCollider : Collider
	{
		public TerrainData terrainData { get; set; }
	}
}
