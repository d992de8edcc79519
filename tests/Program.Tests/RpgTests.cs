/*
 * Checks the database and item rules that need no running game: a table written to a binary file
 * and read back with load_datas, the fallback for a table that cannot be read, crafted armors,
 * durability, performance, unit prices, icon recolors, event drops, the shared id space, crafted
 * ids and the classic-mode conversions of params and enemy actions. Tests that touch files first
 * point DataBase.fileManager at a fresh folder from NewDataFolder, then write with WriteTable and
 * read through the same file manager. The other tests put just the static tables they read into
 * DataBase.
 */
using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Storage;
using Xunit;

namespace Program.Tests
{
	// The database is static: every test that sets DataBase tables runs in this one collection.
	[Collection("DataBase")]
	public class RpgTests
	{
		/// <summary>
		/// A GUID in the name gives each test its own folder under the temp path, so one test never
		/// reads another's files.
		/// </summary>
		static string NewDataFolder()
		{
			var dir = Path.Combine(Path.GetTempPath(), "rpgtests_" + Guid.NewGuid().ToString("N"));
			// The Data subfolder is made because every table path the tests use starts with
			// "Data/".
			Directory.CreateDirectory(Path.Combine(dir, "Data"));
			return dir;
		}

		// Writes a table the way DataBase.write_datas writes one combined file.
		static void WriteTable<T>(string relative_path, T[] table) where T : IBinarizable, new()
		{
			// Goes through DataBase.fileManager, so the caller sets it first; ".bin" is added
			// here, and the array is written as given, null slots included.
			using (var bw = DataBase.fileManager.OpenStreamBinaryWrite(relative_path + ".bin"))
				bw.WriteValueArray<T>(table);
		}

		[Fact]
		public void Enemies_table_reads_back_through_load_datas()
		{
			// WriteTable and load_datas both go through this file manager, so it must be set
			// before either is called.
			DataBase.fileManager = new FileManager_StorageFolder(NewDataFolder());
			var boss = new Enemy { id = 1, name = new LocString("Boss"), exp = 120, gold = 30, character_name = "Monster1", character_index = 2 };
			// The first and the last param index are set, so the read-back covers the whole params
			// array.
			boss.@params[0] = 500;
			boss.@params[Actor.ACTOR_PARAM_COUNT - 1] = 7;
			// A TAG feature with 35, checked back through has_tag.
			boss.features.Add(new BaseItem.Feature(FeatureCode.TAG, 35));
			boss.actions.Add(new Enemy.Action { skill_id = 4, rating = 7, condition_type = Enemy.Action.Type.HP, condition_params = new[] { 0, 50 } });
			boss.drop_items = new[] { new Enemy.Drop_item((int)Enemy.Drop_item.Type.Weapon, 1, 25, 9) };
			boss.variants = new[] { new Enemy.Variant { accessories = new[] { new AccessoryGraphic { accessory_name = "Horns", recolor1 = 2 } } } };
			boss.anchors[3] = new AnchorPoint();
			boss.MessageTaunt = new LocString("BOSS_TAUNT");
			// Slot 0 is null and the boss is at index 1, as at the head of a database table.
			WriteTable("Data/Enemies", new Enemy[] { null, boss });

			// The path is given without the ".bin" that WriteTable added.
			Enemy[] enemies = DataBase.load_datas<Enemy>("Data/Enemies");

			Assert.Equal(2, enemies.Length);
			// A null slot comes back as a fresh entry, and each entry's id is its index.
			Assert.NotNull(enemies[0]);
			Assert.Equal(0, enemies[0].id);
			var e = enemies[1];
			Assert.Equal(1, e.id);
			Assert.Equal("Boss", e.name.key);
			Assert.Equal(new[] { 120, 30 }, new[] { e.exp, e.gold });
			Assert.Equal("Monster1", e.character_name);
			Assert.Equal(2, e.character_index);
			Assert.Equal(500, e.@params[0]);
			Assert.Equal(7, e.@params[Actor.ACTOR_PARAM_COUNT - 1]);
			Assert.True(e.has_tag(35));
			var act = Assert.Single(e.actions);
			Assert.Equal(Enemy.Action.Type.HP, act.condition_type);
			Assert.Equal(new[] { 0, 50 }, act.condition_params);
			// clip_id was never set, so -1 is what a read-back entry holds for it.
			Assert.Equal(new[] { 4, 7, -1 }, new[] { act.skill_id, act.rating, act.clip_id });
			var drop = Assert.Single(e.drop_items);
			Assert.Equal(Enemy.Drop_item.Type.Weapon, drop.kind);
			Assert.Equal(new[] { 1, 25, 9 }, new[] { drop.amount, drop.percent_chance, drop.data_id });
			// Each Assert.Single also checks the count: one variant holding one accessory.
			Assert.Equal("Horns", Assert.Single(Assert.Single(e.variants).accessories).accessory_name);
			// Only anchor 3 was filled; the read-back keeps the others null.
			Assert.NotNull(e.anchors[3]);
			Assert.Null(e.anchors[0]);
			Assert.Equal("BOSS_TAUNT", e.MessageTaunt.key);
		}

