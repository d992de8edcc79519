/*
 * Runs the inventory menu's item and panel operations: destroying, resigning, unequipping, moving
 * to a chest, giving, comparing, inspecting, toggling detailed stats, and dragging an item sprite.
 * The methods share the operation_data array, whose first element is the Inventory_Command and
 * whose later elements depend on that command. Most start methods first call cancel_operation
 * until operation_data is null, then store their own array. Compare and inspect build
 * Window_Craft_Description panels in the left area (window_confronto_1, actor_detailed_window) and
 * the right area (window_confronto_2, description_window_right), hiding the grids or actor windows
 * they cover. The matching cancel or accept method disposes those panels and shows the hidden
 * windows again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using PELRILOR;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System.Xml.Serialization;
using PELRILOR.Game;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase
    {
        /// <summary>
        /// Removes one unit of a confirmed item and refreshes the grid the operation started from.
        /// Ends with cancel_operation, so the pending operation is cleared only after the removal.
        /// </summary>
        private void destroy_confirmed()
        {
            // Expects operation_data as item at 1, bag index at 2, slot at 3 and inventory at 4;
            // element 0 is not read here, and a different layout makes these casts throw.
            Game_BaseItem item = (Game_BaseItem)operation_data[1];
            int bag_i = (int)operation_data[2];
            int iSlot = (int)operation_data[3];
            Game_Inventory inv = (Game_Inventory)operation_data[4];

            // Only items flagged is_istance are disposed; any other item just loses one count from
            // its slot.
            if (item.is_istance)
                item.dispose();
            // Exactly one unit is removed, even from a stacked slot.
            inv.remove_at_slot(iSlot,bag_i,1);

            // Prepare windows
            if (origin_window == equip_grid_window)
                equip_grid_window.on_major_change();
            else if (other_window != null && origin_window == other_window) 
                other_window.on_major_change();
            else if (origin_window == item_grid_window)
                item_grid_window.on_major_change();

            // Played after the window refresh and before the operation state is cleared.
            Sound.play(SystemSound.ThrowItem);

            cancel_operation();
        }

        /// <summary>
        /// With several players, records this player's acceptance and shows a waiting
        /// Window_Resign; the resign is applied to everyone only once every player has accepted.
        /// With one player it is applied at once and this layer starts closing.
        /// </summary>
        private void resign_confirmed()
        {
            // The multiplayer branch runs only when there are two or more players.
            if (GameLogic.players.Count() > 1)
            {
                player.resign_accept = true;

                // The window is 300 by 100 and is placed from the item grid: x is grid x minus
                // half its width, y is grid y plus half its height, so a grid at x 400 with width
                // 200 gives x 300.
                resign_window = new Window_Resign(300, 100, player_index);
                resign_window.z = item_grid_window.z + 1;
                resign_window.x = item_grid_window.x - item_grid_window.width / 2;
                resign_window.y = item_grid_window.y + item_grid_window.height / 2;
                resign_window.activate();
                // Cancelling the waiting window runs undoresign, which withdraws this player's
                // acceptance.
                resign_window.process_cancel += undoresign;

                // Deactivate item_grids_windows from interactions
                foreach (Window_InventoryGrid_Base w in inventory_windows)
                    w.active = false;

                // selections are inactivated,
                // so easier to prevent that
                resign_window.viewport = this.viewport;

                // Stays true only if every player has resign_accept set; if any player has not
                // accepted, nothing more happens here and the waiting window stays open.
                bool resign = true;
                foreach (Game_Player p in GameLogic.players)
                {
                    if (!p.resign_accept)
                        resign = false;
                }
                if (resign)
                {
                    // Everything below runs once, on the call that completes the set of
                    // acceptances.
                    MessageManager.restore_blocking_message(player_index);

                    // A player in a vehicle gets off it with a restart request; any other player's
                    // party is defeated. Each flag is reset so a later resign starts from no
                    // acceptances.
                    foreach (Game_Player p in GameLogic.players)
                    {
                        if (p.vehicle_id > 0)
                        {
                            GameLogic.temp.player_requester_restart = true;
                            p.get_on_off_vehicle(null);
                        }
                        else // Party defeat
                        {
                                // Every member is set to 0 HP; only Game_Actor members get the
                                // death effect before the party defeat and game-over check.
                                foreach (Game_Battler m in p.party.members)
                                {
                                    m.hp = 0;
                                    if (m is Game_Actor)
                                        (m as Game_Actor).perform_death_effect();
                                }
                                p.party.process_defeat();
                                GameLogic.world.check_gameover(false);
                        }
                        p.resign_accept = false;
                    }

                    // After the resign is applied to all players, every layer of the current scene
                    // is closed with close(false).
                    foreach (SceneLayer_Base l in SceneManager.scene.layers)
                    {
                        (l as SceneLayer_Base_Linearized).close(false);
                    }
                    // The waiting window is disposed only in this branch; if not all players
                    // accepted, it stays until undoresign or a later call.
                    resign_window.dispose();
                    resign_window = null;
                }
            }
            else
            {
                // Single-player path: same vehicle or defeat handling as above, but only for this
                // player, followed by closing this layer.
                MessageManager.restore_blocking_message(player_index);

                if (player.vehicle_id > 0)
                {
                    GameLogic.temp.player_requester_restart = true;
                    player.get_on_off_vehicle(null);
                    // Only this layer is closed here, unlike the multiplayer path that closes
                    // every scene layer.
                    begin_close();
                }
                else
                {
                    // Same defeat steps as the multiplayer branch: all members to 0 HP, actor
                    // death effects, then party defeat and game-over check.
                    foreach (Game_Battler m in player.party.members)
                    {
                        m.hp = 0;
                        if (m is Game_Actor)
                            (m as Game_Actor).perform_death_effect();
                    }
                    player.party.process_defeat();
                    GameLogic.world.check_gameover(false);
                    begin_close();
                }
            }
        }

        /// <summary>
        /// Withdraws this player's acceptance and undoes what resign_confirmed set up: grids active
        /// again, the blocking message cancelled, the waiting window disposed. It expects
        /// resign_window to be set.
        /// </summary>
        private void undoresign()
        {
            // Reads the flag through GameLogic.players by player_index rather than through the
            // player field.
            GameLogic.players[player_index].resign_accept = false;
            // reactivate windows
            foreach (Window_InventoryGrid_Base w in inventory_windows)
                w.active = true;

            //deactivate confirming message
            on_messagemanager_cancel();

            // hide window
            resign_window.dispose();
            resign_window = null;
        }

        /// <summary>
        /// Equipment goes into the actor's inventory first and is discarded from the actor only if
        /// it fit. A bag is taken off through disequip_bag, except the first bag, which is refused.
        /// </summary>
        private void unequip()
        {
            if (selected_item.is_equip)
            {
                // Each party member is treated as a Game_Actor; the query is lazy and is
                // enumerated by both loops below.
                IEnumerable<Game_Inventory> invs = party.all_members.Select(m => (m as Game_Actor).inventory);

                // The slot-added callback is set on every party inventory so whichever one
                // receives the item can start the move animation; it is cleared right after so
                // later additions don't animate.
                foreach (Game_Inventory i in invs)
                    i.on_item_added_to_slot = on_item_added_to_slot;
                // The animation starts from the center of the selected equip cell.
                animation_source_coords = equip_grid_window.get_global_cell_center_coords(equip_grid_window.selected_index);
                // gain_item returns how many units could not be placed; 0 means the single unit
                // was stored.
                int remaining = inventory.gain_item(selected_item, 1, bag_index, false, false);
                foreach (Game_Inventory i in invs)
                    i.on_item_added_to_slot = null;

                // When the newest move sprite arrives, on_equipment_changed runs.
                if (sprite_move_to_destination.Count > 0)
                    sprite_move_to_destination.Last().destination_reached = on_equipment_changed;

                // No room: the item stays equipped because discard_equip is never reached, and
                // this return skips operation_end.
                if (remaining > 0)
                {
                    Sound.play_buzzer();
                    show_error_suggestion(Inventory_Command.Unequip, Inventory_Error.InventoryFull);
                    return;
                }
                // Runs only after the item is safely in the inventory, so a full inventory never
                // loses equipment.
                actor.discard_equip(selected_item);

                selected_item = null;
                equip_grid_window?.on_major_change();
            }
            else
            {
                Inventory_Error? error = null;
                // Bag slot 0 can never be unequipped.
                if (selected_item.is_bag && bag_grid_window.selected_index == 0)
                {
                    show_error_suggestion(Inventory_Command.Unequip, Inventory_Error.FirstBag);
                    Sound.play_buzzer();
                    return;
                }

                // Only when the bag grid is selected on a slot other than 3 is the bag
                // disequipped; otherwise error stays null and the success path runs without
                // changing anything.
                if (bag_grid_window.selected && bag_grid_window.selected_index != 3)
                {
                    inventory.on_item_added_to_slot = on_item_added_to_slot;
                    animation_source_coords = bag_grid_window.get_global_cell_center_coords(bag_grid_window.selected_index);

                    // disequip_bag returns null on success or the Inventory_Error that blocked it.
                    error = inventory.disequip_bag(bag_index);
                    inventory.on_item_added_to_slot = null;
                }

                if (error == null)
                {
                    // If the disequip queued a move sprite, bag 0 is selected once that sprite
                    // arrives.
                    if (sprite_move_to_destination.Count > 0) // if equipping the first bag.
                        sprite_move_to_destination.Last().destination_reached = select_first_bag;

                    Sound.play(SystemSound.Equip);
                }
                else
                {
                    show_error_suggestion(Inventory_Command.Unequip, error.Value);
                    Sound.play_buzzer();
                    operation_end();
                    return;
                }
            }
            // Both success paths of either branch finish here with the hint and operation_end.
            show_hotkey_suggestion(Inventory_Command.Unequip, -1);
            operation_end();
        }
        private void select_first_bag()
        {
            select_bag(0);
        }
        /// <summary>
        /// error_description returns null for errors it doesn't list; then the simple format is
        /// used, which names only the command.
        /// </summary>
        private void show_error_suggestion(Inventory_Command command, Inventory_Error error)
        {
            string error_text = error_description(error);
            string text = null;
            if (error_text != null)
                text = string.Format(DataBase.system.terms.vocab["inventory_err_youcant_format"].name
                    , Window_Command_InventoryOptions.option_description(command), error_text);
            else
                text = string.Format(DataBase.system.terms.vocab["inventory_err_youcant_simple_format"].name
                    , Window_Command_InventoryOptions.option_description(command));

            // The hint is shown with an empty second text and the value 90 as given.
            show_hint_text(text, "", 90);
        }
        /// <summary>
        /// Maps each listed error to a term name from the commands table; any other error returns
        /// null, which callers treat as having no detail text.
        /// </summary>
        public static string error_description(Inventory_Error error)
        {
            switch (error)
            {
                case Inventory_Error.InventoryFull: return DataBase.system.terms.commands[90].name;
                case Inventory_Error.BagNotEmpty: return DataBase.system.terms.commands[92].name;
                case Inventory_Error.FirstBag: return DataBase.system.terms.commands[160].name;
                case Inventory_Error.FarDummy: return DataBase.system.terms.commands[250].name;
                case Inventory_Error.Insufficient_Items: return DataBase.system.terms.commands[254].name;
                case Inventory_Error.OnBoat: return DataBase.system.terms.commands[280].name;
                case Inventory_Error.Swimming: return DataBase.system.terms.commands[281].name;
                case Inventory_Error.EquipmentBroken: return DataBase.system.terms.commands[396].name;
                default: return null;
            }
        }

        /// <summary>
        /// Moves the whole stack at a slot of the current bag into other_inventory, keeping in the
        /// source whatever doesn't fit.
        /// </summary>
        private void moveto_chest(int slot_index)
        {
            // Returns silently, with no sound, when there is no other inventory.
            if (other_inventory == null)
                return;

            // Only slots 0 to 19 are accepted; anything else plays the buzzer.
            if (slot_index < 0 || slot_index >= 20)
            {
                Sound.play_buzzer();
                return;
            }

            Game_BaseItem i = inventory.item_at_slot(bag_index,slot_index);
            int n = inventory.item_number_at_slot(bag_index, slot_index);

            // When the target has no space, nothing moves, but the grid is still refreshed and the
            // move sound still plays.
            if(other_inventory.available_space_for(i) > 0)
            {
                other_inventory.on_item_added_to_slot = on_item_added_to_slot;
                animation_source_coords = item_grid_window.get_global_cell_center_coords(slot_index);
                // Target bag -1 is passed; the return value is the count left over.
                int remaining = other_inventory.gain_item(i, n, -1, false,false);
                other_inventory.on_item_added_to_slot = null;
                // Only the units placed are removed: with 10 in the slot and 4 remaining, 6 are
                // removed and 4 stay.
                inventory.remove_at_slot(bag_index,slot_index, n - remaining);
                show_hotkey_suggestion(Inventory_Command.MoveToChest, -1);
            }
            item_grid_window.on_major_change();
            if (sprite_move_to_destination.Count > 0)
                sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;

            Sound.play(SystemSound.MoveItem);
        }

        private void giveto_start()
        {
            // cancel_operation is repeated until operation_data is null, so any pending operation
            // is fully cleared before giving starts.
            while (operation_data != null)
                cancel_operation();

            // check target actor non nil, and available equip slot etc.
            if (shop_mode)
            {
                // In shop mode, giving while the other window is selected is refused.
                if (other_window?.selected == true)
                {
                    // checks when in Shop
                    Sound.play_buzzer();
                    pop_actors_window = null;
                    return;
                }
            }
            // True when the item did not come from the other window.
            bool to_other_inv = other_window != origin_window;
            // Bags use their own destination rule; both branches refuse with the buzzer when there
            // is no actor or no allowed destination.
            if (origin_window == bag_grid_window) // if the bag is selected, then the command is very different, 
            {
                if (actor == null || !Window_Command_InventoryOptions.allowed_destinations_for_give_bag(player_index,actor, // give to which actor
                    selected_item, to_other_inv ).Any())
                {
                    Sound.play_buzzer();
                    pop_actors_window = null;
                    return;
                }
            }
            else if (actor == null || !Window_Command_InventoryOptions.allowed_destinations_for_give(player_index,actor, // give to which actor
                    selected_item, to_other_inv ).Any())
            {
                Sound.play_buzzer();
                pop_actors_window = null;
                return;
            }

            // Reached only when at least one destination is allowed.
            setup_window_actor_choice(Inventory_Command.GiveTo);
        }

        /// <summary>
        /// First step of a comparison: stores [Compare, item] and shows the item in a panel over
        /// the actor preview and stats area; compare_accept adds the second item.
        /// </summary>
        private void compare_start()
        {
            if (selected_item == null)
            {
                Sound.play_buzzer();
                return;
            }

            while (operation_data != null)
                cancel_operation();

            // Two elements mark the first stage; compare_accept extends this to three.
            operation_data = new object[] { Inventory_Command.Compare, selected_item };

            // show window
            hide_actor_preview_and_stats();

            // The panel spans from below actor_change_window to the bottom of actor_stats_window:
            // with bottoms 120 and 500 and spacing 8, y is 128 and height 372.
            int window_panel_conf_y = actor_change_window.bottom + window_spacing;
            window_confronto_1 = new Window_Craft_Description(player_index
                , false
                , actor_change_window.x
                , window_panel_conf_y
                , actor_change_window.width
                , actor_stats_window.bottom - window_panel_conf_y
                , -1
                , Control_ItemDescription_Panel.Usage.Inventory);

            window_confronto_1.set_reference_item(null, selected_item);

            window_confronto_1.viewport = viewport;
            // The panel stays inactive so input remains on the grids for choosing the second item.
            window_confronto_1.active = false;
        }

        /// <summary>
        /// Steps a comparison back one stage: with two items it drops the second panel and returns
        /// to picking; with one item it ends the comparison and restores the actor windows.
        /// </summary>
        private void compare_cancel()
        {
            // When a second panel exists, focus returns to the window that was focused when the
            // second item was chosen.
            if (item_inspected_window != null 
                && window_confronto_2 != null)
            {
                item_inspected_window.show();
                // reactivation of controls
                item_inspected_window.activate(true);
                WindowManager.Select(player_index, item_inspected_window);
                item_inspected_window.tab_pressed(false);
            }

            // Expects operation_data to be set; three elements mean both items were chosen.
            if (operation_data.Length == 3)
            {
                // Keeps the first item so picking a new second item can continue.
                operation_data = new object[] { Inventory_Command.Compare, operation_data[1] };
                // show_stuffs
                item_grid_window.show();
                bag_grid_window.show();
                window_confronto_2.dispose();
                window_confronto_2 = null;

                // restore item grid windows
                foreach (Window_InventoryGrid_Base w in inventory_windows)
                    w.active = true;
            }
            else
            {
                // Ending the comparison clears the operation entirely before the first panel is
                // disposed.
                operation_data = null;
                show_actor_preview_and_stats();
                window_confronto_1.dispose();
                window_confronto_1 = null;
            }
        }

        /// <summary>
        /// Chooses the second item of a comparison, or, if a second panel already exists, acts as
        /// cancel and steps back one stage.
        /// </summary>
        private void compare_accept()
        {
            window_confronto_1.active = false;

            if (window_confronto_2 != null)
            {
                compare_cancel();
                return;
            }

            // Saved so compare_cancel can give focus back to this window.
            item_inspected_window = Control.selected_control(player_index).window;

            // Element 1 is the first item from compare_start; the current selected_item becomes
            // the second.
            operation_data = new object[] { Inventory_Command.Compare, operation_data[1], selected_item };

            // hide the window bag and equipments, for other stuffs
            item_grid_window.hide();
            bag_grid_window.hide();

            // The second panel sits below the equip grid, where the hidden grids were, and copies
            // the first panel's size.
            int window_panel_conf_y = equip_grid_window.bottom + window_spacing;
            window_confronto_2 = new Window_Craft_Description(player_index
                , false
                , item_grid_window.x
                , window_panel_conf_y
                , window_confronto_1.width
                , window_confronto_1.height
                , -1
                , Control_ItemDescription_Panel.Usage.Inventory
                , on_detailed_control_clicked
                , on_detailed_control_selected);

            window_confronto_2.set_reference_item(null, selected_item);

            window_confronto_2.viewport = viewport;

            // inactivate item grid windows from interactions
            foreach (Window_InventoryGrid_Base w in inventory_windows)
                w.active = false;

            // Both panels and all grids are now inactive, leaving the panels for viewing.
            window_confronto_2.active = false;
        }

        /// <summary>
        /// Switches between the preview plus stats windows and the detailed stats window, then
        /// moves focus to whichever window is now shown.
        /// </summary>
        private void detailedStats_toggle(bool detail)
        {
            Sound.play_ok();

            // hide
            hide_actor_preview_and_stats();
            // change mode
            showing_detailed_stats = detail;
            // show
            show_actor_preview_and_stats();
            if (detail)
            {
                // Focus moves to the detailed window only if it was on the stats or preview
                // window; tab_pressed is the fallback when selecting the window left no control of
                // it selected.
                if (actor_stats_window.selected || actor_preview_window.selected)
                {
                    actor_detailed_window.selected = true;
                    WindowManager.Select(player_index, actor_detailed_window);
                    if (Control.selected_control(player_index)?.window != actor_detailed_window)
                    {
                        actor_detailed_window.tab_pressed(false);
                    }
                }
            }
            // Mirror case: leaving detailed mode with focus on the detailed window moves focus to
            // the preview window.
            if (!detail && actor_detailed_window != null && actor_detailed_window.selected)
            {
                actor_preview_window.selected = true;
                WindowManager.Select(player_index, actor_preview_window);
                if (Control.selected_control(player_index)?.window != actor_preview_window)
                {
                    actor_preview_window.tab_pressed(false);
                }
            }
            show_hotkey_suggestion(Inventory_Command.DetailedStats, -1);
        }

        /// <summary>
        /// Hides and deactivates only the current mode's windows, as chosen by
        /// showing_detailed_stats; null windows are skipped.
        /// </summary>
        private void hide_actor_preview_and_stats()
        {
            if (showing_detailed_stats)
            {
                if (actor_detailed_window != null)
                {
                    actor_detailed_window.hide();
                    actor_detailed_window.active = false;
                }
            }
            else
            {
                if (actor_preview_window != null)
                {
                    actor_preview_window.hide();
                    actor_preview_window.active = false;
                }
                if (actor_stats_window != null)
                {
                    actor_stats_window.hide();
                    actor_stats_window.active = false;
                }
            }
        }
        /// <summary>
        /// Hides and deactivates the item grid and the bag grid; the equip grid is left as it is.
        /// </summary>
        private void hide_window_bag_equip_itemgrid()
        {
            if (item_grid_window != null)
            {
                item_grid_window.hide();
                item_grid_window.active = false;
            }
            if (bag_grid_window != null)
            {
                bag_grid_window.hide();
                bag_grid_window.active = false;
            }
        }
        /// <summary>
        /// Counterpart that shows and reactivates the same two grids.
        /// </summary>
        private void show_window_bag_equip_itemgrid()
        {
            if (item_grid_window != null)
            {
                item_grid_window.show();
                item_grid_window.active = true;
            }
            if (bag_grid_window != null)
            {
                bag_grid_window.show();
                bag_grid_window.active = true;
            }
        }

        /// <summary>
        /// Shows the current mode's actor windows; in detailed mode the detailed window is created
        /// once and then refreshed for the current actor and item.
        /// </summary>
        private void show_actor_preview_and_stats()
        {
            if (showing_detailed_stats)
            {
                // Same area as the compare panel: below actor_change_window down to the bottom of
                // actor_stats_window.
                int window_panel_conf_y = actor_change_window.bottom + window_spacing;
                if (actor_detailed_window == null)
                {
                    actor_detailed_window = new Window_Craft_Description(player_index
                        , false
                        , actor_change_window.x
                        , window_panel_conf_y
                        , actor_change_window.width
                        , actor_stats_window.bottom - window_panel_conf_y
                        , -1
                        , Control_ItemDescription_Panel.Usage.Inventory
                        , on_detailed_control_clicked
                        , on_detailed_control_selected);

                    // The transition is prepared only when the window is first created.
                    actor_detailed_window.transitionBehav = TransitionBehaviour.left;
                    transitionManager.AfterPrepare(actor_detailed_window);
                }
                actor_detailed_window.selected_changed += Description_window_selected_changed;
                actor_detailed_window.viewport = actor_change_window.viewport;
                actor_detailed_window.z = actor_change_window.z;
                // Refreshed on every show so it reflects the current actor and selected item.
                actor_detailed_window.setup_for_actor(actor, selected_item);
                actor_detailed_window.active = true;

                actor_detailed_window.show();

                // inspect toggle switch
                while (operation_data != null && (Inventory_Command)operation_data[0] == Inventory_Command.Inspect)
                    cancel_operation();
            }
            else
            {
                if (actor_preview_window != null)
                {
                    actor_preview_window.active = true;
                    actor_preview_window.show();
                }
                if (actor_stats_window != null)
                {
                    actor_stats_window.active = true;
                    actor_stats_window.show();
                }
            }
        }

        /// <summary>
        /// Handles a control in a description panel becoming selected; deselection events are
        /// ignored.
        /// </summary>
        private void on_detailed_control_selected(object sender, EventArgs e)
        {
            if ((sender as Control).selected == false)
                return;
            // if here, no switch
            if (!detailed_control_clicked)
            {// last click came from this (when ok pressed, the click event was fired, then, the close would reperform this selection/unselection)
                // Passes detailed_control_clicked, which is false on this path, since selections
                // caused by a click are skipped.
                update_description_window_right((Control)sender, detailed_control_clicked);

                // When the control's tag is a Term, the item grid's labels show that term's name
                // instead of an item.
                Term term = ((Control)sender).tag as Term;
                if (term != null)
                {
                    item_grid_window.selected_item = null;
                    item_grid_window.name_label.text = term.name;
                    if (item_grid_window.description_label != null)
                        item_grid_window.set_description("");
                    if (actor_detailed_window != null)
                        actor_detailed_window.setup_for_actor(actor, null);
                }
            }
            // Reset so the next selection without a click is handled as navigation.
            detailed_control_clicked = false;
            MyDebug.WriteLine( $"Control selected sender: {((Control)sender).tag} e: {e}");

            // Runs whether or not the selection came from a click.
            if (actor_detailed_window != null)
                actor_detailed_window.setup_for_actor(actor, null);
        }

        /// <summary>
        /// Handles a click on a panel control: opens or extends an inspection and refreshes the
        /// right description window.
        /// </summary>
        private void on_detailed_control_clicked(object sender, EventArgs e)
        {
            // Clicks are ignored while the options popup is open.
            if (pop_options_window != null) // if it's the popup windows problem , then return
                return;

            // Set before the selection event that follows, so on_detailed_control_selected skips
            // its duplicate update.
            detailed_control_clicked = true;

            inspect_window1_detailed();
            // The sender is stored as a third element only when the first panel is selected or a
            // right description window exists.
            if ((window_confronto_1 == null || !window_confronto_1.selected) && description_window_right == null)
            {
                operation_data = new object[] { Inventory_Command.Inspect, selected_item };
            }
            else
                operation_data = new object[] { Inventory_Command.Inspect, selected_item , sender};

            // The window to return to is recorded only when none is recorded yet and neither panel
            // holds focus.
            if ((window_confronto_1 == null || !window_confronto_1.selected)
                && (description_window_right == null || !description_window_right.selected)
                && item_inspected_window == null)
            {
                item_inspected_window = Control.selected_control(player_index).window;
            }
            update_description_window_right((Control)sender, detailed_control_clicked);
            ((EventClickArgs)e).Consumed = true;
        }

        /// <summary>
        /// Starts inspecting whatever control has focus; an inspect operation already pending is
        /// kept, while any other operation is cancelled.
        /// </summary>
        private void inspect_start()
        {
            Sound.play_ok();

            // The loop stops at an Inspect operation, so repeated inspects don't cancel each
            // other.
            while (operation_data != null && (Inventory_Command)operation_data[0] != Inventory_Command.Inspect)
                cancel_operation();

            if (Control.selected_control(player_index) == null)
            {
                Sound.play_buzzer();
                return;
            }
            else
            {
                item_inspected_window = Control.selected_control(player_index).window;

                // On the actor change window, inspecting toggles the detailed stats if that
                // command is valid, and no inspect operation is kept.
                if (item_inspected_window is Window_Inventory2_ActorChange)
                {
                    actor_change_window.accept();

                    // if actor stats, alternate stats preview
                    if (command_valid(Inventory_Command.DetailedStats))
                    {
                        detailedStats_toggle(!showing_detailed_stats);
                    }
                    else
                        Sound.play_buzzer();

                    show_hotkey_suggestion(Inventory_Command.Inspect, -1);
                    // Cleared because nothing stays under inspection on this path.
                    item_inspected_window = null;
                    return;
                }
                operation_data = new object[] { Inventory_Command.Inspect, selected_item };

                // For the stats or preview window, a description panel replaces the grids on the
                // right and selects the term for the current stat.
                if (item_inspected_window is Window_Inventory2_ActorStats
                    || item_inspected_window is Window_Inventory2_ActorPreview)
                {
                    // show description about actor stats
                    hide_window_bag_equip_itemgrid();

                    int window_panel_conf_y = equip_grid_window.bottom + window_spacing;
                    // An old second panel is disposed before being replaced, so only one exists.
                    if (window_confronto_2 != null)
                    {
                        window_confronto_2.dispose();
                    }
                    // Width of the item grid; height from below the equip grid down to the bottom
                    // of actor_stats_window.
                    window_confronto_2 = new Window_Craft_Description(player_index
                        , false
                        , item_grid_window.x
                        , window_panel_conf_y
                        , item_grid_window.width
                        , actor_stats_window.bottom - window_panel_conf_y
                        , -1
                        , Control_ItemDescription_Panel.Usage.Inventory
                        , on_detailed_control_clicked
                        , on_detailed_control_selected);

                    // Must run after window_confronto_2 is assigned, because it writes into that
                    // panel.
                    select_tag_for_window_actor_stats();

                    window_confronto_2.viewport = viewport;
                    window_confronto_2.active = true;
                }
                else // description about item slot item, or a window
                {
                    inspect_window1_detailed();
                }
            }
            show_hotkey_suggestion(Inventory_Command.Inspect, -1);
        }

        /// <summary>
        /// If the detailed window is focused, shows the focused control's tag in the right
        /// description window; otherwise shows the selected item in the left panel, creating it
        /// when missing.
        /// </summary>
        private void inspect_window1_detailed()
        {
            if (actor_detailed_window != null && actor_detailed_window.selected)
            {
                // if window 1 is detailed window, open other stuffs
                // and deactivate all elements
                hide_window_bag_equip_itemgrid();
                foreach (Window_InventoryGrid_Base w in inventory_windows)
                    w.active = false;

                // description_window_right is expected to exist on this path.
                description_window_right.selected_item = Control.selected_control(player_index)?.tag;
                description_window_right.show();
                description_window_right.viewport = viewport;
                description_window_right.active = true;
            }
            else
            {
                // hide first detailed stats
                hide_actor_preview_and_stats();

                // These checks name the missing window before the layout arithmetic would fail on
                // it.
                if (actor_change_window == null)
                    throw new NullReferenceException("actor_change_window was null");
                if (actor_stats_window == null)
                    throw new NullReferenceException("actor_stats_window was null");

                // Same area as the compare panel on the left.
                int window_panel_conf_y3 = actor_change_window.bottom + window_spacing;
                if (window_confronto_1 == null)
                {
                    window_confronto_1 = new Window_Craft_Description(player_index
                        , false
                        , actor_change_window.x
                        , window_panel_conf_y3
                        , actor_change_window.width
                        , actor_stats_window.bottom - window_panel_conf_y3
                        , -1
                        , Control_ItemDescription_Panel.Usage.Inventory
                        , on_detailed_control_clicked
                        , on_detailed_control_selected);
                    // The reference item is set only when the panel is created; an existing panel
                    // keeps its item.
                    window_confronto_1.set_reference_item(null, selected_item);
                }
                window_confronto_1.selected_changed += Description_window_selected_changed;

                window_confronto_1.active = true;

                if (inventory_windows == null)
                    throw new NullReferenceException("inventory_windows was null");
                if (inventory_windows.Any(w => w == null))
                    throw new NullReferenceException("one of the inventory_windows was null");

                // Falls back to the item grid when no grid is selected.
                origin_window = inventory_windows.FirstOrDefault(w => w.selected);
                if (origin_window == null)
                    origin_window = item_grid_window;

                window_confronto_1.viewport = viewport;
            }
        }

        /// <summary>
        /// Picks the Term for selected_stat: stat 3 uses the element of the actor's first attack
        /// element, classic mode maps stat 6 to params entry 23, and out-of-range stats leave the
        /// panel unchanged.
        /// </summary>
        private void select_tag_for_window_actor_stats()
        {
            Term tag;
            if (selected_stat == 3)
            {
                // ElementAtOrDefault gives 0 when the actor has no attack elements, so element 0's
                // term is shown.
                int ele = actor.atk_elements.ElementAtOrDefault(0);
                tag = DataBase.system.terms.elements[ele];
            }
            else if (selected_stat < DataBase.system.terms.@params.Length)
            {
                if (GameLogic.IsClassicMode && selected_stat == 6)
                    tag = DataBase.system.terms.@params[23];
                else
                    tag = DataBase.system.terms.@params[selected_stat];
            }
            else
            {
                return;
            }

            window_confronto_2.selected_item = tag;
        }
        /// <summary>
        /// Ends an inspection: clears the operation, returns focus to the inspected window,
        /// disposes both panels and shows the grids and actor windows again.
        /// </summary>
        private void inspect_accept()
        {
            Sound.play_cancel();

            operation_data = null;

            // Focus is given back only when the first panel held it and a window was recorded.
            if (item_inspected_window != null && window_confronto_1 != null && window_confronto_1.selected)
            {
                item_inspected_window.show();
                // reactivation of controls
                item_inspected_window.activate(true);
                WindowManager.Select(player_index, item_inspected_window);
                item_inspected_window.tab_pressed(false);
            }

            if (window_confronto_1 != null)
            {
                window_confronto_1.dispose();
                window_confronto_1 = null;
            }
            if (window_confronto_2 != null)
            {
                // show item grids
                item_grid_window.show();
                bag_grid_window.show();
                window_confronto_2.dispose();
                window_confronto_2 = null;

                // restore item grid windows
                foreach (Window_InventoryGrid_Base w in inventory_windows)
                    w.active = true;
            }
            
            // Runs even without a second panel, restoring grids hidden by the detailed-window
            // branch of inspect_window1_detailed.
            show_window_bag_equip_itemgrid();

            show_actor_preview_and_stats();

            operation_end();
        }

        /// <summary>
        /// Starts dragging an item: records [Move, item, actor battle index, bag, slot] and builds
        /// a sprite of the item icon that move_update keeps on the cursor.
        /// </summary>
        private void move_start(bool is_other_window , int slot_selected = -1)
        {
            moving_otherwindow_start_event = null;
            if (is_other_window)
                moving_otherwindow_start_event = other_event;

            // -1 means use the current slot_index.
            if (slot_selected == -1)
                slot_selected = slot_index;

            // Still negative here only when slot_index itself was negative.
            if (slot_selected < 0)
            {
                MyDebug.LogMessage(7, "Unexpected Behaviour at SL_I2, move_start with slot_selected < 0");
                Sound.play_buzzer();
                return;
            }
            while (operation_data != null)
                cancel_operation();

            int actor_battle_index = -1;
            Game_Inventory inv = inventory;
            // This local shadows the field; the other inventory always uses bag 0, while the item
            // grid markers below use the field.
            int bag_index = this.bag_index;
            if (origin_window == null) // slipped thorugh mouse click event
                origin_window = inventory_windows.FirstOrDefault(x => x.selected);
            if (is_other_window)
            {
                inv = other_inventory;
                bag_index = 0;
            }
            // Stays -1 when the inventory has no owner actor, which sends the markers to
            // other_window below.
            if (inv.owner_actor != null)
                actor_battle_index = inv.owner_actor.battle_index;
            
            Game_BaseItem item = inv.item_at_slot(bag_index, slot_selected);
            if (item == null)
            {
                MyDebug.LogMessage(8, $"Unexpected Behaviour: Game base item was null {get_exception_info()}");
                origin_window = null;
                Sound.play_buzzer();
                return;
            }
            // Element 2 is the owner's battle index or -1, element 3 the bag and element 4 the
            // slot.
            operation_data = new object[] { Inventory_Command.Move, item, actor_battle_index, bag_index, slot_selected };

            MyDebug.WriteLine($"{item} moving start in slot {slot_selected}");

            // Any sprite left from an earlier move is disposed before a new one is made.
            if (move_sprite != null)
                move_sprite.dispose();

            // init move_sprite
            move_sprite = Sprite.Create();
            if(actor_battle_index < 0)
            {
                other_window.moving_slot_index = slot_selected;
                other_window.event_start_moving = moving_otherwindow_start_event;
            }
            else
            {
                item_grid_window.moving_actor_battle_index = actor_battle_index;
                item_grid_window.moving_bag_index = this.bag_index;
                item_grid_window.moving_slot_index = slot_selected;
            }
                

            // The icon is drawn into a 48 by 48 bitmap with a matrix scaling both axes by 2.
            AdvancedBitmap icon = new AdvancedBitmap(48, 48, 0);
            move_sprite.bitmap = icon;
            move_sprite.visible = true;
            move_sprite.viewport = viewport;
            move_sprite.z = item_grid_window.z + 1;

            Matrix m = Matrix.Identity;
            m.M11 = m.M22 = 2f;

            Graphics.prepare_draw_over("move_start", icon, false, false, m);

            // draw item
            icon.draw_item_icon(item, 0,0, true, false);

            Graphics.end_draw_over();
            update_operation();

            on_all_or_other_inv_changed();

            move_sprite.opacity = 168;

            show_hotkey_suggestion(Inventory_Command.Move, -1);

            // The actor windows stop taking input while an item is being moved.
            actor_preview_window.active = false;
            actor_stats_window.active = false;
        }
        /// <summary>
        /// Keeps the move sprite on the cursor and tints it by whether the move is allowed; it does
        /// nothing until a sprite exists and a grid is selected.
        /// </summary>
        private void move_update()
        {
            if (move_sprite == null)
                return; // nothing to update
            if (inventory_windows == null)
                throw new NullReferenceException("inventory_windows");
            Window_InventoryGrid_Base selected_window = inventory_windows.FirstOrDefault(x => x.selected);
            // nothing selected yet
            if (selected_window == null)
                return;

            // True while a drag-and-drop target window is set; that window then decides the tint
            // and position instead of the selected grid.
            bool forceWindowCursor = window_cursor_on_for_dragdrop != null;
            // if the selected window is a Slot or bag grid, then turn off the tone (removing color) 
            if (actor_change_window == null)
                throw new NullReferenceException("actor_change_window");
            if (bag_grid_window == null)
                throw new NullReferenceException("bag_grid_window");
            // Over the bag grid or the actor change window the sprite is left untinted; elsewhere
            // it is green when move_check_enabled passes and red otherwise.
            if ((forceWindowCursor && (window_cursor_on_for_dragdrop is Window_Inventory2_BagGrid || window_cursor_on_for_dragdrop is Window_Inventory2_ActorChange))
                || !forceWindowCursor && (actor_change_window.selected || bag_grid_window.selected))
            {
                move_sprite.tone = new Tone(0, 0, 0, 0);
            }
            else
            {
                if (move_check_enabled())
                {
                    move_sprite.tone = new Tone(0, 64, 0, 0); // verde
                }
                else
                {
                    move_sprite.tone = new Tone(128, 0, 0, 0); // red
                }
            }

            selected_window.update_selection_rect();

            // keep in position as the selection
            if (window_cursor_on_for_dragdrop != null)
            {
                if (window_cursor_on_for_dragdrop.grid == null)
                    throw new NullReferenceException("window_cursor_on_for_dragdrop.grid");

                // In drag and drop, the sprite follows the target cell index_dragdrop of that
                // window's grid.
                Rect cursor_rect1 = window_cursor_on_for_dragdrop.grid.item_rect(index_dragdrop);
                if (cursor_rect1 == null)
                    throw new NullReferenceException("cursor_rect1");

                move_sprite.x = cursor_rect1.x + (int)window_cursor_on_for_dragdrop.contents_pos.X;
                move_sprite.y = cursor_rect1.y + (int)window_cursor_on_for_dragdrop.contents_pos.Y;
            }
            else
            {
                // Otherwise it follows the selected window's cursor: a cursor at x 64 with
                // contents offset 12 puts the sprite at x 76.
                Rectangle cursor_rect = (Rectangle)selected_window.cursor_rect;
                move_sprite.x = cursor_rect.X + (int)selected_window.contents_pos.X;
                move_sprite.y = cursor_rect.Y + (int)selected_window.contents_pos.Y;
            }

            move_sprite.update();
        }
    }
}
