/*
 * Base for item grid windows that draw each slot as an icon inside a Control_SpriteGrid.
 * setup_grid sizes the grid cells and connects its draw and double-click events back to this
 * window. The actor_id setter loads the actor and calls on_major_change, which redraws the grid.
 * Coordinate helpers convert between screen positions and grid cells.
 */
using System;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;

namespace PELRILOR.Windows
{
	public abstract class Window_InventoryGrid_Base : Window_DB_Base
	{
		protected const int invalid_slot_icon_id = 0;
		protected const int empty_slot_icon_id = 1715;
		protected Game_Actor actor;
		int _actor_id;
		public Control_SpriteGrid grid;
		public Func<Game_BaseItem, bool, bool> item_enabled;
		public abstract void accept();
		public int actor_id
		{
			get { return _actor_id; }
			set
			{
				// Setting the same id again does nothing, so no actor lookup or redraw happens.
				if (_actor_id == value)
				{
					return;
				}
				_actor_id = value;
				actor = GameLogic.actors[_actor_id];
				on_major_change();
			}
		}
		
		public int selected_index
		{
			get
			{
				return grid?.index ?? -1;
			}
		}
		public static int cell_spacing = 4;
		public static int xtra_spacing = 2;
		public Window_InventoryGrid_Base() : base() { }

		public void initialize(int x, int y, int width, int height)
		{
			// Only base initialization sees the larger lx of xtra_spacing + cell_spacing (6 by
			// default). The value is restored afterwards.
			var save = lx;
			lx = xtra_spacing + cell_spacing;
			base.initialize(x, y, width, height);
			lx = save;
		}
		public void positionate_sprite_price_item(Sprite sprite_price_item)
		{
			// Places the price sprite 16 pixels left of the selected cell and 54 pixels below its
			// top.
			sprite_price_item.x = x + grid.selection_rect.x - 32 / 2;
			sprite_price_item.y = y + grid.selection_rect.y + 54;
		}
		protected override void make_controls_list(object ext)
		{
		}

		public event Action action_via_mouse_or_touch;
		public void accept_with_mouse_or_touch() 
		{
			action_via_mouse_or_touch?.Invoke();
		}
		internal virtual void setup_grid(Control_SpriteGrid grid = null, int grid_width = 0)
		{
			if (grid == null)
			{
				grid = this.grid;
			}
			if (grid_width <= 0)
			{
				grid_width = contents.width;
			}
			// Cells are cell_size_spacing (52 by default) both ways. Grid drawing is wrapped by
			// begin_draw and end_draw, and a double click acts like a mouse or touch accept.
			grid.width = grid_width;
			grid.height = contents.height;
			grid.item_width = cell_size_spacing;
			grid.item_height = cell_size_spacing;
			grid.begin_draw_method += begin_draw;
			grid.end_draw_method += end_draw;
			grid.double_click += accept_with_mouse_or_touch;
			grid.use_cursor = true;
			grid.invalidate_on_select = false;
		}

		internal bool internal_item_enabled(Game_BaseItem gameitem, bool is_shop)
		{
			// With no filter set, every item counts as enabled.
			if (item_enabled == null || item_enabled(gameitem, is_shop))
			{
				return true;
			}
			return false;
		}
		protected static int cell_size
		{
			get
			{
				return 48;
			}
		}
		protected static int cell_size_spacing => 48 + cell_spacing;
		protected virtual void begin_draw()
		{
			// Drawing inside the grid is scaled by 2 on x and y between begin_draw and end_draw.
			Matrix transform = Matrix.Identity;
			transform.M11 = 2.0f;
			transform.M22 = 2.0f;
			Graphics.prepare_draw_over(nameof(begin_draw), contents, false, true, transform);
		}
		protected void end_draw()
		{
			Graphics.end_draw_over();
		}
		public void center_at_index(Window window, int index)
		{
			Rect index_rect = grid.item_rect(index);
			// Centres the given window horizontally under the cell and puts it just below the
			// cell's bottom edge.
			window.x = x + index_rect.x + (index_rect.width - window.width) / 2 + standard_padding;
			window.y = y + index_rect.y + standard_padding + index_rect.height;
		}
		public virtual void on_major_change()
		{
			grid?.Invalidate(false);
			if (selected)
			{
				grid?.select_filtered_index(selected_index);
			}
		}
		protected void draw_slot(Rect rect, Game_BaseItem equip, int count, int x, int y, bool is_shop = false)
		{
			draw_item_icon(equip, x, y, internal_item_enabled(equip, is_shop));
			// Counts of 1 or less draw only the icon. Larger counts add an "x" label drawn at half
			// font scale, and the scale is put back afterwards.
			if (count <= 1)
			{
				return;
			}
			float original_scale = contents.font.render_scale;
			contents.font.render_scale *= 0.5f;
			draw_text(x, rect.bottom / 2 - 10, 24, 12, $"x{count}", 2);
			contents.font.render_scale = original_scale;
		}
		public Vector2 get_global_cell_center_coords(int index)
		{
			float coords_x = frame.x + x;
			float coords_y = frame.y + y;
			Rect item_rect = grid.item_rect(index);
			coords_x += item_rect.x;
			coords_y += item_rect.y;
			return new Vector2(coords_x, coords_y);
		}
		public int get_index_from_coords(Vector2 coords)
		{
			//check window
			Point local_coords = new Point(
			(int)(coords.X - contents_pos.X + ox - frame.x - grid.x),
			(int)(coords.Y - contents_pos.Y + oy - frame.y - grid.y));
			// Positions outside the grid, after subtracting the contents position, frame and grid
			// offset and adding the scroll, give -1 before any cell lookup.
			if (local_coords.X >= grid.width || local_coords.Y >= grid.height
			|| local_coords.X < 0 || local_coords.Y < 0)
			{
				return -1;
			}
			int grid_ind = grid.index_from_position(local_coords);
			// A cell that the grid's check_valid rejects also gives -1.
			if (grid.check_valid != null && !grid.check_valid(grid_ind))
			{
				return -1;
			}
			return grid_ind;
		}


		public void update_selection_rect()
		{
			grid.update_cursor_rect_after_selection_change(true);
		}
		public void select_index(int index)
		{
			grid.select_filtered_index(index);
		}
	}
	
}
