using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.Windows;
using Xunit;

namespace Program.Tests
{
	/// <summary>
	/// The game's start as a player sees it: the game made as Main makes it runs frame by frame to the title,
	/// and New Game goes through the title's windows to the map; the slots and saves a player makes from there.
	/// </summary>
	[Collection("DataBase")]
	public class StartTests : NewGameTests
	{
		[Fact]
		public void New_game_from_the_title_goes_through_the_save_slot_window_to_the_map_of_the_start_island()
		{
			var title = to_title();

			// The title's command window: New Game, confirmed as OK does.
			var commands = field<Window_TitleCommand>(title, "command_window");
			commands.select_symbol(":new_game");
			commands.process_ok();

			// The save-slot window opens once the title's animation ends; the first slot is empty: its button
			// opens the new game window.
			run_until(() => field<Window_Selection_Player_MK2>(title, "select_player_popup_window") != null);
			var slots = field<Window_Selection_Player_MK2>(title, "select_player_popup_window");
			field<Control_PlayerSlotPanel[]>(slots, "playerSlotPanels")[0].continue_button.invoke_clicked_handler(Point.Zero);
			var new_game = slots.new_game_window;
			Assert.NotNull(new_game);

			// The second hero, then OK: the slot is created and the game starts.
			field<Control_Button_WithIcon[]>(new_game, "character_button_array")[1].invoke_clicked_handler(Point.Zero);
			new_game.ok_button.invoke_clicked_handler(Point.Zero);
			// The map starts and fades in.
			run_until(() => SceneManager.scene is Scene_Map { spriteset: not null } && PELRILOR.Drawing.Graphics.brightness == 255);

			Assert.Equal(new_game.current_feature.name, Assert.Single(PELRILOR.Rpg.DataBase.playerInfos).name);
			Assert.Equal(6, GameLogic.island.island_id);
			Assert.Equal(2, GameLogic.parties[0].battle_actors[0]);

			// The start event (the bookmark's event 1) turns the interface on and erases itself: the clock shows.
			var map = (Scene_Map)SceneManager.scene;
			run_until(() => !GameLogic.system.game_gui_disabled && map.clock_spriteset.visible);
			Assert.True(GameLogic.map.events[1].erased);

			// The hero stands on the island's land and walks a few cells east on it, on foot.
			var player = GameLogic.players[0];
			Assert.False(player.swimming);
			int x = (int)player.x, y = (int)player.y;
			run_until(() =>
			{
				if (player.x < x + 4) player.move_toward_xy(x + 4, y);
				return player.x == x + 4 && !player.moving;
			});
			Assert.False(player.swimming);
			Assert.Equal(y, player.y);
		}

		[Fact]
		public void An_effects_volume_set_while_the_music_slider_previews_is_kept_when_the_preview_ends()
		{
			var title = to_title();
			float music = GameLogic.options.music_volume, effects = GameLogic.options.effects_volume;
			var commands = field<Window_TitleCommand>(title, "command_window");
			commands.select_symbol(":options");
			commands.process_ok();
			var options = field<Window_DB_Options>(title, "options_window");
			run_until(() => options.is_open);
			try
			{
				// Music lowered (for 15 frames its value previews as the effects volume), then Effects at once.
				field<Control_SoundSlider>(options, "bgm_slider").decrease();
				var slider = field<Control_SoundSlider>(options, "effects_slider");
				slider.decrease();
				slider.decrease();
				float chosen = GameLogic.options.effects_volume;
				for (int i = 0; i < 20; i++)
					game.RunOneFrame();
				Assert.Equal(chosen, GameLogic.options.effects_volume);
			}
			finally
			{
				field<Control_Button>(options, "back_button").invoke_clicked_handler(Point.Zero);
				run_until(() => field<Window_DB_Options>(title, "options_window") == null);
				GameLogic.options.music_volume = music;
				GameLogic.options.effects_volume = effects;
				DataManager.apply_save_options();
			}
		}

