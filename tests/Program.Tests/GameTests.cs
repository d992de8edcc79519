/*
 * Exercises game objects against a small hand-built database: inventory stacking, actor stats,
 * buffs and levels, damage in normal and classic mode, death, timed and resisted states, the event
 * interpreter, game text escapes, event-data switches and tile passability. Each test starts with
 * new_game, which overwrites the static DataBase tables and GameLogic fields, so all tests share
 * that static state; the DataBase collection keeps xUnit from running them alongside the other
 * tests of that collection. add_states and new_interpreter_game build on new_game and must run
 * after it, since new_game would overwrite what they set.
 */
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Xunit;

namespace Program.Tests
{
	// The game objects read the static database and game state, like the tables of RpgTests.
	[Collection("DataBase")]
	public class GameTests
	{
		/// <summary>
		/// Index and id of the death state in DataBase.states; the classic-mode test expects a
		/// killed target to carry this state.
		/// </summary>
		const int DeathState = 1;
		/// <summary>
		/// Serves as both the learning level and the skill id, so DataBase.skills[LevelThreeSkill]
		/// is the skill learned at level 3.
		/// </summary>
		const int LevelThreeSkill = 3;

		// A database of one actor (max HP 50, max SP 20, one bag of 10 slots), its class (+10 max
		// HP, a skill learned at level 3, max level 4), a stackable item and the death state.
		static void new_game()
		{
			// new_game also resets the mode flags, so a test that wants classic mode must set it
			// after this call.
			LocString.lang = 0;
			GameLogic.IsClassicMode = false;
			GameLogic.IsSurvivalMode = false;
			DataBase.system = new SystemRpg();
			DataBase.states = new[] { new State(), new State { id = DeathState } };
			// Skill ids equal their index, so DataBase.skills[3] is the skill of the class's
			// learning.
			DataBase.skills = Enumerable.Range(0, 4).Select(i => new Skill { id = i }).ToArray();
			var hero_class = new Class { id = 1 };
			// The +10 here is why a hero of base max HP 50 shows mhp 60.
			hero_class.features.Add(new BaseItem.Feature(FeatureCode.PARAM, Game_BattlerBase.PARAM_MHP, 10));
			hero_class.learnings.Add(new Learning { level = LevelThreeSkill, skill_id = 3 });
			DataBase.classes = new[] { new Class(), hero_class };
			var hero = new Actor { id = 1, class_id = 1, max_level = 4 };
			hero.@params[Game_BattlerBase.PARAM_MHP] = 50;
			hero.@params[Game_BattlerBase.PARAM_MSP] = 20;
			// Actors are indexed by id; entry 0 is left null.
			DataBase.actors = new[] { null, hero };
			DataBase.talents = new Talent[0];
			// 21 entries so id 20 is a valid index; entries not set below stay null.
			DataBase.items = new Item[21];
			DataBase.items[0] = new Item();
			DataBase.items[1] = new Item { id = 1, max_stack_size = 10 };
			DataBase.items[20] = new Item { id = 20 };
			DataBase.items[20].features.Add(new BaseItem.Feature(FeatureCode.BAG, 10, 0));
			DataBase.placeable_tiles = new Item[0];
			DataBase.placeable_events = new Item[0];
			GameLogic.players = new Game_Player[0];
			GameLogic.temp = new Game_Temp();
		}

		[Fact]
		public void An_inventory_stacks_up_to_the_stack_size_and_gives_back_what_does_not_fit()
		{
			new_game();
			// Three slots of stack size 10 hold at most 30 of the wood item.
			var inventory = new Game_Inventory(3);
			var wood = new Game_BaseItem(DataBase.items[1]);

			// 25 fills the slots as 10, 10, 5; gain_item returns the count that did not fit, 0
			// here.
			Assert.Equal(0, inventory.gain_item(wood, 25));
			Assert.Equal(10, inventory.count_at_slot(0, 0));
			Assert.Equal(5, inventory.count_at_slot(0, 2));
			// The last stack takes 5 more; the other 5 do not fit.
			Assert.Equal(5, inventory.gain_item(wood, 10));
			Assert.Equal(30, inventory.item_number(wood));

			// Losing takes from the last slot first and empties slots on the way.
			Assert.Equal(0, inventory.lose_item(wood, 12));
			Assert.Equal(18, inventory.item_number(wood));
			Assert.Null(inventory.item_at_slot(0, 2));
			// Losing 12 of 30: slot 2's 10 first, then 2 from slot 1, leaving 10 + 8 = 18.
			Assert.Equal(8, inventory.count_at_slot(0, 1));
			// Asking for more than there is removes everything and reports the rest.
			Assert.Equal(2, inventory.lose_item(wood, 20));
			Assert.Equal(0, inventory.item_number(wood));
		}

