/*
 * Adds each item of a sequence to a hash set; items already there are left as they are.
 */
using System.Collections.Generic;

namespace GarsaNo
{
	public static class HashSetUtils
	{
		public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
		{
			foreach (T item in items)
				set.Add(item);
		}
	}
}
