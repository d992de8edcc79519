/*
 * Simulates one dropped item on the map as a per-update state machine: it arcs from its spawn
 * point to a landing spot (Drop), idles and bobs while scanning for a nearby living player or
 * follower whose party has room (Ricerca_Player), drifts toward that character (Follow_Player),
 * and is then handed to an inventory (Raccolta). update dispatches on state, and the loot stays in
 * Raccolta only for the single update that runs update_pickup. check_water switches the loot
 * between floating and resting on land. Only the spawn point, level, item, amount, id, x and rest
 * height, and contained items go through binary_read/binary_write, gated by
 * GameData_World.version_id. LootNotification carries the pickup messages queued on a player.
 */
using System;

using System.Linq;

using Microsoft.Xna.Framework;

using PELRILOR.Rpg;

using PELRILOR.Base;

namespace PELRILOR.Game
{
	[Serializable]
	public class Game_Loot : IBinarizable
	{
		/// <summary>
		/// Lifecycle order is Drop, Ricerca_Player, Follow_Player, Raccolta, then Distruzione on a
		/// full pickup; a partial or failed pickup returns to Ricerca_Player.
		/// </summary>
		public enum LOOT_STATE 
		{
			Drop
		  , Ricerca_Player
		  , Follow_Player
		  , Raccolta
		  , Distruzione
		}

		[NonSerialized]
		static int AUTO_INCREASING_ID;
		[NonSerialized]
		public Action<int, int, int> raccolta_callback;
		/// <summary>
		/// Distances below are in map units, which world_x_px scales by 32 pixels. The search box
		/// (1.7) is smaller than the release box (2.5), so a followed loot does not flicker between
		/// states at the edge.
		/// </summary>
		[NonSerialized]
		const float raggio_prossimita_in = 1.7f;
		[NonSerialized]
		const float raggio_prossimita_out = 2.5f;
		/// <summary>
		/// Half-size of the box that triggers pickup; also reused as the 0.25 divisor that shapes
		/// both parabolas.
		/// </summary>
		[NonSerialized]
		const float raggio_raccolta = 0.25f;
		/// <summary>
		/// Map units covered per update during the drop arc; set_DropDest divides the drop radius
		/// by it to get the flight length in updates.
		/// </summary>
		[NonSerialized]
		const float velocita_drop = 0.06666667f;
		[NonSerialized]
		const float vertice_max = 0.75f;
		[NonSerialized]
		const float raggio_drop_max = 1.7f;
		[NonSerialized]
		const float raggio_drop_min = 1.2f;
		[NonSerialized]
		const float velocita_inseguimento = 0.1f;
		[NonSerialized]
		const float velocita_fluttuazione = 0.17f;
		/// <summary>
		/// Idle pause between bobs is 60 plus 60 times a GM.rand() value.
		/// </summary>
		[NonSerialized]
		const int pausa_tra_fluttuazioni_min = 60;
		[NonSerialized]
		const int pausa_tra_fluttuazioni_max = 120;
		[NonSerialized]
		const float vertice_fluttuazione = 0.4f;

		public static int wind_force;

		public int id;
		public float orig_x;
		public float orig_y;
		public int z;
		[NonSerialized]
		public bool raccolta_enabled_at_drop = true;
		public int amount;
		[NonSerialized]
		public int direction = -1;
		[NonSerialized]
		public float moving_x;
		[NonSerialized]
		public float moving_y;
		[NonSerialized]
		int timer_check_water = 180;
		[NonSerialized]
		public bool empty;

		[NonSerialized]
		public Game_Actor target;

		Game_BaseItem _item;
		public Game_BaseItem item {
			get {
				return _item;
			}
			// The setter reads _item's fields, so item must never be assigned null; can_swim is
			// recomputed on every assignment, including FixReferences.
			set {
				_item = value;
				can_swim = (_item.floatness >= 0 || _item.is_armor || _item.is_weapon);
			}
		}

		[NonSerialized]
		bool can_swim;

