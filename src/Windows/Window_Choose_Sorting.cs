/*
 * A command window that lists sort modes, each a code and label pair, and tracks the highlighted
 * one in selected_mode. The caller supplies the modes and a parallel list of enabled flags.
 * make_command_list indexes the flags by position, so there must be at least one flag per mode.
 * Cursor moves and select keep selected_mode in step with index, wrapping at either end when
 * asked.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using static PELRILOR.Rpg.DataBase;
using System.Collections.Generic;
using static PELRILOR.Windows.Inventory_Command;

namespace PELRILOR.Windows
{
    /// <summary>
    /// Pairs a numeric sort code with the label shown in the menu.
    /// </summary>
    public struct Sorting_Mode
    {
        public int code { get; }
        public string value { get; }

        public Sorting_Mode(int code, string value)
        {
            this.code = code;
            this.value = value;
        }
    }

    public class Window_Choose_Sorting : Window_Command
    {
        public Sorting_Mode selected_mode;
        List<Sorting_Mode> listSortingType = new List<Sorting_Mode>();
        public List<bool> is_command_valid;

        public Window_Choose_Sorting(int player_index, int width, List<Sorting_Mode> listSortingType, List<bool> is_command_valid) : base()
        {
            this.is_command_valid = is_command_valid;

            center();

            this.listSortingType = listSortingType;
            this.player_index = player_index;

            // Height is 30 pixels per mode plus 18; for example, 4 modes give 4*24 + 6*4 + 12 + 6
            // = 138.
            var window_height = listSortingType.Count * 24 + 6 * listSortingType.Count + 12 + 6;
            initialize(x, y, width, window_height);
            index = 0;
            // Starts on the first mode, so listSortingType needs at least one entry.
            selected_mode = this.listSortingType[index];
            refresh();
        }

        public override void select(int iindex)
        {
            base.select(iindex);
            selected_mode = listSortingType[iindex];
        }

        internal override int item_max
        {
            get
            {
                return listSortingType.Count;
            }
        }

        internal int cursor_width
        {
            get
            {
                return width;
            }
        }

        internal int cursor_x
        {
            get
            {
                return contents_width - cursor_width - 6;
            }
        }

        /// <summary>
        /// At the top, wrap jumps to the last mode; without wrap the index stays at 0. The new mode
        /// is stored either way.
        /// </summary>
        internal override void cursor_up(bool wrap)
        {
            if (index <= 0)
            {
                if (wrap)
                    index = listSortingType.Count - 1;
            }
            else
                index--;
            selected_mode = listSortingType[index];
        }

        /// <summary>
        /// At the last mode, wrap returns to 0; without wrap the index stays put.
        /// </summary>
        internal override void cursor_down(bool wrap)
        {
            if (index == listSortingType.Count - 1)
            {
                if (wrap)
                    index = 0;
            }
            else
                index++;
            selected_mode = listSortingType[index];
        }

        internal override void draw_item(int index)
        {
            change_color(normal_color, command_enabled(index));
            var rect = item_rect_for_text(index);
            draw_text(rect, listSortingType[index].value, 1);
        }

        internal override void make_command_list()
        {
            if (listSortingType == null)
                return;
            clear_command_list();
            for (int i = 0; i < listSortingType.Count; i++)
            {
                Sorting_Mode item = listSortingType[i];
                bool enabled = is_command_valid[i];
                // The mode's label serves as both the displayed text and the command symbol.
                add_command(item.value, item.value, enabled);
            }
        }
    }
}
