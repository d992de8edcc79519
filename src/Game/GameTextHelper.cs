/*
 * Turns input commands, keys and buttons into text with the game's message escape codes, choosing
 * by each player's favorite input mode. convert_hotkey for a command looks up its mapping and
 * tries hotkey2icon for an icon index from the platform terms, emitting \I[n]. Failing that, it
 * falls back to a button name, a keyboard label built by get_key_text, blank spaces for virtual
 * gamepads, or the localized generic_invalid term. get_button_icon and get_extra_button_icon
 * supply stick and direction icons for raw buttons.
 */
using PELRILOR;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;

namespace PELRILOR.Game
{
    public class GameTextHelper
    {

        /// <summary>
        /// Looks up the command's mapping, leaving keys null when the command is unmapped, and
        /// hands it to the three-argument overload.
        /// </summary>
        public static string convert_hotkey(int player_index, Command x)
        {
            CommandList keys;
            InputManager.input_mapping.TryGetValue(x, out keys);
            return convert_hotkey(player_index, x, keys);
        }

        /// <summary>
        /// Only "MAP" is handled: keyboard players get the M key label, and any other input mode
        /// gets the CTRL and Y hotkeys joined by " + "; every other name returns the localized
        /// generic_invalid term.
        /// </summary>
        public static string convert_hotkey(int player_index, string command_name)
        {
            if (command_name == "MAP")
            {
                if (InputManager.favoriteInput[player_index] == InputMode.Keyboard)
                    return convert_hotkey(player_index, Keys.M);
                else
                    return convert_hotkey(player_index, PELRILOR.Input.Command.CTRL) + " + " + convert_hotkey(player_index, PELRILOR.Input.Command.Y);

            }

            else
                return DataBase.system.terms.commands["generic_invalid"].name.localization;

        }

        /// <summary>
        /// Builds a key label from the key name, or from Ctrl, Alt or Shift for the left modifier
        /// keys, which a Platform_PC_ term may replace. The label is drawn over icon pieces whose
        /// count grows with its length, and x tracks their width.
        /// </summary>
        static string get_key_text(Keys k)
        {
            string res = "";
            var terms = DataBase.system.terms.platform;
            // Width of the background drawn so far; each icon piece adds 24.
            var x = 24;

            string c = "";
            if (k == Keys.LeftControl)
                c = "Ctrl";
            else if (k == Keys.LeftAlt)
                c = "Alt";
            else if (k == Keys.LeftShift)
                c = "Shift";
            else
                c = k.ToString();

            Term term;
            // A Platform_PC_ term, when present, replaces the label, so the piece count below
            // follows the replaced text's length.
            if (DataBase.system.terms.platform_pc.TryGet("Platform_PC_" + c, out term))
                c = (string)term.name;

            // Labels of zero or one character use a single icon, leaving x at 24.
            if (c.Length <= 1)
            {
                res = string.Format("\\RP\\I[{0}]\\RSP", terms[21].icon_index);
            }

            else
            {
                // Middle pieces: for "Shift" (5 chars) line = 4/2 - 1 = 1, giving start, one
                // middle and end pieces and x = 24 + 24 + 24 = 72; for "Ctrl" line = 3/2 - 1 = 0,
                // so x = 48. Max keeps line from going to -1 for two-character labels.
                var line = (c.Length - 1) / 2 - 1;
                line = Math.Max(0, line);
                res = string.Format("\\RP\\I[{0}]", terms[22].icon_index);
                for (int k1 = 0; k1 < line; k1++)
                {
                    res += string.Format("\\I[{0}]", terms[23].icon_index);
                    x += 24;

                }
                res = res + string.Format("\\I[{0}]\\RSP", terms[24].icon_index);
                x += 24; // after the last ending sprite we have to move on

            }


            // Appends a CENTER code carrying the accumulated width x, then the label itself,
            // framed by \x07 control characters.
            var message = res + "\x07" + "}" + "\x07" + "}" + "\\_\\_"
                + "\x07"
                + "CENTER[" + x.ToString() + "]"
                + c
                + "\x07";
            return message;
        }
        /// <summary>
        /// Prefers an icon from hotkey2icon. Otherwise gamepad players get the enum name of the
        /// first mapped button and keyboard players the label of the first mapped key, where an
        /// empty list yields the enum's default value. Virtual gamepad modes get three spaces and
        /// any other mode gets the invalid term. keys is dereferenced in the gamepad and keyboard
        /// branches.
        /// </summary>
        public static string convert_hotkey(int player_index, Command x, CommandList keys)
        {

            int button_num = hotkey2icon(player_index, x, keys);
            // An icon index of 0 counts as no icon, the same as the -1 returned for unmatched
            // commands.
            if (button_num > 0)
                return string.Format("\\I[{0}]", button_num);
            else if (InputManager.favoriteInput[player_index] == InputMode.Gamepad)
                return keys.buttons.FirstOrDefault().ToString();
            else if (InputManager.favoriteInput[player_index] == InputMode.Keyboard)
            {
                var k = keys.keys.FirstOrDefault();
                return get_key_text(k);

            }
            else if (InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid || InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_ControllerStyle)
                return "   ";

            return DataBase.system.terms.commands["generic_invalid"].name.localization;
        }
        public static string convert_hotkey(int player_index, Keys key)
        {
            return get_key_text(key);
        }

