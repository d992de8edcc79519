/*
 * Shows a fixed grid of inventory icon cells and ties each cell to an entry of an item array
 * through a filter. The constructor creates one Control_InventoryImage child per element, lays the
 * cells out with PositionImages, then calls setup. setup stores the items and amounts, runs
 * apply_filter to rebuild the filtered-to-unfiltered index map, and restyles every cell from that
 * map. A click on a cell reaches on_bitmap_clicked, which selects the cell and reports its mapped
 * item through on_clicked_item. Cell position i is always read as filtered position i, so
 * apply_filter must run before any lookup by cell position.
 */
using PELRILOR.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using PELRILOR.Game;

namespace PELRILOR.Windows
{
    public class Control_ImageTable : Control
    {
        #region properties
        /// <summary>
        /// Picks the per-cell styling in setup. Category cells show even at zero amount and get
        /// is_category. Bags cells show bag space. Inventory, Equipment and Armors cells get item
        /// drawing, but only when the table has no window. Phone cells get no extra styling.
        /// </summary>
        public enum TableType
        {
            NoType = 0,
            Recipes = 1,
            Category = 2,
            Equipment = 3,
            Armors = 4,
            Inventory = 5,
            Bags = 6,
            Doompedia = 7,
            Phone =8,
            Actors = 9,
            OtherEvent = 10
        }
        #endregion

        #region fields
        /// <summary>
        /// Called with each item and the pattern given to apply_filter; an item stays visible only
        /// when this returns true. When it is null, every item stays visible.
        /// </summary>
        private Func<object, string, bool> filter_method;

        /// <summary>
        /// Selected cell position; it indexes the filtered map, not item_list directly.
        /// </summary>
        int _index;
        int _page;

        /// <summary>
        /// Cells at or beyond this position are drawn locked, and setup clears their enabled flag.
        /// </summary>
        public int bag_size;

        /// <summary>
        /// The list of all items
        /// </summary>
        public Game_BaseItem[] item_list;
        /// <summary>
        /// Counts parallel to item_list, read by unfiltered index in setup; a null or too-short
        /// array counts the item as 1 there.
        /// </summary>
        private int[] amount_array;

        /// <summary>
        /// Contains indices inside item_list
        /// </summary>
        private int[] filtered_to_unfiltered_map;

        public TableType tableType;

        /// <summary>
        /// Number of leading cells that Draw backs with a bordered panel, and only while
        /// current_bag_id is 0.
        /// </summary>
        public int quick_items;


        /// <summary>
        /// Receives the clicked cell, its mapped item (null for a cell past the filtered list) and
        /// the cell position.
        /// </summary>
        public Action<Control, Game_BaseItem, int> on_clicked_item;

        public int elements_number;
        int border_w;
        public int col_max;
        public int row_max;
        /// <summary>
        /// Indexed by cell position, not by item index; a false entry makes the matching cell
        /// unusable.
        /// </summary>
        bool[] item_enabled;

        int item_height = 24;
        int item_width = 24;
        /// <summary>
        /// Occupied and total cell counts per bag, read by cell position in Bags tables;
        /// set_bags_data fills only the first three entries.
        /// </summary>
        public int[] bag_slots_occupied = new int[4];
        public int[] bag_slots_total = new int[4];

        internal Color quick_items_color;
        /// <summary>
        /// Placeholder icon per cell position, drawn semi-transparent where a cell has no visible
        /// item or a zero amount.
        /// </summary>
        internal int[] default_icons;

        internal int actor_id;

        /// <summary>
        /// Raised by both select overloads with the cell position, its item and the amount stored
        /// at that position.
        /// </summary>
        public event Action<int, Game_BaseItem,int> on_select_ext;

        int player_index;

        public int spazio_icon_in_height = 8;
        /// <summary>
        /// Quick-item panels are drawn only when this is 0; the default of -1 draws none.
        /// </summary>
        public int current_bag_id= -1;
        #endregion


        #region interface
        public int page => _page;

        /// <summary>
        /// Uses integer division plus one, so 25 filtered items at 10 per page give 2 + 1 = 3
        /// pages.
        /// </summary>
        public int npages => ((filtered_to_unfiltered_map.Length / items_per_page) + 1);
        public int selected_index => _index;
        /// <summary>
        /// Returns null for a negative index or an empty item_list. A position past the filtered
        /// map falls back to item_list[0] rather than indexing out of range.
        /// </summary>
        public object selected_item => selected_index < 0 || item_list.Length == 0 ? null : (filtered_to_unfiltered_map.Length > selected_index ? item_list[filtered_to_unfiltered_map[selected_index]] : item_list[0]);

