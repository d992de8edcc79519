using System.Linq;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// The phone menu's entries: a recipe item the statistics count and the crafting lists (a category of
	/// potions), and a talent the first level's point unlocks.
	/// </summary>
	static partial class Program
	{
		const int bandage_id = 71, strength_talent_id = 70;

		static void Phone()
		{
			// The bandage is made of one vitamin; its recipe icon lists it in the statistics (Game_Statistics reads
			// the blue one) and its #Potion tag in the potions category.
			var bandage = new Item { id = bandage_id, name = new LocString("Bandage"), icon_index = Game_Statistics.blue_recipe_icon_index, max_stack_size = 10, price = 1 };
			bandage.features.Add(new BaseItem.Feature(FeatureCode.TAG, (int)ItemTags.potion));
			bandage.recipe = new Recipe { ingredients = new[] { new Recipe.RecipeIngredient { type = Recipe.IngredientType.Item, id = vitamin_id, count = 1, slot_type = Recipe.RecipeSlotType.Normal } } };
			items.Add(bandage);
			// The vitamin unlocks the bandage's recipe: Game_Party.set_recipe shows it and reserves common event 581,
			// which has nothing more to do here.
			common_events.Add(new CommonEvent { id = 581, name = "Recipe Acquired" });
			// The crafting categories the code finds by name (DataCache.setup: the bombs and potions by their command
			// terms 70 and 71, the crafting stations by their tag 72); only the potions have a recipe to list, and the
			// inventory's "Fill with" lists them.
			DataBase.system.crafting_categories = DataBase.system.crafting_categories.Concat(new[] {
				new CraftingCategory(70) { command_name_id = 70, kind = 5, item_tag_list = new[] { 13 }, show_in_crafting_menu = true }, // #Bomb
				new CraftingCategory(71) { command_name_id = 71, kind = 5, item_tag_list = new[] { (int)ItemTags.potion }, show_in_crafting_menu = true, show_in_inv_fill_menu = true },
				new CraftingCategory(72) { kind = 5, item_tag_list = new[] { 72 }, show_in_crafting_menu = true } }).ToArray();

			// The statistics count the party's key stones, item 252 (Window_ProgressCompletion).
			items.Add(new Item { id = 252, name = new LocString("Key Stone") });

			// A level (the slime's exp: Battle) gives one point (SystemRpg.level_up_points); the first point in Strength
			// (param 1) reaches the talent.
			DataBase.system.level_up_points = 1;
			talents.Add(new Talent { id = strength_talent_id, name = new LocString("Strong"), param_index = 1, level_to_unlock = 1 });
		}
	}
}
