/*
 * Edits the player's input bindings on a copy and writes it back only on save. The constructor
 * copies the live mapping into one editable list per command, leaving out reserved keys and
 * buttons. The window has two modes. Key mode shows one selectable row per command. Value mode
 * turns the same rows into a grid of four binding slots. Confirming a slot opens a capture popup,
 * and update then polls for a press, checks it with check_assign and puts it into the slot. Cancel
 * from key mode scans for conflicts; if anything changed, a save prompt decides whether the copies
 * go to InputManager.input_mapping and GameLogic.options.custom_input_mapping.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Windows
{
    internal class Window_ControlsConfiguration : Window_Selectable
    {
        /// <summary>
        /// Row order for the whole window: controls[i] and every row index refer to keys[i], and
        /// the name of each command is used to build its "Command_" vocabulary key.
        /// </summary>
        private Command[] keys =
        {
            Command.C,
            Command.B,
            Command.X,
            Command.Y,
            Command.A,
            Command.L,
            Command.R,
            Command.CTRL,
            Command.SHIFT,
            Command.START,
            Command.DOWN,
            Command.LEFT,
            Command.RIGHT,
            Command.UP,
        };

        /// <summary>
        /// Commands listed here may share an input with any other row. check_assign drops them from
        /// the set it compares against, and skips the conflict test entirely when the edited row is
        /// one of them.
        /// </summary>
        private Command[] allowed_double_assigments =
        {
            Command.X,
            Command.A,
            Command.SHIFT,
            Command.CTRL,
            Command.Y,
        };

        private Command[] movec =
        {
            Command.DOWN,
            Command.LEFT,
            Command.RIGHT,
            Command.UP,
        };

        /// <summary>
        /// Editable bindings, parallel to keys; edits stay here and reach the live mapping only in
        /// save_and_exit.
        /// </summary>
        private CommandList[] controls;
        /// <summary>
        /// Slots per row in value mode; it also scales the key-mode index when the grid is entered.
        /// </summary>
        private int columns_in_value_mode;

        private int col_width;
        /// <summary>
        /// Horizontal offset of the row labels; it is also subtracted from the width in the column
        /// math.
        /// </summary>
        private int lx = 6;
        /// <summary>
        /// Switches col_max between 1 and columns_in_value_mode, which in turn changes item_max and
        /// how index is split into row and slot.
        /// </summary>
        private bool value_mode;

        /// <summary>
        /// These keys are filtered out when bindings are loaded and rejected as ReservedKey when
        /// captured, so they never occupy an editable slot.
        /// </summary>
        private Keys[] unassignable_keys =
        {
            Keys.Enter,
            Keys.Escape,
            Keys.Up,
            Keys.Left,
            Keys.Right,
            Keys.Down,
            Keys.D1,
            Keys.D2,
            Keys.D3,
            Keys.D4,
            Keys.D5,
            Keys.D6,
            Keys.D7,
            Keys.D8,
            Keys.D9,
            Keys.Tab,
        };

        /// <summary>
        /// Gamepad counterpart of unassignable_keys, handled the same way on load and on capture.
        /// </summary>
        private Buttons[] unassignable_buttons =
        {
           Buttons.LeftTrigger,
           Buttons.RightTrigger,
           Buttons.LeftShoulder,
           Buttons.RightShoulder,
           Buttons.A,
           Buttons.B,
           Buttons.X,
           Buttons.Y,
           };

        public Window_ControlsConfiguration(int player_index, Window_Help help_window, int init_width, int init_height)
        {
            this.player_index = player_index;
            this.help_window = help_window;
            var ct = new List<CommandList>();

            controls = new CommandList[keys.Length];
            columns_in_value_mode = 4;

            // Reserved entries are skipped here, so they never show up in the editable slots.
            for (int i = 0; i < keys.Length; i++)
            {
                controls[i] = new CommandList();
                CommandList control = InputManager.input_mapping[keys[i]];
                foreach (var item in control)
                {
                    if (item is Keys)
                    {
                        var key = (Keys)item;
                        if (unassignable_keys.Contains(key))
                            continue;
                    }
                    else if (item is Buttons)
                    {
                        var button = (Buttons)item;
                        if (unassignable_buttons.Contains(button))
                            continue;
                    }
                    controls[i].Add(item);
                }
            }

            // initialize sets width, so col_width must be computed after it; for example, with
            // width 640 and padding 12 it is (640-24-6-172-100)/4 = 84.
            initialize(0, 0, init_width, init_height);
            col_width = (this.width - this.standard_padding * 2 - lx - 172 - 100) / this.columns_in_value_mode;
            active = true;
            select(0);
            this.refresh();
        }

        /// <summary>
        /// Chooses the help text by mode, so it explains either picking a command or editing its
        /// slots.
        /// </summary>
        internal override void update_help()
        {
            base.update_help();
            if (value_mode)
            {
                help_window.set_text(Game.CompiledRegexGame.convert_escape_characters_game(Vocab.command("set_controls_help_values"), player_index));
            }
            else
            {
                help_window.set_text(Game.CompiledRegexGame.convert_escape_characters_game(Vocab.command("set_controls_help_keys"), player_index));
            }
        }

        /// <summary>
        /// Key mode gives one item per row (14); value mode gives 14*4 = 56 grid items. A null keys
        /// array yields 0.
        /// </summary>
        internal override int item_max => keys?.Length * col_max ?? 0;

        internal override int col_max => value_mode ? columns_in_value_mode : 1;

        internal override bool cancel_enabled => true;
        internal override bool ok_enabled => true;

        /// <summary>
        /// In value mode index/col_max recovers the row, so index 9 means row 2, and the slot
        /// (index%col_max = 1) is read later in show_press_any_key. In key mode value_mode is set
        /// first so col_max is already 4, and then row 3 becomes index 12, the first slot of that
        /// row.
        /// </summary>
        internal override void call_ok_handler()
        {
            if (value_mode)
            {
                key_index = index / col_max;
                show_press_any_key();
            }
            else
            {
                value_mode = true;
                key_index = index;
                activate(true);
                index = index * columns_in_value_mode;
            }
        }

        /// <summary>
        /// Non-null while a new input is being captured; update handles only the popup during that
        /// time.
        /// </summary>
        Window_Base press_any_key_or_button_window = null;
        private int key_index;
        /// <summary>
        /// Slot value to be replaced; it is null when the chosen slot is past the end of the list,
        /// for example slot 3 of a command with two bindings.
        /// </summary>
        private object old_entry;
        /// <summary>
        /// Set by every edit; it decides whether cancelling asks to save or closes at once.
        /// </summary>
        private bool changed = false;

        /// <summary>
        /// Opens the capture popup for row key_index and slot index%col_max, and arms the two flags
        /// that hold off capture.
        /// </summary>
        private void show_press_any_key()
        {
            if (key_index < 0)
                throw new IndexOutOfRangeException("Key index cannot be < 0");

            if (controls[key_index] == null)
                throw new NullReferenceException("controls[key_index]");

            if (this.viewport == null)
                throw new NullReferenceException("viewport");

            // The popup sits one z above this window and gets its own viewport two z levels up, so
            // it draws over the grid.
            press_any_key_or_button_window = new Window_Base(0, 0, 416, 72);
            press_any_key_or_button_window.open();
            press_any_key_or_button_window.center();
            press_any_key_or_button_window.z = z + 1;

            var command_vocab = Vocab.command("Command_" + keys[key_index].ToString());
            var prompt_text = string.Format(Vocab.command("set_controls_button_prompt"), command_vocab);

            string text = Game.CompiledRegexGame.convert_escape_characters_game(prompt_text, player_index);

            press_any_key_or_button_window.draw_text_ex(0, 0, text, press_any_key_or_button_window.contents_width, 24);

            Viewport viewport = new Viewport("POP_" + this.viewport.name, this.viewport.rect);
            viewport.z = this.viewport.z + 2;
            press_any_key_or_button_window.viewport = viewport;
            press_any_key_or_button_window.update();

            old_entry = controls[key_index].ElementAtOrDefault(index % col_max);
            // Without this sleep and the still_pressing_c wait, the C press that confirmed the
            // slot would be captured at once as the new binding.
            InputManager.sleep(player_index, 20);
            still_pressing_c = true;
            still_sleeping = true;
        }

        /// <summary>
        /// Capture gates: update first waits for the input sleep to end, then for C to be released,
        /// and only then accepts a press.
        /// </summary>
        bool still_pressing_c = false;
        bool still_sleeping = false;

        /// <summary>
        /// Non-null while the save prompt is shown; update then forwards input only to the command
        /// window.
        /// </summary>
        private Window_Base save_and_exit_prompt;
        private Window_DB_HorzCommand save_and_exit_command;

        /// <summary>
        /// Set by call_cancel_handler when any row still holds a double assignment; while true, the
        /// save option is disabled.
        /// </summary>
        private bool any_conflict = false;

        /// <summary>
        /// The third command is enabled only when there is no conflict, so a conflicting layout can
        /// be discarded or edited but not saved. The prompt is centred and then moved to sit
        /// directly above the command window, and the 30-frame sleep stops the triggering input
        /// from choosing an option at once.
        /// </summary>
        private void show_save_and_exit(bool any_conflict)
        {
            Viewport viewport = new Viewport("POP_" + this.viewport.name, this.viewport.rect);
            viewport.z = this.viewport.z + 2;

            save_and_exit_prompt = new Window_Base(0, 0, 416, 48);
            save_and_exit_prompt.open();
            save_and_exit_prompt.z = z + 1;

            var m = Vocab.command("set_controls_saveexit_prompt");
            save_and_exit_prompt.draw_text_ex(0, 0, Game.CompiledRegexGame.convert_escape_characters_game(m, player_index));
            save_and_exit_prompt.viewport = viewport;

            save_and_exit_prompt.activate(true);

            WindowCommand[] saveexitcommands =
            {
                new WindowCommand(Vocab.command("set_controls_saveexit_cancel"), ":reset"),
                new WindowCommand(Vocab.command("set_controls_continue_editing"), ":cancel"),
                new WindowCommand(Vocab.command("set_controls_saveexit_save"), ":save", !any_conflict),
            };
            save_and_exit_command = new Window_DB_HorzCommand(saveexitcommands, 0, 0, 416, 48);
            save_and_exit_command.open();
            save_and_exit_command.z = z + 1;
            save_and_exit_command.viewport = viewport;
            save_and_exit_command.center();
            save_and_exit_command.update();

            save_and_exit_command.activate(true);

            save_and_exit_prompt.center();
            save_and_exit_prompt.y = save_and_exit_command.y - save_and_exit_prompt.height;
            save_and_exit_prompt.update();

            InputManager.sleep(player_index, 30);

            save_and_exit_command.set_handler(":reset", exit_no_save);
            save_and_exit_command.set_handler(":cancel", resume_editing);
            save_and_exit_command.set_handler(":save", save_and_exit);
        }

        /// <summary>
        /// Discards the edits; the live mapping stays untouched because nothing was written before
        /// save.
        /// </summary>
        private void exit_no_save()
        {
            if (save_and_exit_command != null)
            {
                save_and_exit_command.dispose();
                save_and_exit_command = null;
                save_and_exit_prompt.dispose();
                save_and_exit_prompt = null;
            }
            base.call_cancel_handler();
        }
        /// <summary>
        /// Returns to the grid without clearing changed, so the next cancel shows the prompt again.
        /// </summary>
        private void resume_editing()
        {
            activate(true);
            if (save_and_exit_command != null)
            {
                save_and_exit_command.dispose();
                save_and_exit_command = null;
                save_and_exit_prompt.dispose();
                save_and_exit_prompt = null;
            }
        }
        /// <summary>
        /// Fresh lists are built for both the live mapping and the options, so neither shares a
        /// list with controls or with the other.
        /// </summary>
        private void save_and_exit()
        {
            Sound.play_ok();
            for (int i = 0; i < keys.Length; i++)
            {
                // Live mapping gets copies of the edited lists, then the fixed bindings are
                // appended to those copies.
                var live = new CommandList();
                foreach (var btn in controls[i])
                {
                    live.Add(btn);
                }
                InputManager.input_mapping[keys[i]] = live;
            }
            foreach (var item in InputManager.fixed_input_mapping)
            {
                foreach (var btn in item.Value)
                {
                    InputManager.input_mapping[item.Key].Add(btn);
                }
            }

            // The options get only the editable slots, without the fixed bindings, and the
            // dictionary is replaced as a whole.
            GameLogic.options.custom_input_mapping = new Dictionary<Command, CommandList>();
            for (int i = 0; i < keys.Length; i++)
            {
                var list = new CommandList();
                foreach (var btn in controls[i])
                {
                    list.Add(btn);
                }
                GameLogic.options.custom_input_mapping[keys[i]] = list;
            }

            if (save_and_exit_command != null)
            {
                save_and_exit_command.dispose();
                save_and_exit_command = null;
                save_and_exit_prompt.dispose();
                save_and_exit_prompt = null;
            }
            base.call_cancel_handler();
        }

        /// <summary>
        /// Input goes to exactly one place per frame, in this order: the save prompt, then the
        /// capture popup, then the grid.
        /// </summary>
        public override void update()
        {
            if (save_and_exit_command != null)
            {
                save_and_exit_command.selected = true;
                save_and_exit_command.update();
            }
            else if (press_any_key_or_button_window != null)
            {
                press_any_key_or_button_window.update();
                if (still_sleeping)
                {
                    if (!InputManager.sleeping(player_index))
                        still_sleeping = false;
                }
                else if (still_pressing_c)
                {
                    if (!InputManager.press(player_index, Command.C))
                        still_pressing_c = false;
                }
                else
                {
                    // START during capture closes the popup and leaves the slot unchanged.
                    if (InputManager.trigger(player_index, Command.START))
                    {
                        press_any_key_or_button_window.dispose();
                        press_any_key_or_button_window = null;
                        activate(true);
                    }
                    else
                    {
                        var anypress = InputManager.DetectAnyPress(player_index);
                        if (anypress != null)
                        {
                            // A reserved input only buzzes and capture goes on. A double
                            // assignment buzzes but is still stored; draw_item then marks it red
                            // and it blocks saving.
                            var error = check_assign(anypress, key_index);
                            if (error != AssignmentError.None)
                            {
                                Sound.play_buzzer();
                                if (error != AssignmentError.DoubleAssignment)
                                    return;
                            }
                            controls[key_index].Replace(old_entry, anypress);
                            press_any_key_or_button_window.dispose();
                            press_any_key_or_button_window = null;
                            activate(true);
                            refresh();
                            changed = true;
                        }
                    }
                }
            }
            else
            {
                // START on the grid behaves like cancel.
                if (InputManager.trigger(player_index, Command.START))
                {
                    call_cancel_handler();
                }
                else
                {
                    base.update();
                }
            }
        }

        /// <summary>
        /// Returns the first problem found for putting anypress on row index. A double assignment
        /// is checked before reserved status. Example: when editing row 0 (C), the rows of X, Y, A,
        /// CTRL, SHIFT and row 0 itself are removed, so only rows 1, 5, 6 and 9–13 are compared.
        /// When the edited row is itself allowed to double, nothing is compared.
        /// </summary>
        private AssignmentError check_assign(object anypress, int index)
        {
            var ar = keys.Length.Times().ToList();
            if (index >= 0 && index < controls.Length)
                ar.Remove(index);
            foreach (var key in allowed_double_assigments)
            {
                var kindex = keys.FindIndex(key);
                if (kindex >= 0)
                    ar.Remove(kindex);
            }
            if (index >= 0 && index < controls.Length && allowed_double_assigments.Contains(keys[index]))
                ar.Clear();

            // cl holds the binding lists of the rows that still count for conflicts; out-of-range
            // index values only skip the removal of the edited row.
            var cl = ar.Select(x => controls[x]).ToList();
            if (anypress is Keys)
            {
                var key = (Keys)anypress;
                if (cl.Any(x => x.keys.Contains(key)))
                    return AssignmentError.DoubleAssignment;
                if (unassignable_keys.Contains(key))
                    return AssignmentError.ReservedKey;
            }
            else if (anypress is Buttons)
            {
                var button = (Buttons)anypress;
                if (cl.Any(x => x.buttons.Contains(button)))
                    return AssignmentError.DoubleAssignment;
                if (unassignable_buttons.Contains(button))
                    return AssignmentError.ReservedKey;
            }

            return AssignmentError.None;
        }

        enum AssignmentError
        {
            None,
            DoubleAssignment,
            ReservedKey,
        }

        /// <summary>
        /// X is consumed here: in value mode it clears the selected slot, and in key mode it
        /// restores the row's default bindings.
        /// </summary>
        internal override bool process_handling()
        {
            if (base.process_handling()) return true;

            if (InputManager.trigger(player_index, Command.X))
            {
                if (value_mode)
                {
                    key_index = index / col_max;
                    clear_binding(key_index, index % col_max);
                }
                else
                {
                    reset_binding(index);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the row from InputManager.default_input_mapping into a new list, so the
        /// defaults are copied rather than shared, and marks the layout changed.
        /// </summary>
        private void reset_binding(int index)
        {
            if (index < 0) return;
            controls[index] = new CommandList();
            var old_controls = InputManager.default_input_mapping[keys[index]];
            changed = true;
            foreach (var item in old_controls)
            {
                controls[index].Add(item);
            }

            refresh();
        }

        /// <summary>
        /// Replaces the selected slot's entry with null and redraws.
        /// </summary>
        private void clear_binding(int key_index, int v)
        {
            controls[key_index].Replace(controls[key_index].ElementAtOrDefault(v), null);
            changed = true;
            refresh();
        }

        /// <summary>
        /// draw_item treats its argument as a row of keys and controls, so value mode is switched
        /// off during the redraw. This keeps indices within the 14 rows, and the grid index is
        /// restored afterwards.
        /// </summary>
        public override void refresh()
        {
            var wasv = value_mode;
            var wasi = index;
            if (value_mode)
            {
                value_mode = false;
                index = key_index;
            }
            base.refresh();
            if (wasv)
            {
                value_mode = true;
                index = wasi;
            }
        }

        /// <summary>
        /// From value mode this returns to key mode with the cursor on the edited row. From key
        /// mode it rescans every binding for conflicts, then either shows the save prompt when
        /// something changed or closes.
        /// </summary>
        internal override void call_cancel_handler()
        {
            if (save_and_exit_prompt != null)
            {
                save_and_exit_prompt.dispose();
                save_and_exit_prompt = null;
            }

            if (value_mode)
            {
                index = key_index;
                value_mode = false;
                activate(true);
            }
            else
            {
                any_conflict = false;
                for (int i = 0; i < keys.Length; i++)
                {
                    var thiscontrol = controls[i];
                    foreach (var item in thiscontrol)
                    {
                        var error = check_assign(item, i);
                        if (error == AssignmentError.DoubleAssignment)
                        {
                            // break leaves only the inner loop; the remaining rows are scanned but
                            // cannot change the result.
                            any_conflict = true; break;
                        }
                    }
                }

                if (changed)
                {
                    show_save_and_exit(any_conflict);
                }
                else
                {
                    base.call_cancel_handler();
                }
            }
        }

        /// <summary>
        /// Value-mode slots start at x=172, after the label column. For example, with width 640 and
        /// padding 12, w=334 and colwidth=77, so index 9 (slot 1, row 2) is placed at x=249, two
        /// rows down.
        /// </summary>
        internal override PELRILOR.Base.Rect item_rect(int index)
        {
            if (value_mode)
            {
                var w = this.width - lx - 172 - 128;
                int colwidth = (w - standard_padding * 2) / columns_in_value_mode;
                return new Rect(index % col_max * colwidth + 172, index / col_max * (item_height + spacing_vertical), colwidth, item_height);
            }
            else
            {
                return base.item_rect(index);
            }
        }

        /// <summary>
        /// Draws the label, one cell per binding and a fixed-binding column. When Vocab.command
        /// returns its key unchanged, the command name split from camel case is used as the label
        /// instead. Each cell with an assignment error is filled red before its text.
        /// </summary>
        internal override void draw_item(int index)
        {
            Rect r = this.item_rect(index);

            var v = "Command_" + keys[index].ToString();
            var x_text = Vocab.command(v);
            if (x_text == v)
            {
                x_text = keys[index].ToString().ToSpacedCamelCase();
            }
            this.draw_text(r.x + lx, r.y, 172, 24, x_text);

            int i = 0;
            var w = this.width - lx - 172 - 128;
            int colwidth = (w - standard_padding * 2) / columns_in_value_mode;
            foreach (var item in controls[index])
            {
                var error = check_assign(item, index);
                var cr = new Rect(i % columns_in_value_mode * colwidth + 172, index * (item_height + spacing_vertical), colwidth, item_height);
                if (error != AssignmentError.None)
                {
                    Drawing.Graphics.fill_rect(contents, cr, new Color(255, 0, 0, 199));
                }

                string text = convert_hotkey(player_index, item);

                draw_text_ex(cr.x, cr.y, text, cr.width, cr.height, 1);

                i++;
            }

            // The fixed bindings go into a fifth column, after the four editable slots, with the
            // 128-pixel width that item_rect keeps free.
            i = 4;
            if (Input.InputManager.fixed_input_mapping.TryGetValue(keys[index], out var list))
            {
                string text = string.Join(",", list.Select(k => convert_hotkey(player_index, k)));
                change_color(text_color(8));

                var cr = new Rect(i * colwidth + 172, index * (item_height + spacing_vertical), 128, item_height);
                draw_text_ex(cr.x, cr.y, text, cr.width, cr.height, 1);
            }
        }

        /// <summary>
        /// Any other value, including a cleared null slot, gets the fallback text.
        /// </summary>
        public static string convert_hotkey(int player_index, object x)
        {
            if (x is Keys)
            {
                return GameTextHelper.convert_hotkey(player_index, (Keys)x);
            }
            else if (x is Buttons)
            {
                return GameTextHelper.convert_hotkey(player_index, (Buttons)x);
            }
            else return "INVALID OBJECT HOTKEY";
        }
    }
}
