using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.Storage;

namespace MakeData
{
	/// <summary>
	/// Writes the data the game ships with, in its plainest form: DataBase/ through the game's own binary_write and
	/// FileManager.writeToFile (so it reads back through DataBase.load_database_proc unchanged), and the generated
	/// files of Content/ (the effect and the placeholder's pixel data). Run from the repository root:
	/// dotnet run --project tools/MakeData
	/// </summary>
	static partial class Program
	{
		static FileManager fm;

		// The rows of the tables that the jobs' parts (the other files of tools/MakeData) add to; each table is written
		// once every part has added its rows, as long as its highest id.
		static readonly List<Item> items = new List<Item>();
		static readonly List<Skill> skills = new List<Skill>();
		static readonly List<Class> classes = new List<Class>();
		static readonly List<Weapon> weapons = new List<Weapon>();
		static readonly List<Armor> armors = new List<Armor>();
		static readonly List<Enemy> enemies = new List<Enemy>();
		static readonly List<Troop> troops = new List<Troop>();
		static readonly List<Animation> animations = new List<Animation>();
		static readonly List<TileInfo> tiles = new List<TileInfo>();
		static readonly List<Talent> talents = new List<Talent>();
		static readonly List<EventTemplate> templates = new List<EventTemplate>();
		static readonly List<CommonEvent> common_events = new List<CommonEvent>();
		static readonly List<BattleClip> clips = new List<BattleClip>();
		static readonly List<Quest> quests = new List<Quest>();
		static readonly List<Item> placeable_tiles = new List<Item>();
		static readonly List<Item> placeable_events = new List<Item>();
		// The start island's levels, bookmarks and doors.
		static Island.LocalContents contents;

