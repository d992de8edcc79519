/*
 * Input commands with fixed numeric codes, and the kinds of pointer or key operation that can
 * trigger them.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Drawing;

namespace PELRILOR.Input
{
    public enum Command
    {
        EMPTY,
        /// <summary>
        /// Directions follow the numeric keypad layout: 2 is down, 4 is left, 6 is right and 8 is
        /// up.
        /// </summary>
        DOWN = 2,
        LEFT = 4,
        RIGHT = 6,
        UP = 8,
        /// <summary>
        /// The buttons, modifiers and function keys start at fixed codes in separate blocks, so
        /// inserting a member does not renumber the others.
        /// </summary>
        A = 11,
        B = 12,
        C = 13,
        X = 14,
        Y = 15,
        Z = 16,
        L = 17,
        R = 18,
        SHIFT = 21,
        CTRL = 22,
        ALT = 23,
        F5 = 24,
        F6 = 25,
        F7 = 26,
        F8 = 27,
        F9 = 28,
        START = 31,
        ADD = 32,
        SUBTRACT = 33,
        Move = 34,
    }

    public enum OperationType
    {
        /// <summary>
        /// none is zero, the default operation.
        /// </summary>
        none, Drag, DoubleClick, Trigger, Hotkey, Click, Hover, Flick, MultiPurposeKey
    }
}
