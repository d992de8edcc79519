/*
 * Base for popup dialogs that lay out OK, optional extra and Cancel buttons along the bottom edge.
 * make_controls_list builds and aligns the buttons. clicked_OK and clicked_Annulla raise their
 * events, ask parent to dismiss the popup and play a sound. update treats Escape or the B command
 * as Cancel while a cancel button exists. On OK, the tab index of the selected control is saved
 * per popup type in a shared static dictionary.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Rpg;
namespace PELRILOR.Windows
{
    public class Window_DB_Popup : Window_DB_Base
    {
        /// <summary>
        /// Each entry becomes a button labelled Item1 that calls Item2, placed between OK and
        /// Cancel.
        /// </summary>
        protected List<Tuple<string, System.Action>> extra_button_definitions = new List<Tuple<string, Action>>();
        protected bool can_close_with_ESC = true;
        public Window_DB_Base parent;
        internal Control_Button ok_button;
        internal Control_Button cancel_button;
        internal List<Control_Button> extra_buttons;
        public event System.Action ok_clicked;
        public event System.Action cancel_clicked;

        internal bool close_on_accept = true;
        protected bool suppress_ok_button;
        protected bool suppress_cancel_button;
        public bool big_buttons;

        /// <summary>
        /// Keyed by the popup's runtime type name, so all instances of one popup class share one
        /// entry.
        /// </summary>
        private static Dictionary<string, int> tab_index_history = new Dictionary<string, int>();

        public Window_DB_Popup()
        {
            big_buttons = PELRILOR.Input.InputManager.touch_friendly_ui;
        }

        public Window_DB_Popup(int w, int h)
        {
            big_buttons = PELRILOR.Input.InputManager.touch_friendly_ui;
            initialize(0, 0, w, h);
            // Only this constructor sets back_opacity to 255.
            back_opacity = 255;
        }
        public Window_DB_Popup(int x, int y, int w, int h)
        {
            big_buttons = PELRILOR.Input.InputManager.touch_friendly_ui;
            initialize(x, y, w, h);
        }

        protected override void make_controls_list(object ext)
        {
            List<Control_Button> buttons_to_align = new List<Control_Button>();
            extra_buttons = new List<Control_Button>();
            string s1 = "Ok";
            string s2 = "Cancel";
            // The English literals stay for language index 0 or in the editor; otherwise the
            // labels come from Vocab.
            if (Base.LocString.lang != 0 && !Base.ApplicationSettings.is_editor)
            {
                s1 = Rpg.Vocab.get("Window_Ok");
                s2 = Rpg.Vocab.get("Window_Cancel");
            }
            // Tab indexes start at 100 in the order OK, extras, Cancel: OK, two extras and Cancel
            // get 100 to 103. With OK suppressed, the first extra gets 100.
            int t_index = 100;
            if (!suppress_ok_button)
            {
                ok_button = new Control_Button(s1, clicked_OK);
                add_control(ok_button, int.MaxValue - 1);
                ok_button.tab_index = t_index++;
                buttons_to_align.Add(ok_button);
            }
            foreach (Tuple<string, Action> bb in extra_button_definitions)
            {
                Control_Button cb = new Control_Button(bb.Item1, bb.Item2);
                add_control(cb, int.MinValue);
                extra_buttons.Add(cb);
                buttons_to_align.Add(cb);
                cb.tab_index = t_index++;
            }
            if (!suppress_cancel_button)
            {
                cancel_button = new Control_Button(s2, clicked_Annulla);
                add_control(cancel_button, int.MaxValue);
                buttons_to_align.Add(cancel_button);
                cancel_button.tab_index = t_index++;
            }
            int bh = line_height;
            if (big_buttons)
            {
                bh = big_buttons_height;
            }
            // The buttons share one strip, bh + 2*lx high, at the bottom of the frame. With
            // line_height 24 and lx 4, the strip is 32 px tall.
            frame.distribute_horizontal(1, buttons_to_align, new Base.Rect(0, this.frame.height - (bh + 2 * lx), this.frame.width, (bh + 2 * lx)), null);
        }

        public override void dispose()
        {
            base.dispose();
            extra_buttons?.Clear();
            cancel_clicked = null;
            ok_clicked = null;
            parent = null;
            ok_button = null;
            cancel_button = null;
        }
        public int width_with_spacing
        {
            get
            {
                return contents.width - 2 * lx;
            }
        }
        public int height_with_spacing
        {
            get
            {
                // The usable height stops 2*lx above the OK button, because the button strip lies
                // below it.
                if (ok_button != null)
                    return ok_button.y - 2 * lx;
                else
                    return contents.height - 2 * lx;
            }
        }

        public override bool on_accept_pressed()
        {
            bool res = base.on_accept_pressed();
            if (res)
                return true;
            // Only reached when the base did not handle accept. With close_on_accept false, accept
            // still counts as handled but does not trigger OK.
            if (active && selected)
            {
                if (this.close_on_accept)
                    this.clicked_OK();
                return true;
            }
            return false;

        }
        /// <summary>
        /// Steps run in this order: listeners first, then the parent dismisses the popup, player
        /// 0's input sleeps, and the selected tab index is saved.
        /// </summary>
        public virtual bool clicked_OK()
        {
            if (ok_clicked != null)
                ok_clicked();
            if (parent != null)
                parent.dismiss_popup(this);
            Input.InputManager.sleep(0, 20);
            store_tab_index();
            if (!Base.ApplicationSettings.is_editor)
            {
                Rpg.Sound.play_ok();
            }
            return true;
        }

        private void store_tab_index()
        {
            // Saved only when the selected control belongs to this popup.
            var c = Control.selected_control(player_index);
            if (c != null && c.window == this)
                tab_index_history[this.GetType().ToString()] = c.tab_index;
        }

        /// <summary>
        /// Unlike clicked_OK, this plays its sound in the editor too, and it neither saves a tab
        /// index nor sleeps input.
        /// </summary>
        public virtual bool clicked_Annulla()
        {
            if (cancel_clicked != null)
                cancel_clicked();
            if (parent != null)
                parent.dismiss_popup(this);
            Rpg.Sound.play(Rpg.SystemSound.Cancel);
            return true;
        }
        protected virtual int big_buttons_height
        {
            get { return 48; }
        }

        public override void update()
        {
            // Escape and B close the popup only while it is active, closing is allowed and a
            // cancel button was built. No cancel button is built when suppress_cancel_button is
            // set.
            if (this.active && can_close_with_ESC && cancel_button != null)
            {
                if (PELRILOR.Input.InputManager.keyClick(Keys.Escape))
                {
                    // Input is updated again before cancelling, and the return skips base.update
                    // for this frame. The B branch works the same way but is ignored while Left
                    // Control is held.
                    PELRILOR.Input.InputManager.update();
                    this.clicked_Annulla();
                    return;
                }
                else if (PELRILOR.Input.InputManager.trigger(this.player_index, PELRILOR.Input.Command.B, true) && !PELRILOR.Input.InputManager.keyPress(Keys.LeftControl))
                {
                    PELRILOR.Input.InputManager.update();
                    this.clicked_Annulla();
                    return;
                }
            }
            base.update();
        }

        /// <summary>
        /// Turns off both the cancel button and the Escape/B check in update.
        /// </summary>
        internal void disable_cancel_button()
        {
            if (cancel_button != null)
                cancel_button.active = false;
            this.can_close_with_ESC = false;
        }
    }
}