		[NonSerialized]
		float andamento_fluttuazione;
		[NonSerialized]
		int timer_fluttuazioni;
		[NonSerialized]
		bool fluttua;

		[NonSerialized]
		public LOOT_STATE state;

		[NonSerialized]
		public float shadow_moving_x;
		[NonSerialized]
		public float shadow_moving_y;



		[NonSerialized]
		bool drop_dest_set;
		[NonSerialized]
		float drop_dest_x;
		[NonSerialized]
		float drop_dest_y;
		[NonSerialized]
		float t__totale_drop;
		[NonSerialized]
		int t_drop;

		Game_BattleCharacter following_character { get {
				return following_actor == null ? null : following_actor.character;
		}
		}
		[NonSerialized]
		Game_Actor following_actor;

		[NonSerialized]
		public bool swimming;
		[NonSerialized]
		public int water_level;
		[NonSerialized]
		float start_y_fluttuazione = -1;

		[NonSerialized]
		float acc_x;
		[NonSerialized]
		float speed_x;
		
		// Questa classe noon deve contenere riferimenti a new Game_BattleCharacter() sennò
		// in caso di Load/Save avremo riferimenti non associati.
		public int content_size;
		public Game_BaseItem[] content_items;
		public int[] content_stack_sizes;

		/// <summary>
		/// Each block below is read only for saves whose version is at least the threshold, so
		/// older saves keep the constructor defaults for later fields. The order must match
		/// binary_write exactly.
		/// </summary>
		public void binary_read(System.IO.BinaryReader br) {

			orig_x = br.ReadSingle();
			orig_y = br.ReadSingle();

			z = br.ReadInt32();

			var readed_item = br.Read<Game_BaseItem>();
			this.item = GameLogic.FixReferences(readed_item);

			amount = br.ReadInt32();

			if (GameData_World.version_id < 127) {
				return;
			}

			id = br.ReadInt32();

			if (GameData_World.version_id < 173) {
				return;
			}

			moving_x = br.ReadSingle();
			moving_y = br.ReadSingle();
			// The saved y is the rest height, so reading restarts bobbing from it and puts the
			// loot straight into Ricerca_Player, skipping the drop arc.
			start_y_fluttuazione = moving_y;
			state = LOOT_STATE.Ricerca_Player;
			shadow_moving_x = moving_x;
			shadow_moving_y = moving_y;

			if (GameData_World.version_id < 205) {
				return;
			}

			content_size = br.ReadInt32();
			// A count of 0 or less leaves both content arrays null; otherwise each entry is an
			// item followed by its stack size.
			if (content_size > 0) {
				content_items = new Game_BaseItem[content_size];
				content_stack_sizes = new int[content_size];
				for (int i = 0; i < content_size; i++) {
					content_items[i] = br.Read<Game_BaseItem>();
					content_stack_sizes[i] = br.ReadInt32();
					content_items[i] = GameLogic.FixReferences(content_items[i]);
				}
			} else {
				content_items = null;
				content_stack_sizes = null;
			}
		}

		/// <summary>
		/// The field order and version gates mirror binary_read.
		/// </summary>
		public void binary_write(System.IO.BinaryWriter bw) {

			bw.Write(orig_x);
			bw.Write(orig_y);

			bw.Write(z);

			bw.Write(this.item);

			bw.Write(amount);

			if (GameData_World.version_id < 127) {
				return;
			}

			bw.Write(id);

			if (GameData_World.version_id < 173) {
				return;
			}

			// start_y_fluttuazione is written instead of moving_y so a save taken mid-bob stores
			// the resting height; during Drop it is first brought up to the current arc height.
			if(state == LOOT_STATE.Drop) {
				start_y_fluttuazione = moving_y;
			}

			bw.Write(moving_x);
			bw.Write(start_y_fluttuazione);

			if (GameData_World.version_id < 205) {
				return;
			}

			bw.Write(content_size);
			// content_items and content_stack_sizes must hold at least content_size entries
			// whenever content_size is positive.
			for (int i = 0; i < content_size; i++) {
				bw.Write(content_items[i]);
				bw.Write(content_stack_sizes[i]);
			}
		}

