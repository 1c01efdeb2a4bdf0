// Stand-in for Unity's MaskableGraphic: a Graphic that masks can clip (nothing is clipped here).
namespace UnityEngine.UI
{
	public abstract class MaskableGraphic : Graphic
	{
	}
}
