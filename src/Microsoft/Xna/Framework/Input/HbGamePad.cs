/*
 * Reads a player's gamepad; when a trigger is flagged as pressed while its analog value is below a
 * threshold, it rebuilds the state so that trigger flags come only from the analog values.
 */
namespace Microsoft.Xna.Framework.Input
{
    internal static class HbGamePad
    {
        /// <summary>
        /// The digital buttons kept when a state is rebuilt; triggers, D-pad and stick directions
        /// are not in this set.
        /// </summary>
        public const Buttons AllButtons = Buttons.A | Buttons.B | Buttons.Back | Buttons.BigButton | Buttons.LeftShoulder | Buttons.LeftStick | Buttons.RightShoulder | Buttons.RightStick | Buttons.Start | Buttons.X | Buttons.Y;
        
        public static GamePadState GetState(PlayerIndex playerIndex, float triggerPressedThreshold=.1f)
        {
            // The cast selects the int overload, with PlayerIndex.One as 0.
            var _state = GamePad.GetState((int)playerIndex);


            var back_buttons = _state.GetVirtualButtons();
            // Example with threshold 0.1: LeftTrigger is flagged but Triggers.Left is 0.05, so the
            // state is rebuilt without LeftTrigger. A value exactly at the threshold does not
            // cause a rebuild, but if the other trigger causes one, that flag is dropped too,
            // because adding a trigger flag needs a value strictly above the threshold.
            if (((back_buttons & Buttons.LeftTrigger) > 0 && _state.Triggers.Left < triggerPressedThreshold )
                || ((back_buttons & Buttons.RightTrigger) > 0 && _state.Triggers.Right < triggerPressedThreshold)
                )
            {
                int _v = (int)(back_buttons & HbGamePad.AllButtons);
                _v = _v | (int)(_state.Triggers.Left > triggerPressedThreshold ? Buttons.LeftTrigger : 0);
                Buttons _buttons = (Buttons)(_v | (int)(_state.Triggers.Right > triggerPressedThreshold ? Buttons.RightTrigger : 0));

                // The rebuilt state carries these buttons and keeps the D-pad of the original state.
                _state = new GamePadState(_state.ThumbSticks, _state.Triggers, new GamePadButtons(_buttons), _state.DPad);
            }

            return _state;


        }
    }


}
