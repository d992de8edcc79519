/*
 * Edits an integer held elsewhere through getter and setter delegates. It shows an optional label,
 * a minus button, a text box and a plus button. Button presses and typed text all go through set,
 * which clamps to min and max, writes through setter and rewrites the text. When the text box
 * loses selection, its text is reloaded from getter. The layout is built in the constructor and
 * rebuilt from the current width by reposition whenever Draw finds the control invalid.
 */
using PELRILOR.Base;
using PELRILOR.Input;
using System;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Windows
{
    internal class Control_Intbox : Control
    {
        #region fields
        Func<int> getter;
        Action<int> setter;
        bool show_text;
        #endregion

        #region interface
        Control_Label _label;
        public Control_Label label => _label;
        public int min, max;
        public Control_Textbox textbox;
        Control_Button button_plus;
        Control_Button button_minus;
        #endregion

        #region constructor
        /// <summary>
        /// Adapts a float value. The getter result is multiplied by scaling_factor and rounded, and
        /// values being set are divided back. With factor 10, 0.37 shows as 4, setting 5 stores
        /// 0.5, and the default range becomes -1000 to 1000.
        /// </summary>
        public Control_Intbox(string label, float scaling_factor, Func<float> getter, Action<float> setter, float min = -100, float max = 100) : this(label, () => (int)Math.Round(getter() * scaling_factor), (i) => { setter(i / scaling_factor); }, (int)Math.Round(min * scaling_factor), (int)Math.Round(max * scaling_factor),true)
        {
        }

        public Control_Intbox(string label, Func<int> getter, Action<int> setter, int min = int.MinValue, int max = int.MaxValue, bool show_text=true)
        {
            this.getter = getter;
            this.setter = setter;
            this.show_text = show_text;
            this.min = min;
            this.max = max;

            // Read once, for the initial text only.
            int v = getter();

            // With w = 128, the minus button is 21 px wide, the text box is 85 px wide from offset
            // 21, and the plus button is 21 px wide from offset 106. Width therefore ends at 255
            // with a label and 127 without one.
            int w = 128;

            int offset_x=0;
            if (label != null)
            {
                _label = new Control_Label(label) { x = 0, y = 0, width = w , height = 24 };
                add_child(_label);
                offset_x += w ;
            }

            button_minus = new Control_Button("-", sub_one) { x = offset_x , y = 0,width=w/6,height=24};
            textbox = new Control_Textbox(v.ToString()) { x = offset_x + w/6, y = 0, width = 4 * w / 6, height = 24 };
            button_plus = new Control_Button("+", add_one) { x = offset_x + 5*w/6 , y = 0, width = w / 6, height = 24  };
            
            // Typed text is applied on every change; selection changes reload the text.
            textbox.text_changed += assign_value;
            textbox.selected_changed += apply_text_change;

            add_child(button_minus); add_child(textbox); add_child(button_plus);

            height = textbox.bottom;
            width = button_plus.right;
        }

        /// <summary>
        /// Runs on selection changes; only losing selection reloads the text, so text that
        /// assign_value ignored is replaced by the stored value.
        /// </summary>
        private void apply_text_change(object o, EventArgs obj)
        {
            if (! (o as Control).selected)
            {
                textbox.text = getter().ToString();
            }
        }

        /// <summary>
        /// With a label, the label takes half the width and the other controls share the remaining
        /// half. With show_text false, the text box is hidden and the two buttons split that half
        /// evenly.
        /// </summary>
        private void reposition()
        {
            int w = width;
            int offset_x = 0;
            if (_label != null)
            {
                w = width/2;
                _label.x = 0;
                _label.y = 0;
                _label.width = w;
                _label.height = 24;
                offset_x += w;
            }

            button_minus.x = offset_x; button_minus.y = 0; button_minus.height = 24;
            button_plus.y = 0; button_plus.height = 24;
            textbox.x = offset_x + w / 6 ; textbox.y = 0; textbox.width = 4 * w / 6 ; textbox.height = 24;
            if (show_text)
            {
                button_plus.x = offset_x + 5 * w / 6;
                button_plus.width = w / 6;
                button_minus.width = w / 6;
            }
            else
            {
                textbox.visible = false;
                button_minus.width = w / 2;
                button_plus.x = offset_x + 1 * w / 2;
                button_plus.width = w / 2;
            }
        }

        #endregion
        #region methods
        private bool sub_one(Microsoft.Xna.Framework.Point pos)
        {
            int step = 1;
            // Left Control gives a step of 5 and Left Shift multiplies the step by 10, so holding
            // both gives 50.
            if (InputManager.keyPress(Keys.LeftControl))
                step = 5;
            if (InputManager.keyPress(Keys.LeftShift))
                step = step * 10;

            set(getter() - step);
            return true;
        }

        public void set(int v)
        {
            // Clamps before storing: with min 0 and max 100, 120 stores 100 and shows 100.
            int s = Math.Max(Math.Min(v, max), min);
            setter(s);
            textbox.text = s.ToString();
        }

        private bool add_one(Microsoft.Xna.Framework.Point pos)
        {
            int step = 1;
            if (InputManager.keyPress(Keys.LeftControl))
                step = 5;

            if (InputManager.keyPress(Keys.LeftShift))
                step =step* 10;

            set(getter() + step);
            return true;
        }

        private void assign_value(string new_text)
        {
            if (string.IsNullOrEmpty(new_text))
                return;
            int v = getter();
            // A lone minus sign begins a negative number, so it stays in the box and nothing is
            // stored yet.
            if (new_text == "-")
                return;
            // Unparsable text writes nothing; the box is reset from the getter when it loses
            // selection.
            if (!int.TryParse(new_text, out v))
                return;
            set(v);
        }

        internal override void Draw(Rect parent_rect_globals)
        {
            // Rebuilds the layout only when invalid, so width changes made after construction take
            // effect on the next Draw.
            if (invalid)
                reposition();

            base.Draw(parent_rect_globals);
        }

        /// <summary>
        /// Re-clamps the current value into min..max, writes it back and refreshes the text.
        /// </summary>
        internal void reset_value()
        {
            set(getter());
        }
        #endregion
    }
}
