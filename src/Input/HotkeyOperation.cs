/*
 * Binds a key plus one or two modifier keys to an action. The constructors accept only the four
 * listed modifier keys and throw on two equal modifiers, so a constructed object holds an accepted
 * combination; the single-modifier form leaves modifier2 at its default, Keys.None. Execute runs
 * the action and always reports it as handled.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Input
{
    public class HotkeyOperation : InputOperation
    {
        readonly Keys[] valid_modifiers = new Keys[] { Keys.LeftControl, Keys.RightControl, Keys.LeftShift, Keys.LeftAlt };

        public Keys modifier1, modifier2, key;
        public Action action;
        public bool enabled = true;

        public HotkeyOperation(Keys modifier1, Keys key, Action action)
        {
            type = OperationType.Hotkey;
            if (!valid_modifiers.Contains(modifier1))
                throw new InvalidOperationException("Modifier1 is not a valid modifier key");
            this.modifier1 = modifier1;
            this.key = key;
            this.action = action;
        }

        public HotkeyOperation(Keys modifier1, Keys modifier2, Keys key, Action action)
        {
            type = OperationType.Hotkey;
            if (!valid_modifiers.Contains(modifier1))
                throw new InvalidOperationException("Modifier1 is not a valid modifier key");
            this.modifier1 = modifier1;
            // Example: LeftControl with LeftControl throws here even though each is an accepted
            // modifier on its own.
            if (!valid_modifiers.Contains(modifier2) || modifier1 == modifier2)
                throw new InvalidOperationException("Modifier2 is not a valid modifier key");
            this.modifier2 = modifier2;
            this.key = key;
            this.action = action;
        }

        internal bool Execute()
        {
            action();
            return true;
        }
    }
}
