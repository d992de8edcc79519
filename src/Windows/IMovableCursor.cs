using Microsoft.Xna.Framework;

namespace PELRILOR.Input
{
    /// <summary>
    /// A window or control whose selection cursor is moved by the directional, page, home/end and
    /// tab keys, and which takes the accept and cancel presses. The on_ methods return true when
    /// the press was consumed.
    /// </summary>
    public interface IMovableCursor
    {
        void cursor_up(bool wrap, bool shift_down);
        void cursor_down(bool wrap, bool shift_down);
        void cursor_left(bool wrap, bool shift_down);
        void cursor_right(bool wrap, bool shift_down);

        bool cursor_pageup(bool shift_down);
        bool cursor_pagedown(bool shift_down);

        void cursor_home(bool shift_down);
        void cursor_end(bool shift_down);

        void tab_pressed(bool reverse);

        bool on_accept_pressed();
        bool on_cancel_pressed();

        /// <summary>
        /// Takes over the cursor when it arrives from another control, moving from center along
        /// direction.
        /// </summary>
        void process_selection_from(Vector2 center, Vector2 direction, float delta);
    }
}
