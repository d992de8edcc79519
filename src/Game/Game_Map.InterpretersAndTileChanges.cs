using System;
using System.Collections.Generic;
using System.Linq;

using PELRILOR.Base;
using PELRILOR.Base.Performance;
using PELRILOR.Rpg;




#if IOS

using memory_stream = System.IO.MemoryStream;
using memory_stream_new = System.IO.MemoryStream;
using System.IO.Compression;
using SharpZipLib;

#elif Xamarin_Android
using memory_stream = System.IO.MemoryStream;
using memory_stream_new = System.IO.MemoryStream;
using System.IO.Compression;
using SharpZipLib;
#else
using memory_stream = Microsoft
    .IO.RecyclableMemoryStream;

using memory_stream_new = Microsoft
    .IO.RecyclableMemoryStream;


#endif

namespace PELRILOR.Game
{
    public partial class Game_Map : IBinarizable
    {
        private void StoreEventData(Game_Event new_event)
        {
            if (new_event == null) throw new NullReferenceException(nameof(new_event));
            var impl_found = (map.events.TryGetValue(new_event.id, out var impl));
            if (!impl_found)
                return;
            if (impl == null)
                throw new NullReferenceException(nameof(impl));

            bool new_position;

            //null version, as long as event data is the same, floating point version
            if ((new_event.template?.id != impl.template_id))
                new_position = true;
            else
            {
                var floatdiffx = new_event.x - (impl.x + impl.dx);
                if (floatdiffx * floatdiffx > 0.0001f) //if diff is more than 0.0001f, set new position true
                    new_position = true;
                else
                {
                    var floatdiffy = new_event.y - (impl.y + impl.dy);
                    if(floatdiffy * floatdiffy > 0.0001f) //if diff is more than 0.0001f, set new position true
                        new_position = true;
                    else
                        new_position = false;
                }
                    
            }

            var doesnt_have_event_data = new_position 
                || new_event.erased
                || (new_event.inventory != null) 
                    || new_event.save_character_name;

            if( ! doesnt_have_event_data)
            {
                if (new_event.null_or_default_state_variables_switches())
                {
                    return; //no changes made, return.
                }
            }




            var mapEventData = new Game_EventData(new_event);

           



            if (new_position)
            {
                if (map == null)
                    throw new NullReferenceException(nameof(map));
                var new_chunk_id = map.get_chunk_id(new_event.x, new_event.y); //chunk id of new position
                if (new_event.template == null)
                {
                    MyDebug.LogMessage(LogType.FileNotFound,
                        $"new_event.template null in storeeventdata isl:{GameLogic.island.island_id} ev_id:{new_event.id}");
                    return;
                }
                

                if (new_chunk_id < 0 && new_event.template.get_tag(TagType.KeepEvenOutsideWorld))
                    return;//dont go forward
                
                mapEventData.setPosition(new_event);
                map.assign_to_chunk(new_event.id, new_chunk_id);

                if (new_chunk_id < 0 && outside)
                {
                    if (GameLogic.island == null)
                        throw new NullReferenceException(nameof(GameLogic.island));
                    if (new_events_outside_island_boundaries_temp == null)
                        throw new NullReferenceException(nameof(new_events_outside_island_boundaries_temp));

                    
                    new_events_outside_island_boundaries_temp.Add(new Game_World.WorldEvent_Data(new_event.implementation,
                        mapEventData, GameLogic.island.island_id, map_id));
                }
                else if(new_chunk_id != impl.assigned_chunk)
                {
                    if (eventsThatChangedChunk == null)
                        throw new NullReferenceException(nameof(eventsThatChangedChunk));
                    //sometimes an event changes chunks when positioned at the edge of a chunk. This won't be corrected at chunk removal time 
                    //and will cause problems during wipes (events will wipe but not be removed, causing a duplicate on next loading of map)
                    //checking for this event at chunk wipe is too expensive, so with every event position change, we check for this
                    //amend the events chunks here (for position changes on outside)
                    map.assign_to_chunk(new_event.id, new_event.x, new_event.y);
                    eventsThatChangedChunk.Add(new_event.id);
                }
            }

            if (gameEventData == null)
            {
                throw new NullReferenceException(nameof(gameEventData));
            }

            

            gameEventData[new_event.id] = mapEventData;
        }

