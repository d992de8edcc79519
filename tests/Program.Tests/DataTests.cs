using System;
using System.IO;
using System.Linq;
using System.Text;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Sprites;
using PELRILOR.Storage;
using Xunit;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace Program.Tests
{
	/// <summary>
	/// The database and content the game ships (DataBase/ and Content/, copied beside the program), read the way the game
	/// reads them.
	/// </summary>
	[Collection("DataBase")]
	public class DataTests
	{
		[Fact]
		public void The_shipped_database_loads_to_its_end_and_every_file_reads_back_unchanged()
		{
			var log = new MemoryStream();
			var saved_output = MyDebug.OutputStream;
			MyDebug.OutputStream = new StreamWriter(log) { AutoFlush = true };
			try
			{
				// As Platform.Initialize registers it: the DataBase folder beside the program.
				DataBase.fileManager = new FileManager_TitleContainer("DataBase");
				Assert.Equal("Item_Dictionary", DataBase.load_database_proc().Last());
			}
			finally
			{
				MyDebug.OutputStream = saved_output;
			}
			// load_data and load_datas log a file they could not open or read, and fall back.
			var text = Encoding.UTF8.GetString(log.ToArray());
			Assert.DoesNotContain("Exception in DataBase.load_data", text);
			Assert.DoesNotContain("Could not load file", text);
			Assert.Equal(DataBase.version, DataBase.system.version_id);
			Assert.Equal("Nigel", (string)DataBase.actors[DataBase.system.party_members[0]].name);
			Assert.Contains(DataBase.world.islands[6].bookmarks, x => x.island_id == 6 && x.event_id != 0);

			// load_datas skips a row that fails to read, so each table must also write back to the bytes it was read from.
			ReadsBack<SystemRpg>("Data/System");
			ReadsBack<Terms>("Data/Terms");
			ReadsBack<LocalDictionary>("Data/Dictionary_eng");
			ReadsBack<World>("Data/World");
			ReadsBack<Island.LocalContents>("Islands/000006/LocalContents");
			ReadsBack<SDictionary<int, string>>("Data/SeHashTable");
			TableReadsBack<ColoredList>("Extra");
			TableReadsBack<Actor>("Actors");
			TableReadsBack<Class>("Classes");
			TableReadsBack<Skill>("Skills");
			TableReadsBack<Item>("Items");
			TableReadsBack<Troop>("Troops");
			TableReadsBack<State>("States");
			TableReadsBack<Animation>("Animations");
			TableReadsBack<TileInfo>("Tiles");
			TableReadsBack<Talent>("Talents");
			TableReadsBack<EventTemplate>("EventTemplate");
			TableReadsBack<CommonEvent>("CommonEvents");
			TableReadsBack<EventFilter>("EventFilters");
			TableReadsBack<BattleClip>("Clips");
			TableReadsBack<Quest>("Quests");
			TableReadsBack<Achievement>("Achievements");
			TableReadsBack<Particle>("Particles");
			TableReadsBack<ParticleGenerator>("ParticleGenerators");
			TableReadsBack<Biome>("Biomes");
			TableReadsBack<AntFamily>("AntFamilies");
			TableReadsBack<GenerationPattern>("GenerationPatterns");
			TableReadsBack<AntEventSet>("AntEventSets");
			TableReadsBack<AreaInfo>("Areas");
			TableReadsBack<Prefab>("Prefabs");
			TableReadsBack<Item>("PlaceableTiles");
			TableReadsBack<Item>("PlaceableEvents");

			// The start island's outside map, read as the island loads a level (its navigation mesh with it), writes
			// back to the bytes the game's writer wrote.
			var map = DataBase.world.islands[6].setup_map(10, true);
			Assert.Equal(DataBase.fileManager.getBytes("Islands/000006/10.bin"), Written(map.binary_write));
		}

		static void ReadsBack<T>(string path) where T : IBinarizable, new()
		{
			var bytes = DataBase.fileManager.getBytes(path + ".bin");
			var read = DataBase.fileManager.readFromFile<T>(path + ".bin");
			Assert.Equal(bytes, Written(w => read.binary_write(w)));
		}

		static void TableReadsBack<T>(string name) where T : IBinarizable, new()
		{
			var bytes = DataBase.fileManager.getBytes("Data/" + name + ".bin");
			T[] rows;
			using (var reader = DataBase.fileManager.OpenStreamBinaryReadMemory("Data/" + name + ".bin"))
				rows = reader.ReadNonNullArrayOfBin<T>();
			Assert.Equal(bytes, Written(w => w.WriteValueArray<T>(rows)));
		}

		static byte[] Written(Action<BinaryWriter> write)
		{
			var memory = new MemoryStream();
			write(new BinaryWriter(memory));
			return memory.ToArray();
		}

		/// <summary>
		/// The game started as Main starts it (GameHost), run for a frame: its Initialize loads the font, the placeholder
		/// texture and the system data through the game's content manager and file managers.
		/// </summary>
		static void StartGame()
		{
			GameHost.Start();
		}

		[Fact]
		public void The_content_loads_through_the_games_content_manager()
		{
			StartGame();

			Assert.True(Font.default_spritefont.MeasureString("New Game").X > 0);
			Assert.Equal('*', Font.default_spritefont.DefaultCharacter);

			// A picture that is not shipped is the blank placeholder; the window colours are read from its pixel data.
			var skin = GraphicCache.system("gui_window_game");
			Assert.True(GraphicCache.IsMissing(skin));
			Assert.Equal(XnaColor.White, (XnaColor)Bitmap.text_color(0));
			Assert.Equal(XnaColor.Black, (XnaColor)Bitmap.ui_color(0));

			// The title's first scene lays out and animates every picture its layout file names.
			var title = new Spriteset_TitleAnimation(null);
			title.update();
			title.dispose();
		}
	}
}
