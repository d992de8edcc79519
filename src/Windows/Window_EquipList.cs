/*
 * Equipment list for an actor that shows only the crafting categories flagged for the battle equip
 * menu. It draws from the party's allowed equipment for that actor and includes every item it is
 * given.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Windows
{
	public class Window_EquipList : Window_ItemCategoryList
	{
		protected override IEnumerable<PELRILOR.Rpg.CraftingCategory> myCategories { get {
				return DataBase.system.crafting_categories.Where(x => x.show_in_battle_equip_menu);
			} }
		protected override IEnumerable<Game.Game_BaseItem> makeCompleteItemList()
		{
			return party.get_allowed_equip_for_actor(actor,true);
		}

		internal override bool include(Game.Game_BaseItem item)
		{
			return true;
		}

		internal override bool enable(Game_BaseItem item)
		{
			if (item == null) return false;
			// Menu icons and the database item at index 200 are always enabled. Anything else
			// needs an actor who can equip it.
			if (item.is_menu_icon || item.@object == DataBase.items[200]) return true;
			return actor != null && actor.equippable(item);
		}
	}
}
