/*
 * Stamps prefabs onto the live map, keeps tiles, carpets, heights and water in step during batch
 * edits, and answers placement and camera-span questions for players and events. apply_prefab
 * centres a prefab on a point and hands each cell to apply_prefab_Internal, which writes tiles,
 * carpets and landfill and then spawns or erases the cell's events. The batch_refresh helpers and
 * BatchTileOperation record changed cells and their 3×3 neighbourhoods, and push changed
 * coordinates onto GameLogic.tileset.tilemap_change for redraw. HeatingZone keeps a tree of
 * overlapping zones whose temperatures add up along parent links and melts frozen tiles, one z
 * group at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace PELRILOR.Game
{
    public partial class Game_Map : IBinarizable
    {
        //
        //small optimization for batch tile changes
        //but it is very much worth
        private void batch_refresh_carpet(int x, int y, int z, int tileinfo_changed_old, int tileinfo_changed_new, bool should_apply_autotile, int layer)
        {
            // Only x and y are bounds-checked here; out-of-range cells return silently, and z is
            // passed on as given.
            if (x < 0 || x >= map.tiles.size_x) { return; }
            if (y < 0 || y >= map.tiles.size_y) { return; }
            
            // The autotile helper reports whether anything visible changed, so cells whose carpet
            // ends up the same are never queued for redraw.
            bool changeCaused = map_change_carpet_autotile(x, y, z, tileinfo_changed_old, tileinfo_changed_new, should_apply_autotile, layer);

            if (changeCaused)
            {
                GameLogic.tileset.tilemap_change.Enqueue(new int[] { x, y, z });
            }
        }
        
        //
        //small optimization for batch tile changes
        //but it is very much simplified vs. gameplay_changeTile
        //and hence saves alot of overhead, not worth to get rid of this code
        private void batch_refresh_tile(int x, int y, int z, int tileinfo_changed_old, int tileinfo_changed_new, bool should_apply_autotile)
        {
            if (x < 0 || x >= map.tiles.size_x) { return; }
            if (y < 0 || y >= map.tiles.size_y) { return; }
            // A new id of 0 is a removal. This branch queues the redraw but never writes to
            // player_changed_tiles; only placements in the else branch are recorded there.
            if (tileinfo_changed_new == 0)
            {
                bool changeCaused = map_change_tile_autotile(x, y, z, tileinfo_changed_old, tileinfo_changed_new, should_apply_autotile);

                if (changeCaused)
                {
                    GameLogic.tileset.tilemap_change.Enqueue(new int[] { x, y, z});
                }
                // Water is refreshed whether or not the autotile change reported a difference.
                if (has_water)
                {
                    water.refresh_tile(x, y, z); //needed because of shadow blending over walls
                }
            }
            else
            {
                bool changeCaused = map_change_tile_autotile(x, y, z, tileinfo_changed_old, tileinfo_changed_new, should_apply_autotile);
                if (changeCaused)
                {
                    GameLogic.tileset.tilemap_change.Enqueue(new int[] { x, y, z });
                    // In the editor, changes count as map authoring, so they are not tracked as
                    // player changes.
                    if(!is_editor)
                    {
                        // The id is read back after the autotile pass, so the record holds the
                        // tile actually stored, not the raw tileinfo_changed_new.
                        uint tileid = map.tiles[x, y, z];
                        player_changed_tiles[x, y, z] = tileid == 0 ? 1 :tileid; //1 is just a dummy, it is not a valid tile id, can be replaced by a enum for all sensitive tiles that is currently not implemented
                    }
                    
                }
                
                if (has_water)
                {
                    water.refresh_tile(x, y, z); //needed because of shadow blending over walls
                }
            }
            
        }


        /// <summary>
        /// Spawns an event with a fixed template at the battle centre, owned by the given player.
        /// The returned event id is what battle_remove_light expects.
        /// </summary>
        public int battle_create_light(int player_index, float battle_center_x, float battle_center_y, int battle_center_z)
        {
            return GameLogic.map.gameplay_addEvent(594, 0, battle_center_x, battle_center_y, battle_center_z, GameLogic.players[player_index], false).id;
        }
        public void battle_remove_light(int light_id)
        {
            // Ids of zero or below are treated as "no light" and ignored, so callers can pass an
            // unset id without a lookup.
            if (light_id > 0)
            {
                events[light_id].erase();
            }
        }


              
        private void batch_recalc_height(int x, int y)
        {
            // Height is recalculated first so that water.on_change sees the new terrain height for
            // the column.
            map.calc_height(x, y);
            if (has_water)
            {
                water.on_change(x, y);
            }
        }

        /// <summary>
        /// Forwards the removal to every event. player_index is not passed on, so each event works
        /// out its own response.
        /// </summary>
        public void on_player_removed(int player_index)
        {
            foreach(Game_Event eve in events.Values)
            {
                eve.on_player_removed();
            }
        }
        public void on_player_added(int player_index)
        {
            // Events are notified before the common event is reserved, so any event state tied to
            // the new player exists when that event runs.
            foreach (Game_Event eve in events.Values)
            {
                eve.on_player_added();
            }

            GameLogic.temp.reserve_common_event(player_index, Game_CommonEvent.player_added_story_explanation_id);
        }


        public void swap_players(int index_A, int index_B)
        {
            // The two interpreters trade slots, and each is then re-bound to the index it now sits
            // at. Without setup_player they would still think they serve their old player.
            Game_Interpreter interpreter = interpreters[index_B];
            interpreters[index_B] = interpreters[index_A];
            interpreters[index_A] = interpreter;

            interpreters[index_B].setup_player(index_B);
            interpreters[index_A].setup_player(index_A);


            foreach(Game_Event eve in events.Values)
            {
                if (eve.interpreter != null)
                {
                    // else if keeps each interpreter to one re-bind per call. For example, an
                    // interpreter on A goes to B and is not tested again and sent back to A.
                    if(eve.interpreter.player_index == index_A)
                    {
                        eve.interpreter.setup_player(index_B);
                    }
                    else if(eve.interpreter.player_index == index_B)
                    {
                        eve.interpreter.setup_player(index_A);
                    }
                }
            }
            foreach(Game_Vehicle vehicle in vehicles)
            {
                if (vehicle != null)
                {
                    // Vehicles driven by A also call swap_additionalplayers(index_B) before being
                    // re-bound. Vehicles driven by B are only re-bound. Null slots in vehicles are
                    // skipped.
                    if(vehicle.player_index == index_A)
                    {
                        vehicle.swap_additionalplayers(index_B);
                        vehicle.setup_player(index_B);
                    }
                    else if(vehicle.player_index == index_B)
                    {
                        vehicle.setup_player(index_A);
                    }
                }
            }
        }


        internal SparseMatrix3Bin<EventImplementation> create_eventimp_matrix()
        {
            // In the editor the underlying map builds the matrix itself; the merge of live events
            // below is only for gameplay.
            if (is_editor)
            {
                return map.create_eventimp_matrix();
            }

            SparseMatrix3Bin < EventImplementation > event_map = new SparseMatrix3Bin<EventImplementation>(width, height, depth);
              
            //delayed init
            if(Rpg.Map.eventTemplateIdsThatAreColliders == null)
            {
                // The collider template list is built on first use and then reused by every later
                // call.
                Rpg.Map.refreshEventTemplateCollidersList();
            }
            
            //define what just contains colliders
            //only spawned events that have positions can be seen in the gameplay_state.map.events
            if(events != null)
            {
                Game_Event eve = null;
                Game_EventData eventData = null;

                // Each map event record is resolved in order of precedence: a live Game_Event,
                // then stored Game_EventData, then the bare record. Only templates in the collider
                // list are written. A later event on the same cell overwrites an earlier one.
                foreach (var gameplay_eventImp in map.events.Values)
                {
                    // Live events use their current feet tile and direction, so an event that has
                    // moved is placed where it stands now, not at its map record position.
                    if (events.TryGetValue(gameplay_eventImp.id, out eve))
                    {
                        if (!eve.erased)
                        {

                            if (Rpg.Map.eventTemplateIdsThatAreColliders.Contains(eve.template.id))
                            {
                                event_map[eve.feet_xi, eve.feet_yi, eve.z] = new EventImplementation(eve.id, eve.template.id, eve.variant_id,  gameplay_eventImp.player_creator, eve.feet_xi, eve.feet_yi, eve.z, eve.direction);
                            }
                        }
                    }
                    else if(gameEventData.TryGetValue(gameplay_eventImp.id, out eventData))
                    {
                        if (!eventData.erased)
                        {
                            if (Rpg.Map.eventTemplateIdsThatAreColliders.Contains(eventData.template_id))
                            {
                                // Stored data is used for position only when position_changed is
                                // set. Its float x and y are truncated to ints, so 3.9 lands on
                                // tile 3.
                                if (eventData.position_changed)
                                {
                                    event_map[(int)eventData.x, (int)eventData.y, eventData.z] = new EventImplementation(gameplay_eventImp.id, eventData.template_id, eventData.variant_id, gameplay_eventImp.player_creator, (int)eventData.x, (int)eventData.y, eventData.z, eventData.dir);
                                }
                                else
                                {
                                    event_map[gameplay_eventImp.x, gameplay_eventImp.y, gameplay_eventImp.z] = new EventImplementation(gameplay_eventImp.id, eventData.template_id, eventData.variant_id, gameplay_eventImp.player_creator, gameplay_eventImp.x, gameplay_eventImp.y, gameplay_eventImp.z, gameplay_eventImp.dir);
                                }
                            }
                        }
                    }
                    //monsters that only exist within the map class for optimization/memory reasons
                    else if (Rpg.Map.eventTemplateIdsThatAreColliders.Contains(gameplay_eventImp.template_id))
                    {
                        // Events with neither a live object nor stored data are inserted as the
                        // map's own EventImplementation instance, not a copy.
                        event_map[gameplay_eventImp.x, gameplay_eventImp.y, gameplay_eventImp.z] = gameplay_eventImp;
                    }
                }
            }

            // If events is null the matrix comes back empty, because nothing is added.
            return event_map;
        }

        internal bool can_place(EventTemplate template, EventImplementation eventImplementation)
        {
            if(template.get_tag(30)) //Tapestry
            {
                // Both checks test the tile at x+dx, y+dy. Any PlacementError other than None
                // makes the whole placement fail.
                PlacementError error = Game_Event.event_can_create_Tapestry(template, null, eventImplementation.x + eventImplementation.dx, eventImplementation.y + eventImplementation.dy, eventImplementation.z);

                if(error != PlacementError.None)
                {
                    return false;
                }
            }
            else
            {
                PlacementError error = Game_Event.event_can_create(template, eventImplementation.x + eventImplementation.dx, eventImplementation.y + eventImplementation.dy, eventImplementation.z);

                if(error != PlacementError.None)
                {
                    return false;
                }
            }

            return true;
        }

        internal bool is_abyss(int feet_xi, int feet_yi)
        {
            // Only outside maps have abyss. There, a coordinate off the map or with an empty tile
            // at z 0 counts as abyss; inside maps always return false.
            return GameLogic.map.outside && (!map.valid(feet_xi, feet_yi) || map.tiles[feet_xi, feet_yi, 0] == 0);
        }

        public void calc_players_maxmin_coords()
        {
            // Starting at the opposite extremes lets the first player set all four bounds. With no
            // players the max minus min is negative, so player_positioning_invalid returns false.
            players_maxx = float.MinValue;
            players_maxy = float.MinValue;
            players_minx = float.MaxValue;
            players_miny = float.MaxValue;

            foreach(var player in GameLogic.players)
            {
                float player_x = player.world_x_px / 32f;
                // Height is subtracted from the pixel y before dividing by 32, so a raised player
                // is measured where they appear on screen, in tile units.
                float player_y = (player.world_y_px - player.z * GraphicSettings.tileDepth) / 32f;

                players_maxx = MathHelper.Max(player_x, players_maxx);
                players_maxy = MathHelper.Max(player_y, players_maxy);
                players_minx = MathHelper.Min(player_x, players_minx);
                players_miny = MathHelper.Min(player_y, players_miny);
            }
        }

        public bool player_positioning_invalid()
        {
            // Half the spread of players is compared with the map's centre offset. For example,
            // players at x 2 and 22 give (22-2)/2 = 10, which is invalid when center_x is 8.
            return (players_maxx - players_minx)/2 > GameLogic.map.center_x || (players_maxy - players_miny)/2 > GameLogic.map.center_y;
        }

        public bool player_projection_invalid(List<Object> position_object_list)
        {
            float calc_maxx = float.MinValue;
            float calc_maxy = float.MinValue;
            float calc_minx = float.MaxValue;
            float calc_miny = float.MaxValue;

            // Each entry is either a Game_Player or a float[3] holding tile x, y and z. Any other
            // type fails on the array access.
            foreach(Object obj in position_object_list)
            {
                float player_x = 0;
                float player_y = 0;

                if(obj is Game_Player)
                {
                    Game_Player player = obj as Game_Player;
                    player_x = player.world_x_px / 32f;
                    player_y = (player.world_y_px - player.z * GraphicSettings.tileDepth) / 32f;
                }
                else
                {
                    float[] fpos = obj as float[];

                    // Tile coordinates become pixels with +16 on x and +32 on y and are truncated
                    // to int. For (3.0, 5.0, z) that gives 112 and 192 px, so player_x is 3.5.
                    int worldx_px = ((int)(fpos[0] * 32f + 16f));
                    int worldy_px = ((int)(fpos[1] * 32f + 32f));
                    player_x = worldx_px / 32f;
                    player_y = (worldy_px - fpos[2] * GraphicSettings.tileDepth) / 32f;
                }

                calc_maxx = MathHelper.Max(player_x, calc_maxx);
                calc_maxy = MathHelper.Max(player_y, calc_maxy);
                calc_minx = MathHelper.Min(player_x, calc_minx);
                calc_miny = MathHelper.Min(player_y, calc_miny);
            }

            // Same half-spread test as player_positioning_invalid, applied to the projected
            // positions instead of the stored bounds.
            return (calc_maxx - calc_minx) / 2 > GameLogic.map.center_x || (calc_maxy - calc_miny) / 2 > GameLogic.map.center_y;
        }

        internal bool player_projection_invalid(Game_Player player_to_move, float dest_x, float dest_y, float dest_z)
        {
            // Builds the projected group: every player stays as is except player_to_move, which is
            // replaced by its destination, so a move can be refused before it happens.
            List<Object> list = new List<object>();
            foreach (var player in GameLogic.players)
            {
                if (player == player_to_move)
                {
                    list.Add(new float[]{ dest_x, dest_y, dest_z});
                }
                else
                {
                    list.Add(player);
                }
            }
            return player_projection_invalid(list);
        }

        internal List<EventImplementation> apply_prefab(Object caller, int prefab_id, int apply_x, int apply_y, int z)
        {
            Prefab prefab = DataBase.prefabs[prefab_id];

            int sizex = prefab.tiles.size_x;
            int sizey = prefab.tiles.size_y;

            // Centres the prefab on the requested point. A 5×4 prefab applied at (10,10) starts at
            // (8,8) and covers x 8..12 and y 8..11.
            apply_x -= sizex / 2;
            apply_y -= sizey / 2;

            List<EventImplementation> list = new List<EventImplementation>();
            for(int i = 0; i < sizex; i++)
            {
                for (int j = 0; j < sizey; j++)
                {
                    // Only negative target cells are skipped here. Upper bounds and z validity are
                    // checked per layer inside apply_prefab_Internal through tile_valid.
                    if (i + apply_x >= 0  && j + apply_y >= 0)
                    {
                        // Each cell is applied with zero sub-tile offset and landfill on. The
                        // returned lists of spawned events are concatenated in row-by-column
                        // order.
                        var event_imp_list = apply_prefab_Internal(caller, prefab, new Point(i + apply_x, j + apply_y), Vector2.Zero, i, j, z, true, false);
                        if (event_imp_list.Count > 0)
                        {
                            list.AddRange(event_imp_list);
                        }
                    }
                }
            }
            return list;
        }


        protected List<EventImplementation>  apply_prefab_Internal(Object caller, Prefab prefab, Point point, Vector2 subdelta, int source_x, int source_y, int offset_z, bool landfill, bool is_batch)
        {
            SparseMatrix3Val<uint> tiles = prefab.tiles;
            
            Prefab.EventImplementationA events;
            // Walks every prefab layer i, placing it at world z = i + offset_z. tile_valid is
            // asked to check the cells above and below too, and invalid layers are skipped with no
            // change.
            for (int i = 0; i < prefab.subtable_max_z; i++)
            {
                //also check what's above and under
                bool tile_is_valid = tile_valid(point.X, point.Y, i + offset_z, true);
                if (tile_is_valid)
                {
                    uint tile_new_id = prefab.tiles[source_x, source_y, i];
                    if (tile_new_id == uint.MaxValue)
                    {
                        //hole is only 1 tile high
                        //easier to draw and feels less arbitrary
                        continue;
                    }
                    else
                    {
                        // The target z is capped at the top layer, so layers that would overflow
                        // all write to depth-1. Later layers overwrite earlier ones there.
                        int z = Math.Min(i + offset_z, GameLogic.map.map.depth - 1);
                        GameLogic.map.gameplay_changeTile(point.X, point.Y, z, tile_new_id);

                        var carpets = prefab.carpets[source_x, source_y, i];
                        if (carpets != null)
                        {
                            // Carpets are applied only when some layer is non-zero, and then only
                            // positive entries. Each value is integer-divided by 48 before being
                            // passed, so 96 becomes 2.
                            bool carpet_has_anything = carpets.Any(x => x != 0);
                            if (carpet_has_anything)
                            {
                                for (int carpet_index = 0;  carpet_index < carpets.Length; carpet_index++)
                                {
                                    if (carpets[carpet_index] > 0)
                                    {
                                        GameLogic.map.gameplay_changeCarpet(point.X, point.Y, z, (int)(carpets[carpet_index] / 48));
                                    }
                                }
                            }
                        }

                    
                        // Landfill applies only to the prefab's bottom layer, so the stamped
                        // ground joins the existing terrain in that column.
                        if (i == 0 && landfill)
                        {
                            if (tile_new_id == 0)
                            {
                                //erase everything above it
                                for (int z_fill = GameLogic.map.data.size_z - 1; z_fill > z; z_fill--)
                                {
                                    GameLogic.map.gameplay_changeTile(point.X, point.Y, z_fill, 0);
                                }
                                continue;
                            }
                            else
                            {
                                //landfill first tile downwards
                                for (int z_fill = z - 1; z_fill >= 0; z_fill--)
                                {
                                    if (GameLogic.map.map.tiles[point.X, point.Y, z_fill] == 0)
                                    {
                                        GameLogic.map.gameplay_changeTile(point.X, point.Y, z_fill, tile_new_id);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                
            }

            events = prefab.events[source_x, source_y];
            // Cells without events are given an empty collection so the loop below runs zero times
            // and returns an empty list.
            if (events == null)
            {
                events = new Prefab.EventImplementationA();
            }
            List<EventImplementation> list = new List<EventImplementation>();
            Map map = GameLogic.map.map;
            foreach (EventImplementation eventImpl in events)
            {
                int template_id = eventImpl.template_id;
                EventTemplate eventtemplate = DataBase.event_templates[template_id];

                // A template whose condition switch is set but currently off aborts the whole
                // application with an exception. Tiles already written above stay changed.
                if(eventtemplate.condition_switch > 0 && !GameLogic.switches[eventtemplate.condition_switch])
                {
                    throw new Game_Interpreter.EventCommandException(caller, "event could not be created due to switch requirement");
                }

                //check posY posX
                var eventsOnCoordinates = this.events.Values.Where(eve => eve.x == point.X && eve.y == point.Y).ToList();
                // Template id 0 does not spawn anything; it erases events on this x,y whose z is
                // offset_z, -1 or offset_z + eventImpl.z.
                if (template_id == 0)
                {
                    //only because in some old prefabs, the empty space on top/below the player can still exist

                    //on same coordinates as eventImpl 
                    var eveE = eventsOnCoordinates.Where(eve => eve.z == offset_z || eve.z == -1 || eve.z == offset_z + eventImpl.z).ToList();
                    if (eveE.Count > 0)
                    {
                        foreach (var eve in eveE)
                        {
                            eve.erase();
                        }
                    }
                }
                else
                {
                    int x = point.X;
                    int y = point.Y;
                    float x_delta = subdelta.X + eventImpl.dx;
                    float y_delta = subdelta.Y + eventImpl.dy;

                    //in some rare cases subdelta + eventImpl.dx could exceed a value of 0.5, it most common to apply it with exact numbers like 0.25 and 0.75
                    //allowing addition without checking if the subdelta was adjusted would in some cases create deltas that are over 1 or under 0 -> pointless
                    //it has to be compensated here
                    if (x_delta > 0.5)
                    {
                        x_delta--;
                        x++;
                    }
                    if (y_delta > 0.5)
                    {
                        y_delta--;
                        y++;
                    }

                    // Events are spawned with no owning player and the final flag set to true.
                    // Only these spawned events go into the returned list, not the erased ones.
                    var placedEventImpl = GameLogic.map.gameplay_addEvent(template_id, eventImpl.variant_id, x + x_delta, y + y_delta, offset_z + eventImpl.z, null, true);
                    list.Add(placedEventImpl);
                }
         


            }
            return list;
        }

        /// <summary>
        /// A rectangle of the map tagged NoBuilding or NoDestroy, linked to an event id and a
        /// common event id.
        /// </summary>
        public class SpecialArea : IBinarizable
        {
            public int event_id;
            public Rectangle rect;
            public Type type;

            public int cevent_id;
            public enum Type
            {
                NoBuilding,
                NoDestroy
            }
            #region IBinarizable
            /// <summary>
            /// Reads seven Int32 values in a fixed order: event_id, rect X, Y, Width, Height, type,
            /// cevent_id. binary_write must keep exactly this order and width.
            /// </summary>
            public void binary_read(BinaryReader br)
            {
                event_id = br.ReadInt32();
                rect = new Rectangle(br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                // The enum is stored as its int value, so reordering Type's members would change
                // how saved data is read.
                type = (Type)br.ReadInt32();
                cevent_id = br.ReadInt32();
            }
            public void binary_write(BinaryWriter bw)
            {
                bw.Write(event_id);
                bw.Write(rect.X);
                bw.Write(rect.Y);
                bw.Write(rect.Width);
                bw.Write(rect.Height);
                bw.Write((int)type);
                bw.Write(cevent_id);
            }
            #endregion

        }

        /// <summary>
        /// Gathers per-cell changes during a batch so heights, shadows, tiles and carpet layers can
        /// be reprocessed once per cell instead of once per edit.
        /// </summary>
        private class BatchTileOperation
        {
            public IMatrix2<bool> heightmap_update_matrix2;

            public IMatrix2<bool> shadow_update_matrix2;

            /// <summary>
            /// Each cell holds a packed old/new id pair, with the old id in the high 32 bits and
            /// the new id in the low 32 bits. 0 means no entry.
            /// </summary>
            public IMatrix3<ulong> tile_update_matrix; //x, y, z       

            /// <summary>
            /// One matrix per carpet layer (six slots), created only when that layer first receives
            /// a change.
            /// </summary>
            public IMatrix3<ulong>[] carpet_update_matrix_array; //x, y, z, layer

            int _width, _height, _depth;
            public BatchTileOperation(int width, int height, int depth)
            {
                _width = width;
                _height = height;
                _depth = depth;
                heightmap_update_matrix2 = (IMatrix2<bool>)new Matrix2Fast<bool>(width, height);
                shadow_update_matrix2 = (IMatrix2<bool>)new Matrix2Fast<bool>(width, height);

                tile_update_matrix = new Matrix3Fast<ulong>(_width, _height, _depth);
                carpet_update_matrix_array = new IMatrix3<ulong>[6] { null, null, null, null, null, null };
            }

            internal void AddCarpet(uint old_carpetinfo_id, uint new_carpetinfo_id, int x, int y, int z, int layer)
            {
                // Packs both ids into one ulong. For example, old 3 and new 7 give (3 << 32) + 7 =
                // 12884901895.
                ulong mask = ((ulong)old_carpetinfo_id << 32) + new_carpetinfo_id;
                
                if(carpet_update_matrix_array[layer] == null)
                {
                    carpet_update_matrix_array[layer] = new Matrix3Fast<ulong>(_width, _height, _depth);
                }

                var matrix_to_apply = carpet_update_matrix_array[layer];

                // A real change overwrites the cell and its eight neighbours, because autotiling
                // of neighbours depends on this cell.
                if (old_carpetinfo_id != new_carpetinfo_id)
                {
                    matrix_to_apply[x, y, z]     = mask;
                    matrix_to_apply[x-1, y-1, z] = mask;
                    matrix_to_apply[x, y-1, z]   = mask;
                    matrix_to_apply[x+1, y-1, z] = mask;
                    matrix_to_apply[x + 1, y, z] = mask;
                    matrix_to_apply[x+1, y + 1, z] = mask;
                    matrix_to_apply[x, y + 1, z] = mask;
                    matrix_to_apply[x-1, y + 1, z] = mask;
                    matrix_to_apply[x - 1, y, z] = mask;
                }
                else
                {
                    // An unchanged id only fills neighbour cells that are still empty, so a real
                    // change already recorded nearby is not overwritten by a no-op.
                    if (matrix_to_apply[x, y, z] == 0)
                        matrix_to_apply[x, y, z]     = mask;
                    if (matrix_to_apply[x-1, y-1, z] == 0)
                        matrix_to_apply[x - 1, y - 1, z] = mask;
                    if (matrix_to_apply[x, y-1, z] == 0)
                        matrix_to_apply[x, y - 1, z] = mask;
                    if (matrix_to_apply[x+1, y - 1, z] == 0)
                        matrix_to_apply[x + 1, y - 1, z] = mask;
                    if (matrix_to_apply[x + 1, y, z] == 0)
                        matrix_to_apply[x + 1, y, z] = mask;
                    if (matrix_to_apply[x+1, y + 1, z] == 0)
                        matrix_to_apply[x + 1, y + 1, z] = mask;
                    if (matrix_to_apply[x, y + 1, z] == 0)
                        matrix_to_apply[x, y + 1, z] = mask;
                    if (matrix_to_apply[x - 1, y + 1, z] == 0)
                        matrix_to_apply[x - 1, y + 1, z] = mask;
                    if (matrix_to_apply[x - 1, y, z] == 0)
                        matrix_to_apply[x - 1, y, z] = mask;
                }
            }

            internal void AddTileChange(uint old_tileinfo_id, uint new_tileinfo_id, int x, int y, int z)
            {
                ulong mask = ((ulong)old_tileinfo_id << 32) + new_tileinfo_id;

                // Height and shadow flags are set for the cell itself only, not its neighbours,
                // and even when the id did not change.
                heightmap_update_matrix2[x, y] = true; //recalc height ALWAYS for all tiles, that simplifies the process
                shadow_update_matrix2[x, y] = true; //recalc shadow  ALWAYS for all tiles

                // Same 3×3 rule as AddCarpet: real changes overwrite, unchanged ids only fill
                // empty entries.
                if ( old_tileinfo_id != new_tileinfo_id)
                {
                    tile_update_matrix[x, y, z]     = mask;
                    tile_update_matrix[x-1, y-1, z] = mask;
                    tile_update_matrix[x, y-1, z]   = mask;
                    tile_update_matrix[x+1, y-1, z] = mask;
                    tile_update_matrix[x + 1, y, z] = mask;
                    tile_update_matrix[x+1, y + 1, z] = mask;
                    tile_update_matrix[x, y + 1, z] = mask;
                    tile_update_matrix[x-1, y + 1, z] = mask;
                    tile_update_matrix[x - 1, y, z] = mask;
                }
                else
                {
                    if (tile_update_matrix[x, y, z] == 0)
                        tile_update_matrix[x, y, z]     = mask;
                    if (tile_update_matrix[x-1, y-1, z] == 0)
                        tile_update_matrix[x - 1, y - 1, z] = mask;
                    if (tile_update_matrix[x, y - 1, z] == 0)
                        tile_update_matrix[x, y - 1, z] = mask;
                    if (tile_update_matrix[x+1, y - 1, z] == 0)
                        tile_update_matrix[x + 1, y - 1, z] = mask;
                    if (tile_update_matrix[x + 1, y, z] == 0)
                        tile_update_matrix[x + 1, y, z] = mask;
                    if (tile_update_matrix[x+1, y + 1, z] == 0)
                        tile_update_matrix[x + 1, y + 1, z] = mask;
                    if (tile_update_matrix[x, y + 1, z] == 0)
                        tile_update_matrix[x, y + 1, z] = mask;
                    if (tile_update_matrix[x - 1, y + 1, z] == 0)
                        tile_update_matrix[x - 1, y + 1, z] = mask;
                    if (tile_update_matrix[x - 1, y, z] == 0)
                        tile_update_matrix[x - 1, y, z] = mask;
                }
            }

            internal void Clear()
            {
                // Carpet layers are cleared and set back to null, so the next AddCarpet on a layer
                // creates a new matrix for it.
                for(int i = 0; i < carpet_update_matrix_array.Length; i++)
                {
                    if (carpet_update_matrix_array[i] != null)
                    {
                        carpet_update_matrix_array[i].Clear();
                        carpet_update_matrix_array[i] = null;
                    }
                }
                tile_update_matrix.Clear();
                heightmap_update_matrix2.Clear();
            }
        }


        /// <summary>
        /// Static, so one list is shared by every Game_Map instance.
        /// </summary>
        static List<Game_World.WorldEvent_Data> new_events_outside_island_boundaries_temp = new List<Game_World.WorldEvent_Data>();

        internal partial class HeatingZone
        {
            /// <summary>
            /// Child zones that overlap this one. Each child's temperature builds on this zone's
            /// temperature through parent.
            /// </summary>
            internal List<HeatingZone> intersection_zones;
            HeatingZone parent;
            internal bool has_frozen_tiles;
            internal int dt
            {
                get
                {
                    return _dt;
                }
                // Setting dt first re-runs each child's setter so the children recompute max_dt
                // against the new base, then takes the highest of the children's max_dt and this
                // zone's own temperature_level.
                set
                {
                    _dt = value;
                    if (intersection_zones != null)
                    {
                        foreach (var zone in intersection_zones)
                        {
                            //recalc all dt
                            zone.dt = zone.dt;
                        }
                    }
                    if (intersection_zones != null && intersection_zones.Count > 0)
                    {
                        var zones_max_dt = intersection_zones?.Max(x => x.max_dt);
                        // The null fallback never applies because the list is known to be
                        // non-empty here. max_dt is at least this zone's own level.
                        max_dt = Math.Max(zones_max_dt ?? int.MinValue, temperature_level);
                    }
                    else
                    {
                        max_dt = temperature_level;
                    }
                }
            }
            internal int max_dt;
            internal int temperature_level
            {
                // The temperature adds up along the parent chain. A root with dt 2 and a child
                // with dt 3 gives the child a level of 5.
                get
                {
                    if (parent == null)
                    {
                        return dt;
                    }

                    return parent.temperature_level + dt;
                }
            }
            Point center;
            int radius;
            int _dt;

            internal int break_frozen_tiles()
            {
                // An empty list also resets has_frozen_tiles, so the zone is skipped by its
                // parent's recursion from then on.
                if (frozen_tiles_by_z.Count == 0)
                {
                    has_frozen_tiles = false;
                    return 0;
                }

                int removed = 0;
                
                // Only zones above zero melt their own tiles, but child zones are still visited,
                // since a child can be warm while this zone is not.
                if (temperature_level > 0)
                {
                    removed += melt_frozen_tiles_in_list();
                }

                if (intersection_zones != null)
                {
                    foreach (var zone in intersection_zones)
                    {
                        if (zone.has_frozen_tiles)
                        {
                            removed += zone.break_frozen_tiles();
                        }
                    }
                }
                return removed;
            }

            private int melt_frozen_tiles_in_list()
            {
                // Only the first group is worked on. set_frozen_tiles orders groups by z
                // descending, so the highest frozen layer melts first.
                var z_list = frozen_tiles_by_z.ElementAtOrDefault(0);
                if (z_list == null)
                {
                    return 0;
                }
                int removed = 0;

                //variance of melting speed
                int melt_amount = Math.Min(Math.Max(1, temperature_level / 2), z_list.Count + frozen_tiles_breaking.Count);
                // Zero happens only when the group and the breaking list are both empty. Empty
                // groups are then dropped until a non-empty one is found and the amount is
                // recomputed.
                if (melt_amount == 0)
                {
                    while (z_list.Count == 0)
                    {
                        frozen_tiles_by_z.RemoveAt(0);
                        if (frozen_tiles_by_z.Count == 0)
                            break;
                        z_list = frozen_tiles_by_z.ElementAtOrDefault(0);
                        if (z_list == null)
                        {
                            return 0;
                        }
                    }
                    melt_amount = Math.Min(Math.Max(1, temperature_level / 2), z_list.Count + frozen_tiles_breaking.Count);
                }
                if (frozen_tiles_breaking.Count > 0)
                {
                    // Tiles that survived an earlier hit are retried first, and each retry uses up
                    // one unit of melt_amount whether or not it removes the tile. The index steps
                    // back after a removal so no entry is skipped.
                    for (int i = 0; i < frozen_tiles_breaking.Count; i++)
                    {
                        var frozen_tile = frozen_tiles_breaking[i];
                        Point3 tilepos = new Point3(frozen_tile[0], frozen_tile[1], frozen_tile[2]);
                        var acualRemoval = GameLogic.map.damage_tile(tilepos, 500, false, false, false);
                        if (acualRemoval == 1)
                        {
                            frozen_tiles_breaking.RemoveAt(i);
                            removed++;
                            i--;
                        }
                        melt_amount--;
                        if (melt_amount <= 0)
                            break;
                    }
                }
                if (melt_amount > 0)
                {
                    for (int i = 0; i < melt_amount; i++)
                    {
                        // The tile is taken out of the group before it is processed, so it is
                        // never chosen twice even if damage fails.
                        int random_index = GM.rand(z_list.Count);
                        var frozen_tile = z_list[random_index];
                        z_list.RemoveAt(random_index);

                        // The fourth value picks the target: 0 means the tile itself, and any
                        // other value n means carpet layer n-1.
                        int carpetLayerIndexToRemove = frozen_tile[3];
                        Point3 tilepos = new Point3(frozen_tile[0], frozen_tile[1], frozen_tile[2]);

                        if (carpetLayerIndexToRemove == 0)
                        {
                            var acualRemoval = GameLogic.map.damage_tile(tilepos, 500, false, false, false);
                            if (acualRemoval == 1)
                            {
                                removed++;
                            }
                            else
                            {
                                // The tile is added to the breaking list only when the first damage
                                // did not remove it. This keeps it for the retry loop on later calls.
                                frozen_tiles_breaking.Add(frozen_tile);
                            }
                        }
                        else
                        {
                            carpetLayerIndexToRemove -= 1;
                            // Carpet removal is counted as done right away, with no retry list.
                            GameLogic.map.remove_and_drop_carpet(tilepos, carpetLayerIndexToRemove, false);
                            removed++;
                        }

                        // The loop stops when the group is used up rather than moving on to the
                        // next z group; that waits for the next call.
                        if (z_list.Count == 0)
                            break;
                    }
                }
                return removed;

            }

            internal void set_frozen_tiles(IEnumerable<int[]> all_frozen_tiles)
            {
                // An empty input leaves the existing lists and has_frozen_tiles unchanged.
                if (all_frozen_tiles.Count() == 0)
                    return;

                // Tiles are grouped by their z value (index 2), highest z first. The breaking list
                // starts empty.
                frozen_tiles_by_z = new List<List<int[]>>(all_frozen_tiles.GroupBy(x => x[2]).OrderByDescending(g => g.Key)
                    .Select(g => new List<int[]>(g)));
                frozen_tiles_breaking = new List<int[]>();

                has_frozen_tiles = true;
            }

            internal void add_subzone(Point center_to_add, int radius_to_add, int dt_to_add)
            {
                // Only the root zone takes every subzone. Children skip circles that don't reach
                // them: centres (0,0) and (10,0) with radii 3 and 4 are 10 apart, more than 7, so
                // the subzone is skipped.
                if (parent != null)
                {
                    if ((center_to_add - center).ToVector2().Length() > radius_to_add + radius)
                        return;
                }
                HeatingZone to_add = new HeatingZone();
                to_add.center = center_to_add;
                to_add.radius = radius_to_add;
                // dt is assigned before parent is linked, so the setter runs with no parent and
                // max_dt starts as dt_to_add alone.
                to_add.dt = dt_to_add;
                to_add.parent = this;

                List<int[]> new_z_list = new List<int[]>();
                // Frozen tiles within the new radius move from this zone into the new subzone, and
                // emptied z groups are dropped. Each tile belongs to exactly one zone in the tree.
                foreach (var frozen_z_list in frozen_tiles_by_z)
                {
                    for (int i = 0; i < frozen_z_list.Count; i++)
                    {
                        var frozen_tile = frozen_z_list[i];
                        if (distance(frozen_tile, to_add.center) <= to_add.radius)
                        {
                            new_z_list.Add(frozen_tile);
                            frozen_z_list.RemoveAt(i);
                            i--;
                        }
                    }
                }
                frozen_tiles_by_z.RemoveAll(x => x.Count == 0);
                to_add.set_frozen_tiles(new_z_list);

                if (intersection_zones == null)
                {
                    intersection_zones = new List<HeatingZone>();
                }
                // Existing children get their own copy of the subzone before the new zone is added
                // to the list, so the new zone never receives itself.
                foreach (var zone in intersection_zones)
                {
                    zone.add_subzone(center_to_add, radius_to_add, dt_to_add);
                }

                intersection_zones.Add(to_add);
            }

            internal void remove_subzone(Point center_to_remove)
            {
                // Only direct children are searched, matched by centre alone, so two subzones with
                // the same centre cannot be told apart.
                var to_remove = intersection_zones?.FirstOrDefault(z => z.center == center_to_remove);
                if (to_remove == null)
                    return;

                if (to_remove.intersection_zones != null)
                {
                    // Nested subzones are removed first so their tiles return to to_remove. The
                    // array copy is needed because removal changes the list being iterated.
                    foreach (var zone in to_remove.intersection_zones.ToArray())
                    {
                        to_remove.remove_subzone(zone.center);
                    }
                }

                // All of the removed zone's frozen tiles are handed back to this zone through
                // insert_tile.
                var tiles = to_remove.frozen_tiles_by_z.SelectMany(x => x).ToArray();
                foreach (var t in tiles)
                {
                    insert_tile(t);
                }
                intersection_zones.Remove(to_remove);

                // Mirrors add_subzone: each remaining child had its own copy at this centre, and
                // that copy is removed too.
                foreach (var zone in intersection_zones)
                {
                    zone.remove_subzone(center_to_remove);
                }
            }

            internal void add_frozen_tile(int[] tile)
            {
                insert_tile(tile);
                // The flag is recomputed from the group list, so a tile that insert_tile did not
                // keep leaves it false.
                has_frozen_tiles = frozen_tiles_by_z.Count > 0;
            }
        }
    }
}