        public void update_interpreters()
        {
            PC.tick("Game_Map.update_interpreter()");
            any_interpreter_running = false;
            foreach (var interpreter in interpreters)
            {
                update_interpreter(interpreter);
                if (interpreter.is_running)
                    any_interpreter_running = true;
            }
            PC.tock("Game_Map.update_interpreter()");
        }
        private void update_interpreter(Game_Interpreter interpreter)
        {
            do
            {
                interpreter.update();
                if (interpreter.is_running)
                    return;
                if (interpreter.event_id > 0)
                {
                    var ev = events[interpreter.event_id];
                    if (ev != null)
                    {
                        ev.unlock();
                        ev.refresh_is_updateable();
                    }

                    interpreter.clear();
                }

            } while (setup_starting_event());
        }




        internal bool setup_starting_event()
        {
            if (setup_combo_events()) //for combo <events on event triggers>. Combo be another common event or a map event activation
                return true;


            if (setup_autorun_common_event() != null)
                return true;



            return false;
        }

        private bool setup_combo_events()
        {

            //combo events 
            var reserved_events_count = GameLogic.temp.reserved_events.Count;

            bool found = false; //probably not needed, i think the issue it solves is where if one event doesnt get setup due
                                //to it having the interpreter till running, the others will skip over it, even if those others
                                //are available to run, but we will restore them if they are skipped now, there should be NO other
                                //bugs related to setup in this function

            while (reserved_events_count > 0)
            {
                var reserved_event = GameLogic.temp.reserved_events.Dequeue();
                reserved_events_count--;
                var common_event_id = reserved_event.common_event_id;
                var player_index = reserved_event.player_index;

                if (GameLogic.players.ElementAtOrDefault(player_index) == null) //try other player! just for testing // because of the editor/testing modes, we have to double check, we're crash sources
                    player_index = 0;

                var map_event_id = reserved_event.map_event_id;

                if (common_event_id > 0)
                {
                    if (interpreters[player_index].is_running)
                        GameLogic.temp.requeue_event(reserved_event);
                    else
                    {
                        if (map_event_id > 0)
                            interpreters[player_index].setup(player_index, DataBase.common_events[common_event_id].list, map_event_id,
                                common_event_id);
                        else
                            interpreters[player_index].setup(player_index, DataBase.common_events[common_event_id].list, -player_index,
                                common_event_id); //id is negative so its not allowed to setup non-zero/non-player event modifications
                        interpreters[player_index].island_id = reserved_event.island_id;
                        interpreters[player_index].map_id = reserved_event.map_id;
                        interpreters[player_index].update();

                        if(interpreters[player_index].bypass == false)
                            found = true;

                        if (interpreters[player_index].is_running)
                        {
                            if (interpreters[player_index].bypass == false) //if bypass is set, we don't want to return
                                return true;
                        }
                    }

                }
                else
                {
                    if (GameLogic.players[player_index].busy || interpreters[player_index].is_running)
                    {
                        GameLogic.temp.requeue_event(reserved_event);
                    }
                    else
                    {
                        var ev = events[map_event_id];
                        if (ev != null)
                        {
                            if (ev.updateable == false)
                            {
                                ev.updateable = true;
                                change_event_update_type(ev);
                            }

                            interpreters[player_index].setup(player_index, ev.list, ev.id);

                            interpreters[player_index].update();
                            
                            
                            if (interpreters[player_index].bypass == false) //if bypass is set, we don't want to return
                                found = true;

                            if (interpreters[player_index].is_running)
                            {
                                if(interpreters[player_index].bypass == false) //if bypass is set, we don't want to return 
                                    return true;
                            }



                            ev.refresh_is_updateable();
                        }
                    }
                }
            }

            return found;
        }

        internal void enqueue_event_start(int player_index, Game_Event game_Event)
        {
            if (game_Event.start() == false)
                return; //don't enqueue

            if (interpreters[player_index] == null || interpreters[player_index].is_running)
                if (game_Event.trigger != EventTrigger.Autorun)
                    return;
            //is it already in the queue?
            if (GameLogic.temp.reserved_events.Any(x => x.common_event_id == 0 && x.map_event_id == game_Event.id))
                return;

            //is it currently being run?
            if (game_Event.trigger != EventTrigger.PlayerTouch)
                if (interpreters.Any(x => x.event_id == game_Event.id))
                    return;




            GameLogic.temp.reserve_map_event(player_index, game_Event.id);
            
        }
        