		[Fact]
		public void An_actor_starts_at_full_health_and_its_stats_add_features_and_buffs()
		{
			new_game();
			var actor = new Game_Actor(1);

			// 60 is the actor's 50 plus the class's +10.
			Assert.Equal(60, actor.mhp);
			Assert.Equal(60, actor.hp);
			Assert.Equal(10, actor.inventory.bag_capacity(0));

			// HP set above the maximum is held at mhp.
			actor.hp = 1000;
			Assert.Equal(60, actor.hp);

			// A buff level adds a quarter; buffs stop at two levels.
			actor.add_buff(Game_BattlerBase.PARAM_MHP, 3);
			// One level adds a quarter of 60: 60 + 15 = 75.
			Assert.Equal(75, actor.mhp);
			actor.add_buff(Game_BattlerBase.PARAM_MHP, 3);
			actor.add_buff(Game_BattlerBase.PARAM_MHP, 3);
			// The third add is capped: two levels give 60 + 2 × 15 = 90.
			Assert.Equal(90, actor.mhp);
			actor.remove_buff(Game_BattlerBase.PARAM_MHP);
			// remove_buff drops both levels at once, back to 60.
			Assert.Equal(60, actor.mhp);

			// HP stops at 0, which is death.
			actor.hp = -5;
			Assert.Equal(0, actor.hp);
			Assert.True(actor.dead);
		}

		[Fact]
		public void A_dual_wielding_actor_is_set_up_with_two_weapon_slots()
		{
			new_game();
			DataBase.classes[1].features.Add(new BaseItem.Feature(FeatureCode.SLOT_TYPE, Game_BattlerBase.SLOT_TYPE_DUAL_WIELD, 0));
			var actor = new Game_Actor(1);

			// With the dual-wield slot feature the first two slots are both of type 0.
			Assert.Equal(new[] { 0, 0, 2, 3, 4 }, actor.equip_slots);
		}

		[Fact]
		public void A_removed_buff_leaves_the_turns_of_the_other_buffs_in_place()
		{
			new_game();
			var actor = new Game_Actor(1);
			actor.add_buff(Game_BattlerBase.PARAM_MHP, 3);
			actor.add_buff(Game_BattlerBase.PARAM_ATK, 3);

			actor.remove_buff(Game_BattlerBase.PARAM_MHP);
			// The attack buff has turns left, so the end of an action keeps it.
			actor.on_action_end();
			Assert.True(actor.buff(Game_BattlerBase.PARAM_ATK));
		}

		[Fact]
		public void Experience_raises_the_level_learns_the_skills_on_the_way_and_stops_at_the_max_level()
		{
			new_game();
			var actor = new Game_Actor(1);
			Assert.Equal(1, actor.level);
			Assert.DoesNotContain(DataBase.skills[LevelThreeSkill], actor.skills);

			// Setting experience to the level-3 threshold passes level 2 and 3 in one call and
			// learns the level-3 skill.
			actor.change_exp(actor.exp_for_level(3), false);
			Assert.Equal(3, actor.level);
			Assert.Contains(DataBase.skills[LevelThreeSkill], actor.skills);

			// The level-10 threshold is past max_level 4, so the level stops at 4.
			actor.change_exp(actor.exp_for_level(10), false);
			Assert.Equal(4, actor.level);
			Assert.True(actor.is_max_level);

			// Losing experience lowers the level but keeps what was learned.
			actor.change_exp(0, false);
			Assert.Equal(1, actor.level);
			Assert.Contains(DataBase.skills[LevelThreeSkill], actor.skills);
		}

		// A fighter of player 0's side with nothing but its params, to take hits.
		class Target : Game_Battler
		{
			/// <summary>
			/// player_index 0 puts the target on player 0's side.
			/// </summary>
			public Target() { player_index = 0; }
			/// <summary>
			/// Indexed by the Game_BattlerBase PARAM ids; param_base reads these, so tests set the
			/// target's params directly.
			/// </summary>
			public int[] base_params = new int[Actor.ACTOR_PARAM_COUNT];
			internal override int param_base(int param_id) { return base_params[param_id]; }
			public override Game_Unit friends_unit { get { return null; } }
			public override Game_Unit opponents_unit { get { return null; } }
			internal override void battle_setup() { }
			public override AnchorPoint get_anchor(AnchorType anchorType) { return null; }
			public override bool acquatic { get { return false; } }
		}

