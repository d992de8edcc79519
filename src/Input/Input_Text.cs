/*
 * Holds a text buffer and a cursor that are edited through a virtual keyboard, and reports the
 * result through the onAccept and onCancel events. Setup seeds the buffer and cursor and calls
 * Reset, which reads the global ForceVKeyboard flag. Update does nothing unless that flag is set;
 * when it is set, Update runs UpdateVirtualKeyboard each frame. That method first settles whether
 * the keyboard should be visible and calls the show or hide delegates when visibility changes.
 * Otherwise it reads one token from the keyboard and turns it into a deletion, a cursor move, a
 * cancel, an accept, or inserted text.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Input
{

    public class Input_Text
    {
        /// <summary>
        /// Insertion point inside the buffer, kept between 0 and the buffer length by every edit
        /// below.
        /// </summary>
        public int cursorPos;
        double charTimes;
        private int new_line_count = 0;
        public string InputBuffer
        {
            set
            {
                // Null is stored as an empty string, and the cursor is clamped to the new length;
                // for example, with a cursor at 7 and a new value "abc", the cursor becomes 3.
                _inputBuffer = value ?? "";
                cursorPos = Math.Min(_inputBuffer.Length, cursorPos);
            }
            get => _inputBuffer;
        }

        private string _inputBuffer = "";

        private string oldPress = "";

        private int player_index;
        private bool ForceVKeyboard;

        protected bool virtualKeyboardVisible_old;
        protected bool virtualKeyboardVisible;

        public int nlines = 1;

        public bool allow_new_line
        {
            get
            {
                // With the default nlines of 1, this is never true; with nlines of 3, it allows up
                // to two newline characters.
                return new_line_count < nlines - 1;
            }
        }

        public bool has_virtual_keyboard
        {
            get
            {
                return virtualKeyboardVisible;
            }
        }


        public Action showVirtualKeyboard;
        public Action hideVirtualKeyboard;


        private IVirtualKeyboard _virtualKeyboard;

        public IVirtualKeyboard VirtualKeyboard
        {
            get => _virtualKeyboard;
            set => _virtualKeyboard = value;
        }

        private bool autoShownKeyboardOnGamepad;

        public event Action<string> onAccept;

        public event Action onCancel;

        public event Func<Keys[], bool> onCharInsertDetected;

        /// <summary>
        /// Setups this char input layout instance
        /// </summary>
        /// <param name="player_index">The player who should edit the buffer</param>
        /// <param name="starting_text">String which should already be in the input at the beginning</param>
        public void Setup(int player_index, string starting_text)
        {

            // A null starting text is treated as empty, so the Count and Length calls below always
            // have a string.
            if (starting_text == null)
                starting_text = "";

            this.player_index = player_index;
            // Reset runs before the buffer is assigned; it reloads ForceVKeyboard from
            // InputManager and hides a keyboard if one is attached.
            Reset();
            _inputBuffer = starting_text;
            cursorPos = starting_text.Length;
            new_line_count = starting_text.Count(x => x == '\n');

            // Drops any handlers left over from an earlier session each time input is set up
            // again.
            onCharInsertDetected = null;
        }

        public void onGamepadAccept()
        {
            // Makes Update start driving the virtual keyboard until EndInput or Reset reloads the
            // global setting.
            ForceVKeyboard = true;
        }

        private void Reset()
        {
            // Both branches hide an attached keyboard, but only the forced branch also clears the
            // visibility flags and the one-time auto-show flag.
            ForceVKeyboard = InputManager.ForceVKeyboard;
            if (ForceVKeyboard)
            {
                if (_virtualKeyboard != null)
                    hideVirtualKeyboard?.Invoke();
                virtualKeyboardVisible = false;
                virtualKeyboardVisible_old = false;
                autoShownKeyboardOnGamepad = false;
            }
            else
            {
                if (_virtualKeyboard != null)
                    hideVirtualKeyboard?.Invoke();
            }
        }

        public void dispose()
        {
            if (_virtualKeyboard != null)
                hideVirtualKeyboard?.Invoke();
        }

        public void refresh_new_line_count()
        {
            new_line_count = _inputBuffer.Count(x => x == '\n');
        }

        public void Update()
        {

            if (ForceVKeyboard)
            {
                UpdateVirtualKeyboard();
            }
        }


        public void process_confirm()
        {
            onAccept?.Invoke(_inputBuffer);
        }

        private void process_cancel()
        {
            onCancel?.Invoke();
        }

        private void UpdateVirtualKeyboard()
        {
            // The old value is taken before the desired state is applied, so any change made below
            // is caught by the change check.
            virtualKeyboardVisible = _virtualKeyboard?.visible ?? false;
            virtualKeyboardVisible_old = virtualKeyboardVisible;

            //switch to gamepad input mode when pressing the confirm button on a real gamepad
            if (InputManager.buttonClick(player_index, Buttons.A) && !InputManager.is_virtual_gamepad)
            {
                // Switching to Gamepad mode here affects the visibility decision in this same
                // frame.
                InputManager.onFavoriteInputModeChanged(player_index, InputMode.Gamepad);
            }

            // This method is reached only while ForceVKeyboard is set, so the desired value is
            // true and the toggle below can only make the keyboard visible.
            bool desiredPlatformIsVisible = InputManager.favoriteInput[player_index] == InputMode.Gamepad || ForceVKeyboard;
            if (!desiredPlatformIsVisible && virtualKeyboardVisible || desiredPlatformIsVisible && !virtualKeyboardVisible)
            {
                virtualKeyboardVisible = !virtualKeyboardVisible;
            }
            // Auto-shows the keyboard once in Gamepad mode; the flag stops this until Reset clears
            // it.
            if (!virtualKeyboardVisible && InputManager.favoriteInput[player_index] == InputMode.Gamepad && !autoShownKeyboardOnGamepad)
            {
                virtualKeyboardVisible = true;
                autoShownKeyboardOnGamepad = true;
            }



            //detected change
            if (virtualKeyboardVisible != virtualKeyboardVisible_old)
            {
                // Show is requested only when no keyboard instance exists, and hide only when one
                // does; the return makes token handling wait until the next frame.
                if (virtualKeyboardVisible && _virtualKeyboard == null)
                {
                    showVirtualKeyboard?.Invoke();
                }
                else if (_virtualKeyboard != null && !virtualKeyboardVisible)
                {
                    hideVirtualKeyboard?.Invoke();
                }
                return;
            }

            //handle input
            if (virtualKeyboardVisible && _virtualKeyboard != null)
            {
                _virtualKeyboard.update_keyboard();
                // A null token means the keyboard produced nothing this frame.
                string buffer = InputManager.GetKeyboardBuffer(_virtualKeyboard);
                if (buffer != null)
                {
                    // The lower-cased copy is used to match command words, while buffer keeps the
                    // original case for insertion.
                    var low = buffer.ToLowerInvariant();

                    if (low == "back")
                    {
                        // For example, with "abc" and the cursor at 2, this gives "ac" with the
                        // cursor at 1; at position 0, the key cancels instead.
                        if (cursorPos > 0)
                        {
                            _inputBuffer = _inputBuffer.Remove(cursorPos - 1, 1);
                            cursorPos--;
                            buffer = "";
                            low = "";
                        }
                        else
                        {
                            // InputManager.update is called before the cancel and confirm events
                            // fire.
                            InputManager.update();
                            process_cancel();
                            buffer = "";
                            low = "";
                        }
                    }

                    // The word "space" becomes a literal space that the insertion step below adds.
                    if (low == "space")
                    {
                        buffer = " ";
                        low = " ";
                    }

                    if (low == "esc")
                    {
                        InputManager.update();
                        process_cancel();
                        buffer = "";
                        low = "";
                    }

                    // Accept sends the current buffer to onAccept and inserts nothing.
                    if (low == "ok" || low == "enter")
                    {
                        InputManager.update();
                        process_confirm();
                        buffer = "";
                        low = "";
                    }

                    // The glyph tokens only move the cursor, which stays within 0 to the buffer
                    // length, and insert nothing.
                    if (buffer == "»")
                    {
                        buffer = "";
                        low = "";
                        if (cursorPos != _inputBuffer.Length)
                        {
                            cursorPos++;
                        }
                    }

                    if (buffer == "«")
                    {
                        buffer = "";
                        low = "";
                        if (cursorPos > 0)
                        {
                            cursorPos--;
                        }
                    }

                    if (buffer == "|<")
                    {
                        buffer = "";
                        low = "";
                        cursorPos = 0;
                    }

                    if (buffer == ">|")
                    {
                        buffer = "";
                        low = "";
                        cursorPos = _inputBuffer.Length;
                    }



                    // Any token still left is inserted at the cursor; for example, "ac" with the
                    // cursor at 1 and "b" gives "abc" with the cursor at 2. A token of several
                    // characters moves the cursor by its full length.
                    var s = buffer;
                    if (s != "")
                    {
                        if (_inputBuffer.Length == cursorPos)
                        {
                            _inputBuffer = _inputBuffer + s;
                        }
                        else
                        {

                            _inputBuffer = _inputBuffer.Insert(cursorPos, s);
                        }

                        cursorPos += s.Length;
                    }
                }

            }
        }

        public void EndInput()
        {
            // Restores the global setting, which undoes a force set by onGamepadAccept.
            ForceVKeyboard = InputManager.ForceVKeyboard;
        }
    }
}
