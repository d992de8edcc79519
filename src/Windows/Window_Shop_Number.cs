/*
 * Lets a player choose how many of one item to buy or sell and shows the resulting price, with
 * three selectable items: index 0 is the quantity field, 1 is Cancel and 2 is OK. Each quantity
 * change goes through refresh, which calls the static calc_cost, decides trade_valid from the
 * paying side's currency and the receiving side's free space, and redraws everything with
 * draw_all. OK accepts only while trade_valid holds, except in debug mode with CTRL held; Cancel
 * always works. The page keys change number directly and rely on update to notice and refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;

namespace PELRILOR.Windows
{
    public class Window_Shop_Number : Window_Selectable
    {
        /// <summary>
        /// Chosen quantity, kept between 1 and max by change_number and the page keys.
        /// </summary>
        public int number;
        public int max;
        public int cost;
        public Game_BaseItem curr_item;
        /// <summary>
        /// True when selling to the shop event: the price is quartered, and the merchant's currency
        /// and space are checked instead of the party's.
        /// </summary>
        bool sell;
        /// <summary>
        /// Index into GameLogic.map.events for the merchant.
        /// </summary>
        int shop_event_id;
        public List<ShopRule> shopRules;
        /// <summary>
        /// Currency item picked by calc_cost on each refresh.
        /// </summary>
        public Item currency_item;

        /// <summary>
        /// Starts at quantity 1 with the quantity field selected; the arrows are created before
        /// refresh so draw_all can place them.
        /// </summary>
        public Window_Shop_Number(int player_index, Game_BaseItem selected_item, bool sell, List<ShopRule> shopRules, int event_id, int max, int x, int y, int width, int height)
        {
            initialize(x, y, width, height);
            big_buttons = InputManager.touch_friendly_ui;
            touch_mode = InputManager.touch_friendly_ui;
            single_touch_ok = true;
            this.sell = sell;
            this.shop_event_id = event_id;
            this.shopRules = shopRules;
            this.player_index = player_index;
            this.curr_item = selected_item;
            this.max = max;
            number = 1;
            index = 0;
            can_close_touching_outside = true;
            create_arrows();
            refresh();
        }

        internal override int item_max { get { return 3; } }

        /// <summary>
        /// Cancel is always enabled; the quantity field and OK follow trade_valid.
        /// </summary>
        public override bool current_item_enabled
        {
            get
            {
                return (index == 1) || trade_valid;
            }
        }

        /// <summary>
        /// Hold-to-repeat: the first step happens at once, then each step restarts the countdown at
        /// next_press_timer_accelerated, which shrinks by 3 per step down to next_press_timer_min.
        /// Starting at 10 with a minimum of 2, later steps wait for countdowns of 10, 7, 4, then 2.
        /// </summary>
        public override bool arrow_left_pressed(Vector2 arg1, Vector2 arg2, IScreenElement isce)
        {
            if (next_press_timer < 0)
            {
                next_press_timer = next_press_timer_accelerated;
                next_press_timer_accelerated = Math.Max(next_press_timer_min, next_press_timer_accelerated - 3);
                change_number(-1, false);
            }
            else
            {
                next_press_timer--;
            }
            return true;
        }

        /// <summary>
        /// Same repeat timing, stepping the quantity up.
        /// </summary>
        public override bool arrow_right_pressed(Vector2 arg1, Vector2 arg2, IScreenElement isce)
        {
            if (next_press_timer < 0)
            {
                next_press_timer = next_press_timer_accelerated;
                next_press_timer_accelerated = Math.Max(next_press_timer_min, next_press_timer_accelerated - 3);
                change_number(1, false);
            }
            else
            {
                next_press_timer--;
            }
            return true;
        }

        /// <summary>
        /// Whether the trade can go through at the current quantity; set by refresh and read by
        /// current_item_enabled and draw_all.
        /// </summary>
        public bool trade_valid;
        /// <summary>
        /// Recomputes cost, then trade_valid: when selling, the merchant event must hold at least
        /// cost in currency and have room for number of the item; when buying, the party must. The
        /// window is then cleared and fully redrawn.
        /// </summary>
        public override void refresh()
        {
            cost = calc_cost(number, player_index, sell, shopRules, shop_event_id, curr_item, out currency_item);

            if (sell)
            {
                trade_valid = GameLogic.map.events[shop_event_id].inventory.item_number_from_id(currency_item.id) >= cost &&
                    GameLogic.map.events[shop_event_id].inventory.available_space_for(curr_item) >= number;
            }
            else
            {
                trade_valid = party.item_number_from_id(currency_item.id) >= cost && party.available_space_for(curr_item) >= number;
            }

            update_padding_bottom();
            contents.clear();
            draw_all();
        }

        /// <summary>
        /// Price of number items in units of the shop's currency. The unit price is scaled for
        /// durability, then changed by each rule in list order with integer percent steps, so a
        /// negative percent is a discount. For example, 200 with a constant -10 becomes 200 - 20 =
        /// 180 and an item rule of +50 makes it 270; three bought with a currency priced 10 cost
        /// 810 / 10 = 81, three sold bring 810 / 4 / 10 = 20.
        /// </summary>
        public static int calc_cost(int number, int player_index, bool sell, List<ShopRule> shopRules, int shop_event_id, Game_BaseItem game_item, out Item currency_item)
        {
            // The first Currency rule chooses the currency item; with none, item id 1 is used.
            int currency_item_id = shopRules.FirstOrDefault(x => x.code == ShopRule.RuleCode.Currency)?.data_id ?? 1;
            currency_item = DataBase.items[currency_item_id];


            int currency_price = currency_item.price;
            // A null item costs 0, returned after currency_item is set so callers can still read
            // it.
            if (game_item == null) return 0;
            var baseItem = game_item.@object;
            var orig_price = DataBase.getUnitPrice(game_item.@object, game_item.crafted_properties,
                GameLogic.IsUnbreakableMode);
            float dura_rate = 1;
            // dura_rate stays 1 unless the item is equipment with a positive maximum durability.
            if (game_item.is_equip && game_item.equip_object.max_durability > 0)
            {
                dura_rate = game_item.durability / game_item.equip_object.max_durability;
            }
            orig_price = (int)(dura_rate * orig_price);
            foreach (var rule in shopRules)
            {
                switch (rule.code)
                {
                    case ShopRule.RuleCode.DiscountVariable:
                        var variables = GameLogic.get_variable_set(rule.get_parameter(0), shop_event_id, GameLogic.map.map_id, GameLogic.island.island_id, player_index);
                        int real_index = rule.get_parameter(1);
                        int percent = variables[real_index];
                        orig_price = orig_price + orig_price * percent / 100;
                        break;
                    case ShopRule.RuleCode.DiscountConstant:
                        int number_percent = rule.data_id;
                        orig_price = orig_price + orig_price * number_percent / 100;
                        break;
                    case ShopRule.RuleCode.PricingRulesItems:
                        if (baseItem.id == rule.data_id)
                        {
                            orig_price = orig_price + orig_price * rule.value1 / 100;
                        }
                        break;
                    case ShopRule.RuleCode.PricingRulesTags:
                        if (game_item.has_tag(rule.data_id))
                        {
                            orig_price = orig_price + orig_price * rule.value1 / 100;
                        }
                        break;
                    // WontBuyTag leaves the price unchanged here.
                    case ShopRule.RuleCode.WontBuyTag:
                        break;
                }
            }
            // Selling pays a quarter of the total; dividing by the currency's own price rounds
            // down, and buying never costs less than 1.
            var new_numb = (number * orig_price) / (sell ? 4 : 1);
            return Math.Max(sell ? 0 : 1, new_numb / currency_price);
        }

        /// <summary>
        /// Draws the title, then, if an item is set, a row with name, quantity and icon and a row
        /// with the pay or gain label, cost and currency icon, then the Cancel and OK buttons. Text
        /// after the title uses crisis_color while the trade is invalid.
        /// </summary>
        public void draw_all()
        {
            change_color(normal_color);
            draw_text(0, 0, contents_width, line_height, DataBase.system.terms.vocab["Shop_Prompt_Trade"].name, 1);

            int inset = 6;
            int space_between_name_and_price = -8;
            int vertical_space_between_labels = 6;
            int extra_vertical_separator_space = 6;
            var number_spacing = 26;
            if (!trade_valid)
            {
                change_color(crisis_color);
            }
            if (curr_item == null)
                return;
            draw_text(0, line_height + vertical_space_between_labels + extra_vertical_separator_space, 2 * contents_width / 3 + space_between_name_and_price, line_height, curr_item.@object.gameplay_name + ":", 1);
            draw_text(item_rect(0).x, line_height + vertical_space_between_labels + extra_vertical_separator_space, item_rect(0).width - number_spacing - 2, line_height, number.ToString(), 2);
            draw_item_icon(curr_item, item_rect(0).x + item_rect(0).width - number_spacing, line_height + vertical_space_between_labels + extra_vertical_separator_space, true, true);
            // The label compares cost with the paying side's currency only; free space affects
            // trade_valid but not this text.
            if (sell)
            {
                if (cost > GameLogic.map.events[shop_event_id].inventory.item_number_from_id(currency_item.id))
                {
                    draw_text(0, (2 * (line_height + vertical_space_between_labels)) + extra_vertical_separator_space, 2 * contents_width / 3 + space_between_name_and_price, line_height, Vocab.get("shop_merchantdoesnt"), 1);
                }
                else
                {
                    draw_text(0, (2 * (line_height + vertical_space_between_labels)) + extra_vertical_separator_space, 2 * contents_width / 3 + space_between_name_and_price, line_height, Vocab.get("shop_yougain"), 1);
                }
            }
            else
            {
                if (party.item_number_from_id(currency_item.id) < cost)
                {
                    draw_text(0, (2 * (line_height + vertical_space_between_labels)) + extra_vertical_separator_space, 2 * contents_width / 3 + space_between_name_and_price, line_height, Vocab.get("shop_youdonthave"), 1);
                }
                else
                {
                    draw_text(0, (2 * (line_height + vertical_space_between_labels)) + extra_vertical_separator_space, 2 * contents_width / 3 + space_between_name_and_price, line_height, Vocab.get("shop_youpay"), 1);
                }
            }
            draw_text(item_rect(0).x, (2 * (line_height + vertical_space_between_labels)) + extra_vertical_separator_space, item_rect(0).width - number_spacing - 2, line_height, cost.ToString(), 2);
            draw_item_icon(currency_item, item_rect(0).x + item_rect(0).width - number_spacing, (2 * (line_height + vertical_space_between_labels)) + extra_vertical_separator_space, true);
            var tex = GraphicCache.system("IconSetSquared");
            var plus = IconSet.rect(DataBase.system.terms.commands[137].icon_index);
            var minus = IconSet.rect(DataBase.system.terms.commands[138].icon_index);
            // Outside touch mode the arrows follow the quantity row and show only where the number
            // can still move: left above 1, right below max.
            if (!touch_mode)
            {
                if (arrows[0] != null)
                {
                    arrows[0].y = y + item_rect(0).height / 2 + 12 + extra_vertical_separator_space;

                    if (number > 1)
                    {
                        arrows[0].visible = true;
                    }
                    else
                    {
                        arrows[0].visible = false;
                    }
                }
                if (arrows[1] != null)
                {
                    arrows[1].y = y + item_rect(0).height / 2 + 12 + extra_vertical_separator_space;
                    if (number < max)
                    {
                        arrows[1].visible = true;
                    }
                    else
                    {
                        arrows[1].visible = false;
                    }
                }
            }
            // The OK panel is drawn only while the trade is valid, and OK's text is greyed with
            // text color 8 otherwise; Cancel always has its panel.
            if (trade_valid)
                contents.draw_with_border(32, new Rect(64, 0, 32, 32), new Rect(96, 0, 32, 32), item_rect(2), get_panel_tex());

            contents.draw_with_border(32, new Rect(64, 0, 32, 32), new Rect(96, 0, 32, 32), item_rect(1), get_panel_tex());

            if (!trade_valid)
            {
                change_color(text_color(8));
            }

            draw_text(item_rect(2), Vocab.get("Window_Ok"), 1);
            change_color(text_color(0));
            draw_text(item_rect(1), Vocab.get("Window_Cancel"), 1);
            if (!trade_valid)
            {
                change_color(normal_color);
            }

        }

        /// <summary>
        /// Touch indices -1 and -2 step the quantity down or up by one without wrapping; any other
        /// index selects normally.
        /// </summary>
        protected override void select_by_touch(int iindex, Vector2 pos)
        {
            if (iindex == -1)
            {
                change_number(-1, false);
                return;
            }
            else if (iindex == -2)
            {
                change_number(1, false);
                return;
            }
            base.select_by_touch(iindex, pos);
        }
        internal override void update_touch_interaction()
        {
            base.update_touch_interaction();
        }
        /// <summary>
        /// Confirm on Cancel calls the cancel handler and deactivates; on the quantity field it
        /// only moves the cursor to OK. On OK, a valid trade, or any trade in debug mode with CTRL
        /// held, calls the ok handler and deactivates; otherwise the buzzer plays and the ok
        /// handler is still called while the window stays active.
        /// </summary>
        internal override void process_ok()
        {
            if (index == 1)
            {
                Sound.play_cancel();
                this.call_cancel_handler();
                InputManager.update();
                deactivate();
                return;
            }
            if (index == 0)
            {
                select(2);
                Sound.play_ok();
                return;
            }
            if (index == 2)
            {
                if (this.current_item_enabled || (ApplicationSettings.DebugMode && InputManager.press(player_index, Command.CTRL)))
                {
                    Sound.play_shop();
                    this.call_ok_handler();
                    InputManager.update();
                    deactivate();
                }
                else
                {
                    Sound.play_buzzer();
                    this.call_ok_handler();
                }
                return;
            }
        }

        /// <summary>
        /// With 4 figures the cursor is 4 * 14 + 24 = 80 pixels wide and starts 86 pixels left of
        /// the contents' right edge.
        /// </summary>
        internal int price_y { get { return contents_height / 2 + line_height / 2; } }
        internal int cursor_width { get { return (figures * 14 + 24); } }
        internal int cursor_x { get { return contents_width - cursor_width - 6; } }
        internal int figures { get { return 4; } }

        /// <summary>
        /// Catches quantity changes made during base.update, such as from the page keys, which
        /// change number without refreshing, then plays the cursor sound and redraws.
        /// </summary>
        public override void update()
        {
            int last_number = number;
            base.update();
            if (active && number != last_number)
            {
                Sound.play_cursor(player_index);
                refresh();
            }
        }

        /// <summary>
        /// Clamps the quantity to 1..max. With wrap, going past max wraps to 1 only from max
        /// itself, and going below 1 wraps to max only from 1; otherwise the value clamps and the
        /// buzzer plays once, guarded by buzzer_played. With max 5, +1 from 5 gives 1 with wrap and
        /// 5 without; +3 from 4 gives 5. Every call refreshes, even when the number did not change.
        /// </summary>
        public void change_number(int amount, bool wrap)
        {
            int last_number = number;
            int new_number = number + amount;
            if (new_number > max)
            {
                if (last_number == max && wrap)
                {
                    new_number = 1;
                }
                else
                {
                    new_number = max;
                    if (!buzzer_played)
                        Sound.play_buzzer();
                    buzzer_played = true;
                }
            }
            else if (new_number <= 0)
            {
                if (last_number == 1 && wrap)
                {
                    new_number = max;
                }
                else
                {
                    new_number = 1;
                    if (!buzzer_played)
                        Sound.play_buzzer();
                    buzzer_played = true;
                }
            }
            else
            {
                Sound.play_cursor(player_index);
            }
            number = new_number;
            refresh();
        }

        /// <summary>
        /// Index 0 sits above both buttons: down moves to Cancel and up from Cancel returns to 0,
        /// while OK (index 2) ignores up and down.
        /// </summary>
        internal override void cursor_down(bool wrap)
        {
            if (index == 0)
            {
                index = 1;
            }
            else if (index == 1 && wrap)
            {
                index = 0;
            }
        }
        internal override void cursor_up(bool wrap)
        {
            if (index == 1)
            {
                index = 0;
            }
            else if (index == 0 && wrap)
            {
                index = 1;
            }
        }
        /// <summary>
        /// On the quantity field right adds one; on the bottom row OK is left of Cancel, so right
        /// moves from OK to Cancel and, with wrap, from Cancel back to OK.
        /// </summary>
        internal override void cursor_right(bool wrap)
        {
            if (index == 0)
            {
                change_number(1, wrap);
            }
            else if (index == 2)
            {
                index = 1;
            }
            else if (index == 1 && wrap)
            {
                index = 2;
            }
        }

        /// <summary>
        /// Mirrors cursor_right: minus one on the quantity field, Cancel to OK, and with wrap OK
        /// back to Cancel.
        /// </summary>
        internal override void cursor_left(bool wrap)
        {
            if (index == 0)
            {
                change_number(-1, wrap);
            }
            else if (index == 1)
            {
                index = 2;
            }
            else if (index == 2 && wrap)
            {
                index = 1;
            }
        }

        /// <summary>
        /// Adds 10, or jumps to max when 10 more would reach or pass it: with max 25, 14 becomes 24
        /// and 15 becomes 25. There is no refresh here; update notices the change.
        /// </summary>
        internal override bool cursor_pagedown()
        {
            if (number + 10 < max)
            {
                number += 10;
            }
            else if (number < max)
            {
                number = max;
            }
            return true;
        }

        /// <summary>
        /// Subtracts 10 while number is above 10, else drops to 1: 15 becomes 5 and 7 becomes 1.
        /// </summary>
        internal override bool cursor_pageup()
        {
            if (number > 10)
            {
                number -= 10;
            }
            else if (number != 1)
            {
                number = 1;
            }
            return true;
        }

        /// <summary>
        /// Rect 0 is the quantity field on the first item row; rects 1 and 2 share the bottom row,
        /// with OK at the left edge and Cancel starting 20 pixels left of cursor_x. Any other index
        /// gives null.
        /// </summary>
        internal override Rect item_rect(int index)
        {
            int params_width = 24;
            int les = 20;
            switch (index)
            {
                case 0:
                    return new Rect(cursor_x + 4 - 10, 30, cursor_width - params_width + 10, line_height + 8);
                case 1:
                    return new Rect(cursor_x - les, 24 + 2 * (line_height + 6) + 3 + 12, cursor_width + les, line_height + 8);
                case 2:
                    return new Rect(0, 24 + 2 * (line_height + 6) + 3 + 12, cursor_width - params_width + les, line_height + 8);
                default:
                    return null;
            }
        }
    }
}
