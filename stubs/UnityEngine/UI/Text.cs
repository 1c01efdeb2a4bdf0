// Stand-in for Unity's UI Text: a Graphic showing a string; measured by its TextGenerator (no glyphs are drawn).
namespace UnityEngine.UI
{
	public class Text : MaskableGraphic
	{
		string value = "";
		TextGenerator generator;

		internal int fontSize = 14;
		internal float lineSpacing = 1f;

		public virtual string text
		{
			get { return value; }
			set
			{
				this.value = value ?? "";
				SetVerticesDirty();
			}
		}

		public TextGenerator cachedTextGenerator
		{
			get { return generator ?? (generator = new TextGenerator()); }
		}

		public TextGenerationSettings GetGenerationSettings(Vector2 extents)
		{
			return new TextGenerationSettings { fontSize = fontSize, lineSpacing = lineSpacing, generationExtents = extents, generateOutOfBounds = true };
		}
	}
}
