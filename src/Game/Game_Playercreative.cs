/*
 * A player variant whose update_move_by_input does nothing, so it never moves from input. Its
 * transfers set up the target island and open the map through setup_for_edit. It adds no saved
 * fields: reading and writing just defer to the base player.
 */
namespace PELRILOR.Game
{
    using System;
    using System.IO;

    using Base;

    public class Game_PlayerCreative : Game_Player, IBinarizable
    {
        public Game_PlayerCreative()
        {
            this.x = 2;
            this.y = 2;
        }

        public override void binary_read(BinaryReader br)
        {
            base.binary_read(br);
        }

        public override void binary_write(BinaryWriter bw)
        {
            base.binary_write(bw);
        }

        public override void update_move_by_input()
        {
        }

        public override void perform_transfer(bool soft)
        {
            // The island and map are rebuilt only when the target island or map differs from the
            // current one, or when the island reports a major feature change. In that last case
            // the cached islands are cleared before setup runs.
            if (this.new_island_id != GameLogic.island.island_id || this.new_map_id != GameLogic.map.map_id || GameLogic.island.major_feature_changed)
            {
                if (GameLogic.island.major_feature_changed)
                {
                    Rpg.DataBase.clear_cached_islands();
                }

                GameLogic.island.setup(this.new_island_id);
                GameLogic.map.setup_for_edit(this.new_map_id);
                // A soft transfer passes false here, and a hard transfer passes true.
                GameLogic.island.apply_graphic_configurations(!soft);
            }

            // Each coordinate is clamped to 2..size-1 and then shifted by one, so it lands in
            // 3..size. With width 50, new_x 0 becomes 3 and new_x 60 becomes 50.
            this.moveto(Math.Min(Math.Max(2, this.new_x), GameLogic.map.width - 1) + 1, Math.Min(Math.Max(2, this.new_y), GameLogic.map.height - 1) + 1, this.new_z);

            this.center_on_map(this.x, this.y);
            this.clear_transfer_info();
        }
    }
}
