/*
 * A toggle button drawn as one of two pictures. Each accepted press or click flips is_pressed,
 * which invalidates the control so that Draw repaints it. Draw picks the down picture when the
 * button is pressed, when it is selected or hovered while preview_selected is set, or when
 * override_selected forces it, and it tints the picture while the button is highlighted but not
 * pressed. The one-argument constructor builds a button that is always disabled, and its accept
 * only plays the buzzer.
 */
using System.Xml.Serialization;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using System;

namespace PELRILOR.Windows
{
    // Inside the namespace, so that it wins over MonoGame's own global namespace MonoGame.
    using MonoGame = Microsoft.Xna.Framework;
    public class Control_Button_WithIcon : Control_Button
    {
        private bool _disabled;
        private bool _is_pressed;
        public bool preview_selected;

        public bool is_pressed
        {
            get { return _is_pressed; }
            set { _is_pressed = value; Invalidate(); }
        }
        public bool disabled
        {
            get
            {
                return _disabled;
            }
        }

        /// <summary>
        /// Hover and selection changes are hooked to Invalidate so that the highlight drawn in Draw
        /// follows them; the disabled constructor below hooks neither event.
        /// </summary>
        public Control_Button_WithIcon(string filename_up, string filename_down, Action on_click)
        : base(label: null, clicked_callback: on_click)
        {
            picture_down = filename_down;
            picture_up = filename_up;
            hovered_changed += changed;
            selected_changed += changed;
        }

        void changed(object sender, EventArgs e)
        {
            Invalidate();
        }

        public Control_Button_WithIcon(string filename_up)
        : base(null)
        {
            picture_down = filename_up;
            picture_up = filename_up;
            _disabled = true;
        }

        /// <summary>
        /// Only a selected button reacts here. A disabled one plays the buzzer and returns true
        /// without reaching the base, and an enabled one plays the cursor sound and flips
        /// is_pressed before the base handler runs. An unselected button goes straight to the base.
        /// </summary>
        protected override bool Control_Button_accept_pressed()
        {
            if (selected)
            {
                if (_disabled)
                {
                    Sound.play_buzzer();
                    return true;
                }
                Sound.play_cursor(window.player_index);

                if (is_pressed)
                {
                    is_pressed = false;
                }
                else
                {
                    is_pressed = true;
                }
            }
            return base.Control_Button_accept_pressed();
        }

        protected override void Control_Button_clicked(object sender, EventClickArgs arg)
        {
            // An inactive button plays the buzzer and does not toggle or run the base click.
            if (!active)
            {
                Sound.play_buzzer();
                return;
            }
            // The flip happens before the base handler, so anything that handler triggers already
            // sees the new is_pressed value.
            if (is_pressed)
            {
                is_pressed = false;
            }
            else
            {
                is_pressed = true;
            }
            base.Control_Button_clicked(sender, arg);
        }

        bool _override_selected;
        public bool override_selected { get { return _override_selected; } set { _override_selected = value; Invalidate(); } }
        public string picture_down = "";
        public string picture_up = "";
        public MonoGame.Color color_up = MonoGame.Color.White;
        public MonoGame.Color color_down = MonoGame.Color.White;
        internal override void Draw(Rect draw_rect)
        {
            base.Draw(draw_rect);

            Bitmap pic;
            MonoGame.Color col = color_up;
            if ((is_pressed || ((selected || hovered) && preview_selected) || override_selected))
            {
                pic = GraphicCache.picture(picture_down);
                col = color_up;
            }
            else
            {
                pic = GraphicCache.picture(picture_up);
                col = color_down;
            }
            // A highlighted, unpressed button is drawn with col as its tint, or through the blt
            // overload taking 96 when col is White; any other state is tinted only when col is not
            // White. Example: a selected, unpressed button with preview_selected false and both
            // colours White draws the up picture through the 96 overload.
            if ((selected || hovered || override_selected) && !is_pressed)
            {
                if (col != MonoGame.Color.White)
                {
                    window.contents.blt(draw_rect, pic, pic.rect, new Base.Color(col));
                }
                else
                {
                    window.contents.blt(draw_rect, pic, pic.rect, 96);
                }
            }
            else if (col != MonoGame.Color.White)
            {
                window.contents.blt(draw_rect, pic, pic.rect, new Base.Color(col));
            }
            else
            {
                window.contents.blt(draw_rect, pic, pic.rect);
            }
            // The bitmap is fetched from GraphicCache on every draw and disposed once it has been
            // blitted.
            pic.dispose();
        }
    }
}