		public Game_Loot() {
			setup();
		}

		public Game_Loot(float x, float y, int z, Game_BaseItem item, int amount = 1)
		{
			this.orig_x = x;
			this.orig_y = y;

			this.z = z;
			this.item = item;
			this.amount = amount;
			setup();
		}

		/// <summary>
		/// The first loot created gets id 1 and the next gets 2; every new loot starts in Drop.
		/// </summary>
		void setup()
		{
			id = (1+AUTO_INCREASING_ID++);
			state = LOOT_STATE.Drop;
			empty = false;
		}

		public void update()
		{
			// Distruzione has no case, so update does nothing once the loot reaches it.
			switch (state) {
				case LOOT_STATE.Drop: {
						update_Drop();
						break;
					}
				case LOOT_STATE.Ricerca_Player: {
						update_Ricerca_Player();
						break;
					}
				case LOOT_STATE.Follow_Player: {
						update_Follow_Player();
						break;
					}
				case LOOT_STATE.Raccolta: {
						update_pickup();
						break;
					}
			}
		}

		/// <summary>
		/// Progress is t_drop / t__totale_drop. x and ground y are lerped from the origin to the
		/// landing point, and y is lifted by a parabola for the throw.
		/// </summary>
		void update_Drop()
		{
			if (!this.drop_dest_set) {
				set_DropDest();
			}

			t_drop++;

			float andamento = (float)t_drop / t__totale_drop;

			// a peaks at 0.75 halfway and is 0 at both ends; for example, at progress 0.25 the
			// term is 0.0625 / 0.25 × 0.75 = 0.1875, so a = 0.5625.
			float a = (float)(vertice_max - Math.Pow(andamento - 0.5f, 2) / raggio_raccolta * vertice_max);

			moving_x = MathHelper.Lerp(orig_x, drop_dest_x, andamento);
			moving_y = MathHelper.Lerp(orig_y, drop_dest_y, andamento) - a;
			shadow_moving_x = moving_x;
			// The shadow stays on the ground path, so it is offset by +a from the lifted item.
			shadow_moving_y = moving_y + a;

			// On landing the destination fields are reset so a later drop recomputes them.
			if (andamento >= 1) {
				state = LOOT_STATE.Ricerca_Player;
				drop_dest_x = -1;
				drop_dest_y = -1;
				this.drop_dest_set = false;
				this.start_y_fluttuazione = this.moving_y;

				// Swimmable loot takes one search step immediately; other loot checks water at
				// once so it can sink to land height.
				if (this.can_swim) {
					this.update_Ricerca_Player();
				} else {
					this.timer_check_water = 0;
					this.check_water();
				}
			} else {
				swimming = false;
			}
		}

