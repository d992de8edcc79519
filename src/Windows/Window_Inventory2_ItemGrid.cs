/*
 * Shows one bag of an actor's inventory as a 20-cell grid under a header with the selected item's
 * name and, outside compact mode, its description. bag_index picks the bag. grid.check_valid
 * limits selectable cells to that bag's capacity, and cells beyond it draw icon 0. The moving_*
 * fields blank out one slot of one actor's bag while they all match. Selecting a cell raises
 * command_select only while this window is selected. The selected_item setter keeps the header
 * labels in step.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.SpriteSet;

namespace PELRILOR.Windows
{
    public class Window_Inventory2_ItemGrid : Window_InventoryGrid_Base
    {
        const int x_cells = 5;
        const int y_cells = 5;

        public event Action<int> command_select;
        bool compact;

        public override void accept()
        {
        }

        Game_BaseItem _selected_item;
        public Control_Label name_label, description_label;
        public Game_Inventory inventory;
        /// <summary>
        /// -1 in these fields matches no real slot. A slot draws as empty only when all three
        /// fields match the cell, the current bag_index and the actor's battle_index.
        /// </summary>
        public int moving_slot_index = -1, moving_actor_battle_index=-1, moving_bag_index = -1;
        int _bag_index;

        public Window_Inventory2_ItemGrid(int player_index, bool compact, Func<Game_BaseItem, bool, bool> item_enabled)
        {
            this.item_enabled = item_enabled;
            this.compact = compact;
            double_click = true;
            // The size is based on a 5×5 block of cells, but the grid itself holds 20 cells laid
            // out in four rows. Compact mode adds 2 px of width and removes 18 px of height.
            int width = ((Window_InventoryGrid_Base.cell_size + Window_InventoryGrid_Base.cell_spacing) * x_cells + Window_InventoryGrid_Base.cell_spacing * 2 + 4);
            int height = (Window_InventoryGrid_Base.cell_size + Window_InventoryGrid_Base.cell_spacing) * y_cells + Window_InventoryGrid_Base.cell_spacing * 2 + 4 + 4;
            if (!compact)
                initialize(0, 0, width, height);
            else
                initialize(0, 0, width+2, height-18);
            this.player_index = player_index;
            actor_id = party.battle_actors.ElementAtOrDefault<int>(0);
            bag_index = 0;
            setup();
            // A cell index is valid only while it is below the current bag's capacity. For
            // example, a capacity of 12 accepts indexes 0–11. The check reads the inventory field
            // that on_major_change sets.
            grid.check_valid = (index) => inventory.bag_capacity(bag_index) > index;
        }

        public int bag_index { get { return _bag_index; }
            set
            {
                _bag_index = value;
                grid?.Invalidate();
            }
        }

        public Game_BaseItem selected_item
        {
            get
            {
                return _selected_item;
            }
            set
            {
                // Setting the same item again while the placeholder is shown does nothing. When
                // the window is unselected, clearing to null while the placeholder already shows
                // also does nothing.
                if (_selected_item == value && name_label.text == "...")
                    return;
                _selected_item = value;
                if (!selected && _selected_item == null && name_label.text == "...")
                    return;
                int amount = 1;
                
                if (_selected_item != null)
                {
                    // A nil item still shows its name if it is a menu icon. Escape sequences in
                    // the description are converted for this player before display.
                    if (!_selected_item.is_nil || _selected_item.is_menu_icon)
                    {
                        string name = _selected_item.@object.gameplay_name;
                        if (amount > 1)
                            name = string.Format("{0} \\C[0]x{1}", name, amount);
                        name_label.text = name;
                        if (description_label != null)
                            set_description(CompiledRegexGame.convert_escape_characters_game(_selected_item.@object.description.localization, player_index));
                        return;
                    }
                }
                // When a description label exists, the placeholder name takes the label's full 42
                // px and the description is hidden.
                name_label.text = "...";
                if (description_label != null)
                {
                    name_label.height = 42;
                    description_label.text = "";
                    description_label.visible = false;
                }
            }
        }

        /// <summary>
        /// Requires description_label, which only exists outside compact mode. The setter checks
        /// this before calling. An empty description gives the name label 42 px; otherwise the name
        /// gets 24 px and the description is shown with scrolling and formatting.
        /// </summary>
        public void set_description(string description)
        {
            if(string.IsNullOrEmpty(description))
            {
                name_label.height = 42;
                description_label.visible = false;
            }
            else
            {
                name_label.height = 24;
                description_label.visible = true;
            }
            description_label.scroll_text = true;
            description_label.allow_formatting = true;
            description_label.text = description;
        }

        public override void on_major_change()
        {
            // Only the current bag's items get icons readied here. After bag_index changes, this
            // refresh must run again.
            inventory = actor.inventory;
            foreach (var item in actor.inventory.items_in_bag(bag_index))
                if (item != null && !item.is_nil)
                    ensure_item_icon_ready(item);
            base.on_major_change();
        }

        private void Grid_on_select_ext(object new_index, object old_index)
        {
            int slot = (int)(grid.selected_item ?? -1);
            if (slot < 0)
                return;
            if (actor != null)
            {
                // While the window is unselected, no event or sound happens. With no actor, the
                // event is skipped but a changed index still plays the cursor sound.
                if (!selected)
                    return;
                command_select(slot);
            }
            if (old_index == null || new_index == null || (int)new_index != (int)old_index)
                Sound.play_cursor(player_index);
        }


        protected override void make_controls_list(object ext)
        {
            
            // The header container is 51 px tall. The name sits 6 px lower in compact mode, and
            // the description label is added only outside compact mode.
            var container = new Control_Container(new Rect(0, 0, frame.width, 51));
            add_control(container, int.MinValue);
            
            name_label = new Control_Label("", 1, 1f, 1f) { x = 0, width = contents.width, y = 3 + (compact ? 6 : 0), height = 24 };
            name_label.font_size = 24;
            name_label.allow_formatting = true;
            container.add_child(name_label);

            if (!compact)
            {
                description_label = new Control_Label("", 1, 1f, 1f) { x = 0, width = contents.width, y = name_label.bottom, height = compact ? 18 : 18 };
                description_label.font_size = compact ? 16 : 16;
                description_label.allow_formatting = true;
                container.add_child(description_label);
            }
            
            grid = new Control_SpriteGrid(20.Times().Select(x => (object)x).ToArray(), draw_item_icon);
            setup_grid();
            grid.on_select_ext += Grid_on_select_ext;
            grid.height = 4 * cell_size_spacing;
            grid.x = compact ? 2 : 0;
            // The grid is aligned to the bottom of the frame, and raised 4 px in compact mode.
            grid.y = frame.height - grid.height - (compact ? 4 : 0);
            add_control(grid, int.MinValue);

            if (!compact)
            {
                // The separator is a 16×4 region of the back texture, stretched to the frame width
                // 6 px above the grid.
                var line = new Control_Bitmap(GraphicCache.system(back_filename, GraphicSettings.ui_recolor), new Rect(8, 0, 16, 4));
                line.y = grid.y - 6;
                line.x = 0;
                line.width = frame.width;
                line.height = 4;
                add_control(line, int.MinValue);
            }
        }

        private void draw_item_icon(object slot_id, Rect rect)
        {
            int i = (int)slot_id;
            int x = rect.x;
            int y = rect.y;
            x = x / 2;
            y = y / 2;
            // The slot being moved skips its contents and falls through to the empty-cell icon.
            if (i != moving_slot_index || bag_index != moving_bag_index || actor.battle_index != moving_actor_battle_index)
            {
                if (actor != null)
                {
                    var item = inventory.item_at_slot(bag_index, i);
                    bool favorited = false;

                    if (item != null)
                    {
                        foreach (var fav in actor.favorite_items)
                        {
                            if (fav == null)
                                continue;
                            if (item._item_id == fav._item_id && item._class == fav._class)
                            {
                                favorited = true;
                                break;
                            }
                        }
                    }

                    // A slot needs a positive count to draw. A zero count draws like an empty
                    // slot.
                    int amount = inventory.count_at_slot(bag_index, i);
                    if (item != null && !item.is_nil && amount > 0)
                    {
                        draw_slot(rect, item, amount, x, y);
                        if (favorited)
                        {
                            draw_icon_with_scale_pivot(IconId.INV_FAVORITE, x - 8, y - 4, true, 0.5f, new Vector2(12, 12));
                        }
                        if (inventory.stacks_new_item[bag_index, i])
                        {
                            draw_icon_with_scale_pivot(706, x - 12, y - 12, true, 1.0f, new Vector2(24, 24));
                        }
                        if (actor.battle_weapon != null && item != null && item._item_id == actor.battle_weapon._item_id && item._class == actor.battle_weapon._class)
                        {
                            draw_icon_with_scale_pivot(IconId.EQUIP, x + 12 - 4, y + 12 - 5, true, 0.5f, new Vector2(12, 12));
                        }
                        return;
                    }
                }
            }
            // Inside the capacity, an empty cell shows empty_slot_icon_id; outside it, icon 0. For
            // example, with a capacity of 12, slot 15 draws icon 0.
            if (inventory.bag_capacity(bag_index) > i)
                draw_icon(empty_slot_icon_id, x, y, true);
            else
                draw_icon(0, x, y, true);
        }

        public void select_slot(int slot_index)
        {
            // The grid takes focus unconditionally, unlike select in the bag and equipment
            // windows.
            Control.ForceSelect(player_index, grid, true);
            grid.select_filtered_index(slot_index);
        }

        public void unselect()
        {
            grid.unselect();
        }

        /// <summary>
        /// Clears the selection when grid.index no longer passes selection_valid, and leaves a
        /// valid selection as it is.
        /// </summary>
        public void fix_selection()
        {
            if (!grid.selection_valid(grid.index))
            {
                grid.unselect();
            }
        }
    }
}
