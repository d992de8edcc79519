using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DoomAndDestiny3;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.Storage;
using PELRILOR.Windows;
using Xunit;

namespace Program.Tests
{
	/// <summary>
	/// The scene stack of SceneManager, and the save slots and saves DataManager keeps in a folder. They use the
	/// game's static state (the current scene, the database, the saves file manager), so each test sets what it uses
	/// and puts it back.
	/// </summary>
	[Collection("DataBase")]
	public class SceneTests : IDisposable
	{
		// The game's first frame makes the platform's service provider, which each test puts back as it found it.
		static SceneTests() => GameHost.Start();

		readonly string folder = Path.Combine(Path.GetTempPath(), "scene-tests-" + Guid.NewGuid().ToString("N"));
		readonly FileManager saved_file_manager = DataManager.fileManager;
		readonly FileManager saved_saves_manager = ApplicationSettings.GetFileManagerFor(FileUsageContext.Saves);
		readonly PlatformServiceProvider_Base saved_provider = GameLogic.serviceprovider;
		readonly PlayerInfo[] saved_player_infos = DataBase.playerInfos;
		readonly Game_System saved_system = GameLogic.system;

		public SceneTests()
		{
			Directory.CreateDirectory(folder);
			no_current_scene();
		}

		// The scenes a test (or the shared game) left current or stacked are torn down by one more frame (a frame
		// needs a current scene), then no scene is current.
		static void no_current_scene()
		{
			if (SceneManager.scene != null)
			{
				SceneManager.clear();
				var log = new List<string>();
				SceneManager.change_scene(new LoggedScene("end", false, log));
				for (int n = 0; n < 100 && log.Count == 0; n++)
					frame();
				SceneManager._scene = null;
			}
		}