        /// <summary>
        /// Same mapping as selected_item, but for any cell position.
        /// </summary>
        public object item_at_position(int pos)
        {
            return pos < 0 || item_list.Length == 0 ? null : (filtered_to_unfiltered_map.Length > pos ? item_list[filtered_to_unfiltered_map[pos]] : item_list[0]);
        }

        /// <summary>
        /// Columns times the whole rows of item_height that fit the height; 8 columns in a 100 px
        /// control give 8 * 4 = 32.
        /// </summary>
        public int items_per_page
        {
            get { return col_max * (height / item_height); }
        }
        #endregion

        #region constructor
        public Control_ImageTable(int player_index, int reference_width,
            int reference_height, Game_BaseItem[] item_array,int[] amount_array,
            int tot_elem_number, int item_per_row, int border_width, int max_bag_size,
            Func<object, string, bool> filter_method, bool[] item_enabled=null,
            TableType passed_tag = TableType.NoType)
        {


            this.player_index = player_index;

            if (passed_tag!=TableType.NoType)
                tableType = passed_tag;

            bag_size = max_bag_size;

            height = reference_height;
            width = reference_width;

            col_max = item_per_row;
            border_w = border_width;

            elements_number = tot_elem_number;
            // Rounds up so a partial last row still counts: 10 elements at 4 per row give 3 rows.
            row_max = (int)Math.Ceiling((float)elements_number / (float)col_max);

            this.filter_method = filter_method;

            clicked_handler += null;

            // create bitmaps
            for (int i=0; i<elements_number; i++)
            {
                // Every cell starts with icon 0, amount 0 and unusable, with on_bitmap_clicked as
                // its select callback; setup restyles all of them right after.
                add_child(new Control_InventoryImage(
                    filename: "IconSetSquared", folder: "System",
                    icon_id:0,amount:0, callback_ok:null, on_select_callback: on_bitmap_clicked,
                    usable: false));
            }

            // Positions are set once here; setup changes only the icon state, never the layout.
            PositionImages();

            // Runs the first filter pass, so filtered_to_unfiltered_map is set before any property
            // reads it.
            setup(item_array, amount_array, item_enabled);
        }

        /// <summary>
        /// Splits the width and height into equal cells per column and row and centres each 24 px
        /// icon in its cell. It then shifts the whole grid by half of the leftover pixels. For
        /// width 210 and 8 columns, each cell is 26 px, the margin is 1 and the leftover is 2, so
        /// column 2 sits at x = 1 + 52 + 1 = 54.
        /// </summary>
        private void PositionImages()
        {
            int item_total_width = width / col_max;
            int per_item_horz_margins = (item_total_width-item_width)/2;
            int remaining_horz_pixels = width - (item_total_width * col_max);

            int item_total_height = height / row_max;
            int per_item_vert_margins = (item_total_height - item_height) / 2;
            int remaining_vert_pixels = height - (item_total_height * row_max);

            int curr_horz = 0;
            int curr_vert = 0;
            int counter = 0;
            foreach (var item in sub_controls)
            {
                int x = per_item_horz_margins +
                    item_total_width * curr_horz +
                    remaining_horz_pixels / 2;
                int y = per_item_vert_margins +
                    item_total_height * curr_vert +
                    remaining_vert_pixels / 2;

                item.x = x;
                item.y = y;
                item.width = item_width;
                item.height = item_height;

                curr_horz++;
                counter++;
                // Wraps to the next row after col_max cells, so cells fill rows left to right.
                if (curr_horz >= col_max)
                {
                    curr_horz = 0;
                    curr_vert++;
                }
            }
        }

