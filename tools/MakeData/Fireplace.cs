using PELRILOR.Game;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// A fireplace on the start map, north of the start. Resting there notes the day (the clock's day, variable
	/// 11) in VariableIndex.LastFireplace, earns the achievement of the first rest, and asks for the save that
	/// Scene_Map.perform_autosave writes under that day (Day_NNNN), which the load window lists.
	/// </summary>
	static partial class Program
	{
		const int fireplace_template_id = 80, fireplace_event_id = 80;

		// Achievement 20: rested by a fireplace (one step).
		const int fireplace_achievement_id = 20;

		static void Fireplace()
		{
			var rest = Page(EventTrigger.ActionButton,
				// variables[LastFireplace] = variables[11]: from, to, substitution, a variable operand (its id), the game's
				// variable sets (operand's at 7, target's at 8)
				Command(EventCommand.Code.ControlVariables, 0, (int)VariableIndex.LastFireplace, (int)VariableIndex.LastFireplace, 0, 1, 11, 0, 0, 0, 0),
				Command(EventCommand.Code.AchievementComplete, 0, fireplace_achievement_id),
				Command(EventCommand.Code.SaveGameProcessing, 0));
			// The player meets it face to face (the action button takes events at the characters' level).
			rest.priority_type = EventTemplate.Page.PriorityType.SameAsCharacters;
			templates.Add(Template(fireplace_template_id, "Fireplace", rest));
			Place(10, fireplace_event_id, fireplace_template_id, start_x, land_min + 1);
		}
	}
}
