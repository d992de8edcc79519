using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace PELRILOR.Storage
{
	/// <summary>
	/// Matches names against a file search pattern the way a Windows folder search does, so every
	/// store filters its listings alike: '*' stands for any run of characters, '?' for one
	/// character, case is ignored, and "*.*" takes every name, with or without a dot.
	/// </summary>
	public static class FindFilesPatternToRegex
	{
		public static Regex Convert(string pattern)
		{
			if (pattern == null)
				throw new ArgumentNullException("pattern");
			pattern = pattern.Trim();
			if (pattern.Length == 0 || pattern == "*" || pattern == "*.*")
				return new Regex("^.*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			string body = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
			return new Regex("^" + body + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		/// <summary>
		/// Returns, in order, the names whose last path segment matches the pattern; the names are
		/// returned as given, so full paths stay full.
		/// </summary>
		public static string[] FindFilesEmulator(string pattern, List<string> names)
		{
			var regex = Convert(pattern);
			var result = new List<string>();
			foreach (var name in names)
			{
				string last = Path.GetFileName(name.TrimEnd('/', '\\'));
				if (regex.IsMatch(last))
					result.Add(name);
			}
			return result.ToArray();
		}
	}
}
