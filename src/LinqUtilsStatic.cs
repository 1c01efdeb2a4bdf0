using System.Collections.Generic;
using System.Linq;

namespace LinqUtils
{
	/// <summary>
	/// The static (non-extension) part of the game's LINQ.
	/// </summary>
	public static class LinqUtilsStatic
	{
		/// <summary>
		/// count consecutive integers starting at start, as Enumerable.Range.
		/// </summary>
		public static IEnumerable<int> Range(int start, int count)
		{
			return Enumerable.Range(start, count);
		}
	}
}