		static void Main(string[] args)
		{
			string root = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();

			File.WriteAllBytes(Path.Combine(root, "Content/FX/ToneColor.xnb"), ToneColorEffect.Xnb());
			// The pixels Bitmap.get_pixel reads for the blank 64x128 placeholder (Graphics/Missing), laid out as the window
			// skins it stands in for: the text colours (Bitmap.text_color, rows 96 and below) plain white and the interface
			// colours above them (Bitmap.ui_color) plain black, so text shows on the blank screens.
			new FileManager_StorageFolder(Path.Combine(root, "Content")).writeToFile("Graphics/Missing.bin", new PixelData(
				Enumerable.Range(0, 64 * 128).Select(i => i < 64 * 96 ? Microsoft.Xna.Framework.Color.Black : Microsoft.Xna.Framework.Color.White).ToArray()));

			fm = DataBase.fileManager = new FileManager_StorageFolder(Path.Combine(root, "DataBase"));
			var system = DataBase.system = new SystemRpg {
				version_id = DataBase.version, shadow_files = new HashSet<string>(),
				party_variables = new string[] { null, "" }, party_switches = new string[] { null, "" },
				party_variables_colors = new int[2], party_switches_colors = new int[2],
				// A silent entry for each system sound the code plays (SystemSound): "(none)" is the code's no sound.
				sounds = Enum.GetValues<SystemSound>().Select(x => new SE("(none)", 100, 100)).ToArray(),
			};
			Save("Data/System.bin", system);

			// English texts: the vocabulary the code sets up itself, and the keys read from Dictionary_eng.txt.
			LocString.Dictionaries = new LocalDictionary[LanguagePreferences.Languages.Length];
			var english = LocString.Dictionaries[1] = new LocalDictionary();
			// The term lists, as long as the code indexes them. Where the code says what an entry is, its key is its English
			// text (a key with no translation shows as itself); the others are named after their list and place.
			var terms = system.terms;
			Vocab.setup();
			// The file's texts, over the defaults Vocab.setup gives its keys (the Italian ItemBreak and ItemSubstitution).
			foreach (var (key, text) in new LocalDictionary(new StringReader(File.ReadAllText(Path.Combine(root, "tools/MakeData/Dictionary_eng.txt")))))
				english[key] = text;
			Terms(terms.vocab, 409);
			Name(terms.vocab, (225, "Survival mode"), (226, "Unbreakable mode"), (227, "Iron mode"), (228, "Random world mode"), (229, "Classic mode")); // the New Game window's mods 1 to 5 (Window_NewGameMode.check_store)
			// The week's days, which the cartography's calendar text names by variable 46 (\TERM[weekday_\V[46]]).
			foreach (var day in Enumerable.Range(0, 7)) terms.vocab.Add(new Term($"weekday_{day}"));
			Terms(terms.basic, 10, "Level", "Lv", "HP", "HP", "MP", "MP", "SP", "SP", "EXP", "EXP"); // Vocab.basic
			Terms(terms.@params, 33, "Max HP", "Max SP", "Max MP", "Attack", "SP Skill Bonus", "MP Skill Bonus", "SP Regen", "MP Regen",
				"Critical Power", "SP at Battle Start", "MP at Battle Start", "SP Cost Change", "MP Cost Change", "Strength", "Agility",
				"Intelligence", "Wisdom", "Temperature Shielding");
			Name(terms.@params, (27, "Max Hunger"), (28, "Max Thirst"), (29, "Max Sleep"), (30, "Hunger"), (31, "Thirst"), (32, "Sleep")); // CharParams
			Terms(terms.xparams, 11);
			Name(terms.xparams, (0, "Evasion"), (1, "Critical Rate"), (2, "Hit Rate"), (5, "Magic Reflection"), (6, "Counter"), (7, "HP Regen Rate"),
				(10, "Durability"));
			Terms(terms.sparams, 10);
			Terms(terms.etypes, 5, "Weapon", "Shield", "Head", "Body", "Accessory");
			// Element, skill, weapon and armor type 0 are the "none" every entry has until it is given one.
			foreach (var types in new[] { terms.elements, terms.skill_types, terms.weapon_types, terms.armor_types })
				Terms(types, 1, "None");
			Terms(terms.commands, 397, "Fight", "Escape", "Attack", "Guard", "Items", "Skills", "Equip", "Status", "Formation", "Save",
				"Game End", null, "Weapons", "Armor", "Key Items", "Change Equipment", "Optimize", "Clear", "New Game", "Continue",
				"Shut Down", "Go to Title", "Cancel", "Editor", "Database"); // Vocab.command
			Name(terms.commands, (139, "Favorite"), (336, "Place")); // the inventory's item commands (Window_Command_InventoryOptions)
			// The inventory's other commands and the phone's entries (Window_Command_InventoryOptions.option_description).
			Name(terms.commands, (31, "Move"), (32, "Split"), (33, "Inspect"), (34, "Compare"), (35, "Throw"), (36, "Unequip"), (37, "Equip"),
				(38, "Use"), (49, "Give to"), (56, "Recipe Book"), (57, "Level Up"), (64, "Crafting"), (65, "Resign"), (122, "Order All"),
				(136, "Quest Log"), (251, "Bestiary"), (344, "States"), (345, "Encyclopedia"), (353, "Order Bag"),
				(82, "Strength"), (83, "Agility"), (84, "Intelligence"), (85, "Wisdom")); // the level up's attributes
			// The level up's attribute descriptions (Window_ActorLevelUp2: 86 on), the debug command that removes a member
			// (63), and the inventory's sorting modes its hint names (Inventory.SortingMode, by key).
			Name(terms.commands, (86, "Unlocks talents and gear."), (87, "Unlocks talents and gear."), (88, "Unlocks talents and gear."),
				(89, "Unlocks talents and gear."), (63, "Remove from Party"));
			foreach (var mode in Enumerable.Range(0, Game_BaseItem.sorting_methods.Length)) terms.commands.Add(new Term($"Inventory.SortingMode{mode}"));
			// The crafting categories the code finds by their names (DataCache.setup: bombs and potions).
			Name(terms.commands, (70, "Battle_Item_Bomb"), (71, "Potions"));
			// The chest's commands and the shop's messages (SceneLayer_Inventory2).
			Name(terms.commands, (29, "Take"), (30, "Take All"), (62, "Move to Chest"), (142, "The merchant has no room."),
				(143, "The merchant can't pay."), (144, "You have no room."), (145, "You can't pay."), (368, "Sort Box"));
			// Tags: those the code finds by key (SystemRpg.on_after_terms_loaded, Tags.refresh, ItemTag) and those it names by
			// number (Tags, ItemTags, TagType), each in the place its number gives.
			Terms(terms.event_tiles_tags, 116, "DEV_Bookmark", "#DOOR_TRANSFER", "#STAIR_TRANSFER_UP", "#STAIR_TRANSFER_DOWN", "#FROZEN");
			Name(terms.event_tiles_tags, (Tags.chest_inventory_ev_tag, "#Chest Inventory"), (TagType.Forever, "#Forever"),
				(TagType.KeepEvenOutsideWorld, "#Keep Even Outside World"), (Tags.boat_tag, "#Boat"),
				(Tags.persist_between_resets, "#Persist Between Resets"));
			Terms(terms.it_tags, 130);
			Name(terms.it_tags, (Tags.ingot_tag, "#Ingot"), (10, "#Upgrade"), (11, "#Underwear"), (12, "#Backpack"), (13, "#Bomb"), (14, "#Throw"),
				(15, "#Scroll"), (16, "#PlaceableEvent"), (17, "#PlaceableTile"), (18, "#Seed"), (19, "#Miscellanea"), (21, "#Crafting Resource"),
				((int)ItemTags.food, "#Food"), ((int)ItemTags.potion, "#Potion"), ((int)ItemTags.ammunition, "#Ammunition"),
				((int)ItemTags.fuel, "#Fuel"), ((int)ItemTags.kindling, "#Kindling"), ((int)ItemTags.blueprint, "#Blueprint"),
				((int)ItemTags.gadget, "#Gadget"), (Tags.unsellable_key_item, "#Key Item"), (72, "#Crafting Station"));
			Terms(terms.languages, LanguagePreferences.LanguageEnglishNames.Length, LanguagePreferences.LanguageEnglishNames);
			foreach (var platform in new[] { terms.platform_pc, terms.platform_xbox, terms.platform_ps, terms.platform_nintendo, terms.platform_android, terms.platform_ios })
				Terms(platform, 39);
			Name(terms.platform_pc, (37, "Store")); // the store's name and the add-on popup's OK button (Window_NewGameMode.check_store, Window_DlcDescription)
			Save("Data/Terms.bin", terms);
			Save("Data/Dictionary_eng.bin", english);
			Table("Extra", system.colored_lists);

			// The heroes New Game offers (Window_NewGameMode's Nigel, Mike, Johnny and Francis are actors 1 to 4), of class 1;
			// actor 1 is the party's first (SystemRpg.party_members). Actor 5, the Companion, joins in play (Inventory.cs).
			// Each with the description the window shows when he is chosen (Window_NewGameMode.changing_description_character).
			Table("Actors", Rows(6, Actor("Nigel", 1, "Nigel, an adventurer stranded on the island."), Actor("Mike", 2, "Mike, an adventurer stranded on the island."),
				Actor("Johnny", 3, "Johnny, an adventurer stranded on the island."), Actor("Francis", 4, "Francis, an adventurer stranded on the island."), Companion()));
			classes.Add(new Class { id = 1, name = new LocString("Adventurer") });
			// Item 20 is the bag every actor starts with (Game_Actor.setup); its BAG feature gives its slots.
			var bag = new Item { id = 20, name = new LocString("Bag") };
			bag.features.Add(new BaseItem.Feature(FeatureCode.BAG, 20));
			items.Add(bag);
			// Skill 1 attacks and 2 guards (Game_BattlerBase.attack_skill_id, guard_skill_id).
			skills.Add(new Skill { id = 1, name = new LocString("Attack") });
			skills.Add(new Skill { id = 2, name = new LocString("Guard") });
			// The particle generators the code starts by number: the characters' footsteps (1), bubbles (2), cold breath
			// (71) and water circles (206), the level-up (20), the weather's rain (81) and rain on water (107), the waves (82) and
			// the cartography (339).
			Table("ParticleGenerators", Rows(340, Generator("Footsteps", 1), Generator("Bubbles", 2), Generator("Level Up", 20),
				Generator("Cold Breath", 71), Generator("Rain", 81), Generator("Waves", 82), Generator("Rain on Water", 107),
				Generator("Water Circles", 206), Generator("Cartography", 339)));
			// Area 1 is the water abyss (WaterSettings.water_abyss_area_id) that surrounds every island.
			Table("Areas", Rows(2, new AreaInfo { id = WaterSettings.water_abyss_area_id, name = "Abyss" }));
			// The states the code sets by number: 1 the death state (Game_BattlerBase.death_state_id), 73 to 81 the party's
			// hunger, thirst and sleep (States), 82 to 85 the temperature states (Game_Actor.check_temperature), 129 darkness
			// (State.darkness_state_id).
			Table("States", Rows(130, State("Death", 1), State("Hungry", 73, true), State("Starving", 74, true), State("Famished", 75, true),
				State("Thirsty", 76, true), State("Parched", 77, true), State("Dehydrated", 78, true), State("Sleepy", 79, true),
				State("Tired", 80, true), State("Insomniac", 81, true), State("Hot", 82), State("Very Hot", 83), State("Cold", 84),
				State("Very Cold", 85), State("Darkness", PELRILOR.Rpg.State.darkness_state_id)));

			// The achievements the code counts by number (Game_Actor, Game_Map, Game_Player, Game_Party, Window_Crafting_Mk2):
			// 23 every actor at max level (its codes are the actor ids), 24 blueprints and 30 buildings (codes), 26 and 27
			// tiles placed and destroyed, 28 throwables and 29 potions made (steps).
			Table("Achievements", Rows(31, new Achievement { id = (int)AchCategory.LevelUp, name = new LocString("Max Level"), required_coded_steps = new[] { 1 } },
				Achievement("Blueprints", (int)PELRILOR.Game.Achievements.AchievementCodes.ACHIEVEMENT_BLUEPRINTS),
				Achievement("Tiles Placed", (int)AchievementsIDs.PIECES_OF_ALOT), Achievement("Tiles Destroyed", 27),
				Achievement("Throwables Made", (int)AchievementID.ThrowablesCreated), Achievement("Potions Made", (int)AchievementID.PotionsCreated),
				Achievement("Buildings", (int)AchievementID.BuildingsBuilt),
				new Achievement { id = fireplace_achievement_id, name = new LocString("Rested by a Fireplace"), enabled = true }));

			// The start island of the title's New Game (Scene_Title: start_island_id = 6), with the bookmark
			// DataManager.ApplyStartingPoint starts from (the first one with an event) at the middle of its outside map.
			var island = new Island(6, "Start", new Microsoft.Xna.Framework.Rectangle(0, 0, 128, 128));
			var world = new World();
			world.islands[island.id] = island;
			Save("Data/World.bin", world);
			contents = new Island.LocalContents {
				enabled_levels = new HashSet<int> { 10 },
				bookmarks = new List<Bookmark> { new Bookmark(island.id, 10, "", 1, start_x, start_y, WaterSettings.water_z) },
				all_doors = new List<TransferInfo>(),
				localized_name = new LocString("Start"),
				lockedTiles = new HashSet<int>(),
			};
			Save("Data/SeHashTable.bin", new SDictionary<int, string>());

			// The jobs' parts: each adds its rows to the tables above, and its events to the start island's maps.
			StartIsland();
			Fireplace();
			Building();
			Boat();
			Battle();
			Inventory();
			Phone();
			Languages();
			Chest();
			Shop();
			Fishing();
			Cartography();
			Naming();
			MapEvents();

			// Again, with the preconfigured equipment the parts add.
			Save("Data/System.bin", system);
			Save($"Islands/{island.id:000000}/LocalContents.bin", contents);
			Table("Classes", Rows(classes));
			Table("Items", Rows(items));
			Table("Skills", Rows(skills));
			Table("Weapons", Rows(weapons));
			Table("Armors", Rows(armors));
			Table("Enemies", Rows(enemies));
			Table("Troops", Rows(troops));
			Table("Animations", Rows(animations));
			Table("Tiles", Rows(tiles));
			Table("Talents", Rows(talents));
			Table("EventTemplate", Rows(templates));
			Table("CommonEvents", Rows(common_events));
			Table("Clips", Rows(clips));
			Table("Quests", Rows(quests));
			Table("PlaceableTiles", Rows(placeable_tiles));
			Table("PlaceableEvents", Rows(placeable_events));
			// Filters 1 and 2 are the calling character and the player (Game_Map.filter_events): an event command's target.
			Table("EventFilters", Rows(3, new EventFilter { id = 1, name = "This Event" }, new EventFilter { id = 2, name = "Player" }));
			// The other tables hold only their reserved entry 0 until the jobs that need them add theirs.
			Table<Particle>("Particles");
			Table<Biome>("Biomes");
			Table<AntFamily>("AntFamilies");
			Table<GenerationPattern>("GenerationPatterns");
			Table<AntEventSet>("AntEventSets");
			Table<Prefab>("Prefabs");

			// The maps are built on the database as the game loads it (their events' templates, their tiles).
			foreach (var step in DataBase.load_database_proc()) { }
			MakeMaps(island);
		}

