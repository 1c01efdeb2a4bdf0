using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Remaps UVs so the sprite covers the whole rect with its aspect kept, cropping the excess.
/// </summary>
public class ImageBackgroundCover : Image
{
	private List<UIVertex> verticesBuffer = new List<UIVertex>();

	/// <summary>
	/// Finds the position bounds and UV bounds of the mesh built by Image.
	/// </summary>
	protected override void OnPopulateMesh(VertexHelper vh)
	{
		base.OnPopulateMesh(vh);
		vh.GetUIVertexStream(verticesBuffer);
		float num = 0f;
		float num2 = 0f;
		float num3 = 0f;
		float num4 = 0f;
		float num5 = 0f;
		float num6 = 0f;
		float num7 = 0f;
		float num8 = 0f;
		for (int i = 0; i < verticesBuffer.Count; i++)
		{
			UIVertex uIVertex = verticesBuffer[i];
			Vector3 position = uIVertex.position;
			Vector2 uv = uIVertex.uv0;
			if (i == 0)
			{
				num = (num2 = position.x);
				num3 = (num4 = position.y);
				num5 = (num6 = uv.x);
				num7 = (num8 = uv.y);
				continue;
			}
			if (position.x < num)
			{
				num = position.x;
			}
			if (position.x > num2)
			{
				num2 = position.x;
			}
			if (position.y < num3)
			{
				num3 = position.y;
			}
			if (position.y > num4)
			{
				num4 = position.y;
			}
			if (uv.x < num5)
			{
				num5 = uv.x;
			}
			if (uv.x > num6)
			{
				num6 = uv.x;
			}
			if (uv.y < num7)
			{
				num7 = uv.y;
			}
			if (uv.y > num8)
			{
				num8 = uv.y;
			}
		}
		Rect rect = new Rect(num, num3, num2 - num, num4 - num3);
		Rect rect2 = new Rect(num5, num7, num6 - num5, num8 - num7);
		if (base.sprite == null)
		{
			return;
		}
		Vector3 extents = base.sprite.bounds.extents;
		// Degenerate meshes are left as Image built them.
		if (!(rect.width <= 0f) && !(rect2.width <= 0f) && !(rect.height <= 0f) && !(rect2.height <= 0f))
		{
			Rect rect3;
			float num9 = rect.height / rect.width;
			float num10 = extents.y / extents.x;
			// A wide rect against a taller sprite crops top and bottom: rect ratio 0.5, sprite
			// ratio 1 keeps the middle half of the UV height.
			if (num9 < num10)
			{
				float num11 = rect2.height * num9 / num10;
				Vector2 vector = new Vector2(0f, (rect2.height - num11) * 0.5f);
				rect3 = new Rect(rect2.position + vector, new Vector2(rect2.width, num11));
			}
			else
			{
				float num12 = rect2.width * num10 / num9;
				Vector2 vector2 = new Vector2((rect2.width - num12) * 0.5f, 0f);
				rect3 = new Rect(rect2.position + vector2, new Vector2(num12, rect2.height));
			}
			for (int j = 0; j < verticesBuffer.Count; j++)
			{
				UIVertex value = verticesBuffer[j];
				value.uv0 = new Vector2(Mathf.Lerp(rect3.xMin, rect3.xMax, Mathf.InverseLerp(rect2.xMin, rect2.xMax, value.uv0.x)), Mathf.Lerp(rect3.yMin, rect3.yMax, Mathf.InverseLerp(rect2.yMin, rect2.yMax, value.uv0.y)));
				verticesBuffer[j] = value;
			}
			// Rebuilds as a triangle stream, the form GetUIVertexStream returned.
			vh.Clear();
			vh.AddUIVertexTriangleStream(verticesBuffer);
		}
	}
}