		/// <summary>
		/// With variance 0, a certain hit and all of the target's other params at 0, the tests see
		/// the damage equal to power.
		/// </summary>
		static Skill strike(int power)
		{
			return new Skill
			{
				scope = UsableItem.Scope.OneEnemy,
				hit_type = UsableItem.HitType.CertainHit,
				damages = new[] { new Damage { type = Damage.DamageType.HP_Damage, base_modifier = power, variance = 0 } },
			};
		}

		[Fact]
		public void A_hit_first_wears_down_SP_and_then_costs_one_HP()
		{
			new_game();
			var target = new Target();
			target.base_params[Game_BattlerBase.PARAM_MHP] = 10;
			target.base_params[Game_BattlerBase.PARAM_MSP] = 20;
			target.hp = 10;
			target.sp = 20;

			// 15 damage against 20 SP leaves 5 SP and the HP untouched.
			target.item_apply(null, strike(15));
			Assert.True(target.result.hit);
			Assert.Equal(5, target.sp);
			Assert.Equal(10, target.hp);

			// 5 SP take the hit and drop to 0; the rest does not reach HP, which stays at 10.
			target.item_apply(null, strike(15));
			Assert.Equal(0, target.sp);
			Assert.Equal(10, target.hp);

			// With SP at 0 the same 15-power hit costs one HP: 10 to 9.
			target.item_apply(null, strike(15));
			Assert.Equal(9, target.hp);
		}

		[Fact]
		public void In_classic_mode_a_hit_takes_its_whole_damage_from_HP_and_can_kill()
		{
			new_game();
			// Set after new_game, which resets the flag to false.
			GameLogic.IsClassicMode = true;
			var target = new Target();
			target.base_params[Game_BattlerBase.PARAM_MHP] = 20;
			target.hp = 20;

			target.item_apply(null, strike(15));
			Assert.Equal(5, target.hp);
			Assert.True(target.alive);

			// 15 damage against the remaining 5 HP takes HP to 0, not below.
			target.item_apply(null, strike(15));
			Assert.Equal(0, target.hp);
			Assert.True(target.dead);
			Assert.True(target.state(DeathState));
			// A dead fighter is no target for an attack.
			target.item_apply(null, strike(15));
			// result.used reports whether the attack applied at all.
			Assert.False(target.result.used);
		}

		[Fact]
		public void A_killing_hit_runs_die_once_which_clears_states_and_buffs_and_HP_brings_back_to_life()
		{
			new_game();
			// add_states replaces the states new_game set, giving this test the two-turn state to
			// see cleared.
			add_states();
			GameLogic.IsClassicMode = true;
			GameLogic.troops = new[] { new Game_Troop(0) };
			DataBase.enemies = new[] { null, new Enemy { id = 1 } };
			DataBase.enemies[1].@params[Game_BattlerBase.PARAM_MHP] = 10;
			Sound.data_system = DataBase.system;
			// enemy_id 1 selects DataBase.enemies[1], whose max HP of 10 bounds hp.
			var enemy = new Game_Enemy { enemy_id = 1, player_index = 0 };
			enemy.hp = 10;
			int deaths = 0;
			// Counts raises of the death event to show that die runs once.
			enemy.on_battler_death += () => deaths++;
			enemy.add_state(TwoTurnState);
			enemy.add_buff(Game_BattlerBase.PARAM_ATK, 3);

			// 15 damage on 10 HP kills: only the death state remains and the attack buff is gone.
			enemy.item_apply(null, strike(15));
			Assert.Equal(1, deaths);
			Assert.True(enemy.dead);
			Assert.Equal(new[] { DeathState }, enemy.states.Select(s => s.id));
			Assert.Empty(enemy.buff_icons);
			// Already dead: no second death.
			enemy.hp = 0;
			Assert.Equal(1, deaths);

			// Positive HP revives the enemy and removes the death state.
			enemy.hp = 5;
			Assert.True(enemy.alive);
			Assert.Empty(enemy.states);
		}

		/// <summary>
		/// These ids equal their index in the array add_states builds.
		/// </summary>
		const int TwoTurnState = 2;
		const int GuardState = 3;
		const int ResistedState = 4;

