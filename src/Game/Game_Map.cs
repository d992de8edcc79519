/*
 * Loads, sets up and stores the runtime state of one map. setup_for_gameplay and setup_for_edit
 * both load a map, replay saved or synchronised tile changes, work out locked tiles and then build
 * the view, events and scrolling. check_chunk_change runs from the caller with a position; it
 * recomputes how many chunks are visible, swaps chunks when the current chunk or the visible count
 * changes, and on map 10 follows virtual chunks and island changes. store writes the player's
 * changes (tiles, carpets, shadows, event data, added events, loot, special areas) back into
 * GameLogic.island.maps_data. Many setup steps depend on map, width, height and water being set up
 * earlier in the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base.Performance;
using Microsoft.Xna.Framework.Audio;
using Color = PELRILOR.Base.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Point = Microsoft.Xna.Framework.Point;
using Game = Microsoft.Xna.Framework.Game;
using Microsoft.Xna.Framework.Input;
using Matrix = Microsoft.Xna.Framework.Matrix;
using System.IO;

namespace PELRILOR.Game
{
    public partial class Game_Map : IBinarizable
    {
        /// <summary>
        /// Excluded from dumps by DontDump. This field is replaced by the saved loot dictionary
        /// when saved data exists and by an empty one otherwise.
        /// </summary>
        [DontDump]
        public SDictionary<int, Game_Loot> loot = new SDictionary<int, Game_Loot>();
        [DontDump]
        public SDictionary<int, Game_EventData> gameEventData = new SDictionary<int, Game_EventData>();
        public String parallax_name = "";
        public Game_Interpreter[] interpreters;
        [DontDump]
        public Game_WaterMap water;
        [DontDump]
        public List<int> eventsThatChangedChunk = new List<int>();
        [DontDump]
        internal List<PELRILOR.Rpg.EventImplementation> player_added_events = new List<PELRILOR.Rpg.EventImplementation>();
        public Queue<int> loot_changes = new Queue<int>();
        private Queue<int> events_to_refresh = new Queue<int>();
        private Queue<int> events_to_change_update_type = new Queue<int>();
        public List<int> spriteset_extra_sprites_to_update_queue = new List<int>();
        public Queue<int> spriteset_event_changes = new Queue<int>();
        [DontDump]
        public List<Game_Event> updatable_events = new List<Game_Event>();
        [DontDump]
        public List<Game_Event> stepping_events = new List<Game_Event>();
        /// <summary>
        /// Holds flattened tile indices x + y*width + z*height*width. The set is replaced, not
        /// cleared, by every setup path and by editorsetup_refresh_tile_changes when it has locks.
        /// </summary>
        [DontDump]
        private HashSet<int> LockedTiles = new HashSet<int>();
        [DontDump]
        public Dictionary<int, Game_ParticleGenerator> particle_generators = new Dictionary<int, Game_ParticleGenerator>();
        public Queue<int> particle_changes = new Queue<int>();
        public Queue<Tuple<Point3, float>> damage_grid_changes = new Queue<Tuple<Point3, float>>();
        public Queue<int> events_that_changed_update_type = new Queue<int>();
        private Queue<int> loot_to_remove = new Queue<int>();
        private BatchTileOperation batch_refresh_operation;
        private int after_load_index = 0;

        /// <summary>
        /// Last frame's visible chunk counts, kept so check_chunk_change can see a zoom change even
        /// when the current chunk stays the same.
        /// </summary>
        private int last_visible_chunks_x = -1, last_visible_chunks_y = -1;
        public Dictionary<float, bool[,]> mappeAStarDivisePerQuota = new Dictionary<float, bool[,]>();

        public int _map_id;
        public int tileset_id;

        /// <summary>
        /// Starts at 9999. before_setup sets it to -9999, and check_chunk_change uses that value to
        /// skip the after_entering_gameplay call right after a map load; -1 means the position is
        /// outside every chunk.
        /// </summary>
        public int current_chunk_id = 9999;

        private Queue<Game_Loot> loot_queue = new Queue<Game_Loot>();

        private List<Game_Event> temporary_events_for_filter = new List<Game_Event>();

        [DontDump]
        public RDictionary<int, Game_Event> events;
        public PELRILOR.Rpg.Map map;
        public enum MapMode { Normal, MeshAnimation, Disassemble }
        public MapMode mode;
        public float display_x, display_y;
        /// <summary>
        /// Per-column mask taken from the sync data; on inside maps isLockedTile treats a false
        /// cell as locked.
        /// </summary>
        private PELRILOR.Base.SparseMatrix2Val<bool> valid_area;
        private PELRILOR.Base.SparseMatrix3Val<int> damage_grid;
        public List<Game_Vehicle> vehicles;
        public bool name_display = true;
        private int scroll_direction;
        private float scroll_rest;
        private int scroll_speed;
        public bool centering_locked = false;
        private int pixel_wm;
        private int pixel_hm;
        private int visible_chunks_x, visible_chunks_y;
        [DontDump]
        internal Game_Chunk[] chunks;

        public bool events_changed = false;
        private int t = 0;
        public int current_vchunk_x, current_vchunk_y;
        public bool any_interpreter_running;
        public float players_maxx, players_maxy, players_minx, players_miny;
        internal HeatingZone heating_zone = new HeatingZone();
        private int[] snow_seed;

        public int timer_refresh_mesh = -1;

        public float display_z;
        [DontDump]
        private Game_WaveGenerator wave_generator;
        #region NavMesh
        [DontDump]
        private Game_AINavMesh staged_navmesh;
        private IEnumerator<int> proc_navmesh_generation;
        #endregion
        #region SyncHelper

        private int user_syncronization_autoincrement_version;
        [DontDump]
        PELRILOR.Rpg.MapSyncHelper.MapSyncOperationData syncronization_changes;

        #endregion

        private uint[,,][] confining_carpet_before;
        private Point3 confining_carpet_point;

        public Dictionary<int, List<Game_Map.SpecialArea>> specialAreas;

        public Vector3[] battlelayer_centers = new Vector3[]{
            Vector3.Zero,
            Vector3.Zero,
            Vector3.Zero,
            Vector3.Zero
        };

        public bool is_editor
        {
            get; protected set;
        }

        public Game_Map()
        {
            initialize();
        }

        /// <summary>
        /// Queue.Contains is a linear scan, so scheduling costs grow with queue length, but each id
        /// sits in the queue at most once until it is dequeued.
        /// </summary>
        internal void schedule_event_refresh(int id)
        {
            if (!events_to_refresh.Contains(id))
            {
                events_to_refresh.Enqueue(id);
            }
        }


        /// <summary>
        /// Deduplicated the same way as schedule_event_refresh, on a separate queue.
        /// </summary>
        internal void schedule_event_update_change(int id)
        {
            if (!events_to_change_update_type.Contains(id))
            {
                events_to_change_update_type.Enqueue(id);
            }
        }

        /// <summary>
        /// Resets the map to an empty state; the constructor runs it, and it can run again on an
        /// existing instance.
        /// </summary>
        public void initialize()
        {
            // The array is reallocated only when the player count changed, but every slot gets a
            // fresh interpreter either way, so no interpreter state survives.
            if (interpreters == null || interpreters.Length != GameLogic.players.Length)
            {
                interpreters = new Game_Interpreter[GameLogic.players.Length];
            }
            for (int i = 0; i < interpreters.Length; i++)
            {
                interpreters[i] = new Game_Interpreter();
            }
            _map_id = 0;
            events = new PELRILOR.Base.RDictionary<int, Game_Event>();
            display_x = 0;
            display_y = 0;
            GameLogic.screen = new Game_Screen();
            // Vehicles from the previous map still point at their original events; clearing
            // linked_to_vehicle before the list is replaced leaves those events unlinked.
            if (vehicles != null)
            {
                for (int i = 0; i < vehicles.Count; i++)
                {
                    var v = vehicles[i];
                    if (v.original_event != null)
                        v.original_event.linked_to_vehicle = false;
                }
            }
            vehicles = new List<Game_Vehicle>();
            name_display = true;
            water = new Game_WaterMap();
            eventsThatChangedChunk.Clear();
        }

        /// <summary>
        /// Editor setup, without saved player data. Water must be set up before the sync refresh
        /// and view setup, since water.setup reads map.
        /// </summary>
        public virtual void setup_for_edit(int map_id)
        {

            GameLogic.debug.ClearMapSetup();
            LockedTiles = new HashSet<int>();
            events.Clear();
            PELRILOR.Rpg.Map island_map = GameLogic.island.setup_map_for_edit(map_id);

            map = island_map;

            _map_id = map_id;

            // Maps with water get water_z 3 and a water setup; maps without it get water_z -1.
            if (has_water)
            {
                WaterSettings.water_z = 3;
                water.setup(map);
            }
            else
            {
                WaterSettings.water_z = -1;
            }
            editorsetup_refresh_tile_changes(null);
            setup_view();
            setup_events();
            setup_scroll();
        }

        /// <summary>
        /// Must run after map is assigned, because width, height and the chunk counts come from it.
        /// </summary>
        public void setup_view()
        {
            display_x = 0;
            display_y = 0;
            // Example: width 100 gives pixel_wm = 99 * PX.Pixel, the pixel offset of the last
            // column.
            pixel_wm = (width - 1) * PX.Pixel;
            pixel_hm = (height - 1) * PX.Pixel;
            chunks = new Game_Chunk[size_in_chunks_x * size_in_chunks_y];
        }

        /// <summary>
        /// Clears per-map grids and resets chunk tracking to the -9999 sentinel so
        /// check_chunk_change treats the next position as a fresh entry.
        /// </summary>
        protected virtual void before_setup(int map_id)
        {
            GameLogic.debug.ClearMapSetup();

            this.damage_grid_changes?.Clear();
            this.damage_grid?.Clear();

            current_chunk_id = -9999;
            current_vchunk_x = -9999;
            current_vchunk_y = -9999;

            LockedTiles = new HashSet<int>();
            heating_zone = new HeatingZone();
        }

        /// <summary>
        /// Full gameplay load. Saved data in maps_data decides whether changes are replayed or a
        /// fresh change set is built, then view, events, scrolling, particles and the nav mesh
        /// follow in that order.
        /// </summary>
        public virtual void setup_for_gameplay(int map_id)
        {
            // -1 stays only if a later step throws before either branch below assigns a real
            // version.
            user_syncronization_autoincrement_version = -1;

            #region setup_map

            TC.tick(". before_setup");
            before_setup(map_id);
            TC.tocktick_console(". island.setup_map");
            map = GameLogic.island.setup_map(map_id);
            TC.tocktick_console(". setup_tiles");
            // setup_tiles reads map.used_tiles and map.tiles, so it has to follow
            // island.setup_map.
            setup_tiles();
            TC.tocktick_console(". island.maps_data");
            _map_id = map_id;
            Game_Map_Data map_data = null;
            specialAreas = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Game_Map.SpecialArea>>();

            // Saved data branch: tiles are replayed before events, because setup_changed_tiles
            // also refreshes the sync data and locked tiles that later steps read.
            if (GameLogic.island.maps_data.TryGetValue(map_id, out map_data))
            {
                TC.tick(".. map_data.fix");
                map_data.fix(map);
                TC.tocktick_console(".. setup_changed_tiles");
                setup_changed_tiles(map_data);
                TC.tocktick_console(".. setup_changed_events");
                setup_changed_events(map_data);
                TC.tocktick_console(".. map_data.special_areas");
                // Groups the saved special areas into lists keyed by event_id, creating each list
                // on the first area seen for that id.
                if (map_data.special_areas != null)
                {
                    foreach (PELRILOR.Game.Game_Map.SpecialArea specialArea in map_data.special_areas)
                    {
                        List<Game_Map.SpecialArea> sa_list = null;
                        if (!specialAreas.TryGetValue(specialArea.event_id, out sa_list))
                        {
                            sa_list = new System.Collections.Generic.List<Game_Map.SpecialArea>();
                            specialAreas[specialArea.event_id] = sa_list;
                        }
                        sa_list.Add(specialArea);
                    }
                }
                TC.tock_console(".. map_data.special_areas");

                // Keeps the saved version and sync data so store can write them back unchanged.
                user_syncronization_autoincrement_version = map_data.user_syncronization_autoincrement_version;
                syncronization_changes = map_data.syncronization_changes;
            }
            else
            {
                // No saved data: every change container starts empty and sized to the map, so
                // store can save into them later.
                player_added_events = new List<PELRILOR.Rpg.EventImplementation>();
                player_changed_tiles = new PELRILOR.Base.SparseMatrix3Val<uint>(map.width, map.height, map.depth);
                player_changed_carpets = new PELRILOR.Base.SparseMatrix3Val<uint[]>(map.width, map.height, map.depth);
                player_changed_shadows = new PELRILOR.Base.SparseMatrix3Val<uint>(map.width, map.height, map.depth);
                gameEventData = new SDictionary<int, Game_EventData>();
                eventsThatChangedChunk = new List<int>();
                loot = new SDictionary<int, Game_Loot>();

                if (has_water)
                {
                    WaterSettings.water_z = 3;
                    water.setup(map);
                }
                else
                {
                    WaterSettings.water_z = -1;
                }
                // Without saved data the result of the sync refresh becomes this map's sync data,
                // and the version starts at 0.
                syncronization_changes = editorsetup_refresh_tile_changes(null);
                user_syncronization_autoincrement_version = 0;
            }
            #endregion
            TC.tocktick_console(". setup_events");
            if (outside)
                GameLogic.screen.set_outside();
            else
                GameLogic.screen.set_inside();

            setup_view();
            setup_events();
            setup_scroll();


            TC.tocktick_console(". particles");

            // The damage grid is rebuilt per load with the map's dimensions; before_setup only
            // cleared the old one.
            damage_grid = new SparseMatrix3Val<int>(width, height, depth);

            // Each player's optional particle generators are registered on the new map; the
            // cold-breath generator is added only when island_id is 2.
            foreach (Game_Player p in GameLogic.players)
            {
                if (p.footsteps_generator != null)
                {
                    add_particlegen(p.footsteps_generator);
                }

                if (GameLogic.island.island_id == 2 && p.coldbreath_generator != null)
                {
                    add_particlegen(p.coldbreath_generator);
                }

                if (p.bolle_generator != null)
                {
                    add_particlegen(p.bolle_generator);
                }
                if (p.watercircles_generator != null)
                {
                    add_particlegen(p.watercircles_generator);
                }
            }

            // Outside maps reuse one wave generator across loads and only re-target it at the new
            // water contour. Inside maps dispose it and set it to null, so the next outside load
            // builds a new one.
            if (outside == true)
            {
                if (wave_generator == null)
                {
                    // The template is cloned before limit_y is changed, so the shared database
                    // entry is left as it is.
                    var wave_particle = DataBase.particle_generators[82].BinaryClone();
                    wave_particle.template.limit_y = int.MinValue / 2;

                    wave_generator = new Game_WaveGenerator(wave_particle, ((int)display_x * 32), ((int)display_y * 32), WaterSettings.water_z);
                }
                wave_generator.setup_island(water.contour_points);
                add_particlegen(wave_generator);
            }
            else
            {
                if (wave_generator != null)
                {
                    remove_particlegen(wave_generator);
                    wave_generator.dispose();
                    wave_generator = null;
                }
            }

            // A missing nav mesh throws at the end of setup, after tiles, events and particles are
            // already in place.
            var mesh = map.navmesh;

            if (mesh == null)
            {
                throw new InvalidOperationException("The map has no navigation mesh.");
            }

            GameLogic.aimesh = new Game_AINavMesh(this, map.navmesh);

            TC.tock_console(". particles");
        }

        /// <summary>
        /// Takes over saved event state. The saved containers are assigned directly (not copied),
        /// apart from the Distinct/ToList and ToList results.
        /// </summary>
        private void setup_changed_events(Game_Map_Data map_data)
        {
            gameEventData = map_data.eventData;
            // Distinct removes ids recorded more than once, e.g. [4, 4, 9] becomes [4, 9].
            eventsThatChangedChunk = map_data.eventsThatChangedChunk.Distinct().ToList();
            player_added_events = map_data.player_added_events.ToList();
            loot = map_data.loot;
            // An added event whose id already exists on the map only gets a chunk assignment; any
            // other id is added from its stored implementation.
            foreach (PELRILOR.Rpg.EventImplementation evt in player_added_events)
            {
                PELRILOR.Rpg.EventImplementation impl = null;
                if (map.events.TryGetValue(evt.id, out impl))
                {
                    map.assign_to_chunk(impl.id);
                }
                else
                {
                    add_external_event_impl(evt);
                }
            }
        }

        /// <summary>
        /// Replays the saved tile, carpet and shadow changes onto the freshly loaded map, then
        /// refreshes all tiles once at the end.
        /// </summary>
        private void setup_changed_tiles(Game_Map_Data map_data)
        {
            TC.tick("... water.setup");
            player_changed_tiles = map_data.changed_tiles;
            player_changed_carpets = map_data.changed_carpets;
            player_changed_shadows = map_data.changed_shadows;


            // The saved water height takes the place of the has_water default used on the fresh
            // path.
            WaterSettings.water_z = map_data.water_z;
            if (has_water)
            {
                water.setup(map);
            }
            TC.tocktick_console("... editorsetup_refresh_tile_changes");
            // The refreshed sync data is written back into map_data, so store saves it along with
            // the rest.
            map_data.syncronization_changes = editorsetup_refresh_tile_changes(map_data);

            TC.tocktick_console("... editorsetup_change_locked_tile");
            // Each saved tile is applied with editorsetup_change_locked_tile; the marker value 1
            // is applied as tile 0.
            foreach (var pc in player_changed_tiles.with_indices)
            {
                if (pc.value == 0x00000001) //Untick coverage from player_changed tile if there is one in external
                    editorsetup_change_locked_tile(pc.x, pc.y, pc.z, 0x00000000, true, false);
                else
                    editorsetup_change_locked_tile(pc.x, pc.y, pc.z, pc.value, true, false);
            }

            TC.tocktick_console("... ChangeCarpet");
            // Carpets are replayed after the base tiles.
            foreach (var pc in player_changed_carpets.with_indices)
            {
                ChangeCarpet(pc.x, pc.y, pc.z, pc.value, true, false);
            }

            TC.tocktick_console("... player_changed_shadows");
            foreach (var pc in player_changed_shadows.with_indices)
            {
                // Saved shadow values are one higher than the shadow they set, e.g. a stored 5
                // writes shadow 4.
                map.shadows[pc.x, pc.y, pc.z] = pc.value - 1;
            }

            TC.tocktick_console("... full_tiles_refresh");
            
            // One full refresh after all replays, so the tile and carpet writes above need no
            // refresh of their own.
            full_tiles_refresh(false);
            TC.tock_console("... full_tiles_refresh");
        }

        /// <summary>
        /// Collects every frozen-tagged tile on the map and gives the list to heating_zone. Each
        /// location is [x, y, z, layer], where layer 0 is the base tile and layer i+1 is carpet
        /// slot i.
        /// </summary>
        private void setup_tiles()
        {
            // Integer division by 48 maps a tile or carpet value to the tileinfo id it is checked
            // against, e.g. value 100 gives id 2.
            var used_tiles = map.used_tiles.Select(x => DataBase.tiles[x]);

            var frozen_tiles = used_tiles.Where(x => x.tags != null && x.tags.Contains(Rpg.Tags.frozen_tag)).ToList();

            if (frozen_tiles.Count > 0)
            {
                // Frozen tileinfos on layer 0 are matched against base tiles, and those on higher
                // layers against carpet slots.
                var frozen_tileinfos_ids = frozen_tiles.Where(x => x.layer == 0).Select(x => x.id).ToArray();
                var frozen_tile_locations = new List<int[]>(map.tiles.with_indices.Where(x => frozen_tileinfos_ids.Contains((int)(x.value / 48))).Select(x => new int[] { x.x, x.y, x.z, 0 }));

                var frozen_carpet_tileinfos_ids = frozen_tiles.Where(x => x.layer > 0).Select(x => x.id).ToArray();

                foreach (var p in map.carpet_autotile.with_indices)
                {
                    var d = p.value;
                    for (int i = 0; i < d.Length; i++)
                    {
                        var di = d[i];
                        if (di != 0 && frozen_carpet_tileinfos_ids.Contains((int)(di / 48)))
                        {
                            // Carpet slot 0 is stored as layer 1, so it never clashes with the
                            // base tile's layer 0.
                            frozen_tile_locations.Add(new int[] { p.x, p.y, p.z, i + 1 });
                        }
                    }
                }

                heating_zone.set_frozen_tiles(frozen_tile_locations);
            }
        }

        // Get vehicle
        public Game_Vehicle vehicle(int vehicle_id)
        {
            // Linear search that returns the first vehicle with the id, or null.
            foreach (var v in vehicles)
            {
                if (v.id == vehicle_id)
                    return v;
            }
            return null;
        }

        /// <summary>
        /// Player edits per cell, saved by store and replayed by setup_changed_tiles.
        /// </summary>
        [DontDump]
        private SparseMatrix3Val<uint> player_changed_tiles;
        [DontDump]
        private SparseMatrix3Val<uint[]> player_changed_carpets;
        [DontDump]
        private SparseMatrix3Val<uint> player_changed_shadows;

        public bool loot_changed = false;
        public bool characters_changed = false;

        /// <summary>
        /// Builds the automatic tile changes for this map, applies them, replaces LockedTiles and
        /// returns the sync data. Map 10 syncs against its own internal data and returns null;
        /// other maps sync against the external map, reusing saved sync data when the version
        /// checks allow it.
        /// </summary>
        private MapSyncHelper.MapSyncOperationData editorsetup_refresh_tile_changes(Game_Map_Data maploaded_data)
        {
            SparseMatrix3Val<uint> automatic_operations = null;
            HashSet<int> locks = null;

            MapSyncHelper.MapSyncOperationData sync_data = null;

            // Map 10 takes its changes from map.automatic_operations and its locks from the
            // island, without touching valid_area.
            if (map_id == 10)
            {
                TC.tick(".... sync_with_internal");
                automatic_operations = map.automatic_operations;
                MapSyncHelper.sync_with_internal(map, GameLogic.island.doors_to_map(map_id));
                locks = GameLogic.island.island.lockedTiles;
                TC.tock_console(".... sync_with_internal");
            }
            else
            {
                TC.tick(".... GameLogic.island.island.setup_map");
                GameLogic.island.refresh_external_map();
                Map ext_map = GameLogic.island.external_map;
                TC.tocktick_console(".... helper.sync_with_external");

                Game_Map_Data island_map_data = null;
                GameLogic.island.maps_data.TryGetValue(10, out island_map_data);

                // Saved sync data is reused only when both version checks pass. For example, with
                // saved external version 7, island database version 7, external svn 7, and saved
                // and island autoincrement both 3, it is reused; if the island autoincrement rises
                // to 4, the sync is computed again.
                bool ablePreviousSyncData = false;

                MapSyncHelper.MapSyncOperationData loadedsyncdata = null;

                if (maploaded_data != null)
                {
                    loadedsyncdata = maploaded_data.syncronization_changes;
                    if (loadedsyncdata != null)
                    {
                        bool svn_condition = loadedsyncdata != null && (island_map_data == null || loadedsyncdata.user_syncronization_syncronized_with_external_map_data_version >= island_map_data.map_database_version) && !(loadedsyncdata.user_syncronization_syncronized_with_external_map_data_version < ext_map.svn_version_id);
                        // The autoincrement check passes when there is no island data or when the
                        // saved value is not behind the island's current autoincrement version.
                        bool syncautoinc_condition = loadedsyncdata != null && (island_map_data == null || !(loadedsyncdata.user_syncronization_syncronized_with_external_version < island_map_data.user_syncronization_autoincrement_version));
                        ablePreviousSyncData = svn_condition && syncautoinc_condition;
                    }
                }

                if (ablePreviousSyncData)
                {
                    if (loadedsyncdata == null)
                        loadedsyncdata = new MapSyncHelper.MapSyncOperationData();
                    // Scarico SVN scaricato o automatico è immutato riutilizzo i dati di sync passati
                    sync_data = loadedsyncdata;
                }
                else
                {
                    // A new sync against the external map, using the island map's saved tile
                    // changes when there are any.
                    var helper = new MapSyncHelper();
                    sync_data = helper.sync_with_external(island_map_data != null ? island_map_data.changed_tiles : null, map, ext_map, GameLogic.island.doors_to_map(map_id));

                    // Records the versions this sync matches, so the next load can compare them in
                    // the checks above.
                    sync_data.user_syncronization_syncronized_with_external_map_data_version = ext_map.svn_version_id;
                    if(island_map_data != null)
                        sync_data.user_syncronization_syncronized_with_external_version = island_map_data.user_syncronization_autoincrement_version;


                    TC.tocktick_console(".... external_map.dispose");
                    helper.clear();
                    // In the editor the external map is disposed and the island reference cleared,
                    // so the next refresh_external_map call provides a fresh one.
                    if (ApplicationSettings.is_editor)
                    {
                        ext_map.dispose();
                        GameLogic.island.external_map = null;
                    }
                }
                // valid_area and locks come from the chosen sync data, either reused or newly
                // built.
                valid_area = sync_data.valid_area;
                locks = sync_data.locks;
                automatic_operations = sync_data.tiles;

                TC.tock_console(".... external_map.dispose");
            }

            // Changes are applied in one batch; each cell's non-zero carpets are collected for the
            // single full_tiles_refresh that follows.
            if (automatic_operations != null && automatic_operations.Count > 0)
            {
                TC.tick(".... full_tiles_refresh");
                batch_refresh_operation = new BatchTileOperation(width, height, depth);
                if (automatic_operations != null)
                    foreach (var pc in automatic_operations.with_indices)
                    {
                        // Both flags are false here, and the batch refresh below takes care of the
                        // redraw.
                        editorsetup_change_tile(pc.x, pc.y, pc.z, pc.value, false, false);

                        uint[] carpets = map.carpet_autotile[pc.x, pc.y, pc.z];

                        if (carpets != null)
                        {
                            for (int i = 0; i < carpets.Length; i++)
                            {
                                var c = carpets[i];
                                if (c != 0)
                                {
                                    // Same value-to-tileinfo division as setup_tiles; the slot
                                    // index is stored as i+1.
                                    var tileinfo_id = c / 48;
                                    batch_refresh_operation.AddCarpet(0, tileinfo_id, pc.x, pc.y, pc.z, i + 1);
                                }
                            }
                        }
                    }
                full_tiles_refresh();
                TC.tock_console(".... full_tiles_refresh");
            }
            // When the sync gave no locks, the previous LockedTiles set is kept.
            if (locks != null)
            {
                LockedTiles = new HashSet<int>(locks);
            }
            // Cleared after use, so a later refresh does not apply the same operations twice.
            if (map.automatic_operations != null)
                map.automatic_operations.Clear();

            return sync_data;
        }

        /// <summary>
        /// Example: width 100, height 80, (3,2,1) gives key 3 + 200 + 8000 = 8203. UnLockTile uses
        /// the same key.
        /// </summary>
        protected void LockTile(int x, int y, int z)
        {
            LockedTiles.Add(x + y * width + z * height * width);
        }

        protected void UnLockTile(int x, int y, int z)
        {
            LockedTiles.Remove(x + y * width + z * height * width);
        }


        /// <summary>
        /// On outside maps only the LockedTiles set decides. Inside maps add layer rules and the
        /// valid_area mask first; the editor is exempt from the layer rules but not from the mask.
        /// </summary>
        public bool isLockedTile(int x, int y, int z)
        {
            if (outside)
            {
                return LockedTiles.Contains(x + y * width + z * height * width);
            }
            else
            {
                // Inside, a cell above layer 0 is locked when its ground tile is 0, and a layer 0
                // cell is locked when its ground tile is non-zero, unless is_editor is set.
                if (z > 0)
                {
                    if (map.tiles[x, y, 0] == 0)
                    {
                        return !is_editor;
                    }
                }
                else
                {
                    if (map.tiles[x, y, 0] != 0)
                    {
                        return !is_editor;
                    }
                }
                if (valid_area != null && !valid_area[x, y])
                    return true;
                return LockedTiles.Contains(x + y * width + z * height * width);
            }
        }
        #region multichunk
        /// <summary>
        /// Works out the visible chunk radius from the zoomed screen size, swaps chunks when the
        /// radius or the current chunk changes, and otherwise handles virtual chunks and island
        /// transitions on map 10.
        /// </summary>
        public void check_chunk_change(float x, float y)
        {
            last_visible_chunks_x = visible_chunks_x;
            last_visible_chunks_y = visible_chunks_y;

            // We increase the value, because we are using the screen size of the player
            // this work with x1
            visible_chunks_x = (int)Math.Ceiling((PELRILOR.Base.GraphicSettings.zoom_width * 1.5f / (32 * Chunk.size)) * 1.0f / 2.0f);
            // The 1.5 factor widens the screen and halving gives a radius. Example: zoom_width
            // 1280 and Chunk.size 16 give 1920/512 = 3.75, halved to 1.875 and rounded up to 2.
            visible_chunks_y = (int)Math.Ceiling((PELRILOR.Base.GraphicSettings.zoom_height * 1.5f / (32 * Chunk.size)) * 1.0f / 2.0f);

            int current = GameLogic.map.map.get_chunk_id(x, y);



            // Moving from a negative chunk into a real one calls after_entering_gameplay, except
            // after a fresh load, when current_chunk_id is still -9999.
            if (current_chunk_id < 0 && current >= 0 && current_chunk_id != -9999)
            {
                GameLogic.island.after_entering_gameplay(0);
            }

            // A zoom change alone forces change_chunk even when current is negative, since the
            // visible counts are compared first.
            if (visible_chunks_x != last_visible_chunks_x || visible_chunks_y != last_visible_chunks_y
                                                          || (current >= 0 && current != current_chunk_id))
            {
                change_chunk(current, 0, 0);
                current_chunk_id = current;
                // Chunk id 37 with Chunk.size 16 gives virtual x 5 and y 2.
                current_vchunk_x = current % Chunk.size;
                current_vchunk_y = current / Chunk.size;
            }
            else if (GameLogic.map.map_id == 10)
            {
                #region island chunk transition
                // Leaving every chunk on map 10 calls before_exiting once, because
                // current_chunk_id is set to -1 right after.
                if (current < 0 && current_chunk_id >= 0)
                {
                    GameLogic.island.before_exiting(0);
                    current_chunk_id = -1;
                }

                // The island is looked up from player 0's position, not from the x and y passed
                // in.
                int next_island_id = GameLogic.world.next_island_id(GameLogic.island.island_id, GameLogic.players[0].x, GameLogic.players[0].y);
                if (next_island_id == 0 || next_island_id == GameLogic.island.island_id)
                {
                    if (current < 0)
                    {
                        int new_vchunk_x, new_vchunk_y;
                        // Outside real chunks, virtual chunk coordinates are tracked, and
                        // change_chunk runs only when they change.
                        map.get_virtual_chunk_location(x, y, out new_vchunk_x, out new_vchunk_y);
                        if (current_vchunk_x != new_vchunk_x || current_vchunk_y != new_vchunk_y)
                        {
                            change_chunk(-1, new_vchunk_x, new_vchunk_y);
                            current_vchunk_x = new_vchunk_x;
                            current_vchunk_y = new_vchunk_y;
                            current_chunk_id = -1;
                        }
                    }
                }
                else
                {
                    if (GameLogic.island.island_id != next_island_id)
                    {
                        // ISLAND TRANSITION AUTOMATIC
                        if (GameLogic.island_transfer_valid())
                        {
                            #region island chunk transition
                            // The automatic island change is skipped while any player is inside a
                            // map.
                            bool islandTransitionEventExists = GameLogic.players.Any(p => p.inside_map);

                            if (!islandTransitionEventExists)
                                GameLogic.world.change_island(next_island_id, x, y, Game_Player.TransferType.SoftIslandTransfer);
                            #endregion
                        }
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Saves this map's state into maps_data. Pending loot is flushed, events are stored,
        /// player-added events are taken off the map, current tiles and carpets are copied into the
        /// change matrices, and outside-boundary events are handed back to the world.
        /// </summary>
        internal void store(bool quick)
        {
            // Queued loot is applied first, so the saved loot dictionary includes it.
            if (loot_queue.Count > 0)
                update_loots();

            if (outside == true)
            {
                // Iterates a ToArray copy, because AddOutsideEvent removes entries from the world
                // list.
                foreach (var eoib in GameLogic.world.events_outside_island_boundaries.ToArray())
                {
                    AddOutsideEvent(eoib);
                }

                new_events_outside_island_boundaries_temp.Clear();
            }




            // event_changes is cleared before every event is stored through StoreEventData.
            map.event_changes.Clear();
            foreach (var evt in events.Values)
            {
                StoreEventData(evt);
            }

            // A ToArray copy again, since UnaddPlayerAddedEvent removes negative-id entries from
            // player_added_events.
            foreach (var eve in player_added_events.ToArray())
            {
                UnaddPlayerAddedEvent(eve);
            }


            if (outside == true)
            {
                foreach (var eoib in new_events_outside_island_boundaries_temp)
                {
                    UndaddOutsideEvent(eoib);
                }
            }

            // A new Game_Map_Data replaces any earlier entry for this map id at the end of store.
            Game_Map_Data map_data = new Game_Map_Data();

            map_data.map_database_version = map.svn_version_id;
            map_data.user_syncronization_autoincrement_version = user_syncronization_autoincrement_version;
            map_data.syncronization_changes = syncronization_changes;

            map_data.water_z = WaterSettings.water_z;
            map_data.eventData = gameEventData;
            map_data.loot = loot;
            map_data.eventsThatChangedChunk = eventsThatChangedChunk.ToArray();
            // Questa operazione è necessaria perchè se l'evento è già nella lista
            // ma risulta zero l'oggetto non è stato toccato all'interno del gioco
            // e quindi verrà utilizzato quello che effettivamente trova sulla mappa piuttosto
            // che il dato presente in gameEventData con le collisioni false.
            foreach (var pc in player_changed_tiles.with_indices.ToArray())
            {
                // Values 0 and 1 are markers and are saved as they are; larger values are replaced
                // with the tile now on the map.
                if (pc.value > 1)
                {
                    player_changed_tiles[pc.x, pc.y, pc.z] = map.tiles[pc.x, pc.y, pc.z];
                }
            }

            foreach (var pc in player_changed_carpets.with_indices.ToArray())
            {
                if (pc.value != null)
                    for (int i = 0; i < pc.value.Length; i++)
                    {
                        // Slots holding uint.MaxValue are kept as they are; every other slot gets
                        // the carpet now on the map in layer i+1.
                        if (pc.value[i] != uint.MaxValue)
                        {
                            player_changed_carpets[pc.x, pc.y, pc.z][i] = map.get_carpet_autotile(pc.x, pc.y, pc.z, i + 1);
                        }
                    }
            }


            map_data.changed_tiles = player_changed_tiles;
            map_data.changed_carpets = player_changed_carpets;
            map_data.changed_shadows = player_changed_shadows;

            map_data.player_added_events = player_added_events.ToArray();
            map_data.special_areas = this.specialAreas.Values.SelectMany(x=>x).ToArray();

            // The change matrices are stored by reference, so map_data and this map share them
            // until the next setup replaces them.
            GameLogic.island.maps_data[map_id] = map_data;


            if (outside == true)
            {
                // Entries in the temp list go back into the world's outside-boundary list after
                // the save.
                foreach (var eoib in new_events_outside_island_boundaries_temp)
                {
                    GameLogic.world.events_outside_island_boundaries.Add(eoib);
                }
            }

        }


        /// <summary>
        /// Inserisce gli oggetti dentro i limiti dell'isola da piazzare correttamente
        /// successivamente.
        /// 
        /// Inserisco gli oggetti nelle liste careds
        /// </summary>
        private void AddOutsideEvent(PELRILOR.Game.Game_World.WorldEvent_Data eoib)
        {
            // Events not loaded on this map are skipped and stay in the world list.
            PELRILOR.Game.Game_Event evt;
            events.TryGetValue(eoib.implementation.id, out evt);

            if (evt == null)
            {
                return;
            }



            // The implementation is saved as a player-added event and leaves the world list, so it
            // is not handled twice.
            player_added_events.Add(eoib.implementation);
            GameLogic.world.events_outside_island_boundaries.Remove(eoib);
            // A negative id means the implementation is not on the map yet; it is added, and the
            // runtime event takes the implementation's id afterwards.
            if (eoib.implementation.id < 0)
            {
                map.add_event(eoib.implementation, true);
                evt.id = evt.implementation.id;
            }
            // The world's saved data replaces any event data already stored under this id.
            gameEventData[eoib.implementation.id] = eoib.data;
        }

        private void UndaddOutsideEvent(PELRILOR.Game.Game_World.WorldEvent_Data eve)
        {
            // Removes the event from the map. Event data is dropped for player-added events and
            // replaced by an erased marker for all others.
            map.remove_event(eve.implementation.id);
            if (player_added_events.Contains(eve.implementation))
            {
                player_added_events.Remove(eve.implementation);
                gameEventData.Remove(eve.implementation.id);
            }
            else
            {
                gameEventData[eve.implementation.id] = new Game_EventData() { erased = true };
            }
        }

        private void UnaddPlayerAddedEvent(PELRILOR.Rpg.EventImplementation impl)
        {
            // Negative-id implementations are only dropped from the list.
            if (impl.id < 0)
            {
                player_added_events.Remove(impl);
            }
            else
            {


                // Positive ids are taken off the map and made negative on the runtime event, its
                // data key and the implementation, so id 12 becomes -12 everywhere.
                map.remove_event(impl.id);

                Game_Event evtt;
                if (events.TryGetValue(impl.id, out evtt))
                {
                    evtt.id = -impl.id;
                }

                Game_EventData ged;

                if (gameEventData.TryGetValue(impl.id, out ged))
                {
                    gameEventData.Remove(impl.id);
                    // The data moves to the negated key, so it stays paired with the renamed
                    // event.
                    gameEventData[-impl.id] = ged;
                }

                impl.id = -impl.id;
            }
        }
        #endregion
    }
}
