using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.SpriteSet;
using PELRILOR.Storage;
using PELRILOR.Windows;
using Xunit;

namespace Program.Tests
{
	/// <summary>
	/// The start map played as the player plays it: building from the quick bar, and the boat. Each test plays a new game
	/// of the database the game ships, with its saves in the test's folder, and ends at the title.
	/// </summary>
	[Collection("DataBase")]
	public class PlayTests : NewGameTests
	{
		// A tap on a slot of the quick bar (SpriteSet_QuickSlot.select_by_touch): on a horizontal bar the first tap selects
		// the slot and the second uses it.
		static void tap_quick_bar(int slot)
		{
			var bar = ((Scene_Map)SceneManager.scene).quickslot_windows[0];
			var select_by_touch = typeof(SpriteSet_QuickSlot).GetMethod("select_by_touch", BindingFlags.Instance | BindingFlags.NonPublic);
			select_by_touch.Invoke(bar, new object[] { slot });
			if (!GameLogic.temp.building_mode[0])
				select_by_touch.Invoke(bar, new object[] { slot });
		}

		[Fact]
		public void A_tile_and_an_event_built_from_the_quick_bar_are_on_the_map_after_a_save_and_continue()
		{
			var player = new_game();
			var actor = player.actor;
			// The crate south-east of the start gives a plank and a post on the A button.
			stand(player, 50, 50, 8);
			Assert.True(player.perform_interaction(true));
			var plank = GameLogic.implementItem(1060);
			var post = GameLogic.implementItem(2062);
			run_until(() => player.party.item_number(post) == 5);
			Assert.Equal(5, player.party.item_number(plank));

			// Both go to the quick bar (the inventory's Favorite); a slot starts building with its item, and a tap on the
			// preview places it in front of the player, using up one.
			actor.set_favorite_item(1, plank);
			actor.set_favorite_item(2, post);
			stand(player, 53, 53, 6);
			tap_quick_bar(2);
			Assert.True(GameLogic.temp.building_mode[0]);
			player.virtual_tryplacing = true;
			run_until(() => player.party.item_number(plank) == 4);
			Assert.Equal(60u, GameLogic.map.map.tiles[54, 53, WaterSettings.water_z + 1] / 48);
			player.building_mode_end();
			player.sett_direction(2);
			tap_quick_bar(3);
			player.virtual_tryplacing = true;
			// The event shows on the map from the next frames.
			run_until(() => GameLogic.map.events.Values.Any(e => e?.template.id == 62 && e.x == 53 && e.y == 54));
			Assert.Equal(4, player.party.item_number(post));
			player.building_mode_end();

			// Save and go to title from the pause menu, then Continue.
			var pause = new Scene_PauseMenu(0, Scene_Map.CannotSaveError.None);
			SceneManager.stack_scene(pause);
			run_until(() => field<Window_PauseMenuCommand>(pause, "command_window") is { is_open: true });
			pause.command_to_title();
			play();
			Assert.Equal(60u, GameLogic.map.map.tiles[54, 53, WaterSettings.water_z + 1] / 48);
			Assert.Single(GameLogic.map.events.Values, e => e?.template.id == 62 && e.x == 53 && e.y == 54);
			Assert.Equal(4, GameLogic.players[0].party.item_number(post));
		}

		static Building_Sprites_Lines building => ((Scene_Map)SceneManager.scene).building_windows.FirstOrDefault();

		// A plank's preview is rebuilt on each frame (its bitmap has no wall band); it still shows green on free ground.
		[Fact]
		public void The_plank_preview_in_front_of_the_hero_is_green()
		{
			var player = new_game();
			stand(player, 53, 53, 6);
			player.building_mode_start(GameLogic.implementItem(1060));
			run_until(() => building?.building_preview_sprite != null);
			game.RunOneFrame();
			Assert.Equal(new Microsoft.Xna.Framework.Color(0, 128, 0, 128), building.building_preview_sprite.color.original_color);
		}

