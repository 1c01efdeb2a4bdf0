// Stand-in for Unity's GUIStyle: how an immediate-mode GUI element looks; the alignment is kept.
namespace UnityEngine
{
	public class GUIStyle
	{
		public TextAnchor alignment { get; set; }

		public GUIStyle()
		{
		}

		public GUIStyle(GUIStyle other)
		{
			alignment = other.alignment;
		}

		public static GUIStyle none { get; } = new GUIStyle();
	}
}
