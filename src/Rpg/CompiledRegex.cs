/*
 * Gathers the regular expressions and string helpers for message escape codes such as \V[3]. The
 * obtain_* methods take text by reference and pass it to GM.slice_ip with a pattern anchored at
 * the start, returning the matched piece or a default. convert_escape_characters_editor turns
 * codes into readable editor placeholders. extract_gender and remove_gender strip a trailing "
 * [tag]". EncapsulateMarkup and RepairMarkup turn codes into angle-bracket markers and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
  public static class CompiledRegex
  {
    public static Regex EscapeExpression = new Regex(@"^[_\'\$\.\|\^!><\{\}\\]|^[A-Za-z]+", RegexOptions.Compiled);
    public static Regex EscapedSequence = new Regex("\\\\[^\\s\\[\\\\]+(\\[[^,\\]]+(,[^,\\]]+)*\\])?", RegexOptions.Compiled);
    public static Regex Word = new Regex(@"^([^\a\n\t\\]+)", RegexOptions.Compiled);
    public static Regex EscapeParam = new Regex(@"^\[(\-?\d+)\]", RegexOptions.Compiled);
    public static Regex EscapeParams = new Regex(@"^\[(\-?\d+(,\d+)*)\]", RegexOptions.Compiled);
    public static Regex NewPage = new Regex(@"^\n", RegexOptions.Compiled);
    public static Regex gender_regex = new Regex(@"\s\[(\w+)\]$", RegexOptions.Compiled);

    /// <summary>
    /// Replaces escape codes with readable placeholders for the editor
    /// </summary>
    public static string convert_escape_characters_editor(this string text)
    {
      var result = text;
      // Each backslash first becomes a bell character, then a pair of bells (an escaped backslash)
      // becomes one literal backslash, so "\\V[1]" is not read as a variable code.
      GM.gsub_ip(ref result, "\\\\", "\a");
      GM.gsub_ip(ref result, "\a\a", "\\");
      GM.gsub_ip(ref result, "\aSTRING\\[(\\d+)\\,(\\d+)\\]", (int i) => string.Format("[String {0}]", i));
      GM.gsub_ip(ref result, "\aV\\[(\\d+)\\]", (int i) => "[Var " + DataBase.system.make_var_name(0, i, true) + "]");
      GM.gsub_ip(ref result, "\aIV\\[(\\d+)\\]", (int i) => "[IVar " + DataBase.system.make_var_name(1, i, true) + "]");
      GM.gsub_ip(ref result, "\aEV\\[(\\d+)\\]", (int i) => "[EVar " + DataBase.system.make_var_name(2, i, true) + "]");
      GM.gsub_ip(ref result, "\aPV\\[(\\d+)\\]", (int i) => "[PVar " + DataBase.system.make_var_name(3, i, true) + "]");
      // Inserts the item's icon_index, so "\G[3]" becomes "[ShowWinCount:\I[n]]" with n taken from
      // DataBase.items[3].
      GM.gsub_ip(ref result, "\aG\\[(\\d+)\\]", (int i) => string.Format("[ShowWinCount:\\I[{0}]]", DataBase.items[i].icon_index));
      GM.gsub_ip(ref result, "\aN\\[(\\d+)\\]", (int i) => string.Format("[ActorName:{0}]", i));
      GM.gsub_ip(ref result, "\aP\\[(\\d+)\\]", (int i) => string.Format("[MemberName:{0}]", i));
      GM.gsub_ip(ref result, "\aITEM\\[(\\d+)\\]", (int i) => string.Format("[ItemName:{0}]", i));
      GM.gsub_ip(ref result, "\aSKILL\\[(\\d+)\\]", (int i) => string.Format("[SkillName:{0}]", i));
      GM.gsub_ip(ref result, "\aWEAPON\\[(\\d+)\\]", (int i) => string.Format("[WeaponName:{0}]", i));
      GM.gsub_ip(ref result, "\aARMOR\\[(\\d+)\\]", (int i) => string.Format("[ArmorName:{0}]", i));
      GM.gsub_ip(ref result, "\aENEMY\\[(\\d+)\\]", (int i) => string.Format("[EnemyName:{0}]", i));
      GM.gsub_ip(ref result, "\aTERM\\[(\\d+)\\]", (int i) => string.Format("[TermName:{0}]", i));
      // Runs after the numeric TERM pattern, so only non-numeric terms reach it.
      GM.gsub_ip(ref result, "\aTERM\\[([^\\]]+)\\]", (string s) => "[TermName:" + s + "]");
      GM.gsub_ip(ref result, "\aPLATFORM\\[(\\d+)\\]", (int i) => string.Format("[PlatformName:{0}]", i));
      GM.gsub_ip(ref result, "\aISLNAME\\[(\\d+)\\]", (int i) => string.Format("[IslandName:{0}]", i));
      GM.gsub_ip(ref result, "\aCMD\\[(\\d+)\\]", (int i) => string.Format("[Command:{0}]", i));
      // A second marker pass handles backslashes left over after the placeholders, so that a bare
      // \G can become the currency unit. The bracketed \G[n] form was already replaced above.
      GM.gsub_ip(ref result, "\\\\", "\a");
      GM.gsub_ip(ref result, "\a\a", "\\");
      GM.gsub_ip(ref result, "\aG", Vocab.currency_unit);
      return result;
    }

    public static string remove_gender(string original_name)
    {
      var test = gender_regex.Match(original_name);
      if (test.Success)
        return original_name.Remove(test.Captures[0].Index);
      else return original_name;
    }

    /// <summary>
    /// Removes presence of [Gender] at the end of the string
    /// </summary>
    /// <returns>0 if male, 1 if female, 2 if neutral, +3 if plural</returns>
    public static int extract_gender(ref string original_name)
    {
      var result = 0;
      var test = gender_regex.Match(original_name);
      if (test.Success)
      {
        // 'f' is checked before 'n', and 'p' adds 3 on top of either. So "Knight [fp]" returns 4
        // and leaves "Knight", while a tag with none of these letters returns 0 but is still
        // removed.
        var men = test.Groups[1].Captures[0].Value;
        if (men.Contains('f')) result += 1;
        else if (men.Contains('n')) result += 2;
        if (men.Contains('p')) result += 3;
        original_name = original_name.Remove(test.Captures[0].Index);
      }
      return result;
    }

    /// <summary>
    /// Obtains next series string passed in regular expression. Cut it out of text.
    /// </summary>
    /// <param name="text">Text who will be cut</param>
    /// <returns>Result series</returns>
    public static string obtain_escape_code(ref string text)
    {
      return GM.slice_ip(ref text, EscapeExpression) ?? "";
    }

    public static string obtain_word(ref string text)
    {
      return GM.slice_ip(ref text, Word) ?? "";
    }

    public static int obtain_escape_param(ref string text)
    {
      int value = 0;
      // When no "[n]" starts the text, TryParse fails and the result is 0.
      int.TryParse(GM.slice_ip(ref text, EscapeParam), out value);
      return value;
    }

    public static int[] obtain_escape_params(ref string text)
    {
      // The pattern allows a minus sign only on the first number, so "[-1,2]" gives {-1,2}. When
      // nothing matches, the result is an empty array.
      var str = GM.slice_ip(ref text, EscapeParams);
      List<int> Return = new List<int>();
      if (str == null) return Return.ToArray();
      var ints = str.Split(',');
      foreach (var I in ints)
        Return.Add(Int32.Parse(I));
      return Return.ToArray();
    }

    /// <summary>
    /// Add marker so regex can find all
    /// </summary>
    public static string EncapsulateMarkup(string to_encapsulate)
    {
      // The steps run in order: the pilcrow becomes <l>, "\." becomes <yaya>, and a backslash
      // followed by punctuation or a symbol other than a backslash becomes <that char>. Word codes
      // with optional bracket parameters become <code>. Finally "><" becomes "?=&", so
      // "\C[2]\N[1]" becomes "<C[2]?=&N[1]>".
      var line = to_encapsulate.Replace("¶", "<l>");
      var line2 = line.Replace(@"\.", "<yaya>");
      var line3 = new Regex(@"\\([\p{P}\p{S}-[\\]])").Replace(line2, "<$1>");
      var line4 = new Regex(@"\\([^\s\[\\]+(\[[^,\]]+(,[^,\]]+)*\])?)").Replace(line3, "<$1>");
      line4 = line4.Replace("><", "?=&");
      return line4;

    }

    public static string RepairMarkup(string encapsulated_translation)
    {
      var line = encapsulated_translation.Replace("<l>", "¶");
      // Also accepts the spaced form of "?=&" and the capitalized <Yaya>, and strips spaces inside
      // each marker before restoring the backslash. For example "<C[2]?=&N[1]>" comes back as
      // "\C[2]\N[1]".
      line = line.Replace("?=&", "><").Replace("? = & ", "><");
      line = line.Replace("<yaya>", "\\.").Replace("<Yaya>", "\\.");
      line = new Regex(@"\<([^>]+)\>").Replace(line, s => @"\" + s.Groups[1].Value.Replace(" ", ""));
      return line;
    }
  }
}
