// Stand-in for TextMesh Pro's TMP_FontAsset: a font atlas; characterDictionary maps each character code it has to
// its glyph.
using System.Collections.Generic;

namespace TMPro
{
	public class TMP_FontAsset : UnityEngine.Object
	{
		public Dictionary<int, TMP_Glyph> characterDictionary { get; } = new Dictionary<int, TMP_Glyph>();
	}
}