		/// <summary>
		/// Chooses the landing point once per drop by testing up to 36 angles around a preferred
		/// direction until one lands on a valid tile at an allowed height.
		/// </summary>
		private void set_DropDest() {
			float r = 0.0f;
			float rand_1 = GM.rand();
			float rand_2 = GM.rand();
			// Radius is 1.2 or 2.5 plus half a GM.rand() value. At 2.5 the larger axis offset is
			// at least 2.5/√2 ≈ 1.77, outside the 1.7 search box around the origin at any angle.
			if (raccolta_enabled_at_drop) {
				r = raggio_drop_min + 0.5f * rand_1;
			} else {
				r = raggio_prossimita_out + 0.5f * rand_1;
			}
			double theta = Math.PI * 2 * rand_2;
			var steps = 36;

			bool flag__loot_iniziale_fuori_mappa = false;
			// If the origin is not a valid character cell, the height test below is relaxed and
			// the land height at the destination is used.
			if (!GameLogic.map.character_valid((int)orig_x, (int)orig_y, z)) {
				flag__loot_iniziale_fuori_mappa = true;
			}
			// A target aims the throw at that character; otherwise direction picks a base angle of
			// 60, 150, 330 or 240 degrees plus a random offset.
			if (target != null) {
				theta = Math.Atan2(target.character.y - orig_y, target.character.x - orig_x);
			} else if (this.direction != -1) {
				float offset = GM.rand(pausa_tra_fluttuazioni_min, null);
				switch (direction) {
					case 2:
						theta = Math.PI * 2 * ((60f + offset) / 360);
						break;
					case 4:
						theta = Math.PI * 2 * ((150f + offset) / 360);
						break;
					case 6:
						theta = Math.PI * 2 * ((330f + offset) / 360);
						break;
					case 8:
						theta = Math.PI * 2 * ((240f + offset) / 360);
						break;
				}
			}
			// 2π / 36 is 10 degrees; the modulo leaves that value unchanged.
			float step_rad = (float)(Math.PI * 2 / (float)steps) % ((float)Math.PI * 2);
			// Set before the search so update_Drop never calls this twice, even when every
			// candidate fails.
			drop_dest_set = true;

			int candidate = 0;
			while (candidate < steps) { //flag dest
				// Candidate angles alternate around theta: candidate=0 gives theta, then theta - step,
				// theta + step, theta - 2 steps, theta + 2 steps, widening by 10 degrees each side
				// until all 36 are tried.
				int segno = ((candidate % 2) * 2) - 1;
				int multiplier = (candidate + 1) / 2;

				double dest_around_1_theta = theta + multiplier * segno * step_rad;

				var xrange = (float)Math.Cos(dest_around_1_theta) * r;
				var yrange = (float)Math.Sin(dest_around_1_theta) * r;

				drop_dest_x = orig_x + xrange;
				drop_dest_y = orig_y + yrange;

				double distanza = Math.Sqrt(xrange * xrange + yrange * yrange);

				// The flight takes ceil(r / velocita_drop) updates; for r = 1.2 that is 18
				// updates, and for r = 1.7 it is 26.
				t__totale_drop = (float)Math.Ceiling(distanza / (double)velocita_drop);

				t_drop = 0;
				// The landing tile is sampled 0.375 right and 0.75 down from the landing point.
				var map_offset = 0.375f;
				var dest_x = (int)(drop_dest_x + map_offset);
				var dest_y = (int)(drop_dest_y + map_offset * 2);
				var dest_z = z;
				if (GameLogic.map.character_valid(dest_x, dest_y, dest_z)) {
					if (flag__loot_iniziale_fuori_mappa) {
						dest_z = GameLogic.map.map.calc_land_height(dest_x, dest_y, z);
					}
					// The point must be outdoors or on a nonzero tile in layer 0.
					if (GameLogic.map.outside || GameLogic.map.map.tiles[dest_x, dest_y, 0] != 0) {
						if(!flag__loot_iniziale_fuori_mappa) {
							dest_z = GameLogic.map.map.calc_land_height(dest_x, dest_y, z);
						}
						// Without a target and from an on-map origin, only a landing at exactly
						// the current z passes both tests; with a target or an off-map origin, a
						// lower or equal z is accepted. The loot then takes that z.
						if (target != null || dest_z >= z || flag__loot_iniziale_fuori_mappa) {
							if (dest_z <= z) {
								z = dest_z;
								break;
							}
						}
					}
				}
				candidate = candidate + 1;
			}

			// When no angle fits, it lands back on its origin; the arc keeps the duration computed
			// for the last candidate.
			if (candidate >= steps) {
				drop_dest_x = orig_x;
				drop_dest_y = orig_y;
				r = 0.0f;
			}
		}
		
