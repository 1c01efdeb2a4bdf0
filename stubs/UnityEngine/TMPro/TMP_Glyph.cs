// Stand-in for TextMesh Pro's TMP_Glyph: one character's glyph in a font asset.
namespace TMPro
{
	public class TMP_Glyph
	{
	}
}