        /// <summary>
        /// Replaces the shown data and restyles every cell. Each cell is reset first. Cells beyond
        /// bag_size are then locked. Cells with a visible item and a positive amount (or any amount
        /// in a Category table) show that item's icon. All other cells fall back to default_icons.
        /// new_max_bag_size changes bag_size only when it is zero or more.
        /// </summary>
        public void setup(Game_BaseItem[] data, int[] amount, bool[] recipe_enables = null, int new_max_bag_size = -1)
        {
            if (new_max_bag_size >= 0)
                this.bag_size = new_max_bag_size;

            // Given flags replace the array as they are. Otherwise every flag is reset to true,
            // and the array is reused when its length still matches elements_number.
            if (recipe_enables != null)
                item_enabled = recipe_enables;
            else
            {
                if (item_enabled == null || item_enabled.Length != elements_number)
                    item_enabled = new bool[elements_number];
                for (int i = 0; i < item_enabled.Length; i++)
                    item_enabled[i] = true;
            }

            amount_array = amount;
            item_list = data;
            // The filter runs with a null pattern, so any earlier search pattern is dropped on
            // each setup.
            apply_filter(null);

            for (int i = 0; i < children.Count(); i++)
            {
                var img = children[i] as Control_InventoryImage;
                img.icon_id = -1;
                img.item_amount = 0;

                img.selectable = true;
                img.usable = true;
                img.locked = false;
                img.show_bag_space = false;
                img.icon_semi_transparent = false;

                // A locked cell also gets its enabled flag cleared, provided the array reaches
                // that position.
                if (i>= bag_size)
                {
                    img.locked = true;
                    if (item_enabled.Length > i)
                        item_enabled[i] = false;
                }
                else
                {
                    // A cell shows an item only when the filtered map reaches its position and the
                    // mapped item is not null.
                    if (filtered_to_unfiltered_map.Count() > i && item_list[filtered_to_unfiltered_map[i]] != null)
                    {
                        int amount_index = filtered_to_unfiltered_map[i];
                        // Defaults to 1 when no amount is known, so items without an amount entry
                        // still show.
                        int curr_amount = 1;

                        if (amount_array != null && amount_index < amount_array.Length)
                            curr_amount = amount_array[amount_index];

                        if (curr_amount > 0 || tableType == TableType.Category)
                        {
                            var curr_object = item_list[amount_index];

                            img.icon_id = curr_object.@object.icon_index;
                            img.item_amount = curr_amount;
                            
                            if (item_enabled != null && curr_object != null && item_enabled[i] == false)
                                img.usable = false;
                            
                            // Only Category cells reach this with a zero amount; their icon shows,
                            // but grayed out.
                            if (curr_amount == 0)
                                img.usable = false;

                            if (tableType == TableType.Phone)
                            { }
                            else if (tableType == TableType.Category)
                                img.is_category = true;
                            else if (tableType == TableType.Bags)
                            {
                                img.show_bag_space = true;
                                img.bag_slots_occupied = bag_slots_occupied[i];
                                img.bag_slots_total = bag_slots_total[i];
                            }
                            else if ((tableType == TableType.Inventory || 
                                      tableType == TableType.Equipment ||
                                      tableType == TableType.Armors) && window == null)
                            {
                                // Hands the item itself to the cell, so its Draw uses item drawing
                                // instead of a plain icon id.
                                img.set_item_for_durability(curr_object);
                            }

                        }
                        else if (default_icons != null &&  i < default_icons.Length)
                        {
                            img.icon_id = default_icons[i];
                            img.icon_semi_transparent = true;
                        }
                    }
                    else if (default_icons != null &&  i < default_icons.Length)
                    {
                        img.icon_id = default_icons[i];
                        img.icon_semi_transparent = true;
                    }
                }
            }

            Invalidate(false);
        }
        #endregion

        #region methods
        internal override void Draw(Rect draw_rect)
        {
            if (!visible)
                return;

            // The panels are drawn before base.Draw, so the child icons are painted over them.
            if (quick_items > 0 && quick_items_color != null && current_bag_id==0)
            {
                // Cell height equals height / row_max, as in PositionImages; each 32 px panel is
                // centred in its cell by column and row.
                int h = (int)(height / Math.Ceiling((float)elements_number / (float)col_max));
                int w = (int)((float)width / (float)col_max);
                for (int i = 0; i < quick_items; i++)
                {
                    var col = i % col_max;
                    var row = i / col_max;

                    var size = 32;
                    var s = new Rect(draw_rect.x + col * w + (w - size)/2, draw_rect.y + row * h+ (h - size) / 2, size,size);

                    window.contents.draw_with_border(32,
                        new Rect(0,32,32,32), new Rect(32,32,32,32), s,
                        GraphicCache.system("Panel_P" + actor_id));
                }
            }

            base.Draw(draw_rect);
        }

