// Stand-in for Unity's ScrollRect: scrolls its content within its viewport. Normalised positions are worked out
// from the content's and viewport's rects as Unity does (0 = left/bottom, 1 = right/top); a set velocity carries
// the content on each frame, slowing as Unity's inertia does (deceleration rate 0.135), and stops at the edges.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour
	{
		const float decelerationRate = 0.135f;

		Scrollbar scrollbar;

		public RectTransform content { get; set; }
		public RectTransform viewport { get; set; }
		public Vector2 velocity { get; set; }

		public Scrollbar verticalScrollbar
		{
			get { return scrollbar; }
			set
			{
				if (scrollbar != null)
					scrollbar.verticalOf = null;
				scrollbar = value;
				if (scrollbar != null)
					scrollbar.verticalOf = this;
			}
		}

		public float horizontalNormalizedPosition
		{
			get { return GetNormalizedPosition(0); }
			set { SetNormalizedPosition(value, 0); }
		}

		public float verticalNormalizedPosition
		{
			get { return GetNormalizedPosition(1); }
			set { SetNormalizedPosition(value, 1); }
		}

		RectTransform viewRect
		{
			get { return viewport != null ? viewport : (RectTransform)transform; }
		}

		void GetBounds(out Bounds view, out Bounds contentBounds)
		{
			Rect r = viewRect.rect;
			view = new Bounds(r.center, r.size);
			contentBounds = content != null ? RectTransformUtility.CornersBounds(viewRect, content) : new Bounds(Vector3.zero, Vector3.zero);
		}

		static float Axis(Vector3 v, int axis)
		{
			return axis == 0 ? v.x : v.y;
		}

		float GetNormalizedPosition(int axis)
		{
			Bounds view, contentBounds;
			GetBounds(out view, out contentBounds);
			float hidden = Axis(contentBounds.size, axis) - Axis(view.size, axis);
			if (hidden <= 0f || Mathf.Approximately(hidden, 0f))
				return Axis(view.min, axis) > Axis(contentBounds.min, axis) ? 1f : 0f;
			return (Axis(view.min, axis) - Axis(contentBounds.min, axis)) / hidden;
		}

		/// <summary>Moves the content so the hidden part before the view is value times all that is hidden; this
		/// stops any movement on that axis.</summary>
		void SetNormalizedPosition(float value, int axis)
		{
			if (content == null)
				return;
			Bounds view, contentBounds;
			GetBounds(out view, out contentBounds);
			float hidden = Axis(contentBounds.size, axis) - Axis(view.size, axis);
			float shift = Axis(view.min, axis) - value * hidden - Axis(contentBounds.min, axis);
			if (Mathf.Abs(shift) > 0.01f)
			{
				Vector3 position = content.localPosition;
				if (axis == 0)
					position.x += shift;
				else
					position.y += shift;
				content.localPosition = position;
				Vector2 v = velocity;
				if (axis == 0)
					v.x = 0f;
				else
					v.y = 0f;
				velocity = v;
			}
		}

		void LateUpdate()
		{
			if (content == null || velocity == Vector2.zero)
				return;
			float dt = Time.unscaledDeltaTime;
			Vector2 v = velocity;
			Vector3 position = content.localPosition;
			position.x += v.x * dt;
			position.y += v.y * dt;
			content.localPosition = position;
			v *= Mathf.Pow(decelerationRate, dt);
			if (Mathf.Abs(v.x) < 1f)
				v.x = 0f;
			if (Mathf.Abs(v.y) < 1f)
				v.y = 0f;
			velocity = v;
			for (int axis = 0; axis < 2; axis++)
			{
				float normalized = GetNormalizedPosition(axis);
				if (normalized < 0f || normalized > 1f)
					SetNormalizedPosition(Mathf.Clamp01(normalized), axis);
			}
		}
	}
}
