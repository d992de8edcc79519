/*
 * Cursor-driven input operations that wrap a caller's callback with a position test.
 * CursorOperation only adds mouse and touch settings to InputOperation. The click variant checks
 * one position against an optional screen element, and the double-click variant remembers the
 * previous click and calls back only when a second click lands close enough in time and space.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Base;

namespace PELRILOR.Input
{
    public class CursorOperation : InputOperation
    {
        public int MouseButtonValid;
        public bool MouseValid = true;
        public bool TouchValid = true;
        public int TouchNFingersValid = 1;
    }

    public class DoubleClickOperation : CursorOperation
    {
        private bool outside;
        private Func<Vector2, bool> double_click;
        private DateTime last_click;
        private Vector2 last_click_position;
        IScreenElement screenElement;
        private TimeSpan double_click_allowed_time = TimeSpan.FromSeconds(.5f);
        private TimeSpan double_tap_allowed_time = TimeSpan.FromSeconds(.8f);
        private float double_click_allowed_distance = 25;
        private float double_tap_allowed_distance = 35;

        public DoubleClickOperation(Func<Vector2, bool> double_click, IScreenElement screenElement = null, bool outside = false)
        {
            type = OperationType.DoubleClick;
            this.double_click = double_click;
            this.outside = outside;
            this.screenElement = screenElement;
        }

        public bool Clicked(Vector2 position)
        {
            DateTime now = DateTime.Now;
            // On the first call last_click is DateTime's default, so the gap is huge and the click
            // is only recorded. Example: clicks at (100,100) and, 0.3 s later, at (110,105) are
            // about 11.2 apart, under 25, so the callback gets (100,100). A matched double click
            // returns early without updating last_click.
            if (now - last_click < double_click_allowed_time) {
                if ((last_click_position - position).Length() < double_click_allowed_distance) {
                    // outside flips the test: false needs the click inside Bounds, true needs it
                    // outside.
                    if (screenElement == null || screenElement.Bounds.Contains(position) != outside) {
                        return double_click(last_click_position);
                    }
                }
            }
            last_click = now;
            last_click_position = position;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            double_click = null;
            screenElement = null;
        }
    }

    public class ClickOperation : CursorOperation
    {
        private Func<Vector2, bool> clicked;
        IScreenElement screenElement;
        bool need_outside;

        public ClickOperation(Func<Vector2, bool> clicked, IScreenElement screenElement = null, bool outside = false)
        {
            type = OperationType.Click;
            this.clicked = clicked;
            this.need_outside = outside;
            this.screenElement = screenElement;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            clicked = null;
            screenElement = null;
        }

        public bool Clicked(Vector2 position)
        {
            if (screenElement == null)
                return clicked(position);
            // && short-circuits, so the callback runs only when the position passes the bounds
            // test.
            return (screenElement.Bounds.Contains(position) != need_outside) && clicked(position);
        }

        public override string ToString()
        {
            return $"[{input_index}]{type}:{clicked.Method.Name}";
        }
    }
}
