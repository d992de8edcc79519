/*
 * Models one island: its bounds, the levels it has enabled, bookmarks, doors, generation
 * customizations and locked tiles, plus a cache of the maps loaded for it. Serialization is split
 * in two. The Island record carries header fields, and from version 140 on the per-island
 * collections travel in a separate LocalContents record that the local_contents property builds
 * and applies. setup_map serves maps from loaded_maps, creating or loading them on a miss, and
 * drops door records whose events no longer exist. Static helpers convert between z heights,
 * levels and map ids, and create_locked_zone rebuilds lockedTiles from the interior maps. The
 * extension methods detect edits by comparing checksums taken before and after.
 */
using PELRILOR.Base;
using static PELRILOR.Base.MyDebug;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;


namespace PELRILOR.Rpg
{

    public static class _IListItemExt
    {
        /// <summary>
        /// Takes a snapshot only when no checksum is stored, so repeated calls keep the earliest
        /// state until EndEdititng replaces it. Items that are not IBinarizable get a null
        /// checksum.
        /// </summary>
        public static void StartEditing(this IListItem item)
        {
            if (item.checksum == null)
            {
                item.checksum = (item as IBinarizable)?.GetChecksum();
            }
        }

        /// <summary>
        /// Sets touched when the binary checksum differs from the snapshot, then stores the new
        /// checksum so the next edit is compared against this state. touched is never cleared here.
        /// </summary>
        public static void EndEdititng(this IListItem item)
        {
            if (item == null)
                return;
            string new_checksum = (item as IBinarizable)?.GetChecksum();
            if (item.checksum != new_checksum)
            {
                item.touched = true;
                item.checksum = new_checksum;
            }
        }

        /// <summary>
        /// Builds display text with inline codes: \C[n]…\RC colours the name only when list_color
        /// &gt; 0, and \I[n] adds an icon. For example, list_id 3, colour 2 and name "Rock" in
        /// NumberColor mode give "3: \C[2]Rock\RC".
        /// </summary>
        public static string ToStringEx(this IListItem item, ListDisplayMode mode = ListDisplayMode.ColorName, int icon_index = 0)
        {
            switch (mode)
            {
                case ListDisplayMode.NumberColor:
                    return $"{item.list_id}: {(item.list_color > 0 ? $"\\C[{item.list_color}]{item.list_name}\\RC" : item.list_name)}";
                case ListDisplayMode.Number_IconColorName:
                    return $"{item.list_id}: {(icon_index > 0 ? $"\\I[{icon_index}] " : "")}{(item.list_color > 0 ? $"\\C[{item.list_color}]{item.list_name}\\RC" : item.list_name)}";
                case ListDisplayMode.IconColoredName:
                    return $"{(icon_index > 0 ? $"\\I[{icon_index}] " : "")}{(item.list_color > 0 ? $"\\C[{item.list_color}]{item.list_name}\\RC" : item.list_name)}";
                case ListDisplayMode.IconName:
                    // Unlike the other icon modes, this one emits an icon for any non-zero index,
                    // negative ones included.
                    return $"{(icon_index != 0 ? $"\\I[{icon_index}] " : "")}{item.list_name}";
                case ListDisplayMode.Name:
                    return item.list_name;

                default:
                    // Covers ColorName and any mode not listed above.
                    return $"{(item.list_color > 0 ? $"\\C[{item.list_color}]{item.list_name}\\RC" : item.list_name)}";
            }
        }
    }


    [Serializable]
    public class Island : IBinarizable, IListItem, ICloneable
    {
        public bool isabstract;
        /// <summary>
        /// Includes the map border. load_map_from_file and setup_map subtract
        /// GraphicSettings.map_border from each side to get the playable size.
        /// </summary>
        public Rectangle bounds = new Rectangle(0, 0, 128, 128);
        public int id;
        public string editor_name = "New_Island";
        /// <summary>
        /// Read and written only when the version is 195 or later.
        /// </summary>
        [BinarizedFrom(150)]
        public int island_set = 0;

        /// <summary>
        /// Cache filled by setup_map and emptied by unload_map and clear_cache.
        /// </summary>
        [NonSerialized]
        public List<Map> loaded_maps;

        /// <summary>
        /// An empty array is stored as null by both LocalContents.binary_read and binary_write.
        /// </summary>
        public Customization[] customizations;

