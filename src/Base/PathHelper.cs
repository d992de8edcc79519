using System;
using System.Text;

namespace PELRILOR.Base
{
	/// <summary>
	/// File name helpers.
	/// </summary>
	public static class PathHelper {
		/// <summary>
		/// Characters no file system of the game's platforms takes in a file name.
		/// </summary>
		static readonly char[] invalidFileNameChars = { '"', '<', '>', '|', ':', '*', '?', '\\', '/' };

		/// <summary>
		/// Replaces each character a file name can't hold (the ones above and control characters)
		/// with replacement, which may be empty, then cuts the result to max_length characters
		/// (a negative max_length keeps the whole name). "a:b/c" with "_" gives "a_b_c".
		/// </summary>
		public static string CoerceValidFileName(string name, string replacement, int max_length = -1) {
			var sb = new StringBuilder(name.Length);
			foreach (char c in name) {
				if (c < 32 || Array.IndexOf(invalidFileNameChars, c) >= 0)
					sb.Append(replacement);
				else
					sb.Append(c);
			}
			if (max_length >= 0 && sb.Length > max_length)
				sb.Length = max_length;
			return sb.ToString();
		}
	}
}
