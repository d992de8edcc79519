/*
 * Fires an action or callback when its control triggers. One constructor binds a single key to an
 * action for input slot 0. The player form stores a callback and turns Command and Buttons
 * triggers into a button mask through InputManager.input_mapping. AddModifier sets one modifier
 * button and returns the same object, so it can be chained onto construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Input
{
    public class TriggerOperation : InputOperation
    {
        Func<bool> triggered;
        Action action;

        public bool allow_repeat;

        internal Keys[] keys;
        internal Buttons buttons;
        internal bool backbutton;
        internal Keys[] modkeys;
        internal Buttons modbuttons;
        internal Command[] commands;

        public TriggerOperation(Keys trigger, Action action)
        {
            type = OperationType.Trigger;
            input_index = 0;
            this.action = action;
            keys = new Keys[] { trigger };
            buttons = 0;
        }

        /// <summary>
        /// Chains to the full constructor with allow_repeat false.
        /// </summary>
        public TriggerOperation(int player_index, Func<bool> triggered, params object[] triggers) :
            this(player_index, false, triggered, triggers)
        {
        }
        public TriggerOperation(int player_index, bool allow_repeat, Func<bool> triggered, params object[] triggers)
        {
            type = OperationType.Trigger;
            input_index = InputManager.player_to_input_index[player_index];
            this.triggered = triggered;
            this.allow_repeat = allow_repeat;

            InputMode input_mode = InputManager.player_to_input_mode[player_index];

            buttons = 0;
            List<Command> cmds = new List<Command>();
            List<Buttons> btns = new List<Buttons>();

            foreach (object o in triggers) {
                if (o is Command) {
                    cmds.Add((Command)o);
                    CommandList itl = InputManager.input_mapping[(Command)o];
                    btns.AddRange(itl.buttons);
                    backbutton |= itl.backButton;
                } else if (o is Buttons) {
                    btns.Add((Buttons)o);
                }
            }

            foreach (Buttons b in btns)
                buttons |= b;

            commands = cmds.ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            triggered = null;
            action = null;
            keys = null;
            modkeys = null;
            commands = null;
            modbuttons = 0;
        }

        /// <summary>
        /// The callback decides the result when present; otherwise the action runs and the trigger
        /// always counts as handled, which is the path the single-key constructor sets up.
        /// </summary>
        public bool Triggered()
        {
            if (triggered != null)
                return triggered();
            action();
            return true;
        }

        public TriggerOperation AddModifier(object modifier)
        {
            List<Buttons> btns = new List<Buttons>();

            if (modifier is Command) {
                CommandList cl = InputManager.input_mapping[(Command)modifier];
                btns.AddRange(cl.buttons);
            } else if (modifier is Buttons) {
                btns.Add((Buttons)modifier);
            }

            // Only the first collected button becomes the modifier, or no button when none was
            // found; with the Setup mapping, Command.CTRL yields Buttons.LeftTrigger.
            modbuttons = btns.FirstOrDefault();

            return this;
        }
    }
}
