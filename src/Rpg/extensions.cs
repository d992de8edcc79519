/*
 * Small extension helpers: index search over any sequence, in-place list shuffling, dictionary
 * counters and string truncation.
 */
namespace PELRILOR.Rpg
{
    using System.Collections.Generic;
    using PELRILOR.Base;

    public static class Extensions
    {
        /// <summary>
        /// Returns the position of the first item equal to element, or -1. Null matches only null;
        /// for value types an item is never null, so Equals decides.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> source, T element)
        {
            int index = 0;
            
            foreach (T item in source)
            {
                if (item == null)
                {
                    if (element == null) return index;
                }
                 else if (item.Equals(element)) return index;
                index++;
            }
            return -1;
        }

        public static int FindIndex<T>(this IEnumerable<T> source, System.Predicate<T> predicate)
        {
            int index = 0;
            
            foreach (T item in source)
            {
                if (predicate(item)) return index;
                index++;
            }
            return -1;
        }

        /// <summary>
        /// A Fisher–Yates pass from the end: each position n swaps with index GM.rand(n + 1). Lists
        /// of 0 or 1 items are left unchanged.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {    
            int n = list.Count;

            while (n > 1) 
            {
                n--;
                int k = GM.rand(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// A missing key counts as 0, so adding 3 under a new key stores 3.
        /// </summary>
        public static void Increase<T>(this Dictionary<T, int> source, T key, int amount)
        {
            int old_value = 0;
            source.TryGetValue(key, out old_value);
            source[key] = old_value + amount;
        }  

        public static string LimitLength(this string source, int maxLength)
        {
            if (source.Length <= maxLength) return source;
            else return source.Substring(0, maxLength);
        }
        
        /// <summary>
        /// With add_dots, two dots are appended after truncation, so a cut result is maxLength + 2
        /// characters long.
        /// </summary>
        public static string LimitLength(this string source, int maxLength, bool add_dots)
        {
            if (source.Length <= maxLength) return source;
            else if (add_dots) return source.Substring(0, maxLength) + "..";
            else return source.Substring(0, maxLength);
        }

    }
}