		public void Dispose()
		{
			no_current_scene();
			DataManager.fileManager = saved_file_manager;
			ApplicationSettings.SetFileManagerFor(FileUsageContext.Saves, saved_saves_manager);
			GameLogic.serviceprovider = saved_provider;
			DataBase.playerInfos = saved_player_infos;
			GameLogic.system = saved_system;
			DataManager.files_to_send.Clear();
			DataManager.cloud_operations_running = false;
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		/// <summary>
		/// A scene with no windows that writes each step of its life into a shared log instead of drawing.
		/// </summary>
		class LoggedScene : Scene_Base
		{
			readonly string name;
			readonly bool sleeps;
			readonly List<string> log;

			public LoggedScene(string name, bool sleeps, List<string> log)
			{
				this.name = name;
				this.sleeps = sleeps;
				this.log = log;
			}

			protected override bool can_sleep => sleeps;
			protected override IEnumerable<Window_Base> get_all_windows() => Enumerable.Empty<Window_Base>();
			protected override void clear_all_windows() { }

			internal override void start() { terminated = false; log.Add(name + " start"); }
			internal override void post_start() { }
			internal override void update() { log.Add(name + " update"); sceneFiberData.yielding = true; }
			protected override void send_to_stack() { log.Add(name + " sleep"); }
			protected override void resume_from_stack() { log.Add(name + " resume"); }
			internal override void terminate() { terminated = true; log.Add(name + " terminate"); }
		}

		static void frame() => SceneManager.update();

		[Fact]
		public void A_stacked_scene_sleeps_under_the_new_one_and_resumes_when_it_returns()
		{
			GameLogic.system = new Game_System();
			var log = new List<string>();
			var title = new LoggedScene("title", true, log);
			var load = new LoggedScene("load", false, log);

			SceneManager.change_scene(title);
			frame();
			SceneManager.stack_scene(load);
			Assert.Same(load, SceneManager.scene);
			Assert.True(SceneManager.in_stack(title));
			// The frame after the push only puts the scene below to sleep; the new scene starts on the next.
			frame();
			frame();
			SceneManager.@return();
			Assert.Same(title, SceneManager.scene);
			frame();
			frame();

			Assert.Equal(new[] { "title start", "title update", "title sleep", "load start", "load update",
				"load terminate", "title resume", "title update" }, log);
			Assert.False(SceneManager.in_stack(load));
		}

		[Fact]
		public void A_changed_or_stacked_scene_that_cannot_sleep_is_torn_down_and_starts_again()
		{
			GameLogic.system = new Game_System();
			var log = new List<string>();
			var map = new LoggedScene("map", false, log);
			var menu = new LoggedScene("menu", false, log);
			var title = new LoggedScene("title", false, log);

			SceneManager.change_scene(map);
			frame();
			SceneManager.stack_scene(menu);
			frame();
			frame();
			SceneManager.@return();
			frame();
			frame();
			// A change replaces the current scene without keeping it: it is torn down once and never resumed.
			SceneManager.change_scene(title);
			frame();
			frame();

			Assert.Equal(new[] { "map start", "map update", "map terminate", "menu start", "menu update",
				"menu terminate", "map start", "map update", "map terminate", "title start", "title update" }, log);
			Assert.Same(title, SceneManager.scene);
			Assert.False(SceneManager.in_stack(map));
		}

		[Fact]
		public void Clearing_the_stack_tears_down_every_stacked_scene_with_the_current_one()
		{
			GameLogic.system = new Game_System();
			var log = new List<string>();
			var map = new LoggedScene("map", true, log);
			var pause = new LoggedScene("pause", false, log);

			SceneManager.change_scene(map);
			frame();
			SceneManager.stack_scene(pause);
			frame();
			frame();
			// Going back to the title from the pause menu: the map under it goes too.
			SceneManager.clear();
			SceneManager.change_scene(new LoggedScene("title", false, log));
			frame();
			frame();

			Assert.Equal(new[] { "map start", "map update", "map sleep", "pause start", "pause update",
				"pause terminate", "map terminate", "title start", "title update" }, log);
			Assert.True(map.terminated);
		}

		// The save slots: a folder per player named "<readable name>_<Base64 of the name>" with its info.bin.

		void use_save_folder()
		{
			DataManager.fileManager = new FileManager_StorageFolder(folder);
			ApplicationSettings.SetFileManagerFor(FileUsageContext.Saves, DataManager.fileManager);
			GameLogic.system = new Game_System();
			GameLogic.serviceprovider = new GooglePlayServiceProvider(null, Path.Combine(folder, "cloud"));
			DataBase.playerInfos = new PlayerInfo[0];
		}

		// The game's start as Main does it (GameHost), run frame by frame until DataManager.init has loaded the database
		// the game ships (with the window, graphics and content the save's character preview draws with); then the saves
		// go to the test's folder.
		void start_game()
		{
			var game = GameHost.Start();
			for (int frame = 0; frame < 600 && !DataManager.initialized; frame++)
				game.RunOneFrame();
			Assert.True(DataManager.initialized);
			use_save_folder();
		}

		// A new game for a new slot, as the title's save-slot window starts it (Scene_Title.do_play, without the map scene).
		void new_game(string name)
		{
			start_game();
			GameLogic.playerInfo = new PlayerInfo { name = name };
			DataManager.add_playerworld(GameLogic.playerInfo);
			DataManager.setup_new_game();
		}

		[Fact]
		public void A_damaged_autosave_loads_from_its_backup_and_a_damaged_day_save_does_not_load()
		{
			new_game("Bob");
			GameLogic.variables[5] = 1;
			Assert.True(DataManager.save_game(false));
			GameLogic.variables[5] = 2;
			Assert.True(DataManager.save_game(false));
			Assert.True(DataManager.save_game(false, 4));
			string autosave = Path.Combine(folder, GameLogic.playerInfo.GetDailySaveDirectory(-1) + ".zip");
			File.WriteAllBytes(autosave, new byte[] { 1, 2, 3 });
			File.WriteAllBytes(Path.Combine(folder, GameLogic.playerInfo.GetDailySaveDirectory(4) + ".zip"), new byte[] { 1, 2, 3 });
			GameLogic.variables[5] = 0;

			// The day 4 save rotated the second autosave to the first backup (_bk_0).
			Assert.Equal(LoadFileError.None, DataManager.try_load_day_from_file(GameLogic.playerInfo, -1, null));
			Assert.Equal(2, GameLogic.variables[5]);
			Assert.Equal(LoadFileError.ExceptionWhileOpeningZip, DataManager.try_load_day_from_file(GameLogic.playerInfo, 4, null));
			Assert.Equal(LoadFileError.FileNotFound, DataManager.try_load_day_from_file(GameLogic.playerInfo, 5, null));
		}

		[Fact]
		public void A_damaged_slot_save_is_not_loaded()
		{
			new_game("Bob");
			File.WriteAllBytes(Path.Combine(folder, "Save_01.zip"), new byte[] { 1, 2, 3 });

			// The load window (Scene_Load) plays the buzzer and stays instead of starting the map.
			Assert.False(DataManager.load_game_slot(0));
		}

		[Fact]
		public void The_slot_list_is_read_back_from_the_player_folders_in_its_order()
		{
			use_save_folder();
			DataManager.add_playerworld(new PlayerInfo { name = "Anna" });
			DataManager.add_playerworld(new PlayerInfo { name = "Bob" });
			// Numbered slot folders, names that are not "<name>_<Base64>" and deleted ("_") players are not slots.
			Directory.CreateDirectory(Path.Combine(folder, "Save_01"));
			Directory.CreateDirectory(Path.Combine(folder, "nounderscore"));
			var deleted = new PlayerInfo { name = "Carl", deleted = true };
			Directory.CreateDirectory(Path.Combine(folder, deleted.GetMainDirectory()));

			Assert.Equal(new[] { "Anna", "Bob" }, DataBase.playerInfos.Select(x => x.name));
			Assert.All(DataBase.playerInfos, x => Assert.True(x.newPlayer));

			// A save inside a slot makes it a player with a game to continue; the list keeps its order.
			var anna = DataBase.playerInfos[0];
			File.WriteAllBytes(Path.Combine(folder, anna.GetDailySaveDirectory(-1) + ".zip"), new byte[] { 1 });
			DataBase.playerInfos = DataBase.playerInfos.Reverse().ToArray();
			DataManager.update_saved_games();
			Assert.Equal(new[] { "Bob", "Anna" }, DataBase.playerInfos.Select(x => x.name));
			Assert.False(DataBase.playerInfos[1].newPlayer);
			Assert.Equal(anna.GetMainDirectory(), Path.GetFileName(DataBase.playerInfos[1].ActualFolder));
		}

		[Fact]
		public void A_name_with_a_slash_in_its_Base64_is_one_slot_folder_read_back_by_its_name()
		{
			use_save_folder();
			// "Zoé" is "Wm/DqQ==" in Base64.
			var zoe = new PlayerInfo { name = "Zoé" };
			DataManager.add_playerworld(zoe);

			Assert.Equal("Zoé", Assert.Single(DataBase.playerInfos).name);
			Assert.Equal(zoe.GetMainDirectory(), Path.GetFileName(DataBase.playerInfos[0].ActualFolder));
		}

		// A mail server on this machine that takes one mail and answers every other command with 250.
		static string receive_one_mail(TcpListener listener)
		{
			using var client = listener.AcceptTcpClient();
			using var stream = client.GetStream();
			var reader = new StreamReader(stream);
			var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
			var mail = new StringBuilder();
			writer.WriteLine("220 test");
			for (string line; (line = reader.ReadLine()) != null && line != "QUIT";)
			{
				if (line == "DATA")
				{
					writer.WriteLine("354 go on");
					while ((line = reader.ReadLine()) != ".")
						mail.AppendLine(line);
				}
				writer.WriteLine("250 ok");
			}
			return mail.ToString();
		}

		[Fact]
		public void An_error_report_goes_with_its_saves_to_the_mail_server_the_start_options_name()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var mail = Task.Run(() => receive_one_mail(listener));
			ApplicationSettings.startup_options["smtp_host"] = "127.0.0.1";
			ApplicationSettings.startup_options["smtp_port"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
			try
			{
				new_game("Anna");
				Assert.True(DataManager.save_game(false));

				// what the report from the options sends, without its windows
				var attachments = ErrorReportManager.PrepareAttachmentsForErrorReport(false, 4, false, true, out var fm);
				ErrorReportManager.email_send("board@example", "V: 1 it broke", "on the title", attachments.ToArray(), fm);

				// Waited for on this thread: the game's own thread (MonoGame's UI thread) runs the tests after this one.
				Assert.True(mail.Wait(TimeSpan.FromSeconds(10)));
				var received = mail.Result;
				Assert.Contains("Subject: V: 1 it broke", received);
				Assert.Contains("name=Save.ddws", received);
			}
			finally
			{
				ApplicationSettings.startup_options.Remove("smtp_host");
				ApplicationSettings.startup_options.Remove("smtp_port");
				listener.Stop();
			}
		}
	}
}
