/*
 * Advances one map per frame. update first runs queued event refreshes and update-type changes. On
 * the main pass it also runs interpreters, water, a 60-frame periodic block and the screen. It
 * then scrolls, updates events, loot, vehicles and particles, and steps a background navmesh
 * rebuild. Events move between the events dictionary and the updatable and stepping lists through
 * id queues, where a positive id means added or now updatable and a negative id means removed.
 * Chunk loading and unloading only push such ids onto map.event_changes, and refresh_event_changes
 * later turns them into created or released Game_Event objects.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using Performance = PELRILOR.Base.Performance;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework.Graphics;

namespace PELRILOR.Game
{
	public partial class Game_Map : IBinarizable
    {
        /// <summary>
        /// Both passes apply queued refreshes and update-type changes first; only the main pass
        /// runs the block below. Performance tick and tock bracket everything except the navmesh
        /// rebuild at the end.
        /// </summary>
        public virtual void update(bool main = false)
        {
            Performance.PC.tick($"Game_Map.update({main})");
            refresh_events();
            
            update_events_update_type();

            if (main)
            {
                clean_filter_events();

                // t cycles 0 to 59, so the t == 0 block runs once every 60 main updates.
                t = (t + 1) % 60;

                if (this.has_water)
                {
                    water.update();
                    // The wave generator follows the display position scaled by 32, and only on
                    // outside maps.
                    if (outside)
                    {
                        wave_generator.x = (int)(display_x*32);
                        wave_generator.y = (int)(display_y*32);
                    }

                }

                update_interpreters();
                // Runs again after the interpreters so refresh requests they queue take effect in
                // the same frame.
                refresh_events();

                if (t == 0)
                {
                    if (damage_grid != null && damage_grid.Count > 0)
                    {
						// Iterates a copy of the indexed cells so damage_tile may change the grid
						// during the loop; each marked cell is damaged with -1.
						foreach (var c in damage_grid.with_indices.ToArray())
						{
							damage_tile(new Point3(c.x, c.y, c.z), -1);
						}
                    }

                    if (GameLogic.screen.weather_type == WeatherType.snow)
                    {
                        create_snow_carpet();
                    }

                    // heating_zone.dt follows the screen temperature level. Frozen tiles break
                    // only while some exist and max_dt is positive, and the tilemap is rebuilt
                    // only if at least one broke.
                    heating_zone.dt = (int)GameLogic.screen.temperature_level;

                    if (heating_zone.has_frozen_tiles && heating_zone.max_dt > 0)
                    {
                        if (heating_zone.break_frozen_tiles() > 0)
                        {
                            full_tiles_refresh();
                        }
                    }
                }

                GameLogic.screen.update();
            }

            update_scroll();
            update_events();
            update_loots();

            foreach (var v in vehicles)
            {
                v.update();
            }

            foreach (var pg in particle_generators)
            {
                pg.Value.update();
            }
            Performance.PC.tock($"Game_Map.update({main})");

            // The rebuild is double-buffered. While no generation runs, timer_refresh_mesh counts
            // down once per update. At zero it starts enumerating setup of the staged mesh and
            // takes its first step at once.
            if (proc_navmesh_generation == null)
            {
                if (timer_refresh_mesh > 0)
                {
                    --timer_refresh_mesh;
                    if (timer_refresh_mesh <= 0)
                    {
                        if (staged_navmesh == null)
                        {
                            // The staged mesh is built from map.navmesh only when none exists.
                            // Afterwards it is reused, because each swap hands it the previously
                            // active mesh.
                            staged_navmesh = new Game_AINavMesh(this, map.navmesh);
                        }

                        proc_navmesh_generation = staged_navmesh.setup_enumerable(this).GetEnumerator();
                        proc_navmesh_generation.MoveNext();
                    }
                }
            }
            else
            {
                // Advances the running generation by up to four steps per update. When the
                // enumerator finishes, every updatable event drops its pathfinding state, the
                // staged mesh becomes GameLogic.aimesh, and the old mesh becomes the next staging
                // buffer.
                for (int i = 0; i < 4; i++)
                {
                    if (!proc_navmesh_generation.MoveNext())
                    {
                        for (int j = 0; j < updatable_events.Count; j++)
                        {
                            updatable_events[j].clear_pathfinding();
                        }
                        var swap_value = GameLogic.aimesh;
                        GameLogic.aimesh = staged_navmesh;
                        staged_navmesh = swap_value;
                        proc_navmesh_generation = null;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Drains the queue of event ids; ids no longer present in events are dropped silently.
        /// </summary>
        public void update_events_update_type()
        {
            while (events_to_change_update_type.Count > 0)
            {
                int event_id = events_to_change_update_type.Dequeue();
                Game_Event game_Event = null;
                if (events.TryGetValue(event_id, out game_Event))
                {
                    change_event_update_type(game_Event);
                }
            }
        }

        /// <summary>
        /// Grows ice carpet around one random seed, at most one cell per call; update calls it
        /// every 60 main frames while it snows. snow_seed holds x, y, z, target step count and
        /// steps taken. It is set back to null once the target is reached, so the next call picks a
        /// new seed.
        /// </summary>
        private void create_snow_carpet()
        {
            if (snow_seed == null)
            {
                int z = 0;
                int tries = 3;
                int x = 0;
                int y = 0;
                // Up to three random points are tried, each coordinate the average of two draws,
                // until one has land above WaterSettings.water_z. If none does, nothing is seeded
                // and a later call retries.
                while (z <= WaterSettings.water_z && tries > 0)
                {
                    --tries;
                    x = (GM.rand(width) + GM.rand(width)) / 2;
                    y = (GM.rand(height) + GM.rand(height)) / 2;
                    z = map.calc_land_height(x, y, depth);
                }
                if (z <= WaterSettings.water_z)
                {
                    return;
                }
                // The target step count is the sum of two rand(64) draws. The seed cell itself
                // gets ice only if its carpet layer is still empty.
                int n_tiles = GM.rand(64) + GM.rand(64);
                snow_seed = new int[] { x, y, z, n_tiles, 0 };

                //place start
                var tile_info = DataBase.tiles[39]; //carpet ice
                uint tile_id = map.get_carpet_autotile(x, y, z, tile_info.layer);
                if (tile_id == 0)
                {
                    gameplay_changeCarpet(x, y, z, tile_info.id);
                    heating_zone.add_frozen_tile(new int[] { x, y, z, tile_info.layer });
                    full_tiles_refresh();
                }
            }
            else
            {
                snow_seed[4]++;
                int step_num = snow_seed[4];
                // Maps step_num to the next cell of a square spiral around the seed. t1 is the odd
                // side of the square already covered and rad its half width; t4 picks one of the
                // ring's four sides and t5 the position along it. Example: step 1 gives t1 1, t4
                // 0, t5 0, offset (0, -1). Step 3 gives t4 1, offset (+1, 0). Step 9 gives t1 3,
                // rad 1, offset (-1, -2), starting the 16-cell second ring.
                int t1 = (int)((System.Math.Sqrt(step_num)-1) / 2)*2+1;
                int t2 = step_num - (int)System.Math.Pow(t1, 2);
                int t3 = t1 + 1;
                int t4 = t2 / t3;
                int t5 = t2 - t4 * t3;

                int x_t = snow_seed[0];
                int y_t = snow_seed[1];
                int rad = (t1 - 1) / 2;
                switch (t4)
                {
                    case 0:
                        x_t += -rad + t5;
                        y_t += -rad-1;
                        break;
                    case 1:
                        x_t += rad + 1;
                        y_t += -rad + t5;
                        break;
                    case 2:
                        x_t += rad - t5;
                        y_t += + rad + 1;
                        break;
                    case 3:
                        x_t += -rad - 1;
                        y_t += + rad - t5;
                        break;
                }

                // An off-map cell still uses up a step, but this return skips the end check below
                // until a later on-map step.
                if (!map.valid(x_t, y_t))
                {
                    return;
                }
                int z_t = map.calc_land_height(x_t, y_t, depth);

                var tile_info = DataBase.tiles[39];
                uint tile_id = map.get_carpet_autotile(x_t, y_t, z_t, tile_info.layer);

                // A cell gets ice only above water level and only if its ice carpet layer is
                // empty; otherwise the step is spent with no tile.
                if (z_t > WaterSettings.water_z && tile_id == 0)
                {
                    gameplay_changeCarpet(x_t, y_t, z_t, tile_info.id);
                    heating_zone.add_frozen_tile(new int[] { x_t, y_t, z_t, tile_info.layer });
                    full_tiles_refresh();
                }
                if (snow_seed[4] >= snow_seed[3])
                {
                    snow_seed = null;
                }
            }
        }

        /// <summary>
        /// Drains events_to_refresh. A negative id names a parallel common event by its event id. A
        /// positive id refreshes the map event; if that event is not updateable, it is also updated
        /// once here, because update_events only updates updatable_events.
        /// </summary>
        private void refresh_events()
        {
            while (events_to_refresh.Count > 0)
            {
                int id = events_to_refresh.Dequeue();
                Game_Event game_Event = null;
                if (id < 0)
                {
                    id = -id;
                    var ev = GameLogic.world.parallel_common_events.FirstOrDefault(x => x.@event.id == id);
                    ev?.refresh();
                    continue;
                }
                if (events.TryGetValue(id, out game_Event))
                {
                    game_Event?.refresh();
                    if (!game_Event.updateable)
                    {
                        game_Event.update();
                    }
                }
            }
        }

        /// <summary>
        /// Keeps updatable_events and stepping_events in line with the event's flags and reports
        /// the outcome on events_that_changed_update_type. The id goes in negated when the event is
        /// erased or no longer updateable, and positive when it is updateable. The Contains check
        /// keeps an event from being listed twice. An event that stops being updateable is not
        /// added to stepping_events here.
        /// </summary>
        void change_event_update_type(Game_Event game_Event)
        {
            if (game_Event.erased)
            {
                updatable_events.Remove(game_Event);
                stepping_events.Remove(game_Event);
                events_that_changed_update_type.Enqueue(-game_Event.id);
                return;
            }
            if (game_Event.updateable)
            {
                if (!updatable_events.Contains(game_Event))
                {
                    updatable_events.Add(game_Event);
                }
                stepping_events.Remove(game_Event);
                events_that_changed_update_type.Enqueue(game_Event.id);
            }
            else
            {
                updatable_events.Remove(game_Event);
                events_that_changed_update_type.Enqueue(-game_Event.id);
            }
            
        }

        /// <summary>
        /// Creates Game_Chunk objects for the given ids and merges their events into
        /// map.event_changes through a list copy. A chunk id decodes row-major: with
        /// size_in_chunks_x 5, id 12 is chunk (2, 2). For an event already live, pending removals
        /// (-id) are cancelled; otherwise +id is appended so that refresh_event_changes creates it
        /// later.
        /// </summary>
        private void load_chunks(int[] chunks_to_load)
        {
            var all_event_ids = map.event_changes.ToList();
			foreach (var cid in chunks_to_load)
			{
                Game_Chunk gc = new Game_Chunk(cid % size_in_chunks_x, cid / size_in_chunks_x);

                if (gc.events != null)
                {
                    foreach (var event_id in gc.events)
                    {
                        if (GameLogic.map.events.ContainsKey(event_id))
                        {
                            all_event_ids.RemoveAll(x => x == -event_id);
                        }
                        else
                        {
                            all_event_ids.Add(event_id);
                        }
                    }
                }


                chunks[cid] = gc;
            }

            // The rebuilt queue keeps the old order and puts the new additions at its end.
            map.event_changes = new Queue<int>(all_event_ids);
        }

        /// <summary>
        /// Disposes each listed chunk and clears its slot; null slots are skipped. Persistent
        /// events and ids that are not live in events are left alone.
        /// </summary>
        private void unload_chunks(int[] chunks_to_unload)
        {
            foreach (var cid in chunks_to_unload)
            {
                Game_Chunk gc = chunks[cid];
                if (gc == null)
                {
                    continue;
                }

                // Iterates a snapshot of the chunk's ids so reassignment can change gc.events
                // during the loop.
                foreach (var event_id in gc.events.ToArray())
                {
                    Game_Event game_event;
                    if (events.TryGetValue(event_id, out game_event) && !game_event.persistent)
                    {
                        int new_chunk_id = map.get_chunk_id(game_event.x, game_event.y);
                        // An event whose current position lies in a chunk that stays loaded is
                        // reassigned to it. If its position has no chunk (negative id), it is
                        // stored with StoreEventData instead. Either way it is recorded once in
                        // eventsThatChangedChunk. An event still in this chunk, or in another
                        // chunk being unloaded, is queued for removal with -id.
                        if (cid != new_chunk_id && !chunks_to_unload.Contains(new_chunk_id))
                        {
                            if (new_chunk_id >= 0)
                            {
                                map.assign_to_chunk(event_id, game_event.x, game_event.y);
                            }
                            else
                            {
                                StoreEventData(game_event);
                            }
                            if (!eventsThatChangedChunk.Contains(event_id))
                            {
                                eventsThatChangedChunk.Add(event_id);
                            }
                        }
                        else
                        {
                            map.event_changes.Enqueue(-event_id);
                        }
                    }
                }

                gc.dispose();
                chunks[cid] = null;
            }
        }

        /// <summary>
        /// The water queries truncate x and y to tiles and return 0 on maps without water.
        /// </summary>
        internal int water_sublevels_above_new(float x, float y, int z)
        {
            if (!has_water)
            {
                return 0;
            }
            return water.level_new((int)x, (int)y, z);
        }

        internal int water_sublevels_above_old(float x, float y, int z)
        {
            if (!has_water)
            {
                return 0;
            }
            return water.level_old((int)x, (int)y, z);
        }

        /// <summary>
        /// Measures water from the land surface of column (x, y) up to layer z. Example: land at z
        /// 3, level_new 10 there and 2 at z 5, so asking at z 5 gives 8. At the surface itself the
        /// level there is returned, and land above z gives 0. Coordinates that fail valid count
        /// land as height 0.
        /// </summary>
        internal int water_sublevels_below_new(float x, float y, int z)
        {
            if (!has_water)
            {
                return 0;
            }
            int land_z = 0;
            if (valid(x, y, z))
            {
                land_z = map.calc_land_height((int)x, (int)y, z);
            }
            if (land_z < z)
            {
                int level_z = water.level_new((int)x, (int)y, z);
                return water.level_new((int)x, (int)y, land_z) - level_z;
            }
            if (land_z == z)
            {
                return water.level_new((int)x, (int)y, land_z);
            }
            return 0;
        }

        /// <summary>
        /// Uses level_old and always returns the level at the land surface minus the level at z,
        /// with no separate case for land at or above z.
        /// </summary>
        internal int water_sublevels_below_old(float x, float y, int z)
        {
            if (has_water)
            {
                int level_z = GameLogic.map.water.level_old((int)x, (int)y, z);
                int land_z = GameLogic.map.map.calc_land_height((int)x, (int)y, z);
                return GameLogic.map.water.level_old((int)x, (int)y, land_z) - level_z;
            }
            return 0;
        }

        /// <summary>
        /// Queued loot enters the loot dictionary, replacing any entry with the same id, and is
        /// reported as +id in loot_changes. Every loot then updates, and those in state Distruzione
        /// are removed and reported as -id. loot_changed is set whenever loot_changes gains an
        /// entry.
        /// </summary>
        void update_loots()
        {
            Performance.PC.tick("Game_Map.update_loots()");
            Game_Loot.wind_force = GameLogic.island.reference_wind_force;
            while (loot_queue.Count > 0)
            {
                var l=loot_queue.Dequeue();
                loot[l.id]=l;
                loot_changes.Enqueue(l.id);
                loot_changed = true;
            }
            foreach (var l in loot.Values)
            {
                l.update();
                if (l.state == Game_Loot.LOOT_STATE.Distruzione)
                {
                    // Removal is deferred to the loop below because a Dictionary cannot be
                    // modified while it is enumerated.
                    loot_to_remove.Enqueue(l.id);
                }
            }

            while (loot_to_remove.Count > 0)
            {
                var remove_id = loot_to_remove.Dequeue();
                loot.Remove(remove_id);
                loot_changes.Enqueue(-remove_id);
                loot_changed = true;
            }
            Performance.PC.tock("Game_Map.update_loots()");
        }
        
        /// <summary>
        /// Moves the view by scroll_distance per call while scroll_rest is positive. If the display
        /// position did not change, for example at a map edge, the rest is zeroed so scrolling
        /// ends.
        /// </summary>
        public void update_scroll()
        {
            if (!scrolling)
            {
                return;
            }
            var last_x = display_x;
            var last_y = display_y;
            do_scroll(scroll_direction, scroll_distance);
            if (display_x == last_x && display_y == last_y)
            {
                scroll_rest = 0;
            }
            else
            {
                scroll_rest -= scroll_distance;
            }
        }

        /// <summary>
        /// The distance per frame doubles with each speed step: speed 4 gives 16 / 256 = 0.0625,
        /// speed 5 gives 0.125.
        /// </summary>
        internal float scroll_distance => (float)System.Math.Pow(2, scroll_speed) / 256;

        public WaterMap watermap { get => map.watermap; }

        /// <summary>
        /// 2 scrolls down, 4 left, 6 right and 8 up; any other value does nothing.
        /// </summary>
        public void do_scroll(int direction, float distance)
        {
            switch (direction)
            {
                case 2:
                    scroll_down(distance);
                    break;
                case 4:
                    scroll_left(distance);
                    break;
                case 6:
                    scroll_right(distance);
                    break;
                case 8:
                    scroll_up(distance);
                    break;
            }
        }

        /// <summary>
        /// Applies pending event additions and removals first, then advances stepping animations
        /// and updates every updatable event. Both counts are taken before their loops, so events
        /// appended during a loop wait until the next frame.
        /// </summary>
        public virtual void update_events()
        {
            refresh_event_changes();

            int e_count = stepping_events.Count;
            for (int i = 0; i < e_count; i++)
            {
                Game_Event game_event_i = stepping_events[i];
                // anime_count grows by one per frame. Once it exceeds animation_threshold, the
                // pattern cycles through 0 to 3, the sprite is queued for redraw and the count
                // restarts. With a threshold of 8, the pattern changes every 9 frames.
                game_event_i.anime_count += 1f;
                if (game_event_i.anime_count > game_event_i.animation_threshold)
                {
                    game_event_i.pattern = (game_event_i.pattern + 1) % 4;
                    add_extra_sprite(game_event_i);
                    game_event_i.anime_count = 0;
                }
            }

            int event_count = updatable_events.Count;

            for (int i=0; i < event_count; i++)
            {
                updatable_events[i].update();
            }
        }

        /// <summary>
        /// The in_extra_update_queue flag keeps each character's id in the queue at most once;
        /// release_event clears both.
        /// </summary>
        public void add_extra_sprite(Game_CharacterBase cb)
        {
            if (cb.in_extra_update_queue)
            {
                return;
            }
            spriteset_extra_sprites_to_update_queue.Add(cb.id);
            cb.in_extra_update_queue = true;
        }

        /// <summary>
        /// When events_changed is set, every event is rebuilt with setup_events and pending
        /// incremental changes are dropped. Otherwise queued changes are applied, up to 15 per
        /// call, or as many as were queued when all is true. A deferred removal is re-queued at the
        /// tail but still uses up one action, so a blocked entry cannot loop within one call.
        /// </summary>
        public void refresh_event_changes(bool all = false)
        {
            
            if (events_changed)
            {
                setup_events();
                map.event_changes.Clear();
                spriteset_event_changes.Clear();
                characters_changed = true;
                events_changed = false;
            }
            if (map.event_changes != null)
            {
                if (map.event_changes.Count > 0)
                {
                    int individual_actions = all ? map.event_changes.Count : Math.Min(15, map.event_changes.Count);
                    while (map.event_changes.Count > 0 && individual_actions > 0)
                    {
                        individual_actions--;
                        int event_change_id = map.event_changes.Dequeue();
                        if (event_change_id > 0) //is added
                        {
                            // For a positive id, an event already live is skipped. Otherwise it is
                            // created from map.events when an implementation exists. A failed
                            // creation is not reported, while a created or absent one is passed on
                            // to spriteset_event_changes.
                            if (events[event_change_id] != null)
                            {
                                continue;
                            }
                            Rpg.EventImplementation new_event_impl = null;
                            if (map.events.TryGetValue(event_change_id, out new_event_impl))
                            {
                                var new_event = create_gameevent(event_change_id, new_event_impl);

                                if (new_event == null)
                                {
                                    continue;
                                }
                            }
                            spriteset_event_changes.Enqueue(event_change_id);
                            continue;
                        }

                        // For a negative id, vehicles whose original event is gone are pruned
                        // first and every player recaches its vehicle. A removal for an event that
                        // a vehicle is based on is then discarded without re-queuing.
                        foreach (var v in vehicles.ToArray())
                        {
                            if (v.original_event == null)
                            {
                                vehicles.Remove(v);
                                foreach (var p in GameLogic.players)
                                {
                                    p?.recache_vehicle();
                                }
                            }
                        }

                        if (vehicles.Any(x => x.original_event.id == -event_change_id))
                        {
                            continue;
                        }
                        

                        Game_Event game_event = null; //is removed
                        if (events.TryGetValue(-event_change_id, out game_event))
                        {
                            // The removal goes back to the tail while any interpreter runs, while
                            // the event is battle locked or its own interpreter is running, or,
                            // outside the editor, while it is a creature inside the screen.
                            if (any_interpreter_running || game_event.battle_locked)
                            {
                                map.event_changes.Enqueue(event_change_id);
                                continue;
                            }
                            if (game_event != null)
                            {
                                if (game_event.creature)
                                {
                                    if (!is_editor)
                                    {
                                        if (game_event.inside_screen)
                                        {
                                            map.event_changes.Enqueue(event_change_id);
                                            continue;
                                        }
                                    }
                                }
                                if (game_event.interpreter != null && game_event.interpreter.is_running)
                                {
                                    map.event_changes.Enqueue(event_change_id);
                                    continue;
                                }

                                if (game_event.template.tags != null)
                                {
                                    if (game_event.template.tags.Contains(DataBase.system.bookmark_tag_id))
                                    {
                                        // Bookmarks and doors are dropped only when the map no
                                        // longer holds an implementation with this id.
                                        if (!map.events.ContainsKey(-event_change_id)) //keep bookmarks used by quest/others
                                        {
                                            GameLogic.island.remove_bookmark(GameLogic.island.island_id, this._map_id, game_event.id);
                                        }
                                    }
                                    if (game_event.template.get_tags(DataBase.system.door_tag_id, DataBase.system.stairs_down_tag_id, DataBase.system.stairs_up_tag_id))
                                    {
                                        if (!map.events.ContainsKey(-event_change_id)) //keep doors used by quest/others
                                        {
                                            GameLogic.island.remove_door(_map_id, game_event.id);
                                        }
                                    }
                                }

                                // The event is released before it leaves the dictionary. An id
                                // that is not live still reaches spriteset_event_changes as a
                                // removal.
                                release_event(game_event);
                                events.Remove(-event_change_id);
                            }
                            else
                            {
                                continue;
                            }
                            
                        }
                        spriteset_event_changes.Enqueue(event_change_id);
                    }
                }
            }
        }

        /// <summary>
        /// Creates an event by passing false to Game_Event.Create, marks this map as its temporary
        /// owner and registers it. Unlike create_gameevent, it does no refresh, no direction
        /// restore and no bookmark or door registration. Templates without pages yield null.
        /// </summary>
        protected Game_Event create_gameevent_for_filter(int new_event_id, Rpg.EventImplementation impl)
        {
			if (DataBase.event_templates[impl.template_id].pages.Length == 0)
			{
                return null;
			}

            
            var new_event = Game_Event.Create(GameLogic.island.island_id, _map_id, impl, false, out var event_data);

            if (new_event == null)
            {
                return null;
            }

            new_event.temporary_owner = this;
            events[new_event_id] = new_event;
            return new_event;
        }

        
        /// <summary>
        /// Builds and registers a live event for an implementation. The event enters events before
        /// refresh runs, which is refresh_editor in the editor. A saved direction is restored only
        /// when the stored data marks the position as changed and holds a positive direction.
        /// Bookmark and door tags register the event with the island, and the door entry uses the
        /// map's stored implementation for this id.
        /// </summary>
        protected Game_Event create_gameevent(int new_event_id, Rpg.EventImplementation impl)
        {
            if(DataBase.event_templates[impl.template_id].pages.Length == 0)
            {
                return null;
            }

            Game_EventData event_data = null;
            var new_event = Game_Event.Create(GameLogic.island.island_id, _map_id, impl, true, out event_data);

            if (new_event == null)
            {
                return null;
            }
            var template_ref = new_event.template;

            events[new_event_id] = new_event;

            if (is_editor)
            {
                new_event.refresh_editor();
            }
            else
            {
                new_event.refresh();
            }
            
            if (event_data != null)
            {
                if (event_data.position_changed)
                {
                    if (event_data.dir > 0)
                    {
                        new_event.sett_direction(event_data.dir);
                    }
                }
            }

            if (template_ref.tags != null)
            {
                if (template_ref.tags.Contains(DataBase.system.bookmark_tag_id))
                {
                    GameLogic.island.add_bookmark(GameLogic.island.island_id, _map_id,
                        new_event.template.name,
                        new_event.id, (int)new_event.x, (int)new_event.y, new_event.z);
                }
                if (template_ref.get_tags(DataBase.system.door_tag_id, DataBase.system.stairs_down_tag_id, DataBase.system.stairs_up_tag_id))
                {
                    GameLogic.island.add_door(GameLogic.island.island_id, _map_id,
                        new_event.template.name,
                        map.events[new_event.id]);
                }
            }

            return new_event;
        }

        /// <summary>
        /// Stores the event's data before it is disposed. It is taken out of the updatable list if
        /// updateable, otherwise out of the stepping list if it animates, and any queued
        /// extra-sprite update is removed.
        /// </summary>
        private void release_event(Game_Event new_event)
        {
            StoreEventData(new_event);
            if (new_event.updateable)
            {
                new_event.updateable = false;
                updatable_events.Remove(new_event);
            }
            else if (new_event.step_anime)
            {
                stepping_events.Remove(new_event);
            }
            if (new_event.in_extra_update_queue)
            {
                spriteset_extra_sprites_to_update_queue.Remove(new_event.id);
                new_event.in_extra_update_queue = false;
            }
            new_event.dispose();
        }

        /// <summary>
        /// The tile value is divided by 48 to get the tileset entry, so 100 gives 2. Flag 0x0010
        /// blocks every direction; otherwise the cell is passable when the requested bit is clear.
        /// </summary>
        internal bool check_passage(int x, int y, int z, int bit)
        {
            
            var tileid = map.tiles[x, y, z] / 48;
            int flag = GameLogic.tileset[tileid].flags;
            if ((flag & 0x0010) > 0) { return false; }//(全方向)通行不可
            if ((flag & bit) == 0) { return true; }//通行可
            return false;//通行不可
        }

        internal int tile_id(int x, int y, int z)
        {
            return (int)map.tiles[x, y, z] / 48;
        }

        internal int carpet_id(int x, int y, int z, int layer)
        {
            return (int)map.get_carpet_autotile(x, y, z, layer) / 48;
        }

        [Obsolete]
        internal bool passable(int x, int y, int z, int d)
        {
            // Shift binds tighter than &, so d values 2, 4, 6 and 8 test bits 1, 2, 4 and 8.
            return check_passage(x, y, z, 1 << (d / 2 - 1) & 0x0f);
        }

        [Obsolete]
        internal bool boat_passable(int x, int y, int z)
        {
            return check_passage(x, y, z, 0x0200);
        }

        [Obsolete]
        internal bool ship_passable(int x, int y, int z)
        {
            return check_passage(x, y, z, 0x0400);
        }

        [Obsolete]
        internal bool airship_land_ok(int x, int y, int z)
        {
            // Landing needs bit 0x0800 clear and all four bits that passable tests clear.
            return check_passage(x, y, z, 0x0800) && check_passage(x, y, z, 0x000f);
        }

        /// <summary>
        /// True when any of the bits in bit is set on the tileset entry; ladder, bush and
        /// damage_floor each check valid first and then ask for one bit.
        /// </summary>
        internal bool layered_tiles_flag(int x, int y, int z, int bit)
        {
            
            var tileid = map.tiles[x, y, z] / 48;
            int flag = GameLogic.tileset[tileid].flags;
            if ((flag & bit) != 0) { return true; }//所属属性あり
            return false;//所属属性なし
        }

        internal bool ladder(int x, int y, int z)
        {
            return valid(x, y, z) && layered_tiles_flag(x, y, z, 0x20);
        }

        /// <summary>
        /// Places an event and tags it with its creator. A player owner sets player_creator, adds a
        /// Variable customization holding 41 and the index plus one, counts a placed-events
        /// statistic and schedules a delayed call. Any other owner gives -1.
        /// override_placement_check adds a Switch customization, and new customizations are
        /// appended to existing ones. Collider templates refresh the navmesh.
        /// </summary>
        public EventImplementation gameplay_addEvent(int template_id, int variant_id, float xf, float yf, int z, Game_Character owner, bool override_placement_check)
        {
            var event_added = gameplay_addEventNoCreator(template_id, variant_id, xf, yf, z);

            List<Rpg.Customization> customizations = new List<Customization>();
            if (owner is Game_Player player)
            {
                event_added.player_creator = player.player_index;
                customizations.Add(new Customization { type = Customization.Type.Variable, data = new int[] { 41, event_added.player_creator + 1 } });

                var variable_id = 232;
                GameLogic.statistics[player.player_index].IncreaseSteps(StatType.PlacedEvents, 1);
                GameLogic.event_scheduler.delay(((Game_Player)owner).player_index, GameLogic.island.island_id, GameLogic.map.map_id, event_added.id, 0, variable_id, 0.16666667f, true);
            }
            else
            {
                event_added.player_creator = -1;
            }

            if (override_placement_check)
            {
                customizations.Add(new Customization { type = Customization.Type.Switch, data = new int[] { 90, 1} });
            }
            if (customizations.Count > 0)
            {
                if (event_added.customizations == null)
                    event_added.customizations = customizations.ToArray();
                else
                    event_added.customizations = event_added.customizations.Concat(customizations).ToArray();
            }

			if (Map.eventTemplateIdsThatAreColliders.Contains(event_added.template_id))
			{
                Game_AINavMesh.refresh(event_added, Game_MapChange.Type.SolidEventCreated);
            }
            
            return event_added;
        }

		/// <summary>
		/// Splits float coordinates into tile and offset, so xf 12.75 gives x 12 and dx 0.75.
		/// Events already on the cell are erased (tag 47) or dropped (tag 72) before map.add_event.
		/// player_added_events then keeps one entry per id, and stored gameEventData for that id is
		/// discarded.
		/// </summary>
		internal EventImplementation gameplay_addEventNoCreator(int template_id, int variant_id, float xf, float yf, int z)
		{
			int x = (int)xf;
			int y = (int)yf;
			float dx = xf - x;
			float dy = yf - y;

			var all_events = GameLogic.map.events_xy(x,y,z);
			foreach (var e in all_events)
			{
				if (e.erased)
				{
					continue;
				}
				if (e.template.get_tag(47))
				{
					e.erase();
				}
				else if (e.template.get_tag(72)) //only items use it
				{
					e.drop_self(false);
				}
			}

			EventImplementation imp = new EventImplementation 
			{ 
				template_id = template_id, variant_id = variant_id,
				x = x, y = y, z = z,
				dx = dx, dy = dy,
			};
			map.add_event(imp, true);

            var event_added = player_added_events.FirstOrDefault(xx=>xx.id==imp.id);

            if (event_added != null)
            {
                player_added_events.Remove(event_added); 
            }
            player_added_events.Add(imp);

			if (gameEventData.ContainsKey(imp.id))
            {
                gameEventData.Remove(imp.id);
            }

            return imp;
        }

		internal bool bush(int x, int y, int z)
		{
			return valid(x, y,z) && layered_tiles_flag(x, y, z, 0x40);
		}

		/// <summary>
		/// The edit is bracketed by begin and end calls, and the tilemap is refreshed before the
		/// bracket closes.
		/// </summary>
		internal void gameplay_changeCarpet(int x, int y, int z, int tileset_id)
		{
            gameplay_begin_carpet_editing(new Point3(x, y, z));
            ChangeCarpet(x, y, z, tileset_id, false);
            full_tiles_refresh();
            gameplay_end_carpet_editing();
        }

		/// <summary>
		/// Clears events standing on the layer below (tag 47 erased, tag 72 dropped) and changes
		/// the tile. When a batch operation exists, it also refreshes tiles and water, recalculates
		/// shadows for every column the batch marked, and recomputes bush depth and z for party
		/// characters. The change is recorded in player_changed_tiles, a removal as 1, and the
		/// navmesh is refreshed.
		/// </summary>
		internal void gameplay_changeTile(int x, int y, int z, uint tile_id)
		{
            var all_events = GameLogic.map.events_xy(x, y, z - 1);
            foreach (var e in all_events)
            {
                if (e.erased)
                {
                    continue;
                }
                if (e.template.get_tag(47))
                {
                    e.erase();
                }
                else if (e.template.get_tag(72)) //only items use it
                {
                    e.drop_self(false);
                }
            }


			var change_op=editorsetup_change_tile(x, y, z, tile_id, false);


			if (batch_refresh_operation != null)
			{
				// The marked cells are copied first because the matrix is cleared before they are
				// used.
				var all_check_tiles = batch_refresh_operation.shadow_update_matrix2.with_indices.ToArray();
				batch_refresh_operation.shadow_update_matrix2.Clear();
				full_tiles_refresh();
				water.full_water_refresh();
				foreach (var p in all_check_tiles)
				{
					gameplay_recalc_shadows(p.x, p.y);
				}
				foreach (var party in GameLogic.parties)
				{
					if (party == null)
					{
						continue;
					}
					foreach (var member in party.members)
					{
						if (member is Game_Actor actor && actor.character != null)
						{
							actor.character.update_bush_depth();
							actor.character.z = actor.character.calc_z();
						}
					}
				}
			}
            if (tile_id == 0)
            {
                player_changed_tiles[x, y, z] = 1;
            }
            else
            {
                player_changed_tiles[x, y, z] = map.tiles[x, y, z];
            }
            Game_AINavMesh.refresh(change_op);
        }

		/// <summary>
		/// Rebuilds one column's shadows from its land height map. All nonzero shadows are cleared
		/// first. Each height except the last then gets shadow 16, and when y is above 0, column y
		/// - 1 is shaded from that height up to the next wherever the tile one layer above is
		/// greater than 1. The last height gets 0. Example: heights [2, 5] shade z 2 here and may
		/// shade z 2 to 4 at y - 1.
		/// </summary>
		private void gameplay_recalc_shadows(int x, int y)
		{
            var ground_height_map = map.new_land_height_map[x, y];
            int z = 0;
			for (z = 0; z < map.depth; z++)
			{
				if (map.shadows[x, y, z] > 0)
				{
					gameplay_change_shadow(x, y, z, 0);
				}
			}
			if(ground_height_map == null)
            {
                return;
            }
            for (int i=0; i<ground_height_map.Length - 1; i++)
			{
				z = ground_height_map[i];

				gameplay_change_shadow(x, y, z, 16);
				for (int z_rest = z; y > 0 && z_rest < ground_height_map[i + 1]; z_rest++)
				{
					if (map.tiles[x, y-1, z_rest + 1] > 1)
					{
						editorsetup_change_shadow(x, y - 1, z_rest, 16, true);
					}
				}
			}

			z = ground_height_map.Last();
			gameplay_change_shadow(x, y, z, 0);
		}

		/// <summary>
		/// Only outside maps take shadow changes, and unchanged values are ignored.
		/// player_changed_shadows stores the id plus one, so clearing to 0 is recorded as 1. Each
		/// change queues the cell for the tilemap.
		/// </summary>
		internal void gameplay_change_shadow(int x, int y, int z, uint shadow_id)
		{
			if (!outside)
			{
				return;
			}

			if (map.shadows[x,y,z]==shadow_id)
            {
                return;
            }
            if (player_changed_shadows != null)
            {
                player_changed_shadows[x, y, z] = shadow_id+1;
            }
            map.shadows[x, y, z] = shadow_id;
            GameLogic.tileset.tilemap_change.Enqueue(new int[] { x, y, z });
        }
        
		/// <summary>
		/// Unlike gameplay_changeTile, records the resulting tile value as is, even when it is 0.
		/// </summary>
		internal void gameplay_changeLockedTile(int x, int y, int z, uint tile_id)
		{
            var change_op=editorsetup_change_locked_tile(x, y, z, tile_id, false);
            full_tiles_refresh();
            player_changed_tiles[x, y, z] = map.tiles[x, y, z];
        }

        internal bool damage_floor(int x, int y, int z)
        {
            return valid(x, y, z) && layered_tiles_flag(x, y, z, 0x100);
        }

        /// <summary>
        /// The area table is indexed by x and y only; z takes part only in the validity check, and
        /// invalid cells give 0.
        /// </summary>
        internal uint area_id(int x, int y, int z)
        {
            if (!valid(x, y, z)) { return 0; }
            return map.area_table[x, y];
        }

        /// <summary>
        /// Locks centering and sets up the scroll. update_scroll consumes scroll_rest, but ending
        /// the scroll does not unlock centering; that needs unlock_centering.
        /// </summary>
        public void start_scroll(int direction, int distance, int speed)
        {
            centering_locked = true;
            scroll_direction = direction;
            scroll_rest = distance;
            scroll_speed = speed;
        }
        /// <summary>
        /// unblocks player centering
        /// </summary>
        public void unlock_centering()
        {
            centering_locked = false;
        }

        public bool scrolling => scroll_rest > 0;

        public bool outside => map.id == 10;

		/// <summary>
		/// Lazily yields row-major ids of the chunks in a window around the chunk, clamped to the
		/// map. The window reaches the visible chunk counts in every direction, plus depth_offset
		/// extra rows toward larger y. Arguments of -1 take the map's fields when enumeration
		/// starts. Example: depth 16, tileDepth 32 and chunk_size 16 give an offset of 16*32/32/16
		/// + 1 = 2.
		/// </summary>
		internal IEnumerable<int> chunk_ids_close_to(int current_chunk_id, int visible_chunks_x = -1, int visible_chunks_y = -1)
        {
            if (visible_chunks_x == -1)
            {
                visible_chunks_x = this.visible_chunks_x;
            }
            if (visible_chunks_y == -1)
            {
                visible_chunks_y = this.visible_chunks_y;
            }

            int size_x_s = size_in_chunks_x;
            int size_y_s = size_in_chunks_y;

            int cx = current_chunk_id % size_x_s;
            int cy = current_chunk_id / size_x_s;

            int minx_c = Math.Max(0, Math.Min(cx - visible_chunks_x, size_x_s - 1));
            int miny_c = Math.Max(0, Math.Min(cy - visible_chunks_y, size_y_s - 1));

            int maxx_c = Math.Max(0, Math.Min(cx + visible_chunks_x, size_x_s - 1));

            int depth_offset = (map.depth * GraphicSettings.tileDepth / 32 / GraphicSettings.chunk_size) + 1; //add +1 
            int maxy_c = Math.Max(0, Math.Min(cy + visible_chunks_y + depth_offset, size_y_s - 1));
            for (int x = minx_c; x <= maxx_c; x++)
            {
                for (int y = miny_c; y <= maxy_c; y++)
                {
                    yield return x + y * size_x_s;
                }
            }
        }

		/// <summary>
		/// Builds the same window from chunk coordinates; the pair -9999, -9999 yields nothing.
		/// </summary>
		internal IEnumerable<int> chunk_ids_close_to_xy(int chunk_x, int chunk_y, int visible_chunks_x = -1, int visible_chunks_y = -1)
		{
			if (visible_chunks_x == -1)
			{
				visible_chunks_x = this.visible_chunks_x;
			}
			if (visible_chunks_y == -1)
			{
				visible_chunks_y = this.visible_chunks_y;
			}

            if (chunk_x == -9999 && chunk_y == -9999) { yield break; }

			int size_x_s = size_in_chunks_x;
			int size_y_s = size_in_chunks_y;

			
			int minx_c = Math.Max(0, Math.Min(chunk_x - visible_chunks_x, size_x_s - 1));
			int miny_c = Math.Max(0, Math.Min(chunk_y - visible_chunks_y, size_y_s - 1));

			int maxx_c = Math.Max(0, Math.Min(chunk_x + visible_chunks_x, size_x_s - 1));

			int depth_offset = (map.depth * GraphicSettings.tileDepth / 32 / GraphicSettings.chunk_size) + 1; //add +1 
			int maxy_c = Math.Max(0, Math.Min(chunk_y + visible_chunks_y + depth_offset, size_y_s - 1));
			for (int x = minx_c; x <= maxx_c; x++)
			{
				for (int y = miny_c; y <= maxy_c; y++)
				{
					yield return x + y * size_x_s;
				}
			}
		}

		/// <summary>
		/// Entries are null for unloaded chunks, since unload_chunks clears their slots.
		/// </summary>
		internal IEnumerable<Game_Chunk> chunks_close_to(int current_chunk_id, int visible_chunks_x = -1, int visible_chunks_y = -1)
        {
            return chunk_ids_close_to(current_chunk_id, visible_chunks_x, visible_chunks_y).Select(id => chunks[id]);
        }

        /// <summary>
        /// Ceiling division: a width of 100 with Chunk.size 32 gives 4 chunks.
        /// </summary>
        public int size_in_chunks_x => (width + Rpg.Chunk.size-1)/ Rpg.Chunk.size;
        public int size_in_chunks_y => (height + Rpg.Chunk.size - 1) / Rpg.Chunk.size;
    }
}
