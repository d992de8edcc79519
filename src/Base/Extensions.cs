/*
 * General extension helpers: array slicing and membership, random element choice via GM.rand,
 * repeat-count loops on int, null and -1 fallbacks, parsing a comma-separated colour string,
 * max/min by key, an in-place quicksort for int arrays, and array printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Collections;

namespace PELRILOR.Base
{
	public static class Extensions {
		public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
		
		public static bool Contains(this int[] values, int value) {
			if (values == null)
				return false;
			foreach (int v in values) {
				if (v == value)
					return true;
			}
			return false;
		}
		
		public static T sample<T>(this T[] array) {
			int r = GM.rand(array.Length);
			return array[r];
		}
		
		public static void Times(this int max, Action action) {
			if( max > 0)
				for(int i=0; i<max; i++)
					action();
		}
		/// <summary>
		/// Passes the iteration index to the action and stops as soon as the action returns true.
		/// </summary>
		public static void Times_Breakable(this int max, Func<int,bool> action) {
			if( max > 0)
				for(int i=0; i<max; i++) {
					if( action(i) )
						break;
				}
		}
		public static void Times(this int max, Action<int> action) {
			for(int i=0; i<max; i++)
				action(i);
		}
		
		public static IEnumerable<int> Times(this int max) {
			for(int i=0; i<max; i++)
				yield return i;
		}
		
		// not in RUBY
		public static T1 Or<T1>(this T1 one, T1 other)
		{
			return one != null ? one : other;
		}
		public static int Or(this int one, int other) 
		{
			// -1 serves as the "no value" marker, so 5.Or(7) is 5 and (-1).Or(7) is 7.
			return one != -1 ? one : other;
		}
		public static bool empty(this string s) {
			return s == null || s.Length == 0;
		}
		/// <summary>
		/// Expects four comma-separated byte values, with one leading character before the first
		/// and a "}" after the last; "{10,20,30,255}" gives 10, 20, 30 and 255, and the modified
		/// colour is returned.
		/// </summary>
		public static Color Parse(this Color color, string value) {
			string[] s = value.Split(new char[] {','});
			color.red = byte.Parse(s[0].Remove(0,1));
			color.green = byte.Parse(s[1]);
			color.blue = byte.Parse(s[2]);
			color.alpha = byte.Parse(s[3].Replace("}",""));
			return color;
		}
		
		public static T GetMax<T, U>(this IEnumerable<T> data, Func<T, U> f) where U : IComparable {
			// Aggregate keeps the left item only when its key is strictly larger, so ties resolve
			// to the later item; an empty sequence throws InvalidOperationException.
			return data.Aggregate((i1, i2) => f(i1).CompareTo(f(i2)) > 0 ? i1 : i2);
		}
		
		public static T GetMin<T, U>(this IEnumerable<T> data, Func<T, U> f) where U :IComparable {
			return data.Aggregate((i1, i2) => f(i1).CompareTo(f(i2)) < 0 ? i1 : i2);
		}
		
		private static int Partition(int[] numbers, int left, int right)
		{
		    int pivot = numbers[left];
		    while (true)
		    {
		        while (numbers[left] < pivot)
		             left++;

		        while (numbers[right] > pivot)
		             right--;

		        if (left < right)
		        {
		            int temp = numbers[right];
		            numbers[right] = numbers[left];
		            numbers[left] = temp;
		            // After swapping two values equal to the pivot, left is advanced so the loop
		            // cannot keep swapping them forever.
		            if (numbers[left] == numbers[right])
		                left++;
		        }
		        else
		        {
		            return right;
		        }
		    }
		}
		
		static void SortQuick_Internal(int[] arr, int left, int right) {
			if(left < right) { 
        		int pivot = Partition(arr, left, right);
				if(pivot > 1)
					SortQuick_Internal(arr, left, pivot-1);
				if(pivot+1 < right)
					SortQuick_Internal(arr, pivot+1, right);
			}			
		}
		
		
		public static void SortQuick(this int[] arr) {
			SortQuick_Internal(arr, 0, arr.Length-1);
		}
		
		
		public static string ArrayToString<T>(this T[] arr) {
			// Null elements print as NULL, and the element count is written first.
			return string.Format("[{0}]{{{1}}}]", arr.Length, string.Join(",", arr.Select(x=>x?.ToString() ?? "NULL")));
		}
	}
}
