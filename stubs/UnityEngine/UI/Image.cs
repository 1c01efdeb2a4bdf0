// Stand-in for Unity's Image: a Graphic showing a sprite; its mesh is a quad over the rect with the sprite's
// texture coordinates (a simple image).
namespace UnityEngine.UI
{
	public class Image : MaskableGraphic
	{
		Sprite imageSprite;

		public Sprite sprite
		{
			get { return imageSprite; }
			set
			{
				imageSprite = value;
				SetVerticesDirty();
			}
		}

		protected override void OnPopulateMesh(VertexHelper vh)
		{
			Rect r = GetPixelAdjustedRect();
			// The sprite's rectangle within its texture, as UVs; the whole texture when there is none.
			Vector2 uvMin = Vector2.zero, uvMax = Vector2.one;
			if (imageSprite != null && imageSprite.texture != null && imageSprite.texture.width > 0 && imageSprite.texture.height > 0)
			{
				Rect t = imageSprite.textureRect;
				Vector2 size = new Vector2(imageSprite.texture.width, imageSprite.texture.height);
				uvMin = new Vector2(t.xMin / size.x, t.yMin / size.y);
				uvMax = new Vector2(t.xMax / size.x, t.yMax / size.y);
			}
			vh.Clear();
			vh.AddUIVertexQuad(new[]
			{
				Vertex(new Vector2(r.xMin, r.yMin), new Vector2(uvMin.x, uvMin.y)),
				Vertex(new Vector2(r.xMin, r.yMax), new Vector2(uvMin.x, uvMax.y)),
				Vertex(new Vector2(r.xMax, r.yMax), new Vector2(uvMax.x, uvMax.y)),
				Vertex(new Vector2(r.xMax, r.yMin), new Vector2(uvMax.x, uvMin.y)),
			});
		}
	}
}
