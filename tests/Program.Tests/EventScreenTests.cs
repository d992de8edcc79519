using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.Windows;
using Xunit;

namespace Program.Tests
{
	/// <summary>
	/// The screens that the start map's events open, met as the player meets them: the hero stands in front of an event
	/// and presses the action button, then works the screen. Each test plays a new game of the shipped database, with
	/// its saves in the test's folder, and ends at the title.
	/// </summary>
	[Collection("DataBase")]
	public class EventScreenTests : NewGameTests
	{
		[UnsafeAccessor(UnsafeAccessorKind.Method, Name = "OnTextInput")]
		static extern void OnTextInput(GameWindow window, TextInputEventArgs e);

		void frames(int count)
		{
			for (int i = 0; i < count; i++)
				game.RunOneFrame();
		}

		// A new game; the hero stands at (x, y) turned in direction d and presses the action button.
		Game_Player press_action_at(int x, int y, int d)
		{
			var player = new_game();
			stand(player, x, y, d);
			Assert.True(player.perform_interaction(true));
			return player;
		}

		// The screen of type T that the press opens.
		T open<T>(int x, int y, int d) where T : SceneLayer_MenuBase
		{
			press_action_at(x, y, d);
			return started<T>();
		}

		// The screen of type T, once it has started and moved in.
		T started<T>() where T : SceneLayer_MenuBase
		{
			var transitioning = typeof(SceneLayer_MenuBase).GetField("transitioning", BindingFlags.Instance | BindingFlags.NonPublic);
			run_until(() => SceneManager.scene.layers.OfType<T>().Any(x => x.layerFiberData.main_state == SceneLayer_Base_Linearized.LayerFiberData.SceneLayerMainState.Updating
				&& !(bool)transitioning.GetValue(x)));
			return SceneManager.scene.layers.OfType<T>().Single();
		}

		// A slot of the screen's chest side (or of the hero's bag) tapped twice (selected, then its menu), then a command
		// of the menu.
		void choose(SceneLayer_Inventory2 screen, string select, int slot, Inventory_Command command)
		{
			call(screen, select, slot);
			frames(5);
			call(screen, "accept_pressed");
			frames(5);
			var menu = field<Window_Command_InventoryOptions>(screen, "pop_options_window");
			menu.index = menu.options_list.Keys.ToList().IndexOf(command);
			call(screen, "on_option_ok");
		}

		// Types into the game's window as its keyboard delivers it: Backspace over the default text, the text, then Enter.
		void type(string text, int erase)
		{
			for (int i = 0; i < erase; i++)
				OnTextInput(game.Window, new TextInputEventArgs('\b', Keys.Back));
			foreach (char c in text)
				OnTextInput(game.Window, new TextInputEventArgs(c, Keys.None));
			OnTextInput(game.Window, new TextInputEventArgs('\r', Keys.Enter));
			game.RunOneFrame();
		}

		// A name screen's text box, tapped, typed into and confirmed.
		void enter_name(SceneLayer_Name layer, string text)
		{
			var window = field<Window_ControlTextBox>(layer, "controlTextBox");
			var textbox = field<Control_Textbox>(window, "textbox");
			textbox.invoke_clicked_handler(Point.Zero);
			Assert.True(Microsoft.Xna.Framework.GamerServices.Guide.IsVisible);
			type(text, textbox.text.Length);
			window.clicked_OK();
			run_until(() => !SceneManager.scene.layers.Contains(layer));
		}

		[Fact]
		public void The_chest_gives_its_items_and_takes_them_back()
		{
			var chest = open<SceneLayer_Inventory2>(47, 50, 4);
			var party = GameLogic.players[0].party;
			var shell = GameLogic.implementItem(51);
			var chest_inventory = GameLogic.map.events[50].inventory;
			Assert.Equal(3, chest_inventory.number_by_baseitem(shell));
			Assert.Equal(30, chest_inventory.item_number_from_id(50));

			choose(chest, "select_chest_slot", 0, Inventory_Command.Take);
			run_until(() => party.item_number(shell) == 3);
			Assert.Equal(0, chest_inventory.number_by_baseitem(shell));

			var actor = GameLogic.actors[party.battle_actors[0]];
			choose(chest, "select_slot", actor.inventory.first_item_in_inventory(shell, out _).Item2, Inventory_Command.MoveToChest);
			run_until(() => chest_inventory.number_by_baseitem(shell) == 3);
			Assert.Equal(0, party.item_number(shell));
		}

		[Fact]
		public void Fill_with_same_on_the_chest_takes_the_kinds_it_holds_out_of_the_bag()
		{
			var chest = open<SceneLayer_Inventory2>(47, 50, 4);
			var party = GameLogic.players[0].party;
			var shell = GameLogic.implementItem(51);
			var chest_inventory = GameLogic.map.events[50].inventory;
			party.gain_item(shell, 2);
			int potions = party.item_number_from_id(40);

			// Fill with on the chest's side, then its first entry: the kinds that the chest already holds.
			choose(chest, "select_chest_slot", 0, Inventory_Command.FillWith);
			var categories = field<Window_Command>(chest, "crafting_categories_window");
			Assert.Equal(-999, categories.current_ext);
			categories.process_ok();
			Assert.Equal(5, chest_inventory.number_by_baseitem(shell));
			Assert.Equal(0, party.item_number(shell));
			Assert.Equal(potions, party.item_number_from_id(40));
		}

