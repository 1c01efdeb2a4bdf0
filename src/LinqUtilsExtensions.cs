using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LinqUtils
{
	/// <summary>
	/// The game's LINQ: the usual operators with LINQ's meaning (they forward to Enumerable), plus
	/// a few index and empty-tolerant helpers.
	/// </summary>
	public static class LinqUtilsExtensions
	{
		public static bool All<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			return Enumerable.All(source, predicate);
		}

		public static bool Any<T>(this IEnumerable<T> source)
		{
			return Enumerable.Any(source);
		}

		public static bool Any<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			return Enumerable.Any(source, predicate);
		}

		public static float Average<T>(this IEnumerable<T> source, Func<T, float> selector)
		{
			return Enumerable.Average(source, selector);
		}

		public static IEnumerable<TResult> Cast<TResult>(this IEnumerable source)
		{
			return Enumerable.Cast<TResult>(source);
		}

		public static int Count<T>(this IEnumerable<T> source)
		{
			return Enumerable.Count(source);
		}

		public static int Count<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			return Enumerable.Count(source, predicate);
		}

		public static T First<T>(this IEnumerable<T> source)
		{
			return Enumerable.First(source);
		}

		public static T FirstOrDefault<T>(this IEnumerable<T> source)
		{
			return Enumerable.FirstOrDefault(source);
		}

		public static T FirstOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			return Enumerable.FirstOrDefault(source, predicate);
		}

		/// <summary>
		/// The first item, or defaultValue when the list is empty. It takes an IList so that
		/// list.FirstOrDefault(null) picks this overload rather than the predicate one.
		/// </summary>
		public static T FirstOrDefault<T>(this IList<T> source, T defaultValue)
		{
			return source.Count > 0 ? source[0] : defaultValue;
		}

		/// <summary>
		/// Index of the first item matching the predicate, or -1 if none does.
		/// </summary>
		public static int FirstIndex<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			int index = 0;
			foreach (var item in source)
			{
				if (predicate(item))
				{
					return index;
				}
				index++;
			}
			return -1;
		}

		/// <summary>
		/// Index of the last item matching the predicate, or -1 if none does.
		/// </summary>
		public static int LastIndex<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			int result = -1;
			int index = 0;
			foreach (var item in source)
			{
				if (predicate(item))
				{
					result = index;
				}
				index++;
			}
			return result;
		}

		public static float Max<T>(this IEnumerable<T> source, Func<T, float> selector)
		{
			return Enumerable.Max(source, selector);
		}

		/// <summary>
		/// The largest selected value, or default(TResult) for an empty sequence.
		/// </summary>
		public static TResult MaxOrDefault<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector)
		{
			return Extreme(source, selector, 1);
		}

		/// <summary>
		/// The smallest selected value, or default(TResult) for an empty sequence.
		/// </summary>
		public static TResult MinOrDefault<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector)
		{
			return Extreme(source, selector, -1);
		}

		// sign 1 keeps the largest value, -1 the smallest; the first of equal values wins.
		private static TResult Extreme<T, TResult>(IEnumerable<T> source, Func<T, TResult> selector, int sign)
		{
			var comparer = Comparer<TResult>.Default;
			bool hasValue = false;
			TResult result = default(TResult);
			foreach (var item in source)
			{
				TResult value = selector(item);
				if (!hasValue || sign * comparer.Compare(value, result) > 0)
				{
					result = value;
					hasValue = true;
				}
			}
			return result;
		}

		public static IEnumerable<TResult> OfType<TResult>(this IEnumerable source)
		{
			return Enumerable.OfType<TResult>(source);
		}

		public static IEnumerable<T> OrderBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
		{
			return Enumerable.OrderBy(source, keySelector);
		}

		public static IEnumerable<T> OrderByDescending<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
		{
			return Enumerable.OrderByDescending(source, keySelector);
		}

		public static IEnumerable<T> Reverse<T>(this IEnumerable<T> source)
		{
			return Enumerable.Reverse(source);
		}

		public static IEnumerable<TResult> Select<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector)
		{
			return Enumerable.Select(source, selector);
		}

		public static IEnumerable<TResult> Select<T, TResult>(this IEnumerable<T> source, Func<T, int, TResult> selector)
		{
			return Enumerable.Select(source, selector);
		}

		public static IEnumerable<TResult> SelectMany<T, TResult>(this IEnumerable<T> source, Func<T, IEnumerable<TResult>> selector)
		{
			return Enumerable.SelectMany(source, selector);
		}

		public static IEnumerable<T> Take<T>(this IEnumerable<T> source, int count)
		{
			return Enumerable.Take(source, count);
		}

		public static T[] ToArray<T>(this IEnumerable<T> source)
		{
			return Enumerable.ToArray(source);
		}

		public static Dictionary<TKey, TElement> ToDictionary<T, TKey, TElement>(this IEnumerable<T> source, Func<T, TKey> keySelector, Func<T, TElement> elementSelector)
		{
			return Enumerable.ToDictionary(source, keySelector, elementSelector);
		}

		public static List<T> ToList<T>(this IEnumerable<T> source)
		{
			return Enumerable.ToList(source);
		}

		public static IEnumerable<T> Where<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			return Enumerable.Where(source, predicate);
		}
	}
}
