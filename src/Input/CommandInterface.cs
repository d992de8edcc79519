using System;

using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Drawing;

namespace PELRILOR.Input
{      
    /// <summary>
    /// Bit values, combined by the composite members, but the enum has no Flags attribute, so
    /// ToString shows only the named values.
    /// </summary>
    public enum ButtonsVirtualControlMode
    {
        Fixed       = 0b00001
        ,Drag       = 0b00010
        ,Digital    = 0b00100 //uses token wheel, so there is a 'drag' mode involved
        ,FixedDrag      = Fixed|Drag
        ,FixedDigital   = Fixed|Digital
        ,FullScreenAnalog = Drag|Digital
    }
    /// <summary>
    /// Same bit scheme as the buttons mode, with Analog in place of Drag.
    /// </summary>
    public enum MovementVirtualControlMode
    {
        Fixed       = 0b00001
        ,Analog     = 0b00010
        ,Digital    = 0b00100 //uses token wheel, so there is an 'analog' mode involved
        ,FixedAnalog    = Fixed|Analog
        ,FixedDigital   = Fixed|Digital
        ,FullScreenAnalog = Analog|Digital
        ,Drag       = 0b01000 //not assigned yet
    }

    /// <summary>
    /// VirtualGamepad_Hybrid and VirtualGamepad_ControllerStyle each set the Mouse bit and one bit
    /// that no named member uses alone. All also covers one bit with no name.
    /// </summary>
    [Flags]
    public enum InputMode
    {
        None=0
        ,Gamepad=0b00_00000001
        ,Keyboard=0b00_00000010
        ,Mouse=0b00_00000100
        ,MouseKeyboardGamepad=(Gamepad|Mouse|Keyboard)
        ,VirtualGamepad_Hybrid=0b00_00100100
        ,VirtualGamepad_ControllerStyle=0b00_00010100
        ,All=0b00_00111111
    }

    /// <summary>
    /// The Diconnected spelling is the actual member name and must be used as written.
    /// </summary>
    public enum Controller_State
    {
        None,
        Diconnected,
        Connected,
        Chosen,
    }
}