		[Fact]
		public void The_shop_sells_for_coins_and_buys_back_paying_a_quarter()
		{
			var shop = open<SceneLayer_Inventory2>(44, 49, 2);
			var party = GameLogic.players[0].party;
			var coin = GameLogic.implementItem(50);
			var rope = GameLogic.implementItem(52);
			var stock = GameLogic.map.events[51].inventory;
			party.gain_item(coin, 30);

			choose(shop, "select_chest_slot", 0, Inventory_Command.Buy);
			call(shop, "on_shop_number_ok");
			run_until(() => party.item_number(rope) == 1);
			Assert.Equal(20, party.item_number(coin));
			Assert.Equal(110, stock.item_number_from_id(50));

			var actor = GameLogic.actors[party.battle_actors[0]];
			choose(shop, "select_slot", actor.inventory.first_item_in_inventory(rope, out _).Item2, Inventory_Command.Sell);
			call(shop, "on_shop_number_ok");
			run_until(() => party.item_number(rope) == 0);
			Assert.Equal(22, party.item_number(coin));
			Assert.Equal(108, stock.item_number_from_id(50));
			Assert.Equal(5, stock.number_by_baseitem(rope));
		}

		// The companion joins; on the shore facing the boat, the action button boards it; the boat goes west over the fishing
		// spot.
		Game_Player sail_to_the_fishing_spot()
		{
			var player = new_game();
			InventoryTests.companion();
			stand(player, 36, 53, 4);
			Assert.True(player.perform_interaction(true));
			run_until(() => player.vehicle?.original_event_id == 52 && !player.vehicle_getting_on);
			run_until(() =>
			{
				if (player.x > 31) player.move_toward_xy(31, 53);
				return player.x <= 31 && !player.moving;
			});
			return player;
		}

		// The minigame of the spot, left with the given attempts.
		void fish_leaving(int attempts)
		{
			var fishing = started<SceneLayer_Fishing>();
			fishing.GetType().GetField("attempts", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(fishing, attempts);
			call(fishing, "close_all");
			run_until(() => !SceneManager.scene.layers.Contains(fishing));
		}

		[Fact]
		public void Fishing_from_the_boat_keeps_the_spot_attempts_in_its_variable()
		{
			var player = sail_to_the_fishing_spot();

			// Over the spot, the action button starts the minigame with the attempts of the spot's variable 1.
			Assert.Null(GameLogic.map.events[53].variables);
			Assert.True(player.perform_interaction(true));
			var fishing = started<SceneLayer_Fishing>();
			Assert.Equal(3, field<int>(fishing, "attempts"));
			// The round starts: the hero and the companion each cast a line from their seats.
			var lines = field<System.Collections.Generic.List<Game_FishingInfo>>(fishing, "players_fishing")[0].fishingline_characters;
			run_until(() => lines.All(x => x.character_name.StartsWith("$fishingline_")));
			Assert.Equal(2, lines.Length);
			fish_leaving(2);
			Assert.Equal(2, GameLogic.map.events[53].variables[1]);
		}

		[Fact]
		public void The_fishing_spot_with_its_attempts_spent_says_there_is_nothing_more_to_catch()
		{
			var player = sail_to_the_fishing_spot();
			Assert.True(player.perform_interaction(true));
			fish_leaving(0);

			// The next press shows the spot's message and starts no round.
			Assert.True(player.perform_interaction(true));
			run_until(() => ((Scene_Map)SceneManager.scene).message_windows[0].pause);
			Assert.Equal(new LocString("fishing_spot_spent").localization_array, GameLogic.messages[0].texts.ToArray());
			Assert.Empty(SceneManager.scene.layers.OfType<SceneLayer_Fishing>());
			Assert.Equal(0, GameLogic.map.events[53].variables[1]);
		}

		[Fact]
		public void The_statistics_an_event_shows_alone_close_back_to_the_map()
		{
			new_game();
			// The event command's call (Game_Interpreter): the statistics only, with no completion page after them.
			SceneManagerProxy.set_progress_layer(0, true, false, false);
			var screen = started<SceneLayer_Progress>();
			var statistics = field<Window_ProgressStatistic>(screen, "window_progressStatistic");
			// Each B press steps the count on, the last one closes the window and the screen with it.
			run_until(() =>
			{
				if (!statistics.disposed)
					statistics.on_cancel_pressed();
				return statistics.disposed;
			});
			run_until(() => !SceneManager.scene.layers.Contains(screen));
		}

		[Fact]
		public void A_double_tap_then_a_tap_on_the_cartography_map_places_a_pin_named_as_typed()
		{
			var map = open<SceneLayer_Cartography>(42, 49, 2);
			var center = field<Window_Base>(map, "main_window").rectangle.Center.ToVector2();
			run_until(() => InputManager.gesture_handlers.ContainsKey(GestureType.DoubleTap));
			InputManager.gesture_handlers[GestureType.DoubleTap](new GestureSample(GestureType.DoubleTap, TimeSpan.Zero, center, Vector2.Zero, Vector2.Zero, Vector2.Zero));
			frames(10);
			InputManager.gesture_handlers[GestureType.Tap](new GestureSample(GestureType.Tap, TimeSpan.Zero, center, Vector2.Zero, Vector2.Zero, Vector2.Zero));
			enter_name(started<SceneLayer_Name>(), "Camp");
			Assert.Contains(GameLogic.world.mapPins, pin => pin.player_custom_text == "Camp");
		}

		[Fact]
		public void The_island_sign_names_the_island_as_typed()
		{
			var name = open<SceneLayer_Name>(38, 49, 2);
			enter_name(name, "Gull Rock");
			Assert.Equal("Gull Rock", GameLogic.island.display_name);
			Assert.Contains("Gull Rock", GameLogic.island.name_with_icon_as_shown_to_player);
		}
	}
}
