/*
 * Dialog for choosing how many of an item to split off, from 1 to max. It has three items: the
 * number field (index 0), Cancel (1, drawn on the right) and OK (2, drawn on the left). Arrow keys
 * on the number field, arrow presses, touch areas −1 and −2 and page keys change the number.
 * change_number keeps the number in range and redraws. process_ok passes the choice to the cancel
 * or ok handler.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
namespace PELRILOR.Windows
{
    public class Window_Split_Number : Window_Selectable
    {
        public int number;
        public int max;

        public PELRILOR.Game.Game_BaseItem curr_item;
        Rectangle arrow_left_rect = new Rectangle(0, 0, 24, 24);
        Rectangle arrow_right_rect = new Rectangle(0, 0, 24, 24);
        int margin_arrow = 4;
        public Window_Split_Number()
        {

        }

        /// <summary>
        /// Starts halfway, so max 9 gives 4. When max is 1 this starts at 1, the lower end of the
        /// 1..max range that change_number enforces.
        /// </summary>
        public Window_Split_Number(int player_index, PELRILOR.Game.Game_BaseItem selected_item, int max, int x, int y, int width, int height)
        {
            // Touch-friendly UI turns on big buttons and touch mode, and touch mode hides the side
            // arrows in draw_all.
            big_buttons = PELRILOR.Input.InputManager.touch_friendly_ui;
            touch_mode = PELRILOR.Input.InputManager.touch_friendly_ui;
            initialize(x, y, width, height);
            can_close_touching_outside = true;
            single_touch_ok = true;
            this.player_index = player_index;
            this.curr_item = selected_item;
            this.max = max;
            number = Math.Max(max / 2, 1);
            // The cursor starts on the number field, sized to the digit count of the starting
            // number.
            index = 0;
            calculate_cursor(number);
            refresh();
            create_arrows();
        }

        /// <summary>
        /// Held-arrow repeat: the first call steps at once, then the timer counts down by one per
        /// call. Each step resets the timer to the accelerated delay, which shrinks by 3 per step
        /// down to next_press_timer_min, so holding the arrow speeds up.
        /// </summary>
        public override bool arrow_left_pressed(Vector2 pos, Vector2 pos_draw, Base.IScreenElement isce)
        {
            if (next_press_timer < 0)
            {
                next_press_timer = next_press_timer_accelerated;
                next_press_timer_accelerated = Math.Max(next_press_timer_min, next_press_timer_accelerated - 3);
                change_number(-1, false);
            }
            else
            {
                next_press_timer--;
            }
            return true;
        }
        /// <summary>
        /// Same repeat timing as the left arrow, stepping up instead.
        /// </summary>
        public override bool arrow_right_pressed(Vector2 pos, Vector2 pos_draw, Base.IScreenElement isce)
        {
            if (next_press_timer < 0)
            {
                next_press_timer = next_press_timer_accelerated;
                next_press_timer_accelerated = Math.Max(next_press_timer_min, next_press_timer_accelerated - 3);
                change_number(1, false);
            }
            else
            {
                next_press_timer--;
            }
            return true;
        }
        internal override int item_max
        {
            get
            {
                // Number field, Cancel and OK.
                return 3;
            }
        }

        public override void refresh()
        {
            update_padding_bottom();
            contents.clear();
            this.draw_all();
        }
        public void draw_all()
        {
            change_color(normal_color);
            draw_item_icon(curr_item, 0, 0, true, true);
            draw_text(24, 0, this.contents_width - 24, line_height, curr_item.@object.gameplay_name, 1);
            draw_text(0, line_height + 6, this.contents_width / 2, line_height, PELRILOR.Rpg.DataBase.system.terms.vocab["Inventory_Split_HoldNum"].name + ":", 2);
            draw_text(item_rect(0), number.ToString(), 1);

            var sheet_sq = Drawing.GraphicCache.system("IconSetSquared");
            if (!touch_mode)
            {
                // Arrow x is the window x plus the field edge inside the contents. The left arrow
                // hides at 1 and the right arrow at max, so only possible steps are shown.
                if (arrows[0] != null)
                {
                    arrows[0].x = x + item_rect(0).x - 24 - margin_arrow / 2;
                    if (number > 1) arrows[0].visible = true;
                    else arrows[0].visible = false;
                }
                if (arrows[1] != null)
                {
                    arrows[1].x = x + (item_rect(0).x + item_rect(0).width + margin_arrow / 2);
                    if (number < max) arrows[1].visible = true;
                    else arrows[1].visible = false;
                }
            }
            draw_text(item_rect(1), Rpg.Vocab.get("Window_Cancel"), 1);
            draw_text(item_rect(2), Rpg.Vocab.get("Window_Ok"), 1);
            contents.draw_with_border(32, new Base.Rect(64, 0, 32, 32), new Base.Rect(96, 0, 32, 32), item_rect(1), get_panel_tex());
            contents.draw_with_border(32, new Base.Rect(64, 0, 32, 32), new Base.Rect(96, 0, 32, 32), item_rect(2), get_panel_tex());
        }

        /// <summary>
        /// Touch area −1 lowers the number and −2 raises it; other indexes are normal item
        /// selections.
        /// </summary>
        protected override void select_by_touch(int iindex, Vector2 pos)
        {
            if (iindex == -1)
            {
                change_number(-1, false);
            }
            else if (iindex == -2)
            {
                change_number(1, false);
            }
            else
            {
                base.select_by_touch(iindex, pos);
            }
        }

        internal override void update_touch_interaction()
        {
            base.update_touch_interaction();
        }

        internal int price_y
        {
            get
            {
                return this.contents_height / 2 + line_height / 2;
            }
        }
        internal int cursor_width
        {
            get
            {
                // Eleven pixels per digit plus eleven more, so 3 digits give 44.
                return this.figures * 11 + 11;
            }
        }
        internal int cursor_x
        {
            get
            {
                return this.contents_width - this.cursor_width;
            }
        }

        internal int figures { get; set; }
        public void calculate_cursor(int number)
        {
            figures = number.ToString().Length;
        }
        /// <summary>
        /// Changes made inside base.update, such as the page keys that don't redraw, are found by
        /// comparing before and after, then sounded and redrawn.
        /// </summary>
        public override void update()
        {
            int pre_number = number;
            base.update();
            if (this.active)
            {
                if (this.number != pre_number)
                {
                    Rpg.Sound.play_cursor(player_index);
                    refresh();
                }
            }
        }
        internal override void cursor_down(bool wrap)
        {
            // Down goes from the number field to Cancel, and from Cancel back to the number field
            // only with wrap. OK is never left by up or down.
            if (index == 0)
            {
                index = 1;
            }
            else if (index == 1 && wrap)
            {
                index = 0;
            }
        }
        internal override void cursor_up(bool wrap)
        {
            if (index == 1)
            {
                index = 0;
            }
            else if (index == 0 && wrap)
            {
                index = 1;
            }
        }
        internal override void cursor_right(bool wrap)
        {
            // On the number field, right adds one. On the buttons, right goes from OK to Cancel,
            // and from Cancel to OK only with wrap.
            if (index == 0)
            {
                change_number(1, wrap);
            }
            else if (index == 2)
            {
                index = 1;
            }
            else if (index == 1 && wrap)
            {
                index = 2;
            }
        }
        internal override void cursor_left(bool wrap)
        {
            // On the number field, left subtracts one. Left goes from Cancel to OK, and from OK to
            // Cancel only with wrap.
            if (index == 0)
            {
                change_number(-1, wrap);
            }
            else if (index == 1)
            {
                index = 2;
            }
            else if (index == 2 && wrap)
            {
                index = 1;
            }
        }
        internal override bool cursor_pagedown()
        {
            // Adds 10 while the result stays below max, otherwise jumps to max: with max 25, 12
            // becomes 22 and 18 becomes 25.
            if (number + 10 < this.max)
            {
                number += 10;
            }
            else
            {
                if (number < this.max)
                    number = this.max;
            }
            return true;
        }
        internal override bool cursor_pageup()
        {
            // Subtracts 10 while the number is above 10, otherwise drops to 1: 15 becomes 5 and 7
            // becomes 1.
            if (number > 10)
            {
                number -= 10;
            }
            else
            {
                if (number != 1)
                    number = 1;
            }
            return true;
        }
        /// <summary>
        /// The number field confirms like OK. The window is deactivated before the handler runs,
        /// and the OK sound plays on both paths.
        /// </summary>
        internal override void process_ok()
        {
            if (!current_item_enabled)
            {
                PELRILOR.Rpg.Sound.play_buzzer();
                return;
            }
            Input.InputManager.update();
            deactivate();
            if (index == 1)
                call_cancel_handler();
            if (index == 2 || index == 0)
                call_ok_handler();
            PELRILOR.Rpg.Sound.play_ok();
        }
        /// <summary>
        /// Clamps to 1..max with no sound, no wrap and no update of the digit width.
        /// </summary>
        public void change_number(int amount)
        {
            number = Math.Max(Math.Min(number + amount, this.max), 1);
            refresh();
        }
        public void change_number(int amount, bool wrap)
        {
            int old = number;
            int newc = number + amount;
            // A change in digit count, such as 9 to 10, resizes the number field.
            if (old.ToString().Length != newc.ToString().Length)
            {
                calculate_cursor(newc);
                update_cursor();
            }
            // Past max, with wrap and already at max, the number goes round to 1. Otherwise it
            // stays at max, and the buzzer plays only if buzzer_played is not yet set. With max 5
            // and number 5, +1 gives 1 with wrap and 5 without.
            if (newc > max)
            {
                if (old == max & wrap)
                {
                    newc = 1;
                }
                else
                {
                    newc = max;
                    if (!buzzer_played)
                    {
                        PELRILOR.Rpg.Sound.play_buzzer();

                    }
                    buzzer_played = true;
                }
            }
            else if (newc <= 0)
            {
                // Below 1, the same rules apply in reverse: with wrap, 1 goes to max; otherwise
                // the number stays at 1.
                if (old == 1 & wrap)
                {
                    newc = max;
                }
                else
                {
                    newc = 1;
                    if (!buzzer_played)
                    {
                        PELRILOR.Rpg.Sound.play_buzzer();

                    }
                    buzzer_played = true;
                }
            }
            else
            {
                // Only steps that stay in range play the cursor sound.
                PELRILOR.Rpg.Sound.play_cursor(player_index);
            }
            number = newc;
            refresh();
        }

        internal override Base.Rect item_rect(int index)
        {
            // The number field sits 30 px left of the right-aligned spot, which leaves room for
            // the right arrow. Cancel is 88 wide at width − 112 and OK is at x 0, both at y 64.
            // Any other index gives null.
            int arrow_space = 24;
            switch (index)
            {
                case 0:
                    return new Base.Rect(cursor_x - 6 - arrow_space, line_height + 6, this.cursor_width, line_height);
                case 1:
                    return new Base.Rect(this.width - 88 - 24, 64, 88, line_height + 8);
                case 2:
                    return new Base.Rect(0, 64, 88, line_height + 8);
            }
            return null;
        }
    }
}
