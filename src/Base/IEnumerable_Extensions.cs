/*
 * Ruby-style helpers over IEnumerable: a sorted copy, a null-safe each, a fold, int and float
 * max/min, a null-skipping join, and an identity comparison of two RLists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Base
{
	public static class IEnumerable_Extensions
	{
		// sort! -> RList<T1>
		public static RList<T1> SortOut<T1>(this IEnumerable<T1> a) where T1 : IComparable<T1>
		{
            var list = new RList<T1>(a);
            list.Sort();
			return list;
		}

		// each
		public static void each<T1>(this IEnumerable<T1> a, Action<T1> action)
		{
            if(!ReferenceEquals(a, null))
                foreach (var item in a)
				    action(item);
		}

		// inject
		public static T2 Inject<T1, T2>(this IEnumerable<T1> a, T2 startingValue, Func<T2, T1, T2> function)
		{
			// Folds from startingValue, so Inject(0, (s, x) => s + x) over [1,2,3] gives 6.
			var result = startingValue;
			foreach (var item in a)
				result = function(result, item);
			return result;
		}

		//  max / min
		public static int max(this IEnumerable<int> a)
		{
            // An empty sequence yields 0 rather than int.MinValue; Count() walks the sequence once
            // before the loop walks it again.
            if (a.Count() == 0)
                return 0;
			var result = int.MinValue;
			foreach (var item in a)
			{
				if (item > result)
					result = item;
			}
			return result;
		}
		public static int min(this IEnumerable<int> a)
		{
            if (a.Count() == 0)
                return 0;
			var result = int.MaxValue;
			foreach (var item in a)
			{
				if (item < result)
					result = item;
			}
			return result;
		}
		public static float max(this IEnumerable<float> a)
		{
			// With no items this returns float.MinValue, the most negative float, and min returns
			// float.MaxValue.
			var result = float.MinValue;
			foreach (var item in a)
			{
				if (item > result)
					result = item;
			}
			return result;
		}
		public static float min(this IEnumerable<float> a)
		{
			var result = float.MaxValue;
			foreach (var item in a)
			{
				if (item < result)
					result = item;
			}
			return result;
		}

		// join
		public static string join(this IEnumerable<string> s)
		{
			return join(s, ",");
		}

		public static string join(this IEnumerable<string> s, string separator)
		{
			// Null strings are dropped before joining, so ["a", null, "b"] joins to "a,b".
			return string.Join(separator, s.Where(p => p != null).ToArray());
		}

		public static bool CompareByItems<T1>(this RList<T1> thisList, RList<T1> other_list) where T1 : class
		{
			// The lists match only when they have the same length and hold the very same object at
			// every index, not merely objects that are Equal.
			if (other_list.Count != thisList.Count)
				return false;
			for (int i = 0; i < thisList.Count; i++)
				if (!ReferenceEquals(thisList[i], other_list[i]))
					return false;
			return true;
		}
	}
}
