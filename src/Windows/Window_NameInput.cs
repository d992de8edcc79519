using PELRILOR.Input;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
    /// <summary>
    /// Character table for typing a name with a gamepad, paired with a Window_TextEdit that shows
    /// the name. It is the on-screen keyboard of Window_VirtualKeyboard, whose keys go to the edit
    /// window instead of a text box: a character is appended while there is room, Space appends a
    /// space, Back deletes the last character, Enter confirms through the ":ok" handler and Esc
    /// cancels through the ":cancel" one. The edit window only appends at the end, so the cursor
    /// keys do nothing here.
    /// </summary>
    public class Window_NameInput : Window_VirtualKeyboard
    {
        Window_TextEdit edit_window;

        public Window_NameInput(int player_index, Window_TextEdit edit_window)
            : base(player_index, edit_window?.max_char ?? 0)
        {
            this.edit_window = edit_window;
        }

        public override void update()
        {
            base.update();
            if (!active || edit_window == null)
                return;
            update_keyboard();
            string key;
            while (active && (key = InputManager.GetKeyboardBuffer(this)) != null)
            {
                input(key);
            }
        }

        /// <summary>
        /// Applies one key of the table to the edit window.
        /// </summary>
        internal void input(string key)
        {
            switch (key.ToLowerInvariant())
            {
                case "back":
                    if (!edit_window.back())
                        Sound.play_buzzer();
                    break;
                case "esc":
                    if (cancel_enabled)
                        process_cancel();
                    else
                        Sound.play_buzzer();
                    break;
                case "enter":
                case "ok":
                    on_name_ok();
                    break;
                case "space":
                    if (!edit_window.add(" "))
                        Sound.play_buzzer();
                    break;
                case "«":
                case "»":
                case "|<":
                case ">|":
                    break;
                default:
                    if (!edit_window.add(key))
                        Sound.play_buzzer();
                    break;
            }
        }

        /// <summary>
        /// An empty name falls back to the default one; when that is empty too, the name is not
        /// accepted.
        /// </summary>
        void on_name_ok()
        {
            if (edit_window.name.Length == 0 && !edit_window.restore_default())
            {
                Sound.play_buzzer();
                return;
            }
            call_ok_handler();
        }
    }
}