        /// <summary>
        /// A thumbstick direction combines the stick icon, wrapped in \RP…\RSP, with a direction
        /// icon from get_extra_button_icon. Other listed buttons use a single icon, and unlisted
        /// ones get the invalid term.
        /// </summary>
        public static string convert_hotkey(int player_index, Buttons button)
        {
            int button_num = get_button_icon(button);
            if (button_num > 0)
            {
                var extra_icon_num = get_extra_button_icon(button);
                if (extra_icon_num > 0)
                    return string.Format("\\RP\\I[{0}]\\RSP\\I[{1}]", button_num, extra_icon_num);
                else
                    return string.Format("\\I[{0}]", button_num);
            }
            else
                return DataBase.system.terms.commands["generic_invalid"].name.localization;
        }

        /// <summary>
        /// Maps each button to an icon index from the platform terms. Every direction of a stick
        /// shares that stick's icon, and unlisted buttons return -1.
        /// </summary>
        public static int get_button_icon(Buttons button)
        {

            var terms = DataBase.system.terms.platform;
            switch (button)
            {
                case Buttons.A:
                    return terms[0].icon_index;
                case Buttons.B:
                    return terms[1].icon_index;
                case Buttons.X:
                    return terms[2].icon_index;
                case Buttons.Y:
                    return terms[3].icon_index;
                case Buttons.LeftTrigger:
                    return terms[6].icon_index;
                case Buttons.RightTrigger:
                    return terms[7].icon_index;
                case Buttons.LeftShoulder:
                    return terms[4].icon_index;
                case Buttons.RightShoulder:
                    return terms[5].icon_index;
                case Buttons.Start:
                    return terms[8].icon_index;
                case Buttons.Back:
                    return terms[9].icon_index;
                case Buttons.LeftStick:
                case Buttons.LeftThumbstickLeft:
                case Buttons.LeftThumbstickUp:
                case Buttons.LeftThumbstickDown:
                case Buttons.LeftThumbstickRight:
                    return terms[10].icon_index;
                case Buttons.RightStick:
                case Buttons.RightThumbstickUp:
                case Buttons.RightThumbstickDown:
                case Buttons.RightThumbstickRight:
                case Buttons.RightThumbstickLeft:
                    return terms[11].icon_index;
                case Buttons.DPadDown:
                    return terms[12].icon_index;
                case Buttons.DPadLeft:
                    return terms[13].icon_index;
                case Buttons.DPadRight:
                    return terms[14].icon_index;
                case Buttons.DPadUp:
                    return terms[15].icon_index;
                default:
                    return -1;

            }

        }
        /// <summary>
        /// Returns the direction overlay icon for thumbstick directions, the same one for both
        /// sticks, and 0 for any other button.
        /// </summary>
        public static int get_extra_button_icon(Buttons button)
        {
            var terms = DataBase.system.terms.platform;
            switch (button)
            {
                case Buttons.LeftThumbstickLeft:
                case Buttons.RightThumbstickLeft:
                    return terms[33].icon_index;
                case Buttons.RightThumbstickRight:
                case Buttons.LeftThumbstickRight:
                    return terms[34].icon_index;
                case Buttons.RightThumbstickUp:
                case Buttons.LeftThumbstickUp:
                    return terms[35].icon_index;
                case Buttons.RightThumbstickDown:
                case Buttons.LeftThumbstickDown:
                    return terms[36].icon_index;
                default:
                    return 0;

            }

        }

        /// <summary>
        /// Gives an icon in two cases only. In gamepad mode, Move always shows the left stick icon
        /// and other commands show their first mapped button, falling back to the left stick when
        /// unmapped. In keyboard mode, only Move has an icon. Everything else returns -1.
        /// </summary>
        public static int hotkey2icon(int player_index, Command x, CommandList keys = null)
        {
            if (keys == null)
                InputManager.input_mapping.TryGetValue(x, out keys);

            if (InputManager.favoriteInput[player_index] == InputMode.Gamepad)
            {

                var b = Buttons.LeftStick;
                // An empty button list yields the enum's default value, which no case in
                // get_button_icon matches, so the result is -1.
                if (keys != null && x != Command.Move)
                    b = keys.buttons.FirstOrDefault();
                return get_button_icon(b);

            }
            else if (InputManager.favoriteInput[player_index] == InputMode.Keyboard && x == Command.Move)
            {
                return DataBase.system.terms.platform[25].icon_index;
            }
            return -1;
        }



    }
}
