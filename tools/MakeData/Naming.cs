using System.Linq;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// Two signs on the start island whose ActionButton pages open the name entry: one names the first hero
	/// (NameProcessing: actor 1, up to 12 characters), the other the island (InsertIslandName). The island's switch 17
	/// is on from the start, so its name shows (Game_Island.name_with_icon_as_shown_to_player) instead of "unknown".
	/// </summary>
	static partial class Program
	{
		static void Naming()
		{
			var hero = Template(55, "Hero Sign", Page(EventTrigger.ActionButton,
				Command(EventCommand.Code.NameProcessing, 0, 1, 12)));
			var island = Template(56, "Island Sign", Page(EventTrigger.ActionButton,
				Command(EventCommand.Code.InsertIslandName, 0)));
			foreach (var sign in new[] { hero, island })
			{
				sign.pages[0].priority_type = EventTemplate.Page.PriorityType.SameAsCharacters;
				templates.Add(sign);
			}
			Place(10, 55, 55, 40, 50);
			Place(10, 56, 56, 38, 50);
			contents.customizations = (contents.customizations ?? new Customization[0])
				.Append(new Customization { type = Customization.Type.IslandSwitch, data = new[] { 17, 1 } }).ToArray();
		}
	}
}
