/*
 * Lets the user pick one frame from two frame sheets laid out as a single horizontal strip.
 * setupSize cuts each bitmap into square cells of size1 or size2 and scales them to the control's
 * height minus a scrollbar band. Draw places every cell of the first sheet row by row, then every
 * cell of the second, shifted left by leftmost_index cells. A click either moves that scroll
 * position through the bar or turns the clicked cell into an index passed to setter as
 * animation_index * 100 + frame_index.
 */
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using System;
using PELRILOR.Drawing;
using PELRILOR.Base;

namespace PELRILOR.Windows
{
    class Control_FrameBox : Control
    {
        /// <summary>
        /// The size of each box in the picture & the currently selected box in pixels
        /// </summary>
        public int size1, size2;
        /// <summary>
        /// nrows1/ncols1 and nrows2/ncols2 count the whole cells in each sheet, and nrows and ncols
        /// are their sums.
        /// </summary>
        int nrows, nrows1, nrows2;

        Bitmap _current_bitmap1;
        Bitmap _current_bitmap2;
        public Bitmap current_bitmap1 { get => _current_bitmap1;
            set
            {
                _current_bitmap1 = value;
                Invalidate();
            }
        }
        public Bitmap current_bitmap2 { get => _current_bitmap2;
            set
            {
                _current_bitmap2 = value;
                Invalidate();
            }
        }
        /// <summary>
        /// Screen pixels per source pixel for each sheet, set so a cell fills the height above the
        /// scrollbar.
        /// </summary>
        float scale1, scale2;
        int ncols, ncols1, ncols2;

        public int animation_index, frame_index;

        int split_rows = 1;
        int scrollbar_height = 16;
        /// <summary>
        /// Number of strip cells scrolled off to the left.
        /// </summary>
        int leftmost_index = 0;
        /// <summary>
        /// For example, animation_index 1 and frame_index 3 give 103; the constructor splits an
        /// index the same way with / 100 and % 100.
        /// </summary>
        public int index { get => animation_index * 100 + frame_index; }

        System.Action<int> setter;
        Func<Bitmap> bp1_getter;
        Func<Bitmap> bp2_getter;

        /// <summary>
        /// Last rectangle given to Draw; the click handler uses it to find the scrollbar band.
        /// </summary>
        Rect draw_rect = new Rect();

        public Control_FrameBox(Func<Bitmap> bitmap1, Func<Bitmap> bitmap2, int size1, int size2, int index, System.Action<int> setter)
        {
            bp1_getter = bitmap1;
            bp2_getter = bitmap2;
            current_bitmap1 = bp1_getter();
            // Each bitmap's reference count is raised while this control holds it, and dispose
            // calls dispose on both.
            current_bitmap1.references += 1;
            current_bitmap2 = bp2_getter();
            current_bitmap2.references += 1;
            setupSize(size1, size2);
            clicked_handler += on_choseGraphic;
            this.setter = setter;
            animation_index = index / 100;
            frame_index = index % 100;
        }

        public override void dispose()
        {
            current_bitmap1.dispose();
            current_bitmap1 = null;
            current_bitmap2.dispose();
            current_bitmap2 = null;
            base.dispose();
        }

        public void setupSize(int size1, int size2)
        {
            this.size1 = size1;
            this.size2 = size2;
            if (current_bitmap1 != null)
            {
                nrows1 = current_bitmap1.height / size1;
                this.ncols1 = current_bitmap1.width / size1;
            }
            if (current_bitmap2 != null)
            {
                nrows2 = current_bitmap2.height / size2;
                this.ncols2 = current_bitmap2.width / size2;
            }
            nrows = nrows1 + nrows2;
            // For example, height 80 with the 16-pixel bar and 32-pixel cells gives scale 2, so
            // cells draw at 64 pixels.
            scale1 = (float)(height-scrollbar_height) / size1;
            scale2 = (float)(height - scrollbar_height) / size2;
            ncols = ncols1 + ncols2;
        }

