using System.Collections.Generic;

namespace PELRILOR.Input
{
    /// <summary>
    /// Contract for an on-screen keyboard with a queue of typed strings, a visibility flag, an
    /// update step and disposal.
    /// </summary>
    public interface IVirtualKeyboard
    {
        Queue<string> buffer { get; set; }
        bool visible { get; }

        void update_keyboard();

        void dispose();
    }
}