		[Fact]
		public void A_table_that_cannot_be_read_falls_back_to_two_default_entries()
		{
			DataBase.fileManager = new FileManager_StorageFolder(NewDataFolder());
			// Nothing was written under this name, so the read fails and load_datas returns
			// defaults with ids 0 and 1 instead of throwing.
			Enemy[] enemies = DataBase.load_datas<Enemy>("Data/Missing");
			Assert.Equal(2, enemies.Length);
			Assert.Equal(new[] { 0, 1 }, enemies.Select(x => x.id));
		}

		[Fact]
		public void Crafting_an_armor_copies_the_recipe_and_adds_the_material_params()
		{
			const int metal_tag = 5;
			// Language 0 and a naming format of just "{name}" make the crafted armor's generated
			// name the recipe's name, "Helm".
			LocString.lang = 0;
			DataBase.system = new SystemRpg { terms = new Terms() };
			DataBase.system.terms.naming_formats.Add(new Term("{name}"));
			var iron = new Item { id = 1 };
			iron.features.Add(new BaseItem.Feature(FeatureCode.TAG, metal_tag));
			iron.features.Add(new BaseItem.Feature(FeatureCode.PARAM, 3, 4));
			// Iron sits at index 1, the material id passed to combineId below.
			DataBase.items = new[] { new Item(), iron };
			var helm = new Armor { id = 2, etype_id = 2, name = new LocString("Helm"), base_max_durability = 50 };
			helm.@params[3] = 10;
			// The PARAM 3 inside the block picks that param from the materials carrying the tag.
			helm.features.Add(new BaseItem.Feature(FeatureCode.BEGIN_INGREDIENT, metal_tag));
			helm.features.Add(new BaseItem.Feature(FeatureCode.PARAM, 3, 0));
			helm.features.Add(new BaseItem.Feature(FeatureCode.END_INGREDIENT, 0));
			DataBase.armors = new[] { new Armor(), new Armor(), helm };
			// Crafted armors are cached by crafting id, so the cache is emptied before getArmor
			// builds this one.
			DataBase.clear_cached_crafting();
			// Recipe armor 2 with material item 1; by the packing shown in
			// Crafted_ids_pack_the_recipe_and_its_materials this is 2001.
			ulong crafting_id = Crafting.combineId(2, new[] { 1 });

			var crafted = Assert.IsType<Armor>(DataBase.getArmor(crafting_id));

			Assert.NotSame(helm, crafted);
			Assert.Equal(new[] { 2, 2, 50 }, new[] { crafted.id, crafted.etype_id, crafted.base_max_durability });
			Assert.Equal(crafting_id, crafted.crafting_id);
			// 10 from the helm's own param 3 plus the 4 of iron's PARAM 3 feature gives 14.
			Assert.Equal(14, crafted.@params[3]);
			// None of the three recipe features, block markers included, are on the crafted armor.
			Assert.Empty(crafted.features);
			Assert.Equal("Helm", crafted.generated_name);
			// The recipe in the database is left as it was, and the crafted armor is cached.
			Assert.Equal(10, helm.@params[3]);
			Assert.Equal(3, helm.features.Count);
			// A second call with the same id returns the cached instance.
			Assert.Same(crafted, DataBase.getArmor(crafting_id));
			// An event's "has armor" condition names the recipe: the crafted armor answers for it, another does not.
			Assert.True(crafted.ConditionBranchSimilar(helm));
			Assert.False(crafted.ConditionBranchSimilar(DataBase.armors[1]));
		}

