/*
 * A party member that trails the player on the map, looking up which actor it shows from the party
 * list by member_index. When follow_preceding_character is called and the follower is idle, it
 * either snaps onto the character ahead when far away, stops when close enough, works through a
 * queue of waypoints, or heads straight at that character. A waypoint that is reached or timed out
 * is passed on to next_follower, so the same path is relayed down the chain of followers. update
 * copies movement and display settings from the player, or sets the follower in a vehicle seat
 * slot while the player rides. Swim and dive state is mirrored into the actor, with need_refesh
 * deferring the matching refresh to the next update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Game {
	public class Game_Follower : Game_BattleCharacter, IBinarizable {
		/// <summary>
		/// Also sets the follower's place in the chain: member 1 follows the player, member n
		/// follows player.followers.data[n-2], and list position member_index holds the next
		/// follower.
		/// </summary>
		public int member_index;
		/// <summary>
		/// Resolved lazily by set_preceding_character whenever it is null.
		/// </summary>
		internal Game_Character preceding_character;
		internal bool need_refesh;
		override public string ToString() { try { return "GFollower : " + ((this==null?null:actor?.name) ?? "null");} catch { return "GFollower";} }
		/// <summary>
		/// Zero means no actor at the last refresh; refresh compares against it to switch particle
		/// generators on or off.
		/// </summary>
		private int last_actor_id;
		
		/// <summary>
		/// Number of calls a waypoint may take before the follower jumps to it instead; doubled
		/// while the leader is in water.
		/// </summary>
		private int max_waypoint_counter = 12;
		/// <summary>
		/// Compared with a squared distance, so the follower snaps to its leader beyond about 14.1
		/// units.
		/// </summary>
		private int max_follow_distance = 200;
		public Game_Player player;
		/// <summary>
		/// Each entry is {x, y, z}, with z kept as a float.
		/// </summary>
		private List<float[]> waypoints = new List<float[]>();
		/// <summary>
		/// The stop test uses 2 × 0.75² = 1.125 against the squared distance, about 1.06 units.
		/// </summary>
		public float allowed_distance = 0.75f;
		private float[] current_waypoint;
		private int waypoint_counter;

		/// <summary>
		/// Last diagonal picked, the previous one, and counters that hold a diagonal for a few
		/// calls when it keeps flipping.
		/// </summary>
		private int dirx;
		private int diry;
		private int old_diag_x;
		private int old_diag_y;
		private int forced_diagonal_oscillation_counter = 0;
		private int forced_diagonal_mantain = 0;
	    
		public Game_Follower() { }
		
		public Game_Party party {
			get {
				return GameLogic.parties[player.player_index];
			}
		}
		public override Game_Battler battler {
			get {
				return actor;
			}
		}
	    public Game_Follower(int member_index, Game_Character preceding_character, Game_Player player) {
			this.member_index = member_index;
			this.preceding_character = preceding_character;
			this.transparent = DataBase.system.opt_transparent;
			this.player = player;
			this.shadow = true;
			this.through = false;
			step_anime = true;
			can_swim = true;
			verticality = 1f;
		}
		
		/// <summary>
		/// Uses the same box for every facing direction.
		/// </summary>
		internal override void get_collision_box(int dir02468, out float ncox, out float ncoy, out float ncx, out float ncy) {
			ncox = 0; ncoy = 0;
			ncx = 1.24f;
			ncy = 0.74f;
		}

		internal override bool debug_through { get { return player.debug_through; } }

		/// <summary>
		/// A zero can_jump_delta, set by the diving logic, turns off the up/down jump check.
		/// </summary>
		protected override bool check_jump_updown() {
			if (can_jump_delta == 0) return false;
			return base.check_jump_updown();
		}
		protected override bool check_jump_down() {
			return base.check_jump_down();
		}
		
		
		/// <summary>
		/// Rebuilds the sprite name from the actor, and turns particles on or off when the follower
		/// gains or loses an actor.
		/// </summary>
		public void refresh() {
			Game_Actor actor = this.actor;
			if (actor == null) {
				if (last_actor_id!=0) this.deactivate_particles();
				last_actor_id = 0;
				return;
			}
			// A reinforcement actor from another party leaves everything untouched, including
			// need_refesh, so update tries again on its next call.
			if (actor.party.reinforcement_player_index >= 0 && party != actor.party) {
				return;
			}
			if (last_actor_id == 0) { this.activate_particles(); }
			// A hidden follower gets an empty name, which the through line below turns into
			// passing through everything.
			string new_character_name =  visible ? new CompositeCharacterDefinition(actor).GetCompositeName() : "";
			if (this.character_name != new_character_name) {
				this.character_name = new_character_name;
				if (actor != null) refresh_can_dive_swim(true);
			}
			this.through = string.IsNullOrWhiteSpace(this.character_name) || player.vehicle_id >0;
			if (actor != null) {
				if (this.footsteps_generator == null) this.activate_particles();
				this.refresh_lighting();
			}
			need_refesh= false;	
			last_actor_id = actor.id;
		}

		/// <summary>
		/// Jumps onto the player when it is within PX.Follow_Distance on both axes, unless gather
		/// already reports arrival.
		/// </summary>
		internal void gather_jump() {
			float dist_x = this.distance_x_from(player.x);
			float dist_y = this.distance_y_from(player.y);
			if (dist_x.abs() < PX.Follow_Distance && dist_y.abs() < PX.Follow_Distance) {
				if (gather) { return; }
				jump(-dist_x, -dist_y, 0, JumpMode.Mantain);
			}
		}
		
		/// <summary>
		/// Refresha la capacidad de bucear y nadar del actor a seguir para todos los seguidores
		/// </summary>
		public void refresh_can_dive_swim(bool propagate) {
			// Propagation stops at the first follower whose can_dive is unchanged, because each
			// follower's result depends on the one ahead.
			if (this.actor==null) return;
			bool prev_dive = can_dive;
			refresh_can_dive_swim_internal();
			if (propagate && prev_dive != can_dive) {
				next_follower?.refresh_can_dive_swim(true);
			}
		}
		/// <summary>
		/// Outside battle, a leader that cannot dive forces swimming. Otherwise the summed
		/// equipment floatness decides, with empty slots counting as 0: for example, -2 and +1 give
		/// -1, so the follower dives.
		/// </summary>
		private void refresh_can_dive_swim_internal() {
			if (this.actor==null) return;
			if (preceding_character == null) set_preceding_character();
				
			if (!this.party.in_battle && !preceding_character.can_dive) {
				this.can_swim = true;
				this.can_dive = false;
				return;
			}
			var floatness = actor.equips.Sum(x => x?.floatness ?? 0);
			this.can_swim = floatness >= 0;
			this.can_dive = floatness < 0;
		}

		public Game_Actor actor {
			get {
				// With three actors in the party, member_index 3 gives null.
				if (party.actors.Count > member_index) {
					return GameLogic.actors[party.actors[member_index]];
				} else {
					return null;
				}
			}
		}
		public bool visible { get { return actor != null && player.followers.visible; } }
		/// <summary>
		/// Queues the common event under the player's id for the current island and map.
		/// </summary>
		protected override void common_event_from_moveroute(int cevent_id) {
			GameLogic.event_scheduler.delay(player.id, GameLogic.island.island.id, GameLogic.map.map_id, 0, 0, cevent_id, 0, false);
		}

		public override void update() {
			// While riding, seating is handled by update_vehicle, and the chase settings below are
			// skipped.
			if (player.vehicle_id>=0 && !player.vehicle_getting_off && !player.vehicle_getting_on) {
				if (need_refesh) refresh();
				base.update();
				update_vehicle();
				return;
			}
			if (party.in_battle) {
				if (this.clip == null) this.update_bush_depth();
				this.move_speed = player.real_move_speed;
			}
			else if (player.followers.chase) {
				if (player.diving != diving && actor != null) check_follow_on_off_diving();
				this.move_speed = player.real_move_speed;
				this.transparent = player.transparent;
				this.walk_anime = player.walk_anime;
				// During a forced move route the follower keeps its own step animation.
				this.step_anime = player.move_route_forcing ? step_anime : player.step_anime;
				this.direction_fix = player.direction_fix;
				this.opacity = player.opacity;
				this.blend_type = player.blend_type;
				update_particle_generators();
				if (player.vehicle_id >= 0) {
					character_index = 0;
				}
				else if (step_anime || walk_anime) {
					if (!moving) {
						this.update_bush_depth();
						if (swimming && !diving) {
							character_index = 3;
						} else {
							character_index = 0;
						}
					} else if (swimming && !diving) {
						character_index = 3;
					} else {
					  	character_index = 1;
					}
				}
			}
			base.update();

			check_jump_updown();
			if (need_refesh)  refresh();
			if (footsteps_generator != null) {
				// Footsteps stop when surface swimming, without an actor, when standing still, or
				// near water.
				bool pause_footsteps = (this.swimming && !this.diving) || actor == null || !moving || near_water;
				if (pause_footsteps) {
					pause_particles(CharacterParticleGen.Footsteps);
				} else if (!pause_footsteps) {
					resume_particles(CharacterParticleGen.Footsteps, 0);
				}
				// Cold breath shows only below zero temperature and out of the water.
				if (GameLogic.island.reference_temperature < 0) {
					if (!this.diving && !swimming) {
						start_or_resume_particles(CharacterParticleGen.ColdBreath, 0);
					}
				}
				else {
					pause_particles(CharacterParticleGen.ColdBreath);
				}
			}
		}
		internal override void apply_water_level(int land_height) {
			base.apply_water_level(land_height);
			this.update_water_circle();
		}
		
		/// <summary>
		/// Seat offsets are in pixels, so dividing by 32 turns them into tiles: an nd.x of 16 is
		/// half a tile. A slot dir of 0 means face the player's direction.
		/// </summary>
		private void update_vehicle() {
			this.transparent = player.transparent;

			var vehicle = player.vehicle;
			if (vehicle == null) return;
			var ndd = vehicle.Get_character_slot(member_index, player.direction);
			if (ndd == null) return;
			var nd = ndd.Value;
			if (vehicle.original_event != null)
				this.moveto_ns(vehicle.original_event.real_x + nd.x / 32f, vehicle.original_event.real_y + nd.y / 32f, player.z);
			direction = nd.dir == 0 ? player.direction : nd.dir;
		}

		/// <summary>
		/// Called when the follower's dive state differs from the player's, to make it dive or
		/// surface to match.
		/// </summary>
		private void check_follow_on_off_diving() {
			if (player.diving) {
				if (can_dive && !this.diving) {
					// Si estamos sobre algún tipo profundo de agua mejor no bucear
					if (GameLogic.map.map.tiles[feet_xi,feet_yi, z] != 0) return;
					// Si estamos sobre tierra mejor no bucear
					if (GameLogic.map.map.tiles[feet_xi, feet_yi, WaterSettings.water_z] != 0) return;
					diving = true;
					swimming = true;
					on_swimming_changed();
					actor.diving = diving;
					
					bool isvalid = GameLogic.map.valid(feet_xi, feet_yi, z);
					if (isvalid) {
						// Negative when the land is below the follower; the bubbles get the depth
						// as a positive number.
						can_jump_delta = GameLogic.map.map.calc_land_height(feet_xi, feet_yi, z) - z;
					} else {
						can_jump_delta = 0;
					}

					resume_particles(CharacterParticleGen.Bubbles, -can_jump_delta);
					this.move_speed = 3;
				}
			} else {
				// Surfaces only a follower able to swim, restoring jump checks and normal speed.
				if (can_swim) {
					can_jump_delta = 1;
					this.diving = false;
					on_swimming_changed();
					pause_particles(CharacterParticleGen.Bubbles);
					this.move_speed = 4;
				}
			}
		}
		internal override void update_stop() {
			base.update_stop();
		}

		/// <summary>
		/// For example, member 3 follows data[1], which is member 2.
		/// </summary>
		private void set_preceding_character() {
			if (member_index == 1) {
				preceding_character = player;
			} else {
				preceding_character = player.followers.data[member_index - 2];
			}
		}
		internal bool overwrite_gather { get { return !this.moving && pos(preceding_character.x, preceding_character.y, preceding_character.z); } }
		public void follow_preceding_character() {
			if (!player.followers.chase) return;
			if (preceding_character == null) {
				if (this.moving) return;
				else set_preceding_character();
			}
			
			// A move in progress still uses up the waypoint timeout.
			if (moving) {
				waypoint_counter--;
				return;
			}
			if (player.followers.gathering) {
				clear_waypoints();
				gather_to_player_internal();
				return;
			}
			bool moveok = false;
			float cy = preceding_character.y;
			// When a diving leader is below this follower, cy is pushed down the screen by the
			// drawn depth of the drop.
			if (preceding_character.diving && !diving) {
				int diff_z = preceding_character.z - z;
				if (diff_z < 0) cy -= diff_z * GraphicSettings.tileDepth / 32f;
			}

			float diff_x = distance_x_from(preceding_character.x);
			float diff_y = distance_y_from(cy);
			float distance = diff_x * diff_x + diff_y * diff_y;

			// The follower snaps onto the leader when it has no actor for this index or is too far
			// away.
			if (party.actors.Count <= member_index || distance > max_follow_distance) {
				this.moveto(preceding_character.x, cy, preceding_character.z);
				moveok = true;
				clear_waypoints();
				

			} else if (distance < 2 * allowed_distance * allowed_distance) {
				moveok = true;
				clear_waypoints();
			}
			if (moveok) return;


			// Takes the oldest queued point and restarts the timeout.
			if (current_waypoint == null && waypoints.Count > 0) {
				current_waypoint = waypoints[0];
				waypoints.RemoveAt(0);
				waypoint_counter = max_waypoint_counter;
				// doble de timeout en agua
				if (preceding_character.diving || preceding_character.swimming)
					waypoint_counter = max_waypoint_counter *2;
			}
			if (current_waypoint != null) {
				float diff_wpx = distance_x_from(current_waypoint[0]);
				float diff_wpy = distance_y_from(current_waypoint[1]);

				moveok = follow_position(diff_wpx, diff_wpy, 0.13f, false);
				if (moveok) {
					// The same array is handed on, and add_waypoint may raise its z in place for a
					// follower that cannot dive.
					next_follower?.add_waypoint(current_waypoint);
					current_waypoint = null;
					return;
				} else {
					waypoint_counter--;
					if (waypoint_counter <= 0) {
						// Skips the jump when the squared distance to the leader is below
						// allowed_distance.
						if (preceding_character == null || !(distance < allowed_distance)) {
							jump(current_waypoint[0] - this.x, current_waypoint[1] - this.y, (int)current_waypoint[2] - this.z, JumpMode.Mantain);
							next_follower?.add_waypoint(current_waypoint);
						}
						current_waypoint = null;
						waypoint_counter = 0;
						return;
					}
				}
			} else if (!moveok) {
				// With no waypoint queued, the follower heads straight for the leader using the
				// wider tolerance.
				moveok = follow_position(diff_x, diff_y, allowed_distance, true);
			}
		}

		private Game_Follower next_follower {
			// Null past the end of the list, which ends relays.
			get { return player.followers.ElementAtOrDefault(member_index); }
		}

		/// <summary>
		/// Returns true only within tolerance on both axes. Member 1 aims one tile short along the
		/// player's facing axis, so a dx of 3 while facing 6 becomes 3 − PX.Tile. Member 2 scales
		/// the cross axis by 1.2, so it needs to come closer before stopping.
		/// </summary>
		private bool follow_position(float dx, float dy, float Follow_Distance, bool following_character) {
			int prior_dir = this.direction;
			if (following_character) {
				if (member_index==1) {
					switch (player.direction) {
						case 6: case 4: dx -= System.Math.Sign(dx) * PX.Tile; break; // Ajustar x para ir un tile detrás del player
						case 2: case 8: dy -= System.Math.Sign(dy) * PX.Tile; break; // Ajustar y para ir un tile detrás del player
					}
				} else if (member_index==2) {
					switch(player.direction) {
						case 2: case 8: dx *= 1.2f; break;
						case 6: case 4: dy *= 1.2f; break;
					}
				}
			}
			if (dx.abs() < Follow_Distance) {
				if (dy.abs() < Follow_Distance) {
					return true;
				} else {
					// If the straight step neither moved nor started a jump, a diagonal is tried
					// next.
					this.move_pixel(dy < 0 ? 2 : 8, true);
					if (move_route_succeed || can_jump_delta != 0) return false;
					if (dx == 0 && dy == 0) return false;
					follow_try_diagonal_move(dx, dy);
				}
			} else if (dy.abs() < Follow_Distance) {
				this.move_pixel(dx < 0 ? 6 : 4, true);
				if (move_route_succeed || can_jump_delta != 0) return false;
				if (dx == 0 && dy == 0) return true;
				follow_try_diagonal_move(dx, dy);
			} else {
				follow_try_diagonal_move(dx,dy);
			}
			if (move_route_succeed || can_jump_delta != 0) {
				return false;
			}
			
			// A este punto llegaremos si ha fallado el movimiento del seguidor, lo que indica que hay un evento que lo impide
			manage_event_internal_collision(prior_dir);

			return false;
		}
		/// <summary>
		/// Damps zig-zagging. Each change of diagonal raises the counter, and from the second
		/// change on, the current diagonal is held for counter/2 calls (2 → 1, 4 → 2). Two equal
		/// picks in a row reset the counter.
		/// </summary>
		private void follow_try_diagonal_move(float dx, float dy) {
			old_diag_x = dirx;
			old_diag_y = diry;
			if (forced_diagonal_mantain > 0) {
				forced_diagonal_mantain--;
			} else {
				dirx = (dx < 0) ? 6 : 4;
				diry = (dy < 0) ? 2 : 8;
				if (dirx != old_diag_x || diry != old_diag_y) {
					forced_diagonal_oscillation_counter++;
					if (forced_diagonal_oscillation_counter > 1) {
						forced_diagonal_mantain = forced_diagonal_oscillation_counter / 2;
					}
				} else {
					forced_diagonal_oscillation_counter = 0;
				}
			}
			move_dpixel(dirx, diry);
		}
		/// <summary>
		/// Within range on both axes, the follower steps toward its leader until gather reports
		/// arrival. Otherwise it walks straight or diagonally toward the player.
		/// </summary>
		private void gather_to_player_internal() {
			float dx = distance_x_from(player.x);
			float dy = distance_y_from(player.y);
			if (dx.abs() < PX.Follow_Distance) {
				if (dy.abs() < PX.Follow_Distance) {
					if (gather) { return; }
					this.move_toward_character_uns(preceding_character);
				} else {
					this.move_pixel(dy < 0 ? 2 : 8, true);
				}
			} else {
				if (dy.abs() < PX.Follow_Distance) {
					this.move_pixel(dx < 0 ? 6 : 4, true);
				} else {
					this.move_dpixel(dx < 0 ? 6 : 4, dy < 0 ? 2 : 8);
				}
			}
		}

		public bool gather {
			get {
				if (preceding_character == null) return true;
				// As a side effect, collisions are off until the follower is within a tile of its
				// leader.
				bool true_gather = !this.moving && tollf(preceding_character.x, preceding_character.y, z, PX.Tile, PX.Tile, 0);
				through = !true_gather;
				return true_gather;
			}
		}

		/// <summary>
		/// Must read in the same order as binary_write. GameData_Player.version_id must already be
		/// set, since data below version 90 holds no swim or dive flags.
		/// </summary>
		public override void binary_read(BinaryReader br) {
			base.binary_read(br);
			member_index = br.ReadInt32();
			if (GameData_Player.version_id < 90) return;
			can_swim = br.ReadBoolean();
			can_dive = br.ReadBoolean();
			verticality = 1f;
		}
		public override void binary_write(BinaryWriter bw) {
			base.binary_write(bw);
			bw.Write(member_index);
			if (GameData_Player.version_id < 90) return;
			bw.Write(can_swim);
			bw.Write(can_dive);
		}

		/// <summary>
		/// Delegated to the actor: the getter returns null and the setter is ignored when there is
		/// no actor.
		/// </summary>
		public override Game_Inventory inventory {
			get {
				return actor?.inventory;
			}
			set {
				if (actor != null) actor.inventory = value;
			}
		}

		public override void discard_equip(Game_BaseItem item) {
			actor.discard_equip(item);
		}

		protected override void on_jump_ended() {
			// Splashes on landing in water unless seated, that is, when a vehicle is present and
			// the player is not getting off.
			if (actor != null && swimming) {
				if (player.vehicle==null || player.vehicle_getting_off)
					set_animation(WaterSettings.splash_animation_id, 0, 0);
			}
			base.on_jump_ended();
		}
		/// <summary>
		/// In a vehicle, this only clears the actor's swimming flag and returns before the base
		/// handler. On land it ends diving and restores speed 4. It then mirrors the state into the
		/// actor and schedules a refresh.
		/// </summary>
		internal override void on_swimming_changed() {
			shadow = !swimming;
			if (player.vehicle != null) {
				if (actor != null && actor.swimming) {
					actor.swimming = false;
					need_refesh = true;
				}
				return;
			} else {
				if (!this.swimming && diving) {
					if (diving) {
						this.move_speed = 4;
					}
					this.diving = false;
				}
			}
			base.on_swimming_changed();

			if (actor != null) {
				if (actor.swimming != swimming || actor.diving != diving) {
					actor.swimming = swimming;
					actor.diving = diving;
					need_refesh = true;
				}
			}
			if (swimming) {
				if (diving) {
					if (party.in_battle) this.character_index = 0;
				} else {
					if (party.in_battle) this.character_index = 3;
				}
			} else {
				if (party.in_battle) this.character_index = 0;
			}
		}

		internal void add_waypoint(float[] waypoint) {
			// Changes the array in place: a non-diver raises z to the water level.
			if (!can_dive && waypoint[2] < WaterSettings.water_z) waypoint[2] = WaterSettings.water_z;
			waypoints.Add(waypoint);
		}

		/// <summary>
		/// A non-diver's point is lifted to the water level, with y shifted by the drawn depth of
		/// the drop from the last queued point or its own z. An old point on the same z within 0.5
		/// cuts the queue from there: with A, B, C queued and the new point near B, only A remains
		/// before the new point, which removes loops.
		/// </summary>
		internal void add_waypoint(float x, float y, int z) {
			float yoff = 0;
			if (!can_dive && z < WaterSettings.water_z) {
				float diff_z = 0;
				if (waypoints.Count > 0) {
					diff_z = z - waypoints.Last()[2];
				} else {
					diff_z = z - this.z;
				}
				if (diff_z < 0) {
					yoff = diff_z * GraphicSettings.tileDepth / 32f;
				}
				z = WaterSettings.water_z;
			}

			float min_dist = 0.5f;
			float min_dist2 = min_dist * min_dist;
			for (int i = 0; i < waypoints.Count; ++i) {
				var n = waypoints[i];
				if (n[2] == z && Mathf.xydistance2(x, y, n[0], n[1]) < min_dist2) {
					while (waypoints.Count > i) waypoints.RemoveAt(i);
				}
			}

			waypoints.Add(new float[] {x, y-yoff, z});
		}
		internal void clear_waypoints() { waypoints.Clear(); current_waypoint=null; }
		

		/// <summary>
		/// Mirrors the player's step only when idle, with an actor, and within 4 of the player,
		/// then drops the queued path so it is not replayed.
		/// </summary>
		internal void follow_player_move_command(int dir, bool turn_ok) {
			if (actor == null) return;
			if (moving) return;
			if (this.distance_from_character(player, false) > 4) return;
			move_pixel(dir, turn_ok);
			clear_waypoints();
		}

		/// <summary>
		/// Diagonal form of the same rule.
		/// </summary>
		internal void follow_player_diagonal_command(int h, int v) {
			if (actor == null) return;
			if (moving) return;
			if (this.distance_from_character(player, false) > 4) return;
			move_dpixel(h, v);
			clear_waypoints();
		}
	}
}
