/*
 * Lists the current actor's stats in a two-column grid. The first two cells are HP and attack,
 * followed by two more parameters in classic mode or four more otherwise. refresh_data fills
 * per-cell texts, colors, icons and gauge kinds, and invalidates the grid only when something
 * changed. With equipment selected, each cell shows the current value and the value after swapping
 * that equipment into its slot. With a usable item for a friend or the user selected, it simulates
 * the item on the actor to set the change rates that the HP and MP gauges draw. The selected_item
 * setter and on_major_change rerun refresh_data once the grid exists.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;


namespace PELRILOR.Windows
{
    public class Window_Inventory2_ActorStats : Window_InventoryGrid_Base
    {
        const int x_cells = 4;
        const int y_cells = 3;


        public event Action<int, bool> command_select;

        Game_BaseItem _selected_item;
        public Game_BaseItem selected_item
        {
            get { return this._selected_item; }
            set
            {
                if (this._selected_item != value)
                {
                    this._selected_item = value;
                    if (this.texts != null)
                        this.refresh_data();
                }
            }
        }


        int[] colors;
        int[] icons;
        int[] gauges;
        string[] texts;
        public readonly int[] stat_indices = new int[] { 0, 3, 1, 6, 2, 7 };
        public readonly int[] stat_indices_classic_mode = new int[] { 0, 3, 2, 6 };
        public Window_Inventory2_ActorStats(int player_index, bool compact)
        {
            this.lx = 6;
            int contents_width = (48 + Window_InventoryGrid_Base.cell_spacing) * Window_Inventory2_ActorStats.x_cells + Window_InventoryGrid_Base.cell_spacing + 8;
            // The window is three cell strides plus one spacing tall, since the -8 and +8 cancel.
            // Compact mode removes 10 pixels.
            int contents_height = (48 + Window_InventoryGrid_Base.cell_spacing) * Window_Inventory2_ActorStats.y_cells - 8 + Window_InventoryGrid_Base.cell_spacing + 8;

            if (compact)
                this.initialize(0, 0, contents_width, contents_height - 10);
            else
                this.initialize(0, 0, contents_width, contents_height);
            
            this.player_index = player_index;
            this.actor_id = this.party.battle_actors.ElementAtOrDefault(0);
            this.setup(null);
        }

        public override void accept()
        {
            Sound.play_buzzer();
        }

        protected override void make_controls_list(object ext)
        {
            // Without an actor no grid is built and texts stays null, so the selected_item setter
            // and on_major_change skip refresh_data.
            if (this.actor == null)
                return;

            object[] stat_slots;

            // Classic mode gets four cells and the other mode six. refresh_data fills exactly that
            // many: two fixed cells plus one per entry of its parameter list.
            if (GameLogic.IsClassicMode)
            {
                var arr = new int[]
                {
                    0, 1, 2, 3
                };
                stat_slots = arr.Select(x => (object)x).ToArray();
            }
            else
            {
                var arr = new int[]
                {
                    0, 1, 2, 3, 4, 5
                };
                stat_slots = arr.Select(x => (object)x).ToArray();
            }

            // All per-cell arrays are sized to the slot count and indexed by the slot value.
            this.colors = new int[stat_slots.Length];
            this.icons = new int[stat_slots.Length];
            this.gauges = new int[stat_slots.Length];
            this.texts = new string[stat_slots.Length];

            this.grid = new Control_SpriteGrid(stat_slots,
                this.draw_stat_icon);

            this.setup_grid();

            // Centering uses the width setup_grid gave the grid. The cells are then set to half
            // the contents width and a third of its height, giving two columns and three rows.
            this.grid.x = (this.contents.width - this.grid.width) / 2;


            this.grid.item_width = this.contents_width / 2 - 2;
            this.grid.item_height = this.contents_height / 3 - 1;
            this.grid.height = this.grid.item_height * 3;

            this.grid.on_select_ext += this.Grid_on_select_ext;
            this.add_control(this.grid);

            this.refresh_data();
        }

        private void Grid_on_select_ext(object new_index, object old_index)
        {
            // A null selection becomes -1 and is ignored, as in the other windows.
            int index = (int)(this.grid.selected_item ?? -1);
            if (index < 0)
                return;

            // This window always passes false as the second argument.
            if (this.actor != null)
                this.command_select(index, false);

            if (old_index == null || new_index == null || (int)new_index != (int)old_index)
                Sound.play_cursor(this.player_index);
        }

        /// <summary>
        /// Expects an actor and a built grid; it reads this.actor and invalidates this.grid without
        /// checking either.
        /// </summary>
        public void refresh_data()
        {
            var hr = cell_size;
            var coll = Math.Min(90, frame.width / 2);
            var padding = (this.frame.width / 2 - coll) / 2;

            int x = padding;

            int[] arr;

            // Parameter indices for the cells after HP and attack: cell 2 + i shows arr[i].
            if (GameLogic.IsClassicMode)
            {
                var arr2 = new int[]
                {
                    2, 6
                };
                arr = arr2;
            }
            else
            {
                var arr2 = new int[]
                {
                1, 6, 2, 7
                };
                arr = arr2;
            }

            // pars holds the actor's current value for each parameter in arr. vals holds four
            // equipment differences, all zero until equipment is selected.
            var pars = arr.Select(this.actor.param).ToArray();
            var vals = new int[4];

            EquipItem current_equip = null;
            EquipItem selected_equip = null;

            // Every battle actor's change rates are reset first so a preview from an earlier
            // selection does not linger. Null actors are skipped.
            foreach (var member in this.party.battle_actors)
            {
                Game_Actor game_actor = GameLogic.actors[member];
                if (game_actor != null)
                {
                    game_actor.hp_change_rate = 0;
                    game_actor.sp_change_rate = 0;
                    game_actor.mp_change_rate = 0;
                }
            }

            if (this.selected_item != null)
            {
                if (this.selected_item.is_equip)
                {
                    selected_equip = this.selected_item?.equip_object;
                    // current_equip is what the actor wears in the selected item's equipment slot,
                    // or null when that slot is empty or out of range.
                    current_equip = this.actor.equips.ElementAtOrDefault(selected_equip.etype_id)?.equip_object;
                }
                else if (this.selected_item.is_usableItem)
                {
                    Item current_item = this.selected_item.item_object;
                    // Only items for a friend or the user are simulated, once per repeat, with
                    // this actor as both user and target.
                    if (current_item.for_friend || current_item.for_user)
                    {
                        Game_Actor target = this.actor;
                        Game_ActionResult action_result = new Game_ActionResult();
                        if (target == null)
                            throw new NullReferenceException("target");

                        action_result.battler = target;
                        for (int j = 0; j < current_item.repeats; j++)
                        {
                            target.make_damage_value(this.actor, current_item, action_result, true);

                            if (current_item.effects == null)
                                throw new NullReferenceException("current_item.effects");

                            foreach (Item.Effect effect in current_item.effects)
                                target.item_effect_value(this.actor, current_item, effect, action_result);

                            // sp_rate is read once per repeat, before the rates below change.
                            float sp_rate = target.sp_rate;
                          
                            // In classic mode, all HP, SP and trample damage counts against HP,
                            // and negative damage raises the rate. A 30-point heal on 120 max HP
                            // adds 0.25.
                            if (GameLogic.IsClassicMode)
                                target.hp_change_rate -= (action_result.hp_damage + action_result.sp_damage + action_result.trample_damage) / (float)target.mhp;
                            else if (action_result.hp_damage < 0)
                            {
                                // In the other mode, a heal raises the HP rate, and an SP heal
                                // also raises the SP rate.
                                target.hp_change_rate -= action_result.hp_damage / (float)target.mhp;
                                if (action_result.sp_damage < 0)
                                    target.sp_change_rate -= action_result.sp_damage / (float)target.msp;
                            }
                            else if (sp_rate + target.sp_change_rate <= 0.0f && action_result.hp_damage > 0)
                                target.hp_change_rate -= 1f / target.mhp;                            
                            else
                            {
                                // Remaining damage comes out of SP, and the SP rate is set to 0
                                // when there is no max SP. If trample damage lands with SP
                                // exhausted, HP also drops by one point's worth.
                                if (target.msp > 0)
                                    target.sp_change_rate -= (action_result.sp_damage + action_result.hp_damage + action_result.trample_damage) / (float)target.msp;
                                else
                                    target.sp_change_rate = 0;

                                if (action_result.trample_damage > 0 && (sp_rate + target.sp_change_rate <= 0.0))
                                    target.hp_change_rate -= 1f / target.mhp;
                            }

                            // MP damage is applied only when the actor has max MP, which avoids
                            // dividing by zero.
                            if (target.mmp > 0)
                                target.mp_change_rate -= action_result.mp_damage / (float)target.mmp;
                        }
                    }
                }
            }

            //0
            int index2 = 0;

            // HP cell: the difference in max HP between the selected and the worn equipment. With
            // max HP 120, +50 on the selected item and +20 worn, the text reads 120>150 in color
            // 3.
            if (selected_equip != null)
                vals[0] = selected_equip.@params[0] - (current_equip?.@params[0] ?? 0);
            string text;
            if (vals[0] != 0)
                text = string.Format("{0}>{1}", this.actor.mhp, this.actor.mhp + vals[0]);
            else
                text = string.Format("{0}/{1}", this.actor.hp, this.actor.mhp);

            x = padding + (index2 % 2) * (coll + padding * 2);


            // Color 3 marks a gain, 2 a loss, and 0 no change.
            int color = (vals[0] == 0) ? 0 : ((vals[0] > 0) ? 3 : 2);
            if (GameLogic.IsClassicMode)
            {
                // With no equipment change, classic mode colors by HP fraction using integer
                // division: for max HP 100, HP up to 33 gives 18 and HP up to 66 gives 20. In this
                // mode the HP cell always gets gauge kind 1.
                if (color == 0)
                {
                    if (this.actor.hp <= this.actor.mhp / 3)
                        color = 18;
                    else if (this.actor.hp <= 2 * this.actor.mhp / 3)
                        color = 20;
                    else
                        color = 0;
                }

                this.gauges[index2] = 1;
            }                        
            else
            {
                if (color == 0)
                {
                    // gradient to red
                    if (this.actor.hp < this.actor.mhp)
                    {
                        // The other mode uses 18 at half HP or less and 20 for any HP below max.
                        if (this.actor.hp <= this.actor.mhp / 2)
                            color = 18;
                        else
                            color = 20;
                    }

                }
            }

            var new_icon = DataBase.system.terms.@params[0].icon_index;
            // Icon, text and color are stored, and the grid invalidated, only when one of them
            // changed; the same check follows every cell.
            if (this.texts[index2] != text || this.colors[index2] != color || this.icons[index2] != new_icon)
            {
                this.icons[index2] = new_icon;
                this.texts[index2] = text;
                this.colors[index2] = color;                
                this.grid.Invalidate();
            }

            index2++;


            //3
            if (selected_equip != null)
                vals[1] = selected_equip.@params[3] - (current_equip?.@params[3] ?? 0);


            // vals[1] holds the equipment difference in parameter 3, shown as atk before and after
            // the swap.
            if (vals[1] != 0)
                text = string.Format("{0} > {1}", this.actor.atk, this.actor.atk + vals[1]);
            else
                text = string.Format("{0}", this.actor.atk);


            color = (vals[1] == 0) ? 0 : ((vals[1] > 0) ? 3 : 2);

            // The icon follows the actor's first attack element, or element 0 when it has none.
            int atk_element = this.actor.atk_elements.ElementAtOrDefault(0);
            new_icon = DataBase.system.terms.elements[atk_element].icon_index;

            if (this.texts[index2] != text || this.colors[index2] != color || this.icons[index2] != new_icon)
            {
                this.icons[index2] = new_icon;
                this.texts[index2] = text;
                this.colors[index2] = color;                                
                this.grid.Invalidate();
            }

            // With equipment selected, vals is replaced by one difference per entry of arr;
            // otherwise it stays four zeros.
            if (selected_equip != null)
                vals = arr.Select(idx => selected_equip.@params[idx] - (current_equip?.@params[idx] ?? 0)).ToArray();

            for (int i = 0; i < arr.Length; i++)
            {
                int param_index = arr[i];

                color = (vals[i] == 0) ? 0 : ((vals[i] > 0) ? 3 : 2);
                // Cells 0 and 1 are HP and attack, so parameter arr[i] goes to cell i + 2.
                index2 = i + 2;

                if (vals[i] != 0)
                    text = string.Format("{0} > {1}", pars[i], pars[i] + vals[i]);
                else if (GameLogic.IsClassicMode && param_index == 2)
                {
                    // In classic mode, parameter 2 with no change shows current MP over its value
                    // and gets gauge kind 3. It is colored 18 at a quarter of max MP or less and
                    // 20 at half or less; for max MP 40, that means up to 10 and up to 20.
                    text = string.Format("{0}/{1}", this.actor.mp, pars[i]);

                    if (GameLogic.IsClassicMode)
                    {
                        if (this.actor.mp <= this.actor.mmp / 4)
                            color = 18;
                        else if (this.actor.mp <= this.actor.mmp / 2)
                            color = 20;
                        else
                            color = 0;

                        this.gauges[index2] = 3;
                    }
                   
                }                    
                else
                    text = string.Format("{0}", pars[i]);

                new_icon = DataBase.system.terms.@params[param_index].icon_index;
                // In classic mode, parameter 6 takes the icon of term 23 instead of its own.
                if (GameLogic.IsClassicMode && arr[i] == 6)
                {
                    new_icon = DataBase.system.terms.@params[23].icon_index;
                }
                if (this.texts[index2] != text || this.colors[index2] != color || this.icons[index2] != new_icon)
                {
                    this.icons[index2] = new_icon;
                    this.texts[index2] = text;
                    this.colors[index2] = color;

                    this.grid.Invalidate();
                }

            }

            // A pending battle-status refresh for this actor's player forces a redraw, passes the
            // request on to the quick-window flag, and then clears it.
            if (GameLogic.temp.battlestatus_needs_refresh[this.actor.player_index])
            {
                this.grid.Invalidate();
                GameLogic.temp.quick_window_needs_refresh[this.actor.player_index] = true;
                GameLogic.temp.battlestatus_needs_refresh[this.actor.player_index] = false;
            }
        }

        void draw_stat_icon(object index_bx, PELRILOR.Base.Rect rect)
        {
            int index = (int)index_bx;

            var icon = this.icons[index];
            int target_x = rect.x;
            int target_y = rect.y;
            target_x /= 2;
            target_y /= 2;

            // Gauge kind 1 draws the HP gauge and kind 3 the MP gauge behind the icon, from the
            // current, slow and change rates. The change rate carries the item preview computed in
            // refresh_data.
            if (this.gauges[index] == 1)
            {
                this.draw_dinamic_gauge_horizontal(target_x + 1, target_y, rect.width / 2 - 2, this.actor.hp_rate,
                    this.actor.slow_hp_rate, this.actor.hp_change_rate,
                    hp_gauge_color1, hp_gauge_color2, 18, 3, false, false, 4);
                change_color(system_color);
            }
            else if (this.gauges[index] == 3)
            {
                this.draw_dinamic_gauge_horizontal(target_x + 1, target_y, rect.width / 2 - 2, this.actor.mp_rate,
                    this.actor.slow_mp_rate, this.actor.mp_change_rate,
                    mp_gauge_color1, mp_gauge_color2, 18, 3, false, false, 4);
                change_color(system_color);
            }

            this.draw_icon(icon, target_x, target_y, this.actor_id == this.actor_id);
            var f = contents.font.render_scale;
            // The value text is drawn at half render scale, 25 pixels right of the icon, and the
            // scale is restored afterwards.
            contents.font.render_scale *= 0.5f;
            change_color(text_color(this.colors[index]));
            draw_text(target_x + 25, target_y, grid.item_width / 2 - 27, 24, this.texts[index], (int)Control.AlignmentEnum.Center);
            contents.font.render_scale = f;

        }

        public override void on_major_change()
        {
            base.on_major_change();

            if (this.texts != null)
                this.refresh_data();
        }
    }
}
