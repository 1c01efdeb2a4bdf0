// Stand-in for Unity's RenderTexture: a texture a camera renders into (nothing is rendered here).
namespace UnityEngine
{
	public class RenderTexture : Texture
	{
	}
}
