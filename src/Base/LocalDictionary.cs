/*
 * Maps text keys to arrays of lines, loaded from a compact binary form or from an editable text
 * form and written back in either. In the text form an unindented line is a key and the
 * tab-indented lines after it are its values; "//" comments are dropped, and "<\l>" in the text
 * becomes '¶' in memory. get_character_map gathers every character used, so that get_remapped can
 * turn the strings into a dense character range for a font that lacks some glyphs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR;

namespace PELRILOR.Base
{
	public class LocalDictionary : Dictionary<string, string[]>, IBinarizable
	{
		#region constructors
		public LocalDictionary()
		{

		}

		public LocalDictionary(System.IO.BinaryReader br)
		{
			this.binary_read(br);
		}

		/// <summary>
		/// Example: the lines "GREET", "\tHello", "\tWorld" give GREET =&gt; ["Hello", "World"].
		/// Value lines that come before any key are gathered and then discarded when the first key
		/// arrives.
		/// </summary>
		public LocalDictionary(System.IO.TextReader tr)
		{
			string line = tr.ReadLine();

			string key = "";
			var concatenation = new List<string>();
			while (line != null)
			{
				if (line.StartsWith("//"))
				{
					line = tr.ReadLine();
					continue;
				}

				if (line.StartsWith("\t//"))
				{
					line = tr.ReadLine();
					continue;
				}

				if (!string.IsNullOrEmpty(line))
				{
					// Whatever follows "//" on a line is cut off, including any "//" that belongs
					// to the value text.
					var index = line.IndexOf("//");
					if (index >= 0)
						line = line.Remove(index).TrimEnd();

					if (line.Length == 0)
					{
						line = tr.ReadLine();
						continue;
					}

					if (line.StartsWith("        "))
                    {
						line.Remove(0, "        ".Length);
						line = "\t" + line;
                    }

					if (line[0] == '\t')
					{
						// value
						line = line.Remove(0, 1).TrimStart(' ');

						line = line.Replace("<\\l>", "¶");
						concatenation.Add(line);
					}
					else
					{
						// Stores the values of the previous key; a key that appears twice keeps
						// only its last block of values.
						if (key != "")
							base[key] = concatenation.ToArray();

						key = line.Trim();
						concatenation.Clear();
					}
				}
				line = tr.ReadLine();
			}

			// The last key has no following key line to trigger its store, so it is saved here.
			if (key != "")
				base[key] = concatenation.ToArray();
		}
		#endregion

		#region main
		/// <summary>
		/// Writes in compact format
		/// </summary>
		/// <param name="bw"></param>
		public void binary_write(System.IO.BinaryWriter bw)
		{
			// Layout: the key count, then for each key the key string, its value count and each
			// value, which is the order binary_read expects.
			var size = this.Keys.Count;
			bw.Write(size);
			foreach (var k in Keys)
			{
				bw.Write(k);
				var arr = this[k];
				bw.Write(arr.Length);
				for (int j = 0; j < arr.Length; ++j)
					bw.Write(arr[j]);
			}
		}

		/// <summary>
		/// Reads from compact format
		/// </summary>
		/// <param name="br"></param>
		public void binary_read(System.IO.BinaryReader br)
		{
			// Adds to whatever is already in the dictionary; a key read again overwrites the
			// earlier one.
			var size = br.ReadInt32();
			for (int i = 0; i < size; ++i)
			{
				var k = br.ReadString();
				var arr = new string[br.ReadInt32()];

				for (int j = 0; j < arr.Length; ++j)
					arr[j] = br.ReadString();
				base[k] = arr;
			}
		}

		/// <summary>
		/// Generate a remapped version of the dictionary, to be used if the default font lack some characters
		/// </summary>
		/// <param name="map"></param>
		public Dictionary<string, string[]> get_remapped(List<char> map)
		{
			if (this.ContainsKey("REMAPPED"))
				throw new Exception("File already remapped");

			Dictionary<string, string[]> remap;

			var first = 32;
			var used_codes = map.Select(c => (int)c).ToArray();
			var max_code = used_codes.Max();

			var indexed = new int[max_code + 1];
			for (int i = 0; i < used_codes.Length; i++)
				indexed[used_codes[i]] = i + first;

			remap = new Dictionary<string, string[]>(this.Count);
			foreach (var p in this.ToList())
			{
				var new_values = new string[p.Value.Length];
				for (int i = 0; i < p.Value.Length; ++i)
				{
					var original_str = p.Value[i];
					if (original_str == null)
						continue;

					var new_string = "";
					foreach (var original_char in original_str)
						new_string += ((char)indexed[original_char]).ToString();
					new_values[i] = new_string;
				}
				remap[p.Key] = new_values;
			}

			// The marker goes on this dictionary, not on the returned copy, so a second call on it
			// throws.
			this["REMAPPED"] = new string[] { "TRUE" };
			return remap;
		}

		/// <summary>
		/// Returns all the chars present in a dictionary
		/// This is to check for missing characters on fonts
		/// </summary>
		/// <returns>always sorted</returns>
		public List<char> get_character_map()
		{
			// Printable ASCII from 32 to 127 is always included, even if no value uses it; the tab
			// is removed after sorting.
			var chars = new HashSet<char>();
			for (int i = 32; i < 128; i++)
				chars.Add((char)i);

			foreach (var pair in this.Values)
				foreach (var line in pair)
					foreach (var c in line)
						chars.Add(c);

			var list = new List<char>(chars);
			list.Sort();
			list.Remove('\t');
			return list;
		}


		/// <summary>
		/// Saves to a file, in easy to read and edit format
		/// </summary>
		/// <param name="dic_writer"></param>
		public void text_write(System.IO.TextWriter dic_writer)
		{
			var sb = new System.Text.StringBuilder();

			// Keys are written in sorted order; '¶' is turned back into "<\l>" so the output can
			// be read by the text constructor.
			foreach (var pair in this.OrderBy(x => x.Key))
			{
				sb.AppendLine(pair.Key);
				foreach (var v in pair.Value)
					sb.AppendLine("\t" + v);
			}

			dic_writer.Write(sb.ToString().Replace("¶", "<\\l>"));
		}
				
		/// <summary>
		/// Writes an empty line in place of each key, then each value, giving one output line per
		/// '\n'-separated part.
		/// </summary>
		public void WriteNoKeys(System.IO.StreamWriter sw)
		{
			foreach (var pair in this.OrderBy(k => k.Key))
			{
				sw.WriteLine("");
				foreach (var v in pair.Value)
					if (v.Contains('\n'))
						foreach (var part in v.Split('\n'))
							sw.WriteLine(part);
					else
						sw.WriteLine(v);
			}
		}

		public void Write(System.IO.StreamWriter sw)
		{
			foreach (var pair in this.OrderBy(k => k.Key))
			{
				sw.WriteLine(pair.Key);
				foreach (var v in pair.Value)
					if (v.Contains('\n'))
						foreach (var part in v.Split('\n'))
						{
							sw.Write('\t');
							sw.WriteLine(part);
						}
					else
					{
						sw.Write('\t');
						sw.WriteLine(v);
					}
			}
		}

		/// <summary>
		/// output changes only on success: it keeps its old value when the key is missing,
		/// sub_index is past the end, or parsing fails, because TryParse overwrites it and it is
		/// then restored.
		/// </summary>
		public void TryGetInt(string key, int sub_index, ref int output)
		{
			string[] data = null;
			var previous = output;
			if (!TryGetValue(key, out data))
				return;
			if (data.Length <= sub_index)
				return;
			if (!int.TryParse(data[sub_index], out output))
				output = previous;
		}

		public void TryGetBool(string key, int sub_index, ref bool output)
		{
			string[] data = null;
			var previous = output;
			if (!TryGetValue(key, out data))
				return;
			if (data.Length <= sub_index)
				return;
			if (!Boolean.TryParse(data[sub_index], out output))
				output = previous;
		}

		#endregion

	}
}
