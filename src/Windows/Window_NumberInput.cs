/*
 * Lets a player enter a non-negative number one digit at a time and writes it back to a message
 * variable. start reads the digit count and the variable's current value from the player's message
 * state, clamps the value, then sizes, places, draws, opens and activates the window. Each update
 * while visible moves the cursor, changes the selected digit, handles confirm or cancel, and moves
 * the cursor box. Both the cursor box and the drawn digits use item_rect, so they line up in
 * 20-pixel slots.
 */
namespace PELRILOR.Windows
{
    using System;

    using PELRILOR.Base;
    using PELRILOR.Input;
    using PELRILOR.Rpg;

    public class Window_NumberInput : Window_Base
    {
        private Window_Message message_window;

        private int number;
        private int digits_max;

        private int index;

        internal Window_NumberInput(Window_Message message_window)
        {
            // Copying player_index from the message window makes input, sounds and message state
            // all refer to the same player.
            player_index = message_window.player_index;

            initialize(message_window);
        }

        public void initialize(Window_Message message_window)
        {
            this.message_window = message_window;
            initialize(0, 0, 0, 0);
            number = 0;
            digits_max = 1;
            index = 0;
            // The window starts closed and inactive and only takes input after start opens and
            // activates it.
            openness = 0;
            deactivate();
        }

        public void start()
        {
            digits_max = Game.GameLogic.messages[player_index].num_input_digits_max;
            number = Game.GameLogic.messages[player_index].get_choice_variable(Game.GameLogic.messages[player_index].num_input_variable_id);
            // This clamps the value to what the digits can show: with digits_max 3 the upper bound
            // is 10^3 - 1 = 999, and a negative value becomes 0.
            number = Math.Min(Math.Max(number, 0), (int)Math.Pow(10, digits_max) - 1);
            index = 0;
            reposition();
            create_contents();
            refresh();
            open();
            activate(true);
        }

        public void reposition()
        {
            // Each digit slot is 20 pixels wide, plus padding on both sides.
            width = digits_max * 20 + padding * 2;
            height = fitting_height(1);

            x = (viewport_width - width) / 2;

            // A message window in the lower half gets the input 8 pixels above it; otherwise the
            // input goes 8 pixels below it.
            if (message_window.y >= viewport_height / 2)
                y = message_window.y - height - 8;
            else
                y = message_window.y + message_window.height + 8;
        }

        public void cursor_right(bool wrap)
        {
            // Without wrap the cursor stops at the last digit; the caller passes the trigger state
            // as wrap.
            if (index < digits_max - 1 || wrap)
                index = (index + 1) % digits_max;
        }

        public void cursor_left(bool wrap)
        {
            // Adding digits_max - 1 before the modulo keeps the result non-negative: index 0 with
            // 4 digits goes to 3.
            if (index > 0 || wrap)
                index = (index + digits_max - 1) % digits_max;
        }

        public override void update()
        {
            if (!visible)
                return;

            base.update();

            process_cursor_move();
            process_digit_change();
            process_handling();
            update_cursor();
        }

        public void process_cursor_move()
        {
            if (!active)
                return;

            int last_index = index;

            if (InputManager.repeat(player_index, Command.RIGHT))
                cursor_right(InputManager.trigger(player_index, Command.RIGHT, true));

            if (InputManager.repeat(player_index, Command.LEFT))
                cursor_left(InputManager.trigger(player_index, Command.LEFT, true));

            if (index != last_index)
                Sound.play_cursor(player_index);
        }
        public void process_digit_change()
        {
            if (!active)
                return;

            if (InputManager.repeat(player_index, Command.UP) ||
                InputManager.repeat(player_index, Command.DOWN))
            {
                Sound.play_cursor(player_index);
                // Index 0 is the leftmost, most significant digit. With digits_max 3 and index 1,
                // place is 10; for 352, n is 5, number drops to 302, and UP then gives 362.
                int place = (int)Math.Pow(10, digits_max - 1 - index);
                int n = number / place % 10;
                number -= n * place;
                if (InputManager.repeat(player_index, Command.UP))
                    n = (n + 1) % 10;
                // Adding 9 modulo 10 steps down with wrap, so 0 becomes 9. If UP and DOWN are both
                // held, the two steps cancel out.
                if (InputManager.repeat(player_index, Command.DOWN))
                    n = (n + 9) % 10;
                number += n * place;
                refresh();
            }
        }

        public void process_handling()
        {
            if (!active)
                return;

            if (InputManager.trigger(player_index, Command.C, true))
            {
                process_ok();
                return;
            }
            if (InputManager.trigger(player_index, Command.B, true))
            {
                process_cancel();
                return;
            }
        }

        public void process_ok()
        {
            Sound.play_ok();
            Game.GameLogic.messages[player_index].set_choice_variable(
              number, Game.GameLogic.messages[player_index].num_input_variable_id);
            // Deactivating before closing stops the later process_ steps from acting on input
            // again.
            deactivate();
            close();
        }
        public void process_cancel()
        {
        }

        internal Rect item_rect(int index)
        {
            return new Rect(index * 20, 0, 20, line_height);
        }

        public override void refresh()
        {
            contents.clear(true);

            change_color(normal_color);

            // This pads to eight digits and keeps the last digits_max of them, so leading zeros
            // show: 42 with 3 digits gives "00000042", then "042".
            string s = string.Format("{0:00000000}", number);
            s = s.Substring(8 - digits_max, digits_max);
            (digits_max).Times(delegate(int i)
            {
                Rect rect = item_rect(i);
                rect.x += 1;
                draw_text(rect, s.Substring(i, 1), 1);
            });
        }

        public void update_cursor()
        {
            cursor_rect.set(item_rect(index));
        }
    }
}
