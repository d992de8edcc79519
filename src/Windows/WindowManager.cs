/*
 * Keeps each player's selected window and a queue of pending window placements. Select and
 * Unselect move the selected flag between windows held in four per-player slots. Position clamps a
 * requested spot to the render area, moves it off rectangles already queued, and appends it.
 * PositionBatch moves a group as one block and appends it without overlap checks. No window moves
 * until finalize_positions applies the queue and empties it, so a frame's placement calls must
 * come before it.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Drawing;
using PELRILOR.Base;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
    public class WindowManager
    {
        /// <summary>
        /// One slot per player index, so pindex must be 0 to 3 or the array access throws.
        /// </summary>
        static Window[] selected_window = new Window[4];
        /// <summary>
        /// A disposed previous window is left untouched, and a null new_window just empties the
        /// slot.
        /// </summary>
        public static void Select(int pindex, Window new_window)
        {
            if (selected_window[pindex] != null && !selected_window[pindex].disposed && selected_window[pindex] is PELRILOR.Base.ISelectable)
                (selected_window[pindex] as PELRILOR.Base.ISelectable).selected = false;
            if (new_window is PELRILOR.Base.ISelectable)
                (new_window as PELRILOR.Base.ISelectable).selected = true;
            selected_window[pindex] = new_window;

        }

        public static void Unselect(int pindex)
        {
            if (selected_window[pindex] is PELRILOR.Base.ISelectable && selected_window[pindex] != null)
                (selected_window[pindex] as PELRILOR.Base.ISelectable).selected = false;
            selected_window[pindex] = null;
        }
        /// <summary>
        /// Rectangles queued since the last finalize_positions, in the order Position checks them.
        /// </summary>
        static List<Tuple<Window, Rectangle>> positioning_list = new List<Tuple<Window, Rectangle>>();
        public static void Position(Window ws, Vector2 pos, bool check = true)
        {
            float zoom = 1.0f;
            if (ws.viewport != null)
                zoom = ws.viewport.zoom;
            // X ends between the left safe zone and the last X where the zoomed width still fits
            // before the right safe zone. With render width 1280, width 200, zoom 1 and no
            // offsets, X ends in 0 to 1080.
            pos.X = Math.Min(Math.Max(PELRILOR.Base.GraphicSettings.safezone_offset_left_px, pos.X), Base.GraphicSettings.render_width - ws.width * zoom - PELRILOR.Base.GraphicSettings.safezone_offset_right_px);
            int h_correction = 0;
			int y_correction = 0;
            // Message windows may start above 0 by dy_for_placement and reserve dh_for_placement
            // extra height at the bottom.
            if (ws is Window_Message)
            {
                var message_window = (Window_Message)ws;
                h_correction = message_window.dh_for_placement;
                y_correction = message_window.dy_for_placement;
            }
            pos.Y = Math.Min(Math.Max(-y_correction, pos.Y), Base.GraphicSettings.render_height - (ws.height + h_correction) * zoom - PELRILOR.Base.GraphicSettings.safezone_offset_bottom_px);

            if (ws.viewport != null && zoom > 1)
            {
                pos = Vector2.Transform(pos, ws.viewport.inverse_draw_transform);
            }

            Rectangle r = new Rectangle((int)pos.X, (int)pos.Y, ws.width, ws.height);
            if (check)
            {
                // If r's left edge is strictly inside a queued span, r moves to that span's right
                // edge; else, if its right edge is inside, r is pulled left to touch it. With a
                // queued span 100 to 300 and r at X 250, width 100, r moves to X 300.
                foreach (var itab in positioning_list)
                {

                    if (r.Intersects(itab.Item2))
                    {
                        if (r.Left > itab.Item2.Left && r.Left < itab.Item2.Right)
                        {
                            r.X = itab.Item2.Right;
                        }
                        else if (r.Right > itab.Item2.Left && r.Right < itab.Item2.Right)
                        {
                            r.X = itab.Item2.X - r.Width;
                        }
                    }

                }
                // The vertical pass uses the same rules on Top and Bottom and runs after the
                // horizontal shifts.
                foreach (var itab in positioning_list)
                {

                    if (r.Intersects(itab.Item2))
                    {
                        if (r.Top > itab.Item2.Top && r.Top < itab.Item2.Bottom)
                        {
                            r.Y = itab.Item2.Bottom;
                        }
                        else if (r.Bottom > itab.Item2.Top && r.Bottom < itab.Item2.Bottom)
                        {
                            r.Y = itab.Item2.Top - r.Height;
                        }
                    }

                }
            }
            positioning_list.Add(new Tuple<Window, Rectangle>(ws, r));
        }

        /// <summary>
        /// ws_pos is walked twice, so it must give the same items both times. The bounding box is
        /// kept inside 0 to render size, with no safe zones or zoom; with xmin −20, every window
        /// moves right by 20.
        /// </summary>
        public static void PositionBatch(IEnumerable<Tuple<Window, Vector2>> ws_pos)
        {
            Rectangle overall = new Rectangle(0, 0, 0, 0);
            float xmin = float.MaxValue, ymin = float.MaxValue, xmax = float.MinValue, ymax = float.MinValue;

            foreach (Tuple<Window, Vector2> wp in ws_pos)
            {
                if (wp.Item2.X < xmin) xmin = wp.Item2.X;
                if (wp.Item2.Y < ymin) ymin = wp.Item2.Y;
                if (wp.Item1.width + wp.Item2.X > xmax) xmax = wp.Item1.width + wp.Item2.X;
                if (wp.Item1.height + wp.Item2.Y > ymax) ymax = wp.Item1.height + wp.Item2.Y;
            }
            float width = xmax - xmin;
            float height = ymax - ymin;
            var new_xmin = Math.Min(Math.Max(0, xmin), Base.GraphicSettings.render_width - width);
            var new_ymin = Math.Min(Math.Max(0, ymin), Base.GraphicSettings.render_height - height);
            var reg_x = new_xmin - xmin;
            var reg_y = new_ymin - ymin;
            foreach (Tuple<Window, Vector2> wp in ws_pos)
            {
                positioning_list.Add(new Tuple<Window, Rectangle>(wp.Item1, new Rectangle((int)(wp.Item2.X + reg_x), (int)(wp.Item2.Y + reg_y), wp.Item1.width, wp.Item1.height)));
            }
        }
        /// <summary>
        /// Queue order decides the result, so a window queued twice ends at its last rectangle.
        /// </summary>
        public static void finalize_positions()
        {
            foreach (var item in positioning_list)
                item.Item1.SetXY(item.Item2.X, item.Item2.Y);
            positioning_list.Clear();
        }
    }
}
