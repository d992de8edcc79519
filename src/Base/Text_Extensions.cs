using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace PELRILOR.Base
{
	/// <summary>
	/// String helpers: spacing, case changes and regex scans.
	/// </summary>
	public static class Text_Extensions {
		public static int ToStringIndent = 0;
		public static string indent {
			get {
				// Each indent level adds two spaces; zero or negative gives an empty string.
				return ToStringIndent > 0 ? String.Concat(Enumerable.Range(0,ToStringIndent).Select(i=>"  ")) : "";
			}
		}
		
		/// <summary>
		/// "myFieldName" becomes "My Field Name"; underscores also become spaces. An empty string,
		/// or one made only of underscores, throws on the first-letter step.
		/// </summary>
		public static string ToSpacedCamelCase(this string SOURCE_STRING)
		{ 
    		//step 1
		    SOURCE_STRING = SOURCE_STRING.Trim('_'); // trim _ from beginning and end of line (front and back respectively)
    		//step 3 - handle camelcaseing
    		for (int i = 1; i < SOURCE_STRING.Length; i++) // I set this to 1 because if a string starts in upper case I don't want to insert a space at the front.
    		{
    	    	if (char.IsLower(SOURCE_STRING[i-1]) && char.IsUpper(SOURCE_STRING[i])) // if current character is uppercase add space before it.
    	    	{
    	        	SOURCE_STRING = SOURCE_STRING.Insert(i, " "); // add space
    	        	i++; // skip the letter we just checked as we just inserted a space and don't need to check
    	    	}
    		}

		    //step 4
		    char[] SPACED_CAMEL_CASE = SOURCE_STRING.Replace("_", " ").ToLowerInvariant().ToCharArray();
		    SPACED_CAMEL_CASE[0] = char.ToUpperInvariant(SPACED_CAMEL_CASE[0]); // captilize first letter
		    for (int i = 1; i < SPACED_CAMEL_CASE.Length; i++)
		    {
		        if (SPACED_CAMEL_CASE[i - 1] == ' ') // is space
		            SPACED_CAMEL_CASE[i] = char.ToUpperInvariant(SPACED_CAMEL_CASE[i]);//change next letter to be uppercase
		    }

		    return new string(SPACED_CAMEL_CASE);
		}
		
		public static string normalize(this string fn)
		{
			// Keeps at most 25 characters and turns everything except letters, digits, comma, '!',
			// slashes and '.' into '_'.
			return Regex.Replace(fn.Substring(0,Math.Min(25,fn.Length)), @"[^a-zA-Z0-9,\!,\\,\/,\.]", "_");
		}

		
		/// <summary>
		/// Only ASCII letters change case; all other characters are returned as they are.
		/// </summary>
		public static char swap_case(this char i) {
			if (i >= 'A' && i <= 'Z')
				return lowcase(i);
			if (i >= 'a' && i <= 'z')
				return upcase(i);
			return i;
		}

		public static string first_char_upper(this string input)
		{
			switch (input)
		    {
		        case null: throw new ArgumentNullException("input");
		        case "" : throw new ArgumentException("input cannot be empty", "input");
		        default : return upcase(input[0]) + input.Substring(1).ToLowerInvariant();
		    }
		}
		
		public static char lowcase(this char i) {
			if (i >= 'A' && i <= 'Z')
				return (char) (i + 32);
			return i;
		}
		
		public static char upcase(this char i) {
			if (i >= 'a' && i <= 'z')
				return (char) (i - 32);
			return i;
		}
		
		/// <summary>
		/// Returns the first match, or an empty string if nothing matches.
		/// </summary>
		public static string scan_one(this string text, string pattern)
		{
			Regex rx = new Regex(pattern);
			Match mtc = rx.Match(text);
			return mtc.Value;
		}
		
		public static void scan(this string text,string pattern, Action<string> action) {
			text.scan(pattern).each(action);
		}

		/// <summary>
		/// A null text gives an empty list instead of throwing.
		/// </summary>
		public static RList<string> scan(this string text, string pattern)
		{
			RList<string> results = new RList<string>();
			if (text == null)
				return results;

			Regex rx = new Regex(pattern);
			MatchCollection matches = rx.Matches(text);

			foreach (Match match in matches)
			{
				results.Add(match.Value);
			}
			return results;
		}
		
		public static string MyReplace(this string originale, string oldValue, string newValue)
		{
		    return originale.Replace(oldValue, newValue);
		}
        
        
        public static void Each_line(this string text, System.Action<string> action) {
        	// Splits on "\n" alone, so a "\r" before it stays on the line.
        	string[] lines = text.Split(new string[] {"\n"},StringSplitOptions.None);
        	foreach( string line in lines)
        		action(line);
        }
		
	}

}