        public HashSet<int> enabled_levels = new HashSet<int>();

        public List<Bookmark> bookmarks = new List<Bookmark>();

        public List<TransferInfo> all_doors = new List<TransferInfo>();

        [BinarizedFrom(146)]
        public LocString localized_name = new LocString(string.Empty);

        /// <summary>
        /// Flat indices of the form column + row * width + z * width * height, as produced by
        /// create_locked_zone.
        /// </summary>
        [BinarizedFrom(164)]
        public HashSet<int> lockedTiles = new HashSet<int>();

        /// <summary>
        /// Uses the same two customization types that setup_map checks when it decides to generate
        /// map 10 instead of loading it.
        /// </summary>
        public bool RandomGenerated
        {
            get
            {
                return customizations != null && customizations.Any(x => x != null &&
                    (x.type == Customization.Type.Island_PoissonDiscRandom ||
                    x.type == Customization.Type.Island_GenerationPattern));
            }
        }


        #region DataEditor Communication
        /// <summary>
        /// The per-island collections in their own binary record, prefixed by the writer's version
        /// id. From version 140 on, Island.binary_write no longer includes them.
        /// </summary>
        public class LocalContents : IBinarizable
        {
            public int version_id;
            public HashSet<int> enabled_levels;
            public List<Bookmark> bookmarks;
            public List<TransferInfo> all_doors;
            public Customization[] customizations;
            public HashSet<int> lockedTiles;
            public LocString localized_name;

            public void binary_read(BinaryReader br)
            {
                version_id = br.ReadInt32();
                int[] elevs = br.ReadArrayOf<int>(true);
                if (elevs == null) elevs = new int[0];
                enabled_levels = new HashSet<int>(elevs);
                // The value 10 is always present after reading, even when the stored array is null
                // or empty.
                if (!enabled_levels.Contains(10)) enabled_levels.Add(10);
                Bookmark[] bms = br.ReadArrayOfBin<Bookmark>();
                if (bms == null) bms = new Bookmark[0];
                bookmarks = bms.ToList();

                // Set before reading the door array so that door deserialization uses the current
                // system version.
                DoorInfo.reading_version_id = DataBase.system.version_id;

                all_doors = br.ReadArrayOfBin<TransferInfo>().ToList();

                // Customizations and the name are gated on SystemRpg.reading_version_id, but the
                // locked tiles below are gated on this record's own version_id.
                if (SystemRpg.reading_version_id < 146)
                    return;

                // Any exception while reading customizations or the name is swallowed, leaving
                // those fields null.
                try
                {
                    customizations = br.ReadArrayOfBin<Customization>();
                    if (customizations != null && customizations.Length == 0)
                    {
                        // Normalizes an empty array to null, matching the null checks in the
                        // local_contents setter and in setup_map.
                        customizations = null;
                    }
                    localized_name = new LocString(br.ReadString());
                }
                catch
                {

                }
                if (version_id < 164)
                    return;

                elevs = br.ReadArrayOf<int>(true);
                elevs = elevs ?? new int[0];
                lockedTiles = new HashSet<int>(elevs);
            }

            /// <summary>
            /// Field order mirrors binary_read. Every gate uses DataBase.system.version_id, which
            /// is also the value written at the front, so a reader sees a consistent version.
            /// </summary>
            public void binary_write(BinaryWriter bw)
            {
                bw.Write(DataBase.system.version_id);
                bw.Write(enabled_levels.ToArray());
                bw.Write(bookmarks);

                bw.Write(all_doors);


                if (DataBase.system.version_id < 146)
                    return;
                bw.Write(customizations);
                bw.Write(localized_name.key);
                if (DataBase.system.version_id < 164)
                    return;
                // A null set is passed on as a null array through the null-conditional call.
                bw.Write(lockedTiles?.ToArray());
            }
        }

