/*
 * Builds and runs a per-player inventory menu layer drawn over the map scene. It lays out grid
 * windows for choosing an actor, previewing it, its stats, its equipment, its items and its bags,
 * plus the attached event's container or shop stock when there is one. It wires their selection
 * events to the layer's handlers and restores the last cursor position when reopened. One of three
 * constructors picks the mode (restore, container with an optional take-only flag, or shop driven
 * by rules), and start must then run to create windows, size the bounds and place the cursor.
 * terminate undoes the map UI changes, detaches input handlers and cancels pending operations
 * before the base teardown.
 */
namespace PELRILOR.Scene {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PELRILOR.Base;
    using PELRILOR.Drawing;
    using PELRILOR.Game;
    using PELRILOR.Input;
    using PELRILOR.Rpg;
    using PELRILOR.SpriteSet;
    using PELRILOR.Sprites;
    using PELRILOR.Windows;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input.Touch;
    public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase {
        /// <summary>
        /// Set in start from master_scene; it is null when the layer does not sit on a map scene.
        /// </summary>
        private Scene_Map scene_map;

        private Window_Inventory2_ActorChange actor_change_window;
        private Window_Inventory2_ActorPreview actor_preview_window;
        private Window_Inventory2_ActorStats actor_stats_window;
        private Window_Inventory2_EquipGrid equip_grid_window;
        private Window_Inventory2_ItemGrid item_grid_window;
        private Window_Inventory2_BagGrid bag_grid_window;
        private Window_Inventory2_OtherEvent other_window;
        private Window_Command_InventoryOptions pop_options_window;
        private Window_Split_Number pop_split_window;
        private Window_Shop_Number pop_shop_window;
        private Window_Command_ActorChoice pop_actors_window;
        private Window_Favorite fav_window;
        private Window_Craft_Description window_confronto_1;
        private Window_Craft_Description window_confronto_2;
        private Window_Craft_Description description_window_right;
        private Window_Craft_Description actor_detailed_window;
        private Window_Command target_player_window;
        private Window_OrderParty orderparty_window;
        private Window_QuestName small_quest_window;
        private Window_Command crafting_categories_window;

        private Window_Resign resign_window;

        /// <summary>
        /// Grid windows that share this layer's viewport. other_window is added only when an event
        /// is attached.
        /// </summary>
        private List<Window_InventoryGrid_Base> inventory_windows;
        private Window_DB_Base item_inspected_window;
        private Window_InventoryGrid_Base origin_window;
        /// <summary>
        /// Non-null while an operation is pending. terminate_part1 keeps calling cancel_operation
        /// until it is null again.
        /// </summary>
        public object[] operation_data;
        private Window_InventoryGrid_Base grid_selected;
        private Window_InventoryGrid_Base window_cursor_on_for_dragdrop;

        private Window_InventoryGrid_Base old_window_cursor_on_for_dragdrop;
        private Window_Help pop_useitem_help_window;
        private List<Sprite> effect_sprites;
        private List<Sprite_to_destination_coords> sprite_move_to_destination;
        /// <summary>
        /// Redraws the floating price box for the slot under the cursor in the given window, or
        /// hides it when that slot shows no price.
        /// </summary>
        public void draw_price_item(Window_InventoryGrid_Base window) {
            // The sprite is created once and reused. Its viewport and z come from the first window
            // passed in, with z one above so the box draws over that grid.
            if (this.sprite_price_item == null) {
                this.sprite_price_item = Sprite.Create();
                this.sprite_price_item.viewport = window.viewport;
                this.sprite_price_item.visible = true;
                // The box is 96x32, and the cost text below is drawn from x 4 with width 88 to fit
                // inside it.
                AdvancedBitmap bmp = new AdvancedBitmap(96, 32, 0);

                this.sprite_price_item.bitmap = bmp;

                this.sprite_price_item.oy = 0;
                this.sprite_price_item.ox = 0;
                this.sprite_price_item.z = window.z + 1;
            }
            this.sprite_price_item.bitmap.clear();
            Game_BaseItem item;
            // The item is read according to the window type. The item grid reads the current
            // bag_index, the equipment grid reads the owner actor's equip slot, and any other
            // window is treated as the event window and read from bag 0.
            if (window is Window_Inventory2_ItemGrid) {
                item = ((window as Window_Inventory2_ItemGrid).inventory.item_at_slot(this.bag_index, window.selected_index));
            } else if (window is Window_Inventory2_EquipGrid) {
                item = (inventory.owner_actor.get_equip(window.selected_index));
            } else {
                item = ((window as Window_Inventory2_OtherEvent).inventory.item_at_slot(0, window.selected_index));
            }
            // A nil item here is logged as unexpected, but the check below still hides the box for
            // it.
            if (item != null && item.is_nil) {
                MyDebug.LogMessage(6, string.Format("Gameitem cannot be nil window: {0} slot: {1}", window.GetType(), window.selected_index));
            }
            // The box is hidden for an empty or nil slot, for an item the shop check rejects, or
            // for a tag-70 item in the player's item grid.
            if (item == null || item.is_nil || !this.check_item_enabled_shop(item, this.shop_mode) || (item.has_tag(70) && window is Window_Inventory2_ItemGrid)) {
                this.sprite_price_item.visible = false;
                return;
            }
            this.sprite_price_item.visible = true;

            // Paints the background with the source window's own back settings, so the price box
            // matches that window's look.
            GraphicsWindowHelpers.window_back(
                   this.sprite_price_item.bitmap,
                   this.sprite_price_item.bitmap.width,
                   this.sprite_price_item.bitmap.height,
                   window.back_filename,
                   window.back_player_index,
                   window.back_recolor,
                   Bitmap.ui_color(3, "gui_window_game"),
                   window.back_texture_index,
                   0
                   );
            if (item != null) {
                Item currency_item;
                // Cost is computed for a quantity of 1. The flag is true for the player's item and
                // equipment grids and false for the event window. The currency item comes back
                // through the out parameter, and its icon index is embedded as an \I[...] code
                // after the number.
                int cost = Window_Shop_Number.calc_cost(1, this.player_index, window is Window_Inventory2_ItemGrid || window is Window_Inventory2_EquipGrid, this.shop_rules, this.other_window.@event.id, item, out currency_item);
                (this.sprite_price_item.bitmap as AdvancedBitmap).draw_text_ex(4, 0, string.Format(" {0} \\I[{1}]", cost, currency_item.icon_index), 88, 32);
            }
        }
        /// <summary>
        /// Draws first, then lets the window place the sprite next to its selected cell. The order
        /// matters because draw_price_item may be the call that creates the sprite.
        /// </summary>
        public void positionate_sprite_price_item(Window_InventoryGrid_Base window) {
            this.draw_price_item(window);
            window.positionate_sprite_price_item(this.sprite_price_item);
        }

        private Sprite hint_sprite_show_chest,hint_sprite_shift_chest_left,hint_sprite_shift_chest_right, sprite_price_item, move_sprite;
        private Sprite_Character actor_sprite;
        private Game_Actor hovered_actor_target;


        private Game_Event moving_otherwindow_start_event;
        private List<Game_BattleMessage> gpMessages = new List<Game_BattleMessage>();
        /// <summary>
        /// Commands refused while on a boat; only Throw is listed.
        /// </summary>
        private List<Inventory_Command> invalid_command_on_boat = new List<Inventory_Command>() { Inventory_Command.Throw };
        /// <summary>
        /// Yields the layer's windows lazily, one at a time. Entries can be null, for example
        /// other_window when no event is attached, or popups that have not been created.
        /// </summary>
        internal override IEnumerable<Window_Base> get_all_windows() {
            yield return actor_change_window;
            yield return actor_preview_window;
            yield return actor_stats_window;
            yield return equip_grid_window;
            yield return item_grid_window;
            yield return bag_grid_window;
            yield return other_window;
            yield return pop_options_window;
            yield return pop_split_window;
            yield return pop_shop_window;
            yield return pop_actors_window;
            yield return fav_window;
            yield return orderparty_window;
            yield return actor_detailed_window;
            yield return window_confronto_1;
            yield return window_confronto_2;
            yield return description_window_right;
            yield return target_player_window;
            yield return small_quest_window;
        }

        /// <summary>
        /// Drops the references to the layer's windows so they can be rebuilt.
        /// </summary>
        protected override void clear_all_windows() {
            this.actor_change_window = null;
            this.actor_preview_window = null;
            this.actor_stats_window = null;
            this.equip_grid_window = null;
            this.item_grid_window = null;
            this.bag_grid_window = null;
            this.other_window = null;
            this.pop_options_window = null;
            this.pop_split_window = null;
            this.pop_shop_window = null;
            this.pop_actors_window = null;
            this.fav_window = null;
            this.orderparty_window = null;
            this.actor_detailed_window = null;
            this.window_confronto_1 = null;
            this.window_confronto_2 = null;
            this.description_window_right = null;
            this.small_quest_window = null;
        }

        private List<Tuple<int, bool>> actor_equip_changed = new List<Tuple<int, bool>>();

        /// <summary>
        /// Starts at -1, below any valid slot index.
        /// </summary>
        private int last_selected_item_index_for_price = -1;
        private Game_Character actor_character;

        private Rpg.Animation animation;

        private Game_Actor actor;

        /// <summary>
        /// bag_index is the bag that draw_price_item uses to read items from the item grid.
        /// </summary>
        int bag_index, equipment_index, slot_index;
        private Game_Event other_event;

        private Game_Event[] additional_events;
        private Game_Inventory inventory, other_inventory;
        private Game_BaseItem selected_item;

        private bool restore_scenelayer;

        /// <summary>
        /// When true, the event's inventory may only be taken from. Restore reads it from the
        /// stored record, and the shop constructor derives it from a SpecialRule with data_id 1.
        /// </summary>
        private bool other_inv_is_take_only;
        private bool shop_mode;
        private List<ShopRule> shop_rules;
        private bool shop_selling;
        private int shop_currency_id;
        /// <summary>
        /// Filled by calc_cost in the shop constructor. check_item_enabled_shop compares against it
        /// so the currency itself is never traded.
        /// </summary>
        private Item shop_currency_item;

        private bool compact_mode;
        private bool operation_player_is_moving_item;
        private Vector2 animation_source_coords;
        private bool animation_initialized;

        private Windows.Control last_control;


        private bool options_change;
        private bool overlap_hints;

        private bool survival_state_changed;

        private int start_actor;
        private int index_from_fav;

        /// <summary>
        /// Restore or plain-open constructor. On restore it reopens the event saved in
        /// stored_inventory_layer_event_ids; otherwise it resets that record to a pair of zeros.
        /// </summary>
        public SceneLayer_Inventory2(int player_index, bool restore, bool doompedia_open, int start_actor) : base(player_index) {
            // Menu value 7 is what start checks on restore to reopen the bag-grid popup with the
            // Doompedia table.
            if (doompedia_open) {
                this.player.last_selected_inventory_menu = 7;
            }
            this.restore_scenelayer = restore;
            this.start_actor = start_actor;
            if (restore) {
                // The record holds the event id at index 0 and the take-only flag (1 or 0) at
                // index 1; the container constructor writes it.
                int[] stored_ids = stored_inventory_layer_event_ids[player_index];
                this.other_inv_is_take_only = stored_ids[1] != 0;
                this.other_event = GameLogic.map.events[stored_ids[0]];
                // The null-conditional keeps other_inventory null when the stored id maps to no
                // event.
                this.other_inventory = this.other_event?.inventory;
                return;
            }
            stored_inventory_layer_event_ids[player_index] = new int[2];
        }

        /// <summary>
        /// Container constructor. It records the event id and take-only flag so that a later
        /// restore can reopen the same container.
        /// </summary>
        public SceneLayer_Inventory2(int player_index, int event_id, bool take_only, int start_actor = -1) : base(player_index) {
            this.other_inv_is_take_only = take_only;
            this.restore_scenelayer = false;
            this.start_actor = start_actor;
            this.other_event = GameLogic.map.events[event_id];
            this.other_inventory = this.other_event?.inventory;
            stored_inventory_layer_event_ids[player_index] = new int[] { event_id, take_only ? 1 : 0 };
        }

        /// <summary>
        /// Shop constructor. shop_parameters must contain a Currency rule, because that rule's
        /// data_id is read directly.
        /// </summary>
        public SceneLayer_Inventory2(int player_index, int event_id, List<ShopRule> shop_parameters, int start_actor = -1) : base(player_index) {
            this.other_inv_is_take_only = shop_parameters.Any(x => x.code == ShopRule.RuleCode.SpecialRule && x.data_id == 1);
            this.start_actor = start_actor;
            this.other_event = GameLogic.map.events[event_id];
            this.other_inventory = this.other_event?.inventory;
            this.restore_scenelayer = false;
            ShopRule currency_rule = shop_parameters.FirstOrDefault(x => x.code == ShopRule.RuleCode.Currency);
            this.shop_currency_id = currency_rule.data_id;
            // The event's stock is sorted by the shop currency before any window reads it.
            this.other_inventory?.sort_inventory_shop(this.shop_currency_id, true);
            this.shop_mode = true;
            this.shop_rules = shop_parameters;
            // Called with quantity 0 and a null item only to obtain the currency item through the
            // out parameter.
            Window_Shop_Number.calc_cost(0, player_index, false, this.shop_rules, event_id, null, out this.shop_currency_item);
            // The stored record is reset to zeros rather than set to the shop event's id.
            stored_inventory_layer_event_ids[player_index] = new int[2];
        }

        public void set_origin(int x, int y) {
        }

        internal override void dispose_main_viewport() {
            base.dispose_main_viewport();
        }

        private int selected_stat;

        private bool detailed_control_clicked;
        private int index_dragdrop;
        private int old_index_dragdrop;
        /// <summary>
        /// The drag-drop timer starts full, at max_timer_dragdrop.
        /// </summary>
        private int timer_dragdrop = max_timer_dragdrop;
        private bool sprite_null_error_logged = false;
        private bool player_blocked_by_window;
        private bool drag_drop_started;
        private DateTime time_init_drag;
        private Vector2 init_position_drag;

        private bool flick_operation_started;
        private bool showing_detailed_stats;

        /// <summary>
        /// Sets up map UI state and input, builds the windows, sizes the layer and then places the
        /// cursor. Window creation must come before the size reads and the selection calls below.
        /// </summary>
        internal override void start() {
            base.start();
            // Marks this player as in the inventory; terminate_part1 clears the flag.
            GameLogic.temp.in_inventory[this.player_index] = true;
            this.scene_map = master_scene as Scene_Map;
            if (this.scene_map != null) {
                // Moves the player's message window into this viewport at depth 210, above the
                // layer viewport's z of 205, so messages stay visible. terminate_part1 puts it
                // back.
                if (this.scene_map.message_windows[this.player_index] != null) {
                    this.scene_map.message_windows[this.player_index].set_depth_params(this.viewport, 210);
                }
            }

            // With touch UI, every existing gesture handler is cleared and only the flick handler
            // is registered.
            if (InputManager.touch_interaction_ui) {
                InputManager.gesture_handlers.Clear();
                InputManager.gesture_handlers.Add(GestureType.Flick, manager_flick);
            }
            if (GameLogic.IsSurvivalMode) {
                Scene_Map scene = this.scene_map;
                if (scene != null) {
                    // Party states are turned off in shop mode. Otherwise they stay on only when
                    // no event is attached.
                    if (this.shop_mode) {
                        scene.toggle_party_states_for_player(this.player_index, false);
                    }
                    else {
                        scene.toggle_party_states_for_player(this.player_index, this.other_event == null);
                    }
                }
            }
            this.add_handlers();

            // A touch-friendly UI hides the clock. Otherwise, in singleplayer, the quickslot actor
            // state sprites are hidden; terminate_part1 turns them back on.
            if (InputManager.touch_friendly_ui) {
                if (!scene_map.clock_spriteset.Hidden) {
                    scene_map.clock_spriteset.hide();
                }
            }
            else if (this.singleplayer) {
                scene_map.quickslot_windows[player_index].show_actor_state_sprites = false;
            }
            viewport.z = 205;
            
            // Registers this layer as the player's open inventory scene.
            player_to_open_scene_inventory[player_index] = this;
            this.create_all_windows();
            
            // Height is the three stacked grids plus two gaps. For example, with a spacing of 6
            // the gaps add 12, and a vertical singleplayer clock adds a further 24.
            int height = equip_grid_window.height + item_grid_window.height + bag_grid_window.height + 2 * this.window_spacing;
            if (singleplayer && scene_map.clock_spriteset.vertical) {
                height += 24;
            }
            int input = InputManager.player_to_input_index[player_index];
            // Width is the actor column plus the equipment column and one gap, plus another gap
            // and the event window when there is one.
            int width = actor_change_window.width + equip_grid_window.width + window_spacing;
            if (other_window != null) {
                width += window_spacing + other_window.width;
            }
            this.setBounds(input, width, height);
            int selected_actor = 0, selected_bag = 0;
            // On restore, the last actor is used only if it is still a battle actor, otherwise the
            // first one. A positive start_actor is used as given. ElementAtOrDefault yields 0 for
            // an empty party.
            if (restore_scenelayer) {
                selected_actor = this.player.last_selected_actor;
                if (selected_actor == 0 || !this.party.battle_actors.Contains(selected_actor)) {
                    selected_actor = this.party.battle_actors.ElementAtOrDefault(0);
                }
                else {
                    selected_bag = this.player.last_selected_bag;
                }
            }
            else if (start_actor > 0) {
                selected_actor = start_actor;
            }
            else {
                selected_actor = this.party.battle_actors.ElementAtOrDefault(0);
            }
            this.select_actor(selected_actor);
            // The bag always comes from the player's last selected bag.
            this.select_bag(this.player.last_selected_bag);
            // Restore brings back the saved slot. Otherwise the cursor starts on chest slot 0 when
            // an event is attached, or else on item grid slot 0.
            if (restore_scenelayer) {
                this.restore_selected_slot();
            }
            else if (this.other_event != null) {
                this.select_chest_slot(0);
            }
            else {
                WindowManager.Select(this.player_index, this.item_grid_window);
                this.select_slot(0);
            }


            // On restore, the saved menu value reopens its popup. Values 7 and 8 apply when the
            // bag grid is selected, and 9 when the actor change window is selected.
            if (this.restore_scenelayer) {
                bool show_popup = true;
                if (this.bag_grid_window.selected) {
                    if (player.last_selected_inventory_menu == 7) {
                        this.setup_window_options(player.actor, 1, Control_ImageTable.TableType.Doompedia);
                    } else if (player.last_selected_inventory_menu == 8) {
                        this.setup_window_options(player.actor, 1, Control_ImageTable.TableType.Phone);
                    } else {
                        show_popup = false;
                    }
                } else if (this.actor_change_window.selected) {
                    if (player.last_selected_inventory_menu == 9) {
                        this.setup_window_options(player.actor, 1, Control_ImageTable.TableType.Actors);
                    } else {
                        show_popup = true;
                    }
                }
                if (show_popup) {
                    if (this.pop_options_window != null) {
                        // The saved option index is applied only when it lies inside the options
                        // list. An out-of-range value is logged and falls back to 0.
                        if (this.pop_options_window.options_list.Count == 0) {
                            MyDebug.LogError(7, $"Unexpected behaviour, pop_options_window has no options https://tracker.example/c/inventory-options-out-of-range", new IndexOutOfRangeException());
                        } else if (this.player.last_selected_option >= this.pop_options_window.options_list.Count || this.player.last_selected_option < 0) {
                            MyDebug.LogError(7, $"Unexpected behaviour, player.last_selected_option:{this.player.last_selected_option}/{this.pop_options_window.options_list.Count} " +
                                $"[{string.Join(";", this.pop_options_window.options_list.Select(x => x.Key))}]: https://tracker.example/c/inventory-options-out-of-range", new IndexOutOfRangeException());
                            this.pop_options_window.index = 0;
                        } else {
                            this.pop_options_window.index = this.player.last_selected_option;
                        }
                    }
                    if (this.pop_options_window != null) {
                        // The popup is set fully open at once and slides from the right.
                        this.pop_options_window.openness = 255;
                        this.pop_options_window.transitionBehav = TransitionBehaviour.right;
                    }
                }
            }
            // Cleared so that later logic treats the layer as freshly opened.
            this.restore_scenelayer = false;
        }

        /// <summary>
        /// Decodes player.last_selected_slot. A negative value means the event window. The absolute
        /// value is actor*1000000 + bag*1000 + slot code. A slot code of 300 or more means the
        /// actor change window, 200 or more the equipment grid, 100 or more the bag grid, and below
        /// 100 the item grid. For example, -2003005 gives event window, actor 2, bag 3, slot 5, and
        /// 1000215 gives actor 1, bag 0, equipment slot 15.
        /// </summary>
        private void restore_selected_slot() {
            bool other = false;
            int item_from_other = this.player.last_selected_slot;
            if (this.player.last_selected_slot < 0) {
                item_from_other = -this.player.last_selected_slot;
                other = true;
            }
            int selected_actor = item_from_other / 1000000;
            int selected_bag = (item_from_other % 1000000) / 1000;
            int selected_slot = item_from_other % 1000;

            bool select_bag_slot = false;
            bool select_equip = false;
            bool select_actorchange = false;

            // After 300 is subtracted, the 200 and 100 checks still run. The actor change branch
            // below takes priority whenever its flag is set.
            if (selected_slot >= 300) {
                select_actorchange = true;
                selected_slot -= 300;
            }
            if (selected_slot >= 200) {
                select_equip = true;
                selected_slot -= 200;
            } else if (selected_slot >= 100) {
                select_bag_slot = true;
                selected_slot -= 100;
            }
            // The actor and bag are applied before any window is focused, so the focused grid
            // already shows the right contents.
            this.select_actor(selected_actor);
            this.select_bag(selected_bag);
            // The event-window case applies only if that window exists; otherwise the later
            // branches decide the target.
            if (other && this.other_window != null) {
                WindowManager.Select(this.player_index, this.other_window);
                this.other_window.select_slot(selected_slot);
            } else if (select_actorchange) {
                WindowManager.Select(this.player_index, this.actor_change_window);
                this.actor_change_window.select(selected_slot, true);
            } else if (select_bag_slot) {
                WindowManager.Select(this.player_index, this.bag_grid_window);
                // In the bag grid the slot index is the bag index, so the bag is switched as well
                // as the cursor moved.
                this.select_bag(selected_slot);
                this.bag_grid_window.select(selected_slot);
            } else if (select_equip) {
                WindowManager.Select(this.player_index, this.equip_grid_window);
                this.select_equipment(selected_slot);
                this.equip_grid_window.select(selected_slot);
            }
            else {
                WindowManager.Select(this.player_index, this.item_grid_window);
                this.select_slot(selected_slot);
            }

        }

        /// <summary>
        /// Registered as the flick gesture handler in start; its body is empty.
        /// </summary>
        private void manager_flick(GestureSample obj) {
        }

        /// <summary>
        /// The drag-drop handler is added only for player 0. terminate_part1 detaches it through
        /// DetachAllHandlersFrom.
        /// </summary>
        private void add_handlers() {
            if (this.player_index == 0) {
                InputManager.AddHandler(new DragOperation(this.update_dragdrop, this.end_dragdrop), this);
            }
        }

        /// <summary>
        /// Chooses a spacing profile, creates the grid windows and wires their events. It adds the
        /// event window when needed, and in singleplayer survival it shifts the layer clear of the
        /// survival GUI.
        /// </summary>
        private void create_all_windows() {
            // Multiplayer at 1280 wide or 720 high or less uses the compact profile: no window
            // spacing, cell spacing 2, and a 3x7 event grid. These are static fields, so they
            // apply to every window of those classes.
            if (!this.singleplayer && (GraphicSettings.render_width <= 1280 || GraphicSettings.render_height <= 720)) {
                this.window_spacing = 0;
                this.compact_mode = true;
                this.overlap_hints = GameLogic.players.Length > 2;
                Window_InventoryGrid_Base.cell_spacing = 2;
                Window_InventoryGrid_Base.xtra_spacing = 0;
                Window_Inventory2_OtherEvent.x_cells = 3;
                Window_Inventory2_OtherEvent.y_cells = 7;
            }
            else {
                if (this.singleplayer) {
                    this.window_spacing = 6;
                    Window_InventoryGrid_Base.cell_spacing = 4;
                }
                else {
                    this.window_spacing = 3;
                    Window_InventoryGrid_Base.cell_spacing = 3;
                }
                this.compact_mode = false;
                this.overlap_hints = !this.singleplayer;
                Window_InventoryGrid_Base.xtra_spacing = 2;
                Window_Inventory2_OtherEvent.x_cells = 4;
                Window_Inventory2_OtherEvent.y_cells = 5;
            }
            // On a map scene the quick bar is blocked, and in singleplayer the clock stops taking
            // input.
            if (SceneManager.scene is Scene_Map) {
                this.player.block_quick_bar(true);
                if (this.singleplayer) {
                    this.scene_map.clock_spriteset.interaction_enabled = false;
                }
            }
            this.sprite_move_to_destination = new List<Sprite_to_destination_coords>();
            this.actor_change_window = new Window_Inventory2_ActorChange(this.player_index);
            this.actor_preview_window = new Window_Inventory2_ActorPreview(this.player_index, this.compact_mode, this.viewport);
            this.actor_stats_window = new Window_Inventory2_ActorStats(this.player_index, this.compact_mode);
            this.equip_grid_window = new Window_Inventory2_EquipGrid(this.player_index);
            this.item_grid_window = new Window_Inventory2_ItemGrid(this.player_index, this.compact_mode, this.check_item_enabled_shop);
            this.bag_grid_window = new Window_Inventory2_BagGrid(this.player_index, this.compact_mode, this.shop_currency_id);
            this.inventory_windows = new List<Window_InventoryGrid_Base>();
            this.inventory_windows.Add(this.actor_change_window);
            this.inventory_windows.Add(this.actor_preview_window);
            this.inventory_windows.Add(this.actor_stats_window);
            this.inventory_windows.Add(this.equip_grid_window);
            this.inventory_windows.Add(this.item_grid_window);
            this.inventory_windows.Add(this.bag_grid_window);
            foreach (Window_InventoryGrid_Base window in this.inventory_windows) {
                window.viewport = this.viewport;
            }
            // Actor change, equipment, item and bag windows route mouse or touch actions to
            // accept_pressed; each window's cursor moves go to its own selection handler.
            this.actor_change_window.command_actor_change += this.select_actor;
            this.actor_change_window.command_select += this.hover_actor;
            this.actor_change_window.action_via_mouse_or_touch += this.accept_pressed;
            // Changing the actor clears the selected item and propagates that to the other
            // windows.
            this.actor_change_window.selected_changed += this.unselect_item;
            this.actor_preview_window.command_select += this.hover_char;
            this.actor_stats_window.command_select += this.hover_stat;
            this.equip_grid_window.command_select += this.select_equipment;
            this.equip_grid_window.action_via_mouse_or_touch += this.accept_pressed;
            this.item_grid_window.command_select += this.select_item;
            this.item_grid_window.action_via_mouse_or_touch += this.accept_pressed;
            this.bag_grid_window.command_select += this.select_bag;
            this.bag_grid_window.action_via_mouse_or_touch += this.accept_pressed;
            // Same width as start computes, needed here to center the layer in survival mode.
            int width = this.actor_change_window.width + this.equip_grid_window.width + this.window_spacing;
            this.player.refresh_crafting_tags_around(this.other_event);
            if (this.other_event != null) {
                // Extra events are linked only for an event the player placed. The left and right
                // click handlers are wired only when such events exist.
                if (this.other_event.IsPlacedByPlayer()) {
                    this.additional_events = this.party.additional_events;
                }
                this.other_window = new Window_Inventory2_OtherEvent(this.player_index, this.other_event, this.additional_events, this.compact_mode, this.check_item_enabled_shop, this.shop_currency_id, this.viewport);
                this.inventory_windows.Add(this.other_window);
                this.other_window.command_select += this.select_chest_item;
                this.other_window.action_via_mouse_or_touch += this.accept_pressed;
                if (this.additional_events != null && this.additional_events.Length != 0) {
                    this.other_window.left_clicked += this.other_window_left_click;
                    this.other_window.right_clicked += this.other_window_right_click;
                }
                width += this.window_spacing + this.other_window.width;
                if (GameLogic.options.zoom_ui && this.scene_map != null) {
                    this.scene_map.hide_show_track(this.player_index, true);
                }
            }
            if (GameLogic.options.zoom_windows) {
                this.change_viewport_zoom_and_transform(new List<Viewport>() { this.viewport });
            }
            if (GameLogic.IsSurvivalMode && this.singleplayer) {
                Spriteset_SurvivalGUI survival_gui = this.scene_map.survival_spritesets[this.player_index];
                Vector2 gui_right;
                if (survival_gui.detailed_mode) {
                    // Finds the survival GUI's right edge in screen pixels. Detailed mode measures
                    // X + 24 + 4 + text_width instead of the full width.
                    gui_right = Vector2.Transform(new Vector2(survival_gui.X + 24 + 4 + Spriteset_SurvivalGUI.text_width, 0f), survival_gui.viewport.draw_transform);
                }
                else {
                    gui_right = Vector2.Transform(new Vector2(survival_gui.X + survival_gui.Width, 0f), survival_gui.viewport.draw_transform);
                }
                gui_right.X -= GraphicSettings.safezone_offset_left_px;
                int available_width = GraphicSettings.render_width - GraphicSettings.safezone_offset_left_px - GraphicSettings.safezone_offset_right_px;
                // For example, with 1200 px available and a scaled width of 800, free space is 400
                // and the centered left edge is 200. A GUI edge at 260 gives an offset of 60. A
                // GUI edge at 450 exceeds the free space, so the offset stays 0 and the GUI is
                // hidden.
                float free_space = available_width - width * this.viewport.zoom;
                float centered_x = free_space / 2f;
                if (centered_x < gui_right.X) {
                    if (free_space > gui_right.X) {
                        this.scene_offset_x = (int)(gui_right.X - centered_x);
                    }
                    else {
                        this.scene_offset_x = 0;
                        survival_gui.hide();
                    }
                }
            }
            if (this.singleplayer) {
                this.small_quest_window = new Window_QuestName(this.viewport);
                // The small quest window starts hidden while the map is already showing a quest
                // message.
                if (this.scene_map.spriteset.is_questmessage_visible()) {
                    this.small_quest_window.hide();
                }
            }
        }

        /// <summary>
        /// Handler for the actor change window's selected_changed event.
        /// </summary>
        private void unselect_item(object sender, EventArgs e) {
            this.selected_item = null;
            this.propagate_item_selection();
        }

        /// <summary>
        /// Lays out the actor column on the left and the equipment, item and bag grids stacked to
        /// its right. The event window goes further right.
        /// </summary>
        protected override void reposition(bool x_shift_right, bool y_shift_down) {
            this.actor_change_window.x = this.bounds.x;
            this.actor_change_window.y = this.bounds.y;
            // In multiplayer survival without an event window, the actor column shifts 48 px in
            // the direction given by x_shift_right.
            if (GameLogic.players.Length > 1 && GameLogic.IsSurvivalMode && this.other_window == null) {
                if (x_shift_right) {
                    this.actor_change_window.x += 48;
                }
                else {
                    this.actor_change_window.x -= 48;
                }
            }
            this.actor_preview_window.x = this.actor_change_window.x;
            this.actor_stats_window.x = this.actor_change_window.x;
            // In non-compact mode an extra 24 px sits between the actor change window and the
            // preview.
            this.actor_preview_window.y = this.actor_change_window.bottom + (this.compact_mode ? 0 : 24) + this.window_spacing;
            this.actor_stats_window.y = this.actor_preview_window.bottom + this.window_spacing;
            this.equip_grid_window.y = this.actor_change_window.y;
            this.equip_grid_window.x = this.actor_change_window.right + this.window_spacing;
            this.item_grid_window.x = this.equip_grid_window.x;
            this.bag_grid_window.x = this.equip_grid_window.x;
            this.item_grid_window.y = this.equip_grid_window.bottom + this.window_spacing;
            this.bag_grid_window.y = this.item_grid_window.bottom + this.window_spacing;
            if (this.other_event != null) {
                this.other_window.x = this.equip_grid_window.right + this.window_spacing;
                // An event window shorter than the item and bag stack aligns with the item grid's
                // top. A taller one is centered on the span from the equipment top to the bag
                // bottom.
                if (this.other_window.height < this.item_grid_window.height + this.bag_grid_window.height + this.window_spacing) {
                    this.other_window.y = this.item_grid_window.y;
                }
                else {
                    this.other_window.y = (this.bag_grid_window.bottom - this.equip_grid_window.y - this.other_window.height) / 2 + this.equip_grid_window.y;
                }
            }
            this.actor_change_window.transitionBehav = TransitionBehaviour.topleft;
            this.actor_preview_window.transitionBehav = TransitionBehaviour.left;
            this.actor_stats_window.transitionBehav = TransitionBehaviour.bottomleft;
            this.equip_grid_window.transitionBehav = TransitionBehaviour.top;
            this.bag_grid_window.transitionBehav = TransitionBehaviour.bottom;
            if (this.other_window != null) {
                this.item_grid_window.transitionBehav = TransitionBehaviour.bottomright;
                this.other_window.transitionBehav = TransitionBehaviour.topright;
            }
            else {
                this.item_grid_window.transitionBehav = TransitionBehaviour.right;
            }
            // post_reposition runs after all positions and transitions are set.
            this.post_reposition();
        }

        /// <summary>
        /// On touch-friendly UIs, once the slide-in ends, places the back sprite left of the
        /// preview window, bottom-aligned, but only if there is room.
        /// </summary>
        protected override void OnTransitionInFinished() {
            base.OnTransitionInFinished();
            if (InputManager.touch_friendly_ui) {
                float remaining_space = this.calc_remaining_space_for_back_sprite();
                if (remaining_space > 0f) {
                    this.create_back_sprite();
                    int margin = 2;
                    // The margin is 10 px when more than 14 px remain, otherwise 2 px.
                    if (remaining_space > 14f) {
                        margin = 10;
                    }
                    this.positionate_back_sprite(this.actor_preview_window.x - this.back_sprite.width - margin, this.actor_preview_window.bottom - this.back_sprite.height);
                }
            }
        }

        /// <summary>
        /// Returns the screen space left of the layer minus back_sprite_size. A positive result
        /// means the back sprite fits.
        /// </summary>
        private float calc_remaining_space_for_back_sprite() {
            Vector2 window_left = new Vector2(this.actor_change_window.x, 0f);
            if (this.viewport != null) {
                window_left = Vector2.Transform(window_left, this.viewport.draw_transform);
            }
            float free_space = window_left.X - GraphicSettings.safezone_offset_left_px;
            Scene_Map scene = this.master_scene as Scene_Map;
            if (GameLogic.IsSurvivalMode) {
                Spriteset_SurvivalGUI survival_gui = scene.survival_spritesets[this.player_index];
                if (survival_gui != null) {
                    int states_width = survival_gui.detailed_states_width;
                    Vector2 gui_left = new Vector2(survival_gui.X, 0f);
                    if (survival_gui.viewport != null) {
                        states_width = (int)(survival_gui.detailed_states_width * survival_gui.viewport.zoom);
                        gui_left = Vector2.Transform(gui_left, survival_gui.viewport.draw_transform);
                    }
                    // In survival mode the free space is instead measured from the GUI's left edge
                    // plus its scaled detailed-states width.
                    free_space = window_left.X - states_width - gui_left.X;
                }
            }
            return free_space - this.back_sprite_size;
        }

        /// <summary>
        /// Outside shop mode every item is allowed. In a shop, WontBuyTag rules reject tagged items
        /// only when is_shop is false. The currency item itself is always rejected, and non-item
        /// objects are allowed.
        /// </summary>
        public bool check_item_enabled_shop(Game_BaseItem gameitem, bool is_shop) {
            if (!this.shop_mode) {
                return true;
            }
            foreach (ShopRule rule in this.shop_rules) {
                if (rule.code == ShopRule.RuleCode.WontBuyTag && gameitem.has_tag(rule.data_id) && !is_shop) {
                    return false;
                }
            }
            if (gameitem.is_item) {
                return gameitem.@object != this.shop_currency_item;
            }
            return true;
        }

        /// <summary>
        /// While closing to the map this reports the quick bar as not hidden, so it reappears at
        /// once.
        /// </summary>
        public override bool quickbar_hidden() {
            return base.quickbar_hidden() && !this.closing_to_map;
        }

        /// <summary>
        /// Runs the teardown steps in a fixed order. The first step ends with base.terminate.
        /// </summary>
        internal override void terminate() {
            this.terminate_part1();
            this.terminate_part2();
            this.terminate_part3();

            this.terminate_part4();


        }

        private void terminate_part1() {
            // A second terminate throws instead of repeating the teardown.
            if (this._terminated) {
                throw new InvalidOperationException("Cannot terminate a layer twice");
            }
            // Resets gauges for every actor in actors_no_reinf across all non-null parties,
            // skipping null actors.
            foreach (Game_Party party in GameLogic.parties) {
                if (party != null && party.actors_no_reinf != null) {
                    foreach (int actor_id in party.actors_no_reinf) {
                        Game_Actor actor = GameLogic.actors[actor_id];
                        if (actor != null) {
                            actor.reset_gauges();
                        }
                    }
                }
            }
            GameLogic.temp.in_inventory[this.player_index] = false;
            // Restores the quickslot state sprites and returns the message window to the viewport
            // and depth the map gives it.
            if (this.scene_map != null) {
                this.scene_map.quickslot_windows[this.player_index].show_actor_state_sprites = true;
                if (this.scene_map.message_windows[this.player_index] != null) {
                    Window_Message message_window = this.scene_map.message_windows[player_index];
                    message_window.set_depth_params(this.scene_map.GetViewportFor(message_window), this.scene_map.GetZFor(message_window));
                }
            }

            // Removes the flick handler registered in start and every handler this layer attached
            // for the player.
            InputManager.gesture_handlers.Remove(GestureType.Flick);
            InputManager.DetachAllHandlersFrom(this, player_index, true);

            // The loop depends on each cancel_operation call eventually leaving operation_data
            // null.
            while (this.operation_data != null) {
                this.cancel_operation();
            }
            base.terminate();
        }
    }

    
    }
