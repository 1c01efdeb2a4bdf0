// Stand-in for Unity's Slider: a Selectable holding a value between 0 and 1.
namespace UnityEngine.UI
{
	public class Slider : Selectable
	{
		float sliderValue;

		public float value
		{
			get { return sliderValue; }
			set { sliderValue = Mathf.Clamp01(value); }
		}
	}
}