        /// <summary>
        /// The returned object holds references to this island's own collections, not copies, and
        /// its version_id stays 0. binary_write does not use that field.
        /// </summary>
        public LocalContents local_contents
        {
            get
            {
                return new LocalContents()
                {
                    enabled_levels = enabled_levels,
                    bookmarks = bookmarks,
                    all_doors = all_doors,
                    customizations = customizations,
                    localized_name = localized_name,
                    lockedTiles = this.lockedTiles
                };
            }
            // Customizations and the name are replaced only when non-null, and null locked tiles
            // become an empty set. Every incoming bookmark is re-pointed at this island's id.
            set
            {
                if (value.enabled_levels.Count >= enabled_levels.Count)
                {
                    enabled_levels = value.enabled_levels;
                }
                else
                {
                    // When the incoming set has fewer levels, the island is marked touched and
                    // MyDebug.Break is called. The assignment below replaces the set in either
                    // case.
                    touched = true;
                    Break();
                }

                enabled_levels = value.enabled_levels;

                bookmarks = value.bookmarks;
                foreach (Bookmark mark in bookmarks) mark.island_id = id;

                all_doors = value.all_doors;

                if (value.customizations != null)
                    customizations = value.customizations;
                if (value.localized_name != null)
                {
                    localized_name = value.localized_name;
                    // Simplify's result is ORed in, so it can set touched but never clear it.
                    touched |= localized_name.Simplify(this, id, null);
                }

                lockedTiles = value.lockedTiles ?? new HashSet<int>();
            }
        }
        #endregion

        public Island()
        {
            editor_name = "New_Island";
            enabled_levels = new HashSet<int>();
            bookmarks = new List<Bookmark>();
            all_doors = new List<TransferInfo>();
            localized_name = new LocString(string.Empty);
            lockedTiles = new HashSet<int>();
            loaded_maps = new List<Map>();
            // The id is the highest existing island key plus one. Keys {0, 3} give 4, an empty
            // dictionary gives -1 + 1 = 0, and a missing world or island table gives 0.
            id = (DataBase.world?.islands?.Keys?.DefaultIfEmpty(-1).Max() + 1) ?? 0;
        }

        public Island(int id, string name, Rectangle bounds)
        {
            // Collections other than loaded_maps keep their field initializers, so they start
            // empty.
            this.id = id;
            this.bounds = bounds;
            editor_name = name;
            loaded_maps = new List<Map>();
        }
        #region serialization

        /// <summary>
        /// Inverse of level_to_map_id: map id 103 gives level 3.
        /// </summary>
        public static int map_id_to_level(int map_id)
        {
            return map_id - 100;
        }

        /// <summary>
        /// Reads the header fields. Before version 140 the collections are inline here. From 140 to
        /// 145 only the customizations are inline. From 146 on, none are inline, since
        /// LocalContents carries them.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            editor_name = br.ReadString();
            list_color = br.ReadInt32();
            bounds = new Rectangle(br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
            loaded_maps = new List<Map>();


            isabstract = br.ReadBoolean();
            if (SystemRpg.reading_version_id < 140)
            {
                int[] elev = br.ReadArrayOf<int>(true);
                if (elev == null) elev = new int[0];
                enabled_levels = new HashSet<int>(elev);
                // Same rule as in LocalContents: value 10 is always added.
                if (!enabled_levels.Contains(10)) enabled_levels.Add(10);
                Bookmark[] marks = br.ReadArrayOfBin<Bookmark>();
                if (marks == null) marks = new Bookmark[0];
                bookmarks = marks.ToList();

                customizations = br.ReadArrayOfBin<Customization>();

                DoorInfo.reading_version_id = DataBase.system.version_id;

                all_doors = br.ReadArrayOfBin<TransferInfo>().ToList();
            }
            else if (SystemRpg.reading_version_id < 146)
            {
                customizations = br.ReadArrayOfBin<Customization>();
            }
            // island_set exists only in version 195 and later.
            if (SystemRpg.reading_version_id >= 195)
            {
                island_set = br.ReadInt32();
            }
        }



        /// <summary>
        /// Matches search_pattern against lowercased text, so a pattern with uppercase letters
        /// never matches. Null entries, list_id 0 and entries with a null name are always kept.
        /// </summary>
        public static IEnumerable<IListItem> filter_by_string(IEnumerable<IListItem> elements, string search_pattern)
        {
            return elements.Where(x => x == null || x.list_id == 0 ||
                        x.list_name == null || x.list_name.ToLowerInvariant().Contains(search_pattern) ||
                        (x as Island).localized_name == null || (x as Island).localized_name.localization.ToLowerInvariant().Contains(search_pattern)
                    );
        }
        #endregion



