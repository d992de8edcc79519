/*
 * Keeps derived tile data for the map current and answers spatial queries about it. Tile edits
 * collected in batch_refresh_operation are replayed by full_tiles_refresh or by the step-by-step
 * batch_refresh, which recompute heights, shadows, tile autotiles and carpet autotiles in that
 * order. The wall and border refreshes write to map.wall_autotile and map.border_autotile and
 * queue recomputed cells on GameLogic.tileset.tilemap_change for redraw. Stored tile values pack a
 * tile info index and an autotile variant as index * 48 + variant. Other members compute light
 * from screen tone plus event, player and follower lights, move the camera toward the players'
 * average position, map cells to numeric area codes, and serialize state in a field order that
 * binary_read must match.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;
namespace PELRILOR.Game {
    public partial class Game_Map : IBinarizable {
        /// <summary>
        /// Returns a one-element list holding the event nearest to c by 3D Euclidean distance. It
        /// returns null for a null input and the same list for an empty one. Ties keep the first
        /// event in list order because the comparison is strict. Example: with c at (0,0,0), an
        /// event at (3,4,0) scores 5 and beats one at (6,0,0), which scores 6.
        /// </summary>
        private static List<EventImplementation> findEvClosest(List<EventImplementation> resultList, Game_Character c) {
            if (resultList == null) return null;
            if (resultList.Count == 0) { return resultList; }
            // Starting at int.MaxValue lets the first event of any reasonable distance replace the
            // initial best.
            var min = (double)int.MaxValue; EventImplementation best = null;
            for (int i = 0; i < resultList.Count(); i++) {
                var thisEv = resultList[i];
                var sqrDist = System.Math.Sqrt(System.Math.Pow(thisEv.x - c.x, 2) + System.Math.Pow(thisEv.y - c.y, 2) + System.Math.Pow(thisEv.z - c.z, 2));
                if (min > sqrDist) {
                    best = thisEv; min = sqrDist;
                }
            }

            if (best != null) return new List<EventImplementation> { best };
            return new List<EventImplementation>();
        }
        /// <summary>
        /// Recomputes wall autotiles for the cell and for its neighbours at x±1 and z±1 on the same
        /// y, because each wall's bitmask depends on those neighbours. Neighbours outside the map
        /// are skipped. The y guard matters because RefreshWallConstantY reads row y + 1.
        /// </summary>
        private void refresh_walltile(int x, int y, int z, uint new_tile_id) {
            if (y >= height - 1) { return; };
            if (x > 0) {
                RefreshWallConstantY(x - 1, y, z, new_tile_id);
            }
            if (x < width - 1) {
                RefreshWallConstantY(x + 1, y, z, new_tile_id);
            }
            if (z != 0) {
                RefreshWallConstantY(x, y, z - 1, new_tile_id);
            }
            if (z < map.depth - 1) {
                RefreshWallConstantY(x, y, z + 1, new_tile_id);
            }
            RefreshWallConstantY(x, y, z, new_tile_id);
        }

        /// <summary>
        /// Recomputes border autotiles around an edited cell: the cell itself, each neighbour that
        /// confining_tiles returns for (x, y) on layer z, and the cell one layer below. Only cells
        /// whose id actually changes are queued for redraw. An erase (new_tile_id 0) clears the
        /// cell's border directly without queueing it, but its neighbours are still refreshed.
        /// </summary>
        private void refresh_bordertile(int x, int y, int z, uint new_tile_id) {
            if (new_tile_id == 0) {
                map.border_autotile[x, y, z] = 0;
            } else {
                var old_id = map.border_autotile[x, y, z];
                var new_id = map.border_autotile_id(x, y, z);
                if (old_id != new_id) {
                    map.border_autotile[x, y, z] = new_id;
                    GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z });
                }
            }
            
            // Neighbours whose data value is 0 are skipped, so empty cells never receive a border
            // id.
            foreach (var item in Helpers.confining_tiles(x, y, true)) {
                if (data[item.X, item.Y, z] != 0) {
                    var old_id = map.border_autotile[item.X, item.Y, z];
                    var new_id = map.border_autotile_id(item.X, item.Y, z);
                    if (old_id != new_id) {
                        map.border_autotile[item.X, item.Y, z] = new_id;
                        GameLogic.tileset.tilemap_change.Enqueue(new[] { item.X, item.Y, z });
                    }
                    
                }
            }

            // refresh bordertile under tile
            if (z > 0 && data[x, y, z-1] != 0) {
                // The layer below can lose or gain a border when something is placed on top of it
                // or removed from it, so it is refreshed last.
                int z2 = (z - 1);
                var old_id = map.border_autotile[x, y, z2];
                var new_id = map.border_autotile_id(x, y, z2);
                if (old_id != new_id) {
                    map.border_autotile[x, y, z2] = new_id;
                    GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z2});
                }
            }
        }

        /// <summary>
        /// Disabled removes the vehicle created from event_id and clears that event's link flag.
        /// Any other type builds a new Game_Vehicle from the event's data and appends it, without
        /// checking whether that event already has a vehicle. In both cases every non-null player
        /// then recaches its vehicle, so player caches match the list.
        /// </summary>
        internal void vehicolize(int event_id, VehicleType type, BGM bgm = null) {
            if (type == Rpg.VehicleType.Disabled) {
                var myVehicle = vehicles.
                    FirstOrDefault(x => x.original_event_id == event_id);
                // When no vehicle matches, myVehicle is null and List.Remove finds nothing, so the
                // list stays unchanged.
                vehicles.Remove(myVehicle);
                // FirstOrDefault may find no vehicle, so myVehicle is checked before
                // myVehicle.original_event is read.
                if (myVehicle != null && myVehicle.original_event != null) 
                    myVehicle.original_event.linked_to_vehicle = false;

            } else {
                var evData = events[event_id];
                var newVehicle = new Game_Vehicle(type, bgm, evData);
                vehicles.Add(newVehicle);
            }

                foreach (var item in GameLogic.players) {
                    if (item != null)
                        item.recache_vehicle();
                }
        }

        /// <summary>
        /// When the cell at y + 1 holds a tile whose wall tile is opaque, the wall autotile here is
        /// forced to 0 and nothing is queued for redraw. Otherwise the bitmask is recomputed and
        /// the cell is queued only if the value changed.
        /// </summary>
        private void RefreshWallConstantY(int x, int y, int z, uint new_tile_id) {
            if (map.tiles[x, y + 1, z] != 0) {
                // Dividing a stored tile value by 48 drops the autotile variant and leaves the
                // tile info index. For example, 197 gives index 4.
                uint wall_id = DataBase.tiles[(int)(map.tiles[x, y + 1, z] / 48)].wall_id;
                if (!DataBase.tiles[(int)wall_id].transparent) {
                    map.wall_autotile[x, y, z] = 0;
                    return;
                }
            }

            var old_id = map.wall_autotile[x, y, z];
            var new_id = wall_autotile_id(x, y, z);
            if (old_id != new_id) {
                map.wall_autotile[x, y, z] = new_id;
                GameLogic.tileset.tilemap_change.Enqueue(new[] { x, y, z });
            }
        }

        /// <summary>
        /// Builds a 4-bit mask in the range 0 to 15. Each side adds its bit when the neighbour is
        /// outside the map, empty, or differs from this tile in counter status (x sides) or in
        /// fence status and not_wall (z sides). An isolated wall with no matching neighbours gets 4
        /// + 1 + 2 + 8 = 15. One with matching neighbours on all four sides gets 0.
        /// </summary>
        private uint wall_autotile_id(int x, int y, int z) {
            // 4 - right
            // 1 - left
            // 2 - down
            // 8 - up

            byte autotile_index = 0;
            uint tile = map.tiles[x, y, z];
            uint index = (tile / 48);
            // counter and fence are read before the bounds and empty check below, so a value of 0
            // looks up tile info index 0 first.
            bool counter = DataBase.tiles[(int)index].counter;
            bool fence = DataBase.tiles[(int)index].fence;

            // skip updating walls which are out of bounds or empty
            if (y >= height - 1 || tile == 0) { return 0; }

            // Short-circuit order matters: x >= width - 1 is checked first so that x + 1 is never
            // read past the edge. The x - 1 and z ± 1 tests are ordered the same way.
            if (x >= width - 1
                || map.tiles[x + 1, y, z] == 0
                || map.is_counter(x + 1, y, z) != counter) {
                autotile_index += 4;
            }

            if (x == 0
                || map.tiles[x - 1, y, z] == 0
                || map.is_counter(x - 1, y, z) != counter) {
                autotile_index += 1;
            }

            if (z >= map.depth - 1
                || not_wall(x, y, z + 1)
                || map.is_fence(x, y, z + 1) != fence) {
                autotile_index += 2;
            }

            if (z == 0
                || not_wall(x, y, z - 1)
                || map.is_fence(x, y, z - 1) != fence) {
                autotile_index += 8;
            }

            return autotile_index;
        }

        // used only in wall_autotile_id
        private bool not_wall(int x, int y, int z) {
            // inexisting tile
            if (map.tiles[x, y, z] == 0) return true;
            //  wall without ceiling
            uint top_tile = map.tiles[x, y + 1, z];
            if (top_tile == 0) return false;

            top_tile /= 48;

            // counter
            if (DataBase.tiles[(int)top_tile].counter) return false;
            // ceiling is not completely transparent (it is a marble wall)
            if (DataBase.tiles[(int)(DataBase.tiles[(int)top_tile].wall_id)].transparent) return false;

            return true;
        }

        //a bool autotile is used for most of the code base calls to this function, exceptions
        // are there where autotiling is undesired (either due to re-painting
        // an existing autotiled area, which would break with autotiling
        // for example, or with history and undo
        private bool map_change_carpet_autotile(int x, int y, int z, int tileinfo_changed_old, int tileinfo_changed_new, bool should_apply_autotile, int layer) {
            // Re-autotiles one carpet cell on the given layer after an edit and reports whether
            // any stored value changed. The XOR below is true only when the cell's current index
            // matches exactly one of the old and new edit values. Example: old 3, new 5, cell
            // index 5 gives true. Repainting 5 over 5 makes both comparisons true, so the XOR is
            // false and the cell is left alone. An index of 7 matches neither, so it is also
            // false.
            var dummyTrue = true;
            if (!should_apply_autotile)
                return false;

            bool foundDifference = false;

            // don't autotile respainted squares
            // issue: if the square had a border
            // before, lose the information as soon as
            // we repaint the square
            uint new_tile_id = map.get_carpet_autotile(x, y, z, layer);
            uint old_tile_info = new_tile_id / 48;

            // indico se l'old_tile_info che sto modificando e'
            // uguale al nuovo tile appena disegnato
            // questo serve per gestire il caso di ripitturazione
            // della stessa casella (e no, non e' ininfluente)
            // la casella saranno { 1, 2, 1, 2 } e diventera'
            // di nuovo { 1, 1, 2, 2, }, che non e' ancora la
            // soluzione in cui si vogliono i numeri (il primo e' 
            // corretto in questo caso).
            bool new_same_as_new = old_tile_info == tileinfo_changed_new;
            bool new_same_as_old = old_tile_info == tileinfo_changed_old;
            bool new_diff_from_old = (new_same_as_new ^ new_same_as_old);
            if (layer == 0 && tileinfo_changed_new == 0) {
                // delete a layer 0 tile.
                // remove the autotile info from all tiles,
                // and apply the autotile to layer 2+, if ever

                // if is null, bugfix
                // this happens in the calculation of multiple
                // frames, when this function is called on something
                // that is not there anymore.
                if (map.carpet_autotile[x, y, z] != null) {
                    // The carpet array is 0-based while layers passed to set_carpet_autotile start
                    // at 1, so entry i is written back as layer i + 1. Each value keeps its index
                    // (prev / 48 * 48) and only the variant is recomputed.
                    for (int i = 0; i < map.carpet_autotile[x, y, z].Length; i++) {
                        uint prev_tile = map.carpet_autotile[x, y, z][i];
                        uint new_tile = prev_tile / 48 * 48 + map.carpet_autotile_id(x, y, z, prev_tile / 48);
                        if (new_tile != prev_tile) {
                            map.set_carpet_autotile(x, y, z, i + 1, new_tile);
                            foundDifference = dummyTrue;
                        }
                    }
                }
            } else if (old_tile_info == 0 && layer != 0) {
                // put a layer 2+ tile on an empty square.
                // apply autotile only on the only layer existing
                map.set_carpet_autotile(x, y, z, layer, old_tile_info);
                // This branch reports a change unconditionally after writing old_tile_info, which
                // is 0 here, to the layer.
                foundDifference = true;
            } else if (new_diff_from_old && old_tile_info != 0 && DataBase.tiles[(int)old_tile_info].autotile) {
                // redo tile autotile, but only if the tile existed
                // and did not change
                uint newTileId = old_tile_info * 48 + map.carpet_autotile_id(x, y, z, old_tile_info);
                if (new_tile_id != newTileId) {
                    // A write happens only when the recomputed variant differs. For example, index
                    // 4 with variant 9 stores 4 * 48 + 9 = 201.
                    map.set_carpet_autotile(x, y, z, layer, newTileId);
                    foundDifference = true;
                }
            }
            return foundDifference;
        }
        /// <summary>
        /// Same repaint rule as the carpet version, but it works on map.tiles directly and handles
        /// no layer or deletion cases. It returns true only when the stored tile changed.
        /// </summary>
        private bool map_change_tile_autotile(int x, int y, int z, int tileinfo_changed_old, int tileinfo_changed_new, bool should_apply_autotile) {
            if (!should_apply_autotile)
                return false;

            bool foundDifference = false;

            // don't autotile respainted squares
            // issue: if the square had a border
            // before, lose the information as soon as
            // we repaint the square
            uint new_tile_id = map.tiles[x, y, z];
            uint old_tile_info = new_tile_id / 48;


            // indico se l'old_tile_info che sto modificando e'
            // uguale al nuovo tile appena disegnato
            // questo serve per gestire il caso di ripitturazione
            // della stessa casella (e no, non e' ininfluente)
            // la casella saranno { 1, 2, 1, 2 } e diventera'
            // di nuovo { 1, 1, 2, 2, }, che non e' ancora la
            // soluzione in cui si vogliono i numeri (il primo e' 
            // corretto in questo caso).
            bool new_same_as_new = old_tile_info == tileinfo_changed_new;
            bool new_same_as_old = old_tile_info == tileinfo_changed_old;
            bool new_diff_from_old = (new_same_as_new ^ new_same_as_old);
            // redo tile autotile, but only if the tile existed
            // and did not change
            if (new_diff_from_old && old_tile_info != 0 && DataBase.tiles[(int)old_tile_info].autotile) {
                uint newTileId = old_tile_info * 48 + map.autotile_id(x, y, z, old_tile_info);
                if (new_tile_id != newTileId) {
                    map.tiles[x, y, z] = newTileId;
                    foundDifference = true;
                }
            }
            return foundDifference;
        }

        public bool pixel_valid(float x, float y) {
            // Both bounds are strict, so x = 0 and x = pixel_wm are both rejected. The same holds
            // for y with pixel_hm.
            return x > 0 && x < pixel_wm && y > 0 && y < pixel_hm;
        }

        /// <summary>
        /// True when the cell holds a tile and the layer above is empty. z + 1 must be a valid
        /// layer index.
        /// </summary>
        private bool pre_passability_check(int x, int y, int z) {
            if (map.tiles[x, y, z] == 0)
                return false;
            if (map.tiles[x, y, z + 1] != 0)
                return false;
            return true;
        }

        public bool table_bush(float x, float y, int z) {
            // Coordinates are truncated to cells. Bit 0x40 of the tiles at that cell is tested
            // through layered_tiles_flag.
            return layered_tiles_flag((int)x, (int)y, z, 0x40);
        }
        /// <summary>
        /// Tests bit 0x20 at two sample points offset by PX.Ladder_Axis. One is shifted on y only,
        /// the other on both axes. Either hit counts as a ladder.
        /// </summary>
        public bool table_ladder(float x, float y, int z) {
            if (layered_tiles_flag((int)x, (int)(y + PX.Ladder_Axis[1]), z, 0x20)) 
                return true;
            if (layered_tiles_flag((int)(x + PX.Ladder_Axis[0]), (int)(y + PX.Ladder_Axis[1]), z, 0x20))
                return true;
            return false;
        }

        /// <summary>
        /// Flag 0x10 blocks movement regardless of direction. Otherwise the cell is passable when
        /// the requested bit is clear. Example: flags 0x03 pass for bit 0x04 and block for bit
        /// 0x01.
        /// </summary>
        public bool table_passage(int x, int y, int z, int bit) {
            uint tile = map.tiles[x, y, z];
            uint tile_id = tile / 48;
            int flag = GameLogic.tileset[tile_id].flags;
            if ((flag & 0x10) != 0) {
                // star tile
                return false;
            }

            if ((flag & bit) == 0) {
                return true;
            }

            return false;
        }

        // when instant is true, it's assumed there are no followme effects,
        // movement routes or scrolls, meaning that consecutive frames present the exact
        // same positions. 

        // cx, cy: current X and Y of acting position
        public void follow_xy(bool instant) {
            // Only the camera move matters here, so the computed centre is discarded.
            float _cx, _cy, _cz;
            follow_xy(out _cx, out _cy, out _cz, instant);
        }
        /// <summary>
        /// Averages the positions of active players, meaning non-null, not reinforcements and not
        /// passengers. In battle a player's battle layer centre is used instead. The average is
        /// clamped to the camera limits and then followed at a speed chosen from the previous
        /// average. cx, cy and cz always receive the averaged, clamped values, even in the editor,
        /// where the camera itself is not moved.
        /// </summary>
        public void follow_xy(out float cx, out float cy, out float cz, bool instant = false) {
            float lcx = 0;
            float lcy = 0;
            cx = 0;
            cy = 0;
            cz = 0;
            // Base follow speed of about 0.067. It is multiplied by 4 (about 0.267) when the last
            // averaged position differs from the clamped target.
            float intermedio = 4 / 60f;
            int count = 0;

            foreach (Game_Player p in GameLogic.players) {
                if (p != null && p.party.reinforcement_player_index < 0 && !p.is_passenger) {
                    count++;
                    lcx += p.last_real_x;
                    // y is shifted up by z * tileDepth / 32 so that higher characters map to a
                    // higher screen row.
                    lcy += p.last_real_y - p.z * GraphicSettings.tileDepth / 32f;
                    if (p.party.in_battle) {
                        var battleBasicPosition = battlelayer_centers[p.player_index];
                        cx += battleBasicPosition.X;
                        cy += battleBasicPosition.Y;
                        cz += battleBasicPosition.Z;
                    } else {
                        cx += p.real_x;
                        cy += p.real_y - p.z * GraphicSettings.tileDepth / 32f;
                        cz += p.z;
                    }
                }
            }

            // With no eligible players count stays 0. Clamping to 1 avoids dividing by zero and
            // leaves all averages at 0.
            count = Math.Max(1, count);


            lcx /= count;
            lcy /= count;
            cx /= count;
            cy /= count;
            cz /= count;

            if (instant && !is_editor) {
                // float.MaxValue as the speed makes follow_x and follow_y jump straight to the
                // target. display_z is not updated on this path.
                follow_x(cx, float.MaxValue);
                follow_y(cy, float.MaxValue);
                return;
            }

            bool cannot_center_x = false;
            bool cannot_center_y = false;
            // The camera window is bounded by the players' extremes plus or minus the screen
            // half-size. The y bounds are shifted by 0.5.
            float minCameraX = players_maxx - center_x;
            float minCameraY = players_maxy - 0.5f - center_y;
            float maxCameraX = players_minx + center_x;
            float maxCameraY = players_miny - 0.5f + center_y;
            // hero is eligible and the map is wide enough to hold screen inside it
            if (maxCameraX < minCameraX) {
                cannot_center_x = true;
            }

            if (maxCameraY < minCameraY) {
                cannot_center_y = true;
            }
            
            // Max is applied after Min, so when the limits cross (max below min) the result is the
            // minimum limit. The cannot_center flags then stop the camera from moving on that
            // axis.
            cx = Math.Max(Math.Min(cx, maxCameraX), minCameraX);
            cy = Math.Max(Math.Min(cy, maxCameraY), minCameraY);

            if (is_editor) return;
         
            if (!cannot_center_x) {
                if (lcx == cx) {
                    follow_x(cx, (intermedio));
                } else { follow_x(cx, (intermedio * 4)); }
            }

            if (!cannot_center_y) {
                if (lcy == cy) {
                    follow_y(cy, (intermedio));
                } else { follow_y(cy, (intermedio * 4)); }
            }
            // display_z takes the averaged z, which is never clamped.
            display_z = cz;
            return;
        }

        /// <summary>
        /// Returns per-channel RGB light at a point. Outdoors each channel starts at 255 plus the
        /// screen tone; indoors it starts at 0. Lights from non-erased events, players and
        /// followers with actors are then added. Only the upper bound is clamped. Example: tone red
        /// -100 with one light adding 180 gives 335, stored as 255.
        /// </summary>
        internal int[] calc_light_intensity(float x,float y, int z) {
            // intensity is understood in the [0-255] domain.
            // to start, take the tone as 255.
            float[] result;
            if (outside) {
                result = new[] {
                    255 + GameLogic.screen.tone.red,
                    255 + GameLogic.screen.tone.green,
                    255 + GameLogic.screen.tone.blue,
                };
            } else {
                result = new[] { 0f, 0f, 0f };
            }

            foreach (var e in events.Values) {
                if (e.erased) continue;
                if (e.light_size <= 0) continue;
                e.sum_color_intensity(x, y, z, result);
            }

            foreach (var player in GameLogic.players) {
                if (player == null) continue;
                if (player.light_size > 0) 
                    player.sum_color_intensity(x, y, z, result);
                // Lights are summed before the followers check, so a player with no followers
                // still contributes its own light.
                if (player.followers == null) continue;
                foreach (var f in player.followers) {
                    if (f.actor == null) continue;
                    if (f.light_size <= 0) continue;
                    f.sum_color_intensity(x, y, z, result);
                }

            }

            var final_result = new int[3];
            for (int i = 0; i < 3; i++) {
                final_result[i] = Math.Min(255, (int)result[i]);
            }
            
            return final_result;
        }

        /// <summary>
        /// Same accumulation as calc_light_intensity, but each channel is capped at 255 before an
        /// integer average. Example: channels 300, 120 and 60 give (255 + 120 + 60) / 3 = 145.
        /// </summary>
        internal int calc_light_intensity_avg(float x,float y, int z) {
            // intensity is understood in the [0-255] domain.
            // to start, take the tone as 255.
            float[] basic_rgb;
            if (outside) {
                basic_rgb = new[] {
                    255 + GameLogic.screen.tone.red,
                    255 + GameLogic.screen.tone.green,
                    255 + GameLogic.screen.tone.blue,
                };
            } else {
                basic_rgb = new[] { 0f, 0f, 0f };
            }

            foreach (var e in events.Values) {
                if (e.erased) continue;
                if (e.light_size <= 0) continue;
                e.sum_color_intensity(x, y, z, basic_rgb);
            }

            foreach (var player in GameLogic.players) {
                if (player == null) continue;
                if (player.light_size > 0)
                    player.sum_color_intensity(x, y, z, basic_rgb);
                if (player.followers == null) continue;
                foreach (var f in player.followers) {
                    if (f.actor == null) continue;
                    if (f.light_size <= 0) continue;
                    f.sum_color_intensity(x, y, z, basic_rgb);
                }

            }

            int result = 0;
            for (int i = 0; i < 3; i++) {
                result += Math.Min(255, (int)basic_rgb[i]);
            }
            result /= 3;

            return result;
        }

        /// <summary>
        /// Returns one brightness value per position. All positions start from the same base: 255
        /// plus the average tone outdoors, 0 indoors. positions and additional_chars_to_eval must
        /// be non-null. The sums are not capped at 255.
        /// </summary>
        public float[] calc_multiple_light_intensity_battle(Game_Character[] positions, int soglia, Game_BattleCharacter[] additional_chars_to_eval) {
            float[] primer_result = new float[positions.Length];
            float slow_result = 0;
            if (outside) {

                slow_result = 255 + (GameLogic.screen.tone.red +
                        GameLogic.screen.tone.green +
                        GameLogic.screen.tone.blue) / 3f;
            }

            for (int i = 0; i < primer_result.Length; i++) {
                primer_result[i] = slow_result;
            }

            // When the base alone reaches soglia, no lights are added. Every entry is then just
            // the base value, even where nearby lights would raise it.
            if (slow_result >= soglia) {
                // we are surely bright enough!
                return primer_result;
            }

            // Transparent battle characters and transparent events cast no light here. Players and
            // followers have no transparency check.
            foreach (var bc in additional_chars_to_eval) {
                if (bc == null) continue;
                if (bc.light_size <= 0) continue;
                if (bc.transparent) continue;
                for (int i = 0; i < primer_result.Length; i++) {
                    primer_result[i] += bc.sum_light_intensity(positions[i]);
                }
            }

            foreach (var e in events.Values) {
                if (e.erased) continue;
                if (e.light_size <= 0) continue;
                if (e.transparent) continue;
                for (int i = 0; i < primer_result.Length; i++) {
                    primer_result[i] += e.sum_light_intensity(positions[i]);
                }
            }

            foreach (var player in GameLogic.players) {
                if (player == null) continue;
                if (player.light_size > 0)
                    for (int i = 0; i < primer_result.Length; i++) {
                        primer_result[i] += player.sum_light_intensity(positions[i]);
                    }
                if (player.followers == null) continue;
                foreach (var f in player.followers) {
                    if (f.actor == null) continue;
                    if (f.light_size <= 0) continue;
                    for (int i = 0; i < primer_result.Length; i++) {
                        primer_result[i] += f.sum_light_intensity(positions[i]);
                    }
                }

            }

            return primer_result;
        }

        internal void before_exiting(int player_index) {
            var schedule_executor = GameLogic.event_scheduler;
            // Removes the scheduler's current entries while this map is being left.
            schedule_executor.remove_from_scheduler();
        }

        /// <summary>
        /// Registers the schedule of the map being entered, if world data holds an entry for
        /// new_map_id. When maps_data is null or has no entry, the scheduler is left untouched.
        /// </summary>
        public void before_entering(int new_map_id) {
            if (GameLogic.island.maps_data == null) return;
            if (GameLogic.island.maps_data.TryGetValue(new_map_id, out var mapLevelData))
            {
                var schedule_executor = GameLogic.event_scheduler;
                schedule_executor.add_to_scheduler(mapLevelData.schedule_array);
            }
        }

        internal void after_entering(int player_index) {

        }

        /// <summary>
        /// Every cell counts as visible when there is no visibility table, and so does every cell
        /// on row 0 or below. Otherwise a cell is visible when z is at or above the table's value
        /// for its column. Example: a table value of 3 hides z = 0 to 2.
        /// </summary>
        public bool is_cell_visible(int x, int y, int z) {
            if (map.visibility_ztable == null) return true;
            // can't compute it for npc_bridges, we just use
            // what we have so far and hope for the best
            if (y <= 0) return true;
            int last_visible = map.visibility_ztable[x, y];
            if (z >= last_visible) {
                // is visible, draw in the normal way
                return true;
            }
            // is not visible, draw as a shadow
            return false;
        }

        /// <summary>
        /// The field order here must match binary_read exactly. Events are only written while
        /// GameData_World.version_id is below 153, so that value must be the same when reading as
        /// it was when writing.
        /// </summary>
        public virtual void binary_write(BinaryWriter bw) {
            bw.Write(_map_id);
            bw.Write(Rpg.Map.current_version_id);
            bw.Write(GameLogic.screen);
            bw.Write(interpreters);
            if (GameData_World.version_id < 153) {
                bw.Write(events);
            }

            bw.Write(display_x);
            bw.Write(display_y);
            bw.Write(parallax_name);
            bw.Write(vehicles);
            bw.Write(name_display);
            bw.Write(tileset_id);
            bw.Write(scroll_direction);
            bw.Write(scroll_rest);
            bw.Write(scroll_speed);
            bw.Write(pixel_wm);
            bw.Write(pixel_hm);
            bw.Write(this.water);
            bw.Write(eventsThatChangedChunk);
        }

        public virtual void binary_read(BinaryReader br) {
            this._map_id = br.ReadInt32();
            // Reading overwrites the static Rpg.Map.current_version_id, so the value saved with
            // the map becomes the current one.
            Rpg.Map.current_version_id = br.ReadInt32();
            GameLogic.screen = br.Read<Game_Screen>();
            interpreters = br.ReadArrayOfBin<Game_Interpreter>();
            if (GameData_World.version_id < 153) {
                events = br.Read<RDictionary<int, Game_Event>>();
            }

            display_x = br.ReadSingle();
            display_y = br.ReadSingle();
            parallax_name = br.ReadString();
            vehicles = br.ReadArrayOfBin<Game_Vehicle>().ToList();
            name_display = br.ReadBoolean();
            tileset_id = br.ReadInt32();
            scroll_direction = br.ReadInt32();
            scroll_rest = br.ReadSingle();
            scroll_speed = br.ReadInt32();
            pixel_wm = br.ReadInt32();
            pixel_hm = br.ReadInt32();
            water = br.Read<Game_WaterMap>();
            // A saved null list is turned into an empty list, so later code can add to it without
            // a null check.
            eventsThatChangedChunk = br.ReadArrayOf<int>(true)?.ToList();
            if (eventsThatChangedChunk == null) eventsThatChangedChunk = new List<int>();
        }

        internal bool character_z_valid(int z) {
            // Leaves the top two layers out of bounds for characters. Example: with depth 16, z
            // can be at most 13.
            return z < (GameLogic.map.depth - 2);
        }
        /// <summary>
        /// Appends a dump of every event that has its own interpreter. The dump depth is limited to
        /// 5 for crash reports and 15 otherwise. A failing dump writes a marker line, so the rest
        /// of the report is still built.
        /// </summary>
        public void create_local_scene_report(StringBuilder stringBuilder, bool for_crash_report) {
            int max_depth = for_crash_report ? 5 : 15;
            stringBuilder.AppendLine("--- GAME MAP DETAILS ---");
            stringBuilder.AppendLine("-- MAP EVENTS WITH INTERNAL INTERPRETER --");
            foreach (var pair in events) {
                if (pair.Value.interpreter != null) {
                    stringBuilder.AppendLine($"- MAP EVENT ID {pair.Key} templ: {pair.Value.template} -");
                    stringBuilder.AppendLine(pair.Value.ToString());
                    try {
                        stringBuilder.AppendLine(ObjectDumper.Dump(pair.Value, 4, 2, max_depth));
                    } catch (Exception) {
                        stringBuilder.AppendLine("ERROR WHILE DUMPING");
                    }
                }
            }
        }

        /// <summary>
        /// Clears the vehicle link flag on each vehicle's source event before dropping the list, so
        /// those events are no longer marked as linked. After this call vehicles is null.
        /// </summary>
        public void dispose() {
            if (vehicles != null) {
                for (int i = 0; i < vehicles.Count; i++) {
                    var currentVehicle = vehicles[i];
                    if (currentVehicle.original_event != null) {
                        currentVehicle.original_event.linked_to_vehicle = false;
                    }
                }
            }
            vehicles = null;
        }

        /// <summary>
        /// Returns a numeric area code for a column. Inside this method height is the land height
        /// returned by calc_land_height, not the map's height field. The order of checks is: deep
        /// water on low land (1); border or water within 1 (0); land above 9 (3); then two bands, 3
        /// to 4 and 5 to 9. Each band returns 4 for tagged tiles near water, 2 or 6 for grassy
        /// zones and 7 otherwise. Land below 3 without that water returns 0.
        /// </summary>
        public uint getAutomaticAreaId(int x, int y) {
            int maxWaterCount = 4;
            int hillAreaHeight = 2;
            int zoneSize = 3;
            int maxWaterHeight = 1;

            int height = map.calc_land_height(x, y, map.depth - 1);
            uint tileId = map.tiles[x, y, height] / 48;
            TileInfo tile = DataBase.tiles[(int)tileId];
            int[] tags = tile.tags;
            int water_level_now = watermap.locallevel_get(x, y, WaterSettings.water_z, WaterSettings.water_z);
            uint grassType = 0;

            if (height <= 3  && water_level_now > 1) {
                return 1;
            }

            if (isBorder(x, y, tileId, height) || map.find_water(x, y, maxWaterHeight))
                return 0;
            if(height > 9) {
                return 3;
            }
            if (height < 5 && height >= 3) {
                if (tags.Contains(49) || tags.Contains(78) || tags.Contains(77)) {
                    if (map.find_water(x, y, maxWaterCount)) {
                        return 4;
                    }
                }
                    // The grass test runs whether or not the tag test matched. Example: 11 grass
                    // cells with grassType 1 in the 3 to 4 band return 2. The 5 to 9 band needs
                    // only more than 8 cells.
                    if (countGrassInZone(x, y, zoneSize, ref grassType) > 10) {
                        if (grassType == 1) {
                            return 2;
                        }
                        return 6;
                    } else { return 7; }
            }
            if (height <= 9 && height >= 5) {
                if (tags.Contains(49) || tags.Contains(78) || tags.Contains(77)) {
                    if (map.find_water(x, y, hillAreaHeight)) {
                        return 4;
                    }
                }
                    if (countGrassInZone(x, y, zoneSize, ref grassType) > 8) {
                        if (grassType == 1) {
                            return 2;
                        }
                        return 6;
                    } else { return 7; }
            }
            return 0;
        }
        /// <summary>
        /// Checks all eight neighbours. The cell is a border when any neighbour's top tile index
        /// differs and that neighbour stands lower. Example: height 6 with index 4 next to height 5
        /// with index 9 is a border. x and y must be at least one cell from every edge, because no
        /// bounds are checked.
        /// </summary>
        public bool isBorder(int x, int y, uint tile_id, int height) {

            int current_height = map.calc_land_height(x + 1, y, map.depth - 1);
            uint current_id = map.tiles[x + 1, y, current_height] / 48;
            if (tile_id != current_id && height > current_height) { return true; }

            current_height = map.calc_land_height(x + 1, y - 1, map.depth - 1);
            current_id = map.tiles[x + 1, y - 1, current_height] / 48;
            if (tile_id != current_id && height > current_height) { return true; }

            current_height = map.calc_land_height(x, y - 1, map.depth - 1);
            current_id = map.tiles[x, y - 1, current_height] / 48;
            if (tile_id != current_id && height > current_height) { return true; }

            current_height = map.calc_land_height(x - 1, y - 1, map.depth - 1);
            current_id = map.tiles[x - 1, y - 1, current_height] / 48;
            if (tile_id != current_id && height > current_height) { return true; }

            current_height = map.calc_land_height(x - 1, y, map.depth - 1);
            current_id = map.tiles[x - 1, y, current_height] / 48;
            if (tile_id != current_id && height > current_height) { return true; }

            current_height = map.calc_land_height(x - 1, y + 1, map.depth - 1);
            current_id = map.tiles[x - 1, y + 1, current_height] / 48;
            if (tile_id != current_id && height > current_height) { return true; }

            current_height = map.calc_land_height(x, y + 1, map.depth - 1);
            current_id = map.tiles[x, y + 1, current_height] / 48;
            if (tile_id != current_id && height > current_height) { return true; }

            current_height = map.calc_land_height(x + 1, y + 1, map.depth - 1);
            current_id = map.tiles[x + 1, y + 1, current_height] / 48;
            if (tile_id != current_id && height > current_height) { return true; }

            return false;
        }
        /// <summary>
        /// Scans a square of 2 * count cells per side, with offsets from -count to count - 1. For
        /// count 3 that is 36 cells, skipping any that fail valid. Each cell uses its highest
        /// non-zero carpet layer at land height, or index 0 if there is none. Cells whose tile tags
        /// include 76 are counted.
        /// </summary>
        public int countGrassInZone(int x, int y, int count, ref uint grassType) {
            int total = 0;

            for (int i = 0; i < (count * 2); i++) {
                for (int j = 0; j < (count * 2); j++) {
                    if (valid(x + i - count, y + j - count, map.depth - 1)) {

                        int height = map.calc_land_height(x + i - count, y + j - count, map.depth - 1);
                        uint[] layers_tile = map.carpet_autotile[x + i - count, y + j - count, height];
                        uint tileId = 0;

                        if (layers_tile != null)
                            for (int k = layers_tile.Length - 1; k >= 0; k--) {
                                if (layers_tile[k] != 0) {
                                    tileId = layers_tile[k] / 48;
                                    break;
                                }
                            }

                        TileInfo tileInfo = DataBase.tiles[(int)tileId];
                        int[] tags = tileInfo.tags;
                        if (tags != null && tags.Contains(76)) {
                            total++;
                        }

                        // grassType is overwritten by each matching cell, so the last match in
                        // scan order (i outer, j inner) decides the result. If no cell matches,
                        // the caller's value is kept.
                        if (tileId == 34 || tileId == 31 || tileId == 50 || tileId == 52) {
                            grassType = 0;
                            continue;
                        }
                        if (tileId == 4 || tileId == 9 || tileId == 7 || tileId == 8) {
                            grassType = 1;
                            continue;
                        }

                    }
                }
            }
            return total;
        }

        /// <summary>
        /// The rect is treated as a centre and size, with inclusive edges. Example: X 10 and Width
        /// 4 accept x from 8 to 12. The first matching area in dictionary order is returned, or
        /// null if none matches.
        /// </summary>
        public SpecialArea inside_NoBuilding_area(float pos_x, float pos_y) {
            foreach (var area_list in specialAreas.Values) {
                foreach (var area in area_list) {
                    if (area.type == SpecialArea.Type.NoBuilding) {
                        var center = area.rect;
                        if (pos_x < center.X - (center.Width / 2f)) continue;
                        if (pos_x > center.X + (center.Width / 2f)) continue;
                        if (pos_y < center.Y - (center.Height / 2f)) continue;
                        if (pos_y > center.Y + (center.Height / 2f)) continue;
                        return area;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Unlike the float version, the half sizes use integer division, so Width 5 around X 10
        /// accepts x from 8 to 12.
        /// </summary>
        public SpecialArea inside_NoDestroy_area(int pos_x, int pos_y) {
            foreach (var area_list in specialAreas.Values) {
                foreach (var area in area_list) {
                    if (area.type == SpecialArea.Type.NoDestroy) {
                        var center = area.rect;
                        if (pos_x < center.X - (center.Width / 2)) continue;
                        if (pos_x > center.X + (center.Width / 2)) continue;
                        if (pos_y < center.Y - (center.Height / 2)) continue;
                        if (pos_y > center.Y + (center.Height / 2)) continue;
                        return area;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True for outdoor maps and for map ids 1 to 99.
        /// </summary>
        public bool has_water {
            get {
                // we could optimize a bit by storing this on map load,
                // but this isn't called that often
                return outside || (_map_id < 100 && _map_id > 0);
            }
        }

        /// <summary>
        /// Replays all pending edits at once in a fixed order: heights, then shadows, then tiles,
        /// then carpets layer by layer. Shadows depend on the recomputed heights. Each matrix value
        /// packs two ints, which are split into its high and low 32 bits. For example,
        /// 0x0000000500000003 gives 5 and 3. The operation is cleared and nulled afterwards, so a
        /// repeated call returns at once.
        /// </summary>
        public void full_tiles_refresh(bool should_apply_autotile = true) {
            if (batch_refresh_operation == null) { return; }

            foreach (var q in batch_refresh_operation.heightmap_update_matrix2.with_indices) {
                batch_recalc_height(q.x, q.y);
            }

            foreach (var t in batch_refresh_operation.shadow_update_matrix2.with_indices) {
                batch_recalc_shadows(t.x, t.y);
            }



            foreach (var i in batch_refresh_operation.tile_update_matrix.with_indices) {
                batch_refresh_tile(i.x, i.y, i.z, (int)(i.value >> 32),
                    (int)((i.value << 32) >> 32), should_apply_autotile);
            }

            for (int l = 0; l < batch_refresh_operation.carpet_update_matrix_array.Length; l++) {
                if (batch_refresh_operation.carpet_update_matrix_array[l] == null) { continue; }
                foreach (var i in batch_refresh_operation.carpet_update_matrix_array[l].with_indices) {
                    batch_refresh_carpet(i.x, i.y, i.z, (int)(i.value >> 32),
                        (int)((i.value << 32) >> 32), should_apply_autotile, l);
                }
            }

            batch_refresh_operation.Clear();
            batch_refresh_operation = null;
        }

        /// <summary>
        /// Rebuilds shadows for one column after its height list changed. bag holds the column's
        /// land heights. Each height except the last gets shadow 0x10 on this cell. Layers up to
        /// the next height get a shadow on row y - 1 where that row has a tile value above 1 one
        /// layer up and this cell is empty there. The last height gets 0. y must be at least 1.
        /// </summary>
        private void batch_recalc_shadows(int x, int y) {
            var bag = map.new_land_height_map[x, y];
            if (bag == null) { return; }

            int z = 0;

            // Old shadows are cleared first, because a height change can remove a shadow as well
            // as add one.
            editorsetup_clear_shadows(x, y);
            // recalculate shadows:
            // every changed heightmap might have obsoleted a shadow
            // or added a new one

            // this is a fancy algorithm, based on recalculating the
            // terrain shadows only where they are modified.
            for (int i = 0; i < bag.Length - 1; i++) {
                z = bag[i];
                editorsetup_change_shadow(x, y, z, 0x10, false);
                for (int j = z; j < bag[i + 1]; j++) {
                    if (map.tiles[x, y - 1, j + 1] <= 1) { continue; }
                    if (map.tiles[x, y, j + 1] == 0) {
                        editorsetup_change_shadow(x, y - 1, j, 0x10, true);
                    }
                }
            }

            z = bag.Last();
            editorsetup_change_shadow(x, y, z, 0, false);
        }

        /// <summary>
        /// For every layer, resets this cell's non-zero shadows and the row y - 1 shadows that sit
        /// under a tile value above 1. Together with batch_recalc_shadows this keeps a column's
        /// shadows derived only from its current heights.
        /// </summary>
        private void editorsetup_clear_shadows(int x, int y) {
            for (int i = 0; i < map.depth; i++) {
                if (map.shadows[x, y, i] != 0) {
                    editorsetup_change_shadow(x, y, i, 0, false);
                }

                if (map.shadows[x, y - 1, i] != 0 &&  map.tiles[x, y - 1, i+1] > 1) {
                    editorsetup_change_shadow(x, y - 1, i, 0, true);
                }
            }
        }

        /// <summary>
        /// Step-by-step version of full_tiles_refresh, in the same order. After every 100 items it
        /// yields the fraction done and ends with 1. Example: 250 items yield 0.4, 0.8 and then 1.
        /// The pending operation is only cleared if the caller enumerates to the end. A null
        /// operation yields 1 once.
        /// </summary>
        public IEnumerable<float> batch_refresh(bool should_apply_autotile) {
            if (batch_refresh_operation == null) { yield return 1; yield break; }
            // The total is counted before any work runs, so the progress fractions refer to the
            // edit set as it was when the refresh started.
            int count = batch_refresh_operation.heightmap_update_matrix2.Count()
                + batch_refresh_operation.shadow_update_matrix2.Count()
                + batch_refresh_operation.tile_update_matrix.Count()
                + (batch_refresh_operation.carpet_update_matrix_array.Sum(x => x == null ? 0 : x.Count()));
            int done = 0;
            foreach (var q in batch_refresh_operation.heightmap_update_matrix2.with_indices) {
                batch_recalc_height(q.x, q.y);
                if (++done % 100 == 0) {
                    yield return (1f * done / count);
                }
            }

            foreach (var q in batch_refresh_operation.shadow_update_matrix2.with_indices) {
                batch_recalc_shadows(q.x, q.y);
                if (++done % 100 == 0) {
                    yield return (1f * done / count);
                }
            }

            foreach (var i in batch_refresh_operation.tile_update_matrix.with_indices) {
                batch_refresh_tile(i.x, i.y, i.z, (int)(i.value >> 32),
                    (int)((i.value << 32) >> 32), should_apply_autotile);
                if (++done % 100 == 0) {
                    yield return (1f * done / count);
                }
            }

            for (int l = 0; l < batch_refresh_operation.carpet_update_matrix_array.Length; l++) {
                if (batch_refresh_operation.carpet_update_matrix_array[l] == null) { continue; }
                foreach (var i in batch_refresh_operation.carpet_update_matrix_array[l].with_indices) {
                    batch_refresh_carpet(i.x, i.y, i.z, (int)(i.value >> 32), 
                        (int)((i.value << 32) >> 32), should_apply_autotile, l);
                    if (++done % 100 == 0) {
                        yield return (1f * done / count);
                    }
                }
            }

            batch_refresh_operation.Clear();
            batch_refresh_operation = null;
            yield return 1;
        }
    }
}
