using System.Collections.Generic;
using System.Linq;

namespace GarsaNo
{
	public static class EnumerableUtils
	{
		public static bool IsEmpty<T>(this IEnumerable<T> items)
		{
			return !items.Any();
		}

		public static bool NotEmpty<T>(this IEnumerable<T> items)
		{
			return items.Any();
		}

		/// <summary>
		/// True when the first count items of both sequences are equal.
		/// </summary>
		public static bool SequenceEqual<T>(this IEnumerable<T> items, IEnumerable<T> other, int count)
		{
			return items.Take(count).SequenceEqual(other.Take(count));
		}
	}
}
