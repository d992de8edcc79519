using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Drawing;
using Xunit;
using XColor = Microsoft.Xna.Framework.Color;

namespace Program.Tests
{
	public class DrawingTests
	{
		// ---- rectangle and tile maths ----

		[Fact]
		public void Rectangle_border_visits_each_edge_cell_once_and_fill_every_cell()
		{
			var border = GeometryHelper.rectangle(0, 0, 3, 2, false).ToList();
			Assert.Equal(10, border.Count);
			Assert.Equal(border.Count, border.Distinct().Count());
			Assert.DoesNotContain(new Point(1, 1), border);
			Assert.DoesNotContain(new Point(2, 1), border);

			Assert.Equal(12, GeometryHelper.rectangle(0, 0, 3, 2, true).Distinct().Count());
		}

		[Fact]
		public void Ellipse_border_stays_on_the_radius_and_fill_covers_the_centre()
		{
			var border = GeometryHelper.ellipses(10, 10, 3, 3, false).ToList();
			Assert.All(border, p => Assert.InRange(Vector2.Distance(new Vector2(p.X, p.Y), new Vector2(10, 10)), 2.5f, 3.5f));
			Assert.Contains(new Point(13, 10), border);
			Assert.Contains(new Point(10, 7), border);

			var fill = GeometryHelper.ellipses(10, 10, 3, 2, true).ToList();
			Assert.Contains(new Point(10, 10), fill);
			Assert.Contains(new Point(7, 10), fill);
			Assert.DoesNotContain(new Point(10, 13), fill);
		}

		[Fact]
		public void Character_sheet_layout_comes_from_the_name_prefix()
		{
			Assert.Equal(new[] { 3, 4, 1, 1 }, Sprite.getStepDirsChars("$Hero"));
			Assert.Equal(new[] { 3, 4, 1, 1 }, Sprite.getStepDirsChars("!$Door"));
			Assert.Equal(new[] { 3, 4, 2, 2 }, Sprite.getStepDirsChars("4Villagers"));
			Assert.Equal(new[] { 1, 1, 1, 1 }, Sprite.getStepDirsChars("1Chest"));
			// No deciding flag: a sheet of 4x2 characters.
			Assert.Equal(new[] { 3, 4, 4, 2 }, Sprite.getStepDirsChars("!Chest"));
			Assert.Equal(new[] { 3, 4, 4, 2 }, Sprite.getStepDirsChars("People$"));
		}

		[Fact]
		public void Draw_order_puts_opaque_items_first_then_z_then_creation()
		{
			var high = new Sprite_DrawItem { z = 5 };
			var glass = new Sprite_DrawItem { z = 1, translucency = true };
			var low = new Sprite_DrawItem { z = 2 };
			var high_later = new Sprite_DrawItem { z = 5 };
			var list = new List<SortableGraphicItem> { glass, high_later, high, low };
			list.Sort();
			Assert.Equal(new SortableGraphicItem[] { low, high, high_later, glass }, list);

			var ui = new List<Sprite_DrawItem> { high_later, high, low };
			ui.Sort(Sprite_DrawItem.comparerUI);
			Assert.Equal(new[] { low, high, high_later }, ui);
		}

		// ---- colour and tone maths ----

		[Fact]
		public void Flash_fades_linearly_and_leaves_no_effect_when_done()
		{
			var item = new Sprite_DrawItem();
			Assert.False(item.has_special_effect);
			item.flash(new PELRILOR.Base.Color(255, 0, 0, 255), 10);
			Assert.Equal(new XColor(255, 0, 0, 255), item.color_effect);
			Assert.True(item.has_special_effect);
			for (int i = 0; i < 5; i++) item.update();
			Assert.Equal(new XColor(127, 0, 0, 127), item.color_effect);
			for (int i = 0; i < 5; i++) item.update();
			Assert.Equal(0, item.color_effect.A);
			Assert.False(item.has_special_effect);
		}

		[Fact]
		public void A_flash_that_runs_out_leaves_the_sprite_as_it_was()
		{
			// A hide flash on a sprite that never had a colour flash runs to its end.
			var hidden = new Sprite_DrawItem();
			hidden.flash(null, 2);
			hidden.update();
			hidden.update();

			// A colour flash of several ticks on an opaque sprite gives its opacity back.
			var item = new Sprite_DrawItem();
			item.flash(new PELRILOR.Base.Color(255, 0, 0, 255), 3);
			Assert.True(item.translucency);
			for (int i = 0; i < 3; i++) item.update();
			Assert.False(item.translucency);
		}

