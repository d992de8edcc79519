/*
 * Keeps a top_row scroll offset for row-based controls and draws a vertical scrollbar when not all
 * rows fit. The mouse wheel scrolls rows in update, and clicks or touch drags on the right-hand
 * strip scroll them through scrollbar_hit. Derived controls read top_row to choose which rows they
 * draw. Both wheel and strip clamp top_row to the range from min_row to row_max - page_row_max.
 */
using PELRILOR.Base;
using PELRILOR.Input;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using System;
using System.Linq;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework.Input.Touch;

namespace PELRILOR.Windows
{
    public class Control_Scroll : Control_Selectable
    {
        protected int top_row;

        private int _min_row = 0;
        protected int row_max = 10;

        protected int item_max = 10;
        protected int col_max = 1;

        protected int scrollbar_width = 16;
        
        public Control_Scroll()
        {
            selectable = true;
            hover += Control_ListBox_hover;
        }

        /// <summary>
        /// At least 1, even when the control is shorter than one row.
        /// </summary>
        public virtual int page_row_max => Math.Max(1, height / line_height);

        public override int height
        {
            get => base.height;
            set
            {
                base.height = value;
            }
        }

        public int page_item_max => page_row_max * col_max;

        internal virtual int min_row
        {
            get => _min_row;
            set
            {
                _min_row = value;
            }
        }

        public float active_row_count => row_max - _min_row;
        /// <summary>
        /// Fraction of the rows shown on one page; 1 or more means every row fits and no scrollbar
        /// is shown.
        /// </summary>
        public float relative_scrollbar_size => page_row_max / active_row_count;

        /// <summary>
        /// Scrolls only during touch drags with direct touch interaction; other hovers are ignored.
        /// </summary>
        bool Control_ListBox_hover(Microsoft.Xna.Framework.Point pos, bool pressed)
        {
            if(!InputManager.direct_mouse_touch_interaction ||
                !InputManager.game_space_touches.Any(t => t.State == TouchLocationState.Moved))
            {
                return true;
            }
            this.scrollbar_hit(pos);
            return true;
        }

        /// <summary>
        /// Maps a Y position on the strip to top_row so that the thumb centre follows the pointer.
        /// With height 200 and 10 of 40 rows visible, size is 0.25 and the thumb is 50 pixels;
        /// pos.Y 100 gives (100 - 25) / 150 = 0.5 and top_row 30 * 0.5 = 15. Returns false when
        /// there is no scrollbar or X lies left of the strip.
        /// </summary>
        protected bool scrollbar_hit(Microsoft.Xna.Framework.Point pos)
        {
            if (relative_scrollbar_size >= 1f || global_window_rect?.width - pos.X > scrollbar_width) return false;

            int relative_max_row = row_max - page_row_max;
            float relative_window_size = (float)height*relative_scrollbar_size;
            float relative_cursor_pos = (pos.Y - relative_window_size / 2) / (height * (1f - relative_scrollbar_size));
            int absolute_cursor_pos = (int)(relative_max_row * relative_cursor_pos);
            int last_top_row = top_row;
            top_row = System.Math.Max(_min_row, System.Math.Min(relative_max_row, absolute_cursor_pos));
            if (last_top_row != top_row) Invalidate();
            return true;
        }

        public override void update()
        {
            if (window.selected && InputManager.mouse_wheel != 0 && this.page_row_max > 1 && selected)
            {
                float relative_max_row = row_max - page_row_max;
                // Subtracts the wheel value from top_row, clamped to the scroll range.
                int absolute_cursor_pos = (int)(System.Math.Max(this.min_row, System.Math.Min(relative_max_row, top_row - InputManager.mouse_wheel)));
                if (absolute_cursor_pos != top_row)
                {
                    top_row = absolute_cursor_pos;
                    Invalidate();
                }
            }
            
            base.update();
        }

        protected bool scrollbar_visible => this.relative_scrollbar_size < 1f;
        protected int oy => top_row * line_height;
        internal override void Draw(Rect parent_rect_globals)
        {
            base.Draw(parent_rect_globals);

            if (scrollbar_visible)
            {
                // Widens the stored rectangle by the strip width before drawing the track along
                // its right edge.
                global_window_rect.width += this.scrollbar_width;
                //Draw scrollbar:
                window.contents.fill_rect(new Rect(global_window_rect.right - scrollbar_width,
                    global_window_rect.y,
                    scrollbar_width,
                    global_window_rect.height),
                    new Color(96f, 96f, 96f, 96f));

                // Thumb height and offset scale with the visible and scrolled rows: height 200, 10
                // of 40 rows and top_row 15 give a 50-pixel thumb 75 pixels down, capped so it
                // stays on the track.
                int relative_window_size = (int)(global_window_rect.height * page_row_max / active_row_count);
                int relative_cursor_pos = Math.Min(global_window_rect.height - relative_window_size, (int)(global_window_rect.height * (top_row - min_row) / active_row_count));

                window.contents.fill_rect(new Rect(global_window_rect.right - scrollbar_width, global_window_rect.y + relative_cursor_pos, scrollbar_width, relative_window_size),
                    new Color(96f, 96f, 96f, 96f));
            }
        }
    }
}