		/// <summary>
		/// Writes a file with the game's writer, then again from what the game's reader reads of it, as the game's own
		/// files are saved from data it has read (its reader keeps an empty list as none: BinaryExtensions.ReadArrayOf).
		/// </summary>
		static void Save<T>(string path, T data) where T : IBinarizable, new()
		{
			fm.writeToFile(path, data);
			fm.writeToFile(path, fm.readFromFile<T>(path));
		}

		/// <summary>
		/// A table as load_datas reads it (DataBase.write_datas' combined form), written as Save writes. With no rows,
		/// only the reserved entry 0.
		/// </summary>
		static void Table<T>(string name, params T[] rows) where T : IBinarizable, new()
		{
			string path = "Data/" + name + ".bin";
			for (int pass = 0; pass < 2; pass++)
			{
				if (pass == 1)
					using (var reader = fm.OpenStreamBinaryReadMemory(path))
						rows = reader.ReadNonNullArrayOfBin<T>();
				using (var writer = fm.OpenStreamBinaryWrite(path))
					writer.WriteValueArray<T>(rows.Length > 0 ? rows : new T[1]);
			}
		}

		/// <summary>
		/// A table of count entries holding the given rows at their ids; the other entries stay empty.
		/// </summary>
		static T[] Rows<T>(int count, params T[] rows) where T : IListItem
		{
			var table = new T[count];
			foreach (var row in rows) table[row.list_id] = row;
			return table;
		}

