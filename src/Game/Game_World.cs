/*
 * Holds the world-wide game state that outlives any one island: fog of war, map pins, invisible
 * walls, respawn snapshots, per-island saved data, kill counts and the chosen alternative island
 * versions. All of it is saved and loaded in a version-gated binary layout. The constructor sizes
 * the fog matrix from the world bounds, builds the parallel common events, picks alternative
 * islands and fills the active island sets. update runs events each frame, or runs the game-over
 * sequence that respawns players from the newest recorded snapshot and reconciles boats across
 * stored maps. Coordinate helpers move between island-local and world positions by adding or
 * removing the island bounds origin plus GraphicSettings.map_border.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Base.Performance;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;
using GM = PELRILOR.Base.GM;

namespace PELRILOR.Game {
	public class Game_World : IBinarizable {

        ////entites
        [Serializable]public class MapPin : IBinarizable {
			/// <summary>
			/// Pin position and ownership. event_id is the owning event's id, or -999 for pins
			/// added without an event; removal also matches -1. X and Y are halved for maps other
			/// than 10 when added.
			/// </summary>
			public int icon_id;
			public int island_id;
			public int map_id;
			public int event_id;
			public int X;
			public int Y;
			public int priority;
			public int string_index;
			public override string ToString() { return string.Format("p:{0} ic:{1} isl:{2} X:{3} Y:{4} ev:{5}",priority,icon_id,island_id,X,Y,event_id); }
			public string player_custom_text="";
			public MapPin() {}
			public MapPin(int icon_id, int island_id, int map_id, int event_id, int x, int y, int priority, int string_index=-1) {
				this.icon_id = icon_id;
				this.island_id = island_id;
				this.map_id = map_id;
				this.event_id = event_id;
				X = x;
				Y = y;
				this.priority = priority;
				this.string_index = string_index;
			}
			/// <summary>
			/// Reads fields in the same order binary_write writes them. Data older than version 160
			/// stops after priority, so the parameterless constructor leaves string_index at 0 and
			/// player_custom_text at "".
			/// </summary>
			public void binary_read(BinaryReader br) {
				icon_id = br.ReadInt32();
				island_id = br.ReadInt32();
				map_id = br.ReadInt32();
				event_id = br.ReadInt32();
				X = br.ReadInt32();
				Y = br.ReadInt32();
				priority = br.ReadInt32();
				if (GameData_World.version_id < 160) return;

				string_index = br.ReadInt32();
				player_custom_text = br.ReadString();
			}
			public void binary_write(BinaryWriter bw) {
				bw.Write(icon_id);
				bw.Write(island_id);
				bw.Write(map_id);
				bw.Write(event_id);
				bw.Write(X);
				bw.Write(Y);
				bw.Write(priority);
				if (GameData_World.version_id < 160) return;

				bw.Write(string_index);
				// Writes a null text as "", so ReadString always finds a string to read back.
				bw.Write(player_custom_text??"");
			}
		}
        /// <summary>
        /// A rectangle in world coordinates. check_invisiblewalls returns a keep_outside wall when
        /// the point is inside it, and any other wall when the point is outside it.
        /// </summary>
        [Serializable]public class InvisibleWall : IBinarizable {
			public Rectangle rect;
			public bool keep_outside;
			public InvisibleWall() { }
			public InvisibleWall(Rectangle rect, bool keep_outside) {
				this.rect = rect;
				this.keep_outside = keep_outside;
			}
			public void binary_read(BinaryReader br) {
				// C# evaluates arguments left to right, so the four reads come back as X, Y,
				// Width, Height, which is the write order.
				rect = new Rectangle(br.ReadInt32(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
				keep_outside = br.ReadBoolean();
			}
			public void binary_write(BinaryWriter bw) {
				bw.Write(rect.X);
				bw.Write(rect.Y);
				bw.Write(rect.Width);
				bw.Write(rect.Height);
				bw.Write(keep_outside);
			}
		}
		/// <summary>
		/// Snapshot of one event, with its definition, its runtime data and the island and map that
		/// hold it. map_id is stored only from version 154, so older data leaves it at 0.
		/// </summary>
		internal class WorldEvent_Data:IBinarizable {
			internal EventImplementation implementation;
			internal Game_EventData data;

			internal int island_id;
			internal int map_id;

			public WorldEvent_Data() { }
			public WorldEvent_Data(EventImplementation impl, Game_EventData data, int island_id, int map_id) {
				implementation = impl;
				this.data = data;
				this.island_id = island_id;
				this.map_id = map_id;
			}
			public void binary_write(BinaryWriter bw) {
				bw.Write(implementation);
				bw.Write(data);
				bw.Write(island_id);
				if (GameData_World.version_id < 154) return;

				bw.Write(map_id);

			}
			public void binary_read(BinaryReader br) {
				implementation = br.Read<EventImplementation>();
				data = br.Read<Game_EventData>();
				island_id = br.ReadInt32();
				if (GameData_World.version_id < 154) return;

				map_id = br.ReadInt32();
			}
		}
        /// <summary>
        /// A respawn bookmark together with the boats that existed on stored maps when the bookmark
        /// was recorded.
        /// </summary>
        internal class RespawnState : IBinarizable {
			internal Bookmark respawnLocation;
			internal WorldEvent_Data[] boatData;

			public RespawnState() { }
			public RespawnState(Bookmark bookmark, WorldEvent_Data[] boatData) {
				respawnLocation = bookmark;
				this.boatData = boatData;
			}
			public void binary_read(BinaryReader br) {
				respawnLocation = br.Read<Bookmark>();
				boatData = br.ReadArrayOfBin<WorldEvent_Data>();
			}
			public void binary_write(BinaryWriter bw) {
				bw.Write(respawnLocation);
				bw.Write(boatData);
			}
		}

		////gameparams
		public bool scheduled_gameover;
		public bool paused;

        public RList<Game_CommonEvent> parallel_common_events;

        /// <summary>
        /// Pushed by record_respawn_point and only peeked by updateGameOver, so the newest point
        /// stays in use for repeated deaths. It is not dumped, but binary_write/binary_read still
        /// save it.
        /// </summary>
        [DontDump] internal Stack<RespawnState> new_respawn_points = new Stack<RespawnState>();
		public Stack<Bookmark> old_respawn_points = new Stack<Bookmark>();

        /// <summary>
        /// Per-island saved state, keyed by island id. Its bounds take precedence over the database
        /// bounds in IslandPosition.
        /// </summary>
        public SDictionary<int, Game_Island_Data> islands_data = new SDictionary<int, Game_Island_Data>();


		/// <summary>
		/// Each fog chunk covers a square of 256 by 256 world units. refresh_fogofwar scales that
		/// square to fogofwar_texture_size pixels.
		/// </summary>
		public const int fow_chunk_size_in_tiles = 256;

		/// <summary>
		/// Sparse chunk grid indexed by (world position - fogofwar_min_p) /
		/// fow_chunk_size_in_tiles. A cell exists only after a point has been drawn into it.
		/// </summary>
		[DontDump] public SparseMatrix2Val<FogOfWarElement> fogofwar;  // note: px
        /// <summary>
        /// Pending (x, y, radius) points in world coordinates. refresh_fogofwar drains the queue.
        /// The queue is saved, so undrawn points survive a reload.
        /// </summary>
        [DontDump] public Queue<Point3> fogofwar_exploration_points = new Queue<Point3>();

        public List<MapPin> mapPins = new List<MapPin>();

        private List<InvisibleWall> invisibleWalls = new List<InvisibleWall>();

        /// <summary>
        /// Saved and loaded as its own block in binary_write/binary_read.
        /// </summary>
        [DontDump] internal List<WorldEvent_Data> events_outside_island_boundaries = new List<WorldEvent_Data>();

        /// <summary>
        /// active_islands holds the islands used for position lookups. activable_islands also holds
        /// islands that are left out because a required switch is off.
        /// </summary>
        [DontDump] public HashSet<Island> active_islands;
        [DontDump] public HashSet<Island> activable_islands;

        public Point fogofwar_min_p { get; private set; }

		/// <summary>
		/// Indexed by enemy id. The array is sized DataBase.enemies.Length + 1 so the highest id
		/// still fits.
		/// </summary>
		[BinarizedFrom(192)] public int[] enemies_killed;

    /// <summary>
    /// Maps an original island id to the id chosen for this game. The value may equal the key,
    /// which means no change.
    /// </summary>
    public Dictionary<int, int> randomized_island_sets = new Dictionary<int, int>();
    /// <summary>
    /// Receives only exploration points that came from events. It is not written by binary_write.
    /// </summary>
    public Queue<Point3> recent_discovery_points = new Queue<Point3>();

		public Game_World() {

			// Example: min_x -100 and max_x 500 give a width of 600, and Ceiling(600 / 256f) = 3
			// chunk columns.
			fogofwar_min_p = new Point(DataBase.world.min_x, DataBase.world.min_y);
			int width_	= DataBase.world.max_x - DataBase.world.min_x;
			int height_ = DataBase.world.max_y - DataBase.world.min_y;
			int sX = (int)Math.Ceiling(width_ / (float)fow_chunk_size_in_tiles);
			int sY = (int)Math.Ceiling(height_ / (float)fow_chunk_size_in_tiles);
			fogofwar = new SparseMatrix2Val<FogOfWarElement>(sX, sY);

			// subecribe events:
			setup_events();

			// subscribe islands with switch customization:
			foreach (var island in DataBase.world.islands.Values) {
				// Subscribes every required switch at world level, so refresh_active_islands can
				// later react when the switch changes.
				if (island.customizations != null) {
					foreach (var c in island.customizations.Where(x => x.type == Customization.Type.Island_SwitchRequired)) {
						GameLogic.switches.Subscribe_World(c.data[0]);
					}
				}
			}

			active_islands = new HashSet<Island>();
			activable_islands = new HashSet<Island>();
			enemies_killed = new int[DataBase.enemies.Length+1];

      randomized_island_sets.Clear();
		// For each island with alternative versions, the candidates are the alternative ids plus
		// the island itself, and one is picked at random. Example: island 3 with alternatives 12
		// and 15 gives [12, 15, 3]; picking 3 keeps the original.
		if (!ApplicationSettings.disable_island_alternative_versions) {
		  foreach (var island in DataBase.world.islands.Values) {
        if (island.customizations != null) {
          var ids = island.customizations.Where(x => x.type == Customization.Type.Island_Alternative_Version).Select(x => x.data[0]).ToList();
          if (ids.Count>0) {
            ids.Add(island.id);
            randomized_island_sets[island.id] = ids[GM.rand(ids.Count)];
          }
        }
      }
			}

			// Must run after randomized_island_sets is filled, because the refresh reads it to
			// swap in the alternative islands.
			refresh_active_islands();
		}

		/// <summary>
		/// When the bookmark names another map of the current island and has no event, the target
		/// is derived from the screen centre instead: display position plus half the render size
		/// divided by 32, with -1/+2 offsets. Example: display_x 10 and render_width 640 give 19,
		/// which becomes 38 on a map other than 10 and 9.5 on map 10. Every other bookmark
		/// transfers to its stored coordinates.
		/// </summary>
		public void TransferToBookmarkCreative(Bookmark bookmark) {
			if (bookmark.island_id == GameLogic.island.island_id && bookmark.map_id != GameLogic.map.map_id && bookmark.event_id == 0) {
				float x = GameLogic.map.display_x - 1f + GraphicSettings.render_width / 2f / 32f;
				float y = GameLogic.map.display_y + 2f + GraphicSettings.render_height / 2f / 32f;
				if (bookmark.map_id != 10) {
					x *= 2f;
					y *= 2f;
				}
				else {
					x /= 2f;
					y /= 2f;
				}
				GameLogic.players[0].reserve_transfer(bookmark.island_id, bookmark.map_id, 0, x, y, 0, 2, Game_Player.TransferType.HardChange);
				return;
			}
			GameLogic.players[0].reserve_transfer(bookmark.island_id, bookmark.map_id, 0, bookmark.x, bookmark.y, bookmark.z, 2, Game_Player.TransferType.HardChange);
		}

		/// <summary>
		/// Rebuilds both island sets. Abstract islands and islands from another island set are
		/// skipped. In the editor no alternative or switch check applies. TryGetValue leaves
		/// alternative_id at 0 when there is no entry, and 0 selects the island itself. The chosen
		/// island is always activable, and active only if every required switch is on.
		/// </summary>
		public void refresh_active_islands() {
			active_islands.Clear();
			activable_islands.Clear();
			foreach (var island in DataBase.world.islands.Values) {
				if (island.isabstract || island.island_set != DataBase.island_set) continue;

				int alternative_id = 0;
				bool switch_missing = false;
				if (!ApplicationSettings.is_editor) {
					randomized_island_sets.TryGetValue(island.id, out alternative_id);
					if (island.customizations != null) {
						foreach (var c in island.customizations) {
							if (c.type == Customization.Type.Island_SwitchRequired && !GameLogic.switches[c.data[0]]) {
								switch_missing = true;
								break;
							}
						}
					}
				}

				var target = alternative_id != 0 ? DataBase.world.islands[alternative_id] : island;
				activable_islands.Add(target);
				if (!switch_missing) active_islands.Add(target);
			}
		}

		public virtual void setup_events() {
			parallel_common_events = new RList<Game_CommonEvent>();
			foreach (var ceve in DataBase.common_events) {
				if (ceve.parallel) {
					parallel_common_events.Add(new Game_CommonEvent(ceve.id));
				}
			}
		}

        /// <summary>
        /// Returns the active island whose IslandPosition centre is nearest by straight-line
        /// distance. A tie keeps the first island found. Returns -1 when no island is active.
        /// </summary>
        internal int find_closest_island_id(float xx, float yy) {
		    int best_id = -1;
		    double best_d = double.MaxValue;
		    foreach (var island in this.active_islands) {
			    var r = IslandPosition(island.id);
			    var p = r.Center;
			    var x = xx - p.X;
			    var y = yy - p.Y;
			    var d = Math.Sqrt(x * x + y * y);
			    if (d < best_d) {
				    best_d = d;
				    best_id = island.id;
			    }
		    }
		    return best_id;
		}

		public virtual void update_events() {
			foreach (var ceve in parallel_common_events) {
				ceve.update();
			}
		}

        /// <summary>
        /// Must read exactly what binary_write wrote, in the same order. Each version gate (154,
        /// 192, 197) returns early, so the fields after it keep their constructor or cleared
        /// values. Because randomized_island_sets is cleared first, a save older than 197 leaves it
        /// empty.
        /// </summary>
        public void binary_read(BinaryReader br) {
			randomized_island_sets.Clear();
			old_respawn_points = new Stack<Bookmark>(br.ReadArrayOfBin<Bookmark>());
			// A leading boolean tells whether island data follows. When it is false, the current
			// islands_data dictionary is kept.
			if (br.ReadBoolean()) {
				islands_data = new SDictionary<int, Game_Island_Data>(br.ReadArrayOf<int>(), br.ReadArrayOfBin<Game_Island_Data>());
			}
			

			var cnt = br.ReadInt32();
			fogofwar_exploration_points = new Queue<Point3>(cnt);
			for (var i = 0; i < cnt; i++) {
				var x = br.ReadInt32();
				var y = br.ReadInt32();
				var r = br.ReadInt32();
				fogofwar_exploration_points.Enqueue(new Point3(x, y, r));
			}

			mapPins = br.ReadArrayOfBin<MapPin>().ToList();
			// Restores the priority order that add_pin_from and add_pin_from_outside_island
			// maintain after each insert.
			mapPins.Sort((a, b) => a.priority.CompareTo(b.priority));

			// A null array is replaced with an empty list, so later code can use the list
			// directly.
			invisibleWalls = br.ReadArrayOfBin<InvisibleWall>()?.ToList();
			if (invisibleWalls==null) invisibleWalls=new List<InvisibleWall>();

            events_outside_island_boundaries = br.ReadArrayOfBin<WorldEvent_Data>()?.ToList();
            if (events_outside_island_boundaries == null) events_outside_island_boundaries = new List<WorldEvent_Data>();

			if (GameData_World.version_id < 154) return;

			// ToArray returns the stack top first, and the Stack constructor pushes in sequence.
			// Reversing puts the old top last, so it becomes the top again.
			new_respawn_points = new Stack<RespawnState>(br.ReadArrayOfBin<RespawnState>().Reverse());


			if (GameData_World.version_id < 192) return;

			// Copies only the overlapping length, so saves made with a different enemy count
			// neither overflow nor shrink the array.
			int[] arr = br.ReadArrayOf<int>();
			int min_arr = Math.Min(arr.Length, enemies_killed.Length);
			for (int i = 0; i < min_arr; i++) {
				enemies_killed[i] = arr[i];
			}

			if (GameData_World.version_id < 197) return;

			// Reads the count and then the key/value pairs. Dictionary.Add throws on a repeated
			// key, but the writer comes from a dictionary and so has no repeats.
			int randomized_island_sets_qty = br.ReadInt32();
			randomized_island_sets = new Dictionary<int, int>(randomized_island_sets_qty);
			for (int i = 0; i < randomized_island_sets_qty; i++) {
				randomized_island_sets.Add(br.ReadInt32(), br.ReadInt32());
			}

		}
		/// <summary>
		/// Saved island bounds win over the database bounds.
		/// </summary>
		public Rectangle IslandPosition(int island_id) {
			if (islands_data.TryGetValue(island_id, out var idata)) return idata.bounds;
			return DataBase.world.islands[island_id].bounds;
		}
		/// <summary>
		/// Field order and version gates here must match binary_read exactly.
		/// </summary>
		public void binary_write(BinaryWriter bw) {
			bw.Write(old_respawn_points.ToArray());
			bw.Write(islands_data);

			bw.Write(fogofwar_exploration_points.Count);
			foreach (var p in fogofwar_exploration_points) {
				bw.Write(p.X);
				bw.Write(p.Y);
				bw.Write(p.Z);
			}

			bw.Write(mapPins);
            bw.Write(invisibleWalls);
            bw.Write(events_outside_island_boundaries);

			if (GameData_World.version_id < 154) return;
			bw.Write(new_respawn_points.ToArray());


			if (GameData_World.version_id < 192) return;
			bw.Write(enemies_killed);

			if (GameData_World.version_id < 197) return;
			bw.Write(randomized_island_sets.Count);
			foreach (var kvp in randomized_island_sets) {
				bw.Write(kvp.Key);
				bw.Write(kvp.Value);
			}
		}

		/// <summary>
		/// Records a respawn point at the event: the live event if one is spawned, otherwise the
		/// map definition; with neither, nothing is recorded. A known player position then replaces
		/// the event position. Every boat on the stored maps, excluding erased ones and those
		/// without runtime data, is captured as a WorldEvent_Data and pushed together with the
		/// bookmark.
		/// </summary>
		public void record_respawn_point(int event_id) {
			Game_Player player = null;
			Point3 eventLocation;
			int evt_id;

			Game_Event evt=GameLogic.map.events[event_id];
			if (evt != null) {
				eventLocation = new Point3((int)evt.x, (int)evt.y, evt.z);
				player = evt.closest_player;
				evt_id = evt.template.id;
			}
			else {
				EventImplementation iimpl;
				if (!GameLogic.map.map.events.TryGetValue(event_id, out iimpl)) return;

				iimpl = GameLogic.map.map.events[event_id];
				eventLocation = new Point3(iimpl.x, iimpl.y, iimpl.z);
				player = GameLogic.players[0];
				evt_id = iimpl.template_id;
			}

			if (player != null) {
				eventLocation = new Point3((int)player.x, (int)player.y, player.z);
			}


			var respawnLocation = new Bookmark(GameLogic.island.island_id, GameLogic.map.map_id, DataBase.event_templates[evt_id].name, event_id, eventLocation.X, eventLocation.Y, eventLocation.Z);

			var boatData = new List<WorldEvent_Data>();

			// Storing the current map and island first puts their latest events into islands_data,
			// so the loop below sees them. The destore calls afterwards undo this.
			GameLogic.map.store(true);
			GameLogic.island.store(true);

			var all_boat_ids = DataCache.all_boat_ids;

			foreach (var kvp_island in islands_data) {
				var island_id = kvp_island.Key;
				var island_data = kvp_island.Value;
				foreach (var kvp_map in island_data.game_map_data) {
					var map_id = kvp_map.Key;
					var map_data = kvp_map.Value;

					foreach (var impl in map_data.player_added_events) {
						if (!all_boat_ids.Contains(impl.template_id)) continue;

						if (!map_data.eventData.TryGetValue(impl.id, out var eventData)) continue;
						if (eventData.erased) continue;

						// Stores BinaryClone results in the snapshot, together with the island and
						// map where the boat was found.
						var event_world_data = new WorldEvent_Data(impl.BinaryClone(), eventData.BinaryClone(), island_id, map_id);
						boatData.Add(event_world_data);
					}
				}
			}

			GameLogic.map.destore(true);
			GameLogic.island.destore(true);

			new_respawn_points.Push(new RespawnState(respawnLocation, boatData.ToArray()));
		}

		/// <summary>
		/// The disconnected variant checks only party 0. The normal variant requires every party to
		/// be dead and out of battle. Neither sets the flag while paused.
		/// </summary>
		public void check_gameover(bool game_over_caused_from_disconnected_otherplayers=false) {
			// this variant used when connection lost and other players are disconnected and dead.
			if (game_over_caused_from_disconnected_otherplayers) {
				if (!paused && GameLogic.parties[0].all_dead && !GameLogic.parties[0].in_battle) scheduled_gameover = true;
			}
			else if (!paused) {
				if (GameLogic.parties.All(p => p.all_dead && !p.in_battle)) scheduled_gameover = true;
			}
		}


		/// <summary>
		/// On a scheduled game over, fades the screen and audio. It then either switches to the
		/// game-over scene (IsIronNerdMode) or spawns event 599 at player 0 and updates the map
		/// events immediately. While paused, it waits until both fades have finished, then stops
		/// the audio and runs updateGameOver, which clears paused.
		/// </summary>
		public void update() {
			if (scheduled_gameover && !paused) {
				paused = true;
				scheduled_gameover = false;

				GameLogic.screen.start_fadeout();
				Sound.fade_bgm();
				Sound.fade_bgs();

				BGM.last = BGM.Empty();

				if (GameLogic.IsIronNerdMode) {
					SceneManagerProxy.change_scene("Scene_Gameover");
				}
				else {
					var player = GameLogic.players[0];
					GameLogic.map.gameplay_addEvent(599, 0, player.x, player.y, player.z, GameLogic.players[0], false);
					GameLogic.map.update_events_update_type();
					GameLogic.map.update_events();
				}
			}

			if (paused) {
				if (GameLogic.screen.fadein_duration>0 || GameLogic.screen.fadeout_duration>0) return;
				Sound.stop_BGM();
				Sound.stop_BGS();
				updateGameOver();
			}
			else {
				update_events();
			}
		}



		/// <summary>
		/// Must pair with on_after_island_setup, so the parallel common events stop listening while
		/// switches are rebuilt and then subscribe and refresh again afterwards.
		/// </summary>
		internal void on_before_island_setup() {
			foreach(var ce in  parallel_common_events) {
				ce.unsubscribe_to_switch_changes();
			}
		}

		internal void on_after_island_setup() {
			foreach (var ce in parallel_common_events) {
				ce.subscribe_to_switch_changes();
				ce.refresh();
			}
		}

		/// <summary>
		/// Respawns all players from the top respawn state. If none was ever recorded, it first
		/// pushes a placeholder at player 0's current spot with no boats. The top is peeked and
		/// cloned, so restore_boat_positions works on a copy and the stored point stays for later
		/// deaths.
		/// </summary>
		void updateGameOver() {
            if (new_respawn_points.Count==0) {
				new_respawn_points.Push(new RespawnState(new Bookmark(GameLogic.island.island_id, GameLogic.map.map_id, "Placeholder", 0, (int)GameLogic.players[0].x, (int)GameLogic.players[0].y, GameLogic.players[0].z), new WorldEvent_Data[0]));
			}
			var respawnState = new_respawn_points.Peek().BinaryClone();
			var respawnLocation = respawnState.respawnLocation;

			// different spots near respawn for each player

			int[][] spots = new int[][] {
									new[] { respawnLocation.x, respawnLocation.y, respawnLocation.z },
									new[] { respawnLocation.x+1, respawnLocation.y, respawnLocation.z },
									new[] { respawnLocation.x, respawnLocation.y+1, respawnLocation.z },
									new[] { respawnLocation.x-1, respawnLocation.y-1, respawnLocation.z },
			};

			var spotid = 0;

			// Runs before any transfer is reserved, while GameLogic.island is still the old
			// island, which restore_boat_positions relies on.
			this.restore_boat_positions(respawnState, respawnLocation);

			// OrderBy sorts false before true, so players whose party has no reinforcement index
			// go first and take the exact bookmark spot. Spots cycle through four offsets, so a
			// fifth player or follower reuses the first one.
			foreach (var player in GameLogic.players.OrderBy(x => x.party.reinforcement_player_index>=0)) {
				var spot = spots[spotid];
				spotid = (spotid + 1) % 4;

				// A different island or map needs a reserved transfer. On the same map the player
				// is moved directly, and followers with an actor also take the next spots.
				if (respawnLocation.island_id != GameLogic.island.island_id
					|| respawnLocation.map_id != GameLogic.map.map_id) {
					player.reserve_transfer(respawnLocation.island_id, respawnLocation.map_id, 0, spot[0], spot[1], spot[2], 8, Game_Player.TransferType.HardChange);
				}
				else {
					player.moveto(spot[0], spot[1], spot[2]);
                    foreach(var f in player.followers.data) {
                        if (f.actor != null) {
						spot = spots[spotid];
						spotid = (spotid + 1) % 4;
						f.moveto(spot[0], spot[1], spot[2]);
                            f.clear_waypoints();
                        }
                    }
				}

				// Every player ends the battle as a defeat and is healed to full hp. Followers are
				// healed in the next loop.
				player.party.on_battle_end(BattleResult.Defeat);
				player.actor.hp = player.actor.mhp;
				player.need_refesh = true;
				player.opacity = 255;
				player.update();
            }
			foreach(var po in GameLogic.players) {
				foreach(var follower in po.followers.data) {
					if (follower.actor != null) {
						follower.actor.hp = follower.actor.mhp;
						follower.need_refesh = true;
                        follower.clear_waypoints();
                        follower.update();
                    }
                }
            }

			paused = false;
			var firstplayer = GameLogic.players.FirstOrDefault(x => x!=null);
			if (firstplayer!=null) {
				// The common event for the first non-null player is expected to handle the screen.
				// With no player at all, the fade-in is started here.
				GameLogic.temp.reserve_common_event(firstplayer.player_index, Game_CommonEvent.gameover_rest_and_tutorial_id);
			} else {
				GameLogic.screen.start_fadein();
			}
            
        }

		/// <summary>
		/// Reconciles boats with the respawn snapshot, and only when the respawn is on another
		/// island; otherwise it returns at once. Boats on stored maps that are in the snapshot go
		/// back to their snapshot position. The rest, and every boat on the current map, are erased
		/// and their templates queued. Queued templates are then re-added from matching snapshot
		/// entries, then from leftover entries. Anything still queued becomes items for a party
		/// with the recipe for placeable 701.
		/// </summary>
		void restore_boat_positions(RespawnState respawn_state, Bookmark respawn) {
			var only_custom_elements_reset = false;
			// ! when this is called, island hasn't *yet* changed
			var island_data_list = respawn_state.boatData.ToList();

			if (respawn.island_id==GameLogic.island.island_id) return;

			// for each boat in data, boat current <=> boat
			GameLogic.map.store(true);
			GameLogic.island.store(true);

			var all_boat_ids = DataCache.all_boat_ids;
			var all_boat_icons = all_boat_ids.Select(x => DataBase.placeable_events[x].icon_index).ToArray();

			// erase pins of all boats
			this.mapPins.RemoveAll(x => all_boat_icons.Contains(x.icon_id));

			var boats_to_free_up = new List<int>();

			foreach (var kvp in islands_data) {
				var island_id = kvp.Key;
				var island = kvp.Value;
				foreach (var map_pair in islands_data[island_id].game_map_data) {
					var map_id = map_pair.Key;
					// The current map is skipped here because its live events are handled after
					// destore.
					if (map_id == GameLogic.map._map_id && island_id==GameLogic.island.island_id) continue;

					// update data of placeable boats on exiting island, move them to "respawn data list"
					foreach (var impl in map_pair.Value.player_added_events) {
						if (!all_boat_ids.Contains(impl.template_id)) continue;
						if (!map_pair.Value.eventData.TryGetValue(impl.id, out var eventData)) continue;
						if (eventData.erased) continue;
						// A boat matches a snapshot entry only by event id, island and map
						// together.
						var data = island_data_list.FirstOrDefault(x => x.implementation.id == impl.id && x.island_id == island_id && x.map_id == map_id);
						if (data != null) {
							// A boat that had moved keeps its snapshot runtime position. Otherwise
							// it returns to its definition position.
							if (data.data.position_changed) {
								eventData.x = data.data.x;
								eventData.y = data.data.y;
								eventData.z = data.data.z;
							}
							else {
								eventData.x = data.implementation.x;
								eventData.y = data.implementation.y;
								eventData.z = data.implementation.z;
							}
							eventData.switches=new Game_Switches(); // boats have no switches, but "blocking evens" may have been turned off over time, detaching them in the map or world.
							island_data_list.Remove(data);
							var icon = DataBase.placeable_events[impl.template_id].icon_index;
							add_pin_from_outside_island(icon, data.island_id, data.map_id, data.implementation.id, (int)eventData.x, (int)eventData.y, 5);
						}
						else {
							// respawnLocation doesn't have the boat anymore, erase it.
							boats_to_free_up.Add(eventData.template_id);
							eventData.erased = true;
						}
					}
				}
			}

			GameLogic.map.destore(true);
			GameLogic.island.destore(true);

			foreach (var impl in GameLogic.map.player_added_events) {
				if (all_boat_ids.Contains(impl.template_id)) {
					if (GameLogic.map.events.TryGetValue(impl.id, out var evt)) {
						if (!evt.erased) {
							boats_to_free_up.Add(evt.template.id);
							evt.erase();
						}
					}
					else {
						if (GameLogic.map.gameEventData.TryGetValue(impl.id, out var evt_data)) {
							if (!evt_data.erased) {
								boats_to_free_up.Add(evt_data.template_id);
								evt_data.erased = true;
							}
						}
					}
				}
			}
			GameLogic.map.refresh_event_changes();

			// place boats: for each boat, add to boat_data, restore from boat_data to world. first restore from local maps, then use respawn state (loop around)

			var boats_to_free_up_ = island_data_list.ToList();

			// Re-adds snapshot boats whose template is queued, removing one queue entry per boat.
			// The i-- after RemoveAt keeps the index on the element that slid into place.
			for (var i = 0; i < boats_to_free_up_.Count; i++) {
				var data = boats_to_free_up_[i];
				if (!boats_to_free_up.Contains(data.implementation.template_id)) continue;

				boats_to_free_up.Remove(data.implementation.template_id);
				add_boat_from_data(respawn, data);

				// check if we have restored a boat at this position
				if (respawn.island_id == data.island_id) {
					only_custom_elements_reset = true;
				}

				boats_to_free_up_.RemoveAt(i);
				i--;
			}
			if (boats_to_free_up_.Count > 0 && boats_to_free_up.Count > 0) {
				// The increment nets zero, so each pass works on index 0. The removal shrinks the
				// list until the list or the queue is empty.
				for (var i = 0; i < boats_to_free_up_.Count; i--, i++) {
					if (boats_to_free_up.Count <= 0) break;

					var data = boats_to_free_up_[i].BinaryClone();
					// A leftover snapshot slot is reused for a different queued template. Example:
					// the snapshot holds template A at spot L while B is queued, so B is placed at
					// L.
					data.implementation.template_id  = boats_to_free_up[0];
					data.data.template_id  = data.implementation.template_id;
					boats_to_free_up.Remove(data.implementation.template_id);
					add_boat_from_data(respawn, data);

					// check if we have restored a boat at this position
					if (respawn.island_id == data.island_id) {
						only_custom_elements_reset = true;
					}

					boats_to_free_up_.RemoveAt(i);
				}
			}

			// The first player whose party knows the recipe for placeable event 701 gets every
			// still-queued boat as an item. If no party has a boat item, that party also gets one
			// 701 item, unless a boat was restored on the respawn island.
			var engineer_player = GameLogic.players.FirstOrDefault(x => x != null && x.party.has_recipe_for(DataBase.placeable_events[701]));

			if (engineer_player != null) {
				foreach (var id in boats_to_free_up) {
					engineer_player.party.gain_item(GameLogic.implementItem(DataBase.placeable_events[id].id  ), 1, 0, 0, false, false);
				}
				boats_to_free_up.Clear();

				if (!only_custom_elements_reset) {
					if (GameLogic.parties.All(x => !x.has_boat_item())) {
						engineer_player.party.gain_item(GameLogic.implementItem( DataBase.placeable_events[701].id ), 1, 0, 0, false, false);
					}
				}
			}
		}

		/// <summary>
		/// Places a snapshot boat. On the current map a live event is created at its definition
		/// position with a clone of its runtime data, which may give it a new id. On any other map
		/// it goes into the stored map data with cleared switches. Returns the resulting event id
		/// and pins it at its runtime position if it had moved, otherwise at its definition
		/// position.
		/// </summary>
		int add_boat_from_data(Bookmark respawn, WorldEvent_Data data) {
			int event_id=0;
			if (data.island_id == GameLogic.island.island_id && data.map_id == GameLogic.map.map_id) {
				EventImplementation impl = GameLogic.map.gameplay_addEventNoCreator(data.implementation.template_id, data.implementation.variant_id, data.implementation.x, data.implementation.y, data.implementation.z);
				impl.player_creator = data.implementation.player_creator;
				GameLogic.map.gameEventData.Add(impl.id, data.data.BinaryClone());
				GameLogic.map.refresh_event_changes();
				event_id = impl.id;
			}
			else {
				var island_data = islands_data[data.island_id];
				var map_data = island_data.game_map_data[data.map_id];
				
				data.data.switches = new Game_Switches();
				map_data.add_event(data);
				event_id = data.implementation.id;
			}


			var icon = DataBase.placeable_events[data.implementation.template_id].icon_index;
			if (data.data.position_changed) {
				add_pin_from_outside_island(icon, data.island_id, data.map_id, event_id, (int)data.data.x, (int)data.data.y, 5);
			}
			else {
				add_pin_from_outside_island(icon, data.island_id, data.map_id, event_id, data.implementation.x, data.implementation.y, 5);
			}

            return event_id;
		}



		/// <summary>
		/// Stores the map and island so their state goes into the save. on_after_save must follow
		/// with the same quick flag to destore them.
		/// </summary>
		public void on_before_save(bool quick) {
            TC.tick("Before save");
			GameLogic.map.store(quick);
			GameLogic.island.store(quick);
			TC.tock_console("Before save");

        }
		public void on_after_save(bool quick) {
            TC.tick("After save");
            GameLogic.map.destore(quick);
			GameLogic.island.destore(quick);
			TC.tock_console("After save");

		}

        /// <summary>
        /// Returns the alternative chosen for the island, or the same id when there is no entry.
        /// </summary>
        internal int island_from_original_island_id(int original_island_id) { 
            if (GameLogic.world.randomized_island_sets.TryGetValue(original_island_id, out var new_id)) return new_id;
            return original_island_id;
        }

        /// <summary>
        /// Loads every island and every enabled level, adding level 10 to the island's list if it
        /// is missing. Bad tile and carpet values are only written to tw. Only events whose variant
        /// is invalid are counted in the returned total. Each map is unloaded and disposed after it
        /// is checked, and the island cache is cleared before and after.
        /// </summary>
        public int list_map_errors(TextWriter tw) {
			DataBase.clear_cached_islands();

			int errors = 0;

			foreach (var island in DataBase.world.islands.Values) {
				DataBase.loaded_islands.Add(island);

				if (!island.enabled_levels.Contains(10)) island.enabled_levels.Add(10);
				
				foreach (var level in island.enabled_levels) {
					bool description_outputed = false;

					Map map = island.setup_map(level, false);
					bool need_unload = false;

					foreach (var t in map.tiles.with_indices) {
						// The tile index is the stored value divided by 48 with integer division.
						// Example: 100 / 48 = 2. Any value from 0 to 47 gives 0 and is reported.
						uint tid = t.value / 48u;
						if (tid == 0) tw.WriteLine($"Invalid Tile at {t.x},{t.y},{t.z} of island {island.id} map {level}");
						TileInfo ti = DataBase.tiles[(int)tid];
						if (ti.id == 0) tw.WriteLine($"Invalid TileInfo [{ti.name}] at [{tid}] found at {t.x},{t.y},{t.z} of island {island.id} map {level}");
					}

					foreach (var t in map.carpet_autotile.with_indices) {
						uint[] tid = t.value;
						if(tid.Length==0) tw.WriteLine($"Empty Carpet Array found at {t.x},{t.y},{t.z} of island {island.id} map {level}");
						for (int i=0;i<tid.Length;i++) {
							// A zero carpet layer is empty and is skipped, not reported.
							if (tid[i] == 0) continue;
							uint u_tid = tid[i] / 48u;
							if (u_tid == 0) tw.WriteLine($"Invalid Carpet Value [{tid[i]}] found at layer {i} of {t.x},{t.y},{t.z} of island {island.id} map {level}");
							TileInfo ti = DataBase.tiles[(int)u_tid];
							if (ti.id == 0) tw.WriteLine($"Invalid Carpet TileInfo [{ti.name}] at [{u_tid}] found at layer {i} of {t.x},{t.y},{t.z} of island {island.id} map {level}");
						}
					}

					foreach (var e in map.events) {
						var eid = e.Value.template_id;
						var et = DataBase.event_templates[eid];
						var impl = e.Value;
						if (!et.variant_valid(impl.variant_id)) {

							// The island header is written once per map, before that map's first
							// bad event.
							if (!description_outputed) {
								if (map.outside) {
									tw.WriteLine($"  {island.id:00} : {island.editor_name} outside");
								}
								else {
									tw.WriteLine($"  {island.id:00} : {island.editor_name} map id level:{Island.map_id_to_level(level)}");
								}
								description_outputed = true;
							}

							tw.WriteLine($"{impl.ToString()} variant is {impl.variant_id}. Max variant is {et.variants?.Length??0}");
							errors++;
						}
					}


					if (!need_unload) {
						island.unload_map(map);
						map.dispose();
					}
				}
			}

			DataBase.clear_cached_islands();
			return errors;
		}

        /// <summary>
        /// Updates pins on that island and map whose event id is old_id or -old_id.
        /// </summary>
        internal void event_id_changed(int island_id, int map_id, int old_id, int new_id) {
            foreach(var mp in mapPins) {
				if (mp.island_id == island_id && mp.map_id == map_id) {
					if (mp.event_id == old_id || mp.event_id == -old_id) {
						mp.event_id = new_id;
					}
				}
            }
        }

		/// <summary>
		/// Converts player 0's position from the current island's frame into the next island's
		/// frame, then reserves a transfer to map 10 at water level, keeping the player's facing.
		/// </summary>
		public void change_island(int next_island, float x, float y, Game_Player.TransferType transferType) {
			var p = GameLogic.players[0];
			GameLogic.world.change_reference_system(GameLogic.island.island_id, p.x, p.y, next_island, out var new_x, out var new_y);
			p.reserve_transfer(next_island, 10, 0, new_x, new_y, WaterSettings.water_z, p.direction, transferType);
		}



		public void refresh_fogofwar() {

			
			// Groups the queued points by chunk first, so each chunk's render target is bound once
			// and all its circles are drawn in one batch.
			var fow_updates = new SparseMatrix2Val<List<Point3>>(fogofwar.size_x, fogofwar.size_y);

			void add_to_cell(Point3 point, int xx, int yy) {
				// The list is created after the bounds checks, so only cells inside the matrix
				// are touched.
				if (yy < 0) return;
				if (xx < 0) return;
				if (xx > fow_updates.size_x - 1) return;
				if (yy > fow_updates.size_y - 1) return;
				if (fow_updates[xx, yy] == null) fow_updates[xx, yy] = new List<Point3>();
				fow_updates[xx, yy].Add(point);
			}

			// Integer division picks the home chunk, e.g. rel_x 600 gives column 2. The circle is
			// also added to each of up to eight neighbour chunks whose border it crosses.
			while (fogofwar_exploration_points.Count > 0) {
				var point = fogofwar_exploration_points.Dequeue();
				var rel_x = point.X - fogofwar_min_p.X;
				var rel_y = point.Y - fogofwar_min_p.Y;
				var radius = point.Z;
				var xx = rel_x / fow_chunk_size_in_tiles;
				var yy = rel_y / fow_chunk_size_in_tiles;
				var handled_cnt = 1;
				add_to_cell(point, xx, yy);

				var y_down = (yy + 1) * fow_chunk_size_in_tiles;
				var x_left = xx * fow_chunk_size_in_tiles;
				var x_right = (xx + 1) * fow_chunk_size_in_tiles;
				var y_up = (yy) * fow_chunk_size_in_tiles;

				// A neighbour is added only when the circle crosses into it. For example, with
				// rel_y=250, radius=10 and y_down=256, 260 > 256 adds the chunk below.
				if (y_down < rel_y + radius) {
					add_to_cell(point, xx, yy + 1);
					handled_cnt++;
					if (x_left > rel_x - radius) {
						add_to_cell(point, xx - 1, yy + 1);
						handled_cnt++;
					}
					if (x_right < rel_x + radius) {
						add_to_cell(point, xx + 1, yy + 1);
						handled_cnt++;
					}
				}
				// Left neighbour example: rel_x 260, radius 10 and x_left 256 give 256 > 250, so
				// column xx-1 also gets the point.
				if (x_left > rel_x - radius) {
					add_to_cell(point, xx - 1, yy);
					handled_cnt++;
				}
				if (x_right < rel_x + radius) {
					add_to_cell(point, xx + 1, yy);
					handled_cnt++;
				}
				if (y_up > rel_y - radius) {
					add_to_cell(point, xx, yy - 1);
					handled_cnt++;
					if (x_left > rel_x - radius) {
						add_to_cell(point, xx - 1, yy - 1);
						handled_cnt++;
					}
					if (x_right < rel_x + radius) {
						add_to_cell(point, xx + 1, yy - 1);
						handled_cnt++;
					}
				}
			}

			// Saves the caller's render target so it can be restored after drawing into the fog
			// textures.
			Graphics.saveRenderTarget();
			foreach (var chunk_idx in fow_updates.with_indices) {
				FogOfWarElement new_fow = null;
				RenderTarget2D rt = null;
				// Reuses a chunk whose texture is already a render target. Otherwise a pooled
				// target is cleared to transparent, an existing non-target texture is copied in
				// opaquely and replaced, or a new element is created.
				if (fogofwar.TryGetValue(chunk_idx.x,chunk_idx.y,out new_fow) && new_fow.texture is RenderTarget2D) {
					new_fow.touched = true;
					rt = new_fow.texture as RenderTarget2D;
					Graphics.SetRenderTarget(rt);
					MyDebug.WriteLine($"Reusing RT : {chunk_idx.x}, {chunk_idx.y}");
				} else {
					rt = Graphics.pool_rendertarget(GraphicSettings.fogofwar_texture_size, GraphicSettings.fogofwar_texture_size);
					Graphics.SetRenderTarget(rt);
					Graphics.Device.Clear(ClearOptions.Target, Color.Transparent, 0, 0);
					MyDebug.WriteLine($"NEW RT : {chunk_idx.x}, {chunk_idx.y}");
					if (new_fow != null) {
						Graphics.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
						Graphics.SpriteBatch.Draw(new_fow.texture, new_fow.texture.Bounds, Color.White);
						Graphics.SpriteBatch.End();
						new_fow.touched = true;
						new_fow.texture = rt;
					}
					else {
						fogofwar[chunk_idx.x, chunk_idx.y] = new FogOfWarElement(rt);
					}
				}

				// Scales world units to texture pixels. Example: if fogofwar_texture_size were
				// 512, mul is 2, and a point 44 units into a chunk lands at pixel 88.
				var mul = GraphicSettings.fogofwar_texture_size / (float)fow_chunk_size_in_tiles;

				var circle_image = GraphicCache.system("Circle2x");
				Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
				foreach (var point in chunk_idx.value) {
					// Position relative to this chunk's corner. Neighbour chunks get negative or
					// oversized offsets, and the render target clips the part of the circle that
					// falls outside.
					var x = (int)((point.X - fogofwar_min_p.X - chunk_idx.x * fow_chunk_size_in_tiles) * mul);
					var y = (int)((point.Y - fogofwar_min_p.Y - chunk_idx.y * fow_chunk_size_in_tiles) * mul);
					var z = (int)(point.Z * mul);
					Graphics.SpriteBatch.Draw(circle_image, new Rectangle(x-z,y-z,2*z,2*z), Color.White);
				}
				Graphics.SpriteBatch.End();
			}

			Graphics.restoreRenderTarget();
			
		}

		/// <summary>
		/// Returns the island that contains the given point. Island-local coordinates become world
		/// coordinates by adding the island origin and map border, then wrapping if the world
		/// loops. For island_id 0 the point is already in world coordinates. The point stays on the
		/// same island while inside its bounds. An abstract island that is not a chosen alternative
		/// yields 0. Otherwise the first active island containing the point wins, or 0.
		/// </summary>
		public int next_island_id(int island_id, double x, double y) {
			var parent_x = x;
			var parent_y = y;
			if (island_id == 0) {
				if (DataBase.world.loop_xy) DataBase.world.wrap_xy(ref parent_x, ref parent_y);
			}
			else {
				var r = IslandPosition(island_id);
				parent_x += r.X + GraphicSettings.map_border;
				parent_y += r.Y + GraphicSettings.map_border;

				if (DataBase.world.loop_xy) DataBase.world.wrap_xy(ref parent_x, ref parent_y);
				if (r.Contains((float)parent_x, (float)parent_y)) return island_id;
			}
			if (DataBase.world.islands[island_id].isabstract
				&& !randomized_island_sets.Values.Contains(island_id)) return 0;

			foreach (var kvp in active_islands) {
				var r = IslandPosition(kvp.id);
				if (r.Contains((float)parent_x, (float)parent_y)) return kvp.id;
			}
			return 0;
		}

		/// <summary>
		/// returns 0 if we're not inside any island.
		/// </summary>
		public int next_inner_island_id(int island_id, double x, double y) {
			var parent_x = x;
			var parent_y = y;
			if (island_id == 0) {
				if (DataBase.world.loop_xy) DataBase.world.wrap_xy(ref parent_x, ref parent_y);
			}
			else {
				var r = IslandPosition(island_id);
				parent_x += r.X + GraphicSettings.map_border;
				parent_y += r.Y + GraphicSettings.map_border;

				if (DataBase.world.loop_xy) DataBase.world.wrap_xy(ref parent_x, ref parent_y);
				// Shrinking by the border on each side means the border strip counts as outside
				// the island.
				r.Inflate(-GraphicSettings.map_border,-GraphicSettings.map_border);
				if (r.Contains((float)parent_x, (float)parent_y)) return island_id;
			}
			// Unlike next_island_id, any abstract island returns 0 here.
			if (DataBase.world.islands[island_id].isabstract ) return 0;

			foreach (var kvp in active_islands) {
				var r = IslandPosition(kvp.id);
				r.Inflate(-GraphicSettings.map_border, -GraphicSettings.map_border);
				if (r.Contains((float)parent_x, (float)parent_y)) return kvp.id;
			}
			return 0;
		}

		/// <summary>
		/// Only map 10 produces fog points. Island-local positions are shifted to world
		/// coordinates. Points caused by events are also queued in recent_discovery_points.
		/// </summary>
		internal void add_exploration_point(float px, float py, int island_id, int map_id, int radius, bool from_event) {
			if (map_id != 10) return;

			if (island_id > 0) {
				var island_pos = GameLogic.world.IslandPosition(island_id);
				var xx = (int)(px + island_pos.X + GraphicSettings.map_border);
				var yy = (int)(py + island_pos.Y + GraphicSettings.map_border);
				var p = new Point3(xx, yy, radius);
				GameLogic.world.fogofwar_exploration_points.Enqueue(p);
				if (from_event) GameLogic.world.recent_discovery_points.Enqueue(p);
			}
			else {
				var p = new Point3((int)px, (int)py, radius);
				GameLogic.world.fogofwar_exploration_points.Enqueue(p);
				if (from_event) GameLogic.world.recent_discovery_points.Enqueue(p);
			}
		}
		/// <summary>
		/// Pins of a real event are removed by its id. Without an event: a negative island_id
		/// removes pins with event id -1 or -999 at the exact position. Position (0,0) removes
		/// every pin with those ids on the map. Any other position removes every pin there,
		/// whatever its id.
		/// </summary>
		internal void remove_pins_from(int island_id, int map_id, Game_Character character, int dX, int dY) {
			var eve = character as Game_Event;
			var removed = 0;
			if (eve == null) {
				if (island_id < 0) {
					removed = this.mapPins.RemoveAll(x => x.island_id == island_id && x.map_id == map_id && (x.event_id == -1 || x.event_id == -999) && x.X==dX && x.Y==dY);
				} else {
					if (dX == 0 && dY == 0) { // remove everything inside the map
						removed = this.mapPins.RemoveAll(x => x.island_id == island_id && x.map_id == map_id && (x.event_id == -1 || x.event_id == -999));
					} else {
						removed = this.mapPins.RemoveAll(x => x.island_id == island_id && x.map_id == map_id && x.X == dX && x.Y == dY);
					}
				}
			}
			else {
				removed = this.mapPins.RemoveAll(x => x.island_id == island_id && x.map_id == map_id && x.event_id == eve.id);
			}
		}
		/// <summary>
		/// Pins without an event get -999 and the given position. Event pins are offset from the
		/// event position and halved off map 10. Example: e.x 41 and dX 1 give 42, which becomes
		/// 21. List.Sort is not stable, so pins with equal priority may change order.
		/// </summary>
		internal void add_pin_from(int icon_id, int island_id, int map_id, Game_Character game_Character, int dX, int dY, int priority, int string_index=-1) {
			var e = game_Character as Game_Event;
			if (e==null) {
				this.mapPins.Add(new MapPin(icon_id, island_id, map_id, -999, dX, dY, priority, string_index));
			} else {
			    dX = (int)(e.x + dX);
			    dY = (int)(e.y + dY);
			    if (e.map_id != 10) {
				    dX = dX / 2;
				    dY = dY / 2;
			    }
			    this.mapPins.Add(new MapPin(icon_id, island_id, map_id, e.id, dX, dY, priority, string_index));
			}
			this.mapPins.Sort((a, b) => a.priority.CompareTo(b.priority));
		}
		/// <summary>
		/// Halves coordinates off map 10, as add_pin_from does. Example: x 75 becomes 37 with
		/// integer division.
		/// </summary>
		void add_pin_from_outside_island(int icon_id, int island_id, int map_id, int event_id, int x, int y, int priority, int string_index=-1) {
			if (map_id != 10) {
				x = x / 2;
				y = y / 2;
			}
			this.mapPins.Add(new MapPin(icon_id, island_id, map_id, event_id, x, y, priority, string_index));
			this.mapPins.Sort((a, b) => a.priority.CompareTo(b.priority));
		}
		/// <summary>
		/// Removes every wall with exactly this rectangle and flag, including duplicates.
		/// </summary>
		internal void remove_invisiblewall(Rectangle rect, bool keep_outside) {
			invisibleWalls.RemoveAll(x => x.rect == rect && x.keep_outside == keep_outside);
		}

		internal void add_invisiblewall(Rectangle rect, bool keep_outside) {
			var ws = new InvisibleWall(rect, keep_outside);
			invisibleWalls.Add(ws);
		}
		/// <summary>
		/// Converts the island-local point to world coordinates and returns the first wall that
		/// blocks it, or null.
		/// </summary>
		internal InvisibleWall check_invisiblewalls(float x, float y) {
			if (invisibleWalls.Count==0) return null;

			var x_ = x + GameLogic.island.bounds.X + GraphicSettings.map_border;
            var y_ = y + GameLogic.island.bounds.Y + GraphicSettings.map_border;

			foreach (var we in invisibleWalls) {
				if (we.keep_outside) {
					if (!we.rect.Contains(x_, y_)) continue;
				}
				else {
					if (we.rect.Contains(x_, y_)) continue;
				}
				return we;
			}
			return null;
		}

		/// <summary>
		/// Vector2 wrapper that writes the converted position back into next_pos.
		/// </summary>
		public void change_reference_system(int current_island_id,  Vector2 pos, int next_island, ref Vector2 next_pos) {
			change_reference_system(current_island_id, pos.X, pos.Y, next_island, out var xx, out var yy);
			next_pos.X = xx;
			next_pos.Y = yy;
		}

		/// <summary>
		/// First converts the point to wrapped world coordinates, then subtracts the next island's
		/// origin and border. In randomicity mode islands_data bounds are used instead of database
		/// bounds. Example: width 1000, island X 300, border 8, x 10 gives 318; next island X 200
		/// gives 110. From island 0, x -20 becomes 980. A zero width breaks into the debugger
		/// because the float modulo would give NaN.
		/// </summary>
		public void change_reference_system(int current_island_id, float x, float y, int next_island, out float xx, out  float yy) {
			float x_;
			float y_;
			var world_width = DataBase.world.width;
			var world_height = DataBase.world.height;

			if (world_width == 0) MyDebug.Break();

			if (current_island_id == 0) {
				x_ = (x + world_width) % world_width;
				y_ = (y + world_height) % world_height;
			}


			else {
                if (GameLogic.IsRandomicityMode) {
                    var r1 = islands_data[current_island_id].bounds;
					x_ = (float)((x + GraphicSettings.map_border + r1.X + world_width) % world_width);
					y_ = (float)((y + GraphicSettings.map_border + r1.Y + world_height) % world_height);
                }
				else {
					var r_1 = DataBase.world.islands[current_island_id].bounds;
					x_ = (float)((x + GraphicSettings.map_border + r_1.X + world_width) % world_width);
					y_ = (float)((y + GraphicSettings.map_border + r_1.Y + world_height) % world_height);
				}

			}
				
			// A next island of 0 or less means the result stays in world coordinates.
			if (next_island <= 0) {
				xx= x_;
				yy=y_;
			}else {
			    if (GameLogic.IsRandomicityMode) {
					var r2 = islands_data[next_island].bounds;
				    xx= (float)(x_ - r2.X - GraphicSettings.map_border);
					yy = (float)(y_ - r2.Y - GraphicSettings.map_border);
			    }
			    else {
					var r_2 = DataBase.world.islands[next_island].bounds;
				    xx= (float)(x_ - r_2.X - GraphicSettings.map_border);
					yy = (float)(y_ - r_2.Y - GraphicSettings.map_border);
			    }
			}

		}


		


		/// <summary>
		/// Recomputes the fog origin and grid size from the new bounds. The matrix is replaced only
		/// when it must grow, and existing chunks keep their indices. Walls without keep_outside
		/// are reset to a rectangle inset from the world bounds by the map border.
		/// </summary>
		internal void fix_after_world_resize() {
			fogofwar_min_p = new Point(DataBase.world.min_x, DataBase.world.min_y);
			int width_ = DataBase.world.max_x - DataBase.world.min_x;
			int height_ = DataBase.world.max_y - DataBase.world.min_y;
			int sX = (int)Math.Ceiling(width_ / (float)fow_chunk_size_in_tiles);
			int sY = (int)Math.Ceiling(height_ / (float)fow_chunk_size_in_tiles);
			if (sX > fogofwar.size_x || sY > fogofwar.size_y) {
				var tmp = fogofwar;
				fogofwar = new SparseMatrix2Val<FogOfWarElement>(sX, sY);
				foreach (var idx in tmp.with_indices) {
					fogofwar[idx.x, idx.y] = idx.value;
				}
			}

			if (invisibleWalls.Count > 0) {
				foreach (var wall in invisibleWalls) {
					if (!wall.keep_outside) {
						wall.rect = new Rectangle(DataBase.world.min_x+GraphicSettings.map_border, DataBase.world.min_y + GraphicSettings.map_border, DataBase.world.width - GraphicSettings.map_border * 4, DataBase.world.height - GraphicSettings.map_border * 3);
					}
				}
			}
		}
    }

}
