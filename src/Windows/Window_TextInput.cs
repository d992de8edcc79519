/*
 * An obsolete, empty Window_Base subclass with only a parameterless constructor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
namespace PELRILOR.Windows
{
    [Obsolete]
    public class Window_TextInput : Window_Base
    {
        public Window_TextInput()
        {

        }
    }
}
