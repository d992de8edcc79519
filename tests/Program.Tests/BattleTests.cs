using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
	/// The battle with the slime of the start island, from a new game: the hero walks into it, the battle layer opens,
	/// and its windows are answered as a player's taps answer them.
	/// </summary>
	[Collection("DataBase")]
	public class BattleTests : IDisposable
	{
		const int SlimeEvent = 41, Potion = 40, SlimeExp = 10;

		readonly string folder = Path.Combine(Path.GetTempPath(), "battle-tests-" + Guid.NewGuid().ToString("N"));
		readonly FileManager saved_file_manager = DataManager.fileManager;
		readonly FileManager saved_saves_manager = ApplicationSettings.GetFileManagerFor(FileUsageContext.Saves);
		readonly PlayerInfo[] saved_player_infos = DataBase.playerInfos;
		static DoomAndDestiny3.DoomAndDestiny3Game game;

		// Runs frames until the condition holds (two minutes at most: the map's waits count real time).
		static void run_until(Func<bool> condition)
		{
			var clock = Stopwatch.StartNew();
			while (!condition() && clock.Elapsed < TimeSpan.FromMinutes(2))
				game.RunOneFrame();
			Assert.True(condition());
		}

		static T field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
		}

		/// <summary>
		/// A new game on the start island, in a save folder of the test's own, as the title's save-slot window starts one
		/// (Scene_Title.do_play on a new slot), on the database the game ships (other tests put tables of their own in
		/// its place); it runs until the start event has faded the map in.
		/// </summary>
		public BattleTests()
		{
			game = GameHost.Start();
			// The game's start ends on the title (or on the map of an earlier game); a test may have left no scene.
			run_until(() => SceneManager._xna_game != null);
			if (SceneManager.scene == null)
				SceneManager.change_scene(new Scene_Title());
			run_until(() => SceneManager.scene is Scene_Title or Scene_Map);
			foreach (var _ in DataBase.load_database_proc()) { }
			DataManager.fileManager = new FileManager_StorageFolder(folder);
			ApplicationSettings.SetFileManagerFor(FileUsageContext.Saves, DataManager.fileManager);
			DataBase.playerInfos = new PlayerInfo[0];
			GameLogic.playerInfo = new PlayerInfo { name = "Battle" };
			DataManager.add_playerworld(GameLogic.playerInfo);
			typeof(Scene_Title).GetMethod("do_play", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Scene_Title(), new object[] { -1, null });
			run_until(() => SceneManager.scene is Scene_Map { spriteset: not null } && GameLogic.map.events[1].erased && !GameLogic.system.game_gui_disabled);
		}

		// Back to a title with no slots, as a new process has it.
		public void Dispose()
		{
			SceneManager.clear();
			SceneManager.change_scene(new Scene_Title());
			DataManager.fileManager = saved_file_manager;
			ApplicationSettings.SetFileManagerFor(FileUsageContext.Saves, saved_saves_manager);
			DataBase.playerInfos = saved_player_infos;
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		static SceneLayer_Battle battle => SceneManager.scene.layers.OfType<SceneLayer_Battle>().FirstOrDefault();

		// The hero walks into the slime until the battle opens, and chooses to fight.
		static SceneLayer_Battle touch_the_slime()
		{
			var player = GameLogic.players[0];
			var slime = GameLogic.map.events[SlimeEvent];
			run_until(() =>
			{
				if (battle == null) player.move_toward_xy((int)slime.x, (int)slime.y);
				return battle?.party_command_window != null;
			});
			// The party's command opens once the first actor's turn has come.
			run_until(() => GameLogic.get_appropriate_battlemanager(0).actor != null);
			choose(battle.party_command_window, ":fight");
			return battle;
		}

		static void choose(Window_Command window, string symbol)
		{
			run_until(() => window.active && window.is_open);
			window.select_symbol(symbol);
			window.process_ok();
		}

		// The first entry of the list window (or the first target of the status window) once it takes input.
		static void choose_first(Window_Selectable window)
		{
			run_until(() => window.active && window.visible);
			window.select(0);
			window.process_ok();
		}

		static void attack(SceneLayer_Battle battle)
		{
			choose(battle.actor_command_window, ":attack");
			choose_first(battle.status_window);
		}

		static int potions => GameLogic.parties[0].item_number(GameLogic.implementItem(Potion));

		[Fact]
		public void The_slime_falls_to_attacks_and_a_potion_gives_exp_and_drops_a_potion_and_is_gone_from_the_map()
		{
			var hero = (Game_Actor)GameLogic.players[0].actor;
			int exp = hero.exp;
			var battle = touch_the_slime();

			// The slime (4 HP) hits back after each turn; the hero (3 HP) drinks the potion it starts with after two.
			attack(battle);
			attack(battle);
			run_until(() => battle.actor_command_window.active);
			Assert.Equal(1, hero.hp);
			choose(battle.actor_command_window, ":item");
			var items = field<Window_BattleItem>(battle, "item_window");
			choose_first(items);
			choose_first(items);
			choose_first(battle.status_window);
			attack(battle);
			attack(battle);

			run_until(() => out_of_battle() && GameLogic.map.events[SlimeEvent].erased);
			Assert.Equal(exp + SlimeExp, hero.exp);
			// The potion it drops lies where it fell; the hero walks there and picks it up.
			var player = GameLogic.players[0];
			var slime = GameLogic.map.events[SlimeEvent];
			run_until(() =>
			{
				player.move_toward_xy((int)slime.x, (int)slime.y);
				return potions == 1;
			});
		}

		static bool out_of_battle() => battle == null && !GameLogic.parties[0].in_battle;

		[Fact]
		public void A_lost_battle_respawns_the_hero_healed_on_the_island_and_the_screen_fades_back_in()
		{
			var player = GameLogic.players[0];
			var battle = touch_the_slime();
			for (int turn = 0; turn < 3; turn++)
				attack(battle);

			// The defeat fades out, places template 599 where the hero fell and respawns it with its HP back; common event
			// 408 fades the screen back in.
			run_until(() => GameLogic.world.paused);
			run_until(() => !GameLogic.world.paused && GameLogic.screen.brightness == 255);
			Assert.True(out_of_battle());
			Assert.Equal(player.actor.mhp, player.actor.hp);
			Assert.True(player.actor.alive);
			Assert.Equal(6, GameLogic.island.island_id);
			Assert.False(player.swimming);
			Assert.Contains(GameLogic.map.events.Values, e => e.template?.id == 599);
			Assert.False(GameLogic.map.events[SlimeEvent].erased);
		}
	}
}
