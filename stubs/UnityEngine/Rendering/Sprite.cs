// Stand-in for Unity's Sprite: a rectangle of a texture with a pivot; its local bounds come from the rectangle's
// size in pixels over pixelsPerUnit.
namespace UnityEngine
{
	public class Sprite : Object
	{
		internal Texture2D spriteTexture = new Texture2D(1, 1);   // a sprite always has a texture: blank unless made from one
		internal Rect spriteRect = new Rect(0f, 0f, 1f, 1f);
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
