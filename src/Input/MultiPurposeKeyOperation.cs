/*
 * Distinguishes short, double and long presses of one control, and tracks drags and hovers through
 * start, update and stop calls. The press operation is a state machine driven by process_press and
 * process_release; timeouts are only noticed during those calls, so the caller must keep calling
 * them while the control is held or up. Command triggers are resolved through
 * InputManager.input_mapping into a combined button mask. Drag and hover keep the last position,
 * so each update passes the current and previous point and stop reports the final point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Base;

namespace PELRILOR.Input
{
    public class MultiPurposeKeyOperation : InputOperation
    {        
        private Func<bool> short_press;
        private Func<bool> double_press;
        private Func<bool> long_press;

        private DateTime time_first_release;
        private DateTime time_first_press;

        /// <summary>
        /// Starts as WaitingGeneralRelease, the enum's first value, so a control already held when
        /// the operation is created must be released before a press counts.
        /// </summary>
        public State state { get; private set; }
        public enum State
        {
            WaitingGeneralRelease,
            WaitingFirstPress,
            WaitingFirstRelease,
            WaitingSecondPress,
            WaitingSecondRelease
        }

        private TimeSpan time_for_long_press = TimeSpan.FromSeconds(1f);
        private TimeSpan time_for_double_press = TimeSpan.FromSeconds(.5f);

        internal Keys[] keys;
        internal Buttons buttons;
        internal bool backbutton;
        internal Keys[] modkeys;
        internal Buttons modbuttons;
        internal Command[] commands;

        public bool CanDoublePress => double_press != null;
        public bool CanLongPress => long_press != null;

        /// <summary>
        /// Each Command trigger is stored and also expanded into the buttons mapped to it at this
        /// moment, so later changes to input_mapping do not reach the mask; Buttons triggers are
        /// taken as given.
        /// </summary>
        public MultiPurposeKeyOperation(int player_index, Func<bool> short_press, Func<bool> double_press, Func<bool> long_press, params object[] triggers)
        {
            type = OperationType.MultiPurposeKey;
            input_index = InputManager.player_to_input_index[player_index];

            
            {
                this.short_press = short_press;
                this.double_press = double_press;
                this.long_press = long_press;
            }
            
            InputMode input_mode = InputManager.player_to_input_mode[player_index];

            buttons = 0;
            List<Command> cmds = new List<Command>();
            List<Buttons> btns = new List<Buttons>();

            foreach (object o in triggers)
            {
                if (o is Command)
                {
                    cmds.Add((Command)o);
                    CommandList itl = InputManager.input_mapping[(Command)o];
                    btns.AddRange(itl.buttons);
                    backbutton |= itl.backButton;
                }
                else if (o is Buttons)
                {
                    btns.Add((Buttons)o);
                }
            }

            // Buttons is a flags enum, so OR-ing folds every collected button into one mask; with
            // the Setup mapping, Command.DOWN gives LeftThumbstickDown | DPadDown.
            foreach (Buttons b in btns)
                buttons |= b;

            commands = cmds.ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            short_press = null;
            double_press = null;
            long_press = null;
            keys = null;
            modkeys = null;
            commands = null;
        }

        public bool ShortPressed()
        {
            if (short_press == null)
                return false;
            return short_press();
        }

        public bool DoublePressed()
        {
            if (double_press == null)
                return false;
            return double_press();
        }

        public bool LongPressed()
        {
            if (long_press == null)
                return false;
            return long_press();
        }

        /// <summary>
        /// From WaitingFirstPress it starts timing; from WaitingSecondPress it completes a double
        /// press. While the first press is still held, each further call after more than one second
        /// returns the long-press result without changing state, so that callback can run on every
        /// such call until release. Example: pressed at t=0, a call at 0.5 returns false, one at
        /// 1.2 runs LongPressed.
        /// </summary>
        internal bool process_press()
        {
            if (state == State.WaitingFirstPress) {
                state = State.WaitingFirstRelease;
                time_first_press = DateTime.Now;
                return false;
            } else if (state == State.WaitingSecondPress) {
                state = State.WaitingSecondRelease;
                return DoublePressed();
            } else if (state == State.WaitingFirstRelease) {
                // check for long hold
                DateTime now = DateTime.Now;
                if (now - time_first_press > time_for_long_press) {
                    return LongPressed();
                }
            }
            return false;
        }

        /// <summary>
        /// From WaitingFirstRelease it records the release time and waits for a second press,
        /// unless the hold lasted over one second, in which case it returns to WaitingFirstPress so
        /// no short press follows a long one.
        /// </summary>
        internal bool process_release()
        {
            if (state == State.WaitingGeneralRelease) {
                state = State.WaitingFirstPress;
                return false;
            } else if (state == State.WaitingSecondRelease) {
                // A finished double press goes back to waiting for a fresh first press, so the
                // release that ends it is never counted as a short press.
                state = State.WaitingFirstPress;
                return false;
            } else if (state == State.WaitingSecondPress) {
                // check for double press
                DateTime now = DateTime.Now;
                // Short presses are reported only here, once a release call sees more than 0.5 s
                // since the first release. Example: press at 0, release at 0.2, call at 0.8 gives
                // 0.6 s and runs ShortPressed; a press at 0.4 would instead become a double press.
                // The wait applies even when no double-press callback exists.
                if (now - time_first_release > time_for_double_press) {
                    state = State.WaitingFirstPress;
                    return ShortPressed();
                }
            } else if (state == State.WaitingFirstRelease) {
                time_first_release = DateTime.Now;

                if (time_first_release - time_first_press > time_for_long_press) {
                    state = State.WaitingFirstPress;
                } else {
                    state = State.WaitingSecondPress;
                }
                return false;
            }
            return false;
        }
    }

    public class DragOperation : CursorOperation
    {
        private Func<Vector2, Vector2, bool> drag_update;
        private Func<Vector2, bool> drag_end;
        private Func<Vector2, Vector2, IScreenElement, bool> drag_update_element;
        private Func<Vector2, IScreenElement, bool> drag_end_element;

        private Vector2 last_pos;
        private Vector2 start_pos;
        IScreenElement screenElement;
        bool continue_until_release;
        bool outside;

        public bool Running { get; internal set; }

        public DragOperation(Func<Vector2, Vector2, bool> drag_update, Func<Vector2, bool> drag_end)
        {
            type = OperationType.Drag;
            this.drag_update = drag_update;
            this.drag_end = drag_end;
        }

        public DragOperation(Func<Vector2, Vector2, IScreenElement, bool> drag_update, Func<Vector2, IScreenElement, bool> drag_end, IScreenElement screenElement, bool outside = false, bool continue_until_release = false)
        {
            type = OperationType.Drag;
            this.drag_update_element = drag_update;
            this.drag_end_element = drag_end;
            this.outside = outside;
            this.screenElement = screenElement;
            this.continue_until_release = continue_until_release;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            drag_update = null;
            drag_end = null;
            drag_update_element = null;
            drag_end_element = null;
            screenElement = null;
        }

        internal void Start(Vector2 position)
        {
            // Running is set only when the start point passes the element test, where outside
            // false needs a point inside Bounds and true a point outside; without an element every
            // start counts.
            if (screenElement == null || screenElement.Bounds.Contains(position) != outside) {
                Running = true;
                start_pos = last_pos = position;
            }
        }

        internal bool Update(Vector2 position)
        {
            // continue_until_release lets a drag that started validly keep updating after the
            // pointer leaves the accepted area. The element-aware callback is used when set, and
            // last_pos is updated after the call so the callback sees the current and previous
            // points.
            if (screenElement == null || ((screenElement.Bounds.Contains(position) != outside) || (Running && continue_until_release))) {
                if (drag_update_element != null) {
                    bool res = drag_update_element(position, last_pos, screenElement);
                    last_pos = position;
                    return res;
                }
                else {
                    bool res = drag_update(position, last_pos);
                    last_pos = position;
                    return res;
                }
            }
            return false;
        }

        internal bool Stop()
        {
            Running = false;
            // Running is cleared before the callback; the element callback takes priority, and
            // with neither callback set the result is false.
            if (drag_end_element != null)
                return drag_end_element(last_pos, screenElement);
            if (drag_end != null)
                return drag_end(last_pos);
            return false;
        }
    }

    public class HoverOperation : CursorOperation
    {
        private Func<Vector2, Vector2, bool> hover_update;
        private Func<Vector2, bool> hover_end;
        private Vector2 last_pos;
        private Vector2 start_pos;
        IScreenElement screenElement;

        public bool Running { get; internal set; }

        public HoverOperation(Func<Vector2, Vector2, bool> hover_update, Func<Vector2, bool> hover_end = null, IScreenElement screenElement = null, bool outside = false)
        {
            type = OperationType.Hover;
            this.hover_update = hover_update;
            this.hover_end = hover_end;
            this.screenElement = screenElement;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            hover_update = null;
            hover_end = null;
            screenElement = null;
        }

        internal void Start(Vector2 position)
        {
            // Unlike drag, hover needs the point inside Bounds whenever an element is given;
            // Update returns false for outside points and leaves last_pos unchanged, so the next
            // inside point is compared with the last inside one.
            if (screenElement == null || screenElement.Bounds.Contains(position)) {
                Running = true;
                start_pos = last_pos = position;
            }
        }

        internal bool Update(Vector2 position)
        {
            if (screenElement == null || screenElement.Bounds.Contains(position)) {
                bool res = hover_update(position, last_pos);
                last_pos = position;
                return res;
            }
            return false;
        }

        internal bool Stop()
        {
            Running = false;
            if (hover_end == null)
                return false;
            return hover_end(last_pos);
        }
    }
}