		[Fact]
		public void Only_a_blend_other_than_normal_or_a_tone_makes_a_special_effect()
		{
			var item = new Sprite_DrawItem();
			item.blend_type = SpriteBlend.Add;
			Assert.True(item.has_special_effect);
			item.blend_type = SpriteBlend.Normal;
			Assert.False(item.has_special_effect);
			item.tone = new PELRILOR.Base.Tone(0, 0, 0, 255);
			Assert.True(item.has_special_effect);
		}

		[Fact]
		public void Premultiplied_scales_every_channel_by_alpha()
		{
			var c = new XColor(200, 100, 50, 255).Premultiplied(128);
			Assert.Equal(new XColor(100, 50, 25, 128), c);
			Assert.Equal(XColor.Transparent, XColor.White.Premultiplied(0));
		}

		// ---- pixel data lookups ----

		[Fact]
		public void Pixel_data_keeps_one_palette_entry_per_colour_and_reads_past_the_end_as_black()
		{
			var pixels = new[] { XColor.Red, XColor.Blue, XColor.Red, XColor.Transparent };
			var data = new PixelData(pixels);
			Assert.Equal(pixels, data.ToColorArray());
			Assert.Equal(XColor.Red, data.getPix(2));
			Assert.Equal(new XColor(0, 0, 0, 255), data.getPix(4));
		}

		[Fact]
		public void Pixel_data_of_more_than_32768_colours_reads_every_pixel()
		{
			var pixels = Enumerable.Range(0, 32800).Select(i => new XColor((uint)i | 0xFF000000)).ToArray();
			var data = new PixelData(pixels);
			Assert.Equal(pixels, data.ToColorArray());
			Assert.Equal(pixels[32799], data.getPix(32799));
		}

		[Fact]
		public void Pixel_data_reads_back_what_it_wrote()
		{
			var pixels = new[] { XColor.Red, new XColor(1, 2, 3, 4), XColor.Red, XColor.White };
			var ms = new MemoryStream();
			new PixelData(pixels).binary_write(new BinaryWriter(ms));
			// palette count + 3 packed colours + index count + 4 shorts
			Assert.Equal(4 + 3 * 4 + 4 + 4 * 2, ms.Length);
			ms.Position = 0;
			var back = new PixelData();
			back.binary_read(new BinaryReader(ms));
			Assert.Equal(pixels, back.ToColorArray());
			Assert.Equal(new XColor(1, 2, 3, 4), back.getPix(1));
		}
	}

	// Font keeps its sprite fonts in static fields, which the game's own start also fills: these
	// tests run in the DataBase collection and put the fields back when done.
	[Collection("DataBase")]
	public class DrawingTextTests : IDisposable
	{
		readonly Dictionary<string, SpriteFont[]> saved_fonts = Font.fonts;
		readonly string saved_name = Font.default_name;

		public void Dispose()
		{
			Font.fonts = saved_fonts;
			Font.default_name = saved_name;
		}

		// A monospace font with no texture: every glyph is 10 px wide and 20 px high, which is
		// all MeasureString reads.
		static SpriteFont MonoFont()
		{
			var chars = Enumerable.Range(' ', '~' - ' ' + 1).Select(c => (char)c).Append('¶').ToList();
			var bounds = chars.Select(c => new Rectangle(0, 0, 10, 20)).ToList();
			var kerning = chars.Select(c => new Vector3(0, 10, 0)).ToList();
			return new SpriteFont(null, bounds, bounds, chars, 20, 0, kerning, '*');
		}

		static Font NewFont()
		{
			Font.fonts = new Dictionary<string, SpriteFont[]>();
			Font.default_name = "mono";
			var mono = MonoFont();
			Font.fonts["mono"] = Enumerable.Repeat(mono, 6).ToArray();
			return new Font();
		}

		// ---- text layout and wrapping ----

		[Fact]
		public void Font_size_picks_the_next_sprite_font_up_and_scales_to_it()
		{
			var font = NewFont();
			Assert.Equal(40, font.text_size("abcd").width);
			font.size = 22;                       // drawn with the 24 font at 22/24
			Assert.Equal(36, font.text_size("abcd").width);
			font.size = 30;                       // past the largest (28): scaled up
			Assert.Equal(107, font.text_size("abcdefghij").width);
		}

		[Fact]
		public void Measure_counts_lines_and_icons_at_the_font_size()
		{
			var font = NewFont();
			var m = font.measure_text_ex("ab\ncdef");
			Assert.Equal(40, m.max_x);
			Assert.Equal(48, m.max_y);

			Assert.Equal(24 + 20, font.measure_text_ex("\aI[5]ab").max_x);
			font.size = 12;
			Assert.Equal(12 + 20, font.measure_text_ex("\aI[5]ab").max_x);
		}

