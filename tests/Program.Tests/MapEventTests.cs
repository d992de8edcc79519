using System.Linq;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Scene;
using PELRILOR.Windows;
using Xunit;

namespace Program.Tests
{
	/// <summary>
	/// The events north-west of the start, played from a new game on the database the game ships: the elder's talk
	/// and choice, his quest and the old stone, the house's door, and the clock. Each test ends at the title.
	/// </summary>
	[Collection("DataBase")]
	public class MapEventTests : NewGameTests
	{
		const int Quest = 30, QuestSwitch = 31;

		readonly Game_Player player;

		public MapEventTests()
		{
			player = new_game();
		}

		static Window_Message message_window => ((Scene_Map)SceneManager.scene).message_windows[0];

		static string[] text(string key) => new LocString(key).localization_array;

		// The hero walks to (x, y), down or up first, then across, then on in the direction dir until something stops
		// it, and presses the action button (the on-screen A).
		void walk_and_act(int x, int y, int dir)
		{
			run_until(() =>
			{
				if (!player.moving && player.y != y) player.move_toward_xy((int)player.x, y);
				else if (!player.moving && player.x != x) player.move_toward_xy(x, y);
				return player.x == x && player.y == y && !player.moving;
			});
			run_until(() =>
			{
				if (player.moving) return false;
				var (x0, y0) = (player.x, player.y);
				player.move_straight(dir);
				return !player.moving && player.x == x0 && player.y == y0;
			});
			Assert.True(player.perform_interaction(true));
		}

		// The message shows the key's lines and waits for a tap at their end; the tap lets it go on.
		void read(string key)
		{
			run_until(() => message_window.pause);
			Assert.Equal(text(key), GameLogic.messages[0].texts.ToArray());
			message_window.pause = false;
			run_until(() => !GameLogic.messages[0].has_text);
		}

		// The elder's message ends in a choice of Yes and No, taken as a tap on the choice window takes it.
		void choose(int index)
		{
			run_until(() => field<object>(message_window, "choice_window") is Window_MessageChoiceList { active: true, is_open: true });
			var choices = field<Window_MessageChoiceList>(message_window, "choice_window");
			Assert.Equal(text("ev15_elder_hello"), GameLogic.messages[0].texts.ToArray());
			Assert.Equal(text("ev15_elder_choices"), GameLogic.messages[0].choices.ToArray());
			choices.select(index);
			choices.process_ok();
		}

		[Fact]
		public void The_elder_talks_offers_a_choice_of_two_and_No_takes_its_own_branch()
		{
			walk_and_act(46, 47, 8);
			choose(1);
			read("ev15_elder_no");
			run_until(() => !GameLogic.map.interpreters[0].is_running);
			Assert.False(GameLogic.switches[QuestSwitch]);
			Assert.Null(GameLogic.quests.get_progress(Quest));
		}

		[Fact]
		public void Yes_starts_the_quest_with_its_pop_up_and_the_old_stone_completes_it()
		{
			walk_and_act(46, 47, 8);
			choose(0);
			read("ev15_elder_yes");
			run_until(() => !GameLogic.map.interpreters[0].is_running);
			var progress = GameLogic.quests.get_progress(Quest);
			Assert.Equal(new[] { 1, 2 }, progress.started_steps.OrderBy(x => x));
			// Scene_Map shows the new steps as pop-ups.
			run_until(() => ((Scene_Map)SceneManager.scene).spriteset.is_questmessage_visible());

			walk_and_act(42, 47, 8);
			read("ev15_stone_read");
			run_until(() => !GameLogic.map.interpreters[0].is_running);
			Assert.True(progress.completed);
			Assert.Equal(new[] { 1, 2 }, progress.completed_steps.OrderBy(x => x));
			Assert.False(GameLogic.switches[QuestSwitch]);
		}

		[Fact]
		public void The_door_leads_into_the_house_and_its_door_inside_back_out()
		{
			walk_and_act(40, 44, 8);
			run_until(() => GameLogic.map.map_id == 100 && !player.transferring && !GameLogic.map.interpreters[0].is_running);
			Assert.Equal((80.5f, 81.5f, 0), (player.x, player.y, player.z));

			player.sett_direction(2);
			Assert.True(player.perform_interaction(true));
			run_until(() => GameLogic.map.map_id == 10 && !player.transferring);
			Assert.Equal((40f, 43f, 3), (player.x, player.y, player.z));
		}

		[Fact]
		public void The_clock_passes_an_hour_and_the_day_turns_at_midnight()
		{
			GameLogic.variables[2] = 23;
			run_until(() => GameLogic.variables[2] != 23);
			Assert.Equal(0, GameLogic.variables[2]);
			Assert.Equal(1, GameLogic.variables[11]);
			Assert.Equal(1, GameLogic.variables[46]);
			Assert.True(GameLogic.is_night_UI());
		}
	}
}