		/// <summary>
		/// Runs the water timer, looks for a collector, and plays a 0.4-high bob separated by
		/// random pauses.
		/// </summary>
		void update_Ricerca_Player()
		{
			if (timer_check_water > 0)
			{
				timer_check_water--;
				if (timer_check_water == 0)
					check_water();
			}
			following_actor = find_close_playerOrFollower(raggio_prossimita_in);

			// Follow starts only between bobs, so a bob in progress always completes first.
			if (following_character != null && fluttua == false) {
					state = LOOT_STATE.Follow_Player;
					this.andamento_fluttuazione = 0;
					return;
			}

			if (fluttua) {

				// The bob lasts until the phase reaches π, about 19 steps of 0.17. The pause is
				// then reset to 60 to 120 updates.
				if (this.andamento_fluttuazione >= Math.PI) {
					var andamento = PELRILOR.Base.GM.rand();
					fluttua = false;
					this.timer_fluttuazioni = (int)(pausa_tra_fluttuazioni_min + (pausa_tra_fluttuazioni_min * andamento));
				} else {
					this.andamento_fluttuazione += velocita_fluttuazione;
				}

				// deltaY is 0 at phase 0 and 0.4 at phase π/2; for example, at phase π/4 it is 0.4
				// − 0.0625 × 1.6 = 0.3.
				var deltaY = (float)(vertice_fluttuazione - (Math.Pow((this.andamento_fluttuazione / Math.PI) - 0.5f, 2) * vertice_fluttuazione / raggio_raccolta));
				moving_y = this.start_y_fluttuazione - deltaY;

			} else {
				// A swimming loot never starts a bob.
				if (timer_fluttuazioni <= 0) {
					if (swimming == false) {
						fluttua = true;
						this.andamento_fluttuazione = 0;
					}
                } else {
					timer_fluttuazioni--;
				}
			}
		}

		/// <summary>
		/// Returns the actor of the first eligible character that is close enough and whose party
		/// has room; the default for the search box is 1.7.
		/// </summary>
		Game_Actor find_close_playerOrFollower(float raggio_prossimita_in) {

			foreach (var p in GameLogic.players) {
				if (p.transferring || p.actor.hp == 0) {
					continue;
				}
				Game_BattleCharacter thing = p;
				var followers_index = 0;
				// Starting from the player, the loop moves to the next follower past each
				// character that is swimming with diving equal to the loot's swimming flag,
				// meaning underwater while the loot floats or at the surface while it lies on
				// land. Only the first character left after that is tested.
				while ((thing != null) && (thing.diving == swimming && thing.swimming == true)) {
					thing = p.followers.ElementAtOrDefault(followers_index++);
				}
				if (thing != null) {
					if (check_party_proximity_raccolta(thing, raggio_prossimita_in)) { // controlla distanza dalla posizione del loot
						if (check_party_space_inventory(p.party) > 0) {
							return thing.battler as Game_Actor;
						} 
					}
				}
			}

			return null;
		}



		/// <summary>
		/// Resolves the character being followed to its owning player, either directly or through a
		/// follower's player.
		/// </summary>
		Game_Player player { get { 
				if (following_character is Game_Player) {
					return following_character as Game_Player;
				} else if (following_character is Game_Follower) {
					return (following_character as Game_Follower).player;
				}
				return null;
			} }

		/// <summary>
		/// A followed loot lets go outside the 2.5 box, or when the character dives under a
		/// floating loot.
		/// </summary>
		void update_Follow_Player()
		{
			var flag_NoProximity = !check_party_proximity_raccolta(following_character, raggio_prossimita_out);

			// The rest height is refreshed so bobbing resumes from wherever the chase stopped.
			if (flag_NoProximity || (following_character.diving && this.swimming && following_character.swimming)) {
				this.following_actor = null;
				state = LOOT_STATE.Ricerca_Player;
				this.start_y_fluttuazione = this.moving_y;
				if (timer_check_water <= 0)
					check_water();
			} else {
				// Within 0.25 the loot switches to pickup. This also covers an exact overlap, so
				// the difference normalized below is never zero.
				if (check_party_proximity_raccolta(following_character, raggio_raccolta)) {
					state = LOOT_STATE.Raccolta;
					return;
				}

				var npc_position = new Vector2(following_character.x, following_character.y);
				var loot_position = new Vector2(moving_x, moving_y);
				var difference = npc_position - loot_position;
				// Moves a fixed 0.1 per update toward the character.
				var velocity = velocita_inseguimento * Vector2.Normalize(difference);
				moving_x = moving_x + velocity.X;
				moving_y = moving_y + velocity.Y;
				shadow_moving_x = moving_x;
				shadow_moving_y = moving_y;
			}
		}

		

