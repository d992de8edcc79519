using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// #17 Fishing from a boat: a boat on the water west of the start island, made as the start island's boat (its
	/// ActionButton page makes it a vehicle with the driver's seat and gets on; the code knows boats by the #Boat tag),
	/// and further out a fishing spot that only a boat reaches. The spot's page (trigger VehicleActionButton, below the
	/// characters so that the boat stands on it) runs FishingProcessing: three attempts kept in the spot's variable 1,
	/// and a fish as the prize.
	/// </summary>
	static partial class Program
	{
		const int fish_item_id = 53;

		static void Fishing()
		{
			items.Add(new Item { id = fish_item_id, name = new LocString("Fish"), price = 6, max_stack_size = 20 });
			var boat = Template(52, "Boat", Page(EventTrigger.ActionButton,
				Command(EventCommand.Code.Vehicolize, 0, (int)VehicleType.Boat, null),
				Command(EventCommand.Code.AddVehicleSlot, 0, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0, 4, 0),
				Command(EventCommand.Code.GetOnOffVehicle, 0)));
			boat.pages[0].priority_type = EventTemplate.Page.PriorityType.SameAsCharacters;
			boat.tags = new[] { Tags.boat_tag };
			templates.Add(boat);
			Place(10, 52, 52, land_min - 1, 53);

			// Rules as FishingRule.ToIntList lays them out: code, data_id, value1, value2, value3. An item prize is
			// amount, percent chance, item id; data_id 0 puts it in the green (precise) table, 1 in the yellow one.
			var rules = new List<int[]> {
				new[] { (int)FishingRule.RuleCode.NumberOfUsesVar, 1, 0, 0, 0 },
				new[] { (int)FishingRule.RuleCode.Item, 0, 1, 100, fish_item_id },
				new[] { (int)FishingRule.RuleCode.Item, 1, 1, 100, fish_item_id },
			};
			var spot = Template(53, "Fishing Spot", Page(EventTrigger.VehicleActionButton,
				Command(EventCommand.Code.FishingProcessing, 0, rules)));
			spot.customizations = new[] { new Customization { type = Customization.Type.Variable, data = new[] { 1, 3 } } };
			templates.Add(spot);
			Place(10, 53, 53, land_min - 5, 53);
		}
	}
}
