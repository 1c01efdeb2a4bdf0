// Stand-in for Unity's Texture2D: a blank texture of a size; no image data is decoded into it (nothing is drawn here),
// so every sample is the default colour.
namespace UnityEngine
{
	public class Texture2D : Texture
	{
		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public Color GetPixelBilinear(float u, float v)
		{
			return default(Color);
		}

		/// <summary>No image is decoded: the texture stays blank, and false says so.</summary>
		public bool LoadImage(byte[] data)
		{
			return false;
		}
	}
}
