/*
 * Pairs a text label with a check box in one selectable row, and forwards clicks and the accept
 * key to the box. Both constructors lay out a 24-pixel-high row with the box on the right, or on
 * the left when inverted. Draw calls reposition every frame so the layout follows the current
 * width and height. The value itself stays in the inner Control_CheckBox and the getter and setter
 * given to it.
 */
using PELRILOR.Base;
using PELRILOR.Input;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Game;

namespace PELRILOR.Windows
{
    class Control_CheckBoxLabel : Control_Selectable
    {
        Control_Label label;
        public Control_CheckBox checkBox;
        bool inverted = false;

        public override string ToString()
        {
            return "\"" +label.text + "\" " + base.ToString();
        }

        public Control_CheckBoxLabel(string label, Func<bool> getter, Action<bool> setter, bool inverted = false)
        {
            selectable = true;
            this.inverted = inverted;
            this.label = new Control_Label(label) { x = inverted? 28 : 0, width = 108, height = 24 };
            checkBox = new Control_CheckBox(getter, setter) { x = inverted ? 0 : 112, width = 24, height = 24 };
            height = 24;
            width = 112;
            add_child(this.label);
            add_child(checkBox);
            clicked_handler += on_clicked;
            accept_pressed += Control_CheckBoxLabel_accept_pressed;
        }

        /// <summary>
        /// Accept toggles the box only when this row is selected; otherwise it reports false.
        /// </summary>
        private bool Control_CheckBoxLabel_accept_pressed()
        {
            if (!this.selected)
                return false;
            return checkBox.on_click(Point.Zero);
        }

        private void on_clicked(object sender, EventClickArgs arg)
        {
            // A right-button release is ignored; any other click anywhere on the row toggles the
            // box.
            if (InputManager.mouse_release_right())
                return;

            checkBox.invoke_clicked_handler(arg.click_pos);
        }

        /// <summary>
        /// Instantiates using an integer getter. Where the values are 0,1,... these are used to show the checkbox in slot 0,1,...
        /// </summary>
        public Control_CheckBoxLabel(string label, Func<int> getter_int, Action<int> setter_int, bool inverted = false)
        {
            selectable = true;
            this.inverted = inverted;
            this.label = new Control_Label(label) { x = inverted ? 28 : 0, width = 108, height = 24 };
            // Any value above 0 shows as checked, and toggling writes back only 0 or 1, so a
            // stored 2 becomes 0 after one click.
            Func<bool> getter = () => { return getter_int() > 0; };
            Action<bool> setter = b => { setter_int(b ? 1 : 0); };
            checkBox = new Control_CheckBox(getter, setter) { x = inverted ? 0 : 112, width = 24, height = 24 };
            height = 24;
            width = 112;
            add_child(this.label);
            add_child(checkBox);
            clicked_handler += on_clicked;
            accept_pressed += Control_CheckBoxLabel_accept_pressed;
        }

        public override int height
        {
            get => base.height;
            set
            {
                // Unchanged heights skip the relayout.
                if (height == value)
                    return;
                base.height = value;
                reposition();
            }
        }

        void reposition()
        {
            if (inverted)
            {
                // Both layouts give the box at least 24 pixels of width; inverted places the label
                // 4 pixels to its right and gives it the rest of the width.
                int w = Math.Max(24, checkBox.width);
                checkBox.width = w;
                label.x = checkBox.width + 4;
                label.width = width - label.x;
            }
            else
            {
                int w = Math.Max(24, checkBox.width);
                // The box sits against the right edge with a 1-pixel gap.
                checkBox.x = width - w - 1;
                checkBox.width = w;
                label.width = width - checkBox.width - lx;
            }
            if(checkBox.height < 24)
            {
                checkBox.height = 24;
            }
            if(label.height < 24)
            {
                label.height = 24;
            }
            // A taller row centres each child vertically; a height of 32 puts the 24-pixel label
            // at y 4.
            if (height > label.height)
                label.y = (height - label.height) / 2;
            if (height > checkBox.height)
                checkBox.y = (height - checkBox.height) / 2;
        }

        public override void Invalidate(bool from_child = false)
        {
            base.Invalidate(from_child);
        }

        internal override void Draw(Rect parent_rect_globals)
        {
            reposition();
            base.Draw(parent_rect_globals);
        }

        public bool value
        {
            get => checkBox.value;
            internal set => checkBox.value = value;
        }

        internal void set(bool v)
        {
            checkBox.set(v);
        }
    }
}
