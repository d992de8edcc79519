using System.Linq;
using PELRILOR.Windows;
using Xunit;

namespace Program.Tests
{
	/// <summary>
	/// The rules the windows and controls rest on, checked without drawing. A window's initialize creates its
	/// contents bitmap, which needs a GraphicsDevice (and the fonts and windowskin), so windows here are made
	/// through their constructors that don't initialize: the list and number rules are pure index arithmetic.
	/// Text editing inside a Control_Textbox (cursor, selection, delete) lives in Input_Text and only exists
	/// while the box is selected in a window, so only the clipboard rules are checked here.
	/// </summary>
	public class WindowsTests
	{
		/// <summary>
		/// A list as the game's list windows define one: item_max and col_max, and a height showing rows_shown rows.
		/// </summary>
		class TestList : Window_Selectable
		{
			readonly int items;
			readonly int columns;

			public TestList(int items, int columns = 1, int rows_shown = 5)
			{
				this.items = items;
				this.columns = columns;
				height = rows_shown * (item_height + spacing_vertical) + padding;
			}

			internal override int item_max => items;
			internal override int col_max => columns;
		}

		[Fact]
		public void A_list_wraps_only_when_asked_and_only_with_one_column()
		{
			var list = new TestList(6);
			list.select(5);
			list.cursor_down(false);
			Assert.Equal(5, list.index);
			list.cursor_down(true);
			Assert.Equal(0, list.index);
			list.cursor_up(true);
			Assert.Equal(5, list.index);

			// Two columns, rows [0 1] [2 3] [4 5]: no vertical wrap, and left/right stop at the ends.
			var grid = new TestList(6, columns: 2);
			grid.select(5);
			grid.cursor_down(true);
			Assert.Equal(5, grid.index);
			grid.cursor_right(false);
			Assert.Equal(5, grid.index);
			grid.select(1);
			grid.cursor_up(true);
			Assert.Equal(1, grid.index);
			grid.cursor_down(false);
			Assert.Equal(3, grid.index);
		}

		[Fact]
		public void Selecting_scrolls_the_list_so_the_row_shows()
		{
			var list = new TestList(20, rows_shown: 5);
			Assert.Equal(5, list.page_row_max);

			list.select(12);
			Assert.Equal(8, list.top_row);
			Assert.Equal(12, list.bottom_row);

			list.select(3);
			Assert.Equal(3, list.top_row);

			// top_row is kept within the rows that exist.
			list.top_row = 40;
			Assert.Equal(19, list.top_row);
			list.top_row = -2;
			Assert.Equal(0, list.top_row);

			// A list shorter than a page is always shown from its top.
			var short_list = new TestList(3, rows_shown: 5);
			short_list.select(2);
			Assert.Equal(0, short_list.top_row);
		}

		[Fact]
		public void Page_keys_move_a_page_and_stop_at_the_ends()
		{
			var list = new TestList(12, rows_shown: 5);
			list.select(0);

			list.cursor_pagedown();
			Assert.Equal(5, list.index);
			Assert.Equal(5, list.top_row);

			list.cursor_pagedown();
			Assert.Equal(10, list.index);
			list.cursor_pagedown();
			Assert.Equal(11, list.index);

			list.select(2);
			list.cursor_pageup();
			Assert.Equal(0, list.index);
			Assert.Equal(0, list.top_row);

			// Scrolling by one row stops once the last row shows.
			var scrolled = new TestList(12, rows_shown: 5);
			scrolled.select(0);
			for (int i = 0; i < 10; i++)
				scrolled.top_row_down_public();
			Assert.Equal(7, scrolled.top_row);
		}

		/// <summary>
		/// 12 items, 3 to a row and 2 rows to a page: page 0 holds 0-5, page 1 holds 6-11.
		/// </summary>
		static Control_SpriteGrid paged_grid()
		{
			var grid = new Control_SpriteGrid(Enumerable.Range(0, 12).Select(x => (object)x).ToArray(), null);
			grid.width = 3 * grid.item_width;
			grid.height = 2 * grid.item_height;
			return grid;
		}

		[Fact]
		public void A_grid_turns_pages_at_its_side_edges()
		{
			var grid = paged_grid();
			Assert.Equal(6, grid.items_per_page);
			Assert.Equal(2, grid.npages);

			grid.select_filtered_index(2);
			grid.cursor_right(false, false);
			Assert.Equal(6, grid.index);
			Assert.Equal(1, grid.page);

			grid.cursor_left(false, false);
			Assert.Equal(2, grid.index);
			Assert.Equal(0, grid.page);

			grid.select_filtered_index(11);
			grid.cursor_right(false, false);
			Assert.Equal(11, grid.index);
		}

		[Fact]
		public void A_grid_stops_at_the_last_row_of_every_page_and_skips_no_invalid_cell()
		{
			var grid = paged_grid();
			grid.select_filtered_index(1);
			grid.cursor_down(false, false);
			Assert.Equal(4, grid.index);
			grid.cursor_down(false, false);
			Assert.Equal(4, grid.index);

			grid.select_filtered_index(9);
			grid.cursor_down(false, false);
			Assert.Equal(9, grid.index);
			Assert.Equal(1, grid.page);

			grid.select_filtered_index(0);
			grid.cursor_up(false, false);
			Assert.Equal(0, grid.index);

			// The cursor never lands on a cell the grid says can't be chosen.
			grid.check_valid = i => i != 1;
			grid.cursor_right(false, false);
			Assert.Equal(0, grid.index);
		}

