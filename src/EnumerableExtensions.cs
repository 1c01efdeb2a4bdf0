using System;
using System.Collections.Generic;

public static class EnumerableExtensions
{
	/// <summary>
	/// Index of the item with the smallest value (the first of equal ones), or -1 if there are no
	/// items.
	/// </summary>
	public static int IndexOfMin<T>(this IEnumerable<T> items, Func<T, float> value)
	{
		int result = -1;
		float min = float.PositiveInfinity;
		int index = 0;
		foreach (var item in items)
		{
			float v = value(item);
			if (result < 0 || v < min)
			{
				result = index;
				min = v;
			}
			index++;
		}
		return result;
	}
}
