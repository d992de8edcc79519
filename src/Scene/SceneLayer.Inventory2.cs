/*
 * Routes keyboard, pad and touch input for the inventory layer to the inventory operations it
 * starts, and opens or closes its side windows. update_input picks one of four handlers from the
 * held CTRL and SHIFT modifiers. Each handler checks the triggered commands in a fixed order, then
 * either starts an operation, closes the topmost popup, or plays the buzzer when command_valid
 * refuses. Pending operations live in the shared operation_data array, whose first element is the
 * command, and the cancel paths clear it before the layer closes. Touch input runs through
 * update_mouse_touch_movement, which tracks live touches, and through start_dragdrop,
 * update_dragdrop and end_dragdrop, which turn a held touch into move_start, move_update and
 * move_accept calls, or a quick horizontal swipe into a page change.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase
    {

        /// <summary>
        /// True when any of the comparison, right description, detailed actor, other-container or
        /// inventory grid windows is both active and selected; window_confronto_2 only needs to be
        /// visible, and it is checked only when none of the others qualifies.
        /// </summary>
        protected override bool there_is_active_window
        {
            get
            {
                // Some of these windows may not exist; the predicate's null check skips those
                // entries instead of throwing.
                Window_DB_Base active_window = new Window_DB_Base[]
                {
                    window_confronto_1,
                    description_window_right,
                    actor_detailed_window,
                    other_window,
                }.Concat(inventory_windows).FirstOrDefault(x => x != null && x.active && x.selected);

                if (active_window == null && window_confronto_2 != null && window_confronto_2.visible)
                {
                    active_window = window_confronto_2;
                }
                return active_window != null;
            }
        }

        /// <summary>
        /// Exactly one of the four handlers runs per call, chosen by whether CTRL and SHIFT are
        /// held: both, CTRL only, SHIFT only, or neither.
        /// </summary>
        private void update_input()
        {
            if (InputManager.press(player_index, Command.CTRL))
            {
                if (InputManager.press(player_index, Command.SHIFT))
                {
                    update_input_ctrl_shift();
                }
                else
                {
                    update_input_ctrl_noshift();
                }
            }
            else
            {
                if (InputManager.press(player_index, Command.SHIFT))
                {
                    update_input_noctrl_shift();
                }
                else
                {
                    update_input_noctrl_noshift();
                }
            }

        }
        /// <summary>
        /// SHIFT-only input. B or a click outside a window cancels, Y makes the current actor
        /// leader, and when extra event containers exist R and L step through them in other_window.
        /// </summary>
        private void update_input_noctrl_shift()
        {

            if (InputManager.trigger(player_index, Command.B) || InputManager.clicked_outside_window)
            {
                // The click-outside flag is cleared here so a single click is handled once; left
                // set, it would cancel again on the next frame.
                InputManager.clicked_outside_window = false;
                Sound.play_cancel();

                // chiudo le descrizioni solo se non si hanno prima chiuse le finestre dentro quella superiore
                if (description_window_right != null && description_window_right.visible && operation_data == null)
                {
                    // An open right description window is closed first and nothing else happens
                    // this press, but only while no operation is pending.
                    close_description_right_window();
                    return;
                }
                else if (!close_an_open_window())
                {
                    // Reached only when no popup was open to close. With no operation pending,
                    // SHIFT+B makes the current actor leader if allowed and then closes the layer;
                    // with an operation pending it only cancels that operation.
                    if (operation_data == null)
                    {
                        if (command_valid(Inventory_Command.MakeLeader))
                        {
                            make_leader();
                        }
                        // The layer closes whether or not make_leader ran.
                        begin_close(false);
                    }
                    else
                    {
                        cancel_operation();
                    }
                    return;
                }

            }
            else if (InputManager.trigger(player_index, Command.Y))
            {
                // Y runs make_leader only when command_valid allows it; otherwise the buzzer plays
                // and nothing changes.
                if (command_valid(Inventory_Command.MakeLeader))
                {
                    make_leader();
                }
                else
                {
                    Sound.play_buzzer();
                }
            }
            else if (additional_events != null && other_window != null && additional_events.Length > 0)
            {
                // R and L use repeat rather than trigger, so holding the button keeps stepping
                // through the containers.
                if (InputManager.repeat(player_index, Command.R))
                {
                    other_window_right_click();
                }
                else if (InputManager.repeat(player_index, Command.L))
                {
                    other_window_left_click();
                }
                else
                {
                    // While SHIFT is held and no shoulder button is pressed, show_other_sprites is
                    // called every frame so the container indicator stays visible.
                    other_window?.show_other_sprites(120);
                }
            }

        }

        /// <summary>
        /// Steps to the next extra container: it finds the current other_event in additional_events
        /// and passes index + 1 and the event count to Mathf.Wrap0 to get the new index.
        /// </summary>
        public void other_window_right_click()
        {
            int index = additional_events.FindIndex(other_event);
            if (command_valid(Inventory_Command.ActorChange))
            {
                // select_other_inventory runs only when command_valid allows ActorChange;
                // otherwise the buzzer plays.
                select_other_inventory(Mathf.Wrap0(index + 1, additional_events.Length));
            }
            else
            {
                Sound.play_buzzer();
            }
            // The indicator sprites are refreshed even when the change was refused.
            other_window?.show_other_sprites(120);
        }

        /// <summary>
        /// Mirror of other_window_right_click, stepping with index - 1 instead of index + 1.
        /// </summary>
        public void other_window_left_click()
        {
            int index = additional_events.FindIndex(other_event);
            if (command_valid(Inventory_Command.ActorChange))
            {
                select_other_inventory(Mathf.Wrap0(index - 1, additional_events.Length));
            }
            else
            {
                Sound.play_buzzer();
            }
            other_window?.show_other_sprites(120);
        }

        /// <summary>
        /// Keeps other_event, other_inventory and the window's shown event in step; start_dragdrop
        /// reads other_inventory for its slot checks. Without an other_window nothing changes.
        /// </summary>
        private void select_other_inventory(int index)
        {
            if (other_window == null) { return; }
            other_event = additional_events[index];
            other_inventory = other_event.inventory;
            other_window.select_event(other_event);
        }

        /// <summary>
        /// Keeps old_touches holding the latest known location for each live touch id. Released
        /// touches are removed, moved touches are replaced with their new location, and new presses
        /// are appended. A new press also makes first_touches hold only that touch. Nothing is
        /// tracked while a click outside a window is still pending.
        /// </summary>
        protected override void update_mouse_touch_movement()
        {
            if (InputManager.clicked_outside_window) { return; }
            foreach (TouchLocation touch in InputManager.game_space_touches)
            {
                for (int j = 0; j < old_touches.Count; j++)
                {
                    TouchLocation oldTouch = old_touches[j];
                    if (oldTouch.Id == touch.Id)
                    {
                        if (touch.State == TouchLocationState.Released)
                        {
                            old_touches.Remove(oldTouch);
                            // Remove shifts the later entries down by one, so the index steps back
                            // to avoid skipping the entry that moved into slot j.
                            j--;
                        }
                        else if (oldTouch.Position != touch.Position)
                        {
                            // Remove then Add moves the entry to the end of the list. The loop
                            // reaches it again with the same Id, but the positions now match and
                            // the state is not Released, so nothing more happens to it.
                            old_touches.Remove(oldTouch);
                            old_touches.Add(touch);
                        }
                    }
                }
                // Only a Pressed touch is appended here; touches already known were updated in the
                // loop above.
                if (touch.State == TouchLocationState.Pressed)
                {
                    old_touches.Add(touch);
                    first_touches.Clear();
                    first_touches.Add(touch);
                }
            }
        }

        /// <summary>
        /// A drag starts only when the touch stays on the same occupied slot long enough. While the
        /// current and previous positions map to the same index, timer_dragdrop counts down, and
        /// the move starts on the call that finds it at 0. Example: with max_timer_dragdrop = 3 the
        /// timer goes 3, 2, 1, 0, and the move starts on the fifth call. Any miss resets the
        /// countdown.
        /// </summary>
        void start_dragdrop(Vector2 touchpos, Vector2 previous_pos)
        {
            Window_InventoryGrid_Base grid_window = item_grid_window;
            // The touch is mapped from screen space into the grid's own coordinates before the hit
            // test.
            Vector2 mouse_pos = Vector2.Transform(touchpos, grid_window.viewport.inverse_draw_transform);
            index_dragdrop = grid_window.get_index_from_coords(mouse_pos);

            // The touch is first mapped into the item grid's coordinates. If no slot is hit there,
            // the touch is mapped again into the other container's grid and tried there.
            if (index_dragdrop < 0 && other_window != null)
            { //controlla l'altra finestra
                grid_window = other_window;
                mouse_pos = Vector2.Transform(touchpos, grid_window.viewport.inverse_draw_transform);
                index_dragdrop = grid_window.get_index_from_coords(mouse_pos);
            }

            if (grid_window.active && index_dragdrop >= 0)
            {
                // Indices up to and including bag_capacity must hold an item to start a drag.
                // Larger indices are rejected outright, so empty cells never start a move.
                if (grid_window is Window_Inventory2_ItemGrid && ((index_dragdrop <= inventory.bag_capacity(bag_index) && inventory.item_at_slot(bag_index, index_dragdrop) == null) || index_dragdrop > inventory.bag_capacity(bag_index)))
                { return; }
                // The same rule for the other container, which is always checked at bag 0 of
                // other_inventory.
                if (grid_window is Window_Inventory2_OtherEvent && ((index_dragdrop <= other_inventory.bag_capacity(0) && other_inventory.item_at_slot(0, index_dragdrop) == null) || index_dragdrop > other_inventory.bag_capacity(0)))
                { return; }

                // The previous touch position is mapped into the same grid, which shows whether
                // the finger stayed on this slot between updates.
                Vector2 previous_mouse_pos = Vector2.Transform(previous_pos, grid_window.viewport.inverse_draw_transform);
                int previous_index = grid_window.get_index_from_coords(previous_mouse_pos);

                if (index_dragdrop == previous_index && index_dragdrop >= 0)
                {
                    if (timer_dragdrop <= 0)
                    {
                        // From here on update_dragdrop treats the gesture as a move. The source
                        // grid is selected and its slot highlighted before move_start, which is
                        // told whether the item comes from the other container.
                        operation_player_is_moving_item = true;
                        WindowManager.Select(player_index, grid_window);
                        grid_window.grid.select(index_dragdrop);
                        move_start(grid_window is Window_Inventory2_OtherEvent, index_dragdrop);
                        // The timer is reset so the next gesture needs a fresh hold.
                        timer_dragdrop = max_timer_dragdrop;
                    }
                    else
                    {
                        timer_dragdrop--;
                    }
                }
                else
                {
                    // The finger moved to another slot, so the hold countdown starts over.
                    timer_dragdrop = max_timer_dragdrop;
                }
            }
            else
            {
                // The touch is off every slot or the grid is inactive, so the countdown restarts.
                timer_dragdrop = max_timer_dragdrop;
            }
        }

        /// <summary>
        /// Called on each touch update of a gesture. It returns false in shop mode, where dragging
        /// is disabled. Before a move starts it keeps trying to start one and returns whether it
        /// succeeded. Once moving, it finds the window and slot under the finger, moves the
        /// selection there, and returns true.
        /// </summary>
        bool update_dragdrop(Vector2 touchpos, Vector2 previous_pos)
        {
            if (shop_mode) { return false; }
            // The first call of a gesture records its start time and position, which end_dragdrop
            // uses to detect a swipe.
            if (!drag_drop_started)
            {
                drag_drop_started = true;
                time_init_drag = DateTime.Now;
                init_position_drag = touchpos;
                flick_operation_started = true;
            }
            if (!operation_player_is_moving_item)
            {
                //cerca di partire
                start_dragdrop(touchpos, previous_pos);
                return operation_player_is_moving_item;
            }
            else
            {
                // A gesture that became a move can no longer count as a swipe, so releasing it
                // will not change page.
                flick_operation_started = false;
                Vector2 mouse_pos = Vector2.Transform(touchpos, item_grid_window.viewport.inverse_draw_transform);
                index_dragdrop = item_grid_window.get_index_from_coords(mouse_pos);

                // When the finger is off the item grid or on an invalid cell, the windows below
                // are tested in order: equipment, actor change, bags, then the other container.
                // The first hit wins.
                if (index_dragdrop < 0 || !item_grid_window.grid.selection_valid(index_dragdrop))
                {

                    //controlla la finestra su cui si trova
                    List<Window_InventoryGrid_Base> check_wins = new List<Window_InventoryGrid_Base>
                    {
                        equip_grid_window,
                        actor_change_window,
                        bag_grid_window
                    };
                    if (other_window != null) { check_wins.Add(other_window); }
                    foreach (Window_InventoryGrid_Base wind in check_wins)
                    {
                        Vector2 wind_pos = Vector2.Transform(touchpos, wind.viewport.inverse_draw_transform);
                        index_dragdrop = wind.get_index_from_coords(wind_pos);
                        if (index_dragdrop >= 0)
                        {
                            window_cursor_on_for_dragdrop = wind;

                            if (window_cursor_on_for_dragdrop is Window_Inventory2_ActorChange)
                            {
                                // Portrait cells past the number of battle actors are ignored.
                                // window_cursor_on_for_dragdrop is still set to this window, and
                                // the validity check below decides what happens next.
                                if (index_dragdrop >= party.battle_actors.Count) { break; }
                                // Hovering a portrait switches the current actor, so a drop lands
                                // in that actor's inventory.
                                select_actor(party.battle_actors[index_dragdrop]);
                                break;
                            }
                            else if (window_cursor_on_for_dragdrop is Window_Inventory2_BagGrid)
                            {
                                // Hovering a bag cell switches the current bag in the same way.
                                select_bag(index_dragdrop);
                                break;
                            }
                            else if (window_cursor_on_for_dragdrop is Window_Inventory2_OtherEvent)
                            {
                                // The other container only needs to be selected, since its own
                                // grid is hit-tested directly.
                                WindowManager.Select(player_index, window_cursor_on_for_dragdrop);
                                break;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    window_cursor_on_for_dragdrop = item_grid_window;
                }

                // With no valid target the item follows the finger. mouse_pos is still in item
                // grid coordinates here.
                if (index_dragdrop < 0 || !window_cursor_on_for_dragdrop.grid.selection_valid(index_dragdrop))
                {
                    move_following_finger(mouse_pos);
                }
                else
                {
                    // On entering a different window, that window is selected and
                    // old_index_dragdrop is set to -1. This forces the select_index and
                    // move_update below, even when the index equals the one in the previous
                    // window, for example slot 4 of the item grid to slot 4 of a bag.
                    if (old_window_cursor_on_for_dragdrop != window_cursor_on_for_dragdrop)
                    {
                        WindowManager.Select(player_index, window_cursor_on_for_dragdrop);
                        old_index_dragdrop = -1;
                    }
                    // move_update runs only when the hovered slot changes, not on every frame the
                    // finger rests on it.
                    if (old_index_dragdrop != index_dragdrop)
                    {
                        window_cursor_on_for_dragdrop.select_index(index_dragdrop);
                        move_update();
                    }
                }
            }

            // Remembered for the next call, so hovering the same slot again does no work.
            old_index_dragdrop = index_dragdrop;
            old_window_cursor_on_for_dragdrop = window_cursor_on_for_dragdrop;
            return true;
        }

        /// <summary>
        /// Handles release. A gesture that never became a move counts as a swipe when it lasted at
        /// most 1.5 seconds, drifted less than 72 vertically and more than 75 horizontally.
        /// Example: start X = 400, end X = 300 gives deltaX = 100 &gt; 0, so pgdown_pressed runs.
        /// The result is false when no move was in progress, otherwise true after the drop is
        /// resolved.
        /// </summary>
        bool end_dragdrop(Vector2 touchpos)
        {
            drag_drop_started = false;
            if (flick_operation_started)
            {
                float deltaX = init_position_drag.X - touchpos.X;
                if ((DateTime.Now - time_init_drag).TotalSeconds <= 1.5f && Math.Abs(init_position_drag.Y - touchpos.Y) < 72 && Math.Abs(deltaX) > 75)
                {
                    if (deltaX > 0)
                    {
                        pgdown_pressed();
                    }
                    else
                    {
                        pgup_pressed();
                    }
                    // Input for this player is put to sleep for 3 after a page change.
                    InputManager.sleep(player_index, 3);
                }
                flick_operation_started = false;
            }
            // A drop needs both the move flag and the operation_data that move_start set up.
            if (!operation_player_is_moving_item || operation_data == null)
            {
                return false;
            }
            operation_player_is_moving_item = false;
            // Releasing outside the area throws the item, using elements 1, 3 and 4 of
            // operation_data as the item and two ints. The move is then cancelled so the item is
            // not also placed.
            if (touchPos_outside_rect(touchpos)) //lancio dell'oggetto
            {
                throw_item_operation((Game_BaseItem)operation_data[1], (int)operation_data[3], (int)operation_data[4]);
                move_cancel();
            }
            else if (index_dragdrop < 0)
            {
                // Dropped over no slot: the move is cancelled and the inventory views are
                // refreshed.
                move_cancel();
                on_all_or_other_inv_changed();
            }
            else
            {
                // Dropped over a slot: the move is accepted at the slot update_dragdrop last
                // selected.
                move_accept(true);
                InputManager.mark_touch_as_processed(0); //cosi quando si finisce il dragdrop appena sopra una finestra di descrizione non la fa aprire
            }
            //torno come prima finestra
            old_index_dragdrop = -1;
            // All drag state is reset so the next gesture starts from scratch, including the hold
            // countdown.
            old_window_cursor_on_for_dragdrop = null;
            index_dragdrop = -1;
            window_cursor_on_for_dragdrop = null;
            timer_dragdrop = max_timer_dragdrop;
            return true;// non ci dovrebbero essere secondi movimenti, quindi ritorno true
        }

        /// <summary>
        /// True when any of the five popups exists and is visible.
        /// </summary>
        private bool any_popup_window_open()
        {
            if (pop_options_window != null && pop_options_window.visible) { return true; }
            if (pop_shop_window != null && pop_shop_window.visible) { return true; }
            if (pop_split_window != null && pop_split_window.visible) { return true; }
            if (pop_actors_window != null && pop_actors_window.visible) { return true; }
            if (pop_useitem_help_window != null && pop_useitem_help_window.visible) { return true; }

            return false;
        }

        /// <summary>
        /// Input with no modifier held. B or a click outside cancels, START closes the whole layer,
        /// C confirms, Y inspects, and X deletes a favourite or sorts. Any other input goes to
        /// cursor movement.
        /// </summary>
        private void update_input_noctrl_noshift()
        {

            if (InputManager.trigger(player_index, Command.B) || InputManager.clicked_outside_window)
            {
                // The click-outside flag is consumed here, as in the SHIFT handler.
                InputManager.clicked_outside_window = false;
                Sound.play_cancel();

                // chiudo le descrizioni solo se non si hanno prima chiuse le finestre dentro quella superiore
                if (description_window_right != null && description_window_right.visible && operation_data == null)
                {
                    close_description_right_window();
                    return;
                }
                else if (!close_an_open_window())
                {
                    // Unlike the SHIFT variant, no leader change happens before the layer closes.
                    if (operation_data == null)
                    {
                        begin_close(false);
                        return;
                    }
                    else
                    {
                        cancel_operation();
                    }
                }

            }

            else if (InputManager.trigger(player_index, Command.START))
            {
                // START plays the cancel sound and first tries to close a popup; only when none
                // was open does it go further.
                Sound.play(SystemSound.Cancel);
                if (!close_an_open_window())
                {
                    // The layer closes only when this player has no blocking window. Every nested
                    // operation is cancelled in a loop until operation_data is null, so this
                    // relies on cancel_operation clearing it eventually.
                    if (Game_Temp.player_blocking_windows[player_index] == null)
                    {
                        while (operation_data != null)
                        {
                            cancel_operation();
                        }
                        begin_close(false);
                        return;
                    }
                }
            }
            else
            {
                if (InputManager.trigger(player_index, Command.C))
                {
                    // These checks are separate ifs, not an else-if chain, so several open windows
                    // can be confirmed or hidden on one press before accept_pressed runs.
                    if (fav_window != null && fav_window.visible)
                    {
                        on_select_favorite_ok();
                    }

                    if (orderparty_window != null && orderparty_window.visible)
                    {
                        on_select_order_ok();
                    }

                    if (description_window_right != null && description_window_right.visible)
                    {
                        description_window_right.hide();
                    }

                    // Leaving the comparison view brings back the item grid and reactivates the
                    // inventory windows. In shop mode the actor stats, preview and change windows
                    // stay inactive.
                    if (window_confronto_1 != null && window_confronto_1.visible)
                    {
                        item_grid_window.show();
                        foreach (Window_InventoryGrid_Base window_i in inventory_windows)
                        {
                            if (!shop_mode || !(window_i is Window_Inventory2_ActorStats || window_i is Window_Inventory2_ActorPreview || window_i is Window_Inventory2_ActorChange))
                            {
                                window_i.active = true;
                            }
                        }
                    }

                    accept_pressed();

                }

                else if (InputManager.trigger(player_index, Command.Y))
                {
                    // Inspect has three paths. When the right description window has selectable
                    // entries, focus moves into it. When the comparison window is visible, an
                    // Inspect operation starts. When neither comparison window is shown,
                    // inspect_start runs.
                    if (command_valid(Inventory_Command.Inspect))
                    {
                        // With every inventory window inactive there is nothing to inspect from.
                        if (inventory_windows.All(x => !x.active))
                        {
                            Sound.play_buzzer();
                            return;
                        }
                        // Inspect is refused while a Compare operation is pending.
                        if (operation_data != null && (Inventory_Command)operation_data[0] == Inventory_Command.Compare)
                        {
                            Sound.play_buzzer();
                            return;
                        }
                        if (item_grid_window != null && description_window_right != null && description_window_right.visible && description_window_right.any_selectable())
                        {
                            //passa a finestra di destra, cmq per i sotti movimenti del cursore funziona
                            Sound.play_ok();
                            // The item grid is deselected so only the description window holds the
                            // selection.
                            item_grid_window.selected = false;
                            WindowManager.Select(player_index, description_window_right);
                            Control control = Control.selected_control(player_index);
                            description_window_right.active = true;
                            // tab_pressed(false) is called only when the selected control still
                            // belongs to another window.
                            if (control?.window != description_window_right)
                            {
                                description_window_right.tab_pressed(false);
                            }
                        }
                        else if (window_confronto_1 != null && window_confronto_1.visible && window_confronto_1.any_selectable() && pop_shop_window == null)
                        {
                            // Proceeds only while the description window is hidden, and only if
                            // the item lacks tag 20 or the comparison window is not yet selected.
                            if ((description_window_right == null || !description_window_right.visible) && (!selected_item.has_tag(20) || !window_confronto_1.selected))
                            {
                                Sound.play_ok();
                                // Every inventory window is deactivated so input reaches only the
                                // comparison window during the inspect.
                                foreach (Window_InventoryGrid_Base window_i in inventory_windows)
                                {
                                    window_i.active = false;
                                }
                                if (Control.selected_control(player_index) != null)
                                {
                                    // Stores the window to return to: the selected control's
                                    // window, or the item grid when that control is inside the
                                    // comparison window itself.
                                    item_inspected_window = Control.selected_control(player_index).window != window_confronto_1 ?
                                        Control.selected_control(player_index).window
                                        : item_grid_window;
                                    if (item_inspected_window != null)
                                        item_inspected_window.selected = false;
                                }
                                window_confronto_1.active = true;
                                WindowManager.Select(player_index, window_confronto_1);
                                Control control = Control.selected_control(player_index);
                                if (control?.window != window_confronto_1)
                                {
                                    window_confronto_1.tab_pressed(false);
                                    // The control is read again after tab_pressed, because the
                                    // selection may have moved.
                                    control = Control.selected_control(player_index);
                                }

                                if (description_window_right != null)
                                {
                                    description_window_right.show();
                                    if (other_window != null)
                                    {
                                        other_window.deactivate();
                                    }

                                }



                                // The Inspect record holds the command, the item and the control,
                                // three entries in all. update_description_window_right checks for
                                // at least three entries before it follows comparison-window
                                // controls.
                                operation_data = new object[] { Inventory_Command.Inspect, selected_item, control };
                                // Fallback: when neither the comparison nor the description window
                                // holds the selection and no return window was stored, the current
                                // selection's window is used.
                                if (window_confronto_1 == null || !window_confronto_1.selected)
                                {
                                    if (description_window_right == null || !description_window_right.selected)
                                    {
                                        if (item_inspected_window == null)
                                        {
                                            item_inspected_window = Control.selected_control(player_index).window;
                                        }
                                    }
                                }
                                if (description_window_right != null)
                                {
                                    // The description window shows the control's tag. When a tag
                                    // exists it takes the place of the item grid and the other
                                    // container; with no tag it is hidden.
                                    description_window_right.selected_item = control?.tag;
                                    if (description_window_right.selected_item != null)
                                    {
                                        description_window_right.activate(false);
                                        description_window_right.show();
                                        if (other_window != null)
                                        {
                                            other_window.deactivate();
                                        }
                                        item_grid_window.deactivate();
                                        item_grid_window.hide();
                                    }
                                    else
                                    {
                                        description_window_right.hide();
                                    }
                                }
                            }

                        }
                        else if ((window_confronto_1 == null || !window_confronto_1.visible) && (window_confronto_2 == null || !window_confronto_2.visible) && Control.selected_control(player_index) != null)
                        {
                            inspect_start();
                        }
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }
                }
                else if (InputManager.trigger(player_index, Command.X))
                {
                    // X deletes the favourite slot when the favourite window is open. Otherwise it
                    // sorts, but only while origin_window is unset and Sort is allowed. While the
                    // comparison window is visible, X goes to cursor movement.
                    if (window_confronto_1 == null || !window_confronto_1.visible)
                    {
                        if (fav_window != null && fav_window.visible)
                        {
                            on_delete_favorite();
                        }
                        else if (origin_window == null && command_valid(Inventory_Command.Sort))
                        {
                            sort();
                        }
                        else { Sound.play_buzzer(); }
                    }
                    else
                    {
                        update_cursor_movement();
                    }
                }
                else
                {
                    update_cursor_movement();
                }
            }
        }

        /// <summary>
        /// Closes the first open popup in a fixed priority order and returns true, or returns false
        /// when none was handled. Callers use false to decide whether to cancel the pending
        /// operation or close the layer. The actor popup is handled whenever it exists, visible or
        /// not.
        /// </summary>
        private bool close_an_open_window()
        {
            if (crafting_categories_window != null && crafting_categories_window.visible)
            {
                fill_with_end();
                return true;
            }
            else if (pop_split_window != null && pop_split_window.visible)
            {
                split_end();
                return true;
            }
            else if (pop_shop_window != null && pop_shop_window.visible)
            {
                shop_end();
                return true;
            }
            else if (fav_window != null && fav_window.visible)
            {
                on_select_favorite_cancel();
                return true;
            }
            else if (orderparty_window != null && orderparty_window.visible)
            {
                on_select_order_cancel();
                return true;
            }
            else if (pop_options_window != null && pop_options_window.visible)
            {
                on_option_cancel();
                return true;
            }
            else if (pop_actors_window != null)
            {
                on_select_actor_cancel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Favourite window indices 0 to 2 clear the matching favorite_items entry; any higher
        /// index clears battle_weapon instead. Both the quick and favourite windows of this player
        /// are flagged for refresh.
        /// </summary>
        private void on_delete_favorite()
        {

            if (fav_window.index < 3)
            {
                actor.favorite_items[fav_window.index] = null;
            }
            else
            {
                actor.battle_weapon = null;
            }

            GameLogic.temp.quick_window_needs_refresh[player_index] = true;
            GameLogic.temp.favorite_window_needs_refresh[player_index] = true;
            item_grid_window.refresh();
        }

        /// <summary>
        /// CTRL without SHIFT. B unequips, sells, takes, throws or destroys; C starts a move; Y
        /// gives the item to someone; X equips, repairs or splits; arrows act directly; R and L
        /// cycle actors. The result is true only when the B path reports it.
        /// </summary>
        private bool update_input_ctrl_noshift()
        {
            if (InputManager.trigger(player_index, Command.B))
            {
                if (process_ctrl_shift_b())
                {
                    return true;
                }
            }


            else if (InputManager.trigger(player_index, Command.C))
            {
                if (operation_data == null)
                {
                    // With no pending operation and a grid selected, C starts a keyboard move. It
                    // passes -1 where the drag path passes a slot index.
                    if (item_grid_window.selected || (other_window != null && other_window.selected))
                    {
                        if (command_valid(Inventory_Command.Move))
                        {
                            move_start(other_window_is_selected, -1);
                        }
                        else
                        {
                            Sound.play_buzzer();
                        }
                    }
                    else
                    {
                        accept_pressed();
                    }
                }
                else
                {
                    accept_pressed();
                }
            }
            else if (InputManager.trigger(player_index, Command.Y))
            {
                // Any pending operation is cancelled before the give check, even when the give is
                // then refused.
                cancel_operation();
                if (selected_item == null)
                {
                    Sound.play_buzzer();
                }
                else if ((other_window != null && other_window.selected) || item_grid_window.selected || bag_grid_window.selected)
                {
                    if (command_valid(Inventory_Command.GiveTo, true))
                    {
                        giveto_start();
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }

                }
            }
            else if (InputManager.trigger(player_index, Command.X))
            {

                if ((item_grid_window.selected || (other_window != null && other_window.selected)) && selected_item != null)
                {
                    // For equipment and bags, broken equipment goes to repair. Otherwise equipping
                    // asks which actor when the party has more than one battle actor, and equips
                    // the current actor directly when it has one. Other items are split instead.
                    if (selected_item.is_equip || selected_item.is_bag)
                    {
                        if (selected_item.is_equip && selected_item.broken)
                        {
                            repair_start();
                        }
                        else if (command_valid(Inventory_Command.Equip, true))
                        {

                            if (party.battle_actors.Count > 1)
                            {
                                setup_window_actor_choice(Inventory_Command.Equip);
                            }
                            else
                            {
                                equip_to_target(actor, false);
                            }
                            show_hotkey_suggestion(Inventory_Command.Equip);
                        }
                        else
                        {
                            Sound.play_buzzer();
                        }
                    }
                    else
                    {
                        if (command_valid(Inventory_Command.Split))
                        {
                            split_start(true);
                        }
                        else
                        {
                            Sound.play_buzzer();
                        }

                    }

                }
                else
                {
                    Sound.play_buzzer();
                }
            }
            else if (InputManager.repeat(player_index, Command.LEFT))
            {
                // The trigger state is passed so the handler can tell a first press from an
                // auto-repeat.
                left_pressed(InputManager.trigger(player_index, Command.LEFT));
            }
            else if (InputManager.repeat(player_index, Command.RIGHT))
            {

                right_pressed(InputManager.trigger(player_index, Command.RIGHT));
            }
            else if (InputManager.repeat(player_index, Command.UP))
            {
                up_pressed(InputManager.trigger(player_index, Command.UP));
            }
            else if (InputManager.repeat(player_index, Command.DOWN))
            {
                down_pressed(InputManager.trigger(player_index, Command.DOWN));
            }
            else if (InputManager.repeat(player_index, Command.R))
            {
                if (command_valid(Inventory_Command.ActorChange))
                {
                    Sound.play_cursor(player_index);
                    // Steps to the neighbouring battle actor by passing battle_index + 1 and the
                    // battle actor count to Mathf.Wrap0 and indexing party.battle_actors with the
                    // result.
                    select_actor(party.battle_actors[Mathf.Wrap0(actor.battle_index + 1, party.battle_actors.Count)]);
                }
                else
                {
                    Sound.play_buzzer();
                }
            }
            else if (InputManager.repeat(player_index, Command.L))
            {
                if (command_valid(Inventory_Command.ActorChange))
                {
                    Sound.play_cursor(player_index);
                    // Same as R, with battle_index - 1.
                    select_actor(party.battle_actors[Mathf.Wrap0(actor.battle_index - 1, party.battle_actors.Count)]);
                }
                else
                {
                    Sound.play_buzzer();
                }
            }

            return false;
        }

        /// <summary>
        /// Cancels any pending operation, then acts by selected window. The equipment grid unequips
        /// into the current bag, the bag grid unequips the bag, the other container buys or takes,
        /// and the item grid sells, destroys broken gear, moves items to the chest, or throws. The
        /// result is true only when no item is selected.
        /// </summary>
        private bool process_ctrl_shift_b()
        {
            cancel_operation();

            if (selected_item == null)
            {
                Sound.play_buzzer();
                return true;
            }
            if (equip_grid_window.selected)
            {
                // Nothing happens unless an equipment item is selected and equipment_index is not
                // negative.
                if (!selected_item.is_equip || equipment_index < 0) { return true; }
                if (command_valid(Inventory_Command.Unequip, true))
                {
                    // The item is discarded from the actor only when gain_item returns 0; any
                    // other result leaves it equipped. on_equipment_changed runs either way.
                    int dropped = inventory.gain_item(selected_item, 1, bag_index);
                    if (dropped == 0)
                    {
                        actor.discard_equip(selected_item);
                        selected_item = null;
                    }
                    on_equipment_changed();
                }
                else
                {
                    Sound.play_buzzer();
                }
            }
            else if (bag_grid_window.selected)
            {
                if (command_valid(Inventory_Command.Unequip, true))
                {
                    unequip();
                }
                else
                {
                    Sound.play_buzzer();
                }
            }
            else if (other_window != null && other_window.selected)
            {

                if (command_valid(Inventory_Command.Buy))
                {
                    // shop_selling is taken from which grid is selected, so the shop popup knows
                    // whether it is selling or buying.
                    shop_selling = item_grid_window.selected || equip_grid_window.selected;
                    shop_start(false, true, true);
                }
                else if (command_valid(Inventory_Command.Take))
                {
                    take_from_chest();
                }
                else
                {
                    Sound.play_buzzer();
                }
            }
            else if (item_grid_window.selected)
            {
                // On the item grid, selling is tried first when a container is open. Next come
                // destroying broken equipment, then moving the item to the chest. Throwing is used
                // only when no container is open.
                if (other_window != null && command_valid(Inventory_Command.Sell, shop_mode))
                {
                    shop_selling = item_grid_window.selected || equip_grid_window.selected;
                    shop_start(false, true, true);
                }
                else if (selected_item != null && selected_item.is_equip && selected_item.broken)
                {
                    // origin_window is set before destroy_start so the operation knows which grid
                    // the item came from.
                    origin_window = item_grid_window;
                    destroy_start(false);

                }
                else if (other_window != null)
                {
                    if (command_valid(Inventory_Command.Sell, shop_mode))
                    {
                        shop_selling = item_grid_window.selected || equip_grid_window.selected;
                        shop_start(false, true, true);
                    }
                    else if (command_valid(Inventory_Command.MoveToChest))
                    {
                        moveto_chest(slot_index);
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }
                }
                else
                {
                    if (command_valid(Inventory_Command.Throw))
                    {
                        throw_item();
                    }
                    else
                    {
                        Sound.play_buzzer();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// CTRL+SHIFT. Y toggles detailed stats. X sorts every inventory using the sorting mode of
        /// the other container when it is selected outside shop mode, or the current actor's mode
        /// otherwise, then shows a hint naming the mode.
        /// </summary>
        private void update_input_ctrl_shift()
        {
            if (InputManager.trigger(player_index, Command.Y))
            {
                if (command_valid(Inventory_Command.DetailedStats))
                {
                    detailedStats_toggle(!showing_detailed_stats);
                }
                else
                {
                    Sound.play_buzzer();
                }

            }
            else if (InputManager.trigger(player_index, Command.X))
            {
                if (other_window != null && other_window.selected && !shop_mode)
                {
                    // create_loot is set as each battle actor's throw_item_away_action only for
                    // the length of the sort and cleared right after. Any item the inventories
                    // throw away during this call goes through create_loot.
                    foreach (int actor_i in party.battle_actors)
                    {
                        GameLogic.actors[actor_i].inventory.throw_item_away_action = create_loot;
                    }
                    int sortingmode = other_window.inventory.sorting_mode;
                    party.sort_all_item_in_inventories(other_window.inventory.sorting_mode, party.additional_inventories);
                    // The hint uses the mode's term name when one exists, otherwise the mode
                    // number as text. Example: mode 2 with no term gives "2".
                    DataBase.system.terms.commands.TryGet("Inventory.SortingMode" + sortingmode, out Term term);
                    string str = term != null ? term.name : "" + sortingmode;
                    show_hint_text(string.Format(DataBase.system.terms.commands["Inventory.SortingFormat"].name, str));
                    foreach (int actor_i in party.battle_actors)
                    {
                        GameLogic.actors[actor_i].inventory.throw_item_away_action = null;
                    }
                    on_all_or_other_inv_changed();
                }
                else
                {
                    foreach (int actor_i in party.battle_actors)
                    {
                        GameLogic.actors[actor_i].inventory.throw_item_away_action = create_loot;
                    }
                    // The same sort as the branch above, using the current actor's sorting mode
                    // and no extra inventories, followed by a refresh of the actor's inventory.
                    int sortingmode = actor.inventory.sorting_mode;
                    party.sort_all_item_in_inventories(actor.inventory.sorting_mode);
                    DataBase.system.terms.commands.TryGet("Inventory.SortingMode" + sortingmode, out Term term);
                    string str = term != null ? term.name : "" + sortingmode;
                    show_hint_text(string.Format(DataBase.system.terms.commands["Inventory.SortingFormat"].name, str));
                    foreach (int actor_i in party.battle_actors)
                    {
                        GameLogic.actors[actor_i].inventory.throw_item_away_action = null;
                    }
                    on_inventory_changed();
                }
            }
        }

        /// <summary>
        /// Selecting the same control again while the description window is visible hides it and
        /// restores the grids. A new control, or a click while the window is hidden, is recorded in
        /// last_control. During Inspect, controls from the comparison or detailed actor windows are
        /// then shown in the description window. Controls inside the description window rebuild the
        /// hint sprites.
        /// </summary>
        private void update_description_window_right(Control sender, bool clicked)
        {
            if (sender == last_control && description_window_right.visible)
            {
                description_window_right.hide();
                show_window_bag_equip_itemgrid();
            }
            else if (last_control != sender || (clicked && description_window_right != null && !description_window_right.visible))
            {
                last_control = sender;
                if (last_control?.window != description_window_right)
                {
                    if (description_window_right != null && operation_data != null && Inventory_Command.Inspect == (Inventory_Command)operation_data[0])
                    {
                        if (last_control?.window == window_confronto_1 || last_control?.window == actor_detailed_window)
                        {
                            // Controls from the comparison window are followed only when
                            // operation_data holds at least three entries, as the Inspect record
                            // does.
                            if (last_control?.window != window_confronto_1 || operation_data.Length >= 3)
                            {

                                description_window_right.selected_item = last_control?.tag;
                                if (description_window_right.selected_item != null)
                                {
                                    description_window_right.activate(false);
                                    description_window_right.show();
                                    if (other_window != null)
                                    {
                                        other_window.deactivate();
                                    }

                                    item_grid_window.deactivate();
                                    item_grid_window.hide();
                                }
                                else
                                {
                                    description_window_right.hide();
                                }
                            }
                        }
                    }
                }
                else if (last_control != null && description_window_right.visible)
                {
                    // The old hint sprites are disposed and cleared before new ones are made, so
                    // hints do not pile up as the selection moves.
                    if (last_control.tag != null)
                    {
                        if (effect_sprites != null)
                        {
                            foreach (Sprite sprite in effect_sprites)
                            {
                                sprite.dispose();
                            }
                            effect_sprites.Clear();
                        }
                        string text = DataBase.tag_to_string(last_control.tag);
                        // The hint text comes from the control's tag and is laid out over several
                        // lines, positioned against the comparison window.
                        effect_sprites = create_hint_sprites_on_more_lines(text, overlap_hints, window_confronto_1);
                    }
                }
            }
        }
    }
}
