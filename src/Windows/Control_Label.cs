/*
 * Draws a line of text into its window's contents, with optional formatting, scaling, a per-label
 * font size and automatic wrapping. When scroll_text is on and the text is wider than the label,
 * Draw renders the text into its own sprite instead. update then slides that sprite's source rect
 * each frame, scrolling it as a marquee. Draw creates the sprite and adds it to the window.
 * dispose_scroll_sprite releases it when scrolling is turned off, when the text fits again, or
 * when the label is disposed.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using System;
using System.Collections.Generic;

namespace PELRILOR.Windows
{
    public class Control_Label : Control_Selectable
    {
        #region fields
        string _text;

        /// <summary>
        /// Receives the constructor's alignment argument and is passed as the alignment of each
        /// text draw.
        /// </summary>
        public int padding;

        public Color font_color;
        public bool allow_formatting;

        /// <summary>
        /// 0 means the window's current font size is used; any other value is applied for the draw
        /// and then restored.
        /// </summary>
        internal int font_size = 0;
        // The font_size AutoWrap starts from: the label's own, before a wrap shrank it.
        int? autowrap_font_size;

        float scale_x = 1.0f;
        float scale_y = 1.0f;
        #endregion

        #region constructor
        public Control_Label(string label, int alignment = 0, float scale_x = 1.0f, float scale_y = 1.0f)
        {
            _text = label;
            this.padding = alignment;
            this.height = 32;

            this.scale_x = scale_x;
            this.scale_y = scale_y;

            hover += Control_Label_hover;
        }
        /// <summary>
        /// Shows the hover rect on this label only when it is selectable and active; the return
        /// value reports whether it did.
        /// </summary>
        private bool Control_Label_hover(Microsoft.Xna.Framework.Point arg, bool pressed)
        {
            if (selectable && active)
            {
                window.hover_rect.set(global_window_rect);
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return @"""" + _text + @""" " + base.ToString();
        }
        #endregion

        #region methods
        protected override void on_selection_changed()
        {
            base.on_selection_changed();
        }

        public string text { get { return _text; } 
            set {
                if (_text == value)
                    return;
                _text = value;
                Invalidate(false);
            } }

        PELRILOR.Drawing.Sprite scroll_sprite;
        int scroll_sprite_width;
        const float speed = 0.5f; // in pixels
        float scroll_sprite_scroll_x = 0;
        bool _scroll_text;
        internal bool scroll_text
        {
            get
            {
                return _scroll_text;
            }
            set
            {
                // Turning scrolling off releases the sprite; any change restarts the scroll at 0
                // and redraws.
                if (_scroll_text == value)
                    return;

                _scroll_text = value;

                if (!_scroll_text)
                    dispose_scroll_sprite();

                scroll_sprite_scroll_x = 0;
                Invalidate(false);
            }
        }
        /// <summary>
        /// Positions from -Pause to 0, and from the end to end + Pause, clamp to a fixed source
        /// offset, so at speed 0.5 the marquee holds for 90 updates at each end.
        /// </summary>
        public const float Pause = 45f; // in frames

        public override void Invalidate(bool from_child = false)
        {
            base.Invalidate(from_child);
        }

        public int max_scrolling_width = 512;
        /// <summary>
        /// Advances the marquee by speed each update and wraps to -Pause once it passes the end
        /// plus Pause. With scroll_sprite_width 100, the shown offset stays at 0 until the position
        /// reaches 0, moves to 100, stays there until 145, then restarts.
        /// </summary>
        public override void update()
        {
            base.update();

            if (scroll_sprite != null)
            {
                scroll_sprite_scroll_x += speed;
                if (scroll_sprite_scroll_x > scroll_sprite_width + Pause)
                    scroll_sprite_scroll_x = -Pause;

                scroll_sprite.src_rect_set(
                    (int)Math.Max(0, Math.Min(scroll_sprite_scroll_x, scroll_sprite_width)),
                    0, width, scroll_sprite.bitmap.height);
            }
        }

        public override bool visible
        {
            get => base.visible;
            set
            {
                if (base.visible == value)
                    return;

                base.visible = value;

                // Keeps the scroll sprite's visibility in step, since the sprite is drawn apart
                // from the window contents.
                if (scroll_sprite != null)
                    scroll_sprite.visible = base.visible;
            }
        }

        public override void dispose()
        {
            dispose_scroll_sprite();
            base.dispose();
        }

        private void dispose_scroll_sprite()
        {
            if (scroll_sprite != null)
            {
                scroll_sprite.dispose();
                scroll_sprite = null;
                // The sprite was added as a window child, so the window is asked to drop disposed
                // children.
                if (window != null)
                    window.cleanup_disposed_children();
            }
        }

        internal override void Draw(Rect draw_rect)
        {
            base.Draw(draw_rect);

            // A label without a color draws in near-white.
            if (font_color==null)
                font_color = new Color(250, 250, 250,255);
            window.change_color(font_color);

            int prev_size = 0;
            if (font_size != 0)
            {
                prev_size = window.contents.font.size;
                window.contents.font.size = font_size;
            }


            if (scroll_text)
            {
                PELRILOR.Drawing.TextPos text_pos = null;
                text_pos = window.measure_text_ex(_text);

                // Only text wider than the label uses the sprite; shorter text drops any old
                // sprite and draws normally below.
                if (text_pos.max_x > width)
                {
                    // scroll sprite needs to exist (possibly if it didn't before)
                    PELRILOR.Game.AdvancedBitmap bmp = null;

                    if (scroll_sprite != null)
                    {
                        // A sprite whose bitmap is not an AdvancedBitmap is thrown away and
                        // recreated.
                        bmp = scroll_sprite.bitmap as PELRILOR.Game.AdvancedBitmap;
                        if (bmp == null)
                            dispose_scroll_sprite();
                    }

                    if (scroll_sprite == null)
                    {
                        scroll_sprite = PELRILOR.Drawing.Sprite.Create();
                        // The bitmap is max_scrolling_width by 28 px, so text beyond that width is
                        // cut off. Any width other than 512 opts out of the render-target pool.
                        bmp = new PELRILOR.Game.AdvancedBitmap(max_scrolling_width, 28);
                        if (max_scrolling_width != 512)
                            bmp.rt_pool_disabled = true;

                        scroll_sprite.bitmap = bmp;
                        if (window != null)
                        {
                            // Drawn just above the window and clipped by the window's viewport.
                            scroll_sprite.z = window.z + 1;
                            scroll_sprite.viewport = window.viewport;
                            window.add_child(scroll_sprite);
                        }
                        else
                            scroll_sprite.z = 101;
                    }

                    if (font_size != 0) bmp.font.size = font_size;

                    // should adjust for changes in drawn text
                    bmp.clear();
                    bmp.draw_text_ex(4, 2, _text, bmp.width, bmp.height - 2);

                    // Every Draw restarts the marquee, so invalidating the label sends the scroll
                    // back to its opening pause.
                    scroll_sprite_scroll_x = -Pause;
                    // The scroll range is the text plus 8 px of margin, capped at the bitmap
                    // width, minus the visible width: 300 px of text in a 200 px label with the
                    // default bitmap gives 108.
                    scroll_sprite_width = Math.Max(Math.Min(text_pos.max_x + 8 /* margins */, bmp.width) - width, 0);
                    scroll_sprite.src_rect_set(0, 0, width, bmp.height);

                    // Adds the window's contents offset to place the sprite on screen; it sits 2
                    // px higher to offset the text being drawn 2 px down in the bitmap.
                    scroll_sprite.x = draw_rect.x + (int)(window.contents_pos.X);
                    scroll_sprite.y = draw_rect.y + (int)window.contents_pos.Y - 2;

                    scroll_sprite.visible = true;
                    scroll_sprite.update();

                    if (prev_size != 0) window.contents.font.size = prev_size;

                    // The text is not drawn into the window contents while the sprite shows it.
                    return;
                }
                else
                {
                    if (scroll_sprite != null)
                        dispose_scroll_sprite();
                }
            }


            // Text is inset 4 px on each side.
            if (allow_formatting)
                window.draw_text_ex(draw_rect.x + 4, draw_rect.y, _text, draw_rect.width - 8, draw_rect.height-1, padding);
            else{
                if (scale_x != 1 || scale_y != 1)
                    window.draw_text(draw_rect.x + 4, draw_rect.y, draw_rect.width - 8, draw_rect.height, _text, padding, scale_x, scale_y);
                else
                    window.draw_text(draw_rect.x + 4, draw_rect.y, draw_rect.width - 8, draw_rect.height, _text, padding);
            }

            if (prev_size != 0)
                window.contents.font.size = prev_size;
        }

        /// <summary>
        /// Wraps text to the width minus 8 px and lowers the font 2 points at a time until the text
        /// fits autowrap_max_lines or the size drops below min_font_size. Starting at 24 with a
        /// minimum of 20, the sizes tried are 22, 20 and 18; the loop stops at 18 even if the text
        /// still overflows. Lines past the limit are then dropped, and "..." is appended to the
        /// last kept line.
        /// </summary>
        public void AutoWrap(int autowrap_max_lines,int min_font_size=20)
        {
            // perform autowrapping
            // Each wrap starts again from the label's own size, not from the size an earlier wrap
            // shrank it to.
            font_size = autowrap_font_size ??= font_size;
            // The window's size is restored at the end; the shrunk size stays in font_size for
            // Draw.
            int prev_size = window.contents.font.size;
            if (font_size != 0)
            {
                window.contents.font.size = font_size;
            }

            List<string> wrapped = window.TextWrap(text, width - 8);

            while (wrapped.Count > autowrap_max_lines)
            {
                window.contents.font.size -= 2;
                font_size = window.contents.font.size;
                wrapped = window.TextWrap(text, width - 8);
                if (window.contents.font.size < min_font_size)
                    break;
            }

            if (wrapped.Count > autowrap_max_lines)
            {
                // The loop stops above index 0, so one line always remains, even with a limit of
                // 0.
                for (int ii = wrapped.Count - 1; ii > 0; ii--)
                {
                    if (ii >= autowrap_max_lines)
                        wrapped.RemoveAt(ii);
                }

                wrapped[wrapped.Count - 1] = wrapped[wrapped.Count - 1] + "...";
            }

            // Removes any space left just before a line break.
            text = string.Join("\n", wrapped.ToArray()).Replace(" \n", "\n");
            window.contents.font.size = prev_size;
        }
        #endregion
    }
}
