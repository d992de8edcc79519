/*
 * Provides a container control with an optional title label and a bordered background, drawn from
 * a named system graphic or from the window's panel texture. Draw repositions the label,
 * invalidates every child, clears its area and paints the background, and then the base class
 * draws the children. When a label exists it is the first child. The clear override keeps it, and
 * the distribute overrides skip it and lay the other children out below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PELRILOR.Windows
{
	public class Control_Panel : Control_Filler
	{
		protected Control_Label label;
		/// <summary>
		/// Both properties subtract twice lx, for the height as well as the width.
		/// </summary>
		public int width_with_spacing { get { return this.width - 2 * this.lx; } }
		public int height_with_spacing { get { return this.height - 2 * this.lx; } }

		/// <summary>
		/// When the panel moves to a different window, the background color resets to transparent
		/// unless SetBackground has supplied a graphic name. Assigning the same window does
		/// nothing.
		/// </summary>
		public override Window_DB_Base window
		{
			get
			{
				return base.window;
			}
			set
			{
				if (base.window == value) return;

				base.window = value;
				if (this.bg_override == null)
				{
					Microsoft.Xna.Framework.Color color = Microsoft.Xna.Framework.Color.Transparent;
					this.back_color = new PELRILOR.Base.Color(color);
				}
			}
		}
		public string label_text { get { return label.text; } }
		protected bool draw_background = true;
		/// <summary>
		/// These are the source size and the region of the background graphic used for the bordered
		/// draw. SetBackground replaces both.
		/// </summary>
		private int bg_source_size = 32;
		protected Rect Panel_Source_Rect = new Rect(0, 0, 32, 32);
		private string bg_override;

		/// <summary>
		/// A null name creates no label, so every child then takes part in layout.
		/// </summary>
		public Control_Panel(string name, Rect size)
		{
			this.inner_offset = 2;
			base.set_size((Microsoft.Xna.Framework.Rectangle)size);
			if (name != null)
			{
				this.label = new Control_Label(name);
				this.Reposition();
				this.add_child(label);
			}
		}

		/// <summary>
		/// The label is removed from the list before the base clear, so clearing disposes the other
		/// children but keeps the title. A list passed in by the caller is modified in place.
		/// </summary>
		internal override void clear(List<TreeNode> elements_to_clear = null)
		{
			if (elements_to_clear == null)
			{
				elements_to_clear = this.children.ToList();
			}
			elements_to_clear.Remove(this.label);
			base.clear(elements_to_clear);
		}

		/// <summary>
		/// The label is placed at (2, 2) and is one line tall. A panel height of 0 gives it a fixed
		/// width of 256; otherwise it spans the panel width minus 12.
		/// </summary>
		public void Reposition()
		{
			if (this.label == null) return;
			this.label.x = 2;
			this.label.y = 2;
			this.label.height = this.line_height;
			if (this.height == 0)
			{
				this.label.width = 256;
				return;
			}
			this.label.width = this.width - 12;
		}
		/// <summary>
		/// A non-null background name switches Draw from the window's panel texture to
		/// GraphicCache.system. A null name switches it back.
		/// </summary>
		public void SetBackground(string background_bitmap_name, int source_size, Rect source_of_background_in_bitmap_file, PELRILOR.Base.Color back_color)
		{
			this.bg_override = background_bitmap_name;
			this.bg_source_size = source_size;
			this.Panel_Source_Rect = source_of_background_in_bitmap_file;
			this.back_color = back_color;
			this.Invalidate(false);
		}
		internal override void Draw(Rect parent_rect_globals)
		{
			// The label is repositioned on each Draw, so size changes made since the last draw
			// apply to it before the children redraw.
			this.Reposition();
			// Every child is invalidated because the clear_rect call below wipes the area the
			// children occupy.
			foreach (Control child in this.children)
			{
				child.Invalidate(false);
			}
			window.contents.clear_rect(parent_rect_globals);
			if (this.draw_background)
			{
				// Non-premultiplied blending is set only around the background draw and reset to
				// null afterwards, before the children draw.
				Graphics.overrideBlend = BlendState.NonPremultiplied;

                if (this.bg_override != null)
                {
                    // The last two arguments are a third of the source region's width and height,
                    // which is 10 and 10 for the default 32x32 region. The panel texture path
                    // passes zeros.
                    window.contents.draw_with_border(
						this.bg_source_size, 
						Panel_Source_Rect, 
						back_color, 
						parent_rect_globals,
						GraphicCache.system(this.bg_override, GraphicSettings.ui_recolor),
                        Panel_Source_Rect.width/3, 
						Panel_Source_Rect.height/3);
				}
                else
                {
                    window.contents.draw_with_border(
                        bg_source_size,
                        Panel_Source_Rect,
                        back_color,
                        parent_rect_globals,
                        window.get_panel_tex(),
                        0, 0);
				}
				Graphics.overrideBlend = null;
            }
            base.Draw(parent_rect_globals);
		}

		internal override void distribute_vertically(
			int columns = 1,
			bool sort_vertically = false,
			IEnumerable<Control> childs_to_distribute = null,
			Rect rect = null,
			IEnumerable<int> weights = null)
		{
			// Without an explicit list, the label is left out by skipping the first child.
			if(childs_to_distribute==null)
			{
				if (label != null)
				{
					childs_to_distribute = this.children.Skip(1).Cast<Control>();
				}
				else
				{
					childs_to_distribute = this.children.Cast<Control>();
				}
			}

			// Rows round up, so 7 children in 3 columns give ceil(7 / 3) = 3 rows.
			int rows = (int)Math.Ceiling(childs_to_distribute.Count() / (float)columns);
			this.distribute(rows, columns, sort_vertically, childs_to_distribute, rect, weights);
		}

		internal override void distribute_horizontal(
			int rows = 1, 
			IEnumerable<Control> childs_to_distribute = null, 
			Rect rect = null, 
			IEnumerable<int> weights = null)
		{
			if (childs_to_distribute == null)
			{
				if (label != null)
				{
					childs_to_distribute = this.children.Skip(1).Cast<Control>();
				}
				else
				{
					childs_to_distribute = this.children.Cast<Control>();
				}
			}
			// Columns round up the same way, so 7 children in 2 rows give 4 columns.
			int columns = (int)Math.Ceiling(childs_to_distribute.Count() / (float)rows);
			this.distribute(rows, columns, false, childs_to_distribute, rect, weights);
		}

		internal override void distribute(
			int rows, 
			int columns, 
			bool vertical_ordering, 
			IEnumerable<Control> childs_to_distribute = null, 
			Rect rect = null,
			IEnumerable<int> weights = null)
		{
			if (childs_to_distribute == null)
			{
				if (label != null)
				{
					childs_to_distribute = this.children.Skip(1).Cast<Control>();
				}
				else
				{
					childs_to_distribute = this.children.Cast<Control>();
				}
			}

			// With a label and no rect, layout uses the area below the label, inset by 1 pixel.
			// For a 100x80 panel whose label bottom is 18, that area is (1, 19, 98, 60).
			if (rect == null)
			{
				if (label != null)
				{
					rect = new Rect(
						1,
						label.bottom + 1,
						width - 2,
						height - label.bottom - 2);
				}
			}
			base.distribute(rows, columns, vertical_ordering, childs_to_distribute, rect, null);
		}
	}
}
