using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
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
	/// The inventory's commands, a craft and a talent, as a player meets them on the start island: a new game, the
	/// companion's event run by the A button, the slime's battle, and the inventory's windows answered as a tap answers
	/// them.
	/// </summary>
	[Collection("DataBase")]
	public class InventoryTests : NewGameTests
	{
		const int Vitamin = 70, Bandage = 71, Sword = 70, Potion = 40, Companion = 5, StrengthTalent = 70;

		public InventoryTests()
		{
			new_game();
		}

		static T layer<T>() where T : SceneLayer_Base => SceneManager.scene.layers.OfType<T>().LastOrDefault(x => !x.terminating);

		// The hero faces the companion on the south rows and presses A: it joins and gives the items; the new recipe they
		// unlock is shown, and closed with its button once the button takes taps.
		internal static void companion()
		{
			var player = GameLogic.players[0];
			var ev = GameLogic.map.events[70];
			player.moveto(ev.x, ev.y - 1, player.z);
			player.direction = 2;
			Assert.True(player.check_action_event());
			run_until(() => Game_Temp.player_blocking_windows[0] is Window_Aquired_Recipe { is_open: true });
			var recipe = (Window_Aquired_Recipe)Game_Temp.player_blocking_windows[0];
			var button = field<Control_ItemDescription_Panel>(recipe, "description_panel").sub_controls.OfType<Control_Button>().Last();
			run_until(() => button.active);
			button.invoke_clicked_handler(Point.Zero);
			run_until(() => (!recipe.visible || recipe.is_close) && !GameLogic.map.interpreters[0].is_running);
		}

		// B opens the inventory on the hero.
		static SceneLayer_Inventory2 inventory()
		{
			GameLogic.players[0].menu_calling = MenuType.Inventory;
			run_until(() => layer<SceneLayer_Inventory2>() is { } l && field<Window_Inventory2_ItemGrid>(l, "item_grid_window") is { is_open: true });
			return layer<SceneLayer_Inventory2>();
		}

		// A tap on the slot, a tap on it again (its options), a tap on the command.
		static void command(SceneLayer_Inventory2 inventory, int slot, string symbol)
		{
			call(inventory, "select_slot", slot);
			game.RunOneFrame();
			call(inventory, "accept_pressed");
			var options = field<Window_Command_InventoryOptions>(inventory, "pop_options_window");
			options.select_symbol(symbol);
			Assert.Equal(symbol, options.current_symbol);
			options.process_ok();
		}

		// A tap on the phone cell, a tap on it again (its menu), a tap on the entry.
		static void phone(SceneLayer_Inventory2 inventory, string symbol)
		{
			var bags = field<Window_Inventory2_BagGrid>(inventory, "bag_grid_window");
			bags.activate(true);
			WindowManager.Select(0, bags);
			bags.select(Window_Inventory2_BagGrid.phone_index);
			game.RunOneFrame();
			call(inventory, "accept_pressed");
			var options = field<Window_Command_InventoryOptions>(inventory, "pop_options_window");
			options.select_symbol(symbol);
			Assert.Equal(symbol, options.current_symbol);
			options.process_ok();
		}

		// The layer closes back to the map.
		static void close(SceneLayer_MenuBase open)
		{
			open.begin_close();
			run_until(() => !SceneManager.scene.layers.Contains(open));
		}

		static int slot_of(Game_Inventory inventory, Func<Game_BaseItem, bool> match)
		{
			return Enumerable.Range(0, inventory.bag_capacity(0)).First(i => inventory.item_at_slot(0, i) is { } item && !item.is_nil && match(item));
		}

		[Fact]
		public void A_stack_is_split_an_item_used_on_the_hero_and_a_sword_equipped_from_the_inventory()
		{
			var party = GameLogic.players[0].party;
			companion();
			var hero = GameLogic.players[0].actor;
			Assert.Contains(Companion, party.battle_actors);
			var bag = hero.inventory;
			int vitamins = party.item_number_from_id(Vitamin), max_hp = hero.mhp;
			var window = inventory();

			// Split: one vitamin stays, the rest go to a slot of their own.
			int stack = slot_of(bag, x => x.is_item && x.@object.id == Vitamin);
			command(window, stack, "Split");
			field<Window_Split_Number>(window, "pop_split_window").process_ok();
			Assert.Equal(1, bag.count_at_slot(0, stack));
			Assert.Equal(vitamins, party.item_number_from_id(Vitamin));

			// Use: a vitamin on the hero (the first row) raises his max HP.
			command(window, stack, "UseItem");
			var targets = field<Window_Command_ActorChoice>(window, "pop_actors_window");
			targets.index = 0;
			targets.process_ok();
			Assert.True(hero.mhp > max_hp);
			Assert.Equal(vitamins - 1, party.item_number_from_id(Vitamin));

			// Equip: the sword goes from the bag to the hero's weapon slot.
			int sword = slot_of(bag, x => x.is_weapon && x.@object.id == Sword);
			command(window, sword, "Equip");
			targets = field<Window_Command_ActorChoice>(window, "pop_actors_window");
			targets.index = 0;
			targets.process_ok();
			var weapon = hero.equips.First();
			Assert.True(weapon.is_weapon);
			Assert.Equal(Sword, weapon.@object.id);
			Assert.True(bag.item_at_slot(0, sword) == null || bag.item_at_slot(0, sword).is_nil);
			close(window);
		}

		[Fact]
		public void Fill_with_potions_on_the_companions_bag_pulls_the_heros_potion_into_it_and_leaves_the_weapons()
		{
			companion();
			var hero = GameLogic.players[0].actor.inventory;
			var bag = GameLogic.actors[Companion].inventory;
			int weapons(Game_Inventory inventory) => inventory.all_inventory_with_count().Where(x => x.Item1.is_weapon).Sum(x => x.Item2);
			int potions = hero.item_number_from_id(Potion), hero_weapons = weapons(hero), companion_weapons = weapons(bag);
			Assert.True(potions > 0 && bag.item_number_from_id(Potion) == 0);

			// The companion's bag, Fill with, then Potions.
			var window = inventory();
			call(window, "select_actor", Companion);
			command(window, 0, "FillWith");
			var categories = field<Window_Command>(window, "crafting_categories_window");
			categories.select_symbol("71");
			Assert.Equal("71", categories.current_symbol);
			categories.process_ok();
			Assert.Equal(potions, bag.item_number_from_id(Potion));
			Assert.Equal(0, hero.item_number_from_id(Potion));
			Assert.Equal((hero_weapons, companion_weapons), (weapons(hero), weapons(bag)));
			close(window);
		}

		[Fact]
		public void A_bandage_is_crafted_from_a_vitamin_through_the_phones_crafting()
		{
			var party = GameLogic.players[0].party;
			companion();
			int vitamins = party.item_number_from_id(Vitamin), bandages = party.item_number_from_id(Bandage);
			phone(inventory(), "Crafting");
			run_until(() => layer<SceneLayer_Crafting_MK2>() is { } l && field<Window_Crafting_Mk2>(l, "main_window") is { is_open: true });
			var crafting = field<Window_Crafting_Mk2>(layer<SceneLayer_Crafting_MK2>(), "main_window");

			// The potions category, the bandage in it, then Create.
			foreach (Func<CraftingItemCommand, bool> row in new Func<CraftingItemCommand, bool>[] {
				x => x.phase == Crafting_Phase.Select_Category,
				x => x.phase == Crafting_Phase.Select_Recipe && x.item.@object.id == Bandage,
				x => x.phase == Crafting_Phase.Create && !x.tracking && !x.order })
			{
				crafting.index = crafting.data.ToList().FindIndex(x => row(x));
				Assert.True(crafting.index >= 0);
				crafting.process_ok();
			}
			Assert.Equal(bandages + 1, party.item_number_from_id(Bandage));
			Assert.Equal(vitamins - 1, party.item_number_from_id(Vitamin));
			close(layer<SceneLayer_Crafting_MK2>());
		}

		[Fact]
		public void The_point_of_the_battles_level_put_in_strength_unlocks_a_talent_the_hero_takes()
		{
			var hero = GameLogic.players[0].actor;
			var level_up = BattleTests.beat_the_slime();
			Assert.Equal(1, hero.levelup_points_to_assign);

			// The point goes to Strength (the first row); Proceed shows the talents it unlocked.
			var stats = level_up.lvlup_window;
			stats.grid.select_filtered_index(0);
			Control.ForceSelect(0, stats.grid);
			stats.accept();
			Assert.Equal(0, hero.levelup_points_to_assign);
			stats.confirm_button.invoke_clicked_handler(Point.Zero);
			run_until(() => level_up.actor_talent_window is { visible: true, is_open: true });

			var talents = level_up.actor_talent_window;
			talents.grid.select_filtered_index(0);
			Control.ForceSelect(0, talents.grid);
			talents.accept();
			Assert.Contains(StrengthTalent, hero.talents_ids);
			close(level_up);
		}

		[Fact]
		public void A_tap_outside_the_split_pop_up_closes_it_and_splits_nothing()
		{
			companion();
			var bag = GameLogic.players[0].actor.inventory;
			var window = inventory();
			int stack = slot_of(bag, x => x.is_item && x.@object.id == Vitamin);
			int count = bag.count_at_slot(0, stack);
			command(window, stack, "Split");
			var split = field<Window_Split_Number>(window, "pop_split_window");

			// A finger lifted at the screen's corner, away from the pop-up and not pressed on it.
			var tap = new TouchLocation(1, TouchLocationState.Released, new Vector2(2, 2));
			typeof(Window_Selectable).GetMethod("update_single_touch", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(split, new object[] { tap });
			Assert.Null(field<Window_Split_Number>(window, "pop_split_window"));
			Assert.Equal(count, bag.count_at_slot(0, stack));
			close(window);
		}
	}

	/// <summary>
	/// A language chosen in the options, kept in the saved options and shown again after a restart.
	/// </summary>
	[Collection("DataBase")]
	public class LanguageTests : NewGameTests
	{
		const int Chinese = 8;

		[Fact]
		public void Chinese_chosen_in_the_options_is_read_back_after_a_restart_and_its_texts_show()
		{
			DataBase.fileManager = new FileManager_TitleContainer("DataBase");
			foreach (var _ in DataBase.load_database_proc()) { }
			int chosen = GameLogic.options._favored_language;
			try
			{
				// Chosen in the options' list, then Back: the options are applied and saved (Scene_Title.options_closed).
				GameLogic.options._favored_language = Chinese;
				GameLogic.options.apply();
				DataManager.apply_save_options();

				// The restart: no dictionary yet; the options are read from the saves as DataManager.init reads them,
				// then their language's dictionary.
				LocString.Dictionaries[Chinese] = null;
				Assert.True(DataManager.fileManager.tryReadFromFile<Game_Options>("Options.bin", out var options));
				options.apply();
				DataBase.load_dictionary(options.active_language_id, false);
				LocString.lang = options.active_language_id;
				Assert.Equal(Chinese, LocString.lang);

				// A text with no Chinese translation shows in English, drawn with the language's font.
				Assert.Equal("Resume", new LocString("pausemenu_resume").localization);
				var font = new PELRILOR.Drawing.Font();
				Assert.Equal(DataBase.system.game_font_name_chinese, font.name);
				Assert.True(font.text_sizef("Resume").X > 0);
			}
			finally
			{
				GameLogic.options._favored_language = chosen;
				GameLogic.options.apply();
				DataManager.apply_save_options();
			}
		}
	}
}
