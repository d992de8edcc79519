/*
 * Shows the current message's choices for one player as a command window, one command per choice
 * string. start measures the choices, places the window, draws it, selects the first row, opens it
 * and makes it active. Confirming or cancelling passes an index to the message's choice_proc
 * callback and then closes the window.
 */
using System;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
    public class Window_ChoiceList : Window_Command
    {
        private Window_Message message_window;
        private int choice_count;
        private int choice_width;
        /// <summary>
        /// player_index is copied from the message window first; start, make_command_list and both
        /// handlers index GameLogic.messages by it.
        /// </summary>
        internal Window_ChoiceList(Window_Message message_window)
        {
            single_touch_ok = true;
            player_index = message_window.player_index;
            set_multiplayer_opacity();
            initialize(message_window);
        }
        public void initialize(Window_Message message_window)
        {
            this.message_window = message_window;
            initialize(0, 0);
            openness = 0;
            deactivate();
        }
        public void start()
        {
            choice_count = GameLogic.messages[player_index].choices.Count;
            // Widest choice in pixels, measured with the contents font; Max throws on an empty
            // list, so start needs at least one choice.
            choice_width = GameLogic.messages[player_index].choices.Select(s => contents.font.text_size(s).width).Max();
            reposition();
            if (back_sprites == null) this.CreateBack();
            refresh();
            select(0);
            open();
            activate(true);
        }
        public override bool active
        {
            set
            {
                base.active = value;
            }
        }
        public void reposition()
        {
            // Width is the widest choice plus 12, at least 96, plus padding on both sides, capped
            // at the viewport width; e.g. a widest choice of 150 gives 162 + 2*padding, and one of
            // 60 gives 96 + 2*padding.
            width = Math.Max(choice_width + 12, 96) + padding * 2;
            width = Math.Min(width, viewport_width);
            height = fitting_height(choice_count);

            // With no open message window the list is centred on the player's screen position;
            // otherwise it is right-aligned with the message box, above it for a nonzero message
            // position and below it for position 0.
            if (!message_window.visible || message_window.is_close) {
                Vector2 pos = player.screen_pos;
                this.x = (int)(pos.X - this.width / 2.0f);
                this.y = (int)(pos.Y - this.height / 2.0f);
            }else {
                this.x = message_window.rectangle.Right - width;
                
                if ((int)GameLogic.messages[player_index].position != 0){
                    this.y = message_window.y - height;
                }else {
                    this.y = message_window.y + message_window.height;
                }
            }
            fix_position();
        }
        private void fix_position()
        {
            // Clamps into the render area; a window wider than the render width gets a negative x
            // from Min, which Max pulls back to 0.
            this.x = Math.Max(0, Math.Min(this.x, GraphicSettings.render_width - this.width));
            this.y = Math.Max(0, Math.Min(this.y, GraphicSettings.render_height - this.height));
        }
        public override int contents_height
        {
            get
            {
                return base.contents_height;
            }
        }
        internal override void make_command_list()
        {
            GameLogic.messages[player_index].choices.each(choice =>
            {
                add_command(choice, ":choice");
            });

        }
        internal override void draw_item(int index)
        {
            Rect rect = item_rect_for_text(index);
            int x = rect.x;
            int y = rect.y;
            if (big_buttons)
            {

                y = rect.y + item_height / 2 - 12;
            }
            draw_text_ex(x, y, command_name(index));

            // Rows taller than 32 pixels, except the top visible row, get a 1-pixel divider just
            // above them, inset 4 pixels on each side.
            if (item_height > 32 && (index != top_row))
			{
				rect.y -= 1;
				rect.height = 1;
				rect.x += 4;
				rect.width = rect.width-8;
				PELRILOR.Drawing.Graphics.fill_rect(contents, rect, get_ui_color(2), 0);
			}
        }
        internal override bool cancel_enabled
        {
            get
            {
                return (int)GameLogic.messages[player_index].choice_cancel_type > 0;
            }
        }
        internal override void call_ok_handler()
        {
            Action<int> f = GameLogic.messages[player_index].choice_proc;
            if (f != null) f(index);
            close();
        }
        internal override void call_cancel_handler()
        {
            Action<int> f = GameLogic.messages[player_index].choice_proc;
            // Cancel reports choice_cancel_type - 1, so cancel type 1 answers as if the first
            // choice were picked.
            if (f != null) f((int)GameLogic.messages[player_index].choice_cancel_type - 1);
            close();
        }

    }
}
