// Stand-in for Unity's text measurement (shared by Text, TextGenerator and TextMesh Pro): with no font files, text is measured
// with a fixed model: each character advances half an em, lines are one em times the line spacing, and lines wrap
// at spaces when a width is given.
using System.Collections.Generic;

namespace UnityEngine
{
	internal static class TextMetrics
	{
		internal static float LineWidth(string line, float fontSize)
		{
			return line.Length * 0.5f * fontSize;
		}

		/// <summary>The lines text breaks into: at newlines, and, when wrapWidth is positive, before a word that
		/// would pass it.</summary>
		internal static List<string> Lines(string text, float fontSize, float wrapWidth)
		{
			var lines = new List<string>();
			foreach (string paragraph in (text ?? "").Split('\n'))
			{
				string line = "";
				foreach (string word in paragraph.Split(' '))
				{
					string candidate = line.Length == 0 ? word : line + " " + word;
					if (wrapWidth > 0f && line.Length > 0 && LineWidth(candidate, fontSize) > wrapWidth)
					{
						lines.Add(line);
						line = word;
					}
					else
						line = candidate;
				}
				lines.Add(line);
			}
			return lines;
		}

		internal static float Width(string text, float fontSize)
		{
			float width = 0f;
			foreach (string line in Lines(text, fontSize, 0f))
				width = Mathf.Max(width, LineWidth(line, fontSize));
			return width;
		}
	}
}
