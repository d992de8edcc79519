using System.Linq;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Code = PELRILOR.Rpg.EventCommand.Code;

namespace MakeData
{
	/// <summary>
	/// Map events on the start island, north-west of the start: an elder who talks and offers a quest with a
	/// choice, an old stone that completes it, a house with a door to its inside (level 100) and back, a stone that
	/// brings rain, and the common events of the time of day (the hour passes, the clock that calls it).
	/// </summary>
	static partial class Program
	{
		// The house: a block two levels above the ground (the band of z 3 to 5 that Game_Island.is_internal tests),
		// its door in front of its south wall.
		const int house_x0 = 38, house_x1 = 41, house_y0 = 39, house_y1 = 41, door_x = 40;
		// Game switches: 30 runs the clock (common event 30), 31 is on while the quest is taken.
		const int clock_switch = 30, quest_switch = 31;

		static void MapEvents()
		{
			// Template 30, the elder (event 30): a message, then a choice of two, each branch with its message; "Yes"
			// starts quest 30 (its two steps) and turns switch 31 on. Cancel takes the second choice.
			templates.Add(Template(30, "Elder", Front(Page(EventTrigger.ActionButton,
				Text(0, "ev15_elder_hello"),
				Command(Code.ShowChoices, 0, "ev15_elder_choices", (int)MessageCancelType.Second),
				Command(Code.WhenBranch, 0, 0),
				Text(1, "ev15_elder_yes"),
				Command(Code.AddQuestStep, 1, 30, 1),
				Command(Code.AddQuestStep, 1, 30, 2),
				Command(Code.ControlSwitches, 1, quest_switch, quest_switch, 0, 0),
				Command(Code.Empty, 1),
				Command(Code.WhenBranch, 0, 1),
				Text(1, "ev15_elder_no"),
				Command(Code.Empty, 1),
				Command(Code.BranchEnd, 0)))));
			Place(10, 30, 30, 46, 46);
			// Template 31, the old stone (event 31): once the quest is taken it completes it.
			var quest_page = Front(Page(EventTrigger.ActionButton,
				Text(0, "ev15_stone_read"),
				Command(Code.CompleteQuest, 0, 30),
				Command(Code.ControlSwitches, 0, quest_switch, quest_switch, 1, 0)));
			quest_page.conditions = new[] { new EventTemplate.Page.SubCondition(EventTemplate.Page.ConditionCode.SWITCH, 0, quest_switch) };
			templates.Add(Template(31, "Old Stone", Front(Page(EventTrigger.ActionButton, Text(0, "ev15_stone"))), quest_page));
			Place(10, 31, 31, 42, 46);
			quests.Add(new Quest {
				list_id = 30, name = new LocString("The Old Stone"), description = new LocString("ev15_quest_desc"),
				steps = new[] { new Quest.Step { list_id = 1, name = new LocString("Find the old stone west of the elder") },
					new Quest.Step { list_id = 2, name = new LocString("Read the old stone") } },
			});

			// Template 32, the door (event 32), tagged #DOOR_TRANSFER: its TransferPlayer goes through the island's door
			// record to the other side, in the way the player faces (direction 0). The door inside is made by the game
			// (MapSyncHelper) from the same template.
			var door = Template(32, "Door", Front(Page(EventTrigger.ActionButton, Command(Code.TransferPlayer, 0, 32, 0, 0, 0))));
			door.tags = new[] { 1 }; // #DOOR_TRANSFER (SystemRpg.door_tag_id)
			templates.Add(door);
			Place(10, 32, 32, door_x, house_y1 + 1);
			// The house on the outside map, its inside (level 100: the house's floor at double resolution, as
			// Island.exterior_to_interior maps it; MapSyncHelper walls it in), and the door's record: from the door
			// to the inside, in front of the wall above it (Game_Island.get_destination).
			var outside = levels[10];
			levels[10] = island =>
			{
				var map = outside(island);
				for (int x = house_x0; x <= house_x1; x++)
					for (int y = house_y0; y <= house_y1; y++)
						for (int z = WaterSettings.water_z + 1; z <= WaterSettings.water_z + 2; z++)
							map.tiles[x, y, z] = ground_tile_id * 48;
				map.recalc_heighmap();
				return map;
			};
			levels[100] = island =>
			{
				var bounds = island.bounds;
				bounds.Inflate(-GraphicSettings.map_border, -GraphicSettings.map_border);
				var map = new Map(bounds.Width * 2, bounds.Height * 2, 6, 100);
				for (int x = house_x0 * 2; x <= house_x1 * 2 + 1; x++)
					for (int y = house_y0 * 2; y <= house_y1 * 2 + 1; y++)
						map.tiles[x, y, 0] = ground_tile_id * 48;
				map.recalc_heighmap();
				return map;
			};
			contents.enabled_levels.Add(100);
			var inside = Island.exterior_to_interior(door_x, house_y1, WaterSettings.std_water_z);
			contents.all_doors.Add(new TransferInfo {
				Master = new DoorInfo { map_id = 10, event_id = 32, template_id = 32, XY = new Microsoft.Xna.Framework.Vector2(door_x, house_y1 + 1), Z = WaterSettings.std_water_z },
				MasterImplementation = new EventImplementation(32, 32, 0, -1, door_x, house_y1 + 1, WaterSettings.std_water_z, 2),
				Slave = new DoorInfo { map_id = 100, template_id = 32, XY = new Microsoft.Xna.Framework.Vector2(inside[0], inside[1]), Z = 0 },
			});

			// Template 33, the rain stone (event 33): it sets the weather to rain.
			templates.Add(Template(33, "Rain Stone", Front(Page(EventTrigger.ActionButton,
				Command(Code.SetWeather, 0, (int)WeatherType.rain, 6, 60, false)))));
			Place(10, 33, 33, 44, 43);

			// The time of day. Common event 1 is the hour passing (the pause menu's time cheat raises variable 2 and
			// calls it): variable 2, the hour, goes on by one; each 24 hours over make a day (variable 11, the day the
			// clock and the weather read; variable 46, the day of the week the cheat reads); variable 12, the part of
			// the day, is 3 from 20 to 6 (night) and 1 by day.
			common_events.Add(new CommonEvent { id = 1, name = "Hour", list = new RList<EventCommand> {
				Variable(0, 2, 1, 1),
				Command(Code.Loop, 0, 0),
				Command(Code.ConditionalBranch, 1, (int)EventCommand.ConditionalBranchType.Variable, 2, 0, 24, 4, 0),
				Command(Code.BreakLoop, 2),
				Command(Code.Empty, 2),
				Command(Code.BranchEnd, 1),
				Variable(1, 2, 2, 24),
				Variable(1, 11, 1, 1),
				Variable(1, 46, 1, 1),
				Variable(1, 46, 5, 7),
				Command(Code.Empty, 1),
				Command(Code.RepeatAbove, 0),
				Command(Code.ConditionalBranch, 0, (int)EventCommand.ConditionalBranchType.Variable, 2, 0, 6, 4, 0),
				Variable(1, 12, 0, 3),
				Command(Code.Empty, 1),
				Command(Code.ElseBranch, 0),
				Command(Code.ConditionalBranch, 1, (int)EventCommand.ConditionalBranchType.Variable, 2, 0, 20, 4, 0),
				Variable(2, 12, 0, 1),
				Command(Code.Empty, 2),
				Command(Code.ElseBranch, 1),
				Variable(2, 12, 0, 3),
				Command(Code.Empty, 2),
				Command(Code.BranchEnd, 1),
				Command(Code.Empty, 1),
				Command(Code.BranchEnd, 0),
				Command(Code.Empty, 0) } });
			// The island's hours of the day (island variables 13 to 17, Game_Screen.refresh_time_bounds): sunrise from 6
			// to 7, noon at 12, sunset from 19 to 20, the clock's day and night bar and the shadows follow them.
			contents.customizations = (contents.customizations ?? new Customization[0]).Concat(new[] { (13, 6), (14, 7), (15, 12), (16, 19), (17, 20) }
				.Select(v => new Customization { type = Customization.Type.IslandVariable, data = new[] { v.Item1, v.Item2 } })).ToArray();
			// Common event 30, the clock: a parallel event while switch 30 is on, an hour every 600 frames (10 seconds).
			common_events.Add(new CommonEvent { id = 30, name = "Clock", trigger = 2, trigger_type = (int)TriggerType.Switch, trigger_id = clock_switch,
				list = new RList<EventCommand> { Command(Code.Wait, 0, 600), Command(Code.CallCommonEvent, 0, 1, 0, 0, 0), Command(Code.Empty, 0) } });
			// Common event 31 runs after the game starts or loads (trigger 3) and turns the clock on.
			common_events.Add(new CommonEvent { id = 31, name = "Start the Clock", trigger = 3,
				list = new RList<EventCommand> { Command(Code.ControlSwitches, 0, clock_switch, clock_switch, 0, 0), Command(Code.Empty, 0) } });
		}

		/// <summary>
		/// A message of the text of key at the bottom of the screen, with no face.
		/// </summary>
		static EventCommand Text(int indent, string key)
		{
			return Command(Code.ShowText, indent, "", 0, 0, (int)Game_Message.Position.Bottom, key);
		}

		/// <summary>
		/// Game variable id set to (operation 0), raised by (1), lowered by (2) or left as the remainder of (5) value.
		/// </summary>
		static EventCommand Variable(int indent, int id, int operation, int value)
		{
			return Command(Code.ControlVariables, indent, id, id, operation, 0, value, 0, 0, 0, 0);
		}

		/// <summary>
		/// A page that stands among the characters: the player faces it and presses the action button.
		/// </summary>
		static EventTemplate.Page Front(EventTemplate.Page page)
		{
			page.priority_type = EventTemplate.Page.PriorityType.SameAsCharacters;
			return page;
		}
	}
}