		/// <summary>
		/// Leaves a one-unit margin on each edge, so x = 1 counts as outside.
		/// </summary>
		public bool inside_map
		{
			get
			{
				return (moving_x > 1 && moving_y > 1 && moving_x < GameLogic.map.width - 1 && moving_y < GameLogic.map.height - 1);
			}
		}

		/// <summary>
		/// Samples water at the body-axis point. Swimmable loot that reaches the diving level
		/// floats at water_z; other loot drops to the land height there.
		/// </summary>
		public void check_water()
		{
			var x_int = (int)(moving_x + PX.Body_Axis[0]);
			var y_int = (int)(moving_y + PX.Body_Axis[1]);
			// Island id 0 skips the check, so swimming and water_level keep their values.
			if (GameLogic.island.island_id == 0)
				return;
			bool inside_map = this.inside_map;
			int full_height = 0;
			if (GameLogic.map.watermap == null)
				water_level = 0;
			else if (inside_map) {
				full_height = GameLogic.map.map.calc_land_height(x_int, y_int, z);
				water_level = GameLogic.map.watermap.surfacelevel_get(x_int, y_int, full_height, full_height);
			}
			else
				water_level = WaterSettings.water_z * WaterSettings.water_subdivisions;

			if (water_level >= WaterSettings.diving_min_waterlevel) {
					if (can_swim) {
						if (!swimming) {
							swimming = true;
							z = WaterSettings.water_z;
							on_swimming_changed();
						}
					} else {
						z = full_height;
					}
			} else if (swimming) {
				swimming = false;
				on_swimming_changed();
			}
		}

		void on_swimming_changed()
		{
		}


