using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// Fishing from a boat: a second boat of the start island's boat template (2) on the water west of the island,
	/// and further out a fishing spot that only a boat reaches. The spot's page (trigger VehicleActionButton, below the
	/// characters so that the boat stands on it) runs FishingProcessing: three attempts kept in the spot's variable 1,
	/// and a fish as the prize; once they are spent it says there is nothing more to catch.
	/// </summary>
	static partial class Program
	{
		const int fish_item_id = 53;

		static void Fishing()
		{
			items.Add(new Item { id = fish_item_id, name = new LocString("Fish"), price = 6, max_stack_size = 20 });
			Place(10, 52, 2, land_min - 1, 53);

			// Rules as FishingRule.ToIntList lays them out: code, data_id, value1, value2, value3. An item prize is
			// amount, percent chance, item id; data_id 0 puts it in the green (precise) table, 1 in the yellow one.
			var rules = new List<int[]> {
				new[] { (int)FishingRule.RuleCode.NumberOfUsesVar, 1, 0, 0, 0 },
				new[] { (int)FishingRule.RuleCode.Item, 0, 1, 100, fish_item_id },
				new[] { (int)FishingRule.RuleCode.Item, 1, 1, 100, fish_item_id },
			};
			// It fishes while its variable 1 (event variables: set 2) is above 0, and says so when it is spent.
			var spot = Template(53, "Fishing Spot", Page(EventTrigger.VehicleActionButton,
				Command(EventCommand.Code.ConditionalBranch, 0, (int)EventCommand.ConditionalBranchType.Variable, 1, 0, 0, 3, 2, 0),
				Command(EventCommand.Code.FishingProcessing, 1, rules),
				Command(EventCommand.Code.Empty, 1),
				Command(EventCommand.Code.ElseBranch, 0),
				Text(1, "fishing_spot_spent"),
				Command(EventCommand.Code.Empty, 1),
				Command(EventCommand.Code.BranchEnd, 0)));
			spot.customizations = new[] { new Customization { type = Customization.Type.Variable, data = new[] { 1, 3 } } };
			templates.Add(spot);
			Place(10, 53, 53, land_min - 5, 53);
		}
	}
}
