// Stand-in for Unity's Scrollbar: a Selectable holding a position between 0 and 1; as a ScrollRect's scrollbar it
// sets that ScrollRect's normalised position.
namespace UnityEngine.UI
{
	public class Scrollbar : Selectable
	{
		float scrollbarValue;
		internal ScrollRect verticalOf;

		public float value
		{
			set
			{
				scrollbarValue = Mathf.Clamp01(value);
				if (verticalOf != null)
					verticalOf.verticalNormalizedPosition = scrollbarValue;
			}
		}
	}
}
