// Stand-in for Unity's RectTransform: a Transform with a rectangle laid out against its parent's rectangle (anchors,
// pivot, anchoredPosition, sizeDelta, offsets), with the real arithmetic. The localPosition is the truth:
// anchoredPosition is the pivot's offset from the anchor reference point. Like Unity, changing anchors, pivot or
// size keeps the anchoredPosition of this rect and of the rects below it. A RectTransform whose parent is no
// RectTransform lays out against the screen (0, 0, Screen.width, Screen.height).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class RectTransform : Transform
	{
		public enum Axis
		{
			Horizontal,
			Vertical
		}

		Vector2 min = new Vector2(0.5f, 0.5f);
		Vector2 max = new Vector2(0.5f, 0.5f);
		Vector2 pivotPoint = new Vector2(0.5f, 0.5f);
		Vector2 size = new Vector2(100f, 100f);

		Rect parentRect
		{
			get
			{
				var parentRectTransform = parent as RectTransform;
				return parentRectTransform != null ? parentRectTransform.rect : new Rect(0f, 0f, Screen.width, Screen.height);
			}
		}

		/// <summary>Where anchoredPosition (0, 0) puts the pivot, in the parent's space: the point between the
		/// anchors that the pivot proportion picks.</summary>
		Vector2 anchorReference
		{
			get
			{
				Rect p = parentRect;
				Vector2 anchor = new Vector2(Mathf.Lerp(min.x, max.x, pivotPoint.x), Mathf.Lerp(min.y, max.y, pivotPoint.y));
				return p.position + Vector2.Scale(p.size, anchor);
			}
		}

		public Vector2 anchoredPosition
		{
			get { return (Vector2)localPosition - anchorReference; }
			set
			{
				Vector2 position = anchorReference + value;
				localPosition = new Vector3(position.x, position.y, localPosition.z);
			}
		}

		public Vector2 anchorMin
		{
			get { return min; }
			set { KeepingLayout(() => min = value); }
		}

		public Vector2 anchorMax
		{
			set { KeepingLayout(() => max = value); }
		}

		public Vector2 pivot
		{
			set { KeepingLayout(() => pivotPoint = value); }
		}

		public Vector2 sizeDelta
		{
			get { return size; }
			set { KeepingLayout(() => size = value); }
		}

		/// <summary>The rectangle in local space: its size is sizeDelta plus the span between the anchors, and the
		/// pivot sits at the local origin.</summary>
		public Rect rect
		{
			get
			{
				Vector2 parentSize = parentRect.size;
				Vector2 rectSize = size + Vector2.Scale(parentSize, max - min);
				return new Rect(-Vector2.Scale(pivotPoint, rectSize), rectSize);
			}
		}

		/// <summary>The lower-left corner relative to the lower-left anchor.</summary>
		public Vector2 offsetMin
		{
			get { return anchoredPosition - Vector2.Scale(size, pivotPoint); }
			set
			{
				Vector2 offset = value - offsetMin;
				sizeDelta -= offset;
				anchoredPosition += Vector2.Scale(offset, Vector2.one - pivotPoint);
			}
		}

		/// <summary>The upper-right corner relative to the upper-right anchor.</summary>
		public Vector2 offsetMax
		{
			get { return anchoredPosition + Vector2.Scale(size, Vector2.one - pivotPoint); }
			set
			{
				Vector2 offset = value - offsetMax;
				sizeDelta += offset;
				anchoredPosition += Vector2.Scale(offset, pivotPoint);
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float newSize)
		{
			int i = (int)axis;
			Vector2 parentSize = parentRect.size;
			Vector2 delta = size;
			float span = (i == 0 ? parentSize.x * (max.x - min.x) : parentSize.y * (max.y - min.y));
			if (i == 0)
				delta.x = newSize - span;
			else
				delta.y = newSize - span;
			sizeDelta = delta;
		}

		/// <summary>The rect's corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			Rect r = rect;
			fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
			fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
			fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
			fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
		}

		/// <summary>Applies a layout change while this rect and every rect below it keep their anchoredPosition
		/// (restored top-down, so each is placed in its parent's new rect).</summary>
		void KeepingLayout(Action change)
		{
			var saved = new List<KeyValuePair<RectTransform, Vector2>>();
			Save(this, saved);
			change();
			foreach (var pair in saved)
				pair.Key.anchoredPosition = pair.Value;
		}

		static void Save(RectTransform rectTransform, List<KeyValuePair<RectTransform, Vector2>> saved)
		{
			saved.Add(new KeyValuePair<RectTransform, Vector2>(rectTransform, rectTransform.anchoredPosition));
			for (int i = 0; i < rectTransform.childCount; i++)
			{
				var child = rectTransform.GetChild(i) as RectTransform;
				if (child != null)
					Save(child, saved);
			}
		}
	}
}
