/*
 * Shows a single row of bag cells for an actor's inventory. To the right it shows either a
 * currency counter or one extra "phone" cell: a positive currency id gives the counter, and any
 * other value gives the phone cell. make_controls_list builds whichever layout applies.
 * on_major_change readies the bag icons, builds the shared phone item the first time it runs, and
 * refreshes the currency text. Both grids report through Grid_on_select_ext, which raises
 * command_select with the chosen index and plays a cursor sound when the index changed. select
 * routes an index below the bag count to the bag grid and any other index to the phone cell.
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

namespace PELRILOR.Windows
{
    public class Window_Inventory2_BagGrid : Window_InventoryGrid_Base
    {
        /// <summary>
        /// Only the window height uses this row count.
        /// </summary>
        const int y_cells = 1;
        /// <summary>
        /// Sits one past the bag items 0–2. command_select therefore receives 3 when the phone cell
        /// is chosen, and select(3) fails the grid.count check and routes to the phone grid.
        /// </summary>
        public const int phone_index = 3;
        /// <summary>
        /// Shared by every instance and created once by on_major_change. draw_phone_icon reads its
        /// icon without a null check.
        /// </summary>
        public static Game_BaseItem phone_item;

        public event Action<int> command_select;
        Game_Inventory inventory;
        bool compact;

        /// <summary>
        /// Icons for every non-nil bag are readied before anything draws them. The base refresh
        /// only runs when there is no phone grid or the phone grid is not selected. When the phone
        /// grid holds the selection, the base call is skipped, and the phone cell is reselected if
        /// this window is selected.
        /// </summary>
        public override void on_major_change()
        {
            foreach (var bag in actor.inventory.bags)
                if (bag != null && !bag.is_nil)
                    ensure_item_icon_ready(bag);
            // The phone item is a cat item built from a bare BaseItem carrying TAG feature 44. Its
            // name and icon are copied from the tag term with that same number.
            if (phone_item == null)
            {
                BaseItem phone = new BaseItem();
                phone.features.Add(new BaseItem.Feature(FeatureCode.TAG, 44));
                phone_item = Game_BaseItem.make_cat_item(phone);
                Term term = DataBase.system.terms.it_tags[44];
                phone_item.@object.name = term.name;
                phone_item.@object.icon_index = term.icon_index;
            }
            // Cached here because draw_bag_icon reads the bags through this field.
            inventory = actor.inventory;
            if (currency_icon != null)
            {
                // The party's count may have changed since the last refresh, so the text is
                // rebuilt.
                currency_icon.set(DataBase.items[currency_id].icon_index, getCurrencyString(), true, true, 0);
                currency_icon.height = cell_size + 4;
            }
            phone_grid?.Invalidate();
            if (phone_grid == null || !phone_grid.selected)
            {
                base.on_major_change();
                return;
            }
            if (selected)
                phone_grid?.select_filtered_index(0);
        }

        /// <summary>
        /// A field initializer, so it reads DataBase whenever a window is constructed. The database
        /// must already be loaded by then.
        /// </summary>
        int empty_bag_icon_index = DataBase.system.terms.it_tags[42].icon_index;
        int currency_id = 0;

        /// <summary>
        /// The width reserves five cell pitches plus 12 px, even though there are only three bag
        /// cells and one side cell. Compact mode trims 2 px of width and 6 px of height. compact
        /// and currency_id are stored before setup(), and make_controls_list reads both of them.
        /// </summary>
        public Window_Inventory2_BagGrid(int player_index, bool compact, int currency_id)
        {
            int width = ((Window_InventoryGrid_Base.cell_size + Window_InventoryGrid_Base.cell_spacing) * 5 + 12);
            int height = ((Window_InventoryGrid_Base.cell_size + Window_InventoryGrid_Base.cell_spacing) * y_cells + 12);
            this.compact = compact;
            if (!compact)
                initialize(0, 0, width, height);
            else
                initialize(0, 0, width - 2, height - 6);
            this.currency_id = currency_id;
            this.player_index = player_index;
            actor_id = party.battle_actors.ElementAtOrDefault<int>(0);
            // grid does not exist yet at this point, so the setter's grid?.Invalidate() does
            // nothing.
            bag_index = 0;
            setup();
        }

        /// <summary>
        /// Accepting only plays system sound 1 and has no other effect.
        /// </summary>
        public override void accept()
        {
            Sound.play_system_sound(1);
        }

        /// <summary>
        /// Always false in the currency layout, where phone_grid is never created.
        /// </summary>
        public bool phone_selected { get { return phone_grid != null && phone_grid.selected; } }

        int _bag_index;
        public int bag_index
        {
            get
            {
                return _bag_index;
            }
            set
            {
                // draw_bag_icon compares each cell with this value to choose the highlight, so the
                // grid is invalidated to redraw it.
                _bag_index = value;
                grid?.Invalidate();
            }
        }

        Control_SpriteGrid phone_grid;
        Control_IconValue2x currency_icon;

        protected override void make_controls_list(object ext)
        {

            // Each item is the bag index itself (0, 1 or 2), which draw_bag_icon and
            // Grid_on_select_ext cast back to int.
            object[] bags = Enumerable.Range(0, 3).Select(x => (object)x).ToArray();
            grid = new Control_SpriteGrid(bags, draw_bag_icon);
            setup_grid(grid, 3 * Window_InventoryGrid_Base.cell_size_spacing);
            grid.x = compact ? 2 : 0;
            grid.on_select_ext += Grid_on_select_ext;
            add_control(grid, int.MinValue);
            if (currency_id > 0)
            {
                int width = cell_size;
                if (InputManager.PlayerCount > 1)
                    currency_icon = new Control_IconValue2x(DataBase.items[currency_id].icon_index, getCurrencyString(), true, true, true, 0) { width = width, height = cell_size + 4, allow_text_overflow = true, text_padding = 2 };
                else
                    currency_icon = new Control_IconValue2x(DataBase.items[currency_id].icon_index, getCurrencyString(), true, true, true, 0) { width = width, height = cell_size + 4, allow_text_overflow = true, text_padding = 2 };
                // With more than one player, the counter is moved 16 px further in from the right
                // edge.
                if (InputManager.PlayerCount > 1)
                    currency_icon.x = frame.width - currency_icon.width - 16;
                else
                    currency_icon.x = frame.width - currency_icon.width;
                add_control(currency_icon, int.MinValue);
            }
            else
            {
                phone_grid = new Control_SpriteGrid(new object[] { phone_index }, draw_phone_icon);
                setup_grid(phone_grid, 0);
                phone_grid.width = cell_size_spacing;
                // grid.x is 2 only in compact mode. The phone cell then sits grid.x / 2 = 1 px
                // from the right edge; otherwise it sits 4 px from it.
                if (grid.x > 0)
                    phone_grid.x = contents_width - phone_grid.width - grid.x / 2;
                else
                    phone_grid.x = contents_width - phone_grid.width - 4;
                phone_grid.on_select_ext += Grid_on_select_ext;
                add_control(phone_grid, int.MinValue);
            }
        }

        string getCurrencyString()
        {
            // For example, a party holding 12 of the currency item gives "x12".
            return String.Format("x{0}", party.item_number_from_id(currency_id));
        }

        private void Grid_on_select_ext(object new_index, object old_index)
        {
            // new_index is null for an empty selection, in which case there is no bag to report.
            if (new_index == null)
                return;
            // Returning when actor is null means neither the event nor the sound happens.
            // command_select is invoked without a null check, so a handler must be attached.
            int bag_id = (int)new_index;
            if (actor == null)
            {
                return;
            }
            command_select.Invoke(bag_id);
            // The sound plays only when the index actually changed. A replay with equal indexes,
            // as select does, raises the event silently.
            if (old_index == null || new_index == null || (int)new_index != (int)old_index)
                Sound.play_cursor(player_index);
        }

        void draw_phone_icon(object bag_id, Rect rect)
        {
            int i = (int)bag_id;
            int x = rect.x;
            int y = rect.y;
            // Both draw callbacks halve the rect position, so the icon drawing calls work in
            // half-scale coordinates.
            x = x / 2;
            y = y / 2;
            if (i == phone_index)
            {
                // Icon 1762 is drawn first and the phone item's icon on top of it. Any other id
                // draws nothing.
                draw_icon(1762, x, y, true);
                draw_icon(phone_item.@object.icon_index, x, y, true);
                return;
            }
        }

        void draw_bag_icon(object bag_id, Rect rect)
        {
            int i = (int)bag_id;
            int x = rect.x / 2;
            int y = rect.y / 2;
            if (actor != null)
            {
                var bag = inventory.bags.ElementAtOrDefault(i);
                if (bag != null && !bag.is_nil)
                {
                    // The bag is highlighted when it is the current bag_index.
                    draw_item_icon(bag, x, y, bag_index == i, true);

                    bool stack_new_item = false;
                    // The 20 slot flags for bag i are read through GameLogic.actors[actor_id]
                    // rather than the cached inventory. Icon 706 is overlaid if any flag is set.
                    for(int slot_index = 0; slot_index < 20; slot_index++)
                    {
                        if (PELRILOR.Game.GameLogic.actors[actor_id].inventory.stacks_new_item[i, slot_index])
                        {
                            stack_new_item = true;
                            break;
                        }
                    }
                    if (stack_new_item)
                    {
                        draw_icon_with_scale_pivot(706, x - 12, y - 12, true, 1.0f, new Vector2(24, 24));
                    }

                    int occupied_cells = inventory.occupied_cells_in_bag(i);
                    int capacity = inventory.bag_capacity(i);
                    // A capacity of 0 draws no count. Otherwise the text reads occupied/capacity,
                    // for example "7/20", at a third of the font scale. The scale is restored
                    // afterwards so later text is unaffected.
                    if(capacity > 0)
                    {
                        float scale = contents.font.render_scale;
                        contents.font.render_scale *= 0.333f;
                        draw_text(x - 2, rect.bottom / 2 - 10, 24, 8, string.Format("{0}/{1}", occupied_cells, capacity), 2);
                        contents.font.render_scale = scale;
                    }

                    return;
                }
            }
            // Reached when there is no actor or the bag is null or nil.
            draw_icon(empty_bag_icon_index, x, y, _bag_index == i);
        }

        /// <summary>
        /// The target grid takes focus only when this window is selected and that grid is not. For
        /// an index of 3 or more, the handler is replayed with the phone cell's current item as
        /// both arguments. command_select then fires without a cursor sound, or nothing happens if
        /// the phone cell has no selected item.
        /// </summary>
        public void select(int new_bag_index)
        {
            if (new_bag_index < grid.count)
            {
                if (selected && !grid.selected)
                    Control.ForceSelect(player_index, grid, true);
                grid.select(new_bag_index);
            }
            else
            {
                if (selected && !phone_grid.selected)
                    Control.ForceSelect(player_index, phone_grid, true);
                Grid_on_select_ext(phone_grid.selected_item, phone_grid.selected_item);
            }
        }

        public Vector2 get_phone_cell_center_coords()
        {
            if (phone_grid == null)
                return Vector2.Zero;
            // The result adds the phone cell rect's x and y to the window and frame position. It
            // is Vector2.Zero in the currency layout.
            var rect = phone_grid.item_rect(0);
            float x = frame.x + this.x;
            float y = frame.y + this.y;
            x += rect.x;
            y += rect.y;
            return new Vector2(x, y);
        }
    }
}
