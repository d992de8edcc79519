/*
 * An abstract two-level item menu: the first level lists categories, and confirming one lists that
 * category's items in two columns. Subclasses supply the categories, the full item list and the
 * `enable` and `include` checks. `make_item_list` builds a cached category-to-items dictionary
 * only when `all_category_items` is empty. After that it just points `data` at the category list
 * or at the chosen category's items. `process_ok` enters a category and `process_cancel` leaves
 * it, and `update_inventory` clears the cache to force a full rebuild.
 */
namespace PELRILOR.Windows
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Microsoft.Xna.Framework.Graphics;
	using PELRILOR.Base;
	using PELRILOR.Game;
	using PELRILOR.Input;
	using PELRILOR.Rpg;

    abstract public class Window_ItemCategoryList : Window_Selectable
    {

        /// <summary>
        /// Holds what is currently shown: either the category pseudo-items or the items of
        /// `current_category`. `index` points into this list.
        /// </summary>
        protected List<Game_BaseItem> data;
        internal override int item_height
        {
            get
            {
                return item_height_;
            }
        }
        private Game_Actor actor_;
        /// <summary>
        /// Set by `initialize_big_buttons`, which runs before `base.initialize` so `item_height`
        /// already has its value while the base window is set up.
        /// </summary>
        private int item_height_;

        protected List<Game_BaseItem> all_category_items = new List<Game_BaseItem>();

        protected abstract IEnumerable<CraftingCategory> myCategories
        {
            get;
        }
        protected abstract IEnumerable<Game_BaseItem> makeCompleteItemList();
        /// <summary>
        /// Keys are the same objects stored in `all_category_items`, so a `current_category` taken
        /// from `data` finds its item list.
        /// </summary>
        protected Dictionary<Game_BaseItem, List<Game_BaseItem>> data_by_category = new Dictionary<Game_BaseItem, List<Game_BaseItem>>();
        /// <summary>
        /// Null means the category level is shown; non-null means that category's items are shown.
        /// </summary>
        protected Game_BaseItem current_category;

        public Window_ItemCategoryList() : base() { }

        public Window_ItemCategoryList(int x, int y, int width, int height) : base()
        {
            this.initialize(x, y, width, height);
        }
        internal void initialize(int x, int y, int width, int height)
        {
            this.initialize_big_buttons();
            base.initialize(x, y, width, height);
            this.data = new RList<Game_BaseItem>();
        }
        protected virtual void initialize_big_buttons()
        {
            this.big_buttons = InputManager.touch_friendly_ui;
            if (this.big_buttons)
            {
                this.item_height_ = this.big_buttons_height;
                return;
            }
            this.item_height_ = this.line_height;
        }

        /// <summary>
        /// Clearing the cache makes `make_item_list` rebuild the categories and the dictionary and
        /// return to the category level. `select_last` is empty here, so the index stays 0.
        /// </summary>
        public void update_inventory()
        {
            this.all_category_items.Clear();
            this.make_item_list();
            this.select_last();
        }

        public void make_item_list()
        {
            var player = GameLogic.players[this.player_index];
            // The dictionary is rebuilt only on this path; later calls just switch `data`.
            if (this.all_category_items.Count == 0)
            {
                this.current_category = null;

                // each item of List<Game_BaseItem> represent a category
                this.all_category_items = myCategories.Select(x => Game_BaseItem.from_CraftingCategory_forMenuUse(x)).ToList();
                this.data_by_category.Clear();

                var complete_item_list = this.makeCompleteItemList();
                // INIZIO
                // obtain a Dictionary (data_by_category) in which:
                // key (K) = CATEGORY
                // value (V) = List of items belonging to that category                
                foreach (var category_item in this.all_category_items) // foreach K
                {
                    IEnumerable<Game_BaseItem> category_items;

                    // Weapon and armor categories keep items of the same kind with the same equip
                    // type id; any other category starts from every `is_item` entry.
                    if (category_item.is_weapon)
                    {
                        category_items = complete_item_list.Where(x => x.is_weapon);
                        category_items = category_items.Where(x => x.equip_object.etype_id == category_item.equip_object.etype_id);
                    }
                    else if (category_item.is_armor)
                    {
                        category_items = complete_item_list.Where(x => x.is_armor);
                        category_items = category_items.Where(x => x.equip_object.etype_id == category_item.equip_object.etype_id);
                    }
                    else
                    {
                        category_items = complete_item_list.Where(x => x.is_item);
                    }

                    // Filtro TAG
                    var filter_tags = category_item.crafted_properties.crafted_item.features.Where(x => x.code == FeatureCode.TAG).Select(x => x.data_id).ToArray();
                    // A category with TAG features keeps items having any of those tags. A
                    // category without tags keeps only items not already placed in a category
                    // handled earlier in this loop, so the order of `myCategories` decides which
                    // items it receives.
                    if (filter_tags.Count() > 0)
                    {
                        category_items = category_items.Where(x => x.@object.has_tag_any(filter_tags));
                    }
                    else
                    {
                        // Se i filtraggi hanno un uscita vuota, provo a reperire gli elementi sfusi
                        Game_BaseItem[] items_with_categories = data_by_category.SelectMany(x => x.Value).Distinct().ToArray();
                        category_items = category_items.Where(x => !items_with_categories.Contains(x));
                    }

                    // Sorted in descending order, so items with a higher `item_list_comparer`
                    // value come first.
                    this.data_by_category[category_item] = category_items.OrderByDescending(this.item_list_comparer).ToList();
                }
                // FINE
            }
            if (this.current_category == null)
            {
                this.data = this.all_category_items.ToList();
            }
            else
            {
                this.data = this.data_by_category[this.current_category];
            }
            // Every category switch or rebuild returns the cursor to the first entry.
            this.index = 0;
        }

        /// <summary>
        /// Returns a sort key. The base is the item's own priority. A non-negative favorite
        /// priority p for `actor` gives 1073741823 + p. Only the first battle actor other than
        /// `actor` is then checked: a non-negative p at position i gives (4 - i) * 268435455 + p,
        /// replacing the earlier value. For example, i = 0 and p = 2 gives 1073741822.
        /// </summary>
        private int item_list_comparer(Game_BaseItem arg)
        {
            // priorità normale
            int ret = arg.priority;

            if (actor != null)
            {
                int actor_priority = this.actor.get_favorite_item_priority(arg);
                if (actor_priority >= 0)
                {
                    ret = 1073741823 + actor_priority;
                }
            }
            for (int i = 0; i < this.party.battle_actors.Count; ++i)
            {
                var party_actor = GameLogic.actors[this.party.battle_actors[i]];
                if (party_actor != this.actor)
                {
                    int party_priority = party_actor.get_favorite_item_priority(arg);
                    if (party_priority < 0)
                    {
                        break;
                    }
                    ret = (4 - i) * 268435455 + party_priority;
                    break;
                }
            }

            return ret;
        }

        internal override void process_ok()
        {
            // At the category level, confirm enters the selected category; an empty list returns
            // without any change.
            if (this.current_category == null)
            {
                InputManager.update();
                if (this.data.Count == 0)
                {
                    return;
                }
                this.current_category = this.data[this.index];
                // `refresh` keeps the cache because `all_category_items` is non-empty, so it only
                // swaps `data` to this category's list.
                this.refresh();
                this.select_last();
                InputManager.sleep(this.player_index, 1);
                Sound.play_ok();
            }
            else
            {
                base.process_ok();
            }
        }

        internal override void process_cancel()
        {
            // The party's last item is cleared on every cancel, whether or not a category is open.
            this.party.last_item = null;
            if (current_category != null)
            {
                Sound.play_cancel();
                InputManager.update();
                this.current_category = null;
                this.refresh();
            }
            else
            {
                base.process_cancel();
            }
        }
        public override Game_Actor actor
        {
            get
            {
                return this.actor_;
            }
            set
            {
                if (this.actor_ == value)
                {
                    return;
                }
                // Ordering uses `actor`, but this refresh does not re-sort cached lists; a new
                // order appears only after `update_inventory` clears the cache.
                this.actor_ = value;
                this.refresh();
                this.oy = 0;
            }
        }
        internal override int col_max
        {
            get
            {
                return 2;
            }
        }
        internal override int item_max
        {
            get
            {
                // Reports 1 when `data` is null.
                return this.data == null ? 1 : this.data.Count();
            }
        }
        abstract internal bool enable(Game_BaseItem item);
        abstract internal bool include(Game_BaseItem item);
        public override Game_BaseItem item
        {
            get
            {
                // Null for a negative index or one past the end of `data`.
                return this.data == null || this.index < 0 ? null : this.data.ElementAtOrDefault(index);
            }
        }
        public override bool current_item_enabled
        {
            get
            {
                // An out-of-range index passes null to the subclass's `enable`.
                return this.enable(this.data.ElementAtOrDefault(this.index));
            }
        }
        internal override void draw_item(int index)
        {
            var item = this.data.ElementAtOrDefault(index);
            if (item == null)
            {
                return;
            }
            var item_rect = this.item_rect(index);
            if (InputManager.touch_friendly_ui)
            {
                item_rect.x += 4;
                item_rect.width -= 10;
            }
            else
            {
                item_rect.width -= 4;
            }
            // Vertically centers a single line inside taller rows; for example, height 48 with
            // line height 24 moves y down by 12.
            item_rect.y += (item_rect.height - this.line_height) / 2;
            item_rect.height = this.line_height;

            this.draw_item_name(item, item_rect.x, item_rect.y, this.enable(item), item_rect.width);
        }
        internal override void update_help()
        {
            this._help_window.set_actor(this.actor);
            this._help_window.set_item(this.item);
        }
        public override void refresh()
        {
            // `make_item_list` runs first because `create_contents` and `draw_all_items` depend on
            // the new `item_max`.
            this.make_item_list();
            this.create_contents();
            this.draw_all_items();
            update_scrollbar();
        }
        /// <summary>
        /// Intentionally empty, so the calls in `update_inventory` and `process_ok` keep the index
        /// set by `make_item_list`.
        /// </summary>
        public override void select_last()
        {
        }
        internal override Rect item_rect(int index)
        {
            // In touch mode each cell is 2 px narrower than the base rect.
            if (InputManager.touch_friendly_ui)
            {
                var drawingItemRect = base.item_rect(index);
                drawingItemRect.width -= 2;
                return drawingItemRect;
            }
            else
            {
                return base.item_rect(index);
            }
        }
    }
}
