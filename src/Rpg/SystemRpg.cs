/*
 * Holds the global game settings record and converts it to and from a versioned binary layout.
 * binary_read and binary_write walk the same field sequence, and version_id decides which blocks
 * are present: some blocks exist only in files below a given version, and early returns stop at
 * the newest block a file contains, so later fields keep their initializers. Several members touch
 * shared static state, such as the window tone, LocString.autogen_index and the graphics settings
 * set by apply. The naming helpers read DataBase.system rather than this instance. Nested types
 * supply shadow keyframes, a reflection-based ToString and legacy vehicle and test battler
 * records.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using PELRILOR.Base;
using System.Reflection;

namespace PELRILOR.Rpg {
    /// <summary>
    /// Implements IBinarizable through binary_read and binary_write, and IListItem through the
    /// fixed list_id and list_name and the stored list_color.
    /// </summary>
    [Serializable]
	public class SystemRpg : IBinarizable,IListItem
    {
        /// <summary>
        /// Set at the start of binary_read, before nested reads such as Read&lt;Vehicle&gt; or
        /// Read&lt;Terms&gt;, so code running during those reads can consult it; it keeps the
        /// version of the last file read.
        /// </summary>
        public static int reading_version_id = 0;
        /// <summary>
        /// Static, so every SystemRpg instance shares one tone: setting window_tone on any
        /// instance, or reading any file, changes it for all of them.
        /// </summary>
        internal static Tone _window_tone = new Tone();
        public Tone window_tone {
            get { return _window_tone; }
            set { _window_tone = value; }
        }
        /// <summary>
        /// Decides the layout in both directions; binary_write uses this instance's value, so a
        /// record is written back in the layout of the version it was loaded with unless this is
        /// changed.
        /// </summary>
        public int version_id = 0;
        public bool japanese = new bool();

        public string game_title = "";
        public int[] party_members = { 1 };
        public string currency_unit = "";
        /// <summary>
        /// The defaults hold null at index 0 and an empty name at index 1; each colors array pairs
        /// with the name array of the same scope by index, since make_sw_name and make_var_name
        /// look both up with the same index.
        /// </summary>
        public string[] game_switches = { null, "" };
        public string[] island_switches = { null, "" };
        public string[] event_switches = { null, "" };
        public int[] game_switches_colors = new int[2];
        public int[] island_switches_colors = new int[2];
        public int[] event_switches_colors = new int[2];
        public string[] game_variables = { null, "" };
        public string[] island_variables = { null, "" };
        public string[] event_variables = { null, "" };
        public int[] game_variables_colors = new int[2];
        public int[] island_variables_colors = new int[2];
        public int[] event_variables_colors = new int[2];
        /// <summary>
        /// Packed 64-bit ids; binary_read splits each one with Crafting.splitId into a list hash
        /// and modifier ids to build the matching CraftedProperties arrays, and the older sections
        /// of binary_write store these packed arrays rather than the decoded ones.
        /// </summary>
        public ulong[] preconfigured_weapons_old = { 0, 1 };
        public ulong[] preconfigured_armors_old = { 0, 1 };
        public ulong[] preconfigured_items_old = { 0, 1 };
        /// <summary>
        /// Decoded records; from version 190 on they are also stored in full and read back
        /// directly, replacing whatever was decoded from the packed arrays.
        /// </summary>
        public CraftedProperties[] preconfigured_weapons = { new CraftedProperties() };
        public CraftedProperties[] preconfigured_armors = { new CraftedProperties() };
        public CraftedProperties[] preconfigured_items = { new CraftedProperties() };
        public CommonMoveRoute[] common_routes = { new CommonMoveRoute() };

        [Obsolete]
        public Vehicle boat = new Vehicle();
        [Obsolete]
        public Vehicle ship = new Vehicle();
        [Obsolete]
        public Vehicle airship = new Vehicle();

        public string title1_name = "";
        public string title2_name = "";

        public bool opt_draw_title = true;
        public bool opt_use_midi = new bool();
        public bool opt_transparent = new bool();
        public bool opt_followers = true;
        public bool opt_slip_death = new bool();
        public bool opt_floor_death = new bool();
        public bool opt_extra_exp = new bool();

        public BGM title_bgm = new BGM();
        public BGM battle_bgm = new BGM();
        public BGM fishing_bgm = new BGM("Fishing", 80, 100);
        public ME battle_end_me = new ME();
        public ME gameover_me = new ME();
        public ME recipe_me = new ME();

        public SE[] sounds = new SE[25];

        public int start_bookmark_id = 1;
        public int start_map_id = 1;
        public int start_island_id = 1;
        public bool touched { get; set; }
        public Terms terms = new Terms();
        public int tile_depth = 24;
        public int water_z = 3;
        public int event_tag_placeable = 27;
        public int island_border_tiles = 16;

        /// <summary>
        /// Positions in terms.event_tiles_tags, recomputed by on_after_terms_loaded; each becomes
        /// -1 when its tag key is not found.
        /// </summary>
        public int bookmark_tag_id = 0;
        public int door_tag_id = 1;
        public int stairs_up_tag_id = 2;
        public int stairs_down_tag_id = 3;

        public int level_up_points = 1;
        public int levelup_animation_id = 37;

        public Voice[] voices = new Voice[0];
        public CraftingCategory[] crafting_categories = new CraftingCategory[0];
        public string game_font_name_chinese = "Chinese";
        public string game_font_name_international = "Cheboyga";
        public string editor_font_name = "Gabenay";

        /// <summary>
        /// Read only when version_id is at least 132, and abyss_color only from 133, matching the
        /// attribute values; older files leave the initializers.
        /// </summary>
        [BinarizedFrom(132)]
        public int stamina_second_duration = 20;
        [BinarizedFrom(133)]
        public Color abyss_color = new Color();
        /// <summary>
        /// Start null and are assigned only by binary_read for files below version 145, by
        /// restore_varswitch_names or by the colored_lists setter; save_varswitch_names needs them
        /// non-null.
        /// </summary>
        public string[] party_switches;
        public string[] party_variables;
        public int[] party_switches_colors;
        public int[] party_variables_colors;
        public string checksum { get; set; }
		/// <summary>
		/// Default keyframes in ascending t; the constructor argument order is time, x scale, y
		/// scale, opacity, x skew.
		/// </summary>
		public ShadowTiming[] shadow_timings = {
            new ShadowTiming(0, 1.5f, 1.5f, 64, -64),
            new ShadowTiming(5, 0.75f, 0.25f, 128, 0),
            new ShadowTiming(10, 1.5f, 1.5f, 64, 64),
            new ShadowTiming(11, 1.5f, 1.5f, 0, 64),
            new ShadowTiming(15, 1.5f, 1.5f, 0, -64)
        };
        /// <summary>
        /// Null until binary_read sets it; binary_write needs it non-null for version 206 or later.
        /// </summary>
        public HashSet<string> shadow_files;

        public SystemRpg() {}

		/// <summary>
		/// Reads fields in exactly the order binary_write emits them for the same version; a change
		/// to one method has to be mirrored in the other, or every later field shifts.
		/// </summary>
		public void binary_read(BinaryReader br) {
			game_title = br.ReadString ();
			version_id = br.ReadInt32 ();
            reading_version_id = version_id;
			japanese = br.ReadBoolean ();
			// The stored flag is consumed to keep the stream aligned and then overridden, so a
			// loaded record always has japanese false.
			japanese = false;
			party_members = br.ReadArrayOf<int> (true);
			currency_unit = br.ReadString ();
			// From version 145 on the file no longer carries the switch and variable names, terms
			// or colors; those fields then keep the values they already had.
			if (reading_version_id < 145) {
				game_switches = br.ReadArrayOf<string> (true);
				game_variables = br.ReadArrayOf<string> (true);
			}
			if (reading_version_id < 102) {
				boat = br.Read<Vehicle> ();
				ship = br.Read<Vehicle> ();
				airship = br.Read<Vehicle> ();
			}
			title1_name = br.ReadString ();
			title2_name = br.ReadString ();
			opt_draw_title = br.ReadBoolean ();
			opt_use_midi = br.ReadBoolean ();
			opt_transparent = br.ReadBoolean ();
			opt_followers = br.ReadBoolean ();
			opt_slip_death = br.ReadBoolean ();
			opt_floor_death = br.ReadBoolean ();
			// A flag slot with no field behind it, read only to stay aligned; binary_write fills
			// it with true.
			bool ignore = br.ReadBoolean ();
			opt_extra_exp = br.ReadBoolean ();
			_window_tone = br.Read<Tone> ();
			title_bgm = br.Read<BGM> ();
			battle_bgm = br.Read<BGM> ();
			battle_end_me = br.Read<ME> ();
			gameover_me = br.Read<ME> ();
			sounds = br.ReadArrayOfBin<SE> ();
			start_bookmark_id = br.ReadInt32 ();
			// Three retired ints are skipped here; binary_write emits zeros for them.
			var dummy = br.ReadInt32 ();//was start_x
			dummy = br.ReadInt32 ();//was start_y
			dummy = br.ReadInt32 ();//was default_tile_id
			if (reading_version_id < 145) {
				terms = br.Read<Terms> ();
				// Runs as soon as terms arrive so the tag ids and DLC texts are derived from the
				// loaded terms.
				on_after_terms_loaded ();
			}
			// Retired block of three strings and five ints, present only below version 141;
			// binary_write emits fixed placeholder values for it.
			if (reading_version_id < 141) {
				string dummyString = br.ReadString();//was box_name
				dummyString = br.ReadString();//was box_window_name
				dummyString = br.ReadString();//was box_selection_name
				int dummy_i = br.ReadInt32();//was box_window_z_level
				dummy_i = br.ReadInt32();//was box_selection_z_level
				dummy_i = br.ReadInt32();//was box_tab_index
				dummy_i = br.ReadInt32();//was box_grid_width
				dummy_i = br.ReadInt32();//was _height
			}
                tile_depth = br.ReadInt32();
			water_z = br.ReadInt32 ();
			if (reading_version_id < 145) {
				island_variables = br.ReadArrayOf<string> (true);
				event_variables = br.ReadArrayOf<string> (true);
				island_switches = br.ReadArrayOf<string> (true);
				event_switches = br.ReadArrayOf<string> (true);
			}
			// Weapons precede armors in the stream, and both decoded arrays are rebuilt from them
			// straight away.
			preconfigured_weapons_old = br.ReadArrayOf<UInt64> (true);
			preconfigured_armors_old = br.ReadArrayOf<UInt64> (true);
			// Each packed id becomes one record of the given type; an empty packed array yields an
			// empty record array.
			preconfigured_armors = preconfigured_armors_old.Select (x => {
				int hash_real;
				int[] modids;
				Crafting.splitId (x, out hash_real, out modids);
				return new CraftedProperties (ItemType.armor, hash_real, modids);
			}).ToArray ();
			preconfigured_weapons = preconfigured_weapons_old.Select (x => {
				int hash_real;
				int[] modids;
				Crafting.splitId (x, out hash_real, out modids);
				return new CraftedProperties (ItemType.weapon, hash_real, modids);
			}).ToArray ();
			// Below version 150 the static LocString.autogen_index is loaded directly from the
			// file, affecting all code that shares it.
			if (reading_version_id < 150) {
				LocString.autogen_index = br.ReadInt32 ();
			}
			if (reading_version_id < 145) {
				game_switches_colors = br.ReadArrayOf<int> (true);
				island_switches_colors = br.ReadArrayOf<int> (true);
				event_switches_colors = br.ReadArrayOf<int> (true);
				game_variables_colors = br.ReadArrayOf<int> (true);
				island_variables_colors = br.ReadArrayOf<int> (true);
				event_variables_colors = br.ReadArrayOf<int> (true);
				party_variables = br.ReadArrayOf<string> (true);
				party_variables_colors = br.ReadArrayOf<int> (true);
				party_switches = br.ReadArrayOf<string> (true);
				party_switches_colors = br.ReadArrayOf<int> (true);
				// When the party variable array comes back null, all four party arrays get
				// one-element defaults, replacing the other three even if they were read, so later
				// code finds them non-null.
				if (party_variables == null) {
					party_switches = new string[]{ "" };
					party_variables = new string[]{ "" };
					party_switches_colors = new int[]{ 0 };
					party_variables_colors = new int[]{ 0 };
				}
			}
			level_up_points = br.ReadInt32 ();
			if (reading_version_id < 141) {
				int dummyI = br.ReadInt32 ();//was tileset_id
				dummyI = br.ReadInt32 ();//was default_weather_type
				dummyI = br.ReadInt32 ();//was default_weather_power
				dummyI = br.ReadInt32 ();//was default_encounter_rate
				dummyI = br.ReadInt32 ();//was level_up_sound_id
			}
			// Replaces the default keyframes wholesale with the stored ones.
			shadow_timings = br.ReadArrayOfBin<ShadowTiming> ();
			common_routes = br.ReadArrayOfBin<CommonMoveRoute> ();
			if (reading_version_id < 141) {
				int dummyI = br.ReadInt32();//was _fixed_player_palette
			}
			recipe_me = br.Read<ME> ();
            // Each threshold below marks the version that appended the next block; for example, a
            // version 110 file reads voices and crafting categories, then returns before the font
            // names, which keep their initializers.
            if (version_id < 105)
                return;
			voices = br.ReadArrayOfBin<Voice> ();
			if (version_id < 110)
				return;
			crafting_categories = br.ReadArrayOfBin<CraftingCategory> ();
			if (version_id < 111)
				return;
			game_font_name_international = br.ReadString ();
			editor_font_name = br.ReadString ();
			if (version_id < 128)
				return;
			// Item ids use the same packed format as weapons and armors but come this late in the
			// stream; files below 128 leave preconfigured_items at its one-element default.
			preconfigured_items_old = br.ReadArrayOf<UInt64> (true);
			preconfigured_items = new CraftedProperties[preconfigured_items_old.Length];
			for (var i = 0; i < preconfigured_items_old.Length; ++i) {
				var x = preconfigured_items_old [i];
				int item_hash;
				int[] mods;
				Crafting.splitId (x, out item_hash, out mods);
				preconfigured_items [i] = new CraftedProperties (ItemType.item, item_hash, mods);
			}
			// Below version 131, or when weapon entry 1 has list_id 0, slot 0 of each list becomes
			// an empty placeholder of its type and every later entry takes its array position as
			// index; for a weapons array of length 3, entries 1 and 2 get index 1 and 2. Each
			// array needs at least one element here.
			if(version_id < 131 || (preconfigured_weapons.Length > 1 && preconfigured_weapons [1].list_id == 0)){
				preconfigured_weapons [0] = new CraftedProperties () { type = ItemType.weapon, list_id = 0 };
				preconfigured_armors [0] = new CraftedProperties () { type = ItemType.armor, list_id = 0 };
				preconfigured_items [0] = new CraftedProperties () { type = ItemType.item, list_id = 0 };
				for (var i = 1; i < preconfigured_weapons.Length; ++i) {
					preconfigured_weapons [i].index = i;
				}
				for (var i = 1; i < preconfigured_armors.Length; ++i) {
					preconfigured_armors [i].index = i;
				}
				for (var i = 1; i < preconfigured_items.Length; ++i) {
					preconfigured_items [i].index = i;
				}
			}
			if (version_id < 132)
				return;
			stamina_second_duration = br.ReadInt32();
			if (version_id < 133)
				return;
			abyss_color = br.Read<Color> ();
            if (version_id < 172)
                return;
            island_border_tiles = br.ReadInt32();
            if (version_id < 190)
                return;
            // From version 190 the full records follow in armors, weapons, items order, replacing
            // the arrays decoded from packed ids above.
            preconfigured_armors = br.ReadArrayOfBin<CraftedProperties>();
            preconfigured_weapons = br.ReadArrayOfBin<CraftedProperties>();
            preconfigured_items = br.ReadArrayOfBin<CraftedProperties>();
            // Files before 206 carry no shadow file list, so an empty set is created rather than
            // leaving the field null.
            if (version_id < 206)
                shadow_files = new HashSet<string>();
            else
                shadow_files = new HashSet<string>(br.ReadValueArray<string>(false));
		}
        /// <summary>
        /// Takes the array built by save_varswitch_names and assigns its sixteen entries back in
        /// the same order: variables then switches, each as a names and colors pair in game,
        /// island, event, party order. The arrays are assigned as they are, not copied.
        /// </summary>
        public void restore_varswitch_names(object saved_data) {
            object[] all = (object[])saved_data;
            game_variables = (string[])all[0];
            game_variables_colors = (int[])all[1];
            island_variables = (string[])all[2];
            island_variables_colors = (int[])all[3];
            event_variables = (string[])all[4];
            event_variables_colors = (int[])all[5];
            party_variables = (string[])all[6];
            party_variables_colors = (int[])all[7];
            game_switches = (string[])all[8];
            game_switches_colors = (int[])all[9];
            island_switches = (string[])all[10];
            island_switches_colors = (int[])all[11];
            event_switches = (string[])all[12];
            event_switches_colors = (int[])all[13];
            party_switches = (string[])all[14];
            party_switches_colors = (int[])all[15];
        }
        /// <summary>
        /// Copies each array with ToArray, so later edits to names or colors do not alter the
        /// snapshot; all sixteen arrays must be non-null.
        /// </summary>
        public object save_varswitch_names() {
            return new object[] { 
                game_variables.ToArray(), game_variables_colors.ToArray(),
                island_variables.ToArray(), island_variables_colors.ToArray(),
                event_variables.ToArray(), event_variables_colors.ToArray(),
                party_variables.ToArray(), party_variables_colors.ToArray(),
                game_switches.ToArray(), game_switches_colors.ToArray(),
                island_switches.ToArray(), island_switches_colors.ToArray(),
                event_switches.ToArray(), event_switches_colors.ToArray(),
                party_switches.ToArray(), party_switches_colors.ToArray()
            };
        }
        private class AdditionalData {
        }
        /// <summary>
        /// A negative lang, the default, falls back to LocString.lang; language 8 picks the Chinese
        /// font name and any other value the international one. Both names come from
        /// DataBase.system, not from this instance.
        /// </summary>
        public string get_default_game_font_name(int lang = -1) {
            if(lang < 0) {
                lang = LocString.lang;
            }
            if (lang == 8) {
                return DataBase.system.game_font_name_chinese;
            }
            return DataBase.system.game_font_name_international;
        }
        public void on_after_terms_loaded() {
            // FindIndex returns -1 when no tag has the key, so a missing tag leaves its id at -1.
            bookmark_tag_id = terms.event_tiles_tags.FindIndex(x=>x.name.key == "DEV_Bookmark");
            door_tag_id = terms.event_tiles_tags.FindIndex(x=>x.name.key == "#DOOR_TRANSFER");
            stairs_up_tag_id = terms.event_tiles_tags.FindIndex(x=>x.name.key == "#STAIR_TRANSFER_UP");
            stairs_down_tag_id = terms.event_tiles_tags.FindIndex(x=>x.name.key == "#STAIR_TRANSFER_DOWN");
            // DLC entries take their texts from terms.commands, so this has to run after terms is
            // set.
            refresh_dlc_list();
            Tags.refresh();
        }
        /// <summary>
        /// For each DlcData entry, stores the dictionary key as its code, copies the icon and name
        /// of its name term, and takes the names of its short and long description terms as its
        /// descriptions.
        /// </summary>
        private void refresh_dlc_list() {
            foreach(var kv in DlcData.data) {
                var term = terms.commands[kv.Value.name_term];
                kv.Value.code = kv.Key;
                kv.Value.icon_index = term.icon_index;
                kv.Value.name = term.name;
                
                var term2 = terms.commands[kv.Value.desc_term];
                kv.Value.description = term2.name;
                var term3 = terms.commands[kv.Value.desc_long_term];
                kv.Value.description_long = term3.name;
            }
        }
        /// <summary>
        /// Emits fields in the order binary_read consumes them, gated by this record's version_id;
        /// retired slots get fixed values that binary_read skips.
        /// </summary>
        public void binary_write(BinaryWriter bw) {
			bw.Write (game_title);
			bw.Write (version_id);
			bw.Write (japanese);
			bw.Write (party_members);
			bw.Write (currency_unit);
			if (version_id < 145) {
				bw.Write (game_switches);
				bw.Write (game_variables);
			}
			if (version_id < 102) {
				bw.Write (boat);
				bw.Write (ship);
				bw.Write (airship);
			}
			bw.Write (title1_name);
			bw.Write (title2_name);
			bw.Write (opt_draw_title);
			bw.Write (opt_use_midi);
			bw.Write (opt_transparent);
			bw.Write (opt_followers);
			bw.Write (opt_slip_death);
			bw.Write (opt_floor_death);
			// Fills the unused flag slot that binary_read discards.
			bw.Write (true);
			bw.Write (opt_extra_exp);
			bw.Write (window_tone);
			bw.Write (title_bgm);
			bw.Write (battle_bgm);
			bw.Write (battle_end_me);
			bw.Write (gameover_me);
			bw.Write (sounds);
			bw.Write (start_bookmark_id);
			bw.Write (0);//was start_x
			bw.Write (0);//was start_y
			bw.Write (0);//was default_tile_id
			if (version_id < 145) {
				bw.Write (terms);
			}
			if (version_id < 141) {
				bw.Write ("");//was box_name
				bw.Write ("");//was box_window_name
				bw.Write ("");//was box_selection_name
				bw.Write (0);//was box_window_z_level
				bw.Write (10);//was box_selection_z_level
				bw.Write (4);//was box_tab_index
				bw.Write (0);//was box_grid_width
				bw.Write (0);//was box_grid_height
			}
			bw.Write (tile_depth);
			bw.Write (water_z);
			if (version_id < 145) {
				bw.Write (island_variables);
				bw.Write (event_variables);
				bw.Write (island_switches);
				bw.Write (event_switches);
			}
			// Only the packed arrays are written here; the full CraftedProperties arrays are
			// written at the end, from version 190.
			bw.Write (preconfigured_weapons_old);
			bw.Write (preconfigured_armors_old);
			if (version_id < 150) {
				bw.Write (LocString.autogen_index);
			}
			if (version_id < 145) {
				bw.Write (game_switches_colors);
				bw.Write (island_switches_colors);
				bw.Write (event_switches_colors);
				bw.Write (game_variables_colors);
				bw.Write (island_variables_colors);
				bw.Write (event_variables_colors);
				bw.Write (party_variables);
				bw.Write (party_variables_colors);
				bw.Write (party_switches);
				bw.Write (party_switches_colors);
			}
			bw.Write (level_up_points);
			if (version_id < 141) {
				bw.Write (0);//was tileset_id
				bw.Write (0);//was default_weather_type
				bw.Write (0);//was default_weather_power
				bw.Write (0);//was default_encounter_rate
				bw.Write (0);//was level_up_sound_id
			}
			bw.Write (shadow_timings);
			bw.Write (common_routes);
			if (version_id < 141) {
				bw.Write (0);//was _fixed_player_palette
			}
			bw.Write (recipe_me);
			if (version_id < 105)
				return;
			bw.Write (voices);
			if (version_id < 110)
				return;
			bw.Write (crafting_categories);
			if (version_id < 111)
				return;
			bw.Write (game_font_name_international);
			bw.Write (editor_font_name);
			if (version_id < 128)
				return;
            // For versions 128 to 189 only the packed item ids are stored; preconfigured_items
            // itself is written only from version 190.
            bw.Write(preconfigured_items_old);
			if (version_id < 132)
				return;
			bw.Write (stamina_second_duration);
			if (version_id < 133)
				return;
			bw.Write (abyss_color);
            if (version_id < 172)
                return;
            bw.Write(island_border_tiles);
            if (version_id < 190)
                return;
            bw.Write(preconfigured_armors);
            bw.Write(preconfigured_weapons);
            bw.Write(preconfigured_items);
            if (version_id < 206)
                return;
            // Requires shadow_files to be non-null; binary_read sets it whenever a file reaches
            // this block.
            bw.WriteValueArray<string>((shadow_files.ToArray()));
		}

        public TermList elements { get { return terms.elements; } }
        public TermList skill_types { get { return terms.skill_types; } }
        public TermList weapon_types { get { return terms.weapon_types; } }
        public TermList armor_types { get { return terms.armor_types; } }

        /// <summary>
        /// Fixed id and name; both setters discard the value assigned.
        /// </summary>
        public int list_id {
            get { return 0; }
            set {}
        }

        public string list_name {
            get { return "System"; }
            set {}
        }
        public int list_color { get; set; }
        /// <summary>
        /// Each get builds new wrappers ordered game, party, island, event, with variables before
        /// switches in each scope; the setter reads positions 0 to 7 in that same order, which
        /// differs from the save_varswitch_names layout.
        /// </summary>
        public ColoredList[] colored_lists {
            get {
                return new ColoredList[] {
                  new ColoredList(game_variables,game_variables_colors),
                  new ColoredList(game_switches,game_switches_colors),
                  new ColoredList(party_variables,party_variables_colors),
                  new ColoredList(party_switches,party_switches_colors),
                  new ColoredList(island_variables,island_variables_colors),
                  new ColoredList(island_switches,island_switches_colors),
                  new ColoredList(event_variables,event_variables_colors),
                  new ColoredList(event_switches,event_switches_colors)
                };
            }
            set {
                game_variables = value[0].names;
                game_variables_colors = value[0].colors;
                game_switches = value[1].names;
                game_switches_colors = value[1].colors;
                party_variables = value[2].names;
                party_variables_colors = value[2].colors;
                party_switches = value[3].names;
                party_switches_colors = value[3].colors;
                island_variables = value[4].names;
                island_variables_colors = value[4].colors;
                island_switches = value[5].names;
                island_switches_colors = value[5].colors;
                event_variables = value[6].names;
                event_variables_colors = value[6].colors;
                event_switches = value[7].names;
                event_switches_colors = value[7].colors;
            }
        }
        /// <summary>
        /// Types 0 to 3 select the game, island, event and party switch names; any other type falls
        /// back to the event names. Reads DataBase.system, not this instance.
        /// </summary>
        public string[] make_sw_name(int type) {
            switch(type) {
                case 0:
                    return DataBase.system.game_switches;
                case 1:
                    return DataBase.system.island_switches;
                case 2:
                    return DataBase.system.event_switches;
                case 3:
                    return DataBase.system.party_switches;
                default:
                    return DataBase.system.event_switches;
            }
        }
        /// <summary>
        /// Out-of-range indexes give a null name and color 0 from ElementAtOrDefault; with colored
        /// false the color stays -1. A positive color wraps the text in \C[n] and \RC, for example
        /// type 1, index 5, name Door, color 3 gives \C[3]Island-&gt;5: Door\RC.
        /// </summary>
        public string make_sw_name(int type,int index, bool colored = true) {
            string name = "";
            string preText = "";
            int color = -1;
            switch(type) {
                case 0:
                    name = DataBase.system.game_switches.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.game_switches_colors.ElementAtOrDefault(index);
                    }
                break;
                case 1:
                    name = DataBase.system.island_switches.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.island_switches_colors.ElementAtOrDefault(index);
                    }
                    preText = "Island->";
                break;
                case 2:
                    name = DataBase.system.event_switches.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.event_switches_colors.ElementAtOrDefault(index);
                    }
                    preText = "Self->";
                break;
                case 3:
                    name = DataBase.system.party_switches.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.party_switches_colors.ElementAtOrDefault(index);
                    }
                    preText = "Party->";
                break;
                default:
                    name = DataBase.system.event_switches.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.event_switches_colors.ElementAtOrDefault(index);
                    }
                    // Types past 3 take their prefix from DataBase.filters at type+1; type 4 needs
                    // more than 5 filters and uses filters[5], otherwise the invalid marker is
                    // used.
                    if(DataBase.filters.Length > type+1) {
                        preText = DataBase.filters[type+1].name+"->";
                    }
                    else {
                        preText = "[INVALID_FILTER_ID]->";
                    }
                    
                break;
            }
            if(color > 0) {
                return $"\\C[{color}]"+preText+make_name(index,name)+"\\RC";
            }
            return preText+make_name(index,name);
        }
        /// <summary>
        /// Types 0 to 3 select game, island, event and party variable names; any other type falls
        /// back to the event names.
        /// </summary>
        public string[] make_var_name(int type) {
            switch(type) {
                case 0:
                    return DataBase.system.game_variables;
                case 1:
                    return DataBase.system.island_variables;
                case 2:
                    return DataBase.system.event_variables;
                case 3:
                    return DataBase.system.party_variables;
                default:
                    return DataBase.system.event_variables;
            }
        }
        /// <summary>
        /// Same lookup as make_sw_name over the variable arrays, with short prefixes; for example
        /// type 0, index 2, name Gold and no color gives G-2: Gold.
        /// </summary>
        public string make_var_name(int type,int index, bool colored = true) {
            string name = "";
            string preText = "";
            int color = -1;
            switch(type) {
                case 0:
                    name = DataBase.system.game_variables.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.game_variables_colors.ElementAtOrDefault(index);
                    }
                    preText = "G-";
                break;
                case 1:
                    name = DataBase.system.island_variables.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.island_variables_colors.ElementAtOrDefault(index);
                    }
                    preText = "I-";
                break;
                case 2:
                    name = DataBase.system.event_variables.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.event_variables_colors.ElementAtOrDefault(index);
                    }
                    preText = "E-";
                break;
                case 3:
                    name = DataBase.system.party_variables.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.party_variables_colors.ElementAtOrDefault(index);
                    }
                    preText = "P-";
                break;
                default:
                    name = DataBase.system.event_variables.ElementAtOrDefault(index);
                    if(colored) {
                        color = DataBase.system.event_variables_colors.ElementAtOrDefault(index);
                    }
                    if(DataBase.filters.Length > type+1) {
                        preText = DataBase.filters[type+1].name+"->";
                    }
                    else {
                        preText = "[INVALID_FILTER_ID]->";
                    }
                    
                break;
            }
            if(color > 0) {
                return $"\\C[{color}]"+preText+make_name(index,name)+"\\RC";
            }
            return preText+make_name(index,name);
        }
        /// <summary>
        /// A null name gives (null) without the index; otherwise index and name are joined, so 3
        /// and Gold give 3: Gold.
        /// </summary>
        string make_name(int index,string name) {
            if(name != null)
                return index.ToString()+": "+name;
            return "(null)";
        }
        /// <summary>
        /// Pushes tile depth, water height and border width into static settings; values loaded by
        /// binary_read take effect only after this call.
        /// </summary>
        public void apply() {
            GraphicSettings.tileDepth = tile_depth;
            WaterSettings.water_z = water_z;
            GraphicSettings.map_border = island_border_tiles;
        }
        /// <summary>
        /// ToString lists every public field as its name and value, separated by spaces; the
        /// FieldInfo cache is NonSerialized, so it is rebuilt lazily after deserialisation instead
        /// of being stored.
        /// </summary>
        [Serializable]
        public class ReflectionObject {
            [NonSerialized]
            FieldInfo[] cached_fields = null;
            public override string ToString()
            {
                if (cached_fields == null) {
                    cached_fields = this.GetType().GetFields();
                }
                return string.Join(" ", cached_fields.Select(f => $"{f.Name} {f.GetValue (this)}"));
            }
        }

        /// <summary>
        /// Legacy record present only in files below version 102; read and write cover the same six
        /// fields in the same order.
        /// </summary>
        [Obsolete]
		public class Vehicle:IBinarizable
		{
			public string character_name = "";
			public int character_index = 0;
			public BGM bgm = new BGM ();
			public int start_map_id = 0;
			public int start_x = 0;
			public int start_y = 0;
			public Vehicle(){ }
			public Vehicle(BinaryReader br){binary_read (br);}
			public void binary_read(BinaryReader br){
				character_name = br.ReadString ();
				character_index = br.ReadInt32 ();
				bgm = br.Read<BGM> ();
				start_map_id = br.ReadInt32 ();
				start_x = br.ReadInt32 ();
				start_y = br.ReadInt32 ();
			}
			public void binary_write(BinaryWriter bw){
				bw.Write (character_name);
				bw.Write (character_index);
				bw.Write (bgm);
				bw.Write (start_map_id);
				bw.Write (start_x);
				bw.Write (start_y);
			}
		}
		/// <summary>
		/// Follows the same read and write pattern for actor_id, level and the equips array,
		/// although the class does not declare IBinarizable.
		/// </summary>
		public class TestBattler
		{
			public int actor_id = 1;
			public int level = 1;
			public int[] equips;
			public TestBattler(){}
			public TestBattler(BinaryReader br){binary_read (br);}
			public void binary_read(BinaryReader br){
				actor_id = br.ReadInt32 ();
				level = br.ReadInt32 ();
				equips = br.ReadArrayOf<int> (true);
			}
			public void binary_write(BinaryWriter bw){
				bw.Write (actor_id);
				bw.Write (level);
				bw.Write (equips);
			}
		}
        /// <summary>
        /// Serialised as t, x scale, y scale, skew, opacity, which differs from the constructor's
        /// order where opacity precedes skew; read and write match each other.
        /// </summary>
        [Serializable]
		public class ShadowTiming:ReflectionObject,IBinarizable{
			public int t = 0;
			public float xscale = 0;
			public float yscale = 0;
			public int opacity = 0;
			public int skew = 0;
			public ShadowTiming(){}
			public ShadowTiming(int time,float scale_x,float scale_y,int opacity,int skew_x){
				t = time;xscale = scale_x; yscale = scale_y;skew = skew_x;this.opacity = opacity;
			}
			public void binary_write(BinaryWriter bw){
				bw.Write (t);
				bw.Write (xscale);
				bw.Write (yscale);
				bw.Write (skew);
				bw.Write (opacity);
			}
			public void binary_read(BinaryReader br){
				t = br.ReadInt32 ();
				xscale = br.ReadSingle ();
				yscale = br.ReadSingle ();
				skew = br.ReadInt32 ();
				opacity = br.ReadInt32 ();
			}
		}
	}
}