		// State 2 lasts two turns; state 3 makes state 4 impossible to get.
		static void add_states()
		{
			// min_turns and max_turns are both 2, so the lifetime is fixed at two turn ends.
			var two_turns = new State { id = TwoTurnState, min_turns = 2, max_turns = 2, auto_removal_timing = AutoRemovalTiming.TurnEnd };
			var guard = new State { id = GuardState };
			// The resist feature's value 4 names ResistedState.
			guard.features.Add(new BaseItem.Feature(FeatureCode.STATE_RESIST, ResistedState, 0));
			DataBase.states = new[] { new State(), new State { id = DeathState }, two_turns, guard, new State { id = ResistedState } };
		}

		[Fact]
		public void States_wear_off_after_their_turns_and_resisted_states_never_land()
		{
			new_game();
			add_states();
			var target = new Target();
			target.base_params[Game_BattlerBase.PARAM_MHP] = 10;
			target.hp = 10;

			target.add_state(TwoTurnState);
			target.add_state(GuardState);
			// Guard is added first, so its resistance is in force when state 4 is tried.
			target.add_state(ResistedState);
			Assert.False(target.state(ResistedState));
			Assert.Equal(new[] { TwoTurnState, GuardState }, target.states.Select(s => s.id).OrderBy(i => i));

			// After one turn end the two-turn state still has a turn left.
			target.on_turn_end(1);
			Assert.True(target.state(TwoTurnState));
			target.on_turn_end(2);
			Assert.False(target.state(TwoTurnState));
			Assert.True(target.state(GuardState));
		}

		/// <summary>
		/// Puts the indent first for the lists below; EventCommand's own constructor takes it last.
		/// </summary>
		static EventCommand command(EventCommand.Code code, int indent, params object[] parameters)
		{
			return new EventCommand(code, parameters, indent);
		}

		// A new game whose variables, switches, island, map and message the interpreter's commands act on.
		static void new_interpreter_game()
		{
			// new_game runs first; the interpreter's tables are added on top of it.
			new_game();
			GameLogic.variables = new Game_Variables();
			GameLogic.switches = new Game_Switches();
			GameLogic.island = new Game_Island();
			GameLogic.map = new Game_Map();
			GameLogic.messages = new[] { new Game_Message() };
		}

		[Fact]
		public void The_interpreter_runs_variables_switches_and_a_conditional_branch()
		{
			new_interpreter_game();
			// var 5 = 3; var 5 += 4; if var 5 == 7: switch 2 on, else switch 3 on.
			var list = new RList<EventCommand>
			{
				command(EventCommand.Code.ControlVariables, 0, 5, 5, 0, 0, 3, 0, 0, 0, 0),
				command(EventCommand.Code.ControlVariables, 0, 5, 5, 1, 0, 4, 0, 0, 0, 0),
				command(EventCommand.Code.ConditionalBranch, 0, (int)EventCommand.ConditionalBranchType.Variable, 5, 0, 7, 0, 0, 0),
				command(EventCommand.Code.ControlSwitches, 1, 2, 2, 0, 0),
				command(EventCommand.Code.Empty, 1),
				command(EventCommand.Code.ElseBranch, 0),
				command(EventCommand.Code.ControlSwitches, 1, 3, 3, 0, 0),
				command(EventCommand.Code.Empty, 1),
				command(EventCommand.Code.BranchEnd, 0),
				command(EventCommand.Code.Empty, 0),
			};
			var interpreter = new Game_Interpreter();
			// Event id 0 with the command list.
			interpreter.setup(0, list);

			// At most five updates, so an interpreter that never ends fails the assertion instead
			// of hanging the test.
			for (int frame = 0; frame < 5 && interpreter.is_running; frame++)
				interpreter.update();

			Assert.False(interpreter.is_running);
			// 3 then += 4 gives 7, so the branch is taken and switch 2 turns on while the else
			// part is skipped.
			Assert.Equal(7, GameLogic.variables[5]);
			Assert.True(GameLogic.switches[2]);
			Assert.False(GameLogic.switches[3]);
		}

