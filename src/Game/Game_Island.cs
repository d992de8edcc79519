/*
 * Holds the live state of the island the player is on: variables, switches, per-map data, bounds,
 * display name and a custom cartography texture, plus door links and bookmarks kept on the Island
 * definition. setup loads the island's Game_Island_Data from GameLogic.world.islands_data,
 * creating it on first visit, and rebuilds door transfers from player-added events. store writes
 * the state back into a new record in that dictionary. Door destinations come from the transfer
 * command in an event's template, found through nested common events if needed, and from whether
 * the target spot on the external map (map 10) counts as inside. Game_Island_Data is the save
 * record, whose trailing fields depend on GameData_World.version_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Rpg;
using System.IO;
using PELRILOR.Drawing;
using PELRILOR.Base;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR;
using PELRILOR.Game;


namespace PELRILOR.Game
{
    public class Game_Island : IBinarizable
    {

		/// <summary>
		/// Only refresh_external_map reads this flag: when set, it disposes external_map and
		/// rebuilds it. is_internal builds the map only when it is null and does not look at this
		/// flag.
		/// </summary>
		public bool external_map_dirty = false;
        /// <summary>
        /// Map 10 built from the island definition, with saved tile changes and player-added events
        /// laid over it by setup_external_map; setup resets it to null.
        /// </summary>
        public Map external_map = null;

        /// <summary>
        /// When null or empty, display_name falls back to island.localized_name; loaded from and
        /// stored to Game_Island_Data.custom_name.
        /// </summary>
        private string _override_displayname = null;
		public Game_Variables variables;        
        public Game_Switches switches;
		public Texture2D custom_cartography_texture;
		/// <summary>
		/// PNG bytes for the cartography texture; store encodes the texture into it only while it
		/// is still null.
		/// </summary>
		private byte[] custom_cartography_data;

        public Island island;

        /* actual game data */
        public SDictionary<int, Game_Map_Data> maps_data;

        public int island_id = 0;
        [NonSerialized]
        public bool major_feature_changed = false;
        /// <summary>
        /// Taken from the stored record in randomicity mode and from the island definition
        /// otherwise.
        /// </summary>
        public Rectangle bounds;
        private bool custom_cartography_texture_updated;

        public int icon_id
        {
            get
            {
                // Variable 19 is an offset added to the UnknownIsland icon index; with a base
                // index of 120 and variable 19 set to 3, the icon is 123.
                return variables[19] + DataBase.system.terms.vocab["UnknownIsland"].icon_index;
            }
        }

		public string name_with_icon_as_shown_to_player
        {
            get
            {
                // Switch 18 is checked first, so with both 17 and 18 on the name is followed by
                // the UnknownIsland icon; with neither on, the UnknownIsland vocab entry is
                // formatted where the name would be.
                if (switches[18])
                {
                    return string.Format("\\I[{0}] {1} \\I[{2}]", icon_id, display_name, DataBase.system.terms.vocab["UnknownIsland"].icon_index);
                }
                else if (switches[17])
                {
                    return string.Format("\\I[{0}] {1}", icon_id, display_name);                    
                }
                else
                {
                    return string.Format("\\I[{0}] {1}", icon_id, DataBase.system.terms.vocab["UnknownIsland"]);
                } 
            }
        }

        public string display_name
        {
            get 
            {
                if (string.IsNullOrEmpty(_override_displayname)) {
                    return island.localized_name;
                } else {
                    return _override_displayname;
                }
            }
			set 
			{
				_override_displayname = value;
			}
        }

		internal int reference_temperature
        {
            get
            {
                // Temperature, moisture and wind are variables 10, 11 and 12;
                // initialize_island_variables seeds 10 and 11, and setup watches 12.
                return variables[10];
            }
			set 
			{
				variables[10] = value;
			}
        }

		internal int reference_moisture
		{
			get
			{
				return variables[11];
			}
			set
			{
				variables[11] = value;
			}
		}

		public int reference_wind_force
		{
			get
			{
				return variables[12];
			}
			set
			{
				variables[12] = value;
			}
		}

		/// <summary>
		/// Starts true and is set again whenever variable 12 changes through the subscription made
		/// in setup; nothing here clears it.
		/// </summary>
		public bool wind_changed = true;

		private void wind_variable_changed()
		{
			wind_changed = true;
		}

        /// <summary>
        /// Gives empty containers so the variable-backed properties work before setup or
        /// binary_read replace them.
        /// </summary>
        public Game_Island()
        {
            variables = new Game_Variables();
            switches = new Game_Switches();
        }       
       
		/// <summary>
		/// Reads island_id, variables, switches, then a presence flag; the map dictionary follows
		/// as a key array and a value array only when the flag is true. island itself is not
		/// restored here.
		/// </summary>
		public void binary_read(BinaryReader br)
		{
            island_id = br.ReadInt32();

			// The old instance is disposed before it is replaced.
			if (variables != null)
			{
				variables.dispose();
			}

			variables = br.Read<Game_Variables>();
			if (variables == null)
			{
				variables = new Game_Variables();
			}

			switches = br.Read<Game_Switches>();
			if (switches == null)
			{
				switches = new Game_Switches();
			}

			bool any_maps_data = br.ReadBoolean();
			// When the flag is false, maps_data keeps whatever it held before.
			if (any_maps_data)
			{
				int[] keys = br.ReadArrayOf<int>(true);
				Game_Map_Data[] vals = br.ReadArrayOfBin<Game_Map_Data>();
				maps_data = new SDictionary<int, Game_Map_Data>(keys, vals);
			}
        }

		public void binary_write(BinaryWriter bw)
		{
            bw.Write(island_id);

			bw.Write<Game_Variables>(variables);

			bw.Write<Game_Switches>(switches);

			bw.Write<SDictionary<int, Game_Map_Data>>(maps_data);
		}



		public void setup(int id)
		{
			// The before-hook runs and external_map is cleared even when the same island is
			// already set; in that case the method returns without reloading state and without the
			// after-hook.
			GameLogic.world.on_before_island_setup();
			external_map = null;
			Island island = DataBase.optimized_get_island(id);
			if (this.island != null && this.island == island)
			{
				return;
			}
			this.island = island;
			island_id = island.id;

			Game_Island_Data idata = null;



			// On first visit a record is created and registered, so later setups and store reuse
			// this same world entry.
			if (!GameLogic.world.islands_data.TryGetValue(island_id, out idata))
			{
				idata = Game_Island.initialize_island_data(island); // this function consider randomicity mode;

				GameLogic.world.islands_data[island_id] = idata;
			}
			maps_data = idata.game_map_data;
			// The outgoing containers are disposed before new ones are built from the record's
			// variables and switches.
			if (variables != null)
			{
				variables.dispose();
			}
			if (switches != null)
			{
				switches.dispose();
			}
			variables = new Game_Variables(idata.variables);
			variables.type = 1;
			switches = new Game_Switches(idata.switches);
			switches.type = 1;

			if (GameLogic.IsRandomicityMode)
			{
				bounds = idata.bounds;
			}
			else {
				bounds = island.bounds;
			}
			custom_cartography_texture = idata.custom_cartography_texture;
			custom_cartography_data = idata.custom_cartography_data;
			_override_displayname = idata.custom_name;

			#region renew doors cache

			// Registers a transfer for every player-added event whose template carries a door or
			// stairs tag; add_door skips events already linked, so repeated setups do not add
			// duplicates.
			foreach (var kvp in maps_data)
			{
				int _map_id = kvp.Key;
				Game_Map_Data mdata = kvp.Value;


				foreach (EventImplementation imp in mdata.player_added_events)
				{
					EventTemplate tem = DataBase.event_templates[imp.template_id];
					if (tem.get_tags(DataBase.system.door_tag_id, DataBase.system.stairs_down_tag_id, DataBase.system.stairs_up_tag_id))
					{
						add_door(island_id, _map_id, tem.name, imp);
					}
				}
			}

			#endregion

			// Subscribed only after the new variables object is assigned, so the callback sits on
			// the instance that is used.
			variables.Subscribe_Action(12, wind_variable_changed);
			GameLogic.world.on_after_island_setup();
		}

		/// <summary>
		/// Variables and switches are seeded only when the island has customizations. In
		/// randomicity mode X and Y are set to int.MinValue, the same values a new Game_Island_Data
		/// starts with, while the size is kept from the definition.
		/// </summary>
		public static Game_Island_Data initialize_island_data(PELRILOR.Rpg.Island island)
		{
			Game_Island_Data idata = new Game_Island_Data();
			idata.init();
			if (island.customizations != null) {
				initialize_island_variables(island, idata.variables);
				initialize_island_switches(island, idata.switches);
			}
			idata.bounds = island.bounds;
			if (GameLogic.IsRandomicityMode)
			{
				idata.bounds.X = int.MinValue;
				idata.bounds.Y = int.MinValue;
			}
			return idata;
		}

		public static void initialize_island_variables(Island island, Game_Variables variables)
		{
			variables.type = 1;
			// Temperature comes first from an IslandVariable customization for id 10, then from an
			// IslandTemperature customization, then 20. With IslandTemperature(15) and
			// IslandVariable(10, 30) present in either order, the result is 30. For 10 and 11 the
			// first match wins.
			int? initial_temperature = island.customizations.FirstOrDefault(x => x.type == Customization.Type.IslandVariable && x.get_parameter(0) == 10)?.get_parameter(1);
			if (!initial_temperature.HasValue)
			{
				initial_temperature = island.customizations.FirstOrDefault(x => x.type == Customization.Type.IslandTemperature)?.get_parameter(0);
			}
			if (!initial_temperature.HasValue)
			{
				initial_temperature = 20;
			}
			variables[10] = initial_temperature.Value;

			int? initial_moisture = island.customizations.FirstOrDefault(x => x.type == Customization.Type.IslandVariable && x.get_parameter(0) == 11)?.get_parameter(1);
			if (!initial_moisture.HasValue)
			{
				initial_moisture = island.customizations.FirstOrDefault(x => x.type == Customization.Type.IslandMoisture)?.get_parameter(0);
			}
			if (!initial_moisture.HasValue)
			{
				initial_moisture = 50;
			}
			variables[11] = initial_moisture.Value;

			// Other IslandVariable entries are applied in list order, so a later entry for the
			// same id overwrites an earlier one. Ids 10 and 11 are skipped because they were set
			// above.
			foreach (Customization c in island.customizations)
			{
				switch (c.type)
				{
					case Customization.Type.IslandVariable:
						int var_id = c.get_parameter(0);
						if (var_id != 10 && var_id != 11)
						{
							variables[c.get_parameter(0)] = c.get_parameter(1);
						}
						break;
				}
			}
		}

		public static void initialize_island_switches(Island island, Game_Switches switches)
		{
			foreach (Customization c in island.customizations)
			{
				switch (c.type)
				{
					case Customization.Type.IslandSwitch:
						// A parameter above 0 turns the switch on, while 0 or a negative value
						// turns it off; later entries overwrite earlier ones for the same switch.
						switches[c.get_parameter(0)] = c.get_parameter(1) > 0;
						break;
				}
			}
		}

		public Map setup_map(int map_id) 
		{
			// Returns null before any island has been set up.
			if (island == null)
            {
                return null;
            }

			return island.setup_map(map_id, false);
		}

		internal Map setup_map_for_edit(int map_id)
		{
			Map ret = island.setup_map(map_id, false);

			// The map is set to quick tile access, which sets it apart from setup_map.
			ret.tiles.quick_access = true;

			return ret;
		}

		internal void store(bool quick)
		{
			// A new record is built on each call. maps_data goes in as the same dictionary object,
			// while variables and switches are built through their constructors and marked type 1.
			Game_Island_Data idata = new Game_Island_Data();

			idata.bounds = bounds;
			idata.game_map_data = maps_data;
			idata.variables = new Game_Variables(variables);
			idata.variables.type = 1;
			idata.switches = new Game_Switches(switches);
			idata.switches.type = 1;
			idata.custom_name = _override_displayname;
			idata.custom_cartography_texture = custom_cartography_texture;
			try
			{


				// PNG bytes are produced only when none are cached and the texture is a live
				// RenderTarget2D whose content is not lost. Any exception during encoding is
				// swallowed, leaving the cached bytes as they were. Once set, the bytes are reused
				// on later stores.
				if (custom_cartography_data == null && custom_cartography_texture != null && !custom_cartography_texture.IsDisposed)
				{
					if (custom_cartography_texture is RenderTarget2D && (custom_cartography_texture as RenderTarget2D).IsContentLost == false)
					{
						custom_cartography_data = custom_cartography_texture.SavePngToMemory(false);

					}
				}
			}
			catch
			{
			}
			idata.custom_cartography_data = custom_cartography_data;

			// Replaces the world's entry for this island.
			GameLogic.world.islands_data[island_id] = idata;
		}

        internal void add_door(int island_id, int _map_id ,string name, EventImplementation eve)
		{
			// An event already linked as master or slave on this map is left alone.
			if (island.all_doors.Any(xx => (xx.Master.map_id == _map_id && xx.Master.event_id ==eve.id) || (xx.Slave.map_id == _map_id && xx.Slave.event_id == eve.id))) {
				return;
			}
			TransferInfo transfer = new TransferInfo();

			DoorInfo src = new DoorInfo()
			{
				event_id = eve.id,
				template_id = eve.template_id,
				variant_id = eve.variant_id,
				map_id = _map_id,
				XY = new Vector2(eve.x, eve.y),
				Z = eve.z,
			};
			transfer.Master = src;
			transfer.MasterImplementation = eve;
			// The slave end is computed from the event's template; it is null when the template
			// carries no door or stairs tag.
			transfer.Slave = get_destination(transfer.Master, transfer.MasterImplementation);
			island.all_doors.Add(transfer);
		}

		/// <summary>
		/// Return command asking for a player transfer in the pages of a template, also searching in the event's called common events.
		/// </summary>
		/// <param name="template_id"></param>
		static private EventCommand get_transfer_command_from_template(int template_id)
		{
			// Commands are checked in page and list order, depth-first: a CallCommonEvent is
			// searched through completely before later commands, and the first TransferPlayer
			// found is returned.
			foreach (EventCommand ec in DataBase.event_templates[template_id].pages.SelectMany(xx => xx.list).Where(ec => ec.code == EventCommand.Code.TransferPlayer || ec.code == EventCommand.Code.CallCommonEvent))
			{
				if (ec.code == EventCommand.Code.TransferPlayer)
				{
					return ec;
				}
				EventCommand cec = get_transfer_command_from_commonevent(ec.ints[0]);
				if (cec != null) 
				{
					return cec;
				}
			}
			return null;
		}

		/// <summary>
		/// Return command asking for a player transfer in a common event, also searching in the common events it calls.
		/// </summary>
		/// <param name="commonevent_id"></param>
		static private EventCommand get_transfer_command_from_commonevent(int commonevent_id)
		{
			// ints[0] of a CallCommonEvent is taken as the called common event id, searched the
			// same depth-first way.
			foreach (EventCommand ec in DataBase.common_events[commonevent_id].list.Where(ec => ec.code == EventCommand.Code.TransferPlayer || ec.code == EventCommand.Code.CallCommonEvent))
			{
				if (ec.code == EventCommand.Code.TransferPlayer)
				{
					return ec;
				}
				EventCommand cec = get_transfer_command_from_commonevent(ec.ints[0]);
				if (cec != null)
				{
					return cec;
				}

			}
			return null;
		}

		public void remove_door(int map_id, int event_id)
		{
			// Only matches the master end; a door whose slave is this event stays.
			island.all_doors.RemoveAll(d => d.Master.map_id == map_id && d.Master.event_id == event_id);
		}

		public List<Bookmark> bookmarks
		{
			get
			{
				// Returns the list owned by the Island definition, so the methods below change it
				// in place.
				return island.bookmarks;
			}
		}

        public void add_bookmark(int island_id, int map_id, string name, int event_id, int x, int y, int z)
        {
            int pos = 0;
            // The list is kept sorted by island_id, then event_id. The scan stops at the first
            // entry not below the new key. With [(1,5),(2,3)], adding (1,7) stops at index 1 and
            // inserts there.
            while(bookmarks.Count > pos && (bookmarks[pos].island_id < island_id || (bookmarks[pos].island_id == island_id && bookmarks[pos].event_id < event_id))){
                pos++;
            }
            // An existing entry with the same island and event id is kept, and bookmarks_changed
            // is not set. map_id is not part of the key.
            if (bookmarks.Count > pos && bookmarks[pos].island_id == island_id && bookmarks[pos].event_id == event_id)
            {
                return;
            }

            Bookmark bm = new Bookmark(island_id, map_id, name, event_id, x, y, z);
            if (bookmarks.Count == pos)
            {
                bookmarks.Add(bm);
            }
            else
            {
                bookmarks.Insert(pos, bm);
            }      
            
            DataBase.world.bookmarks_changed = true;
        }

        public void remove_bookmarks(int island_id, int map_id)
        {
            // Bookmarks with event_id 0 on that map survive.
            bookmarks.RemoveAll(bookmark=>bookmark.island_id == island_id &&bookmark.map_id == map_id && bookmark.event_id!=0);
            DataBase.world.bookmarks_changed = true;
        }

        public void remove_bookmark(int island_id, int map_id, int event_id)
        {
            bookmarks.RemoveAll(bookmark => bookmark.island_id == island_id && bookmark.map_id == map_id && bookmark.event_id == event_id);
            DataBase.world.bookmarks_changed = true;
        }

        internal void after_entering_gameplay(int player_index, bool immediate = false)
        {
            if (island.customizations != null)
            {
                // Every Island_CE_AfterEnter entry reserves its common event for this player, in
                // list order, before the water color is applied.
                foreach (Customization c in island.customizations)
                {
                    switch (c.type)
                    {
                        case Customization.Type.Island_CE_AfterEnter:
                            GameLogic.temp.reserve_common_event(player_index, c.data[0]);
                            break;
                    }
                }
            }

			apply_graphic_configurations(immediate);
        }

		public void apply_graphic_configurations(bool immediate)
		{
			Microsoft.Xna.Framework.Color water_color = WaterSettings.water_default_xcolor;
			if (island.customizations != null)
			{
				// The last IslandWaterColor entry wins, with RGBA taken from data[0] to data[3].
				// Without one, the default water color is used.
				foreach (Customization c in island.customizations)
				{
					switch (c.type)
					{
						case Customization.Type.IslandWaterColor:
							water_color = new Microsoft.Xna.Framework.Color(c.data[0], c.data[1], c.data[2], c.data[3]);
							break;
					}
				}
			}
			WaterSettings.change_watercolor(water_color, immediate);
		}

        internal void before_exiting(int player_index)
        {
            // The default water color is restored without the immediate flag before the exit
            // common events are queued.
            WaterSettings.change_watercolor(WaterSettings.water_default_xcolor, false);
            if (island.customizations != null)
            {
                foreach (Customization c in island.customizations)
                {
                    switch (c.type)
                    {
                        case Customization.Type.Island_CE_BeforeExit:
                            GameLogic.temp.reserve_common_event(player_index, c.data[0]);
                            break;
                    }
                }
            }            
        }


		/// <summary>
        /// Checks if a location is inside of an Island.
        /// Gameplay only;
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public bool is_internal(int x, int y, int z)
        {
            // A spot is inside only when every level in the z band has a tile of 48 or more at (x,
            // y). The eight neighbours over all levels must also hold at least (levels − 1) × 3
            // such tiles. With 3 levels that is 6 of 24 checks; with 1 level the neighbour test
            // never rejects.
            int level = Island.ext_z_to_level(z);
            if (external_map == null)
            {
                this.setup_external_map();
            }

            // z_bounds[0] is the first level index and z_bounds[1] is one past the last, as the
            // loops show.
            int[] z_bounds = Island.extz_to_zbounds(z);
            int levels = z_bounds[1] - z_bounds[0];

            for (int zz = 0; zz < levels; zz++)
            {
                if (external_map.tiles[x, y, z_bounds[0] + zz] < 48)
                {
                    return false;
                }
            }

            int min_tiles = (levels - 1) * 3;
            int tile_count = 0;

            for (int zz = 0; zz < levels; zz++)
            {
                //count tiles around 
                if (external_map.tiles[x + 1, y + 1, z_bounds[0] + zz] >= 48)
                {
                    tile_count++;
                }
                if (external_map.tiles[x + 1, y, z_bounds[0] + zz] >= 48)
                {
                    tile_count++;
                }
                if (external_map.tiles[x + 1, y - 1, z_bounds[0] + zz] >= 48)
                {
                    tile_count++;
                }
                if (external_map.tiles[x, y - 1, z_bounds[0] + zz] >= 48)
                {
                    tile_count++;
                }
                if (external_map.tiles[x - 1, y - 1, z_bounds[0] + zz] >= 48)
                {
                    tile_count++;
                }
                if (external_map.tiles[x - 1, y, z_bounds[0] + zz] >= 48)
                {
                    tile_count++;
                }
                if (external_map.tiles[x - 1, y + 1, z_bounds[0] + zz] >= 48)
                {
                    tile_count++;
                }
                if (external_map.tiles[x, y + 1, z_bounds[0] + zz] >= 48)
                {
                    tile_count++;
                }

            }

            if (tile_count < min_tiles)
            {
                return false;
            }

            return true;
        }

       

		internal void destore(bool quick)
		{           
		}

        private void setup_external_map()
        {
            // Map 10 is rebuilt from the definition. Saved tile changes below 48 are written as 0.
            external_map = island.setup_map(10, true);
            Game_Map_Data data_game = null;
            if (maps_data.TryGetValue(10, out data_game))
            {
                if (data_game.changed_tiles != null)
                {
                    foreach (var item in data_game.changed_tiles.with_indices)
                    {
                        if (item.value >= 48)
						{
							external_map.tiles[item.x, item.y, item.z] = item.value;
						} else {
							external_map.tiles[item.x, item.y, item.z] = 0;
						}
                    }
                }

                if (data_game.player_added_events != null)
                {
                    foreach (var item in data_game.player_added_events)
                    {
                        // Player events are keyed by the absolute value of their id, so a negative
                        // id lands under its positive key. Ids already present on the map are not
                        // replaced.
                        if (!external_map.events.ContainsKey(Math.Abs(item.id)))
                        {
							if (item.id < 0)
							{
								external_map.events.Add(-item.id, item);
							} else {
								external_map.events.Add(item.id, item);
							}
                        }
                    }
                }
            }
        }

		public DoorInfo get_destination(DoorInfo source, EventImplementation imp)
		{
			// Returns null unless the source template carries a door or stairs tag.
			DoorInfo target = new DoorInfo();
			{
				EventTemplate ev_tem = DataBase.event_templates[imp.template_id];
				EventCommand transfer_command = Game_Island.get_transfer_command_from_template(imp.template_id);
				int look_direction = 0;
				if (transfer_command != null)
				{
					// Transfer parameters: 0 is the destination template, 1 the facing direction
					// and 3, when present, the variant. Without a transfer command, template 448
					// is used and the direction stays 0.
					look_direction = (int)transfer_command.parameters[1];
					target.template_id = (int)transfer_command.parameters[0];
					if (transfer_command.parameters.Length > 3)
					{
						target.variant_id = (int)transfer_command.parameters[3];
					}
					else {
						target.variant_id = 0;
					}
				}
				else {
					target.template_id = 448;
				}
				// A negative variant means the source event's own variant.
				if (target.variant_id < 0) {
					target.variant_id = imp.variant_id;
				}
				int forward_x = 0;
				int forward_y = 0;
				int unit_z = 0;
				// Directions 2, 4, 6 and 8 step down, left, right and up; any other value,
				// including 0, steps up.
				switch (look_direction)
				{
					case 2:
						forward_y = 1;
						break;
					case 4:
						forward_x = -1;
						break;
					case 6:
						forward_x = 1;
						break;
					default:
					case 8:
						forward_y = -1;
						break;
				}

				int treat_wall_event = 0;
				if (ev_tem.get_tags(DataBase.system.door_tag_id, DataBase.system.stairs_up_tag_id, DataBase.system.stairs_down_tag_id))
				{
					// Stairs drop the horizontal step and move one level up or down. A door
					// without tag 30 is probed one row above its own position.
					if (ev_tem.get_tag(DataBase.system.stairs_up_tag_id))
					{
						forward_x = 0;
						forward_y = 0;
						unit_z = +1;
					}
					else if (ev_tem.get_tag(DataBase.system.stairs_down_tag_id))
					{
						forward_x = 0;
						forward_y = 0;
						unit_z = -1;
					}
					else if (ev_tem.get_tag(DataBase.system.door_tag_id) && !ev_tem.get_tag(30)) //attached to the wall where in front of
					{
						treat_wall_event = -1;
					}

					// From the exterior, the level shift is 3 z per level. If the spot is inside,
					// it is converted to interior coordinates and Y moves two rows in the facing
					// direction, except when facing up, where Y is unchanged. Interior (5,7,0)
					// facing down gives Y 9. Otherwise the target is one step ahead on the
					// exterior at the same z.
					if (source.map_id == 10)
					{
                        if (is_internal(imp.x, imp.y + treat_wall_event, imp.z + (unit_z * 3)))
						{						
							target.map_id = Island.z_to_map_id(imp.z + (unit_z * 3));
							float[] xyz = Island.exterior_to_interior(imp.x, imp.y + treat_wall_event, imp.z + (unit_z * 3));
							target.XY.X = xyz[0] + forward_x;
							if (forward_y < 0)
							{
								target.XY.Y = xyz[1];
							}
							else {
								target.XY.Y = xyz[1] + (forward_y * 2);
							}
							target.Z = (int)xyz[2];
						} else {
							target.map_id = 10;
							target.XY.X = imp.x + forward_x;
							target.XY.Y = imp.y + forward_y;
							target.Z = imp.z;
						}
					}
					else {
						// From an interior map, the event position is converted to exterior
						// coordinates. Stairs with tag 30 round Y up.
						float[] nn = Island.interior_to_exterior(source.map_id, imp.x, imp.y, imp.z);

                        //shift position
                        if (ev_tem.get_tag(DataBase.system.stairs_up_tag_id))
                        {
                            if (ev_tem.get_tag(30))
                            {
                                nn[1] = (float)Math.Ceiling(nn[1]);
                            }
                        }
                        else if (ev_tem.get_tag(DataBase.system.stairs_down_tag_id))
                        {
                            if (ev_tem.get_tag(30))
                            {
                                nn[1] = (float)Math.Ceiling(nn[1]);
                            }
                        }

                        // When the spot ahead is not inside, the target is the exterior. Otherwise
                        // it is the interior map one level up or down, keeping the event's
                        // interior x and y plus the step, at z 0.
                        if (!is_internal((int)nn[0] + forward_x, (int)nn[1] + forward_y, (int)nn[2] + (unit_z * 3)))
						{
							target.map_id = 10;
							target.XY.X = nn[0] + forward_x;
							target.XY.Y = nn[1] + forward_y;
							target.Z = (int)nn[2] + (unit_z * 3);
						} else {
							target.map_id = Island.level_to_map_id(Island.map_id_to_level(source.map_id) + unit_z);
							target.XY.X = imp.x + forward_x;
							target.XY.Y = imp.y + forward_y;
							target.Z = 0;
						}
					}

					// The destination level is enabled before the target is returned.
					island.enable_level(target.map_id);

					return target;
				}
			}
			return null;
		}

		public TransferInfo[] doors_to_map(int map_id)
        {
			List<TransferInfo> ret = new List<TransferInfo>();
			// The loop walks a ToArray snapshot, so all_doors can have entries removed inside it.
			TransferInfo[] doors = island.all_doors.ToArray();
			

			foreach (var door in doors)
			{
				if (door.Master.map_id != map_id)
				{
					// Doors on the requested map are skipped, as are interior maps more than one
					// id apart, unless either side is the exterior.
					if (map_id != 10 && door.Master.map_id != 10 && Math.Abs(door.Master.map_id - map_id) > 1)
					{
						continue;
					}
					if (door.MasterImplementation == null)
					{
						// A master on the exterior is kept only while the refreshed external map
						// still has that event with the same template; its implementation is
						// filled in from there when missing.
						if (door.Master.map_id == 10)
						{
							refresh_external_map();

							if (external_map.events.ContainsKey(door.Master.event_id)
									&& external_map.events[door.Master.event_id].template_id == door.Master.template_id)
							{
								door.MasterImplementation = external_map.events[door.Master.event_id];
							}
							else {
								continue;
							}
						} else {
							throw new NotImplementedException("Destroy and recreate doors to update masterimplementation definition");
						}
					} else if (door.Master.map_id == 10)
					{
						refresh_external_map();

						if (external_map.events.ContainsKey(door.Master.event_id)
									&& external_map.events[door.Master.event_id].template_id == door.Master.template_id)
						{
						}
						else {
							continue;
						}
					}
					Game_Map_Data mdata = null;
					Game_EventData ev_data = null;
					// The slave is recomputed when the master's map data or event data is missing
					// or the event is not erased; erased master events are passed over.
					if (!maps_data.TryGetValue(door.Master.map_id, out mdata) || !mdata.eventData.TryGetValue(door.Master.event_id, out ev_data) || (ev_data.erased == false))
					{
						if (door.Slave.event_id != 0)
						{
							var newtarget = get_destination(door.Master, door.MasterImplementation);
							// If the new target is on another map, the slave is replaced.
							// Otherwise the existing slave keeps its event id and gets the new
							// position, template and variant.
							if (newtarget == null || newtarget.map_id != door.Slave.map_id)
							{
								door.Slave = newtarget;
							} else {
								var slave = door.Slave;
								slave.XY = newtarget.XY;
								slave.Z = newtarget.Z;
								slave.template_id = newtarget.template_id;
								slave.variant_id = newtarget.variant_id;
							}
						}
						else {
							door.Slave = get_destination(door.Master, door.MasterImplementation);
						}
						// Doors whose destination can no longer be computed are dropped from the
						// island.
						if (door.Slave == null) {
							island.all_doors.Remove(door);
						} else {
							if (door.Slave.map_id == map_id)
							{						
								ret.Add(door);
							}
						}
					}
				}
			}

			return ret.ToArray();
        }

		public void refresh_external_map()
		{
			// A dirty map is disposed and rebuilt; a missing one is built.
			if (external_map_dirty)
            {
                external_map_dirty = false;
                if (external_map != null)
                {
                    external_map.dispose();
                    external_map = null;
                }
            }
            if (external_map == null)
            {
                setup_external_map();
            }
		}

		internal DoorInfo find_destination_door_from_event(int map_id, int event_id)
		{
			// The master side is searched first and the slave end returned; if no match is found,
			// the slave side is searched and the master end returned.
			var tr =island.all_doors.FirstOrDefault(x => x.Master.map_id == map_id && x.Master.event_id == event_id);
			if (tr != null)
			{
				return tr.Slave;
			}
			var tr2 = island.all_doors.FirstOrDefault(x => x.Slave.map_id == map_id && x.Slave.event_id == event_id);
			if (tr2 != null)
			{
				return tr2.Master;
			}
			return null;
		}

		internal void gameplay_reset()
        {
            // Clears gameplay state on every map of this island through the shared map data.
            foreach (var m in maps_data.Values)
			{
				m.Gameplay_Clear();
			}
        }

		public void dispose()
		{
			// Only variables are disposed here.
			if (variables != null)
			{
				variables.dispose();
			}
		}
    }

	/// <summary>
	/// Save record for one island, kept in GameLogic.world.islands_data and filled by
	/// Game_Island.store or initialize_island_data.
	/// </summary>
	public class Game_Island_Data : IBinarizable
	{
		/* here save data about the components of the island,...
		 */
		internal SDictionary<int, Game_Map_Data> game_map_data = null;
		public Game_Switches switches;
		internal Game_Variables variables;
		public string custom_name = null;
		public byte[] custom_cartography_data = null;
		public Texture2D custom_cartography_texture = null;

		/// <summary>
		/// Records read from versions before 202 keep this default: int.MinValue for X and Y and an
		/// empty size.
		/// </summary>
		public Rectangle bounds = new Rectangle(int.MinValue, int.MinValue, 0, 0);

		public Game_Island_Data() { }

		/// <summary>
		/// The parameterless constructor leaves the map data, variables and switches null; init
		/// gives them empty instances.
		/// </summary>
		public void init()
		{
			game_map_data = new SDictionary<int, Game_Map_Data>();
			variables = new Game_Variables();
			switches = new Game_Switches();
		}

		/// <summary>
		/// The order must mirror binary_write. Next comes a presence flag with key and value
		/// arrays, then switches, then variables. The name follows from version 147, bounds from
		/// 202, and length-prefixed cartography PNG bytes from 209. GameData_World.version_id must
		/// hold the file's version while reading.
		/// </summary>
		public void binary_read(BinaryReader br)
		{
			bool has_game_map_data = br.ReadBoolean();
			if (has_game_map_data) {
				game_map_data = new SDictionary<int, Game_Map_Data>(br.ReadArrayOf<int>(true), br.ReadArrayOfBin<Game_Map_Data>());
			}
			switches = br.Read<Game_Switches>();
			variables = br.Read<Game_Variables>();

			if (GameData_World.version_id < 147)
			{
				return;
			}
			custom_name = br.ReadString();

			if (GameData_World.version_id < 202)
			{
				return;
			}
			bounds.X = br.ReadInt32();
			bounds.Y = br.ReadInt32();
			bounds.Width = br.ReadInt32();
			bounds.Height = br.ReadInt32();
			if (GameData_World.version_id < 209)
			{
				return;
			}

			int length = br.ReadInt32();
			// A length of 0 leaves the texture and bytes null. Otherwise the bytes are decoded
			// through Graphics.Device and also kept for later saves.
			if (length > 0)
			{
				byte[] bytes = new byte[length];
				br.Read(bytes, 0, length);

				using (var stream = new MemoryStream(bytes))
				{
					this.custom_cartography_texture = Microsoft.Xna.Framework.Graphics.Texture2D.FromStream(Graphics.Device, stream);
				}

				this.custom_cartography_data = bytes;
			}
		}

		public void binary_write(BinaryWriter bw)
		{
			bw.Write(game_map_data);
			bw.Write<Game_Switches>(this.switches);
			bw.Write<Game_Variables>(this.variables);

			if (GameData_World.version_id < 147)
			{
				return;
			}

			// A null name is written as an empty string, which display_name treats as no override
			// after loading.
			bw.Write(custom_name ?? "");

			if (GameData_World.version_id < 202)
			{
				return;
			}
			bw.Write(bounds.X);
			bw.Write(bounds.Y);
			bw.Write(bounds.Width);
			bw.Write(bounds.Height);
			if (GameData_World.version_id < 209)
			{
				return;
			}

			// Missing or empty bytes are written as a single length of 0, matching the reader's
			// check.
			if (this.custom_cartography_data == null || this.custom_cartography_data.Length == 0)
			{
				bw.Write(0);
				return;
			}
			bw.Write(this.custom_cartography_data.Length);
			bw.Write(this.custom_cartography_data);

		}

	}
}
