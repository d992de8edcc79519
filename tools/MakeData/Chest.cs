using PELRILOR.Base;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// A chest on the start island: an event whose ActionButton page opens its inventory (BrowseProcessing), which
	/// its customizations fill (InventorySize first, then the items). It holds shells and the coins the shop takes.
	/// </summary>
	static partial class Program
	{
		// Item 50 is the coin the shop trades in (its Currency rule): a price of 1 (Window_Shop_Number divides by it).
		const int coin_item_id = 50, shell_item_id = 51;

		static void Chest()
		{
			items.Add(new Item { id = coin_item_id, name = new LocString("Coin"), price = 1, max_stack_size = 999 });
			items.Add(new Item { id = shell_item_id, name = new LocString("Shell"), price = 8, max_stack_size = 20 });
			var chest = Template(50, "Chest", Page(EventTrigger.ActionButton, Command(EventCommand.Code.BrowseProcessing, 0)));
			chest.pages[0].priority_type = EventTemplate.Page.PriorityType.SameAsCharacters;
			chest.customizations = new[] {
				new Customization { type = Customization.Type.InventorySize, data = new[] { 8 } },
				new Customization { type = Customization.Type.InventoryItem, data = new[] { shell_item_id, 3 } },
				new Customization { type = Customization.Type.InventoryItem, data = new[] { coin_item_id, 30 } },
			};
			templates.Add(chest);
			Place(10, 50, 50, 46, 50);
		}
	}
}
