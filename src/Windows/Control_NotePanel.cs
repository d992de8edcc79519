/*
 * Wraps one text box under the panel's "Note:" label, filled once from the getter; every text
 * change is passed to the setter and the panel is invalidated.
 */
using PELRILOR.Base;
using System;

namespace PELRILOR.Windows
{
    internal class Control_NotePanel : Control_Panel
    {
        Action<string> setter;
        public Control_NotePanel(Rect size, int nlines, Func<string> getter, Action<string> setter) : base("Note:", size)
        {
            this.setter = setter;
            int py = label.bottom;
            Control_Textbox textbox = new Control_Textbox(getter(), nlines, int.MaxValue);
            textbox.y = label.bottom;
            textbox.use_popup_window = false;
            textbox.text_changed += assign_value;
            add_child(textbox);
        }

        private void assign_value(string new_text)
        {
            setter(new_text);
            this.Invalidate();
        }
    }
}
