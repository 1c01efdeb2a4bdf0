// Stand-in for Unity's Graphic: the base of drawable UI elements. Nothing is drawn, but the mesh is built as Unity
// does (OnPopulateMesh into a VertexHelper, kept) when UpdateGeometry runs or, for dirty graphics, when canvases
// update; CrossFadeAlpha moves the element's alpha to its target over the duration as frames run.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class Graphic : UIBehaviour
	{
		static readonly HashSet<Graphic> dirtyGraphics = new HashSet<Graphic>();
		static bool rebuildsEachFrame;

		Color graphicColor = Color.white;
		internal VertexHelper mesh = new VertexHelper();

		// The CanvasRenderer's alpha, which CrossFadeAlpha tweens.
		internal float canvasAlpha = 1f;
		float fadeStartAlpha, fadeTargetAlpha, fadeDuration, fadeElapsed;
		bool fadeIgnoresTimeScale, fading;

		public virtual Color color
		{
			get { return graphicColor; }
			set
			{
				graphicColor = value;
				SetVerticesDirty();
			}
		}

		public RectTransform rectTransform
		{
			get { return transform as RectTransform; }
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			SetVerticesDirty();
		}

		protected override void OnDisable()
		{
			dirtyGraphics.Remove(this);
			base.OnDisable();
		}

		/// <summary>Queues the mesh for a rebuild at the next canvas update.</summary>
		public virtual void SetVerticesDirty()
		{
			if (!rebuildsEachFrame)
			{
				rebuildsEachFrame = true;
				EngineHost.FrameTick += RebuildDirtyGraphics;
			}
			dirtyGraphics.Add(this);
		}

		internal static void RebuildDirtyGraphics()
		{
			var graphics = new List<Graphic>(dirtyGraphics);
			dirtyGraphics.Clear();
			foreach (Graphic graphic in graphics)
			{
				if (graphic != null && graphic.IsActive())
					graphic.UpdateGeometry();
			}
		}

		/// <summary>Builds the mesh now: OnPopulateMesh when the rect is valid, else an empty mesh.</summary>
		protected virtual void UpdateGeometry()
		{
			// A fresh helper each time, so a copy of this graphic never shares its mesh.
			var vh = new VertexHelper();
			RectTransform rt = rectTransform;
			if (rt != null && rt.rect.width >= 0f && rt.rect.height >= 0f)
				OnPopulateMesh(vh);
			mesh = vh;
		}

		/// <summary>A quad over the rect in this graphic's colour.</summary>
		protected virtual void OnPopulateMesh(VertexHelper vh)
		{
			Rect r = GetPixelAdjustedRect();
			vh.Clear();
			vh.AddUIVertexQuad(new[]
			{
				Vertex(new Vector2(r.xMin, r.yMin), new Vector2(0f, 0f)),
				Vertex(new Vector2(r.xMin, r.yMax), new Vector2(0f, 1f)),
				Vertex(new Vector2(r.xMax, r.yMax), new Vector2(1f, 1f)),
				Vertex(new Vector2(r.xMax, r.yMin), new Vector2(1f, 0f)),
			});
		}

		internal UIVertex Vertex(Vector2 position, Vector2 uv)
		{
			UIVertex v = UIVertex.simpleVert;
			v.position = position;
			v.color = color;
			v.uv0 = uv;
			return v;
		}

		/// <summary>Nothing is pixel-snapped, so this is the rect itself.</summary>
		public Rect GetPixelAdjustedRect()
		{
			return rectTransform != null ? rectTransform.rect : new Rect();
		}

		/// <summary>Fades the element's alpha from where it is now to alpha over duration seconds (at once when
		/// the duration is 0 or the element is inactive).</summary>
		public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
		{
			if (duration <= 0f || !isActiveAndEnabled)
			{
				StopFade();
				canvasAlpha = alpha;
				return;
			}
			fadeStartAlpha = canvasAlpha;
			fadeTargetAlpha = alpha;
			fadeDuration = duration;
			fadeElapsed = 0f;
			fadeIgnoresTimeScale = ignoreTimeScale;
			if (!fading)
			{
				fading = true;
				EngineHost.FrameTick += StepFade;
			}
		}

		void StepFade()
		{
			if (this == null)
			{
				StopFade();
				return;
			}
			fadeElapsed += fadeIgnoresTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
			canvasAlpha = Mathf.Lerp(fadeStartAlpha, fadeTargetAlpha, fadeElapsed / fadeDuration);
			if (fadeElapsed >= fadeDuration)
				StopFade();
		}

		void StopFade()
		{
			if (fading)
			{
				fading = false;
				EngineHost.FrameTick -= StepFade;
			}
		}
	}
}
