// Stand-in for TextMesh Pro's TextMeshProUGUI: text as a UI element on a canvas.
namespace TMPro
{
	public class TextMeshProUGUI : TMP_Text
	{
	}
}