		[Fact]
		public void Bigger_text_escapes_raise_the_line_height_and_keep_the_size()
		{
			var font = NewFont();
			Assert.Equal(24, font.calc_line_height("plain"));
			Assert.Equal(32, font.calc_line_height("a\a{b\a{c\a}"));
			Assert.Equal(24, font.size);
		}

		[Fact]
		public void Wrap_breaks_between_words_and_only_at_pilcrow_newlines()
		{
			var font = NewFont();
			Assert.Equal(new[] { "aaa bbb ", "ccc" }, font.TextWrap("aaa bbb ccc", 75));
			Assert.Equal(new[] { "aaa ", "bbb ", "ccc" }, font.TextWrap("aaa bbb ccc", 45));
			Assert.Equal(new[] { "onetwo¶", "three" }, font.TextWrap("one\ntwo¶\nthree", 1000));
		}

		class LabelWindow : PELRILOR.Windows.Window_DB_Base
		{
			protected override void make_controls_list(object ext) { }
		}

		// Four lines at 24 and two at 22, where a letter is 10 and about 9 px wide: the label is drawn at the size it was
		// wrapped at, the window's font is left as it was, and the next text wraps from the label's own size again.
		[Fact]
		public void A_label_shrunk_to_fit_its_lines_is_drawn_at_that_size_and_its_next_text_starts_from_its_own()
		{
			NewFont();
			var window = new LabelWindow { contents = new Bitmap() };
			var label = new PELRILOR.Windows.Control_Label("aaaa bbbb cccc dddd") { width = 94, font_size = 24, window = window };
			label.AutoWrap(2, 10);
			Assert.Equal("aaaa bbbb\ncccc dddd", label.text);
			Assert.Equal(22, label.font_size);
			Assert.Equal(24, window.contents.font.size);

			label.text = "aaaa";
			label.AutoWrap(2, 10);
			Assert.Equal(24, label.font_size);
		}
	}

	// GraphicCache keeps its pictures in static caches and draws with the game's graphics device.
	[Collection("DataBase")]
	public class DrawingCacheTests
	{
		static DrawingCacheTests() => GameHost.Start();

		// A character sheet of 1x1 cells, each its own colour, put in the character cache under its name.
		static XColor[] Sheet(string name, int width, int height, List<Bitmap> keep)
		{
			var pixels = Enumerable.Range(0, width * height).Select(i => new XColor(i * 2, 100, 200)).ToArray();
			var texture = new Texture2D(PELRILOR.Drawing.Graphics.Device, width, height);
			texture.SetData(pixels);
			keep.Add(new Bitmap(texture));
			var cache = (Dictionary<string, WeakReference>)typeof(GraphicCache)
				.GetField("Characters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			cache["Graphics/Characters/" + name] = new WeakReference(keep[^1]);
			return pixels;
		}

		static XColor[] Pixels(Bitmap bitmap)
		{
			var data = new XColor[bitmap.width * bitmap.height];
			bitmap.texture.GetData(data);
			return data;
		}

		// ---- recolored icons ----

		// An icon's slot, released as a sprite that showed it releases it, is taken again (the cursor set back to it) for
		// the icon of tile 1, which has no entry: the slot comes back empty, with nothing left of the icon before.
		[Fact]
		public void A_tile_icon_with_no_tile_entry_comes_back_empty_in_a_reused_slot()
		{
			var cursor = typeof(GraphicCache).GetField("recolored_icon_finder_cursor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			var tiles = PELRILOR.Rpg.DataBase.tiles;
			PELRILOR.Rpg.DataBase.tiles = new PELRILOR.Rpg.TileInfo[2];
			try
			{
				var start = cursor.GetValue(null);
				var icon = GraphicCache.recolor_icon(999, 0);
				icon.fill_rect(new PELRILOR.Base.Rect(0, 0, 24, 24), XColor.Red);
				icon.dispose();
				cursor.SetValue(null, start);
				Assert.Same(icon, GraphicCache.recolor_icon(-1001, 0));
				Assert.All(Pixels(icon), pixel => Assert.Equal(0, pixel.A));
			}
			finally
			{
				PELRILOR.Rpg.DataBase.tiles = tiles;
			}
		}

		// ---- composite character sheets ----

		[Fact]
		public void A_composite_of_a_single_character_copies_all_four_direction_rows()
		{
			var keep = new List<Bitmap>();
			var pixels = Sheet("$Solo", 3, 4, keep);
			Assert.Equal(pixels, Pixels(GraphicCache.composite_bitmap("*$Solo")));
		}

		[Fact]
		public void A_composite_of_a_sheet_of_eight_characters_puts_each_cell_where_it_was()
		{
			var keep = new List<Bitmap>();
			var pixels = Sheet("Crowd", 12, 8, keep);
			Assert.Equal(pixels, Pixels(GraphicCache.composite_bitmap("*Crowd")));
		}
	}
}
