/*
 * Shows a boolean as either a pair of icons or a drawn box with an inner mark, and flips it on
 * click. The value lives outside the control: it is read through getter at construction and in
 * refresh. Each change made through value or set is pushed out through setter before redrawing.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using System;

namespace PELRILOR.Windows
{
    class Control_CheckBox : Control
    {
        Func<bool> getter;
        Action<bool> setter;
        public int icon_id_checked, icon_id_unchecked;

        bool _value;
        /// <summary>
        /// Setting value always calls setter, even when the value is unchanged, while refresh
        /// updates _value without calling it.
        /// </summary>
        public bool value
        {
            get => _value;
            internal set
            {
                _value = value;
                setter(value);
                Invalidate();
            }
        }

        internal void refresh()
        {
            _value = getter();
            Invalidate();
        }

        public Control_CheckBox(int icon_id_checked, int icon_id_unchecked, Func<bool> getter, Action<bool> setter) : this(getter, setter)
        {
            this.icon_id_checked = icon_id_checked;
            this.icon_id_unchecked = icon_id_unchecked;
        }

        public Control_CheckBox(Func<bool> getter, Action<bool> setter)
        {
            this.getter = getter;
            this.setter = setter;
            _value = this.getter();
            clicked_handler += Control_CheckBox_clicked;
        }

        internal void set(bool v)
        {
            value = v;
        }

        public void Control_CheckBox_clicked(object sender, EventClickArgs arg)
        {
            value = !value;
            arg.Consumed = true;
        }

        internal override void Draw(Rect draw_rect)
        {
            // A quarter of the height is the inset of the inner mark, so a 24x24 box gets a 12x12
            // mark 6 pixels in.
            int s = draw_rect.height / 4;
            Color color1, color2, colorb1, colorb2, colork1, colork2;

            // The editor uses fixed grey and white with darker (70%) and brighter (140%) shades.
            // The game reads its colours with Bitmap.ui_color from the file
            // GameLogic.get_back_filename names.
            if(ApplicationSettings.is_editor)
            {
                color1 = new Color(Microsoft.Xna.Framework.Color.DarkGray);
                color2 = new Color(Microsoft.Xna.Framework.Color.White);
                colorb1 = new Color(color1.ToVector4() * 0.7f);
                colorb2 = new Color(color2.ToVector4() * 0.7f);
                colork1 = new Color(color1.ToVector4() * 1.4f);
                colork2 = new Color(color2.ToVector4() * 1.4f);
            }
            else
            {
                string wfilename = GameLogic.get_back_filename();
                colorb1 = Bitmap.ui_color(2, wfilename);
                color1 = Bitmap.ui_color(3, wfilename);
                colork1 = Bitmap.ui_color(4, wfilename);
                colorb2 = Bitmap.ui_color(16, wfilename);
                colork2 = Bitmap.ui_color(17, wfilename);
                color2 = Bitmap.ui_color(18, wfilename);
            }
                
            // An inactive box dims its main colour to 20%.
            color1 = active? color1 : new Color(color1.ToVector4() * 0.2f);
            
            // Icons replace the drawn box when either icon id is above 0.
            if(icon_id_unchecked > 0 || icon_id_checked > 0)
            {
                int icon_id = _value? icon_id_checked : icon_id_unchecked;
                window.draw_icon(icon_id, draw_rect.x, draw_rect.y);
            }
            else
            {
                Draw_Bump(draw_rect, 1, colorb1, color1, colork1);

                if (_value)
                {
                    Rect draw_rect2 = new Rect(draw_rect.x + s, draw_rect.y + s, draw_rect.width - 2 * s, draw_rect.height - 2 * s);
                    Draw_Bump(draw_rect2, 1, colork2, color2, colorb2);
                }
            }

            
        }
    }
}
