/*
 * Holds font settings and measures text for layout. Sprite fonts are cached per name in one array
 * whose slots match the six preset point sizes. Setting size picks the nearest slot at or above
 * the request and scales it up or down to the exact size. Setting name or size loads a missing
 * slot through GraphicCache. measure_text_ex walks text one character or word at a time and
 * advances a TextPos. Escape codes can change the size mid-string, so measuring saves and restores
 * size. TextWrap uses these measurements to break text into lines.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static PELRILOR.Base.IEnumerable_Extensions;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Drawing
{

	/**************************************************************************/
	/*                                 Font                                   */
	/**************************************************************************/
	public class Font
	{
		public static int default_size = 24;
		public static string default_name;
		public static bool default_bold = false;
		public static bool default_italic = false;
		public static bool default_outline = true;
		public static bool default_shadow = false;
		public static Color default_out_color = new Color(87, 66, 52);
		public static Color default_color = new Color(Microsoft.Xna.Framework.Color.White);
		public static float default_out_opacity = 1.0f;
		/// <summary>
		/// The key is the font name. Each array has nsizes slots, lined up with
		/// default_spritefont_size.
		/// </summary>
		public static Dictionary<string, SpriteFont[]> fonts;

		/// <summary>
		/// These are the point sizes of the sprite-font files. default_screen_sizes gives the size
		/// each slot is treated as when computing scale.
		/// </summary>
		public static int[] default_spritefont_size = { 12, 16, 18, 20, 24, 28 };
		public static int[] default_screen_sizes = { 12, 16, 18, 20, 24, 28 };

		private const int nsizes = 6;

		public SpriteFont[] fontSizes;
		public static SpriteFont default_spritefont;

		/// <summary>
		/// Index of the current slot in fontSizes and the size tables.
		/// </summary>
		int cf;

		public bool bold;
		public bool italic;
		public bool shadow;
		public bool outline;
		public Color color;
		public Color out_color;
		public float out_opacity;

		string _name;
		int _set_size;
		const int line_height = 24;

		internal static void init()
		{
			fonts = new Dictionary<string, SpriteFont[]>();
			if (string.IsNullOrEmpty(default_name)) {
				if (DataBase.system == null) { MyDebug.WriteLine("Loading System", MyDebug.LogFlags.General); DataBase.load_system(); MyDebug.WriteLine("System Loaded", MyDebug.LogFlags.General); }
				if (DataBase.system == null) { MyDebug.WriteLine("System is null", MyDebug.LogFlags.General); }
				// Loads the system data first if needed, because the default font name comes from
				// it.
				default_name = DataBase.system.get_default_game_font_name(-1);
				MyDebug.WriteLine("default_name Loaded", MyDebug.LogFlags.General);
			}
			// Slot 4 is the 24-point entry, so the default sprite font fills the default size's
			// slot.
			var index = 4;
			fonts[default_name] = new SpriteFont[nsizes];
			default_spritefont = GraphicCache.font(default_name);
			MyDebug.WriteLine(string.Format("default_spritefont Loaded {0}", default_spritefont), MyDebug.LogFlags.General);
			default_spritefont.DefaultCharacter = '*';
			fonts[default_name][index] = default_spritefont;
		}

		public static void resume()
		{
			// Clears the cache first, so init reloads every font.
			fonts.Clear();
			init();
		}

		float _public_scale = 1.0f;
		float _private_scale = 1.0f;
		float _render_scale = 1.0f;
		int[] saved_position = new int[2];

		public Font()
		{
			// Name is set before size, because the size setter calls check_font, which looks the
			// font up by name.
			name = default_name;
			size = default_size;
			bold = default_bold;
			italic = default_italic;
			outline = default_outline;
			shadow = default_shadow;
			out_color = default_out_color.Clone();
			color = default_color.Clone();
			out_opacity = default_out_opacity;
		}

		public static void ClearCache()
		{
			default_spritefont = null;
			if (fonts != null)
				fonts.Clear();
		}

		public SpriteFont spriteFont {
			get {
				return fontSizes[cf];
			}
		}

		public int size {
			get {
				return _set_size;
			}
			set {
				// Changes only when the value differs. _set_size starts at 0, so the first
				// assignment always loads a font.
				if (_set_size != value) {

					_set_size = value;
					cf = find_font(_set_size);
					check_font();
					// Example: size 30 picks slot 5 (28), so _private_scale = 30/28.
					_private_scale = (float)_set_size / (float)cf_default_size;
					render_scale = _public_scale * _private_scale;
				}
			}
		}

		void check_font()
		{
			if (!fonts.ContainsKey(_name)) {
				fonts[name] = new SpriteFont[nsizes];
			}
			fontSizes = fonts[name];
			// First tries the sized file, such as "name_24". If that is missing, it falls back to
			// the unsized name.
			if (fontSizes[cf] == null) {
				var font_name = string.Format("{0}_{1}", name, default_spritefont_size[cf]);
				var sprite_font = GraphicCache.font(font_name);
				if (sprite_font != null && sprite_font.Texture.IsDisposed) { throw new InvalidOperationException(); }
				fontSizes[cf] = sprite_font;
			}
			if (fontSizes[cf] == null) {
				var sprite_font = GraphicCache.font(string.Format("{0}", name));
				if (sprite_font != null && sprite_font.Texture.IsDisposed) { throw new InvalidOperationException(); }
				fontSizes[cf] = sprite_font;
			}
		}

		int find_font(int value)
		{
			// Scans down from the second-largest preset and returns the first slot whose preset is
			// not below value. Examples: 22 and 24 both give slot 4 (24), 30 gives slot 5 (28),
			// and anything up to 12 gives slot 0.
			for (int i = nsizes - 2; i >= 0; i--) {
				if (default_spritefont_size[i] < value) {
					return i + 1;
				}
			}
			return 0;
		}

		public float scale {
			get {
				return _public_scale;
			}
			set {
				_public_scale = value;
				render_scale = _public_scale * _private_scale;
			}
		}

		public int cf_default_size {
			get {
				return default_screen_sizes[cf];
			}
		}

		public float render_scale {
			get {
				return _render_scale;
			}
			set {
				_render_scale = value;
			}
		}

		public string name {
			get {
				return _name;
			}
			set {
				if (_name != value) {
					_name = value;
					check_font();
				}
			}
		}

		public Vector2 text_sizef(string str)
		{
			if (str == null) { return Vector2.Zero; }
			return spriteFont.MeasureString(str) * render_scale;
		}

		public Size text_size(string str)
		{
			if (str == null) { return Size.Zero; }
			var v = spriteFont.MeasureString(str) * render_scale;
			return new Size((int)v.X, (int)v.Y);
		}

		static readonly Regex word_matcher = new Regex($@"(\{{[^\}}]+\}}(\ |$)*|[^\ $]+(\ |$)+)");
		public List<string> TextWrap(string text, int width)
		{
			// Only "¶\n" starts a new paragraph, and the ¶ stays at the end of its line; other
			// newlines are removed.
			List<string> strings = text.Replace("¶\n", "¶§").Replace("\n", "").Split('§').ToList();
			for (var i = 0; i < strings.Count; i++) {
				// A line that is too wide is split once here; the remainder is inserted as the
				// next entry, which the loop then wraps in turn.
				if (measure_text_ex(strings[i]).max_x > width) {
					int index = strings[i].Length - 1;
					// The pattern matches either a braced escape group or a run of non-space
					// characters, plus trailing spaces. When the break would fall inside the last
					// match, it moves to that match's start so words and groups stay whole.
					var match = word_matcher.Matches(strings[i]).Cast<Match>().LastOrDefault();
					if (strings[i][index] != ' ' && match != null) {
						if (match.Index > 0 && index <= (match.Index + match.Length) && index > match.Index) {
							index = match.Index;

						}
					}
					// Steps back one character at a time until the prefix fits, snapping to word
					// starts again on the way.
					while (measure_text_ex(strings[i].Remove(index)).max_x > width) {
						index--;
						match = word_matcher.Matches(strings[i].Remove(index)).Cast<Match>().LastOrDefault();
						if (strings[i][index] != ' ' && match != null) {
							if (match.Index > 0 && index <= (match.Index + match.Length) && index > match.Index) {
								index = match.Index;

							}
						}
					}
					// The space at the break goes with the first line, so the next line doesn't
					// start with it.
					if (strings[i][index] == ' ') {
						index++;
					}
					if (strings.Count == i - 1) {
						strings.Add(strings[i].Substring(index));
					} else {
						strings.Insert(i + 1, strings[i].Substring(index));
					}
					if (index < strings[i].Length) {
						strings[i] = strings[i].Remove(index);
					}
				}
			}
			return strings;
		}

		public TextPos measure_text_ex(string text)
		{
			var txt = text;
			var result = new TextPos(x: 0, y: 0, height: calc_line_height(text), scale: 1);
			int initial_size = size;
			// Each call removes the consumed character or word from txt, and the loop stops when
			// txt is empty.
			while (txt.Length > 0) {
				var c = GM.slice_ip(ref txt, 0, 1);
				process_character_for_size(c, ref txt, result);
			}
			// Size escapes inside the text change this font's size during measuring, so the
			// caller's size is put back.
			size = initial_size;
			result.max_x = Math.Max(result.max_x, result.x);
			result.max_y = Math.Max(result.max_y, result.y + result.height);
			return result;
		}

		internal int calc_line_height(string text)
		{
			return calc_line_height(text, true);
		}
		internal int calc_line_height(string text, bool restore_font_size)
		{
			// Lines are never shorter than 24. Example: at size 24, "\a{\a{" raises the size to 28
			// and then 32, and the result is 32.
			var result = Math.Max(line_height, size);
			int s = size;
			text.scan("\a[\\{\\}]").each((esc) => {
				if (esc == "\a{") { make_font_bigger(); }
				if (esc == "\a}") { make_font_smaller(); }
				result = Math.Max(result, size);

			});
			if (restore_font_size) {
				size = s;
			}
			return result;
		}

		public void make_font_bigger()
		{
			// Growth stops once size passes 64, so the largest size reached is 68; shrinking stops
			// below 8.
			if (size <= 64) {
				size += 4;
			}
		}

		public void make_font_smaller()
		{
			if (size >= 8) {
				size -= 4;
			}
		}

		float icon_font_scaling {
			get {
				// Icons are scaled relative to 24 points; at size 24 and scale 1 an icon adds 24
				// pixels.
				return (float)size / 24f;
			}
		}

		public void process_character_for_size(string c, ref string text, TextPos pos)
		{
			switch (c) {
				case "\n": process_new_line(text, pos); break;
				case "\f": process_new_page(ref text, pos); break;

				case "\a":
				{
					// The escape code is consumed from text and upper-cased, so the cases below
					// match either case.
					string escape = $"{PELRILOR.Rpg.CompiledRegex.obtain_escape_code(ref text).upcase()}";
					switch (escape) {
						case "C": PELRILOR.Rpg.CompiledRegex.obtain_escape_param(ref text); break;
						case "{": make_font_bigger(); break;
						case "}": make_font_smaller(); break;
						case "I":
						{ // ICON
								PELRILOR.Rpg.CompiledRegex.obtain_escape_param(ref text);
								pos.x += (int)(24f * pos.scale * icon_font_scaling); break;
							}
						case "IC":
						{ // ICON
								PELRILOR.Rpg.CompiledRegex.obtain_escape_params(ref text);
								pos.x += (int)(24f * pos.scale * icon_font_scaling); break;
							}
						case "CENTER":
						{
								int num = PELRILOR.Rpg.CompiledRegex.obtain_escape_param(ref text);
								// Skips everything up to and including the matching "\aEND" marker
								// and advances only by the given width plus one.
								int end = text.IndexOf($"\a{"END"}");
								pos.x += num + 1;
								text = text.Substring(end + $"\a{"END"}".Length);
								break;
							}
						case "RP":
						{
								// Saves the cursor, so a later RSP escape can rewind to it and
								// still record the width reached.
								saved_position = new int[] { pos.x, pos.y };
								break;
							}
						case "RSP":
						{
								pos.max_x = Math.Max(pos.max_x, pos.x);
								pos.x = saved_position[0];
								pos.y = saved_position[1];
								break;
							}
						// These codes take no horizontal space when measuring.
						case "RC":
						case "!":
						case "'":
						case ",":
						case ".":
						case "<":
						case ">":
						case "G":
						case "^":
						case "_":
						case "|":
							break;
						default:
						{
								// Unknown codes are measured as a backslash followed by the code
								// text.
								c = $"\\{escape}";
								int sigsz = text_size(c).width;
								pos.x += sigsz;
								break;
							}
					}
				}
				break;
				default:
				{
					// Measures the rest of the word together with its first character, so each
					// word costs one MeasureString call.
					var w = PELRILOR.Rpg.CompiledRegex.obtain_word(ref text);
					if (w != null) {
						c += w;
					}
					int c_size = text_size(c).width;
					pos.x += c_size;
					break;
				}
			}
		}

		internal virtual void process_new_line(string text, TextPos pos)
		{
			pos.max_x = Math.Max(pos.max_x, pos.x);
			pos.x = pos.new_line_x;
			pos.y += pos.height;
			// Sets max_y from the new line instead of taking a maximum. The next line's height is
			// then found from the remaining text.
			pos.max_y = pos.y + pos.height;
			pos.height = calc_line_height(text);
		}


		internal virtual void process_new_page(ref string text, TextPos pos)
		{
			//Left empty intentionally
		}
	}
}