		// With the interface unzoomed, the touch layout's strip stands at the right edge, and its selection frame over it.
		[Fact]
		public void The_building_selection_frame_sits_over_the_right_hand_strip()
		{
			var player = new_game();
			var ui = ((Scene_Map)SceneManager.scene).ui_viewport;
			ui.zoom = 1;
			ui.update_draw_transform();
			player.building_mode_start(GameLogic.implementItem(1060));
			run_until(() => building?.building_preview_sprite != null);
			Assert.True(InputManager.hybrid_ui);
			Assert.InRange(building.cursor_item.x, building.line_list[0].x, building.line_list[0].x + building.line_list[0].width);
		}

		// In the house, facing the wall, with the plank given a wall (a band under its top face): the indoor floor mode (no
		// band) turned off, as a gadget on the clock bar turns it off, rebuilds the preview, anchored at its full height as
		// on the frames after.
		[Fact]
		public void Indoors_the_rebuilt_wall_preview_keeps_its_anchor()
		{
			var player = new_game();
			player.reserve_transfer(100, 80.5f, 81.5f, 0, 2, Game_Player.TransferType.HardChange);
			run_until(() => GameLogic.map.map_id == 100 && !player.transferring);
			stand(player, 83, 80, 6);
			DataBase.tiles[60].wall_id = 60;
			player.building_mode_start(GameLogic.implementItem(1060));
			player.building_mode_PavimentiInterni = true;
			run_until(() => building?.building_preview_sprite != null);
			player.building_mode_PavimentiInterni = false;
			game.RunOneFrame();
			DataBase.tiles[60].wall_id = 0;
			Assert.Equal(GraphicSettings.tileSize + GraphicSettings.tileDepth, building.building_preview_sprite.oy);
		}

		[Fact]
		public void A_save_made_while_a_transfer_is_reserved_loads_with_its_target()
		{
			var player = new_game();
			player.reserve_transfer(100, 80.5f, 81.5f, 0, 2, Game_Player.TransferType.HardChange);
			var saved = Marshal.dump(DataManager.make_save_player());
			var loaded = Marshal.load<GameData_Player>(new MemoryStream(saved)).players[0];
			Assert.Equal((100, 80.5f, 81.5f, 0), (loaded.new_map_id, loaded.new_x, loaded.new_y, loaded.new_z));
		}

		[Fact]
		public void Four_gadgets_the_hero_owns_all_get_a_slot_on_the_clock_bar()
		{
			var player = new_game();
			var gadgets = Enumerable.Range(1, DataBase.items.Length - 1).Where(id => DataBase.items[id] != null && DataBase.items[id].menu_ok).Take(4).ToList();
			Assert.Equal(4, gadgets.Count);
			foreach (var id in gadgets)
				player.party.add_gadget(id);

			// The clock bar lays its gadget slots out on the next frames.
			run_until(() => !GameLogic.temp.daynight_clock_need_refresh);
			game.RunOneFrame();
			var clock = ((Scene_Map)SceneManager.scene).clock_spriteset;
			var slots = field<Microsoft.Xna.Framework.Rectangle[]>(clock, "touch_rectangles");
			Assert.Equal(4, slots.Count(r => !r.IsEmpty));
		}

		[Fact]
		public void The_boat_off_the_east_shore_is_boarded_sailed_and_left_with_the_A_button()
		{
			var player = new_game();
			var boat = GameLogic.map.events[2];
			stand(player, 60, 48, 6);
			Assert.True(player.perform_interaction(true));
			run_until(() => player.vehicle != null && !player.vehicle_getting_on);
			Assert.Equal((61f, 48f), (player.x, player.y));

			// The boat goes where its driver sails, on the water only.
			run_until(() =>
			{
				if (player.x < 65 && !player.moving) player.move_straight(6);
				return player.x >= 65 && !player.moving;
			});
			Assert.Equal((player.x, player.y), (boat.x, boat.y));
			run_until(() =>
			{
				if (!player.moving) player.move_straight(4);
				return !player.moving && player.x == 61;
			});
			player.move_straight(4);
			Assert.Equal(61, player.x);

			// Leaving it: the party lands on the shore and the boat stays on the water.
			Assert.True(player.perform_interaction(true));
			run_until(() => player.vehicle == null && !player.vehicle_getting_off && !player.jumping);
			Assert.False(player.swimming);
			Assert.True(player.x <= 60);
			Assert.Equal(61f, boat.x);
		}
	}
}
