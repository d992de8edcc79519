/*
 * Reads and writes the shared tile-info list in Rpg.DataBase by tile id and flags writes. It also
 * holds queues of int arrays for tilemap and water-cell updates.
 */
namespace PELRILOR.Game
{
    using System.Collections.Generic;
    using PELRILOR.Rpg;
    public class Game_Tileset
    {
        public bool changed;
        public TileInfo this[uint tile_id]
        {
            get
            {
                return Rpg.DataBase.tiles[(int)tile_id];
            }
            set
            {
                Rpg.DataBase.tiles[(int)tile_id] = value;
                // Only assignment through the indexer sets the flag; reads leave it unchanged.
                changed = true;
            }
        }
        public Queue<int[]> tilemap_change = new Queue<int[]>();
        public Queue<int[]> watercell_change = new Queue<int[]>();
    }
}
