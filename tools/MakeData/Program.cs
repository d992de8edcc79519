using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Storage;

namespace MakeData
{
	/// <summary>
	/// Writes the data the game ships with, in its plainest form: DataBase/ through the game's own binary_write and
	/// FileManager.writeToFile (so it reads back through DataBase.load_database_proc unchanged), and the generated
	/// files of Content/ (the effect and the placeholder's pixel data). Run from the repository root:
	/// dotnet run --project tools/MakeData
	/// </summary>
	static class Program
	{
		static FileManager fm;

		static void Main(string[] args)
		{
			string root = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();

			File.WriteAllBytes(Path.Combine(root, "Content/FX/ToneColor.xnb"), ToneColorEffect.Xnb());
			// The colour table Bitmap.get_pixel reads for the 1x1 blank placeholder (stride 1): every pixel the windows
			// sample their text and interface colours from is plain white, so text shows on the blank screens.
			new FileManager_StorageFolder(Path.Combine(root, "Content")).writeToFile("Graphics/Missing.bin",
				new PixelData(Enumerable.Repeat(Microsoft.Xna.Framework.Color.White, 256).ToArray()));

			fm = DataBase.fileManager = new FileManager_StorageFolder(Path.Combine(root, "DataBase"));
			var system = DataBase.system = new SystemRpg {
				version_id = DataBase.version, shadow_files = new HashSet<string>(),
				party_variables = new string[] { null, "" }, party_switches = new string[] { null, "" },
				party_variables_colors = new int[2], party_switches_colors = new int[2],
			};
			fm.writeToFile("Data/System.bin", system);

			// English texts: the vocabulary the code sets up itself, and the keys read from Dictionary_eng.txt.
			LocString.Dictionaries = new LocalDictionary[LanguagePreferences.Languages.Length];
			var english = LocString.Dictionaries[1] = new LocalDictionary(new StreamReader(Path.Combine(root, "tools/MakeData/Dictionary_eng.txt")));
			var terms = system.terms;
			Vocab.setup();
			Pad(terms.vocab, 409);
			Fill(terms.basic, "Level", "Lv", "HP", "HP", "MP", "MP", "SP", "SP", "EXP", "EXP");
			Fill(terms.@params, "Max HP", "Max MP", "Attack", "Defense", "M.Attack", "M.Defense", "Agility", "Luck");
			Pad(terms.@params, 27);
			Fill(terms.@params, "Max Hunger", "Max Thirst", "Max Sleep", "Hunger", "Thirst", "Sleep"); // CharParams
			Fill(terms.etypes, "Weapon", "Shield", "Head", "Body", "Accessory");
			Fill(terms.commands, "Fight", "Escape", "Attack", "Guard", "Items", "Skills", "Equip", "Status", "Formation", "Save",
				"Game End", "", "Weapons", "Armor", "Key Items", "Change Equipment", "Optimize", "Clear", "New Game", "Continue",
				"Shut Down", "Go to Title", "Cancel", "Editor", "Database");
			Pad(terms.commands, 397);
			Fill(terms.event_tiles_tags, "DEV_Bookmark", "#DOOR_TRANSFER", "#STAIR_TRANSFER_UP", "#STAIR_TRANSFER_DOWN", "#FROZEN");
			Pad(terms.event_tiles_tags, 116);
			Fill(terms.it_tags, "", "#Upgrade", "#Gadget", "#Underwear", "#Backpack", "#Blueprint", "#Bomb", "#Throw", "#Scroll", "#Potion",
				"#PlaceableEvent", "#PlaceableTile", "#Seed", "#Miscellanea");
			Pad(terms.it_tags, 130);
			Fill(terms.languages, LanguagePreferences.LanguageEnglishNames);
			Pad(terms.xparams, 11);
			Pad(terms.sparams, 10);
			foreach (var platform in new[] { terms.platform_pc, terms.platform_xbox, terms.platform_ps, terms.platform_nintendo, terms.platform_android, terms.platform_ios })
				Pad(platform, 39);
			fm.writeToFile("Data/Terms.bin", terms);
			fm.writeToFile("Data/Dictionary_eng.bin", english);
			Table("Extra", system.colored_lists);

			// The new game's party: actor 1 (SystemRpg.party_members) of class 1.
			Table("Actors", null, new Actor { id = 1, name = new LocString("Hero") });
			Table("Classes", null, new Class { id = 1, name = new LocString("Adventurer") });

			// The start island of the title's New Game (Scene_Title: start_island_id = 6), with the bookmark
			// DataManager.ApplyStartingPoint starts from (the first one with an event) at the middle of its outside map.
			var island = new Island(6, "Start", new Microsoft.Xna.Framework.Rectangle(0, 0, 128, 128));
			var world = new World();
			world.islands[island.id] = island;
			fm.writeToFile("Data/World.bin", world);
			fm.writeToFile("Islands/000006/LocalContents.bin", new Island.LocalContents {
				enabled_levels = new HashSet<int> { 10 },
				bookmarks = new List<Bookmark> { new Bookmark(island.id, 10, "", 1, 48, 48, WaterSettings.water_z) },
				all_doors = new List<TransferInfo>(),
				localized_name = new LocString("Start"),
				lockedTiles = new HashSet<int>(),
			});
			fm.writeToFile("Data/SeHashTable.bin", new SDictionary<int, string>());

			// The other tables hold only their reserved entry 0 until the jobs that need them add theirs.
			Table<Skill>("Skills");
			Table<Item>("Items");
			Table<Weapon>("Weapons");
			Table<Armor>("Armors");
			Table<Enemy>("Enemies");
			Table<Troop>("Troops");
			Table<State>("States");
			Table<Animation>("Animations");
			Table<TileInfo>("Tiles");
			Table<Talent>("Talents");
			Table<EventTemplate>("EventTemplate");
			Table<CommonEvent>("CommonEvents");
			Table<EventFilter>("EventFilters");
			Table<BattleClip>("Clips");
			Table<Quest>("Quests");
			Table<Achievement>("Achievements");
			Table<Particle>("Particles");
			Table<ParticleGenerator>("ParticleGenerators");
			Table<Biome>("Biomes");
			Table<AntFamily>("AntFamilies");
			Table<GenerationPattern>("GenerationPatterns");
			Table<AntEventSet>("AntEventSets");
			Table<AreaInfo>("Areas");
			Table<Prefab>("Prefabs");
			Table<Item>("PlaceableTiles");
			Table<Item>("PlaceableEvents");
		}

		/// <summary>
		/// A table as load_datas reads it (DataBase.write_datas' combined form). With no rows, only the reserved entry 0.
		/// </summary>
		static void Table<T>(string name, params T[] rows) where T : IBinarizable, new()
		{
			using (var writer = fm.OpenStreamBinaryWrite("Data/" + name + ".bin"))
				writer.WriteValueArray<T>(rows.Length > 0 ? rows : new T[1]);
		}

		/// <summary>
		/// Appends terms whose keys are their English text (a key with no translation shows as itself).
		/// </summary>
		static void Fill(TermList list, params string[] keys)
		{
			foreach (var key in keys) list.Add(new Term(key));
		}

		/// <summary>
		/// Pads a list to the count the code indexes, each added term named after its list and place.
		/// </summary>
		static void Pad(TermList list, int count)
		{
			while (list.Count < count) list.Add(new Term($"{list.list_name} {list.Count}"));
		}
	}
}