		[Fact]
		public void Resting_at_the_fireplace_saves_its_day_which_the_load_window_lists_and_loads_and_so_does_Continue()
		{
			to_title();

			// A new slot, started as the save-slot window starts it once the new game window is confirmed.
			var info = new PlayerInfo { name = "Rest" };
			DataManager.add_playerworld(info);
			typeof(Scene_Title).GetMethod("command_continue", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(SceneManager.scene, new object[] { info });
			run_until(() => SceneManager.scene is Scene_Map { spriteset: not null } && !GameLogic.system.game_gui_disabled);
			try
			{
				// The hero walks north until the fireplace stops him, and rests there (the action button): the day is saved.
				var player = GameLogic.players[0];
				float stop = -1;
				run_until(() =>
				{
					if (player.moving) return false;
					if (player.y == stop) return true;
					stop = player.y;
					player.move_toward_xy(48, 37);
					return false;
				});
				Assert.True(player.check_action_event());
				int day = GameLogic.variables[11];
				run_until(() => DataManager.fileManager.FileExists(info.GetDailySaveDirectory(day) + ".zip") && !DataManager.saving_to_disk);
				Assert.Equal(day, GameLogic.variables[(int)VariableIndex.LastFireplace]);

				// The load window lists the day; loading it brings the hero back by the fireplace, with the party and its hit points.
				var window = new Window_SaveFiles_Days(DataManager.fileManager, false, null);
				var listed = field<System.Collections.Generic.List<Control_SaveSlotPanel.SaveFileDataInfo>>(window, "savefile_datas").Single(x => x.day == day);
				window.dispose();
				int hero = GameLogic.parties[0].battle_actors[0];
				player.moveto(48, 48, player.z);
				GameLogic.actors[hero].hp = 1;
				Assert.Equal(LoadFileError.None, DataManager.try_load_day_from_file(info, listed.day, listed.filename));
				Assert.Equal(stop, GameLogic.players[0].y);
				Assert.Equal(new[] { hero }, GameLogic.parties[0].battle_actors);
				Assert.Equal(GameLogic.actors[hero].mhp, GameLogic.actors[hero].hp);
				// The day's save is also the slot's latest save (day -1), which Continue loads; the slot is no longer new.
				GameLogic.variables[(int)VariableIndex.LastFireplace] = -1;
				Assert.Equal(LoadFileError.None, DataManager.try_load_day_from_file(info, -1, null));
				Assert.Equal(day, GameLogic.variables[(int)VariableIndex.LastFireplace]);
				DataManager.update_saved_games();
				Assert.False(DataBase.playerInfos.Single(x => x.name == "Rest").newPlayer);
			}
			finally
			{
				SceneManager.clear();
				SceneManager.change_scene(new Scene_Title(true));
				run_until(() => SceneManager.scene is Scene_Title);
				DataManager.remove_player_slot(info);
			}
		}

		[Fact]
		public void A_slot_renamed_from_the_save_slot_window_shows_its_new_name_there_and_on_disk_and_once_removed_leaves_both()
		{
			var title = to_title();
			DataManager.add_playerworld(new PlayerInfo { name = "Anna" });
			var commands = field<Window_TitleCommand>(title, "command_window");
			commands.select_symbol(":new_game");
			commands.process_ok();
			run_until(() => field<Window_Selection_Player_MK2>(title, "select_player_popup_window") != null);
			var slots = field<Window_Selection_Player_MK2>(title, "select_player_popup_window");
			var panel = field<Control_PlayerSlotPanel[]>(slots, "playerSlotPanels").Single(x => x.info?.name == "Anna");
			try
			{
				// The slot's Rename asks for the name; the new one is typed and confirmed.
				string old_folder = panel.info.GetMainDirectory();
				panel.rename_pressed(panel.info);
				run_until(() => slots.popup_window is Window_Pop_Text);
				var prompt = (Window_Pop_Text)slots.popup_window;
				prompt.textbox.text = "Dora";
				prompt.ok_button.invoke_clicked_handler(Point.Zero);
				run_until(() => DataBase.playerInfos.Contains(panel.info) && panel.info.name == "Dora");

				Assert.DoesNotContain(DataBase.playerInfos, x => x.name == "Anna");
				Assert.True(DataManager.fileManager.DirectoryExists(panel.info.GetMainDirectory()));
				Assert.False(DataManager.fileManager.DirectoryExists(old_folder));

				// The slot's Remove, confirmed: the slot leaves the list, the window and the disk.
				var dora = field<Control_PlayerSlotPanel[]>(slots, "playerSlotPanels").Single(x => x.info?.name == "Dora");
				string folder = dora.info.GetMainDirectory();
				dora.remove_pressed(dora.info);
				Assert.DoesNotContain(DataBase.playerInfos, x => x.name == "Dora");
				Assert.DoesNotContain(field<Control_PlayerSlotPanel[]>(slots, "playerSlotPanels"), x => x.info?.name == "Dora");
				Assert.False(DataManager.fileManager.DirectoryExists(folder));
			}
			finally
			{
				foreach (var slot in DataBase.playerInfos.Where(x => x.name == "Anna" || x.name == "Dora").ToArray())
					DataManager.remove_player_slot(slot);
				slots.cancel_button.invoke_clicked_handler(Point.Zero);
			}
		}
	}
}