        /// <summary>
        /// Must stay in step with binary_read. Before version 96 doors are not written, and from
        /// 140 on the collections are left to LocalContents.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(editor_name);
            bw.Write(list_color);
            bw.Write(bounds.X);
            bw.Write(bounds.Y);
            bw.Write(bounds.Width);
            bw.Write(bounds.Height);
            bw.Write(isabstract);
            if (DataBase.system.version_id < 140)
            {
                bw.Write(enabled_levels.ToArray());
                bw.Write(bookmarks);
                // Also rewrites the field itself, turning an empty array into null.
                if (customizations != null && customizations.Length == 0)
                {
                    customizations = null;
                }

                bw.Write(customizations);

                if (DataBase.system.version_id < 96)
                    return;

                bw.Write(all_doors);
            }
            else
            {
                if (DataBase.system.version_id < 146)
                {
                    if (customizations != null && customizations.Length == 0)
                    {
                        customizations = null;
                    }
                    bw.Write(customizations);
                }
                if (DataBase.system.version_id < 195)
                    return;
                bw.Write(island_set);
            }

        }

        #region IListItem
        /// <summary>
        /// Stored in the binary header and used as the colour code in ToString.
        /// </summary>
        public int list_color { get; set; }

        /// <summary>
        /// list_id and id are the same value.
        /// </summary>
        public int list_id { get => id; set => id = value; }

        /// <summary>
        /// touched and checksum are maintained by StartEditing and EndEdititng.
        /// </summary>
        public bool touched { get; set; }
        public string checksum { get; set; }

        #endregion


