/*
 * Moves a held item between inventory grids, equipment slots, bags, another party member and an
 * event's inventory, throws items to the map as loot, takes stacks out of a chest, and spawns icon
 * sprites that fly between screen positions. A pending move lives in operation_data as [command,
 * item, battle actor index (negative for the other inventory), bag index, slot index]:
 * move_check_enabled validates the target, move_accept carries the move out, and move_cancel
 * clears every trace of it. Animation callbacks are attached to an inventory or actor just before
 * a gain or swap and detached right after, and they read animation_source_coords, so that field
 * must be set before the triggering call. When a sprite was queued, the last one gets
 * on_all_or_other_inv_changed as destination_reached, so windows refresh when it lands; otherwise
 * the refresh is called at once.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using PELRILOR.Game;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using PELRILOR.Input;
using PELRILOR.Windows;
using static PELRILOR.Scene.SceneManager;


namespace PELRILOR.Scene
{
    public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase
    {
        /// <summary>
        /// Centres the held item sprite on the pointer, e.g. a 48-wide sprite at pos.X 100 gets x =
        /// 100 - 24 = 76; a missing sprite makes the call a no-op.
        /// </summary>
        private void move_following_finger(Vector2 pos)
        {
            if (move_sprite == null)
            {
                // The flag is only ever set here, so a null sprite is logged once and later calls
                // return silently.
                if (!sprite_null_error_logged)
                {
                    MyDebug.LogMessage(6, "Unexpected behaviour: move_sprite is null in SLI2.[move_following_finger] ");
                    sprite_null_error_logged = true;
                }
                return;
            }
            move_sprite.x = (int)pos.X - move_sprite.width / 2;
            move_sprite.y = (int)pos.Y - move_sprite.height / 2;
        }

        /// <summary>
        /// Decides whether the pending move may be dropped on the current target, which in drag
        /// mode is window_cursor_on_for_dragdrop and index_dragdrop, and otherwise the selected
        /// window and its selected_index. Returns false when no operation is pending, throws when
        /// operation_data is malformed, and may show an incompatible-bag error before returning
        /// false.
        /// </summary>
        private bool move_check_enabled()
        {
            if (operation_data == null) 
                return false;

            // Only a Move operation is valid here; the entries at indexes 1 to 4 must all be
            // present before they are unboxed.
            if ((Inventory_Command)operation_data[0] != Inventory_Command.Move)
                throw new Exception(string.Format("operation was {0} {1}", ((Inventory_Command)operation_data[0]), get_exception_info()));
            if (operation_data[1] == null)
                throw new Exception(string.Format("Game base item was null {0}", get_exception_info()));
            if (operation_data[2] == null)
                throw new Exception("actor index was null");
            if (operation_data[3] == null)
                throw new Exception("bag_index was null");
            if (operation_data[4] == null)
                throw new Exception("slot_index was null");

            // Unboxing with (int) needs boxed ints in these entries; any other boxed type throws
            // InvalidCastException.
            var item = (Game_BaseItem)operation_data[1];
            var battle_actor_index = (int)(operation_data[2]);
            var source_bag_index = (int)operation_data[3];
            var source_slot_index = (int)operation_data[4];

            // A negative battle actor index marks a move that started in the other window;
            // otherwise party.battle_actors maps the battle slot to the actor id used in
            // GameLogic.actors.
            Game_Inventory source_inv = battle_actor_index < 0 ? other_inventory : GameLogic.actors[party.battle_actors[battle_actor_index]].inventory;
            Game_Inventory dest_inventory = inventory;


            // Drag mode is detected by a window having been recorded under the cursor; with none,
            // the keyboard or gamepad selection drives every test below.
            bool mode_dragdrop = window_cursor_on_for_dragdrop != null;




            // The bag tag filter runs when the drop lands on the item grid or bag grid in drag
            // mode, or when the item grid is selected without dragging.
            if ((mode_dragdrop && ((window_cursor_on_for_dragdrop is Window_Inventory2_ItemGrid || window_cursor_on_for_dragdrop is Window_Inventory2_BagGrid) && window_cursor_on_for_dragdrop.selected))
                || (item_grid_window.selected && !mode_dragdrop))
            {
                // bag_index is the layer's open bag and must index the destination inventory's
                // bags, otherwise the check throws instead of rejecting.
                if (bag_index < 0 || bag_index >= dest_inventory.bags.Length)
                {
                    throw new Exception(string.Format("bag index was {0}/{1} source_inv: {2} dest_inv:{3} ", 
                        bag_index, dest_inventory.bags.Length, source_inv, dest_inventory));
                }

                // Collects the data_id of every BAG_TAG feature on the open bag; a null bag yields
                // an empty list. E.g. a bag with tags 3 and 7 takes the item only if it has tag 3
                // or 7, while a bag with no tags takes anything.
                int[] list_of_accepted = dest_inventory.bags[bag_index] != null 
                    ? dest_inventory.bags[bag_index].features.Where(x => x.code == FeatureCode.BAG_TAG).Select(w => w.data_id).ToArray() : new int[] { };
                bool accessible = list_of_accepted.Length > 0 ? item.has_any_tag(list_of_accepted) : true; // empty list means everything is accepted

                if (!(accessible))
                {
                    // A rejected tag shows the error and ends the check; none of the target
                    // branches below are tried.
                    show_error_suggestion(Inventory_Command.Move, Inventory_Error.Incompatible_Bag);
                    return false;
                }
            }


            // Equipment target: dragging onto the equip grid, dragging onto a bag grid cell that
            // is empty for the equip window's actor, or the equip grid being selected without
            // dragging.
            if ((mode_dragdrop && (window_cursor_on_for_dragdrop is Window_Inventory2_EquipGrid || (window_cursor_on_for_dragdrop is Window_Inventory2_BagGrid
                && GameLogic.actors[equip_grid_window.actor_id].inventory.bags.ElementAtOrDefault(bag_grid_window.selected_index) == null)))
                || (equip_grid_window.selected && !mode_dragdrop))
            {
                // Only equip items and bags can go to an equipment target; a null or plain item is
                // refused silently.
                if (item == null) 
                    return false;
                if (!item.is_equip && !item.is_bag) 
                    return false;
                Game_Actor actor = GameLogic.actors[equip_grid_window.actor_id];
                // A bag dropped on an empty bag slot of the bag grid is accepted at once, skipping
                // the equippable and slot type tests below.
                bool accept_bag_to_bag_eq = item.is_bag 
                    && actor.inventory.bags.ElementAtOrDefault(bag_grid_window.selected_index) == null
                    && window_cursor_on_for_dragdrop is Window_Inventory2_BagGrid;
                if (accept_bag_to_bag_eq)
                {
                    return true;
                }
                // if after this point item is not suitable its not going to go to empty bag_eq slot anyway
                if (!actor.equippable(item)) 
                    return false;

                // The slot comes from the drag index or the selection; a value outside the actor's
                // equip_slots throws with both inventories in the message.
                int sel_index = mode_dragdrop ? index_dragdrop : equip_grid_window.selected_index;
                if (sel_index < 0 || sel_index >= actor.equip_slots.Count)
                {
                    throw new IndexOutOfRangeException(string.Format("sel_index is {0}/{1}  mode_dragdrop: {2} source_inv: {3} dest_inv:{4}", 
                        sel_index, actor.equip_slots.Count, mode_dragdrop, source_inv, dest_inventory));
                }

                // The slot's equip type must equal the item's etype_id, e.g. a slot of type 2
                // refuses an item whose equip_object has etype_id 1.
                if (actor.equip_slots[sel_index] != item.equip_object.etype_id)
                    return false;

                // Only equip items are accepted here; a bag that got past the checks above leaves
                // this branch and reaches the final false.
                if (item.is_equip)
                    return true;
            }

            else if ((mode_dragdrop && (window_cursor_on_for_dragdrop is Window_Inventory2_ItemGrid)) || (item_grid_window.selected && !mode_dragdrop))
            {
                // if after this point item is not suitable its not going to go to occupied slot anyway

                if ((mode_dragdrop && index_dragdrop < actor.inventory.bag_capacity(this.bag_index))
                 || (!mode_dragdrop && item_grid_window.selected_index < actor.inventory.bag_capacity(bag_index)))
                {
                    // Item grid target is accepted when the slot index is inside the open bag's
                    // capacity, e.g. capacity 12 accepts 0 to 11 and refuses 12; occupied slots
                    // are dealt with by the swap in move_accept.
                    return true;
                }
            }

            else if ((mode_dragdrop && (window_cursor_on_for_dragdrop is Window_Inventory2_OtherEvent)) || (other_window != null && other_window.selected && !mode_dragdrop)) 
            {
                // The other inventory is tested against bag 0 only, as move_accept also uses bag 0
                // when the other window is selected.
                if ((mode_dragdrop && index_dragdrop < this.other_inventory.bag_capacity(0))
                 || (!mode_dragdrop && (other_window.selected_index < this.other_inventory.bag_capacity(0))))
                {
                    return true;
                }
            }

            else if ((mode_dragdrop && window_cursor_on_for_dragdrop is Window_Inventory2_ActorChange) || (item_grid_window.selected && !mode_dragdrop))
            {
                // if after this point item is not suitable its not going to go to occupied slot anyway
                if ((mode_dragdrop && index_dragdrop < actor.inventory.bag_capacity(bag_index))
                || (!mode_dragdrop && item_grid_window.selected_index < actor.inventory.bag_capacity(bag_index))) 
                {
                    // Dropping on the actor-change window uses the same capacity test on the
                    // current actor's open bag as the item grid.
                    return true;
                }
            }

            else
            {
                // In drag mode index_dragdrop names a bag grid cell here, so it must index the
                // destination bags before bags[index_dragdrop] is read.
                if (mode_dragdrop)
                {
                    if (index_dragdrop < 0 || index_dragdrop >= dest_inventory.bags.Length)
                    {
                        throw new IndexOutOfRangeException(string.Format("index_dragdrop is out of bounds {0}/{1} source_inv: {2} dest_inv:{3} ",
                            index_dragdrop, dest_inventory.bags.Length, source_inv, dest_inventory) + simple_layer_report());
                    }
                }

                // go into some bag
                if (mode_dragdrop &&
                    (dest_inventory.bags[index_dragdrop] != null) && (window_cursor_on_for_dragdrop is Window_Inventory2_BagGrid) 
                 || (item_grid_window.selected && !mode_dragdrop))
                {
                    // if after this point item is not suitable its not going to go to occupied slot anyway
                    if ((mode_dragdrop && index_dragdrop < actor.inventory.bag_capacity(this.bag_index))
                    || (!mode_dragdrop && item_grid_window.selected_index < actor.inventory.bag_capacity(bag_index)))
                    {
                        // Dropping on an existing bag cell, or an item grid selection, is accepted
                        // when the same capacity test passes.
                        return true;
                    }
                }

            }

            // Any target no branch accepted is refused.
            return false;
        }

        /// <summary>
        /// Short state text appended to the bag index exception message above.
        /// </summary>
        private string simple_layer_report()
        {
            return string.Format("actor:{0} bag_index:{1}",
                actor, bag_index);
        }

        /// <summary>
        /// this is to identify cast exception. equiplist vs equipgrid active signal issue.
        /// </summary>
        private object get_exception_info()
        {
            // Building the text can itself throw, e.g. when no window is both active and selected,
            // FirstOrDefault returns null and GetType fails; the catch turns that into text so the
            // caller's own exception is still raised.
            try
            {
                return string.Format("bag index: {0} actor: {1} input: {2} win: {3}", 
                    bag_index, actor?.actor?.character_name, InputManager.favoriteInput[player_index], inventory_windows.FirstOrDefault(x=>x.active && x.selected).GetType());
            }
            catch (Exception e)
            {
                return string.Format("error while get_exception_info: {0}", e);
            }

        }

        /// <summary>
        /// Ends a move without further checks: re-enables the preview and stats windows, clears
        /// operation_data, resets the moving markers on the window the move came from, drops the
        /// held sprite and calls cancel_operation. operation_data must be non-null, as entry 2 is
        /// read from it.
        /// </summary>
        private void move_cancel()
        {
            actor_preview_window.active = true;
            actor_stats_window.active = true;

            // Read before operation_data is cleared on the next line, since it decides which
            // window's markers to reset.
            int battle_actor_index = (int)operation_data[2];
            operation_data = null;

            // Negative index: the move came from the other window, so only its marker is reset;
            // otherwise all three item grid markers go back to -1.
            if (battle_actor_index < 0)
            {
                other_window.moving_slot_index = -1;
            }
            else
            {
                item_grid_window.moving_actor_battle_index = -1;
                item_grid_window.moving_bag_index = -1;
                item_grid_window.moving_slot_index = -1;
            }

            if (move_sprite != null)
            {
                // Tone and opacity are restored before dispose, returning the sprite to neutral
                // look before it is released and the field cleared.
                move_sprite.tone = new Base.Tone(0f, 0f, 0f, 0);
                move_sprite.opacity = 255;
                move_sprite.dispose();
                move_sprite = null;
            }

            cancel_operation();
        }

        /// <summary>
        /// With origin_window null, throw_item_operation falls back to picking the inventory from
        /// the selected window.
        /// </summary>
        private void operation_end()
        {
            //this is to ensure the folowing mechanics dont point to any window
            origin_window = null;
        }

        /// <summary>
        /// Performs the pending move after move_check_enabled passes. drag_drop_action_end is true
        /// when a drag is released: an invalid target then cancels the move and refreshes, while
        /// without it the move stays pending and only the buzzer plays.
        /// </summary>
        private void move_accept(bool drag_drop_action_end = false)
        {
            if (operation_data == null) 
                return;

            if (!move_check_enabled())
            {
                if (drag_drop_action_end)
                {
                    move_cancel();
                    on_all_or_other_inv_changed();
                    return;
                }
                else
                {
                    // The move is kept, so the player can pick another target with the same held
                    // item.
                    Sound.play_buzzer();
                }
                return;
            }

            Game_BaseItem item = (Game_BaseItem)operation_data[1];
            int battle_actor_index = (int)operation_data[2]; // -1 exclusive for other events
            int bag_index = (int)operation_data[3];
            int slot_index = (int)operation_data[4];
            // A move from the other window takes from moving_otherwindow_start_event's inventory
            // when that is set, which can differ from the other_inventory now shown; otherwise the
            // battle actor's inventory is the source.
            Game_Inventory source_inv = battle_actor_index < 0 ? (moving_otherwindow_start_event != null ? moving_otherwindow_start_event.inventory : other_inventory)
                                                               : GameLogic.actors[party.battle_actors[battle_actor_index]].inventory;

            // MOVE ITEM TO EQUIP_____________
            if (equip_grid_window.selected)
            {
                // The equip path repeats the equip checks with a buzzer; a bag fails the is_equip
                // test here.
                if (item == null)
                {
                    Sound.play_buzzer();
                    return;
                }
                if (!item.is_equip)
                {
                    Sound.play_buzzer();
                    return;
                }
                Game_Actor actor = GameLogic.actors[equip_grid_window.actor_id];
                if (!actor.equippable(item))
                {
                    Sound.play_buzzer();
                    return;
                }
                if (actor.equip_slots[equip_grid_window.selected_index] != item.equip_object.etype_id)
                {
                    Sound.play_buzzer();
                    return;
                }

                // The source coordinates are set before swap_item, because the attached
                // on_item_added_to_slot callback reads them when it builds the flying sprite.
                animation_source_coords = equip_grid_window.get_global_cell_center_coords(equip_grid_window.selected_index);
                // The callback is attached only for the duration of swap_item and detached after
                // it, so later changes to this inventory make no sprite.
                source_inv.on_item_added_to_slot = on_item_added_to_slot;
                source_inv.swap_item(bag_index, slot_index,
                    GameLogic.actors[equip_grid_window.actor_id], equip_grid_window.selected_index);
                source_inv.on_item_added_to_slot = null;
                equip_grid_window.refresh();

                // If the swap queued a sprite, the refresh waits until the last one lands;
                // otherwise windows refresh now.
                if (sprite_move_to_destination.Count > 0)
                {
                    sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;
                }
                else
                {
                    on_all_or_other_inv_changed();
                }

                move_cancel();
                return;

            }

            // MOVE ITEM TO INVENTORY_____________
            var inv = (other_window != null && other_window.selected) ? other_inventory : inventory;
            // inv is this layer's inventory unless the other window is selected. A drop on the
            // actor-change window hands the item over with give_to_other_player only when inv has
            // room for it; otherwise the move is cancelled with a refresh.
            if (window_cursor_on_for_dragdrop is Window_Inventory2_ActorChange)
            {
                if (inv.available_space_for(item) > 0)
                {
                    give_to_other_player(inv.owner_actor, true);
                    move_cancel();
                    Rpg.Sound.play(SystemSound.MoveItem);
                }
                else
                {
                    move_cancel();
                    on_all_or_other_inv_changed();
                }
                return;
            }

            // A drop on the bag grid either equips a bag into an empty bag cell or stacks the item
            // into the open bag.
            if (window_cursor_on_for_dragdrop is Window_Inventory2_BagGrid)
            {
                // index_dragdrop is the bag cell under the cursor; only a bag item dropped on an
                // empty cell is equipped there.
                if (item.is_bag && inv.bags[index_dragdrop] == null)
                {
                    equip_bag_at_index(inv.owner_actor, bag_grid_window.selected_index, source_inv, bag_index, slot_index, item);
                    on_all_or_other_inv_changed();
                    move_cancel();
                    Rpg.Sound.play(SystemSound.Equip);
                }
                else if (inv.stack_free_in_bag(item, item.@object.max_stack_size, 0, this.bag_index) > 0)
                {
                    // Attached before the gain so each stack the open bag receives spawns a flying
                    // sprite, and detached after the removal below.
                    inv.on_item_added_to_slot = on_item_added_to_slot; // move item animation sprite
                    // The sprite starts at the other window cell for an ownerless source, at the
                    // source owner's actor-change cell when the item came from another actor, and
                    // at the source bag cell for the same actor.
                    if (source_inv.owner_actor == null)
                    {
                        animation_source_coords = other_window.get_global_cell_center_coords(slot_index);
                    }
                    else if (source_inv.owner_actor != null && inv.owner_actor != source_inv.owner_actor)
                    {
                        animation_source_coords = actor_change_window.get_global_cell_center_coords(source_inv.owner_actor.index);
                    }
                    else
                    {
                        animation_source_coords = bag_grid_window.get_global_cell_center_coords(bag_index);
                    }

                    // Moves as much as fits, e.g. 10 in the source slot and room for 4 in the open
                    // bag moves 4 and leaves 6 at the source.
                    int count = Math.Min(source_inv.get_amount_in(bag_index, slot_index), inv.stack_free_in_bag(item, item.@object.max_stack_size, 0, this.bag_index));
                    // The item is added to the open bag before the same count is removed from the
                    // source slot.
                    inv.gain_item_selective(item, count, this.bag_index, 0, false, -1);
                    source_inv.remove_at_slot(bag_index, slot_index, count);

                    if (sprite_move_to_destination.Count > 0)
                    {
                        sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;
                    }

                    inv.on_item_added_to_slot = null;

                    move_cancel();
                    Rpg.Sound.play(SystemSound.MoveItem);
                }
                else
                {
                    // No room in the open bag: the move ends and windows refresh with nothing
                    // changed.
                    move_cancel();
                    on_all_or_other_inv_changed();
                }
                return;
            }

            // INTO _another window, like other people inventory or game event
            int dest_bag_index = (other_window != null && other_window.selected) ? 0 : this.bag_index;

            // The target slot must be inside the destination bag, e.g. capacity 8 refuses slot 8,
            // which ends the move unchanged.
            if (inv.bag_capacity(dest_bag_index) <= this.slot_index)
            {
                move_cancel();
                on_all_or_other_inv_changed();
                return;
            }

            // drop in origin slot
            if (source_inv == inv && bag_index == dest_bag_index && slot_index == this.slot_index)
            {
                // Dropping the item back on its own slot ends the move with no change.
                move_cancel();
                on_all_or_other_inv_changed();
                return;
            }

            // The destination slot's item and amount are read before begin_swap_item, which may
            // change that slot.
            var to_be_displaced_item = inv.get_item_in(dest_bag_index, this.slot_index);
            var to_be_displaced_amount = inv.get_amount_in(dest_bag_index, this.slot_index);
            // The returned flag decides below whether the displaced contents are put into the
            // source slot.
            bool can_move_into_this_bag_slot = source_inv.begin_swap_item(bag_index, slot_index, inv, dest_bag_index, this.slot_index, to_be_displaced_amount);



            // Refreshes the window that shows the destination: the other window for an ownerless
            // inventory, the item grid for an actor's.
            if (inv.owner_actor == null)
            {
                other_window.refresh();
            }
            else
            {
                item_grid_window.refresh();
            }

            // Displaced contents go into the vacated source slot, and a sprite is queued by
            // calling on_item_added_to_slot directly from the destination cell, so the refresh
            // waits for it to land.
            if (can_move_into_this_bag_slot && to_be_displaced_item != null && to_be_displaced_amount > 0)
            {
                source_inv.add_item(source_inv, bag_index, slot_index, to_be_displaced_item, to_be_displaced_amount);
                animation_source_coords = inv.owner_actor == null ? other_window.get_global_cell_center_coords(this.slot_index)
                                                                  : item_grid_window.get_global_cell_center_coords(this.slot_index);

                on_item_added_to_slot(source_inv, to_be_displaced_item, bag_index, slot_index);

                if (sprite_move_to_destination.Count > 0)
                {
                    sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;
                }
            }
            else
            {
                // Nothing displaced or no swap: windows refresh now.
                on_all_or_other_inv_changed();
            }

            move_cancel();
            Rpg.Sound.play(SystemSound.MoveItem);
        }

        /// <summary>
        /// Throws the selected thing out as map loot from whichever window is selected. Equipment
        /// drops one unit and is discarded from the actor. In the bag grid the first cell cannot be
        /// thrown, a bag that still holds items is dropped with its contents, and other errors are
        /// shown. Item grid stacks go through throw_item_operation.
        /// </summary>
        private void throw_item()
        {
            if (equip_grid_window.selected)
            {
                selected_item.create_map_loot(1, player);
                actor.discard_equip(selected_item);
                on_equipment_changed();
            }
            else if (bag_grid_window.selected)
            {
                Inventory_Error? result = null;
                if (selected_item.is_bag && bag_grid_window.selected_index == 0)
                {
                    show_error_suggestion(Inventory_Command.Throw, Inventory_Error.FirstBag);
                    Sound.play_buzzer();
                    return;
                }
                else if (bag_grid_window.selected_index != 3)
                {
                    // remove_bag returns null on success and an error otherwise. For cell 3 it is
                    // not called, so result stays null and the loot path below runs.
                    result = inventory.remove_bag(bag_index);
                }

                if (result == null)
                {
                    selected_item.create_map_loot(1, player);
                    on_inventory_changed();
                    select_bag(0);
                    Sound.play(SystemSound.Equip);
                }
                else if (result == Inventory_Error.BagNotEmpty) // remove all
                {
                    // A non-empty bag is dropped with its contents through drop_bag rather than
                    // refused.
                    inventory.drop_bag(bag_index, player);
                    on_inventory_changed();
                    select_bag(0);
                    Sound.play(SystemSound.Equip);
                }
                else
                {
                    show_error_suggestion(Inventory_Command.Throw, (Inventory_Error)result);
                    Sound.play_buzzer();
                    return;
                }
            }
            else if (item_grid_window.selected)
            {
                // When same_recipe_ingredients_number reports at most one, the actor's
                // subfavorites for this item are cleared before the stack is thrown.
                if (inventory.same_recipe_ingredients_number(selected_item) <= 1)
                {
                    actor.clear_subfavorites_by_item(selected_item);
                }
                throw_item_operation(selected_item, bag_index, slot_index);
            }
            else
            {
                return; // not possible
            }

            // Reached only after a successful throw; every error path above returns before the
            // hotkey suggestion and tracking change.
            show_hotkey_suggestion(Inventory_Command.Throw);
            GameLogic.temp.player_tracking_change(player_index, true);
            // refreshing windows is not necessary, SLInventory is about to close
        }

        /// <summary>
        /// Throws a whole slot: the amount in that slot becomes map loot and is then removed, e.g.
        /// 5 in the slot makes loot of 5 and removes 5.
        /// </summary>
        private void throw_item_operation(Game_BaseItem item, int bag_index, int slot_index)
        {
            // refresh must not know that bag was added, to avoid sort order idx error

            Game_Inventory origin_inventory = null; // origin_window has active = false, selected = true /origin_inventory is used for original item dispose operation for bags and equip
            // origin_window maps to its inventory: the other window to other_inventory and the
            // item grid to inventory; any other window leaves it null.
            if (origin_window != null)
            {
                if (origin_window == other_window)
                {
                    origin_inventory = other_inventory;
                }
                else if (origin_window == item_grid_window)
                {
                    origin_inventory = inventory;
                }
            }

            if (origin_inventory == null) // there was no active window, it was a cancel
            {
                origin_inventory = (other_window != null && other_window.selected) ? other_inventory : inventory;
            }

            // With no inventory found either way the throw is refused.
            if (origin_inventory == null)
            {
                Sound.play_buzzer();
                return;
            }


            int amount_at_this_slot = origin_inventory.count_at_slot(bag_index, slot_index);

            item.create_map_loot(amount_at_this_slot, player);
            origin_inventory.remove_at_slot(bag_index, slot_index, amount_at_this_slot);

            on_inventory_changed();
            Rpg.Sound.play(SystemSound.ThrowItem);
        }

        /// <summary>
        /// True when at least one battle actor has room for one unit or more; every actor is
        /// checked, as the loop does not stop at the first hit.
        /// </summary>
        private bool there_is_space_in_bags(Game_BaseItem item)
        {
            bool there_is_space = false;
            foreach (int id in party.battle_actors)
            {
                int amount = GameLogic.actors[id].inventory.available_space_for(item);
                if (amount > 0)
                {
                    there_is_space = true;
                }
            }
            return there_is_space;
        }

        /// <summary>
        /// Takes the selected chest stack from bag 0 of other_inventory into the party. One unit
        /// may be auto-equipped, the rest goes through party.gain_item, and only what was placed is
        /// removed from the chest. E.g. 10 in the slot, 1 equipped leaves 9; if gain_item places 7
        /// and returns 2, the chest loses 8 and the 2 left start a move.
        /// </summary>
        private void take_from_chest()
        {
            try
            {
                // Nothing or a nil item in the slot: buzzer and the operation is cancelled.
                if (selected_item == null || selected_item.is_nil)
                {
                    Sound.play_buzzer();
                    cancel_operation();
                    return;
                }


                if (!there_is_space_in_bags(selected_item))
                {
                    show_error_suggestion(Inventory_Command.Take, Inventory_Error.InventoryFull);
                    return;
                }

                // has_tag(20) is read before the stack leaves the chest, as the slot contents
                // change below.
                bool refresh_tags = selected_item.has_tag(20);
                //   some items will disappear, column needs refresh 

                int amount_at_this_slot = other_inventory.count_at_slot(0, slot_index);
                // Counts what is still to be placed; the auto-equip step uses one unit.
                int amount_to_move_from_this_slot = amount_at_this_slot;

                if (selected_item.autoequip_valid)
                {
                    var equip = selected_item.@object as Rpg.EquipItem;
                    Game_Actor target_actor = party.find_autoequip_actor(selected_item);

                    if (target_actor != null)
                    {
                        // The equip callback and the source coordinates are set before
                        // change_equip, as the callback builds its sprite during that call.
                        target_actor.on_equip_added_to_actor = on_equip_added_to_actor;
                        animation_source_coords = other_window.get_global_cell_center_coords(slot_index);
                        target_actor.change_equip(equip.etype_id, selected_item);
                        target_actor.on_equip_added_to_actor = null; // if null it wont create sprite. this sprite is somewhat slow to create

                        // One unit went to equipment, so one fewer has to fit into bags.
                        amount_to_move_from_this_slot--;
                        schedule_floatness_check(target_actor);
                    }
                }

                if (amount_to_move_from_this_slot > 0)
                {
                    // inventories is a deferred LINQ query; the detaching loop below enumerates it
                    // again, reading each member's inventory afresh.
                    var inventories = party.all_members.Select(m => (m as Game_Actor).inventory);
                    foreach (var inv in inventories)
                    {
                        inv.on_item_added_to_slot = on_item_added_to_slot;
                        inv.on_blueprint_added_to_slot = on_blueprint_added_to_slot; //animation to item grid
                    }
                    animation_source_coords = other_window.get_global_cell_center_coords(slot_index);
                    // gain_item returns the amount it could not place, which becomes the leftover
                    // used for the chest removal and the move start below.
                    amount_to_move_from_this_slot = party.gain_item(selected_item, amount_to_move_from_this_slot, actor.battle_index, bag_index, false, true);



                    foreach (var inv in inventories)
                    {
                        inv.on_item_added_to_slot = null;
                        inv.on_blueprint_added_to_slot = null;
                    }
                }

                // Removes only what the party took: the slot amount minus the leftover.
                other_inventory.remove_at_slot(0, slot_index, (amount_at_this_slot - amount_to_move_from_this_slot));

                other_window.on_major_change();

                if (refresh_tags)
                {
                    other_window.update();
                }

                if (sprite_move_to_destination.Count > 0)
                {
                    sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;
                }

                if (amount_to_move_from_this_slot > 0) // player filled is movement slot
                {
                    move_start(other_window_is_selected, -1);  // move start right away, to animate loot
                }
                else
                {
                    cancel_operation();
                }

                show_hotkey_suggestion(Inventory_Command.Take);

                GameLogic.temp.player_tracking_change(player_index, true);

            }
            catch (NullReferenceException e)
            {

                // Re-throws with the name of the first of these three fields found null, keeping
                // the original exception as the inner one.
                if (other_inventory == null) throw new NullReferenceException("other_inventory is null", e);
                if (other_window == null) throw new NullReferenceException("other_window is null", e);
                if (sprite_move_to_destination == null) throw new NullReferenceException("sprite_move_to_destination is null", e);
                throw new NullReferenceException("something is null", e);
            }
        }

        /// <summary>
        /// Flies an icon to where an equip change shows: the item grid cell when it left equipment,
        /// the equip grid cell when the actor shown here equipped it, or that actor's actor-change
        /// cell otherwise.
        /// </summary>
        private void on_equip_added_to_actor(Game_BaseItem item, Game_Actor owner_actor, int slot, bool to_equip)
        {
            Sprite sprite = make_baseitem_icon_for_icon_movement(item, "on_equip_added_to_actor");

            Vector2 destination = Vector2.Zero;
            if (!to_equip)
            {
                destination = item_grid_window.get_global_cell_center_coords(slot);
            }
            else
            {
                if (actor.battle_index == owner_actor.battle_index)
                {
                    destination = equip_grid_window.get_global_cell_center_coords(slot);
                }
                else
                {
                    destination = actor_change_window.get_global_cell_center_coords(owner_actor.battle_index);
                }
            }

            sprite_move_to_destination.Add(new Sprite_to_destination_coords(sprite, destination, animation_source_coords));
        }

        /// <summary>
        /// Builds a 48x48 sprite at animation_source_coords, draws the item icon into it at double
        /// scale, puts it in the item grid's viewport and raises it just above the actor preview
        /// sprite. Throws NullReferenceException naming whichever needed piece is missing.
        /// </summary>
        private Sprite make_baseitem_icon_for_icon_movement(Game_BaseItem item, string description)
        {
            var sprite = Sprite.Create();
            sprite.bitmap = new AdvancedBitmap(48, 48);
            sprite.x = (int)animation_source_coords.X;
            sprite.y = (int)animation_source_coords.Y;

            if (viewport == null)
            {
                throw new NullReferenceException("viewport");
            }
            sprite.z = viewport.z + 1; // sprite_move_to_destination gets destroyed in refresh due to destination_reached if its behind the windows. (sprite.disposed)

            Matrix m = Matrix.Identity;
            // M11 and M22 scale x and y by 2 for the icon drawing.
            m.M11 = m.M22 = 2;
            // Icon drawing must sit between prepare_draw_over and end_draw_over on the sprite's
            // own bitmap.
            Graphics.prepare_draw_over(description, (Texture2D)sprite.bitmap, false, false, m);
            AdvancedBitmap adbmp = sprite.bitmap as AdvancedBitmap;
            if (adbmp == null)
            {
                throw new NullReferenceException("adbmp");
            }
            adbmp.draw_item_icon(item, 0, 0, true);
            Graphics.end_draw_over();

            //must have viewport to draw icon larger
            if (item_grid_window == null)
            {
                throw new NullReferenceException("item_grid_window");
            }
            sprite.viewport = item_grid_window.viewport;

            if (actor_preview_window == null)
            {
                throw new NullReferenceException("actor_preview_window");
            }
            if (actor_preview_window.actor_sprite == null)
            {
                throw new NullReferenceException("actor_preview_window.actor_sprite");
            }

            sprite.z = actor_preview_window.actor_sprite.z + 1;
            return sprite;
        }

        /// <summary>
        /// Flies a blueprint icon to the phone cell of the bag grid; a zero result from that lookup
        /// means none, so it goes to the actor preview cell instead.
        /// </summary>
        private void on_blueprint_added_to_slot(Game_BaseItem item)
        {
            Sprite sprite = make_baseitem_icon_for_icon_movement(item, "on_blueprint_added_to_slot");

            Vector2 destination = bag_grid_window.get_phone_cell_center_coords();
            if (destination == Vector2.Zero)
            {
                destination = actor_preview_window.get_actor_preview_cell_center_coords();
            }

            sprite_move_to_destination.Add(new Sprite_to_destination_coords(sprite, destination, animation_source_coords));
        }

        /// <summary>
        /// Flies a bag icon to its bag cell when the actor is the one shown here, and to that
        /// actor's actor-change cell otherwise.
        /// </summary>
        private void on_bag_eq_to(Game_BaseItem item, Game_Actor actor, int bag_index)
        {
            Sprite sprite = make_baseitem_icon_for_icon_movement(item, "on_bag_eq_to");

            Vector2 destination = Vector2.Zero;
            if (this.actor.battle_index == actor.battle_index)
            {
                destination = bag_grid_window.get_global_cell_center_coords(bag_index);
            }
            else
            {
                destination = actor_change_window.get_global_cell_center_coords(actor.battle_index);
            }
            sprite_move_to_destination.Add(new Sprite_to_destination_coords(sprite, destination, animation_source_coords));
        }

        /// <summary>
        /// Flies an item icon up to the actor preview sprite, offset by half the sprite size and 24
        /// pixels higher.
        /// </summary>
        private void start_animation_item_use_on_actor( Game_BaseItem item)
        {
            Sprite sprite = make_baseitem_icon_for_icon_movement(item, "on_item_use_on_actor");
            // do not use actor.x/y because they are the same. for a player controlled char x = ápp. in center of screen, y = bottom of screen, 
            //always. so exact same coordinates
            var destination = actor_preview_window.get_actor_sprite_pos() - new Vector2(sprite.width / 2, sprite.height / 2) - Vector2.UnitY * 24f; 

            sprite_move_to_destination.Add(new Sprite_to_destination_coords(sprite, destination, animation_source_coords));
        }

        /// <summary>
        /// Queues a sprite toward where the added item now shows. For an actor-owned inventory the
        /// coordinates come from the layer opened by that owner's player, so an item landing in
        /// another player's bag flies to that player's windows; with no such layer it logs and uses
        /// this one. If no case below applies, the destination stays Vector2.Zero.
        /// </summary>
        private void on_item_added_to_slot(Game_Inventory inv, Game_BaseItem item, int bag, int slot)
        {
            SceneLayer_Inventory2 layer = this;

            if (inv.owner_actor != null)
            {
                
                var owner = inv.owner_actor;
                if (player_to_open_scene_inventory.ContainsKey(owner.player_index))
                {
                    layer = player_to_open_scene_inventory[owner.player_index];
                }
                else
                {
                    // this is contentinous, player_to_open_scene_inventory is not a list of single inventories
                    MyDebug.LogMessage(7,
                        string.Format("player_to_open_scene_inventory does not Contain {0}\nSCENE:{1}", owner.player_index, GetDebugString()));
                }
            }

            // for 1st player singleplayer 
            Sprite sprite = make_baseitem_icon_for_icon_movement(item, "on_item_added_to_slot");
            Vector2 destination = Vector2.Zero;
            if (inv.owner_actor == null)
            {
                // A move begun from a different event than the one now shown flies to that event's
                // sprite on the map rather than to a grid cell.
                if (moving_otherwindow_start_event != null && other_event.id != moving_otherwindow_start_event.id)
                {
                    destination = new Vector2(other_window.event_sprite.x - other_window.event_sprite.ox / 2, other_window.event_sprite.y - other_window.event_sprite.oy / 2);
                }else if (layer.other_window != null)
                {
                    destination = layer.other_window.get_global_cell_center_coords(slot);
                }
            }
            else if(inv.owner_actor.battle_index == layer.actor.battle_index && bag == bag_grid_window.bag_index && layer.item_grid_window!=null)
            {
                // Same actor and the bag this layer shows: fly to the exact item grid cell.
                destination = layer.item_grid_window.get_global_cell_center_coords(slot);
            }
            else if (inv.owner_actor.battle_index == layer.actor.battle_index && layer.bag_grid_window != null)
            {
                // Same actor but another bag: fly to that bag's cell in the bag grid.
                destination = layer.bag_grid_window.get_global_cell_center_coords(bag);
            }
            else if (layer.actor_change_window != null)
            {
                // Another actor: fly to that actor's cell in the actor-change window.
                destination = layer.actor_change_window.get_global_cell_center_coords(inv.owner_actor.battle_index);
            }
            sprite_move_to_destination.Add(new Sprite_to_destination_coords(sprite, destination, animation_source_coords));
        }

        /// <summary>
        /// Returns a fixed prefix followed by ToString(), used in the log message above.
        /// </summary>
        private string GetDebugString()
        {
            return "TODO: DEBUG DESCRIPTION OF " + ToString();
        }

        /// <summary>
        /// Flies an icon to the actor's character on the map: the player for caterpillar index 0,
        /// otherwise the follower at index minus one, e.g. caterpillar 2 uses followers.data[1],
        /// falling back to the player when that follower is absent.
        /// </summary>
        private void on_item_added_to_player(Game_Actor actor, Game_BaseItem item)
        {
            Sprite sprite = make_baseitem_icon_for_icon_movement(item, "on_item_added_to_player");
            Vector2 destination = Vector2.Zero;

            if (actor.caterpillar_index == 0)
            {
                destination = GameLogic.players[actor.player_index].screen_pos;
            }
            else
            {
                var follower = GameLogic.players[actor.player_index].followers.data.ElementAtOrDefault(actor.caterpillar_index - 1);
                if (follower != null)
                {
                    destination = follower.screen_pos;
                }
                else
                {
                    destination = GameLogic.players[actor.player_index].screen_pos;
                }
            }

            destination.X -= 24;
            destination.Y -= 48;          //position of icon sprite

            sprite_move_to_destination.Add(new Sprite_to_destination_coords(sprite, destination, animation_source_coords));
        }

    }
}
