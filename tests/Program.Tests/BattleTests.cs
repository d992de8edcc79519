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
	public class BattleTests : NewGameTests
	{
		const int SlimeEvent = 41, Potion = 40, SlimeExp = 100;

		public BattleTests()
		{
			new_game();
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

		// The slime (4 HP) hits back after each turn; the hero (3 HP) drinks the potion it starts with after two. Its exp
		// is a level: the battle ends once the level up it opens has closed.
		internal static SceneLayer_LevelUp2 beat_the_slime()
		{
			var hero = (Game_Actor)GameLogic.players[0].actor;
			var battle = touch_the_slime();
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
			run_until(() => SceneManager.scene.layers.OfType<SceneLayer_LevelUp2>().FirstOrDefault() is { lvlup_window: { is_open: true } });
			return SceneManager.scene.layers.OfType<SceneLayer_LevelUp2>().First();
		}

		[Fact]
		public void The_slime_falls_to_attacks_and_a_potion_gives_exp_and_drops_a_potion_and_is_gone_from_the_map()
		{
			var hero = (Game_Actor)GameLogic.players[0].actor;
			int exp = hero.exp;
			// The level up's point is left for later.
			beat_the_slime().lvlup_window.posticipa_button.invoke_clicked_handler(Microsoft.Xna.Framework.Point.Zero);

			run_until(() => out_of_battle() && GameLogic.map.events[SlimeEvent].erased);
			Assert.Equal(exp + SlimeExp, hero.exp);
			// The potion it drops falls near where it fell; the hero walks there and picks it up.
			var player = GameLogic.players[0];
			run_until(() =>
			{
				foreach (var loot in GameLogic.map.loot.Values)
					player.move_toward_xy((int)Math.Round(loot.moving_x), (int)Math.Round(loot.moving_y));
				return potions == 1;
			});
		}

		[Fact]
		public void With_the_sword_on_the_equip_list_offers_Unequip_which_takes_it_off()
		{
			var hero = (Game_Actor)GameLogic.players[0].actor;
			var battle = touch_the_slime();
			var equip = field<Window_BattleEquip>(battle, "equip_window");
			// Weapons, then the sword the supplies gave.
			choose(battle.actor_command_window, ":change_equip");
			choose_first(equip);
			choose_first(equip);
			Assert.False(hero.equips.ElementAt(0).is_nil);

			// The category after Weapons holds item 200, Unequip.
			choose(battle.actor_command_window, ":change_equip");
			run_until(() => equip.active && equip.visible);
			equip.select(1);
			equip.process_ok();
			Assert.Same(DataBase.items[200], equip.item?.@object);
			choose_first(equip);
			Assert.True(hero.equips.ElementAt(0).is_nil);
		}

		[Fact]
		public void The_companions_blade_takes_hp_off_the_slime()
		{
			InventoryTests.companion();
			var battle = touch_the_slime();
			var slime = GameLogic.troops[0].members.First();
			// The hero waits; the companion attacks with the blade he joined with.
			choose(battle.actor_command_window, ":wait");
			run_until(() => battle.actor_command_window.active && battle.actor_command_window.actor?.id == 5);
			attack(battle);
			run_until(() => slime.hp < slime.mhp);
		}

		// The enemy sprites are made again (as when reinforcements join); a member whose character is missing is left out.
		[Fact]
		public void A_troop_member_with_no_character_gets_no_sprite()
		{
			var battle = touch_the_slime();
			battle.spriteset.dispose_enemies();
			battle.spriteset.create_enemies(new Game_BattleCharacter[1]);
			Assert.Empty(battle.spriteset.enemy_sprites);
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