        private void on_choseGraphic(object sender, EventClickArgs arg)
        {
            Point clicked = arg.click_pos;
            int numVisibleCols = (int)(((float)width) / (scale1 * size1));

            // draw_rect is necessary to recognize a click on the scrollbar, which will then not be a selectie area
            int ncols_total = ncols1 * nrows1 + ncols2 * nrows2;
            // A ratio below 1 means the strip is longer than the control, so a scrollbar is shown.
            float scroll_width_ratio = ((float)numVisibleCols) / ncols_total;
            if(scroll_width_ratio < 1f && draw_rect.height - clicked.Y <= scrollbar_height)
            {
                int num_total_extra_lcols = (ncols_total - numVisibleCols);
                // The click position along the bar picks a left cell that centres the view. For
                // example, with 20 cells, 5 visible and width 320, a click 120 pixels in gives 120
                // / 240 = 0.5, and 15 * 0.5 - 2 = 5.5, truncated to 5.
                float mouse_rel = (clicked.X - draw_rect.x) / (width * (1 - scroll_width_ratio));
                int newleft = (int)(num_total_extra_lcols * mouse_rel - numVisibleCols/2);

                // Clamped so the view never scrolls past either end of the strip.
                leftmost_index = Math.Max(0, Math.Min(num_total_extra_lcols, newleft));
            }
            else
            {
                // Converts the click to a pixel position along the unscaled strip, including the
                // cells scrolled out of view.
                clicked.X = (int)(clicked.X / scale1 + size1* leftmost_index);

                if((clicked.X > (_current_bitmap1.width * ncols1 + _current_bitmap2.width * ncols2)) || (clicked.Y / scale1 > split_rows * size1))
                    return;
                int n = 0;
                // n is the number of full first-sheet rows before the click; at nrows1 or more,
                // the click falls in the second sheet.
                if (ncols1 != 0)
                    n = clicked.X / (size1 * ncols1);
                else if (ncols2 != 0)
                    n = clicked.X / (size2 * ncols2);
                                
                if (n >= nrows1)
                {
                    animation_index = 1;
                    // Removes the first sheet's length from the position so the second sheet's
                    // frames count from 0.
                    clicked.X -= nrows1 * current_bitmap1.width;
                    frame_index = clicked.X / size2;
                }
                else
                {
                    animation_index = 0;
                    frame_index = clicked.X / size1;
                }
                setter(animation_index * 100 + frame_index);
            }

            Invalidate();
            arg.Consumed = true;
        }

