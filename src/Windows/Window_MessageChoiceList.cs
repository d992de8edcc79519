/*
 * Choice list shown with a message window. It reads the current player's choices from
 * GameLogic.messages, sizes itself to the widest one, and sits against the message window or, when
 * that window is hidden or closed, centers on the player. start must run after the choices are
 * set: it measures them, positions the list, refreshes, selects the first choice and opens. OK
 * passes the chosen index to the message's choice_proc, cancel passes choice_cancel_type minus
 * one, and both close the list.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Storage;
using PELRILOR.Windows;

using Microsoft.Xna.Framework;

using System;
using System.Linq;

namespace PELRILOR.Windows
{
	public class Window_MessageChoiceList : Window_Command
	{
		private Window_Message message_window;
        internal Game_Message.Position position;
		private int choice_count;
		private int choice_width;

        internal Window_MessageChoiceList(Window_Message message_window)
        {
            // A single touch confirms a choice.
            single_touch_ok = true;
			player_index = message_window.player_index;
			set_multiplayer_opacity();
			
            initialize(message_window);
        }
		public void initialize(Window_Message message_window)
        {
			this.message_window = message_window;

			// Starts closed and inactive until start opens it.
			initialize(0, 0);
            openness = 0;
            deactivate();
        }

		public override void dispose()
		{
			base.dispose();
		}
		public void start()
		{
			this.choice_count = GameLogic.messages[player_index].choices.Count;
			this.choice_width = 32;

			foreach (string choice in GameLogic.messages[player_index].choices)
			{
				// Escape codes are converted before measuring, so the width matches the drawn
				// text.
				TextPos p = base.measure_text_ex(CompiledRegexGame.convert_escape_characters_game(choice, player_index), -1);
				int p_max_x = p.max_x;
				if (p_max_x > this.choice_width)
					this.choice_width = p_max_x;
			}

			this.reposition();

			if (this.back_sprites == null)
			{
				this.CreateBack();
			}

			this.refresh();
			this.select(0);
			open();
			activate(true);
		}

		public void reposition()
		{
			// Width is the widest choice plus 12, at least 96, plus padding on both sides, rounded
			// up to a multiple of 32 and capped at the viewport. With a 150 px choice and padding
			// 12: 162 + 24 = 186, rounded to 192.
			var best_width = (Math.Max(this.choice_width + 12, 96) + padding * 2);
			best_width = ((best_width + 31) / 32) * 32;
			this.width = Math.Min(best_width, viewport_width);

			this.height = fitting_height(choice_count);

			if (!message_window.visible || message_window.is_close)
			{
				var pos = player.screen_pos;
				this.x = (int)(pos.X - (width / 2f));
				this.y = (int)(pos.Y - (height / 2f));
			}
			else
			{
				// Right edges line up; the list goes above the message window unless the message
				// is at the top, then below it.
				this.x = message_window.rectangle.Right - this.width;

				if (position != Game_Message.Position.Top)
					this.y = message_window.y - this.height;
				else
					this.y = message_window.y + message_window.height;
			}

			fix_position();
		}

		void fix_position()
		{
			// Clamped to the render area; a list larger than the screen is pinned at 0.
			x = Math.Max(0, Math.Min(x, GraphicSettings.render_width - width));
			y = Math.Max(0, Math.Min(y, GraphicSettings.render_height - height));
		}

		public override int contents_height
		{
			get { return base.contents_height; }
		}

        internal override void make_command_list()
		{
			GameLogic.messages[player_index].choices.each((choice) =>
			{
				this.add_command(choice, ":choice");
			});
		}

		internal override void draw_item(int index)
		{
			Rect rect = this.item_rect_for_text(index);
			int text_y = rect.y;
			if (this.big_buttons)
			{
				text_y = rect.y + this.item_height / 2 - 12;
			}
			this.draw_text_ex(rect.x, text_y, this.command_name(index));
			// With rows taller than 32 px, a 1 px separator is drawn just above every row except
			// the top one.
			if (this.item_height > 32 && index != this.top_row)
			{
				rect.y--;
				rect.height = 1;
				rect.x += 4;
				rect.width -= 8;
				PELRILOR.Drawing.Graphics.fill_rect(this.contents, rect, this.get_ui_color(2), 0f);
			}
		}
		internal override bool cancel_enabled
		{
			get
			{
				// Cancel is allowed only when choice_cancel_type is positive.
				return GameLogic.messages[player_index].choice_cancel_type > 0;
			}
		}

		internal override void call_ok_handler()
		{
			if (GameLogic.messages[player_index].choice_proc != null)
			{
				GameLogic.messages[player_index].choice_proc(this.index);
			}
			this.close();
		}

		internal override void call_cancel_handler()
		{
			if (GameLogic.messages[player_index].choice_proc != null)
			{
				// A cancel type of 2 reports choice index 1.
				GameLogic.messages[player_index].choice_proc((int)GameLogic.messages[player_index].choice_cancel_type - 1);
			}
			this.close();
		}

	}


}