        /// <summary>
        /// Gets data corresponding to Map object.
        /// Initializes a Map if there's no Map in cache.
        /// </summary>
        /// <param name="map_id"></param>
        /// <returns></returns>
        public Map setup_map(int map_id, bool force_new = false)
        {
            Map map = null;
            // force_new bypasses the cache both ways: it neither looks up nor adds, so the caller
            // gets a detached map.
            if (!force_new)
            {
                map = loaded_maps.FirstOrDefault(isl => isl.id == map_id);
            }
            if (map == null)
            {
                Customization c = null;
                if (customizations != null)
                    c = customizations.FirstOrDefault(x => x.type == Customization.Type.Island_PoissonDiscRandom ||
                         x.type == Customization.Type.Island_GenerationPattern);
                // Map 10 is generated when a generation customization exists. Its size is the
                // bounds minus map_border on each side.
                if (map_id == 10 && c != null)
                {
                    map = new Map(c, customizations, bounds.Width - 2 * GraphicSettings.map_border, bounds.Height - 2 * GraphicSettings.map_border);
                }
                else
                {
                    map = load_map_from_file(map_id);
                }
                if (!force_new)
                {
                    loaded_maps.Add(map);
                }
            }
            // Iterates a copy, because removing from map.doors while enumerating it would throw. A
            // door whose event is gone is removed from the map and from all_doors, matched by
            // master map id and event id.
            if (map.doors != null)
            {
                var doors = map.doors.ToArray();
                for (int d = 0; d < doors.Length; d++)
                {
                    var door = doors[d];
                    if (!map.events.ContainsKey(door.event_id))
                    {
                        map.doors.Remove(door);
                        var item = all_doors.FirstOrDefault(tr => tr.Master.map_id == map.id && tr.Master.event_id == door.event_id);
                        if (item != null)
                            all_doors.Remove(item);
                    }
                }
            }

            // Second pass over a copy of all_doors: drops this map's door records whose event is
            // missing or whose template id no longer matches.
            foreach (var tr in all_doors.ToArray())
            {
                if (tr.Master.map_id == map_id)
                {
                    EventImplementation e;
                    if (!map.events.TryGetValue(tr.Master.event_id, out e) || e.template_id != tr.Master.template_id)
                    {
                        all_doors.Remove(tr);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Removes the map from the cache without calling dispose, unlike clear_cache.
        /// </summary>
        public void unload_map(Map map)
        {
            loaded_maps.Remove(map);
        }

        /// <summary>
        /// returns valid data, even if the file does not exist.
        /// </summary>
        /// <param name="map_id"></param>
        /// <returns></returns>
        private Map load_map_from_file(int map_id)
        {
            Map map;
            // Inflate with negative values shrinks a local copy by map_border on every side. The
            // interior size is published through Map.reading_island_width and height before
            // DataBase.load_map reads the map.
            Rectangle bounds = this.bounds;
            bounds.Inflate(-GraphicSettings.map_border, -GraphicSettings.map_border);
            Map.reading_island_width = bounds.Width;
            Map.reading_island_height = bounds.Height;

            map = DataBase.load_map(id, map_id);
            if (map == null)
            {
                // If nothing was loaded, a new map is built. Levels other than 10 get twice the
                // interior resolution and depth 6, matching the factor of 2 in
                // exterior_to_interior. Map 10 gets the interior size and map_max_depth.
                if (map_id != 10)
                {
                    int safe_depth = 6;
                    map = new Map(bounds.Width * 2, bounds.Height * 2, safe_depth, map_id); ;
                }
                else
                {
                    int max_depth = GraphicSettings.map_max_depth;
                    map = new Map(bounds.Width, bounds.Height, max_depth, map_id);
                }
            }

            return map;
        }

        public void enable_level(int level)
        {
            // Flags bookmarks_changed only when the level is new.
            if (!enabled_levels.Contains(level))
            {
                enabled_levels.Add(level);
                DataBase.world.bookmarks_changed = true;
            }
        }

        public string list_name { get => editor_name; set => editor_name = value; }

        public void clear_cache()
        {
            // A null cache is treated as empty.
            if (loaded_maps == null)
                return;
            foreach (Map map in loaded_maps)
            {
                map.dispose();
            }
            loaded_maps.Clear();
        }

        public override string ToString()
        {
            // Always emits the colour code, even for colour 0, unlike ToStringEx.
            return $"\\C[{list_color}]{editor_name}\\RC";
        }

        #region z/map_id
        /// <summary>
        /// Three z units per level, counted from std_water_z. With W = std_water_z, z = W + 7 gives
        /// level 2 and map id 102. Integer division truncates toward zero, so W - 2 through W + 2
        /// all give level 0.
        /// </summary>
        public static int z_to_map_id(int z)
        {
            return level_to_map_id(ext_z_to_level(z));
        }

        public static int ext_z_to_level(int z)
        {
            return (z - WaterSettings.std_water_z) / 3;
        }

        public static int level_to_map_id(int level)
        {
            return 100 + level;
        }

        /// <summary>
        /// Returns the half-open z band [z0, z0 + 3). Map id 102 gives z0 = W + 6.
        /// </summary>
        public static int[] map_id_to_zbounds(int id)
        {
            int z0 = (id - 100) * 3 + WaterSettings.std_water_z;
            return new int[] { z0, z0 + 3 };
        }

        public static int[] extz_to_zbounds(int extz)
        {
            // Snaps extz down to the band start relative to the water level. For example, W + 7
            // gives W + 6.
            int z0 = (extz - WaterSettings.std_water_z) / 3 * 3 + WaterSettings.std_water_z;
            return new int[] { z0, z0 + 3 };
        }

        /// <summary>
        /// Interior coordinates are twice the exterior ones plus half a tile: x = 3 gives 6.5.
        /// </summary>
        public static float[] exterior_to_interior(float x, float y, int z)
        {
            float b = 0.5f;

            return new float[] { x * 2f + b, y * 2f + b, 0 };
        }

        /// <summary>
        /// Inverse of exterior_to_interior: 6.5 gives back 3. z becomes the lower bound of the
        /// map's band.
        /// </summary>
        public static float[] interior_to_exterior(int map_id, float x, float y, int z)
        {
            int z0 = map_id_to_zbounds(map_id)[0];
            float b = 0.5f;
            return new float[] { (x - b) / 2f, (y - b) / 2f, z0 };
        }
        #endregion

        public object Clone()
        {
            // Bookmarks, customizations and doors are deep-copied with BinaryClone. localized_name
            // is shared.
            Island new_island = new Island(id, editor_name, bounds);
            new_island.list_color = list_color;
            new_island.loaded_maps = new List<Map>();
            new_island.isabstract = isabstract;
            new_island.enabled_levels = new HashSet<int>(enabled_levels);
            new_island.bookmarks = new List<Bookmark>();
            foreach (var bm in bookmarks)
            {
                new_island.bookmarks.Add(bm.BinaryClone());
            }
            if (customizations != null)
            {
                List<Customization> cs = new List<Customization>();
                foreach (var c in customizations)
                {
                    cs.Add(c.BinaryClone());
                }
                new_island.customizations = cs.ToArray();
            }
            // Set before cloning doors, the same as before reading them.
            DoorInfo.reading_version_id = DataBase.system.version_id;
            if (all_doors != null)
            {
                new_island.all_doors = new List<TransferInfo>();
                foreach (var c in all_doors)
                {
                    new_island.all_doors.Add(c.BinaryClone());
                }
            }
            new_island.localized_name = localized_name;

            new_island.island_set = island_set;
            return new_island;
        }

        /// <summary>
        /// Rebuilds lockedTiles level by level, in ascending map id order. Map 10 and maps flagged
        /// outside are skipped, and anything they held is dropped. An enabled level with no
        /// supplied map keeps its previously locked indices. A supplied map locks each exterior
        /// column whose 2x2 interior cells include a tile with non-empty layer 0 and empty layer 1,
        /// across all three z of its band.
        /// </summary>
        internal void create_locked_zone(Map external, List<Map> maps)
        {
            lockedTiles = lockedTiles ?? new HashSet<int>();
            var locks = lockedTiles.ToArray();
            locks.SortQuick();
            int low = 0;

            int iw = external.width;
            int ih = external.height;
            HashSet<int> Result = new HashSet<int>();
            foreach (var map_id in enabled_levels.OrderBy(x => x).ToArray())
            {
                Map map = maps.FirstOrDefault(x => x.id == map_id);
                if (map?.outside == true)
                    continue;

                if (map_id == 10)
                    continue;
                touched = true;
                var bounds = map_id_to_zbounds(map_id);
                // Index range of this level's band. For example, a 10x10 grid and band [W + 6, W +
                // 9) give 100 * (W + 6) up to 100 * (W + 9).
                int low_index = bounds[0] * iw * ih;
                int high_index = bounds[1] * iw * ih;

                int li = -1;
                int hi = -1;
                // locks is sorted and levels rise, so each scan resumes at low, where the previous
                // one stopped. li becomes the first index at or above low_index and hi the first
                // at or above high_index, with hi defaulting to the array length.
                if (locks.Length != 0)
                    for (int s = low; s < locks.Length; s++)
                    {
                        if (li < 0)
                        {
                            if (locks[s] >= low_index)
                                li = s;
                        }
                        else if (hi < 0 && locks[s] >= high_index)
                        {
                            hi = s;
                            break;
                        }
                    }
                if (hi < 0)
                    hi = locks.Length;

                low = hi;

                if (map == null)
                {
                    if (locks.Length != 0 && li >= 0)
                        for (int i = li; i < low; i++)
                        {
                            Result.Add(locks[i]);
                        }
                    continue;
                }

                low = hi;

                int x = 0;
                int y = 0;

                for (int j = 0; j < ih; j++)
                {
                    for (int k = 0; k < iw; k++)
                    {
                        bool exposed = false;
                        for (int a = 0; a < 2; a++)
                            for (int b = 0; b < 2; b++)
                            {
                                // Exterior column (k, j) covers interior cells (2k + a, 2j + b).
                                // tiles is indexed [x, y, layer], and only layer 1 is tested for
                                // emptiness.
                                x = k * 2 + a;
                                y = j * 2 + b;
                                if (map.tiles[x, y, 0] == 0)
                                    continue;

                                for (int z = 1; z < 2; z++)
                                {
                                    if (map.tiles[x, y, z] == 0)
                                    {
                                        exposed = true;
                                        break;
                                    }
                                }

                                if (exposed)
                                    break;
                            }
                        if (!exposed)
                            continue;
                        for (int i = bounds[0]; i < bounds[1]; i++)
                        {
                            // Same flat index layout as lockedTiles, k + j * iw + i * iw * ih,
                            // repeated for each z in the band.
                            Result.Add(k + j * iw + i * iw * ih);
                        }
                    }
                }


            }
            // Replaces the previous set entirely.
            lockedTiles = Result ?? new HashSet<int>();
        }
    }



}
