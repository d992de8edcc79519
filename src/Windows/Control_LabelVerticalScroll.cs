/*
 * A scrollable, multi-line text view. Changing the text or the width marks the wrapping dirty, and
 * the next Draw rewraps the text through the window's TextWrap, setting item_max and row_max so
 * that the base scroll logic knows the line count. Draw then paints only the rows of one page,
 * starting at top_row. Cursor keys move top_row one line at a time and content dragging moves it
 * by whole lines, and both invalidate the control.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using System.Collections.Generic;
using PELRILOR.Windows;
using PELRILOR.Rpg;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace PELRILOR.Windows
{
    // Inside the namespace, so that it wins over MonoGame's own global namespace MonoGame.
    using MonoGame = Microsoft.Xna.Framework;
    /// <summary>
    /// 长针视图，用于显示较大的文字
    /// </summary>
    public class Control_LabelVerticalScroll : Control_Scroll
    {
        /// <summary>
        /// Starts true so that the first Draw wraps the text, even though the constructor stores it
        /// without going through the setter.
        /// </summary>
        private bool wrapping_dirty = true;

        private string _text;

        /// <summary>
        /// 获取或设置该控件上的文本
        /// </summary>
        public string text
        {
            get { return _text; }
            set
            {
                // Assigning an equal string returns early, so it causes no rewrap.
                if (_text == value) return;
                _text = value;
                wrapping_dirty = true;
                Invalidate();
            }
        }

        public override int width
        {
            get
            {
                return base.width;
            }

            set
            {
                var old_width = base.width;
                base.width = value;

                if (base.width != old_width)
                    wrapping_dirty = true;
            }
        }

        List<string> _lines;
        
        public int padding;
        public Base.Color font_color;
        public bool allow_formatting;
        internal int font_size;
        protected bool scroll_from_contents;
        bool scrolling_via_content_drag;
        MonoGame.Point scrolling_via_content_start_pos;
        int scrolling_via_content_start_toprow;

        public Control_LabelVerticalScroll(string label, int padding = 0)
        {
            scroll_from_contents = true;
            _text = label;
            this.padding = padding;
            this.height = 32;
            hover += Control_Label_hover; ;
        }

        public override void update_dragging(bool pressing, MonoGame.Point relative_pos)
        {
            // A drag starts on the first pressed call, which records the pointer position and
            // top_row. Later moves set top_row from the vertical distance in whole lines. Example:
            // start top_row 2, pointer moved up 50 pixels and line_height 24 give 2 + 50/24 = 4,
            // clamped between min_row and item_max - page_row_max. Release ends the drag and
            // returns without calling the base.
            if (!scroll_from_contents)
            {
                return;
            }
            if (pressing)
            {
                if (!scrolling_via_content_drag)
                {
                    scrolling_via_content_drag = true;
                    scrolling_via_content_start_pos = relative_pos;
                    scrolling_via_content_start_toprow = top_row;
                }
                else
                {
                    MyDebug.WriteLine(relative_pos);
                    var newrow = scrolling_via_content_start_toprow + (scrolling_via_content_start_pos.Y - relative_pos.Y) / line_height;
                    if (newrow != top_row)
                    {
                        top_row = System.Math.Min(System.Math.Max(min_row, newrow), item_max - page_row_max);
                        Invalidate();
                    }
                }
            }
            else
            {
                scrolling_via_content_drag = false;
                return;
            }
            base.update_dragging(pressing, relative_pos);
        }

        bool Control_Label_hover(MonoGame.Point arg, bool pressed)
        {
            //11/7/18 More flexible hover rect calculations
            if (selectable && active)
            {
                // The hover highlight is the last drawn rectangle grown by 4 pixels on each side,
                // and only a selectable, active control claims the hover.
                Rect copy_rect = new Rect(global_window_rect);
                copy_rect.Inflate(4, 4);
                window.hover_rect.set(copy_rect);
                return true;
            }
            return false;
        }

        public override void update_cursor_rect_after_selection_change(bool forced = false)
        {
            if ((selectable && selected) | forced)
            {
                Rect r = selection_rect ?? global_window_rect;
                if (window != null && r != null)
                {
                    // The cursor frame uses selection_rect when it is set, or else the last drawn
                    // rectangle, and grows by the window's boost plus the control's boost on every
                    // side. Example: boosts of 2 and 1 move it 3 pixels left and up and make it 6
                    // pixels wider and taller.
                    var y1 = window.controls_cursor_size_boost + cursor_size_boost;
                    window.cursor_rect.set(r.x - y1, r.y - y1, width: r.width + 2 * y1, height: r.height + 2 * y1);
                }
            }
        }

        void refresh_wrapping()
        {
            int tempsize = 0;
            // The window font is switched to font_size so that wrapping measures with the size
            // that Draw uses, and line_height follows it; the previous size is restored at the
            // end.
            if (font_size != 0)
            {
                tempsize = window.contents.font.size;
                window.contents.font.size = font_size;
                line_height = font_size;
            }
            _lines = window.TextWrap(text, width - 8);
            item_max = _lines.Count;
            row_max = item_max;

            // When the lines exceed one page, a scrollbar will take space, so the text is wrapped
            // again at a narrower width, which can change the line count.
            if (page_item_max < item_max)
            {
                _lines = window.TextWrap(text, width - 8 - scrollbar_width);
                item_max = _lines.Count;
                row_max = item_max;
            }
            for (int i = 0; i < _lines.Count; i++)
            {
                // Pilcrows and spaces left by wrapping are stripped from both ends of each line.
                _lines[i] = _lines[i].Trim('¶', ' ');
            }
            if (tempsize != 0)
            {
                window.contents.font.size = tempsize;
            }
            wrapping_dirty = false;
        }

        internal override void Draw(Rect draw_rect)
        {
            if (wrapping_dirty)
            {
                refresh_wrapping();
            }
            // Stored on each draw because the hover and cursor rectangles are computed from it.
            global_window_rect = new Rect(draw_rect);
            // A font_color set by the caller is applied; without one, every draw uses
            // normal_color.
            if (font_color == null)
            {
                window.change_color(window.normal_color);
            }
            else
            {
                window.change_color(font_color);
            }
            if (scrollbar_visible)
            {
                draw_rect.width -= scrollbar_width;
            }

            // With a visible scrollbar, the text area loses scrollbar_width before the 8-pixel
            // inner margin is taken.
            int text_width = draw_rect.width - 8;
            int tempsize = 0;
            if (font_size != 0)
            {
                tempsize = window.contents.font.size;
                window.contents.font.size = font_size;
            }
            if (allow_formatting)
            {
                for (int i = top_row; i < System.Math.Min(_lines.Count, top_row + page_row_max); i++)
                {
                    // The font size is set inside the loop because draw calls may change it. A
                    // font_size of 0 keeps the window's size.
                    if (font_size != 0)
                        window.contents.font.size = font_size;
                    // Row i is placed i line heights below the top and shifted up by oy, and
                    // padding is passed as the centering value.
                    window.draw_text_ex(x: draw_rect.x + 4, y: draw_rect.y + 2 + i * line_height - oy,
                        text: _lines[i], width: text_width, height: System.Math.Min(height - 4, line_height), centering: padding);
                }
            }
            else
            {
                for (int i = top_row; i < System.Math.Min(_lines.Count, top_row + page_row_max); i++)
                {
                    if (font_size != 0)
                        window.contents.font.size = font_size;
                    window.draw_text(x: draw_rect.x + 4, y: draw_rect.y + 2 + i * line_height - oy,
                        width: text_width, height: System.Math.Min(height - 4, line_height),
                        str: _lines[i], align: padding);
                }
            }

            if (tempsize != 0)
            {
                window.contents.font.size = tempsize;
            }
            // The base draws last, using the narrowed rectangle.
            base.Draw(draw_rect);
        }

        public bool can_scroll_down { get { return top_row < item_max - page_row_max; } }
        public bool can_scroll_up { get { return top_row > 0; } }

        /// <summary>
        /// Scrolls one line while text remains below the page; only at the bottom is the key passed
        /// to the base.
        /// </summary>
        public override void cursor_down(bool wrap, bool shift_down = false)
        {
            if (can_scroll_down)
            {
                ++top_row;
                Invalidate();
                Rpg.Sound.play_cursor(window.player_index);
            }
            else
            {
                base.cursor_down(wrap, shift_down);
            }
        }

        /// <summary>
        /// Works like cursor_down in reverse: it scrolls up while top_row is above 0 and otherwise
        /// passes the key to the base.
        /// </summary>
        public override void cursor_up(bool wrap, bool shift_down = false)
        {
            if (top_row > 0)
            {
                --top_row;
                Invalidate();
                Sound.play_cursor(window.player_index);
            }
            else
            {
                base.cursor_up(wrap, shift_down);
            }
        }
    }
}
