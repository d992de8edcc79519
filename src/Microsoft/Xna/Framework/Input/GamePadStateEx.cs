/*
 * Turns a gamepad state into one set of Buttons flags. The extension GetVirtualButtons tests every
 * named Buttons value with IsButtonDown, and the Buttons property on GamePadButtons wraps the
 * buttons in an otherwise neutral state so it can reuse that method. The static GetVirtualButtons
 * instead tests the face, shoulder, trigger, menu and stick-click buttons one by one, reads the
 * D-pad directly, and decides stick directions against dead zones the caller gives.
 */
using System;

namespace Microsoft.Xna.Framework.Input
{
    public static class GamePadStateEx
    {
        extension(GamePadState state)
        {
            /// <summary>
            /// Every button flag the state reports as pressed: the buttons it carries, the D-pad,
            /// and the stick directions and triggers that count as pressed, the same set
            /// IsButtonDown tests.
            /// </summary>
            public Buttons GetVirtualButtons()
            {
                var virtualButtons = (Buttons)0;
                // Enum.GetValues yields each defined value, so a value added to Buttons is tested
                // without code changes; zero is skipped because it names no button.
                foreach (Buttons button in Enum.GetValues(typeof(Buttons)))
                {
                    if (button != 0 && state.IsButtonDown(button))
                        virtualButtons |= button;
                }
                return virtualButtons;
            }
        }

        extension(GamePadButtons buttons)
        {
            /// <summary>
            /// All the flags the buttons were made with, D-pad and trigger flags included.
            /// </summary>
            public Buttons Buttons
            {
                get
                {
                    return new GamePadState(default(GamePadThumbSticks), default(GamePadTriggers), buttons, default(GamePadDPad)).GetVirtualButtons();
                }
            }
        }

        /// <summary>
        /// Returns the pressed buttons of a gamepad state, with thumbstick directions
        /// beyond the given dead zones counted as buttons.
        /// </summary>
        public static Buttons GetVirtualButtons(GamePadState state, float leftThumbDeadZone, float rightThumbDeadZone)
        {
            var virtualButtons = (Buttons)0;
            // Triggers count here whenever IsButtonDown reports them, not against a threshold the
            // caller gives.
            if (state.IsButtonDown(Buttons.A))
                virtualButtons |= Buttons.A;
            if (state.IsButtonDown(Buttons.B))
                virtualButtons |= Buttons.B;
            if (state.IsButtonDown(Buttons.X))
                virtualButtons |= Buttons.X;
            if (state.IsButtonDown(Buttons.Y))
                virtualButtons |= Buttons.Y;
            if (state.IsButtonDown(Buttons.LeftShoulder))
                virtualButtons |= Buttons.LeftShoulder;
            if (state.IsButtonDown(Buttons.RightShoulder))
                virtualButtons |= Buttons.RightShoulder;
            if (state.IsButtonDown(Buttons.RightTrigger))
                virtualButtons |= Buttons.RightTrigger;
            if (state.IsButtonDown(Buttons.LeftTrigger))
                virtualButtons |= Buttons.LeftTrigger;
            if (state.IsButtonDown(Buttons.Start))
                virtualButtons |= Buttons.Start;
            if (state.IsButtonDown(Buttons.Back))
                virtualButtons |= Buttons.Back;
            if (state.IsButtonDown(Buttons.LeftStick))
                virtualButtons |= Buttons.LeftStick;
            if (state.IsButtonDown(Buttons.RightStick))
                virtualButtons |= Buttons.RightStick;
            if (state.IsButtonDown(Buttons.BigButton))
                virtualButtons |= Buttons.BigButton;

            // Each axis is compared with its dead zone on its own and strictly, so a diagonal sets
            // two flags and a value exactly at the dead zone sets none. With a dead zone of 0.25,
            // a left X of -0.3 sets LeftThumbstickLeft, and 0.25 sets nothing.
            var leftThumb = state.ThumbSticks.Left;
            var rightThumb = state.ThumbSticks.Right;

            if (leftThumb.X < -leftThumbDeadZone)
                virtualButtons |= Buttons.LeftThumbstickLeft;
            else if (leftThumb.X > leftThumbDeadZone)
                virtualButtons |= Buttons.LeftThumbstickRight;

            if (leftThumb.Y < -leftThumbDeadZone)
                virtualButtons |= Buttons.LeftThumbstickDown;
            else if (leftThumb.Y > leftThumbDeadZone)
                virtualButtons |= Buttons.LeftThumbstickUp;

            if (rightThumb.X < -rightThumbDeadZone)
                virtualButtons |= Buttons.RightThumbstickLeft;
            else if (rightThumb.X > rightThumbDeadZone)
                virtualButtons |= Buttons.RightThumbstickRight;

            if (rightThumb.Y < -rightThumbDeadZone)
                virtualButtons |= Buttons.RightThumbstickDown;
            else if (rightThumb.Y > rightThumbDeadZone)
                virtualButtons |= Buttons.RightThumbstickUp;


            // The D-pad is read from DPad rather than through IsButtonDown.
            if (state.DPad.Down == ButtonState.Pressed)
                virtualButtons |= Buttons.DPadDown;
            if (state.DPad.Up == ButtonState.Pressed)
                virtualButtons |= Buttons.DPadUp;
            if (state.DPad.Left == ButtonState.Pressed)
                virtualButtons |= Buttons.DPadLeft;
            if (state.DPad.Right == ButtonState.Pressed)
                virtualButtons |= Buttons.DPadRight;

            return virtualButtons;
        }
    }
}
