using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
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
	/// Tests that play the start island as a player does: each test plays a new game of the database the game ships,
	/// in a save folder of its own, as the title's save-slot window starts one (Scene_Title.do_play on a new slot),
	/// from whatever state an earlier test left, and ends at a title with the game's own saves back.
	/// </summary>
	public abstract class NewGameTests : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "new-game-tests-" + Guid.NewGuid().ToString("N"));
		readonly FileManager saved_saves_manager, saved_file_manager;
		readonly PlayerInfo[] saved_player_infos;
		protected static DoomAndDestiny3.DoomAndDestiny3Game game = GameHost.Start();

		// The game's start has run to the title (it loads the slots and makes the save folder's file manager).
		protected NewGameTests()
		{
			to_title();
			saved_saves_manager = ApplicationSettings.GetFileManagerFor(FileUsageContext.Saves);
			saved_file_manager = DataManager.fileManager;
			saved_player_infos = DataBase.playerInfos;
		}

		public virtual void Dispose()
		{
			to_title();
			DataManager.fileManager = saved_file_manager;
			ApplicationSettings.SetFileManagerFor(FileUsageContext.Saves, saved_saves_manager);
			DataBase.playerInfos = saved_player_infos;
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		// Runs frames until the condition holds (two minutes at most: the map's waits count real time).
		protected static void run_until(Func<bool> condition)
		{
			var clock = Stopwatch.StartNew();
			while (!condition() && clock.Elapsed < TimeSpan.FromMinutes(2))
				game.RunOneFrame();
			Assert.True(condition());
		}

		protected static T field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
		}

		// A private method of the owner called as its window or screen calls it.
		protected static void call(object owner, string name, params object[] args)
		{
			owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
		}

		// The player stands at (x, y) on the ground (or the water), turned in direction d.
		protected static void stand(Game_Player player, int x, int y, int d)
		{
			player.moveto(x, y, Math.Max(GameLogic.map.map.calc_land_height(x, y, GameLogic.map.depth - 1), WaterSettings.water_z));
			player.sett_direction(d);
		}

		// A new slot played from the title; the start event has turned the interface on.
		protected Game_Player new_game()
		{
			to_title();
			DataBase.fileManager = new FileManager_TitleContainer("DataBase");
			foreach (var _ in DataBase.load_database_proc()) { }
			// The game's start hands the loaded system to the sounds (DoomAndDestiny3Game), which a unit test may have replaced.
			Sound.data_system = DataBase.system;
			Directory.CreateDirectory(folder);
			DataManager.fileManager = new FileManager_StorageFolder(folder);
			ApplicationSettings.SetFileManagerFor(FileUsageContext.Saves, DataManager.fileManager);
			DataBase.playerInfos = new PlayerInfo[0];
			GameLogic.playerInfo = new PlayerInfo { name = "Tester" };
			DataManager.add_playerworld(GameLogic.playerInfo);
			play();
			Assert.True(GameLogic.map.events[1].erased);
			return GameLogic.players[0];
		}

		// The title plays the chosen slot as its save-slot window does (Scene_Title.do_play): a new game on the start
		// map, or the slot's last save (Continue).
		protected void play()
		{
			var title = to_title();
			title.GetType().GetMethod("do_play", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(title, new object[] { -1, null });
			run_until(() => SceneManager.scene is Scene_Map { spriteset: not null } && !GameLogic.system.game_gui_disabled);
		}

		// The title with its commands ready: the game's start runs to it, and a map or no scene that an earlier test left
		// gives way to it, as the pause menu's "to title" does.
		private protected static Scene_Title to_title()
		{
			run_until(() => SceneManager.scene is Scene_Title || DoomAndDestiny3.GamePlatform.AchievementProvider != null && !(SceneManager.scene is Scene_PreLoading));
			if (!(SceneManager.scene is Scene_Title))
			{
				SceneManager.clear();
				SceneManager.change_scene(new Scene_Title(true));
			}
			run_until(() => SceneManager.scene is Scene_Title t && field<Window_TitleCommand>(t, "command_window") is { is_open: true, active: true });
			return (Scene_Title)SceneManager.scene;
		}
	}
}
