// Stand-in for Unity's TextGenerator: measures text (see TextMetrics): the preferred height is the number of lines,
// wrapped to the settings' width, times the line height.
namespace UnityEngine
{
	public class TextGenerator
	{
		public float GetPreferredHeight(string str, TextGenerationSettings settings)
		{
			int lines = TextMetrics.Lines(str, settings.fontSize, settings.generationExtents.x).Count;
			return lines * settings.fontSize * settings.lineSpacing;
		}

		public void Invalidate()
		{
		}
	}
}
