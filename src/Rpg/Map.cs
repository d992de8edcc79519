/*
 * Map stores a layered tile world in sparse 3D matrices (tiles, wall, carpet and border autotiles,
 * shadows), together with per-column heights, area tables, events grouped into chunks, optional
 * water data and a navmesh. A map is built empty at a given size, generated from a Generator cell
 * grid, or loaded by binary_read. binary_read reads version-gated sections in a fixed order, crops
 * or pads any mismatched matrix to the tile size, and sets touched when it rebuilt something;
 * binary_write emits the same order. calc_land_height relies on new_land_height_map, which
 * calc_height or recalc_heighmap must refresh after tiles change. Autotile subtile ids come from
 * neighbour bitmasks cached in one static table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Base.Performance;
using Microsoft.Xna.Framework;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// Persisted through binary_read and binary_write. These two must keep the same section order
    /// and the same version thresholds, because the reader has no section markers and reads purely
    /// by position.
    /// </summary>
    [Serializable]
    public class Map : IBinarizable
    {
        /// <summary>
        /// Map extent in cells. The constructors and binary_read set these from the tile matrix
        /// size, and every other matrix is checked or built against them.
        /// </summary>
        public int width = 1;
        public int height = 1;
        public int depth = 1;
        private static int _cvid = 0;

        /// <summary>
        /// Static, so it is shared by every map. binary_read sets it to the file's
        /// database_version_id before its later version checks, and binary_write sets it to the
        /// current database version. Whichever map was read or written last therefore decides which
        /// optional sections both methods expect.
        /// </summary>
        public static int current_version_id
        {
            get
            {
                return _cvid;
            }
            set
            {
                _cvid = value;
            }
        }

        public string note = "";

        /// <summary>
        /// A value of 10 marks the outside map (see outside). Maps with an id below 100 also carry
        /// a WaterMap and a water section in the file.
        /// </summary>
        public int id;


        /// <summary>
        /// A tile value holds a DataBase.tiles index times 48, and 0 means empty. Integer division
        /// by 48 recovers the index, so 100 / 48 = 2 selects DataBase.tiles[2].
        /// </summary>
        public SparseMatrix3Val<uint> tiles;

        public SparseMatrix3Val<uint> shadows;


        /// <summary>
        /// Each set cell holds an index into DataBase.areas. calc_area_falloff_tile spreads these
        /// into area_falloff_tile.
        /// </summary>
        public SparseMatrix2Val<uint> area_table;

        /// <summary>
        /// Each cell holds one packed value per nearby area. The area id sits in the high 16 bits
        /// and a weight from 1 to 1000 in the low bits, so 3 &lt;&lt; 16 plus 440 gives 197048.
        /// </summary>
        public SparseMatrix2Val<uint[]> area_falloff_tile;


        public SparseMatrix3Val<uint> wall_autotile;

        /// <summary>
        /// Each cell holds an array indexed by carpet layer minus one. Layer values are tile values
        /// like those in tiles, and 0 means no carpet on that layer.
        /// </summary>
        public SparseMatrix3Val<uint[]> carpet_autotile;

        public SparseMatrix3Val<uint> border_autotile;

        /// <summary>
        /// Per column, the highest z of an opaque block whose screen projection reaches that row.
        /// generateVisibilityTable fills it.
        /// </summary>
        public Table visibility_ztable;

        /// <summary>
        /// Topmost non-empty z of each column, or 0 for an empty column, as written by calc_height.
        /// </summary>
        public Table land_height_map = new Table(1, 1, 1);

        /// <summary>
        /// Per column, the ascending z values of every surface: a solid cell whose cell above is
        /// empty, with the top cell always included. The entry is null for an empty column, and
        /// calc_land_height then returns 0.
        /// </summary>
        public int[,][] new_land_height_map = new int[0, 0][];


        /// <summary>
        /// Keyed by event id. binary_read drops keys of zero or below, and binary_write refuses to
        /// save when any event has a negative id.
        /// </summary>
        public SDictionary<int, EventImplementation> events = new SDictionary<int, EventImplementation>();
        
        /// <summary>
        /// Grid of Chunk objects, each covering Chunk.size by Chunk.size cells and holding the ids
        /// of the events inside it. The chunk id is x + y * chunk count along x.
        /// </summary>
        public SparseMatrix2Bin<Chunk> chunks;

        public WaterMap watermap = null;


        /// <summary>
        /// Only present in files from version 201 on. Earlier files get a navmesh built by setup
        /// during reading.
        /// </summary>
        [BinarizedFrom(201)]
        public NavMesh navmesh;

        public int database_version_id;
        
        [BinarizedFrom(204)]
        public int svn_version_id;

        /// <summary>
        /// Sorted distinct DataBase.tiles indices used by tiles and carpet layers. binary_write
        /// recomputes it, and binary_read rebuilds it when the file holds none.
        /// </summary>
        public int[] used_tiles;

        /// <summary>
        /// Next id that add_event assigns automatically. The value -1 means not yet known, and
        /// refreshMax derives it from the event keys.
        /// </summary>
        public int max_id = -1;

        /// <summary>
        /// Must be set before binary_read. The tile matrix is cropped or padded to this width,
        /// doubled for maps that are not outside.
        /// </summary>
        internal static int reading_island_width;

        internal static int reading_island_height;
        private Customization[] customizations;


        /// <summary>
        /// Filled only by generate_with_ants. It marks each column's top height, and each tunnel's
        /// floor, with the tile chosen for that column.
        /// </summary>
        public SparseMatrix3Val<uint> automatic_operations;

        internal List<DoorInfo> doors;


        /// <summary>
        /// Event ids added (positive) or removed (negated) since the queue was last drained.
        /// add_event and remove_event enqueue into it.
        /// </summary>
        public Queue<int> event_changes = new Queue<int>();


        /// <summary>
        /// Template ids of events that block AI movement. refreshEventTemplateCollidersList builds
        /// the set lazily on first use.
        /// </summary>
        public static HashSet<int> eventTemplateIdsThatAreColliders;
        /// <summary>
        /// Set when loading had to resize, regenerate or repair data, so the map in memory differs
        /// from the bytes it was read from.
        /// </summary>
        public bool touched = false;

        public bool outside
        {
            get
            {
                return id == 10;
            }
        }

        public bool has_water
        {
            get
            {
                // True for the outside map and for ids 1 to 99; ids of zero or below return false
                // unless the map is outside.
                return outside || (id < 100 && id > 0);
            }
        }

        public Map()
        {
        }


        /// <summary>
        /// Builds an empty map of the given size with every layer empty and all derived data
        /// computed from that emptiness. new_land_height_map starts with all entries null, so every
        /// height query returns 0 until calc_height runs.
        /// </summary>
        public Map(int sizex, int sizey, int sizez, int id)
        {
            tiles = new SparseMatrix3Val<uint>(sizex, sizey, sizez);
            tiles.quick_access = true;
            List<int> a = new List<int>();
            used_tiles = a.ToArray();

            land_height_map = new Table(tiles.size_x, tiles.size_y, 1);
            wall_autotile = new SparseMatrix3Val<uint>(sizex, sizey, sizez);
            carpet_autotile = new SparseMatrix3Val<uint[]>(sizex, sizey, sizez);
            border_autotile = new SparseMatrix3Val<uint>(sizex, sizey, sizez);
            area_table = new SparseMatrix2Val<uint>(sizex, sizey);
            shadows = new SparseMatrix3Val<uint>(sizex, sizey, sizez);
            new_land_height_map = new int[sizex, sizey][];
            // id must be set before the outside test below, because outside reads it.
            this.id = id;
            if (this.outside || id < 100)
            {
                watermap = new WaterMap(tiles.size_x, tiles.size_y, tiles.size_z);
            }

            // The size fields must be set before CreateChunks, calc_area_falloff_tile,
            // generateVisibilityTable and navmesh.setup, since all of them loop over width, height
            // or depth.
            width = sizex;
            height = sizey;
            depth = sizez;
            CreateChunks();
            calc_area_falloff_tile();
            generateVisibilityTable();
            navmesh = new NavMesh();
            navmesh.setup(this, false);
        }


        /// <summary>
        /// Generates an outside map (id 10) of map_max_depth layers from randomization rules.
        /// used_tiles starts as the single index 48 / 48 = 1. After populate_map fills tiles, the
        /// two-cell border is cleared, recalc_heighmap derives heights (and water heights, since
        /// the map is outside), and CreateChunks files the events that generation created.
        /// </summary>
        public Map(Customization randomization_rules, Customization[] customizations, int width, int height)
        {
            depth = GraphicSettings.map_max_depth;
            List<int> a = new List<int>();
            uint default_tile = 48;
            a.Add((int)(default_tile / 48));

            this.width = width;
            this.height = height;
            land_height_map = new Table(width, height, 1);
            new_land_height_map = new int[width, height][];
            database_version_id = DataBase.system.version_id;
            id = 10;
            // Keeps the static version in step with the database, because version-gated code such
            // as binary_write reads it.
            current_version_id = database_version_id;
            note = string.Format("Random generated v{0}", database_version_id);
            tiles = new SparseMatrix3Val<uint>(width, height, depth);
            carpet_autotile = new SparseMatrix3Val<uint[]>(width, height, depth);
            wall_autotile = new SparseMatrix3Val<uint>(width, height, depth);
            events = new SDictionary<int, EventImplementation>();
            used_tiles = a.ToArray();
            border_autotile = new SparseMatrix3Val<uint>(width, height, depth);
            area_table = new SparseMatrix2Val<uint>(width, height);
            shadows = new SparseMatrix3Val<uint>(width, height, depth);
            watermap = new WaterMap(width, height, depth);
            populate_map(randomization_rules, customizations, default_tile);
            clear_limit_tiles();
            recalc_heighmap();
            CreateChunks();
        }

        /// <summary>
        /// Rebuilds the table from scratch. Each cell only raises entries in its own column at or
        /// above its row, and each raise keeps the maximum, so the order of the loops does not
        /// change the result.
        /// </summary>
        public void generateVisibilityTable()
        {
            visibility_ztable = new Table(width, height);
            for (int iy = height - 1; iy >= 0; iy--)
            {
                for (int ix = 0; ix < width; ix++)
                {
                    visibility_update_cell_effect(ix, iy);
                }
            }
        }

        /// <summary>
        /// Walks the column down from its land height at depth - 2 to z = 2. top_block is true
        /// while the cell above was empty: a transparent top tile is skipped, and inside a run the
        /// tile's wall_id decides transparency. The first opaque cell is projected upward by
        /// height_factor * iz rows, and both the floor and ceiling rows record iz if it is higher.
        /// With tileDepth 16 the factor is 0.5, so iz = 3 marks rows y-1 and y-2. An empty cell
        /// sets top_block again.
        /// </summary>
        private void visibility_update_cell_effect(int x, int y)
        {
            float height_factor = GraphicSettings.tileDepth / 32f;
            int z = calc_land_height(x, y, depth - 2);
            bool top_block = true;
            for (short iz = (short)z; iz >= 2; iz--)
            {
                uint tile;

                if (tiles.TryGetValue(x, y, iz, out tile))
                {
                    if (top_block)
                    {
                        if (DataBase.tiles[(int)(tile / 48)].transparent)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        uint wall_id = DataBase.tiles[(int)(tile / 48)].wall_id;
                        if (wall_id > 0 && DataBase.tiles[(int)(wall_id)].transparent)
                        {
                            continue;
                        }
                    }
                    top_block = false;
                    float top = height_factor * iz;
                    int downtop = (int)Math.Floor(top);
                    int uptop = (int)Math.Ceiling(top);
                    if (downtop <= y && visibility_ztable[x, y - downtop] < iz)
                    {
                        visibility_ztable[x, y - downtop] = (int)iz;
                    }

                    if (uptop <= y && visibility_ztable[x, y - uptop] < iz)
                    {
                        visibility_ztable[x, y - uptop] = (int)iz;
                    }
                }
                else
                {
                    top_block = true;
                }
            }
        }


        /// <summary>
        /// Returns the tiles in [minx, maxx) by [miny, maxy), passing offset_z and one above the
        /// larger of offset_z and the region's highest land height as the z bounds. Out-of-range
        /// bounds return a 1x1x1 array instead of throwing.
        /// </summary>
        public uint[,,] tiles_make_subtable(int minx, int miny, int maxx, int maxy, int offset_z)
        {
            int max_h = 0;
            if (minx < 0 || miny < 0 || maxx > width || maxy > height)
                return new uint[1, 1, 1];
            for (int x = minx; x < maxx; x++)
            {
                for (int y = miny; y < maxy; y++)
                {
                    max_h = Math.Max(land_height_map[x, y], max_h);
                }
            }
            return tiles.make_subtable(minx, miny, maxx, maxy, offset_z, Math.Max(offset_z, max_h) + 1);
        }

        /// <summary>
        /// Same bounds and z range as tiles_make_subtable, but taken from the shadows matrix.
        /// </summary>
        public uint[,,] shadows_make_subtable(int minx, int miny, int maxx, int maxy, int offset_z)
        {
            int max_h = 0;
            if (minx < 0 || miny < 0 || maxx > width || maxy > height)
                return new uint[1, 1, 1];
            for (int x = minx; x < maxx; x++)
            {
                for (int y = miny; y < maxy; y++)
                {
                    max_h = Math.Max(land_height_map[x, y], max_h);
                }
            }
            uint[,,] tbl = shadows.make_subtable(minx, miny, maxx, maxy, offset_z, Math.Max(offset_z, max_h) + 1);
            return tbl;
        }

        /// <summary>
        /// Copies carpets in the same x, y and z range as the other subtable methods into an array
        /// sized maxx-minx by maxy-miny by maxz-minz. Cells without carpet stay null. Example: a
        /// maximum height of 5 and offset_z 2 give z from 2 to 5, a depth of 4.
        /// </summary>
        public uint[,,][] copy_carpet_subtable(int minx, int miny, int maxx, int maxy, int offset_z)
        {
            int max_h = 0;
            if (minx < 0 || miny < 0 || maxx > width || maxy > height)
                return new uint[1, 1, 1][];
            for (int x = minx; x < maxx; x++)
            {
                for (int y = miny; y < maxy; y++)
                {
                    max_h = Math.Max(land_height_map[x, y], max_h);
                }
            }
            int minz = offset_z;
            int maxz = Math.Max(offset_z, max_h) + 1;
            var rtbl = new uint[maxx - minx, maxy - miny, maxz - minz][];
            var fromlist = carpet_autotile.in_range(minx, maxx, miny, maxy, minz, maxz);
            foreach (var indexeditem in fromlist)
            {
                // Each layer array is copied, so edits to the returned table do not reach
                // carpet_autotile.
                var value_copy = new uint[indexeditem.value.Length];
                Array.Copy(indexeditem.value, value_copy, value_copy.Length);
                rtbl[indexeditem.x - minx, indexeditem.y - miny, indexeditem.z - minz] = value_copy;
            }

            return rtbl;
        }

        /// <summary>
        /// Reads a map written by binary_write, section by section in a fixed order. It accepts
        /// older files by version checks and by resizing every matrix to the tile size. Any repair
        /// sets to_be_recalced, which triggers a height rebuild and sets touched.
        /// </summary>
        public void binary_read(System.IO.BinaryReader br)
        {
            TC.tick("start");
            long pos = br.BaseStream.Position;
            database_version_id = br.ReadInt32();
            // The svn id is stored only from database version 204 on.
            if (database_version_id >= 204)
            {
                svn_version_id = br.ReadInt32();
            }

            id = br.ReadInt32();
            // Expected depth: map_max_depth for the outside map and 6 for every other map.
            int def_sizez = id == 10
                ? GraphicSettings.map_max_depth
                : 6;

            current_version_id = database_version_id;
            note = br.ReadString();
            TC.tocktick_console("read_tiles");
            SparseMatrix3Val<uint> sp =
                BinaryExtensions.Read<SparseMatrix3Val<uint>>(br);

            // Expected tile size comes from the static island size, doubled for maps that are not
            // outside. An island of 64 by 64 therefore gives an interior map of 128 by 128.
            int reading_island_full_width = reading_island_width * (outside ? 1 : 2);
            int reading_island_full_height = reading_island_height * (outside ? 1 : 2);
            bool to_be_recalced = false;
            // On a size mismatch the overlapping region is copied into a matrix of the expected
            // size. Extra cells are dropped and missing ones stay empty, and heights must then be
            // recomputed.
            if (sp.size_x != reading_island_full_width
                || sp.size_y != reading_island_full_height
                || sp.size_z != def_sizez)
            {
                SparseMatrix3Val<uint> new_sp = sp;
                sp = new SparseMatrix3Val<uint>(reading_island_full_width,
                    reading_island_full_height, def_sizez);
                for (int x = 0; x < Math.Min(new_sp.size_x, reading_island_full_width); x++)
                {
                    for (int y = 0; y < Math.Min(new_sp.size_y, reading_island_full_height); y++)
                    {
                        for (int z = 0; z < Math.Min(new_sp.size_z, def_sizez); z++)
                        {
                            sp[x, y, z] = new_sp[x, y, z];
                        }
                    }
                }

                to_be_recalced = true;
            }

            tiles = sp;

            // From here on the tile matrix defines the size that every later section is checked
            // against.
            width = tiles.size_x;
            height = tiles.size_y;
            depth = tiles.size_z;
            // Runs after any resize so the two-cell border is empty at the final size.
            clear_limit_tiles();

            TC.tocktick_console("read_wall_autotile");
            SparseMatrix3Val<uint> spwa = new SparseMatrix3Val<uint>();

            spwa = BinaryExtensions.Read<SparseMatrix3Val<uint>>(br);
            // Same crop-or-pad copy as for tiles. A null section yields an empty matrix of the
            // right size.
            if (spwa == null || spwa.size_x != width || spwa.size_y != height || spwa.size_z != depth)
            {
                SparseMatrix3Val<uint> new_sp = spwa;
                spwa = new SparseMatrix3Val<uint>(width, height, depth);
                if (new_sp != null)
                {
                    for (int x = 0; x < Math.Min(new_sp.size_x, width); x++)
                    {
                        for (int y = 0; y < Math.Min(new_sp.size_y, height); y++)
                        {
                            for (int z = 0; z < Math.Min(new_sp.size_z, depth); z++)
                            {
                                spwa[x, y, z] = new_sp[x, y, z];
                            }
                        }
                    }
                }
            }

            wall_autotile = spwa;
            TC.tocktick_console("land_height_map");

            land_height_map = BinaryExtensions.Read<Table>(br);

            // Files older than 108 store no per-column surface arrays, so they start all null and
            // are rebuilt by recalc_heighmap below.
            if (database_version_id < 108)
            {
                new_land_height_map = new int[width, height][];
                to_be_recalced = true;
            }
            else
            {
                // Stored as its own width and height followed by one int array per column. If the
                // stored dimensions differ from the tiles, the arrays are discarded and rebuilt.
                int lhmwidth = br.ReadInt32();
                int lhmheight = br.ReadInt32();
                new_land_height_map = new int[lhmwidth, lhmheight][];
                for (int lhmx = 0; lhmx < lhmwidth; lhmx++)
                {
                    for (int lhmy = 0; lhmy < lhmheight; lhmy++)
                    {
                        new_land_height_map[lhmx, lhmy] = BinaryExtensions.ReadArrayOf<int>(br);
                    }
                }

                if (lhmwidth != width || lhmheight != height)
                {
                    new_land_height_map = new int[tiles.size_x, tiles.size_y][];
                    to_be_recalced = true;
                }
            }

            if (land_height_map.sizex != width || land_height_map.sizey != height)
            {
                land_height_map = new Table(width, height, 1);
                {
                    to_be_recalced = true;
                }
            }

            TC.tocktick_console("EventImplementation");


            // The events section starts with a presence flag. When the flag is false, events keeps
            // whatever dictionary the map already had.
            if (br.ReadBoolean())
            {
                int[] keys = br.ReadArrayOf<int>();
                EventImplementation[] EventImplementate = br.ReadArrayOfBin<EventImplementation>();
                events = new SDictionary<int, EventImplementation>(keys, EventImplementate);
            }

            // Keys are copied to an array first so that removing entries does not modify the
            // collection being enumerated.
            foreach (int kv in events.Keys.ToArray())
            {
                if (kv <= 0)
                {
                    events.Remove(kv);
                }
            }

            used_tiles = br.ReadArrayOf<int>();

            TC.tocktick_console("border_autotile");
            SparseMatrix3Val<uint> spba = new SparseMatrix3Val<uint>();
            // A failed read is ignored. spba then keeps the parameterless instance, which goes
            // through the same size check as a short or mismatched section.
            try
            {
                spba = BinaryExtensions.Read<SparseMatrix3Val<uint>>(br);
            }
            catch
            {
            }

            if (spba == null || spba.size_x != width || spba.size_y != height || spba.size_z != depth)
            {
                SparseMatrix3Val<uint> new_sp = spba;
                spba = new SparseMatrix3Val<uint>(width, height, depth);
                if (new_sp != null)
                {
                    for (int x = 0; x < Math.Min(new_sp.size_x, width); x++)
                    {
                        for (int y = 0; y < Math.Min(new_sp.size_y, height); y++)
                        {
                            for (int z = 0; z < Math.Min(new_sp.size_z, depth); z++)
                            {
                                spba[x, y, z] = new_sp[x, y, z];
                            }
                        }
                    }
                }
            }

            border_autotile = spba;
            if (border_autotile == null)
            {
                border_autotile = new SparseMatrix3Val<uint>(width, height, depth);
            }

            TC.tocktick_console("water");
            // Water data is read only for maps that own a WaterMap. waterpos lets any failure,
            // including the guard rejecting a table with more than 8,388,608 cells, rewind the
            // stream to where this section began. The partly filled watermap then goes through the
            // size checks below.
            if (outside || id < 100)
            {
                long waterpos = br.BaseStream.Position;
                try
                {

                    watermap = new WaterMap();
                    watermap.water_subd_height_map = BinaryExtensions.Read<Table>(br);
                    if (watermap.water_subd_height_map.sizex *
                        watermap.water_subd_height_map.sizey *
                        watermap.water_subd_height_map.sizez > 8 * 1024 * 1024)
                    {
                        throw new InvalidOperationException();
                    }

                    watermap.water_autotile_map = BinaryExtensions.Read<Table>(br);
                    if (watermap.water_autotile_map.sizex *
                        watermap.water_autotile_map.sizey *
                        watermap.water_autotile_map.sizez > 8 * 1024 * 1024)
                    {
                        throw new InvalidOperationException();
                    }

                    watermap.watercells = BinaryExtensions.Read<SparseMatrix3Bin<WaterCell>>(br);
                    if (current_version_id > 200)
                    {
                        watermap.read_generated_wavepoints(br);
                    }
                }
                catch
                {
                    br.BaseStream.Position = waterpos;
                }

                // Each water table missing or of the wrong size is recreated empty and flagged for
                // recalculation. watercells is compared against def_sizez rather than depth.
                if (watermap.water_subd_height_map == null || watermap.water_subd_height_map.sizex != width ||
                    watermap.water_subd_height_map.sizey != height)
                {
                    watermap.water_subd_height_map = new Table(width, height, 1);
                    to_be_recalced = true;
                }

                if (watermap.water_autotile_map == null || watermap.water_autotile_map.sizex != width ||
                    watermap.water_autotile_map.sizey != height)
                {
                    watermap.water_autotile_map = new Table(width, height, 1);
                    to_be_recalced = true;
                }

                if (watermap.watercells == null || watermap.watercells.size_x != width ||
                    watermap.watercells.size_y != height || watermap.watercells.size_z != def_sizez)
                {
                    watermap.watercells = new SparseMatrix3Bin<WaterCell>(width, height, def_sizez);
                    to_be_recalced = true;
                }

                // When no wavepoints were read, or all of them are empty, the outside map
                // generates new ones and marks itself touched.
                if (watermap.generated_wavepoints == null ||
                    watermap.generated_wavepoints.Count == 0 ||
                    watermap.generated_wavepoints.Sum(x => x.Count) == 0)
                {
                    if (outside)
                    {
                        watermap.generate_wavepoints(this);
                        touched = true;
                    }
                }
            }

            TC.tocktick_console("recalc_heighmap");
            // Rebuilds every column's heights, and the water heights when a WaterMap exists.
            // Events whose cell lies outside the possibly smaller map are then moved to (0, 0).
            if (to_be_recalced)
            {
                recalc_heighmap();

                if (outside || id < 100)
                {
                    watermap.recalc_heighmap();
                }

                foreach (EventImplementation kv in events.Values)
                {
                    if (!valid((float)kv.x, (float)kv.y))
                    {
                        kv.x = 0;
                        kv.y = 0;
                    }
                }

                touched = true;
                to_be_recalced = false;
            }

            TC.tocktick_console("doors");

            // DoorInfo reads its own version from a static field, so that field must be set before
            // the array is read. A null array becomes an empty list, while files older than 96
            // leave doors null.
            if (current_version_id >= 96)
            {
                DoorInfo.reading_version_id = current_version_id;
                this.doors = br.ReadArrayOfBin<DoorInfo>()?.ToList();
                if (doors == null)
                {
                    doors = new List<DoorInfo>();
                }
            }
            TC.tocktick_console("read_carpet_autotile");

            // Carpets exist from version 98 on. For older files the parameterless matrix goes
            // through the size check and is replaced by an empty one.
            SparseMatrix3Val<uint[]> spca = new SparseMatrix3Val<uint[]>();
            if (current_version_id >= 98)
                spca = BinaryExtensions.Read<SparseMatrix3Val<uint[]>>(br);

            if (spca == null || spca.size_x != width || spca.size_y != height || spca.size_z != depth)
            {
                SparseMatrix3Val<uint[]> new_sp = spca;
                spca = new SparseMatrix3Val<uint[]>(width, height, depth);
                if (new_sp != null)
                {
                    for (int x = 0; x < Math.Min(new_sp.size_x, width); x++)
                    {
                        for (int y = 0; y < Math.Min(new_sp.size_y, height); y++)
                        {
                            for (int z = 0; z < Math.Min(new_sp.size_z, depth); z++)
                            {
                                spca[x, y, z] = new_sp[x, y, z];
                            }
                        }
                    }
                }
            }

            carpet_autotile = spca;
            // Rebuilds used_tiles when the file had none: distinct tile values plus distinct
            // carpet layer values, each divided by 48, deduplicated and sorted. Tiles {0, 48, 100}
            // give {0, 1, 2}.
            if (used_tiles == null)
            {
                used_tiles = tiles.Distinct()
                    .Concat(carpet_autotile.Where(x => x != null).SelectMany(x => x).Distinct())
                    .Select(x => (int)(x / 48)).Distinct()
                    .OrderBy(x => x).ToArray();
            }

            TC.tocktick_console("CreateChunks");

            // Runs after events are loaded so that each event is filed into its chunk.
            CreateChunks();
            // max_id is stored from 108 on. Older files derive it from the largest event key,
            // because max_id is still -1 at this point.
            if (current_version_id >= 108)
            {
                max_id = br.ReadInt32();
            }
            else
            {
                refreshMax();
            }

            SparseMatrix2Val<uint> spaa = null;
            TC.tocktick_console("read_area_table");
            // Area table from version 112 on. A missing or resized table marks the map touched but
            // does not trigger a height rebuild.
            if (current_version_id >= 112)
            {
                spaa = BinaryExtensions.Read<SparseMatrix2Val<uint>>(br);
            }

            if (spaa == null || spaa.size_x != width || spaa.size_y != height)
            {
                SparseMatrix2Val<uint> new_sp = spaa;
                spaa = new SparseMatrix2Val<uint>(width, height);
                if (new_sp != null)
                {
                    for (int x = 0; x < Math.Min(new_sp.size_x, width); x++)
                    {
                        for (int y = 0; y < Math.Min(new_sp.size_y, height); y++)
                        {
                            spaa[x, y] = new_sp[x, y];
                        }
                    }
                }

                touched = true;
            }

            area_table = spaa;

            TC.tocktick_console("read_shadows");
            SparseMatrix3Val<uint> sl = null;
            // Shadows from version 114 on, with read errors swallowed and the same crop-or-pad
            // copy applied.
            if (current_version_id >= 114)
            {
                try
                {
                    sl = BinaryExtensions.Read<SparseMatrix3Val<uint>>(br);
                }
                catch
                {
                }
            }

            if (sl == null || sl.size_x != width || sl.size_y != height || sl.size_z != depth)
            {
                SparseMatrix3Val<uint> new_sp = sl;
                sl = new SparseMatrix3Val<uint>(width, height, depth);
                if (new_sp != null)
                {
                    for (int x = 0; x < Math.Min(new_sp.size_x, width); x++)
                    {
                        for (int y = 0; y < Math.Min(new_sp.size_y, height); y++)
                        {
                            for (int z = 0; z < Math.Min(new_sp.size_z, depth); z++)
                            {
                                sl[x, y, z] = new_sp[x, y, z];
                            }
                        }
                    }
                }
                touched = true;
            }

            shadows = sl;


            TC.tocktick_console("generateVisibilityTable");
            // This local hides the field of the same name, so the field is assigned only in the
            // else branch. generateVisibilityTable writes the field directly.
            Table visibility_ztable = null;
            if (current_version_id >= 119)
            {
                try
                {
                    visibility_ztable = BinaryExtensions.Read<Table>(br);
                }
                catch
                {
                }
            }

            if (visibility_ztable == null || visibility_ztable.sizex != width || visibility_ztable.sizey != height)
            {
                generateVisibilityTable();
                touched = true;
            }
            else
            {
                this.visibility_ztable = visibility_ztable;
            }

            TC.tocktick_console("preload_falloff_and_navmesh");
            // Files up to version 200 carry no falloff or navmesh, so both are computed here.
            // Newer files store them, and the loaded navmesh is linked back to this map through
            // set_map.
            if (current_version_id <= 200)
            {
                calc_area_falloff_tile();
                navmesh = new NavMesh();
                navmesh.setup(this, false);
            }
            else
            {
                area_falloff_tile = br.Read<SparseMatrix2Val<uint[]>>();
                navmesh = br.Read<NavMesh>();
                navmesh.set_map(this);

                if (eventTemplateIdsThatAreColliders == null)
                {
                    refreshEventTemplateCollidersList();
                }
            }

            TC.tock_console("preload_falloff_and_navmesh");
        }

        /// <summary>
        /// For every area cell, spreads a weight over a square of radius falloff_size (at least 1),
        /// clamped to [1, width-2] by [1, height-2]. The weight is (1 - distance / radius) * 1000,
        /// truncated, and a weight of 0 is skipped. Example: radius 4 at offset (2, 1) gives a
        /// distance of about 2.236 and a weight of 440, while the centre cell gets 1000.
        /// </summary>
        void calc_area_falloff_tile()
        {
            area_falloff_tile = new SparseMatrix2Val<uint[]>(width, height);
            
            foreach (var pair in area_table.with_indices)
            {
                AreaInfo ai = DataBase.areas[(int)pair.value];
                // The area id goes into the high 16 bits. Weights stay at or below 1000, so they
                // never reach those bits.
                uint factor = (uint)(ai.id << 16);
                int falloff_factor = Math.Max(1, ai.falloff_size);
                int minxbound = Math.Max(1, pair.x - falloff_factor);
                int maxxbound = Math.Min(width - 2, pair.x + falloff_factor);
                int minybound = Math.Max(1, pair.y - falloff_factor);
                int maxybound = Math.Min(height - 2, pair.y + falloff_factor);
                for (int x = minxbound; x <= maxxbound; x++)
                {
                    for (int y = minybound; y <= maxybound; y++)
                    {
                        int dx = x - pair.x;
                        int dy = y - pair.y;
                        double hypotenuse_unscaled_length = Math.Sqrt(dx * dx + dy * dy);
                        uint alpha = (uint)Math.Max(0.0, (1.0 - hypotenuse_unscaled_length / (double)falloff_factor) * 1000);

                        if (alpha != 0)
                        {
                            uint vl = factor + alpha;
                            uint[] l;
                            if (!area_falloff_tile.TryGetValue(x, y, out l))
                            {
                                l = new uint[1];
                                l[0] = vl;
                                area_falloff_tile[x, y] = l;
                            }
                            else
                            {

                                bool foundequal = false;
                                for (int iv = 0; iv < l.Length; iv++)
                                {
                                    // An entry for the same area already exists, so the larger
                                    // weight is kept. The id bits are equal, which means comparing
                                    // the packed values compares the weights. The array is changed
                                    // in place, so it need not be stored again.
                                    if (ai.id == (long)(l[iv] >> 16))
                                    {
                                        l[iv] = Math.Max(l[iv], vl);
                                        foundequal = true;
                                        break;
                                    }
                                }

                                if (!foundequal)
                                {
                                    // Array.Resize makes a new array, which is why it has to be
                                    // written back into the matrix.
                                    Array.Resize<uint>(ref l, l.Length + 1);
                                    l[l.Length - 1] = vl;
                                    area_falloff_tile[x, y] = l;
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only acts while max_id is unknown (negative). It then sets max_id to one past the
        /// largest event key, so keys {3, 7} give 8, or to 1 when there are no events.
        /// </summary>
        void refreshMax()
        {
            if (max_id < 0)
            {
                if (events.Count > 0)
                {
                    max_id = events.Keys.Max() + 1;
                }
                else
                {
                    max_id = 1;
                }
            }
        }

        /// <summary>
        /// Island_PoissonDiscRandom rules place nothing, so the tiles stay empty. Every other type
        /// runs generate_with_ants with 48 as the default tile.
        /// </summary>
        void populate_map(Customization basic_randomization, Customization[] customizations,
            uint default_tile)
        {
            if (basic_randomization.type != Customization.Type.Island_PoissonDiscRandom)
            {
                generate_with_ants(basic_randomization, customizations, 48);
            }
        }

        /// <summary>
        /// Reads the ponds, grass and forest values from IslandVariable customizations whose first
        /// parameter is 20, 11 or 10; a missing one counts as 0. The base rules give the generation
        /// pattern index, moisture and heatphile. The Generator returns a cell grid, and each
        /// interior cell becomes a tile column, carpets, vegetation and possibly an event.
        /// </summary>
        void generate_with_ants(Customization basic_randomization, Customization[] customizations,
            uint default_tile)
        {
            Random ak47 = new Random();
            Customization ponds = customizations.FirstOrDefault(x =>
                x.type == Customization.Type.IslandVariable && x.get_parameter(0) == 20);
            Customization grass = customizations.FirstOrDefault(x =>
                x.type == Customization.Type.IslandVariable && x.get_parameter(0) == 11);
            Customization forest = customizations.FirstOrDefault(x =>
                x.type == Customization.Type.IslandVariable && x.get_parameter(0) == 10);
            int grassFromCustomization = 0;
            int forestFromCustomization = 0;
            int pondsFromCustomization = 0;
            if (ponds != null) pondsFromCustomization = ponds.get_parameter(1);
            if (grass != null) grassFromCustomization = grass.get_parameter(1);
            if (forest != null) forestFromCustomization = forest.get_parameter(1);

            int gen_pattern = basic_randomization.get_parameter(0);
            int moisture = basic_randomization.get_parameter(1);
            int heatphile = basic_randomization.get_parameter(2);

            GenerationPattern generation = DataBase.generationPatterns[gen_pattern];

            // One row per pattern family: column 0 holds the family id and column 1 its count.
            int[,] genPatternIds = new int[generation.familyImpl.Count(), 2];

            automatic_operations = new SparseMatrix3Val<uint>(width, height, depth);
            for (int i = 0; i < generation.familyImpl.Count(); i++)
            {
                genPatternIds[i, 0] = generation.familyImpl[i].familyId;
                genPatternIds[i, 1] = generation.familyImpl[i].count;
            }

            Generator a = new Generator();
            var cell_grid = a.Generate(null, heatphile, moisture, genPatternIds, width, height, grassFromCustomization, forestFromCustomization, pondsFromCustomization, false);
            int heightRef = 3;


            // The outer two cells on each side are skipped, which also keeps the neighbour probes
            // in setEdge inside the grid.
            for (int x = 2; x < width - 2; x++)
            {
                for (int y = 2; y < height - 2; y++)
                {
                    // Only cells of height 3 or more are tested for wetness and edges, with 3
                    // passed as the reference height. setWet may also clear the cell's carpet ids.
                    if (cell_grid[x, y].hgt >= 3)
                    {
                        cell_grid[x, y].isWet = setWet(cell_grid, x, y, heightRef);
                        cell_grid[x, y].isEdge = setEdge(cell_grid, x, y);
                    }

                    // The ponds, grass and forest values are passed in the slots tileChoose names
                    // biome, moisture and temperature.
                    uint choosed_tile = tileChoose(cell_grid[x, y].tile, pondsFromCustomization,
                        grassFromCustomization, forestFromCustomization, cell_grid[x, y].hgt, ak47,
                        cell_grid[x, y].isEdge);
                    // Fills the column below hgt with the chosen tile. A height of -1 fills
                    // nothing.
                    for (int z = 0; z < cell_grid[x, y].hgt; z++)
                    {
                        if (cell_grid[x, y].tunnel)
                        {
                            // A tunnel column is solid up to its floor; above it stays open up to
                            // the top surface.
                            if (z <= cell_grid[x, y].heightMin)
                            {
                                tiles[x, y, z] = choosed_tile;
                            }
                        }
                        else
                        {
                            tiles[x, y, z] = choosed_tile;
                        }
                    }

                    if (cell_grid[x, y].tunnel)
                    {
                        automatic_operations[x, y, cell_grid[x, y].heightMin] = choosed_tile;
                        automatic_operations[x, y, cell_grid[x, y].hgt] = choosed_tile;
                    }

                    // Records the top height for every column, after the tunnel case has also
                    // recorded the tunnel floor.
                    automatic_operations[x, y, cell_grid[x, y].hgt] = choosed_tile;
                    land_height_map[x, y] = Math.Max(land_height_map[x, y], cell_grid[x, y].hgt);

                    // Dry cells of height 3 or more place each non-zero carpet id on that carpet
                    // tile's own layer. All other carpet ids on the cell are zeroed.
                    if (cell_grid[x, y].isWet == false)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            if (cell_grid[x, y].carpet_id[i] != 0 && cell_grid[x, y].hgt >= 3)
                            {
                                set_carpet_autotile(x, y, cell_grid[x, y].hgt,
                                    DataBase.tiles[(int)(cell_grid[x, y].carpet_id[i] / 48)].layer,
                                    cell_grid[x, y].carpet_id[i]);
                            }
                            else
                            {
                                cell_grid[x, y].carpet_id[i] = 0;
                            }
                        }
                    }

                    createVegetation(pondsFromCustomization, cell_grid, grassFromCustomization, forestFromCustomization, x,
                        y, ak47);
                    // createVegetation may have just set event_id, so this read also picks up
                    // vegetation placed in the same pass.
                    int ev_id = cell_grid[x, y].event_id < 0 ? 0 : cell_grid[x, y].event_id;
                    if (ev_id > 0)
                    {
                        EventTemplateVariant[] evars = DataBase.event_templates[ev_id].variants;
                        // The event stands at the column's land height. A variant_id of -1 draws a
                        // random variant in [0, variant count], where the top value is one past
                        // the last index, or 0 when the template has no variants.
                        add_event(
                            new EventImplementation()
                                {
                                    template_id = ev_id,
                                    x = x,
                                    y = y,
                                    z = land_height_map[x, y],
                                    variant_id = (cell_grid[x, y].variant_id == -1 ? ak47.Next(evars != null ? evars.Length + 1 : 1) : cell_grid[x, y].variant_id)
                                },
                            true);
                    }
                }
         }
        }

        /// <summary>
        /// Returns early when the cell already has an event, when both moisture and temperature are
        /// 0, or when the cell is empty or occupied. Cells below height 3 use drop set 2. Otherwise
        /// biome and tile pick one or more AntEventSets, whose pickDropEvent gets a fresh roll from
        /// 0 to 99.
        /// </summary>
        void createVegetation(int biome, Cell[,] grid, int moisture, int temperature, int x, int y, Random rdn)
        {
            if (grid[x, y].event_id != 0) return;
            if (moisture == 0 && temperature == 0) return;
            if (grid[x, y].hgt == -1 || grid[x, y].alreadyOccupied == true) return;
            AntEventSet AntDropEvent;
            if (grid[x, y].hgt < 3)
            {
                AntDropEvent = DataBase.antEventSets[2];
                AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                return;
            }

            if (biome == 1)
            {
                if (grid[x, y].tile == 1)
                {
                    if (grid[x, y].grassy > 0)
                    {
                        AntDropEvent = DataBase.antEventSets[1];
                        AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                    }

                    if (grid[x, y].isWet)
                    {
                        AntDropEvent = DataBase.antEventSets[4];
                        AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                    }

                    if (grid[x, y].isWet == false && grid[x, y].grassy == 0)
                    {
                        AntDropEvent = DataBase.antEventSets[5];
                        AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                        return;
                    }
                }
                else if (grid[x, y].tile == 2)
                {
                    // Inside this branch vegId is drawn once and reused by both band tables, while
                    // a separate draw decides whether either table applies at all.
                    int grassDensity = 40 /*percent*/;
                    int temperateTreesDensity = 15 /*percent*/;
                    int vegId = rdn.Next(100);
                    int[] temperateTreesId = new int[9] { 1, 4, 54, 25, 52, 53, 464, 198, 199 };
                    int[] grassPlantsId = new int[7] { 198, 199, 17, 31, 34, 36, 277 };
                    // Grassy cells whose carpet matches one of two layer ids get a tree 40% of the
                    // time. The bands are independent ifs, so the last matching band wins.
                    // Example: vegId 35 falls in 30 to 60 and picks temperateTreesId[3], which is
                    // 25.
                    if (grid[x, y].grassy > 0 && rdn.Next(100) < grassDensity)
                    {
                        if ((grid[x, y].carpet_id[DataBase.tiles[4].layer] == 192) ||
                            (grid[x, y].carpet_id[DataBase.tiles[9].layer] == 432))
                        {
                            if (vegId <= 10 && grid[x, y].isEdge == false) grid[x, y].event_id = temperateTreesId[0];
                            if (vegId > 10 && vegId <= 15 && grid[x, y].isEdge == false)
                                grid[x, y].event_id = temperateTreesId[1];
                            if (vegId > 15 && vegId <= 17 && grid[x, y].isEdge == false)
                                grid[x, y].event_id = temperateTreesId[6];
                            if (vegId > 17 && vegId <= 20)
                                grid[x, y].event_id = temperateTreesId[8];
                            if (vegId > 20 && vegId <= 25 && grid[x, y].isEdge == false)
                                grid[x, y].event_id = temperateTreesId[2];
                            if (vegId > 25 && vegId <= 30) grid[x, y].event_id = temperateTreesId[7];
                            if (vegId > 30 && vegId <= 60) grid[x, y].event_id = temperateTreesId[3];
                            if (vegId > 60 && vegId <= 80 && grid[x, y].isEdge == false)
                                grid[x, y].event_id = temperateTreesId[4];
                            if (vegId > 80 && vegId <= 100 && grid[x, y].isEdge == false)
                                grid[x, y].event_id = temperateTreesId[5];
                        }
                    }

                    // Non-grassy, non-edge cells get a grass plant 15% of the time. Example: vegId
                    // 20 falls only in the band from 15 to 45 and picks grassPlantsId[2], which is
                    // 17.
                    if (grid[x, y].grassy == 0 && rdn.Next(100) < temperateTreesDensity && grid[x, y].isEdge == false)
                    {
                        if (vegId <= 10) grid[x, y].event_id = grassPlantsId[0];
                        if (vegId > 10 && vegId <= 15) grid[x, y].event_id = grassPlantsId[1];
                        if (vegId > 15 && vegId <= 45) grid[x, y].event_id = grassPlantsId[2];
                        if (vegId > 45 && vegId <= 55)
                        {
                            grid[x, y].event_id = grassPlantsId[3];
                            grid[x, y].variant_id = 3;
                        }

                        if (vegId > 55 && vegId >= 65)
                        {
                            grid[x, y].event_id = grassPlantsId[4];
                            grid[x, y].variant_id = 2;
                        }

                        if (vegId > 65 && vegId <= 69)
                        {
                            grid[x, y].event_id = grassPlantsId[5];
                            if (rdn.Next(2) == 0) grid[x, y].variant_id = 2;
                            else grid[x, y].variant_id = 5;
                        }

                        if (vegId > 69)
                            grid[x, y].event_id = grassPlantsId[6];
                    }
                }
            }
            else if (biome == 2)
            {
                if (grid[x, y].tile == 1)
                {
                    if (grid[x, y].isWet)
                    {
                        AntDropEvent = DataBase.antEventSets[4];
                        AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                    }

                    AntDropEvent = DataBase.antEventSets[8];
                    AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                    return;
                }

                if (grid[x, y].tile == 2)
                {
                    AntDropEvent = DataBase.antEventSets[6];
                    AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                    AntDropEvent = DataBase.antEventSets[7];
                    AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                    return;
                }

                if (grid[x, y].tile == 3)
                {
                    AntDropEvent = DataBase.antEventSets[9];
                    AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
                    return;
                }
            }
            else if (biome == 3)
            {
                AntDropEvent = DataBase.antEventSets[10];
                AntDropEvent.pickDropEvent(rdn, grid, x, y, rdn.Next(100), moisture, temperature);
            }
        }

        /// <summary>
        /// True when any of the eight neighbours is lower than the cell. The caller must keep x and
        /// y at least one cell inside the grid.
        /// </summary>
        public static bool setEdge(Cell[,] grid, int x, int y)
        {
            if (grid[x + 1, y].hgt < grid[x, y].hgt) return true;
            if (grid[x + 1, y + 1].hgt < grid[x, y].hgt) return true;
            if (grid[x - 1, y].hgt < grid[x, y].hgt) return true;
            if (grid[x - 1, y + 1].hgt < grid[x, y].hgt) return true;
            if (grid[x, y + 1].hgt < grid[x, y].hgt) return true;
            if (grid[x, y - 1].hgt < grid[x, y].hgt) return true;
            if (grid[x - 1, y - 1].hgt < grid[x, y].hgt) return true;
            if (grid[x + 1, y - 1].hgt < grid[x, y].hgt) return true;
            return false;
        }

        /// <summary>
        /// Cells above height 3 are never wet. For i from 1 to 6 it probes two cells on each axis
        /// at distance i and four diagonal cells at offset i - 3, so the diagonals cover (x-2, y-2)
        /// through (x+3, y+3). The first probe lower than heightRef clears the cell's five carpet
        /// ids and returns true.
        /// </summary>
        public static bool setWet(Cell[,] grid, int x, int y, int heightRef)
        {
            if (grid[x, y].hgt > 3)
                return false;
            for (int i = 1; i <= 6; i++)
            {
                if (grid[x + i, y].hgt < heightRef)
                {
                    for (int j = 0; j < 5; j++) grid[x, y].carpet_id[j] = 0;
                    return true;
                }

                if (grid[x + i - 3, y + i - 3].hgt < heightRef)
                {
                    for (int j = 0; j < 5; j++) grid[x, y].carpet_id[j] = 0;
                    return true;
                }

                if (grid[x - i, y].hgt < heightRef)
                {
                    for (int j = 0; j < 5; j++) grid[x, y].carpet_id[j] = 0;
                    return true;
                }

                if (grid[x - i + 3, y + i - 3].hgt < heightRef)
                {
                    for (int j = 0; j < 5; j++) grid[x, y].carpet_id[j] = 0;
                    return true;
                }

                if (grid[x, y + i].hgt < heightRef)
                {
                    for (int j = 0; j < 5; j++) grid[x, y].carpet_id[j] = 0;
                    return true;
                }

                if (grid[x, y - i].hgt < heightRef)
                {
                    for (int j = 0; j < 5; j++) grid[x, y].carpet_id[j] = 0;
                    return true;
                }

                if (grid[x - i + 3, y - i + 3].hgt < heightRef)
                {
                    for (int j = 0; j < 5; j++) grid[x, y].carpet_id[j] = 0;
                    return true;
                }

                if (grid[x + i - 3, y - i + 3].hgt < heightRef)
                {
                    for (int j = 0; j < 5; j++) grid[x, y].carpet_id[j] = 0;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns a tile value (a multiple of 48), or 0 for an empty column. The result depends on
        /// the biome, the height, the generated tile class and the moisture and temperature values.
        /// Cells of height 2 or less get a fixed low tile per biome, and unknown biomes fall back
        /// to 48.
        /// </summary>
        uint tileChoose(int tile, int biome, int moisture, int temperature, int hgt, Random rdn, bool isEdge)
        {
            // This draw is always consumed, even when the result is unused or redrawn, so removing
            // it would shift every later random value.
            int choose = rdn.Next(0, 3);
            if (hgt == -1) return 0;
            if (biome == 1)
            {
                if (hgt <= 2)
                {
                    return 48;
                }

                if (moisture != 0 && temperature != 0)
                {
                    if (tile == 1)
                    {
                        if (moisture == 100) return 48;
                        // Wetter settings widen the draw range, so the special tile becomes rarer.
                        // Moisture 50 gives 15 extra values, and choose lands on 0 with a chance
                        // of 1 in 18.
                        int moisPerc = moisture * 30 / 100;
                        choose = rdn.Next(0, 3 + moisPerc);
                        int seed = rdn.Next(0, 2);
                        if (choose == 0)
                            return (uint)((15 + seed) * 48);
                        return 48;
                    }

                    if (tile == 2)
                    {
                        if (temperature > 30 && moisture < 30) return 48 * 104;
                        if (temperature < 10) return 48 * 11;
                        return 48 * 26;
                    }

                    if (tile == 3)
                        return 48 * 105;
                }

                if (tile == 1) return 48;
                if (tile == 2) return 48 * 11;
                if (tile == 3) return 48 * 105;
                return 48;
            }
            else if (biome == 2)
            {
                if (hgt <= 2)
                {
                    return 48 * 47;
                }

                if (tile == 1)
                {
                    if (moisture < 100 && moisture > 0 && isEdge == false && height > 3)
                    {
                        int seed = rdn.Next(moisture);
                        if (seed == 0) return 48 * 48;
                    }

                    if (temperature <= 0)
                        return 48 * 47;
                    if (temperature > 0)
                        return 48 * 113;
                }
                else if (tile == 2)
                {
                    if (moisture > 70)
                        return 48 * 51;
                    if (temperature <= -10)
                        return 48 * 118;
                    return 48 * 51;
                }
                else if (tile == 3)
                {
                    return 48 * 117;
                }
                else
                    return 48;
            }
            else if (biome == 3)
            {
                if (hgt <= 2)
                {
                    return 48 * 28;
                }

                if (tile == 1)
                {
                    if (isEdge == true && hgt > 3) return 48 * 116;
                    return 48 * 28;
                }
                else if (tile == 2)
                {
                    if (temperature <= 0)
                        return 48 * 35;
                    return 48 * 31;
                }
                else if (tile == 3)
                {
                    if (isEdge == true && hgt > 3) return 48 * 116;
                    // With moisture 10 the seed runs from 0 to 9, and seeds 6 to 9 (a 4 in 10
                    // chance) give 28 * 48.
                    if (moisture > 5)
                    {
                        int seed = rdn.Next(moisture);
                        if (seed > 5)
                            return 48 * 28;

                        return 48 * 116;
                    }
                    return 48 * 116;
                }
                else if (tile == 4)
                {
                    return 48 * 98;
                }
                else if (tile == 5)
                {
                    return 48 * 33;
                }
                else if (tile == 6)
                {
                    if (height > 4)
                        return 48 * 103;
                    return 48 * 151;
                }
            }

            return 48;
        }

        /// <summary>
        /// Writes one prefab column into point. The source coordinates wrap with a positive modulo,
        /// so -1 on a width of 5 becomes 4. uint.MaxValue entries leave the destination untouched,
        /// and z is offset by dest_z and clamped to the top layer. The prefab's base cell extends
        /// downward through empty cells when it is solid, or clears the column above it when it is
        /// empty. Events are placed afterwards.
        /// </summary>
        private void place_prefab(Prefab prefab, Point point, int dest_z, int source_x, int source_y)
        {
            int source_size_x = prefab.tiles.size_x;
            int source_size_y = prefab.tiles.size_y;

            int offset_z = dest_z;
            Vector2 delta = Vector2.Zero;
            bool first = true;

            var destmap = this;


            {
                for (int z = 0; z < prefab.subtable_max_z; z++)
                {
                    uint nv = prefab.tiles[
                        (source_x % source_size_x + source_size_x) %
                        source_size_x,
                        (source_y % source_size_y + source_size_y) %
                        source_size_y,
                        z];
                    if (nv != uint.MaxValue)
                    {
                        int water_z = Math.Min(z + offset_z, depth - 1);
                        tiles[point.X, point.Y, water_z] = nv;
                        // This runs at z == 0, before the higher prefab layers are written, so any
                        // column clearing happens first and does not erase them.
                        if (z == 0 && first == true)
                        {
                            if (nv != 0)
                            {
                                while (water_z > 0)
                                {
                                    water_z--;
                                    if (tiles[point.X, point.Y, water_z] == 0)
                                    {
                                        tiles[point.X, point.Y, water_z] = nv;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                for (ushort zz = (ushort)(tiles.size_z - 1); zz > water_z; zz--)
                                {
                                    tiles[point.X, point.Y, zz] = nv;
                                }
                            }
                        }
                    }
                }

                if (point.X >= 0 && point.X < destmap.width &&
                    point.Y >= 0 && point.Y < destmap.height)
                {
                    Prefab.EventImplementationA sourceevtis =
                        prefab.events[source_x % source_size_x, source_y % source_size_y];
                    if (sourceevtis == null)
                    {
                        sourceevtis = new Prefab.EventImplementationA();
                    }

                    // True when every event entry sits at a zero offset inside its cell; only then
                    // do the new events replace existing ones of matching priority.
                    bool data_negative = sourceevtis.All(x => x.dx == 0 && x.dy == 0);
                    foreach (var tuple in sourceevtis)
                    {
                        int template_id = tuple.template_id;

                        var cell_events = events.Values.Where(eve => eve.x == point.X && eve.y == point.Y).ToList();
                        // Template 0 acts as an eraser. It removes this cell's events at the base
                        // height, at -1, or at the entry's own height.
                        if (template_id == 0)
                        {
                            var height_events = cell_events.Where(eve => eve.z == offset_z || eve.z == -1 || eve.z == offset_z + tuple.z)
                                .ToList();
                            if (height_events.Count > 0)
                            {
                                foreach (var eve in height_events)
                                {
                                    destmap.remove_event(eve.id);
                                }
                            }

                            continue;
                        }

                        int deltax = point.X;
                        int deltay = point.Y;
                        // delta is zero here, so the offset is the entry's own. An offset above
                        // 0.5 moves the event to the next cell and subtracts 1, so dx 0.7 becomes
                        // x + 1 with dx -0.3.
                        float xx = delta.X + tuple.dx;
                        float yy = delta.Y + tuple.dy;
                        if (xx > 0.5f)
                        {
                            xx -= 1;
                            deltax += 1;
                        }

                        if (yy > 0.5f)
                        {
                            yy -= 1;
                            deltay += 1;
                        }

                        EventImplementation eventimp = new EventImplementation()
                        {
                            template_id = template_id,
                            id = -1,
                            x = deltax,
                            dx = xx,
                            y = deltay,
                            dy = yy,
                            z = (offset_z + tuple.z),
                        };

                        if (delta.Length() == 0 && data_negative)
                        {
                            var height_events = cell_events.Where(eve => eve.z == eventimp.z || eve.z == -1).ToList();
                            if (height_events.Count > 0)
                            {
                                foreach (var eve in height_events.ToArray())
                                {
                                    if (DataBase.event_templates[eventimp.template_id].pages.Length == 0 ||
                                        DataBase.event_templates[eve.template_id].pages[0].priority_type ==
                                        DataBase.event_templates[eventimp.template_id].pages[0].priority_type)
                                    {
                                        destmap.remove_event(eve.id);
                                    }
                                }
                            }
                        }

                        // The id of -1 is replaced, because add_event assigns the next free id.
                        add_event(eventimp, true);
                    }
                }
            }
        }

        float area(float[] p1, float[] p2, float[] p3)
        {
            return Math.Abs((p1[0] - p3[0]) * (p2[1] - p3[1]) - (p2[0] - p3[0]) * (p1[1] - p3[1])) / 2;
        }

        /// <summary>
        /// The 2D cross product of (p1 - p3) and (p2 - p3): positive on one side of the line
        /// through p2 and p3, negative on the other and zero on it. area returns its absolute value
        /// halved.
        /// </summary>
        float sign(float[] p1, float[] p2, float[] p3)
        {
            return (p1[0] - p3[0]) * (p2[1] - p3[1]) - (p2[0] - p3[0]) * (p1[1] - p3[1]);
        }

        /// <summary>
        /// A point is inside when all three edge tests fall on the same side. A zero result counts
        /// as non-negative, so the test accepts points on an edge only if the other two results are
        /// also non-negative.
        /// </summary>
        bool PointInTriangle(float[] pt, float[][] v)
        {
            float d1 = 0, d2 = 0, d3 = 0;
            d1 = sign(pt, v[0], v[1]);
            d2 = sign(pt, v[1], v[2]);
            d3 = sign(pt, v[2], v[0]);

            bool neg1 = d1 < 0;
            bool neg2 = d2 < 0;
            bool neg3 = d3 < 0;

            return neg1 == neg2 && neg2 == neg3;
        }


        /// <summary>
        /// Empties the outer two rows and columns on every layer. It assumes at least two cells
        /// along x and y.
        /// </summary>
        internal void clear_limit_tiles()
        {
            for (int z = 0; z < tiles.size_z; z++)
            {
                for (int x = 0; x < tiles.size_x; x++)
                {
                    tiles[x, 0, z] = 0;
                    tiles[x, 1, z] = 0;
                    tiles[x, tiles.size_y - 1, z] = 0;
                    tiles[x, tiles.size_y - 2, z] = 0;
                }

                for (int y = 0; y < tiles.size_y; y++)
                {
                    tiles[0, y, z] = 0;
                    tiles[1, y, z] = 0;
                    tiles[tiles.size_x - 1, y, z] = 0;
                    tiles[tiles.size_x - 2, y, z] = 0;
                }
            }
        }


        /// <summary>
        /// Must run after bulk tile changes, because calc_land_height reads only the cached surface
        /// arrays.
        /// </summary>
        public void recalc_heighmap()
        {
            for (int x = 0; x < tiles.size_x; x++)
            {
                for (int y = 0; y < tiles.size_y; y++)
                {
                    calc_height(x, y);
                }
            }
        }

        /// <summary>
        /// Rounds the chunk count up, so a width of 100 with a Chunk.size of 32 gives 4 chunks. The
        /// grid is rebuilt from scratch, and every event is filed by its integer cell divided by
        /// Chunk.size, using the same id formula as get_chunk_id.
        /// </summary>
        void CreateChunks()
        {
            int chunk_x = (width + Chunk.size - 1) / Chunk.size;
            int chunk_y = (height + Chunk.size - 1) / Chunk.size;
            chunks = new SparseMatrix2Bin<Chunk>(chunk_x, chunk_y);
            for (int x = 0; x < chunk_x; x++)
            {
                for (int y = 0; y < chunk_y; y++)
                {
                    int id = x + y * chunk_x;
                    chunks[x, y] = new Chunk(x, y, id);
                }
            }

            foreach (var evi in events.Values)
            {
                Chunk c = chunks[evi.x / Chunk.size, evi.y / Chunk.size];
                c.events.Add(evi.id);
                evi.assigned_chunk = c.id;
            }
        }

        /// <summary>
        /// Does nothing before chunks exist. Otherwise it moves the event from the chunk recorded
        /// in assigned_chunk, looked up by id, to the chunk its current cell falls in.
        /// </summary>
        public void assign_to_chunk(int event_id)
        {
            if (chunks == null)
            {
                return;
            }
            EventImplementation evi = this.events[event_id];
            Chunk c;
            if (evi.assigned_chunk >= 0
                && chunks._cells.TryGetValue(evi.assigned_chunk, out c))
            {
                c.events.Remove(evi.id);
            }
            var c2 = chunks[evi.x / Chunk.size, evi.y / Chunk.size];
            if (c2 != null)
            {
                c2.events.Add(evi.id);
                evi.assigned_chunk = c2.id;
            }
        }

        /// <summary>
        /// An unknown event id is ignored. A negative new_chunk_id only detaches the event from its
        /// recorded chunk, and an id missing from the grid leaves it detached.
        /// </summary>
        public void assign_to_chunk(int event_id, int new_chunk_id)
        {
            EventImplementation evi = null;
            if (!this.events.TryGetValue(event_id, out evi))
                return;

            Chunk c;
            if (evi.assigned_chunk >= 0 && chunks._cells.TryGetValue(evi.assigned_chunk, out c))
            {
                c.events.Remove(event_id);
            }

            if (new_chunk_id < 0)
            {
                return;
            }

            Chunk c2;
            if (chunks._cells.TryGetValue(new_chunk_id, out c2) && c2 != null)
            {
                c2.events.Add(evi.id);
                evi.assigned_chunk = c2.id;
            }
        }

        /// <summary>
        /// Returns the chunk id of the position, or -1 outside the map. Only positions inside the
        /// map reassign the event.
        /// </summary>
        public int assign_to_chunk(int event_id, float x, float y)
        {
            int chunkid = get_chunk_id(x, y);
            if (chunkid >= 0)
            {
                assign_to_chunk(event_id, chunkid);
            }

            return chunkid;
        }

        public bool valid(float x, float y)
        {
            return x >= 0 && x < width && y >= 0 && y < height;
        }

        /// <summary>
        /// Example with a Chunk.size of 32 and 4 chunks along x: (70.5, 10) gives chunk column 2
        /// and row 0, so the id is 2.
        /// </summary>
        public int get_chunk_id(float x, float y)
        {
            if (!valid(x, y))
            {
                return -1;
            }

            int chunk_x = (int)(x / Chunk.size);
            int chunk_y = (int)(y / Chunk.size);
            return chunk_x + chunks.size_x * chunk_y;
        }
        
        /// <summary>
        /// Unlike get_chunk_id there is no bounds check. The int cast truncates toward zero, so x =
        /// -5 also gives column 0.
        /// </summary>
        public void get_virtual_chunk_location(float x, float y, out int chunk_x, out int chunk_y)
        {
            chunk_x = (int)(x / Chunk.size);
            chunk_y = (int)(y / Chunk.size);
        }

        /// <summary>
        /// Drops the map's large data and disposes the WaterMap. Any later tile, event or height
        /// call on this map will then hit null fields.
        /// </summary>
        public void dispose()
        {
            tiles = null;

            wall_autotile = null;
            carpet_autotile = null;
            border_autotile = null;

            land_height_map = null;

            if (events != null)
                events.Clear();
            events = null;


            chunks = null;
            used_tiles = null;
            event_changes = null;
            if (watermap != null)
                watermap.dispose();
            watermap = null;
        }

        /// <summary>
        /// Stamps the current database and svn versions, which also updates the static
        /// current_version_id, and writes sections in the order binary_read expects. Derived data
        /// such as used_tiles, wavepoints for the outside map, the visibility table, area falloff
        /// and the navmesh is regenerated right before being written.
        /// </summary>
        public void binary_write(System.IO.BinaryWriter bw)
        {
            database_version_id = DataBase.system.version_id;
            svn_version_id = ApplicationSettings.svn_version;
            current_version_id = database_version_id;
            bw.Write(database_version_id);
            bw.Write(svn_version_id);
            bw.Write(id);
            bw.Write(note);
            bw.Write((IBinarizable)tiles);
            bw.Write((IBinarizable)wall_autotile);

            bw.Write(land_height_map);

            if (database_version_id >= 108)
            {
                int lhmwidth = new_land_height_map.GetLength(0);
                int lhmheight = new_land_height_map.GetLength(1);
                bw.Write(lhmwidth);
                bw.Write(lhmheight);

                for (int lhmx = 0; lhmx < lhmwidth; lhmx++)
                {
                    for (int lhmy = 0; lhmy < lhmheight; lhmy++)
                    {
                        bw.Write(new_land_height_map[lhmx, lhmy]);
                    }
                }
            }

            // Negative event ids would be dropped by binary_read, so saving stops with an
            // exception. The header and tile sections have already been written to the stream at
            // that point.
            if (events.Any(x => x.Value.id < 0))
            {
                throw new Exception("Errore, tentativo di copiare dati mappa corrotti");
            }

            bw.Write(events);

            try
            {
                used_tiles = tiles.Distinct()
                    .Concat(carpet_autotile.Where(x => x != null).SelectMany(x => x).Distinct())
                    .Select(x => (int)(x / 48)).Distinct()
                    .OrderBy(x => x).ToArray();
            }
            catch
            {
                // If collecting tile ids fails, a single zero entry is written so that the section
                // keeps its shape.
                used_tiles = new int[1];
            }

            bw.Write(used_tiles);
            bw.Write((IBinarizable)border_autotile);
            if (outside || id < 100)
            {
                bw.Write(watermap.water_subd_height_map);
                bw.Write(watermap.water_autotile_map);
                bw.Write(watermap.watercells);
                if (current_version_id > 200)
                {
                    if (outside)
                    {
                        watermap.generate_wavepoints(this);
                    }
                    watermap.write_generated_wavepoints(bw);
                }
            }

            if (current_version_id >= 96)
            {
                bw.Write(this.doors);
            }
            if (current_version_id >= 98)
            {
                bw.Write((IBinarizable)carpet_autotile);
            }
            if (current_version_id >= 108)
            {
                bw.Write(max_id);
            }
            if (current_version_id >= 112)
            {
                bw.Write(area_table);
            }
            if (current_version_id >= 114)
            {
                bw.Write(shadows);
            }
            if (current_version_id >= 119)
            {
                generateVisibilityTable();
                bw.Write(visibility_ztable);
            }
            if (current_version_id >= 201)
            {
                calc_area_falloff_tile();
                bw.Write(area_falloff_tile);
                navmesh = new NavMesh();
                navmesh.setup(this, true);
                bw.Write(navmesh);
            }
        }


        /// <summary>
        /// Scans the column from the top down. The first solid z sets land_height_map, and below it
        /// every solid cell with an empty cell above is inserted at the front, which keeps the
        /// array ascending. Example with solid z 0, 1, 4 and 5: the top is 5, z 1 qualifies and z 0
        /// and z 4 do not, giving [1, 5]. The outside map also updates the water height for the
        /// column.
        /// </summary>
        public void calc_height(int x, int y)
        {
            new_land_height_map[x, y] = null;
            land_height_map[x, y] = 0;
            List<int> new_land_height_valuesl = new List<int>();
            bool top_found = false;
            int z = 0;
            for (z = depth - 1; z >= 0; z--)
            {
                if (!top_found)
                {
                    if (tiles[x, y, z] != 0)
                    {
                        land_height_map[x, y] = z;
                        new_land_height_valuesl.Add(z);
                        top_found = true;
                        continue;
                    }
                }
                else
                {
                    if (tiles[x, y, z + 1] == 0)
                    {
                        if (tiles[x, y, z] != 0)
                        {
                            new_land_height_valuesl.Insert(0, z);
                        }
                    }
                }
            }

            if (new_land_height_valuesl.Count > 0)
            {
                new_land_height_map[x, y] = new_land_height_valuesl.ToArray();
            }

            if (outside)
            {
                int g = calc_land_height(x, y, WaterSettings.water_z);
                watermap.calc_height(x, y, g);
            }
        }


        /// <summary>
        /// With auto_assign_id, the event takes max_id, which is then incremented. Otherwise a
        /// negative id requests that id's positive value: a free one is used and max_id is raised
        /// past it when it is already known, so -12 with max_id 10 gives id 12 and max_id 13. A
        /// taken one falls back to automatic assignment. Every addition is queued in event_changes.
        /// </summary>
        public void add_event(EventImplementation eventimp, bool auto_assign_id = true)
        {
            if (!auto_assign_id)
            {
                if (eventimp.id < 0)
                {
                    if (events.ContainsKey(-eventimp.id))
                    {
                        auto_assign_id = true;
                    }
                    else
                    {
                        eventimp.id = -eventimp.id;
                        if (max_id > 0 && eventimp.id >= max_id)
                        {
                            max_id = eventimp.id + 1;
                        }
                    }
                }
            }

            if (auto_assign_id)
            {
                refreshMax();
                eventimp.id = max_id;
                max_id++;
            }

            events.Add(eventimp.id, eventimp);

            event_changes.Enqueue(eventimp.id);
        }

        /// <summary>
        /// Removals are queued as negative ids. Ids of zero or below are not queued, because a
        /// negated value could not be told apart from an addition.
        /// </summary>
        public void remove_event(int id)
        {
            events.Remove(id);
            if (id > 0)
            {
                event_changes.Enqueue(-id);
            }
        }


        /// <summary>
        /// A swimmer at or below water level stays at the water height. Higher up, the land height
        /// is used but never below the water.
        /// </summary>
        public int calc_height_swimming(int x, int y, int z)
        {
            if (z <= WaterSettings.water_z) return WaterSettings.water_z;
            int tmp = calc_land_height(x, y, z);
            return Math.Max(tmp, WaterSettings.water_z);
        }


        public int calc_land_height_for_watertiles(int x, int y)
        {
            return calc_land_height(x, y, WaterSettings.water_z);
        }

        /// <summary>
        /// Returns the surface a body at z stands on. If the cell above is empty or z is the top
        /// layer, it returns z when that cell is solid, or else the highest surface at or below z,
        /// or 0 when there is none. If the cell above is solid, it returns the first surface at or
        /// above z. Example [1, 5] with solid 0, 1, 4, 5: z 3 gives 5, and z 2 gives 1.
        /// </summary>
        public int calc_land_height(int x, int y, int z)
        {
            try
            {
                if (new_land_height_map[x, y] == null)
                {
                    return 0;
                }
            }
            catch
            {
                MyDebug.WriteLine("Requested a coohordinate that is outside the bounds of the map.", MyDebug.LogFlags.General);
                MyDebug.Break();
            }

            // Heights above the top layer are clamped, so z + 1 below is only read when it is
            // still a valid layer.
            if (z > depth - 1) z = depth - 1;
            if (z >= depth - 1 || tiles[x, y, z + 1] == 0)
            {
                if (tiles[x, y, z] != 0)
                {
                    return z;
                }
                else
                {
                    int[] values = new_land_height_map[x, y];
                    int index = values.Length - 1;
                    while (index > 0 && values[index] > z)
                    {
                        index--;
                    }

                    if (values[index] > z && tiles[x, y, z] == 0)
                    {
                        return 0;
                    }

                    return values[index];
                }
            }
            else
            {
                int[] values = new_land_height_map[x, y];
                int index = 0;
                int end = values.Length - 1;
                while (index < end && values[index] < z)
                {
                    index++;
                }


                return values[index];
            }
        }

        /// <summary>
        /// Removes every carpet layer of the cell at once.
        /// </summary>
        public void clear_carpet(int x, int y, int z)
        {
            carpet_autotile[x, y, z] = null;
        }

        public bool is_counter(int x, int y, int z)
        {
            return DataBase.tiles[(int)(tiles[x, y, z] / 48)].counter;
        }

        public bool is_fence(int x, int y, int z)
        {
            return DataBase.tiles[(int)(tiles[x, y, z] / 48)].fence;
        }

        /// <summary>
        /// Places collider events by integer cell into a new matrix. When two colliders share a
        /// cell, the one enumerated last wins.
        /// </summary>
        public SparseMatrix3Bin<EventImplementation> create_eventimp_matrix()
        {
            SparseMatrix3Bin<EventImplementation> result = new SparseMatrix3Bin<EventImplementation>(width, height, depth);

            if (eventTemplateIdsThatAreColliders == null)
            {
                refreshEventTemplateCollidersList();
            }
            if (events != null)
                foreach (EventImplementation i in events.Values)
                {
                    if (eventTemplateIdsThatAreColliders.Contains(i.template_id))
                    {
                        result[i.x, i.y, i.z] = i;
                    }
                }
            return result;
        }


        /// <summary>
        /// Clears is_ai_collider on every template and rebuilds the set. A named template counts as
        /// a collider when its last unconditional page is not through, has SameAsCharacters
        /// priority and is not a creature.
        /// </summary>
        public static void refreshEventTemplateCollidersList()
        {
            eventTemplateIdsThatAreColliders = new HashSet<int>();
            foreach (var event_template in DataBase.event_templates)
            {
                if (event_template == null)
                {
                    continue;
                }
                event_template.is_ai_collider = false;
                if (string.IsNullOrWhiteSpace(event_template.name))
                {
                    continue;
                }
                var lastpage = event_template.pages.LastOrDefault(x => x.conditions == null || x.conditions.Length == 0);
                if (lastpage == null)
                {
                    continue;
                }
       
                if (lastpage.through != true
                    && lastpage.priority_type == EventTemplate.Page.PriorityType.SameAsCharacters
                    && lastpage.creature != true )
                {
                    event_template.is_ai_collider = true;
                    eventTemplateIdsThatAreColliders.Add(event_template.id);
                }
            }
        }

        /// <summary>
        /// Shared by all maps and by wall, carpet and border lookups, and keyed only by the
        /// bitmask. This works because CalcAutotile depends on the mask alone: nsides equals the
        /// number of side bits 0 to 3 that are set.
        /// </summary>
        static Dictionary<int, uint> autotile_table = new Dictionary<int, uint>();

        public uint autotile_id(int x, int y, int z, uint tileinfo_id)
        {
            int nsides = 0;
            int b = GetAutotileBits(x, y, z, tileinfo_id, out nsides);
            uint subtile_id = 0;
            if (autotile_table.TryGetValue(b, out subtile_id))
            {
                return subtile_id;
            }

            subtile_id = CalcAutotile(nsides, b, subtile_id);

            autotile_table[b] = subtile_id;
            return subtile_id;
        }

        public uint carpet_autotile_id(int x, int y, int z, uint tileinfo_id)
        {
            int nsides = 0;
            int b = GetCarpetAutotileBits(x, y, z, tileinfo_id, out nsides);
            uint subtile_id = 0;
            if (autotile_table.TryGetValue(b, out subtile_id))
            {
                return subtile_id;
            }

            subtile_id = CalcAutotile(nsides, b, subtile_id);

            autotile_table[b] = subtile_id;
            return subtile_id;
        }

        /// <summary>
        /// Returns 0 without using the cache on the top layer, or when both the cell above and the
        /// cell above-south are filled and the fence flag of the cell above matches this cell's.
        /// The neighbour reads have no edge checks, so x and y must be at least one cell inside the
        /// map.
        /// </summary>
        public uint border_autotile_id(int x, int y, int z)
        {
            int nsides = 0;
            if (z + 1 >= depth || (tiles[x, y + 1, z + 1] != 0 && tiles[x, y, z + 1] != 0 &&
                                   is_fence(x, y, z + 1) == is_fence(x, y, z)))
                return 0;
            int b = GetBorderAutotileBits(x, y, z, out nsides);
            uint subtile_id = 0;
            if (autotile_table.TryGetValue(b, out subtile_id))
            {
                return subtile_id;
            }

            subtile_id = CalcAutotile(nsides, b, subtile_id);

            autotile_table[b] = subtile_id;
            return subtile_id;
        }

        /// <summary>
        /// Maps the mask to a subtile: 46 with no matching side, 0 to 15 with all four sides, 16 to
        /// 31 with three, 32 to 41 with two and 42 to 45 with one. Missing corners add 1, 2, 4 or
        /// 8. Example: all sides and corners matching except up-right (bit 5) gives 2, and a
        /// missing left side with bit 6 clear gives 16 + 2 = 18.
        /// </summary>
        private uint CalcAutotile(int nsides, int b, uint subtile_id)
        {
            switch (nsides)
            {
                case 0:
                    return 46;
                case 4:
                    if (!IsBitSet(b, 4))
                        subtile_id += 1;
                    if (!IsBitSet(b, 5))
                        subtile_id += 2;
                    if (!IsBitSet(b, 6))
                        subtile_id += 4;
                    if (!IsBitSet(b, 7))
                        subtile_id += 8;

                    break;
                case 3:
                    if (!IsBitSet(b, 0))
                    {
                        subtile_id += 16;
                        if (!IsBitSet(b, 5))
                            subtile_id += 1;
                        if (!IsBitSet(b, 6))
                            subtile_id += 2;
                    }
                    else if (!IsBitSet(b, 1))
                    {
                        subtile_id += 20;
                        if (!IsBitSet(b, 6))
                            subtile_id += 1;
                        if (!IsBitSet(b, 7))
                            subtile_id += 2;
                    }
                    else if (!IsBitSet(b, 2))
                    {
                        subtile_id += 24;
                        if (!IsBitSet(b, 7))
                            subtile_id += 1;
                        if (!IsBitSet(b, 4))
                            subtile_id += 2;
                    }
                    else
                    {
                        subtile_id += 28;
                        if (!IsBitSet(b, 4))
                            subtile_id += 1;
                        if (!IsBitSet(b, 5))
                            subtile_id += 2;
                    }

                    break;

                // Opposite pairs give 32 or 33. Adjacent pairs give 34, 36, 38 or 40, plus 1 when
                // the corner between them does not match.
                case 2:
                    if (IsBitSet(b, 1) && IsBitSet(b, 3))
                        subtile_id = 32;
                    else if (IsBitSet(b, 0) && IsBitSet(b, 2))
                        subtile_id = 33;
                    else if (IsBitSet(b, 2) && IsBitSet(b, 3))
                    {
                        subtile_id = 34;
                        if (!IsBitSet(b, 6))
                            subtile_id += 1;
                    }
                    else if (IsBitSet(b, 3) && IsBitSet(b, 0))
                    {
                        subtile_id = 36;
                        if (!IsBitSet(b, 7))
                            subtile_id += 1;
                    }
                    else if (IsBitSet(b, 0) && IsBitSet(b, 1))
                    {
                        subtile_id = 38;
                        if (!IsBitSet(b, 4))
                            subtile_id += 1;
                    }
                    else
                    {
                        subtile_id = 40;
                        if (!IsBitSet(b, 5))
                            subtile_id += 1;
                    }

                    break;
                default:
                    if (IsBitSet(b, 3))
                        subtile_id = 42;
                    else if (IsBitSet(b, 2))
                        subtile_id = 43;
                    else if (IsBitSet(b, 1))
                        subtile_id = 44;
                    else
                        subtile_id = 45;

                    break;
            }

            return subtile_id;
        }

        static bool IsBitSet(int b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }

        static int SetBit(int b, int pos)
        {
            return b | (1 << pos);
        }

        /// <summary>
        /// Bits 0 to 3 mark matching left, up, right and down neighbours, and bits 4 to 7 mark
        /// matching corners; cells beyond the map edge count as matching. Neighbours are compared
        /// by tile index (value / 48) through can_mix. Corners are skipped and 0 is returned when
        /// no side matches.
        /// </summary>
        public int GetAutotileBits(int x, int y, int z, uint tileinfo_id, out int nsides)
        {
            int ret = 0;
            nsides = 0;

            //left
            if (x == 0 || can_mix(tileinfo_id, tiles[x - 1, y, z] / 48))
            {
                ret = SetBit(ret, 0);
                nsides++;
            }

            //up
            if (y == 0 || can_mix(tileinfo_id, tiles[x, y - 1, z] / 48))
            {
                ret = SetBit(ret, 1);
                nsides++;
            }

            //right
            if (x == tiles.size_x - 1 || can_mix(tileinfo_id, tiles[x + 1, y, z] / 48))
            {
                ret = SetBit(ret, 2);
                nsides++;
            }

            //down
            if (y == tiles.size_y - 1 || can_mix(tileinfo_id, tiles[x, y + 1, z] / 48))
            {
                ret = SetBit(ret, 3);
                nsides++;
            }

            if (nsides == 0)
                return 0;

            // upleft
            if (x == 0 || y == 0 || can_mix(tileinfo_id, tiles[x - 1, y - 1, z] / 48))
            {
                ret = SetBit(ret, 4);
            }

            //up-right
            if (x == tiles.size_x - 1 || y == 0 || can_mix(tileinfo_id, tiles[x + 1, y - 1, z] / 48))
            {
                ret = SetBit(ret, 5);
            }

            //down-right
            if (x == tiles.size_x - 1 || y == tiles.size_y - 1 || can_mix(tileinfo_id, tiles[x + 1, y + 1, z] / 48))
            {
                ret = SetBit(ret, 6);
            }

            //down-left

            if (x == 0 || y == tiles.size_y - 1 || can_mix(tileinfo_id, tiles[x - 1, y + 1, z] / 48))
            {
                ret = SetBit(ret, 7);
            }

            return ret;
        }

        /// <summary>
        /// Same layout as GetAutotileBits, but compares the neighbour's carpet on the layer of
        /// tileinfo_id. An absent carpet reads as 0.
        /// </summary>
        public int GetCarpetAutotileBits(int x, int y, int z, uint tileinfo_id, out int nsides)
        {
            int ret = 0;
            nsides = 0;
            int layer = DataBase.tiles[(int)tileinfo_id].layer;
            //left
            if (x == 0 || can_mix(tileinfo_id, get_carpet_autotile(x - 1, y, z, layer) / 48))
            {
                ret = SetBit(ret, 0);
                nsides++;
            }

            //up
            if (y == 0 || can_mix(tileinfo_id, get_carpet_autotile(x, y - 1, z, layer) / 48))
            {
                ret = SetBit(ret, 1);
                nsides++;
            }

            //right
            if (x == carpet_autotile.size_x - 1 || can_mix(tileinfo_id, get_carpet_autotile(x + 1, y, z, layer) / 48))
            {
                ret = SetBit(ret, 2);
                nsides++;
            }

            //down
            if (y == carpet_autotile.size_y - 1 || can_mix(tileinfo_id, get_carpet_autotile(x, y + 1, z, layer) / 48))
            {
                ret = SetBit(ret, 3);
                nsides++;
            }

            if (nsides == 0)
                return 0;

            // upleft
            if (x == 0 || y == 0 || can_mix(tileinfo_id, get_carpet_autotile(x - 1, y - 1, z, layer) / 48))
            {
                ret = SetBit(ret, 4);
            }

            //up-right
            if (x == carpet_autotile.size_x - 1 || y == 0 ||
                can_mix(tileinfo_id, get_carpet_autotile(x + 1, y - 1, z, layer) / 48))
            {
                ret = SetBit(ret, 5);
            }

            //down-right
            if (x == carpet_autotile.size_x - 1 || y == carpet_autotile.size_y - 1 ||
                can_mix(tileinfo_id, get_carpet_autotile(x + 1, y + 1, z, layer) / 48))
            {
                ret = SetBit(ret, 6);
            }

            //down-left

            if (x == 0 || y == carpet_autotile.size_y - 1 ||
                can_mix(tileinfo_id, get_carpet_autotile(x - 1, y + 1, z, layer) / 48))
            {
                ret = SetBit(ret, 7);
            }

            return ret;
        }

        /// <summary>
        /// Layers are 1-based. A missing array, or one shorter than the layer, reads as 0, and
        /// layer 0 reads index 0. Example: for an array of length 2, layer 2 returns array[1] and
        /// layer 3 returns 0.
        /// </summary>
        public uint get_carpet_autotile(int x, int y, int z, int layer)
        {
            uint[] array = carpet_autotile[x, y, z];
            if (array == null)
            {
                return 0;
            }

            if (array.Length < layer)
            {
                return 0;
            }

            return array[Math.Max(layer - 1, 0)];
        }

        /// <summary>
        /// Grows the cell's array to at least layer entries and stores it back, because
        /// Array.Resize makes a new array. layer must be 1 or more. Example: [a] with layer 3
        /// becomes [a, 0, new_tile].
        /// </summary>
        public void set_carpet_autotile(int x, int y, int z, int layer, uint new_tile)
        {
            uint[] array = carpet_autotile[x, y, z];
            if (array == null)
            {
                array = new uint[layer];
            }
            else if (array.Length < layer)
            {
                Array.Resize<uint>(ref array, layer);
            }

            array[layer - 1] = new_tile;
            carpet_autotile[x, y, z] = array;
        }

        /// <summary>
        /// Only the first tile's autotile_mix list is consulted, so A mixing with B does not imply
        /// B mixes with A.
        /// </summary>
        bool can_mix(uint tileinfo_id, uint other_id)
        {
            if (other_id == tileinfo_id)
                return true;
            uint[] set = DataBase.tiles[(int)tileinfo_id].autotile_mix;
            if (set == null)
                return false;
            if (!set.Contains(other_id))
                return false;
            return true;
        }

        /// <summary>
        /// Same bit layout as GetAutotileBits. A neighbour matches when it is non-empty and not a
        /// fence, and there is no edge handling.
        /// </summary>
        public int GetBorderAutotileBits(int x, int y, int z, out int nsides)
        {
            int ret = 0;
            nsides = 0;
            if (can_mix_border(tiles[x - 1, y, z]))
            {
                ret = SetBit(ret, 0);
                nsides++;
            }

            if (can_mix_border(tiles[x, y - 1, z]))
            {
                ret = SetBit(ret, 1);
                nsides++;
            }

            if (can_mix_border(tiles[x + 1, y, z]))
            {
                ret = SetBit(ret, 2);
                nsides++;
            }

            if (can_mix_border(tiles[x, y + 1, z]))
            {
                ret = SetBit(ret, 3);
                nsides++;
            }


            if (nsides == 0)
                return 0;

            if (can_mix_border(tiles[x - 1, y - 1, z]))
            {
                ret = SetBit(ret, 4);
            }

            if (can_mix_border(tiles[x + 1, y - 1, z]))
            {
                ret = SetBit(ret, 5);
            }

            if (can_mix_border(tiles[x + 1, y + 1, z]))
            {
                ret = SetBit(ret, 6);
            }

            if (can_mix_border(tiles[x - 1, y + 1, z]))
            {
                ret = SetBit(ret, 7);
            }


            return ret;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private bool can_mix_border(uint sx)
        {
            return sx != 0 && !DataBase.tiles[(int)(sx / 48)].fence;
        }

        public bool valid(int x, int y, int z)
        {
            return x >= 0 && x < width
                          && y >= 0 && y < height
                          && z >= 0 && z < depth;
        }


        /// <summary>
        /// Probes seven directions at distances 1 to count: (+i, +i), (0, +i), (+i, -i), (0, -i),
        /// (-i, -i), (-i, 0) and (-i, +i). It returns true at the first in-map cell whose land
        /// height is 3 or less and whose local water level at water_z exceeds 1. It requires a
        /// WaterMap.
        /// </summary>
        public bool find_water(int x, int y, int count)
        {
            for (int i = 1; i <= count; i++)
            {
                if (valid(x + i, y + i, depth - 1))
                {
                    if (calc_land_height(x + i, y + i, depth - 1) <= 3
                          && watermap.locallevel_get(x + i, y + i, WaterSettings.water_z, WaterSettings.water_z) > 1)
                    {
                        return true;
                    }
                }

                if (valid(x, y + i, depth - 1))
                {
                    if (calc_land_height(x, y + i, depth - 1) <= 3
                          && watermap.locallevel_get(x, y + i, WaterSettings.water_z, WaterSettings.water_z) > 1)
                    {
                        return true;
                    }
                }

                if (valid(x + i, y - i, depth - 1))
                {
                    if (calc_land_height(x + i, y - i, depth - 1) <= 3
                          && watermap.locallevel_get(x + i, y - i, WaterSettings.water_z, WaterSettings.water_z) > 1)
                    {
                        return true;
                    }
                }

                if (valid(x, y - i, depth - 1))
                {
                    if (calc_land_height(x, y - i, depth - 1) <= 3
                          && watermap.locallevel_get(x, y - i, WaterSettings.water_z, WaterSettings.water_z) > 1)
                    {
                        return true;
                    }
                }

                if (valid(x - i, y - i, depth - 1))
                {
                    if (calc_land_height(x - i, y - i, depth - 1) <= 3
                          && watermap.locallevel_get(x - i, y - i, WaterSettings.water_z, WaterSettings.water_z) > 1)
                    {
                        return true;
                    }
                }

                if (valid(x - i, y, depth - 1))
                {
                    if (calc_land_height(x - i, y, depth - 1) <= 3
                          && watermap.locallevel_get(x - i, y, WaterSettings.water_z, WaterSettings.water_z) > 1)
                    {
                        return true;
                    }
                }

                if (valid(x - i, y + i, depth - 1))
                {
                    if (calc_land_height(x - i, y + i, depth - 1) <= 3
                          && watermap.locallevel_get(x - i, y + i, WaterSettings.water_z, WaterSettings.water_z) > 1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