		[Fact]
		public void A_compact_keyboard_layout_expands_with_every_key_once()
		{
			// German lower layer: the home row "asdfghjklöä#" gives its last key to the top row, the bottom row "<yxcvbnm,./"
			// ends with the top row's first key.
			Assert.True(LanguagePreferences.GetKeyboard("ger1", out var keys));
			Assert.Equal(new[] { "ß", "´", "#", "Back" }, keys.Skip(11).Take(4));
			// The moved keys are not duplicated: "/" shows up exactly once in the expanded layout.
			Assert.Single(keys, x => x == "/");
			Assert.Equal(new[] { ".", "/", "^", "«" }, keys.SkipWhile(x => x != ".").Take(4));
		}

		[Fact]
		public void A_cleared_customization_has_a_compact_switch_label()
		{
			// Switch 0 is named "Door" and switch 1 has an empty name; only "Door" appears in the
			// label below.
			DataBase.system = new SystemRpg { terms = new Terms(), event_switches = new[] { "Door", "" } };
			var c = new Customization();
			c.clear();
			Assert.Equal("Door = OFF", c.ToStringCompact());
		}

		[Fact]
		public void Max_durability_applies_the_durability_rate_of_the_features()
		{
			var armor = new Armor { base_max_durability = 100 };
			Assert.Equal(100, armor.max_durability);
			// XPARAM 10 at 0.2 raises the base: 100 * (1 + 0.2) = 120.
			armor.features.Add(new BaseItem.Feature(FeatureCode.XPARAM, 10, 0.2f));
			armor.features.Add(new BaseItem.Feature(FeatureCode.XPARAM, 2, 0.5f)); // hit rate: not durability
			Assert.Equal(120, armor.max_durability);
			// An item that never wears stays at 0 whatever its rate.
			armor.base_max_durability = 0;
			Assert.Equal(0, armor.max_durability);
		}

		[Fact]
		public void Performance_counts_the_main_stats_twice()
		{
			var weapon = new Weapon();
			var armor = new Armor();
			// Params 1 to 5 hold 1 to 5, so the sum is 15 and each stat counted twice adds its own
			// index.
			for (int i = 1; i <= 5; i++)
			{
				weapon.@params[i] = i;
				armor.@params[i] = i;
			}
			// The weapon counts params 3 and 4 again: 15 + 3 + 4 = 22.
			Assert.Equal(3 + 4 + 15, weapon.performance);
			// The armor counts params 3 and 5 again: 15 + 3 + 5 = 23.
			Assert.Equal(3 + 5 + 15, armor.performance);
		}

