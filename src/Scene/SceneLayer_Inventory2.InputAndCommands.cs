/*
 * Runs the input and command side of the inventory screen. It animates item sprites flying between
 * slots, steps the cursor through bags and party actors, and saves the cursor position when the
 * screen closes. It also sorts inventories, shows timed hint strips, and opens, validates and
 * dismisses the per-item options popup. A confirm press goes to accept_pressed. With no pending
 * operation, it forwards the press to the focused window and builds a command list through
 * setup_window_options; with an operation pending in operation_data, it calls that operation's
 * accept step. Opening a popup records origin_window and deactivates every inventory window, and
 * on_option_ok or the cancel paths dismiss the popup and reactivate them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Base.Animation;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.Windows;
using static PELRILOR.Windows.Control;
using static PELRILOR.Windows.Control_ImageTable;
using static PELRILOR.Windows.Inventory_Command;
using static PELRILOR.Windows.Window_InventoryGrid_Base;

using static PELRILOR.Rpg.Sound;
using Microsoft.Xna.Framework;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase
    {
        /// <summary>
        /// Advances each queued item flight by one frame. The stored progress t is eased with
        /// QuadEaseOut for the straight path. The arc offset follows 1 - |2m - 1|, a triangle that
        /// is 0 at both ends and 1 halfway; it is passed through CircEaseOut and scaled by the
        /// entry's arc vector, so the sprite bulges farthest from the straight line at mid flight.
        /// </summary>
        void update_moving_sprites()
        {
            // Entries are removed while the loop runs; the index is walked back after each removal
            // so the entry that shifts into the freed position is still handled this frame.
            for (int i = 0; sprite_move_to_destination.Count != 0 && i<sprite_move_to_destination.Count; i++)
            {
                // Per-frame step in t equals 1 / (duration × 60). A duration setting of 0.5 gives
                // a step of 1/30, so t climbs from 0 past 1 in about 30 frames.
                float t = 1f / GraphicSettings.inventory_item_move_animation_duration * 1f / 60f;
                var sprite_to_destination_coord = sprite_move_to_destination[i];
                var item_move_t = sprite_to_destination_coord.t;
                var item_sprite = sprite_to_destination_coord.sprite_item;
                var source_coords = sprite_to_destination_coord.source_coords;
                var destination_coords = sprite_to_destination_coord.destination_coords;
                var diff = destination_coords - source_coords;
                var item_sprite_move_t = Interpolator.Interpolate(Ease.QuadEaseOut, 0, 1, item_move_t);
                var item_sprite_arc = sprite_to_destination_coord.arc *
                    Interpolator.Interpolate(Ease.CircEaseOut, 0f, 1.0f, 1f - (float)Math.Abs(item_sprite_move_t * 2 - 1));
                // The position is source plus diff times eased progress, plus the arc offset,
                // truncated to whole pixels. Example: source (100,50), destination (300,50) and
                // eased progress 0.5 give a base of (200,50), to which the arc offset is added.
                item_sprite.x = (int)(source_coords.X + diff.X * item_sprite_move_t + item_sprite_arc.X);
                item_sprite.y = (int)(source_coords.Y + diff.Y * item_sprite_move_t + item_sprite_arc.Y);

                // If the flight targets another player's inventory scene that has already
                // terminated, its completion callback is dropped, so nothing runs against the
                // closed scene. The sprite still finishes its flight and is disposed.
                if (sprite_to_destination_coord.otherplayer_sceneinventory != null &&
                     sprite_to_destination_coord.otherplayer_sceneinventory.is_terminated)
                {
                    sprite_to_destination_coord.destination_reached = null;
                }

                // if the move finished then remove it from the list
                if (item_move_t > 1.0f + t)
                {
                    // The completion callback runs before the sprite is disposed, and all windows
                    // are refreshed only when a callback was present, so they show whatever it
                    // changed.
                    if (sprite_to_destination_coord.destination_reached != null)
                    {
                        sprite_to_destination_coord.destination_reached?.Invoke();
                        update_all_windows();
                    }

                    if (sprite_move_to_destination.Count > 0)
                    {
                        // kill the sprite used for the item in the move animation
                        item_sprite.dispose();
                        // remove the current animation from the list
                        sprite_move_to_destination.Remove(sprite_to_destination_coord);
                    }
                    // decrement the index because we removed an item from the list
                    i--;
                }
                else
                {
                    // Stores the advanced progress for the next frame.
                    sprite_to_destination_coord.t = item_move_t + t;
                }
            }
        }
        /// <summary>
        /// Moves the bag cursor one step back, passing over bags that skip_bag rejects. The loop
        /// continues only while the candidate index is lower than the last one reached. When the
        /// cursor ends where the last step left it, the actor bar (if active) switches to the
        /// previous battle actor. That happens, for example, when back is pressed on bag 0 and its
        /// wrapped predecessor is not lower.
        /// </summary>
        void select_prev_bag_or_actor()
        {
            if (!bag_grid_window.active)
                return;

            int last_selected_bag_index = bag_index;
            int new_index = Mathf.Wrap0( bag_index - 1, 3);
            while (new_index < last_selected_bag_index) {
                select_bag(new_index);
                // Stops when select_bag left bag_index unchanged or when the bag it landed on is
                // usable.
                if (bag_index == last_selected_bag_index || !skip_bag(bag_index))
                {
                    break;
                }

                last_selected_bag_index = bag_index;
                new_index = Mathf.Wrap0(bag_index - 1, 3);
            }

            // The phone selection is read before any bag or actor change and re-applied at the
            // end, so a cursor on the phone entry stays there across the switch.
            bool phone_selected = bag_grid_window.phone_selected;
            if (bag_index == last_selected_bag_index && actor_change_window.active)
            {
                // Wraps to the previous entry of party.battle_actors based on the current actor's
                // battle_index.
                select_actor(party.battle_actors[Mathf.Wrap0(actor.battle_index - 1, party.battle_actors.Count)]);
                // Picks the highest-numbered bag that exists and is not skipped. skip_bag never
                // skips bag 0, so bag 0 is reached whenever it exists.
                for (int i = 2; i >= 0; i--)
                {
                    if (inventory.bags[i] != null && !skip_bag(i))
                    {
                        select_bag(i);
                        break;
                    }
                }
            }
            if (phone_selected)
                bag_grid_window.select(3);
        }
        /// <summary>
        /// Returns true when the cursor should pass over a bag. Outside a Move (operation_data
        /// null, or its first element not Move), every empty bag except bag 0 is skipped. While a
        /// Move is pending, no bag is skipped, so empty bags stay reachable.
        /// </summary>
        bool skip_bag(int bag_index)
        {
            if (operation_data == null || PELRILOR.Windows.Inventory_Command.Move != (PELRILOR.Windows.Inventory_Command)operation_data[0])
            {
                return bag_index != 0 && actor.inventory.bag_empty(bag_index);
            }
            return false;
        }

        /// <summary>
        /// Forward mirror of select_prev_bag_or_actor. The loop runs while the candidate index is
        /// higher than the last one. When the cursor cannot advance, the next battle actor is
        /// chosen and its bag 0 is selected.
        /// </summary>
        void select_next_bag_or_actor()
        {
            if (!bag_grid_window.active)
                return;

            int last_selected_bag_index = bag_index;
            int new_index = Mathf.Wrap0( bag_index + 1, 3);
            while (new_index > last_selected_bag_index) {
                select_bag(new_index);
                if (bag_index == last_selected_bag_index || !skip_bag(bag_index))
                {
                    break;
                }

                last_selected_bag_index = bag_index;
                new_index = Mathf.Wrap0(bag_index + 1, 3);
            }

            bool phone_selected = bag_grid_window.phone_selected;
            if (bag_index == last_selected_bag_index && actor_change_window.active)
            {
                select_actor(party.battle_actors[Mathf.Wrap0(actor.battle_index + 1, party.battle_actors.Count)]);
                select_bag(0);
            }
            if (phone_selected)
                bag_grid_window.select(3);
        }

        /// <summary>
        /// Clears the new-item tag for every actor id listed in party.actors, then records the
        /// cursor through save_selected_slot before base.close runs. With zoom_ui and a map scene,
        /// it calls hide_show_track with false for this player. The quick bar is unblocked only
        /// when the UI isn't kept hidden.
        /// </summary>
        public override void close(bool KeepUIHidden)
        {
            foreach (var i in party.actors)
            {
                GameLogic.actors[i].inventory.lose_all_new_item_tag();
            }
            save_selected_slot();

            if (GameLogic.options.zoom_ui && scene_map != null)
            {
                scene_map.hide_show_track(player_index, false);
            }

            base.close(KeepUIHidden);
            
            if (!KeepUIHidden)
            {
                player.block_quick_bar(false);
            }
            // turn off the small hud again
            if (GameLogic.IsSurvivalMode && scene_map != null)
            {
                scene_map.toggle_party_states_for_player(player_index, false);
            }
        }
        /// <summary>
        /// Packs the cursor into one int: actor id × 1,000,000 + bag × 1,000 + a slot code. The
        /// slot code is 300 + index for the actor bar, 199 for the phone entry, 100 + index for the
        /// bag grid, 200 + index for equipment, and otherwise the grid's slot_index. Example: actor
        /// id 3, bag 1, equipment index 4 gives 3,001,204. A cursor in the other window stores the
        /// negated raw slot, so slot 12 becomes -3,001,012, and the sign tells the two apart.
        /// </summary>
        void save_selected_slot()
        {
            int actor_level_id = actor.actor.id * 1000000;
            int bag_level = bag_index * 1000;
            int slot = slot_index;

            if (other_window_is_selected) {
                player.last_selected_slot = -(actor_level_id + bag_level + slot);
            } else {
                if (actor_change_window.selected)
                {
                    slot = 300 + actor_change_window.selected_index; 
                }
                else if (bag_grid_window.selected)
                {
                    if (bag_grid_window.phone_selected)
                    {
                        slot = 199;
                    }
                    else
                    {
                        slot = 100 + bag_grid_window.selected_index;
                    }
                } else if (origin_window != null && origin_window == equip_grid_window || equip_grid_window.selected) {
                    slot = 200 + equip_grid_window.selected_index;
                }

                player.last_selected_slot = actor_level_id + bag_level + slot;
            }
        }
        /// <summary>
        /// Sorting depends on focus. With the other container focused, the slot is saved first so
        /// the chosen sort can restore it afterwards. With more than one additional inventory, the
        /// player picks between sorting that container alone or all of them. Otherwise the actor's
        /// own inventory is sorted in place.
        /// </summary>
        void sort()
        {
            if (other_inventory != null && other_window != null && other_window.selected)
            {
                // we are in the other window
                save_selected_slot();

                // ask the user what to do - move all into one container or move items only on this current container ?
                if (party.additional_inventories.Length > 1)
                {
                    // cancel the first and start over with a multiple choice dialog
                    while (operation_data != null)
                        cancel_operation();


                    // The loop above calls cancel_operation repeatedly until operation_data is
                    // null. The message then maps its two choices to single_container_sort and
                    // all_containers_sort, each of which closes the message and restores the saved
                    // slot.
                    create_message((string)DataBase.system.terms.commands["DecideSort"].name,
                    new string[] { (string)DataBase.system.terms.commands["SingleContainer"].name, (string)DataBase.system.terms.commands["AllContainers"].name }, 
                    new System.Action[] { single_container_sort, all_containers_sort }, MessageCancelType.Second);

                    return;
                }
                else
                {
                    single_container_sort();
                    return;
                }

            }
            if (inventory != null)
            {
                Sound.play(SystemSound.InventorySort);
                // On the touch UI the mode is reset to 0 before sort is called with the touch
                // flag.
                if (InputManager.touch_friendly_ui)
                    inventory.sorting_mode = 0;
                // The mode is read before sorting, and its term names the hint. When no term
                // exists, the fallback prints sorting_mode as it stands after the sort.
                int last_sorting_mode = inventory.sorting_mode;
                // Only while sort runs, items the inventory throws away become map loot for this
                // player through create_loot. The action is reset to null right after, so later
                // operations do not create loot.
                inventory.throw_item_away_action = create_loot;
                inventory.sort(InputManager.touch_friendly_ui);
                inventory.throw_item_away_action = null;
                on_inventory_changed();
                Term term;
                // Looks up Inventory.SortingModeN for the captured mode; mode 2, for example,
                // looks up Inventory.SortingMode2. When no term is found, the hint formats
                // Inventory.SortingFormat with the raw mode number instead.
                DataBase.system.terms.commands.TryGet($"Inventory.SortingMode{last_sorting_mode}", out term);
                string sorting_mode = term == null ? inventory.sorting_mode.ToString() : (string)term.name; 
                show_hint_text(string.Format((string)DataBase.system.terms.commands["Inventory.SortingFormat"].name,sorting_mode));
            }
        }


        /// <summary>
        /// Sorts every additional inventory with the other window's current mode through
        /// party.sort_all_item_in_inventories. It then shows the hint, closes the choice message
        /// via on_messagemanager_cancel and returns the cursor through restore_selected_slot, which
        /// reads the value sort saved.
        /// </summary>
        void all_containers_sort()
        {
            Sound.play(SystemSound.InventorySort);
            int last_sorting_mode = other_window.inventory.sorting_mode;
            party.sort_all_item_in_inventories(other_window.inventory.sorting_mode,
                                                   party.additional_inventories);
            Term term;
            DataBase.system.terms.commands.TryGet($"Inventory.SortingMode{last_sorting_mode}", out term);
            string sorting_mode = term == null ? inventory.sorting_mode.ToString() : (string)term.name; 
            show_hint_text(string.Format((string)DataBase.system.terms.commands["Inventory.SortingFormat"].name, sorting_mode));
            on_messagemanager_cancel();
            restore_selected_slot();
        }
        /// <summary>
        /// Sorts only the focused container with sort_inventory_shop, passing the shop currency id
        /// and true, and refreshes through on_all_or_other_inv_changed. The hint names
        /// other_inventory's mode as read after this sort.
        /// </summary>
        void single_container_sort()
        {
            Sound.play(SystemSound.InventorySort);
            other_inventory.sort_inventory_shop(shop_currency_id, true);
            on_all_or_other_inv_changed();
            Term term;
            DataBase.system.terms.commands.TryGet($"Inventory.SortingMode{other_inventory.sorting_mode}", out term);
            string sorting_mode = term == null ? other_inventory.sorting_mode.ToString() : (string)term.name; 
            show_hint_text(string.Format((string)DataBase.system.terms.commands["Inventory.SortingFormat"].name, sorting_mode));
            on_messagemanager_cancel();
            restore_selected_slot();
        }
        /// <summary>
        /// Passed to inventory.sort as throw_item_away_action; it forwards the item and its count
        /// to create_map_loot for this player.
        /// </summary>
        void create_loot(Game_BaseItem item, int number)
        {
            item.create_map_loot(number, player);
        }
        /// <summary>
        /// Replaces any earlier hint with a 24-pixel-tall strip. The strip spans from the actor
        /// bar's left edge to the right edge of the other window, or of the item grid when there is
        /// no other window. A visible small quest window is hidden first, and hint_timer is set to
        /// duration_frames, 90 by default.
        /// </summary>
        void show_hint_text(string text, string full_size_text = "", int duration_frames = 90)
        {
            if (small_quest_window != null && small_quest_window.visible)
                small_quest_window.hide();
            if (hint_sprite != null)
                hint_sprite.dispose();
            hint_sprite = Sprite.Create();
            Window_Base info_window = other_window;
            if (info_window == null)
                info_window = item_grid_window;
            var bitmap_connect_width = info_window.right - actor_change_window.x;
            AdvancedBitmap bitmap = new AdvancedBitmap
                (bitmap_connect_width, 24, 0);
            bitmap.begin_batch(false, null);
            bitmap.clear(new PELRILOR.Base.Color(0f, 0f, 0f, 164f));

            var display_text = item_grid_window.convert_escape_characters(text + full_size_text);
            var measurement = bitmap.measure_text_ex(display_text);
            // When text plus full_size_text is wider than the strip, the string is converted again
            // with extra escape codes around text and a space before full_size_text, and that
            // version is drawn.
            if (measurement.max_x > bitmap_connect_width)
            {
                display_text = item_grid_window.convert_escape_characters("\\}\\}\\_" + text + "\\'\\{\\{" + " " + full_size_text);
            }
            bitmap.draw_text_ex(0, 0, display_text, bitmap.width, bitmap.height);
            bitmap.end_batch();

            hint_timer = duration_frames;
            hint_sprite.viewport = viewport;
            hint_sprite.bitmap = bitmap;
            hint_sprite.oy = 0;
            // Setting ox to half the width makes x the sprite's horizontal centre, which is then
            // placed at the strip's middle.
            hint_sprite.ox = hint_sprite.width / 2;

            // place the sprite in the middle under
            var point = new Vector2((bitmap_connect_width / 2 + actor_change_window.x), 0);
            // With up to two players, the hint sits below the stats window plus window_spacing.
            // With more players it is drawn over the stats window so that it ends at that window's
            // bottom.
            if (GameLogic.players.Length <= 2)
                point.Y = actor_stats_window.bottom + window_spacing;
            else
                point.Y = actor_stats_window.bottom - hint_sprite.height;

            // The position is mapped to screen space to check the strip's bottom against the
            // render height minus the bottom safe zone. If it would cross, it is pushed up to
            // touch that limit and mapped back with the inverse transform. Example: render height
            // 1080, safe zone 40, strip 24 high at zoom 2 puts the screen top at most at 1080 − 40
            // − 48 = 992.
            var scrpos = Vector2.Transform(point, viewport.draw_transform);
            var contextual_bottom = scrpos.Y + bitmap.height * viewport.zoom;
            if (contextual_bottom >= GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px)
            {
                scrpos.Y = GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px - bitmap.height * viewport.zoom;
                point = Vector2.Transform(scrpos, viewport.inverse_draw_transform);
            }
            hint_sprite.z = item_grid_window.z + 5;
            hint_sprite.x = (int)point.X;
            hint_sprite.y = (int)point.Y;
        }

        /// <summary>
        /// Closes the options popup if open, forgets origin_window, then unwinds the command in
        /// operation_data[0]. Commands without a case simply drop operation_data. Move cancels the
        /// move and refreshes both inventories, and Compare ends the comparison. Inspect backs out
        /// one level: from a focused right description window to window_confronto_1, from a visible
        /// one to the inspected item window, and otherwise through inspect_accept.
        /// </summary>
        void cancel_operation()
        {
            if (pop_options_window != null)
            {
                origin_window?.dismiss_popups_rpg(pop_options_window);
                pop_options_window.dispose();
                pop_options_window = null;
            }
            origin_window = null;

            if (operation_data != null)
            {
                switch ((Inventory_Command)operation_data[0])
                {
                    default:
                        operation_data = null;
                        break;
                    case Move:
                        move_cancel();
                        on_all_or_other_inv_changed();
                        break;
                    case Compare:
                        compare_cancel();
                        break;
                    case Inspect:
                        if (description_window_right != null && description_window_right.selected)
                        {
                            Sound.play_cancel();

                            description_window_right.selected = false;
                            WindowManager.Select(player_index, window_confronto_1);
                            var selected_control = Control.selected_control(player_index);
                            if (window_confronto_1 == null)
                            {
                                MyDebug.LogMessage(LogType.Warning, "window_confronto_1 was null at SceneLayer_Inventory2.Cancel_Operation Inventory_Command.Inspect 1");
                                break;
                            }
                            // tab_pressed is only sent when the Select call did not already leave
                            // window_confronto_1 owning the focused control.
                            if (selected_control?.window != window_confronto_1)
                                window_confronto_1.tab_pressed(false);
                        }
                        else if (description_window_right != null && description_window_right.visible)
                        {
                            close_description_right_window();
                            WindowManager.Select(player_index, item_inspected_window);
                            item_inspected_window.tab_pressed(false);
                        }
                        else
                        {
                            inspect_accept();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Hides the right description panel and reactivates every inventory window except actor
        /// stats and preview, which keep their state. An operation_data of three entries is cut to
        /// its first two; any other length clears it. Null item or inspected windows are logged as
        /// warnings rather than stopping the close.
        /// </summary>
        void close_description_right_window()
        {

            Sound.play_cancel();
            if (item_grid_window == null)
            {
                MyDebug.LogMessage(LogType.Warning, "item_grid_window was null at SceneLayer_Inventory2.Cancel_Operation Inventory_Command.Inspect 2");
            }
            else
            {
                show_window_bag_equip_itemgrid();
            }
            foreach (var inventory_window in inventory_windows)
            {
                if (inventory_window == null) continue;
                if (inventory_window is Window_Inventory2_ActorStats) continue;
                if (inventory_window is Window_Inventory2_ActorPreview) continue;
                inventory_window.active = true;
            }

            var controll = selected_control(player_index);

            description_window_right.active = false;
            description_window_right.hide();

            if (operation_data != null)
            {
                if (operation_data.Length == 3)
                    operation_data = new object[] { operation_data[0], operation_data[1] };
                else
                    operation_data = null;
            }
            last_control = null;
            if (item_inspected_window == null)
                MyDebug.LogMessage(LogType.Warning, "item_inspected_window was null at SceneLayer_Inventory2.Cancel_Operation Inventory_Command.Inspect 4");
        }
        void accept_pressed()
        {

            // This branch runs when no operation is pending, or when the actor bar or preview has
            // focus even while one is pending.
            if (actor_change_window.selected || actor_preview_window.selected || operation_data == null)
            {
                // battle_index is captured before forwarding the press so a switch of actor by
                // that accept can be detected below.
                int battle_index = actor.battle_index;
                foreach (var inventory_window in inventory_windows)
                {
                    // Forwards the press to the first focused or popup-focused window other than
                    // preview and stats, with the ok sound.
                    if (inventory_window.selected || inventory_window.popup_selected)
                    {
                        if (inventory_window is Window_Inventory2_ActorPreview || inventory_window is Window_Inventory2_ActorStats )
                            continue;
                        play_ok();
                        inventory_window.accept();
                        break;
                    }
                }
                if (item_grid_window.active)
                {
                    // If accept on the actor bar left the same actor current, the actor options
                    // menu opens with count 1. A changed battle_index means the press switched
                    // actors, and no menu opens.
                    if (actor_change_window.selected && actor.battle_index == battle_index)
                    {
                        setup_window_options(actor, 1, Control_ImageTable.TableType.Actors);
                    }
                    else if (item_grid_window.selected || equip_grid_window.selected || bag_grid_window.selected || (other_window != null && other_window.selected))
                    {
                        Game_Actor own_slot_actor = null;
                        int count = 0;

                        // The count is the stack size in the slot. The other window reads bag 0 of
                        // other_inventory and has no owning actor, the item grid reads the actor's
                        // current bag and slot, and equipment or bag entries count as 1. A
                        // negative slot throws, with operation_data joined into the message.
                        if (other_window != null && other_window.selected)
                        {
                            if (slot_index < 0)
                            {

                                if (operation_data != null)
                                    throw new ArgumentOutOfRangeException($"other_window slot is {slot_index} op_data:{string.Join(",", operation_data)}");
                                else
                                    throw new ArgumentOutOfRangeException($"other_window slot is {slot_index} op_data: null");
                            }

                            count = other_inventory.count_at_slot(0, slot_index);
                            if (shop_mode)
                            {
                                var item = other_inventory.item_at_slot(0, slot_index);
                                //currency
                                if (item != null && item.is_item && item.@object.id == shop_currency_id)
                                {
                                    play_buzzer();
                                    return;
                                }
                            }
                        }
                        else if (item_grid_window.selected)
                        {
                            if (slot_index < 0)
                            {

                                if (operation_data != null)
                                    throw new ArgumentOutOfRangeException($"item_grid slot is {slot_index} {string.Join(",", operation_data)}");
                                else
                                    throw new ArgumentOutOfRangeException($"item_grid slot is {slot_index} op_data: null");
                            }

                            count = inventory.count_at_slot(bag_index, slot_index);
                            own_slot_actor = actor;
                        }
                        else
                        {
                            count = 1;
                            own_slot_actor = actor;
                        }

                        if (shop_mode)
                        {
                            // shop_selling is true when the actor's own grid or equipment has
                            // focus, i.e. the item belongs to the actor.
                            shop_selling = item_grid_window.selected || equip_grid_window.selected;
                            if (selected_item == null)
                            {
                                Sound.play_cancel();
                                return;
                            }
                            //currency
                            if (selected_item.is_item && selected_item.@object.id == shop_currency_id)
                            {
                                play_buzzer();
                                return;
                            }
                        }

                        // The focused window decides which table type the options list is built
                        // for; the phone entry of the bag grid gets its own type.
                        Control_ImageTable.TableType activation_control_type;
                        if (item_grid_window.selected)
                        {
                            activation_control_type = Control_ImageTable.TableType.Inventory;
                        }
                        else if (equip_grid_window.selected)
                        {
                            activation_control_type = Control_ImageTable.TableType.Equipment;
                        }
                        else if (bag_grid_window.selected)
                        {
                            if (bag_grid_window.phone_selected)
                                activation_control_type = Control_ImageTable.TableType.Phone;
                            else
                                activation_control_type = Control_ImageTable.TableType.Bags;
                        }
                        else if (other_window_is_selected)
                        {
                            activation_control_type = Control_ImageTable.TableType.OtherEvent;
                        }
                        else
                        {
                            activation_control_type = Control_ImageTable.TableType.NoType;
                        }
                        setup_window_options(own_slot_actor, count, activation_control_type);
                    }
                }
            }
            else
            {
                // With an operation pending, accept completes it: Move finishes the move, Inspect
                // either steps the inspection or, in a shop, starts the trade, Compare confirms,
                // and Split does nothing here.
                switch ((Inventory_Command)operation_data[0])
                {
                    default:
                        break;
                    case Move: move_accept(false);
                        break;
                    case Inspect:
                        {
                            if (!shop_mode)
                            {
                                inspect_accept();
                            }
                            else
                            {
                                shop_selling = item_grid_window.selected || equip_grid_window.selected;
                                shop_start(false, false);
                            }
                        }
                        break;
                    case Compare: compare_accept();
                        break;
                    case Split:
                        break;
                }
            }
        }
        bool command_valid(Inventory_Command command)
        {
            return command_valid(command, false);
        }
        /// <summary>
        /// Wraps command_valid_error. With show_error set, the failure reason is also shown through
        /// show_error_suggestion.
        /// </summary>
        bool command_valid(Inventory_Command command, bool show_error)
        {
            var valid_error = command_valid_error(command);
            if (valid_error == Inventory_Error.None)
            {
                return true;
            }
            if (show_error)
            {
                show_error_suggestion(command, valid_error);
            }
            return false;
        }
        /// <summary>
        /// Id of the item tag that allows Use and Place on a boat: as in Tags, the position of its
        /// key in it_tags (-1, no item, when the database lacks it).
        /// </summary>
        static int UsableWithBoat => DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#UsableWithBoat");
        /// <summary>
        /// Returns the first reason the command is unavailable, checked in this order: boat, open
        /// favourites window, then per-command rules. Because the boat checks come first, commands
        /// blocked on a boat report OnBoat even if another error also applies. Use and Place on a
        /// boat also need the UsableWithBoat tag.
        /// </summary>
        Inventory_Error command_valid_error(Inventory_Command command)
        {
            if (player.vehicle_id > 0)
            {
                if (invalid_command_on_boat.Contains(command))
                {
                    return Inventory_Error.OnBoat;
                }
                if ((command == UseItem || command == Place) && !selected_item.has_tag(UsableWithBoat))
                    return Inventory_Error.OnBoat;
            }
            if (command != Favorite && fav_window != null && fav_window.visible)
                return Inventory_Error.InvalidState;
            switch (command)
            {
                case Equip:
                    if (selected_item_invalid)
                        return Inventory_Error.InvalidState;
                    if (selected_item.is_equip)
                    {
                        if (selected_item.broken)
                            return Inventory_Error.EquipmentBroken;
                    }
                    else if (!selected_item.is_bag)
                    {
                        return Inventory_Error.InvalidState;
                    }
                    break;
                case Take:
                case TakeAndEquip:
                case TakeAll:
                case MoveToChest:
                    if (selected_item_invalid)
                        return Inventory_Error.InvalidState;
                    if (other_inventory == null || shop_mode)
                        return Inventory_Error.InvalidState;
                    break;
                case Buy:
                case Sell:
                    if (selected_item_invalid)
                        return Inventory_Error.InvalidState;
                    if (other_inventory == null || !shop_mode)
                        return Inventory_Error.InvalidState;
                    break;

                case UseItem:
                case Place:
                case UseItemAllParty:
                    // Items with an object id below 1000 that are not seeds pass at once and skip
                    // the swimming check. Other items are refused while swimming unless diving.
                    if (selected_item.@object.id < 1000 && !selected_item.is_seed)
                    {
                        return Inventory_Error.None;
                    }

                    if (player.actor.swimming && !player.actor.diving)
                    {
                        return Inventory_Error.Swimming;
                    }


                    return Inventory_Error.None;
                case ActorChange:
                    if (!actor_change_window.active)
                        return Inventory_Error.InvalidState;
                    break;
                case Inspect:
                    // Inspect is allowed without a valid item when the actor preview, stats or
                    // detailed window has focus, and is refused on the phone entry.
                    if (selected_item_invalid && !actor_preview_window.selected && !actor_stats_window.selected
                        && (actor_detailed_window == null || !actor_detailed_window.selected))
                        return Inventory_Error.InvalidState;
                    if (bag_grid_window.selected && bag_grid_window.phone_selected)
                        return Inventory_Error.InvalidState;
                    break;
                case GiveTo:
                    if (selected_item_invalid || shop_mode)
                        return Inventory_Error.InvalidState;
                    if (other_window != null && other_window.selected)
                        return Inventory_Error.InvalidState;
                    // Giving a bag checks for any allowed destination before checking for bag 0,
                    // so a full party reports InventoryFull even for the first bag.
                    if ((origin_window != null && origin_window == bag_grid_window) || bag_grid_window.selected)
                    {
                        if (!Window_Command_InventoryOptions.allowed_destinations_for_give_bag(player_index, actor, 
                                                                                               selected_item, true).Any())
                        {
                            return Inventory_Error.InventoryFull;
                        }
                        if (bag_index == 0)
                        {
                            return Inventory_Error.FirstBag;
                        }
                    }
                    else if (!Window_Command_InventoryOptions.allowed_destinations_for_give(player_index, actor, 
                                                                                 selected_item, true).Any())
                    {
                        return Inventory_Error.InventoryFull;
                    }
                    break;
                case Unequip:
                    // Unequipping a bag is refused for bag 0 and for a bag that still holds items.
                    // Any unequip then needs space: available_space_for returning 0 reports
                    // InventoryFull.
                    if ((origin_window != null && origin_window == bag_grid_window) || bag_grid_window.selected)
                    {
                        if (bag_index == 0)
                            return Inventory_Error.FirstBag;
                        if (!actor.inventory.bag_empty(bag_index))
                            return Inventory_Error.BagNotEmpty;
                    }
                    if (selected_item_invalid)
                        return Inventory_Error.InvalidState;
                    if (actor.inventory.available_space_for(selected_item) == 0)
                    {
                        return Inventory_Error.InventoryFull;
                    }
                    break;
                case Throw:
                    if ((origin_window != null && origin_window == bag_grid_window) || bag_grid_window.selected)
                    {
                        if (bag_index == 0)
                        {
                            return Inventory_Error.FirstBag;
                        }
                    }
                    if (selected_item_invalid)
                        return Inventory_Error.InvalidState;
                    break;
                case EquipCosplay:
                case Move:
                case Split:
                case Compare:
                    if (selected_item_invalid || shop_mode)
                        return Inventory_Error.InvalidState;
                    break;
            }
            return Inventory_Error.None;
        }

        /// <summary>
        /// Builds the command list for the selected item and opens it as a popup. Phone, Actors and
        /// Doompedia menus are remembered in last_selected_inventory_menu, which on_option_cancel
        /// reads to reopen the phone menu. An empty list gives a buzzer unless transitioning, and
        /// command_valid is passed to the popup to decide which entries are enabled.
        /// </summary>
        void setup_window_options(Game_Actor own_actor, int count, Control_ImageTable.TableType activation_control_type)
        {
            System.Collections.Generic.List<Inventory_Command>
                commands = Window_Command_InventoryOptions.create_options_list_for_item(
                                                    player_index, own_actor, selected_item, count, 
                                                    activation_control_type, other_window != null,
                                                    equipment_index, showing_detailed_stats, shop_mode);
            if (activation_control_type == TableType.Phone || activation_control_type == TableType.Actors
                || activation_control_type == TableType.Doompedia)
            {
                player.last_selected_inventory_menu = (int)activation_control_type;
            }

            if (commands.Count == 0)
            {
                if (!transitioning)
                    Sound.play_buzzer();
                return;
            }
            //select the window that has been clicked by the user
            origin_window = inventory_windows.FirstOrDefault(x => x.selected);
            if (origin_window == null)
                origin_window = item_grid_window;
            if (pop_options_window != null)
            {
                pop_options_window.dispose();
                pop_options_window = null;
            }
            pop_options_window = new Window_Command_InventoryOptions(player_index,
                                                                     viewport, false, selected_item,
                                                                     commands, command_valid);
            show_origin_popup_window(pop_options_window, on_option_ok, on_option_cancel, on_option_select_changed);
        }

        void show_origin_popup_window(Window_Command command_window, Action command_ok, Action command_cancel, Action command_select)
        {
            // When the first entry is disabled, the cursor starts on the second one.
            if (!command_window.current_item_enabled)
            {
                command_window.index = 1;
            }
            command_window.set_handler(":ok", command_ok);
            command_window.set_handler(":cancel", command_cancel);
            command_window.set_handler(":selection", command_select);
            command_window.show();
            // Every inventory window is deactivated so input goes only to the popup until it is
            // dismissed.
            foreach (var inventory_window in inventory_windows)
            {
                inventory_window.active = false;
            }
            command_window.activate();
            // On the touch UI, a popup opened from a grid slot is centred on that slot in the
            // focused grid. Otherwise it is centred over the other window when that has focus,
            // else over the item grid, and then pulled back inside the screen.
            if (InputManager.touch_friendly_ui)
            {
                //place the command window next to the selected slot
                if ((other_window != null && other_window.selected) || item_grid_window.selected)
                {
                    if (other_window == null || item_grid_window.selected)
                        item_grid_window.center_at_index(command_window, slot_index);
                    else
                        other_window.center_at_index(command_window, slot_index);
                }
                else
                {
                    if (other_window != null && other_window.selected)
                        other_window.center(command_window);
                    else
                        item_grid_window.center(command_window);
                }
            }
            else
            {
                if (other_window != null && other_window.selected)
                    other_window.center(command_window);
                else
                    item_grid_window.center(command_window);
            }
            command_window.fix_position_if_outside();
            origin_window.show_popups(command_window);
            // Called once on opening so the hint already matches the initially highlighted option.
            command_select();
        }
        /// <summary>
        /// Shows the hotkey hint for the highlighted option when it is valid, and otherwise the
        /// error hint, using the reason from command_valid_error.
        /// </summary>
        void on_option_select_changed()
        {
            int index = pop_options_window.index;
            var option = pop_options_window.options_list.ElementAt(index);
            var valid_error = command_valid_error(option.Key);
            if (valid_error == Inventory_Error.None)
            {
                show_hotkey_suggestion(option.Key, int.MaxValue);
            }
            else
            {
                show_error_suggestion(option.Key, valid_error);
            }
        }

        /// <summary>
        /// Maps Throw, UseItem and Equip to OnBoat when player.vehicle is set, and every other case
        /// to None.
        /// </summary>
        Inventory_Error find_error_type(Inventory_Command command)
        {
            switch (command)
            {
                case Throw:
                case UseItem:
                case Equip:
                    if (player.vehicle != null)
                        return Inventory_Error.OnBoat;
                    break;
            }
            return Inventory_Error.None;
        }
        /// <summary>
        /// A null popup or options list throws. Favorite remembers the popup index in
        /// index_from_fav, and Favorite and OrderParty leave the popup open. Any other option
        /// returns early without running when origin_window is null. Otherwise it stores the index
        /// as the player's last option, dismisses and disposes the popup and reactivates the
        /// inventory windows, all before option_selected runs, so the option handler sees
        /// pop_options_window as null.
        /// </summary>
        void on_option_ok()
        {
            if (pop_options_window == null)
            {
                throw new NullReferenceException($"pop_options_window");
            }
            int index = pop_options_window.index;
            if (pop_options_window.options_list == null)
            {
                throw new NullReferenceException($"pop_options_window.options_list");
            }

            var option = pop_options_window.options_list.ElementAt(index);
            if (option.Key == Favorite)
                index_from_fav = pop_options_window.index;
            switch (option.Key)
            {
                case Favorite:
                case OrderParty: //don't dismiss popups as this behaviour is managed by the option itself
                    break;
                default:
                    if (origin_window == null)
                        return;
                    player.last_selected_option = pop_options_window.index;
                    origin_window.dismiss_popups_rpg(pop_options_window);
                    pop_options_window.dispose();
                    pop_options_window = null;
                    //reactivate all inventories
                    foreach (var inventory_window in inventory_windows)
                    {
                        if (inventory_window == null)
                            continue;
                        inventory_window.active = true;
                    }
                    break;
            }
            option_selected(option.Key);
            play_ok();
        }
        /// <summary>
        /// Runs the shared cancel first, which also disposes the options popup through
        /// cancel_operation, then closes the split, actor-choice and use-item popups that are open.
        /// When the last menu was Doompedia, the phone menu is reopened with the player's last
        /// option index.
        /// </summary>
        void on_option_cancel()
        {
            on_generic_origin_popup_cancel();
            if (pop_options_window != null)
            {
                MyDebug.WriteLine("window option closed");
                pop_options_window.deactivate();
                pop_options_window.hide();
                pop_options_window.dispose();
                pop_options_window = null;
            }
            if (pop_split_window != null)
            {
                pop_split_window.deactivate();
                pop_split_window.hide();
                pop_split_window.dispose();
                pop_split_window = null;
            }

            // close the actors window
            if (pop_actors_window != null)
            {
                pop_actors_window.deactivate();
                pop_actors_window.hide();
                pop_actors_window.dispose();
                pop_actors_window = null;
            }
            // close the Use item pop up
            if (pop_useitem_help_window != null)
            {
                pop_useitem_help_window.deactivate();
                pop_useitem_help_window.dispose();
                pop_useitem_help_window = null;
            }
            if (player.last_selected_inventory_menu == (int)TableType.Doompedia)
            {
                player.last_selected_inventory_menu = (int)TableType.NoType;
                setup_window_options(player.actor, 1, TableType.Phone);
                if (pop_options_window != null)
                {
                    pop_options_window.index = player.last_selected_option;
                }
            }
        }

        /// <summary>
        /// Dismisses every popup of the origin window, reactivates all inventory windows and
        /// removes the hint. It then clears origin_window before cancel_operation, so that call's
        /// origin dismissal is skipped, and plays the cancel sound.
        /// </summary>
        void on_generic_origin_popup_cancel()
        {
            origin_window?.dismiss_popups_rpg();
            foreach (Window_InventoryGrid_Base inventory_window in inventory_windows)
            {
                if (inventory_window != null) 
                    inventory_window.active = true;
            }

            dispose_hint_sprite();

            origin_window = null;
            cancel_operation();
            play_cancel();
        }
        /// <summary>
        /// Each direction handler first repairs a null focused control, then moves the cursor of
        /// the first focused or popup-focused inventory window, passing false as its second
        /// argument. The base menu handling runs only when none has focus.
        /// </summary>
        protected override void down_pressed(bool wrap)
        {
            fix_null_selected_control();
            foreach (var inventory_window in inventory_windows)
            {
                if (inventory_window.selected || inventory_window.popup_selected)
                {
                    inventory_window.cursor_down(wrap, false);
                    return;
                }
            }
            base.down_pressed(wrap);
        }
        protected override void up_pressed(bool wrap)
        {
            fix_null_selected_control();
            foreach (var inventory_window in inventory_windows)
            {
                if (inventory_window.selected || inventory_window.popup_selected)
                {
                    inventory_window.cursor_up(wrap, false);
                    return;
                }
            }
            base.up_pressed(wrap);
        }
        protected override void right_pressed(bool wrap)
        {
            fix_null_selected_control();
            foreach (var inventory_window in inventory_windows)
            {
                if (inventory_window.selected || inventory_window.popup_selected)
                {
                    inventory_window.cursor_right(wrap, false);
                    return;
                }
            }
            base.right_pressed(wrap);
        }
    }
}
