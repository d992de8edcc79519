/*
 * Renders text with inline escape codes (introduced by the \x07 character), icons, item icons with
 * durability bars, and gauges onto a bitmap. Each text draw converts escapes, usually measures the
 * text first through a dry-run parser, then consumes the string piece by piece through
 * process_character while a shared TextPos cursor tracks x, y, line height and scale. Escapes
 * change shared instance state (font size and color, last_color, saved_position), so
 * reset_font_settings runs after every draw_text_ex pass. Icon indices use a sign code: positive
 * picks from the icon set, negative above 2000 picks an event and above 1000 a tile.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
    public class AdvancedBitmap : Bitmap
    {
		/// <summary>
		/// Selects the party returned by the party property and is passed to game escape
		/// conversion.
		/// </summary>
		public int player_index;
        /// <summary>
        /// Color in effect before the latest change_color; restore_color goes back exactly one
        /// step.
        /// </summary>
        Color last_color;
        /// <summary>
        /// Passed with player_index to the game escape converter.
        /// </summary>
        public int event_id;
        public string? tag;
        /// <summary>
        /// Cursor x and y stored by the RP escape and restored by RSP, in both the drawing parser
        /// and the measuring parser.
        /// </summary>
        int[] saved_position;


        /// <summary>
        /// Matches either a brace group with the spaces after it, or a run of characters that are
        /// neither space nor '$' followed by at least one space or the end. For "hello world" the
        /// matches are "hello " and "world". TextWrap uses the last match to pull a cut back to the
        /// start of a word.
        /// </summary>
        private static readonly Regex word_matcher = new Regex(@"(\{[^\}]+\}(\ |$)*|[^\ $]+(\ |$)+)");

        /// <summary>
        /// Looked up in GameLogic.parties on every access, so a change to player_index takes effect
        /// at once.
        /// </summary>
        public Game_Party party { get { return GameLogic.parties[player_index]; } }
        /// <summary>
        /// Minimum line height; calc_line_height returns at least this value even when the font is
        /// smaller.
        /// </summary>
        public int line_height = GraphicSettings.default_line_height;

		/// <summary>
		/// A zero-size instance like this is used only to measure text, as Create_Label_Ex does.
		/// </summary>
		public AdvancedBitmap(int event_id = 0) : base(0, 0)
		{
            this.event_id = event_id;
		}

        public AdvancedBitmap(int width, int height, int event_id = 0) : base(width, height)
		{
            this.event_id = event_id;
		}

        public AdvancedBitmap(int width, int height, string name) : base(width, height,
            Microsoft.Xna.Framework.Graphics.DepthFormat.None, name)
        {
            this.event_id = 0;
        }


		/// <summary>
		/// Draws at x, y with no wrapping, scaling or centering, using the game escape conversion.
		/// </summary>
		internal void draw_text_ex(int x, int y, String text)
        {
            text = convert_escape_characters(text);
            // The starting line height comes from scanning the whole converted text, so an
            // enlarging escape later in the string also raises the first line.
            var pos = new TextPos(x, y, calc_line_height(text), 1.0f);
            // Each pass takes the leading character off text with GM.slice_ip; process_character
            // may then take more off (the rest of a word or escape parameters), and the loop ends
            // when text is empty.
            while (text.Length != 0)
            {
                process_character(GM.slice_ip(ref text, 0, 1), ref text, pos);
            }
            // Keeps color and size escapes from carrying over into the next draw on this bitmap.
            reset_font_settings();
        }


        /// <summary>
        /// Box variant for text that may already be converted with the editor rules; callers that
        /// already hold a line height or a measurement can pass them in so the text is not scanned
        /// twice.
        /// </summary>
        public void draw_text_ex(int x, int y, string text, int width, int height, int centering,
            bool pre_converted = false, int lh = 0, TextPos measure = null)
        {
            if (!pre_converted)
            {
                text = text.convert_escape_characters_editor();
            }
            int strip_it = 1;
            float scale = 1.0f;
            if (lh == 0)
            {
                lh = calc_line_height(text);
            }
            if (measure == null)
            {
                measure = measure_text_ex(text);
            }
            // Shrinks when the widest line goes past 99% of the box. Example: width 200, max_x 250
            // exceeds 198, so scale = 198 / 250 = 0.792.
            if (measure.max_x > (int)(width * 0.99f))
            {
                scale = width * 0.99f / measure.max_x;
            }
            // centering multiplies the horizontal slack: 1 centers, 2 moves by the whole slack, 0
            // leaves x unchanged. Example: width 200, scaled text 150, slack 50; centering 1 adds
            // 25 and centering 2 adds 50.
            if (centering != 0)
            {
                if (scale * measure.max_x < width)
                {
                    x += centering * (int)(width - scale * measure.max_x) / 2;
                }
                // The vertical offset is not multiplied by centering, so any non-zero value
                // centers vertically. It uses the last line's top (measure.y) plus one line height
                // plus 2 px. Example: height 40, y 0, lh 24 gives y += (40 - 26) / 2 = 7.
                if (measure.y + lh < height)
                {
                    y += strip_it * (height - (measure.y + lh + 2)) / 2;
                }
            }
            // The scale travels in pos so process_normal_character draws and advances each piece
            // scaled.
            TextPos pos = new TextPos(x, y, lh, scale);
            while (text.Length > 0)
            {
                String c = GM.slice_ip(ref text, 0, 1);
                process_character(c, ref text, pos);
            }
            reset_font_settings();
        }
        

        /// <summary>
        /// Like the variant above but with game escape conversion, and vertical centering that uses
        /// the scaled measured bottom, multiplied by centering. Example: height 40, max_y 24, scale
        /// 1, centering 1 gives y += 8.
        /// </summary>
        public void draw_text_ex(int x, int y, string text, int width, int height, int centering = 0)
        {
            text = convert_escape_characters(text);
           
            TextPos measure = measure_text_ex(text);
            float scale = 1.0f;
            if (measure.max_x > (int)(width * 0.99f))
            {
                scale = (width * 0.99f) / measure.max_x;
            }
            int lh = calc_line_height(text);
            if (centering != 0)
            {
                if (scale * measure.max_x < width)
                {
                    x += centering * (int)(width - scale * measure.max_x) / 2;
                }
                if (scale * measure.max_y < height)
                {
                    y += (int)(centering * (height - scale * measure.max_y) / 2);
                }
            }
            TextPos pos = new TextPos(x, y, lh, scale);
            while (text.Length > 0)
            {
                String c = GM.slice_ip(ref text, 0, 1);
                process_character(c, ref text, pos);
            }
            reset_font_settings();
        }

        /// <summary>
        /// Dry run of the drawing parser: process_character_for_size moves the cursor without
        /// drawing, at scale 1. The returned max_x is the widest line and max_y the bottom of the
        /// last line; draw_text_ex derives its scale and centering from them.
        /// </summary>
        public TextPos measure_text_ex(string text)
        {
            string temp_text = text;
            TextPos pos = new TextPos(0, 0, calc_line_height(text), 1.0f);
            // Size escapes change the real font while measuring, so the size is saved here and put
            // back once the pass ends.
            int original_font_size = font.size;
            while (temp_text.Length > 0)
            {
                string c = GM.slice_ip(ref temp_text, 0, 1);
                process_character_for_size(c, ref temp_text, pos);
            }
            font.size = original_font_size;
            // The last line has no trailing newline to record its extent, so it is folded into
            // max_x and max_y here.
            pos.max_x = Math.Max(pos.max_x, pos.x);
            pos.max_y = Math.Max(pos.max_y, pos.y + pos.height);
            return pos;
        }


	
        /// <summary>
        /// Splits text into lines that each fit width. Only "¶\n" starts a new line (the ¶ stays at
        /// the end of its line); plain newlines are dropped and a '§' also splits. Any line that is
        /// too wide is cut and its remainder inserted as the next line, which the loop then checks
        /// in turn.
        /// </summary>
        public List<string> TextWrap(string text, int width)
        {
            List<String> linesOfText = text.Replace("¶\n", "¶§").Replace("\n","").Split('§').ToList();

            for (int i = 0; i < linesOfText.Count; i++)
            {
                if (measure_text_ex(linesOfText[i]).max_x > width)
                {
                    // The search starts by dropping only the last character.
                    int cutIndex = linesOfText[i].Length - 1;

                    var lastMatch = word_matcher.Matches(linesOfText[i]).Cast<Match>().LastOrDefault();
                    // When the cut lands inside the final word, it moves back to that word's start
                    // so words are not split. Index > 0 keeps a line that is a single word from
                    // being cut to nothing, which would reinsert the whole line forever.
                    if (linesOfText[i][cutIndex] != ' ' && lastMatch != null && lastMatch.Index > 0 && cutIndex <= lastMatch.Index + lastMatch.Length && cutIndex > lastMatch.Index)
                    {
                        cutIndex = lastMatch.Index;
                    }

                    // Backs off one character at a time, snapping to word starts again, until the
                    // prefix fits; each try measures the whole prefix again.
                    while (measure_text_ex(linesOfText[i].Remove(cutIndex)).max_x > width)
                    {
                        cutIndex--;

                        lastMatch = word_matcher.Matches(linesOfText[i].Remove(cutIndex)).Cast<Match>().LastOrDefault();
                        if (linesOfText[i][cutIndex] != ' ' && lastMatch != null && lastMatch.Index > 0 && cutIndex <= lastMatch.Index + lastMatch.Length && cutIndex > lastMatch.Index)
                        {
                            cutIndex = lastMatch.Index;
                        }
                    }

                    // A cut on a space moves past it, so the space ends the current line and the
                    // next line starts with a word.
                    if (linesOfText[i][cutIndex] == ' ')
                        cutIndex++;

                    // The remainder from cutIndex on becomes line i + 1, so the next loop pass
                    // measures it and wraps it further if needed.
                    if (linesOfText.Count == i - 1)
                        linesOfText.Add(linesOfText[i].Substring(cutIndex));
                    else
                        linesOfText.Insert(i + 1, linesOfText[i].Substring(cutIndex));

                    // The current line keeps only the prefix that fit.
                    if (cutIndex < linesOfText[i].Length)
                        linesOfText[i] = linesOfText[i].Remove(cutIndex);
                }
            }
            return linesOfText;
        }

        /// <summary>
        /// Back to opaque white, the default size, no bold or italic. Going through change_color
        /// also puts the previous color into last_color.
        /// </summary>
        public void reset_font_settings()
        {
            change_color(new Color(255, 255, 255, 255));
            font.size = Font.default_size;
            font.bold = false;
            font.italic = false;
        }

        /// <summary>
        /// Game expansion, which depends on the viewing player and the event this bitmap belongs
        /// to.
        /// </summary>
        public String convert_escape_characters(String text)
        {
            return text.convert_escape_characters_game(player_index, event_id);
        }

        /// <summary>
        /// Ids below 1 give "" without an index lookup; a null slot in GameLogic.actors also gives
        /// "".
        /// </summary>
        internal String actor_name(int n)
        {
            var actor = n >= 1 ? GameLogic.actors[n] : null;
            return actor == null ? "" : actor.name;
        }

        /// <summary>
        /// n is 1-based within the party; ElementAtOrDefault yields null past the end, so too large
        /// an n gives "".
        /// </summary>
        internal String party_member_name(int n)
        {
            var actor = n >= 1 ? party.members.ElementAtOrDefault(n - 1) : null;
            return actor == null ? "" : actor.name;
        }

        public void change_color(Color color)
        {
            change_color(color, true);
        }

        /// <summary>
        /// Records the outgoing color for restore_color. A disabled color gets alpha 96, the same
        /// dim value the icon methods use for disabled drawing.
        /// </summary>
        public void change_color(Color color, bool enabled)
        {
			last_color = font.color;
			font.color = color;
			if (!enabled)
			{
				font.color.alpha = 96;
			}
        }

		/// <summary>
		/// Before any change_color, last_color is null and this does nothing. After two changes it
		/// returns to the color set by the first.
		/// </summary>
		public void restore_color()
		{
			if (last_color == null) {return;}
			font.color = last_color;
		}

		internal int calc_line_height(string text)
		{
            return calc_line_height(text, true);
		}

        /// <summary>
        /// Starts at the larger of line_height and the font size, then replays every \x07{ and
        /// \x07} in order, keeping the largest size reached. Example: line_height 24, size 20, two
        /// "\x07{" give sizes 24 and 28, so the result is 28. With restore_font_size false the font
        /// stays at the last replayed size.
        /// </summary>
        internal int calc_line_height(String text, bool restore_font_size)
        {
            var result = Math.Max(line_height, font.size);
            var orig_font_size = font.size;
            text.scan(@"\x07[\{\}]").each((esc) => {
                if (esc == ("\x07{"))
                {
                    make_font_bigger();
                }
                if (esc == ("\x07}"))
                {
                    make_font_smaller();
                }
                result = Math.Max(result, font.size);
            });
            if (restore_font_size)
            {
                font.size = orig_font_size;
            }
            return result;
        }

        /// <summary>
        /// Grows by 4 only while the size is 64 or less, so 68 is the largest reachable size.
        /// </summary>
        public void make_font_bigger()
		{
            if (font.size <= 64) { font.size += 4; }
		}

		/// <summary>
		/// Shrinks by 4 only from 8 upward, so 4 is the smallest size reached by stepping down; a
		/// size of 7 does not change.
		/// </summary>
		public void make_font_smaller()
		{
			if (font.size >= 8) {font.size -= 4;}
		}
		
		/// <summary>
		/// Dispatches one leading character. A newline passes the remaining text along so the next
		/// line's height is computed from it; \f goes to process_new_page; \x07 reads an escape
		/// name and hands it on. Any other character takes the rest of its word with it, so a word
		/// is drawn and measured as one piece.
		/// </summary>
		public void process_character(String c, ref String text, TextPos pos)
        {
            switch (c)
            {
                case "\n":
                    process_new_line(text, pos);
                    return;
                case "\f":
                    process_new_page(ref text, pos);
                    return;
                case "\x07":
                    String code = CompiledRegex.obtain_escape_code(ref text);
                    process_escape_character(code, ref text, pos);
                    return;
                default:
                    String word = CompiledRegex.obtain_word(ref text);
                    if (word != null)
                    {
                        c += word;
                    }
                    process_normal_character(c, pos);
                    return;
            }
        }

        /// <summary>
        /// Font size relative to the 24 px icon cell; size 12 gives 0.5.
        /// </summary>
        float icon_font_scaling{ get { return (float)font.size / 24.0f; } }

        /// <summary>
        /// Measuring twin of process_character. Every escape that reads parameters or skips text in
        /// process_escape_character must do the same here, or the measured text falls out of step
        /// with the drawn text.
        /// </summary>
        public void process_character_for_size(String c, ref String text, TextPos pos)
        {
            switch (c)
            {
                case "\n":
                    process_new_line(text, pos);
                    return;
                case "\f":
                    process_new_page(ref text, pos);
                    return;
                case "\x07":
                    // Upper-cased, as in process_escape_character, so escape names match in any
                    // case.
                    String code = CompiledRegex.obtain_escape_code(ref text).upcase();
                    switch (code)
                    {
                        case "C":
                            CompiledRegex.obtain_escape_param(ref text);
                            return;
                        case "{":
                            make_font_bigger();
                            return;
                        case "}":
                            make_font_smaller();
                            return;
                        case "I":
                            CompiledRegex.obtain_escape_param(ref text);
                            // Advance follows the font ratio. Example: font 12 at scale 1 gives 24
                            // * 1 * 0.5 = 12 px.
                            pos.x += (int)(24 * pos.scale * icon_font_scaling);
                            return;
                        case "IC":
                            CompiledRegex.obtain_escape_params(ref text);
                            pos.x += (int)(24 * pos.scale * icon_font_scaling);
                            return;
                        case "CENTER":
                            // Advances width + 1, the same as the drawing branch: width 50 with a
                            // 21 px inner text gives 14 + 21 + 14 + 1 + 1 = 51. The inner text and
                            // the \x07END marker are skipped.
                            int width = CompiledRegex.obtain_escape_param(ref text);
                            int end_pos = text.IndexOf("\x07END");
                            pos.x += (width + 1);
                            text = text.Substring(end_pos + "\x07END".Length);
                            return;
                        case "RP":
                            saved_position = new int[] { pos.x, pos.y };
                            return;
                        case "RSP":
                            pos.max_x = Math.Max(pos.max_x, pos.x);
                            pos.x = saved_position[0];
                            pos.y = saved_position[1];
                            return;
                        // Escapes that take no horizontal space; they are consumed and nothing is
                        // added.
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
                            return;
                        default:

                            // Codes not listed are measured as if a backslash and the code name
                            // were printed.
                            var measure = font.text_size("\\" + code);
                            pos.x += measure.width;
                            return;
                    }
                default:
                    String word = CompiledRegex.obtain_word(ref text);
                    if (word != null)
                    {
                        c += word;
                    }
                    // Unscaled width, because measurement always runs at scale 1.
                    pos.x += font.text_size(c).width;
                    return;
            }
        }

        /// <summary>
        /// Draws one piece at the cursor in a cell as tall as the current line, scaling glyphs by
        /// pos.scale, and advances x by the scaled width. Virtual, like the other process_*
        /// handlers, so subclasses can replace how each piece is handled.
        /// </summary>
        internal virtual void process_normal_character(String c, TextPos pos)
        {
            var measure = font.text_size(c);
            draw_text(pos.x, pos.y, (int)(measure.width * pos.scale), pos.height, c, 0,
                pos.scale, pos.scale);
            pos.x += (int)(measure.width * pos.scale);
        }

        internal virtual void process_new_line(String text, TextPos pos)
        {
            // Records the finished line's width before x goes back to the line-start column.
            pos.max_x = Math.Max(pos.max_x, pos.x);
            pos.x = pos.new_line_x;
            pos.y += pos.height;
            // max_y is set, not maxed: y 0 and height 24 give y 24 and max_y 48.
            pos.max_y = pos.y + pos.height;
            // The new height scans all remaining text starting from the current font size, so size
            // escapes on any later line also count.
            pos.height = calc_line_height(text);
        }

        /// <summary>
        /// Does nothing here, so a form feed is dropped without moving the cursor.
        /// </summary>
        internal virtual void process_new_page(ref String text, TextPos pos)
        {

        }

        internal virtual void process_escape_character(String code, ref String text, TextPos pos)
        {
            switch (code.upcase())
            {
                case "C":
                    int color = CompiledRegex.obtain_escape_param(ref text);
                    change_color(Bitmap.text_color(color, "gui_window_game"));
                    return;
                case "RC":
                    restore_color();
                    return;
                case "IC":
                    int[] icon_params = CompiledRegex.obtain_escape_params(ref text);
                    process_draw_icon(icon_params, pos);
                    return;
                case "I":
                    int icon_index = CompiledRegex.obtain_escape_param(ref text);
                    process_draw_icon(icon_index, pos);
                    return;
                case "{":
                    make_font_bigger();
                    return;
                case "}":
                    make_font_smaller();
                    return;
                // Centers the text up to \x07END in a field width px wide. Example: width 50, text
                // 21 px gives slack 29, left 14, odd remainder 1; x moves 14, the text is drawn,
                // then x moves 14 + 1 + 1 past the field.
                case "CENTER":
                    int width = CompiledRegex.obtain_escape_param(ref text);
                    int end_pos = text.IndexOf("\x07END");
                    String between = text.Remove(end_pos);
                    Size between_measure = font.text_size(between);
                    int center_width = width - between_measure.width;
                    int lhs_center_width = center_width / 2;
                    int rhs_center_width = center_width % 2;
                    pos.x += lhs_center_width;
                    process_normal_character(between, pos);
                    pos.x += lhs_center_width + rhs_center_width + 1;
                    text = text.Substring(end_pos + "\x07END".Length);
                    return;
                case "RP":
                    saved_position = new int[] { pos.x, pos.y };
                    return;
                case "RSP":
                    pos.max_x = Math.Max(pos.max_x, pos.x);
                    pos.x = saved_position[0];
                    pos.y = saved_position[1];
                    return;
                // Lowers by 4 px for fonts under 16 and by 2 px otherwise; the next case raises by
                // the same amounts.
                case "_":
                    if (font.size < 16)
                    {
                        pos.y += 4; return;
                    }
                    pos.y += 2; return;
                case "'":
                    if (font.size < 16)
                    {
                        pos.y -= 4; return;
                    }
                    pos.y -= 2; return;
            }
        }

        /// <summary>
        /// Below scale 1 the icon moves left by half the space saved (scale 0.5 gives 6 px), but
        /// never past pos.min_x. Under a 24 px font the advance follows the font ratio instead of
        /// pos.scale, and any clamp amount is taken off so later text does not overlap.
        /// </summary>
        internal virtual void process_draw_icon(int icon_index, TextPos pos)
        {
            int param = (int)(24 * (1.0f - pos.scale) / 2.0f);
            int pos_x = pos.x - param;
            int x = Math.Max(pos_x, pos.min_x);
            draw_icon(icon_index, x, pos.y);
            float real_scale = pos.scale;
            if (font.size < 24)
            {
                real_scale = (float)font.size / 24.0f;
            }
            pos.x += (int)(24 * real_scale - (pos_x - x));
        }

        /// <summary>
        /// Element 0 is the icon index; the rest go to CraftedProperties.get_recolor_packed, and a
        /// null or negative result means no recolor. The advance here uses pos.scale only.
        /// </summary>
        private void process_draw_icon(int[] icon_index, TextPos pos)
        {
            if (icon_index == null || icon_index.Length == 0) { return; }
            int param = (int)(24 * (1.0f - pos.scale) / 2.0f);
            int pos_x = pos.x - param;
            int x = Math.Max(pos_x, pos.min_x);
            int[] params_ = icon_index.Skip(1).ToArray();
            int recolor = -1;
            int? recolor_maybe = CraftedProperties.get_recolor_packed(params_);
            if (recolor_maybe.HasValue)
            {
                recolor = recolor_maybe.Value;
            }
            if(recolor < 0)
                draw_icon(icon_index[0], x, pos.y, true);
            else
                draw_icon(icon_index[0], x, pos.y, true, recolor);
            pos.x += (int)(24 * pos.scale - (pos_x - x));
        }

        /// <summary>
        /// Multiplies all four color components, alpha included, by 1 when enabled or 96/255 when
        /// disabled before tinting the blit. Index 0 or below draws nothing.
        /// </summary>
        public void draw_icon_color(int icon_index, int x, int y, bool enabled, Microsoft.Xna.Framework.Color color)
        {
            if (icon_index <= 0) { return; }
            Bitmap bitmap = GraphicCache.system("IconSetSquared");
            Rect rect = IconSet.rect(icon_index);
            var vec = (color.ToVector4()) * (enabled ? 255 : 96) / 255.0f;
            Color color_ = new Color(vec);
            blt(x, y, bitmap, rect, color_);

        }

        /// <summary>
        /// Rotates about the 24 px icon's center: the pivot (12, 12) is placed at x + 12, y + 12.
        /// </summary>
        public void draw_icon_angle(int icon_index, int x, int y, bool enabled, int angle = 0)
        {
            if (icon_index <= 0) { return; }
            Bitmap bitmap = GraphicCache.system("IconSetSquared");
            Rect rect = IconSet.rect(icon_index);
            Graphics.blt_with_angle(this.texture_prot, x + 12, y + 12, bitmap, rect, 255, 1, new Microsoft.Xna.Framework.Vector2(12, 12), angle);
        }

        public void draw_icon(int icon_index, int x, int y)
        {
            draw_icon(icon_index, x, y, true);
        }

        /// <summary>
        /// Under a 24 px font the icon is scaled by size / 24 and moved down by half the
        /// difference; font 16 gives scale 0.667 and y + 4. Index 0, and negatives from -1 to
        /// -1000, draw nothing.
        /// </summary>
        public void draw_icon(int icon_index, int x, int y, bool enabled)
        {
            if (font.size < 24)
            {
                float scale = (float)font.size / 24.0f;
                draw_icon_with_scale(icon_index, x, y - (24 - font.size) / 2, enabled, scale);
                return;
            }
            if (icon_index > 0)
            {
                draw_icon_base(icon_index, x, y, enabled);
            }
            else
            {
                icon_index = -icon_index;
                // -2001 and below refer to entry (index - 2000): that entry's own icon if it has
                // one, otherwise the first page graphic of the event template with the same index.
                if (icon_index > 2000)
                {
                    var item = DataBase.placeable_events[icon_index - 2000];
                    if (item.icon_index != 0)
                    {
                        draw_icon(item.icon_index, x, y, enabled);
                        return;
                    }
                    var event_template = DataBase.event_templates[icon_index - 2000];
                    if (event_template.pages.Length == 0) { return; }
                    var graphic = event_template.pages[0].graphic;
                    var character_bitmap = GraphicCache.character(graphic.character_name);
                    if (character_bitmap == null)
                        return;

                    // The character graphic is fit to 22 by 22 at x + 12, y + 23, dimmed when
                    // disabled.
                    draw_character(graphic.character_name, graphic.character_index, graphic.pattern, graphic.direction,
                        x + 12, y + 23, 22, 22, (byte)(enabled ? 255 : 96));
                }
                else if (icon_index > 1000)
                {
                    // -1001 to -2000 draw tile (index - 1000) as a miniature: its top face shrunk
                    // to 14 by 13 at x + 5.
                    var tile_info = DataBase.tiles[icon_index - 1000];
                    if (tile_info == null) { return; }
                    var bitmap = GraphicCache.tileset(tile_info.bitmap_name);
                    if (bitmap == null) { return; }
                    // An autotile reads a 64 by 64 block at column x * 64 and row y * 96 + 32; any
                    // other tile reads its 32 by 32 cell.
                    var floor_src_rect2 = new Rect(0, 0, 64, 64);
                    var floor_dst_rect2 = new Rect(5 + x, y, 14, 13);
                    if (tile_info.autotile)
                    {
                        floor_src_rect2.x = tile_info.x * 64;
                        floor_src_rect2.y = tile_info.y * 96 + 32;
                    }
                    else
                    {
                        floor_src_rect2.x = tile_info.x * 32;
                        floor_src_rect2.y = tile_info.y * 32;
                        floor_src_rect2.width = 32;
                        floor_src_rect2.height = 32;
                    }
                    blt(floor_dst_rect2, bitmap, floor_src_rect2, (byte)(enabled ? 255 : 96));
                    // When the tile has a wall_id, that tile's face is drawn as a 14 by 11 strip
                    // under the top face. If that tile has its own wall_id, the tile it names
                    // replaces the top face, always read as an autotile block.
                    if (tile_info.wall_id > 0)
                    {
                        var floor_info = DataBase.tiles[(int)tile_info.wall_id];
                        if (floor_info.wall_id > 0)
                        {
                            var floor_info2 = DataBase.tiles[(int)floor_info.wall_id];
                            var floor_dst_rect = new Rect(5 + x, y, 14, 13);
                            var floor_bitmap = GraphicCache.tileset(floor_info2.bitmap_name);
                            var floor_src_rect = new Rect(0, 0, 64, 64);
                            floor_src_rect.x = floor_info2.x * 64;
                            floor_src_rect.y = floor_info2.y * 96 + 32;
                            blt(floor_dst_rect, floor_bitmap, floor_src_rect, (byte)(enabled ? 255 : 96));
                        }
                        var tile_dst_rect = new Rect(5 + x, 13 + y, 14, 11);
                        var tile_bitmap = GraphicCache.tileset(floor_info.bitmap_name);
                        var tile_src_rect = new Rect(0, 0, 64, 48);
                        if (floor_info.autotile)
                        {
                            tile_src_rect.x = floor_info.x * 64;
                            tile_src_rect.y = floor_info.y * 48;
                        }
                        else
                        {
                            tile_src_rect.x = floor_info.x * 32;
                            tile_src_rect.y = floor_info.y * 24;
                            tile_src_rect.width = 32;
                            tile_src_rect.height = 24;
                        }
                        blt(tile_dst_rect, tile_bitmap, tile_src_rect, (byte)(enabled ? 255 : 96));
                    }
                }
            }
        }

        /// <summary>
        /// GraphicCache.recolor_icon yields a 24 by 24 image. At scale 1 it is copied as is;
        /// otherwise it is stretched from the top-left corner, so 0.5 gives 12 by 12 at x, y.
        /// </summary>
        public void draw_icon_recolor(int icon_index, int x, int y, bool enabled, int recolor, float scale = 1)
        {
            if (scale == 1)
            {
                blt(x, y, GraphicCache.recolor_icon(icon_index, recolor), new Rect(0, 0, 24, 24), (byte)(enabled ? 255 : 96));
            }
            else
            {
                blt(new Rect(x, y, (int)(24 * scale), (int)(24 * scale)), GraphicCache.recolor_icon(icon_index, recolor), new Rect(0, 0, 24, 24), (byte)(enabled ? 255 : 96));
            }
        }

        /// <summary>
        /// The default pivot is the middle of the 24 px cell, so scaling keeps the icon centered.
        /// </summary>
        public void draw_icon_with_scale(int icon_index, int x, int y, bool enabled = true, float scale = 1f)
        {
            draw_icon_with_scale(icon_index, x, y, enabled, scale, new Microsoft.Xna.Framework.Vector2(12, 12));
        }

        /// <summary>
        /// Same index code as draw_icon, with every size scaled. Icon set entries are drawn at x +
        /// pivot with the pivot as origin; a character is drawn at 22 * scale; tile faces shrink
        /// while keeping the unscaled 5 px offset.
        /// </summary>
        public void draw_icon_with_scale(int icon_index, int x, int y, bool enabled, float scale, Microsoft.Xna.Framework.Vector2 pivot)
        {
            if (icon_index > 0)
            {
                Bitmap bitmap = GraphicCache.system("IconSetSquared");
                Rect rect = IconSet.rect(icon_index);

                blt((int)(x + pivot.X), (int)(y + pivot.Y), bitmap, rect, (byte)(enabled ? 255 : 96), scale, pivot);

            }
            else
            {
                icon_index = -icon_index;
                if (icon_index > 2000)
                {
                    var item = DataBase.placeable_events[icon_index - 2000];
                    if (item.icon_index != 0)
                    {
                        draw_icon_with_scale(item.icon_index, x, y, enabled, scale, pivot);
                        return;
                    }

                    var event_template = DataBase.event_templates[icon_index - 2000];
                    if (event_template.pages.Length == 0) { return; }
                    var graphic = event_template.pages[0].graphic;
                    var character_bitmap = GraphicCache.character(graphic.character_name);
                    if(character_bitmap == null) return;
                    var size = (int)(22 * scale);

                    draw_character(graphic.character_name, graphic.character_index, graphic.pattern, graphic.direction,
                        (int)(x + pivot.X), (int)(y + pivot.Y + 11), size, size, (byte)(enabled ? 255 : 96));
                }
                else if (icon_index > 1000)
                {
                    var tile_info = DataBase.tiles[icon_index - 1000];
                    if (tile_info == null) { return; }
                    var bitmap = GraphicCache.tileset(tile_info.bitmap_name);
                    if (bitmap == null) { return; }
                    var floor_src_rect2 = new Rect(0, 0, 64, 64);
                    var floor_dst_rect2 = new Rect(5 + x, y, (int)(scale * 14), (int)(scale*13 ));
                    if (tile_info.autotile)
                    {
                        floor_src_rect2.x = tile_info.x * 64;
                        floor_src_rect2.y = tile_info.y * 96 + 32;
                    }
                    else
                    {
                        floor_src_rect2.x = tile_info.x * 32;
                        floor_src_rect2.y = tile_info.y * 32;
                        floor_src_rect2.width = 32;
                        floor_src_rect2.height = 32;
                    }
                    blt(floor_dst_rect2, bitmap, floor_src_rect2, (byte)(enabled ? 255 : 96));
                    if (tile_info.wall_id > 0)
                    {
                        var floor_info = DataBase.tiles[(int)tile_info.wall_id];
                        if (floor_info.wall_id > 0)
                        {
                            var floor_info2 = DataBase.tiles[(int)floor_info.wall_id];
                            var floor_dst_rect = new Rect(5 + x, y, (int)(scale * 14), (int)(scale * 13));
                            var floor_bitmap = GraphicCache.tileset(floor_info2.bitmap_name);
                            var floor_src_rect = new Rect(0, 0, 64, 64);
                            floor_src_rect.x = floor_info2.x * 64;
                            floor_src_rect.y = floor_info2.y * 96 + 32;
                            blt(floor_dst_rect, floor_bitmap, floor_src_rect, (byte)(enabled ? 255 : 96));
                        }
                        var tile_dst_rect = new Rect(5 + x, (int)(scale * 13) + y, (int)(scale * 14), (int)(scale * 11));
                        var tile_bitmap = GraphicCache.tileset(floor_info.bitmap_name);
                        var tile_src_rect = new Rect(0, 0, 64, 48);
                        if (floor_info.autotile)
                        {
                            tile_src_rect.x = floor_info.x * 64;
                            tile_src_rect.y = floor_info.y * 48;
                        }
                        else
                        {
                            tile_src_rect.x = floor_info.x * 32;
                            tile_src_rect.y = floor_info.y * 24;
                            tile_src_rect.width = 32;
                            tile_src_rect.height = 24;
                        }
                        blt(tile_dst_rect, tile_bitmap, tile_src_rect, (byte)(enabled ? 255 : 96));
                    }
                }
            }
        }

        /// <summary>
        /// Reads cells of size from a sheet laid out row by row, with count = sheet width / cell
        /// width columns. Index 7 with 5 columns is column 2, row 1. The cell is drawn scaled about
        /// its own center.
        /// </summary>
        public void draw_icon_with_scale(string filename, Microsoft.Xna.Framework.Point size, int icon_index, int x, int y, bool enabled, float scale)
        {
            Bitmap bitmap = GraphicCache.system(filename);
            int count = bitmap.width / size.X;
            Rect rect = new Rect(icon_index % count * size.X, icon_index / count * size.Y, size.X, size.Y);
            blt(x + size.X / 2, y + size.Y / 2, bitmap, rect, (byte)(enabled ? 255 : 96),
                scale, new Microsoft.Xna.Framework.Vector2(size.X / 2, size.Y / 2));
        }


        /// <summary>
        /// A 6 px bar set 8 px above the bottom of a line_height row: a full-width background in
        /// palette color 19, then a gradient fill of width * rate; width 100 at rate 0.5 fills 50.
        /// </summary>
        public void draw_gauge(int x, int y, int width, float rate,
			Color color1, Color color2)
		{
			int fill_w = (int)(width * rate);
			int gauge_y = y + line_height - 8;
			Color back_color = Bitmap.text_color(19);
			fill_rect(x, gauge_y, width, 6, back_color);
			gradient_fill_rect(x, gauge_y, fill_w, 6, color1, color2, false);
		}


        /// <summary>
        /// The background is 2 px wider and taller than the fill, which leaves a 1 px border around
        /// a 2 px high fill.
        /// </summary>
        public void draw_mini_gauge(int x, int y, int width, float rate,
            Color color, Color back_color)
        {
            int fill_w = (int)(width * rate);
            fill_rect(x - 1, y - 1, width + 2, 4, back_color);
            fill_rect(x, y, fill_w, 2, color);
        }
        
        /// <summary>
        /// Nothing is drawn for a null item or object. An uncrafted item whose object has no icon
        /// is drawn through the negative index code when its item id is above 2000 or its object id
        /// is above 1000. A positive recolor uses the tinted icon.
        /// </summary>
        public void draw_item_icon(Game_BaseItem? item, int x, int y, bool enabled = true, bool show_durability = true)
        {
            if (item == null) return;
            if (item.@object == null) return;

            int recolor = item.get_icon_recolor();
            
            if (item.crafted_properties == null)
            {
	            if (item.@object.icon_index == 0)
	            {
		            /* Ignore the recolor case because it is not possible
		             with an event */
		            if (item._item_id > 2000)
		            {
			            draw_icon(-(int)item._item_id, x, y, enabled);
			            return;
		            }
		            /* No recolor allowed for tile icon sets */
		            if (item.@object.id > 1000)
		            {
			            draw_icon(-(int)item._item_id, x, y, enabled);
			            return;
		            }
	            }
            }
			if (recolor > 0)
			{
				draw_icon_recolor(item.@object.icon_index, x, y, enabled, recolor, 1.0f);
			}
			else
			{
				draw_icon(item.@object.icon_index, x, y, enabled);
			}
			// The durability bar appears only for equipment that is not a menu icon, when
			// show_durability is set and GameLogic.IsUnbreakableMode is off.
			if (item.is_equip  &&  !item.is_menu_icon  &&
				show_durability  &&  !GameLogic.IsUnbreakableMode)
			{
				if (item.equip_object.max_durability <= 0) return;
				float durability_p = item.durability / (float)item.equip_object.max_durability;

				// A ratio of 0 or below becomes 1, so broken items, like undamaged ones, show no
				// bar.
				if (durability_p <= 0) durability_p = 1;
				if (durability_p >= 1.0f) return;
				int width = 24;
				int dur_color = 11;
				// Palette 18 below the red limit, 20 below the orange limit, 11 otherwise; the bar
				// fills the 22 px inside the 24 px icon.
				if (durability_p < EquipItem.DurabilityRedBarTopLimitPercent)
				{
					dur_color = 18;
				}
				else if (durability_p < EquipItem.DurabilityOrangeBarTopLimitPercent)
				{
					dur_color = 20;
				}
				draw_mini_gauge(x + 1, y + 1, width - 2, durability_p,
					Bitmap.text_color(dur_color), Bitmap.text_color(0));
			}
        }
        

        /// <summary>
        /// A recolor of 0 or below falls back to the plain draw, which also handles the negative
        /// index code; a recolored icon is always drawn at 24 by 24.
        /// </summary>
        public void draw_icon(int icon_index, int x, int y, bool enabled, int recolor)
        {
            if (recolor <= 0)
            {
                draw_icon(icon_index, x, y, enabled);
            }
            else
            {
                blt(x, y, GraphicCache.recolor_icon(icon_index, recolor), new Rect(0, 0, 24, 24), (byte)(enabled ? 255 : 96));
            }
        }

        /// <summary>
        /// When width or height is 0, both come from measuring: width is the widest line and height
        /// is the measured last line's height. Fonts under 24 px shrink to the height, the
        /// background is cleared, and the text is drawn with a 1 px left margin at z 200.
        /// </summary>
        public static Sprite Create_Label_Ex(Viewport viewport, String text, Color back_color, 
            int width = 0, int height = 0)
        {
            var label = Sprite.Create();
            int stat_window_padding = 0;
            if(width == 0 || height == 0)
            {
                TextPos text_measure = new AdvancedBitmap(0).measure_text_ex(text);
                width = text_measure.max_x + 2 * stat_window_padding;
                height = text_measure.height;
            }
            var bitmap = new AdvancedBitmap(width, height, 0);
            if(height < 24)
                bitmap.font.size = height;
            label.bitmap = bitmap;
            label.bitmap.clear(back_color);
            label.z = 200;
            bitmap.draw_text_ex(1, 0, text, width - 2, height, 0);
            label.bitmap.set_name(text);
            label.viewport = viewport;
            return label;
        }
		/* These are getter methods for all the color equivalents  the text colors */

		public Color normal_color { get { return Bitmap.text_color(0, "gui_window_game"); } }

		public Color system_color { get { return Bitmap.text_color(16, "gui_window_game"); } }


		public Color crisis_color { get { return Bitmap.text_color(17, "gui_window_game"); } }


		public Color knockout_color { get { return Bitmap.text_color(18, "gui_window_game"); } }


		public Color gauge_back_color { get { return Bitmap.text_color(19, "gui_window_game"); } }


		public Color hp_gauge_color1 { get { return Bitmap.text_color(20, "gui_window_game"); } }


		public Color hp_gauge_color2 { get { return Bitmap.text_color(21, "gui_window_game"); } }


		public Color mp_gauge_color1 { get { return Bitmap.text_color(22, "gui_window_game"); } }


		public Color mp_gauge_color2 { get { return Bitmap.text_color(23, "gui_window_game"); } }

		/// <summary>
		/// Uses the same palette slot, 23, as mp_gauge_color2.
		/// </summary>
		public Color mp_cost_color { get { return Bitmap.text_color(23, "gui_window_game"); } }


		public Color power_up_color { get { return Bitmap.text_color(24, "gui_window_game"); } }


		public Color power_down_color { get { return Bitmap.text_color(25, "gui_window_game"); } }

		public Color tp_gauge_color1 { get { return Bitmap.text_color(28, "gui_window_game"); } }

		public Color tp_gauge_color2 { get { return Bitmap.text_color(29, "gui_window_game"); } }

		/// <summary>
		/// Uses the same palette slot, 29, as tp_gauge_color2.
		/// </summary>
		public Color tp_cost_color { get { return Bitmap.text_color(29, "gui_window_game"); } }

		/// <summary>
		/// Fills the background and width * rate. While slow_rate lags (and for_quick is off), the
		/// gap is marked: rate 0.6, slow 0.4, width 100 shade x + 40 to x + 60 inside the fill in
		/// the increase color; rate 0.4, slow 0.6 shade x + 40 to x + 60 beyond the fill in the
		/// decrease color. Otherwise a non-hidden change_rate previews a gain past the fill, or
		/// shades a loss inside it.
		/// </summary>
		public void draw_dinamic_gauge_horizontal(int x, int y, int width, float rate, float slow_rate, float change_rate, Color color1,
			Color color2, int change_c_decrease, int change_c_increase, bool hidden,
			bool for_quick = false, int height = 6)
		{
			int fill_w = (int)(width * rate);
			int gauge_y = y;
			fill_rect(x, gauge_y, width, height, gauge_back_color);
			gradient_fill_rect(x, gauge_y, fill_w, height, color1, color2);

			if (slow_rate != rate && !for_quick)
			{
				int change_width = (int)(width * (rate - slow_rate));
				if (slow_rate < rate)
				{
					fill_rect(x + fill_w - change_width, gauge_y, change_width, height,
						Bitmap.text_color(change_c_increase));
				}
				else
				{
					fill_rect(x + fill_w, gauge_y, -change_width, height,
						Bitmap.text_color(change_c_decrease));
				}
			}
			else if (change_rate != 0 && !hidden)
			{
				int change_width = (int)(width * change_rate);
				if (change_rate > 0)
				{
					fill_rect(x + fill_w, gauge_y, change_width, height,
						Bitmap.text_color(change_c_increase));
				}
				else
				{
					fill_rect(x + fill_w + change_width, gauge_y, -change_width, height,
						Bitmap.text_color(change_c_decrease));
				}
			}
		}

		/// <summary>
		/// Vertical copy of the horizontal gauge: the fill grows down from y by height * rate, and
		/// the gap and preview parts are placed along y with the same sign rules.
		/// </summary>
		public void draw_dinamic_gauge_vertical(int x, int y, int height, float rate, float slow_rate, float change_rate, Color color1,
			Color color2, int change_c_decrease, int change_c_increase, bool hidden,
			bool for_quick = false, int width = 6)
		{
			int fill_h = (int)(height * rate);
			int gauge_y = y;
			fill_rect(x, gauge_y, width, height, gauge_back_color);
			gradient_fill_rect(x, gauge_y, width, fill_h, color1, color2);

			if (slow_rate != rate && !for_quick)
			{
				int change_width = (int)(height * (rate - slow_rate));
				if (slow_rate < rate)
				{
					fill_rect(x, gauge_y + fill_h - change_width, width, change_width,
						Bitmap.text_color(change_c_increase));
				}
				else
				{
					fill_rect(x, gauge_y + fill_h, width, -change_width,
						Bitmap.text_color(change_c_decrease));
				}
			}
			else if (change_rate != 0 && !hidden)
			{
				int change_height = (int)(height * change_rate);
				if (change_rate > 0)
				{
					fill_rect(x, gauge_y + fill_h, width, change_height,
						Bitmap.text_color(change_c_increase));
				}
				else
				{
					fill_rect(x, gauge_y + fill_h + change_height, width, -change_height,
						Bitmap.text_color(change_c_decrease));
				}
			}
		}
	}
}
