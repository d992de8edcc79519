/*
 * Lists the items held by the party's battle actors, pooled so each kind and id appears once with
 * a summed count. With no category chosen, the rows are the keys of data_by_category, each showing
 * the total held in that category. Choosing a category lists its items, which are enabled only
 * when an actor is set and the entry is an item. update_help forwards the current actor and item
 * to the help window.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Windows
{
	public class Window_ItemList : Window_ItemCategoryList
	{
		/// <summary>
		/// Returns to the category level and selects the category holding party.last_item. A
		/// negative index from the lookup is clamped to row 0.
		/// </summary>
		public void select_last_cat()
		{
			if (party.last_item == null) return;
			if (current_category != null)
			{
				current_category = null;
				refresh();
			}
			var cat = data_by_category.FirstOrDefault(x => x.Value.Contains(party.last_item)).Key;
			select(Math.Max(data.FindIndex(cat), 0));
		}

		/// <summary>
		/// With no category open, this opens the one holding last_item and calls itself again,
		/// which then takes the selection branch. If no category holds it, nothing changes.
		/// </summary>
		public override void select_last()
		{
			if (party.last_item == null) return;
			if (current_category == null)
			{
				current_category = data_by_category.FirstOrDefault(x => x.Value.Contains(party.last_item)).Key;
				if (current_category == null) return;
				refresh();
				select_last();
				return;
			}
			select(Math.Max(data.FindIndex(party.last_item), 0));
		}

		internal override void draw_item(int index)
		{
			var item = data.ElementAtOrDefault(index);
			if (item != null)
			{
				var rect = item_rect(index);
				if (InputManager.touch_friendly_ui)
				{
					rect.x += 4;
					rect.width -= 10;
				}
				else
				{
					rect.width -= 4;
				}
				// Centres a line_height-tall text band in the row: a 48-pixel row with 24-pixel
				// lines moves y down 12. The rightmost 36 pixels are kept for the count.
				rect.y += (rect.height - line_height) / 2;
				rect.height = line_height;
				draw_item_name(item, rect.x, rect.y, enable(item), rect.width - 36);
				rect.x = rect.right - 36;
				rect.width = 36;
				draw_item_number(rect, item);
			}
		}

		public void draw_item_number(Rect rect, Game_BaseItem item)
		{
			// At category level the count is the sum over every item in that category. Inside a
			// category it is the item's own pooled count, which makeCompleteItemList must already
			// have recorded.
			if (current_category == null)
			{
				var count = data_by_category[item].Sum(x => item_count_by_item[x]);
				draw_text(rect, $":{count}", 2);
			}
			else
			{
				draw_text(rect, $":{item_count_by_item[item]}", 2);
			}
		}

		internal override void update_help()
		{
			_help_window.set_actor(actor);
			_help_window.set_item(item);
		}

		protected override IEnumerable<CraftingCategory> myCategories => categories;

		/// <summary>
		/// The Where query is deferred, so the flag is checked again each time categories is
		/// enumerated.
		/// </summary>
		public IEnumerable<CraftingCategory> categories { get; set; } = DataBase.system.crafting_categories.Where(x => x.show_in_battle_item_menu);

		internal override bool include(Game_BaseItem item) => true;

		internal override bool enable(Game_BaseItem item)
		{
			if (item == null) return false;
			if (current_category == null) return true;
			return (actor != null) && item.is_item;
		}

		protected Dictionary<Game_BaseItem, int> item_count_by_item = new Dictionary<Game_BaseItem, int>();
		protected override IEnumerable<Game_BaseItem> makeCompleteItemList()
		{
			var items = new List<Game_BaseItem>();

			var inventories = party.item_pool_for_battle_actor_ids.Select(x => GameLogic.actors[x].inventory);
			var all_inventory = inventories.SelectMany(inv => inv.all_inventory_with_count()).ToArray();
			// Groups stacks by kind and id so the same item held by several actors appears once with
			// its total count. The first stack's item is the one used as the key.
			var all_items = all_inventory.GroupBy(x => (x.Item1._class, x.Item1._item_id));

			foreach (var grouped_item_keep in all_items)
			{
				var item_and_amount = grouped_item_keep.FirstOrDefault().Item1;
				if (include(item_and_amount))
				{
					var count = grouped_item_keep.Sum(xx => xx.Item2);
					item_count_by_item[item_and_amount] = count;
					items.Add(item_and_amount);
				}
			}

			return items;
		}
	}
}
