// Stand-in for TextMesh Pro's TMP_FontAsset: a font atlas; characterDictionary maps each character code it has to
// its glyph. Every text starts with the default font, as in TextMesh Pro: printable ASCII and Latin-1.
using System.Collections.Generic;

namespace TMPro
{
	public class TMP_FontAsset : UnityEngine.Object
	{
		internal static readonly TMP_FontAsset Default = new TMP_FontAsset();

		static TMP_FontAsset()
		{
			for (int c = 32; c < 256; c++)
				if (c < 127 || c >= 160)
					Default.characterDictionary[c] = new TMP_Glyph();
		}

		public Dictionary<int, TMP_Glyph> characterDictionary { get; } = new Dictionary<int, TMP_Glyph>();
	}
}