        internal void set_bags_data(Game_Inventory reference_inv)
        {
            // A null inventory leaves both arrays unchanged.
            if (reference_inv == null)
                return;

            for (int i=0; i<3; i++)
            {
                bag_slots_occupied[i] = reference_inv.occupied_cells_in_bag(i);
                bag_slots_total[i] = reference_inv.bag_capacity(i);
            }
        }

        private void on_bitmap_clicked(Control selected_control,
            Microsoft.Xna.Framework.Point arg)
        {
            // The clicked cell's index among the children is its cell position.
            var item_index = selected_control.index_on_parent();
            // The cell is selected only while the window is active, but on_clicked_item is raised
            // in every case.
            if (window.active)
            {
                select(selected_control.index_on_parent());
                Invalidate(false);
            }

            // A cell past the filtered list reports a null item instead of indexing the map.
            if (item_index >= filtered_to_unfiltered_map.Length)
                on_clicked_item?.Invoke(selected_control, null, item_index);
            else
                on_clicked_item?.Invoke(selected_control, item_list[filtered_to_unfiltered_map[item_index]], item_index);
        }

        /// <summary>
        /// Rebuilds filtered_to_unfiltered_map in item order, so its entries are ascending indices
        /// into item_list. It does not restyle the cells; only setup does that.
        /// </summary>
        public void apply_filter(string filter_pattern)
        {
            var _visible_items = new List<int>();
            for (int i = 0; i < item_list.Length; i++)
            {
                var item = item_list[i];
                if (filter_method != null)
                {
                    if (filter_method(item, filter_pattern))
                        _visible_items.Add(i);
                }
                else
                    _visible_items.Add(i);
            }

            filtered_to_unfiltered_map = _visible_items.ToArray();
            Invalidate(false);
        }

        private IEnumerable<object> items_to_draw()
        {
            return filtered_to_unfiltered_map.Select(index => item_list[index]);
        }

        public void select(int value)
        {
            // Clamps against item_list.Length, not the filtered count: 50 with 10 items gives 9,
            // and any value with an empty list gives 0.
            _index = Math.Max(Math.Min(value, item_list.Length - 1), 0);

            if (on_select_ext!=null)
                on_select_ext(_index,
                    selected_item != null ? (selected_item as Game_BaseItem) : null,
                    (amount_array.Length >0? amount_array[_index] :0));

            // ElementAtOrDefault passes null when no child exists at this position.
            Control.ForceSelect(window.player_index, sub_controls.ElementAtOrDefault(_index), true);
            Invalidate(false);
        }

        /// <summary>
        /// Works like select(int), but takes the position from the child list without clamping and
        /// also plays the cursor sound.
        /// </summary>
        public void select(Control_InventoryImage image)
        {
            _index = children.FindIndex(image);

            if (on_select_ext != null)
                on_select_ext(_index,
                    selected_item != null ? (selected_item as Game_BaseItem) : null,
                    (amount_array.Length > 0 ? amount_array[_index] : 0));

            Control.ForceSelect(window.player_index, sub_controls.ElementAtOrDefault(_index), true);
            Sound.play_cursor(window.player_index);
            Invalidate(false);
        }

        public void cursor_pageup(bool shift_down)
        { }
        public void cursor_pagedown(bool shift_down)
        { }
        public void cursor_end(bool shift_down)
        { }
        public void cursor_home(bool shift_down)
        { }

        internal void select_unfiltered(int index)
        {
            // Finds where an item_list index sits in the filtered map. An index that is filtered
            // out gives -1, which becomes cell 0.
            select(Math.Max(0, Array.IndexOf(filtered_to_unfiltered_map, index)));
        }

        /// <summary>
        /// Clears all four operation highlights and the removing-amount display on every cell.
        /// </summary>
        public void reset_first_selection_graphic()
        {
            foreach (var child in children)
            {
                (child as Control_InventoryImage).first_selection_for_operation = false;
                (child as Control_InventoryImage).normal_selection_for_operation = false;
                (child as Control_InventoryImage).primary_selection_for_operation = false;
                (child as Control_InventoryImage).secondary_selection_for_operation = false;
                (child as Control_InventoryImage).hide_removing_amount();
            }
        }


        #endregion
    }
}
