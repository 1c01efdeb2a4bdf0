// Stand-in for Unity's Sprite: a rectangle of a texture with a pivot; its local bounds come from the rectangle's
// size in pixels over pixelsPerUnit.
namespace UnityEngine
{
	public class Sprite : Object
	{
		internal Texture2D spriteTexture;
		internal Rect spriteRect;
		internal Vector2 pivotPixels;
		internal float pixelsPerUnit = 100f;

		public Texture2D texture
		{
			get { return spriteTexture; }
		}

		public Rect textureRect
		{
			get { return spriteRect; }
		}

		public Bounds bounds
		{
			get
			{
				Vector3 size = new Vector3(spriteRect.width / pixelsPerUnit, spriteRect.height / pixelsPerUnit, 0f);
				Vector3 centre = new Vector3(spriteRect.width * 0.5f - pivotPixels.x, spriteRect.height * 0.5f - pivotPixels.y, 0f) / pixelsPerUnit;
				return new Bounds(centre, size);
			}
		}
	}
}
