/*
 * A selectable list of the player's battle actors, one row per actor, with the row of
 * current_actor_id drawn differently. Row height depends on whether the touch-friendly UI is on,
 * and the window height is derived from the row count. update redraws when a per-player flag in
 * GameLogic.temp is set and then clears it, so other code can request a redraw without a reference
 * to this window. Confirming calls the ok handler directly.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using System;
using System.Linq;

namespace PELRILOR.Windows
{
    public class Window_OrderParty : Window_Selectable
    {
        static int lang = 2;

        int _item_height = 24;
        internal override int item_height
        {
            get
            {
                return _item_height;
            }
        }
        public int current_actor_id;

        public Window_OrderParty() : base()
        {
        }

        public Window_OrderParty(int player_index, int width, Game_Actor actor) : base()
        {
            this.actor = actor;
            current_actor_id = actor.actor_id;
            this.player_index = player_index;
            set_multiplayer_opacity();
            can_close_touching_outside = true;
            initialize(width);
        }

        public virtual void initialize(int width)
        {
            // The row height must be set first, because item_height feeds the height computation
            // below.
            initialize_big_buttons(party.battle_actors.Count);
            // Each row takes item_height plus item_max pixels, plus padding on both sides; for
            // example, 3 actors with 24-pixel rows give 3*(24+3) = 81 plus twice standard_padding.
            int height2 = item_max * (item_height + item_max) + standard_padding * 2;
            int height = height2;
            initialize(0, 0, width, height);
            refresh();
            openness = 0;
        }
        protected virtual void initialize_big_buttons(int row_limit)
        {
            big_buttons = InputManager.touch_friendly_ui;
            if (big_buttons)
                _item_height = Math.Min(4096 / row_limit - spacing_vertical, big_buttons_height);
            else
                _item_height = line_height;
        }

        internal virtual int window_width
        {
            get
            {
                return viewport_width - 128;
            }
        }

        internal int window_height
        {
            get
            {
                return fitting_height(visible_line_number);
            }
        }

        internal int visible_line_number
        {
            get
            {
                return party.battle_actors.Count;
            }
        }

        internal override int item_max
        {
            get
            {
                return party.battle_actors.Count;
            }
        }
        public override Game_Actor actor { get; set; }

        public override void refresh()
        {
            // Contents are recreated only when their height no longer matches, for example after
            // the party size changes; otherwise they are just cleared.
            if (contents.height != contents_height)
                create_contents();
            else
                contents.clear();
            draw_all_items();
        }

        public override void update()
        {
            base.update();
            if (GameLogic.temp.orderparty_window_needs_refresh[player_index])
            {
                refresh();
                GameLogic.temp.orderparty_window_needs_refresh[player_index] = false;
            }
        }

        internal override void process_ok()
        {
            call_ok_handler();
        }

        internal override void process_cancel()
        {
            base.process_cancel();
        }

        internal override void draw_item(int index)
        {
            // Reads the party from GameLogic.parties by player_index.
            var actor_id_in_this_index = GameLogic.parties[player_index].battle_actors[index];
            var rect = this.item_rect_for_text(index);
            var rect0 = rect;
            var actor = DataBase.actors[actor_id_in_this_index];
            // The current actor's name is drawn with the disabled color flag, and two fixed icons
            // are drawn at the right, 6 pixels above and below the row's y. Other rows repeat the
            // actor's icon at the right.
            if (this.current_actor_id == actor_id_in_this_index)
            {
                draw_icon(actor.icon_index, rect0.x, rect0.y);
                change_color(normal_color, false);
                draw_text(rect.x + 24, rect.y, rect.width - 48, line_height, (string)actor.name, 1);
                change_color(normal_color);
                draw_icon(840, rect.right - 24, rect.y - 6);
                draw_icon(841, rect.right - 24, rect.y + 6);
            }
            else
            {
                draw_icon(actor.icon_index, rect0.x, rect0.y);
                draw_text(rect.x + 24, rect.y, rect.width - 48, line_height, (string)actor.name, 1);
                draw_icon(actor.icon_index, rect.right - 24, rect.y);
            }
        }
    }
}