		/// <summary>
		/// Delivers the loot to the followed character's party. A container loot goes whole into an
		/// empty bag slot; other loot may first go to another player who has a matching tagged bag,
		/// and is then auto-equipped and added to the inventory.
		/// </summary>
		void update_pickup()
		{
			int remainder_ = amount; bool different_player_take_item = false;

			if (player.party == null) {
				throw new Exception("player.party was null");
			}
			// Container loot needs an empty bag slot in some battle actor of the collecting
			// player's party.
			if (content_size > 0) {
				var actor_battle_index = player.party.battle_actors.FirstOrDefault(
					(int id) => GameLogic.actors[id].inventory.bags.Any((Game_BaseItem b) => b == null)
				);
				// FirstOrDefault yields 0 when no actor qualifies, and 0 is taken as no room.
				if (actor_battle_index == 0) {
					state = LOOT_STATE.Ricerca_Player;
					this.start_y_fluttuazione = this.moving_y;
					return;
				}
				var actor = GameLogic.actors[actor_battle_index];
				var bag_index = actor.inventory.bags.FindIndex(
					(Game_BaseItem b) => b == null
				);
				// The bag receives the container with its contents, and the loot is emptied and
				// destroyed.
				actor.inventory.set_bag(bag_index, item, content_items, content_stack_sizes);
				var loot = new LootNotification(player.player_index, 1, item, true);
				player.game_loot_raccolti_list.Enqueue(loot);
				content_items = null;
				content_stack_sizes = null;
				content_size = 0;
				amount = 0;
				Sound.play(SystemSound.Equip);
				PELRILOR.Input.InputManager.rumbleOrNotify(player.player_index, Input.InputManager.NotificationType.Rumble20);
				this.direction = -1;
				this.state = LOOT_STATE.Distruzione;
			} else {

				Game_Player different_player = null;
				// Looks at every other player for a battle actor whose inventory has a bag limited
				// to this item's tag, keeping the player nearest the collector.
				if (GameLogic.players.Length > 1 && content_size == 0) {
					foreach (var playeravs in GameLogic.players) {
						if (playeravs.player_index == this.player.player_index) {
							continue;
						}
						foreach (var battle_id in playeravs.party.battle_actors) {
							var inventory = GameLogic.actors[battle_id].inventory;
							var slots = inventory.find_bag_limited_to_tag_in_inventory(item);
							if (slots.Count > 0) {
								// A candidate replaces the current choice only if it is closer to
								// the collecting player; break leaves only the inner actor loop.
								if (different_player == null || different_player.distance_from(player.x, player.y) > playeravs.distance_from(player.x, player.y)) {
									different_player = playeravs;
									different_player_take_item = true;
									break;
								}
							}
						}
					}
				}
				// With no such player, the collector's own party receives the item.
				if (different_player == null) {
					different_player = player;
				}
				var npc = following_character?.battler as Game_Actor;

				var prohibited_autoswap = different_player.party.someone_has_item_as_favorite_or_equip_item_or_battle_weapon(this.item);

				// One unit is equipped only if the item allows auto-equip, no party member holds
				// it as a favourite, equipped item or battle weapon, and a free equip cell exists.
				if (this.item.autoequip_valid && remainder_ > 0 && !prohibited_autoswap) {
					var actor = different_player.party.get_free_equip_cell_for_equipitem(this.item);
					if (actor != null) {
						var character = actor.character;
						if (character == null) {
							throw new Exception("character was null");
						}
						bool npc_can_swim;
						npc_can_swim = character.can_swim;
						actor.change_equip((item.@object as EquipItem).etype_id, this.item, false, false, -1);
						character.start_water_balloons(npc_can_swim);
						remainder_ -= 1;
					}
				}

				// gain_item returns what did not fit; another player's party receives it at index
				// 0, and otherwise the followed actor's party receives it at that actor's battle
				// index.
				if (remainder_ > 0) {
					if (different_player_take_item) {
						remainder_ = different_player.party.gain_item(this.item, remainder_, 0);
					} else {
						remainder_ = npc.party.gain_item(this.item, remainder_, npc?.battle_index ?? 0);
					}
				}

				show_pickup_balloon(remainder_, different_player_take_item, different_player);

				// Leftover units keep the loot on the map with the reduced amount set by
				// show_pickup_balloon.
				if (remainder_ == 0)
				{
					this.direction = -1;
					state = LOOT_STATE.Distruzione;
				}
				else
				{
					state = LOOT_STATE.Ricerca_Player;
					this.start_y_fluttuazione = this.moving_y;
				}

			}
		}

		/// <summary>
		/// Does nothing when nothing was taken. Otherwise it notifies the receiver and, if another
		/// player took the item, also the collector, then stores the leftover as amount.
		/// </summary>
		public void show_pickup_balloon(int remainder, bool different_player_take_item, Game_Player player_dest) {
			if (remainder != amount) {
				if (amount > 0) {
					// For example, amount 5 and remainder 2 means 3 were taken.
					var quantity_taken = amount - remainder;

					var loot = new LootNotification(player_dest.player_index, quantity_taken, item, true);
					player_dest.game_loot_raccolti_list.Enqueue(loot);
					if (different_player_take_item) {
						int icon_arrow = 285;
						var loot_todropper = new LootNotification(this.player.player_index, quantity_taken, item, true, string.Format("\\I[{0}]{1}", icon_arrow, player_dest.actor.actor.ToStringEx(ListDisplayMode.IconOnly)));
						player.game_loot_raccolti_list.Enqueue(loot_todropper);
					}
				}

				amount = remainder;
				Sound.play(SystemSound.Pickup);
				Input.InputManager.rumbleOrNotify(player.player_index, Input.InputManager.NotificationType.Disabled);
			}
        }

		/// <summary>
		/// Returns a positive value when the party can take the loot: 1 for a container with a free
		/// bag slot, or the available space otherwise; 0 means no room.
		/// </summary>
		int check_party_space_inventory(Game_Party party) {
			if (content_size > 0) {
				if (party.battle_actors.Any(
					(int x) => GameLogic.actors[x].inventory.bags.Any((Game_BaseItem b) => b == null))) {
					return 1;
				}
			} else {
				var actor = party.get_free_inventory_cell_for_item(item);
				if (actor != null) {
					return actor.inventory.available_space_for(item);
				}
			}
			return 0;
		}
		
