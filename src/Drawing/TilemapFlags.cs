using System;

namespace PELRILOR.Drawing
{
    /// <summary>
    /// Bits of Tile.flags, copied from TileInfo.flags. Bit 0 (1) is the transparent bit that
    /// Tile.transparent reads and writes.
    /// </summary>
    [Flags]
    public enum TilemapFlags
    {
        /// <summary>
        /// The autotile is built with drawAutotileTable instead of drawAutotile.
        /// </summary>
        DrawTable = 2,
    }
}
