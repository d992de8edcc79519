/*
 * A popup that shows a bitmap centered near the top and, below it, text wrapped to the window
 * width as one label per line, with only a close button. The constructor stores the bitmap and
 * text, sizes the window from the bitmap height and the button height, then calls setup.
 * make_controls_list adds the controls from those stored values.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using System.Collections.Generic;
using static PELRILOR.Rpg.DataBase;

namespace PELRILOR.Windows
{
    public class Window_Pop_TextImage : Window_DB_Popup
    {
        static int lang = 2;

        string text_title;
        List<string> strings_text;

        bool big_buttons;
        Bitmap bitmap;
        Control_Bitmap bitmap_control;

        public Window_Pop_TextImage(Bitmap bitmap, string text, int width)
        {
            big_buttons = InputManager.touch_friendly_ui;
            var button_height = line_height;
            if (big_buttons)
                button_height = big_buttons_height;
            // These must be assigned before initialize and setup, because make_controls_list reads
            // bitmap and text_title.
            this.bitmap = bitmap;
            text_title = text;
            var titleheight = button_height;
            initialize(0, 0, width, 120 + titleheight + 6 * lx + this.bitmap.height + lx * 2 + 24);
            setup();
        }

        protected override void make_controls_list(object ext)
        {
            // With ok suppressed, only the cancel button remains, relabeled as close.
            suppress_ok_button = true;
            base.make_controls_list(ext);
            cancel_button.label = Vocab.get("Window_Close");

            int label_x = lx;
            // Text starts below the image, and each following line moves down by a fixed step.
            int y2 = this.bitmap.height + lx + 12;

            bitmap_control = new Control_Bitmap(
                bitmap, new Rect(0, 0, bitmap.width, bitmap.height));
            bitmap_control.x = width / 2 - bitmap.width / 2;
            bitmap_control.y = 12;
            bitmap_control.width = bitmap.width;
            bitmap_control.height = bitmap.height;
            add_control(bitmap_control);

            strings_text = TextWrap(text_title, width);
            for (int i = 0; i < strings_text.Count; i++)
            {
                // The ¶ marker is stripped from each wrapped line before display.
                string str = strings_text[i].Replace("¶", "");
                Control_Label control_Label = new Control_Label(str) { x = label_x, y = y2 + i * (24 + lx), allow_formatting = true };
                add_control(control_Label);
            }
        }
    }
}
