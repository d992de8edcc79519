/*
 * Manages how events are put back onto the map and rebuilt, camera position, loot and particle
 * registration, event lookups by position, bounds checks and damage to tiles. destore and
 * setup_events rebuild the event set: world events outside island boundaries are placed into the
 * current island's coordinates, and riders are put back on a matching vehicle. damage_tile adds to
 * damage_grid; at a tile's maxhp it removes carpet layers, tapestry events or the tile itself, and
 * drops loot through drop_tileid into enqueue_loot. Carpet edits made while breaking a tile are
 * captured by calling gameplay_begin_carpet_editing before the change and
 * gameplay_end_carpet_editing after it. The code here only enqueues into damage_grid_changes,
 * particle_changes and loot_queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using PELRILOR.Input;

namespace PELRILOR.Game {
	public partial class Game_Map : IBinarizable
	{
		public int map_id { get { return _map_id; } }
		public int[] used_tiles { get { return map.used_tiles; } }
		public int width { get { return map.width; } }
		public int height { get { return map.height; } }
		public int depth { get { return map.depth; } }
		public IMatrix3<uint> data { get { return map.tiles; } }

        /// <summary>
        /// Clears event_changes and turns every negative id in events positive, keeping the
        /// original ids only for error text. It then re-adds each player-added event, and on
        /// outside maps each world event outside island boundaries, whose id is negative.
        /// add_external_event_impl_simple flips each of those ids, so -5 becomes 5.
        /// </summary>
        public void destore(bool quick) {
            this.map.event_changes.Clear();

            List<int> swapped_id_list = new List<int>();
            foreach (var kv in events)
            {
                if (kv.Value.id < 0)
                {
                    swapped_id_list.Add(kv.Value.id);
                    kv.Value.id = -kv.Value.id;
                }
            }

            foreach (EventImplementation player_added_event in player_added_events)
            {
                if (player_added_event.id < 0)
                {
                    // Any exception from the re-add is rethrown as an AggregateException that
                    // keeps the original as inner exception and adds the swapped ids and the
                    // original stack trace to the message.
                    try
                    {
                        add_external_event_impl_simple(player_added_event);
                    }
                    catch (Exception ex)
                    {
                        string stacktrace = ex.StackTrace;
                        string message_bak = string.Format("Attempt to map.add_event player_added_event with fixed id {0} when that is already present.", player_added_event.id);
                        if (swapped_id_list.Count > 0)
                        {
                            message_bak += "Ids swapped at the start of destore : " + string.Join(",", swapped_id_list) + ".";
                        }
                        if (stacktrace.Length > 0)
                        {
                            message_bak += "Original Stacktrace follows:" + stacktrace;
                        }
                        throw new AggregateException(message_bak, ex);
                    }
                }
            }
            if (this.outside)
            {
                foreach (Game_World.WorldEvent_Data worldevent_data in GameLogic.world.events_outside_island_boundaries)
                {
                    EventImplementation worldevent_impl = worldevent_data.implementation;
                    if (worldevent_impl.id < 0)
                    {
                        try
                        {
                            add_external_event_impl_simple(worldevent_impl);
                        }
                        catch (Exception ex)
                        {
                            string stacktrace = ex.StackTrace;
                            string message_bak = string.Format("Attempt to map.add_event events_outside_island_boundaries with fixed id {0} when that is already present.", worldevent_impl.id);
                            if (swapped_id_list.Count > 0)
                            {
                                message_bak += "Ids swapped at the start of destore : " + string.Join(",", swapped_id_list) + ".";
                            }
                            if (stacktrace.Length > 0)
                            {
                                message_bak += "Original Stacktrace follows:" + stacktrace;
                            }
                            throw new AggregateException(message_bak, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves any saved Game_EventData from key impl.id to key -impl.id, then negates impl.id
        /// and adds the event with a chunk. Example: impl.id -5 with data under -5 gives data under
        /// 5 and an event with id 5. If the saved data is erased, the data is dropped and the event
        /// is neither added nor re-numbered.
        /// </summary>
        private void add_external_event_impl_simple(EventImplementation impl)
        {
            Game_EventData game_EventData;
            if (gameEventData.TryGetValue(impl.id, out game_EventData))
            {
                gameEventData.Remove(impl.id);
                if (game_EventData.erased)
                {
                    return;
                }
                gameEventData[-impl.id] = game_EventData;
            }
            impl.id = -impl.id;
            map.add_event(impl, false);
            // Uses impl.id after add_event, so the chunk goes to whatever id the event holds at
            // that point.
            map.assign_to_chunk(impl.id);
        }

        /// <summary>
        /// Adds an event and keeps its saved data in step with it. When the saved data is erased,
        /// the data is removed and the event is skipped. map.add_event may change the id, which is
        /// detected by comparing it with the id taken before the call.
        /// </summary>
        private void add_external_event_impl(EventImplementation added_event)
        {
            bool had_indata = false;
            int added_event_id_before = added_event.id;
            Game_EventData game_EventData;
            if (gameEventData.TryGetValue(added_event.id, out game_EventData)){
                had_indata = true;
                if (game_EventData.erased)
                {
                    gameEventData.Remove(added_event.id);
                    return;
                }
            }

            map.add_event(added_event, false);
            map.assign_to_chunk(added_event.id);

            // Example: id 7 becomes 12, so data moves from key 7 to key 12, vehicles with
            // original_event_id 7 get 12, and the world is told 7 to 12.
            if (added_event_id_before != added_event.id)
            {
                //сюда мы зайдем, если id изменен
                if (had_indata)
                {
                    gameEventData.Remove(added_event_id_before);
                    gameEventData[added_event.id] = game_EventData;
                }
                foreach (Game_Vehicle v2 in vehicles)
                {
                    if (added_event_id_before == v2.original_event_id)
                    {
                        v2.original_event_id = added_event.id;
                    }
                }

                GameLogic.world.event_id_changed(GameLogic.island.island_id, this._map_id, added_event_id_before, added_event.id);
                // The scheduler is given -before; the call is skipped when that already equals the
                // new id, for example when -3 became 3.
                if (-added_event_id_before != added_event.id)
                {
                    GameLogic.event_scheduler.event_id_changed(GameLogic.island.island_id, this._map_id, -added_event_id_before, added_event.id);
                }
            }
        }

        /// <summary>
        /// Moves display_x toward cx - 0.5 - center_x by at most cam_speed per call, never past it.
        /// Example: cx 20, center_x 9, display_x 5 gives a gap of 5.5; a cam_speed of 2 moves
        /// display_x to 7, and 10 moves it the full 5.5.
        /// </summary>
        public void follow_x(float cx, float cam_speed) {
			float cxi = cx - 0.5f - center_x - display_x;
			if (cxi != 0) {
				display_x += Math.Sign(cxi) * Math.Min(cam_speed, Math.Abs(cxi));
			}
		}

		public void follow_y(float cy, float cam_speed) {
			float cyi = cy - 0.5f - center_y - display_y;
			if (cyi != 0) {
				display_y += Math.Sign(cyi) * Math.Min(cam_speed, Math.Abs(cyi));
			}
		}

		/// <summary>
		/// Half of the tilemap width in 32-pixel tiles minus one, truncated to an int, while
		/// center_y keeps its fraction. Example: width 640 gives (20-1)/2 = 9.5, which becomes 9;
		/// height 480 gives 7.
		/// </summary>
		public int center_x { get { return (int) ((GraphicSettings.tilemap_width / 32f - 1f) / 2.0); } }
		public float center_y {
			get {
				return (GraphicSettings.tilemap_height / 32f - 1f) / 2f;
			}
		}

		public void kp_referesh_vehicles() {
			foreach (Game_Vehicle v in vehicles) {
				v.refresh_vehicle();
			}
		}

		/// <summary>
		/// Swaps in an empty events dictionary and clears the refresh and update lists, then places
		/// outside events. Only after that does it dispose old events, sparing those linked to
		/// vehicles, and re-chunk events whose saved position changed. Null player slots get
		/// vehicle id 0 in the snapshot.
		/// </summary>
		public virtual void setup_events()
        {
			RDictionary<int, Game_Event> events_before = events;
			events = new RDictionary<int, Game_Event>();

			events_to_refresh.Clear();
			events_to_change_update_type.Clear();
			updatable_events.Clear();
			stepping_events.Clear();

			int[] vehicle_per_player_id = GameLogic.players.Select(x => x != null ? x.vehicle_id : 0).ToArray();

            if (outside) {
                // Iterates over a copy because setup_outside_event removes entries from this list.
                foreach (Game_World.WorldEvent_Data worldevent_data in GameLogic.world.events_outside_island_boundaries.ToArray()) {
                    setup_outside_event(worldevent_data, vehicle_per_player_id);
                }
            }

			foreach (KeyValuePair<int, Game_Event> keyValuePair in events_before) {
				if (!keyValuePair.Value.linked_to_vehicle) {
					keyValuePair.Value.dispose();
				}
			}
			events_before.Clear();

            foreach (int event_id in this.eventsThatChangedChunk) {
                Game_EventData game_EventData;
                this.gameEventData.TryGetValue(event_id, out game_EventData);
                // Only events that have saved data marked position_changed are re-assigned, using
                // the saved coordinates.
                if (game_EventData != null && game_EventData.position_changed) {
                    int chunkid = map.assign_to_chunk(event_id, game_EventData.x, game_EventData.y);
                }
            }
		}

		/// <summary>
		/// Drops entries whose data is erased or whose template has tag 119 from the world list. It
		/// throws when data is null or position_changed is false. Otherwise it converts the saved
		/// position from the entry's island into the current island, and either re-seats riders on
		/// a matching vehicle or adds the event as an ordinary player-added event.
		/// </summary>
		private void setup_outside_event(Game_World.WorldEvent_Data worldevent_data, int[] players_vehicle_id) {


            float x_in_new = 0;
            float y_in_new = 0;
            float z_in_new = 0;
            if (worldevent_data.data == null) {
                throw new NullReferenceException("worldevent_data.data");
            }
            if (worldevent_data.data.erased) {
                GameLogic.world.events_outside_island_boundaries.Remove(worldevent_data);
                return;
            }
            if (DataBase.event_templates[worldevent_data.implementation.template_id].get_tag(119)){
                GameLogic.world.events_outside_island_boundaries.Remove(worldevent_data);
                return;
            }

            if (worldevent_data.data.position_changed) {
                Game_EventData game_EventData = worldevent_data.data;
                {
                    x_in_new = game_EventData.x;
                    y_in_new = game_EventData.y;
                }
            }
            else {
                throw new NullReferenceException("worldevent_data.position_changed");
            }

            GameLogic.world.change_reference_system(worldevent_data.island_id, x_in_new, y_in_new, GameLogic.island.island_id, out x_in_new, out y_in_new);

            Game_EventData game_EventData_2 = worldevent_data.data;
            game_EventData_2.position_changed = true;
            game_EventData_2.x = x_in_new;
            game_EventData_2.y = y_in_new;

            if (worldevent_data.implementation != null) {
                var impl = worldevent_data.implementation;

                // Splits the position into a whole tile and an offset: x 12.75 gives x 12 and dx
                // 0.75. Because the cast truncates toward zero, -0.25 gives x 0 and dx -0.25.
                impl.x = (int)x_in_new;
                impl.dx = x_in_new - impl.x;

                impl.y = (int)y_in_new;
                impl.dy = y_in_new - impl.y;

            }

            bool added = false;
			// players_vehicle_id lines up with GameLogic.players because it was built from it by
			// index. The match uses the absolute event id, so event -4 matches vehicle id 4.
			for (int i = 0; i < GameLogic.players.Length; i++) {
				if (players_vehicle_id[i] > 0 && players_vehicle_id[i] == Math.Abs( worldevent_data.implementation.id) ) {
					added = true;
					Game_Vehicle vehicle = vehicles.FirstOrDefault(ve => ve.id == Math.Abs(worldevent_data.implementation.id));
					if (vehicle == null) {
						MyDebug.LogMessage($"Vehicle associated to event:{worldevent_data.implementation.id} not found.");
						continue;
					}

					List<int> gets_on_vehicle = new List<int>();
					// When player_index is -1, riders are every player whose vehicle_id is this
					// vehicle's id. Otherwise they are the vehicle's own player_index followed by
					// additional_players.
					if (vehicle.player_index == -1) {
						gets_on_vehicle.AddRange(GameLogic.players.Where(p => p != null && p.vehicle_id == vehicle.id).Select(p => p.player_index));
					} else {
						gets_on_vehicle.Add(vehicle.player_index);
						gets_on_vehicle.AddRange(vehicle.additional_players);
					}

					Game_Player primary_gets_on = null;
					List<Game_Player> secondary_gets_on = new List<Game_Player>();
					foreach (int player_index in gets_on_vehicle) {
						// Skips indices that are out of range, null players and players no longer
						// on this vehicle; the first valid rider becomes primary.
						if (GameLogic.players.Length > player_index && GameLogic.players[player_index] != null && GameLogic.players[player_index].vehicle_id == vehicle.id) {
							if (primary_gets_on == null) {
								primary_gets_on = GameLogic.players[player_index];
							} else {
								secondary_gets_on.Add(GameLogic.players[player_index]);
							}
						}
					}

					// With no rider left, the vehicle is removed and its original event unlinked.
					// added is already true, so the event is not added to the map below.
					if (primary_gets_on == null) {
						//all getting off
						GameLogic.map.vehicles.Remove(vehicle);

						if (vehicle.original_event != null) {
							vehicle.original_event.linked_to_vehicle = false;
						}
					} else {
						// add_event with true may renumber the event, so the data is stored under
						// the id read afterwards. The events lookup then needs the event to be
						// present after refresh_event_changes(true).
						int before_id = worldevent_data.implementation.id;
						map.add_event(worldevent_data.implementation, true);
						worldevent_data.island_id = GameLogic.island.island_id;

						int after_id = worldevent_data.implementation.id;
						gameEventData[after_id] = worldevent_data.data;

						worldevent_data.implementation.assigned_chunk = -1;

						refresh_event_changes(true);
						Game_Event event2 = events[after_id];
                        if (event2 == null) {
							MyDebug.BreakOrMessage($"The vehicle {vehicle} has null {event2} during map.setup_outside_event");
						}
						vehicle.after_setup(event2);


						// The vehicle and all riders take the new id; the primary boards first,
						// then the secondaries, then the vehicle syncs. The break stops checking
						// further players.
						vehicle.id = after_id;
						primary_gets_on.vehicle_id = after_id;
						primary_gets_on.recache_vehicle();
						vehicle.get_on(primary_gets_on.player_index, true);

						foreach (Game_Player player in secondary_gets_on) {
							player.vehicle_id = after_id;
							player.recache_vehicle();
							vehicle.get_on(player.player_index, true);
						}

						vehicle.sync_with_player();
						break;
                    }
				}
			}

			// Added as an ordinary event and recorded in player_added_events, which destore walks
			// over.
			if (!added) {
                map.add_event(worldevent_data.implementation, true);
				worldevent_data.island_id = GameLogic.island.island_id;
                gameEventData[worldevent_data.implementation.id] = worldevent_data.data;
                player_added_events.Add(worldevent_data.implementation);
				added = true;
			}
		}

		/// <summary>
		/// Throws for a null item object. Once the loot count plus the queued count reaches
		/// loot_aggregation_min_count, the first loot with the same item id and class, a nonzero
		/// amount and within the max radius absorbs the new one. Example: old amount 3 at (10,10)
		/// and new amount 1 at (14,10) give (11,10) with amount 4. Otherwise the loot is queued.
		/// </summary>
		public void enqueue_loot(Game_Loot new_loot) {
			if (new_loot.item.@object == null) throw new InvalidOperationException("Cannot add a null item to the loot");
			if (loot.Count + loot_queue.Count >= GraphicSettings.loot_aggregation_min_count) {
				foreach (var kv in loot) {
					var old = kv.Value;
					if (old.item._item_id == new_loot.item._item_id && old.item._class == new_loot.item._class) {
						if (old.amount == 0) continue;
						if (old.distance(new_loot) > GraphicSettings.loot_aggregation_max_radius) continue;
						// The old loot is weighted at its moving position and the new one at its
						// original position.
						var pos = old.amount * new Vector2(old.moving_x, old.moving_y) + new_loot.amount * new Vector2(new_loot.orig_x, new_loot.orig_y);
						pos /= old.amount + new_loot.amount;
						old.move(pos);
						old.amount += new_loot.amount;
						return;
					}
				}
			}
			loot_queue.Enqueue(new_loot);
		}
		
		public void setup_scroll()
		{
			// Direction 2 is the code that y_with_direction turns into y + 1.
			scroll_direction = 2;
			scroll_rest = 0;
			scroll_speed = 4;
		}

		/// <summary>
		/// In the editor the position is truncated to whole units; in gameplay it keeps its
		/// fraction.
		/// </summary>
		public void set_display_pos(float x, float y) {
			if (is_editor) {
				this.display_x = (int) (x);
				this.display_y = (int) (y);
			} else {
				this.display_x = x;
				this.display_y = y;
			}
		}

		/// <summary>
		/// Integer division, so a render width of 1290 gives 40 tiles.
		/// </summary>
		internal int screen_tile_x
		{
			get{ return GraphicSettings.render_width/32; }
		}

		internal int screen_tile_y
		{
			get { return GraphicSettings.render_height/32; }
		}

		internal float adjust_x(float x)
		{
			return x - display_x;
		}
		
		internal float adjust_y(float y)
		{
			return y - display_y;
		}

		internal int round_x(int x)
		{
				return x;
		}
		/// <summary>
		/// An id of -1 gets the largest key plus one, or 1 when there are none; keys {1,4} give 5.
		/// An id already present is ignored. An add is queued as the positive id and a removal as
		/// the negated id, and the same removal is never queued twice.
		/// </summary>
		public void add_particlegen(Game_ParticleGenerator game_ParticleGenerator)
		{
			if (game_ParticleGenerator.id == -1) {
				game_ParticleGenerator.id = particle_generators.Count>0? particle_generators.Keys.Max()+1: 1;
			}
			if (!particle_generators.ContainsKey(game_ParticleGenerator.id)) {
				particle_generators[game_ParticleGenerator.id] = game_ParticleGenerator;
				particle_changes.Enqueue(game_ParticleGenerator.id);
			}
		}
		public void remove_particlegen(Game_ParticleGenerator game_ParticleGenerator)
		{
			if (particle_generators.ContainsKey(game_ParticleGenerator.id)) {
				particle_generators.Remove(game_ParticleGenerator.id);
				if (!particle_changes.Contains(-game_ParticleGenerator.id)) {
					particle_changes.Enqueue(-game_ParticleGenerator.id);
				}
			}
		}
		internal int round_y(int y)
		{
				return y;
		}
		
		/// <summary>
		/// Direction 6 adds 1 to x and 4 subtracts 1; in y_with_direction 2 adds 1 to y and 8
		/// subtracts 1; any other code leaves the value unchanged.
		/// </summary>
		internal int x_with_direction(int x, int d)
		{
			return x + (d == 6 ? 1 : d == 4 ? -1 : 0);
		}
		
		internal int y_with_direction(int y, int d)
		{
			return y + (d == 2 ? 1 : d == 8 ? -1 : 0);
		}

		/// <summary>
		/// Returns -1 when nothing was damaged, 0 when damage was recorded and 1 when the tile
		/// broke. Locked tiles refuse damage unless some carpet layer value exceeds 1. With
		/// positive damage, a bumped event nearby absorbs the hit. Otherwise damage builds up in
		/// damage_grid until it reaches the tile's maxhp.
		/// </summary>
		internal int damage_tile(Point3 point, int damage, bool drop_if_broken = true, bool is_character_damage = false, bool damage_only_if_has_ce = false) {
			uint[] carpet = map.carpet_autotile[point.X, point.Y, point.Z];
			if (carpet != null) {
				bool special_carpet_placement = false;
				for (int tile_depth = 0; tile_depth < carpet.Length; tile_depth ++) {
					if (carpet[tile_depth] > 1) {
						special_carpet_placement = true;
						break;
					}
				}
				if (!special_carpet_placement) {
					if (this.isLockedTile(point.X, point.Y, point.Z)) {
						return -1;
					}
				}
			} else {
				if (this.isLockedTile(point.X, point.Y, point.Z)) {
					return -1;
				}
			}
			if (damage > 0) {
				// The area is 0.51 tiles either way around a point 0.45 tiles above the tile, from
				// two layers below to one above. Non-erased events with tag 47 are erased, and
				// events without tag 72 may be bumped.
				Game_Event[] events_on_tile = events_xyf(point.X, point.Y - 0.45f, point.Z, 
					0.51f, 0.51f,
					2,1).ToArray();
				if (events_on_tile.Length != 0) {
					bool any_event_bumped = false;
					foreach (Game_Event g_event in events_on_tile) {
						if (!g_event.erased) {
							if (g_event.template.get_tag(47)) {
								g_event.erase();
							} else if (!g_event.template.get_tag(72)) {
								// An event is bumped unless it sits exactly two layers below with
								// collision_depth at most 1, or it is both AboveCharacters and
								// through. Erasing an event does not count as a bump.
								if (g_event.z != point.Z-2 || g_event.collision_depth>1) {
									if (!(g_event.priority_type == EventTemplate.Page.PriorityType.AboveCharacters && g_event.through)) {
										g_event.set_animation(176,0,0);
										g_event.refresh_is_updateable();
										any_event_bumped = true;
									}
								}
							}
						}
					}
					if (any_event_bumped) {
						return -1;
					}
				}
			}
			int new_damage = this.damage_grid[point.X, point.Y, point.Z];
			new_damage += damage;
			uint tile_id = 0;
			int carpet_depth = -1;
			// Takes the topmost carpet layer whose value divided by 48 is nonzero. Example: [0,
			// 480, 0] gives depth 1 and tile 10. If all layers are zero, carpet_depth ends at -1
			// and the base tile is used.
			uint[] point_carpet = map.carpet_autotile[point.X, point.Y, point.Z];
			if (point_carpet != null && point_carpet.Length != 0) {
				carpet_depth = point_carpet.Length - 1;
				for (; carpet_depth >= 0; carpet_depth --) {
					tile_id = point_carpet[carpet_depth] / 48;
					if (tile_id > 0) {
						break;
					}
				}
			}
			if (carpet_depth < 0) {
				tile_id = map.tiles[point.X, point.Y, point.Z] / 48;
			}

			TileInfo tileInfo = DataBase.tiles[(int) tile_id];
			// A tile with maxhp 0 or less cannot be damaged, and nothing is written to damage_grid
			// for it.
			if (tileInfo.event_on_hit == 0 && damage_only_if_has_ce) {
				return -1;
			}
			int tile_maxhp = tileInfo.maxhp;
			if (tile_maxhp <= 0) {
				return -1;
			}
			// Example: maxhp 10, stored damage 7 and a hit of 4 give 11, so the tile breaks.
			bool breaking = new_damage >= tile_maxhp;
			// Inside maps above layer 2: a broken carpet layer is removed first. Then layers 3 to
			// 5 holding a tile id above 1 are cleared when breaking without carpet. Damage is
			// written to damage_grid only when at least one such layer exists.
			if (!outside && point.Z > 2) {
				if (breaking && carpet_depth >= 0) {
					this.gameplay_begin_carpet_editing(point);
					this.remove_and_drop_carpet(point, carpet_depth, drop_if_broken);
					this.gameplay_end_carpet_editing();
					new_damage = 0;
				}
				for (int dispersed_model_z = 3; dispersed_model_z < 6; dispersed_model_z ++) {
					if (map.tiles[point.X, point.Y, dispersed_model_z] > 1) {
						Point3 new_point = new Point3(point.X,point.Y, dispersed_model_z);
						if (breaking && carpet_depth < 0) {
							this.remove_and_drop_carpet(new_point, -1, drop_if_broken);
							this.remove_and_drop_tapestry(new_point);
							new_damage = 0;
							this.gameplay_changeTile(new_point.X, new_point.Y, new_point.Z, 0);
						}
						this.damage_grid[point.X, point.Y, point.Z] = new_damage;
						// Queues damage as a fraction of maxhp, for example 7/10 = 0.7, or 0 after
						// a break.
						this.damage_grid_changes.Enqueue(new Tuple<Point3, float>(point,((float)new_damage)/tile_maxhp));

					}
				}
				this.full_tiles_refresh(true);
				if (breaking) {
					if (tileInfo.placeable) {
						// Only a break without carpet drops the tile here; carpet drops come from
						// remove_and_drop_carpet.
						if (drop_if_broken && carpet_depth < 0) {
							this.drop_tileid(point, tileInfo);
						}
					}
				}
				return breaking? 1 : 0;
			} else {

				// Outside maps, or layers up to 2: a break removes only the topmost carpet layer
				// when one exists. Otherwise it clears all carpet, nearby tapestry and the tile
				// itself, then updates bush depth and z for events on the cell and for every party
				// member.
				if (breaking) {
					if (is_character_damage) {
						this.achievement_destroy();
					}
					this.gameplay_begin_carpet_editing(point);
					if (carpet_depth >= 0) {
						this.remove_and_drop_carpet(point, carpet_depth, drop_if_broken);
					} else {
						this.remove_and_drop_carpet(point, -1, drop_if_broken);
						this.remove_and_drop_tapestry(point);
						this.gameplay_changeTile(point.X, point.Y, point.Z, 0);
						if (drop_if_broken) {
							this.drop_tileid(point, tileInfo);
						}
					}
					new_damage = 0;
					this.full_tiles_refresh(true);

					var characters = GameLogic.parties.SelectMany(x => x == null ? new Game_BattleCharacter[0] : x.members.Select(y => (y as Game_Actor).character));
					var refresh_cells = events_xy(point.X, point.Y, point.Z).Select<Game_Event, Game_Character>((x) => x).Concat(characters);

					foreach (var game_Character in refresh_cells) {
						if (game_Character != null) {
							game_Character.update_bush_depth();
							game_Character.z = game_Character.calc_z();
						}
					}
				

					this.gameplay_end_carpet_editing();
				}
				this.damage_grid[point.X, point.Y, point.Z] = new_damage;
				this.damage_grid_changes.Enqueue(new Tuple<Point3, float>(point, ((float) new_damage)/tile_maxhp));
				return breaking? 1 : 0;
			}
		}

        /// <summary>
        /// Adds one step to achievement 27 and only logs when achievements is null.
        /// </summary>
        private void achievement_destroy() {
            if (GameLogic.achievements == null) {
                MyDebug.LogMessage(6, "achievements is null in achievement_destroy in game map");
                return;
            }
            GameLogic.achievements.IncreaseSteps(27, 1);
        }

        /// <summary>
        /// Compares the 3x3 cells around confining_carpet_point with the snapshot and records each
        /// changed cell as a copy in player_changed_carpets. A cell whose carpet became null is
        /// recorded as new uint[1]. Needs gameplay_begin_carpet_editing on the same point first.
        /// </summary>
        private void gameplay_end_carpet_editing() {
			for (int i = -1; i <= 1; i++) {
				for (int j = -1; j <= 1; j++) {
					var point = confining_carpet_point + new Point3(i,j,0);
					if (!ArrayExtensions.ElementWiseEquals(map.carpet_autotile[point.X,point.Y,point.Z], confining_carpet_before[i+1,j+1,0])) {
						uint[] new_one = map.carpet_autotile[point.X,point.Y,point.Z] == null?
							null
							: map.carpet_autotile[point.X,point.Y,point.Z].Select(x => x).ToArray();
						if (new_one != null) {
							player_changed_carpets[point.X,point.Y,point.Z] = new_one;
						} else {
							player_changed_carpets[point.X,point.Y,point.Z] = new uint[1];
						}
					}
				}
			}
		}

		/// <summary>
		/// Snapshots the 3x3 carpet cells on the point's layer, copying each array so the snapshot
		/// is separate from the map's arrays.
		/// </summary>
		private void gameplay_begin_carpet_editing(Point3 point) {
			confining_carpet_point = point;
			confining_carpet_before = map.carpet_autotile.make_subtable(point.X-1,point.Y-1,point.X+2, point.Y+2, point.Z, point.Z+1);
			for (int i = 0; i <= 2; i++) {
				for (int j = 0; j <= 2; j++) {
					confining_carpet_before[i,j,0] = confining_carpet_before[i,j,0] == null?
						null
						: confining_carpet_before[i,j,0].Select( x => x).ToArray();
				}
			}
		}

		/// <summary>
		/// A non-placeable tile drops nothing; otherwise one item with id tileinfo.id + 1000 is
		/// dropped at the tile through enqueue_loot, which may merge it.
		/// </summary>
		public void drop_tileid(Point3 point, TileInfo tileinfo) {
			if (!tileinfo.placeable) {
				return;
			}

			Game_Loot loot = new Game_Loot();
			loot.orig_x = point.X;
			loot.orig_y = point.Y;
			loot.z = point.Z;
			loot.amount = 1;
			loot.item = GameLogic.implementItem(tileinfo.id + 1000);
			enqueue_loot(loot);
		}

		/// <summary>
		/// Drops every non-erased tag-72 event within one tile in x and y and from Z-3 to Z+1; Z 4
		/// covers layers 1 to 5.
		/// </summary>
		private void remove_and_drop_tapestry(Point3 point) {
			int top = point.Z-3;
			int bottom = point.Z+1;
			foreach (var game_Event in this.events.Values) {
				if (game_Event.template.get_tag(72) && !game_Event.erased &&
					game_Event.z <= bottom && game_Event.z >= top &&
					!(Math.Abs(game_Event.x - point.X) > 1) &&
					!(Math.Abs(game_Event.y - point.Y) > 1)) {
					game_Event.drop_self(false);
				}
			}
		}

		/// <summary>
		/// With a negative layer, drops each placeable nonzero layer and sets the cell's carpet to
		/// null. With a given layer, drops that one layer and shortens or zeroes it. Example: [480,
		/// 960] with layer 1 gives [480], and with layer 0 gives [0, 960]. A layer at or past the
		/// length leaves the array as it is.
		/// </summary>
		internal void remove_and_drop_carpet(Point3 point, int layer = -1, bool drop = true) {
			var carpet = GameLogic.map.map.carpet_autotile[point.X,point.Y,point.Z];
			if (carpet != null && carpet.Length != 0 ) {
				if (layer < 0 ) {
					for (int i = 0; i < carpet.Length; i ++) {
						uint uncombined_carpet = carpet[i];
						uint id_of_carpet = uncombined_carpet / 48;
						if (id_of_carpet > 0) {
							TileInfo tileInfo = DataBase.tiles[(int) id_of_carpet];
							if (id_of_carpet != 0 && tileInfo.placeable && drop) {
								drop_tileid(point, tileInfo);
							}
						}
					}
					ChangeCarpet(point.X, point.Y, point.Z, null);
				} else {
					if (layer < carpet.Length) {
						uint uncombined_carpet = carpet[layer];
						uint id_of_carpet = uncombined_carpet / 48;
						if (id_of_carpet > 0) {
							TileInfo tileInfo = DataBase.tiles[(int) id_of_carpet];
							if (id_of_carpet != 0 && tileInfo.placeable && drop) {
								drop_tileid(point, tileInfo);
							}
						}
						if (layer == carpet.Length-1) {
							if (carpet.Length == 1) {
								carpet = null;
							} else {
								uint[] shortened = new uint[carpet.Length - 1];
								Array.ConstrainedCopy(carpet, 0, shortened, 0, shortened.Length);
								carpet = shortened;
							}
						} else {
							// Zeroes a copy, so the array held by the map is only replaced through
							// ChangeCarpet.
							carpet = carpet.Select(x => x).ToArray();
							carpet[layer] = 0;
						}
					}
					ChangeCarpet(point.X, point.Y, point.Z, carpet);
				}
			}
		}

		internal int round_x_with_direction(int x, int d)
		{
			return round_x(x + (d == 6 ? 1 : d == 4 ? -1 : 0));
		}
		
		internal int round_y_with_direction(int y, int d)
		{
			return round_y(y + (d == 2 ? 1 : d == 8 ? -1 : 0));
		}

		/// <summary>
		/// Scans every event on each call; the cost grows with the event count.
		/// </summary>
		public RList<Game_Event> events_xy(int x, int y, int z)
		{
			RList<Game_Event> result = new RList<Game_Event>();
			foreach (Game_Event game_Event in events.Values) {
				if (game_Event.cell(x, y, z)) {
					result.Add(game_Event);
				}
			}
			return result;
		}

		/// <summary>
		/// Hit test in pixels: each event's box starts at px + cox - cx tiles, scaled by PX.Tile
		/// and shifted by Body_Axis, and spans 2 * cx tiles in x and 2 * cy tiles in y. The y
		/// offset adds z * tileDepth/32. Both edges count as inside.
		/// </summary>
		public RList<Game_Event> events_pxy(float x, float y, int z) {
			RList<Game_Event> result = new RList<Game_Event>();
			Vector2 point = Vector2.Zero;

			float tileDepth_inverse = GraphicSettings.tileDepth/32f;
			foreach (var game_Event in events.Values) {
				//event x and y are focused on their collision center
				//collision center is in the center of the oval of the body
				var event_vector_x = (game_Event.px + game_Event.cox - game_Event.cx) * PX.Tile + PX.Body_Axis[0];
				var width = ((2* game_Event.cx) * PX.Tile)  * 1f;

				float dist_from_center_x = x - event_vector_x;
				if (dist_from_center_x < 0 || dist_from_center_x > width) {
					continue;
				}

				var event_vector_y = (game_Event.py + game_Event.coy - game_Event.cy) * PX.Tile + PX.Body_Axis[1];
				var height = ((2* game_Event.cy) * PX.Tile)  * 1f;

				float dist_from_center_y = y - event_vector_y + game_Event.z * tileDepth_inverse;
				if (dist_from_center_y < 0 || dist_from_center_y > height) {
					continue;
				}

				result.Add(game_Event);
			}
			return result;
		}
		
		/// <summary>
		/// tol_z_below is given to toll negated, so callers pass it as a positive count.
		/// </summary>
		public RList<Game_Event> events_xy(int x, int y, int z, int tol_x, int tol_y, int tol_z_below, int tol_z_above)
		{
			RList<Game_Event> result = new RList<Game_Event>();
			foreach (Game_Event game_Event in events.Values) {
				if (game_Event.toll(x, y, z, tol_x, tol_y, -tol_z_below, tol_z_above)) {
					result.Add(game_Event);
				}
			}
			return result;
		}

		internal RList<Game_Event> events_xy(int x, int y)
		{
			RList<Game_Event> result = new RList<Game_Event>();
			foreach (Game_Event game_Event in events.Values) {
				if (game_Event.cell(x, y)) {
					result.Add(game_Event);
				}
			}
			return result;
		}

		public RList<Game_Event> events_xyf(
			float x, float y, int z, float tol_x, float tol_y, int tol_z_below, int tol_z_above)
		{
			RList<Game_Event> result = new RList<Game_Event>();
			foreach (Game_Event game_Event in events.Values) {
				if (game_Event.tollf(x, y, z, tol_x, tol_y, -tol_z_below, tol_z_above)) {
					result.Add(game_Event);
				}
			}
			return result;
		}

		internal RList<Game_Event> events_xy_nt(int x, int y, int z)
		{
			RList<Game_Event> result = new RList<Game_Event>();
			foreach (Game_Event game_Event in events.Values) {
				if (game_Event.pos_nt(x, y, z)) {
					result.Add(game_Event);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the first non-erased event on the cell, or null.
		/// </summary>
		internal Game_Event non_erased_event_xy(int x, int y, int z) {
			return events_xy(x,y,z).FirstOrDefault(ev => !ev.erased);
		}

		public void scroll_down(float distance)
		{
			display_y += distance;
		}
		
		public void scroll_left(float distance)
		{
			display_x -= distance;
		}
		
		public void scroll_right(float distance)
		{
			display_x += distance;
		}
		
		public void scroll_up(float distance)
		{
			display_y -= distance;
		}

		/// <summary>
		/// Both overloads check the same bounds; the float one accepts fractions, so x 49.9 is
		/// valid for a width of 50.
		/// </summary>
		public bool valid(int x, int y, int z)
        {
			return x >= 0 && x < width && y >= 0 && y < height && z >= 0 && z < depth;
		}
		
		public bool valid(float x, float y, int z)
        {
			return x >= 0 && x < width && y >= 0 && y < height && z >= 0 && z < depth;
		}

		/// <summary>
		/// Excludes the top two layers: with depth 8, z may be 0 to 5.
		/// </summary>
		public bool character_valid(int x, int y, int z)
        {
			return x >= 0 && x < width && y >= 0 && y < height && z >= 0 && z < depth - 2;
		}

		/// <summary>
		/// z must be below depth - 1. A fence tile returns for_replace without any margin check.
		/// Otherwise x must be from 2 to width - 3 and y from 1 + dz to height - 3, where dz =
		/// max(1, z * tileDepth / 32). Example: tileDepth 16 and z 4 give dz 2, so y must be at
		/// least 3.
		/// </summary>
		public bool tile_valid(int x, int y, int z, bool for_replace)
        {
			if (z < 0 || z >= depth - 1) {
				return false;
			}

			if (DataBase.tiles[(int) (map.tiles[x, y, z] / 48)].fence) {
				return for_replace;
			}

			var dz = Math.Max(1, z*GraphicSettings.tileDepth/32);
			if (x < 2 || y < 1 + dz) {
				return false;
			}
			if (x > width - 3 || y > height - 3) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds the chunk set around the old position using the last visible sizes, by chunk id
		/// when it is 0 or more and by virtual chunk coordinates otherwise. It builds the set
		/// around the new position the same way with the current sizes. Example: old {1,2,3} and
		/// new {2,3,4} unload 1 and load 4. Outside maps outside the editor then refresh water for
		/// the loaded chunks.
		/// </summary>
		public void change_chunk(int next_chunk_id, int next_vchunk_x, int next_vchunk_y)
		{
			if (chunks == null) {
				chunks = new Game_Chunk[size_in_chunks_x * size_in_chunks_y];
			}
			int[] old_close_chunks;
			if (current_chunk_id >= 0) {
				old_close_chunks = GameLogic.map.chunk_ids_close_to(current_chunk_id, last_visible_chunks_x, last_visible_chunks_y).ToArray();
			}
			else {
				old_close_chunks = GameLogic.map.chunk_ids_close_to_xy(current_vchunk_x, current_vchunk_y, last_visible_chunks_x, last_visible_chunks_y).ToArray();
			}

			int[] close_chunks;
			if (next_chunk_id >= 0) {
				close_chunks = GameLogic.map.chunk_ids_close_to(next_chunk_id, visible_chunks_x, visible_chunks_y).ToArray();
			}
			else {
				close_chunks = GameLogic.map.chunk_ids_close_to_xy(next_vchunk_x, next_vchunk_y, visible_chunks_x, visible_chunks_y).ToArray();
			}

			int[] removed_chunks = old_close_chunks.Where(x => !close_chunks.Contains(x)).ToArray();
			unload_chunks(removed_chunks);

			int[] added_chunks = close_chunks.Where(x => !old_close_chunks.Contains(x)).ToArray();
			load_chunks(added_chunks);

			if (outside && !is_editor) {
				water.refresh_chunk_quotes(added_chunks.Select(x => chunks[x]).ToArray(),1);
			}
		}
	}
}
