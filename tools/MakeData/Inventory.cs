using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace MakeData
{
	/// <summary>
	/// The inventory's commands: the items they act on and the second party member, given in play by event 70 on
	/// the south rows of the start map (talk to it with A).
	/// </summary>
	static partial class Program
	{
		// Item 70 is used from the menu (a stack of three, to split), weapon 70 (a blade) and armor 70 (a shirt) wear out, item 583 is the
		// wax that repairs (SceneLayer_Inventory2.repair_start names it), placeable tile 70 (item 1070) is placed.
		const int vitamin_id = 70, blade_id = 70, shirt_id = 70, wax_id = 583, floor_tile_id = 70;
		// Actor 5 joins the party: a party member's id is at most 7 (Spriteset_Map's seven exp gauges), and 1 to 4 are
		// the heroes New Game offers. Preconfigured weapon 70 is the whole blade, armor 70 the worn shirt.
		const int companion_id = 5;

		static void Inventory()
		{
			// Used on a party member from the menu (occasion Always): it raises Max HP by ten.
			var vitamin = new Item { id = vitamin_id, name = new LocString("Vitamin"), scope = UsableItem.Scope.OneAlly, max_stack_size = 10, price = 1 };
			vitamin.effects = new[] { new UsableItem.Effect { code = EffectCode.GROW, data_id = 0, value1 = 10 } };
			items.Add(vitamin);
			items.Add(new Item { id = wax_id, name = new LocString("Wax"), max_stack_size = 10, price = 1 });
			weapons.Add(new Weapon { id = blade_id, name = new LocString("Blade"), battleclip_id = 1, etype_id = 0, base_max_durability = 10, price = 10 });
			armors.Add(new Armor { id = shirt_id, name = new LocString("Shirt"), etype_id = 3, base_max_durability = 10, price = 10 });
			// The preconfigured equipment events and actors give (SystemRpg.preconfigured_weapons/armors, and their packed
			// ids that Game_BaseItem.set_equip reads), added to those of the other parts: the blade whole, the shirt at
			// half its durability. Class 1 wears both (weapon and armor type 0: Battle).
			var system = DataBase.system;
			system.preconfigured_weapons = Preconfigured(system.preconfigured_weapons, ItemType.weapon, (blade_id, 0));
			system.preconfigured_weapons_old = system.preconfigured_weapons.Select(x => x.combined_id).ToArray();
			system.preconfigured_armors = Preconfigured(system.preconfigured_armors, ItemType.armor, (shirt_id, 500));
			system.preconfigured_armors_old = system.preconfigured_armors.Select(x => x.combined_id).ToArray();
			// A placeable tile: item 1000 + n points at tile n (Game_Player.building_mode_start).
			tiles.Add(new TileInfo { id = floor_tile_id, name = "Floor" });
			var floor = new Item { id = floor_tile_id, name = new LocString("Floor"), max_stack_size = 10 };
			floor.features.Add(new BaseItem.Feature(FeatureCode.TAG, 17)); // #PlaceableTile
			placeable_tiles.Add(floor);

			// Event 70: the companion joins with a blade, gives the vitamins, the floor, two blades, the worn shirt and
			// the wax to the player (filter 2), and its own blade breaks: it takes one of the player's in its place
			// (Game_Actor.break_equip) and keeps the broken one in its bag. Filters 1 (the event) and 2 (the player) are
			// the ones Game_Map.filter_events answers by number.
			templates.Add(Template(70, "Companion", Page(EventTrigger.ActionButton,
				Command(EventCommand.Code.ChangePartyMember, 0, companion_id, 0, false),
				Command(EventCommand.Code.ChangeItems, 0, vitamin_id, 0, 0, 3, false, 2, 0),
				Command(EventCommand.Code.ChangeItems, 0, DataBase.placeable_tiles_start_id + floor_tile_id, 0, 0, 1, false, 2, 0),
				Command(EventCommand.Code.ChangeWeapons, 0, blade_id, 0, 0, 2, false, 2, 0),
				Command(EventCommand.Code.ChangeArmor, 0, shirt_id, 0, 0, 1, false, 2, 0),
				Command(EventCommand.Code.ChangeItems, 0, wax_id, 0, 0, 5, false, 2, 0),
				Command(EventCommand.Code.ChangeDurability, 0, 0, companion_id, 0, 1, 0, 10, 0, 0),
				Command(EventCommand.Code.EraseEvent, 0))));
			Place(10, 70, 70, start_x, land_max - 1);
		}

		static CraftedProperties[] Preconfigured(CraftedProperties[] before, ItemType type, params (int id, int permille)[] rows)
		{
			var table = Enumerable.Range(0, System.Math.Max(before.Length, rows.Max(x => x.id) + 1))
				.Select(i => i < before.Length ? before[i] : new CraftedProperties(type, 0, new int[0]) { index = i }).ToArray();
			foreach (var (id, permille) in rows)
				table[id] = new CraftedProperties(type, id, new int[0]) { index = id, durabilty_permille = permille };
			return table;
		}

		static Actor Companion()
		{
			var companion = Actor("Companion", companion_id);
			companion.equips = new RList<int> { blade_id, 0, 0, 0, 0 };
			return companion;
		}
	}
}
