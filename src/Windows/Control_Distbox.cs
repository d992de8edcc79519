/*
 * Edits a Dist with an optional label, a text box for valueL, a button that switches the
 * distribution type, and a text box for valueR. A text box edit is written into dist when that
 * box's selection changes, and only if the text parses as a float that prints back the same. After
 * each change both boxes are refilled from dist. Draw calls reposition to lay the children out
 * again whenever the control is invalid.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System;

namespace PELRILOR.Windows
{
    class Control_Distbox : Control
    {
        public Control_Label label;
        Dist dist;
        public Control_Textbox textboxL;
        Control_Button button_type;
        public Control_Textbox textboxR;

        public Control_Distbox(String label, Dist dist_to_edit)
        {
            int w_label = 128;
            int w = 0;
            dist = dist_to_edit;
            if (label != null)
            {
                this.label = new Control_Label(label, 0) { x = 0, y = 0, width = w_label, height = 24 };
                add_child(this.label);
                w += w_label;
            }
            textboxL = new Control_Textbox(dist.valueL.ToString());
            // Committing on a selection change means a value is taken when the box's selection
            // state flips, not on each keystroke.
            textboxL.selected_changed += (object o, EventArgs args) => assign_valueL();
            button_type = new Control_Button(get_button_symbol(), cycle_mode);
            textboxR = new Control_Textbox(dist.valueR.ToString());
            textboxR.selected_changed += (object o, EventArgs args) => assign_valueR();
            add_child(textboxL);
            add_child(button_type);
            add_child(textboxR);
            height = textboxL.bottom;
            width = textboxR.right;
        }

        private string get_button_symbol()
        {
            if (dist.type == Dist.DistributionType.rectangular)
                return "-";
            return "+-";
        }

        /// <summary>
        /// The button shows '-' for rectangular and '+-' for normal; both boxes are refilled so
        /// they show what dist now holds.
        /// </summary>
        private bool cycle_mode(Point arg)
        {
            // Rectangular goes to normal, and normal goes back to rectangular.
            if (dist.type == Dist.DistributionType.rectangular)
                dist.type = Dist.DistributionType.normal;
            else
                dist.type = Dist.DistributionType.rectangular;
            

            button_type.label = get_button_symbol();
            textboxL.text = dist.valueL.ToString();
            textboxR.text = dist.valueR.ToString();
            return true;
        }

        /// <summary>
        /// Sets the position of the text boxes to reflect the width and height
        /// </summary>
        void reposition()
        {
            int w = width;
            int w_label = 0;
            int x = 0;
            int y = 0;
            // positions and widths of textboksL/R
            if (label != null)
            {
                // With a label, the label takes the left half and the rest is split 2/5, 1/5 and
                // 2/5. For example, width 200 gives label 100, valueL 40 at x 100, the button 20
                // at x 140 and valueR 40 at x 160.
                w = width / 2;
                label.x = 0; label.y = 0; label.width = w; label.height = 24;
                w_label += w;
            }
            
            textboxL.x = x + w_label; textboxL.y = y; textboxL.width = 2 * w / 5; textboxL.height = 24;
            button_type.x = textboxL.right; button_type.y = 0; button_type.width = w / 5; button_type.height = 24;
            textboxR.x = x + w_label + 3 * w / 5; textboxR.y = y; textboxR.width = 2 * w / 5; textboxR.height = 24;
        }

        private void assign_valueL()
        {
            float value = 0;
            String text = textboxL.text;
            if (Single.TryParse(text, out value))
            {
                // Text that parses but prints differently, such as '1.50' (which prints as '1.5'),
                // is ignored and left in the box.
                if (text != value.ToString())
                    return;
                dist.valueL = value;
                textboxL.text = dist.valueL.ToString();
                textboxR.text = dist.valueR.ToString();
            }
        }

        private void assign_valueR()
        {
            float value = 0;
            String text = textboxR.text;
            // Besides text that prints back unchanged, text that matches once its first character
            // is dropped is accepted, so '+5' is taken as 5.
            if (Single.TryParse(text, out value))
            {
                // Recognize both formats: "123.4" and "+-123.4", else return
                if (text != value.ToString() && text.Substring(1) != value.ToString())
                    return;
                dist.valueR = value;
                textboxL.text = dist.valueL.ToString();
                textboxR.text = dist.valueR.ToString();
            }
        }

        internal override void Draw(Rect parent_rect_globals)
        {
            if (invalid)
            {
                reposition();
            }
            base.Draw(parent_rect_globals);
        }
    }
}
