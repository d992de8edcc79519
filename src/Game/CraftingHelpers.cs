/*
 * Decides which crafting recipes a player can see and carry out. The recipe screen builds its list
 * with category_to_baseitem_list. That method gathers equipment of the category's equip type plus
 * tagged items that have recipes. It then keeps each one that include_in_list accepts, paired with
 * the player index to credit. party_has_item_for_recipe_test checks every ingredient slot of one
 * recipe against the party's stock, recipes, talents, switches, tools and workbench tags, and
 * returns the first missing kind as error_recipe. All checks read the shared GameLogic players,
 * map and island and the static DataBase tables.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using System;
using System.Collections.Generic;
using System.Linq;

using static PELRILOR.Rpg.Recipe;

namespace PELRILOR.Game
{
    public class CraftingHelpers
    {
        /// <summary>
        /// Result of a recipe check: None means every requirement passed, and each other value
        /// names the slot kind that failed first.
        /// </summary>
        public enum error_recipe
        {
            None = 0,
            MissIngredients = 1,
            MissWorkbench = 2,
            MissRecipe = 3,
            MissTalent = 4,
            MissSwitch = 5,
            MissTool = 6
        }


        /// <summary>
        /// Checks the recipe items in order and gives one flag per entry, true only when
        /// party_has_item_for_recipe_test returns None for it.
        /// </summary>
        public static bool[] party_has_item_for_recipes_test(List<Game_BaseItem> recipe, int player_index,
            int event_id, bool double_ingredients)
        {
            var results = new bool[recipe.Count()];

            int j = 0;
            foreach (var r in recipe)
            {

                results[j] = party_has_item_for_recipe_test(r, player_index,
                    event_id, double_ingredients) == error_recipe.None;
                j++;
            }

            return results;
        }

        /// <summary>
        /// Walks the ingredients in order and returns at the first unmet one, so a recipe missing
        /// both a tool and ingredients reports whichever slot comes first.
        /// </summary>
        public static error_recipe party_has_item_for_recipe_test(Game_BaseItem r, int player_index,
            int event_id, bool double_ingredients)
        {

            var ingredients = r?.@object?.get_recipe()?.ingredients;
            // An item with no recipe or no ingredient array counts as craftable.
            if (ingredients == null) return error_recipe.None;

            var player = GameLogic.players[player_index];
            var party = player.party;


            int subtype;
            List<int> possible_items = null;
            // Crafting ids above 1000 carry a list of candidate item ids, unpacked by
            // Crafting.splitId, that tag ingredients are matched against; lower ids leave
            // possible_items null and skip that matching.
            if (r.@object.crafting_id > 1000)
            {
                int[] ids = null;
                Crafting.splitId(r.@object.crafting_id, out subtype, out ids);

                possible_items = ids.ToList();
            }

            // Amount already reserved from each candidate item during this check, keyed by item
            // id.
            var dictionary = new Dictionary<int, int>();

            for (int i = 0; i < ingredients.Length; i++)
            {

                var ingredient = ingredients[i];
                // With double_ingredients each requirement doubles, so a count of 3 needs 6.
                int count_i = ingredient.count * (double_ingredients ? 2 : 1);

                if (ingredient.slot_type == RecipeSlotType.Normal
                    || ingredient.slot_type == RecipeSlotType.Primary)
                {
                    if (ingredient.type == IngredientType.ItemTag)
                    {
                        if (possible_items != null)
                        {

                            int tag_required_by_ingredient = ingredient.type == IngredientType.ItemTag
                                ? ingredient.id : -1;

                            if (tag_required_by_ingredient < 0)
                                break;

                            // Takes the first candidate that carries the tag; FirstOrDefault
                            // yields 0 when none does, and the idx > 0 test treats that as no
                            // match.
                            int idx = possible_items.FirstOrDefault(x => DataBase.items[x]
                                .has_tag(tag_required_by_ingredient));

                            if (idx > 0)
                            {
                                int quantity = party.item_number_from_id(idx);
                                int taken_quantity = 0;
                                dictionary.TryGetValue(idx, out taken_quantity);
                                // Stock minus what is already reserved must cover this ingredient;
                                // with 5 held and 0 reserved, a need of 3 passes and 3 is then
                                // reserved.
                                if (quantity - taken_quantity < count_i)
                                    return error_recipe.MissIngredients;

                                dictionary[idx] = taken_quantity + count_i;

                                // Removing the chosen id makes a later tag ingredient pick a
                                // different candidate.
                                possible_items.Remove(idx);
                            }
                        }

                        // Apart from the candidate match, the party's total across all items with
                        // this tag must also reach the requirement.
                        if (party.item_number_from_tag(ingredient.id) < count_i)
                            return error_recipe.MissIngredients;

                    }
                    else if(party.item_number_from_id(ingredient.id) < count_i)
                        return error_recipe.MissIngredients;

                }
                else if (ingredient.slot_type == RecipeSlotType.Recipe)
                {

                    if (!party.has_recipe_item(ingredient.id))
                        return error_recipe.MissRecipe;
                }
                else if (ingredient.slot_type == RecipeSlotType.Talent)
                {
                    if (!party.check_owned_talents(ingredient.id))
                        return error_recipe.MissTalent;

                }
                else if (ingredient.slot_type == RecipeSlotType.Switch)
                {

                    if (GameLogic.map == null)
                        continue;
                    // Switch slots are skipped when no map is loaded. Otherwise the switch set is
                    // fetched for this event, map, island and player, with ingredient.count passed
                    // as a parameter and ingredient.id used as the index into the result.
                    var res = GameLogic.get_switch_set(null, ingredient.count,
                        event_id, GameLogic.map._map_id, GameLogic.island.island_id, player_index);

                    if (!res[ingredient.id])
                        return error_recipe.MissSwitch;

                }
                else if (ingredient.slot_type == RecipeSlotType.Tool)
                {

                    // The tool id is first mapped through GameLogic.implementPreconfWeapon, and
                    // the result may be either equipped or in the inventory.
                    if (!party.has_item_in_equip_or_inventory(GameLogic.implementPreconfWeapon(ingredient.id)))
                        return error_recipe.MissTool;

                }
                else if (ingredient.slot_type == RecipeSlotType.Workbench)
                {

                    // Workbench slots are checked against crafting tags held on the player, not
                    // the party.
                    if (!player.all_crafting_tags.Contains(ingredient.id))
                        return error_recipe.MissWorkbench;
                }


            }

            return error_recipe.None;
        }
        /// <summary>
        /// Weapon and armor categories start from every weapon or armor with a non-empty recipe and
        /// the same equip type, and any other category starts empty. Tag features on the category's
        /// crafted item add every item that passes is_valid_recipe. A candidate is kept only if
        /// include_in_list returns a player index, which becomes the entry's third argument.
        /// </summary>
        public static List<Menu_BaseItem> category_to_baseitem_list(Game_BaseItem category_item,
            int player_index, int event_id, bool is_recipe_book = false)
        {
            List<Menu_BaseItem> result = new List<Menu_BaseItem>();

            IEnumerable<BaseItem> list;
            if (category_item.is_weapon)
            {
                list = DataBase.weapons.Where(x => x.recipe != null && x.recipe.ingredients.Length > 0)
                    .Select(x => (BaseItem)x);

                list = list.Where(x => (x as Weapon).etype_id == category_item.equip_object.etype_id);

            }
            else if (category_item.is_armor)
            {

                list = DataBase.armors.Where(x => x.recipe != null && x.recipe.ingredients.Length > 0)
                    .Select(x => (BaseItem)x);

                list = list.Where(x => (x as Armor).etype_id == category_item.equip_object.etype_id);
            }
            else
                list = new BaseItem[0];

            // With no tag features, no tagged items are added.
            int[] filter_tags = category_item.crafted_properties.crafted_item.features
                .Where(x => x.code == FeatureCode.TAG)
                .Select(x => x.data_id)
                .ToArray();

            if (filter_tags.Count() > 0)
            {
                list = list.Concat(DataBase
                    .all_items.Values
                    .Where(x => is_valid_recipe(x, filter_tags))
                    .Select(x => (BaseItem)x));

            }

            // Materialized once, so the lazy Where and Concat chain over the database runs a
            // single time.
            var all_list2 = list.ToList();


            foreach (var item in all_list2)
            {
                int player = include_in_list(item, player_index, event_id, is_recipe_book);
                if (player >= 0)
                {
                    result.Add(new Menu_BaseItem(item, true, player));
                }
            }

            return result;
        }

        /// <summary>
        /// A weapon category accepts any weapon, an armor category only armor of its own equip
        /// type, and any other category only plain items sharing at least one of its tag features.
        /// </summary>
        public static bool category_baseitem_contains_baseitem(Game_BaseItem category_item, Game_BaseItem baseitem)
        {

            if (category_item.is_weapon)
                return baseitem.is_weapon;
            if (category_item.is_armor)
                return baseitem.is_armor && baseitem.equip_object.etype_id == category_item.equip_object.etype_id;

            int[] filter_tags = category_item.crafted_properties.crafted_item.features
                .Where(x => x.code == FeatureCode.TAG)
                .Select(x => x.data_id)
                .ToArray();

            return baseitem.is_item && baseitem.has_any_tag(filter_tags);


        }
        /// <summary>
        /// Returns the index of the player credited with a recipe, or -1 to hide it. Only
        /// workbench, recipe, multiplayer, talent and switch slots are tested, not quantities or
        /// tools, so a listed recipe can still fail party_has_item_for_recipe_test. Debug mode
        /// shows every recipe under the caller's index.
        /// </summary>
        private static int include_in_list(BaseItem item, int player_index, int event_id, bool is_recipe_book)
        {

            var recipe = item.get_recipe();
            if (recipe == null) return -1;

            if (Crafting.debug_mode) return player_index;
            int player_index_0 = player_index;
            foreach (var ingredient in recipe.ingredients)
            {
                switch (ingredient.slot_type)
                {
                    case RecipeSlotType.Workbench:

                        // Workbench tags are ignored in the recipe book and when no map is loaded.
                        if (!is_recipe_book && GameLogic.map != null &&
                            !GameLogic.players[player_index].all_crafting_tags.Contains(ingredient.id))
                            return -1;

                        break;
                    case RecipeSlotType.Recipe:

                        bool others_has = false;
                        if (!GameLogic.players[player_index].party.has_recipe_item(ingredient.id))
                        {
                            // When the caller lacks the recipe item, another player who owns it is
                            // credited instead. The loop does not stop at the first match, so if
                            // players 1 and 3 both own it, 3 is returned.
                            for (int j = 0; j < GameLogic.players.Length; j++)
                            {
                                if (j != player_index && GameLogic.players[j].party.has_recipe_item(ingredient.id))
                                {
                                    others_has = true;
                                    player_index_0 = j;
                                }
                            }

                            if (!others_has)
                                return -1;
                        }
                        break;
                    case RecipeSlotType.MultiplayerOnly:
                        // Recipes with this slot are hidden when there is only one player.
                        if (GameLogic.players.Length <= 1)
                            return -1;
                        break;
                    case RecipeSlotType.Talent:

                        if (!GameLogic.players[player_index].party.check_owned_talents(ingredient.id))
                            return -1;

                        break;
                    case RecipeSlotType.Switch:

                        if (GameLogic.map == null)
                            break;
                        // Unlike party_has_item_for_recipe_test, the item itself is passed to the
                        // switch lookup.
                        var res = GameLogic.get_switch_set(item, ingredient.count, event_id,
                           GameLogic.map._map_id, GameLogic.island.island_id, player_index);
                        if (!res[ingredient.id])
                            return -1;

                        break;
                }



            }

            return player_index_0;
        }

        /// <summary>
        /// An item qualifies only with a non-empty recipe and at least one filter tag. Ids above
        /// 2000 also need the event template at id minus 2000 to be placeable, so id 2005 checks
        /// template 5.
        /// </summary>
        private static bool is_valid_recipe(Item x, int[] filter_tags)
        {

            if (x.recipe == null)
                return false;

            if (x.recipe.ingredients.Length == 0)
                return false;


            if (x.id > 2000 && !DataBase.event_templates[x.id - 2000].placeable)
                return false;

            return filter_tags.Any(y => x.has_tag(y));
        }



    }
}
