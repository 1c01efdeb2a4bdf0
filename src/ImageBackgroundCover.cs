using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A UI Image that crops its sprite so it covers the rect without stretching. It takes the mesh the
/// base Image builds, finds the bounds of its positions and UVs, and compares the rect's aspect
/// with the sprite's. It then shrinks the UV range on one axis, centred, and maps every vertex's UV
/// into that smaller range before rebuilding the mesh.
/// </summary>
public class ImageBackgroundCover : Image
{
	private List<UIVertex> verticesBuffer = new List<UIVertex>();

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		base.OnPopulateMesh(vh);
		vh.GetUIVertexStream(verticesBuffer);
		float minX = 0f;
		float maxX = 0f;
		float minY = 0f;
		float maxY = 0f;
		float minU = 0f;
		float maxU = 0f;
		float minV = 0f;
		float maxV = 0f;
		for (int i = 0; i < verticesBuffer.Count; i++)
		{
			UIVertex vertex = verticesBuffer[i];
			Vector3 position = vertex.position;
			Vector2 uv = vertex.uv0;
			if (i == 0)
			{
				minX = (maxX = position.x);
				minY = (maxY = position.y);
				minU = (maxU = uv.x);
				minV = (maxV = uv.y);
				continue;
			}
			if (position.x < minX)
			{
				minX = position.x;
			}
			if (position.x > maxX)
			{
				maxX = position.x;
			}
			if (position.y < minY)
			{
				minY = position.y;
			}
			if (position.y > maxY)
			{
				maxY = position.y;
			}
			if (uv.x < minU)
			{
				minU = uv.x;
			}
			if (uv.x > maxU)
			{
				maxU = uv.x;
			}
			if (uv.y < minV)
			{
				minV = uv.y;
			}
			if (uv.y > maxV)
			{
				maxV = uv.y;
			}
		}
		Rect positionBounds = new Rect(minX, minY, maxX - minX, maxY - minY);
		Rect uvBounds = new Rect(minU, minV, maxU - minU, maxV - minV);
		if (base.sprite == null)
		{
			return;
		}
		// The sprite's aspect comes from its bounds extents.
		Vector3 extents = base.sprite.bounds.extents;
		// A degenerate rect or UV range leaves the mesh as the base Image built it.
		if (!(positionBounds.width <= 0f) && !(uvBounds.width <= 0f) && !(positionBounds.height <= 0f) && !(uvBounds.height <= 0f))
		{
			Rect croppedUvBounds;
			float rectAspect = positionBounds.height / positionBounds.width;
			float spriteAspect = extents.y / extents.x;
			// Example: a 200×100 rect (aspect 0.5) with a square sprite (aspect 1) keeps half the
			// UV height, offset by a quarter, so the middle half of the sprite shows.
			if (rectAspect < spriteAspect)
			{
				float croppedUvHeight = uvBounds.height * rectAspect / spriteAspect;
				Vector2 uvOffset = new Vector2(0f, (uvBounds.height - croppedUvHeight) * 0.5f);
				croppedUvBounds = new Rect(uvBounds.position + uvOffset, new Vector2(uvBounds.width, croppedUvHeight));
			}
			else
			{
				float croppedUvWidth = uvBounds.width * spriteAspect / rectAspect;
				Vector2 uvOffset = new Vector2((uvBounds.width - croppedUvWidth) * 0.5f, 0f);
				croppedUvBounds = new Rect(uvBounds.position + uvOffset, new Vector2(croppedUvWidth, uvBounds.height));
			}
			for (int j = 0; j < verticesBuffer.Count; j++)
			{
				UIVertex vertex = verticesBuffer[j];
				// Each UV keeps its relative place, mapped from the full UV bounds into the
				// cropped ones.
				vertex.uv0 = new Vector2(Mathf.Lerp(croppedUvBounds.xMin, croppedUvBounds.xMax, Mathf.InverseLerp(uvBounds.xMin, uvBounds.xMax, vertex.uv0.x)), Mathf.Lerp(croppedUvBounds.yMin, croppedUvBounds.yMax, Mathf.InverseLerp(uvBounds.yMin, uvBounds.yMax, vertex.uv0.y)));
				verticesBuffer[j] = vertex;
			}
			vh.Clear();
			// GetUIVertexStream returns a triangle list, so the vertices go back in as a triangle
			// stream.
			vh.AddUIVertexTriangleStream(verticesBuffer);
		}
	}
}