		// A message with no text key shows its own text lines, and a loop of zero passes skips its body even after a
		// conditional branch at the same indent was taken.
		[Fact]
		public void The_interpreter_shows_a_message_of_text_lines_and_skips_a_loop_of_zero_passes()
		{
			new_interpreter_game();
			var message = new RList<EventCommand>
			{
				command(EventCommand.Code.ShowText, 0, "", 0, 0, (int)Game_Message.Position.Bottom),
				command(EventCommand.Code.MessageTextLine, 0, "Hello"),
				command(EventCommand.Code.Empty, 0),
			};
			var interpreter = new Game_Interpreter();
			// The ShowText command has an empty text key; the line comes from the MessageTextLine
			// after it.
			interpreter.setup(0, message);
			interpreter.update();
			Assert.Equal(new[] { "Hello" }, GameLogic.messages[0].texts.ToArray());

			// if var 5 == 0: (nothing); loop 0 times: var 6 += 1.
			var loop = new RList<EventCommand>
			{
				command(EventCommand.Code.ConditionalBranch, 0, (int)EventCommand.ConditionalBranchType.Variable, 5, 0, 0, 0, 0, 0),
				command(EventCommand.Code.Empty, 1),
				command(EventCommand.Code.BranchEnd, 0),
				command(EventCommand.Code.Loop, 0, 1, 0, 0),
				command(EventCommand.Code.ControlVariables, 1, 6, 6, 1, 0, 1, 0, 0, 0, 0),
				command(EventCommand.Code.Empty, 1),
				command(EventCommand.Code.RepeatAbove, 0),
				command(EventCommand.Code.Empty, 0),
			};
			// A new message for the second list, in place of the one the first list filled.
			GameLogic.messages = new[] { new Game_Message() };
			interpreter = new Game_Interpreter();
			interpreter.setup(0, loop);
			for (int frame = 0; frame < 5 && interpreter.is_running; frame++)
				interpreter.update();
			Assert.False(interpreter.is_running);
			// Variable 6 stays 0: the zero-pass loop never ran its body.
			Assert.Equal(0, GameLogic.variables[6]);
		}

		// A STRING code in game text takes its filter's event from the message's event when no event id is given.
		[Fact]
		public void Game_text_shows_a_string_of_the_message_event()
		{
			new_interpreter_game();
			// One player slot, left null.
			GameLogic.players = new Game_Player[1];
			// Filter 1 is the one the escape names.
			DataBase.filters = new[] { new EventFilter(), new EventFilter { id = 1 } };
			GameLogic.map.events[5] = new Game_Event { id = 5 };
			GameLogic.messages[0].event_id = 5;
			GameLogic.strings = new Game_Strings();
			// The string is stored under event 5, the message's event, on the current map and
			// island.
			GameLogic.strings[5, GameLogic.map.map_id, GameLogic.island.island_id] =
				new Game_Strings.global_string_data { data = new System.Collections.Generic.List<string> { "Hi" } };
			Assert.Equal("Hi", CompiledRegexGame.convert_escape_characters_game(@"\STRING[1,0]", 0));
		}

		[Fact]
		public void A_switch_of_an_event_kept_only_in_the_maps_event_data_is_set()
		{
			new_game();
			GameLogic.island = new Game_Island();
			GameLogic.map = new Game_Map();
			// Event 4 exists only as event data; the map has no Game_Event for it.
			GameLogic.map.gameEventData[4] = new Game_EventData { switches = new Game_Switches() };

			// Sets switch 1 of event 4 on the current map and island to true.
			GameLogic.set_switch_set(null, 2, 4, GameLogic.map.map_id, GameLogic.island.island_id, 0, 1, true);
			Assert.True(GameLogic.map.gameEventData[4].switches[1]);
		}

		[Fact]
		public void A_tile_blocks_the_directions_its_flags_close()
		{
			new_game();
			// Tile 0 has no flags; tiles 1 and 2 carry one flag each.
			DataBase.tiles = new[] { new TileInfo(), new TileInfo { flags = 0x0010 }, new TileInfo { flags = 0x0002 } };
			GameLogic.tileset = new Game_Tileset();
			var map = new Map { width = 3, height = 1, depth = 1 };
			map.tiles = new SparseMatrix3Val<uint>(3, 1, 1);
			// The map stores tile 1 as 1 * 48 and tile 2 as 2 * 48.
			map.tiles[1, 0, 0] = 1 * 48;
			map.tiles[2, 0, 0] = 2 * 48;
			var game_map = new Game_Map { map = map };

			// Tile 0 has no flags, so it lets the player pass.
			Assert.True(game_map.passable(0, 0, 0, 4));
			// Flag 0x0010 closes directions 2 and 8 of tile 1.
			Assert.False(game_map.passable(1, 0, 0, 2));
			Assert.False(game_map.passable(1, 0, 0, 8));
			// Flag 0x0002 closes only the left side.
			Assert.False(game_map.passable(2, 0, 0, 4));
			Assert.True(game_map.passable(2, 0, 0, 6));
			// valid accepts x 0 to 2 on this map of width 3; x 3 is outside.
			Assert.True(game_map.valid(2, 0, 0));
			Assert.False(game_map.valid(3, 0, 0));
		}
	}
}
