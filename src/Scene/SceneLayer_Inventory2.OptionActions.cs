/*
 * Drives the inventory scene's cursor paging and the actions behind each command in the item
 * options menu. Left and page keys go first to the base menu or to whichever inventory grid window
 * is active; page keys also switch bag or actor when BagChange is valid. option_selected maps an
 * Inventory_Command to a handler. Some handlers close this layer and open another scene layer.
 * Others open a secondary window next to pop_options_window, such as favorites, party order,
 * fill-with categories or player choice, whose ok and cancel handlers finish the action. Destroy
 * and resign first cancel pending operation_data until it is null, and destroy keeps its arguments
 * in operation_data until the player confirms.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase
    {
        #region cursor controls
        /// <summary>
        /// Only the first grid window that is selected, or whose popup is selected, gets the left
        /// move, and the method returns right after it. The base menu handles the key only when no
        /// grid window is active.
        /// </summary>
        protected override void left_pressed(bool wrap)
        {
            fix_null_selected_control();

            foreach(Window_InventoryGrid_Base win in inventory_windows)
            {
                if(win.selected || win.popup_selected)
                {
                    win.cursor_left(wrap);
                    return;
                }
            }

            base.left_pressed(wrap);
        }

        /// <summary>
        /// The base menu gets the key first and returns early if it used it. Otherwise the method
        /// always returns true, so the key counts as handled even when BagChange is not valid and
        /// only the buzzer plays.
        /// </summary>
        protected override bool pgup_pressed()
        {
            if(base.pgup_pressed())
                return true;

            fix_null_selected_control();

            if(command_valid(PELRILOR.Windows.Inventory_Command.BagChange))
            {
                select_prev_bag_or_actor();
                // Reset to -1 after the switch, so no item index from the previous bag or actor
                // carries over.
                last_selected_item_index_for_price = -1;
                Sound.play_cursor(player_index);
            }
            else
            {
                Sound.play_buzzer();
            }

            return true;
            
        }

        /// <summary>
        /// Mirror of pgup_pressed, stepping to the next bag or actor instead of the previous one.
        /// </summary>
        protected override bool pgdown_pressed()
        {
            if(base.pgdown_pressed())
                return true;

            fix_null_selected_control();

            if(command_valid(PELRILOR.Windows.Inventory_Command.BagChange))
            {
                select_next_bag_or_actor();
                last_selected_item_index_for_price = -1;
                Sound.play_cursor(player_index);
            }
            else
            {
                Sound.play_buzzer();
            }

            return true;
        }
        #endregion

        #region utility
        /// <summary>
        /// Each command either finishes on the spot (often followed by operation_end), closes this
        /// layer with begin_close(true, ...) to open another scene layer, or starts a multi-step
        /// flow that a window handler finishes later. Commands with no case here do nothing.
        /// </summary>
        void option_selected(PELRILOR.Windows.Inventory_Command option)
        {
            switch(option)
            {
                case PELRILOR.Windows.Inventory_Command.MakeLeader: make_leader(); operation_end(); break;
                case PELRILOR.Windows.Inventory_Command.Statistics:
                    begin_close(true, new SceneLayer_Progress(player_index, false, false, true, true));
                    break;
                case PELRILOR.Windows.Inventory_Command.Crafting:
                    crafting_start();
                    break;
                case PELRILOR.Windows.Inventory_Command.RecipeBook:
                    begin_close(true, new SceneLayer_Crafting_MK2(player_index, true, true));
                    // In debug mode, holding CTRL while opening the recipe book turns on
                    // Crafting.debug_mode. Outside debug mode the flag is left as it is;
                    // crafting_start resets it to false in that case.
                    if(ApplicationSettings.DebugMode)
                    {
                        Crafting.debug_mode = InputManager.press(player_index, Command.CTRL);
                    }
                    break;
                case PELRILOR.Windows.Inventory_Command.LevelUp:
                    // Collects the actor ids of battle members that still have level-up points to
                    // assign, treating each member as a Game_Actor. If a party's second member has
                    // 2 points and the others have none, the list is just that member's id.
                    List<int> actor_ids = player.party.battle_members.Where(x => (x as Game_Actor).levelup_points_to_assign > 0).Select(b => (b as Game_Actor).actor_id).ToList();
                    // With no pending points, the current actor is used, so the level-up layer
                    // always gets at least one id.
                    if(actor_ids.Count == 0)
                    {
                        actor_ids.Add(actor.actor_id);
                    }
                    begin_close(true, new SceneLayer_LevelUp2(player_index, actor_ids, true, null));
                    break;
                case PELRILOR.Windows.Inventory_Command.QuestLog:
                    begin_close(true, new SceneLayer_QuestLog(player_index, true));
                    break;
                case PELRILOR.Windows.Inventory_Command.Achievements:
                    // When achievements is null, the warning is the only effect and the layer
                    // stays open.
                    if(GameLogic.achievements == null)
                    {
                        MyDebug.LogMessage(LogType.Warning, "achievements is null in option_selected in scenelayer inventory2");
                    }
                    if(GameLogic.achievements != null)
                    {
                        begin_close(true, new SceneLayer_Achievements(0, true));
                    }
                    break;
                case PELRILOR.Windows.Inventory_Command.RemoveCharacterFromParty: remove_character_start(); break;
                case PELRILOR.Windows.Inventory_Command.ChangePlayer: changeplayer_start(); break;
                case PELRILOR.Windows.Inventory_Command.Equip:
                    // With more than one battle actor, an actor-choice window picks who equips the
                    // item. With one, the current actor equips it at once and the operation ends.
                    if(command_valid(Inventory_Command.Equip, true))
                    {
                        if(party.battle_actors.Count > 1)
                        {
                            setup_window_actor_choice(option);
                            show_hotkey_suggestion(PELRILOR.Windows.Inventory_Command.Equip);
                        }
                        else
                        {
                            equip_to_target(actor, false);
                            operation_end();
                        }
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }
                    break;
                case PELRILOR.Windows.Inventory_Command.EquipCosplay:
                    // Same target split as Equip: an actor-choice window for a multi-actor party,
                    // otherwise a direct cosplay equip on the current actor.
                    if(party.battle_actors.Count > 1)
                    {
                        setup_window_actor_choice(option);
                    }
                    else
                    {
                        equip_cosplay_to_target(actor);
                        operation_end();
                    }
                    break;
                case PELRILOR.Windows.Inventory_Command.UnequipCosplay: unequip_cosplay(); break;
                case PELRILOR.Windows.Inventory_Command.Take:
                // Take and Learn share one path, and TakeAndEquip below calls the same method.
                case PELRILOR.Windows.Inventory_Command.Learn: take_from_chest(); break;
                case PELRILOR.Windows.Inventory_Command.TakeAndEquip: take_from_chest(); break;
                case PELRILOR.Windows.Inventory_Command.TakeAll: take_all_from_chest(); break;
                // other_window_is_selected tells move_start which side the item starts from; -1 is
                // passed as its second argument.
                case PELRILOR.Windows.Inventory_Command.Move: move_start(other_window_is_selected, -1); break;
                case PELRILOR.Windows.Inventory_Command.Split: split_start(false); break;
                case PELRILOR.Windows.Inventory_Command.Inspect: inspect_start(); break;
                case PELRILOR.Windows.Inventory_Command.Compare: compare_start(); break;
                case PELRILOR.Windows.Inventory_Command.Throw: throw_item(); operation_end(); break;
                case PELRILOR.Windows.Inventory_Command.OrderSingleBag: sort(); break;
                case PELRILOR.Windows.Inventory_Command.OrderBox: sort(); break;
                case PELRILOR.Windows.Inventory_Command.Unequip: unequip(); break;
                case PELRILOR.Windows.Inventory_Command.UseItem:
                case PELRILOR.Windows.Inventory_Command.Place: place_or_useitem_start(option); break;
                case PELRILOR.Windows.Inventory_Command.UseItemAllParty:
                    setup_window_actor_choice(option);
                    break;
                case PELRILOR.Windows.Inventory_Command.GiveTo: giveto_start(); break;
                case PELRILOR.Windows.Inventory_Command.EmptyBag: empty_bag_onchest_start(); break;
                case PELRILOR.Windows.Inventory_Command.MoveToChest: moveto_chest(slot_index); operation_end(); break;
                case PELRILOR.Windows.Inventory_Command.Resign: resign_start(); break;
                case PELRILOR.Windows.Inventory_Command.Repair: repair_start(false); break;
                case PELRILOR.Windows.Inventory_Command.Destroy: destroy_start(false); break;
                case PELRILOR.Windows.Inventory_Command.FillWith: fill_with_select_category_start(); break;
                case PELRILOR.Windows.Inventory_Command.OrderAll: orderall_start(); break;
                case PELRILOR.Windows.Inventory_Command.OrderParty: orderparty_start(); break;
                case PELRILOR.Windows.Inventory_Command.Favorite: favorite_start(); break;
                case PELRILOR.Windows.Inventory_Command.Bestiary:
                    begin_close(true, new SceneLayer_Bestiary(player_index, true));
                    operation_end();
                    break;
                case PELRILOR.Windows.Inventory_Command.Doompedia:
                    // Opens the options table on the Doompedia tab and stores 7 as the last
                    // selected inventory menu.
                    setup_window_options(actor, 1, Control_ImageTable.TableType.Doompedia);
                    player.last_selected_inventory_menu = 7;
                    break;
                case PELRILOR.Windows.Inventory_Command.States:
                    begin_close(true, new SceneLayer_States(player_index, true));
                    operation_end();
                    break;
                // For DetailedStats, SimpleStats and Sort, operation_end runs whether the command
                // was valid or only buzzed.
                case PELRILOR.Windows.Inventory_Command.DetailedStats:
                    if(command_valid(Inventory_Command.DetailedStats))
                    {
                        detailedStats_toggle(true);
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }
                    operation_end();
                    break;
                case PELRILOR.Windows.Inventory_Command.SimpleStats:
                    if(command_valid(Inventory_Command.SimpleStats))
                    {
                        detailedStats_toggle(false);
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }
                    operation_end();
                    break;
                case PELRILOR.Windows.Inventory_Command.Sort:
                    if(command_valid(Inventory_Command.Sort))
                    {
                        sort();
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }
                    operation_end();
                    break;
                // Buy and Sell go through the same shop_start call once command_valid passes.
                case PELRILOR.Windows.Inventory_Command.Buy:
                case PELRILOR.Windows.Inventory_Command.Sell:
                    if(command_valid(option, true))
                    {
                        shop_start(false, false, false);
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }
                    break;
            }
        }

        /// <summary>
        /// Throws if no item is selected. Returns true only when the item was used immediately;
        /// opening the actor-choice window and the buzzer both return false.
        /// </summary>
        bool place_or_useitem_start(Windows.Inventory_Command option)
        {
            if(selected_item == null)
            {
                throw new NullReferenceException("selected item was null");
            }

            //fix for useitem use of combattech using all allies always potentially
            if(selected_item.is_usableItem && ((selected_item.@object as UsableItem).scope == UsableItem.Scope.AllAllies || selected_item.@object.id > 1000))
            {
                use_item(null);
                return true;
            }

            //fix for being null
            if(actor != null && Window_Command_ActorChoice.item_target_list(party, selected_item, actor).Any())
            {
                setup_window_actor_choice(option);
            }
            else
            {
                Sound.play_buzzer();
            }
            return false;
        }

        /// <summary>
        /// Stores per-player start hints in Crafting's static arrays before opening the crafting
        /// layer. The actor id is kept only when the item grid is selected, and the event id only
        /// when the other (chest) window is selected; -1 marks "none" for both. The bag is 0 for
        /// the chest, otherwise bag_index. The slot is always slot_index. The crafting layer is
        /// then opened with false as its second argument, where RecipeBook passes true.
        /// </summary>
        void crafting_start()
        {
            if(ApplicationSettings.DebugMode)
            {
                Crafting.debug_mode = InputManager.press(player_index, Command.CTRL) || GameLogic.temp.activate_mode_craft_all;
            }
            else
            {
                Crafting.debug_mode = false;
            }
            // Read from the item grid's selection, so an equipment or other window selection
            // stores -1.
            Crafting.favorite_actor[player_index] = item_grid_window.selected ? actor.actor_id : -1;
            bool other_win_selected = false;
            if(other_window != null)
            {
                other_win_selected = other_window.selected;
            }
            Crafting.favorite_event[player_index] = other_win_selected ? other_event.id : -1;
            Crafting.favorite_bag[player_index] = other_win_selected ? 0 : bag_index;
            Crafting.favorite_slot[player_index] = slot_index;
            begin_close(true, new SceneLayer_Crafting_MK2(player_index, false, true));
        }

        /// <summary>
        /// Works on ee_actor, the actor captured before begin_close. If that actor is first in
        /// battle_actors, positions 0 and 1 are swapped so someone else leads, and the order is
        /// marked dirty. The actor id goes into party variable 21 before common event 226 is
        /// reserved. Input is then paused for 30 units.
        /// </summary>
        void remove_character_start()
        {
            PELRILOR.Game.Game_Actor ee_actor = actor;
            begin_close(false);
            int remove_common_event_id = 226;
            bool removing_caterpillar_leader = GameLogic.parties[player_index].battle_actors[0] == ee_actor.actor_id;
            if(removing_caterpillar_leader)
            {
                party.swap_battle_order(0, 1);
                GameLogic.temp.party_order_dirty = true;
            }
            GameLogic.temp.quick_window_needs_refresh[player_index] = true;
            party.variables[21] = ee_actor.actor_id;
            GameLogic.temp.reserve_common_event(player_index, remove_common_event_id);
            InputManager.sleep(player_index, 30);
            operation_end();
        }

        /// <summary>
        /// Needs a dressing table nearby; otherwise only the buzzer and the FarDummy error are
        /// shown, and operation_end still runs. on_item_added_to_slot is hooked to the actor's
        /// inventory while the piece is returned to it, and unhooked at the end.
        /// </summary>
        void unequip_cosplay()
        {
            if(!player.dressingtable_closeby)
            {
                Sound.play_buzzer();
                show_error_suggestion(Windows.Inventory_Command.UnequipCosplay, Inventory_Error.FarDummy);
            }
            else
            {
                actor.inventory.on_item_added_to_slot = on_item_added_to_slot;
                animation_source_coords = equip_grid_window.get_global_cell_center_coords(equip_grid_window.selected_index);
                int which = 0;
                // Equipment index 3 maps to cosplay slot 1; every other index maps to slot 0.
                if(equipment_index == 3)
                {
                    which = 1;
                }
                if(actor.cosplay_equipment[which] != null)
                {
                    int gained = actor.inventory.gain_item(actor.cosplay_equipment[which], 1);
                    // A gain_item result of zero or less is treated as the piece being fully
                    // stored, so the slot is cleared. A positive result keeps the piece equipped
                    // and shows InventoryFull.
                    if(gained <= 0)
                    {
                        actor.cosplay_equipment[which] = null;
                    }
                    else
                    {
                        show_error_suggestion(Windows.Inventory_Command.UnequipCosplay, Inventory_Error.InventoryFull);
                        Sound.play_buzzer();
                    }
                }
                equip_grid_window.refresh();
                // The most recent pending sprite move gets on_equipment_changed as its arrival
                // callback, so the change is handled when the animation lands.
                if(sprite_move_to_destination.Count > 0)
                {
                    sprite_move_to_destination.Last().destination_reached = on_equipment_changed;
                }
                // A follower showing this actor is refreshed so the removed costume is reflected
                // on the map.
                Game_Follower follower = player.followers.data.FirstOrDefault(x => { return x.actor != null && x.actor.actor_id == actor.actor_id; });
                if(follower != null)
                {
                    follower.refresh();
                }
                actor.inventory.on_item_added_to_slot = null;
            }

            operation_end();
        }

        /// <summary>
        /// For the length of the sort, every battle actor's inventory uses create_loot as its
        /// throw-away action; the action is cleared again afterwards. All inventories are sorted
        /// with the current actor's sorting mode.
        /// </summary>
        void orderall_start()
        {
            foreach(int actor_id in party.battle_actors)
            {
                GameLogic.actors[actor_id].inventory.throw_item_away_action = create_loot;
            }
            int sorting_mode_backup = actor.inventory.sorting_mode;
            party.sort_all_item_in_inventories(actor.inventory.sorting_mode);
            PELRILOR.Rpg.Term term;
            // Looks up the name of the mode, for example "Inventory.SortingMode2" for mode 2. If
            // the term is missing, the numeric mode is shown in the hint instead.
            DataBase.system.terms.commands.TryGet("Inventory.SortingMode" + sorting_mode_backup.ToString(), out term);
            string mode_name = term == null ? inventory.sorting_mode.ToString() : (string)term.name;
            show_hint_text(string.Format((string)DataBase.system.terms.commands["Inventory.SortingFormat"].name, mode_name), "");
            foreach(int actor_id in party.battle_actors)
            {
                GameLogic.actors[actor_id].inventory.throw_item_away_action = null;
            }
            on_inventory_changed();
            show_hotkey_suggestion(PELRILOR.Windows.Inventory_Command.OrderAll);
            operation_end();
        }

        /// <summary>
        /// Reuses the favorite window unless it is null or disposed. Handlers and the actor are set
        /// again on every open, so a reused window always acts for the current actor.
        /// </summary>
        void favorite_start()
        {
            if(fav_window == null || fav_window.disposed)
            {
                fav_window = new Window_Favorite(player_index, 244, actor);
            }
            fav_window.set_handler(":ok", on_select_favorite_ok);
            fav_window.set_handler(":cancel", on_select_favorite_cancel);
            fav_window.actor = actor;
            GameLogic.temp.favorite_window_needs_refresh[player_index] = true;
            int input_index = InputManager.player_to_input_index[player_index];
            // The window goes to the left of pop_options_window when the input index is odd, or
            // when the space to its right is narrower than the window. For example, with
            // render_width 1920, no right safezone, the options right edge at 1500, spacing 10 and
            // zoom 2, the space is (1920-0-1500-10)/2 = 205, which is less than a width of 244, so
            // the window is placed on the left.
            if(input_index % 2 > 0 || ((GraphicSettings.render_width - GraphicSettings.safezone_offset_right_px - pop_options_window.right - window_spacing) / viewport.zoom) < fav_window.width)
            {
                fav_window.x = pop_options_window.x - fav_window.width - window_spacing;
            }
            else
            {
                fav_window.x = pop_options_window.x + pop_options_window.width + window_spacing;
            }
            fav_window.y = pop_options_window.y;
            fav_window.openness = 255;
            fav_window.show();
            fav_window.activate(true);
            fav_window.select(0);
            // Viewport and z are copied from the options window so both draw in the same layer.
            fav_window.viewport = pop_options_window.viewport;
            fav_window.z = pop_options_window.z;

            show_hint_text(Vocab.get("hint_favorite"), "", int.MaxValue);
            InputManager.sleep(player_index, 20);
        }

        /// <summary>
        /// Reuses the order window when it exists. It is refreshed only when it was last built for
        /// a different actor.
        /// </summary>
        void orderparty_start()
        {
            if(orderparty_window == null || orderparty_window.disposed)
            {
                orderparty_window = new Window_OrderParty(player_index, 244, actor);
            }
            else if(orderparty_window.current_actor_id != actor.actor_id)
            {
                orderparty_window.current_actor_id = actor.actor_id;
                orderparty_window.refresh();
            }
            orderparty_window.set_handler(":ok", on_select_order_ok);
            orderparty_window.set_handler(":cancel", on_select_order_cancel);
            int input_index = InputManager.player_to_input_index[player_index];
            // Same left/right placement rule as favorite_start.
            if(input_index % 2 > 0 || ((GraphicSettings.render_width - GraphicSettings.safezone_offset_right_px - pop_options_window.right - window_spacing) / viewport.zoom) < orderparty_window.width)
            {
                orderparty_window.x = pop_options_window.x - orderparty_window.width - window_spacing;
            }
            else
            {
                orderparty_window.x = pop_options_window.x + pop_options_window.width + window_spacing;
            }
            orderparty_window.y = pop_options_window.y;
            orderparty_window.openness = 255;
            orderparty_window.show();
            orderparty_window.activate(true);
            orderparty_window.select(0);
            orderparty_window.viewport = pop_options_window.viewport;
            orderparty_window.z = pop_options_window.z;
        }

        /// <summary>
        /// Builds the fill-with menu. If the chest side is selected, the first entry is "fill with
        /// same", with ext -999. Each category shown in the fill menu adds an entry whose ext is
        /// its Game_BaseItem. A category with list_id 0 and more than one feature also adds a "- "
        /// entry for each TAG feature of its crafted item, with the tag id as an int ext.
        /// fill_with_on_category_ok tells these kinds apart by the type of ext.
        /// </summary>
        void fill_with_select_category_start()
        {
            // The slot saved here is restored by fill_with_end on both ok and cancel.
            save_selected_slot();
            CraftingCategory[] categories = DataBase.system.crafting_categories.Where(x => { return x.show_in_inv_fill_menu; }).ToArray();
            Game_BaseItem[] categories_as_items = categories.Select(x => { return Game_BaseItem.from_CraftingCategory_forMenuUse(x); }).ToArray();

            List<WindowCommand> commands = new List<WindowCommand>();

            bool fill_with_same = other_window != null && other_window_is_selected;
            if(fill_with_same)
            {
                commands.Add(new WindowCommand(DataBase.system.terms.commands["Inventory_FillWithSame"].ToStringEx(), ":smart_drop", true, -999));
            }

            foreach(Game_BaseItem category in categories_as_items)
            {
                commands.Add(new WindowCommand(category.@object.ToStringEx(ListDisplayMode.IconColoredName), category.@object.list_id.ToString(), true, category));

                if(category.@object.list_id == 0 && category.features.Count > 1)
                {
                    BaseItem.Feature[] tag_features = category.crafted_properties.crafted_item.features.Where(x => x.code == FeatureCode.TAG).ToArray();
                    foreach(BaseItem.Feature tag in tag_features)
                    {
                        commands.Add(new WindowCommand("- " + tag.ToString(), tag.data_id.ToString(), true, tag.data_id));
                    }
                }
            }

            crafting_categories_window = new Window_Command(0, 0, 300, 344, commands.ToArray(), player_index, viewport, true);
            // Chest event variable 208 remembers the last category index picked for that chest. 0
            // leaves the cursor on the first entry. An event makes its variables when first needed.
            if(other_event != null && other_event.variables == null)
            {
                other_event.init_variables();
            }
            if(other_window_is_selected && other_event != null && other_event.variables[208] != 0)
            {
                crafting_categories_window.index = other_event.variables[208];
            }
            // Opens the menu as a popup from the origin window, with the ok, cancel and select
            // handlers below.
            show_origin_popup_window(crafting_categories_window, fill_with_on_category_ok, fill_with_on_category_cancel, fill_with_on_category_select);
        }

        /// <summary>
        /// Left empty on purpose: moving the cursor in the category menu has no side effect.
        /// </summary>
        void fill_with_on_category_select()
        {
        }

        void fill_with_on_category_cancel()
        {
            fill_with_end();
        }

        /// <summary>
        /// The target is the current actor's bag_index bag, or bag 0 of the chest when the chest
        /// side is selected. Every battle actor's bags 0 to 2 and slots 0 to 19 are scanned, and
        /// each item that passes the filter is moved while its stack still has room in the target.
        /// </summary>
        void fill_with_on_category_ok()
        {
            bool fill_with_same = other_window != null && other_window_is_selected;
            int where = bag_index;
            Game_Inventory where_inventory = inventory;
            if(other_window_is_selected && other_event != null)
            {
                // Saves the picked index in chest variable 208 so the menu opens on it next time.
                other_event.variables[208] = crafting_categories_window.index;
            }
            if(fill_with_same)
            {
                where = 0;
                where_inventory = other_inventory;
            }
            object crat_cat = crafting_categories_window.current_ext;
            int important_tag_id = -1;
            // A non-item ext is an int: either a tag id or -999 for "fill with same".
            if(!(crat_cat is Game_BaseItem))
            {
                important_tag_id = (int)crat_cat;
            }
            foreach(int battle_actor_int in GameLogic.players[player_index].party.battle_actors)
            {
                Game_Actor battle_actor = GameLogic.actors[battle_actor_int];
                for(int i = 0; i < 3; i++)
                {
                    // When filling the actor's own bag, that same bag is skipped as a source so
                    // items are not moved into the bag they are already in.
                    if(!fill_with_same && battle_actor.actor_id == actor.actor_id && bag_index == i)
                    {
                        continue;
                    }
                    for(int j = 0; j < 20; j++)
                    {
                        Game_BaseItem item = battle_actor.inventory.get_item_in(i, j);
                        if(item != null)
                        {
                            if(crat_cat is Game_BaseItem)
                            {
                                if(!CraftingHelpers.category_baseitem_contains_baseitem(crat_cat as Game_BaseItem, item))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // -999 keeps only items the target inventory already holds at
                                // least one of. For a tag entry with data_id 5, only items tagged
                                // 5 pass.
                                if(important_tag_id == -999)
                                {
                                    if(where_inventory.item_number(item) <= 0)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    if(!item.has_tag(important_tag_id))
                                    {
                                        continue;
                                    }
                                }
                            }
                            if(where_inventory.stack_free_in_bag(item, item.@object.max_stack_size, 0, where) > 0)
                            {
                                give_item(j, i, battle_actor.inventory, item, where_inventory, where);
                            }
                        }
                    }
                }

                // This refresh and sound sit inside the actor loop, so they run once per battle
                // actor.
                if(other_window != null)
                {
                    other_window.on_major_change();
                }
                on_inventory_changed();
                Sound.play(SystemSound.InventorySort);
            }

            fill_with_end();
        }

        /// <summary>
        /// Closes the origin popup, drops the category window reference and puts back the slot
        /// saved at the start.
        /// </summary>
        void fill_with_end()
        {
            on_generic_origin_popup_cancel();
            crafting_categories_window = null;
            restore_selected_slot();
        }

        /// <summary>
        /// The slot count is the data_id of the bag item's first BAG feature. A value of 12 moves
        /// slots 0 to 11 to the chest, one call each.
        /// </summary>
        void empty_bag_onchest_start()
        {
            for(int i = 0, max_slots = inventory.bags[bag_index].features.Where(x => x.code == FeatureCode.BAG).FirstOrDefault().data_id; i < max_slots; i++)
            {
                moveto_chest(i);
            }
        }

        /// <summary>
        /// Lists every other non-null player, numbered from 1. While player 1 (index 1) has this
        /// menu open among players 0 to 2, the entries read 1 and 3 and carry indexes 0 and 2 as
        /// ext.
        /// </summary>
        void changeplayer_start()
        {
            List<WindowCommand> commands = new List<WindowCommand>();
            for(int i = 0; i < GameLogic.players.Length; i++)
            {
                Game_Player gameplayer = GameLogic.players[i];
                if(gameplayer != null && gameplayer.player_index != player_index)
                {
                    commands.Add(new WindowCommand(String.Format("{0} {1}", Vocab.get("inventory_player"), gameplayer.player_index + 1), null, true, gameplayer.player_index));
                }
            }
            target_player_window = new Window_Command(0, 0, 196, 98, commands.ToArray(), player_index, viewport, false);
            target_player_window.set_handler(":ok", changeplayer_ok);
            target_player_window.center(bounds);
            actor_change_window.show_popups(target_player_window);
        }

        void changeplayer_ok()
        {
            // ext holds the target's player index, set when the entries were built.
            int target_player_index = (int)target_player_window.current_ext;
            changeplayer_end(target_player_index);
        }

        /// <summary>
        /// Works on ee_actor, captured before begin_close. If the actor leads this party, positions
        /// 0 and 1 are swapped and the order is marked dirty first. The actor is then removed from
        /// this party and added to the target player's party with -1 as the second argument.
        /// </summary>
        void changeplayer_end(int target_player_index)
        {
            Game_Party toparty = GameLogic.parties[target_player_index];
            PELRILOR.Game.Game_Actor ee_actor = actor;
            begin_close(false);
            bool removing_caterpillar_leader = GameLogic.parties[player_index].battle_actors[0] == ee_actor.actor_id;
            if(removing_caterpillar_leader)
            {
                GameLogic.parties[player_index].swap_battle_order(0, 1);
                GameLogic.temp.party_order_dirty = true;
            }
            GameLogic.temp.quick_window_needs_refresh[player_index] = true;
            party.remove_actor(ee_actor.actor_id);
            toparty.add_actor(ee_actor.actor_id, -1);
            InputManager.sleep(player_index, 30);
            operation_end();
        }

        /// <summary>
        /// Equip type 3 maps to cosplay slot 1, any other type to slot 0. One unit is taken from
        /// the selected slot first, and new_equipment keeps the reference. The change is bracketed
        /// by before_equip_change and after_equip_change.
        /// </summary>
        void equip_cosplay_to_target(Game_Actor target_actor)
        {
            int which = 0;
            if(selected_item.equip_object.etype_id == 3)
            {
                which = 1;
            }
            Game_BaseItem new_equipment = selected_item;
            inventory.remove_at_slot(bag_index, slot_index, 1);
            target_actor.before_equip_change();

            if(item_grid_window != null)
            {
                item_grid_window.refresh();
            }
            // A costume already in that slot goes back into the target's inventory. If gain_item
            // reports a positive leftover, the piece is passed to party.gain_item with the
            // target's battle_index, and its animation starts from the actor's cell in the actor
            // window.
            if(target_actor.cosplay_equipment[which] != null)
            {
                if(target_actor.actor_id == actor.actor_id)
                {
                    target_actor.inventory.on_item_added_to_slot = on_item_added_to_slot;
                    animation_source_coords = equip_grid_window.get_global_cell_center_coords(new_equipment.equip_object.etype_id);
                }
                int gained = target_actor.inventory.gain_item(target_actor.cosplay_equipment[which], 1);
                if(gained > 0)
                {
                    target_actor.inventory.on_item_added_to_slot = on_item_added_to_slot;
                    animation_source_coords = actor_change_window.get_global_cell_center_coords(target_actor.battle_index);
                    on_equip_added_to_actor(target_actor.cosplay_equipment[which], target_actor, slot_index, false);
                    party.gain_item(target_actor.cosplay_equipment[which], 1, target_actor.battle_index, 0, false);
                }
            }

            // The new piece animates from the grid cell it was taken from.
            animation_source_coords = item_grid_window.get_global_cell_center_coords(slot_index);
            target_actor.cosplay_equipment[which] = new_equipment;
            on_equip_added_to_actor(new_equipment, target_actor, new_equipment.equip_object.etype_id, true);
            target_actor.after_equip_change();
            if(sprite_move_to_destination.Count > 0)
            {
                sprite_move_to_destination.Last().destination_reached = on_equipment_changed;
            }
            if(target_actor.inventory != null)
            {
                target_actor.inventory.on_item_added_to_slot = null;
            }
        }

        /// <summary>
        /// Hides the favorite window and returns focus to the options window at index_from_fav. The
        /// index is then reset to 0.
        /// </summary>
        void on_select_favorite_cancel()
        {
            if(fav_window != null)
            {
                fav_window.hide();
                fav_window.deactivate();
            }
            if(pop_options_window != null)
            {
                pop_options_window.activate(true);
                pop_options_window.select(index_from_fav);
            }
            index_from_fav = 0;

            Sound.play_cancel();
        }

        /// <summary>
        /// Focus returns to the first entry of the options window.
        /// </summary>
        void on_select_order_cancel()
        {
            if(orderparty_window != null)
            {
                orderparty_window.hide();
                orderparty_window.deactivate();
            }
            if(pop_options_window != null)
            {
                pop_options_window.activate(true);
                pop_options_window.select(0);
            }

            Sound.play_cancel();
        }

        /// <summary>
        /// Favorite index 3 takes weapons only: a non-weapon equip or any non-equip item there is
        /// rejected with a hint. Other equips must be equippable by the actor. On success the
        /// favorite is stored and the quick and favorite windows are flagged for refresh. The
        /// favorite window stays open.
        /// </summary>
        void on_select_favorite_ok()
        {
            if(selected_item.is_equip)
            {
                if(fav_window.index == 3 && !selected_item.is_weapon)
                {
                    Sound.play_buzzer();
                    show_hint_text((string)DataBase.system.terms.vocab["FavoriteWeaponBattle_not_a_weapon"].name, "");
                    return;
                }
                if(!actor.equippable(selected_item))
                {
                    Sound.play_buzzer();
                    show_hint_text(
                        string.Format(
                        Vocab.get("FavoriteWeaponBattle_not_equippable"),
                        actor.name,
                        selected_item.@object.gameplay_name),
                        ""
                    );
                    return;
                }
            }
            else if(fav_window.index == 3)
            {
                Sound.play_buzzer();
                show_hint_text((string)DataBase.system.terms.vocab["FavoriteWeaponBattle_not_a_weapon"].name, "");
                return;
            }
            Sound.play(SystemSound.Favorite);
            actor.set_favorite_item(fav_window.index, selected_item);
            GameLogic.temp.quick_window_needs_refresh[player_index] = true;
            GameLogic.temp.favorite_window_needs_refresh[player_index] = true;
            item_grid_window.refresh();
            equip_grid_window.refresh();
        }

        /// <summary>
        /// The order window's index is a battle position, and picking the actor's own position only
        /// buzzes. With the actor at position 2 and row 0 picked, positions 0 and 2 swap. The actor
        /// grid is then rebuilt from the new battle_actors ids, and position 0, now holding the
        /// actor, is selected.
        /// </summary>
        void on_select_order_ok()
        {
            if(actor.battle_index == orderparty_window.index)
            {
                Sound.play_buzzer();
                return;
            }
            Sound.play_ok();
            party.swap_battle_order(orderparty_window.index, actor.battle_index);
            GameLogic.temp.party_order_dirty = true;
            GameLogic.temp.orderparty_window_needs_refresh[player_index] = true;
            actor_change_window.grid.setup(party.battle_actors.ConvertAll(x => { return (object)x; }).ToArray());
            actor_change_window.select(orderparty_window.index, false);
            // Focus is given back to the order window, so more swaps can follow without reopening
            // it.
            WindowManager.Select(player_index, orderparty_window);
        }

        /// <summary>
        /// Swaps caterpillar position 0 with the actor's position. The actor window is rebuilt, and
        /// index 0 is reselected with the same selected state it had before.
        /// </summary>
        void make_leader()
        {
            Sound.play_ok();
            bool actor_window_selected = actor_change_window.selected;
            party.swap_caterpillar_order(0, actor.caterpillar_index);
            GameLogic.temp.party_order_dirty = true;
            actor_change_window.setup(null);
            actor_change_window.select(0, actor_window_selected);
            show_hotkey_suggestion(PELRILOR.Windows.Inventory_Command.MakeLeader);
        }

        /// <summary>
        /// Clears any pending operations first. If the player is in a vehicle whose event is
        /// outside the map island, a message with no choices is shown. Otherwise a two-choice
        /// prompt leads to resign_confirmed or on_messagemanager_cancel.
        /// </summary>
        void resign_start()
        {
            while(operation_data != null)
            {
                cancel_operation();
            }
            if(player.vehicle_id > 0 && GameLogic.map.vehicle(player.vehicle_id).original_event.outside_map_island())
            {
                create_message(((string)DataBase.system.terms.commands["MenuResignBoat"].name), null, null, MessageCancelType.Second);
            }
            else
            {
                create_message(((string)DataBase.system.terms.commands["MenuResignPrompt"].name), new string[] { ((string)DataBase.system.terms.commands["MenuResignChoice1"].name), ((string)DataBase.system.terms.commands["MenuResignChoice2"].name) }, new Action[] { resign_confirmed, on_messagemanager_cancel }, MessageCancelType.Second);
            }
        }

        void destroy_start(bool skip_confirmation)
        {
            while(operation_data != null)
            {
                cancel_operation();
            }
            // The chest side counts as selected only when the origin window is the other window.
            // In that case the chest inventory and bag 0 are used.
            bool other_selected = other_window != null && origin_window == other_window;
            Game_Inventory explicit_tool_bag = inventory;
            if(other_selected)
            {
                explicit_tool_bag = other_inventory;
            }
            // The order of operation_data is command, item, index selected in the origin window,
            // bag, and inventory.
            operation_data = new object[] { PELRILOR.Windows.Inventory_Command.Destroy, selected_item, origin_window.selected_index, other_selected ? 0 : bag_index, explicit_tool_bag };
            // With skip_confirmation the destroy runs at once; otherwise it waits for the prompt's
            // first choice.
            if(skip_confirmation)
            {
                destroy_confirmed();
            }
            else
            {
                string destroy_prompt = string.Format((string)DataBase.system.terms.commands["inventory_destroy_prompt_format1"].name, selected_item.ToStringEx());
                create_message(
                    destroy_prompt,
                    new string[] { ((string)DataBase.system.terms.commands["inventory_destroy_choice_ok"].name), ((string)DataBase.system.terms.commands["inventory_destroy_choice_cancel"].name) },
                    new Action[] { destroy_confirmed, on_messagemanager_cancel },
                    MessageCancelType.Second
                );
            }
        }
        /// <summary>
        /// Shared cancel for confirmation prompts. It reactivates all grid windows, cancels the
        /// pending operation, restores the blocked message for this player and returns to the saved
        /// slot.
        /// </summary>
        void on_messagemanager_cancel()
        {
            foreach(Window_InventoryGrid_Base inv in inventory_windows)
            {
                inv.active = true;
            }
            cancel_operation();
            MessageManager.restore_blocking_message(player_index);
            restore_selected_slot();
        }
        #endregion
    }
}