		[Fact]
		public void Unit_price_adds_the_ingredients_divides_by_the_yield_and_doubles_unbreakable_ones()
		{
			const int tag = 7;
			var iron = new Item { id = 1, price = 10 };
			var cheap_wood = new Item { id = 2, price = 4 };
			cheap_wood.features.Add(new BaseItem.Feature(FeatureCode.TAG, tag));
			var dear_wood = new Item { id = 3, price = 6 };
			dear_wood.features.Add(new BaseItem.Feature(FeatureCode.TAG, tag));
			DataBase.items = new[] { new Item(), iron, cheap_wood, dear_wood };
			DataBase.placeable_tiles = new Item[0];
			DataBase.placeable_events = new Item[0];
			var helm = new Armor { price = 5, base_max_durability = 100 };
			helm.recipe = new Recipe
			{
				ingredients = new[]
				{
					new Recipe.RecipeIngredient { type = Recipe.IngredientType.Item, id = 1, count = 2, slot_type = Recipe.RecipeSlotType.Normal },
					// A tag takes the cheapest item carrying it.
					new Recipe.RecipeIngredient { type = Recipe.IngredientType.ItemTag, id = tag, count = 1, slot_type = Recipe.RecipeSlotType.Normal },
					new Recipe.RecipeIngredient { type = Recipe.IngredientType.Item, id = 0, count = 2, slot_type = Recipe.RecipeSlotType.Yields },
				}
			};

			// (5 + 2*10 + 4) / 2 = 14.5
			Assert.Equal(14, DataBase.getUnitPrice(helm, null, false));
			// Unbreakable equipment costs its ingredients twice: (5 + 40 + 8) / 2 = 26.5
			Assert.Equal(26, DataBase.getUnitPrice(helm, null, true));
			// Equipment that never wears is not doubled.
			helm.base_max_durability = 0;
			// With durability 0 the same call gives the undoubled (5 + 20 + 4) / 2 = 14.5,
			// truncated to 14.
			Assert.Equal(14, DataBase.getUnitPrice(helm, null, true));
		}

		[Fact]
		public void An_icon_recolor_skips_the_preview_ingredients_that_are_no_items()
		{
			// Item 1 carries ingredient color 5, the only color the recipe can give.
			DataBase.items = new[] { new Item(), new Item { id = 1, ingredient_color = 5 } };
			var chest = new Armor();
			chest.recipe = new Recipe
			{
				ingredients = new[]
				{
					new Recipe.RecipeIngredient { type = Recipe.IngredientType.Item, id = 1, count = 1, slot_type = Recipe.RecipeSlotType.PreviewIngredient },
					new Recipe.RecipeIngredient { type = Recipe.IngredientType.Item, id = 1001, count = 1, slot_type = Recipe.RecipeSlotType.PreviewIngredient },
				}
			};

			// The 1001 ingredient lies in the armor range of the shared id space, so only item 1
			// counts and its color 5 comes back.
			Assert.Equal(5, chest.get_icon_default_recolor());
		}

		[Fact]
		public void The_default_event_set_drops_its_carpet_events_on_the_grass_carpet()
		{
			// Ten tiles with ids 0 to 9; tile 4 is on layer 1 and tile 9 on layer 2.
			DataBase.tiles = Enumerable.Range(0, 10).Select(i => new TileInfo { id = i }).ToArray();
			DataBase.tiles[4].layer = 1;
			DataBase.tiles[9].layer = 2;
			var grid = new Cell[3, 3];
			// The center cell gets five carpet slots; slot 1 is filled below.
			grid[1, 1] = new Cell { tile = 1, hgt = 3, grassy = 2, carpet_id = new uint[5] };
			// The carpet of tile 4 as Ant.drawGrassCarpets lays it: tile index times 48.
			grid[1, 1].carpet_id[1] = 192;

			// Moisture 60 and temperature 10 ask a roll of 60 for the climate check, so a roll of 0 draws an event.
			Assert.True(AntEventSet.Defaults()[1].pickDropEvent(new Random(1), grid, 1, 1, 0, 60, 10));
			// The drop wrote an event id into the cell.
			Assert.NotEqual(0, grid[1, 1].event_id);
		}

		[Fact]
		public void Equipment_skills_and_items_share_one_id_space()
		{
			var sword = new Weapon { id = 5 };
			var ring = new Armor { id = 5, etype_id = 4 };
			var fire = new Skill { id = 3 };
			DataBase.weapons = new Weapon[6];
			DataBase.weapons[5] = sword;
			DataBase.armors = new Armor[6];
			DataBase.armors[5] = ring;
			DataBase.skills = new[] { new Skill(), new Skill(), new Skill(), fire };

			// Weapons keep their id, armors add 1000 and skills add 5000: 5, 1005 and 5003.
			Assert.Equal(5, DataBase.baseitem_to_wasiid(sword));
			Assert.Equal(1005, DataBase.baseitem_to_wasiid(ring));
			Assert.Equal(5003, DataBase.baseitem_to_wasiid(fire));
			// The reverse lookup returns the same instances that were placed in the tables.
			Assert.Same(sword, DataBase.wasiid_to_baseitem(5));
			Assert.Same(ring, DataBase.wasiid_to_baseitem(1005));
			Assert.Same(fire, DataBase.wasiid_to_baseitem(5003));
		}

