/*
 * Maps a float between two bounds onto a track with a movable cursor. The track is drawn
 * horizontally when the rect is wider than tall and vertically otherwise. The position is kept as
 * a fraction from 0 to 1 in cursor_pos_f, and that property's setter derives value from it. The
 * constructor reads the bound value once through getter; clicks and increase/decrease move the
 * fraction and then push value back through setter. Draw rebuilds the track and cursor rectangles
 * from the fraction on every paint.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Input;
using PELRILOR.Drawing;
using PELRILOR.Game;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Windows {
    class Control_Slider : Control {
        Func<float> getter;
        Action<float> setter;
        float max, min;
        float value;
        /// <summary>
        /// Fraction of the travel from min (0) to max (1); change it through cursor_pos_f so value
        /// stays in step.
        /// </summary>
        private float _cursor_pos_f;
        float cursor_pos_f {
            get {
                return _cursor_pos_f;
            }
            set {
                // Out-of-range input is clamped, so steps past either end stop at 0 or 1.
                value = Mathf.Clamp(value, 0.0f, 1.0f);
                // An unchanged fraction returns before value is recomputed or the control
                // repainted.
                if( _cursor_pos_f == value)
                return;
                _cursor_pos_f = value;
                // Example: min 0, max 10 and fraction 0.25 give value 2.5.
                this.value = (cursor_pos_f * (max - min)) + min;
                Invalidate(false);
            }
        }
        int cursor_min_size = 12;
        Color shadow_color = new Color(64, 64, 64);
        Color fill_color = new Color(128, 128, 128);
        Color light_color = new Color(196, 196, 196);
        public int min_cursor_size = 8, max_cursor_size = 32;
        public int tick_size = 6;
        public int inner_line_size = 6;
        public int tick_spacing = 4;

        bool is_horizontal = false;
        public Control_Slider(Rect size, float[] slider_bounds, Func<float> getter, Action<float> setter) {
            // A square rect counts as vertical.
            if(size.width > size.height)
                is_horizontal = true;
            this.set_size(size);
            // slider_bounds needs at least two entries: [0] is min, [1] is max.
            this.max = slider_bounds[1];
            this.min = slider_bounds[0];
            // Seeding value with min matters: if getter already returns min, the fraction below is
            // 0, equal to the field's default, so the setter returns early and would leave value
            // at 0 instead of min.
            this.value = this.min;
            this.getter = getter;
            this.setter = setter;
            // Example: getter 7.5 with bounds 5..15 gives a starting fraction of 0.25.
            cursor_pos_f = (getter() - min) / (max - min);
            this.clicked_handler += Control_Slider_clicked;
        }

        private void Control_Slider_clicked(object sender, EventClickArgs args) {
            var click_pos = args.click_pos;

            // Half a cursor is trimmed at each end so the travel matches where the cursor's center
            // can sit; with width 112, a click at X 56 gives (56 - 6) / 100 = 0.5.
            if(is_horizontal)
                cursor_pos_f = (click_pos.X - (cursor_min_size / 2)) / (float)(width - cursor_min_size);
            else
                cursor_pos_f = 1 - ((click_pos.Y - (cursor_min_size / 2)) / (float)(height - cursor_min_size));
            // Pushed on every click, even when the fraction did not change.
            setter(value);
            args.Consumed = true;
        }

        public override int height {
            get {
                return base.height;
            }
            set {
                base.height = value;
            }
        }

        internal override void Draw(Rect draw_rect) {
            base.Draw(draw_rect);

            if(is_horizontal) {
                // Colors and sizes are reassigned on every horizontal paint, so values set on the
                // public size fields from outside do not last here; the editor keeps tick marks,
                // while the game palette sets tick_size to 0.
                if(ApplicationSettings.is_editor) {
                    shadow_color = new Color(75, 75, 75);
                    fill_color = new Color(136, 136, 136);
                    light_color = new Color(246, 246, 246);
                    min_cursor_size = 8;
                    max_cursor_size = 32;
                    tick_size = 6;
                    inner_line_size = 6;
                    tick_spacing = 0;
                } else {
                    var back_filename = GameLogic.get_back_filename();
                    shadow_color = Bitmap.ui_color(2, back_filename);
                    fill_color = Bitmap.ui_color(3, back_filename);
                    light_color = Bitmap.ui_color(4, back_filename);
                    min_cursor_size = 8;
                    max_cursor_size = 32;
                    tick_size = 0;
                    inner_line_size = 6;
                    tick_spacing = 0;
                }
                // The cursor box is cursor_min_size wide, and its height is the room left after
                // the ticks and a 2 px margin, clamped to min_cursor_size..max_cursor_size; with
                // height 30 in the editor, 30 - 6 - 0 - 2 = 22.
                Rect bar = new Rect(0, draw_rect.y + 1, cursor_min_size,
                    Math.Max(min_cursor_size, Math.Min(max_cursor_size, draw_rect.height - tick_size - tick_spacing - 2))); //slider box

                // Centers the box in the space above the ticks: (30 - 6 - 0 - 22) / 2 = 1 in that
                // example.
                bar.y += (draw_rect.height - tick_size - tick_spacing - bar.height) / 2;
                int bywline = bar.y + (bar.height / 2) + 2; //slider line position
                // The track is inset by half a cursor at each end, matching the click mapping.
                Rect sline = new Rect(draw_rect.x + (cursor_min_size / 2), bywline - inner_line_size, draw_rect.width - cursor_min_size, inner_line_size + 4);
                Draw_Bump(sline, 1, true);
                // bar.x starts at 0, so this puts the cursor's center at the fraction along the
                // track.
                bar.x += sline.x + (int)(cursor_pos_f * sline.width) - (bar.width / 2);
                // Switches to the cursor palette before drawing the box; the tick marks below also
                // use this light_color.
                if(ApplicationSettings.is_editor) {
                    shadow_color = new Color(75, 75, 75);
                    fill_color = new Color(136, 136, 136);
                    light_color = new Color(246, 246, 246);
                } else {
                    var back_filename = GameLogic.get_back_filename();
                    shadow_color = Bitmap.ui_color(16, back_filename);
                    fill_color = Bitmap.ui_color(18, back_filename);
                    light_color = Bitmap.ui_color(17, back_filename);
                }
                Draw_Bump(bar, 1, false);

                //ticks
                int ntics = 11;
                // Eleven ticks mark tenths of the travel: width 112 gives (112 - 12) / 10 = 10 px
                // between them, each tick 2 px wide and centered on its mark.
                var tickspacing = (float)(width - cursor_min_size) / (ntics - 1);
                if(tick_size != 0) {
                    for(int tick = 0; tick < ntics; tick++) {
                        window.contents.fill_rect(draw_rect.x + (cursor_min_size / 2) - 1 + (int)(tickspacing * tick),
                            bywline + (bar.height / 2) + (tick_spacing / 2) - 2, 2, tick_size, light_color);
                    }
                }
            } else {
                // Uses the field values as they stand; the box width is what is left after the
                // ticks, capped at max_cursor_size, and the box is then centered in that space.
                Rect bar = new Rect(draw_rect.x, 0,
                    Math.Min(max_cursor_size, draw_rect.width - tick_size - tick_spacing), cursor_min_size);
                bar.Offset((draw_rect.width - bar.width - tick_size - tick_spacing) / 2, 0);
                int linpos = bar.x + (bar.width / 2);
                // The track ends at the cursor's center line and spans the height minus half a
                // cursor at each end.
                Rect sline = new Rect(linpos - inner_line_size, draw_rect.y + (cursor_min_size / 2), inner_line_size, draw_rect.height - cursor_min_size);
                Draw_Bump(sline, 1, true);
                // Inverted like the click mapping, so fraction 1 puts the cursor at the top.
                bar.Offset(0, sline.y + (int)((1-cursor_pos_f) * sline.height) - (bar.height / 2));
                Draw_Bump(bar, 1, false);

             int ntics = 11;
             var tickspacing = (float)(height - cursor_min_size) / (ntics - 1);
             for(int tick = 0; tick < ntics; tick++) {
             window.contents.fill_rect(linpos + (bar.width / 2) + (tick_spacing / 2), 
             draw_rect.y + (cursor_min_size / 2) - 1+ (int)(tickspacing * tick), 
             tick_size, 2, light_color);
             }
            }
        }

        /// <summary>
        /// The track (down) and the cursor (not down) pass the same three colors in opposite order,
        /// so their light and shadow edges are swapped.
        /// </summary>
        protected void Draw_Bump(Rect r, int border, bool down) {
            if(down)
                Draw_Bump(r, border, shadow_color, fill_color, light_color);
            else
                Draw_Bump(r, border, light_color, fill_color, shadow_color);
        }


        /// <summary>
        /// The step is 0.1 by default and 0.05 while the player holds CTRL; the clamp stops it at
        /// 1, and setter is still called.
        /// </summary>
        internal void increase() {
            var inc = 0.05f;
            if(!InputManager.press(window.player_index, Command.CTRL))
            inc = 0.1f;
            cursor_pos_f += inc;
            setter(value);
        }
        /// <summary>
        /// Mirror of increase, clamped at 0.
        /// </summary>
        internal void decrease() {
            var inc = 0.05f;
            if(!InputManager.press(window.player_index, Command.CTRL))
                inc = 0.1f;
            cursor_pos_f -= inc;
            setter(value);
        }
    }
}
