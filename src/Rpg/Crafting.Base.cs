/*
 * Builds crafted items from a recipe entry in the database plus a set of ingredient items, and
 * gives each result a generated name. new_generate picks the recipe by item type, and generate
 * clones it and packs the recipe and ingredient ids into crafting_id with combineId, which splitId
 * reverses. For equipment it then rebuilds params and features with craftingFeatureTransform, and
 * for usable items it rebuilds damages and effects with craftingEffectsTransform; both read marker
 * entries in the recipe's own lists to decide which ingredient data to copy, invert or sum.
 * GenerateName fills the naming format's placeholders with the chosen materials' naming bits and
 * adjusts word endings through apply_regular_gender. The global SystemRpg.reading_version_id and
 * LocString.lang are overwritten for short spans and then restored, so the order of those set,
 * call and reset steps matters.
 */
using PELRILOR.Base;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Rpg
{
    public class Crafting
    {
        // It is only to be used to put it into id for library purposes
        private const int base_item_material = 1000;
        private const int base_item_recipe = 1000000;
        public static bool debug_mode = false;

        /// <summary>
        /// Generates a generic (polymorphic) result for a new crafting item based on its type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="recipe_id"></param>
        /// <param name="ingredients"></param>
        /// <returns>Generated item result</returns>
        public static BaseItem new_generate(ItemType type, int recipe_id, int[] ingredients)
        {
            // Armors and weapons are fetched by indexing their tables with recipe_id, and other
            // items through get_item. Any other type returns null, so callers must handle a null
            // result.
            switch (type)
            {
                case ItemType.armor:
                    return generate(DataBase.armors[recipe_id], ingredients);
                case ItemType.weapon:
                    return generate(DataBase.weapons[recipe_id], ingredients);
                case ItemType.item:
                    return generate(DataBase.get_item(recipe_id), ingredients);
                default:
                    return null;                    
            }
        }
        
        /// <summary>
        /// Generates a new unique id or use an existing one from the DataBase
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="recipe_item"></param>
        /// <param name="ingredient_ids"></param>
        /// <returns>The result BaseItem</returns>
        private static BaseItem generate<T>(T recipe_item, int[] ingredient_ids) where T:BaseItem, IBinarizable, new()
        {
            // With no ingredients the very object passed in is returned, not a clone, so later
            // changes to the result reach that same instance.
            if (ingredient_ids == null || ingredient_ids.Length == 0)
            {
                // No ingredients, return the recipe itself
                return recipe_item;
            }
            // Each id is looked up in DataBase.items in the given order. Repeated ids give
            // repeated materials, and every later step counts them once per occurrence.
            Item[] materials = ingredient_ids.Select(x => DataBase.items[x]).ToArray();
            // The EquipItem test must come before the Item test; only a recipe that is not
            // equipment reaches the Item branch.
            if (recipe_item is EquipItem )
            {
                EquipItem result;
                // Same Database version
                int old_vid = SystemRpg.reading_version_id;
                SystemRpg.reading_version_id = 222;
                if (recipe_item is Weapon)
                    result = (recipe_item as Weapon).BinaryClone();
                else
                    result = (recipe_item as Armor).BinaryClone();
                SystemRpg.reading_version_id = old_vid;
                // Packs the recipe id and the ingredient ids into one number that splitId can
                // unpack; see the worked example at combineId.
                result.crafting_id = combineId(recipe_item.id, ingredient_ids);
                // Runs on the clone, whose features still hold the recipe's block markers. Item1
                // becomes the new param array and Item2 the merged feature list.
                var fcs = craftingFeatureTransform(materials, result);
                if (result != null)
                {
                    result.@params = fcs.Item1;
                }
                result.features = fcs.Item2;

                // Naming runs last, so it reads the clone's naming_format and name after all
                // transforms.
                GenerateName(result, materials);

                return result;
            }
            else if (recipe_item is Item)
            {
                //Same Database version
                int old_vid = SystemRpg.reading_version_id;
                // Same save, override and restore of the global reading version as in the
                // equipment branch.
                SystemRpg.reading_version_id = 222;
                var it = (recipe_item as Item).BinaryClone();
                SystemRpg.reading_version_id = old_vid;
                it.crafting_id = combineId(recipe_item.id, ingredient_ids);
                // Reads the clone's effects and damages, including DIRECT_INGREDIENT and
                // REVERT_INGREDIENT markers, and returns the merged damages as Item1 and the
                // merged effects as Item2.
                var transform = craftingEffectsTransform(materials, it);

                // Input Transform
                it.effects = transform.Item2;

                // Input Damage
                it.damages = transform.Item1;

                // This branch never holds an EquipItem, so the params part of the result is null
                // and only the merged features are kept.
                it.features = craftingFeatureTransform(materials, it).Item2;

                GenerateName(it, materials);
                return it;
            }
            // Reached only when the recipe is neither an EquipItem nor an Item.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs the full feature transform and returns only the param array, which is null when the
        /// item is not an EquipItem.
        /// </summary>
        public static int[] craftingFeatureParamsTransformPreview(Item[] ingredient_items, BaseItem result)
        {
            return craftingFeatureTransform(ingredient_items, result).Item1;
        }

        /// <summary>
        /// Works in four passes over the item's features. First it reads them as blocks opened by
        /// BEGIN_INGREDIENT, BEGIN_INGREDIENT_IF or REVERT_INGREDIENT and closed by END_INGREDIENT,
        /// producing features from matching ingredients. Second it folds PARAM features outside
        /// blocks into a copy of the equipment params. Third it removes every block with its
        /// markers. Fourth it sums what remains by code and data_id.
        /// </summary>
        public static Tuple<int[], RList<BaseItem.Feature>> craftingFeatureTransform(Item[] ingredient_items, BaseItem item_result)
        {
            // Collects the features produced by each closed block, in block order; these are
            // appended after the recipe's own features in the second pass.
            List<BaseItem.Feature> features_transformed = new List<BaseItem.Feature>();
            // Special instructions
            bool revert_ingredient = false;
            bool steal_ingredient = false;

            // A value of -1 means the walk is outside any block, and the default case then ignores
            // the feature in this pass.
            int tag_id = -1;

            // Buffer of inputs that is going to be reset / recalculated for every change of ingredient
            List<BaseItem.Feature> inputs = new List<BaseItem.Feature>();

            foreach (var effect_transform in item_result.features)
            {
                switch (effect_transform.code)
                {
                    // Each opener stores its tag from data_id, sets the mode flags and empties the
                    // buffer. A second opener before an END therefore discards the first block's
                    // buffered features.
                    case FeatureCode.BEGIN_INGREDIENT:
                        tag_id = effect_transform.data_id;
                        revert_ingredient = false;
                        steal_ingredient = false;
                        inputs.Clear();
                        continue;
                    case FeatureCode.BEGIN_INGREDIENT_IF:
                        tag_id = effect_transform.data_id;
                        revert_ingredient = false;
                        steal_ingredient = true;
                        inputs.Clear();
                        continue;
                    case FeatureCode.REVERT_INGREDIENT:
                        tag_id = effect_transform.data_id;
                        revert_ingredient = true;
                        steal_ingredient = false;
                        inputs.Clear();
                        continue;
                    // The closing marker acts on the flags set by the most recent opener.
                    case FeatureCode.END_INGREDIENT:
                        // In revert mode the buffered features are not used. Instead
                        // END_INGREDIENT's value, cast to int, names the feature code to invert on
                        // every ingredient that carries the tag.
                        if (revert_ingredient)
                        {
                            // Revert Features
                            foreach (var feature in ingredient_items.Where(x => x.has_tag(tag_id)).SelectMany(x => x.features.Where(xx => (int)xx.code == (int)effect_transform.value)))
                            {
                                switch (feature.code)
                                {
                                    case FeatureCode.DAMAGE_REDUCTION:
                                    case FeatureCode.DEBUFF_RATE:
                                    case FeatureCode.STATE_RATE:
                                    case FeatureCode.STATE_RESIST:
                                    case FeatureCode.SKILL_SELF_HIT_TURN_END:
                                    case FeatureCode.START_STATE:
                                    case FeatureCode.STATE_OFFSET:
                                    case FeatureCode.STATE_REMOVE:
                                    case FeatureCode.COUNTER_WITH_SKILL:
                                    case FeatureCode.AUTOSKILL:
                                    case FeatureCode.PARAM:
                                    case FeatureCode.XPARAM:
                                    case FeatureCode.SPARAM:
                                    case FeatureCode.CONDITIONAL_PARAM:
                                    case FeatureCode.CONDITIONAL_XPARAM:
                                    case FeatureCode.CONDITIONAL_SPARAM:
                                    case FeatureCode.ATK_SPEED:
                                    case FeatureCode.ATK_TIMES:
                                    case FeatureCode.LIGHTING:
                                    case FeatureCode.ACTION_PLUS:
                                    case FeatureCode.PERIODIC_SKILL:
                                        // Numeric features are inverted by negating value, while
                                        // value2 and value3 are kept. A PARAM with value 8 becomes
                                        // -8, so in the second pass it subtracts 8 from that
                                        // param.
                                        features_transformed.Add(new BaseItem.Feature(feature.code, feature.data_id, -feature.value, feature.value2, feature.value3));
                                        break;
                                    case FeatureCode.STYPE_ADD:
                                    case FeatureCode.SKILL_ADD:
                                        // An add feature is turned into the code one above it, and
                                        // the seal cases below go one code down. This depends on
                                        // each add and seal pair sitting next to each other in
                                        // FeatureCode.
                                        features_transformed.Add(new BaseItem.Feature(feature.code + 1, feature.data_id, feature.value, feature.value2, feature.value3));
                                        break;
                                    case FeatureCode.STYPE_SEAL:
                                    case FeatureCode.SKILL_SEAL:
                                        features_transformed.Add(new BaseItem.Feature(feature.code - 1, feature.data_id, feature.value, feature.value2, feature.value3));
                                        break;
                                    // Feature codes not listed above produce nothing when
                                    // reverted.
                                    default:
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Ingredients are matched by tag; when none match, the tags 0 and 52
                            // stand in for each other.
                            List<Item> ingredients = ingredient_items.Where(x => x.has_tag(tag_id)).ToList();
                            if (ingredients.Count == 0)
                            {
                                // Substitute Weapon for Shield
                                if (tag_id == 0)
                                {
                                    ingredients = ingredient_items.Where(x => x.has_tag(52)).ToList();
                                }
                                // Substitute Shield for Weapon
                                else if (tag_id == 52)
                                {
                                    ingredients = ingredient_items.Where(x => x.has_tag(0)).ToList();
                                }
                            }
                            // BEGIN_INGREDIENT_IF adds the recipe's own buffered features once
                            // when at least one ingredient matches, however many match, and
                            // nothing otherwise.
                            if (steal_ingredient)
                            {
                                if (ingredients.Count > 0)
                                {
                                    features_transformed.AddRange(inputs);
                                }
                            }
                            else
                            {
                                // A plain block uses each buffered feature only as a filter. Every
                                // ingredient feature with the same code and data_id is copied
                                // unscaled. Two ingredients with PARAM data_id 3 and values 2 and
                                // 5 add both entries, and the later passes sum them to 7.
                                foreach (var feature_to_capture in inputs)
                                {
                                    features_transformed.AddRange(
                                        from ingri in ingredients
                                        from feat in ingri.features
                                        where feat.code == feature_to_capture.code && feat.data_id == feature_to_capture.data_id
                                        select feat);
                                }
                            }
                        }

                        // Features after END_INGREDIENT are ignored until the next opener.
                        tag_id = -1;
                        break;
                    default:
                        // Features outside any block are not handled in this pass; the second pass
                        // picks them up from item_result.features.
                        if (tag_id < 0)
                        {
                            continue;
                        }
                        inputs.Add(effect_transform);
                        continue;
                }
            }

            // The second pass starts here. params_to_replace receives every non-PARAM feature,
            // with the markers kept so the third pass can find the blocks.
            var params_to_replace = new RList<BaseItem.Feature>();
            var equip = item_result as EquipItem;
            // For those with params
            int[] params_replacement = null;
            // Only EquipItem has params. The copy means the item's own array is untouched until
            // the caller assigns the result.
            if (equip!=null)
            {
                params_replacement = new int[equip.@params.Length];
                Array.Copy(equip.@params, params_replacement, equip.@params.Length);
            }

            // The recipe's features come first and the produced features after them. The produced
            // features carry no markers, so they fall outside blocks as long as the recipe's
            // blocks are all closed.
            var features_with_input = item_result.features.Concat(features_transformed).ToArray();
            // Params replacement, which has default value when no ingredient found, will be based on the recipe
            bool delay_feature_add = false;

            foreach (var feature in features_with_input)
            {
                switch (feature.code)
                {
                    case FeatureCode.BEGIN_INGREDIENT:
                    case FeatureCode.REVERT_INGREDIENT:
                    case FeatureCode.BEGIN_INGREDIENT_IF:
                        params_to_replace.Add(feature);
                        // While this flag is set, PARAM features belong to a block template and
                        // must not change the params.
                        delay_feature_add = true;
                        continue;
                    case FeatureCode.END_INGREDIENT:
                        params_to_replace.Add(feature);
                        delay_feature_add = false;
                        continue;
                    case FeatureCode.PARAM:
                        // A PARAM outside a block adds its value, rounded by Math.Round with ties
                        // to even (2.5 becomes 2), at index data_id. For example, params[3] = 10
                        // plus a PARAM of 4.6 gives 15. PARAM features never reach the feature
                        // list, so for non-equipment they are dropped.
                        if (!delay_feature_add && equip != null)
                        {
                            params_replacement[feature.data_id] += (int)Math.Round(feature.value);
                        }
                        continue;
                }
                params_to_replace.Add(feature);
            }
            // The third pass runs on a copy and removes each opener, the END that closes it, and
            // everything between them, so block templates don't survive into the final list.
            RList<BaseItem.Feature> another_params_to_replace = new RList<BaseItem.Feature>(params_to_replace);
            bool false_delay = false;
            // Each RemoveAt is followed by i--, so the loop does not skip the element that slides
            // into the removed slot.
            for(int i = 0; i < another_params_to_replace.Count; i++)
            {
                BaseItem.Feature ft = another_params_to_replace[i];
                switch (ft.code)
                {
                    case FeatureCode.BEGIN_INGREDIENT:
                    case FeatureCode.REVERT_INGREDIENT:
                    case FeatureCode.BEGIN_INGREDIENT_IF:
                        false_delay = true;
                        another_params_to_replace.RemoveAt(i);
                        i--;
                        continue;
                    case FeatureCode.END_INGREDIENT:
                        // An END_INGREDIENT that does not close an open block is left in the list.
                        if (false_delay)
                        {
                            another_params_to_replace.RemoveAt(i);
                            i--;
                        }
                        false_delay = false;
                        continue;
                    default:
                        if (false_delay)
                        {
                            another_params_to_replace.RemoveAt(i);
                            i--;
                        }
                        continue;
                }
            }
            // Features are grouped by code and then by data_id, and value, value2 and value3 are
            // summed. A recipe STATE_RATE of 0.5 and a reverted -0.2 on the same data_id end up as
            // one entry of 0.3.
            var groupped_features = another_params_to_replace.GroupBy(x => x.code);
            var final_features = new List<BaseItem.Feature>();

            foreach(var feature_group in groupped_features)
            {

                var subgroupped_features = feature_group.GroupBy(x => x.data_id);
                foreach(var feature_subgroup in subgroupped_features)
                {
                    final_features.Add(new BaseItem.Feature(feature_group.Key, feature_subgroup.Key, feature_subgroup.Sum(x=>x.value), feature_subgroup.Sum(x => x.value2), feature_subgroup.Sum(x => x.value3)));
                }
            }

            // Item1 is null when item_result is not an EquipItem.
            return new Tuple<int[], RList<BaseItem.Feature>>(params_replacement, new RList<BaseItem.Feature>(final_features));
        }

        /// <summary>
        /// Transform inputs e damages
        /// </summary>
        /// <param name="ingredient_items"></param>
        /// <param name="item_result"></param>
        /// <returns></returns>
        public static Tuple<Damage[], UsableItem.Effect[]> craftingEffectsTransform(Item[] ingredient_items, UsableItem item_result)
        {
            // A null item yields null instead of a tuple.
            if(item_result == null)
            {
                return null;
            }
            List<Damage> damages_transformed = new List<Damage>();
            List<UsableItem.Effect> effects_transformed = new List<UsableItem.Effect>();
            // The item must have at least one damage entry. The first one supplies the default
            // type and element for copied damages marked Same_As_Recipe or with element 0.
            var default_type = item_result.damages[0].type;
            var default_element_id = item_result.damages[0].element_id;
            // battle_ok decides whether recovery effects, battle-end states and damages aimed at
            // MP or SP are carried over from ingredients.
            bool battle_item = item_result.battle_ok;

            // Each marker effect is handled on its own, so two markers with the same tag copy the
            // matching ingredients' data twice.
            foreach (var effect_transform in item_result.effects)
            {
                if (effect_transform.code == EffectCode.DIRECT_INGREDIENT)
                {
                    
                    // value1 divided by 100 becomes the scale applied to value1 and value2 of
                    // every copied effect; data_id is the tag to match.
                    float mod = effect_transform.value1 / 100; int tag_id = effect_transform.data_id;

                    List<Item> ingredients = ingredient_items.Where(x => x.has_tag(tag_id)).ToList();
                    if (ingredients.Count == 0)
                    {
                        // Substitute Weapon for Shield
                        if (tag_id == 0) {
                            ingredients = ingredient_items.Where(x => x.has_tag(52)).ToList();
                        }
                        // Substitute Shield for Weapon
                        else if (tag_id == 52){
                            ingredients = ingredient_items.Where(x => x.has_tag(0)).ToList();
                        }
                    }

                    // Every matching ingredient contributes both its effects, scaled by mod, and
                    // its damages, which are not scaled.
                    foreach (Item item in ingredients)
                    {
                        foreach (var effect in item.effects)
                        {
                            // Ingredient common events are never copied into the result.
                            if (effect.code == EffectCode.COMMON_EVENT)
                            {
                                continue;
                            }
                            // When it is in the middle of the battle, no special state application
                            if (!battle_item && (effect.code == EffectCode.RECOVER_SP || effect.code == EffectCode.RECOVER_MP))
                            {
                                continue;
                            }
                            // For a non-battle item, state add and remove effects are dropped only
                            // when the state's remove_at_battle_end flag is set. data_id indexes
                            // DataBase.states.
                            if (!battle_item && (effect.code == EffectCode.ADD_STATE || effect.code == EffectCode.REMOVE_STATE) && DataBase.states[effect.data_id].remove_at_battle_end)
                            {
                                continue;
                            }
                            // Case of periodic recovering states..
                            // Non-rational recoverings are: RECOVER_SP, ADD_STATE, REMOVE_STATE
                            // Do not check ok_battle_use here, in case of skills with the difference of ok_battle_use
                            effects_transformed.Add(new UsableItem.Effect(effect.code, effect.data_id, effect.value1 * mod, effect.value2 * mod));
                        }
                        // Damages are copied at full strength; mod is not applied to them.
                        foreach (Damage i_damage in item.damages)
                        {
                            // Non-battle items don't take ingredient damages aimed at MP or SP.
                            if (!battle_item && (i_damage.to_mp || i_damage.to_sp))
                            {
                                continue;
                            }
                            // No damages for Non-offensive Recovery Types or default pysical types
                            if ((int)i_damage.type <= 0)
                            {
                                continue;
                            }
                            // Filter damages that are non-relevant, without modifier and penetration
                            if (i_damage.base_modifier == 0 && i_damage.base_dr_penetration == 0)
                            {
                                continue;
                            }
                            // Defaults from the recipe's first damage are filled in on the new
                            // Damage built from the ingredient's entry before it is added.
                            var new_damage = new Damage(i_damage);
                            if (new_damage.type == Damage.DamageType.Same_As_Recipe)
                                new_damage.type = default_type;
                            if (new_damage.element_id == 0)
                                new_damage.element_id = default_element_id;

                            damages_transformed.Add(new_damage);
                        }
                    }

                }
                else if (effect_transform.code == EffectCode.REVERT_INGREDIENT)
                {

                    float mod = effect_transform.value1 / 100; int tag_id = effect_transform.data_id;
                    
                    List<Item> ingredients = ingredient_items.Where(x => x.has_tag(tag_id)).ToList();
                    if (ingredients.Count == 0)
                    {
                        // Substitute Weapon for Shield
                        if (tag_id == 0)
                        {
                            ingredients = ingredient_items.Where(x => x.has_tag(52)).ToList();
                        }
                        // Substitute Shield for Weapon
                        else if (tag_id == 52)
                        {
                            ingredients = ingredient_items.Where(x => x.has_tag(0)).ToList();
                        }
                    }

                    foreach (Item item in ingredients)
                    {
                        foreach (var effect in item.effects)
                        {
                            switch (effect.code)
                            {
                                // Recovery-type effects are negated and scaled. A RECOVER_HP of 40
                                // with mod 0.5 becomes -20, which the merge below subtracts from
                                // any recipe RECOVER_HP on the same data_id.
                                case EffectCode.RECOVER_HP:
                                case EffectCode.RECOVER_MP:
                                case EffectCode.GAIN_TP:
                                case EffectCode.RECOVER_SP:
                                case EffectCode.HATE:
                                case EffectCode.RECOVER_HUNGER:
                                case EffectCode.RECOVER_THIRST:
                                case EffectCode.RECOVER_SLEEP:
                                    effects_transformed.Add(new UsableItem.Effect(effect.code, effect.data_id, -effect.value1 * mod, -effect.value2 * mod));
                                    break;
                                case EffectCode.ADD_STATE:
                                case EffectCode.ADD_BUFF:
                                case EffectCode.REMOVE_BUFF:
                                    // Plus one operation on the tags to convert into the other buff/state
                                    effects_transformed.Add(new UsableItem.Effect(effect.code + 1, effect.data_id, effect.value1 * mod, effect.value2 * mod));
                                    break;
                                case EffectCode.REMOVE_STATE:
                                case EffectCode.ADD_DEBUFF:
                                case EffectCode.REMOVE_DEBUFF:
                                    // Minus one operation on the tags to convert into the other buff/state/debuff
                                    effects_transformed.Add(new UsableItem.Effect(effect.code - 1, effect.data_id, effect.value1 * mod, effect.value2 * mod));
                                    break;
                                // Other effect codes are not reverted, and ingredient damages are
                                // never read in revert mode.
                                default:
                                    break;
                            }
                        }
                    }

                }
            }
            // The recipe's own effects, marker effects included, are merged with the produced
            // ones.
            var new_effects = item_result.effects.Concat(effects_transformed);
            var new_damages = item_result.damages.Concat(damages_transformed);

            var grouppedEffects = new_effects.GroupBy(x => x.code);
            var final_effects = new List<UsableItem.Effect>();

            foreach (var effect_group in grouppedEffects)
            {
                switch (effect_group.Key)
                {
                    // These codes are kept as separate entries without summing, so the
                    // DIRECT_INGREDIENT and REVERT_INGREDIENT markers stay in the item's final
                    // effects.
                    case EffectCode.DIRECT_INGREDIENT:
                    case EffectCode.REVERT_INGREDIENT:
                    case EffectCode.SPECIAL:
                    case EffectCode.LEARN_SKILL:
                    case EffectCode.COMMON_EVENT:
                    case EffectCode.CHAINED_SKILL:
                        final_effects.AddRange(effect_group);
                        break;
                    default:
                        // All other codes are summed per data_id. A recipe RECOVER_HP of 30 and a
                        // reverted -20 on the same data_id give one effect of 10.
                        var subgroupped_effects = effect_group.GroupBy(x => x.data_id);
                        foreach (var effect_subgroup in subgroupped_effects)
                        {
                            final_effects.Add(new UsableItem.Effect(effect_group.Key, effect_subgroup.Key, effect_subgroup.Sum(x => x.value1), effect_subgroup.Sum(x => x.value2)));
                        }
                        break;
                }
            }

            // Damages are grouped by type and then element. Penetration and modifier are summed,
            // critical is true if any entry has it, and variance is the average truncated to int,
            // so 10 and 15 give 12.
            var daggroupped_damages = new_damages.GroupBy(x => x.type);
            var damages = new List<Damage>();
            foreach(var damage_group in daggroupped_damages)
            {
                var element_groupped_damages = damage_group.GroupBy(x => x.element_id);
                foreach (var damage_element_group in element_groupped_damages)
                {
                    // Damage fields not set here take whatever the parameterless Damage
                    // constructor sets.
                    damages.Add(new Damage() { type = damage_group.Key, element_id = damage_element_group.Key, 
                        base_dr_penetration = damage_element_group.Sum(x=>x.base_dr_penetration), base_modifier = damage_element_group.Sum(x=>x.base_modifier),
                        critical = damage_element_group.Any(x=>x.critical), variance = (int)damage_element_group.Average(x=>x.variance) });
                }
            }

            return new Tuple<Damage[], UsableItem.Effect[]>(damages.ToArray(), final_effects.ToArray());
        }

        /// <summary>
        /// Reads base-1000 digits from the low end. For 5012007 the remainders are 7 and then 12,
        /// and the loop stops at 5, so recipe_id is 5 and the ingredients reversed are [12, 7].
        /// </summary>
        public static void splitId(ulong composite_id, out int recipe_id, out int[] ingredient_ids)
        {
            var ing_ids = new List<int>();
            while (composite_id >= base_item_material)
            {
                ing_ids.Add((int)(composite_id % base_item_material));
                composite_id /= base_item_material;
            }
            recipe_id = (int)composite_id;
            // Zero digits are dropped, so an ingredient id of 0 cannot be recovered. A recipe id
            // of 1000 or more would be split into extra ingredient digits.
            ingredient_ids = ing_ids.Where(x => x != 0).ToArray();
            Array.Reverse(ingredient_ids);
        }

        /// <summary>
        /// Shifts left by one base-1000 digit per ingredient: combineId(5, [12, 7]) = (5 × 1000 +
        /// 12) × 1000 + 7 = 5012007. A product beyond the ulong range is not detected here.
        /// </summary>
        public static ulong combineId(int recipe_id, int[] ingredient_ids)
        {
            ulong combined_id = (ulong)recipe_id;
            foreach(var id in ingredient_ids)
            {
                combined_id *= base_item_material;
                combined_id += (ulong)id;
            }
            return combined_id;
        }

        #region NAMING

        /// <summary>
        /// Builds generated_name from the item's naming format. It substitutes {name}, assigns
        /// recipe slots to materials, and replaces each {primaryN:bit} or {secondaryN:bit}
        /// placeholder with a gender-adjusted part of that material's naming bits, then tidies
        /// spacing.
        /// </summary>
        private static void GenerateName(BaseItem result, IEnumerable<Item> materials)
        {
            string result_name = result.name.localization;
            // Returns the gender and number index that picks word forms below; result_name is
            // passed by ref, so the call may rewrite it.
            int gender_plural = CompiledRegex.extract_gender(ref result_name);
            // When lang is 0, the format text is read with lang set to 1 and then lang is set back
            // to 0. Otherwise the current language is used.
            if (LocString.lang == 0)
            {
                LocString.lang = 1;
                // The naming format index comes from the EquipItem or UsableItem field, whichever
                // the result is.
                int naming_format = ((result is EquipItem) ? (result as EquipItem).naming_format : (result as UsableItem)?.naming_format).Value;
                result.generated_name = DataBase.system.terms.naming_formats[naming_format].name;
                LocString.lang = 0;
            }
            else
            {
                int naming_format = ((result is EquipItem) ? (result as EquipItem).naming_format : (result as UsableItem)?.naming_format).Value;
                result.generated_name = DataBase.system.terms.naming_formats[naming_format].name;
            }
            // {name} receives the item's name as left after gender extraction.
            result.generated_name = result.generated_name.Replace("{name}", result_name);
            // Materials are taken out of this list once assigned, so each material fills at most
            // one slot.
            var unused_materials = materials.ToList();
            var prime = new List<Item>();
            var second = new List<Item>();

            // Without a recipe, the name keeps its unreplaced placeholders and untrimmed spacing.
            var recipe = result.get_recipe();
            if (recipe == null)
                return;
            // References for recipe names
            foreach (var ingredient in recipe.ingredients)
            {
                // Only Primary and Secondary slots are named. The slot's ingredient id is used as
                // the tag, and the order of recipe.ingredients decides which material becomes the
                // first, second and later entry.
                if (ingredient.slot_type == Recipe.RecipeSlotType.Primary || ingredient.slot_type == Recipe.RecipeSlotType.Secondary)
                {
                    // The first remaining material with the tag wins, with tags 0 and 52 standing
                    // in for each other when nothing matches.
                    Item primary = unused_materials.FirstOrDefault(x => x.has_tag(ingredient.id));
                    if (primary == null)
                    {
                        // Substitute Weapon for Shield
                        if (ingredient.id == 0)
                        {
                            primary = unused_materials.FirstOrDefault(x => x.has_tag(52));
                        }
                        // Substitute Shield for Weapon
                        else if (ingredient.id == 52)
                        {
                            primary = unused_materials.FirstOrDefault(x => x.has_tag(0));
                        }
                    }



                    if (primary != null)
                    {
                        unused_materials.Remove(primary);
                        if (ingredient.slot_type == Recipe.RecipeSlotType.Primary)
                            prime.Add(primary);
                        else
                            second.Add(primary);
                    }
                }
            }
            // Assemble names
            for (int type = 0; type < 2; type++)
            {
                // Four positions per slot type are filled; a missing material gives a null entry
                // and so empty text.
                for (int i = 0; i < 4; i++)
                {
                    string[] splitted_bits = new string[0];
                    Item mat = ((type == 0) ? prime : second).ElementAtOrDefault(i);

                    // Naming bits are read with the same temporary switch from lang 0 to 1.
                    if (LocString.lang == 0)
                    {
                        LocString.lang = 1;
                        splitted_bits = mat?.naming_bits.localization.Split(',');
                        LocString.lang = 0;
                    }
                    else
                    {
                        splitted_bits = mat?.naming_bits.localization.Split(',');
                    }
                    string tag = type == 0 ? "{primary" : "{secondary";
                    // The first position has no number. For example, type 1 with i = 2 gives
                    // "{secondary3".
                    tag += i == 0 ? "" : (i + 1).ToString();
                    if (result.generated_name.Contains(tag))
                    {
                        // Bit 0 is the first comma-separated part with brackets and spaces
                        // trimmed. With no material it is empty, which erases the placeholder.
                        var basic_bits = splitted_bits?.ElementAtOrDefault(System.Math.Min(splitted_bits.Length - 1, 0))?.Trim('(', ')', ' ') ?? "";
                        if (basic_bits.Contains('/'))
                        {
                            var masculine_feminine_neutro_neutro = basic_bits.Split('/');
                            // Slash-separated forms are indexed by gender_plural. With too few
                            // forms, a list of more than three forms uses the fourth when
                            // gender_plural is above 3, and otherwise the first form is used. For
                            // example, "a/b/c/d" with gender 4 gives "d", and "a/b" with gender 2
                            // gives "a".
                            if (masculine_feminine_neutro_neutro.Length > gender_plural)
                            {
                                basic_bits = masculine_feminine_neutro_neutro[gender_plural];
                            }
                            else if(masculine_feminine_neutro_neutro.Length > 3 && gender_plural > 3)
                            {
                                basic_bits = masculine_feminine_neutro_neutro[3];
                            }
                            else
                            {
                                basic_bits = masculine_feminine_neutro_neutro[0];
                            }
                        }
                        else if (basic_bits.EndsWith("_"))
                        {
                            // A trailing underscore marks a regular ending that
                            // apply_regular_gender rewrites.
                            basic_bits = apply_regular_gender(gender_plural, basic_bits);
                        }
                        // Both spacings of the placeholder, with and without a space after the
                        // colon, are replaced.
                        result.generated_name = result.generated_name.Replace(tag + ": 0}", basic_bits);
                        result.generated_name = result.generated_name.Replace(tag + ":0}", basic_bits);
                        // Bits 1 to 4 are read with the index clamped to the last part, so with
                        // two comma parts the placeholders :1 through :4 all take the second part.
                        for (int bit = 1; bit < 5; bit++)
                        {
                            var bits = splitted_bits?.ElementAtOrDefault(System.Math.Min(splitted_bits.Length - 1, bit))?.Trim('(', ')', ' ') ?? "";
                            if (bits.Contains('/'))
                            {
                                var masculine_feminine_neutro_neutro = bits.Split('/');
                                if (masculine_feminine_neutro_neutro.Length > gender_plural)
                                {
                                    bits = masculine_feminine_neutro_neutro[gender_plural];
                                }
                                else if (masculine_feminine_neutro_neutro.Length > 3 && gender_plural > 3)
                                {
                                    bits = masculine_feminine_neutro_neutro[3];
                                }
                                else
                                {
                                    bits = masculine_feminine_neutro_neutro[0];
                                }
                            }
                            else if(bits.EndsWith("_"))
                            {
                                bits = apply_regular_gender(gender_plural, bits);
                            }
                            result.generated_name = result.generated_name.Replace(tag + ": " + bit + "}", bits);
                            result.generated_name = result.generated_name.Replace(tag + ":" + bit + "}", bits);
                        }
                    }
                }

            }

            // Trims the name, collapses runs of three and then two spaces, and removes a space
            // after a hyphen, so "Iron  Blade - Edge" becomes "Iron Blade -Edge".
            result.generated_name = result.generated_name.Trim().Replace("   ", " ").Replace("  ", " ").Replace("- ", "-");
        }

        /// <summary>
        /// Rewrites a word stem ending in a marker such as "o_" or "_" for the current
        /// LocString.lang and the given gender_plural index. Each language branch strips its marker
        /// and appends an ending. A gender value with no listed case leaves the bare stem, so
        /// "abco_" with gender 2 in language 2 becomes "abc".
        /// </summary>
        private static string apply_regular_gender(int gender_plural, string bit)
        {
            if (LocString.lang == 2)
            {
                if (bit.EndsWith("o_"))
                {
                    bit = bit.Remove(bit.Length - 2);

                    switch (gender_plural)
                    {
                        case 0:
                            bit += "o";
                            break;

                        case 1:
                            bit += "a";
                            break;

                        case 3:
                            // A stem already ending in "i" gets nothing more, so "abcio_" with
                            // gender 3 gives "abci".
                            bit += bit.EndsWith("i") ? "" : ("i");
                            break;

                        case 4:
                            // After a stem ending in "c" or "g", gender 4 appends "he": "abco_"
                            // gives "abche".
                            bit += (bit.EndsWith("c") || bit.EndsWith("g")) ? "he" : ("e");
                            break;
                    }
                }
                else
                 if (bit.EndsWith("e_"))
                {
                    bit = bit.Remove(bit.Length - 2);
                    switch (gender_plural)
                    {
                        case 0:
                            bit += "e";
                            break;

                        case 1:
                            bit += "e";
                            break;

                        case 3:
                            bit += bit.EndsWith("i") ? "" : ("i");
                            break;

                        case 4:
                            bit += bit.EndsWith("i") ? "" : ("i");
                            break;
                    }
                }
            }
            else if (LocString.lang == 4 || LocString.lang == 7)
            {
                // Languages 4 and 7 share these rules: "abco_" gives "abco", "abca", "abcos" or
                // "abcas" for genders 0, 1, 3 and 4.
                if (bit.EndsWith("o_"))
                {
                    bit = bit.Remove(bit.Length - 2);

                    switch (gender_plural)
                    {
                        case 0:
                            bit += "o";
                            break;

                        case 1:
                            bit += "a";
                            break;

                        case 3:
                            bit += "os";
                            break;

                        case 4:
                            bit += "as";
                            break;
                    }
                }
                else
                 if (bit.EndsWith("e_"))
                {
                    bit = bit.Remove(bit.Length - 2);
                    switch (gender_plural)
                    {
                        case 0:
                            bit += "e";
                            break;

                        case 1:
                            bit += "e";
                            break;

                        case 3:
                            bit += "es";
                            break;

                        case 4:
                            bit += "es";
                            break;
                    }

                }
            }
            else
            if (LocString.lang == 5)
            {
                // This language uses a three-character marker. Gender 0 restores "er", gender 2
                // appends "es", and every other value appends "e".
                if (bit.EndsWith("er_"))
                {
                    bit = bit.Remove(bit.Length - 3);
                    switch (gender_plural)
                    {
                        case 0:
                            bit += "er";
                            break;

                        case 2:
                            bit += "es";
                            break;

                        default:
                            bit += "e";
                            break;
                    }
                }
            }
            else if(LocString.lang == 6)
            {
                // The "e_" and "é_" checks must come before the bare underscore check, since both
                // also end with "_".
                if (bit.EndsWith("e_"))
                {
                    bit = bit.Remove(bit.Length - 2);
                    switch (gender_plural)
                    {
                        case 0:
                            bit += "e";
                            break;

                        case 1:
                            bit += "e";
                            break;

                        case 3:
                            bit += "es";
                            break;

                        case 4:
                            bit += "es";
                            break;
                    }
                }
                else if (bit.EndsWith("é_"))
                {
                    bit = bit.Remove(bit.Length - 2);
                    switch (gender_plural)
                    {
                        case 0:
                            bit += "é";
                            break;

                        case 1:
                            bit += "é";
                            break;

                        case 3:
                            bit += "és";
                            break;

                        case 4:
                            bit += "és";
                            break;
                    }
                }

                else if (bit.EndsWith("_"))
                {
                    // A bare underscore with gender 0 or 2 leaves the stem unchanged.
                    bit = bit.Remove(bit.Length - 1);
                    switch (gender_plural)
                    {
                        case 1:
                            bit += "e";
                            break;

                        case 3:
                            bit += "s";
                            break;

                        case 4:
                            bit += "es";
                            break;
                    }
                }
            }
            else if (LocString.lang == 9)
            {
                // Markers "y_", "e_" and "i_" are checked in that order. Genders other than 0 and
                // 1 take the plural-style ending in the default case.
                if (bit.EndsWith("y_"))
                {
                    bit = bit.Remove(bit.Length - 2);
                    switch (gender_plural)
                    {
                        case 0:
                            bit += "y";
                            break;
                        case 1:
                            bit += "a";
                            break;
                        default:
                            bit += "e";
                            break;
                    }
                }
                else if (bit.EndsWith("e_"))
                {
                    bit = bit.Remove(bit.Length - 2);
                    // With an "e_" marker only gender 1 differs, giving "a"; all other values
                    // append "e".
                    if (gender_plural == 1)
                    {
                        bit += "a";
                    }
                    else
                    {
                        bit += "e";
                    }
                }
                else if (bit.EndsWith("i_"))
                {
                    bit = bit.Remove(bit.Length - 2);
                    switch (gender_plural)
                    {
                        case 0:
                            bit += "i";
                            break;
                        case 1:
                            bit += "a";
                            break;
                        default:
                            bit += "ie";
                            break;
                    }
                }
            }
            // For languages not listed, the text is returned unchanged, trailing underscore
            // included.
            return bit;
        }
        #endregion

        [Obsolete]
        public static readonly BaseItem.Feature[] features_from_material_to_weapon = new BaseItem.Feature[]
        {
            new BaseItem.Feature(FeatureCode.PARAM, 13),
            new BaseItem.Feature(FeatureCode.PARAM, 14),
            new BaseItem.Feature(FeatureCode.PARAM, 15),
            new BaseItem.Feature(FeatureCode.PARAM, 16),
            new BaseItem.Feature(FeatureCode.PARAM, 3),
            new BaseItem.Feature(FeatureCode.PARAM, 4),
            new BaseItem.Feature(FeatureCode.PARAM, 5),
            new BaseItem.Feature(FeatureCode.PARAM, 11),
            new BaseItem.Feature(FeatureCode.PARAM, 12),
            new BaseItem.Feature(FeatureCode.PARAM, 8),
            new BaseItem.Feature(FeatureCode.PARAM, 9),
            new BaseItem.Feature(FeatureCode.PARAM, 10),
            new BaseItem.Feature(FeatureCode.XPARAM, 10)
        };
        [Obsolete]
        public static readonly BaseItem.Feature[] features_from_extra_to_weapon = new BaseItem.Feature[] { new BaseItem.Feature(FeatureCode.PARAM, 0) };
        [Obsolete]
        public static readonly BaseItem.Feature[] features_from_material_to_armor = new BaseItem.Feature[]
        {
            new BaseItem.Feature(FeatureCode.PARAM, 13),
            new BaseItem.Feature(FeatureCode.PARAM, 14),
            new BaseItem.Feature(FeatureCode.PARAM, 15),
            new BaseItem.Feature(FeatureCode.PARAM, 16),
            new BaseItem.Feature(FeatureCode.PARAM, 1),
            new BaseItem.Feature(FeatureCode.PARAM, 2),
            new BaseItem.Feature(FeatureCode.PARAM, 6),
            new BaseItem.Feature(FeatureCode.PARAM, 7),
            new BaseItem.Feature(FeatureCode.PARAM, 9),
            new BaseItem.Feature(FeatureCode.PARAM, 10),
            new BaseItem.Feature(FeatureCode.XPARAM, 10)
        };
        [Obsolete]
        public static readonly BaseItem.Feature[] features_from_extra_to_armor = new BaseItem.Feature[] { new BaseItem.Feature(FeatureCode.PARAM, 0) };
        [Obsolete]
        public static readonly BaseItem.Feature[] features_from_material_to_item = new BaseItem.Feature[] { new BaseItem.Feature(FeatureCode.PARAM, 0) };
        [Obsolete]
        private static readonly BaseItem.Feature[] features_from_extra_to_item = new BaseItem.Feature[] { new BaseItem.Feature(FeatureCode.PARAM, 0) };

        /// <summary>
        /// combineId(1, [1, 0]) = (1 × 1000 + 1) × 1000 + 0 = 1001000. splitId turns it back into
        /// recipe 1 with ingredients [1], since the zero digit is dropped.
        /// </summary>
        public static ulong deafult_combined_id = combineId(1, new int[] { 1, 0 });

        /// <summary>
        /// These four arrays hold one entry per player index, up to MultiplayerSettings.maxPlayers,
        /// and start at zero.
        /// </summary>
        public static int[] favorite_actor = new int[MultiplayerSettings.maxPlayers];
        public static int[] favorite_event = new int[MultiplayerSettings.maxPlayers];
        public static int[] favorite_slot = new int[MultiplayerSettings.maxPlayers];
        public static int[] favorite_bag = new int[MultiplayerSettings.maxPlayers];
    }
}
