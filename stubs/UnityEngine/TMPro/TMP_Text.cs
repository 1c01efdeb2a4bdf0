// Stand-in for TextMesh Pro's TMP_Text: the base of its text components: text, font, overflow mode, and sizes
// measured from the text (see TextMetrics); no glyphs are drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public abstract class TMP_Text : MaskableGraphic, ILayoutElement
	{
		string value = "";

		internal float fontSize = 36f;

		public TMP_FontAsset font { get; } = TMP_FontAsset.Default;
		public TextOverflowModes OverflowMode { get; set; }

		public string text
		{
			get { return value; }
			set
			{
				this.value = value ?? "";
				SetVerticesDirty();
			}
		}

		/// <summary>World (or canvas) units per font-size unit.</summary>
		internal virtual float unitScale
		{
			get { return 1f; }
		}

		/// <summary>The text's box, centred on the pivot: its widest line by its number of lines.</summary>
		public Bounds bounds
		{
			get
			{
				float width = TextMetrics.Width(value, fontSize);
				float height = TextMetrics.Lines(value, fontSize, 0f).Count * fontSize;
				return new Bounds(Vector3.zero, new Vector3(width, height, 0f) * unitScale);
			}
		}

		public void ForceMeshUpdate()
		{
		}

		float ILayoutElement.preferredWidth
		{
			get { return TextMetrics.Width(value, fontSize) * unitScale; }
		}

		int ILayoutElement.layoutPriority
		{
			get { return 0; }
		}
	}
}
