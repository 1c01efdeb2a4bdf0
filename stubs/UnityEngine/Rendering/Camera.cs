// Stand-in for Unity's Camera: nothing is rendered, but its projection is the real maths (OpenGL-style perspective
// from fieldOfView, clip planes and the aspect of its pixel rect on the Screen or target texture).
namespace UnityEngine
{
	public class Camera : Behaviour
	{
		Matrix4x4? customProjection;

		public float fieldOfView { get; set; } = 60f;
		internal float nearClipPlane = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
		public RenderTexture targetTexture { get; }
		public bool useOcclusionCulling { get; set; } = true;
		public int cullingMask { get; set; } = -1;

		/// <summary>The first enabled camera tagged "MainCamera".</summary>
		public static Camera main
		{
			get
			{
				foreach (Camera camera in FindObjectsOfType<Camera>())
				{
					if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
						return camera;
				}
				return null;
			}
		}

		Rect pixelRect
		{
			get
			{
				float w = targetTexture != null ? targetTexture.width : Screen.width;
				float h = targetTexture != null ? targetTexture.height : Screen.height;
				Rect r = rect;
				return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
			}
		}

		float aspect
		{
			get
			{
				Rect p = pixelRect;
				return p.height > 0f ? p.width / p.height : 1f;
			}
		}

		public Matrix4x4 projectionMatrix
		{
			get { return customProjection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); }
			set { customProjection = value; }
		}

		public void ResetProjectionMatrix()
		{
			customProjection = null;
		}

		/// <summary>World to camera space: camera space looks down -z (right-handed), scale ignored.</summary>
		Matrix4x4 worldToCameraMatrix
		{
			get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; }
		}

		/// <summary>x, y in 0..1 across the camera's view; z is the distance in front of the camera.</summary>
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 cam = worldToCameraMatrix.MultiplyPoint3x4(position);
			Vector4 clip = projectionMatrix * new Vector4(cam.x, cam.y, cam.z, 1f);
			return new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, -cam.z);
		}

		/// <summary>x, y in pixels of the camera's pixel rect; z is the distance in front of the camera.</summary>
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = WorldToViewportPoint(position);
			Rect p = pixelRect;
			return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
		}

		internal Vector3 ScreenToViewport(Vector2 screenPoint)
		{
			Rect p = pixelRect;
			return new Vector3((screenPoint.x - p.x) / p.width, (screenPoint.y - p.y) / p.height, 0f);
		}

		/// <summary>A ray from the near-plane point under the viewport position, away from the camera.</summary>
		public Ray ViewportPointToRay(Vector3 position)
		{
			Matrix4x4 clipToWorld = (projectionMatrix * worldToCameraMatrix).inverse;
			Vector4 near = clipToWorld * new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, -1f, 1f);
			Vector3 origin = new Vector3(near.x / near.w, near.y / near.w, near.z / near.w);
			return new Ray(origin, origin - transform.position);
		}
	}
}
