// Stand-in for Unity's TextGenerationSettings: how a TextGenerator lays text out.
namespace UnityEngine
{
	public struct TextGenerationSettings
	{
		public int fontSize;
		public float lineSpacing;
		public Vector2 generationExtents;
		public bool generateOutOfBounds;
	}
}
