using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PELRILOR.Base
{
	/// <summary>
	/// Game-wide helpers in the style of the script language the game logic was written in:
	/// one seeded random generator, integer ranges, and in-place gsub!/slice! on strings.
	/// </summary>
	public static class GM
	{
		// Seeded once at start (GM.init) with the seed ReplayManager gets, so a replay draws the
		// same numbers.
		public static Random rangen = new Random();

		public static void init(int seed)
		{
			rangen = new Random(seed);
		}

		// A float from 0 up to 1, 1 excluded.
		public static float rand()
		{
			return (float)rangen.NextDouble();
		}

		// An int from 0 to max - 1; 0 when max is 0 or less.
		public static int rand(int max)
		{
			return max > 0 ? rangen.Next(max) : 0;
		}

		// An int from min to max - 1; min when the range is empty.
		public static int rand(int min, int max)
		{
			return max > min ? rangen.Next(min, max) : min;
		}

		// An int from 0 to max - 1 drawn from rg, or from the game's generator when rg is null.
		public static int rand(int max, Random rg)
		{
			return max > 0 ? (rg ?? rangen).Next(max) : 0;
		}

		// from..to, both included.
		public static IEnumerable<int> FromTo(int from, int to)
		{
			for (int i = from; i <= to; i++)
				yield return i;
		}

		// Replaces every match of the regular expression pattern; replacement is plain text.
		public static void gsub_ip(ref string text, string pattern, string replacement)
		{
			text = Regex.Replace(text, pattern, replacement.Replace("$", "$$"));
		}

		// Replaces every match with what f makes of its first group, read as a number.
		public static void gsub_ip(ref string text, string pattern, Func<int, string> f)
		{
			text = Regex.Replace(text, pattern, m => f(int.Parse(m.Groups[1].Value)));
		}

		// Replaces every match with what f makes of its first two groups, read as numbers.
		public static void gsub_ip(ref string text, string pattern, Func<int, int, string> f)
		{
			text = Regex.Replace(text, pattern, m => f(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
		}

		// Replaces every match with what f makes of its first group.
		public static void gsub_ip(ref string text, string pattern, Func<string, string> f)
		{
			text = Regex.Replace(text, pattern, m => f(m.Groups[1].Value));
		}

		// Cuts length characters at start out of text and returns them ("" past the end).
		public static string slice_ip(ref string text, int start, int length)
		{
			if (start >= text.Length)
				return "";
			length = Math.Min(length, text.Length - start);
			string part = text.Substring(start, length);
			text = text.Remove(start, length);
			return part;
		}

		// Cuts the first match of regex out of text and returns its first group, or the whole
		// match when it has no group; null when nothing matches.
		public static string slice_ip(ref string text, Regex regex)
		{
			Match m = regex.Match(text);
			if (!m.Success)
				return null;
			text = text.Remove(m.Index, m.Length);
			return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
		}
	}
}