        internal override void Draw(Rect draw_rect)
        {
            setupSize(size1, size2);
            this.draw_rect.set(draw_rect);
            if (split_rows == 0)
                return;

            // A bitmap disposed elsewhere is fetched again from its getter, and its reference
            // count is raised.
            if (_current_bitmap1 != null && _current_bitmap1.disposed)
            {
                _current_bitmap1 = bp1_getter();
                current_bitmap1.references += 1;
            }
            if (_current_bitmap2 != null && _current_bitmap2.disposed)
            {
                _current_bitmap2 = bp2_getter();
                current_bitmap2.references += 1;
            }

            // Scroll Bar
            float numVisibleCols = draw_rect.width / (size1 * scale1);
            int ncols_total = nrows1 * ncols1 + nrows2 * ncols2;
            float scroll_width_ratio = numVisibleCols / ncols_total;
            // Cells are drawn in the area above the scrollbar band; the height is restored before
            // the bar is drawn.
            if(scroll_width_ratio < 1f)
            {
                draw_rect.height -= scrollbar_height;
            }

            // Highlight
            int selected_i = frame_index + (animation_index == 1 ? ncols1*nrows1 : 0) - leftmost_index;
            // The selected cell sits frame_index cells into its sheet, plus the first sheet's cell
            // count for animation 1, minus the scroll.
            Rect highlighted = new Rect(draw_rect.x + (int)(selected_i * size1 * scale1),
                draw_rect.y, (int)(size1 * scale1), (int)(size1 * scale1));
            // The highlight is filled once under the cells and again with the standard selection
            // colour after them, so it shows on top.
            window.contents.fill_rect(highlighted, new PELRILOR.Base.Color(Microsoft.Xna.Framework.Color.LightGreen));


            if (_current_bitmap1 != null && _current_bitmap1.has_texture)
            {
                Point dest = new Point(draw_rect.x - (int)(leftmost_index*size1*scale1), draw_rect.y);
                Rect source = new Rect(0, 0, size1, size1);
                for (int i = 0; i < nrows1; i++)
                {
                    source.y = i * split_rows * size1;
                    for (int j = 0; j < ncols1; j++)
                    {
                        source.x = j * size1;
                        int newx = dest.X + (int)((i * ncols1 + j) * size1 * scale1);
                        int newwidth = (int)(size1 * scale1);
                        // A cell cut by the right edge is narrowed and its source width shrinks by
                        // the same scale, so the visible part is cropped rather than squeezed.
                        newwidth = Math.Min(newwidth, width - newx);
                        source.width = (int)(newwidth / scale1);
                        // Cells whose left edge falls outside the control width are skipped.
                        if(newx <= width && newx >= 0)
                        {
                            Rect target = new Rect(newx, dest.Y, newwidth, (int)(size1 * scale1));
                            window.contents.blt(target, _current_bitmap1, source);
                        }
                    }
                }
            }
            if (_current_bitmap2 != null && _current_bitmap2.has_texture)
            {
                // The second sheet starts after all of the first sheet's cells in the strip.
                Point dest = new Point(draw_rect.x + (int)((nrows1* ncols1 - leftmost_index) * size2 * scale2), draw_rect.y);
                Rect source = new Rect(0, 0, size2, size2);

                for (int i = 0; i < nrows2; i++)
                {
                    source.y = i * split_rows * size2;
                    for (int j = 0; j < ncols2; j++)
                    {
                        source.x = j * size2;
                        int newx = dest.X + (int)((i * ncols2 + j) * size2 * scale2);
                        int newwidth = (int)(size2 * scale2);
                        newwidth = Math.Min(newwidth, width - newx);
                        source.width = (int)(newwidth / scale2);
                        if (newx <= width && newx >= 0)
                        {
                            Rect target = new Rect(newx, dest.Y, newwidth, (int)(size2 * scale2));
                            window.contents.blt(target, _current_bitmap2, source);
                        }
                    }
                }
            }

            // Re-draw highlighted picture at the proper position above the grid
            window.contents.fill_rect(highlighted, Control.standard_select_color);

            if(scroll_width_ratio < 1f)
            {
                draw_rect.height += scrollbar_height;

                // Scroll bar background (completely grey)
                window.contents.fill_rect(new Rect(draw_rect.x, 
                    draw_rect.bottom - scrollbar_height,
                    draw_rect.width, scrollbar_height), new PELRILOR.Base.Color(96, 96, 96, 96));

                // The bar knob
                int knob_x = (int)((float)(draw_rect.width * leftmost_index) / ncols_total);
                // The knob spans the visible share of the strip, cut to fit the bar. For example,
                // width 320, 20 cells, 5 visible and leftmost 5 give a knob 80 pixels wide at x
                // 80.
                int knob_w = (int)(draw_rect.width * numVisibleCols / ncols_total);
                knob_w = Math.Min(draw_rect.width - knob_x, knob_w);
                window.contents.fill_rect(new Rect(draw_rect.x + knob_x, 
                    draw_rect.bottom - scrollbar_height,
                    knob_w, scrollbar_height), new PELRILOR.Base.Color(Microsoft.Xna.Framework.Color.LightGray));
            }
        }
    }
}
