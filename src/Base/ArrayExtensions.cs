/*
 * Array and list helpers: fill an array, compare uint, int or float arrays element by element,
 * find a first match, rotate a List in place, and take evenly spaced samples.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace PELRILOR.Base
{
	public static class ArrayExtensions
	{

		public static void Populate<T>(this T[] arr, T value) { 
			for(int i=0; i < arr.Length; i++) 
				arr[i] = value; 
		}

		public static bool ElementWiseEquals(uint[] A, uint[] B) {
			// Two nulls are equal and one null alone is not; otherwise the lengths and every
			// element must match.
			if(A == null != (B == null))
				return false;
			if(A == null)
				return true;
			if(A.Length != B.Length)
				return false;
			for(int i=0; i<A.Length; i++)
				if(A[i] != B[i])
					return false;
			return true;
		}

		public static bool ElementWiseEquals(int[] A, int[] B) {
			if(A == null != (B == null))
				return false;
			if(A == null)
				return true;
			if(A.Length != B.Length)
				return false;
			for(int i=0; i<A.Length; i++)
				if(A[i] != B[i])
					return false;
			return true;
		}

		public static bool ElementWiseEquals(float[] A, float[] B) {
			if(A == null != (B == null))
				return false;
			if(A == null)
				return true;
			if(A.Length != B.Length)
				return false;
			for(int i=0; i<A.Length; i++)
				if(A[i] != B[i])
					return false;
			return true;
		}

		//--------------------------------------------------------------------------
		
		public static T Find<T>(this IEnumerable<T> array, Predicate<T> predicate)
		{
			foreach (var element in array)
				if (predicate (element))
					return element;
			return default(T);
		}
		public static void Rotate<T>(this List<T> list, int amount)
		{
			// Negative amounts move front items to the back and positive ones move back items to
			// the front, one step at a time: [a,b,c] by 1 gives [c,a,b], by -1 gives [b,c,a].
			if (amount < 0)
			{
				amount = -amount;
				for (int i=0; i<amount; i++)
				{
					list.Add(list[0]);
					list.RemoveAt(0);
				}
				return;
			 }
			for (int i=0; i<amount; i++)
			{
				list.Insert(0, list[list.Count - 1]);
				list.RemoveAt(list.Count - 1);
			}
		}	
		
		public static List<T> Sample<T>(this List<T> list, int amount)
		{
			List<T> r = new List<T>(amount);
			// With 10 items and amount 3 the spacing is 3 and the leftover is 1, so start =
			// GM.rand(1) and the picks are start, start+3 and start+6.
			int items_per_spot = list.Count / amount;
			int extra_items = list.Count - (amount * items_per_spot);
			int start_index = GM.rand(extra_items);
			for (int i = 0; i < amount; i++)
				r.Add(list[i * items_per_spot + start_index]);
			return r;
		}
	}
}
