using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// A shop on the start island: an event whose ActionButton page runs ShopProcessing with a Currency rule (the
	/// coin). The shop's goods are its inventory (its customizations), and it holds coins to pay for what it buys. Its
	/// inventory keeps the default 20 slots: after each trade the shop puts its coins back from slot 20 down
	/// (Game_Inventory.sort_inventory_shop).
	/// </summary>
	static partial class Program
	{
		const int rope_item_id = 52;

		static void Shop()
		{
			items.Add(new Item { id = rope_item_id, name = new LocString("Rope"), price = 10, max_stack_size = 10 });
			var currency = new List<int[]> { new[] { (int)ShopRule.RuleCode.Currency, coin_item_id, 0, 0, 0 } };
			var shop = Template(51, "Shop", Page(EventTrigger.ActionButton, Command(EventCommand.Code.ShopProcessing, 0, currency)));
			shop.pages[0].priority_type = EventTemplate.Page.PriorityType.SameAsCharacters;
			shop.customizations = new[] {
				new Customization { type = Customization.Type.InventoryItem, data = new[] { rope_item_id, 5 } },
				new Customization { type = Customization.Type.InventoryItem, data = new[] { coin_item_id, 100 } },
			};
			templates.Add(shop);
			Place(10, 51, 51, 44, 50);
		}
	}
}
