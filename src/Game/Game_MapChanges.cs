/*
 * Records one map change as a change kind plus an x, y, z position. Event changes also keep an
 * event id. Tile changes keep the old and new tile-info ids and choose their kind from those ids
 * once the base constructor has run.
 */
using PELRILOR.Rpg;
namespace PELRILOR.Game
{
    public abstract class Game_MapChange
    {
        public enum Type
        {
            TileChange,
            TileAdd,
            TileRemoved,
            EventNoLongerSameAsCharacter,
            EventNowIsSameAsCharacter,
            EventNoLongerThrough,
            EventNowThrough,
            SolidEventNowErased,
            EventUpdatableChanged,
            SolidEventCreated,
            EventMoved,
            EventThroughChanged,
            EventSameAsCharacterChanged,
            EventColliderModeChanged
        }
        /// <summary>
        /// Set by the base constructor, but Game_TileChange may replace it right afterwards.
        /// </summary>
        public Type type;

        public int x;
        public int y;
        public int z;
        public Game_MapChange(Type type, int x, int y, int z)
        {
            this.type = type;
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
    /// <summary>
    /// Essa classe atribui dados referentes a mudanças relacionadas aos eventos do mapa.
    /// </summary>
    public class Game_EventChange : Game_MapChange
    {
        int event_id;
        public Game_EventChange(int id, Type type, int x, int y, int z) : base(type, x, y, z)
        {
            event_id = id;
        }
    }
    /// <summary>
    /// Essa classe atribui dados referentes a mudanças relacionadas aos tiles do mapa.
    /// </summary>
    public class Game_TileChange : Game_MapChange
    {
        public uint old_tileinfo_id;
        public uint new_tileinfo_id;
        public Game_TileChange(uint old_tileinfo_id, uint new_tileinfo_id, int x, int y,int z) : base(Type.TileChange, x,y,z)
        {
            this.old_tileinfo_id = old_tileinfo_id;
            this.new_tileinfo_id = new_tileinfo_id;
            // An old id of 0 means the cell held no tile, so 0 → 5 becomes TileAdd. This check
            // runs first, so 0 → 0 is also TileAdd.
            if (old_tileinfo_id == 0)
            {
                type = Type.TileAdd;
            }else if (new_tileinfo_id == 0)
            {
                // Reached only with a non-zero old id, so 5 → 0 becomes TileRemoved, while 5 → 7
                // keeps TileChange.
                type = Type.TileRemoved;
            }
        }
    }
}
