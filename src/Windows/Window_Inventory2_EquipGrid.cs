/*
 * Shows one row of five equipment cells, one for each of actor.equips slots 0–4. Picking a cell
 * raises command_select with that slot index. Each cell draws the equipped item with a favorite
 * badge and either a battle-weapon badge or badge 996. Slots 2 and 3 fall back to
 * cosplay_equipment[0] and [1] when they are empty. Any other empty slot shows its equip type's
 * icon. on_major_change readies the icons for both equips and cosplay equipment before the base
 * refresh.
 */
using System;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Game;
using Microsoft.Xna.Framework;
using PELRILOR.Drawing;
using PELRILOR.SpriteSet;

namespace PELRILOR.Windows
{
    public class Window_Inventory2_EquipGrid : Window_InventoryGrid_Base
    {
        const int x_cells = 5;
        const int y_cells = 1;
        
        public event Action<int> command_select;

        public Window_Inventory2_EquipGrid(int player_index)
        {
            // The width holds five cell pitches, one extra spacing and 8 px of padding.
            int width = ((Window_InventoryGrid_Base.cell_size + Window_InventoryGrid_Base.cell_spacing) * x_cells + Window_InventoryGrid_Base.cell_spacing + 8);
            int height = ((Window_InventoryGrid_Base.cell_size + Window_InventoryGrid_Base.cell_spacing) * y_cells + Window_InventoryGrid_Base.cell_spacing + 8);
            initialize(0, 0, width, height);
            double_click = true;
            this.player_index = player_index;
            actor_id = party.battle_actors.ElementAtOrDefault<int>(0);
            setup();
        }

        public override void on_major_change()
        {
            foreach (var eq in actor.equips)
                if (eq != null && !eq.is_nil)
                    ensure_item_icon_ready(eq);
            foreach(var eq in actor.cosplay_equipment)
                if (eq != null && !eq.is_nil)
                    ensure_item_icon_ready(eq);
            base.on_major_change();
        }

        protected override void make_controls_list(object ext)
        {
            // These indexes match both actor.equips and DataBase.system.terms.etypes.
            grid = new Control_SpriteGrid(new object[] { 0, 1, 2, 3, 4 }, draw_equip_icon);
            setup_grid();
            grid.on_select_ext += Grid_on_select_ext;
            add_control(grid, int.MinValue);
        }

        private void Grid_on_select_ext(object new_index, object old_index)
        {
            // The slot is read from grid.selected_item rather than new_index. A null selection
            // becomes -1 and stops here. When an actor exists, command_select is invoked directly,
            // so it needs a handler.
            int slot = (int)(grid.selected_item ?? -1);
            if (slot < 0)
                return;
            if (actor != null)
            {
                command_select(slot);
            }
            if (old_index == null || new_index == null || (int)new_index != (int)old_index)
                Sound.play_cursor(player_index);
        }

        /// <summary>
        /// Accepting does nothing in this window.
        /// </summary>
        public override void accept()
        {
            
        }

        /// <summary>
        /// Indexes of 5 or more are ignored without any effect.
        /// </summary>
        public void select(int new_bag_index)
        {
            if (new_bag_index < grid.count)
            {
                if (selected && !grid.selected)
                    Control.ForceSelect(player_index, grid, true);
                grid.select(new_bag_index);
            }
        }

        void draw_equip_icon(object equip_id, Rect rect)
        {
            bool cosplay = false;
            int i = (int)equip_id;
            int x = rect.x;
            int y = rect.y;
            x = x / 2;
            y = y / 2;
            if (actor != null)
            {
                var item = actor.equips.ElementAtOrDefault(i);
                bool favorited = false;

                foreach(var fav in actor.favorite_items)
                {
                    if (fav == null)
                        continue;
                    // A favorite matches on both item id and class. Null favorites are skipped.
                    if (item != null && item._item_id == fav._item_id && item._class == fav._class)
                    {
                        favorited = true;
                        break;
                    }
                }

                if (item != null && !item.is_nil)
                {
                    draw_item_icon(item, x, y, true, true);

                    if (favorited)
                    {
                        draw_icon_with_scale_pivot(IconId.INV_FAVORITE, x - 8, y - 4, true, 0.5f, new Vector2(12, 12));
                    }

                    // The battle-weapon badge takes precedence. Badge 996 appears only on slot 3
                    // or slot 2 when the matching cosplay entry is set.
                    if (actor.battle_weapon != null && item != null && item._item_id == actor.battle_weapon._item_id && item._class == actor.battle_weapon._class)
                    {
                        draw_icon_with_scale_pivot(IconId.EQUIP, x + 12 - 4, y + 12 - 5, true, 0.5f, new Vector2(12, 12));
                    }
                    else if (item != null && (i == 3 && actor.cosplay_equipment[1] != null || i == 2 && actor.cosplay_equipment[0] != null))
                    {
                        draw_icon_with_scale_pivot(996, x + 12 - 4, y + 12 - 5, true, 0.5f, new Vector2(12, 12));
                    }
                    return;
                }
                else if (i == 3 && actor.cosplay_equipment[1] != null || i == 2 && actor.cosplay_equipment[0] != null)
                {
                    cosplay = true;
                    draw_item_icon(actor.cosplay_equipment[i - 2], x, y, false, true);
                    draw_icon_with_scale_pivot(996, x + 12 - 4, y + 12 - 5, true, 0.5f, new Vector2(12, 12));
                }
            }
            // The cosplay flag keeps the equip-type icon from drawing over the cosplay item. The
            // equip-type icon also draws when there is no actor.
            if (!cosplay)
            {
                var etype = DataBase.system.terms.etypes[i];
                int icon_index = etype.icon_index;
                draw_icon(icon_index, x, y, false);
            }
        }
    }
}
