/*
 * Holds a list of named commands, each with a symbol used as a handler key, an enabled flag and an
 * optional extra value, and shows them as selectable rows whose count is the list's length. Rows
 * come either from a subclass's make_command_list, which initialize(x, y) and every refresh call,
 * or from an explicit array passed to the other initialize overloads. Confirming a row looks up a
 * handler by the row's symbol, then by ":ok". Window_Command_Movable maps a cursor-navigation
 * interface onto the inherited cursor methods, and WindowCommand is the per-row record.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using System;
using System.Linq;

namespace PELRILOR.Windows
{
	public class Window_Command : Window_Selectable
	{
		protected RList<WindowCommand> list;
		private bool formatting_enabled;
		public const int distance_border = 4;

		internal override int item_height => _item_height;
		private int _item_height = 24;

		internal Window_Command() { }

		internal Window_Command(int x, int y) => initialize(x, y);

		public Window_Command(int x, int y, int width, int height, WindowCommand[] commands, int player_index, Viewport viewport = null, bool formatting_enabled = false)
		{
			this.formatting_enabled = formatting_enabled;
			this.viewport = viewport;
			initialize(x, y, width, height, commands, player_index);
		}

		/// <summary>
		/// Order matters here. Big-button sizing runs before the list exists, so it gets a fixed
		/// limit of 64 rows. The subclass hook then builds the list, and item height is shrunk to
		/// fit before window_height is read for the size.
		/// </summary>
		public void initialize(int x, int y)
		{
			initialize_big_buttons(64);
			clear_command_list();
			make_command_list();
			optimize_item_height();
			this.initialize(x, y, window_width, window_height);
			refresh();
			select(0);
			activate(true);
		}

		protected virtual int window_max_height => GraphicSettings.render_height;

		/// <summary>
		/// Only ever lowers the item height. Example: with a 360-pixel limit and zoom 1 the budget
		/// is 352. If the fitted height for 20 lines is larger and the standard padding were 12,
		/// each row gets (352 - 24) / 20 = 16 pixels (truncated from 16.4) minus the vertical
		/// spacing.
		/// </summary>
		protected virtual void optimize_item_height()
		{
			var render_height = (float)window_max_height;
			if (viewport != null)
			{
				// A viewport zoom of 2 halves the height available.
				render_height /= viewport.zoom;
			}
			render_height -= 8;
			if (fitting_height(visible_line_number) > render_height)
			{
				_item_height = (int)((render_height - standard_padding * 2) / visible_line_number) - spacing_vertical;
			}
		}

		/// <summary>
		/// Unlike initialize(x, y), this calls base.refresh so the commands just added are kept;
		/// this class's refresh would clear them and rebuild from make_command_list. Item height is
		/// not re-fitted here.
		/// </summary>
		public void initialize(int x, int y, WindowCommand[] commands)
		{
			initialize_big_buttons(commands.Length);
			clear_command_list();
			foreach (var item in commands)
			{
				add_command(item);
			}

			this.initialize(x, y, window_width, window_height);
			create_contents();
			base.refresh();
			select(0);
			activate(true);
		}

		/// <summary>
		/// Same flow as the array overload, but the size and owning player are given explicitly
		/// instead of taken from window_width and window_height.
		/// </summary>
		public void initialize(int x, int y, int width, int height, WindowCommand[] commands, int player_index)
		{
			this.player_index = player_index;
			initialize_big_buttons(commands.Length);
			clear_command_list();
			foreach (var item in commands)
			{
				add_command(item);
			}

			this.initialize(x, y, width, height);
			create_contents();
			base.refresh();
			select(0);
			activate(true);
		}

		/// <summary>
		/// Touch-friendly layouts size rows from the row count: 4096 / rows minus spacing, capped
		/// at big_buttons_height, so 64 rows give 64 minus spacing. Max(row_limit, 1) keeps an
		/// empty command array from dividing by zero. Otherwise rows use the normal line height.
		/// </summary>
		protected virtual void initialize_big_buttons(int row_limit)
		{
			big_buttons = InputManager.touch_friendly_ui;
			if (big_buttons)
			{
				_item_height = System.Math.Min(4096 / System.Math.Max(row_limit, 1) - spacing_vertical, big_buttons_height);
				return;
			}
			_item_height = line_height;
		}

		internal virtual int window_width => 160;

		internal virtual int window_height => fitting_height(visible_line_number);

		internal virtual int visible_line_number => item_max;

		internal override int item_max
		{
			get
			{
				if (list == null) return 0;
				return list.Count;
			}
		}

		public void clear_command_list() => list = new RList<WindowCommand>();

		internal virtual void make_command_list() { }

		public void add_command(WindowCommand command)
		{
			if (list == null)
			{
				list = new RList<WindowCommand>();
			}
			list.push(command);
		}

		public void add_command(string name, string symbol) => add_command(name, symbol, true, null);

		public void add_command(string name, string symbol, bool enabled) => add_command(name, symbol, enabled, null);

		public void add_command(string name, string symbol, bool enabled, object ext)
		{
			if (list == null)
			{
				list = new RList<WindowCommand>();
			}
			list.push(new WindowCommand(name, symbol, enabled, ext));
		}

		public void add_command_icon(Rpg.Term term, string symbol, bool enabled, object ext = null)
		{
			if (big_buttons)
			{
				formatting_enabled = true;
				add_command(term.ToStringEx(false), symbol, enabled, ext);
				return;
			}
			add_command(term.name.ToString(), symbol, enabled, ext);
		}

		internal string command_name(int index) => list[index].name;

		internal bool command_enabled(int index) => list[index].enabled;

		/// <summary>
		/// A negative index means nothing is selected, and the accessors below then return null, or
		/// false for the enabled check.
		/// </summary>
		internal WindowCommand current_data => index < 0 ? null : list[index];

		public override bool current_item_enabled => current_data == null ? false : current_data.enabled;

		public string current_symbol => current_data == null ? null : current_data.symbol;

		public object current_ext => current_data == null ? null : current_data.ext;

		/// <summary>
		/// Scans every row, so when several share a symbol the last one ends up selected; with no
		/// match the selection is left as it was.
		/// </summary>
		public void select_symbol(string symbol)
		{
			list.Each_index(i =>
			{
				if (list[i].symbol == symbol)
				{
					select(i);
				}
			});
		}

		/// <summary>
		/// Each row's ext is unboxed to int, so every row must carry a boxed int here, or the cast
		/// throws. The last matching row wins, as in select_symbol.
		/// </summary>
		public void select_ext(int ext)
		{
			list.Each_index(i =>
			{
				if ((int)list[i].ext == ext)
				{
					select(i);
				}
			});
		}

		/// <summary>
		/// change_color receives the row's enabled flag so disabled rows draw differently.
		/// formatting_enabled switches to the escape-code-aware drawer, which add_command_icon
		/// turns on for touch layouts.
		/// </summary>
		internal override void draw_item(int index)
		{
			change_color(normal_color, command_enabled(index));
			var rect = item_rect_for_text(index);
			if (formatting_enabled)
			{
				draw_text_ex(rect.x, rect.y, command_name(index), rect.width, rect.height, alignment, false);
			}
			else
			{
				draw_text(rect, command_name(index), alignment);
			}
			// Tall rows get a one-pixel divider just above each row except the top visible one,
			// inset 4 pixels on each side.
			if (item_height > 32 && index != top_row)
			{
				rect.y -= 1;
				rect.height = 1;
				rect.x += 4;
				rect.width -= 8;
				Graphics.fill_rect(contents, rect, get_ui_color(2), 0);
			}
		}

		internal virtual int alignment => 0;

		internal override bool ok_enabled => true;

		/// <summary>
		/// Falls back in order: first a handler for the row's symbol, then a generic ":ok" handler.
		/// With neither, the window is reactivated so it keeps taking input.
		/// </summary>
		internal override void call_ok_handler()
		{
			if (handle(current_symbol))
			{
				call_handler(current_symbol);
			}
			else if (handle(":ok"))
			{
				base.call_ok_handler();
			}
			else
			{
				activate(true);
			}
		}

		/// <summary>
		/// Rebuilds the list from make_command_list before redrawing, so rows added directly rather
		/// than by that hook do not survive this call.
		/// </summary>
		public override void refresh()
		{
			clear_command_list();
			make_command_list();
			create_contents();
			base.refresh();
		}

		/// <summary>
		/// Renames rows by position. Extra strings are ignored, and rows beyond the array keep
		/// their names. It redraws through base.refresh so the list is not rebuilt.
		/// </summary>
		public void set_command_text(string[] v)
		{
			foreach (var index in Enumerable.Range(0, list.Count))
			{
				if (index < v.Length)
				{
					list[index].name = v[index];
				}
			}
			base.refresh();
		}

		public bool has_command(string symbol) => list.Any(x => x.symbol == symbol);

		/// <summary>
		/// Requires viewport to be set. The screen rectangle is mapped into this viewport's
		/// coordinates, and the window is then pushed back inside with a 4-pixel margin. Example: a
		/// screen right edge of 640 and a window right edge of 650 move x left by 650 - 640 + 4 =
		/// 14. The left and top checks run last, so a window too big for the screen ends up pinned
		/// at the top-left margin.
		/// </summary>
		public void fix_position_if_outside()
		{
			var v_rect = new Rect(0, 0, GraphicSettings.render_width, GraphicSettings.render_height);
			v_rect.transform(viewport.inverse_draw_transform);

			if (!v_rect._xna_rectangle.Contains(rectangle))
			{
				if (v_rect.right - distance_border < rectangle.Right)
				{
					x = x - (rectangle.Right - v_rect.right + 4);
				}
				if (v_rect.bottom - distance_border < rectangle.Bottom)
				{
					y = y - (rectangle.Bottom - v_rect.bottom + 4);
				}
				if (v_rect.x + distance_border > rectangle.X)
				{
					x = v_rect.x + 4;
				}
				if (v_rect.y + distance_border > rectangle.Y)
				{
					y = v_rect.y + 4;
				}
			}
		}
	}

	/// <summary>
	/// Adapts the navigation interface to the inherited cursor methods. shift_down is ignored, and
	/// home, end and direction-based selection do nothing.
	/// </summary>
	public class Window_Command_Movable : Window_Command, Input.IMovableCursor
	{
		public void cursor_down(Boolean wrap, Boolean shift_down)
		{
			cursor_down(wrap);
		}

		public void cursor_end(Boolean shift_down)
		{
		}

		public void cursor_home(Boolean shift_down)
		{
		}

		public void cursor_left(Boolean wrap, Boolean shift_down)
		{
			cursor_left(wrap);
		}

		public bool cursor_pagedown(Boolean shift_down)
		{
			return cursor_pagedown();
		}

		public bool cursor_pageup(Boolean shift_down)
		{
			return cursor_pageup();
		}

		public void cursor_right(Boolean wrap, Boolean shift_down)
		{
			cursor_right(wrap);
		}

		public void cursor_up(Boolean wrap, Boolean shift_down)
		{
			cursor_up(wrap);
		}

		/// <summary>
		/// Returns false without acting when OK is disabled, and true after processing it.
		/// </summary>
		public bool on_accept_pressed()
		{
			if (!ok_enabled) return false;
			this.process_ok();
			return true;
		}

		public bool on_cancel_pressed()
		{
			if (!cancel_enabled) return false;
			this.process_cancel();
			return true;
		}

		public void process_selection_from(Vector2 center, Vector2 direction, float delta)
		{
		}

		/// <summary>
		/// reverse moves one row up and otherwise one row down, wrapping at either end.
		/// </summary>
		public void tab_pressed(Boolean reverse)
		{
			if (reverse)
			{
				cursor_up(true);
			}
			else
			{
				cursor_down(true);
			}
		}
	}

	/// <summary>
	/// One row: name is the shown text, symbol is the key that call_ok_handler and select_symbol
	/// match on, and ext is extra data read back through current_ext or select_ext.
	/// </summary>
	public class WindowCommand
	{
		public string name;
		public string symbol;
		public bool enabled;
		public object ext;

		public WindowCommand(string name, string symbol, bool enabled = true, object ext = null)
		{
			this.name = name;
			this.symbol = symbol;
			this.enabled = enabled;
			this.ext = ext;
		}
	}
}