		/// <summary>
		/// Uses a square box of half-size proximity with inclusive edges, not a circle; at 1.7, a
		/// character offset by (1.6, 1.6) passes although it is 2.26 away. Characters with no
		/// battler or a dead one never match.
		/// </summary>
		bool check_party_proximity_raccolta(Game_BattleCharacter character, float proximity) {

			var battler = character.battler;
			if (battler==null || !battler.alive)
				return false;

			if (character.x > moving_x + proximity)
				return false;

			if (character.x < moving_x - proximity)
				return false;

			if (character.y > moving_y + proximity)
				return false;

			if (character.y < moving_y - proximity)
				return false;

			return true;
		}

		/// <summary>
		/// Map units to pixels: 32 per unit, with x offset 16 and y offset 32; for example,
		/// moving_x 3.5 gives 128.
		/// </summary>
		public virtual int world_x_px {
			get {
				return (int)(moving_x * 32.0f + 16.0f);
			}
		}
		public virtual int world_y_px {
			get {
				return (int)(moving_y * 32.0f + 32.0f);
			}
		}
		public virtual int world_x_px_shadow {
			get {
				return (int)(shadow_moving_x * 32.0f + 16.0f);
			}
		}
		public virtual int world_y_px_shadow {
			get {
				return (int)(shadow_moving_y * 32.0f + 32.0f);
			}
		}

		/// <summary>
		/// Teleports the loot. A drop in progress is finished first so the landing logic and water
		/// check still run before the position is overwritten.
		/// </summary>
		internal void move(Vector2 pos) {
			// shortcut per non far fare l'animazione
			if (state == LOOT_STATE.Drop) {
				// update_Drop increments t_drop first, so total − 1 makes the progress reach
				// exactly 1.
				t_drop = (int)t__totale_drop-1;
				update_Drop();
			}
			moving_x = pos.X;
			moving_y = pos.Y;

			drop_dest_x = pos.X;
			drop_dest_y = pos.Y;

			orig_x = pos.X;
			orig_y = pos.Y;

			shadow_moving_x = pos.X;
			shadow_moving_y = pos.Y;

			this.start_y_fluttuazione = moving_y;
		}

		/// <summary>
		/// Measures from this loot's current position to the other loot's spawn point.
		/// </summary>
		internal double distance(Game_Loot new_loot) {
			var x_diff = Math.Pow(this.moving_x - new_loot.orig_x, 2);
			var y_diff = Math.Pow(this.moving_y - new_loot.orig_y, 2);
			var ris = x_diff + y_diff;
			return Math.Sqrt(ris);
		}

		/// <summary>
		/// Reassigns through the item setter, which also recomputes can_swim.
		/// </summary>
		internal void FixReferences() {
			this.item = GameLogic.FixReferences(this.item);
		}
	}

	/// <summary>
	/// A pickup message for one player's display. Its life counts down from 5 and its transition
	/// times are 0.2 each, in the same units as dt.
	/// </summary>
	public class LootNotification {
		public int icon_id { get { return this.item.@object.icon_index; } }
		public int amount;
		public Game_BaseItem item;
		public float time_in = duration_transition;
		public float time_out = duration_transition;
		public float life = LootNotification.duration;
		public string add_text; // e.g. name of the character who have the leftover
		public int player_id;
		public bool expires = true;
		public bool is_moving;

		public const float duration_transition = 0.2f;
		public const float duration = 5f;

		public LootNotification(int p_index, int amount, Game_BaseItem item, bool expires = true, string add_text = "") {
			this.player_id = p_index;
			this.amount = amount;
			this.item = item;
			this.add_text = add_text;
			this.expires = expires;
		}

		/// <summary>
		/// Life does not change while is_moving is set or when expires is false; the last step can
		/// take it below 0.
		/// </summary>
		public void Update(float dt) {
			if (this.is_moving) {
				return;
			}
			if (life > 0 && expires) {
				life -= dt; 
			}
		}
	}
}
