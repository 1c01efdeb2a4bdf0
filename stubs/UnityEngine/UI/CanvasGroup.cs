// Stand-in for Unity's CanvasGroup: an alpha (kept within 0..1) and a raycast switch for a whole UI subtree.
namespace UnityEngine
{
	public class CanvasGroup : Behaviour
	{
		float groupAlpha = 1f;

		public float alpha
		{
			get { return groupAlpha; }
			set { groupAlpha = Mathf.Clamp01(value); }
		}

		public bool blocksRaycasts { get; set; } = true;
	}
}
