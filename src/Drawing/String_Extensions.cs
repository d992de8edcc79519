/*
 * String helpers in a Ruby-like style built on Regex and Uri. The gsub overloads replace every
 * distinct non-empty match text throughout the string. regfun calls back once per match, and
 * Matches returns the first match's groups by position. There are also number conversions, helpers
 * for a ":"-prefixed symbol form, and a relative-path builder.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PELRILOR.Drawing
{
    public static class String_Extensions
    {
        /// <summary>
        /// Matches are found once on the original text, then each distinct match text is replaced
        /// everywhere with string.Replace. The value is literal, so "$1" is not expanded. Example:
        /// "aXbX" with pattern "X" and "Y" becomes "aYbY" on the first match, and the second X is
        /// skipped as already seen.
        /// </summary>
        public static string gsub(this string text, string pattern, string value)
        {
            var matches = Regex.Matches(text, pattern);
            var seen = new HashSet<string>();
            foreach (Match ma in matches)
            {
                // Skips empty matches, which patterns like "x*" produce at every position, and
                // match texts already replaced.
                if (ma.Value.Length == 0 || !seen.Add(ma.Value))
                    continue;
                var list = new List<string>();
                foreach (Group group in ma.Groups)
                    list.Add(group.Value);
                text = text.Replace(ma.Value, value);
            }
            return text;
        }
        /// <summary>
        /// The callback receives the group values, with index 0 the whole match and then the
        /// captures. It is called once per distinct match text.
        /// </summary>
        public static string gsub(this string text, string pattern, Func<string[], string> func)
        {
            var matches = Regex.Matches(text, pattern);
            var seen = new HashSet<string>();
            foreach (Match ma in matches)
            {
                if (ma.Value.Length == 0 || !seen.Add(ma.Value))
                    continue;
                var list = new List<string>();
                foreach (Group group in ma.Groups)
                    list.Add(group.Value);
                text = text.Replace (ma.Value, func (list.ToArray ()));
            }
            return text;
        }
        /// <summary>
        /// Calls func for every match, including empty and repeated ones, and returns the text
        /// unchanged.
        /// </summary>
        public static string regfun(this string text, string pattern, Action<string[]> func)
        {
            var matches = Regex.Matches(text, pattern);
            foreach (Match ma in matches)
            {
                var list = new List<string>();
                foreach (Group group in ma.Groups)
                    list.Add(group.Value);
                func(list.ToArray());
            }
            return text;
        }
        public static string upcase(this string text)
        {
            return text.ToUpperInvariant();
        }
        public static void each_line(this string text, Action<string> action){
            // Splits on "\n" only and drops empty lines, so CRLF text keeps a trailing "\r" on
            // each line.
            foreach (string line in text.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                action(line);
        }
        public static Match Match(this string text, string pattern)
        {
            return Regex.Match(text, pattern);
        }
        /// <summary>
        /// Uses only the first match. Groups that did not take part are returned as null, so
        /// capture positions keep their indexes. When nothing matches, it returns an empty array
        /// and false.
        /// </summary>
        public static bool Matches(this string text, string pattern, out string[] matches)
        {
            var list = new List<string>();
            var match_is_successful = Regex.Match(text, pattern);
            if (!match_is_successful.Success)
            {
                matches = new string[0];
                return false;
            }
            foreach (Group group in match_is_successful.Groups)
            {
                if (group.Success)
                    list.Add(group.Value);
                else
                    list.Add(null);
            }
            matches = list.ToArray();
            return true;
        }
        /// <summary>
        /// Unparseable or null input yields 0, for example "12a" gives 0.
        /// </summary>
        public static int to_i(this string s){
            int i = 0;
            int.TryParse(s,out i);
            return i;
        }
        public static string to_s(this int i){
            return i.ToString();
        }
        public static string group(this int i){
            return i.ToString();
        }
        /// <summary>
        /// Example: "" becomes ":nil", "abc" becomes ":abc", and ":abc" is returned unchanged.
        /// </summary>
        public static string to_sym(this string i){
            if (i.Length == 0)
                return ":nil";
            if (!i.StartsWith(":"))
                return ":" + i;
            return i;
        }
        /// <summary>
        /// A lone ":" is not treated as a symbol.
        /// </summary>
        public static bool is_sym(this string i){
            return i.Length > 1 && i.StartsWith(":");
        }
        public static string MakeRelativePath(string fromPath, string toPath)
        {
            if (String.IsNullOrEmpty(fromPath)) throw new ArgumentNullException("fromPath");
            if (String.IsNullOrEmpty(toPath))   throw new ArgumentNullException("toPath");

            Uri fromUri = new Uri(fromPath);
            Uri toUri = new Uri(toPath);

            if (fromUri.Scheme != toUri.Scheme) { return toPath; } // path can't be made relative.

            Uri relativeUri = fromUri.MakeRelativeUri(toUri);
            // Unescapes the result so that, for example, "%20" turns back into a space.
            String relativePath = Uri.UnescapeDataString(relativeUri.ToString());

            if (toUri.Scheme.Equals("file", StringComparison.InvariantCultureIgnoreCase))
            {
                relativePath = relativePath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            }

            return relativePath;
        }
    }
}
