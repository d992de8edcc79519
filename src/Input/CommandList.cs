/*
 * Holds, for one input command, the keyboard keys and gamepad buttons bound to it, and builds the
 * game's command-to-binding tables. Setup fills InputManager's default table, points the live
 * table at it, then merges a fixed table of arrow, thumbstick and D-pad bindings into it through
 * Add, so each merged entry gets the same duplicate and Back-button handling. The enumerator
 * yields keys before buttons, and the merge walks lists in that order. binary_write and
 * binary_read handle the flag and both lists in one fixed order and must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Util;
using Microsoft.Xna.Framework.Input;
using System.IO;
using PELRILOR.Base;

namespace PELRILOR.Input
{
    public class CommandList : IEnumerable<object>, IBinarizable
    {
        /// <summary>
        /// True while the button list holds Buttons.Back: Add sets it and Remove recomputes it, and
        /// the trigger operations OR it into their own backbutton flag.
        /// </summary>
        public bool backButton;
        public List<Keys> keys;
        public List<Buttons> buttons;

        public CommandList()
        {
            keys = new List<Keys>();
            buttons = new List<Buttons>();
        }

        /// <summary>
        /// A button that is already present is skipped, so adding Buttons.X twice leaves one entry;
        /// adding Buttons.Back also raises backButton.
        /// </summary>
        public void Add(object control)
        {
            if (control is Keys) { }
            else if (control is Buttons)
            {
                if ((Buttons)control == Buttons.Back)
                    backButton = true;
                if (!buttons.Contains((Buttons)control))
                    buttons.Add((Buttons)control);
            }
        }

        /// <summary>
        /// List.Remove drops only the first match, but Add never stores a duplicate, so one call
        /// clears the button; the flag is then recomputed from the buttons that remain rather than
        /// simply cleared.
        /// </summary>
        public void Remove(object control)
        {
            if (control is Keys) { }
            else if (control is Buttons)
            {
                buttons.Remove((Buttons)control);
                backButton = buttons.Any(b => b == Buttons.Back);
            }
        }

        public int Count => buttons.Count;

        public static void Setup()
        {
            // Collection initializers call Add for each element, so every binding here passes
            // through Add; Command.START, for example, ends with Start and Back in its buttons and
            // backButton set.
            InputManager.default_input_mapping = new Dictionary<Command, CommandList>
            {
                { Command.DOWN, new CommandList() },
                { Command.LEFT, new CommandList() },
                { Command.RIGHT, new CommandList() },
                { Command.UP, new CommandList() },

                { Command.A, new CommandList() { Keys.LeftShift, Buttons.X } },
                { Command.B, new CommandList() { Keys.X, Buttons.B } },
                { Command.C, new CommandList() { Keys.Z, Keys.Space, Buttons.A } },
                { Command.X, new CommandList() { Keys.A, Buttons.X } },
                { Command.Y, new CommandList() { Keys.S, Buttons.Y } },
                { Command.Z, new CommandList() { Keys.D, Buttons.A } },
                { Command.L, new CommandList() { Keys.Q, Keys.PageUp, Buttons.LeftShoulder } },
                { Command.R, new CommandList() { Keys.W, Keys.PageDown, Buttons.RightShoulder } },
                { Command.SHIFT, new CommandList() { Keys.LeftShift, Buttons.RightTrigger } },
                { Command.CTRL, new CommandList() { Keys.LeftControl, Buttons.LeftTrigger } },
                { Command.ALT, new CommandList() { Keys.LeftAlt, Buttons.RightStick } },

                { Command.F5, new CommandList() { Keys.F5 } },
                { Command.F6, new CommandList() { Keys.F6 } },
                { Command.F7, new CommandList() { Keys.F7 } },
                { Command.F8, new CommandList() { Keys.F8 } },
                { Command.F9, new CommandList() { Keys.F9 } },
                { Command.START, new CommandList() { Keys.Escape, Buttons.Start, Buttons.Back } },
                { Command.ADD, new CommandList() { Keys.Add, Buttons.RightThumbstickUp } },
                { Command.SUBTRACT, new CommandList() { Keys.Subtract, Buttons.RightThumbstickDown } },
                
                { Command.EMPTY, new CommandList() }
            };
            // Both fields now refer to the same dictionary and the same CommandList objects, so
            // the merge below also changes what default_input_mapping holds.
            InputManager.input_mapping = InputManager.default_input_mapping;
            InputManager.fixed_input_mapping = new Dictionary<Command, CommandList>()
            {
                { Command.DOWN, new CommandList { Keys.Down, Buttons.LeftThumbstickDown, Buttons.DPadDown } },
                { Command.LEFT,  new CommandList { Keys.Left, Buttons.LeftThumbstickLeft, Buttons.DPadLeft } },
                { Command.RIGHT,  new CommandList { Keys.Right, Buttons.LeftThumbstickRight, Buttons.DPadRight } },
                { Command.UP,  new CommandList { Keys.Up, Buttons.LeftThumbstickUp, Buttons.DPadUp } },

                { Command.C,  new CommandList { Keys.Enter } },
                { Command.START,  new CommandList { Keys.Escape } }
            };
            // Each fixed binding is added to the live entry for the same command; every command in
            // the fixed table is also a key of the default table, so the indexer finds it.
            // Example: DOWN starts with no buttons and ends with LeftThumbstickDown and DPadDown.
            foreach (KeyValuePair<Command, CommandList> pair in InputManager.fixed_input_mapping)
            {
                foreach (object o in pair.Value)
                {
                    InputManager.input_mapping[pair.Key].Add(o);
                }
            }
        }

        public IEnumerator<object> GetEnumerator()
        {
            foreach (Keys k in keys)
                yield return k;
            foreach (Buttons b in buttons)
                yield return b;
        }

        /// <summary>
        /// When both arguments have the same runtime type the entry is replaced in place, keeping
        /// its position, or appended if old_entry is absent; replacing Buttons.X with Buttons.Y in
        /// [A, X] gives [A, Y]. When the types differ, including exactly one null, it falls back to
        /// Remove then Add. Two nulls count as equal types and change nothing.
        /// </summary>
        public void Replace(object old_entry, object anypress)
        {
            if (old_entry?.GetType() == anypress?.GetType()) {
                if (old_entry is Keys) {
                    Keys k = (Keys)old_entry;
                    int i = keys.IndexOf(k);
                    if (i >= 0)
                        keys[i] = (Keys)anypress;
                    else
                        keys.Add((Keys)anypress);
                } else if (old_entry is Buttons) {
                    Buttons b = (Buttons)old_entry;
                    int i = buttons.IndexOf(b);
                    if (i >= 0)
                        buttons[i] = (Buttons)anypress;
                    else
                        buttons.Add((Buttons)anypress);
                }
            } else {
                Remove(old_entry);
                Add(anypress);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void binary_write(BinaryWriter bw)
        {
            bw.Write(backButton);
            bw.Write(keys.Cast<Keys>().Cast<int>().ToArray());
            bw.Write(buttons.Cast<Buttons>().Cast<int>().ToArray());
        }

        public void binary_read(BinaryReader br)
        {
            // Reads in the order binary_write wrote: flag, keys array, buttons array. A null array
            // from ReadArrayOf leaves that list empty instead of null, so later Add calls and
            // enumeration still work.
            backButton = br.ReadBoolean();
            keys = br.ReadArrayOf<int>(true)?.Select(i => (Keys)i)?.ToList();
            if (keys == null)
                keys = new List<Keys>();
            buttons = br.ReadArrayOf<int>(true)?.Select(i => (Buttons)i)?.ToList();
            if (buttons == null)
                buttons = new List<Buttons>();
        }
    }
}
