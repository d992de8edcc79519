/*
 * A one-row command window that lays its commands out side by side and scrolls sideways. Each
 * command gets the symbol ":" plus its text, which select_command uses to find it again.
 * Horizontal scrolling is done by turning column numbers into the x offset ox. The vertical cursor
 * and paging overrides do nothing, so only left and right movement applies.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Base;

namespace PELRILOR.Windows
{
    public class Window_DB_HorzCommand : Window_Command, ISelectable
    {
        WindowCommand[] commands;
        int _window_height;
        int _window_width;
        int _col_max;
        public Window_DB_HorzCommand(System.Collections.Generic.IEnumerable<string> commands, int x, int y, int w, int h, int col_max = 0)
        {
            single_touch_ok = true;
            _window_height = h;
            this.commands = commands.Select(c => new WindowCommand(c, ":" + c, true, null)).ToArray();
            // A col_max of 0 makes the visible column count equal to the number of commands, so
            // they all fit without scrolling.
            if (col_max == 0)
            {
                _col_max = commands.Count();
            }
            else
            {
                _col_max = col_max;
            }
            _window_width = w;
            
            initialize(x, y);
        }

        protected override void initialize_big_buttons(int row_limit)
        {
            base.initialize_big_buttons(row_limit);
            if(big_buttons)
            {
                // With big buttons one normal line height is swapped for the big button height, so
                // the window grows by the difference.
                _window_height = _window_height - line_height + big_buttons_height;
            }
        }

        public Window_DB_HorzCommand(System.Collections.Generic.IEnumerable<WindowCommand> commands, int x, int y, int w, int h, int col_max = 0,
            int player_index = 0)
        {
            single_touch_ok = true;
            _window_height = h;
            this.player_index = player_index;
            this.commands = commands.ToArray();
            if (col_max == 0)
            {
                _col_max = commands.Count();
            }
            else
            {
                _col_max = col_max;
            }
            _window_width = w;
            
            initialize(x, y);
        }

        internal override int window_height
        {
            get
            {
                return _window_height;
            }
        }
        internal override int window_width
        {
            get
            {
                return _window_width;
            }
        }
        internal override int col_max
        {
            get
            {
                return _col_max;
            }
        }
        internal override int visible_line_number
        {
            get
            {
                return 1;
            }
        }
        internal override int spacing_horizontal
        {
            get
            {
                return 8;
            }
        }
        public override int contents_width
        {
            get
            {
                // Width of all items with 8-pixel gaps between them. For example, 3 items 100 wide
                // give 3 * 108 - 8 = 316.
                return (item_width + spacing_horizontal) * item_max - spacing_horizontal;
            }
        }
        public override int contents_height
        {
            get
            {
                return item_height;
            }
        }

        /// <summary>
        /// The first visible column is found from the scroll offset. The setter clamps the value to
        /// 0..col_max-1 and turns it back into ox.
        /// </summary>
        internal int top_col
        {
            get
            {
                return ox / (item_width + spacing_horizontal);
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > (col_max - 1))
                {
                    value = (col_max - 1);
                }
                ox = value * (item_width + spacing_horizontal);
            }
        }
        /// <summary>
        /// Last visible column, col_max - 1 columns after the first. Setting it scrolls so that the
        /// given column is the rightmost one.
        /// </summary>
        internal int bottom_col
        {
            get
            {
                return top_col + (col_max - 1);
            }
            set
            {
                top_col = value - (col_max - 1);
            }
        }

        /// <summary>
        /// Scrolls by whole columns just far enough that the cursor's column is on screen.
        /// </summary>
        internal override void ensure_cursor_visible()
        {
            if (index < top_col)
            {
                top_col = index;
            }
            if (index > bottom_col)
            {
                bottom_col = index;
            }
        }

        internal override Rect item_rect(int index)
        {
            Rect rect = base.item_rect(index);
            // Items sit on one row at a stride of item width plus spacing, matching the stride
            // top_col uses.
            rect.x = index * (item_width + spacing_horizontal);
            rect.y = 0;
            return rect;
        }
        internal override int alignment
        {
            get
            {
                return 1;
            }
        }

        internal override void cursor_down()
        {

        }
        internal override void cursor_down(bool wrap)
        {
            
        }
        internal override void cursor_up()
        {
        }
        internal override void cursor_up(bool wrap)
        {
            
        }
        internal override bool cursor_pagedown()
        {
            return false;
        }
        internal override bool cursor_pageup()
        {
            return false;
        }

        internal override void make_command_list()
        {
            foreach (var c in commands)
            {
                add_command(c);
            }
            // Adds the stored commands before the base list building runs.
            base.make_command_list();
        }

        public bool selected
        {
            get;
            set;
        }

        public void select_command(string command)
        {
            // Uses the same ":" prefix the constructors give each command symbol.
            select_symbol(":" + command);
        }
    }
}
