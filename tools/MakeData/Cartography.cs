using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// A map board on the start island: its ActionButton page opens the cartography screen (CartographyScreen with
	/// no marked point). The screen pans only over a world wider and taller than it shows (window_cartography clamps
	/// the offsets to the world's size, and shows at most 3 pixels a tile), so an islet far south-east of the start
	/// island makes the world 272 tiles across; it has no levels.
	/// </summary>
	static partial class Program
	{
		static void Cartography()
		{
			var board = Template(54, "Map Board", Page(EventTrigger.ActionButton,
				Command(EventCommand.Code.CartographyScreen, 0)));
			board.pages[0].priority_type = EventTemplate.Page.PriorityType.SameAsCharacters;
			templates.Add(board);
			Place(10, 54, 54, 42, 50);

			var world = fm.readFromFile<World>("Data/World.bin");
			var islet = new Island(57, "Islet", new Microsoft.Xna.Framework.Rectangle(224, 224, 48, 48));
			world.islands[islet.id] = islet;
			Save("Data/World.bin", world);
			Save($"Islands/{islet.id:000000}/LocalContents.bin", new Island.LocalContents {
				enabled_levels = new HashSet<int>(), bookmarks = new List<Bookmark>(), all_doors = new List<TransferInfo>(),
				localized_name = new LocString("Islet"), lockedTiles = new HashSet<int>(),
			});
		}
	}
}
