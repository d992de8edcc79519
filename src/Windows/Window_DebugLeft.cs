/*
 * A debug list that groups switches or variables into rows of ten and tells a right-hand window
 * which group is selected. refresh loads names for only one kind, depending on the inspector mode,
 * so the other kind has no rows. Each update passes the selected kind and first id to the right
 * window. The scroll position and selection are kept in static fields when the window is
 * cancelled, and are restored the next time it is initialized.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Input;
using PELRILOR.Game;

namespace PELRILOR.Windows
{
    public class Window_DebugLeft : Window_Selectable
    {
        /// <summary>
        /// Static so that reopening the window comes back to where it was left.
        /// </summary>
        static int last_top_row = 0;
        static int last_index = 0;
        internal Window_DebugRight _right_window;

        int _item_max;
        int switch_max;
        int variable_max;

        string[] variable_names;
        string[] switch_names;

        public Window_DebugLeft() : base()
        {

        }
        public Window_DebugLeft(int x, int y)
            : base()
        {
            initialize(x, y);
        }
        public void initialize(int x, int y)
        {
            base.initialize(x, y, window_width, window_height);
            refresh();
            top_row = last_top_row;
            select(last_index);
            activate();
        }
        internal int window_width => 164;
        internal int window_height => GraphicSettings.render_height;


        internal override int item_max => _item_max;


        public override void update()
        {
            base.update();
            if (_right_window == null)
            {
                return;
            }
            _right_window.mode = mode;
            _right_window.top_id = top_id;
        }

        public string mode
        {
            get
            {
                if (index >= switch_max)
                {
                    return "variable";
                }
                else
                {
                    return "switch";
                }
            }
        }

        internal int top_id
        {
            get
            {
                // First id of the selected group, counted within its own kind. For example, row 2
                // among the switches gives 21, and it pairs with the label "S [0021-0030]".
                return (index - (index < switch_max ? 0 : switch_max)) * 10 + 1;
            }
        }

        public override void refresh()
        {
            if (GameLogic.debug.inspector_varswitch_mode == 0)
            {
                variable_names = DataBase.system.make_var_name(GameLogic.debug.inspector_varswitch_gameislplay_mode);
                switch_names = new string[0];
            }
            else
            {
                variable_names = new string[0];
                switch_names = DataBase.system.make_sw_name(GameLogic.debug.inspector_varswitch_gameislplay_mode);
            }
            // Rounds the name count minus one up to groups of ten. For example, 101 names give
            // (100 + 9) / 10 = 10 rows, and an empty array gives 0.
            switch_max = (switch_names.Length - 1 + 9) / 10;
            variable_max = (variable_names.Length - 1 + 9) / 10;
            _item_max = switch_max + variable_max;
            create_contents();
            draw_all_items();
        }


        internal override void draw_item(int index)
        {
            string name;
            if (index < switch_max)
            {
                var id = index * 10;
                name = $"S [{id + 1:0000}-{id + 10:0000}]";
            }
            else
            {
                var id = (index - switch_max) * 10;
                name = $"V [{id + 1:0000}-{id + 10:0000}]";
            }
            draw_text(item_rect_for_text(index), name, 0);
        }

        internal override void process_cancel()
        {
            base.process_cancel();
            last_top_row = top_row;
            last_index = index;
        }

        /// <summary>
        /// Assigning the right window calls update at once, so it shows the current group right
        /// away.
        /// </summary>
        public Window_DebugRight right_window
        {
            set
            {
                _right_window = value;
                update();
            }
        }
    }
}
