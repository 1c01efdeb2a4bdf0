// Stand-in for Unity's LayoutUtility: the preferred width of a rect from the enabled layout elements on its
// GameObject: negative values are ignored, the highest priority wins, ties take the largest.
using System.Collections.Generic;

namespace UnityEngine.UI
{
	public static class LayoutUtility
	{
		public static float GetPreferredWidth(RectTransform rect)
		{
			float result = 0f;
			int priority = int.MinValue;
			var components = new List<Component>(rect.GetComponents<Component>());
			foreach (Component component in components)
			{
				var element = component as ILayoutElement;
				var behaviour = component as Behaviour;
				if (element == null || (behaviour != null && !behaviour.isActiveAndEnabled))
					continue;
				float value = element.preferredWidth;
				if (value < 0f)
					continue;
				if (element.layoutPriority > priority)
				{
					priority = element.layoutPriority;
					result = value;
				}
				else if (element.layoutPriority == priority && value > result)
					result = value;
			}
			return result;
		}
	}
}
