// Stand-in for Unity's TerrainData: a terrain's heightmap (normalised heights, [y, x]) and splat alphamaps
// ([y, x, layer]), kept and copied out in blocks as Unity does; trees are not kept.
namespace UnityEngine
{
	public class TerrainData : Object
	{
		float[,] heights = new float[33, 33];
		internal float[,,] alphamaps = new float[16, 16, 0];

		public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

		/// <summary>Samples per side; setting it starts a flat heightmap of that resolution.</summary>
		public int heightmapResolution
		{
			get { return heights.GetLength(0); }
			set { heights = new float[value, value]; }
		}

		public int heightmapWidth
		{
			get { return heights.GetLength(1); }
		}

		public int heightmapHeight
		{
			get { return heights.GetLength(0); }
		}

		public int alphamapWidth
		{
			get { return alphamaps.GetLength(1); }
		}

		public int alphamapHeight
		{
			get { return alphamaps.GetLength(0); }
		}

		public int alphamapLayers
		{
			get { return alphamaps.GetLength(2); }
		}

		/// <summary>No trees are kept.</summary>
		public int treeInstanceCount
		{
			get { return 0; }
		}

		internal float HeightAt(int x, int y)
		{
			return heights[y, x];
		}

		public float[,] GetHeights(int xBase, int yBase, int width, int height)
		{
			var result = new float[height, width];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					result[y, x] = heights[yBase + y, xBase + x];
			return result;
		}

		public void SetHeights(int xBase, int yBase, float[,] values)
		{
			for (int y = 0; y < values.GetLength(0); y++)
				for (int x = 0; x < values.GetLength(1); x++)
					heights[yBase + y, xBase + x] = Mathf.Clamp01(values[y, x]);
		}

		public float[,,] GetAlphamaps(int x, int y, int width, int height)
		{
			int layers = alphamapLayers;
			var result = new float[height, width, layers];
			for (int j = 0; j < height; j++)
				for (int i = 0; i < width; i++)
					for (int l = 0; l < layers; l++)
						result[j, i, l] = alphamaps[y + j, x + i, l];
			return result;
		}
	}
}