		[Fact]
		public void Crafted_ids_pack_the_recipe_and_its_materials()
		{
			ulong id = Crafting.combineId(5, new[] { 2, 3 });
			// Three digits per material follow the recipe id: 5, then 002, then 003.
			Assert.Equal(5002003UL, id);
			Crafting.splitId(id, out int recipe, out int[] materials);
			Assert.Equal(5, recipe);
			Assert.Equal(new[] { 2, 3 }, materials);
			// A zero material does not come back.
			Crafting.splitId(Crafting.combineId(1, new[] { 1, 0 }), out recipe, out materials);
			Assert.Equal(1, recipe);
			Assert.Equal(new[] { 1 }, materials);
		}

		[Fact]
		public void Classic_params_fold_the_pools_into_the_main_stats()
		{
			var p = new int[13];
			p[0] = 2; // speed
			p[1] = 1; // mp
			p[9] = 3; // sp_max
			p[6] = 4; // sp_regen
			p[10] = 5;
			var classic = DataBase.paramsToClassicParams(p);
			// 2 * 5 + 1 * 2 + 3 + 4 = 19 from p[0], p[10], p[1], p[9] and p[6].
			Assert.Equal(2 * 5 + 1 * 2 + 3 + 4, classic[0]);
			// The folded params 9, 10 and 11 are zeroed in the result.
			Assert.Equal(new[] { 0, 0, 0 }, classic.Skip(9).Take(3));
			// The caller's array is left as it was.
			Assert.Equal(5, p[10]);
		}

		[Fact]
		public void Classic_enemy_actions_turn_costly_skills_into_pools()
		{
			// Skill 1 costs nothing, skill 2 costs 6 MP and skill 3 costs 4 SP.
			DataBase.skills = new[] { new Skill(), new Skill(), new Skill { mp_cost = 6 }, new Skill { sp_cost = 4 } };
			// With p[i] = i, each expected condition param shows which param it was taken from.
			var p = Enumerable.Range(0, 13).ToArray();
			var actions = new RList<Enemy.Action>
			{
				new Enemy.Action { skill_id = 1 },
				new Enemy.Action { skill_id = 2 },
				new Enemy.Action { skill_id = 3 },
				new Enemy.Action { skill_id = 1, condition_type = Enemy.Action.Type.SP, condition_params = new[] { 10, 90 } },
			};

			var classic = DataBase.enemyActionsToClassicMode(p, actions);

			// A free skill keeps its Always condition.
			Assert.Equal(Enemy.Action.Type.Always, classic[0].condition_type);
			Assert.Equal(Enemy.Action.Type.ClassicPoolMP, classic[1].condition_type);
			// The MP cost is added to p[12]: 6 + 12 = 18, after p[10], p[7] and p[2].
			Assert.Equal(new[] { p[10], p[7], p[2], 6 + p[12] }, classic[1].condition_params);
			Assert.Equal(Enemy.Action.Type.ClassicPoolSP, classic[2].condition_type);
			// With p[i] = i this is {10, 6, 1, 15}: p[1] + p[9], p[6], p[1] and 4 + p[11].
			Assert.Equal(new[] { p[1] + p[9], p[6], p[1], 4 + p[11] }, classic[2].condition_params);
			// The free skill's SP condition turns into an MP condition that keeps its params {10,
			// 90}.
			Assert.Equal(Enemy.Action.Type.MP, classic[3].condition_type);
			Assert.Equal(new[] { 10, 90 }, classic[3].condition_params);
			// The actions are copies: the database ones keep their conditions.
			Assert.Equal(Enemy.Action.Type.Always, actions[1].condition_type);
			Assert.Equal(Enemy.Action.Type.SP, actions[3].condition_type);
		}
	}
}
