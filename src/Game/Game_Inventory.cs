/*
 * Holds one holder's items in a grid of up to three bags by twenty slots, with a parallel grid of
 * stack counts, and moves items into and out of that grid. Gains go through gain_item to
 * internal_gain_item. That tries a favoured bag, then tag-restricted bags that accept the item,
 * then the other bags in index order. Each bag first tops up matching stacks and then fills empty
 * slots. Losses walk bags and slots from the end backwards. _bag_slots limits how many cells of
 * each row are live, and the party gets first claim on recipe tools before any slot is touched.
 * start_sorting and end_sorting bracket a re-sort so that the mutating calls inside it keep the
 * sorting mode, and binary_read mirrors binary_write before rebinding item references.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using PELRILOR.Rpg;
using static PELRILOR.Rpg.Recipe;
using PELRILOR.Base;

namespace PELRILOR.Game {
    /// <summary>
    /// Player Items
    /// </summary>
    public sealed class Game_Inventory : IBinarizable, IEnumerable<Tuple<Game_BaseItem, int>> {

        #region Static Constants
        /// <summary>
        /// Number of rows in the grids, so valid bag indices are 0, 1 and 2.
        /// </summary>
        public const int max_bags = 3;
        /// <summary>
        /// Fixed width of each grid row; the usable width of a bag is its _bag_slots entry, which
        /// is at most this.
        /// </summary>
        public const int max_bag_size = 20;
        #endregion Static Constants

        #region Private Fields
        /// <summary>
        /// Value passed to Initialize(int) and written first by binary_write; the starting-bag
        /// constructor leaves it 0.
        /// </summary>
        private int _starting_inventory_size;
        /// <summary>
        /// Bag item per row; when the inventory is built from a size alone, entry 0 stays null, so
        /// bag 0 then has no BAG_TAG filter.
        /// </summary>
        private Game_BaseItem[] _bags;
        /// <summary>
        /// Live slot count per bag; most loops stop here rather than at max_bag_size, while the
        /// enumerators, clear and empty_bag_content walk the full row.
        /// </summary>
        private int[] _bag_slots;
        /// <summary>
        /// _inventory and _stacks share the same [bag, slot] index; the removal paths null the item
        /// once its count reaches 0.
        /// </summary>
        private Game_BaseItem[,] _inventory;
        private int[,] _stacks;
        #endregion Private Fields

        #region Public Fields
        /// <summary>
        /// Marks slots that received items while the owner's inventory view was closed; filling or
        /// emptying a slot first resets the flag.
        /// </summary>
        public bool[,] stacks_new_item = new bool[max_bags, max_bag_size];//boolean matrix, associated with game_inventory matrix
        public Game_Actor owner_actor;
        #endregion Public Fields

        #region sorting_fields
        /// <summary>
        /// Index into Game_BaseItem.sorting_methods used by sort; most mutating methods set it back
        /// to 0 unless the sorting flag is on.
        /// </summary>
        private int _sorting_mode;
        //those fields are used to handle the craft recipe
        public Action<Game_Inventory, Game_BaseItem, int, int> on_item_added_to_slot;
        /// <summary>
        /// Raised by gain_recipe_partytool_remainder when the party takes part or all of an amount.
        /// </summary>
        public Action<Game_BaseItem> on_blueprint_added_to_slot;


        /// <summary>
        /// Raised by give_bag with the moved bag item, the receiving inventory's owner (possibly
        /// null) and the source bag index.
        /// </summary>
        public Action<Game_BaseItem, Game_Actor, int> on_bag_eq_to;
        /// <summary>
        /// Receives each item and the count that sort could not place back into the grid.
        /// </summary>
        public Action<Game_BaseItem, int> throw_item_away_action;
        /// <summary>
        /// start_sorting copies _sorting_mode here and sets sorting; end_sorting restores the copy
        /// and clears the flag.
        /// </summary>
        private int saved_sorting;
        private bool sorting;
        #endregion sorting_fields

        #region Public Methods
        /// <summary>
        /// Marks the slot only for an owned inventory whose player's entry in
        /// GameLogic.temp.in_inventory is false, so inventories without an owner never get new-item
        /// tags.
        /// </summary>
        public void save_newitem_tag(int bag_index, int slot_index) {
            if (owner_actor == null || GameLogic.temp.in_inventory[owner_actor.player_index]) {
                return;
            } else stacks_new_item[bag_index, slot_index] = true;
        }

        /// <summary>
        /// Clears flags across the whole fixed grid, including cells beyond each bag's live
        /// capacity.
        /// </summary>
        public void lose_all_new_item_tag() {
            for (int i = 0; i < max_bags; i++) {
                for (int j = 0; j < max_bag_size; j++) {
                    stacks_new_item[i, j] = false;
                }
            }
        }
        #endregion Public Methods

        #region Item Events
        /// <summary>
        /// Raised by gain_item, gain_item_selective, remove_at_slot and set_at_slot when the
        /// affected item satisfies their is_item checks.
        /// </summary>
        public event Action<Game_BaseItem> on_item_changed;
        #endregion Item Events

        #region Item accessors
        /// <summary>
        /// get the content of every slot in the inventory, empty slots included
        /// </summary>
        public IEnumerable<Game_BaseItem> all_inventory {
            // Yields empty cells as null, one entry per live slot; for example, capacities 8, 12
            // and 0 give 20 entries.
            get {
                for (int i = 0; i < max_bags; i++) {
                    for (int j = 0; j < _bag_slots[i]; j++) {
                        yield return _inventory[i, j];
                    }
                }
            }
        }
        /// <summary>
        /// usefull to get the not null items of the inventory
        /// </summary>
        public IEnumerable<Game_BaseItem> nonnull_inventory {
            // Walks the same live cells as all_inventory but skips nulls; entries that are is_nil
            // are still yielded.
            get {
                for (int i = 0; i < max_bags; i++) {
                    for (int j = 0; j < _bag_slots[i]; j++) {
                        var content = _inventory[i, j];
                        if (content != null) yield return content;
                    }
                }
            }
        }

        /// <summary>
        /// the weapons in the inventory, ordered by item id
        /// </summary>
        public IEnumerable<Game_BaseItem> weapons {
            get {
                // Deferred query, so each enumeration walks the grid again and sees its current
                // contents.
                return nonnull_inventory.Where(gitem => gitem.is_weapon).OrderBy(gitem => gitem._item_id);
            }
        }

        /// <summary>
        /// the armors in the inventory, ordered by item id
        /// </summary>
        public IEnumerable<Game_BaseItem> armors {
            get {
                return nonnull_inventory.Where(gitem => gitem.is_armor).OrderBy(gitem => gitem._item_id);
            }
        }

        /// <summary>
        /// the items in the inventory, ordered by item id
        /// </summary>
        public IEnumerable<Game_BaseItem> items {
            get {
                return nonnull_inventory.Where(gitem => gitem.is_item).OrderBy(gitem => gitem._item_id);
            }
        }

        public Game_BaseItem[] bags {
            get {
                // Returns the field itself, so writing an element through this property changes
                // which bag sits in that row.
                return _bags;
            }
        }
        #endregion Item accessors

        #region Class Constructors
        /// <summary>
        /// Leaves every array null; binary_read or set_slots must fill them before slot methods are
        /// used, and gain_item returns the whole amount while _bag_slots is null.
        /// </summary>
        public Game_Inventory() { }

        public int sorting_mode { get => _sorting_mode; set => _sorting_mode = value; }

        /// <summary>
        /// No owner, so party tool checks, new-item tags and owner notifications are all skipped
        /// for this inventory.
        /// </summary>
        public Game_Inventory(int starting_inventory_size) {
            owner_actor = null;
            Initialize(starting_inventory_size);
        }

        /// <summary>
        /// Bag 0 gets its capacity from the starting bag's BAG features rather than from a number.
        /// </summary>
        public Game_Inventory(Game_BaseItem starting_bag, Game_Actor a) {
            owner_actor = a;
            Initialize(starting_bag);
        }

        private void Initialize(Game_BaseItem starting_bag) {

            // Allocates the grids with bag 0 at 0 slots, then puts the starting bag in row 0 and
            // sizes that row from it.
            Initialize(0);
            _bags[0] = starting_bag;
            _bag_slots[0] = count_bag_slots(starting_bag);
        }

        /// <summary>
        /// Grids are always allocated at full size; bags 1 and 2 start with 0 live slots until
        /// set_bag gives them a bag.
        /// </summary>
        private void Initialize(int starting_inventory_size) {
            _starting_inventory_size = starting_inventory_size;
            _bags = new Game_BaseItem[max_bags];
            _bag_slots = new int[max_bags];
            _bag_slots[0] = starting_inventory_size;
            _inventory = new Game_BaseItem[max_bags, max_bag_size];
            _stacks = new int[max_bags, max_bag_size];
            _sorting_mode = 0;
        }
        #endregion Class Constructors

        #region Serialization
        /// <summary>
        /// Writes the starting size, the bag array, the slot counts, the two grid dimensions, then
        /// each cell row by row as item followed by count; binary_read expects exactly this order.
        /// </summary>
        public void binary_write(BinaryWriter bw) {
            bw.Write(_starting_inventory_size);
            bw.Write(_bags);
            bw.Write(_bag_slots);
            var n = _inventory.GetLength(0);
            var m = _inventory.GetLength(1);
            bw.Write(n);
            bw.Write(m);
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < m; j++) {
                    bw.Write(_inventory[i, j]);
                    bw.Write(_stacks[i, j]);
                }
            }
        }
        /// <summary>
        /// Reads the same sequence, taking the grid shape from the stored dimensions, then passes
        /// every stored item through fix_references.
        /// </summary>
        public void binary_read(BinaryReader br) {
            _starting_inventory_size = br.ReadInt32();
            _bags = br.ReadArrayOfBin<Game_BaseItem>();
            _bag_slots = br.ReadArrayOf<int>(true);
            int n = br.ReadInt32();
            int m = br.ReadInt32();
            _inventory = new Game_BaseItem[n, m];
            _stacks = new int[n, m];
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < m; j++) {
                    var item = br.Read<Game_BaseItem>();
                    _inventory[i, j] = item;
                    _stacks[i, j] = br.ReadInt32();
                }
            }
            fix_references();
        }
        #endregion Serialization

        /// <summary>
        /// Visits every cell of the full grid, including those beyond live capacity, and skips
        /// nulls.
        /// </summary>
        internal void ClearCacheForClassicMode() {
            var n = _inventory.GetLength(0);
            var m = _inventory.GetLength(1);
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < m; j++) {
                    _inventory[i, j]?.clear_cache();
                }
            }
        }

        /// <summary>
        /// Lists indices whose bag entry is null, in ascending order; bag 0 appears too if the
        /// inventory was built without a starting bag.
        /// </summary>
        public List<int> bags_free() {
            List<int> free_bags = new List<int>();
            for (int index = 0; index < bags.Length; index++) {
                if (bags[index] == null) free_bags.Add(index);
            }
            return free_bags;
        }

        #region User Interface methods
        /// <summary>
        /// equivalent of item_number
        /// </summary>
        /// <param name="inventories"></param>
        /// <param name="ingredient"></param>
        /// <returns></returns>
        public static int get_ingredient_count(IEnumerable<Game_Inventory> inventories, RecipeIngredient ingredient) {
            // For a tag ingredient, slots carrying the tag across all inventories are grouped by
            // _item_id and the largest group total is returned, not the sum of all groups: 3 of id
            // 5 in one inventory plus 2 of id 7 there and 4 of id 7 in another give groups 3 and
            // 6, so the result is 6. Any other ingredient type sums item_number_from_id over the
            // inventories.
            int res = 0;
            if (ingredient.type == IngredientType.ItemTag) {
                var items_with_tag = inventories.SelectMany(x => x.all_inventory_with_count()).Where(x => x.Item1.has_tag(ingredient.id)).GroupBy(x => x.Item1._item_id);
                foreach (var group in items_with_tag) {
                    int temp_count = group.Sum(x => x.Item2);
                    if (temp_count > res) res = temp_count;
                }
            } else {
                res = inventories.Sum(inv => inv.item_number_from_id(ingredient.id));
            }
            return res;
        }

        /// <summary>
        /// Receives or loses (if amount is negative) an item.
        /// Item stacking happens automatically
        /// </summary>
        /// <param name="item">item gained or lost</param>
        /// <param name="amount">amount of item gained or lost, negative to lose</param>
        /// <param name="fav_bag_index">this is the prefered bag index where to search free slot / where to first remove the item</param>
        /// <param name="prevent_stack">prevents stacking</param>
        /// <returns>items that could not fit in inventory (loss for amount<0, gain for amount>0)</returns>
        public int gain_item(Game_BaseItem item, int amount = 1,
            int fav_bag_index = -1, bool prevent_stack = false, bool sort = false) {
            if (amount == 0) return 0;//redundant
            if (item == null) return 0;
            // A nil item with a null @object and a positive amount is replaced by the item built
            // by GameLogic.implementItem with that fixed id and gained with the same arguments;
            // any other nil case returns 0.
            if (item.is_nil) {
                return item.@object == null && amount > 0 ?
                    gain_item(GameLogic.implementItem(77), amount,fav_bag_index,prevent_stack,sort) :0;
            }
            // Without allocated arrays nothing fits, so the whole amount is reported back.
            if (_bag_slots == null) return amount;
            if (!sorting) _sorting_mode = 0;
            // The party may take some of the amount before any slot is touched, and the sign of
            // what remains chooses between gaining and losing.
            amount = gain_recipe_partytool_remainder(item, amount);
            // On a gain the result is the positive count that did not fit; on a loss it is the
            // negative of the count not found, for example losing 5 while holding 3 returns -2.
            if (amount > 0) {
                amount = internal_gain_item(item, amount, fav_bag_index, prevent_stack, sort);
            } else {
                amount = -internal_lose_item(item, -amount, fav_bag_index);
            }
            // The owner notification and the event fire even when nothing was placed or removed.
            if (owner_actor != null) owner_actor.on_inventory_items_changed(item);
            if (item.is_item) on_item_changed?.Invoke(item);
            return amount;
        }

        /// <summary>
        /// Gains only into one bag, within slots from min_slot up to but not including max_slot,
        /// where a negative max_slot means the bag's live capacity. A negative amount throws, and a
        /// whole amount taken by the party returns 0 before any notification.
        /// </summary>
        public int gain_item_selective(Game_BaseItem item, int amount, int bag_index, int min_slot, bool prevent_stack = false, int max_slot = -1, bool sort_craft = false) {
            if (amount == 0) return 0;
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            if (item == null || item.is_nil) return 0;
            if (_bag_slots == null) return amount;
            if (max_slot < 0) {
                max_slot = _bag_slots[bag_index];
            }
            if (!sorting) _sorting_mode = 0;
            var remaining = gain_recipe_partytool_remainder(item, amount);
            if (remaining == 0) return 0;
            if (remaining > 0) {
                remaining = internal_bag_gain_item(item, remaining, bag_index, prevent_stack, min_slot, max_slot, sort_craft);
            } else {
                throw new ArgumentOutOfRangeException(nameof(amount));
            }
            // The owner is notified only if something was placed or taken, meaning the remainder
            // differs from the requested amount.
            if ((remaining != amount) && (owner_actor != null)) owner_actor.on_inventory_items_changed(item);
            if (item.is_item) on_item_changed?.Invoke(item);
            return remaining;
        }

        private int internal_gain_item(Game_BaseItem item, int amount,
            int fav_bag_index = -1, bool prevent_stack = false, bool sort = false) {
            // The favoured bag is tried first, honouring prevent_stack and sort.
            if (fav_bag_index >= 0) {
                amount = internal_bag_gain_item(item, amount, fav_bag_index, prevent_stack, 0, -1, sort);
                if (amount <= 0) return 0;
            }
            // Next come bags whose BAG_TAG features accept the item and still have room, so tagged
            // bags fill before plain ones.
            var similar_inventories = find_bag_limited_to_tag_in_inventory(item);
            foreach (var index in similar_inventories) {
                amount = internal_bag_gain_item(item, amount, index, false, 0, -1, sort);
                if (amount <= 0) return 0;
            }
            // Finally each bag except the favoured one is tried in index order with stacking
            // allowed; with no favoured bag and a matching tag on bag 1, the visit order is 1, 0,
            // 1, 2.
            for (int i = 0; (amount > 0) && (i < max_bags); i++) {
                if (i != fav_bag_index) amount = internal_bag_gain_item(item, amount, i, false, 0, sort: sort);
            }
            return amount;
        }

        /// <summary>
        /// Counts occupied cells within live capacity only.
        /// </summary>
        public int num_stack_in_inventory() {
            var result = 0;
            for (int i = 0; i < max_bags; i++) {
                for (int j = 0; j < _bag_slots[i]; j++) {
                    if (_inventory[i, j] != null) result++;
                }
            }
            return result;
        }

        /// <summary>
        /// bag_index must be valid
        /// </summary>
        /// <param name="item"></param>
        /// <param name="amount"></param>
        /// <param name="current_bag_index"></param>
        /// <returns></returns>
        private int internal_bag_gain_item(Game_BaseItem item, int amount, int current_bag_index,
            bool prevent_stack = false, int min_slot = 0, int max_slot = -1, bool sort = false) {
            // Fills one bag and returns the count that did not fit. A bag whose item has BAG_TAG
            // features accepts only items that carry one of those tags. Stackable items, when
            // stacking is allowed, first top up slots holding an equal item, then the scan
            // restarts at min_slot to fill empty slots. With a stack size of 10, slots [same:7,
            // empty, same:10] and an amount of 8, slot 0 gains 3, slot 2 gains 0 and slot 1 takes
            // the remaining 5.
            var slot = min_slot;
            if (max_slot < 0) max_slot = _bag_slots[current_bag_index];
            // A bag with no live slots, or an empty window, takes nothing.
            if (max_slot <= 0) return amount;
            if (bags[current_bag_index] != null) {
                BaseItem.Feature[] features = bags[current_bag_index].features.Where(x => x.code == FeatureCode.BAG_TAG).ToArray();
                if (features.Length > 0) {
                    if (!features.Any(x => item.@object.has_tag(x.data_id))) {
                        return amount;
                    }
                }
            }
            if (!sorting) _sorting_mode = 0;

            if ((item.@object.max_stack_size > 1) && !prevent_stack) {
                while ((amount > 0) && (slot < max_slot)) {
                    var iteminslot = _inventory[current_bag_index, slot];
                    if (iteminslot == item) {
                        // The flag is cleared and then set again only when save_newitem_tag's
                        // conditions hold.
                        stacks_new_item[current_bag_index, slot] = false;
                        save_newitem_tag(current_bag_index, slot);
                        var amount_gained = Math.Min(amount, item.@object.max_stack_size - _stacks[current_bag_index, slot]);
                        _inventory[current_bag_index, slot] = item;
                        _stacks[current_bag_index, slot] += amount_gained;
                        // Gains made by sort skip the callback, so re-placing items does not look
                        // like new pickups.
                        if (amount_gained > 0 && !sort) {
                            on_item_added_to_slot?.Invoke(this, item, current_bag_index, slot);
                        }
                        amount -= amount_gained;
                    }
                    slot++;
                }
                // Resets the cursor so the empty-slot pass scans the window from the start.
                slot = min_slot;
            }
            while ((amount > 0) && (slot < max_slot)) {
                if (_inventory[current_bag_index, slot] == null) {
                    stacks_new_item[current_bag_index, slot] = false;
                    save_newitem_tag(current_bag_index, slot);

                    // An empty slot normally has a count of 0, so this takes up to a full stack;
                    // an item with a stack size of 1 takes one slot per unit.
                    var amount_gained = Math.Min(amount, item.@object.max_stack_size - _stacks[current_bag_index, slot]);
                    _inventory[current_bag_index, slot] = item;
                    _stacks[current_bag_index, slot] += amount_gained;
                    if (amount_gained > 0 && !sort) {
                        on_item_added_to_slot?.Invoke(this, item, current_bag_index, slot);
                    }
                    amount -= amount_gained;
                }
                slot++;
            }
            return amount;

        }

        /// <summary>
        /// Removes from the favoured bag first, then from the other bags from the last to the
        /// first, and returns the count that could not be found.
        /// </summary>
        private int internal_lose_item(Game_BaseItem item, int amount, int fav_bag_index) {
            if (fav_bag_index >= 0) amount = internal_bag_lose_item(item, amount, fav_bag_index);
            for (int i = max_bags - 1; (amount > 0) && (i >= 0); i--) {
                if (i != fav_bag_index) amount = internal_bag_lose_item(item, amount, i);
            }
            return amount;
        }

        private int internal_bag_lose_item(Game_BaseItem item, int amount, int bag_index) {
            // Slots are scanned from the end, so later slots empty first; a slot whose count drops
            // to 0 loses its item and its new-item flag.
            for (int i = _bag_slots[bag_index] - 1; (amount > 0) && (i >= 0); i--) {
                if (_inventory[bag_index, i] == item) {
                    var num_lost = Math.Min(amount, _stacks[bag_index, i]);
                    _stacks[bag_index, i] -= num_lost;
                    if (_stacks[bag_index, i] == 0) {
                        _inventory[bag_index, i] = null;
                        stacks_new_item[bag_index, i] = false;
                    }
                    amount -= num_lost;
                }
            }
            return amount;
        }

        /// <summary>
        /// A value of 0 is ignored. A positive value is clamped to 20 and either allocates the
        /// grids or only resizes bag 0, so 25 becomes 20. A negative value clamps to 0 and nulls
        /// every array, after which gain_item returns whole amounts and available_space_for returns
        /// 0.
        /// </summary>
        internal void set_slots(int value) {
            if (value == 0) return;
            var clampedvalue = Math.Min(Math.Max(0, value), max_bag_size);
            if (clampedvalue > 0) {
                if (_inventory == null) {
                    Initialize(clampedvalue);
                } else {
                    // Only the live width changes; items in cells beyond a smaller width stay in
                    // the grid and drop out of loops bounded by _bag_slots.
                    _bag_slots[0] = clampedvalue;
                }
            }
            if (clampedvalue <= 0) {
                _inventory = null;
                _stacks = null;
                _bags = null;
                _bag_slots = null;
                return;
            }
        }

        /// <summary>
        /// Computes the remaining free space for an item in the given slots of a bag
        /// if the party can take the item as recipe tool returns 1
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int available_space_in_selected_slots_for(Game_BaseItem item,int fav_bag,int fav_slot_min,int fav_slot_max = -1) {
            // The bag's BAG_TAG features must accept the item. After that, a party that can take
            // it as a recipe tool makes the result 1. Otherwise the free space is summed over the
            // window across slots that hold the same item, are empty, or have a count of 0, and
            // non-items count as stacking to 1. With a stack size of 10 and slots [same:4, empty,
            // other:3], the result is 6 + 10 = 16.
            if (item == null || item.is_nil || _inventory == null) return 0;
            var features = bags[fav_bag].features.Where(x => x.code == FeatureCode.BAG_TAG).ToArray();
            if (features.Length == 0 || features.Any(x => item.@object.has_tag(x.data_id))) {//isallowed
                if (can_take_recipe_partytool(item)) {
                    return 1;
                }
                if(fav_bag > 0  && bags[fav_bag] == null) return 0;
                if (fav_slot_max <0) fav_slot_max = _bag_slots[fav_bag];
                int max_stack_size = 1;
                if (item.is_item) max_stack_size = item.@object.max_stack_size;
                int free_space = 0;
                for (int i = fav_slot_min; i < fav_slot_max; i++) {
                    if (_inventory[fav_bag, i] == item || _inventory[fav_bag, i] == null || _stacks[fav_bag, i] == 0) {
                        free_space += max_stack_size - _stacks[fav_bag, i];
                    }
                }
                return free_space;
            }
            return 0;
        }
        /// <summary>
        /// Adds up space across all three bags by passing the running total through
        /// stack_free_in_bag; the party tool case returns 1 as above.
        /// </summary>
        public int available_space_for(Game_BaseItem item) {
            if (item == null || item.is_nil || _inventory == null) return 0;
            if (can_take_recipe_partytool(item)) {
                return 1;
            }
            int max_stack_size = 1;
            if (item.is_item) max_stack_size = item.@object.max_stack_size;
            int free_space = 0;
            for (int bag_ix = 0; bag_ix < max_bags; bag_ix++) {
                free_space = stack_free_in_bag(item, max_stack_size, free_space, bag_ix);
            }
            return free_space;
        }

        /// <summary>
        /// Returns stack_free plus this bag's space. A bag with no bag item has no tag filter, and
        /// only positive differences are added, so a slot holding more than max_stack_size adds
        /// nothing.
        /// </summary>
        public int stack_free_in_bag(Game_BaseItem item, int max_stack_size, int stack_free, int bag_ix) {
            BaseItem.Feature[] features = null;
            if (bags[bag_ix] != null) features = bags[bag_ix].features.Where(x => x.code == FeatureCode.BAG_TAG).ToArray();
            if (features == null || features.Length == 0 || features.Any(x => item.@object.has_tag(x.data_id))) {//isallowed
                for (int i = 0; i < _bag_slots[bag_ix]; i++) {
                    if (_inventory[bag_ix, i] == item || _inventory[bag_ix, i] == null || _stacks[bag_ix, i] == 0) {
                        var this_diff = max_stack_size - _stacks[bag_ix, i];
                        if (this_diff > 0)   stack_free += this_diff;
                    }
                }
            }
            return stack_free;
        }

        /// <summary>
        /// Without an owner there is no party to hold recipe tools.
        /// </summary>
        private bool can_take_recipe_partytool(Game_BaseItem item) {
            if (owner_actor == null) {
                return false;
            }
            return owner_actor.party.can_take_recipe_partytool(item);
        }

        /// <summary>
        /// Returns, in ascending order, only the bags that have BAG_TAG features matching the item
        /// and still have space for it; untagged bags are never listed.
        /// </summary>
        public List<int> find_bag_limited_to_tag_in_inventory(Game_BaseItem item) {
            List<int> list_bags_indx = new List<int>();
            for (int bag_ix = 0; bag_ix < max_bags; bag_ix++) {
                if (bags[bag_ix] != null) {
                    var bag = bags[bag_ix];
                    BaseItem.Feature[] features = bag.features.Where(x => x.code == FeatureCode.BAG_TAG).ToArray();
                    var available_slots = available_space_in_selected_slots_for(item, bag_ix, 0);
                    if (features.Length > 0) {
                        if (features.Any(x => item.@object.has_tag(x.data_id)) && available_slots > 0) {
                            list_bags_indx.Add(bag_ix);
                        }
                    }
                }
            }
            return list_bags_indx;
        }

        /// <summary>
        /// item_number by item id. If id is 0 returns 0
        /// </summary>
        /// <param name="item_id"></param>
        /// <returns></returns>
        public int item_number_from_id(int item_id) {
            // Counts only is_item entries whose @object id matches, summing stack counts across
            // live slots.
            if (item_id == 0) return 0;
            int res = 0;
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    if ((_inventory[b, i] != null) && _inventory[b, i].is_item
                        && _inventory[b, i].@object.id == item_id) res += _stacks[b, i];
                }
            }
            return res;
        }

        /// <summary>
        /// This whether or not an item id exists in same slot with given count
        /// </summary>
        /// <param name="item_id"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public bool item_number_from_id_in_single_slot(int item_id, int count) {
            // True as soon as one live slot with that item id holds at least count units.
            if (item_id == 0) return false;
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    if ((_inventory[b, i] != null) && _inventory[b, i].is_item
                        && _inventory[b, i].@object.id == item_id && _stacks[b, i] >= count) return true;
                }
            }
            return false;
        }

        public int max_item_count_with_tag(int tag_id) {
            if (tag_id < 0) return 0;
            var res = all_inventory_with_count().Where(x => x.Item1 != null && x.Item1.@object.has_tag(tag_id))
                .GroupBy(x => x.Item1.@object);
            var gl = res.ToArray();
            if (gl.Length == 0) return 0;
            return gl.Max(x => {
                if (x.Count() <= 0) return 0;
                return x.Sum(item_count => item_count.Item2); });

        }

        /// <summary>
        /// number of an item in the Game_Inventory
        /// if item has instance data (equip or item with description), reference count is returned
        /// else, the function search all the items whose slots are not null and equivalent to the one specified
        /// in this case the function searches only for the data_id of the method "object"
        /// Finally, if item is null 0 is return
        /// </summary>
        /// <param name="item">the object to be counted</param>
        /// <returns>count of current item</returns>
        public int item_number(Game_BaseItem item) {
            if (item == null) return 0;
            // Instance items are counted as the number of slots holding that reference, not by
            // stack size.
            if (item.is_istance) return all_inventory.Count(x => x == item);
            return number_by_baseitem(item);
        }

        /// <summary>
        /// counts the number by baseitem but ignores the broken items
        /// </summary>
        /// <param name="inv_id"></param>
        /// <returns></returns>
        public int number_by_baseitem_nobrokeitem(Game_BaseItem inv_id) {
            // Like number_by_baseitem, but skips equip entries flagged broken; non-equip entries
            // always count.
            if (inv_id == null) return 0;
            int res = 0;
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    if (_inventory[b, i] != null) {
                        var invitem = _inventory[b, i];
                        var id = invitem._item_id;
                        var type = invitem._class;
                        if (id == inv_id._item_id && type == inv_id._class) {
                            if(!invitem.is_equip ||  !invitem.broken)  res += _stacks[b, i];
                        }
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// counts the number by baseitem
        /// </summary>
        /// <param name="inv_id"></param>
        /// <returns></returns>
        public int number_by_baseitem(Game_BaseItem inv_id) {
            if (inv_id == null) return 0;
            int res = 0;
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    if (_inventory[b, i] != null) {
                        ulong id = _inventory[b, i]._item_id;
                        ItemType type = _inventory[b, i]._class;
                        if (id == inv_id._item_id && type == inv_id._class) res += _stacks[b, i];
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Stateful routine to lose a given number of items in game inventory
        /// The item is removed starting from the last bag / slot.
        /// Finally returns the number of items not lost
        /// </summary>
        /// <param name="item"></param>
        /// <param name="number_lost"></param>
        /// <returns></returns>
        public int lose_item(Game_BaseItem item, int number_lost, int bag_index = max_bags - 1) {
            // Returns the count that could not be removed; by default the last bag is searched
            // first, then the other bags from last to first.
            return -gain_item(item, -number_lost, bag_index);
        }

        /// <summary>
        /// item at a given bag / slot
        /// </summary>
        /// <param name="bag"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public Game_BaseItem item_at_slot(int bag, int slot) {
            // An index outside the full grid is rethrown as a plain Exception carrying bag and
            // slot in its message; live capacity is not checked.
            try {
                return _inventory[bag, slot];
            } catch {
                throw new Exception(String.Format("Bag: {0}, Slot: {1}", bag, slot));
            }
        }

        /// <summary>
        /// number of item at a bag / slot
        /// </summary>
        /// <param name="bag"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public int count_at_slot(int bag, int slot) {
            if (slot < 0) {
                throw new ArgumentOutOfRangeException(string.Format("slot is {0}", slot));
            }
            if (bag < 0) {
                throw new ArgumentOutOfRangeException(string.Format("bag is {0}", bag));
            }
            // Indices past the grid dimensions return 0 rather than throwing; only negative
            // indices throw.
            return _stacks.GetLength(0) > bag && _stacks.GetLength(1) > slot ? _stacks[bag, slot] : 0;
        }

        /// <summary>
        /// remove at most amount of objects in bag / slot
        /// </summary>
        /// <param name="bag"></param>
        /// <param name="slot"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int remove_at_slot(int bag, int slot, int count = 1) {
            // Returns the part of count not removed: with a count of 3 in the slot and a request
            // for 5, the slot empties and 2 is returned. A count of 0 or less is returned
            // unchanged.
            if (count <= 0) return count;
            if (!sorting) _sorting_mode = 0;
            var old_count = _stacks[bag, slot];
            var amount = Math.Min(old_count, count);
            _stacks[bag, slot] = old_count - amount;
            // Emptying clears the slot and its flag and raises on_item_changed for items; the
            // owner is not notified here.
            if (_stacks[bag, slot] == 0) {
                var item = _inventory[bag, slot];
                _inventory[bag, slot] = null;
                if (item != null && item.is_item)
                    on_item_changed?.Invoke(item);
                stacks_new_item[bag, slot] = false;
            }
            return count - amount;
        }

        /// <summary>
        /// creates a stack of amount items to be inserted at bag / slot
        /// </summary>
        /// <param name="bag"></param>
        /// <param name="slot"></param>
        /// <param name="item"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public bool set_at_slot(int bag, int slot, Game_BaseItem item, int count = 1) {
            // Overwrites the slot without checking its previous contents, bag tags or live
            // capacity, and clamps count to the item's stack size. A null or nil item clears the
            // slot and returns false.
            if (!sorting) _sorting_mode = 0;
            var old_item = item_at_slot(bag, slot);
            if (item == null || item.is_nil) {
                _inventory[bag, slot] = null;
                _stacks[bag, slot] = 0;
                return false;
            } else {
                _inventory[bag, slot] = item;
                _stacks[bag, slot] = Math.Min(count, item.@object.max_stack_size);
                on_item_added_to_slot?.Invoke(this, item, bag, slot);
                //if old item has the same external type we do not invoke since some invokations result in
                //heavy code to exec (such as rebuild technique list)
                if (item.is_item || (old_item != null && old_item.is_item && on_item_added_to_slot == null))
                    on_item_changed?.Invoke(item);

                return true;
            }

        }

        /// <summary>
        /// With no grid allocated, this yields one null and stops; otherwise it yields all 20 cells
        /// of the row, including those beyond live capacity.
        /// </summary>
        public IEnumerable<Game_BaseItem> baseitems_in_bag(int bag) {
            if (_inventory == null) {
                yield return null;
                yield break;
            }
            for (int i = 0; i < max_bag_size; i++) {
                yield return _inventory[bag, i];
            }
        }

        /// <summary>
        /// get the inventory item reference while throwing exception if not exists
        /// </summary>
        /// <param name="bag"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public Game_BaseItem get_item_in(int bag, int slot) {
            try {
                return _inventory[bag, slot];
            } catch {
                throw new Exception(String.Format(" Bag: {0}, slot: {1}", bag, slot));
            }
        }

        /// <summary>
        /// gets the amount of item in inventory without checking for overflow
        /// </summary>
        /// <param name="bag"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public int get_amount_in(int bag, int slot) {
            // Raw read: an out-of-range index throws the array's own exception.
            return _stacks[bag, slot];
        }
        /// <summary>
        /// adds an item of origin inventory to the destination inventory without checking for overflow
        /// </summary>
        /// <param name="dest_inv"></param>
        /// <param name="bag_dest_indx"></param>
        /// <param name="slot_dest_indx"></param>
        /// <param name="origin_item"></param>
        /// <param name="item_amount"></param>
        public void add_item(Game_Inventory dest_inv, int bag_dest_indx, int slot_dest_indx, Game_BaseItem origin_item, int item_amount = 1) {
            // Writes into dest_inv's grid, not this one, replacing the slot's item and count as
            // given, with no clamping, events or flag changes.
            dest_inv._inventory[bag_dest_indx, slot_dest_indx] = origin_item;
            dest_inv._stacks[bag_dest_indx, slot_dest_indx] = item_amount;

        }

        /// <summary>
        /// Swaps the items between two given game inventory object (this::origin_inv) - (dest::intentory).
        /// Handles stacking items (when two given items are the same and they are stackable), returns true if there is remaining items, false otherwise..
        /// Otherwise  swaps the different items:
        /// the remaining item from the origin_item is forced back inside it's own inventory object, if the destination item is null
        /// <param name="origin_bag_indx">Origin bag index of the first object inside and inventory slot</param>
        /// <param name="origin_slot_indx">Origin slot index of the first object inside and inventory slot</param>
        /// <param name="dest_inv">The destination Game_Inventory object, swap between different objects</param>
        /// <param name="dest_bag_indx">Destination bag index of the second object inside and inventory slot</param>
        /// <param name="dest_item_indx">Destination slot index of the second object inside an inventory slot</param>
        public bool begin_swap_item(int origin_bag_indx, int origin_slot_indx, Game_Inventory dest_inv, int dest_bag_indx, int dest_item_indx, int dest_amount) {
            // Bag indices are checked against the bags array length and slot indices against
            // max_bag_size, not against live capacity; an empty origin returns false before the
            // destination is checked.
            bool there_is_item_remaining = true;
            if (!sorting) {
                _sorting_mode = 0;
                dest_inv._sorting_mode = 0;
            }
            // These labels are used only in the exception messages below.
            string orig_inv = "other_inventory", dest_inv_str = "other_inventory";
            if (owner_actor != null) orig_inv = "actor_inventory";
            if (dest_inv.owner_actor != null) dest_inv_str = "actor_inventory";

            if (origin_bag_indx < 0 || origin_bag_indx >= bags.Length) {
                throw new IndexOutOfRangeException($"origin_bag_indx is {origin_bag_indx} is {orig_inv}");
            }
            if (origin_slot_indx < 0 || origin_slot_indx > max_bag_size - 1) {
                throw new IndexOutOfRangeException($"origin_slot_indx is {origin_slot_indx} is {orig_inv} ");
            }
            int item_amount = _stacks[origin_bag_indx, origin_slot_indx];
            var origin_item = _inventory[origin_bag_indx, origin_slot_indx];
            origin_item = origin_item == null || origin_item.is_nil ? null : origin_item;
            if (origin_item == null) return false;

            if (dest_bag_indx < 0 || dest_bag_indx >= dest_inv.bags.Length) {
                throw new IndexOutOfRangeException($"dest_bag_indx is {dest_bag_indx} dest_inv is {dest_inv_str}");
            }

            if (dest_item_indx < 0 || dest_item_indx > max_bag_size - 1) {
                throw new IndexOutOfRangeException($"dest_item_indx is {dest_item_indx} dest_inv is {dest_inv_str}");
            }

            var destination_item = dest_inv._inventory[dest_bag_indx, dest_item_indx];
            destination_item = destination_item == null || destination_item.is_nil ? null : destination_item;
            var available_stack = origin_item.@object.max_stack_size;
            // For the same stackable item, as much as fits is moved onto the destination count
            // supplied by the caller, which is not read from dest_inv. With a stack size of 10, 7
            // units at the origin and dest_amount 6, 4 move, leaving 3 at the origin and 10 at the
            // destination, and false is returned.
            if (available_stack > 1 && origin_item == destination_item) {
                var amount_gained = Math.Min(item_amount, available_stack - dest_amount);
                if (amount_gained > 0) {
                    dest_amount += amount_gained;
                    item_amount -= amount_gained;
                    _stacks[origin_bag_indx, origin_slot_indx] = item_amount;
                    dest_inv._stacks[dest_bag_indx, dest_item_indx] = dest_amount;
                    there_is_item_remaining = false;

                    if (item_amount == 0) {
                        stacks_new_item[origin_bag_indx, origin_slot_indx] = false;
                        _inventory[origin_bag_indx, origin_slot_indx] = null;
                    }
                } else {
                    _stacks[origin_bag_indx, origin_slot_indx] = 0;
                    dest_inv._stacks[dest_bag_indx, dest_item_indx] = item_amount;
                }
            } else {
                // For different items, the destination amount passes through this inventory's
                // party check, and false is returned if the party took all of it.
                dest_amount = gain_recipe_partytool_remainder(destination_item, dest_amount);
                if (dest_amount == 0) there_is_item_remaining = false;

                stacks_new_item[origin_bag_indx, origin_slot_indx] = false;
                _inventory[origin_bag_indx, origin_slot_indx] = null;
                _stacks[origin_bag_indx, origin_slot_indx] = 0;
                // The origin stack passes through the destination's party check; whatever remains
                // goes into the destination slot, which becomes empty if nothing remains. The
                // displaced destination item is not written anywhere by this method.
                item_amount = dest_inv.gain_recipe_partytool_remainder(origin_item, item_amount);

                dest_inv._inventory[dest_bag_indx, dest_item_indx] = item_amount == 0 ? null : origin_item;
                dest_inv._stacks[dest_bag_indx, dest_item_indx] = item_amount;
            }
            return there_is_item_remaining;
        }

        /// <summary>
        /// Returns the amount left after the owner's party takes what it can; without an owner the
        /// amount passes through unchanged, and any reduction raises on_blueprint_added_to_slot.
        /// </summary>
        private int gain_recipe_partytool_remainder(Game_BaseItem item_to_test, int amount) {
            if (owner_actor == null) return amount;
            var partyleft = owner_actor.party.gain_recipe_gadget_remainder(item_to_test, amount);
            if (partyleft < amount) { on_blueprint_added_to_slot?.Invoke(item_to_test); }
            return partyleft;
        }

        /// <summary>
        /// Swaps the items between the actor inventory (origin) and the actor equipment (destination).
        /// The destination remaining item of the actor equipment is forced back inside the inventory, if the origin item is null
        /// <param name="origin_bag_indx">Origin bag index of the origin object inside and inventory slot</param>
        /// <param name="origin_slot_indx">Origin slot index of the origin object inside an inventory slot</param>
        /// <param name="destination_actor">The destination actor of the equipment</param>
        /// <param name="dest_equipment_slot">The slot position inside the actor's equipment</param>
        public void swap_item(int origin_bag_indx, int origin_slot_indx, Game_Actor destination_actor, int dest_equipment_slot) {
            // Only an equip that the actor can equip, and whose etype matches the equipment slot's
            // type, is swapped; otherwise nothing changes.
            if (!sorting) _sorting_mode = 0;
            var origin_item = _inventory[origin_bag_indx, origin_slot_indx];
            origin_item = origin_item == null || origin_item.is_nil ? null : origin_item;
            if (origin_item == null) return;
            if (!origin_item.is_equip) return;
            if (!destination_actor.equippable(origin_item)) return;
            if (destination_actor.equip_slots[dest_equipment_slot] != origin_item.equip_object.etype_id) return;
            // ElementAtOrDefault gives null when the actor has no equip at that position, which
            // leaves the inventory slot empty after the swap.
            var destination_item = System.Linq.Enumerable.ElementAtOrDefault(destination_actor.equips, dest_equipment_slot);
            destination_item = destination_item == null || destination_item.is_nil ? null : destination_item;
            destination_actor.force_change_equip(dest_equipment_slot, origin_item);
            stacks_new_item[origin_bag_indx, origin_slot_indx] = false;
            _inventory[origin_bag_indx, origin_slot_indx] = destination_item;
            if (destination_item != null) on_item_added_to_slot?.Invoke(this, destination_item, origin_bag_indx, origin_slot_indx);
            // The slot ends holding the previously equipped item with a count of 1, or is empty
            // with a count of 0.
            _stacks[origin_bag_indx, origin_slot_indx] = destination_item != null ? 1 : 0;
        }
        #endregion User Interface methods

        #region Inventory Manipulation
        public int item_number_at_slot(int b, int i) {
            return _stacks[b, i];
        }
        /// <summary>
        /// Returns the capacity (slot size) of a specified bag. To be used in tandem with max_bag_size
        /// </summary>
        /// <param name="bag_index"></param>
        /// <returns></returns>
        public int bag_capacity(int bag_index = 0) {
            // A bag index past the array gives 0 capacity instead of throwing.
            return bag_index < _bag_slots.Length ? _bag_slots[bag_index] : 0;
        }

        /// <summary>
        /// Counts occupied cells within live capacity; an index past the array gives 0.
        /// </summary>
        public int occupied_cells_in_bag(int bag_index) {
            int occupied_cells = 0;
            if (bag_index < _bag_slots.Length) {
                for (int i = 0; i < _bag_slots[bag_index]; i++) {
                    if (_inventory[bag_index, i] != null) occupied_cells++;
                }
            }

            return occupied_cells;
        }



        /// <summary>
        /// Removes an empty bag from its bag slot and, if requested, gains the removed bag
        /// inside the inventory itself
        /// </summary>
        /// <param name="bag_slot_index">Bag index of the current bag item you want to move inside the master inventory object</param>
        /// <param name="gain_removed_bag">Gains the bag inside the master inventory object</param>
        /// <returns>Returns the operation status fail or sucess (null)</returns>
        public Inventory_Error? disequip_bag(int bag_slot_index, bool gain_removed_bag = true) {
            // Only an empty bag can be removed.
            if (!bag_empty(bag_slot_index)) return Inventory_Error.BagNotEmpty;
            var removed_bag = _bags[bag_slot_index];
            var removed_size = _bag_slots[bag_slot_index];
            // Capacity is zeroed before re-gaining so internal_gain_item cannot place the bag
            // inside its own slots.
            _bag_slots[bag_slot_index] = 0;
            if (gain_removed_bag) {
                var amount_left = internal_gain_item(removed_bag, 1);
                // If the bag item does not fit elsewhere, the capacity is restored and the bag
                // stays equipped.
                if (amount_left != 0) {
                    _bag_slots[bag_slot_index] = removed_size;
                    return Inventory_Error.InventoryFull;
                }
            }
            // With gain_removed_bag false, the bag item is dropped here without being placed
            // anywhere.
            _bags[bag_slot_index] = null;

            return null;
        }

        /// <summary>
        /// Start sorting mode
        /// </summary>
        internal void start_sorting() {
            // While the flag is on, the resets to mode 0 in the gain, remove and swap paths are
            // skipped; set_bag and clear still reset unconditionally.
            saved_sorting = _sorting_mode;
            sorting = true;
        }

        /// <summary>
        /// Stop sorting mode
        /// </summary>
        internal void end_sorting() {
            _sorting_mode = saved_sorting;
            sorting = false;
        }

        /// <summary>
        /// Scans the whole grid, including cells beyond live capacity, and collects equip entries
        /// in bag-then-slot order.
        /// </summary>
        internal List<Game_BaseItem> item_equip_list() {
            List<Game_BaseItem> equip_list = new List<Game_BaseItem>();
            var arrayItems = _inventory;
            var maxBound0 = arrayItems.GetUpperBound(0);
            var maxBound1 = arrayItems.GetUpperBound(1);
            for (int i = arrayItems.GetLowerBound(0); i <= maxBound0; ++i) {
                for (int j = arrayItems.GetLowerBound(1); j <= maxBound1; ++j) {
                    var array_item = arrayItems[i, j];
                    if (array_item != null && array_item.is_equip) equip_list.Add(array_item);
                }
            }
            return equip_list;
        }

        /// <summary>
        /// True when any live slot holds a usable item whose battle_ok is set.
        /// </summary>
        public bool usableitem_owned() {
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    if ((_inventory[b, i] != null) && _inventory[b, i].is_usableItem
                             && ((_inventory[b, i].@object as UsableItem).battle_ok)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Yields all 20 counts of the row, including those beyond live capacity.
        /// </summary>
        public IEnumerable<int> amount_in_bag(int bag) {
            for (int i = 0; i < max_bag_size; i++) {
                yield return _stacks[bag, i];
            }
        }

        public IEnumerable<Game_BaseItem> items_in_bag(int bag) {
            for (int i = 0; i < max_bag_size; i++) {
                yield return _inventory[bag, i];
            }
        }


        /// <summary>
        /// Matches on _item_id and _class within live slots; item must not be null.
        /// </summary>
        public bool item_in_inventory(Game_BaseItem item) {
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    if ((_inventory[b, i] != null) &&
                         _inventory[b, i]._item_id == item._item_id && _inventory[b, i]._class == item._class) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the position of the matching non-broken entry with the lowest durability, where
        /// only a strictly lower value replaces the current pick, so durabilities 5, 3, 3 select
        /// the second slot. Null means no candidate, and a null argument throws.
        /// </summary>
        public Tuple<int, int> first_item_in_inventory(Game_BaseItem item_to_search, out Game_BaseItem found_item) {
            found_item = null;
            Tuple<int, int> tuple = null;
            if (item_to_search == null) throw new NullReferenceException("item_to_search");
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    var inv_item = _inventory[b, i];
                    if (inv_item != null && inv_item._item_id == item_to_search._item_id && inv_item._class == item_to_search._class) {
                        if (inv_item.is_equip && inv_item.broken) { } else
                            if (found_item == null || found_item.durability > inv_item.durability) { found_item = inv_item; tuple = new Tuple<int, int>(b, i); }
                    }
                }
            }
            return tuple;
        }


        /// <summary>
        /// puts an amount of item in the given bag / slot, stacking it if the same item is already there
        /// </summary>
        /// <param name="slot_index"></param>
        /// <param name="bag_id"></param>
        /// <param name="item"></param>
        public void add_item_in_bag_with_slot(int slot_index, int bag_id, Game_BaseItem item, int amount = 1) {
            // Adds to an equal item's stack up to max_stack_size; anything else in the slot is
            // replaced and its count discarded. No events are raised.
            if (item == null) return;
            if (_inventory[bag_id, slot_index] == item) {
                _stacks[bag_id, slot_index] = Math.Min(_stacks[bag_id, slot_index] + amount, item.@object.max_stack_size);
            } else {
                _inventory[bag_id, slot_index] = item;
                _stacks[bag_id, slot_index] = Math.Min(amount, item.@object.max_stack_size);
            }
        }

        /// <summary>
        /// remove a bag if it is empty
        /// </summary>
        /// <param name="bag_index"></param>
        public Inventory_Error? remove_bag(int bag_index) {
            // Works for any index, including 0; the bag item is dropped and the capacity set to 0.
            if (!bag_empty(bag_index)) return Inventory_Error.BagNotEmpty;
            _bags[bag_index] = null;
            _bag_slots[bag_index] = 0;
            return null;
        }
        // If the inventory is empty, this method returns true
        public bool inv_is_empty() {
            // Checks every cell of the full grid, not just live ones.
            var arrayItems = _inventory;
            var maxBound0 = arrayItems.GetUpperBound(0);
            var maxBound1 = arrayItems.GetUpperBound(1);
            for (int i = arrayItems.GetLowerBound(0); i <= maxBound0; ++i) {
                for (int j = arrayItems.GetLowerBound(1); j <= maxBound1; ++j) {
                    var array_item = arrayItems[i, j];
                    if (array_item != null) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Verifies wether given bag is empty of items
        /// </summary>
        /// <param name="bag_index"></param>
        /// <returns></returns>
        public bool bag_empty(int bag_index) {
            // Only live slots holding an item with a positive count make a bag non-empty.
            return bag_used_slots(bag_index) == 0;
        }

        private int bag_used_slots(int bag_index) {
            int result = 0;
            for (int i = 0; i < _bag_slots[bag_index]; i++) {
                if (_inventory[bag_index, i] != null && _stacks[bag_index, i] > 0) result++;
            }

            return result;
        }

        /// <summary>
        /// Put an object inside a bag, replacing the given bag
        /// </summary>
        /// <param name="bag_index"></param>
        /// <param name="new_bag_item"></param>
        /// <param name="content_items"></param>
        /// <param name="content_stacks"></param>
        public void set_bag(int bag_index, Game_BaseItem new_bag_item, Game_BaseItem[] content_items, int[] content_stacks) {
            // Content is copied slot by slot from 0 even if set_bag declined the bag;
            // content_items must not be longer than a row or than content_stacks.
            set_bag(bag_index, new_bag_item);
            for (int i = 0; i < content_items.Length; i++) {
                _inventory[bag_index, i] = content_items[i];
                _stacks[bag_index, i] = content_stacks[i];
            }
        }

        /// <summary>
        /// Replaces a particular bag with the current bag item
        /// </summary>
        /// <param name="bag_index">Bag Game_Inventory index</param>
        /// <param name="new_bag_item">Bags item to add</param>
        public void set_bag(int bag_index, Game_BaseItem new_bag_item) {
            // Bag 0 cannot be replaced and an occupied bag slot throws; a bag item with no BAG
            // slots leaves the slot unchanged without error.
            if (bag_index == 0) throw new Exception("Cannot change slot 0 bag");
            if (_bags[bag_index] != null) throw new Exception("Cannot add bag to non-empty bag slot");
            _sorting_mode = 0;
            var size_of_bag = count_bag_slots(new_bag_item);
            if (size_of_bag > 0) {
                _bags[bag_index] = new_bag_item;
                _bag_slots[bag_index] = Math.Min(size_of_bag, max_bag_size);
                // Only the new live width is cleared; cells beyond it are left as they were.
                for (int i = 0; i < _bag_slots[bag_index]; i++) {
                    _inventory[bag_index, i] = null;
                    _stacks[bag_index, i] = 0;
                }
            }
        }
        /// <summary>
        /// Counts the slots given by a bag item, clamped to max_bag_size
        /// </summary>
        /// <param name="bag"></param>
        /// <returns></returns>
        public static int count_bag_slots(Game_BaseItem bag) {
            // Sums data_id over the bag's BAG features and clamps the result to 0 through 20, so
            // features of 8 and 15 give 20 and no features give 0; bag must not be null.
            return Math.Max(0, Math.Min(
                bag.@object.features.Where(x => x.code == FeatureCode.BAG).Sum(x => x.data_id), max_bag_size));
        }
        #endregion Inventory Manipulation
        /// <summary>
        /// check weather there exists at least one free slot in a non-null bag
        /// </summary>
        /// <returns></returns>
        public bool check_free_slot(bool is_ev_cassa = false) {
            // The default mode skips rows whose bag item is null, which includes bag 0 when it was
            // set by size alone; the is_ev_cassa mode checks only bag 0, whatever its bag item.
            if (!is_ev_cassa) {

                for (int i = 0; i < bags.Count(); i++) {
                    if (_bags[i] != null) {
                        for (int j = 0; j < _bag_slots[i]; j++) {
                            if (_inventory[i, j] == null) return true;
                        }
                    }
                }
                return false;
            }
            {
                // Reached only when is_ev_cassa is true, since the branch above always returns.
                for (int j = 0; j < _bag_slots[0]; j++) {
                    if (_inventory[0, j] == null) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// counts the free slots in the non-null bags
        /// </summary>
        /// <returns></returns>
        public int count_free_slot(bool is_ev_cassa = false) {
            // Same row selection as check_free_slot, but counts the empty live cells instead of
            // stopping at the first.
            int count_free = 0;
            if (!is_ev_cassa) {
                for (int i = 0; i < bags.Count(); i++) {
                    if (_bags[i] != null) {
                        for (int j = 0; j < _bag_slots[i]; j++) {
                            if (_inventory[i, j] == null) count_free++;
                        }
                    }
                }
                return count_free;
            } else {
                for (int j = 0; j < _bag_slots[0]; j++) {
                    if (_inventory[0, j] == null) count_free++;
                }
            }
            return count_free;
        }
        /// <summary>
        /// Tries to use a specified item, and returns true if it could.
        /// returns false if the item has not been consumed
        /// </summary>
        /// <param name="item">Item to be consumed</param>
        /// <param name="fav_bag">Favorite bag where the item is </param>
        /// <param name="fav_slot">Favorite slot for the favorite bag</param>
        /// <returns>true if the item has been consumed true, false otherwise</returns>
        internal bool try_consume(Game_BaseItem item, int fav_bag = -1, int fav_slot = -1) {
            // Tries the favoured slot, then the rest of the favoured bag, then the other bags in
            // order, removing one unit from the first slot with the same _item_id and _class and a
            // positive count.
            if (fav_bag >= 0) {
                if (fav_slot >= 0) {
                    if (try_consume_at_slot(item, fav_bag, fav_slot)) return true;
                }
                for (int s = 0; s < _bag_slots[fav_bag]; s++) {
                    if (s == fav_slot) continue;
                    if (try_consume_at_slot(item, fav_bag, s)) return true;
                }
            }
            for (int b = 0; b < max_bags; b++) {
                if (b == fav_bag) continue;
                for (int i = 0; i < _bag_slots[b]; i++) {
                    if (try_consume_at_slot(item, b, i)) return true;

                }
            }
            return false;
        }

        private bool try_consume_at_slot(Game_BaseItem item, int bag, int slot) {
            // An empty slot yields null on both sides, which never equals the item's values, so it
            // is rejected here.
            if ((item._item_id != item_at_slot(bag, slot)?._item_id) || item._class != item_at_slot(bag, slot)?._class)
                return false;
            if (item_number_at_slot(bag, slot) <= 0) return false;
            remove_at_slot(bag, slot, 1);
            return true;
        }

        /// <summary>
        /// Enumerates every slot with its item and count
        /// </summary>
        /// <returns></returns>
        public IEnumerator<Tuple<Game_BaseItem, int>> GetEnumerator() {
            // Walks the full grid, including nulls and cells beyond live capacity, unlike
            // all_inventory_with_count.
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < max_bag_size; i++) {
                    yield return new Tuple<Game_BaseItem, int>(_inventory[b, i], _stacks[b, i]);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < max_bag_size; i++) {
                    yield return new Tuple<Game_BaseItem, int>(_inventory[b, i], _stacks[b, i]);
                }
            }
        }

        /// <summary>
        /// Bag 0 keeps its bag item and capacity; the other bags lose theirs only when
        /// also_remove_bags is true, and every cell in all rows is cleared.
        /// </summary>
        internal void clear(bool also_remove_bags = true) {
            _sorting_mode = 0;
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < max_bag_size; i++) {
                    _inventory[b, i] = null;
                    _stacks[b, i] = 0;
                }
                // b > 0, mean only the bag 0 will not be removed from the inventoty
                if (b > 0 & also_remove_bags) {
                    _bags[b] = null;
                    _bag_slots[b] = 0;
                }
            }
        }

        /// <summary>
        /// Scans only bag 0's live slots for an _item_id equal to currency_id, removes those stacks
        /// and returns the last matching item with the running total; slots of 50 and 30 give a
        /// total of 80, and no match gives null.
        /// </summary>
        public Tuple<Game_BaseItem, int> remove_currency(int currency_id) {
            Tuple<Game_BaseItem, int> temp_bag_item_count = null;
            for (int i = 0; i < _bag_slots[0]; i++) {
                var item = _inventory[0, i];
                if (item != null && (int)item._item_id == currency_id) {
                    var existing_count = (temp_bag_item_count == null) ? 0 : temp_bag_item_count.Item2;
                    temp_bag_item_count = new Tuple<Game_BaseItem, int>(_inventory[0, i], _stacks[0, i] + existing_count);
                    remove_at_slot(0, i, _stacks[0, i]);
                }
            }

            return temp_bag_item_count;
        }



        /// <summary>
        /// Lifts the currency out of bag 0, clears and refills everything else through gain_item,
        /// then writes the currency into bag 0 from slot 19 backwards, one full stack per slot: 250
        /// with a stack size of 99 fills slots 19, 18 and 17 with 99, 99 and 52.
        /// </summary>
        public void sort_inventory_shop(int currency_id, bool resort) {
            var temp_bag_item_count = remove_currency(currency_id);
            if (temp_bag_item_count == null) {
                // With no currency present, the total is 0 and the loop below writes nothing.
                temp_bag_item_count = new Tuple<Game_BaseItem, int>(GameLogic.implementItem(currency_id), 0);
            }
            int val_count_cart = temp_bag_item_count.Item2;
            var item_counts = all_inventory_with_count().ToArray();
            clear(false);
            foreach (var item_count in item_counts) {
                gain_item(item_count.Item1, item_count.Item2);
            }
            int slot_index = max_bag_size - 1;
            while (val_count_cart > 0) {
                var amount_added = Math.Min(val_count_cart, temp_bag_item_count.Item1.@object.max_stack_size);
                // set_at_slot overwrites whatever the refill placed in these end slots.
                set_at_slot(0, slot_index, temp_bag_item_count.Item1, amount_added);
                slot_index--;
                val_count_cart -= amount_added;
            }
        }

        /// <summary>
        /// Re-sorts the grid in place, keeping the bags, and can then advance to the next sorting
        /// method.
        /// </summary>
        public void sort(bool change) {
            start_sorting();
            Tuple<Game_BaseItem, int>[] item_counts = null;
            if (owner_actor == null) {
                // Without an owner, the comparer for the current mode alone decides the order.
                item_counts = all_inventory_with_count().OrderBy(x => x.Item1, Game_BaseItem.sorting_methods[_sorting_mode]).ToArray();
            } else {
                ulong battle_weapon_id = 0;
                ItemType battle_weapon_class = ItemType.none;
                if (owner_actor.battle_weapon != null) {
                    battle_weapon_id = owner_actor.battle_weapon._item_id;
                    battle_weapon_class = owner_actor.battle_weapon._class;
                }
                // For an owner, entries matching the battle weapon by _class and _item_id come
                // first, favourites next, then the current mode's comparer.
                item_counts = all_inventory_with_count().OrderByDescending(x => (x.Item1._class == battle_weapon_class
                    && x.Item1._item_id == battle_weapon_id)).ThenByDescending(x => owner_actor.contains_favorite_items(x.Item1))
                    .ThenBy(x => x.Item1, Game_BaseItem.sorting_methods[_sorting_mode]).ToArray();
            }
            // The snapshot was taken with ToArray before this clear, because
            // all_inventory_with_count reads the grid lazily and would otherwise see an empty
            // grid.
            clear(false);
            foreach (var item_count in item_counts) {
                if (item_count.Item1 != null && item_count.Item2 != 0) {
                    item_count.Item1.is_equippable = owner_actor == null ? false : owner_actor.equippable(item_count.Item1);
                    // sort: true suppresses on_item_added_to_slot, and the sorting flag keeps
                    // gain_item from resetting the mode.
                    var diff = gain_item(item_count.Item1, item_count.Item2, sort: true);
                    // Items that no longer fit after re-adding are passed to
                    // throw_item_away_action with the part that did not fit.
                    if (diff > 0) {
                        if (throw_item_away_action != null) throw_item_away_action(item_count.Item1, diff);
                    }
                }
            }
            end_sorting();
            // The mode advances only after end_sorting has restored it, cycling back to 0: with
            // three methods, mode 2 becomes 0.
            if (change) _sorting_mode = (_sorting_mode + 1) % Game_BaseItem.sorting_methods.Length;
        }

        /// <summary>
        /// Live slots only, skipping null and nil entries, each as a new tuple of item and count.
        /// </summary>
        public IEnumerable<Tuple<Game_BaseItem, int>> all_inventory_with_count() {
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    var item = _inventory[b, i];
                    if (item != null) {
                        if (!item.is_nil) yield return new Tuple<Game_BaseItem, int>(item, _stacks[b, i]);
                    }
                }
            }
        }

        #region Recipe 

        /// <summary>
        /// Returns the live cells of the row, sized to capacity, and clears all 20 cells. The bag
        /// item and capacity stay as they are, so callers follow with remove_bag.
        /// </summary>
        public void empty_bag_content(int bag_index, out Game_BaseItem[] content_items, out int[] content_stack_sizes) {
            // emptying the inventory that wil be removes as kind of output with the properly items and amounts

            var capacity = bag_capacity(bag_index);
            content_items = new Game_BaseItem[capacity];
            content_stack_sizes = new int[capacity];
            for (int i = 0; i < max_bag_size; i++) {
                if (i < capacity) {
                    content_items[i] = _inventory[bag_index, i];
                    content_stack_sizes[i] = _stacks[bag_index, i];
                }
                _inventory[bag_index, i] = null;
                _stacks[bag_index, i] = 0;
            }
        }
        #endregion Recipe

        #region SortingMethodsClass 
        /// <summary>
        /// class used for sorting bags
        /// </summary>
        public class Bag_information {
            /// <summary>
            /// Inventory position supplied by the caller, used to tell apart candidates from
            /// several inventories.
            /// </summary>
            public int index_inventory { get; set; }
            public int index_bag { get; set; }
            /// <summary>
            /// True when the bag is among those returned by find_bag_limited_to_tag_in_inventory
            /// for the item.
            /// </summary>
            public bool special { get; set; }
            public int actor_id { get; set; }
            public List<int> empty_slots { get; set; }
            public List<int> items_in_slots { get; set; }
            /// <summary>
            /// Units tallied per item for this bag; it always contains the item being placed, so
            /// comparison can index it.
            /// </summary>
            public Dictionary<Game_BaseItem, int> number_for_different_item { get; set; }
            public int n_item_tot { get; set; }
            /// <summary>
            /// An actor_id of 0 or less, as set for inventories without an owner, gives null.
            /// </summary>
            public Game_Actor Actor { get { return actor_id > 0 ? GameLogic.actors[actor_id] : null; } }
            public bool incomplete_slots;
            /// <summary>
            /// Static context read by comparison; all three must be set before a sort uses it, and
            /// they are shared by every instance.
            /// </summary>
            internal static Game_BaseItem item_for_sorting = null;
            internal static List<int> favorite_actors_for_sorting = null;
            internal static List<int> hasinequip_actors_for_sorting = null;
            public Bag_information(
                int index_inventory,
                int index_bag,
                int actor_id,
                bool special,
                List<int> items_in_slots,
                List<int> empty_slots,
                int n_item_tot,
                Dictionary<Game_BaseItem, int> number_for_different_item,
                bool incomplete_slots) {
                this.index_inventory = index_inventory;
                this.index_bag = index_bag;
                this.actor_id = actor_id;
                this.special = special;
                this.empty_slots = empty_slots;
                this.items_in_slots = items_in_slots;
                this.n_item_tot = n_item_tot;
                this.number_for_different_item = number_for_different_item;
                this.incomplete_slots = incomplete_slots;
            }

            /// <summary>
            /// Orders candidates for placing item_for_sorting, where true.CompareTo(false) is 1.
            /// Equips first favour bags whose actor can equip it. Then come actors in the
            /// favourites list, bags with partly filled stacks, and special bags. Bags of actors in
            /// the hasinequip list sort later. Among the rest, more total units come first, then
            /// fewer units of the item itself.
            /// </summary>
            public static int comparison(Bag_information a, Bag_information b) { //instead of lambda
                                                                                 //bools 1 to priority to trues
                int c_res = 0;
                if (item_for_sorting.is_equip) {
                    bool a_previously_equip = a.Actor != null && (a.Actor.equippable(item_for_sorting));
                    bool b_previously_equip = b.Actor != null && (b.Actor.equippable(item_for_sorting));
                    c_res = b_previously_equip.CompareTo(a_previously_equip);
                    if (c_res != 0) return c_res;
                }
                c_res = favorite_actors_for_sorting.Contains(b.actor_id).CompareTo(favorite_actors_for_sorting.Contains(a.actor_id));
                if (c_res != 0) return c_res;
                c_res = b.incomplete_slots.CompareTo(a.incomplete_slots); //a true b false put b
                if (c_res != 0) return c_res;
                c_res = a.special.CompareTo(b.special); //a true b false put a
                if (c_res != 0) return -c_res;
                c_res = hasinequip_actors_for_sorting.Contains(a.actor_id).CompareTo(hasinequip_actors_for_sorting.Contains(b.actor_id));
                if (c_res != 0) return c_res;
                c_res = b.n_item_tot.CompareTo(a.n_item_tot);
                if (c_res != 0) return c_res;
                c_res = a.number_for_different_item[item_for_sorting].CompareTo(b.number_for_different_item[item_for_sorting]);
                return c_res;
            }
        }
        /// <summary>
        /// this method is used to sorting the item to gain with alla the invetory posible
        /// </summary>
        /// <param name="item"></param>
        /// <returns>the information of each bag that can take the item</returns>
        public List<Bag_information> obtain_actor_BagsInformationForItem(Game_BaseItem item, int tag_consider_similar, List<int> potential_actor_destination_ids, int inventory_index, bool there_is_special = false, bool is_order = true) {
            // For each bag, tallies slots holding the same item (same _item_id and _class) or a
            // similar one (same recipe, or tagged with tag_consider_similar and not a favourite or
            // battle weapon for the given actors). When is_order is true, the tallied stacks are
            // removed from their slots, so this call changes the inventory. Each bag that
            // qualifies yields one Bag_information, and bags with no live slots yield none.
            Dictionary<Game_BaseItem, int> number_for_different_item = new Dictionary<Game_BaseItem, int>();
            number_for_different_item.Add(item, 0);
            List<int> empty_slots = new List<int>();
            List<int> items_in_slots = new List<int>();
            var bags_index_for_item = find_bag_limited_to_tag_in_inventory(item).ToList();

            bool incomplete_slots = false;
            List<Bag_information> lb = new List<Bag_information>();
            int starting_stack = 0;
            // The gained item's stack size is also used to judge whether a similar entry's stack
            // is full.
            int max_stack_size = item.@object.max_stack_size;
            for (int bag_index = 0; bag_index < max_bags; bag_index++) {
                for (int i = 0; i < _bag_slots[bag_index]; i++) {
                    Game_BaseItem entry = _inventory[bag_index, i];
                    if (entry != null && entry._item_id == item._item_id && entry._class == item._class) {
                        //gained
                        if (_stacks[bag_index, i] == max_stack_size) {
                            starting_stack += max_stack_size;
                            // A full stack moves into the tally only when there_is_special is set
                            // or the item is a favourite or battle weapon for the target actors;
                            // otherwise it only adds to the total.
                            if (there_is_special || item.item_is_favorite_or_battleweapon(potential_actor_destination_ids)) {
                                number_for_different_item[item] += max_stack_size;
                                if (!items_in_slots.Contains(i)) items_in_slots.Add(i);
                                if (is_order) {
                                    remove_at_slot(bag_index, i, max_stack_size);
                                }
                            }

                        } else if (_stacks[bag_index, i] > 0) {
                            incomplete_slots = true;
                            starting_stack += _stacks[bag_index, i];
                            number_for_different_item[item] += _stacks[bag_index, i];
                            if (!items_in_slots.Contains(i)) items_in_slots.Add(i);
                            if (is_order) {
                                remove_at_slot(bag_index, i, _stacks[bag_index, i]);
                            }
                            // When only surveying, partly filled slots of the same item count as
                            // refill targets.
                            if (!is_order) empty_slots.Add(i);
                        }

                    } else if ((entry != null && ((item.same_recipe_as(entry) &&
                        !entry.item_is_favorite_or_battleweapon(potential_actor_destination_ids)) ||
                    (entry.has_tag(tag_consider_similar) &&
                        !entry.item_is_favorite_or_battleweapon(potential_actor_destination_ids))))) {
                        if (!number_for_different_item.ContainsKey(entry)) number_for_different_item.Add(entry, 0);
                        if (_stacks[bag_index, i] == max_stack_size) {
                            starting_stack += max_stack_size;
                            if (there_is_special || item.item_is_favorite_or_battleweapon(potential_actor_destination_ids)) {
                                number_for_different_item[entry] += max_stack_size;
                                if (!items_in_slots.Contains(i)) items_in_slots.Add(i);
                                if (is_order) {
                                    remove_at_slot(bag_index, i, max_stack_size);
                                }
                            }
                        } else if (_stacks[bag_index, i] > 0) {
                            starting_stack += _stacks[bag_index, i];
                            number_for_different_item[entry] += _stacks[bag_index, i];
                            if (!items_in_slots.Contains(i)) items_in_slots.Add(i);
                            if (is_order) {
                                remove_at_slot(bag_index, i, _stacks[bag_index, i]);
                            }
                        }
                    } else if (entry == null) empty_slots.Add(i);
                    // The per-bag decision runs on the bag's last live slot, after which every
                    // accumulator is reset for the next bag.
                    if (i + 1 == this._bag_slots[bag_index]) {
                        var required_bag_tag_ids = bags[bag_index] != null ? bags[bag_index].features.Where(x => x.code == FeatureCode.BAG_TAG).Select(x => x.data_id).ToArray() : new int[] { };
                        var it_contains_allowed_bag_tag = required_bag_tag_ids.Length != 0 ? item.has_any_tag(required_bag_tag_ids) : true;
                        // In order mode, a bag qualifies if the item's tally is above 0 or any
                        // similar entry was seen, even with a zero count; in either mode, empty
                        // slots in a bag whose tags accept the item also qualify.
                        var should_be_added = is_order ? ((number_for_different_item.Count == 1 && number_for_different_item.First().Value > 0) || number_for_different_item.Count > 1) : false;
                        if (should_be_added || (empty_slots.Count != 0 && it_contains_allowed_bag_tag)) {
                            // Inventories without an owner record actor 0, which makes the
                            // candidate's Actor null.
                            int index_actor = 0;
                            if (owner_actor != null) index_actor = owner_actor.actor_id;
                            Bag_information bag_infos = new Bag_information(
                            inventory_index,
                            bag_index,
                            index_actor,
                            bags_index_for_item.Contains(bag_index),
                            items_in_slots: items_in_slots,
                            empty_slots: empty_slots,
                            n_item_tot: starting_stack,
                            number_for_different_item: number_for_different_item,
                            incomplete_slots: incomplete_slots
                           );
                            lb.Add(bag_infos);
                        }
                        empty_slots = new List<int>();
                        incomplete_slots = false;
                        items_in_slots = new List<int>();
                        starting_stack = 0;
                        number_for_different_item = new Dictionary<Game_BaseItem, int>();
                        number_for_different_item.Add(item, 0);
                    }
                }
            }
            // lb is never null here, so the list itself is returned.
            return lb == null ? null : lb;
        }
        #endregion SortingMethodsClass

        /// <summary>
        /// Reports the owner, the bag array length and the number of non-null, non-nil bags.
        /// </summary>
        public override string ToString() {
            if (owner_actor != null) {
                return string.Format("Actor Inventory-> actor:{0} bags:{1} non_null_bags:{2}",
                    owner_actor, bags.Length, bags.Count(x => x != null && !x.is_nil));
            }
            return "Other Inventory";
        }

        /// <summary>
        /// Removes up to amount units of any items carrying the tag, mixing different items,
        /// starting from the last bag and slot; any shortfall is discarded.
        /// </summary>
        internal void remove_first_with_tag(int tag_id, int amount) {
            internal_lose_tag(tag_id, amount, -1);
        }

        private int internal_lose_tag(int tag, int amount, int fav_bag_index) {
            if (fav_bag_index >= 0) amount = internal_bag_lose_tag(tag, amount, fav_bag_index);
            for (int i = max_bags - 1; (amount > 0) && (i >= 0); i--) {
                if (i != fav_bag_index) amount = internal_bag_lose_tag(tag, amount, i);
            }
            return amount;
        }

        /// <summary>
        /// Slots are scanned from the end and emptied when their count reaches 0; no events or
        /// owner notifications are raised.
        /// </summary>
        private int internal_bag_lose_tag(int tag, int amount, int bag_index) {
            for (int i = _bag_slots[bag_index] - 1; (amount > 0) && (i >= 0); i--) {
                var item = _inventory[bag_index, i];
                if (item != null && item.has_tag(tag)) {
                    var num_lost = Math.Min(amount, _stacks[bag_index, i]);
                    _stacks[bag_index, i] -= num_lost;
                    if (_stacks[bag_index, i] == 0) {
                        _inventory[bag_index, i] = null;
                    }
                    amount -= num_lost;
                }
            }
            return amount;
        }

        /// <summary>
        /// Creates map loot from the bag item, moves the bag's live contents into it, then removes
        /// the now-empty bag; bag 0 can be dropped too.
        /// </summary>
        public void drop_bag(int bag_index, Game_Character origin_character) {
            if (bags[bag_index] == null) return;

            Game_Loot loot = bags[bag_index].create_map_loot(1, origin_character);
            empty_bag_content(bag_index, out loot.content_items, out loot.content_stack_sizes);
            remove_bag(bag_index);
            loot.content_size = loot.content_items.Length;
        }
        /// <summary>
        /// Moves the bag and its contents into the destination's first free bag index; a
        /// destination with no free index leaves both inventories unchanged.
        /// </summary>
        public void give_bag(int bag_index, Game_Inventory destination_inventory) {
            var bags_free = destination_inventory.bags_free();
            if (bags_free == null || bags_free.Count == 0) return;
            int set_bag_index = bags_free[0];
            var new_bag_item = bags[bag_index];
            empty_bag_content(bag_index, out var content_items, out var content_stack);
            remove_bag(bag_index);
            destination_inventory.set_bag(set_bag_index, new_bag_item, content_items, content_stack);
            on_bag_eq_to?.Invoke(new_bag_item, destination_inventory.owner_actor, bag_index);
        }

        /// <summary>
        /// Searches from the last bag and slot backwards, skipping empty counts, and returns the
        /// _item_id of the first item carrying the tag, or 0 if none.
        /// </summary>
        internal int first_item_with_tag(int tag) {
            for (int b = max_bags - 1; b >= 0; b--) {
                for (int s = bag_capacity(b) - 1; s >= 0; s--) {
                    if (_stacks[b, s] <= 0) continue;
                    var item = _inventory[b, s];
                    if (item.is_item && item.has_tag(tag))
                        return (int)item._item_id;
                }
            }
            return 0;
        }

        /// <summary>
        /// Replaces every non-null cell of the full grid and every bag with what
        /// GameLogic.FixReferences returns, so later == comparisons in stacking and losing match
        /// against those objects.
        /// </summary>
        public void fix_references() {
            for (int b = 0; b < _inventory.GetLength(0); b++) {
                for (int s = 0; s < _inventory.GetLength(1); s++) {
                    var item = _inventory[b, s];
                    if (item == null) continue;
                    _inventory[b, s] = GameLogic.FixReferences(item);
                }
            }
            for (int b = 0; b < _bags.Length; b++) {
                if (_bags[b] == null) continue;
                _bags[b] = GameLogic.FixReferences(_bags[b]);
            }
        }

        /// <summary>
        /// Returns the first match in bag-then-slot order whose broken is false; unlike
        /// first_item_in_inventory, it has no durability preference and checks broken for every
        /// class.
        /// </summary>
        internal Game_BaseItem get_first_item_not_broken(Game_BaseItem item) {
            for (int b = 0; b < max_bags; b++) {
                for (int i = 0; i < _bag_slots[b]; i++) {
                    if (_inventory[b, i] != null) {
                        ulong id = _inventory[b, i]._item_id;
                        ItemType type = _inventory[b, i]._class;
                        if (id == item._item_id && type == item._class && _inventory[b, i].broken == false)
                            return _inventory[b, i];

                    }
                }
            }
            return null;
        }

        public int same_recipe_ingredients_number(Game_BaseItem eq) {
            // Sums the counts of every grid cell whose item has the same recipe and ingredients as
            // eq, using the full-grid enumerator.
            return this.Where(x => x.Item2 > 0 && x.Item1 != null && x.Item1.same_recipe_and_ingredients(eq)).Sum(x => x.Item2);
        }


        /// <summary>
        /// this struct is used to understand which candidate has the most space for an item
        /// </summary>
        public struct DestinationCandidateInfo {
            /// <summary>
            /// available_space is the sum of empty-slot space and stack space, so 20 and 5 give 25;
            /// the other counts are kept for ranking candidates.
            /// </summary>
            public int index { get; private set; }
            public Game_Inventory inventory { get; private set; }
            public int available_space { get; private set; }
            public int space_in_stacks { get; private set; }
            public int full_stack_same_item { get; private set; }
            public int full_stack_similar_item { get; private set; }
            public int number_of_similar_items { get; private set; }
            public DestinationCandidateInfo(int index, Game_Inventory inventory,
                int space_in_empty_slots, int space_in_stacks, int full_stack_same_item, int full_stack_similar_item, int number_of_similar_items) {
                this.index = index;
                this.inventory = inventory;
                available_space = space_in_empty_slots + space_in_stacks;
                this.space_in_stacks = space_in_stacks;
                this.full_stack_same_item = full_stack_same_item;
                this.full_stack_similar_item = full_stack_similar_item;
                this.number_of_similar_items = number_of_similar_items;
            }
        }
    }
}
