// Stand-in for TextMesh Pro's TextMeshPro: text in the 3D world, where a font size of 10 is one unit high.
namespace TMPro
{
	public class TextMeshPro : TMP_Text
	{
		internal override float unitScale
		{
			get { return 0.1f; }
		}
	}
}
