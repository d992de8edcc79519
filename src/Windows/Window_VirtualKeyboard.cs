/*
 * On-screen keyboard laid out as a 15 by 4 grid of 60 keys, with two key pages loaded for the
 * current language. update_keyboard reads gamepad shortcuts, touches and the confirm command;
 * update itself only runs base.update. Every key goes through Process: Caps and Shift switch the
 * page, and any other key's string is queued in buffer for the caller. Keys such as Enter, Back,
 * Esc and Space are queued as their names. The touch system stays overridden from construction
 * until dispose.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using PELRILOR.Base;
using PELRILOR.Input;
namespace PELRILOR.Windows
{
    public class Window_VirtualKeyboard : Window_Selectable, IVirtualKeyboard
    {
        int button_width = 32;
        int button_height = 24;
        const int _col_max = 15;
        const int r_max = 4;
        const int _item_max = 60;

        /// <summary>
        /// Keys typed and not yet taken, in typing order; the buffer property exposes this queue
        /// and can replace it.
        /// </summary>
        internal Queue<string> _buffer = new Queue<string>();
        /// <summary>
        /// Two pages: index 0 is the normal layout and 1 the Caps/Shift layout. Each list needs at
        /// least 60 entries.
        /// </summary>
        internal List<string>[] table;
        private int page;
        private bool caps;
        int xoff, yoff;
        private Buttons button_for_confirm = Buttons.Start;
        private Buttons button_for_caps = Buttons.Y;
        private Buttons button_for_shift = Buttons.LeftStick;
        private Buttons button_for_close = Buttons.Back;
        private Command button_for_space = Command.X;
        private Command button_for_back = Command.B;
        bool confirmed_via_touch;
        bool never_released, released;
        public Window_VirtualKeyboard(int player_index, int max_chars)
        {
            this.player_index = player_index;

            List<string> keys1 = null, keys2 = null;
            var lng = Rpg.LanguagePreferences.Languages[LocString.lang];
            // Layouts are looked up by language name plus "1" or "2", and fall back to the English
            // pair when missing.
            if (!LanguagePreferences.GetKeyboard(lng + "1", out keys1))
                LanguagePreferences.GetKeyboard("eng1", out keys1);
            if (!LanguagePreferences.GetKeyboard(lng + "2", out keys2))
                LanguagePreferences.GetKeyboard("eng2", out keys2);

            table = new List<string>[] { keys1, keys2 };
            // Square keys sized to fit 15 across the render width, capped at 48. Width 1280 gives
            // 48, and width 480 gives (480 − 24) / 15 = 30.
            this.button_width = Math.Min(48, (Base.GraphicSettings.render_width - 2 * spacing_horizontal) / 15);
            this.button_height = button_width;
            // The window is sized from the last key's rectangle, so the button sizes must be set
            // first.
            var l = item_rect(item_max - 1);
            this.initialize(0, 0, l.right + 2 * spacing_horizontal,
            l.bottom + this.spacing_vertical * 2);
            this.refresh();
            this.active = true;
            // Starts on index 29, which is row 1, column 14.
            this.index = 29;

            // Touch is overridden while the keyboard is open, and this player's input sleeps
            // briefly on opening.
            InputManager.override_touch_system = true;
            InputManager.sleep(player_index, 5);
        }

        internal override bool ok_enabled
        {
            get
            {
                return true;
            }
        }
        internal override int col_max
        {
            get
            {
                return _col_max;
            }
        }
        internal override int item_max
        {
            get
            {
                return _item_max;
            }
        }
        internal override int spacing_horizontal
        {
            get
            {
                return 12;
            }
        }
        internal override int spacing_vertical
        {
            get
            {
                return 12;
            }
        }
        internal string character
        {
            get
            {
                // Indexes past the grid give an empty string.
                if (index >= _item_max)
                    return "";
                return table[page][index];
            }
        }

        internal override void cursor_down(bool wrap)
        {
            // Without wrap, moves only when not on the bottom row (index below 45). With wrap, it
            // moves modulo 60, so 50 goes to 5 in the same column.
            if (index < _item_max - col_max || wrap)
            {
                index = (((index + col_max) % _item_max));
            }
        }
        internal override void cursor_up(bool wrap)
        {
            // Adding 45 modulo 60 moves up one row: 20 goes to 5, and with wrap 3 goes to 48.
            if (index >= col_max || wrap)
            {
                index = (((index + (_item_max - col_max)) % _item_max));
            }
        }
        internal override void cursor_right(bool wrap)
        {
            // Right stays in its row. At column 14 it moves only with wrap, back to column 0, so
            // 14 goes to 0.
            if (((index % col_max) < (col_max - 1)))
            {
                index += 1;
            }
            else
            {
                if (wrap)
                    index -= ((col_max - 1));
            }
        }
        internal override void cursor_left(bool wrap)
        {
            // At column 0, wrap jumps to column 14 of the same row.
            if (index % col_max > 0)
            {
                index -= 1;
            }
            else
            {
                if (wrap)
                    index += ((col_max - 1));
            }
        }
        /// <summary>
        /// Page keys are not handled.
        /// </summary>
        internal override bool cursor_pagedown()
        {
            return false;
        }
        internal override bool cursor_pageup()
        {
            return false;
        }
        internal sealed override Rect item_rect(int index)
        {
            Rect rect = new Rect();
            // Keys are laid out by rows: the column is index mod 15 and the row is index div 15,
            // offset by xoff and yoff.
            rect.x = (xoff + ((index % col_max) * button_width));
            rect.y = (yoff + ((index / col_max) * button_height));
            rect.width = button_width;
            rect.height = button_height;
            return rect;
        }

        public Queue<string> buffer { get { return _buffer; } set { _buffer = value; } }

        /// <summary>
        /// Triggers and shoulders queue "|&lt;", "&gt;|", "«" and "»" as ordinary keys. Clicks fire
        /// once, while Back and Space use repeat so holding them repeats. Enter and Esc also put
        /// input to sleep after queueing.
        /// </summary>
        private void UpdateGamepad()
        {
            if (InputManager.buttonClick(player_index, Buttons.LeftTrigger))
            {
                this.Process("|<");
            }
            if (InputManager.buttonClick(player_index, Buttons.RightTrigger))
            {
                this.Process(">|");
            }
            if (InputManager.buttonClick(player_index, Buttons.LeftShoulder))
            {
                this.Process("«");
            }
            if (InputManager.buttonClick(player_index, Buttons.RightShoulder))
            {
                this.Process("»");
            }
            if (InputManager.buttonClick(player_index, button_for_caps))
            {
                this.Process("Caps");
            }
            if (InputManager.buttonClick(player_index, button_for_shift))
            {
                this.Process("Shift");
            }
            if (InputManager.buttonClick(player_index, button_for_confirm))
            {
                this.Process("Enter");
                InputManager.sleep(player_index, 10);
            }
            if (InputManager.buttonRepeat(player_index, button_for_back))
            {
                this.Process("Back");
            }
            if (InputManager.buttonClick(player_index, button_for_close))
            {
                this.Process("Esc");
                InputManager.sleep(player_index, 5);
            }
            if (InputManager.buttonRepeat(player_index, button_for_space))
            {
                this.Process("Space");
            }
        }

        private void UpdateTouch()
        {
            int touchCount = 0;
            foreach (var touch in InputManager.game_space_touches)
            {
                if (touch.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Invalid) continue;
                // The row comes from the touch Y relative to the contents, offset by 12 to match
                // spacing_vertical; the column comes from X in the same way. Touches outside the
                // 15 by 4 grid are ignored.
                var row_num = (int)(touch.Position.Y - (contents_pos.Y + rectangle.Y + 12)) / button_height;
                if (row_num >= 0 && row_num < r_max)
                {
                    int col_num = (int)(touch.Position.X - (contents_pos.X + rectangle.X)) / button_width;
                    if (col_num >= 0 && col_num < col_max)
                    {
                        int index = row_num * col_max + col_num;
                        touchCount++;
                        // A touch on a key other than the cursor's moves the cursor and ends the
                        // scan. Lifting the touch on the key already under the cursor confirms it,
                        // so a tap held over one frame selects first and types on release.
                        if (this.index != index)
                        {
                            this.index = index;
                            return;
                        }
                        else if (touch.State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Released)
                        {
                            confirmed_via_touch = true;
                        }
                    }
                }
            }
        }

        public override void update()
        {
            base.update();
        }
        internal override bool process_handling()
        {
            // Every path returns false.
            if (!is_open || !active)
                return false;
            if (!keyboard_can_move)
                return false;
            return false;
        }
        public void update_keyboard()
        {
            UpdateGamepad();
            UpdateTouch();
            // A touch confirm replaces the C command for this frame.
            if (confirmed_via_touch)
            {
                this.process_ok();
                confirmed_via_touch = false;
            }
            else
            {
                // After opening, C is ignored until it has been seen up while input is awake, so a
                // press held from before does not type. After that, holding C repeats the key.
                if (!released)
                {
                    if ((!InputManager.sleeping(player_index)) && InputManager.buttonUp(player_index, Command.C))
                    {
                        released = true;
                    }
                }
                else
                {
                    if (InputManager.buttonRepeat(player_index, Command.C))
                    {
                        this.process_ok();
                    }
                }
            }
        }

        internal override void process_ok()
        {
            // An index past the grid yields "", which is queued like any key.
            this.Process(this.character);
        }
        private void Process(string character)
        {
            PELRILOR.Rpg.Sound.play_cursor(player_index);
            // The comparisons ignore case, so "CAPS" and "SHIFT" labels match. Both keys toggle
            // between the pages. Caps turns caps on when it lands on page 1, and Shift turns it
            // off.
            if (character.ToLowerInvariant() == "caps")
            {
                this.page = this.page != 0 ? this.page = 0 : this.page = 1;
                if (this.page == 1)
                    this.caps = true;
                this.refresh();
            }
            else if (character.ToLowerInvariant() == "shift")
            {
                this.page = this.page != 0 ? this.page = 0 : this.page = 1;
                this.caps = false;
                this.refresh();
            }
            else
            {
                // Shift works once: with page 1 open and caps off, the page returns to 0 before
                // the typed key is queued. Under Caps, page 1 stays.
                if (page != 0 && caps == false)
                {
                    this.page = 0;
                    this.refresh();
                }
                _buffer.Enqueue(character);
            }
        }
        internal override void draw_item(int index)
        {
            Rect item_rect = this.item_rect(index);
            int txt_offset = 10;
            string j = table[page][index];
            Command vc = Command.EMPTY;
            Buttons vb = 0;
            // Labels that match a gamepad shortcut get a hint under the text: a button icon for a
            // Buttons value, hotkey text for a Command. These labels are drawn 8 px higher to make
            // room, and other labels are centred.
            if (j == "«")
            {
                vb = Buttons.LeftShoulder;
            }
            else if (j == "»")
            {
                vb = Buttons.RightShoulder;
            }
            else if (j == "Caps" || j == "CAPS")
            {
                vb = this.button_for_caps;
            }
            else if (j == "Shift" || j == "SHIFT")
            {
                vb = this.button_for_shift;
            }
            else if (j == "Enter")
            {
                vb = this.button_for_confirm;
            }
            else if (j == "Back")
            {
                vc = this.button_for_back;
            }
            else if (j == "Space")
            {
                vc = this.button_for_space;
            }
            if (vc > 0)
            {
                this.draw_text(item_rect.x + 1, item_rect.y + (item_rect.height - 24) / 2 - 8, item_rect.width - 2, 24,j, 1);
                this.draw_text_ex(item_rect.x + 1, item_rect.y + (item_rect.height - 24) / 2 + txt_offset, PELRILOR.Game.GameTextHelper.convert_hotkey(player_index,vc), item_rect.width - 2, 24, 1, false, 0);
            }
            else if (vb > 0)
            {
                this.draw_text(item_rect.x + 1, item_rect.y + (item_rect.height - 24) / 2 - 8, item_rect.width - 2, 24, j, 1);
                this.draw_icon(PELRILOR.Game.GameTextHelper.get_button_icon(vb), item_rect.x + 1, item_rect.y + (item_rect.height - 24) / 2 + txt_offset);
            }
            else
            {
                this.draw_text(item_rect.x + 1, item_rect.y + (item_rect.height - 24) / 2, item_rect.width - 2, 24, j, 1);
            }
        }
        public override void dispose()
        {
            // The touch override is lifted and player 0's input sleeps for _col_max, 15, before
            // base disposal.
            InputManager.override_touch_system = false;
            InputManager.sleep(0, _col_max);
            base.dispose();
        }
    }
}