        internal void dequeue_event_start(int id)
        {
            GameLogic.temp.dequeue_map_events_from_id(id);
        }

        internal CommonEvent setup_autorun_common_event()
        {

            CommonEvent ev = null;
            if (GameLogic.players[0].busy || interpreters[0].is_running) //only looking at player 0 events
                return ev;

            foreach (var ev_ in DataBase.common_events)
            {
                if (ev_ != null && ev_.autorun && Game_CommonEvent.switch_ok(ev_))
                {
                    ev = ev_;
                    break;
                }
            }



            if (ev == null) //reserve event if there's nothing else to do
                if (after_load_index < DataBase.common_events.Length)
                {
                    while (after_load_index < DataBase.common_events.Length)
                    {
                        var ev_ = DataBase.common_events[after_load_index];
                        after_load_index++;
                        if (ev_ != null && ev_.after_load)
                        {
                            ev = ev_;
                            break;
                        }
                    }
                }

            if (ev != null) //reserve event if there's nothing else to do
            {
                var player_index = GameLogic.players[0].player_index;
                interpreters[player_index].setup(player_index, ev.list, 0, ev.id);
            }

            return ev;

        }

        public Game_TileChange editorsetup_change_locked_tile(int x, int y, int z, uint new_tile_id, bool ignore_autotile = false, bool ignore_height = false, bool is_batch = false)
        {
            var to_lock = false;
            if (isLockedTile(x, y, z)) 
            { 
                to_lock = true; 
                UnLockTile(x, y, z); 
            }
            var change = editorsetup_change_tile(x, y, z, new_tile_id, ignore_autotile, ignore_height, is_batch);
            if (to_lock) LockTile(x, y, z);
            return change;
        }

        public Game_TileChange editorsetup_change_tile(int x, int y, int z, uint new_tile_id, bool ignore_autotile = false, bool ignore_height = false, bool is_batch = false)
        {
            var old_tileinfo_id = map.tiles[x, y, z];
            var new_tileinfo_new = new_tile_id / 48;

            if (new_tileinfo_new == 0)
                new_tile_id = 0;

            if (isLockedTile(x, y, z))
            {
                //Don't allow players to revert tiles to background (only devs can)
                if (new_tile_id != 0 && old_tileinfo_id / 48 == 0) return null;
                if (new_tile_id / 48 == 0 && old_tileinfo_id / 48 != 0) return null;
            }

            if (new_tile_id == old_tileinfo_id)
            {
                if (new_tile_id == 0)
                {
                    if (map.carpet_autotile[x, y, z] != null)
                        ChangeCarpet(x, y, z, null, ignore_autotile, ignore_height, is_batch);
                }

                return null;
            }

            if (map.outside)
            {
                if (old_tileinfo_id == 0) //empty, was something at one point, otherwise we won't get here
                    water.wall_added(x, y, z);
                if (new_tile_id == 0)
                    water.wall_removed(x, y, z);
            }
            

            if (new_tileinfo_new > 0 && ignore_autotile == false)
            {
                if(DataBase.tiles[(int)new_tileinfo_new].autotile)
                {
                    if (is_batch)
                    {
                        if (old_tileinfo_id / 48 == new_tileinfo_new)
                        {
                            new_tile_id = old_tileinfo_id;
                        }
                        else
                            new_tile_id = new_tileinfo_new * 48;
                    }
                    else
                    {
                        new_tile_id = new_tileinfo_new * 48 + map.autotile_id(x, y, z, new_tileinfo_new);
                    }

                }  
            }
            
            
            
            map.tiles[x, y, z] = new_tile_id;
            if (user_syncronization_autoincrement_version >= 0)
            {
                user_syncronization_autoincrement_version++;
                GameLogic.island.external_map_dirty = true;
            }
            GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z });


            refresh_walltile(x, y, z, new_tile_id);
            refresh_bordertile(x, y, z, new_tile_id);

            if (valid(x, y - 1, z))
            {
                refresh_walltile(x, y - 1, z, map.tiles[x, y - 1, z]);

                if (valid(x - 1, y - 1, z) && map.tiles[x - 1, y, z] == 0)
                {
                    refresh_walltile(x - 1, y - 1, z, map.tiles[x - 1, y - 1, z]);
                }

                if (valid(x + 1, y - 1, z) && map.tiles[x + 1, y, z] == 0)
                {
                    refresh_walltile(x + 1, y - 1, z, map.tiles[x + 1, y - 1, z]);
                }
            }