		[Fact]
		public void The_split_amount_pages_by_ten_within_one_and_max()
		{
			var split = new Window_Split_Number { max = 25, number = 12 };

			split.cursor_pagedown();
			Assert.Equal(22, split.number);
			split.cursor_pagedown();
			Assert.Equal(25, split.number);
			split.cursor_pagedown();
			Assert.Equal(25, split.number);

			split.number = 15;
			split.cursor_pageup();
			Assert.Equal(5, split.number);
			split.cursor_pageup();
			Assert.Equal(1, split.number);
		}

		[Fact]
		public void Pasting_into_a_textbox_keeps_to_its_length_and_takes_only_text()
		{
			var box = new Control_Textbox("abc", 1, 5);
			string changed = null;
			box.text_changed += t => changed = t;

			box.paste("XYZ");
			Assert.Equal("XYZab", box.text);
			Assert.Equal("XYZab", changed);

			box.paste(42);
			box.paste(null);
			Assert.Equal("XYZab", box.text);

			// Nothing is selected, so cut and copy give nothing and leave the text.
			Assert.Equal("", box.copy());
			Assert.Equal("", box.cut());
			Assert.Equal("XYZab", box.text);
		}

		[Fact]
		public void A_slider_at_its_minimum_clicked_at_its_low_end_sets_the_minimum()
		{
			// The options' input scale slider: bounds 0.5 to 2, the setting at 0.5.
			float set = -1;
			var slider = new Control_Slider(new PELRILOR.Base.Rect(0, 0, 100, 20), new[] { 0.5f, 2f }, () => 0.5f, f => set = f);
			slider.invoke_clicked_handler(new Microsoft.Xna.Framework.Point(0, 10));
			Assert.Equal(0.5f, set);
		}

		/// <summary>
		/// A track editor whose held arrow is between repeats, so a press changes no count.
		/// </summary>
		class TrackRows : Window_TrackEdit
		{
			public TrackRows() { next_press_timer = 5; }
		}

		[Fact]
		public void The_left_arrow_on_an_order_row_is_taken()
		{
			var item = new PELRILOR.Game.Game_BaseItem { _class = PELRILOR.Rpg.ItemType.item };
			var window = new TrackRows();
			window.tracked_Items.Add(new PELRILOR.Game.Game_Player.Tracked_item(item, 1, 0));
			window.myorders.Add(new PELRILOR.Game.Game_Player.Tracked_item(item, 2, 0));
			window._index = 1;
			Assert.True(window.arrow_left_pressed(default, default, null));
		}

		[Fact]
		public void Reselecting_with_no_earlier_selection_leaves_none()
		{
			Control.reselect_last(3);
			Assert.Null(Control.selected_control(3));
		}

		[Fact]
		public void Typing_a_letter_into_a_number_box_keeps_the_value()
		{
			int value = 15;
			var box = new Control_Intbox(null, () => value, v => value = v);
			box.textbox.paste("x");
			Assert.Equal(15, value);
		}

		[Fact]
		public void A_scaled_number_box_keeps_its_range_in_stored_units()
		{
			float value = 0;
			var box = new Control_Intbox(null, 10, () => value, v => value = v);
			box.set(150);
			Assert.Equal(15f, value);
		}

		[Fact]
		public void A_timeline_shows_a_button_for_each_command()
		{
			var clip = new PELRILOR.Rpg.BattleClip { list = new[] { new PELRILOR.Rpg.ClipCommand(), new PELRILOR.Rpg.ClipCommand() } };
			var panel = new Control_TimelinePanel(clip, new PELRILOR.Base.Rect(0, 0, 200, 40));
			Assert.Equal(2, panel.sub_controls.Count());
		}

		/// <summary>
		/// A command window that sets its touch rows up for a number of commands, as its initialize overloads do.
		/// </summary>
		class TouchCommands : Window_Command
		{
			public void set_up_rows(int commands) => initialize_big_buttons(commands);
		}

		[Fact]
		public void An_empty_command_list_gets_full_touch_rows()
		{
			var touch = PELRILOR.Input.InputManager.touch_friendly_ui;
			PELRILOR.Input.InputManager.touch_friendly_ui = true;
			try
			{
				var window = new TouchCommands();
				window.set_up_rows(0);
				Assert.Equal(48, window.item_height);
			}
			finally
			{
				PELRILOR.Input.InputManager.touch_friendly_ui = touch;
			}
		}
	}

	// A window made with its skin and contents needs the game's graphics device and players, as at the title.
	[Collection("DataBase")]
	public class WindowsAtTheTitleTests : NewGameTests
	{
		// Entry 0 may not be picked: a search for "an" shows banana alone, entry 1 on row 0, which may be picked and is
		// not greyed.
		[Fact]
		public void A_disallowed_entry_keeps_its_place_in_the_full_list_after_a_search()
		{
			var popup = new Window_Pop_List(300, 300, new System.Collections.Generic.List<string> { "apple", "banana", "cherry" });
			popup.disallowed_options = new[] { 0 };
			Assert.False(popup.ok_button.active);
			popup.frame.sub_controls.OfType<Control_TextboxLabel>().Single().textbox.text = "an";
			popup.apply_search();
			Assert.Equal(1, popup.selectedIndex);
			Assert.True(popup.ok_button.active);
			Assert.Empty(popup.control_listbox.disabled_options);
		}
	}
}
