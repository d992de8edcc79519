/*
 * Drives a crafting menu as a selectable list that moves through the phases category, recipe,
 * ingredient slots and a final command list. Each accepted row is pushed onto selection_stack and
 * each cancel pops it, so the stack holds the whole path the player took. refresh rebuilds data
 * through make_item_list and sort, then draws the path as header rows above the list. When a
 * recipe is chosen, its ingredients are split into queues that next_ingredient drains one slot at
 * a time, and prev_ingredient undoes them through matching stacks. craft takes the ingredients
 * from the party, places the product in a favorite inventory, bag or any inventory with room, and
 * starts a flying-icon animation that update advances each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

using static PELRILOR.Game.CraftingHelpers;
using Sound = PELRILOR.Rpg.Sound;

namespace PELRILOR.Windows
{
    /// <summary>
    /// One window per player. All state for the menu lives in phase and selection_stack, so any
    /// change to one needs the matching change to the other for cancel_pressed to unwind correctly.
    /// </summary>
    public class Window_Crafting_Mk2 : Window_Selectable
	{
        /// <summary>
        /// Commands shown in the list. refresh replaces it through make_item_list and sort, and it
        /// is often a deferred LINQ sequence, so each Count() or ElementAt call enumerates it
        /// again.
        /// </summary>
        public IEnumerable<CraftingItemCommand> data;
        /// <summary>
        /// Used only by enable in the Create phase, as the copy of data that has a failing place
        /// command removed before it becomes the new data.
        /// </summary>
        public List<CraftingItemCommand> datatemp;

        /// <summary>
        /// Icon indexes read from the database terms in the constructor; change_crafting_mode
        /// copies one of them into owned_icon_index according to crafting_mode.
        /// </summary>
        private int bag_icon_index, chest_icon_index, chestbag_icon_index;
        /// <summary>
        /// Icon drawn before the owned count on recipe rows. change_crafting_mode sets it again at
        /// the start of every refresh, so it always matches the current crafting_mode when drawn.
        /// </summary>
        private int owned_icon_index;
        /// <summary>
        /// Vertical scroll offset in pixels. top_row is derived from it, item_rect subtracts it
        /// from every list row, and draw_top_item adds it back so the header rows do not scroll.
        /// </summary>
        private int doy;
        /// <summary>
        /// Map event the menu was opened from; passed to the recipe tests and to
        /// category_to_baseitem_list.
        /// </summary>
        private int event_id;
        /// <summary>
        /// Text drawn in place of the label of a disabled Create row. enable sets it when it
        /// rejects a command, and cancel_pressed clears it.
        /// </summary>
        private string create_error_msg;
        /// <summary>
        /// Sprites still flying after a craft, kept so dispose can free any that have not finished.
        /// </summary>
        private List<Sprite> animated_sprites;
        /// <summary>
        /// Viewport for the flying icons. Its auto_dispose is off, so dispose frees it explicitly.
        /// </summary>
        private Viewport animation_viewport;
        /// <summary>
        /// Copy of the last index passed to select.
        /// </summary>
        public int data_selected;
        /// <summary>
        /// Running icon animations, created on the first craft and advanced in update.
        /// </summary>
        List<Sprite_Animation> animations;

        public bool skip_one_command;
        /// <summary>
        /// Current menu step. The code does arithmetic and comparisons on it, so it relies on the
        /// enum order Select_Category, Select_Recipe, Normal, Select_Primary_Ingredient,
        /// Select_Secondary_Ingredient, Create.
        /// </summary>
        public PELRILOR.Game.Crafting_Phase phase;
        /// <summary>
        /// Result of the last place-and-craft command. cancel_pressed keeps the chosen recipe when
        /// it is true.
        /// </summary>
        public bool place;
        /// <summary>
        /// Every command the player accepted, plus commands filled in automatically. The bottom
        /// entry is the category, the next is the recipe, then the ingredient picks; the top is the
        /// most recent.
        /// </summary>
        Stack<CraftingItemCommand> selection_stack;
        /// <summary>
        /// Which inventories count as owned and as destinations: 0 uses the party actors, 1 the
        /// additional inventories, and 2 both. The constructor starts it at 1 when a favorite event
        /// is set for this player.
        /// </summary>
        public int crafting_mode;

        /// <summary>
        /// Categories shown last, rebuilt by make_category_list. The position of each entry equals
        /// the list_id stored on its menu item, which GetCategory uses to find it again.
        /// </summary>
        CraftingCategory[] crafting_categories;
        /// <summary>
        /// Recipe book mode: every row is enabled, the owned counts of categories show zero, and
        /// the final step only offers track, or order and track.
        /// </summary>
        private bool is_recipe_book;

        /// <summary>
        /// Filled through out parameters by cancreate_request_target_player_string, in enable and
        /// in process_ok, and handed to the player choice window for orders.
        /// </summary>
        private List<string> request_options;
        private List<bool> order_enableds;
        private Dictionary<int, List<Game_Player>> request_targets;

        /// <summary>
        /// Crea un array con le ricette all'interno di ogni categoria
        /// </summary>
        Dictionary<Game_BaseItem, List<Menu_BaseItem>> recipe_dictionary_by_category;
        /// <summary>
        /// Choice window opened by an order command. dispose frees it.
        /// </summary>
        public Window_Command_PlayerChoice window_player_request;

        /// <summary>
        /// Backing field of current_recipe. all_ingredients reads it directly to test for no
        /// recipe.
        /// </summary>
        private Recipe _current_recipe;
        /// <summary>
        /// Assigning a recipe rebuilds the three pending-ingredient queues from it; assigning null
        /// empties them. Only tag-based Normal ingredients go into the Normal queue, because
        /// next_phase pushes item-based Normal ingredients straight onto selection_stack.
        /// </summary>
        private Recipe current_recipe
        {
            get => _current_recipe;
            set
            {
                _current_recipe = value;
                // The queues are cleared rather than replaced, so the same queue objects stay in
                // use after a cancel back to recipe selection.
                if (_current_recipe == null)
                {
                    normal_ingredient_queue.Clear();
                    primary_ingredient_queue.Clear();
                    secondary_ingredient_queue.Clear();
                }
                else
                {
                    // Queue order follows the order of the ingredients in the recipe, so the slots
                    // are asked in that order.
                    normal_ingredient_queue = new Queue<Recipe.RecipeIngredient>(_current_recipe.ingredients
                        .Where(x => x.slot_type == Recipe.RecipeSlotType.Normal && x.type == Recipe.IngredientType.ItemTag));
                    primary_ingredient_queue = new Queue<Recipe.RecipeIngredient>(_current_recipe.ingredients
                        .Where(x => x.slot_type == Recipe.RecipeSlotType.Primary));
                    secondary_ingredient_queue = new Queue<Recipe.RecipeIngredient>(_current_recipe.ingredients
                        .Where(x => x.slot_type == Recipe.RecipeSlotType.Secondary));
                }
            }
        }
        /// <summary>
        /// Recipe item chosen in process_ok. It is null while choosing category or recipe, and
        /// cancel_pressed clears it again on the way back to recipe selection.
        /// </summary>
        private BaseItem current_recipe_item;
        /// <summary>
        /// Ingredienti per fare il crafting
        /// </summary>
        Stack<Recipe.RecipeIngredient> normal_ingredient_stack;
        /// <summary>
        /// Primary and secondary ingredients already chosen, in the order they were filled.
        /// prev_ingredient pops secondary before primary before normal, the reverse of the order
        /// next_ingredient uses.
        /// </summary>
        Stack<Recipe.RecipeIngredient> primary_ingredient_stack;
        Stack<Recipe.RecipeIngredient> secondary_ingredient_stack;

        /// <summary>
        /// Recipe slot the player is currently filling. null means no slot is open, which
        /// next_ingredient turns into the Create phase.
        /// </summary>
        private Recipe.RecipeIngredient _current_ingredient;

        /// <summary>
        /// Non ancora selezionati
        /// </summary>
        Queue<Recipe.RecipeIngredient> normal_ingredient_queue;
        /// <summary>
        /// Pending primary and secondary slots. back_one_ingredient puts an ingredient back at the
        /// front of its queue on cancel.
        /// </summary>
        Queue<Recipe.RecipeIngredient> primary_ingredient_queue;
        Queue<Recipe.RecipeIngredient> secondary_ingredient_queue;
        /// <summary>
        /// Number of craft calls since the last touch press on the create button.
        /// update_touch_interaction zeroes it on press and reads it on release, so a hold that
        /// already crafted does not craft again on release.
        /// </summary>
        private int item_crafted;
        /// <summary>
        /// Set by craft on the first craft of a touch press on the create button; nothing in this
        /// class sets it back.
        /// </summary>
        public bool show_feedback_multicrafting;
        /// <summary>
        /// Set when an equip command is accepted. process_ok returns before refresh, and the actor
        /// choice and the call to craft with that actor happen outside this class.
        /// </summary>
        public bool flag_actor_needs_choice_open;

        /// <summary>
        /// Product captured at the start of craft. The ingredient stack can be unwound later in the
        /// same call, which would change generated_game_baseitem, so later steps use this value.
        /// </summary>
        private Game_BaseItem last_generated_item;


        /// <summary>
        /// Final-step command lists, built once in the constructor. make_item_list returns one of
        /// them in the Create phase, and refresh puts one in front of the candidates in the
        /// secondary-ingredient phase.
        /// </summary>
        IEnumerable<CraftingItemCommand> craft_track_command_list;
        IEnumerable<CraftingItemCommand> craft_track_and_place_command_list;
        IEnumerable<CraftingItemCommand> craft_track_and_equip_command_list;
        IEnumerable<CraftingItemCommand> track_command_list;

        /// <summary>
        /// Variants with an order command, used when more than one player is in the game.
        /// </summary>
        IEnumerable<CraftingItemCommand> craft_order_track_command_list;
        IEnumerable<CraftingItemCommand> craft_order_track_and_place_command_list;
        IEnumerable<CraftingItemCommand> craft_order_track_and_equip_command_list;
        IEnumerable<CraftingItemCommand> order_track_command_list;
        
        
        /// <summary>
        /// True only during a frame in which a touch is pressed or dragged on the create button.
        /// update_touch_interaction clears it at the start of every call.
        /// </summary>
        public bool clicked_on_craft;
        /// <summary>
        /// Remembers that the current touch began on the create button, so a drag over it keeps
        /// clicked_on_craft set.
        /// </summary>
        public bool click_started_on_craft;
        /// <summary>
        /// Screen-space rectangle of the enabled create row, recorded by draw_item. refresh resets
        /// it to null before drawing, so it stays null when no enabled create row is visible.
        /// </summary>
        Rect rect_button_create;
        /// <summary>
        /// Offset that centres a 24-pixel icon or text line in a row; for example item_height 32
        /// gives 32/2 - 12 = 4.
        /// </summary>
        protected int value_y_to_add => item_height/2 - 12;

        /// <summary>
        /// Row height fixed in the constructor: big_buttons_height on touch-friendly layouts,
        /// line_height otherwise.
        /// </summary>
        internal override int item_height
        {
            get
            {
                return _item_height;
            }
        }
        protected int _item_height;
        /// <summary>
        /// Height of the header rows above the list; item_rect and page_row_max use it to reserve
        /// that band.
        /// </summary>
        internal int small_item_height;

        /// <summary>
        /// Track editor opened by a track command. While it is visible, update_touch_interaction
        /// ignores touches.
        /// </summary>
        public Window_TrackEdit window_trackedit;

        /// <summary>
        /// Player index of the request behind each row of the tracked category, in the same order
        /// as the recipes in that category. make_recipe_list reads it by row position.
        /// </summary>
        List<int> tracked_items_requesting_players;

        /// <summary>
        /// Optional panel showing the highlighted item or the recipe being built.
        /// refresh_current_description does nothing while it is null.
        /// </summary>
        public Window_Craft_Description description_window;
        /// <summary>
        /// Called with the destination player's index when a tracked request has been fulfilled and
        /// the menu has been unwound.
        /// </summary>
        public Action<int> other_player_request_refresh;
        /// <summary>
        /// The order matters: every field that refresh reads (heights, phase, stacks, queues,
        /// command lists, icons, the viewport, tracked_items_requesting_players and top_elements)
        /// is set before initialize runs the first refresh.
        /// </summary>
        public Window_Crafting_Mk2(
            int player_index,
            int x, int y, 
            int width, int height,
            int event_id,
            bool is_recipe_book
        )
        {
            // Moves the scrollbar two pixels left of the default position.
            scrollbar_start_x = -2;
            // Touch-friendly layouts use taller rows, and the header rows get line_height + 4.
            big_buttons = InputManager.touch_friendly_ui;
            if(big_buttons == true){
                _item_height = big_buttons_height;
                small_item_height = line_height + 4;
            }else{
                _item_height = line_height;
                small_item_height = line_height;
            }
            // Starts from the additional inventories when a favorite event is set for this player,
            // and from the party otherwise.
            crafting_mode = Crafting.favorite_event[player_index] > 0 ? 1 : 0;
            // NOTSET lets sorting_methods and sort choose a default from the category the first
            // time recipes are listed.
            sorting_mode_recipes = sorting_type.NOTSET;
            // bag_icon_index is still zero here; change_crafting_mode sets the real icon during
            // the first refresh.
            owned_icon_index = bag_icon_index;

            this.event_id = event_id;
            this.is_recipe_book = is_recipe_book;

            this.player_index = player_index;

            // The menu opens on the category list with an empty selection_stack.
            this.phase = Game.Crafting_Phase.Select_Category;
            this.selection_stack = new Stack<CraftingItemCommand>();

            recipe_dictionary_by_category = new Dictionary<Game_BaseItem, List<Menu_BaseItem>>();

            this.normal_ingredient_stack = new Stack<Recipe.RecipeIngredient>();
            this.primary_ingredient_stack = new Stack<Recipe.RecipeIngredient>();
            this.secondary_ingredient_stack = new Stack<Recipe.RecipeIngredient>();

            this.normal_ingredient_queue = new Queue<Recipe.RecipeIngredient>();
            this.primary_ingredient_queue = new Queue<Recipe.RecipeIngredient>();
            this.secondary_ingredient_queue = new Queue<Recipe.RecipeIngredient>();

            // Each command wraps a placeholder item whose generated name is the label. All of them
            // carry phase Create, so enable and process_ok tell them apart only by the crafting,
            // tracking, placeable, equip and order flags. The array order is the display order.
            this.craft_track_command_list = new CraftingItemCommand[] {
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        crafting = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_track") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        tracking = true,
                    }
            };
            // Used for recipe items with an id above 1000, which make_item_list and refresh treat
            // as placeable.
            this.craft_track_and_place_command_list = new CraftingItemCommand[] {
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        crafting = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_and_place_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        placeable = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_track") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        tracking = true,
                    }
            };
            // Used for equipment and backpacks, adding a craft-and-equip command.
            this.craft_track_and_equip_command_list = new CraftingItemCommand[]
            {
                    new CraftingItemCommand
                        (new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        crafting = true,
                    },
                    new CraftingItemCommand
                        (new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_and_equip_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        equip = true,
                    },
                    new CraftingItemCommand
                        (new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_track") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        tracking = true,
                    }
            };
            // Recipe-book variant with tracking only.
            this.track_command_list = new CraftingItemCommand[]
            {
                    new CraftingItemCommand
                        (new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_track") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        tracking = true,
                    }
            };


            // Multiplayer variants add an order command right after the create command.
            this.craft_order_track_command_list = new CraftingItemCommand[] {
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        crafting = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_order") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        order = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_track") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        tracking = true,
                    }
            };
            this.craft_order_track_and_place_command_list = new CraftingItemCommand[] {
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        crafting = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_order") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        order = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_and_place_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        placeable = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_track") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        tracking = true,
                    }
            };
            this.craft_order_track_and_equip_command_list = new CraftingItemCommand[]
            {
                    new CraftingItemCommand
                        (new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        crafting = true,
                    },
                    new CraftingItemCommand
                        (new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_order") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        order = true,
                    },
                    new CraftingItemCommand
                        (new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_and_equip_create") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        equip = true,
                    },
                    new CraftingItemCommand
                        (new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_track") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        tracking = true,
                    }
            };
            // Recipe-book variant in multiplayer: order and track, no create.
            this.order_track_command_list = new CraftingItemCommand[]
            {
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_order") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        order = true,
                    },
                    new CraftingItemCommand(new Game_BaseItem(new CraftedProperties() { crafted_item = new Item() { generated_name = Vocab.get("crafting_track") } }), Crafting_Phase.Create, 0, 0, "")
                    {
                        tracking = true,
                    }
            };

            // Icons shown next to owned counts for party, chest, and chest plus bag modes, taken
            // from fixed database term entries.
            bag_icon_index = DataBase.system.terms.it_tags[42].icon_index;
            chest_icon_index = DataBase.system.terms.commands[109].icon_index;
            chestbag_icon_index = DataBase.system.terms.commands[110].icon_index;

            // auto_dispose is off so the viewport stays alive across refreshes; dispose frees it.
            animation_viewport = new Viewport("crafting_anim_viewp") { auto_dispose = false };
            tracked_items_requesting_players = new List<int>();
            top_elements = new List<object>();
            // initialize runs refresh and select(0), so the first list is built here.
            initialize(x, y, width, height);
            // set_multiplayer_opacity runs after the first refresh.
            set_multiplayer_opacity();
        }

        /// <summary>
        /// Reports whether sorting input_data with this mode yields any command. The filtering
        /// modes append a non-selectable trailing row, and that row counts toward the result.
        /// </summary>
        public bool command_valid(sorting_type sorting, IEnumerable<CraftingItemCommand> input_data)
        {
            if (sorting_methods(sorting, input_data).Count() > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the category tracker and gives data and datatemp empty lists before refresh
        /// rebuilds data from the current phase.
        /// </summary>
        internal void initialize(int x, int y, int width, int height)
        {
            base.initialize(x, y, width, height);
            _category = "none";
            data = new RList<CraftingItemCommand>();
            datatemp = new RList<CraftingItemCommand>();
            
            refresh();
            select(0);
        }

        public sorting_type sorting_mode_recipes;
        public sorting_type sorting_mode_categories;
        public sorting_type sorting_mode_primary_ing;

        /// <summary>
        /// Stores the chosen mode for the current phase only, then re-sorts by refreshing. The
        /// Normal, secondary-ingredient and Create phases buzz and keep their modes, so in those
        /// phases the mode can only be changed from the primary-ingredient phase, whose mode sort
        /// also applies to them.
        /// </summary>
        public void sort_pressed(sorting_type sortmode = sorting_type.MODEDEFAULT)
        {
            switch (phase)
            {
                case Game.Crafting_Phase.Select_Category:
                    sorting_mode_categories = sortmode;
                    break;
                case Game.Crafting_Phase.Select_Recipe:
                    sorting_mode_recipes = sortmode;
                    break;
                case Game.Crafting_Phase.Select_Primary_Ingredient:
                    sorting_mode_primary_ing = sortmode;
                    break;
                default:
                    Sound.play_buzzer();
                    return;
            }
            // refresh calls sort, which reads the mode stored just above.
            Sound.play_system_sound(SystemSound.InventorySort);
            refresh();
        }

        /// <summary>
        /// Builds the sort menu offered in the current phase. The integer in each entry is the id
        /// the caller uses for that mode. The recipe phase adds extra filters chosen by the
        /// category's sorting value.
        /// </summary>
        public List<Sorting_Mode> create_list_with_sorting_type()
        {
            List<Sorting_Mode> sorting_List = new List<Sorting_Mode>();

            switch (phase)
            {
                case Game.Crafting_Phase.Select_Category:
                    sorting_List.Add(new Sorting_Mode(0, Vocab.get_ex("Craft.SortingModeDefault")/*"predefinito"*/));
                    sorting_List.Add(new Sorting_Mode(1, Vocab.get_ex("Craft.SortingModeAbc")/*"abc"*/));
                    break;
                case Game.Crafting_Phase.Select_Recipe:
                    sorting_List.Add(new Sorting_Mode(0, Vocab.get_ex("Craft.SortingModeDefault")/*"predefinito"*/));
                    sorting_List.Add(new Sorting_Mode(3, Vocab.get_ex("Craft.SortingModeCraftable")/*"craftabile"*/));
                    sorting_List.Add(new Sorting_Mode(1, Vocab.get_ex("Craft.SortingModeAbc")/*"A-Z"*/));

                    
                    // In the recipe phase the category is the bottom of selection_stack, so
                    // GetCategory returns it here.
                    var category = GetCategory();
                    
                    // The values match the sorting value of the category, as tested again in
                    // sorting_methods and sort.
                    switch(category.sorting){
                        case 0: // NONE
                            
                            break;
                        case 1: // WEAPONS
                            sorting_List.Add(new Sorting_Mode(5, Vocab.get_ex("Craft.SortingModeStrength")/*"Forza"*/));
                            sorting_List.Add(new Sorting_Mode(6, Vocab.get_ex("Craft.SortingModeDexterity")/*"Destrezza"*/));
                            sorting_List.Add(new Sorting_Mode(7, Vocab.get_ex("Craft.SortingModeCharisma")/*"Carisma"*/));
                            sorting_List.Add(new Sorting_Mode(8, Vocab.get_ex("Craft.SortingModeWisdom")/*"Intel."*/));

                            break;
                        case 2: // Tools

                            sorting_List.Add(new Sorting_Mode(10, Vocab.get_ex("Craft.SortingModeGadget")/*"Gadget"*/));
                            sorting_List.Add(new Sorting_Mode(11, Vocab.get_ex("Craft.SortingModeBags")/*"Borse"*/));
                            sorting_List.Add(new Sorting_Mode(12, Vocab.get_ex("Craft.SortingModeRings")/*"Anelli"*/));
                            break;
                        case 3: // Potions

                            sorting_List.Add(new Sorting_Mode(13, Vocab.get_ex("Craft.SortingModeSnack")/*"Snack"*/));
                            sorting_List.Add(new Sorting_Mode(14, Vocab.get_ex("Craft.SortingModePartyDrugs")/*"Droghe"*/));

                            break;
                        case 4: // Food

                            sorting_List.Add(new Sorting_Mode(13, Vocab.get_ex("Craft.SortingModeSnack")/*"Snack"*/));
                            sorting_List.Add(new Sorting_Mode(17, Vocab.get_ex("Craft.SortingModeFeast")/*"Banchetto"*/));

                            break;
                        case 5: // Throwable


                            sorting_List.Add(new Sorting_Mode(18, Vocab.get_ex("Craft.SortingModeMissiles")/*"Missili"*/));
                            sorting_List.Add(new Sorting_Mode(19, Vocab.get_ex("Craft.SortingModeBombs")/*"Bombe"*/));
                            sorting_List.Add(new Sorting_Mode(20, Vocab.get_ex("Craft.SortingModeScrolls")/*"Pergamene"*/));

                            break;
                        case 6: // Misc

                            sorting_List.Add(new Sorting_Mode(21, Vocab.get_ex("Craft.SortingModeOfficeSupply")/*"Oggetti"*/));
                            sorting_List.Add(new Sorting_Mode(22, Vocab.get_ex("Craft.SortingModeExplosive")/*"Esplosivo"*/));

                            break;
                        case 7: // Resources

                            // The letter-range filters are left out when LocString.lang is 8.
                            if (LocString.lang != 8)
                            {
                                sorting_List.Add(new Sorting_Mode(23, Vocab.get_ex("Craft.SortingModeAE")/*"A-E"*/));
                                sorting_List.Add(new Sorting_Mode(24, Vocab.get_ex("Craft.SortingModeFL")/*"F-L"*/));
                                sorting_List.Add(new Sorting_Mode(25, Vocab.get_ex("Craft.SortingModeMO")/*"M-O"*/));
                                sorting_List.Add(new Sorting_Mode(26, Vocab.get_ex("Craft.SortingModePT")/*"P-T"*/));
                                sorting_List.Add(new Sorting_Mode(27, Vocab.get_ex("Craft.SortingModeUZ")/*"U-Z (+)"*/));
                            }
                            break;
                        case 8:  // Villagebuilder sets

                            sorting_List.Add(new Sorting_Mode(28, Vocab.get_ex("Craft.SortingModeTropicana")/*"Tropicana"*/));
                            sorting_List.Add(new Sorting_Mode(29, Vocab.get_ex("Craft.SortingModeLampirae")/*"Lampirae"*/));
                            sorting_List.Add(new Sorting_Mode(30, Vocab.get_ex("Craft.SortingModeGeorama")/*"Georama"*/));
                            break;
                        case 9:  // Buildables

                            if (LocString.lang != 8)
                            {
                                sorting_List.Add(new Sorting_Mode(23, Vocab.get_ex("Craft.SortingModeAE")/*"A-E"*/));
                                sorting_List.Add(new Sorting_Mode(24, Vocab.get_ex("Craft.SortingModeFL")/*"F-L"*/));
                                sorting_List.Add(new Sorting_Mode(25, Vocab.get_ex("Craft.SortingModeMO")/*"M-O"*/));
                                sorting_List.Add(new Sorting_Mode(26, Vocab.get_ex("Craft.SortingModePT")/*"P-T"*/));
                                sorting_List.Add(new Sorting_Mode(27, Vocab.get_ex("Craft.SortingModeUZ")/*"U-Z (+)"*/));
                            }

                            sorting_List.Add(new Sorting_Mode(31, Vocab.get_ex("Craft.SortingModeContainer")/*"Contenitori"*/));
                            sorting_List.Add(new Sorting_Mode(32, Vocab.get_ex("Craft.SortingModeInterior")/*"Interno"*/));
                            sorting_List.Add(new Sorting_Mode(33, Vocab.get_ex("Craft.SortingModeExterior")/*"Esterno"*/));
                            sorting_List.Add(new Sorting_Mode(34, Vocab.get_ex("Craft.SortingModeLight")/*"Luce"*/));
                            break;
                        case 10: // All

                            if (LocString.lang != 8)
                            {
                                sorting_List.Add(new Sorting_Mode(23, Vocab.get_ex("Craft.SortingModeAE")/*"A-E"*/));
                                sorting_List.Add(new Sorting_Mode(24, Vocab.get_ex("Craft.SortingModeFL")/*"F-L"*/));
                                sorting_List.Add(new Sorting_Mode(25, Vocab.get_ex("Craft.SortingModeMO")/*"M-O"*/));
                                sorting_List.Add(new Sorting_Mode(26, Vocab.get_ex("Craft.SortingModePT")/*"P-T"*/));
                                sorting_List.Add(new Sorting_Mode(27, Vocab.get_ex("Craft.SortingModeUZ")/*"U-Z (+)"*/));
                            }

                            sorting_List.Add(new Sorting_Mode(28, Vocab.get_ex("Craft.SortingModeTropicana")/*"Tropicana"*/));
                            sorting_List.Add(new Sorting_Mode(29, Vocab.get_ex("Craft.SortingModeLampirae")/*"Lampirae"*/));
                            sorting_List.Add(new Sorting_Mode(30, Vocab.get_ex("Craft.SortingModeGeorama")/*"Georama"*/));
                            break;
                        case 11:  // Buildables no Resources

                            sorting_List.Add(new Sorting_Mode(31, Vocab.get_ex("Craft.SortingModeContainer")/*"Contenitori"*/));
                            sorting_List.Add(new Sorting_Mode(34, Vocab.get_ex("Craft.SortingModeLight")/*"Luce"*/));
                            break;
                        default:
                            break;
                    }


                   
                    break;
                case Game.Crafting_Phase.Normal:
                case Game.Crafting_Phase.Select_Primary_Ingredient:
                case Game.Crafting_Phase.Select_Secondary_Ingredient:
                    sorting_List.Add(new Sorting_Mode(0, Vocab.get_ex("Craft.SortingModeDefault")/*"predefinito"*/));
                    sorting_List.Add(new Sorting_Mode(1, Vocab.get_ex("Craft.SortingModeAbc")/*"A-Z"*/));
                    break;
                default:
                    break;
            }

            return sorting_List;
        }

        /// <summary>
        /// Returns the commands in display order for one mode. Default, craftable and A-Z only
        /// reorder; every other mode filters and reorders and then appends a non-selectable row,
        /// whose name is looked up under the key some_element_hide, as the last entry.
        /// </summary>
        public IEnumerable<CraftingItemCommand> sorting_methods(sorting_type sorting_Type, IEnumerable<CraftingItemCommand> input_data)
        {
            // NOTSET is resolved from the category: categories with sorting 9 or 7 default to A-Z,
            // all others to the default order. This needs a non-empty selection_stack.
            if (sorting_Type == sorting_type.NOTSET)
            {
                // Has been initializated, so get default sorting from category
                var category = GetCategory();
                if (category.sorting == 9 || category.sorting == 7)
                {
                    sorting_Type = sorting_type.MODEABC;
                }
                else
                {
                    sorting_Type = sorting_type.MODEDEFAULT;
                }
            }

            // Length of the text of tag term 20, used as a name prefix. letter_index starts just
            // past that prefix and its separator.
            int prefix_length = DataBase.system.terms.it_tags[20].ToString().Count();
            int letter_index = prefix_length + 1;

            switch (sorting_Type)
            {
                // The default order first rewrites the priority of gadget recipes: 1 when the
                // party already owns the gadget, Int32.MinValue otherwise. The change is made on
                // the recipe objects themselves, so it stays after this call.
                case sorting_type.MODEDEFAULT:

                    foreach (var item in input_data)
                    {
                        if (item != null && !item.item.is_nil)
                        {
                            var v = item.item.@object;
                            if (v.has_tag(Tags.gadget_tag))
                            {
                                var recipe = v.get_recipe();
                                if (recipe != null)
                                {
                                    // Example: with other recipes at priority 0, an owned gadget
                                    // (priority 1) rises above them, and a gadget not owned drops
                                    // below everything.
                                    if (party.has_gadget_item(v.id))
                                    {
                                        recipe.apply_priority(1);
                                    }
                                    else
                                    {
                                        recipe.apply_priority(Int32.MinValue);
                                    }
                                }
                            }
                        }
                    }

                    // Highest recipe priority first, then lowest item id; items without a recipe
                    // count as priority 0.
                    return input_data.OrderByDescending(x => { var recipe = x.item.@object.get_recipe(); if (recipe != null) { return recipe.priority; } return 0; }).ThenBy(x => x.item.@object.id);

                // Craftable rows first, then recipe priority, then id.
                case sorting_type.MODECRAFTABLE:
                    return input_data.OrderByDescending(x => x.valid).ThenByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                // Alphabetical by localized name, with no trailing row.
                case sorting_type.MODEABC:
                    return input_data.OrderBy(x => x.item.@object.name.localization);
                // The stat modes keep only equipment with a positive value in that stat and list
                // the highest value first; for example strength 5, 3 and 0 give the order 5, 3 and
                // drop the 0.
                case sorting_type.STRENGHT:
                    input_data = input_data.Where(x => x.item.equip_object != null && x.item.equip_object.@params[(int)EquipItem.ParamType.str] > 0).OrderByDescending(x => ((x.item.@object) as EquipItem).@params[(int)EquipItem.ParamType.str]);
                    break;
                case sorting_type.DEXTERITY:
                    input_data = input_data.Where(x => x.item.equip_object != null && x.item.equip_object.@params[(int)EquipItem.ParamType.dex] > 0).OrderByDescending(x => ((x.item.@object) as EquipItem).@params[(int)EquipItem.ParamType.dex]);
                    break;
                case sorting_type.CHARISMA:
                    input_data = input_data.Where(x => x.item.equip_object != null && x.item.equip_object.@params[(int)EquipItem.ParamType.cha] > 0).OrderByDescending(x => ((x.item.@object) as EquipItem).@params[(int)EquipItem.ParamType.cha]);
                    break;
                case sorting_type.WISDOM:
                    input_data = input_data.Where(x => x.item.equip_object != null && x.item.equip_object.@params[(int)EquipItem.ParamType.itl] > 0).OrderByDescending(x => ((x.item.@object) as EquipItem).@params[(int)EquipItem.ParamType.itl]);
                    break;
                // The tag modes keep the items with one tag and order them by recipe priority,
                // then id.
                case sorting_type.GADGET:
                    input_data = input_data.Where(x => x.item.item_object != null && x.item.has_tag(Tags.gadget_tag)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.BAGS:
                    input_data = input_data.Where(x => x.item.is_bag).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.RINGS:
                    input_data = input_data.Where(x => x.item.is_armor && ((x.item.@object as Armor).etype_id == 4)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.SNACK:
                    input_data = input_data.Where(x => x.item.has_tag(94)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.DRUGS:
                    input_data = input_data.Where(x => x.item.has_tag(95)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.FEAST:
                    input_data = input_data.Where(x => x.item.has_tag(97)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.MISSILES:
                    input_data = input_data.Where(x => x.item.has_tag(Tags.throw_tag)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.BOMBS:
                    input_data = input_data.Where(x => x.item.has_tag(Tags.bomb_tag)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.SCROLLS:
                    input_data = input_data.Where(x => x.item.has_tag(Tags.scroll_tag)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.OFFICESUPPLY:
                    input_data = input_data.Where(x => x.item.has_tag(77)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.EXPLOSIVE:
                    input_data = input_data.Where(x => x.item.has_tag(16)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                // The letter-range modes go through each name, find its first letter after an
                // optional prefix, keep the items whose letter falls in the range, then sort
                // alphabetically.
                case sorting_type.AE:
                case sorting_type.FL:
                case sorting_type.MO:
                case sorting_type.PT:
                case sorting_type.UZ:

                    // Collects the matching items because this branch returns its own list instead
                    // of reaching the shared trailing-row code.
                    List<CraftingItemCommand> temp = new List<CraftingItemCommand>();
                    foreach (var item in input_data)
                    {
                        // In categories with sorting 7, a name exactly one character longer than
                        // the prefix plus ':' is kept in every range without testing its letter.
                        if ((GetCategory().sorting == 7) && item.item.@object.name.ToString().Length == (DataBase.system.terms.it_tags[20]?.ToString() + ":").Length + 1)
                        {
                            temp.Add(item);
                            continue;
                        }

                        // letter_index is reset for each name. Without the prefix the first character
                        // (index 0) is tested. With the prefix, spaces and colons after it are
                        // skipped. Example: prefix "Set" and name "Set: Oak" give index 5.
                        letter_index = 0;
                        if (item.item.@object.name.ToString().StartsWith(DataBase.system.terms.it_tags[20].ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            letter_index = prefix_length + 1;
                            if (item.item.@object.name.ToString() != (DataBase.system.terms.it_tags[20]?.ToString() + ":"))
                            {
                                while (item.item.@object.name.ToString().Substring(letter_index, 1).Equals(" ", StringComparison.CurrentCultureIgnoreCase) || item.item.@object.name.ToString().Substring(letter_index, 1).Equals(":", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    letter_index++;
                                }
                            }
                            else
                            {
                                letter_index = 0;
                            }
                        }

                        // Lower-cased letter used for the range tests.
                        var c = item.item.@object.name.ToString().ToLowerInvariant()[letter_index];
                        // When LocString.lang is 3 the five ranges are tested against separate
                        // code-point bounds written as character escapes; every path inside the
                        // switch ends with continue, so the Latin tests below are skipped.
                        if (LocString.lang == 3)
                        {
                            switch (sorting_Type)
                            {
                                case sorting_type.AE:
                                    if (c > '\u0435')
                                    {
                                        continue;
                                    }
                                    temp.Add(item);
                                    break;
                                case sorting_type.FL:
                                    if ((c < '\u0436' || c > '\u0439') && c != '\u0451')
                                    {
                                        continue;
                                    }
                                    temp.Add(item);
                                    break;
                                case sorting_type.MO:
                                    if (c < '\u043a' || c > '\u0440')
                                    {
                                        continue;
                                    }
                                    temp.Add(item);
                                    break;
                                case sorting_type.PT:
                                    if (c < '\u0441' || c > '\u0448')
                                    {
                                        continue;
                                    }
                                    temp.Add(item);
                                    break;
                                case sorting_type.UZ:
                                    if (c < '\u0449' || c == '\u0451')
                                    {
                                        continue;
                                    }
                                    temp.Add(item);
                                    break;
                            }
                            continue;
                        }
                        // Latin ranges compare the char value. A-E keeps anything up to 'e', so
                        // digits and punctuation fall there, and U-Z keeps anything from 'u' up,
                        // including characters beyond 'z'. Example: "oak" gives 'o', which only
                        // M-O keeps.
                        switch (sorting_Type)
                        {
                            case sorting_type.AE:
                                if (c <= 'e')
                                {
                                    temp.Add(item);
                                }
                                break;
                            case sorting_type.FL:
                                if (c >= 'f' && c <= 'l')
                                {
                                    temp.Add(item);
                                }
                                break;
                            case sorting_type.MO:
                                if (c >= 'm' && c <= 'o')
                                {
                                    temp.Add(item);
                                }
                                break;
                            case sorting_type.PT:
                                if (c >= 'p' && c <= 't')
                                {
                                    temp.Add(item);
                                }
                                break;
                            case sorting_type.UZ:
                                if (c >= 'u')
                                {
                                    temp.Add(item);
                                }
                                break;
                        }
                    }

                    // The trailing row has phase No_Phase and selectable false: enable rejects it,
                    // process_ok buzzes on it and draw_item draws it as a plain centred label.
                    temp = temp.OrderBy(x => x.item.@object.name.localization).ToList();
                    temp.Add(new CraftingItemCommand(new Game_BaseItem(new CraftedProperties { crafted_item = new Item { generated_name = Vocab.get("some_element_hide") } }), Crafting_Phase.No_Phase, 0, 0, "") { selectable = false });
                    return temp;

                case sorting_type.TROPICANA:
                    input_data = input_data.Where(x => x.item.has_tag(87)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.LAMPIRAE:
                    input_data = input_data.Where(x => x.item.has_tag(88)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.GEORAMA:
                    input_data = input_data.Where(x => x.item.has_tag(89)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.CONTAINER:
                    input_data = input_data.Where(x => x.item.has_tag(96)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.INTERIOR:
                    input_data = input_data.Where(x => x.item.has_tag(98)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.EXTERIOR:
                    input_data = input_data.Where(x => x.item.has_tag(99)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
                case sorting_type.LIGHTING:
                    input_data = input_data.Where(x => x.item.has_tag(116)).OrderByDescending(x => x.item.@object.get_recipe().priority).ThenBy(x => x.item.@object.id);
                    break;
            }

            // Copies the filtered sequence before appending the trailing row, so the added row is
            // not part of input_data.
            var res = new List<CraftingItemCommand>(input_data);
            res.Add(new CraftingItemCommand(new Game_BaseItem(new CraftedProperties { crafted_item = new Item { generated_name = Vocab.get("some_element_hide") } }), Crafting_Phase.No_Phase, 0, 0, "") { selectable = false });
            return res;
        }

        /// <summary>
        /// Orders data for the current phase using the stored sorting modes.
        /// </summary>
        public void sort()
        {
            switch (phase)
            {
                case Game.Crafting_Phase.Select_Category:
                    {
                        // Category order only changes for A-Z; any other mode keeps the order from
                        // make_category_list.
                        switch (sorting_mode_categories)
                        {
                            case sorting_type.MODEABC:
                                data = data.OrderBy(x => x.item.@object.name.localization);
                                if (data == null)
                                    throw new NullReferenceException($"this.data null after sorting SORTING MODE: {this.sorting_mode_categories} PHASE: {this.phase}");
                                break;

                        }
                    }
                    break;

                case Game.Crafting_Phase.Select_Recipe:
                    {
                        // Categories with sorting 10 default to A-Z the first time;
                        // sorting_mode_recipes keeps that value until cancel_pressed resets it on
                        // the way back to categories.
                        if (GetCategory().sorting == 10 && sorting_mode_recipes == sorting_type.NOTSET)
                        {
                            sorting_mode_recipes = sorting_type.MODEABC;
                        }

                        // The result of sorting_methods ends with the trailing row in filtering
                        // modes.
                        data = sorting_methods(sorting_mode_recipes, data);
                        if (data == null)
                            throw new NullReferenceException($"this.data null after sorting SORTING MODE: {this.sorting_mode_recipes} PHASE: {this.phase}");
                    }
                    break;


                case Game.Crafting_Phase.Normal:
                case Game.Crafting_Phase.Select_Primary_Ingredient:
                case Game.Crafting_Phase.Select_Secondary_Ingredient:
                    {
                        // The ingredient phases share one mode, which defaults to highest item
                        // priority first, then lowest id.
                        if (sorting_mode_primary_ing == sorting_type.NOTSET)
                        {
                            sorting_mode_primary_ing = sorting_type.MODEDEFAULT;
                        }

                        switch (sorting_mode_primary_ing)
                        {
                            case sorting_type.MODEDEFAULT:
                                data = data.OrderByDescending(x => x.item.@object.priority).ThenBy(x => x.item.@object.id);
                                break;
                            case sorting_type.MODEABC:
                                data = data.OrderBy(x => x.item.@object.name.localization);
                                break;
                        }

                        if (data == null)
                            throw new NullReferenceException($"this.data null after sorting SORTING MODE: {this.sorting_mode_primary_ing} PHASE: {this.phase}");
                    }
                    break;
            }
        }

        /// <summary>
        /// Picks the owned-count icon for the current mode. A value outside 0..2 leaves the
        /// previous icon.
        /// </summary>
        public void change_crafting_mode()
        {
            switch (crafting_mode)
            {
                case 0:
                    owned_icon_index = bag_icon_index;
                    break;
                case 1:
                    owned_icon_index = chest_icon_index;
                    break;
                case 2:
                    owned_icon_index = chestbag_icon_index;
                    break;
            }
        }

        /// <summary>
        /// Cycles 0 to 1 to 2 to 0, refreshes so counts and destinations follow the new mode, and
        /// returns the new value. Any other value throws.
        /// </summary>
        public int change_crafting_mode_pressed()
        {
            if (crafting_mode == 0)
            {
                crafting_mode = 1;
                refresh();
                return crafting_mode;
            }
            else if (crafting_mode == 1)
            {
                crafting_mode = 2;
                refresh();
                return crafting_mode;

            }
            else if (crafting_mode == 2)
            {
                crafting_mode = 0;
                refresh();
                return crafting_mode;
            }
            // Reached only when crafting_mode is not 0, 1 or 2.
            throw new Exception();
        }

        /// <summary>
        /// Rows are scrolled by pixels in doy, so top_row is the number of whole rows scrolled
        /// past.
        /// </summary>
        internal override int top_row
        {
            get
            {
                // Example: item_height 32, spacing 4 and doy 108 give top_row 3.
                return doy / (item_height + spacing_vertical);
            }
            set
            {
                // The setter clamps the row to 0..row_max-1 and, when the list is longer than a
                // page, to item_max - page_item_max so the last page stays full.
                if (value < 0) { value = 0; }

                if (value > row_max - 1) { value = row_max - 1; }
                if (item_max - page_item_max < 0)
                {
                    doy = value * (item_height + spacing_vertical);
                }
                else
                {
                    // Example: 20 items, 9 per page, value 15, row step 36: min(15, 11) * 36 gives
                    // doy 396.
                    doy = Math.Min(value, item_max - page_item_max) * (item_height + spacing_vertical);
                }
                // Setting top_row redraws the whole window.
                refresh();
            }
        }

        /// <summary>
        /// Changing the category redraws and then resets the scroll offset to zero; setting the
        /// same value does nothing.
        /// </summary>
        internal string category
        {
            set
            {
                if (_category == value) { return; }
                _category = value;
                refresh();
                doy = 0;
            }
        }
        string _category;
        public override int contents_height => height - standard_padding* 2;
        internal override int col_max
        {
            get
            {
                return 1;
            }
        }
        /// <summary>
        /// Enumerates data, so a deferred sequence is run again on every call. A null list counts
        /// as one row.
        /// </summary>
        internal override int item_max
        {
            get
            {
                if (data == null) { return 1; }
                return data.Count();
            }
        }

        /// <summary>
        /// Command under the cursor, or null when data is null, the index is negative or it lies
        /// past the end.
        /// </summary>
        public CraftingItemCommand item_command
        {
            get
            {
                if (data == null || index < 0)
                {
                    return null;
                }
                return data.ElementAtOrDefault(index);
            }
        }

        /// <summary>
        /// Runs the full enable test on the highlighted command, including its side effects on
        /// create_error_msg and data.
        /// </summary>
        public override bool current_item_enabled { 
            get {
                return enable(data.ElementAtOrDefault(index));
            } 
        }
        /// <summary>
        /// The bottom of selection_stack is the category command, since LastOrDefault on a Stack
        /// returns the first pushed. It counts as tracked when its item note contains "Tracked", as
        /// the tracked category's item does.
        /// </summary>
        bool IsTrackedRecipe()
        {
            var cmd = selection_stack.LastOrDefault();
            if(cmd != null){
                return cmd.item.@object.note.Contains("Tracked");
            }
            
            return false;
        }

        /// <summary>
        /// Same test as IsTrackedRecipe for the favorite category's item note.
        /// </summary>
        bool IsFavoriteRecipe()
        {
            var cmd = selection_stack.LastOrDefault();
            if(cmd != null){
                return cmd.item.@object.note.Contains("Favorite");
            }
            
            return false;
        }

        /// <summary>
        /// Decides whether a command can be accepted and, for the final commands, why not. In the
        /// Create phase it writes create_error_msg and can remove the place command from data, so
        /// calling it from drawing changes state.
        /// </summary>
        internal virtual bool enable(CraftingItemCommand item)
        {
            if (item == null)
            {
                return false;
            }
            // Recipe book and debug mode enable every non-null command, including the trailing
            // row.
            if (is_recipe_book)
            {
                return true;
            }
            if (Crafting.debug_mode)
            {
                return true;
            }

            // During ingredient phases the chosen recipe decides whether counts are doubled;
            // before a recipe is chosen the row's own item does.
            var tmp_item = current_recipe_item ?? item.item.@object;
            bool doubleIngred = double_ingredients(tmp_item);

            int item_needed = 0;
            if (_current_ingredient != null)
            {
                // Example: a slot needing 3 with doubled ingredients requires 6 owned.
                item_needed = _current_ingredient.count * (doubleIngred ? 2 : 1);
            }
            switch (item.phase)
            {
                case Game.Crafting_Phase.No_Phase: // removal element
                    return false;
                case Game.Crafting_Phase.Select_Category:
                    // A category is enabled when at least one of its recipes can be made, the
                    // count make_category_list stores in ingredients_owned.
                    return item.ingredients_owned > 0;
                case Game.Crafting_Phase.Select_Recipe:
                    // A recipe row is enabled when the party passes the recipe test for this
                    // player and event.
                    return party_has_item_for_recipe_test(item.item, player_index, event_id, doubleIngred) == error_recipe.None;
                case Game.Crafting_Phase.Normal:
                    // Ingredient rows need enough owned for the current slot, after
                    // make_ingredient_list_items_with_tag has taken off what the previous pick
                    // already claims.
                    return (item.ingredients_owned >= item_needed);
                case Game.Crafting_Phase.Select_Primary_Ingredient:
                    return (item.ingredients_owned >= item_needed);
                case Game.Crafting_Phase.Select_Secondary_Ingredient:
                    return (item.ingredients_owned >= item_needed);
                // Final commands: track is always allowed; order needs some player able to take
                // the request; the others need the recipe test to pass, room for the product and,
                // for equip, an actor able to use it.
                case Game.Crafting_Phase.Create:
                    Game_Player player_dest = this.player;
                    int actor_focus = player_index;

                    if (item.tracking == true)
                    {
                        return true;
                    }

                    // Fills request_options, request_targets and order_enableds as a side effect,
                    // which process_ok computes again before opening the choice window.
                    if(item.order == true){
                        
                        if(Window_Command_PlayerChoice.cancreate_request_target_player_string(
                            this.generated_game_baseitem, 
                            this.player,
                            out request_options, 
                            out request_targets,
                            out order_enableds
                        ) == false){
                            this.create_error_msg = Vocab.get("crafting_error_no_player_can_order");
                            return false;
                        }
                        
                        return true;
                    }

                    // When the recipe came from another player's request, room is checked in that
                    // player's party; an index with no player falls back to this one.
                    if(GameLogic.players.Length > 1){
                        var request_player_ind = get_requesting_player_index();
                       
                        // if the actor belongs to another player means we are targeting another player party.
                        if(request_player_ind != -1){
                            player_dest = GameLogic.players.ElementAtOrDefault(request_player_ind);
                        }

                        if(player_dest == null){
                            player_dest = player;
                        }
                    }

                    // The recipe test is run for this window's player even when the destination is
                    // another player.
                    var baseitem = this.generated_game_baseitem;
                    var recipe_test_error = party_has_item_for_recipe_test(baseitem,actor_focus,event_id, double_ingredients(current_recipe_item));
                    
                    // Any ingredient row pushed as invalid on the stack turns a passing test into
                    // missing ingredients.
                    if(recipe_test_error == error_recipe.None){
                        foreach (var choice_test in selection_stack)
                        {
                            if(choice_test.valid == false){
                                recipe_test_error = error_recipe.MissIngredients;
                                break;
                            }
                        }
                    }

                    if (recipe_test_error != error_recipe.None)
                    {
                        // A failing place command is dropped from the list instead of showing an
                        // error, by swapping data for a copy without it.
                        if (item.placeable)
                        {
                            // remove non creativi dalla lista
                            datatemp = new List<CraftingItemCommand>(data);
                            datatemp.Remove(item);
                            data = datatemp;
                            return false;
                        }
                        else
                        {
                            create_error_msg = select_error(recipe_test_error);
                            return false;
                        }
                    }

                    // can_fit becomes true when the product is a bag and some destination actor
                    // has a free bag slot, or when a placeable item with id above 2000 yields
                    // exactly one.
                    bool can_fit = false;
                    var free_bags = new List<(int actor, int bag_id)>();

                    // Total produced by one craft: the sum of the Yields slot counts, at least 1.
                    // Example: yields of 2 and 3 give 5; no Yields slot gives 1.
                    int recipe_tot_created1 = Math.Max(1,current_recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Yields).Sum(x => x.count));
                    if (generated_game_baseitem.is_bag)
                    {
                        foreach (var player_dest_actor_id in GameLogic.players[player_dest.player_index].party.battle_actors)
                        {
                            var free_bag = GameLogic.actors[player_dest_actor_id].inventory.bags_free();
                            if (free_bag.Count > 0)
                            {
                                for (int i = 0; i < free_bag.Count; i++)
                                {
                                    free_bags.Add(
                                        (player_dest_actor_id, free_bag[i])
                                    );
                                }
                            }

                        }
                        if (free_bags.Count > 0)
                        {
                            can_fit = true;
                        }

                    }
                    else if (item.placeable == true && current_recipe_item.id > 2000 &&  recipe_tot_created1 == 1)
                    {
                        // l'oggetto è sicuramente builable, c'è per forza il posto
                        can_fit = true;
                    }

                    // Otherwise one inventory must hold the whole batch; space is not summed
                    // across inventories here.
                    if (!can_fit)
                    {
                        Game_Inventory[] all_inventories;

                        var s = new List<Game_Inventory>();
                        // Modes 0 and 2 use the destination party's actor inventories, modes 1 and
                        // 2 its additional inventories.
                        if (crafting_mode == 0 || crafting_mode == 2)
                        {
                            s.AddRange(player_dest.party.battle_actors.Select(id => GameLogic.actors[id].inventory));

                        }
                        if (crafting_mode == 1 || crafting_mode == 2)
                        {
                            s.AddRange(player_dest.party.additional_inventories);
                        }

                        all_inventories = s.ToArray();
                        foreach (var inventory in all_inventories)
                        {

                            // Example: yield 5 with spaces 3 and 4 fails here, although the two
                            // together have 7.
                            if (inventory.available_space_for(generated_game_baseitem) >= recipe_tot_created1)
                            {
                                can_fit = true;
                                break;
                            }
                        }
                    }

                    // Equip succeeds without the inventory test when some actor of this window's
                    // party can take the product: for a bag, a free bag slot; otherwise, being
                    // able to equip it.
                    if (item.equip)
                    {

                        bool can_be_equipped = false;

                        foreach (var player_dest_actor_id in party.battle_actors)
                        {
                            var player_dest_actor = GameLogic.actors[player_dest_actor_id];
                            // Se sono borse posso ignorare l'essere equipaggiabile perchè ho i bags_free
                            if (generated_game_baseitem.is_bag)
                            {
                                // Bags skip the equippable test and only need an empty bag slot.
                                if (player_dest_actor.inventory.bags_free().Count <= 0)
                                {
                                    continue;
                                }
                            }
                            else if (!player_dest_actor.equippable(generated_game_baseitem))
                            {
                                continue;
                            }

                            can_be_equipped = true;
                            break;
                        }
                        if (can_be_equipped)
                        {
                            return true;
                        }
                        else
                        {
                            create_error_msg = Vocab.get("crafting_error_no_player_can_equip");
                            return false;
                        }
                    }
                    else if (!can_fit)
                    {
                        // Message drawn on the create row when nothing fits.
                        create_error_msg = Vocab.get("crafting_inventory_full");
                        return false;
                    }

                    return true;
            }
            return true;
        }

        /// <summary>
        /// Maps a recipe test result to the message drawn on the create row; every other error,
        /// including missing ingredients, shows the out-of-ingredients text.
        /// </summary>
        private string select_error(error_recipe error)
        {
            switch (error)
            {
                case Game.CraftingHelpers.error_recipe.MissWorkbench:
                    return Vocab.get("crafting_error_no_workbench");
                case Game.CraftingHelpers.error_recipe.MissRecipe:
                    return Vocab.get("crafting_error_no_recipe");
                default:
                    return Vocab.get("crafting_error_out_of_ingredients");
            }
        }

        /// <summary>
        /// One less than the number of commands in data; for example 5 commands give 4.
        /// </summary>
        public int num_element()
        {
            return this.data.Count() - 1;
        }

        public void accept_pressed()
        {
            process_ok();
        }

        /// <summary>
        /// Applies the highlighted command. Ingredient picks and recipe choices push onto
        /// selection_stack, final commands run their action, and everything except the equip
        /// command ends with a refresh and the cursor on the first row.
        /// </summary>
        internal override void process_ok()
        {
            if (item_command == null)
            {
                Sound.play_buzzer();
                return;
            }
            // Saves the cursor and scroll on the command itself so cancel_pressed can restore them
            // when it is popped.
            item_command.index = index;
            item_command.top_row = top_row;

            // Rejects the non-selectable trailing row added by the filtering sort modes.
            if(item_command.phase == Game.Crafting_Phase.No_Phase && item_command.selectable == false){
                Sound.play_buzzer();
                return;
            }

            // Choosing a recipe sets the recipe item and, through the current_recipe setter,
            // rebuilds the ingredient queues. It then falls through to the final else, which calls
            // next_phase.
            if (item_command.phase == Game.Crafting_Phase.Select_Recipe)
            {
                Sound.play(SystemSound.OK);
                current_recipe_item = item_command.item.@object;
                // Reports the recipe to the party with a count of zero.
                party.item_crafted(current_recipe_item, 0);
                current_recipe = current_recipe_item.get_recipe();
            }

            // An ingredient pick records both the chosen command and the slot it filled, so cancel
            // can restore both, then opens the next slot or the Create phase.
            if (item_command.phase == Game.Crafting_Phase.Normal)
            {
                Sound.play(SystemSound.OK);
                selection_stack.Push(item_command);
                normal_ingredient_stack.Push(_current_ingredient);
                next_ingredient();
            }
            else if (item_command.phase == Game.Crafting_Phase.Select_Primary_Ingredient)
            {
                Sound.play(SystemSound.OK);
                selection_stack.Push(item_command);
                primary_ingredient_stack.Push(_current_ingredient);
                next_ingredient();
            }
            else if (item_command.phase == Game.Crafting_Phase.Select_Secondary_Ingredient)
            {
                Sound.play(SystemSound.OK);
                selection_stack.Push(item_command);
                secondary_ingredient_stack.Push(_current_ingredient);
                next_ingredient();
            }
            else if (item_command.phase == Game.Crafting_Phase.Create)
            {
                // Non-selectable or disabled final commands buzz; the enable call also refreshes
                // create_error_msg.
                if (!item_command.selectable)
                {
                    Sound.play(SystemSound.Buzzer);
                    return;
                }
                if (!current_item_enabled)
                {
                    Sound.play(SystemSound.Buzzer);
                    return;
                }
                // The target list is computed again because enable may have run on another row
                // since.
                if (item_command.order)
                {
                    if(Window_Command_PlayerChoice.cancreate_request_target_player_string(
                        this.generated_game_baseitem, 
                        this.player,
                        out request_options, 
                        out request_targets,
                        out order_enableds
                    ) == true){
                        // The choice window is placed at the window centre, 15 pixels up, 300
                        // wide.
                        window_player_request = new Window_Command_PlayerChoice(
                            this.player_index,
                            false,
                            this.generated_game_baseitem,
                            1, 
                            request_options,
                            request_targets,
                            order_enableds,
                            this.x + (width/2),
                            this.y + (height/2) - 15,
                            300
                        );
                    }else{
                        Sound.play_buzzer();
                    }
                }
                else if (item_command.tracking)
                {
                    // Tracking needs a product to describe.
                    if (generated_game_baseitem == null)
                        throw new Exception($"player_index is {player_index}, category {item_command.category_description}");
                    window_trackedit = new Window_TrackEdit(player_index, generated_game_baseitem,300, viewport);
                }
                else if (item_command.placeable)
                {
                    // place stays true when crafting succeeded, which stops cancel_pressed from
                    // clearing the recipe; building mode starts with the product that craft
                    // captured.
                    var res = craft();
                    this.place = res;
                    if (res)
                        GameLogic.players[player_index].building_mode_start(last_generated_item);
                }
                else if (item_command.equip)
                {
                    // Returns before refresh so the list stays as it is while the actor choice is
                    // open elsewhere.
                    Sound.play(SystemSound.OK);
                    // Non viene gestito qua
                    // dobbiamo aprire la scelta dell player
                    this.flag_actor_needs_choice_open = true;
                    return;
                }
                else
                {
                    craft();
                }
            }
            else
            {
                Sound.play(SystemSound.OK);
                // Category and recipe rows advance the phase.
                next_phase();
            }

            // Rebuilds the list for the new phase and moves the cursor to the first row.
            refresh();
            select(0);
        }



        /// <summary>
        /// Makes one batch of the current recipe. It first tries the player's favorite inventory
        /// and slot, then the destination party's inventories and bags, and aborts with a buzzer
        /// without consuming anything when nothing fits. Returns false only in that case.
        /// </summary>
        public bool craft(Game_Actor actor_change_equip = null)
        {
            // Counts crafts within one touch hold on the create button; the first of them turns on
            // the multi-craft feedback.
            item_crafted++;
            last_generated_item = generated_game_baseitem;
            if (clicked_on_craft && item_crafted < 2)
            {
                show_feedback_multicrafting = true;

            }
            
            // Batch size from the Yields slots, at least 1, as in enable.
            var total_crafted = Math.Max(1,current_recipe.ingredients.Where( x => x.slot_type == Recipe.RecipeSlotType.Yields).Sum(x => x.count));
            
            Game_Player player_dest = this.player;

            // In multiplayer the product goes to the player who requested the recipe, if any, and
            // the tracked entry for that request is updated.
            if (GameLogic.players.Length > 1)
            {
                var request_player_ind = get_requesting_player_index();
                
                // if the actor belongs to another player means we are targeting another player party.
                if (request_player_ind != -1)
                {
                    player_dest = GameLogic.players.ElementAtOrDefault(request_player_ind);
                }

                if (player_dest == null)
                {
                    player_dest = this.player;
                }

                // The last argument tells whether the craft is for another player's request.
                this.player.delete_item_and_refresh_tracked(last_generated_item, request_player_ind, total_crafted, IsTrackedRecipe(), !(request_player_ind == -1));
            }
            else
            {
                // Single player: tracked entries are updated for player 0.
                this.player.delete_item_and_refresh_tracked(last_generated_item, 0, total_crafted, IsTrackedRecipe());
            }

             int total_crafted2  = total_crafted;

            // The favorite inventory is used only when its chosen bag and slot can hold the whole
            // batch and it reports free space for the item.
            var favorite_inventory = check_favorite_inventory(last_generated_item, total_crafted2, player_dest.player_index);
            if (favorite_inventory != null && favorite_inventory.available_space_for(last_generated_item) > 0)
            {
                // Ingredients are removed before the product is added.
                consume_crafting_ingredients();

                // A recipe may carry its own sound in an SE slot; otherwise the default crafting
                // sound plays.
                var SE_data_fav = current_recipe.ingredients.FirstOrDefault(x => x.slot_type == Recipe.RecipeSlotType.SE);
                if(SE_data_fav != null){
                    // The SE slot's count carries two values: count % 1000 and count / 1000.
                    // Example: 2080 gives 80 and 2.
                    Sound.SE_Hash(SE_data_fav.id, SE_data_fav.count % 1000, SE_data_fav.count / 1000).play();
                }else{
                    Sound.play(SystemSound.Crafting);
                }
                party.item_crafted(last_generated_item.@object, total_crafted2);
                if (actor_change_equip != null)
                {
                    // When the equipping actor does not own the favorite inventory, the second
                    // argument of equip_item is true.
                    bool ignore_destroyed = actor_change_equip != favorite_inventory.owner_actor;
                    actor_change_equip.equip_item(last_generated_item, ignore_destroyed);
                    
                    // Si è looto un item, devo ricalcolare i parami
                    if (GameLogic.players.Length > 1)
                    {
                        GameLogic.players[player_index].refresh();
                    }
                }
                else
                {
                    // Otherwise the batch goes into the player's favorite bag and slot.
                    favorite_inventory.gain_item_selective(last_generated_item, total_crafted2, Crafting.favorite_bag[player_dest.player_index], Crafting.favorite_slot[player_dest.player_index], false, -1, true);
                }

                // Owned counts on the stack are recomputed now that ingredients were spent.
                refresh_selection_stack();

                start_crafting_animation(last_generated_item, total_crafted, player_dest);

                check_achievements_forTracking(last_generated_item);
                GameLogic.statistics[player_index].IncreaseSteps(StatType.ItemsCreated, 1);


                // Once a tracked request has no remaining tracked entry for this item, class and
                // destination, the menu is unwound to the categories. If other tracked items
                // remain, accept_pressed enters the category left under the cursor.
                if (!item_command.placeable && player_dest != null)
                {
                    if (IsTrackedRecipe())
                    {
                        if (!player.tracked_Items.Any(x => x.player_that_order_index == player_dest.player_index && x.item._item_id == last_generated_item._item_id && x.item._class == last_generated_item._class))
                        {
                            // delete the selection stack ad exit the crafting menu.
                            while(selection_stack.Count > 0){
                                cancel_pressed();
                            }
                            
                            // Lets the destination player's screen update its request list.
                            other_player_request_refresh?.Invoke(player_dest.player_index);
                            if(player.tracked_Items.Count > 0){
                                this.accept_pressed();
                                // Input for this player is paused briefly after re-entering, on
                                // this path only.
                                InputManager.sleep(player_index, 3);
                            }
                        }
                    }
                }
                InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble20);
                return true;

            }

            // General destination path, used when the favorite inventory cannot take the batch.
            int total_crafted1  = total_crafted;
            Game_Inventory[] all_destination_inventories;

            {
                var s = new List<Game_Inventory>();
                if (crafting_mode == 0 || crafting_mode == 2)
                {
                    s.AddRange(player_dest.party.battle_actors.Select(id => GameLogic.actors[id].inventory));

                }
                if (crafting_mode == 1 || crafting_mode == 2)
                {
                    s.AddRange (player_dest.party.additional_inventories);
                }
                all_destination_inventories = s.ToArray();                
            }

            // Vado a preventivare le bags, items potrebbero stare lì
            var bags = new List<Game_Inventory.Bag_information>();
            // Bags in the chosen inventories that can take this item; insert_item_in_inventories
            // fills them.
            bags = player_dest.party.find_bags_allactors_for_item(last_generated_item, all_destination_inventories);

            var free_bags = new List<(int actor, int bag_id)>();
            // Full means there are no inventories or their combined space is under the batch.
            // Example: batch 5 with spaces 2 and 2 is full; with 3 and 2 it is not.
            bool bags_full = ( all_destination_inventories.Length < 1 || all_destination_inventories.Sum(x => x.available_space_for(last_generated_item)) < total_crafted1);
            // A bag product that does not fit can still go straight into an empty bag slot of a
            // destination actor.
            if (last_generated_item.is_bag && (bags_full) == true)
            {
                foreach (var player_dest_actor_id in GameLogic.players[player_dest.player_index].party.battle_actors)
                {
                    var free_bag = GameLogic.actors[player_dest_actor_id].inventory.bags_free();
                    if (free_bag.Count > 0)
                    {
                        for (int i = 0; i < free_bag.Count; i++)
                        {
                            free_bags.Add(
                                (player_dest_actor_id, free_bag[i])
                            );
                        }
                    }

                }
            }



            // A placeable item with id above 2000 and a batch of one may be crafted with no
            // inventory room.
            bool m_build_special_ok = (current_recipe_item.id > 2000 && item_command.placeable && total_crafted1 == 1);

            // Without an equip target, room, the placeable exception or a free bag slot, nothing
            // is consumed. A tracked request still gets the same unwinding as on success.
            if (actor_change_equip == null && (bags_full) == true && !m_build_special_ok && free_bags.Count <= 0)
            {
                Sound.play_buzzer();

                if (player_dest != null)
                {
                    if (IsTrackedRecipe())
                    {
                        if (!player.tracked_Items.Any(x => x.player_that_order_index == player_dest.player_index && x.item._item_id == last_generated_item._item_id && x.item._class == last_generated_item._class))
                        {
                            // delete the selection stack ad exit the crafting menu.
                            while(selection_stack.Count > 0){
                                cancel_pressed();
                            }
                            other_player_request_refresh?.Invoke(player_dest.player_index);
                            if(player.tracked_Items.Count > 0){
                                this.accept_pressed();
                            }
                        }
                    }
                }
                
                return false;
            }

            // The placeable product that has no room is kept on the crafting player as
            // temporary_item_to_craft.
            if(m_build_special_ok && bags_full){
                GameLogic.players[player_index].temporary_item_to_craft = last_generated_item;
            }

            // From here the craft goes ahead.
            consume_crafting_ingredients();
            
            var SE_datacheck = current_recipe.ingredients.FirstOrDefault(x => x.slot_type == Recipe.RecipeSlotType.SE);
            if(SE_datacheck != null){
                Sound.SE_Hash(SE_datacheck.id, SE_datacheck.count % 1000, SE_datacheck.count / 1000).play();
            }else{
                Sound.play(SystemSound.Crafting);
            }
            party.item_crafted(last_generated_item.@object, total_crafted1);
            if (actor_change_equip != null)
            {
                // The second argument of equip_item is true exactly when the inventories are full,
                // the placeable exception does not apply and no free bag slot was found.
                actor_change_equip.equip_item(last_generated_item, (bags_full) == true && !m_build_special_ok && !(free_bags.Count > 0));                
                // Si è looto un item, devo ricalcolare i parami
                if (GameLogic.players.Length > 1)
                {
                    GameLogic.players[player_index].refresh();
                }
            }
            else
            {
                // Distributes the batch into the bags found above and then into the inventories.
                total_crafted1 = player_dest.party.insert_item_in_inventories(bags,last_generated_item, total_crafted1, all_destination_inventories);
            }
            GameLogic.statistics[player_index].IncreaseSteps(StatType.ItemsCreated, 1);
            start_crafting_animation(last_generated_item, total_crafted, player_dest);
            
            refresh_selection_stack();

            check_achievements_forTracking(last_generated_item);

            // free_bags is only filled when the inventories are full, so this sets the new bag
            // into the first free bag slot only in that case, and shows a notice naming the actor.
            if (last_generated_item.is_bag && free_bags.Count > 0 && actor_change_equip == null)
            {
                var first_free_bag = free_bags.FirstOrDefault();
                GameLogic.actors[first_free_bag.actor].inventory.set_bag(first_free_bag.bag_id, last_generated_item);

                this.show_feedback(string.Format((string)DataBase.system.terms.commands["command_inv_equip_format2"].name, GameLogic.actors[first_free_bag.actor].actor.ToStringEx(ListDisplayMode.IconColoredName), last_generated_item.GetIconTextEx()), 2f, default(Point), 164);
            }
            
            if (player_dest != null)
            {
                if (IsTrackedRecipe())
                {
                    if (!player.tracked_Items.Any(x => x.player_that_order_index == player_dest.player_index && x.item._item_id == last_generated_item._item_id && x.item._class == last_generated_item._class))
                    {
                        // delete the selection stack ad exit the crafting menu.
                        while(selection_stack.Count > 0){
                            cancel_pressed();
                        }
                        other_player_request_refresh?.Invoke(player_dest.player_index);
                        if(player.tracked_Items.Count > 0){
                            this.accept_pressed();
                        }
                    }
                }
            }

            // Marks the receiving player with balloon 1 when the product went to someone else.
            if(player_dest.player_index != player.player_index){
                player_dest.balloon_id = 1;
            }
            
            InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble20);
            return true;
        }

        /// <summary>
        /// Scans from the most recent command down and uses the first recipe command. Its
        /// player_index_from is converted to a player index through player_to_input_index, giving
        /// -1 when no recipe is on the stack or no entry matches.
        /// </summary>
        private int get_requesting_player_index()
        {
            int request_player_ind = -1;
            foreach (var version in selection_stack)
            {
                if (version.phase == Crafting_Phase.Select_Recipe)
                {
                    request_player_ind = InputManager.player_to_input_index.FindIndex(version.player_index_from);
                    break;
                }
            }

            return request_player_ind;
        }

        /// <summary>
        /// Throwables and potions advance separate counters, with throwables checked first. Station
        /// items mark a step of the buildings achievement.
        /// </summary>
        private void check_achievements_forTracking(Game_BaseItem generated_game_baseitem)
        {
            if (GameLogic.achievements == null)
            {
                MyDebug.LogMessage(6, "achievements is null in check_achievements_forTracking in Window_Crafting_Mk2");
                return;
            }
            if (generated_game_baseitem.is_item)
            {
                var item = generated_game_baseitem.@object;
                if (item.has_tag_any(DataCache.throwables_category.item_tag_list))
                {
                    GameLogic.achievements.IncreaseSteps((int)AchievementID.ThrowablesCreated, 1);
                }
                else if (item.has_tag_any(DataCache.potions_category.item_tag_list))
                {
                    GameLogic.achievements.IncreaseSteps((int)AchievementID.PotionsCreated, 1);
                }
            }

            if (generated_game_baseitem.is_item)
            {
                var item = generated_game_baseitem.@object;
                if (item.has_tag_any(DataCache.station_category.item_tag_list))
                {
                    // The step code is the item id minus 2000; for example item 2015 marks step
                    // 15.
                    GameLogic.achievements.SetStepCodeCompleted((int)AchievementID.BuildingsBuilt, (int)generated_game_baseitem._item_id - 2000);
                }

            }

        }

        public override void update_scrollbar()
        {
            base.update_scrollbar();

        }

        /// <summary>
        /// Removes every ingredient on the stack from the party, including rows filled in
        /// automatically. Each row removes its ingredients_requested count, so doubled counts apply
        /// here too.
        /// </summary>
        private void consume_crafting_ingredients()
        {
            foreach (var item in selection_stack.Where(x => x.phase == Game.Crafting_Phase.Normal || x.phase == Game.Crafting_Phase.Select_Primary_Ingredient || x.phase == Game.Crafting_Phase.Select_Secondary_Ingredient))
            {
                if (item.phase == Game.Crafting_Phase.Normal && item.item._class == ItemType.item)
                {
                    if (item.item.crafted_properties != null)
                    {
                        party.lose_item(item.item, item.ingredients_requested, 0);
                    }
                    else
                    {
                        // A plain Normal item without crafted properties is rebuilt from its id
                        // before removal.
                        var baseItem = GameLogic.implementItem((int)item.item._item_id);
                        party.lose_item(baseItem, item.ingredients_requested, 0);
                    }
                }
                else
                {
                    party.lose_item(item.item, item.ingredients_requested, 0);
                }
            }
        }

        /// <summary>
        /// Returns the favorite inventory of the destination player, an actor's when set and
        /// otherwise an event's, only when its chosen bag and slot can take total_created; null
        /// otherwise. -1 means this window's player.
        /// </summary>
        private Game_Inventory check_favorite_inventory(Game_BaseItem generated_item, int total_created, int dest_player_index = -1)
        {
            if(dest_player_index == -1){
                dest_player_index = player_index;
            }
            
            Game_Inventory inventory = null;
            if (Crafting.favorite_actor[dest_player_index] > 0)
            {
                inventory = GameLogic.actors[Crafting.favorite_actor[dest_player_index]].inventory;
            }
            else if (Crafting.favorite_event[dest_player_index] > 0)
            {
                inventory = GameLogic.map.events[Crafting.favorite_event[dest_player_index]].inventory;
            }

            if (inventory != null)
            {
                int available_space = inventory.available_space_in_selected_slots_for(generated_item, Crafting.favorite_bag[dest_player_index], Crafting.favorite_slot[dest_player_index]);
                if (available_space >= total_created)
                {
                    return inventory;
                }
            }

            return null;
        }

        /// <summary>
        /// Flies a 24x24 icon of the product from the window's top-left corner towards the upper
        /// right of the window in 15 frames. When the product goes to another player it flies 48
        /// frames to 48 pixels above that player's screen position.
        /// </summary>
        private void start_crafting_animation(Game_BaseItem generated_game_baseitem, int initial_total, Game_Player player_dest)
        {
            Sprite sprite = Sprite.Create();
            // A new bitmap per craft; the sprite owns it until update or dispose frees the sprite.
            var bitmap = new AdvancedBitmap(24, 24);
            animation_viewport.z = 205;
            sprite.viewport = animation_viewport;

            bitmap.draw_item_icon(generated_game_baseitem, 0, 0, true, true);

            sprite.viewport = animation_viewport;
            sprite.z = 100;
            // Origin at the icon centre, so x and y give the centre.
            sprite.x = this.x + 12 + 12;
            sprite.y = this.y + 12 + 12;
            sprite.ox = 12;
            sprite.oy = 12;
            sprite.bitmap = bitmap;
            sprite.visible = true;
            animations = animations ?? new List<Sprite_Animation>();

            var duration = 15;
            var destination_position = new Vector2(this.x + this.current_rectangle.Width - 12*3, this.y + this.line_height*1 + 12*2);

            if (GameLogic.players.Length > 1 && player_dest.player_index != player_index)
            {
                duration = 48;
                destination_position = GameLogic.players[player_dest.player_index].screen_pos;
                destination_position.Y -= 48;

            }

            // update advances and removes this animation.
            animations.Add(new Sprite_Animation(sprite, destination_position, duration));

            animated_sprites = animated_sprites ?? new List<Sprite>();
            animated_sprites.Add(sprite);
        }

        /// <summary>
        /// Moves one sprite in a straight line from where it was created to a destination over a
        /// number of frames.
        /// </summary>
        private class Sprite_Animation
        {
            public Sprite sprite;
            private Vector2 original_position;
            private Vector2 destination;
            private int duration;
            private int t;

            /// <summary>
            /// The start point is the sprite position at creation.
            /// </summary>
            public Sprite_Animation(Sprite sprite, Vector2 destination, int duration)
            {
                this.sprite = sprite;
                original_position = new Vector2(sprite.x, sprite.y);
                this.destination = destination;
                this.duration = duration;
            }

            public bool Terminated { get; internal set; }

            /// <summary>
            /// Each call moves the sprite one step. Terminated is only set on the call after it
            /// reaches the destination, so an animation of 15 frames takes 16 updates.
            /// </summary>
            public void Update()
            {
                if (t < duration)
                {
                    t++;
                    // Example: start 0, destination 30, duration 15; at t = 5 the sprite is at 10.
                    var d = Vector2.Lerp(original_position, destination, (float)t / duration);
                    sprite.x = (int)d.X;
                    sprite.y = (int)d.Y;
                }
                else
                {
                    Terminated = true;
                }
            }
        }

        /// <summary>
        /// Iterates over a copy so finished animations can be removed during the loop; each
        /// finished sprite is disposed and dropped from both lists.
        /// </summary>
        public override void update()
        {
            if (animations != null && animations.Count > 0)
            {
                foreach (var animation in animations.ToArray())
                {
                    animation.Update();
                    if (animation.Terminated)
                    {
                        animated_sprites.Remove(animation.sprite);
                        animation.sprite.dispose();
                        animations.Remove(animation);
                    }
                }
            }
            base.update();
        }

        /// <summary>
        /// The cursor moves only while this window is selected.
        /// </summary>
        internal override bool cursor_movable
        {
            get
            {
                return base.cursor_movable && this.selected;
            }
        }

        /// <summary>
        /// Frees sprites still flying, the child windows and the animation viewport, and resets
        /// crafting_mode to 0.
        /// </summary>
        public override void dispose()
        {
            base.dispose();
            if (animated_sprites != null)
            {
                foreach (var sprite in animated_sprites)
                {
                    sprite.dispose();
                }
                animated_sprites.Clear();
            }
            if (window_player_request != null)
            {
                window_player_request.dispose();
                window_player_request = null;
            }
            if (window_trackedit != null)
            {
                window_trackedit.dispose();
                window_trackedit = null;
            }
            animation_viewport.dispose();
            crafting_mode = 0;
        }

        /// <summary>
        /// Ingredient item ids that shape the product, most recent first; generated_game_baseitem
        /// reverses them. Empty when no recipe is chosen.
        /// </summary>
        public int[] all_ingredients
        {
            get
            {
                if (_current_recipe == null)
                {
                    return new int[0];
                }
                // For a tracked recipe the second command from the bottom of the stack is the
                // recipe row, and its stored ingredient ids are used when it has crafted
                // properties.
                if(IsTrackedRecipe()){
                    var crafted_props_ingreds = selection_stack.ElementAtOrDefault(selection_stack.Count - 2).item.crafted_properties;
                    if(crafted_props_ingreds != null){
                        return crafted_props_ingreds.variable_ingredients;
                    }
                }
                // Otherwise the primary and secondary picks on the stack are used, skipping
                // placeholder rows whose item id is 0.
                return selection_stack.Where(x => (x.phase == Crafting_Phase.Select_Primary_Ingredient || x.phase == Crafting_Phase.Select_Secondary_Ingredient) && x.item._item_id != 0).Select(x => (int)x.item._item_id).ToArray();

            }
        }

        // Esegue una retrieve degli ingredienti necessari per fabbricare un oggetto
        void next_ingredient()
        {
            // Opens the next recipe slot: tag-based Normal slots first, then primary, then
            // secondary. With no slot left the phase becomes Create. Needs a recipe.
            if (current_recipe == null)
            {
                throw new InvalidOperationException("current_recipe is null");
            }

            _current_ingredient = null;

            // Dequeuing removes the slot from pending; process_ok pushes it on the matching stack
            // once the player picks an item.
            if (normal_ingredient_queue.Count != 0)
            {
                _current_ingredient = normal_ingredient_queue.Dequeue();
            }
            else if (primary_ingredient_queue.Count != 0)
            {
                _current_ingredient = primary_ingredient_queue.Dequeue();
            }
            else if (secondary_ingredient_queue.Count != 0)
            {
                _current_ingredient = secondary_ingredient_queue.Dequeue();
            }

            // no other primary, passo alla chioce dell'ingrediente secondario
            if (_current_ingredient == null)
            {
                phase = Game.Crafting_Phase.Create;
                return;
            }

            // The phase follows the slot type so make_item_list lists candidates for it.
            switch (_current_ingredient.slot_type)
            {
                case Recipe.RecipeSlotType.Normal:
                    phase = Game.Crafting_Phase.Normal;
                    break;
                case Recipe.RecipeSlotType.Primary:
                    phase = Game.Crafting_Phase.Select_Primary_Ingredient;
                    break;
                case Recipe.RecipeSlotType.Secondary:
                    phase = Game.Crafting_Phase.Select_Secondary_Ingredient;
                    break;
            }
        }


        /// <summary>
        /// Reopens the most recently filled slot by popping the stacks in reverse order: secondary,
        /// then primary, then normal. With all stacks empty, the menu returns to recipe selection.
        /// </summary>
        void prev_ingredient()
        {
            if (secondary_ingredient_stack.Count != 0)
            {
                _current_ingredient = secondary_ingredient_stack.Pop();
            }
            else if (primary_ingredient_stack.Count != 0)
            {
                _current_ingredient = primary_ingredient_stack.Pop();
            }
            else if (normal_ingredient_stack.Count != 0)
            {
                _current_ingredient = normal_ingredient_stack.Pop();
            }
            else
            {
                _current_ingredient = null;
            }

            if (_current_ingredient == null)
            {
                phase = Game.Crafting_Phase.Select_Recipe;
                return;
            }

            switch (_current_ingredient.slot_type)
            {
                case Recipe.RecipeSlotType.Normal:
                    phase = Game.Crafting_Phase.Normal;
                    break;
                case Recipe.RecipeSlotType.Primary:
                    phase = Game.Crafting_Phase.Select_Primary_Ingredient;
                    break;
                case Recipe.RecipeSlotType.Secondary:
                    phase = Game.Crafting_Phase.Select_Secondary_Ingredient;
                    break;
            }
        }


        /// <summary>
        /// Undoes the most recent selection. Rows filled in automatically are undone together with
        /// it, the recipe is cleared when returning to recipe selection, and the cursor and scroll
        /// saved on the popped command are restored after a refresh.
        /// </summary>
        public void cancel_pressed()
        {
            // Requires a non-empty selection_stack; craft only calls it in a loop while entries
            // remain.
            var old_selection = selection_stack.Pop();
            int old_top_row = old_selection.top_row;

            create_error_msg = null;

            // back_one_ingredient may pop further entries and returns the command whose saved
            // position is restored.
            old_selection = back_one_ingredient(old_selection, ref old_top_row);

            // Keeps popping while the command just undone was filled automatically, so one cancel
            // leaves a tracked or favorite recipe in a single step.
            while (selection_stack.Count() > 0 && old_selection.automatic == true)
            {
                old_selection = selection_stack.Pop();
                old_top_row = old_selection.top_row;
                old_selection = back_one_ingredient(old_selection, ref old_top_row);
            }


            // A placed build keeps its recipe after cancel.
            if (phase == Crafting_Phase.Select_Recipe && !this.place)
            {
                current_recipe = null;
                current_recipe_item = null;
            }

            // Back at the categories the recipe sort goes back to NOTSET, so the next category
            // picks its own default.
            if ((int)phase <= (int)Crafting_Phase.Select_Category)
            {
                sorting_mode_recipes = sorting_type.NOTSET;
            }

            // Refreshes before restoring the cursor so the saved index applies to the new list.
            refresh();

            var new_selection_index = Mathf.Clamp(0, old_selection.index, this.data.Count() - 1);
            top_row = old_top_row;
            if (new_selection_index >= 0)
                select(new_selection_index);
            else
                select(0);

        }

        /// <summary>
        /// Rewinds the ingredient state for one popped command. For an ingredient row it puts the
        /// open slot back at the front of its queue and reopens the previous slot. For any other
        /// row it returns the phase to the one the row was chosen in.
        /// </summary>
        CraftingItemCommand back_one_ingredient(CraftingItemCommand old_selection, ref int old_top_row)
        {
            if (old_selection.phase == Game.Crafting_Phase.Normal)
            {
                // Rimetto in coda l'ingrediente
                if (_current_ingredient != null)
                {
                    // Only the open slot, which has not been filled, goes back to its queue; the
                    // reopened slot comes off its stack in prev_ingredient.
                    switch (_current_ingredient.slot_type)
                    {
                        case Recipe.RecipeSlotType.Normal:
                            // Item-based Normal slots are never queued, so only tag slots go back.
                            if (_current_ingredient.type == Recipe.IngredientType.ItemTag)
                            {
                                normal_ingredient_queue = new Queue<Recipe.RecipeIngredient>(new[] { _current_ingredient }.Concat(normal_ingredient_queue));
                            }
                            break;
                        case Recipe.RecipeSlotType.Primary:
                            primary_ingredient_queue = new Queue<Recipe.RecipeIngredient>(new[] { _current_ingredient }.Concat(primary_ingredient_queue));
                            break;
                        case Recipe.RecipeSlotType.Secondary:
                            secondary_ingredient_queue = new Queue<Recipe.RecipeIngredient>(new[] { _current_ingredient }.Concat(secondary_ingredient_queue));
                            break;
                    }
                }

                // Reopens the previous slot, or returns to recipe selection when no slot was
                // filled.
                prev_ingredient();
                if (_current_ingredient == null)
                {
                    // With no filled slot left, the item-based Normal rows pushed in bulk by
                    // next_phase are popped until the recipe row is reached, and the phase returns
                    // to where that row was chosen.
                    while (old_selection.phase == Game.Crafting_Phase.Normal)
                    {
                        old_selection = selection_stack.Pop();
                        old_top_row = old_selection.top_row;
                    }
                    phase = old_selection.phase;
                }
            }
            else if (old_selection.phase == Game.Crafting_Phase.Select_Primary_Ingredient)
            {
                // Rimetto in coda l'ingrediente
                if (_current_ingredient != null)
                {
                    switch (_current_ingredient.slot_type)
                    {
                        case Recipe.RecipeSlotType.Normal:
                            if (_current_ingredient.type == Recipe.IngredientType.ItemTag)
                            {
                                normal_ingredient_queue = new Queue<Recipe.RecipeIngredient>(new[] { _current_ingredient }.Concat(normal_ingredient_queue));
                            }
                            break;
                        case Recipe.RecipeSlotType.Primary:
                            primary_ingredient_queue = new Queue<Recipe.RecipeIngredient>(new[] { _current_ingredient }.Concat(primary_ingredient_queue));
                            break;
                        case Recipe.RecipeSlotType.Secondary:
                            secondary_ingredient_queue = new Queue<Recipe.RecipeIngredient>(new[] { _current_ingredient }.Concat(secondary_ingredient_queue));
                            break;
                    }
                }

                prev_ingredient();
            }
            else if (old_selection.phase == Game.Crafting_Phase.Select_Secondary_Ingredient)
            {
                // Rimetto in coda l'ingrediente
                if (_current_ingredient != null)
                {
                    // A secondary row can sit above an open primary slot, so the open slot returns
                    // to the queue of its own type.
                    if (_current_ingredient.slot_type == Recipe.RecipeSlotType.Primary)
                    {
                        primary_ingredient_queue = new Queue<Recipe.RecipeIngredient>(new[] { _current_ingredient }.Concat(primary_ingredient_queue));
                    }
                    else
                    {
                        secondary_ingredient_queue = new Queue<Recipe.RecipeIngredient>(new[] { _current_ingredient }.Concat(secondary_ingredient_queue));
                    }
                }
                prev_ingredient();
            }
            else
            {
                // Category and recipe rows go back to the phase they were listed in.
                phase = old_selection.phase;
            }
            
            return old_selection;
        }

        /// <summary>
        /// Moves forward from a category or recipe row. Choosing a recipe may fill the ingredient
        /// rows automatically and jump straight to Create.
        /// </summary>
        public void next_phase()
        {
            // Saves the cursor position on the command before pushing it, for cancel_pressed.
            item_command.top_row = top_row;
            item_command.index = index;
            selection_stack.Push(item_command);

            // Relies on the enum order: a category leads to recipes, and a recipe leads to the
            // first ingredient phase.
            phase += 1;

            // The branches below only run when a recipe was just chosen.
            if (phase == Game.Crafting_Phase.Select_Primary_Ingredient || phase == Game.Crafting_Phase.Select_Secondary_Ingredient || phase == Game.Crafting_Phase.Normal)
            {
                // A recipe that cannot be made, outside the tracked and favorite categories, is
                // not walked slot by slot: every ingredient is pushed as a summary row showing
                // owned against needed, and the menu jumps to Create, where the create row shows
                // the error.
                if (!enable(item_command) && !IsTrackedRecipe() && !IsFavoriteRecipe())
                {
                    // Only Item and ItemTag ingredients of the Normal, primary and secondary slots
                    // become summary rows.
                    foreach (var ingredient in _current_recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Normal || x.slot_type == Recipe.RecipeSlotType.Primary || x.slot_type == Recipe.RecipeSlotType.Secondary).Where(x => x.type == Recipe.IngredientType.Item || x.type == Recipe.IngredientType.ItemTag))
                    {
                        CraftingItemCommand stacked_command = null;
                        // Doubled counts apply, for example 2 becomes 4.
                        int ingredient_count = ingredient.count * (double_ingredients(current_recipe_item) ? 2 : 1);
                        if (ingredient.type == Recipe.IngredientType.Item)
                        {
                            var item = new Game_BaseItem(DataBase.get_item(ingredient.id));
                            stacked_command = new CraftingItemCommand(item, phase, party.item_number_from_id(ingredient.id), ingredient_count, "");
                        }
                        else if (ingredient.type == Recipe.IngredientType.ItemTag)
                        {
                            var term = DataBase.system.terms.it_tags[ingredient.id];
                            // A tag ingredient is shown as a placeholder named after the tag term,
                            // with the count of all party items carrying that tag.
                            var tmp_item = new Game_BaseItem(new CraftedProperties { crafted_item = new Item() { generated_name = term.name, icon_index = term.icon_index } });
                            stacked_command = new CraftingItemCommand(tmp_item, Crafting_Phase.Normal, party.item_number_from_tag(ingredient.id), ingredient_count, "");
                        }
                        // Rows that lack ingredients are pushed invalid, which fails the create
                        // test in enable.
                        stacked_command.valid = stacked_command.ingredients_requested <= stacked_command.ingredients_owned;
                        selection_stack.Push(stacked_command);
                    }

                    phase = Game.Crafting_Phase.Create;
                }
                else if (phase == Game.Crafting_Phase.Normal)
                {
                    // Item-based Normal ingredients need no choice, so they are pushed together
                    // here with their counts and validity, and the phase moves on.
                    foreach (var ingredient in _current_recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Normal && x.type == Recipe.IngredientType.Item))
                    {
                        int ingredient_count = ingredient.count * (double_ingredients(current_recipe_item) ? 2 : 1);
                        var item = new Game_BaseItem(DataBase.get_item(ingredient.id));
                        var push_data = new CraftingItemCommand(item, phase, party.item_number_from_id(ingredient.id), ingredient_count, "");
                        push_data.valid = push_data.ingredients_requested <= push_data.ingredients_owned;
                        selection_stack.Push(push_data);
                    }
                    // Moves on from Normal to the primary-ingredient phase.
                    phase += 1;

                }

                // Opens the first slot to fill; with none, the menu goes straight to Create.
                if (phase == Game.Crafting_Phase.Select_Primary_Ingredient || phase == Game.Crafting_Phase.Select_Secondary_Ingredient)
                {
                    // May set the phase back to Normal when a tag-based Normal slot is pending.
                    next_ingredient();
                    if (_current_ingredient == null)
                    {
                        phase = Game.Crafting_Phase.Create;
                        return;
                    }
                    // check saved items and add them to the stack until some ingredient is left unallocated
                    
                    if (IsTrackedRecipe() || IsFavoriteRecipe())
                    {
                        // For tracked and favorite recipes the ingredient ids saved in the item's
                        // crafting id fill the tag slots automatically, in slot order, until a
                        // slot has no saved match or a slot is not tag-based.
                        var mcurrent_recipe_item = this.current_recipe_item;
                        // Splits the crafting id into the base recipe and the ingredient ids it
                        // was built with.
                        Crafting.splitId(mcurrent_recipe_item.crafting_id, out int @base, out int[] ings);

                        // Mutable copy so each saved id fills at most one slot.
                        var all_the_ingredients = ings.ToList();
                        do
                        {
                            // Non-tag slots get -1 and end the automatic fill.
                            int tag_required_by_ingredient = _current_ingredient.type == Recipe.IngredientType.ItemTag ? _current_ingredient.id : -1;
                            if (tag_required_by_ingredient >= 0)
                            {
                                // Doubled counts apply to this slot as well.
                                int count_for_ingredient_needed = _current_ingredient.count * (double_ingredients(current_recipe_item) ? 2 : 1);
                                // FirstOrDefault gives 0 when no saved id carries the tag, and ids
                                // of 0 or below count as no match.
                                int found_ingredient_id = all_the_ingredients.FirstOrDefault(x => DataBase.items[x].has_tag(tag_required_by_ingredient));
                                if (found_ingredient_id <= 0)
                                {
                                    // Without a saved match the player picks by hand when the
                                    // party holds enough tagged items.
                                    int quantity = party.item_number_from_tag(_current_ingredient.id);
                                    if (quantity >= count_for_ingredient_needed)
                                    {
                                        // Leaves the slot open for a manual pick.
                                        return;
                                    }
                                    else
                                    {
                                        CraftingItemCommand tmp_command = null;
                                        var term = DataBase.system.terms.it_tags[_current_ingredient.id];
                                        var tmp_item = new Game_BaseItem(new CraftedProperties { crafted_item = new Item() { generated_name = term.name, icon_index = term.icon_index } });
                                        tmp_command = new CraftingItemCommand(tmp_item, phase, quantity, count_for_ingredient_needed, "");
                                        // Not enough tagged items: an automatic placeholder marked
                                        // invalid is pushed, and the next slot opens.
                                        tmp_command.automatic = true;
                                        tmp_command.valid = tmp_command.ingredients_requested <= tmp_command.ingredients_owned;

                                        selection_stack.Push(tmp_command);
                                        next_ingredient();
                                    }
                                }
                                else
                                {
                                    // A match is used once, pushed as an automatic row and
                                    // recorded on the slot stack so cancel can undo it.
                                    all_the_ingredients.Remove(found_ingredient_id);
                                    var tmp_item = GameLogic.implementItem(found_ingredient_id);
                                    var push_data = new CraftingItemCommand(tmp_item, phase, party.item_number_from_id(found_ingredient_id), count_for_ingredient_needed, "");
                                    push_data.automatic = true;
                                    push_data.valid = party.item_number_from_id(found_ingredient_id) >= count_for_ingredient_needed;
                                    selection_stack.Push(push_data);
                                    // Normal slots are not recorded on a slot stack here.
                                    if(_current_ingredient.slot_type == Recipe.RecipeSlotType.Primary){
                                        primary_ingredient_stack.Push(_current_ingredient);
                                    }else if(_current_ingredient.slot_type == Recipe.RecipeSlotType.Secondary){
                                        secondary_ingredient_stack.Push(_current_ingredient);
                                    }
                                    next_ingredient();
                                }
                            }
                            else
                            {
                                // Stops at a slot that is not tag-based, leaving it to the player.
                                return;
                            }
                        } while (_current_ingredient != null);

                        // Every slot was filled automatically.
                        phase = Game.Crafting_Phase.Create;
                    }
                }
            }

        }



        /// <summary>
        /// Category of the current path, found through the list_id of the bottom command. Returns
        /// null when nothing was chosen yet.
        /// </summary>
        public CraftingCategory GetCategory()
        {
            if (selection_stack == null || selection_stack.Count == 0)
                return null;

            // Reverse lists the stack from the bottom, so element 0 is the category command.
            return (crafting_categories[(selection_stack.Reverse()).ToArray()[0].item.@object.list_id]);
        }

        /// <summary>
        /// Steps the phase back one value, passing over Normal.
        /// </summary>
        public void prev_phase()
        {
            phase -= 1;

            if (phase == Game.Crafting_Phase.Normal)
            {
                phase -= 1;
            }
        }

        /// <summary>
        /// Builds the rows for the current phase. A Normal slot that is not tag-based returns null,
        /// and so does any phase without a case.
        /// </summary>
        public virtual IEnumerable<CraftingItemCommand> make_item_list()
        {
            switch (phase)
            {
                default:
                    break;
                // The categories are rebuilt every time, so their names and counts follow any
                // change of language or inventory.
                case Game.Crafting_Phase.Select_Category:
                    // Mi rigenero le categorie, se devo ordinarle potrei aver cambiato linguaggio
                    return (make_category_list());
                case Game.Crafting_Phase.Select_Recipe:
                    return (make_recipe_list());
                // Normal slots list candidates only when they ask for a tag.
                case Game.Crafting_Phase.Normal:
                    if(_current_ingredient.type == Recipe.IngredientType.ItemTag)
                    {
                        return (make_ingredient_list_items_with_tag(_current_ingredient));
                    }
                    break;
                case Game.Crafting_Phase.Select_Primary_Ingredient:
                case Game.Crafting_Phase.Select_Secondary_Ingredient:

                    return (make_ingredient_list_items_with_tag(_current_ingredient));
                case Game.Crafting_Phase.Create:
                    // A recipe chosen from another player's request only offers craft and track.
                    bool is_targeting = get_requesting_player_index() >= 0;
                    
                    // The recipe book only offers tracking, with ordering in multiplayer.
                    if(is_recipe_book){
                        if(GameLogic.players.Length > 1){
                            return order_track_command_list;
                        }else{
                            return track_command_list;
                        }
                    }
                    if(is_targeting){
                        return craft_track_command_list;
                    }
                    
                    // The two tests together mean any id above 1000 gets a place command.
                    if (2000 < current_recipe_item.id || 1000 < current_recipe_item.id)
                    {
                        if(GameLogic.players.Length > 1){
                            return craft_order_track_and_place_command_list;
                        }else{
                            return craft_track_and_place_command_list;
                        }
                    }
                    else if (current_recipe_item is EquipItem || current_recipe_item.has_tag(Tags.backpack_tag))
                    {
                        // Equipment and backpacks get a craft-and-equip command.
                        if(GameLogic.players.Length > 1){
                            return craft_order_track_and_equip_command_list;
                        }
                        else{
                            return craft_track_and_equip_command_list;
                        }
                    }
                    // Ordering is only offered with more than one player.
                    if(GameLogic.players.Length > 1){
                        return craft_order_track_command_list;
                    }
                    return craft_track_command_list;
            }
            return null;
        }

        /// <summary>
        /// Recomputes owned counts on the stack after a craft. Ingredient rows subtract what older
        /// rows of the same item request, so one stock is not counted twice. Rows that fall short
        /// are marked invalid; rows that were invalid are not marked valid again.
        /// </summary>
        private void refresh_selection_stack()
        {
            for (int i = 0; i < selection_stack.Count(); i++)
            {
                var version = selection_stack.ElementAt(i);
                switch (version.phase)
                {
                    case Game.Crafting_Phase.Select_Recipe:
                        // Recipe rows use the same count as the recipe list, which depends on
                        // crafting_mode.
                        version.ingredients_owned = number_item_owned(version.item);
                        break;
                    case Game.Crafting_Phase.Normal:
                    case Game.Crafting_Phase.Select_Primary_Ingredient:
                    case Game.Crafting_Phase.Select_Secondary_Ingredient:
                        // ElementAt counts from the top, so j greater than i means an older row.
                        version.ingredients_owned = party.item_number(version.item);
                        for (int j = i + 1; j < selection_stack.Count(); j++)
                        {
                            var next_version = selection_stack.ElementAtOrDefault(j);
                            if (next_version?.item?.@object == version.item.@object)
                            {
                                version.ingredients_owned -= next_version.ingredients_requested;
                            }
                        }

                        // Example: owning 5 with an older row requesting 3 leaves 2, below a
                        // request of 3, so the row is invalid.
                        if (version.ingredients_owned < version.ingredients_requested)
                        {
                            version.valid = false;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Lists the party's items that can fill a tag slot, one row per item id with the total
        /// owned. Debug mode and the recipe book widen the list, an empty result becomes one
        /// placeholder row, and counts already claimed by the previous pick are taken off.
        /// </summary>
        private CraftingItemCommand[] make_ingredient_list_items_with_tag(Recipe.RecipeIngredient ingredient)
        {
            // Candidates come from the actor inventories and the additional inventories, whatever
            // crafting_mode is.
            var all_inventories = party.battle_actors.Select(id => GameLogic.actors[id].inventory).Concat(party.additional_inventories);
            if (all_inventories == null)
                throw new Exception("all_inventories is null");
            if (ingredient == null)
                throw new Exception("current_ingredient is null");
            // Item entries carrying the tag, with their counts, across every inventory.
            var all_inventory_items_with_tag = all_inventories.SelectMany(inv => inv.all_inventory_with_count().Where(tup => tup.Item1.is_item && tup.Item1.@object.has_tag(ingredient.id))).ToArray();

            // When the player has crafting tag 110, items with tag 52 also fill tag 0 slots; with
            // crafting tag 111, items with tag 0 also fill tag 52 slots.
            if (ingredient.id == 0 && player.all_crafting_tags.Contains(110))
            {
                all_inventory_items_with_tag = all_inventory_items_with_tag.Concat(all_inventories.SelectMany(inv => inv.all_inventory_with_count().Where(tup => tup.Item1.@object.has_tag(52)))).ToArray();
            }
            else if (ingredient.id == 52 && player.all_crafting_tags.Contains(111))
            {
                all_inventory_items_with_tag = all_inventory_items_with_tag.Concat(all_inventories.SelectMany(inv => inv.all_inventory_with_count().Where(tup => tup.Item1.@object.has_tag(0)))).ToArray();
            }
            if (all_inventory_items_with_tag == null)
                throw new Exception("all_inventory_items_with_tag is null");

            // A unique slot hides items already used anywhere on the stack.
            if (ingredient.unique)
            {
                all_inventory_items_with_tag = all_inventory_items_with_tag.Where(x => !selection_stack.Any(y => y?.item?.@object == x?.Item1?.@object)).ToArray();
            }
            // One row per item id; the first entry supplies the item and the counts are summed.
            var by_id = all_inventory_items_with_tag.GroupBy(x => x.Item1._item_id);
            // Requested count for this slot, doubled when the recipe needs it.
            int total_crafted = ingredient.count * (double_ingredients(current_recipe_item) ? 2 : 1);
            var data_commands_with_tag = by_id.Select(x => new CraftingItemCommand(x.FirstOrDefault().Item1, phase, x.Sum(xx => xx.Item2), total_crafted, ""));
            var arr = data_commands_with_tag.ToArray();

            // Debug mode lists every database item with the tag as owning 99, replacing the
            // party's items.
            if (Crafting.debug_mode)
            {
                var all_items_with_tags = DataBase.items.Where(x => x.has_tag(ingredient.id));
                if (ingredient.id == 0 && player.all_crafting_tags.Contains(110))
                {
                    all_items_with_tags = all_items_with_tags.Concat(DataBase.items.Where(x => x.has_tag(52)));
                }
                else if (ingredient.id == 52 && player.all_crafting_tags.Contains(111))
                {
                    all_items_with_tags = all_items_with_tags.Concat(DataBase.items.Where(x => x.has_tag(0)));
                }
                arr = all_items_with_tags.Select(x => new CraftingItemCommand(GameLogic.implementItem(x.id), phase, 99, total_crafted, "")).ToArray();
            }
            else if (is_recipe_book)
            {
                // The recipe book adds items the party has found before but does not hold, showing
                // 0 owned.
                var known_items = DataBase.items.Where(x => x.has_tag(ingredient.id) && party.was_item_ever_found(x) && !arr.Any(y => y.item.@object == x)).Select(x => new CraftingItemCommand(GameLogic.implementItem(x.id), phase, 0, total_crafted, ""));
                arr = arr.Concat(known_items).ToArray();
            }

            // With no candidate a disabled placeholder named after the tag is shown so the player
            // sees what is needed.
            if (arr.Count() == 0)
            {
                var term = DataBase.system.terms.it_tags[ingredient.id];
                var tmp_item = new Game_BaseItem(new CraftedProperties { crafted_item = new Item() { generated_name = term.name, icon_index = term.icon_index } });
                // The placeholder has 0 owned, so the loop below marks it invalid and enable
                // rejects it.
                var tmp_command = new CraftingItemCommand(tmp_item, Crafting_Phase.Select_Primary_Ingredient, 0, total_crafted, "");
                arr = new CraftingItemCommand[] { tmp_command };
            }

            // Only the most recent pick is subtracted: choosing the same item twice in a row needs
            // both counts. Example: owning 4, the previous row requests 2 and this slot needs 3: 4
            // - 2 = 2, so the row is invalid.
            foreach (var version in arr)
            {
                if(this.selection_stack == null)
                    throw new Exception("selection_stack is null");
                if (this.selection_stack.Peek()?.item?.@object == version.item.@object)
                {
                    version.ingredients_owned -= this.selection_stack.Peek().ingredients_requested;
                }

                if (version.ingredients_owned < version.ingredients_requested)
                {
                    version.valid = false;
                }
            }

            return arr;
        }


        /// <summary>
        /// Lists the recipes of the category on top of the stack, with owned count, allowed player,
        /// requester and a craftable flag per row.
        /// </summary>
        private CraftingItemCommand[] make_recipe_list()
        {
            var tmp_prev = selection_stack.ElementAtOrDefault(selection_stack.Count - 1);
            List<CraftingItemCommand> data_commands = new List<CraftingItemCommand>();
            if (tmp_prev != null)
            {
                int i = 0;
                // Uses the list stored by make_category_list, keyed by the same category item
                // object.
                foreach (var piece in recipe_dictionary_by_category[tmp_prev.item])
                {
                    int quantity = number_item_owned(piece.item);

                    // The last argument is true when the party's crafted amount for the item is
                    // below 0.
                    CraftingItemCommand recipe_item = new CraftingItemCommand(piece.item, Game.Crafting_Phase.Select_Recipe, quantity, 0, "", party.amount_crafted(piece.item.@object) < 0);
                    // draw_item puts a skull on rows whose allowed player is not this window's
                    // player.
                    recipe_item.player_allowed = piece.player_index_allowed;
                    
                    // Tracked rows take their requester from the list filled in the same order by
                    // make_category_list.
                    if(this.tracked_items_requesting_players != null){
                        if(i < this.tracked_items_requesting_players.Count){
                            if(IsTrackedRecipe()){
                                recipe_item.player_index_from = this.tracked_items_requesting_players[i];
                            }
                        }
                    }
                        
                    // Debug mode marks every recipe craftable.
                    recipe_item.valid = Crafting.debug_mode || party_has_item_for_recipe_test(recipe_item.item, player_index, event_id, double_ingredients(recipe_item.item.@object)) == error_recipe.None;
                    data_commands.Add(recipe_item);
                    i++;
                }
            }
            return data_commands.ToArray();
        }

        /// <summary>
        /// Check to see how many of these item are owned (by party and gadget)
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private int number_item_owned(Game_BaseItem x)
        {
            // Counts how many of this product the player already has, matching by same_recipe_as.
            // Mode 1 checks only additional inventories, mode 0 only the party, and mode 2 both.
            int howmany = 0;
            // An owned gadget counts as exactly one and ends the count.
            if (crafting_mode != 1)
            {
                // Gadget
                if (party.owned_gadgets.Contains((int)x._item_id))
                {
                    // Trovato in owned gdget, conto come trovato
                    return howmany + 1;
                }

                // Inventory entries add their stack sizes, while equipped items and bags add one
                // each.
                foreach (var party_member in party.battle_actors)
                {
                    var item_count = GameLogic.actors[party_member].inventory.all_inventory_with_count();
                    foreach (var item in item_count)
                    {
                        if (item.Item1.same_recipe_as(x))
                        {
                            howmany += item.Item2;
                        }
                    }
                    // Equipped items are checked too.
                    foreach (var item in GameLogic.actors[party_member].equips)
                    {
                        if (item != null && item.same_recipe_as(x))
                        {
                            howmany += 1;
                        }
                    }
                    // Equipped bags are checked as well.
                    foreach (var item in GameLogic.actors[party_member].inventory.bags)
                    {
                        if (item != null && item.same_recipe_as(x))
                        {
                            howmany += 1;
                        }
                    }
                }
            }
            // Example: mode 2 with 3 in an actor's inventory and 2 in a chest gives 5.
            if (crafting_mode != 0)
            {
                foreach (var item in party.additional_inventories)
                {
                    var item_count = item.all_inventory_with_count();
                    foreach (var ke in item_count)
                    {
                        if (ke != null && ke.Item1.same_recipe_as(x))
                        {
                            howmany += ke.Item2;
                        }
                    }
                }
            }

            return howmany;
        }
        /// <summary>
        /// Builds the category rows. Each category's recipes are counted, those that can be made
        /// are counted too, the list is stored for make_recipe_list, and categories without recipes
        /// are dropped. A favorite category and a tracked category are added at the top when they
        /// have content.
        /// </summary>
        private CraftingItemCommand[] make_category_list()
        {

            // load category and bases for crafting classified by type
            List<CraftingCategory> base_categories = DataBase.system.crafting_categories.Where(x => x.show_in_crafting_menu).ToList();

            // The tracked category is inserted first, so a favorite category inserted later sits
            // above it.
            if (player.tracked_Items != null && player.tracked_Items.Count > 0)
            {
                base_categories.Insert(0, new CraftingCategory
                {
                    command_name_id = (int)WindowChoiceList.craft_track_cat,
                    kind = -1,
                    vocab_desc_id = (int)Vocab.key_id.crafting_tracked_cat_description,
                });
            }
            {
                // The favorite category is added when any party actor has a favorite item that has
                // a recipe.
                var actors = player.party.battle_actors;
                bool any_favorite = false;
                foreach (var actor in actors)
                {
                    var forder = GameLogic.actors[actor].favorite_items;
                    foreach (var fitem in forder)
                    {
                        if (fitem != null)
                        {
                            if (fitem.@object.get_recipe() != null)
                            {
                                any_favorite = true;
                                break;
                            }
                        }
                    }
                    if (any_favorite)
                    {
                        base_categories.Insert(0, new CraftingCategory
                        {
                            command_name_id = 300,
                            kind = -2,
                            vocab_desc_id = 382,
                        });
                        break;
                    }
                }
            }



            // Stored so GetCategory can find a category from the list_id set below.
            this.crafting_categories = base_categories.ToArray();

            // Each list_id equals the position in crafting_categories.
            var base_categories_baseitems = crafting_categories.Select(x => Game_BaseItem.from_CraftingCategory_forMenuUse(x)).ToArray();
            for (int i = 0; i < base_categories_baseitems.Length; i++)
            {
                base_categories_baseitems[i].@object.list_id = i;
            }
            var arr = new List<CraftingItemCommand>();
            // Lists indexed in step with arr: craftable count and total recipes per category.
            List<int> total_created = new List<int>();
            List<int> total_amount = new List<int>();
            foreach (var category in base_categories_baseitems)
            {


                List<Menu_BaseItem> ricette = null;
                // Special categories are told apart by the note on their menu item.
                if (category.@object.note == "Tracked")
                {
                    ricette = new List<Menu_BaseItem>();
                    // Refilled in the same order as the tracked recipes so row i maps to the
                    // requester of entry i; achievement entries are skipped in both lists.
                    this.tracked_items_requesting_players.Clear();
                    foreach (var x in GameLogic.players[player_index].tracked_Items)
                    {
                        if (x.item._class != ItemType.achievement)
                        {
                            this.tracked_items_requesting_players.Add(x.player_that_order_index);
                            ricette.Add(new Menu_BaseItem(x.item, this.player_index));
                        }
                    }
                }
                else if (category.@object.note == "Favorite")
                {
                    // Va presa la lista degli equip di un player e creata una lita di crafting
                    ricette = new List<Menu_BaseItem>();
                    // Favorite items become recipes only when their recipe has a Normal or primary
                    // slot.
                    var actors = player.party.battle_actors;
                    foreach (var actor in actors)
                    {
                        var favoriate_order = GameLogic.actors[actor].favorite_items;
                        foreach (var favorate_item in favoriate_order)
                        {
                            if (favorate_item != null)
                            {
                                if (favorate_item.@object != null)
                                {
                                    var recipe = favorate_item.@object.get_recipe();
                                    if (recipe != null)
                                    {
                                        if (recipe.ingredients.Any(x => x.slot_type == Recipe.RecipeSlotType.Normal || x.slot_type == Recipe.RecipeSlotType.Primary))
                                        {
                                            ricette.Add(new Menu_BaseItem(favorate_item, player_index));
                                        }
                                    }

                                }

                            }
                        }
                    }
                }
                else
                {

                    // Ordinary categories get their recipes from the shared helper.
                    ricette = CraftingHelpers.category_to_baseitem_list(category, player_index, event_id, is_recipe_book);
                }

                var to_produce = false;

                if (ricette != null)
                {
                    int tot = 0;
                    foreach (var ricetta in ricette)
                    {

                        // Counts recipes the party can make now; debug mode counts all of them.
                        if (Crafting.debug_mode || party_has_item_for_recipe_test(ricetta.item, player_index, event_id, double_ingredients(ricetta.item.@object)) == error_recipe.None)
                        {
                            tot++;

                            // The category gets the flag when any craftable recipe has a crafted
                            // amount below 0.
                            if (party.amount_crafted(ricetta.item.@object) < 0)
                            {
                                to_produce = true;
                            }
                        }

                    }

                    // The recipe book shows no craftable counts.
                    if(this.is_recipe_book){
                        total_created.Add(0);
                    }else{
                        total_created.Add(tot);
                    }
                    
                    // A null recipe list counts as zero recipes, so its category is dropped at the
                    // end.
                    total_amount.Add(ricette.Count);
                }
                else
                {
                    total_created.Add(0);
                    total_amount.Add(0);
                }

                // Stored even when null.
                recipe_dictionary_by_category[category] = ricette;


                var last_item = arr.Count;
                // The craftable count goes into ingredients_owned, which enable tests to light the
                // category.
                var tmp_item = new CraftingItemCommand(
                    category,
                Game.Crafting_Phase.Select_Category, total_created[(last_item)], 0, category_to_string(category),
                to_produce);
                arr.Add(tmp_item);
            }
            
            // Drops categories with no recipes, using the index shared by arr and total_amount.
            return arr.Where((command, indx) => total_amount[indx] > 0).ToArray();
        }

        /// <summary>
        /// Description text for a category item: equipment by equip type, usable items by their
        /// first matching tag group, anything else by its own description.
        /// </summary>
        public string category_to_string(Game_BaseItem cat)
        {

            // Equip types 0 to 4 map to localized arrays joined with line breaks; any other type
            // gets an empty string.
            if (cat.is_equip)
            {
                switch (((cat.@object as EquipItem).etype_id))
                {
                    case 0:
                        return LocString.getArray("Weapons_desc").join("\n");
                    case 1:
                        return LocString.getArray("Scudo_desc").join("\n");
                    case 2:
                        return LocString.getArray("Helmet_desc").join("\n");
                    case 3:
                        return LocString.getArray("Armor_desc").join("\n");
                    case 4:
                        return LocString.getArray("Accessories_desc").join("\n");
                    default:
                        return "";
                }
            }
            // The tag groups are checked in order, so an item in several groups gets the first
            // match.
            if (cat.is_usableItem)
            {
                var has_tag = cat.has_any_tag(new int[] {Tags.gadget_tag, Tags.underwear_tag, Tags.upgrade_tag, Tags.backpack_tag });
                if (has_tag)
                {
                    return Vocab.get("Upgrade_desc");
                }
                // Tag 0 selects the resource description.
                has_tag = cat.has_tag(0);
                if (has_tag)
                {
                    return Vocab.get("Resource_desc");
                }
                has_tag = cat.has_any_tag(new int[] { Tags.bomb_tag, Tags.throw_tag, Tags.scroll_tag });
                if (has_tag)
                {
                    return Vocab.get("Utilities_desc");
                }
                has_tag = cat.has_tag(Tags.potion_tag);
                if (has_tag)
                {
                    return Vocab.get("Potions_desc");
                }
                
            }
            // Fallback when no rule matched.
            return cat.@object.description;
        }

        /// <summary>
        /// Needs a non-empty list.
        /// </summary>
        public string get_first_cat_item_description()
        {
            return data.ElementAt(0).category_description;
        }

        public override void select_last() { }

        /// <summary>
        /// Draws one list row. The trailing non-selectable row is a plain panel, final commands are
        /// panels with a label or an error, and other rows show icon, name, markers and an
        /// owned-over-needed column.
        /// </summary>
        internal override void draw_item(int index)
        {
            // Rows past the end draw nothing.
            var command_old = data.ElementAtOrDefault(index);
            if (command_old == null)
                return;

            Rect rect = item_rect(index);

            // With header rows above, list rows are indented 8 pixels.
            if (top_elements.Count() > 0)
            {
                rect.x += 8;
                rect.width -= 8;
            }


            rect.width -= 4;
            // The non-selectable trailing row is drawn as a panel with its centred name.
            if (command_old.phase == Crafting_Phase.No_Phase)
            {
                contents.draw_with_border(32, new Rect(64, 0, 32, 32), new Rect(96, 0, 32, 32), rect, get_panel_tex());

                change_color(normal_color);
                draw_text(rect, command_old.item.@object.gameplay_name, 1);
                return;
            }

            if (command_old.phase == Crafting_Phase.Create)
            {
                // enable runs during drawing, so it can change create_error_msg or data here.
                bool command_active = enable(command_old);
                if(command_active == true && command_old.crafting == true){
                    // Saves the row in screen coordinates: window position plus padding, passed
                    // through the viewport transform, so touches can be tested against it
                    // directly.
                    this.rect_button_create = new PELRILOR.Base.Rect(this.x + rect.x + this.padding - 8, this.y + rect.y + this.padding, rect.width + 12, rect.height);
                    this.rect_button_create.transform(this.viewport.draw_transform);
                }

                if (data.Contains(command_old))
                {
                    rect.x -= 2;
                    rect.Inflate(4, -2);
                    // Enabled commands use the normal panel; disabled ones use the second panel
                    // row and show the error text inset 6 pixels on each side in crisis colour.
                    if (command_active)
                    {
                        contents.draw_with_border(32, new Rect(64, 0, 32, 32), new Rect(96, 0, 32, 32), rect, get_panel_tex());

                        change_color(normal_color);
                        draw_text(rect, command_old.item.@object.gameplay_name, 1);
                    }
                    else
                    {
                        const int v = 6;
                        contents.draw_with_border(32, new Rect(64, 32, 32, 32), new Rect(96, 32, 32, 32), rect, get_panel_tex());

                        change_color(crisis_color);
                        draw_text(new Rect(rect.x + v, rect.y, rect.width - (v * 2), rect.height), create_error_msg, 1);
                    }
                    return;
                }
                else
                {
                    draw_item(index--);
                    return;
                }
            }


            // Width kept at the right for the count column: 48 on recipe rows, 32 elsewhere.
            int end_w = 32;
            if (command_old.phase == Crafting_Phase.Select_Recipe)
            {
                end_w = 48;
            }


            int end_x = end_w;
            if (this.selection_stack.Count > 0)
            {
                // Rows use a smaller font while a path is shown; the size goes back to 24 before
                // the counts are drawn.
                make_font_smaller();

                // Orange lines to the left of each recipe row show it hangs under the chosen
                // category.
                if (phase == Crafting_Phase.Select_Recipe)
                {
                    // Primo, devo disegnare le linee della finestra riassuntiva
                    var h_d = 0;
                    // On touch-friendly rows the vertical line reaches up by half a row plus 2
                    // pixels to join the previous row, except on the first visible row.
                    if (big_buttons == true && index != top_row)
                    {
                        h_d = (item_height/2) + 2;
                    }
                    this.contents.fill_rect(new Rect(rect.x - 7, rect.y - 4 - h_d, 2, 26+h_d), get_ui_color(UiColorOpt.ColorTextColorOrange));
                    this.contents.fill_rect(new Rect(rect.x - 7, rect.y + 22, 6, 2), get_ui_color(UiColorOpt.ColorTextColorOrange));
                }

            }

            // Rows that fail enable are drawn in the disabled colour.
            change_color(normal_color, enable(command_old));

            int playerIndex = InputManager.player_to_input_index[this.player_index];
            
            // draw the ingredient's icon
            var y = (rect.y + value_y_to_add);
            
            // In blueprint categories the shared name prefix and the character after it are cut
            // off, and the count column is skipped so the name uses the full width. Example: a
            // prefix of 3 characters drops the first 4.
            bool ignore_final_item_override = false;
            var name_item = command_old.item.@object.gameplay_name;
            if(this.phase == Crafting_Phase.Select_Recipe){
                var sel = selection_stack.ElementAtOrDefault(selection_stack.Count - 1);
                if(sel.item.has_tag(Tags.blueprint_tag)){
                    name_item = name_item.Substring(DataBase.system.terms.it_tags[20].ToString().Count() + 1);
                    ignore_final_item_override = true;
                }
            }

            if(ignore_final_item_override){
                draw_text(rect.x + 26, y, rect.width - 28, line_height, name_item, 0);
            }else{
                draw_text(rect.x + 26, y, rect.width - end_x - 28, line_height, name_item, 0);
            }

            if (this.selection_stack.Count > 0)
            {
                this.contents.font.size = 24;
            }
            // In the tracked category in multiplayer, requests from other players get a letter
            // icon coloured by the requester's index.
            if (IsTrackedRecipe() && this.phase < Crafting_Phase.Normal && GameLogic.players.Length > 1)
            {
                // player_index_from is compared with the input index of this window's player.
                if (command_old.player_index_from != playerIndex)
                {
                    int icon = 884;  // Letter verde (the player letters of window_trackedit)
                    switch (command_old.player_index_from)
                    {
                        case 1:
                            icon = 900; // Letter rosso
                            break;
                        case 2:
                            icon = 852; // Letter blu
                            break;
                        case 3:
                            icon = 868; // Letter giallo
                            break;
                        default:
                            break;
                    }
                    draw_icon(icon, rect.x, rect.y);
                }
            }
            
            // Icon drawn after the name and the letter, at the row's left edge.
            draw_item_icon(command_old.item, rect.x, y, enable(command_old));

            // Tall rows get a one-pixel separator above them, except the first visible row.
            if (item_height > 32 && index != top_row)
            {
                var f = rect;
                f.y -= 1;
                f.height = 1;
                f.x += 4;
                f.width -= 8;
                Graphics.fill_rect(contents, f, get_ui_color(UiColorOpt.ColorGrayColorGrey2), 0);
            }

            // Recipe rows restricted to another player get a skull.
            if (this.phase == Crafting_Phase.Select_Recipe && command_old.player_allowed != this.player_index)
            {
                int skullicon = 155; // skull, as in the cartography markers
                draw_icon(skullicon, rect.x, rect.y);
            }

            if (this.selection_stack.Count > 0)
            {
                make_font_smaller();
            }

            // Rows flagged isnew get a badge at their top-left corner.
            if (command_old.isnew)
            {
                draw_icon(DataBase.system.terms.commands[91].icon_index, rect.x, rect.y);
            }
            // The count column takes the rightmost end_w pixels.
            rect.x = rect.right - end_x;
            rect.width = end_w;

            // The column shows owned/needed when something is requested, for example "-/3" for
            // none of 3, and otherwise the owned count, with the owned icon before it on recipe
            // rows.
            string ingredients_req_string = "";
            if(ignore_final_item_override == false){
                
                if (command_old.ingredients_requested > 0)
                {
                    ingredients_req_string += $"{((command_old.ingredients_owned > 0) ? command_old.ingredients_owned.ToString() : "-")}/{command_old.ingredients_requested}";
                }
                else if(command_old.ingredients_owned > 0){
                    if(command_old.phase == Crafting_Phase.Select_Recipe){
                        ingredients_req_string += $" \\I[{owned_icon_index}] "; // Amount ownes rpg icon
                    }
                    ingredients_req_string += $"{command_old.ingredients_owned}";
                }

                if(string.IsNullOrWhiteSpace(ingredients_req_string) == false){
                    draw_text_ex(rect.x, y, ingredients_req_string, rect.width, rect.height, -1, false, 0);
                }
            }


            if (this.selection_stack.Count > 0)
            {
                this.contents.font.size = 24;
            }

        }

        /// <summary>
        /// The help window follows the highlighted item.
        /// </summary>
        internal override void update_help()
        {
            _help_window.set_item(item);
        }

        /// <summary>
        /// Rebuilds the header rows: the stack from oldest to newest without the category, or just
        /// the category when it is the only entry. Past recipe selection, label rows are added for
        /// the ingredient steps.
        /// </summary>
        public void recalc_top_elements()
        {
            this.top_elements.Clear();
            // Reverse lists the oldest entry first, and Skip drops the category.
            if (selection_stack.Count > 1)
            {
                this.top_elements.AddRange(selection_stack.Reverse().Skip(1));
            }
            else if (selection_stack.Count > 0)
            {
                this.top_elements.Add(selection_stack.Peek());
            }

            // The use-ingredient label goes right after the recipe row.
            if (phase > Crafting_Phase.Select_Recipe)
            {
                this.top_elements.Insert(1, Vocab.get("crafting_use_ingredient"));
                // While slots are still being filled, a closing label invites the next ingredient.
                if (this.top_elements.Count > 2 && phase < Crafting_Phase.Create)
                {
                    this.top_elements.Add(Vocab.get("crafting_add_ingredient"));
                }
            }
        }

        /// <summary>
        /// List rows sit below the header band and move up by the scroll offset; the scrollbar
        /// takes 2 more pixels when visible.
        /// </summary>
        internal override Rect item_rect(int index)
        {
            var rect = base.item_rect(index);
            if (scrollbar_visible)
            {
                rect.width -= 2;
            }

            // Example: two header rows of 28 plus spacing 4 push rows 64 pixels down, minus doy.
            rect.y += this.top_elements.Count() * (small_item_height + spacing_vertical) - doy;

            return rect;
        }

        /// <summary>
        /// Header rows: CraftingItemCommand entries for the path and strings for labels.
        /// </summary>
        List<object> top_elements;
        /// <summary>
        /// Rebuilds and redraws everything in a fixed order: header rows first because row layout
        /// depends on their count, then the list, then contents, header and visible rows, the
        /// description, and the destination indicator.
        /// </summary>
        public override void refresh()
        {
            this.recalc_top_elements();
            // The scrollbar starts below the header band.
            this.scrollbar_start_y = this.top_elements.Count() * (small_item_height + spacing_vertical);

            change_crafting_mode();
            // A null list here throws, since every later step reads data.
            data = make_item_list();
            if (data == null)
                throw new NullReferenceException($"this.data null during refresh PHASE: {this.phase}");

            
            sort();
            // When the open slot is secondary, final commands are put before the candidates, so
            // the item can be crafted without choosing a secondary ingredient.
            if (_current_ingredient != null)
            {
                if (_current_ingredient.slot_type == Recipe.RecipeSlotType.Secondary)
                {
                    if(GameLogic.players.Length > 1){
                        // Items with id above 1000 get the place commands only when the row under
                        // the cursor is enabled; equippables and bags get equip commands.
                        if ((2000 < current_recipe_item.id || 1000 < current_recipe_item.id) && current_item_enabled)
                        {
                            // prioritizza la creazione
                            data = craft_order_track_and_place_command_list.Concat(data);
                        }
                        else if (item != null && (item.is_equippable || item.is_bag))
                        {
                            // Questi non sono buildable
                            // prioritizza la creazione + equip
                            data = craft_order_track_and_equip_command_list.Concat(data);
                        }
                        else
                        {
                            data = craft_order_track_command_list.Concat(data);
                        }
                    }else{
                        if ((2000 < current_recipe_item.id || 1000 < current_recipe_item.id) && current_item_enabled)
                        {
                            // prioritizza la creazione
                            data = craft_track_and_place_command_list.Concat(data);
                        }
                        else if (item != null && (item.is_equippable || item.is_bag))
                        {
                            // Questi non sono buildable
                            // prioritizza la creazione + equip
                            data = craft_track_and_equip_command_list.Concat(data);
                        }
                        else
                        {
                            data = craft_track_command_list.Concat(data);
                        }
                    }               
                }
            }
            // Contents are recreated at the new size before drawing.
            create_contents();

            // The scrollbar shows only when rows overflow the page, and takes 8 pixels when shown.
            this.scrollbar_visible = this.page_row_max < this.row_max;
            this.scrollbar_width = (this.scrollbar_visible ? 8 : 0);

            // Header rows are drawn in stack order.
            for (int i = 0; i < top_elements.Count(); i++)
            {
                var temp_item = top_elements.ElementAtOrDefault(i);

                if (temp_item != null)
                {
                    draw_top_item(i, temp_item);
                }
            }

            // Draws from top_row to one row past the page, capped at the list length.
            var item_last = top_row + this.page_row_max + 1;
            item_last = Math.Min(item_last, item_max);
            // Cleared so draw_item records only a create row drawn in this refresh.
            this.rect_button_create = null;
            for (int i = top_row; i < item_last; i++)
            {
                draw_item(i);
            }

            // Keeps the description panel in step with the new list.
            refresh_current_description();

            // Once a recipe is chosen, icons at the top right show where the product will go,
            // worked out as in craft.
            if (phase >= Crafting_Phase.Normal)
            {
                Game_Player player_dest = this.player;

                if (GameLogic.players.Length > 1)
                {
                    var request_player_ind = get_requesting_player_index();
                    // if the actor belongs to another player means we are targeting another player party.
                    if (request_player_ind != -1)
                    {
                        player_dest = GameLogic.players.ElementAtOrDefault(request_player_ind);
                    }

                    if (player_dest == null)
                    {
                        player_dest = this.player;
                    }
                }

                // Batch size, as in craft, for the favorite slot check.
                int crafting_multiplier = Math.Max(1,current_recipe.ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Yields).Sum(x => x.count));
                var colors_of_icon = new List<int>();
                var bags = new List<Game_Inventory.Bag_information>();
                // Computed once here, since every access builds a new item.
                var gen_item = generated_game_baseitem;

                // Same check as craft, so the icon matches where the product will go.
                var favorite_inventory = check_favorite_inventory(gen_item, crafting_multiplier, player_dest.player_index);
                if (favorite_inventory != null && favorite_inventory.available_space_for(gen_item) > 0)
                {
                    // A favorite event is shown with the negative value -template id - 2000, for
                    // example template 5 gives -2005; a favorite actor is shown by its own icon
                    // index.
                    if(Crafting.favorite_actor[player_dest.player_index] <= 0){
                        var event_index = Crafting.favorite_event[player_dest.player_index];
                        var icon_index = GameLogic.map.events[event_index].template.id;
                        colors_of_icon.Add(-icon_index - 2000);
                    }else{                        
                        colors_of_icon.Add(GameLogic.actors[Crafting.favorite_actor[player_dest.player_index]].actor.icon_index);
                    }
               
                }
                else
                {
                    // Same inventories as craft for the current crafting_mode.
                    var s = new List<Game_Inventory>();
                    if (crafting_mode == 0 || crafting_mode == 2)
                    {
                        s.AddRange(player_dest.party.battle_actors.Select(x => GameLogic.actors[x].inventory));

                    }
                    if (crafting_mode == 1 || crafting_mode == 2)
                    {
                        s.AddRange (player_dest.party.additional_inventories);
                    }

                    bags = new List<Game_Inventory.Bag_information>();
                    Game_Inventory[] all_inventories = s.ToArray();
                    // The first bag found decides which owner is shown.
                    bags = player_dest.party.find_bags_allactors_for_item(gen_item, all_inventories);

                    if (bags.Count > 0)
                    {
                        // index_inventory indexes the array built just above.
                        int selected_inventory_index = bags.First().index_inventory;
                        Game_Inventory selected_inventory = all_inventories[selected_inventory_index];

                        // An inventory with an owner actor shows that actor's icon; otherwise the
                        // additional event owning the inventory is looked up.
                        if (selected_inventory.owner_actor != null)
                        {
                            var id_of_player_owner = GameLogic.actors[selected_inventory.owner_actor.actor_id].actor.icon_index;
                            colors_of_icon.Add(id_of_player_owner);
                        }
                        else
                        {
                            var event_inventory = player_dest.party.additional_events.FirstOrDefault(x => x.inventory == selected_inventory);
                            if (event_inventory != null)
                            {
                                colors_of_icon.Add(event_inventory.icon_index);
                            }
                        }
                    }
                }
                // At most one owner icon is collected; each icon drawn moves the next 10 pixels
                // left.
                int x_offset_for_colored_icons = 0;

                if (colors_of_icon.Count > 0)
                {
                    // Reversed so the first entry ends up rightmost.
                    colors_of_icon.Reverse();
                    foreach (var color_icon in colors_of_icon)
                    {
                        draw_icon(color_icon, contents.width - 24 - 2 - x_offset_for_colored_icons, line_height + value_y_to_add);

                        x_offset_for_colored_icons += 10;
                    }
                }
                else
                {
                    // With no known owner a fixed icon is drawn in the owner position.
                    draw_icon(699, contents.width - 24 - 2, line_height + value_y_to_add);
                    x_offset_for_colored_icons += 10;
                }

                // Two more icons are drawn to the left of the owner icons at the same spot.
                draw_icon(1763, contents.width - 24 - 8 - x_offset_for_colored_icons, line_height + value_y_to_add);

                draw_icon(716, contents.width - 24 - 8 - x_offset_for_colored_icons, line_height + value_y_to_add);
            }
            update_scrollbar();
        }

        /// <summary>
        /// Draws one header row: a command shows its item name and count column, a string is drawn
        /// as a label.
        /// </summary>
        void draw_top_item(int i, object temp_item)
        {
            // Labels are strings, so command is null for them.
            var command = temp_item as CraftingItemCommand;

            // Starts from the first list row and moves up past the header band.
            Rect rect = item_rect(0);

            rect.height = small_item_height;

            // Cancels the header offset and the scroll that item_rect applies. Example: 3 headers
            // of height 28 with spacing 4, row 1: item_rect(0) gives base + 96 - doy, and adding
            // (1 - 3) * 32 + doy gives base + 32.
            rect.y += (i - top_elements.Count()) * (small_item_height + spacing_vertical) + doy;

            // Centres a text line within the header height.
            int center_y = (small_item_height - line_height) / 2;
            int y = rect.y + center_y;

            rect.width -= 4;

            if (command != null)
            {
                draw_item_name(command.item, rect.x, y, true, rect.width - 48);
            }
            else
            {
                // Labels are inset 2 pixels on each side and have no count column.
                rect.Inflate(-2, 0);
                draw_text(new Rect(rect.x, y, rect.width, line_height), temp_item.ToString(), 0);
                return;
            }

            // The count column takes the rightmost 48 pixels.
            rect.x = rect.right - 48;
            rect.width = 48;

            // Invalid rows, such as ingredients the party lacks, are drawn in crisis colour and
            // the colour is reset afterwards.
            if (!command.valid)
            {
                change_color(crisis_color);
            }

            

            // Same text rules as draw_item, except category rows show no owned count.
            string ingredients_req_string = "";
            if (command.ingredients_requested > 0)
            {
                ingredients_req_string += $"{((command.ingredients_owned > 0) ? command.ingredients_owned.ToString() : "-")}/{command.ingredients_requested}";
            }
            else if(command.ingredients_owned > 0){
                if(command.phase == Crafting_Phase.Select_Recipe){
                    ingredients_req_string += $"\\I[{owned_icon_index}] "; // Amount ownes rpg icon
                }
                if(command.phase != Crafting_Phase.Select_Category){
                    ingredients_req_string += $"{command.ingredients_owned}";
                }
            }
            
            if(string.IsNullOrWhiteSpace(ingredients_req_string) == false){
                draw_text_ex(rect.x, y, ingredients_req_string, rect.width, line_height, 2, false, 0);
            }

            if (!command.valid)
            {
                change_color(normal_color);
            }

        }

        /// <summary>
        /// Rows that fit below the header band. Example: height 400, padding 12 and two headers of
        /// 28 + 4 leave (400 - 12 - 64) / (32 + 4) = 9 rows.
        /// </summary>
        internal override int page_row_max =>
            (height - padding - this.top_elements.Count() * (small_item_height + spacing_vertical)) / (item_height + spacing_vertical);


        /// <summary>
        /// Builds a new product from the recipe item and the chosen ingredients on each access.
        /// </summary>
        public Game_BaseItem generated_game_baseitem
        {
            get
            {
                // all_ingredients lists the newest first, so it is reversed into the order they
                // were chosen.
                var ingredients = all_ingredients.Reverse().ToArray();
                return GameLogic.implementCrafting(current_recipe_item, ingredients);
            }
        }

        /// <summary>
        /// Ingredient counts double only in unbreakable mode and only for equipment with a positive
        /// base durability; null or any other item returns false.
        /// </summary>
        public bool double_ingredients(BaseItem recipe_item)
        {
            if (!GameLogic.IsUnbreakableMode || recipe_item == null)
            {
                return false;
            }
            var equip = recipe_item as EquipItem;
            if (equip == null)
            {
                return false;
            }
            if (equip.base_max_durability <= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles touch and mouse for the list: taps on the create button, drags that scroll by
        /// whole rows, taps that select the window, and the mouse wheel. Only the first touch
        /// inside the window is handled each frame.
        /// </summary>
        internal override void update_touch_interaction()
        {
            // Touches go to the track editor while it is visible.
            if (window_trackedit != null && window_trackedit.visible)
            {
                return;
            }

            // With no touch held, the drag scroll count starts again from zero.
            if (pressed_touches.Count == 0)
            {
                total_touch_scroll = 0;
            }

            // Attention, if we are scrolling or tapping and we the touch ends
            // we have to check if inside one of tghese zones or not
            clicked_on_craft = false;
            // Only the touch-driven layout and an input not paused for this player reach the touch
            // handling.
            if (!InputManager.direct_mouse_touch_interaction)
            {
                return;
            }
            if (InputManager.sleeping(this.player_index))
            {
                return;
            }
            // Walks a copy of the touch list.
            if(InputManager.game_space_touches == null) throw new NullReferenceException("InputManager.game_space_touches is null part 1");
            foreach (var v in InputManager.game_space_touches.ToArray())
            {
                var pos = getRelativePosition(v.Position);

                // Invalid touches go to the list handler and end any press on the create button.
                if (v.State == TouchLocationState.Invalid)
                {
                    updateListTouch(v, pos);
                    click_started_on_craft = false;
                    continue;
                }

                {
                    // 0) On the scroll bar
                    if (scrollbar_visible && scrollbar_hit(pos, v))
                    {

                    }
                    else
                    {
                        // Touches outside the window end any press on the create button.
                        if (touch_ouside(pos, v))
                        {
                            // Attention, this list does not manage the click,
                            // so it would not remove the select bar
                            // we remove it on the overall game for touch interaction
                            // since we return false here.
                            click_started_on_craft = false;
                        }
                        else
                        {
                            // A touch on the list's special area is handled by
                            // rect_list_interaction, and the loop stops.
                            if(list_special_touch_rect != null && rect_list_interaction(pos, v)){
                                break;
                            }

                            if (data == null)
                                throw new NullReferenceException("this.data");
                            // Only the highlighted command decides whether the create button is
                            // under the touch.
                            var command = data.ElementAtOrDefault(index);
                            if (command == null)
                                return;

                            // The create button is tested on the raw touch position because
                            // rect_button_create is stored in screen coordinates.
                            if (command.phase == Crafting_Phase.Create && this.rect_button_create != null && this.rect_button_create.contains(v.Position))
                            {
                                // Moves the cursor to the first row when the button is touched
                                // with another row highlighted.
                                if (index != 0)
                                {
                                    select_by_touch(0, pos);
                                }

                                // A press zeroes the craft counter and starts the hold; a drag
                                // that began on the button keeps it.
                                if (v.State == TouchLocationState.Pressed)
                                {
                                    item_crafted = 0;
                                    clicked_on_craft = true;
                                    click_started_on_craft = true;

                                }
                                else if (click_started_on_craft && v.State == TouchLocationState.Moved)
                                {
                                    clicked_on_craft = true;
                                }
                                else
                                {
                                    // On release, accept_pressed runs only if nothing was crafted
                                    // during the hold.
                                    if (v.State == TouchLocationState.Released)
                                    {
                                        if (item_crafted == 0)
                                        {
                                            accept_pressed();
                                        }
                                        item_crafted = 0;
                                    }
                                    click_started_on_craft = false;
                                }
                            }
                            else
                            {
                                // Touches elsewhere in the list go to the base list handling.
                                updateListTouch(v, pos);
                                click_started_on_craft = false;
                            }

                            // A release that did not scroll gives this window the focus.
                            if (v.State == TouchLocationState.Released && !scrolling)
                            {
                                if (InputManager.sleeping(0))
                                {
                                    break;
                                }
                                this.select_this_window(false);
                            }
                            else
                            {
                                // Drag scrolling compares this touch with its stored press, over
                                // all pressed touches.
                                foreach (var t in pressed_touches)
                                {
                                    if (t.Id == v.Id && t.Position != v.Position)
                                    {
                                        var dim_y = t.Position.Y - v.Position.Y;
                                        // Whole rows dragged minus rows already scrolled during
                                        // this hold. Example: item_height 32, a 100-pixel drag
                                        // gives 3 steps; dragging on to 130 gives 4 - 3 = 1 more.
                                        int steps_to_scroll = ((int)dim_y / item_height) - total_touch_scroll;
                                        if (steps_to_scroll != 0)
                                        {
                                            if (steps_to_scroll > 0)
                                            {
                                                while (steps_to_scroll > 0)
                                                {
                                                    this.top_row_down_public();
                                                    steps_to_scroll--;
                                                    total_touch_scroll++;
                                                }
                                            }
                                            else if (steps_to_scroll < 0)
                                            {
                                                while (steps_to_scroll < 0)
                                                {
                                                    this.top_row_up_public();
                                                    steps_to_scroll++;
                                                    total_touch_scroll--;
                                                }
                                            }
                                            // Marks the touch as scrolling so its release does not
                                            // count as a tap.
                                            scrolling = true;
                                        }
                                    }
                                }
                            }
                        }
                        // Only the first touch inside the window is handled.
                        break;
                    }
                }
            }

            if(InputManager.game_space_touches == null) throw new NullReferenceException("InputManager.game_space_touches is null part 2");
            // Forgets pressed touches that are no longer active.
            for (int i = 0; i < pressed_touches.Count; i++)
            {
                TouchLocation p_touch = pressed_touches[i];
                if (!InputManager.game_space_touches.Any(x => x.Id == p_touch.Id && x.State != TouchLocationState.Invalid))
                {
                    pressed_touches_id.Remove(p_touch.Id);
                    var id = pressed_touches.FindIndex(x => x.Id == p_touch.Id);
                    if (id >= 0)
                        pressed_touches.RemoveAt(id);
                }
            }

            // One cursor move per wheel step; for example a wheel of -2 moves the cursor down
            // twice.
            if (InputManager.mouse_wheel != 0)
            {
                if (InputManager.mouse_wheel > 0)
                {
                    for (int i = 0; i != InputManager.mouse_wheel; i++)
                    {
                        cursor_up();
                    }
                }
                else
                {
                    for (int i = 0; i != InputManager.mouse_wheel; i--)
                    {
                        cursor_down();
                    }
                }
                return;
            }

        }

        /// <summary>
        /// Moves the cursor without range checks, then updates the cursor rectangle and the
        /// description.
        /// </summary>
        public override void select(int iindex)
        {
            _index = iindex;
            data_selected = iindex;
            update_cursor();
            refresh_current_description();
        }

        /// <summary>
        /// Covers every row when cursor_all is set; a negative index hides the cursor.
        /// </summary>
        internal override void update_cursor()
        {
            if (cursor_all)
            {
                // Resets top_row, and that setter redraws the window.
                cursor_rect.set(0, 0, contents.width, this.row_max * item_height);
                top_row = 0;
            }
            else if (_index < 0)
            {
                cursor_rect.empty();
            }
            else
            {
                // Scrolls the highlighted row into view before sizing the cursor to it, grown 2
                // pixels across and 3 down, and shifted 2 pixels left.
                ensure_cursor_visible();
                cursor_rect.set(this.item_rect(_index));
                cursor_rect.inflate(2, 3);
                cursor_rect.offset(-2, 0);
            }
        }

        /// <summary>
        /// Updates the description panel. Before a recipe is chosen it shows the highlighted recipe
        /// or category; once one is chosen it shows the recipe item with the ingredients chosen so
        /// far plus the highlighted candidate.
        /// </summary>
        void refresh_current_description()
        {
            if (this.description_window == null)
            {
                return;
            }

            // Before a recipe is chosen the ingredient lists are emptied.
            if (this.current_recipe_item == null)
            {
                description_window.amount = 0;
                description_window.curr_primary_item.Clear();
                description_window.curr_secondary_item.Clear();
                
                if (item_command != null && item_command.phase == Crafting_Phase.Select_Recipe)
                {
                    // The amount shown is the sum of the recipe's Yields slots.
                    description_window.amount = item_command.item.@object.get_recipe().ingredients.Where(x => x.slot_type == Recipe.RecipeSlotType.Yields).Sum(x => x.count);

                    // A tracked recipe passes its item twice.
                    if(IsTrackedRecipe()){
                        description_window.set_reference_item(item_command.item, item_command.item);
                    }else{
                        description_window.set_reference_item(item_command.item);
                    }
                    
                }
                else if (index >= this.data.Count())
                {
                    // An index past the end shows the first row's description.
                    description_window.set_reference_item(this.data.ElementAt(0).category_description);
                }
                else
                {
                    description_window.set_reference_item(this.data.ElementAt(index).category_description);
                }
                
                
            }
            else
            {
                // Chosen ingredients are listed from oldest to newest.
                description_window.curr_primary_item =
                    this.selection_stack
                        .Reverse()
                        .Where(x => x.phase == Game.Crafting_Phase.Select_Primary_Ingredient)
                        .Select(x => x.item)
                        .ToList();
                // The highlighted candidate is shown as if already chosen, so the preview follows
                // the cursor.
                if (item_command != null && item_command.item != null && item_command.phase == Game.Crafting_Phase.Select_Primary_Ingredient)
                {
                    description_window.curr_primary_item.Add(item_command.item);
                }

                description_window.curr_secondary_item =
                    this.selection_stack
                        .Reverse()
                        .Where(x => x.phase == Game.Crafting_Phase.Select_Secondary_Ingredient)
                        .Select(x => x.item)
                        .ToList();
                if (item_command != null && item_command.item != null && item_command.phase == Game.Crafting_Phase.Select_Secondary_Ingredient)
                {
                    description_window.curr_secondary_item.Add(item_command.item);
                }

                // The panel is given a fresh item built from the recipe item.
                description_window.set_reference_item(new Game_BaseItem(this.current_recipe_item));
                // When the preview has variable ingredients, its icon is drawn at the top-left of
                // the list, vertically centred in a header row.
                if (description_window.preview_item != null && description_window.preview_item.crafted_properties != null && description_window.preview_item.crafted_properties.variable_ingredients.Length > 0)
                {
                    int both_icon_center_height = (small_item_height /2) - 12;

                    draw_item_icon(description_window.preview_item, 0, 2+ both_icon_center_height, true, true);
                }
            }
        }
    }
}