                var i = old_tileinfo_id / 48;

            if (batch_refresh_operation == null)
                batch_refresh_operation = new BatchTileOperation(width, height, depth);

            if(new_tileinfo_new <= 0)
            {
                if (map.carpet_autotile[x, y, z] != null)
                    ChangeCarpet(x, y, z, null, ignore_autotile, ignore_height, is_batch);
            }
            else
            {
                var wall_id = DataBase.tiles[(int)new_tileinfo_new].wall_id;

                var t = wall_id == 0 ? null : DataBase.tiles[(int)wall_id];

                if (z > 0 && t != null && t.transparent == false && GameLogic.map.is_editor)
                    map.clear_carpet(x, y, z - 1);
            }
            batch_refresh_operation.AddTileChange(i, new_tileinfo_new, x, y, z);

            return new Game_TileChange(i, new_tileinfo_new, x, y, z);
            
        }

        private void gameplay_update_shadow(int x, int y, int z, uint new_tileinfo_id, uint old_tileinfo_id)
        {
            if (new_tileinfo_id > 0 && old_tileinfo_id <= 0)
            {
                //Entering new tile above a wall, update that wall shading
                if (map.land_height_map[x, y] > z)
                    gameplay_change_shadow(x, y, z, 16);


                if (map.tiles[x, y, z - 1] == 0)
                {
                    var new_land_height = map.calc_land_height(x, y, z - 1);
                    if( map.tiles[x,y, new_land_height] != 0)
                        gameplay_change_shadow(x, y, new_land_height, 16);
                }
                else
                {
                    gameplay_change_shadow(x, y, z - 1, 0);
                }
                
            }
            
            else if (new_tileinfo_id <= 0 && old_tileinfo_id > 0)
            { 
                //Removing tile above wall
                var shadow_id = map.shadows[x, y, z];

                if (shadow_id == 0)
                {
                    if (z >= map.depth - 1 || map.tiles[x, y, z + 1] == 0)
                    {
                        var new_land_height = map.calc_land_height(x, y, z - 2);//dont start incase we are in tile_above_type_id stuff!
                        if (map.tiles[x, y, new_land_height] != 0)
                            gameplay_change_shadow(x, y, new_land_height, 0);
                    }
                }

                gameplay_change_shadow(x, y, z, 0);
            }
        }

        public void editorsetup_change_area(int x, int y, uint tile_id, bool holding_shift, bool v, bool is_batch)
        {
            map.area_table[x, y] = tile_id;

            var z = map.land_height_map[x, y];

            GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z });
        }

        public void editor_change_shadow(int x, int y, int z, uint shadow_id, bool holding_shift, bool v, bool is_batch)
        {
            var on_wall = false;
            if (map.tiles[x, y, z] == 0)
            {
                if (map.wall_autotile[x, y, z + 1] > 1)
                    on_wall = true;
                else
                    z = map.calc_land_height(x, y, z);
            }

            editorsetup_change_shadow(x, y, z, shadow_id, on_wall);
        }

        public void editorsetup_change_shadow(int x, int y, int z, uint shadow_id, bool on_wall)
        {
            if (!outside) return;
            map.shadows[x, y, z] = shadow_id;
            if (on_wall)
                GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z + 1 });
            else
                GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z });
        }

        public void ChangeCarpet(int x, int y, int z, int new_carpet_tile_id, bool ignore_autotile = false, bool ignore_height=false, bool is_batch = false)
        {
            var carpet_autotileinfo_id = (uint)(new_carpet_tile_id * 48);
            var carpet_layer = DataBase.tiles[new_carpet_tile_id].layer;

            var new_carpet_ids  = new uint[Math.Max(carpet_layer, 3)];

            for (int i = 0; i < new_carpet_ids.Length; i++)
                new_carpet_ids[i] = uint.MaxValue;

            new_carpet_ids[carpet_layer - 1] = carpet_autotileinfo_id;

            ChangeCarpet(x, y, z, new_carpet_ids, ignore_autotile, ignore_height, is_batch);
        }

        public void ChangeCarpet(int x, int y, int z, uint[] new_carpet_ids, bool ignore_autotile = false, bool ignore_height=false, bool is_batch = false)
        {
            var tile_is_not_empty = map.tiles[x, y, z] != 0;

            var old_carpet_ids = map.carpet_autotile[x, y, z];
            if (new_carpet_ids == old_carpet_ids)
                return;// nothing to do here. sensical.

            if (new_carpet_ids == null) new_carpet_ids = new uint[old_carpet_ids.Length];
            else if (old_carpet_ids != null && new_carpet_ids.Length < old_carpet_ids.Length) Array.Resize(ref new_carpet_ids, old_carpet_ids.Length);

            if (old_carpet_ids == null) old_carpet_ids = new uint[new_carpet_ids.Length];
            else if(old_carpet_ids.Length < new_carpet_ids.Length) Array.Resize(ref old_carpet_ids, new_carpet_ids.Length);

            var max_length = Math.Max(new_carpet_ids.Length, old_carpet_ids.Length);
            bool this_tile_is_not_carpet = false;

            for (int u = 0; u < max_length; u++)
            {

                var new_carpet_tile_id = new_carpet_ids[u];

                if (new_carpet_tile_id == uint.MaxValue)
                    continue;
                var new_carpet_tileinfo_id = new_carpet_tile_id / 48;


                var layer = u + 1;

                var old_carpet_tile_id = old_carpet_ids[u];

                if (new_carpet_tile_id == old_carpet_tile_id)
                    continue;

                if (new_carpet_tileinfo_id > 0 && ignore_autotile == false)
                {
                    if (DataBase.tiles[(int)new_carpet_tileinfo_id].autotile)
                    {
                        if (is_batch)
                        {
                            if (old_carpet_tile_id / 48 == new_carpet_tileinfo_id)
                            {
                                new_carpet_tile_id = old_carpet_tile_id;
                            }
                            else
                                new_carpet_tile_id = new_carpet_tileinfo_id * 48;
                        }
                        else
                        {
                            new_carpet_tile_id = new_carpet_tileinfo_id * 48 + map.carpet_autotile_id(x, y, z, new_carpet_tileinfo_id);
                        }
                    }
                }

                var old_carpet_tileinfo_id = old_carpet_ids[u] / 48;

                if (batch_refresh_operation == null)
                    batch_refresh_operation = new BatchTileOperation(width, height, depth);
                
                if (tile_is_not_empty)
                {
                    map.set_carpet_autotile(x, y, z, layer, new_carpet_tile_id);
                    GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z });
                    batch_refresh_operation.AddCarpet(old_carpet_tileinfo_id, new_carpet_tileinfo_id, x, y, z, layer);
                    continue;
                }
                else
                {
                    var new_carpet_tile_info = DataBase.tiles[(int)new_carpet_tileinfo_id];
                   
                    if (map.watermap != null)
                    {
                        if (new_carpet_tile_info.liquid)
                        {
                            if (map.watermap.watercells[x, y, z] != null ||
                                map.watermap.water_autotile_map[x, y, z] != 0)
                            {
                                this_tile_is_not_carpet = true;
                                map.set_carpet_autotile(x, y, z, layer, new_carpet_tile_id);
                                GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z });
                                batch_refresh_operation.AddCarpet(old_carpet_tileinfo_id, new_carpet_tileinfo_id, x, y, z, layer);
                                continue;
                            }
                        }

                        batch_refresh_operation.AddCarpet(old_carpet_tileinfo_id, 0u, x, y, z, layer);
                    }
                }

                
            }
            if (tile_is_not_empty == false && this_tile_is_not_carpet == false)
            {
                //no layer changes, so in this special case we need to manually update
                map.carpet_autotile[x, y, z] = null;
                GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z });
            }

        }



        public int[] scan_tags(float cx, float cy, float search_tile_radius, float search_tile_radius_recursive
            , int[] tags_to_search, out Game_Event[] all_found_events)
        {

            List<Game_Event> found_events = new List<Game_Event>();

            

            Predicate<Game_Event> condition =
                    x =>
                    {
                        if (found_events.Count > 0 && found_events.Contains(x)) return false; //already added this one!

                        if (x.erased)
                            return false;

                        if (x.template.get_tag(TagType.Forever)) return true;
                        if (x.template.tags == null) return false;
                        return x.template.tags.Any(y => tags_to_search.Contains(y));
                    };

            found_events.AddRange(
                    events_in_range_condition(
                        cx,
                        cy,
                        search_tile_radius,
                        condition).ToList());


            //first, scan for events around the center using the tag condition
            //then go over all the ones found and perform a similar search around them using search_tile_radius_recursive (recursively this time)
            Queue<Game_Event> to_recurse = new Queue<Game_Event>(found_events);
            
            while (to_recurse.Count > 0)
            {

                var ev = to_recurse.Dequeue();
                var res = events_in_range_condition(
                        ev.x,
                        ev.y,
                        search_tile_radius_recursive,
                        condition).ToList();

                foreach(var rev in res)
                {
                    to_recurse.Enqueue(rev);
                    found_events.Add(rev);
                }
            }

            all_found_events = found_events.ToArray();
            if (all_found_events.Length == 0)
                return new int[0];
            return all_found_events
                .SelectMany(x => x.template.tags)
                .Distinct()
                .ToArray();

        }

        private IEnumerable<Game_Event> events_in_range_condition(float cx, float cy, float search_tile_radius,
            Predicate<Game_Event> condition)
        {
            var minx = cx - search_tile_radius;
            var miny = cy - search_tile_radius;
            var maxx = cx + search_tile_radius;
            var maxy = cy + search_tile_radius;

            foreach (var eventss in events.Values)
            {
                if (eventss.x < minx || eventss.x > maxx || eventss.y < miny || eventss.y > maxy)
                    continue;
                if (condition(eventss))
                    yield return eventss;
            }
        }
        
        public int[] scan_tags(Game_Character character, int search_tile_radius)
        {
            var minx = character.x - search_tile_radius;
            var miny = character.y - search_tile_radius;
            var maxx = character.x + search_tile_radius;
            var maxy = character.y + search_tile_radius;

            var q = new List<EventTemplate>();

            foreach (var eventss in events.Values)
                if (eventss.template.tags != null)
                {
                    if (eventss.x < minx
                        || eventss.x > maxx
                        || eventss.y < miny
                        || eventss.y > maxy)
                        continue;
                    q.Add(eventss.template);
                }



            if (q.Count > 0)
            {
                return q
                    .Distinct()
                    .SelectMany(x => x.tags)
                    .Distinct()
                    .ToArray();
            }
            else
                return new int[0];
        }


        [Obsolete]
        public bool has_tag_around_player(Game_Player player, int workbench_type_id, int search_tile_radius = 4)
        {
            var minx = player.x - search_tile_radius;
            var miny = player.y - search_tile_radius;
            var maxx = player.x + search_tile_radius;
            var maxy = player.y + search_tile_radius;

            return events.Values.Any(x=> x.x >= minx && x.x <= maxx
                && x.y >= miny && x.y <= maxy && !x.erased && x.template.tags != null
                && x.template.tags.Contains(workbench_type_id));
        }

        public IEnumerable<Game_Character> filter_events(Game_Player player, int event_id, EventFilter eventFilter,
            bool allow_caching = false)
        {
            Game_Character center_owner_character = null;
            if (event_id > 0)
                center_owner_character = events[event_id];
            else
                center_owner_character = player;

            return this.filter_events(player, center_owner_character, eventFilter, allow_caching);
        }

        internal void clean_filter_events()
        {

            if(temporary_events_for_filter.Count > 0)
            {
                foreach (var e in temporary_events_for_filter)
                {
                    if (e != null)
                        if (e.temporary_owner == this)
                        {
                            this.release_event(e);
                            this.events.Remove(e.id);
                        }
                }
                temporary_events_for_filter.Clear();
            }
            
        }

        public void release_filter_temporary(IEnumerable<Game_Character> events_to_release)
        {
            if (events_to_release == null) return;
            foreach (var chr in events_to_release)
                release_filter_temporary(chr);
        }

        public void release_filter_temporary(Game_Character character)
        {
            if (character == null) return;
            if (character.temporary_owner == null) return;
            if(character is Game_Event ev)
            {
                if (temporary_events_for_filter.Contains(ev) == false)
                {
                    if (ev.template != null)
                        this.release_event(ev);
                    this.events.Remove(ev.id);
                }
            }
        }
    }
}
