/*
 * Each instance is one entry in a crafting list. It holds an item, the crafting phase it belongs
 * to, how many are owned against how many are requested, and display and selection flags. The
 * constructor fills only item, phase, counts, category text and the new flag. The other flags
 * start false, valid and selectable start true, and player_index_from starts at -1. FromName wraps
 * a bare generated name in a fresh crafted item so an entry can exist with zero owned.
 */
using PELRILOR.Game;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
	public class CraftingItemCommand
	{
		public Game_BaseItem item;
		public Crafting_Phase phase;

		public int ingredients_owned;
		public int ingredients_requested;

		public string category_description = "";
		public bool isnew;
		public bool placeable;
		public bool equip;
		public bool tracking;
		public bool order;

		public int player_allowed;
		internal bool crafting;
		public bool automatic;

		public bool valid = true;
		public bool selectable = true;

		/// <summary>
		/// -1 means no player is set.
		/// </summary>
		public int player_index_from = -1;

		public int index, top_row;


		public CraftingItemCommand(Game_BaseItem item, Crafting_Phase phase, int amount, int amount_requested = 0, string category_description = "", bool isnew = false)
		{
			this.item = item;
			this.phase = phase;
			ingredients_owned = amount;
			ingredients_requested = amount_requested;
			this.category_description = category_description;
			this.isnew = isnew;
		}

		public override string ToString()
		{
			// Gives null when there is no item.
			return item?.ToString();
		}

		internal static CraftingItemCommand FromName(string name, Crafting_Phase phase, bool track = false)
		{
			// The entry starts with 0 owned, 0 requested and an empty category.
			var command = new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = name } }), phase, 0);
			command.tracking = track;
			return command;
		}
	}
}
