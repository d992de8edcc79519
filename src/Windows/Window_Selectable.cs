/*
 * Provides a list window whose items sit in a grid of col_max columns, with a selected index, a
 * scroll position in whole rows, and confirm, cancel and page actions sent to callbacks registered
 * under symbol strings. Each frame, update runs the base update, then process_cursor_move
 * (repeat-based directional input and, for player 0, touch and mouse wheel), then process_handling
 * (ok, cancel and page triggers). Setting index fires the ":selection" callback, and update_cursor
 * scrolls through top_row, whose setter rebuilds the scrollbar sprites. Touch presses are stored
 * across frames in pressed_touches and pressed_touches_id, so a release selects an item only if
 * its press was recorded. Derived windows supply item_max, draw_item and the enabled state of
 * items.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using System.Linq;

namespace PELRILOR.Windows
{
	/// <summary>
	/// With the base values (zero items, one column), nothing is drawn and cursor_movable stays
	/// false, so a derived window must override item_max and draw_item before the list does
	/// anything.
	/// </summary>
	public class Window_Selectable : Window_Base
	{
		/// <summary>
		/// When true, process_ok deactivates the window before the ok callback runs; set it to
		/// false to keep the window active after a confirm.
		/// </summary>
		public bool deactivate_when_handling = true;
		/// <summary>
		/// Extra touch areas in contents coordinates; a hit on entry i reports index -i-1, so these
		/// never collide with item indexes, which start at 0.
		/// </summary>
		public System.Collections.Generic.List<Rectangle> list_special_touch_rect = new System.Collections.Generic.List<Rectangle>();
		private int _big_buttons_height = 48;
		/// <summary>
		/// cursor_fix and cursor_all both make cursor_movable false; cursor_all also makes
		/// update_cursor cover the whole visible page and pin top_row to 0.
		/// </summary>
		public bool cursor_fix;
		public bool cursor_all;
		/// <summary>
		/// When true, one tap selects and confirms; when false, the first tap selects and a second
		/// tap on the same item confirms.
		/// </summary>
		public bool single_touch_ok;
		public bool big_buttons;
		/// <summary>
		/// Chooses the layout in create_arrows: arrows centred at the bottom of the window, or
		/// arrows beside the first item.
		/// </summary>
		protected bool touch_mode;
		/// <summary>
		/// Index 0 is the left arrow, index 1 the right arrow.
		/// </summary>
		public Drawing.Sprite[] arrows = new Drawing.Sprite[2];
		/// <summary>
		/// Repeat timing state for held arrows; arrow_released puts next_press_timer back to -1 and
		/// the accelerated delay back to next_press_timer_max.
		/// </summary>
		protected int next_press_timer = -1;
		protected int next_press_timer_min = 2;
		protected int next_press_timer_accelerated = 10;
		protected int next_press_timer_max = 10;
		/// <summary>
		/// Maps symbols such as ":ok", ":cancel", ":pageup", ":pagedown" and ":selection" to
		/// callbacks; initialize replaces it with an empty dictionary and set_handler creates it if
		/// it is still null.
		/// </summary>
		protected System.Collections.Generic.Dictionary<string, System.Action> handler;
		protected bool buzzer_played;
		/// <summary>
		/// -1 means no selection; initialize sets it to -1 and unselect returns it there.
		/// </summary>
		internal int _index;
		/// <summary>
		/// Item under a moving touch, -1 for none, or -i-1 for special rectangle i;
		/// process_cursor_move resets it to -1 each frame while touch UI is on.
		/// </summary>
		internal int _hoverIndex;
		internal Window_Help _help_window;
		/// <summary>
		/// Recomputed by update_scrollbar: visible only when more rows exist than fit on a page,
		/// and then scrollbar_width becomes 8, otherwise 0.
		/// </summary>
		protected bool scrollbar_visible;
		protected int scrollbar_width;
		/// <summary>
		/// Offsets added to the scrollbar position; scrollbar_start_y also shortens the track
		/// height used by both the drawing and the touch mapping.
		/// </summary>
		protected int scrollbar_start_y;
		protected int scrollbar_start_x;
		private Sprite scrollbar_sprite;
		private Sprite scrollbar_back_sprite;
		private Sprite scrollbar_down_arrow_sprite;
		private Sprite scrollbar_up_arrow_sprite;
		/// <summary>
		/// Source rectangles inside the window skin system bitmap for the up and down arrow
		/// sprites.
		/// </summary>
		private Rectangle scroll_arrow_up_src_rect = new Rectangle(9, 64, 14, 8);
		private Rectangle scroll_arrow_down_src_rect = new Rectangle(9, 88, 14, 8);
		/// <summary>
		/// Allows a release outside the contents area to call the cancel callback.
		/// </summary>
		protected bool can_close_touching_outside = false;
		protected bool allowAllCursorMove;
		public bool cancel_with_start_button = false;
		/// <summary>
		/// Ids and press-time snapshots of touches that began on this window; the stored press
		/// position drives drag distance and tells whether a release started inside.
		/// </summary>
		protected List<int> pressed_touches_id = new List<int>();
		protected List<TouchLocation> pressed_touches = new List<TouchLocation>();
		/// <summary>
		/// Rows already scrolled by the current drag, so each frame scrolls only the difference;
		/// reset once no stored presses remain.
		/// </summary>
		protected int total_touch_scroll;
		/// <summary>
		/// Set when a drag has moved rows; it stops the release from selecting an item and is
		/// cleared when the release is handled in updateListTouch.
		/// </summary>
		protected bool scrolling;
		/// <summary>
		/// This constructor skips initialize, so handler stays null and _index stays 0 until
		/// initialize is called; handle and set_handler cope with the null dictionary.
		/// </summary>
		internal Window_Selectable()
		{
		}
		/// <summary>
		/// Virtual so derived windows can change the button height from the default of 48.
		/// </summary>
		virtual protected int big_buttons_height
		{
			get
			{
				return _big_buttons_height;
			}
			set
			{
				_big_buttons_height = value;
			}
		}
		/// <summary>
		/// Clears the special touch rectangles, then runs the full initialize sequence.
		/// </summary>
		internal Window_Selectable(int x, int y, int width, int height) 
			: base()
		{
			list_special_touch_rect.Clear();
			initialize(x, y, width, height);
		}
		/// <summary>
		/// The base initialize runs first so size and contents exist before the padding and
		/// scrollbar are computed; the handler dictionary is replaced, so callbacks must be
		/// registered after this call, and the window ends inactive until activated.
		/// </summary>
		public void initialize(int x, int y, int width, int height)
		{
			base.initialize(x, y, width, height);
			_index = -1;
			handler = new System.Collections.Generic.Dictionary<string, System.Action>();
			cursor_fix = false;
			cursor_all = false;
			update_padding();
			update_scrollbar();
			deactivate();
		}
		/// <summary>
		/// The scrollbar is refreshed on every step of the close and open animations because
		/// update_scrollbar hides its sprites while is_close is set or the track is 12 px or less.
		/// </summary>
		internal override void update_close()
		{
			base.update_close();
			update_scrollbar();
		}
		override internal void update_open()
		{
			base.update_open();
			update_scrollbar();
		}
		/// <summary>
		/// Creates the two arrow sprites on the first call and only moves them on later calls; each
		/// call registers DragOperation handlers for player 0. In touch mode the arrows are centred
		/// near the bottom edge, drawn larger (72 px at scale 3) for the hybrid virtual gamepad or
		/// 48 px at scale 2 otherwise; without touch mode they flank the first item.
		/// </summary>
		public void create_arrows()
		{
			int i;
			if (touch_mode)
			{
				for (i = 0; i < arrows.Length; i++)
				{
					Drawing.Sprite arrow = arrows[i];
					if (arrow == null)
					{
						arrow = Drawing.Sprite.Create();
						arrow.viewport = viewport;
						if (Input.InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid)
						{
							arrow.bitmap = new AdvancedBitmap(72, 72);
							arrow.bitmap.clear();
							AdvancedBitmap bitmap = (AdvancedBitmap)arrow.bitmap;
							bitmap.begin_batch();
							if (i == 0)
							{
								bitmap.draw_icon_with_scale(DataBase.system.terms.commands[137].icon_index, 24, 24, true, 3);
							}
							else
							{
								bitmap.draw_icon_with_scale(DataBase.system.terms.commands[138].icon_index, 24, 24, true, 3);
							}
							bitmap.end_batch();
						}
						else
						{
							arrow.bitmap = new AdvancedBitmap(48, 48);
							arrow.bitmap.clear();
							AdvancedBitmap bitmap = (AdvancedBitmap)arrow.bitmap;
							bitmap.begin_batch();
							if (i == 0)
							{
								bitmap.draw_icon_with_scale(DataBase.system.terms.commands[137].icon_index, 12, 12, true, 2);
							}
							else
							{
								bitmap.draw_icon_with_scale(DataBase.system.terms.commands[138].icon_index, 12, 12, true, 2);
							}
							bitmap.end_batch();
						}
						add_child(arrow);
					}
					if (i == 0)
					{
						// The arrows meet at the window centre: with x 10, width 200 and a 72 px
						// arrow, the left arrow starts at 38 and the right one at 110.
						arrow.x = x + width / 2 - arrow.width;
					}
					else
					{
						arrow.x = x + width / 2;
					}
					Rect rect = item_rect(index);
					arrow.y = y + height - 22;
					arrow.visible = true;
					arrow.z = z + 5; //important so that it goes to front!
					// Only player 0 gets drag handlers, matching the touch handling in
					// process_cursor_move, which also runs only for player 0.
					if (player_index == 0)
					{
						if (i == 0)
						{
							InputManager.AddHandler(new DragOperation(arrow_left_pressed, arrow_released, arrow, false, false), arrow);
						}
						else
						{
							InputManager.AddHandler(new DragOperation(arrow_right_pressed, arrow_released, arrow, false, false), arrow);
						}
					}
					
					arrows[i] = arrow;
				}
				return;
			}
			int spacing = 4;
			for (i = 0; i < arrows.Length; i++)
			{
				Drawing.Sprite arrow = arrows[i];
				if (arrow == null)
				{
					arrow = Drawing.Sprite.Create();
					arrow.viewport = viewport;
					arrow.bitmap = new AdvancedBitmap(48, 48);
					arrow.bitmap.clear();
					AdvancedBitmap bitmap = (AdvancedBitmap)arrow.bitmap;
					bitmap.begin_batch();
					if (i == 0)
					{
						bitmap.draw_icon(DataBase.system.terms.commands[137].icon_index, 12, 12, true);
					}
					else
					{
						bitmap.draw_icon(DataBase.system.terms.commands[138].icon_index, 12, 12, true);
					}
					bitmap.end_batch();
					add_child(arrow);
				}
				if (i == 0)
				{
					// The left arrow ends 2 px before item 0 (24 px wide plus half the 4 px
					// spacing), and the right arrow starts 2 px after the item's right edge.
					arrow.x = item_rect(0).x - 24 - spacing / 2;
				}
				else
				{
					arrow.x = item_rect(0).x + item_rect(0).width + spacing / 2;
				}
                Rect rect = item_rect(index);
                arrow.y = item_rect(0).y;
                arrow.visible = true;
				arrow.z = z + 5;
				if (player_index == 0)
				{
					if (i == 0)
					{
						InputManager.AddHandler(new DragOperation(arrow_left_pressed, arrow_released, arrow, false, false), arrow);
					}
					else
					{
						InputManager.AddHandler(new DragOperation(arrow_right_pressed, arrow_released, arrow, false, false), arrow);
					}
				}
				
				arrows[i] = arrow;
			}
		}
		/// <summary>
		/// Ends a held arrow press by clearing the buzzer flag and the repeat timers; always
		/// reports the release as handled.
		/// </summary>
		public bool arrow_released(Vector2 arg, IScreenElement isce)
		{
			buzzer_played = false;
			next_press_timer_accelerated = next_press_timer_max;
			next_press_timer = -1;
			return true;
		}

		/// <summary>
		/// Does nothing here and returns false; windows that react to the arrows override these.
		/// </summary>
		public virtual bool arrow_left_pressed(Vector2 arg1, Vector2 arg2, IScreenElement isce)
		{
			return false;
		}
		public virtual bool arrow_right_pressed(Vector2 arg1, Vector2 arg2, IScreenElement isce)
		{
			return false;
		}
		internal virtual int col_max
		{
			get
			{
				return 1;
			}
		}
		internal virtual int spacing_horizontal
		{
			get
			{
				return 32;
			}
		}
		internal virtual int spacing_vertical
		{
			get
			{
				return 4;
			}
		}
		internal virtual int item_max
		{
			get
			{
				return 0;
			}
		}
		/// <summary>
		/// Adding one spacing before dividing means n columns with n-1 gaps fill the inner width:
		/// width 544, padding 12, spacing 32, two columns gives (520+32)/2-32 = 244, and 244+32+244
		/// = 520.
		/// </summary>
		internal virtual int item_width
		{
			get
			{
				return (width - standard_padding * 2 + spacing_horizontal) / col_max - spacing_horizontal;
			}
		}
		internal virtual int item_height
		{
			get
			{
				return line_height;
			}
		}
		/// <summary>
		/// Ceiling division with a floor of 1: 5 items in 2 columns give (5+1)/2 = 3 rows, and 0
		/// items still give 1 row.
		/// </summary>
		internal int row_max
		{
			get
			{
				return MathHelper.Max((item_max + col_max - 1) / col_max, 1);
			}
		}
		/// <summary>
		/// Row pitch times rows minus the last gap, plus 2 for the 2 px top offset in item_rect; 10
		/// rows of height 24 with spacing 4 give 278. The result is never below the base height and
		/// never above 4096.
		/// </summary>
		public override int contents_height
		{
			get
			{
				return System.Math.Min(4096, System.Math.Max(base.contents_height, row_max * (item_height + spacing_vertical) - spacing_vertical + 2));
			}
		}
		internal override void update_padding()
		{
			base.update_padding();
			update_padding_bottom();
		}
		/// <summary>
		/// Called from update_padding after the base padding is set; it changes nothing here.
		/// </summary>
		public void update_padding_bottom()
		{
		}
		/// <summary>
		/// page_row_max depends on height, so padding and the scrollbar are recomputed whenever the
		/// height changes.
		/// </summary>
		public override int height
		{
			set
			{
				base.height = value;
				update_padding();
				update_scrollbar();
			}
		}
		/// <summary>
		/// The help window is refreshed here because call_update_help acts only while the window is
		/// active.
		/// </summary>
		public override bool active
		{
			set
			{
				base.active = value;
				update_cursor();
				call_update_help();
			}
		}
		/// <summary>
		/// The ":selection" callback, cursor update and help refresh run even when the new value
		/// equals the current one.
		/// </summary>
		public int index
		{
			get
			{
				return _index;
			}
			set
			{
				if (_index != value)
				{
					_index = value;
				}
				if (handle(":selection"))
				{
					call_handler(":selection");
				}
				update_cursor();
				call_update_help();
			}
		}

		public virtual void select(int iindex)
		{
			index = iindex;
		}
		/// <summary>
		/// Example with single_touch_ok false: tapping item 3 while 1 is selected selects 3;
		/// tapping 3 again calls process_ok. With it true, the first tap both selects and confirms.
		/// </summary>
		protected virtual void select_by_touch(int iindex, Vector2 pos)
		{
			if (single_touch_ok)
			{
				if (_index != iindex)
				{
					select(iindex);
				}
				process_ok();
			}
			else
			{
				if (_index == iindex)
				{
					process_ok();
				}
				else
				{
					select(iindex);
				}
			}
		}
		/// <summary>
		/// -1 makes update_cursor empty the cursor rectangle.
		/// </summary>
		public virtual void unselect()
		{
			index = -1;
		}
		internal int row
		{
			get
			{
				return index / col_max;
			}
		}
		/// <summary>
		/// Converts between the pixel scroll oy and whole rows; the setter clamps to 0..row_max-1
		/// and updates the scrollbar every time. With a pitch of 28, top_row 3 means oy 84.
		/// </summary>
		internal virtual int top_row
		{
			get
			{
				return oy / (item_height + spacing_vertical);
			}
			set
			{
				if (value < 0)
				{
					value = 0;
				}
				if (value > row_max - 1)
				{
					value = row_max - 1;
				}
				int new_value = value * (item_height + spacing_vertical);
				if (oy != new_value)
				{
					oy = new_value;
				}
				update_scrollbar();
			}
		}
		/// <summary>
		/// Rows that fit in the window: height 200, padding 12 and pitch 28 give 188/28 = 6 rows.
		/// </summary>
		internal virtual int page_row_max
		{
			get
			{
				return (height - padding) / (item_height + spacing_vertical);
			}
		}
		internal int page_item_max
		{
			get
			{
				return page_row_max * col_max;
			}
		}
		/// <summary>
		/// True when only one row is visible; only then do left and right wrap around.
		/// </summary>
		internal bool horizontal
		{
			get
			{
				return page_row_max == 1;
			}
		}
		/// <summary>
		/// The setter scrolls so that the given row becomes the last visible one, using the
		/// clamping of the top_row setter.
		/// </summary>
		internal int bottom_row
		{
			get
			{
				return top_row + page_row_max - 1;
			}
			set
			{
				top_row = value - (page_row_max - 1);
			}
		}
		/// <summary>
		/// Column times (width + spacing) for x, row times pitch plus 2 for y; index 5 with 2
		/// columns, width 244 and pitch 28 lands at x 276, y 58. Items lose 2 px of width while the
		/// scrollbar shows.
		/// </summary>
		internal virtual Rect item_rect(int index)
		{
			int w = item_width;
			Rect rect = new Rect(index % col_max * (w + spacing_horizontal), index / col_max * (item_height + spacing_vertical) + 2, w, item_height);
			if(scrollbar_visible)
				rect.width -= 2;
			return rect;
		}	
		/// <summary>
		/// Window height that fits a number of lines: 4 lines with pitch 28 and padding 12 need 112
		/// + 24 = 136.
		/// </summary>
		internal override int fitting_height(int line_number)
		{
			return line_number * (item_height + spacing_vertical) + standard_padding * 2;
		}
		/// <summary>
		/// Insets the item rectangle by 4 px on each side for text.
		/// </summary>
		internal Rect item_rect_for_text(int index)
		{
			Rect rect = item_rect(index);
			rect.x += 4;
			rect.width -= 8;
			return rect;
		}
		public Window_Help help_window
		{
			get
			{
				return _help_window;
			}
			set
			{
				_help_window = value;
				call_update_help();
			}
		}
		/// <summary>
		/// Registering the same symbol again replaces the earlier callback.
		/// </summary>
		public void set_handler(string symbol, System.Action method)
		{
			if (handler == null)
			{
				handler = new System.Collections.Generic.Dictionary<string, Action>();
			}
			handler[symbol] = method;
		}
		/// <summary>
		/// Expects the dictionary to exist, as it does after initialize or set_handler.
		/// </summary>
		public void remove_handler(string symbol)
		{
			handler.Remove(symbol);
		}
		protected void clear_handlers()
		{
			if (handler != null)
			{
				handler.Clear();
			}
		}
		/// <summary>
		/// False for a null symbol or a missing dictionary, so callers can test any symbol without
		/// checks.
		/// </summary>
		internal bool handle(string symbol)
		{
			if (symbol == null)
			{
				return false;
			}
			if (handler == null)
			{
				return false;
			}
			return handler.ContainsKey(symbol);
		}
		/// <summary>
		/// Unknown symbols are ignored without error.
		/// </summary>
		internal virtual void call_handler(string symbol)
		{
			if (handle(symbol))
				handler[symbol]();
		}
		/// <summary>
		/// Movement needs an active, open window with at least one item and neither cursor_fix nor
		/// cursor_all set.
		/// </summary>
		internal virtual bool cursor_movable
		{
			get
			{
				return (active && is_open && !cursor_fix && !cursor_all && item_max > 0);
			}
		}
		internal virtual void cursor_down()
		{
			cursor_down(false);
		}
		/// <summary>
		/// Without wrap it moves only if a full row exists below; wrap applies only to
		/// single-column lists. With 5 items and one column, index 4 wraps to (4+1)%5 = 0; with two
		/// columns, index 3 does not move because 3 &lt; 3 is false.
		/// </summary>
		internal virtual void cursor_down(bool wrap)
		{
			if (index < item_max - col_max || wrap && col_max == 1)
			{
				select((index + col_max) % item_max);
				InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.CursorMove);
			}
		}
		internal virtual void cursor_up()
		{
			cursor_up(false);
		}
		/// <summary>
		/// Adding item_max keeps the modulo positive: with 5 items and wrap, index 0 goes to
		/// (0-1+5)%5 = 4.
		/// </summary>
		internal virtual void cursor_up(bool wrap)
		{
			if (index >= col_max || wrap && col_max == 1)
			{
				select((index - col_max + item_max) % item_max);
				InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.CursorMove);
			}
		}
		internal virtual void cursor_right()
		{
			cursor_right(false);
		}
		/// <summary>
		/// Left and right only act in grids of two or more columns; they step one item, and wrap
		/// only in a one-row page, so with 5 items index 4 wraps to 0.
		/// </summary>
		internal virtual void cursor_right(bool wrap)
		{
			if (col_max >= 2)
			{
				if (index < item_max - 1 || wrap && horizontal)
				{
					select((index + 1) % item_max);
					InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.CursorMove);
				}
			}
		}
		internal virtual void cursor_left()
		{
			cursor_left(false);
		}
		internal virtual void cursor_left(bool wrap)
		{
			if (col_max >= 2)
			{
				if (index > 0 || wrap && horizontal)
				{
					select((index - 1 + item_max) % item_max);
					InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.CursorMove);
				}
			}
		}
		/// <summary>
		/// Scrolls up one row and moves the selection back one item, never below 0.
		/// </summary>
		public void top_row_up_public(bool wrap = false)
		{
			if (top_row > 0)
			{
				top_row--;
				select(Math.Max(_index - 1, 0));
			}
		}
		/// <summary>
		/// Scrolls only while rows remain below the page, then advances the selection one item,
		/// capped at the last item.
		/// </summary>
		public void top_row_down_public(bool wrap = false)
		{
			if (top_row + page_row_max < row_max)
			{
				top_row++;
				select(Math.Min(_index + 1, item_max - 1));
			}
		}
		/// <summary>
		/// Scrolls a page when more rows follow, then moves the index by page_item_max capped at
		/// the last item; with 20 items, 6 per page and index 2, the new index is 8.
		/// </summary>
		internal virtual bool cursor_pagedown()
		{
			if (top_row + page_row_max < row_max)
			{
				top_row += page_row_max;
			}
			select(System.Math.Min(_index + page_item_max, item_max - 1));
			return true;
		}
		/// <summary>
		/// Negative top_row values are clamped to 0 by the top_row setter.
		/// </summary>
		internal virtual bool cursor_pageup()
		{
			if (top_row > 0)
			{
				top_row -= page_row_max;
			}
			select(System.Math.Max(_index - page_item_max, 0));
			return true;
		}
		/// <summary>
		/// Cursor movement runs before handling, so a confirm in the same frame acts on the newly
		/// moved index.
		/// </summary>
		public override void update()
		{
			base.update();
			process_cursor_move();
			process_handling();
		}
		/// <summary>
		/// Does nothing until contents exist. The sprites are created on demand when more rows
		/// exist than fit and the window is visible, hidden while closing or when the track is 12
		/// px or less, and disposed when the list fits again.
		/// </summary>
		public virtual void update_scrollbar()
		{
			int total_scr_h;
			if (contents == null)
			{
				return;
			}
			scrollbar_visible = page_row_max < row_max && visible;
			scrollbar_width = scrollbar_visible ? 8 : 0;
			if(scrollbar_visible)
			{
				if (scrollbar_sprite == null)
				{
					create_scrollbar_sprite();
				}

				// Track height: window height 200, padding 12 and no start offset give 200 - 24 +
				// 2 = 178 px.
				total_scr_h = current_rectangle.Height - 2 * padding + 2 - scrollbar_start_y;
				if (is_close || total_scr_h <= 12)
				{
					scrollbar_sprite.visible = false;
					scrollbar_back_sprite.visible = false;
					scrollbar_down_arrow_sprite.visible = false;
					scrollbar_up_arrow_sprite.visible = false;
					return;
				}
				else
				{
					update_scrollbar_sprite(scrollbar_start_y, total_scr_h);
				}
			}
			else
			{
				if (scrollbar_sprite != null)
				{
					dispose_scrollbar();
				}

			}
		}

		/// <summary>
		/// The arrow sprites take their bitmap from the window skin, so a new skin rebuilds every
		/// scrollbar sprite.
		/// </summary>
		protected override void on_back_filename_changed(string new_filename, int player_index)
		{
			base.on_back_filename_changed(new_filename, player_index);
			if (scrollbar_sprite != null)
			{
				dispose_scrollbar();
				update_scrollbar();
			}
		}
		/// <summary>
		/// While the scrollbar shows, the four sprites are kept one layer above the window, and
		/// they are only moved when the window's z really changed.
		/// </summary>
		public override int z
		{
			get
			{
				return base.z;
			}
			set
			{
				if (scrollbar_visible)
				{
					int oldZ = this._z;
					base.z = value;
					if (oldZ != this._z)
					{
						if (scrollbar_back_sprite != null)
						{
							scrollbar_back_sprite.z = z + 1;
						}
						if (scrollbar_sprite != null)
						{
							scrollbar_sprite.z = z + 1;
						}
						if (scrollbar_down_arrow_sprite != null)
						{
							scrollbar_down_arrow_sprite.z = z + 1;
						}
						if (scrollbar_up_arrow_sprite != null)
						{
							scrollbar_up_arrow_sprite.z = z + 1;
						}
					}
				}
				else
				{
					base.z = value;
				}
			}
		}
		/// <summary>
		/// The track and thumb are 1x1 bitmaps stretched by zoom. Thumb length is the page share of
		/// the track and its offset follows top_row, clamped to the track end: track 178, 6 of 20
		/// rows gives a 53 px thumb, and top_row 14 gives min(125, 124) = 124.
		/// </summary>
		void update_scrollbar_sprite(int scrollbar_start_y,int total_scr_h)
		{
			int top = 0;
			float range = row_max - top;
			scrollbar_back_sprite.visible = visible;
			// The track sits at the right inner edge of the window, shifted by the start offsets.
			scrollbar_back_sprite.x = rectangle.Right + current_rectangle.X - padding + scrollbar_start_x;
			scrollbar_back_sprite.y = rectangle.Top + current_rectangle.Y + padding - 1 + scrollbar_start_y;
			scrollbar_back_sprite.zoom_y = total_scr_h;
			scrollbar_back_sprite.zoom_x = scrollbar_width;
			scrollbar_back_sprite.z = z + 1;
			int scr_base = (int)(total_scr_h * page_row_max / (float)range);
			int scr_y = System.Math.Min(total_scr_h - scr_base, (int)(total_scr_h * (top_row - top) / (float)range));
			scrollbar_sprite.visible = visible;
			scrollbar_sprite.x = scrollbar_back_sprite.x;
			scrollbar_sprite.y = scrollbar_back_sprite.y + scr_y;
			scrollbar_sprite.zoom_y = scr_base;
			scrollbar_sprite.zoom_x = scrollbar_width;
			scrollbar_sprite.z = z + 1;
			// The down arrow shows while the thumb is more than 1 px above the track end; the up
			// arrow shows while the thumb is not at the top.
			scrollbar_down_arrow_sprite.visible = scr_y < total_scr_h - scr_base - 1;
			scrollbar_down_arrow_sprite.x = this.rectangle.Center.X;
			scrollbar_down_arrow_sprite.y = this.rectangle.Bottom;
			scrollbar_down_arrow_sprite.zoom_y = 1;
			scrollbar_down_arrow_sprite.zoom_x = 1;
			scrollbar_down_arrow_sprite.z = z + 1;
			scrollbar_up_arrow_sprite.visible = scr_y > 0;
			scrollbar_up_arrow_sprite.x = this.rectangle.Center.X;
			scrollbar_up_arrow_sprite.y = this.rectangle.Top;
			scrollbar_up_arrow_sprite.zoom_y = 1;
			scrollbar_up_arrow_sprite.zoom_x = 1;
			scrollbar_up_arrow_sprite.z = z + 1;
			scrollbar_down_arrow_sprite.update();
			scrollbar_up_arrow_sprite.update();
			scrollbar_back_sprite.update();
			scrollbar_sprite.update();

		}
		/// <summary>
		/// Thumb and track use semi-transparent grey fills of different shades. The arrow sprites
		/// are cropped from the window skin, centred horizontally, and the down arrow's origin is
		/// its bottom edge so it sits on the window's bottom line.
		/// </summary>
		void create_scrollbar_sprite() {
			scrollbar_sprite = Sprite.Create();
			scrollbar_sprite.bitmap = new Bitmap(1, 1);
			scrollbar_sprite.bitmap.clear(new PELRILOR.Base.Color(128, 128, 128, 96));
			scrollbar_sprite.opacity = 255;
			scrollbar_sprite.ox = 0;
			scrollbar_sprite.oy = 0;
			scrollbar_sprite.z = z + 1;
			scrollbar_sprite.viewport = viewport;
			add_child(scrollbar_sprite);
			scrollbar_back_sprite = Sprite.Create();
			scrollbar_back_sprite.bitmap = new Bitmap(1, 1);
			scrollbar_back_sprite.bitmap.clear(new PELRILOR.Base.Color(72, 72, 72, 96));
			scrollbar_back_sprite.opacity = 255;
			scrollbar_back_sprite.ox = 0;
			scrollbar_back_sprite.oy = 0;
			scrollbar_back_sprite.z = z + 1;
			scrollbar_back_sprite.viewport = viewport;
			add_child(scrollbar_back_sprite);
			scrollbar_down_arrow_sprite = Sprite.Create();
			scrollbar_down_arrow_sprite.bitmap = GraphicCache.system(back_filename, back_recolor);
			scrollbar_down_arrow_sprite.src_rect_set(scroll_arrow_down_src_rect);
			scrollbar_down_arrow_sprite.opacity = 255;
			scrollbar_down_arrow_sprite.ox = scroll_arrow_down_src_rect.Width / 2;
			scrollbar_down_arrow_sprite.oy = scroll_arrow_down_src_rect.Height;
			scrollbar_down_arrow_sprite.z = z + 1;
			scrollbar_down_arrow_sprite.viewport = viewport;
			scrollbar_down_arrow_sprite.visible = false;
			add_child(scrollbar_down_arrow_sprite);
			scrollbar_up_arrow_sprite = Sprite.Create();
			scrollbar_up_arrow_sprite.bitmap = GraphicCache.system(back_filename, back_recolor);
			scrollbar_up_arrow_sprite.src_rect_set(scroll_arrow_up_src_rect);
			scrollbar_up_arrow_sprite.opacity = 255;
			scrollbar_up_arrow_sprite.ox = scroll_arrow_up_src_rect.Width / 2;
			scrollbar_up_arrow_sprite.oy = 0;
			scrollbar_up_arrow_sprite.z = z + 1;
			scrollbar_up_arrow_sprite.viewport = viewport;
			scrollbar_up_arrow_sprite.visible = false;
			add_child(scrollbar_up_arrow_sprite);
		}
		/// <summary>
		/// Moving the window also moves the scrollbar sprites.
		/// </summary>
		public override void SetXY(int x, int y)
		{
			base.SetXY(x, y);
			update_scrollbar();
		}
		/// <summary>
		/// Hides the four scrollbar sprites along with the window.
		/// </summary>
		public override void hide()
		{
			if (scrollbar_sprite != null)
			{
				scrollbar_sprite.visible = false;
				scrollbar_back_sprite.visible = false;
				scrollbar_down_arrow_sprite.visible = false;
				scrollbar_up_arrow_sprite.visible = false;
			}
			base.hide();
		}
		/// <summary>
		/// Shows all four sprites, including both arrows; update_scrollbar_sprite sets the arrows
		/// from the thumb position when it next runs.
		/// </summary>
		public override void show()
		{
			if (scrollbar_sprite != null)
			{
				scrollbar_sprite.visible = true;
				scrollbar_back_sprite.visible = true;
				scrollbar_down_arrow_sprite.visible = true;
				scrollbar_up_arrow_sprite.visible = true;
			}
			base.show();
		}
		/// <summary>
		/// Input handlers are detached from each arrow before it is disposed, then the scrollbar
		/// and finally the base window are released.
		/// </summary>
		public override void dispose()
		{
			if (arrows != null)
			{
				for (int i = 0; i < arrows.Length; i++)
				{
					if (arrows[i] != null)
					{
						InputManager.DetachAllHandlersFrom(arrows[i], player_index);
						arrows[i].dispose();
						arrows[i] = null;
					}
				}
				arrows = null;
			}
			dispose_scrollbar();
			base.dispose();
		}

		/// <summary>
		/// Each sprite is checked for null, so a repeat call only runs cleanup_disposed_children
		/// again.
		/// </summary>
		void dispose_scrollbar()
		{
			if (scrollbar_sprite != null)
			{
				scrollbar_sprite.dispose();
				scrollbar_sprite = null;
			}
			if (scrollbar_back_sprite != null)
			{
				scrollbar_back_sprite.dispose();
				scrollbar_back_sprite = null;
			}
			if (scrollbar_down_arrow_sprite != null)
			{
				scrollbar_down_arrow_sprite.dispose();
				scrollbar_down_arrow_sprite = null;
			}
			if (scrollbar_up_arrow_sprite != null)
			{
				scrollbar_up_arrow_sprite.dispose();
				scrollbar_up_arrow_sprite = null;
			}
			cleanup_disposed_children();
		}
		/// <summary>
		/// Directional input uses repeat for movement but passes trigger as the wrap flag, so
		/// wrapping happens only on the first frame of a press and a held key stops at the ends.
		/// The cursor sound plays when the index changes; the hover sound and hover_rect follow
		/// changes of _hoverIndex.
		/// </summary>
		internal virtual void process_cursor_move()
		{
			int last_index;
			if (!cursor_movable)
			{
				return;
			}
			last_index = _index;
			int last_hover_index = _hoverIndex;

			// Only the window selected for this player reacts to directional input.
			if (keyboard_can_move)
            {
				if (InputManager.player_to_input_index.Length <= player_index)
				{
					return;
				}
				if (InputManager.repeat(player_index, Command.RIGHT))
				{
					cursor_right(InputManager.trigger(player_index, Command.RIGHT));
				}
				if (InputManager.repeat(player_index, Command.LEFT))
				{
					cursor_left(InputManager.trigger(player_index, Command.LEFT));
				}
				if (InputManager.repeat(player_index, Command.DOWN))
				{
					cursor_down(InputManager.trigger(player_index, Command.DOWN));
				}
				if (InputManager.repeat(player_index, Command.UP))
				{
					cursor_up(InputManager.trigger(player_index, Command.UP));
				}
				// When a ":pagedown" or ":pageup" callback is registered, R and L are left to
				// process_handling, which calls the callback instead of scrolling.
				if (!handle(":pagedown") && InputManager.trigger(player_index, Command.R))
				{
					cursor_pagedown();
				}
				if (!handle(":pageup") && InputManager.trigger(player_index, Command.L))
				{
					cursor_pageup();
				}
			}
            if (InputManager.touch_interaction_ui)
            {
				// Hover is cleared each frame, so it stays set only while a touch is actually over
				// an item.
				_hoverIndex = -1;
				if (player_index == 0)
				{
					update_touch_interaction();
				}
			}
            
			if (this._index != last_index)
            {
				PELRILOR.Rpg.Sound.play_cursor(player_index);
			}

			if (this._hoverIndex != last_hover_index)
			{
				PELRILOR.Rpg.Sound.play_hover();

				if (this._hoverIndex < 0)
				{
					hover_rect.empty();
				}
				else
				{
					hover_rect.set(item_rect(this._hoverIndex));
				} 
			}
		}
		/// <summary>
		/// Selects this window for the player when a fresh press lands inside its contents area;
		/// the press is mapped through the viewport offset, the inverse zoom transform and the
		/// scroll offsets. Nothing happens while the window is already selected and active.
		/// </summary>
		public void update_touch_selection(bool activate = true)
		{
			Vector2 pos;
			Rect rect;
			if (!InputManager.direct_mouse_touch_interaction)
			{
				return;
			}
			if (!InputManager.touch_interaction_ui)
			{
				return;
			}
			ISelectable iselectable = this;
			if (iselectable != null)
			{
				if (iselectable.selected)
				{
					if (active)
					{
						return;
					}
				}
			}
			rect = new Rect((int)contents_pos.X, (int)contents_pos.Y, contents_width, contents_height);
			if (viewport != null)
			{
				rect.Offset(viewport.rect.X, viewport.rect.Y);
			}
			foreach (var p in InputManager.game_space_touches.ToArray())
			{
				if (p.State == TouchLocationState.Pressed)
				{
					pos = p.Position;
					if (viewport != null && viewport.zoom != 1f)
					{
						pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
					}
					pos = new Vector2((int)pos.X - rect.x + ox, (int)pos.Y - rect.y + oy);
					if (pos.X >= 0 && pos.Y >= 0 && pos.X <= rect.width && pos.Y <= rect.height)
					{
						if (!InputManager.sleeping(0))
						{
							select_this_window(activate);
						}
					}
				}
			}
		}
		/// <summary>
		/// Requires an open, active, selected window that does not ignore input. Ok is checked
		/// before cancel and cancel before paging, and true reports that an action ran this frame.
		/// </summary>
		internal virtual bool process_handling()
		{
			if (!is_open)
			{
				return false;
			}
			if (!active)
			{
				return false;
			}
			if (!keyboard_can_move)
			{
				return false;
			}
			if (ignore_input)
			{
				return false;
			}
			if (ok_enabled && (InputManager.trigger(player_index, Command.C)))
			{
				process_ok();
				return true;
			}
			if (cancel_enabled)
			{
				if ((InputManager.trigger(player_index, Command.B) || (cancel_with_start_button && InputManager.trigger(player_index, Command.START))))
				{
					process_cancel();
					return true;
				}
			}
			if (handle(":pagedown") && InputManager.trigger(player_index, Command.R))
			{
				process_pagedown();
				return true;
			}
			if (handle(":pageup") && InputManager.trigger(player_index, Command.L))
			{
				process_pageup();
				return true;
			}
			return false;
		}
		/// <summary>
		/// Live touches are handled in order until update_single_touch consumes one; stored presses
		/// whose id is no longer live are then dropped. Each mouse wheel notch moves the cursor one
		/// step without wrap, positive values upward.
		/// </summary>
		internal virtual void update_touch_interaction()
		{
			if (pressed_touches.Count == 0)
			{
				total_touch_scroll = 0;
			}	
			if (!InputManager.direct_mouse_touch_interaction)
			{
				return;
			}
			if (InputManager.sleeping(player_index))
			{
				return;
			}
			foreach (var touch in InputManager.game_space_touches.ToArray())
			{
				if (update_single_touch(touch))
				{
					break;
				}
			}
			for (int i = 0; i < pressed_touches.Count; i++) 
			{
				TouchLocation p_touch = pressed_touches[i];
				if (!InputManager.game_space_touches.Any(x => x.Id == p_touch.Id && x.State != TouchLocationState.Invalid))
				{
					pressed_touches_id.Remove(p_touch.Id);
					int index_to_remove = pressed_touches.FindIndex(x => x.Id == p_touch.Id);
					if (index_to_remove >= 0)
					{
						pressed_touches.RemoveAt(index_to_remove);
					}
				}
			}

			//wheel mouse
			if (InputManager.mouse_wheel != 0)
			{
				if (InputManager.mouse_wheel > 0)
				{
					for (int i = 0; i != InputManager.mouse_wheel; i++)
					{
						cursor_up(false);
					}
				}
				else
				{
					for (int i = 0; i != InputManager.mouse_wheel; i--)
					{
						cursor_down(false);
					}
				}
			}
		}
		/// <summary>
		/// Lets outside code feed one touch: its id is added so a release passes the recorded-press
		/// check, and the id list is cleared afterwards.
		/// </summary>
		public void process_single_touch(TouchLocation touch)
		{
			pressed_touches_id.Add(touch.Id);
			update_single_touch(touch);
			pressed_touches_id.Clear();
		}
		/// <summary>
		/// Invalid touches only update the list; a scrollbar drag is handled but returns false so
		/// later touches still run; special rectangles, touches outside the contents, and list
		/// touches follow. True means the touch was consumed by a special rectangle or the list.
		/// </summary>
		private bool update_single_touch(TouchLocation touch)
		{
			Vector2 touch_pos = getRelativePosition(touch.Position);

			if (touch.State == TouchLocationState.Invalid)
			{
				updateListTouch(touch, touch_pos);
				return false;
			}
			if (scrollbar_visible) 
			{
				if (scrollbar_hit(touch_pos, touch))
				{
					updateListTouch(touch, touch_pos);
					return false;
				}
			}
			if (list_special_touch_rect != null)
			{
				if (rect_list_interaction(touch_pos, touch))
				{
					return true;
				}
			}
			if (touch_ouside(touch_pos, touch))
			{
				return false;
			}
		
			updateListTouch(touch, touch_pos);
			update_list_scroll(touch);

			return true;
		}

		/// <summary>
		/// A release without a drag selects this window. During a drag, the vertical distance from
		/// the stored press is measured in item heights minus rows already scrolled: item height 24
		/// and a finger 60 px above its press gives 2 rows down; at 80 px only 3 - 2 = 1 more row
		/// scrolls.
		/// </summary>
		virtual protected void update_list_scroll(TouchLocation touch)
        {
			if (touch.State == TouchLocationState.Released && !scrolling)
			{
				if (!InputManager.sleeping(0))
				{
					select_this_window(false);
				}
			}
			else
			{		
				TouchLocation first_pos = this.pressed_touches.FirstOrDefault(x => x.Id == touch.Id);
				// FirstOrDefault returns a default TouchLocation, whose state is Invalid, when no
				// press with this id was stored.
				if (first_pos.State == TouchLocationState.Invalid)
					return;
				float releasePos = first_pos.Position.Y - touch.Position.Y;

				int total_scroll = ((int)releasePos) / this.item_height - total_touch_scroll;

				if (total_scroll > 0)
				{
					while (total_scroll > 0)
					{
						top_row_down_public(false);
						total_scroll--;
						total_touch_scroll += 1;
					}
					scrolling = true;
				}
				else if (total_scroll < 0)
				{
					while (total_scroll < 0)
					{
						top_row_up_public(false);
						total_scroll++;
						total_touch_scroll -= 1;
					}
					scrolling = true;
				}
			}
        }

		/// <summary>
		/// Converts a screen position into contents coordinates, undoing viewport zoom and adding
		/// the scroll offsets ox and oy.
		/// </summary>
		protected Vector2 getRelativePosition(Vector2 screen_position)
		{
			Vector2 pos = screen_position;
			if (viewport != null && viewport.zoom != 1f)
			{
				pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
			}
			return new Vector2((int)pos.X - (int)contents_pos.X + ox, (int)pos.Y - (int)contents_pos.Y + oy);
		}
		/// <summary>
		/// Only items on the visible page are tested: top_row 3, 2 columns, 12 per page and 20
		/// items test indexes 6 to 17. A press is stored and returns; a release needs a stored
		/// press and selects the item under it unless the drag scrolled; other states set the hover
		/// index.
		/// </summary>
		protected void updateListTouch(TouchLocation touch, Vector2 pos)
		{
			int start_index_list = top_row * col_max;
			int end_index_list = System.Math.Min(item_max, top_row * col_max + page_item_max);
			if (touch.State == TouchLocationState.Released)
			{
				if (!pressed_touches_id.Contains(touch.Id))
					return;

				if (!scrolling)
				{
					for (int i = start_index_list; i < end_index_list; i++)
					{
						if (item_rect(i)._xna_rectangle.Contains(pos))
						{
							select_by_touch(i, pos);
							break;
						}
					}
				}
				this.scrolling = false;
				pressed_touches_id.Remove(touch.Id);
				int index_to_remove = pressed_touches.FindIndex(x => x.Id == touch.Id);
				if (index_to_remove >= 0)
				{
					pressed_touches.RemoveAt(index_to_remove);
				}
			}
			else
			{
				if (touch.State == TouchLocationState.Pressed)
				{
					pressed_touches.Add(touch);
					pressed_touches_id.Add(touch.Id);
					return;
				}
				else
				{
					Vector2 newPos = pos;
					newPos.Y -= oy;
					for (int i = start_index_list; i < end_index_list; i++)
					{
						if (item_rect(i)._xna_rectangle.Contains(pos))
						{
							this._hoverIndex = i;
							return;
						}
					}
				}
			}
		}
		/// <summary>
		/// Share of all rows visible on one page; 1 or more means everything fits.
		/// </summary>
		public float relative_scrollbar_size
		{
			get
			{
				return ((float)this.page_row_max / (float)this.row_max);	
			}
		}
		/// <summary>
		/// A press counts only inside the bar strip right of contents_width and below
		/// scrollbar_start_y; later states test the stored press position, so a drag that began on
		/// the bar keeps control after leaving it. The touch Y, centred on the thumb, is divided by
		/// the free track length to give a fraction that maps to top_row.
		/// </summary>
		protected bool scrollbar_hit(Vector2 pos,TouchLocation touch)
		{
			if (touch.State == TouchLocationState.Invalid)
			{
				return false;
			}
			if (touch.State == TouchLocationState.Pressed)
			{
				float offset_x_to_scrollbar = pos.X - contents_width;
				if (this.relative_scrollbar_size >= 1.0f || offset_x_to_scrollbar > this.scrollbar_width - this.scrollbar_start_x || offset_x_to_scrollbar < 0 || pos.Y < this.scrollbar_start_y)
				{
					return false;
				}
			}
			else
			{
				Vector2 touched_position;
				if (!try_get_pressed_touch(touch.Id, out touched_position))
				{
					return false;
				}
				float offset_x_to_scrollbar = touched_position.X - contents_width;
				if (offset_x_to_scrollbar > this.scrollbar_width - this.scrollbar_start_x || offset_x_to_scrollbar < 0 || touched_position.Y < this.scrollbar_start_y)
				{
					return false;
				}
			}

			int max_row_amount = this.item_max - this.page_row_max;

			int c = current_rectangle.Height - 2 * padding + 2 - scrollbar_start_y;
			float scroll_base = c * this.relative_scrollbar_size;
			float posy = pos.Y - oy - this.scrollbar_start_y - scroll_base * 0.5f;
			// Example: track 178 and ratio 0.3 leave 178 × 0.7 = 124.6 px of free travel; a centre
			// 62 px down maps to about half of the maximum top row.
			float rel_scroll_y = posy / (float)(c * (1 - this.relative_scrollbar_size));
			int newTopRow = (int)(max_row_amount * rel_scroll_y);
			this.top_row = System.Math.Max(0, System.Math.Min(max_row_amount, newTopRow));

			// Pulls the selection back onto the page after the bar has scrolled it out of view.
			if (top_row > _index)
			{
				select(PELRILOR.Base.Mathf.Clamp(top_row, 0, item_max));
			}
			else if (_index > top_row + page_row_max)
			{
				select(PELRILOR.Base.Mathf.Clamp(top_row + page_row_max, 0, item_max));
			}

			this.update_cursor();
			return true;
		}
		/// <summary>
		/// A press inside special rectangle i is stored, a move sets hover to -i-1, and a release
		/// of a stored press sends -i-1 to select_by_touch unless input is asleep; only that
		/// release returns true.
		/// </summary>
		protected bool rect_list_interaction(Vector2 pos, TouchLocation touch) {
			for (int i = 0; i < list_special_touch_rect.Count; i++)
			{
				if (list_special_touch_rect[i].Contains(pos))
				{
					if (touch.State == TouchLocationState.Released)
					{
						if (pressed_touches_id.Contains(touch.Id))
						{
							if (!InputManager.sleeping(0))
							{
								select_by_touch(-i - 1, pos);
							}
							pressed_touches_id.Remove(touch.Id);
							int index_to_remove = pressed_touches.FindIndex(x => x.Id == touch.Id);
							if (index_to_remove >= 0)
							{
								pressed_touches.RemoveAt(index_to_remove);
							}
							return true;
						}
					}
					else if (touch.State == TouchLocationState.Pressed)
					{
						pressed_touches_id.Add(touch.Id);
						pressed_touches.Add(touch);
					}
					else
					{
						this._hoverIndex = -i - 1;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Returns true for any position outside the contents area, which stops list handling for
		/// that touch. If the press began inside, it returns false so a drag that leaves the list
		/// is still tracked. A release outside calls the cancel callback when
		/// can_close_touching_outside is set and no press was stored for that touch, then puts this
		/// player's input to sleep.
		/// </summary>
		protected bool touch_ouside(Vector2 pos, TouchLocation touch) {
			if (pos.X < 0 || pos.Y < 0 || pos.X > contents_width || pos.Y > contents_height)
			{
				Vector2 pressed_pos;
				if (!try_get_pressed_touch(touch.Id, out pressed_pos))
				{
					if (touch.State == TouchLocationState.Released && can_close_touching_outside && !pressed_touches_id.Contains(touch.Id))
					{
						call_cancel_handler();
						InputManager.sleep(player_index, 5);
					}
					return true;
				}
				if (pressed_pos.X >= 0 && pressed_pos.Y >= 0 && pressed_pos.X <= contents_width && pressed_pos.Y <= contents_height)
				{

				}
				else
				{
					if (touch.State == TouchLocationState.Released && can_close_touching_outside)
					{
						if (pressed_touches_id.Contains(touch.Id))
						{
							pressed_touches_id.Remove(touch.Id);
							int index_to_remove = pressed_touches.FindIndex(x => x.Id == touch.Id);
							if (index_to_remove >= 0)
							{
								pressed_touches.RemoveAt(index_to_remove);
							}
						}
						else {
							call_cancel_handler();
							InputManager.sleep(player_index, 5);
						}
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Looks up the stored press for an id and returns its position in contents coordinates;
		/// false when none was stored.
		/// </summary>
		private bool try_get_pressed_touch(int id, out Vector2 pressed_pos)
        {
			pressed_pos = Vector2.Zero;
			TouchLocation pressed_position = pressed_touches.FirstOrDefault(x => x.Id == id);
			if (pressed_position.State == TouchLocationState.Invalid)
			{
				return false;
			}
			pressed_pos = getRelativePosition(pressed_position.Position);
			return true;
		}

		/// <summary>
		/// Confirm and cancel are available only while matching callbacks are registered.
		/// </summary>
		internal virtual bool ok_enabled
		{
			get
			{
				return handle(":ok");
			}
		}
		internal virtual bool cancel_enabled
		{
			get
			{
				return handle(":cancel");
			}
		}
		/// <summary>
		/// A disabled item plays the buzzer unless running in the editor. Otherwise the window is
		/// deactivated before the callback, so a callback that activates this or another window is
		/// not undone afterwards; input then sleeps briefly unless turbo was started by touch.
		/// </summary>
		internal virtual void process_ok()
		{
			if (current_item_enabled)
			{
				InputManager.update();
				if (deactivate_when_handling)
				{
					deactivate();
				}
				call_ok_handler();
				if (!InputManager.turbo_activated_by_touch)
				{
					InputManager.sleep(player_index, 1);
				}
				Sound.play_ok();
			}
			else
			{
				if (!ApplicationSettings.is_editor)
				{
					Sound.play_buzzer();
				}
			}
		}
		internal virtual void call_ok_handler()
		{
			call_handler(":ok");
		}
		/// <summary>
		/// Always deactivates before the cancel callback, so the callback decides which window
		/// becomes active.
		/// </summary>
		internal virtual void process_cancel()
		{
			Sound.play_cancel();
			InputManager.update();
			deactivate();
			call_cancel_handler();
		}
		internal virtual void call_cancel_handler()
		{
			call_handler(":cancel");
		}
		/// <summary>
		/// Page actions play the cursor sound, deactivate the window and pass control to the page
		/// callback.
		/// </summary>
		internal virtual void process_pageup()
		{
			Sound.play_cursor(player_index);
			InputManager.update();
			deactivate();
			call_handler(":pageup");
		}
		internal virtual void process_pagedown()
		{
			Sound.play_cursor(player_index);
			InputManager.update();
			deactivate();
			call_handler(":pagedown");
		}
		/// <summary>
		/// With cursor_all the cursor spans every visible row from the top. With no selection it is
		/// emptied. Otherwise the list scrolls to the item, the rectangle is narrowed by 2 px
		/// (scrollbar shown) or 4 px when rows overflow the page, then inflated by 2 and 3.
		/// </summary>
		internal virtual void update_cursor()
		{
			if (cursor_all)
			{
				cursor_rect.set(0, 0, contents.width, System.Math.Min(page_row_max, row_max) * (item_height + spacing_vertical));
				top_row = 0;
				return;
			}
			if (_index < 0)
			{
				cursor_rect.empty();
				return;
			}
			ensure_cursor_visible();
			Rect current_item_rect = item_rect(_index);
			if (page_row_max < row_max)
			{
				if (scrollbar_visible)
				{
					current_item_rect.width -= 2;
				}
				else
				{
					current_item_rect.width -= 4;
				}
				
			}
			cursor_rect.set(current_item_rect);
			cursor_rect.inflate(2, 3);
		}
		/// <summary>
		/// Scrolls as little as possible: row 9 with top_row 0 and 6 rows per page sets bottom_row
		/// to 9, so top_row becomes 4. A list with fewer items than page rows always starts at row
		/// 0.
		/// </summary>
		internal virtual void ensure_cursor_visible()
		{
			if (row < top_row)
			{
				top_row = row;
			}
			if (row > bottom_row)
			{
				bottom_row = row;
			}
			if (item_max < page_row_max)
			{
				if (top_row > 0)
				{
					top_row = 0;
				}
			}
		}
		/// <summary>
		/// The help window is only written while this window is active and a help window is
		/// attached.
		/// </summary>
		internal virtual void call_update_help()
		{
			if ((active) && (_help_window != null))
			{
				update_help();
			}
		}
		/// <summary>
		/// Clears the help text; derived windows write their own text.
		/// </summary>
		internal virtual void update_help()
		{
			_help_window.clear();
		}
		public virtual bool current_item_enabled
		{
			get
			{
				return true;
			}
		}
		public void draw_all_items()
		{
			int bottom = item_max;
			for (int i = 0; i < bottom; i++)
			{
				draw_item(i);
			}
		}
		internal virtual void draw_item(int index)
		{
		}
		public void clear_item(int index)
		{
			contents.clear_rect(item_rect(index));
		}
		/// <summary>
		/// Negative indexes, such as -1 for no selection, are skipped.
		/// </summary>
		public void redraw_item(int index)
		{
			if (index >= 0)
			{
				clear_item(index);
			}
			if (index >= 0)
			{
				draw_item(index);
			}
		}
		public void redraw_current_item()
		{
			redraw_item(_index);
		}
		/// <summary>
		/// Contents are recreated only when the needed height changed, otherwise cleared, then
		/// every item is redrawn and the scrollbar updated.
		/// </summary>
		public override void refresh()
		{
			base.refresh();
			if (contents_height != contents.height)
			{
				create_contents();
			}
			else
			{
				contents.clear(true);
			}
			draw_all_items();
			update_scrollbar();
		}
		virtual public Game_BaseItem item
		{
			get
			{
				return _item;
			}
		}
		virtual public Game_Actor actor
		{
			get
			{
				return null;
			}
			set
			{

			}
		}
		/// <summary>
		/// True when this window is the selected one; it gates directional input and
		/// process_handling.
		/// </summary>
		public bool keyboard_can_move
		{
			get
			{
				return (this == null) || (this as ISelectable).selected;
			} 
		}
		protected Game_BaseItem _item;
		/// <summary>
		/// Ignored while disposed or closing; otherwise optionally activates the window, then makes
		/// it the selected window for this player.
		/// </summary>
		protected void select_this_window(bool activate)
		{
			if (disposed || _closing)
			{
				return;
			}
			if (activate)
			{
				active = true;
			}
			PELRILOR.Windows.WindowManager.Select(player_index, this);
		}
		/// <summary>
		/// The cursor rectangle moved to the contents position, for navigation between windows.
		/// </summary>
		override public Rectangle MovementSelectionRect()
		{
			Rectangle rect = (Rectangle)cursor_rect;
			rect.Offset((int)contents_pos.X, (int)contents_pos.Y);
			return rect;
		}
		public virtual void select_last()
		{
		}

		public void process_cancel_from_scene()
		{
			this.process_cancel();
		}

		/// <summary>
		/// Logs a warning when the window is not active, but confirms anyway.
		/// </summary>
		public void process_ok_from_scene()
		{
            if (!this.active) {
				MyDebug.LogMessage($"Warning: window of type {this.GetType()} was confirmed from scene when not active");
			}
			this.process_ok();
		}

		/// <summary>
		/// The item rectangle shifted by the window position plus padding.
		/// </summary>
		public Rect get_item_rect(int index)
		{
			Rect rect = item_rect(index);
			rect.Offset(x + padding, y + padding);
			return rect;
		}

	}

}
