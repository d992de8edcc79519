/*
 * Shows the party's battle actors as one row of icons so a player can pick which actor the
 * inventory works on. Moving the selection raises command_select, and a click or accept raises
 * command_actor_change; both carry the grid's selected item unboxed to int. draw_actor_icon draws
 * each cell, marks the window's current actor, and adds a badge when that actor's inventory has
 * any new-item flag set. With more than four actors, the row keeps a four-cell width and
 * setup_grid narrows each cell.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Drawing;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Control = PELRILOR.Windows.Control;

namespace PELRILOR.Windows
{
    public class Window_Inventory2_ActorChange : Window_InventoryGrid_Base
    {
        const int x_cells = 4;
        const int y_cells = 1;
        public event Action<int> command_actor_change;

        public event Action<int> command_select;

        public Window_Inventory2_ActorChange(int player_index)
        {

            // Each cell is a 48-pixel icon plus cell_spacing, so four cells take four strides plus
            // one trailing spacing and 8 more pixels. The height uses the same formula for a
            // single row.
            int contents_width = (48 + Window_InventoryGrid_Base.cell_spacing) * Window_Inventory2_ActorChange.x_cells + Window_InventoryGrid_Base.cell_spacing + 8;
            int contents_height = (48 + Window_InventoryGrid_Base.cell_spacing) * Window_Inventory2_ActorChange.y_cells + Window_InventoryGrid_Base.cell_spacing + 8;
            initialize(0, 0, contents_width, contents_height);
            this.player_index = player_index;
            // ElementAtOrDefault gives 0 when the party has no battle actors, so actor_id becomes
            // 0 instead of throwing.
            this.actor_id = this.party.battle_actors.ElementAtOrDefault(0);
            setup(null);
        }

        public override void accept()
        {
            this.command_actor_change((int)(this.grid.selected_item));
        }

        protected override void make_controls_list(object ext)
        {
            this.grid = new Control_SpriteGrid(
                this.party.battle_actors.ConvertAll(x => (object)x).ToArray(),
                draw_actor_icon);
            setup_grid();

            // The width grows with the actor count but is capped at four cells. Above four actors,
            // setup_grid shrinks each cell to four fifths of a stride, so about five cells fit in
            // that width.
            int width = (Window_InventoryGrid_Base.cell_size_spacing + 1) * this.party.battle_actors.Count;
            if (this.party.battle_actors.Count > 4)           
                width = (Window_InventoryGrid_Base.cell_size_spacing + 1) * 4;
            
            this.grid.width = width;
            this.grid.x = (this.contents.width - this.grid.width) / 2;

            this.grid.clicked_handler += this.Grid_clicked;
            this.grid.on_select_ext += this.Grid_on_select_ext;
            add_control(this.grid);
        }

        internal override void setup_grid(Control_SpriteGrid grid = null, int grid_width = 0)
        {
            if (grid == null)
                grid = this.grid;

            base.setup_grid(grid, grid_width);

            // The null check lets this run before any grid has been assigned. For example, a
            // stride of 50 gives cells 40 pixels wide.
            if (this.grid != null && this.party.battle_actors.Count > 4)
            {
                this.grid.item_width = Window_InventoryGrid_Base.cell_size_spacing * 4 / 5;
                this.grid.item_height = Window_InventoryGrid_Base.cell_size_spacing;
            }
        }

        private void Grid_on_select_ext(object new_index, object old_index)
        {
            // A null selection maps to -1 and ends the handler, so no event fires and no sound
            // plays.
            int index = (int)(this.grid.selected_item ?? -1);
            if (index < 0)
                return;

            if (this.actor != null)
                this.command_select(index);

            // The cursor sound plays only when the selection actually moved or one side is null,
            // not when the same cell is reselected.
            if (old_index == null || new_index == null || (int)new_index != (int)old_index)
                Sound.play_cursor(this.player_index);
        }

        private void Grid_clicked(object sender, EventClickArgs arg)
        {
            this.command_actor_change((int)(this.grid.selected_item));
            arg.Consumed = true;
        }

        void draw_actor_icon(object actor_id_bx, PELRILOR.Base.Rect rect)
        {

            int actor_id = (int)actor_id_bx;

            Actor current = DataBase.actors[actor_id];

            // Cell coordinates are halved before drawing. A cell narrower than 48 pixels shifts
            // the icon left: a 40-pixel cell moves it by 8/4 - 0.5 = 1.5.
            var cx = rect.x / 2.0f;
            var y = rect.y / 2;            

            if (rect.width < 48)
            {
                cx -= (48 - rect.width) / 4.0f - 0.5f;
            }
            // The last argument is true only for the cell holding the window's current actor_id.
            this.draw_icon(current.icon_index, (int)cx, y, this.actor_id == actor_id);

            bool found = false;
            Game_Actor gactor = GameLogic.actors[actor_id];
            // Scans the actor's two-dimensional new-item flags between their real bounds, both
            // inclusive. The inner break and the outer !found condition stop the scan at the first
            // set flag.
            var arr = gactor.inventory.stacks_new_item;
            var arr_length1 = arr.GetUpperBound(0);
            var arr_length2 = arr.GetUpperBound(1);
            for (int i = arr.GetLowerBound(0); i <= arr_length1 && !found; ++i)
            {
                for (int j = arr.GetLowerBound(1); j <= arr_length2; ++j)
                {
                    var flag = arr[i, j];
                    if (flag)
                    {
                        found = true;
                        break;
                    }
                }
            }

            // When a flag is set, a fixed badge icon is drawn 12 pixels up and left of the halved
            // cell origin, at scale 1 around a 24 by 24 pivot.
            if (found)
                this.draw_icon_with_scale_pivot(706, rect.x / 2 - 12, rect.y / 2 - 12, true, 1.0f, new Vector2(24.0f, 24.0f));            
        }

        protected override void on_selection_changed()
        {
            base.on_selection_changed();
        }

        /// <summary>
        /// Moves the grid to the given filtered index. When the move comes from an actor change, it
        /// also forces this player's focus onto the grid.
        /// </summary>
        public void select(int index, bool from_actor_change)
        {
            this.grid.select_filtered_index(index);
            if (from_actor_change)
            {
                PELRILOR.Windows.Control.ForceSelect(this.player_index, this.grid, true);
            }
        }
    }
}