		/// <summary>
		/// A table holding the given rows at their ids, as long as the highest of them; with none, only the reserved
		/// entry 0.
		/// </summary>
		static T[] Rows<T>(List<T> rows) where T : IListItem
		{
			return Rows(rows.Count == 0 ? 1 : rows.Max(x => x.list_id) + 1, rows.ToArray());
		}

		static State State(string name, int id, bool party = false)
		{
			return new State { id = id, name = new LocString(name), is_party_state = party };
		}

		static Actor Actor(string name, int id, string description = "")
		{
			return new Actor { id = id, name = new LocString(name), class_id = 1, description = new LocString(description) };
		}

		static Achievement Achievement(string name, int id)
		{
			return new Achievement { id = id, name = new LocString(name) };
		}

		static ParticleGenerator Generator(string name, int id)
		{
			return new ParticleGenerator { id = id, name = name, template = new Particle() };
		}

		/// <summary>
		/// Fills a term list to count entries: the given keys first, then (and for a null key) keys naming the list and the
		/// place.
		/// </summary>
		static void Terms(TermList list, int count, params string[] keys)
		{
			foreach (var key in keys) list.Add(new Term(key ?? $"{list.list_name} {list.Count}"));
			while (list.Count < count) list.Add(new Term($"{list.list_name} {list.Count}"));
		}

		/// <summary>
		/// Gives the entries the code names by number their keys.
		/// </summary>
		static void Name(TermList list, params (int id, string key)[] named)
		{
			foreach (var (id, key) in named) list[id].name = new LocString(key);
		}
	}
}
