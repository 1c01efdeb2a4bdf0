// Stand-in for Unity's RectTransformUtility: screen points onto rect planes, and rect bounds in another
// transform's space, with the real geometry. A null camera means a screen-space overlay, where world units are pixels.
namespace UnityEngine
{
	public static class RectTransformUtility
	{
		/// <summary>Casts the screen point (through the camera, or straight along +z) onto the rect's plane and gives
		/// the hit in the rect's local space; false when the ray runs parallel to the plane.</summary>
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = Vector2.zero;
			Ray ray = cam == null
				? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward)
				: cam.ViewportPointToRay(cam.ScreenToViewport(screenPoint));
			Vector3 normal = rect.rotation * Vector3.back;
			float facing = Vector3.Dot(ray.direction, normal);
			if (Mathf.Approximately(facing, 0f))
				return false;
			float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
			localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
			return true;
		}

		/// <summary>The box holding the corners of child and every active RectTransform below it, in root's
		/// local space.</summary>
		public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
		{
			RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
			if (rects.Length == 0)
				return new Bounds(Vector3.zero, Vector3.zero);
			Bounds bounds = CornersBounds(root, rects[0]);
			for (int i = 1; i < rects.Length; i++)
				bounds.Encapsulate(CornersBounds(root, rects[i]));
			return bounds;
		}

		internal static Bounds CornersBounds(Transform root, RectTransform rect)
		{
			var corners = new Vector3[4];
			rect.GetWorldCorners(corners);
			var bounds = new Bounds(root.InverseTransformPoint(corners[0]), Vector3.zero);
			for (int i = 1; i < 4; i++)
				bounds.Encapsulate(root.InverseTransformPoint(corners[i]));
			return bounds;
		}
	}
}
