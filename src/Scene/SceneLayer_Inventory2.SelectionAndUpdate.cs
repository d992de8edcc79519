/*
 * Handles teardown, hover, selection and per-frame update for one player's inventory layer. Hover
 * and select methods set the current actor, bag, slot or stat. They push the chosen item to the
 * grid, preview, stats and detail windows, then call update_operation so an active Inspect or Move
 * operation reacts to the new focus. update runs each frame: it stops early while transitioning or
 * while a blocking message window owns the player, and closes or cancels when the pause menu is
 * requested. Otherwise it advances messages, sprites and input. terminate_part2 to terminate_part4
 * dispose owned sprites and windows and restore the map's survival, clock and quickslot UI.
 */
using System;
using System.Runtime;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Sprites;
using PELRILOR.SpriteSet;
using PELRILOR.Windows;
using PELRILOR.Drawing;

namespace PELRILOR.Scene
{
	public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase
	{
		#region termination

		/// <summary>
		/// Disposes the price, move and chest hint sprites and nulls each field, so later null
		/// checks in update and begin_close skip them. The move sprite's tone and opacity are reset
		/// before it is disposed.
		/// </summary>
		void terminate_part2()
		{
			if (sprite_price_item != null) { sprite_price_item.dispose(); sprite_price_item = null; }
			if (move_sprite != null) { move_sprite.tone = new Tone(0f, 0f, 0f, 0f); move_sprite.opacity = 255; move_sprite.dispose(); move_sprite = null; }
			if (hint_sprite_shift_chest_left != null) { hint_sprite_shift_chest_left.dispose(); hint_sprite_shift_chest_left = null; }
			if (hint_sprite_shift_chest_right != null) { hint_sprite_shift_chest_right.dispose(); hint_sprite_shift_chest_right = null; }
			if (hint_sprite_show_chest != null) { hint_sprite_show_chest.dispose(); hint_sprite_show_chest = null; }

			// A missing key is only logged, so teardown continues. The entry is removed only while
			// it still points to this instance, so another inventory layer registered later for
			// the same player keeps its entry.
			if (!player_to_open_scene_inventory.ContainsKey(player_index)) { MyDebug.LogMessage("Unexpected behaviour: player_to_open_scene_inventory does not contain player_index:" + player_index); }
			else if (player_to_open_scene_inventory[player_index] == this) { player_to_open_scene_inventory.Remove(player_index); }

			// The actor character is released together with its sprite, and animation_initialized
			// is reset as in terminate_actor_sprite.
			if (actor_sprite != null)
			{
				actor_sprite.dispose();
				actor_sprite = null;
				actor_character?.dispose();
				actor_character = null;
				animation_initialized = false;
			}
			if (effect_sprites != null)
			{
				// A null entry throws rather than being skipped, which stops the rest of this
				// method.
				foreach (Sprite sprite in effect_sprites)
				{
					if (sprite == null) { throw new NullReferenceException("sprite in effect_sprites"); }
					sprite.dispose();
				}
				effect_sprites.Clear();
			}

			if (description_window_right != null) { description_window_right.dispose(); description_window_right = null; }
			if (window_confronto_1 != null) { window_confronto_1.dispose(); window_confronto_1 = null; }
			if (window_confronto_2 != null) { window_confronto_2.dispose(); window_confronto_2 = null; }
		}

		/// <summary>
		/// Restarts water balloons for each actor recorded in actor_equip_changed; each tuple holds
		/// the actor index and whether balloons are refreshed. The list is cleared afterwards, so a
		/// second call does nothing. Flying item sprites are disposed here without running their
		/// destination_reached callbacks, unlike terminate_running_iconanimation.
		/// </summary>
		void terminate_part3()
		{
			foreach (Tuple<int, bool> t in actor_equip_changed)
			{
				// This check depends only on player_index, so it admits either every tuple or
				// none.
				if (player_index < GameLogic.players.Length)
				{
					Game_BattleCharacter c = GameLogic.actors[t.Item1].character;
					bool refresh_waterballoons = t.Item2;
					if (c == null) { throw new NullReferenceException("character is null"); }
					c.start_water_balloons(refresh_waterballoons);
				}
			}
			actor_equip_changed.Clear();

			if (hint_sprite != null) { hint_sprite.dispose(); }
			hint_sprite = null;

			if (sprite_move_to_destination.Count > 0)
			{
				// ToArray iterates over a snapshot; the list itself is cleared in one step
				// afterwards.
				foreach (Sprite_to_destination_coords sprite in sprite_move_to_destination.ToArray())
				{
					if (sprite.sprite_item.bitmap == null) { throw new NullReferenceException("sprite.sprite_item.bitmap in sprite_move_to_destination"); }
					sprite.sprite_item.bitmap.clear();
					sprite.sprite_item.dispose();
				}
				sprite_move_to_destination.Clear();
			}
		}

		/// <summary>
		/// Sets the party's survival_states_dirty again if update_sprites consumed it while the
		/// layer was open, so the change is not lost. Disposes floating battle messages, then
		/// restores this player's survival GUI on the map: it is made visible and refreshed with a
		/// null actor, and hidden again while the player is in building mode.
		/// </summary>
		void terminate_part4()
		{
			if (survival_state_changed) { party.survival_states_dirty = true; }

			foreach (Game_BattleMessage gm in gpMessages) { gm.dispose(); }
			gpMessages.Clear();

			if (GameLogic.IsSurvivalMode && scene_map != null)
			{
				if (scene_map.survival_spritesets == null) { throw new NullReferenceException("scene_map.survival_spritesets"); }
				Spriteset_SurvivalGUI spriteset = scene_map.survival_spritesets[player_index];
				spriteset.visible = true;
				spriteset.refresh_actor_states(null);
				if (GameLogic.temp.building_mode[player_index])
				{
					spriteset.hide();
				}
			}

			if (actor_detailed_window != null)
			{
				actor_detailed_window.dispose();
				actor_detailed_window = null;
			}
			if (fav_window != null) { fav_window.dispose(); fav_window = null; }

			showing_detailed_stats = false;
			// With scene_map null, refresh_actor_states returns early from now on.
			scene_map = null;
		}

		#endregion
		#region hover

		/// <summary>
		/// Shows the hovered actor's name in the item grid header and clears the item selection and
		/// description. The detailed window is set up from the actor field, not from hovered_actor.
		/// </summary>
		void hover_actor(int actor_index)
		{
			Game_Actor hovered_actor = GameLogic.actors[actor_index];
			if (item_grid_window.description_label != null)
			{
				item_grid_window.set_description("");
			}
			item_grid_window.selected_item = null;
			item_grid_window.name_label.text = hovered_actor.name;
			if (actor_detailed_window != null)
			{
				actor_detailed_window.setup_for_actor(actor);
			}
			update_operation();
		}

		/// <summary>
		/// With no next scene, the layer is closing to the map. It restores map UI that was hidden
		/// while it was open: clock interaction in singleplayer, the party state toggle in survival
		/// mode, the clock, the quickslot window and the survival spriteset position. In every case
		/// its own price and hint sprites are hidden and the quest window is closed before the base
		/// close runs.
		/// </summary>
		public override void begin_close(bool KeepUIHidden = false, SceneLayer_Base next_scene = null)
		{
			if (next_scene == null)
			{
				closing_to_map = true;

				if (singleplayer)
				{
					scene_map.clock_spriteset.interaction_enabled = true;
				}
				if (GameLogic.IsSurvivalMode)
				{
					scene_map.toggle_party_states_for_player(player_index, false, false);
				}

				if (scene_map.clock_spriteset.Hidden) { scene_map.clock_spriteset.show(); }
				if (scene_map.quickslot_windows[player_index].Hidden)
				{
					// Quickslots stay hidden only when touch-friendly UI is on and start_building
					// is set for this player.
					if (!InputManager.touch_friendly_ui || !GameLogic.temp.start_building[player_index])
					{
						scene_map.quickslot_windows[player_index].show();
					}
				}
				scene_map.repos_survival_spritesets(player_index, true);
			}

			if (sprite_price_item != null)
			{
				sprite_price_item.visible = false;
			}
			if (hint_sprite_shift_chest_left != null) { hint_sprite_shift_chest_left.visible = false;  }
			if (hint_sprite_shift_chest_right != null) { hint_sprite_shift_chest_right.visible = false;  }
			if (hint_sprite_show_chest != null) { hint_sprite_show_chest.visible = false;  }
			if (small_quest_window != null) { small_quest_window.close();  }

			// Running the pending destination callbacks first lets in-flight item moves finish
			// before the layer closes.
			terminate_running_iconanimation();
			base.begin_close(KeepUIHidden, next_scene);
		}

		/// <summary>
		/// Maps stat_index 0 to 3 to param ids 13 to 16 and command terms 82 to 85. For example,
		/// stat_index 2 gives selected_stat 15 and the label from command term 84. An index outside
		/// 0 to 3 throws from the array lookup.
		/// </summary>
		void hover_char(int stat_index)
		{
			int[] param_ids = { 13, 14, 15, 16 };
			string stat_name = DataBase.system.terms.@params[param_ids[stat_index]].name.key;
			Term term = DataBase.system.terms.commands[82 + stat_index];
			item_grid_window.selected_item = null;
			item_grid_window.name_label.text = term.name;
			if (item_grid_window.description_label != null)
			{
				item_grid_window.set_description("");
			}
			selected_stat = new int[] { 13, 14, 15, 16 }[stat_index];
			if (actor_detailed_window != null)
			{
				actor_detailed_window.setup_for_actor(actor);
			}
			update_operation();
		}

		/// <summary>
		/// In classic mode the classic index table drives both the label and selected_stat. A
		/// classic index of 6 takes its label from param term 23, while selected_stat stays 6.
		/// Outside classic mode both come from stat_indices.
		/// </summary>
		void hover_stat(int stat_index, bool detailed)
		{
			Term term = DataBase.system.terms.@params[actor_stats_window.stat_indices[stat_index]];
			if (GameLogic.IsClassicMode)
			{
				int idx = actor_stats_window.stat_indices_classic_mode[stat_index];
				if (idx == 6) { term = DataBase.system.terms.@params[23]; }
				else { term = DataBase.system.terms.@params[actor_stats_window.stat_indices_classic_mode[stat_index]]; }
			}
			item_grid_window.selected_item = null;
			item_grid_window.name_label.text = term.name;
			if (item_grid_window.description_label != null)
			{
				item_grid_window.set_description("");
			}
			if (GameLogic.IsClassicMode) { selected_stat = actor_stats_window.stat_indices_classic_mode[stat_index]; }
			else { selected_stat = actor_stats_window.stat_indices[stat_index]; }
			if (actor_detailed_window != null)
			{
				actor_detailed_window.setup_for_actor(actor);
			}
			update_operation();
		}

		#endregion
		#region selection

		/// <summary>
		/// Returns early for actors outside the battle party. For a party member, running icon
		/// animations are finished first, even when that actor is already current. On a real
		/// change, equipment and slot selection are cleared and every grid and panel is pointed at
		/// the new actor.
		/// </summary>
		void select_actor(int actor_id)
		{
			if (!party.battle_actors.Contains(actor_id)) { return; }

			terminate_running_iconanimation();

			Game_Actor last_actor = actor;
			if (actor_id < 0 || actor_id > GameLogic.actors._data.Count) { throw new Exception("actor_id was " + actor_id); }
			actor = GameLogic.actors[actor_id];
			if (actor == last_actor) { return; }
			// The detailed stats panel is refreshed only while it is shown.
			if (showing_detailed_stats) { actor_detailed_window.setup_for_actor(actor); }

			equipment_index = -1;
			slot_index = -1;
			inventory = actor.inventory;

			actor_change_window.actor_id = actor_id;
			actor_preview_window.actor_id = actor_id;
			actor_stats_window.actor_id = actor_id;
			equip_grid_window.actor_id = actor_id;
			item_grid_window.actor_id = actor_id;
			bag_grid_window.actor_id = actor_id;
			if (other_window != null) { other_window.actor_id = actor_id; }

			// If the actor has no bag at the current index, the loop walks down to the nearest
			// lower non-null bag. For example, bag_index 2 with bags b0, b1, null selects bag 1.
			if (inventory.bags[bag_index] == null)
			{
				int ix = bag_index;
				for (; inventory.bags[ix] == null; ix--) ;
				select_bag(ix);
			}

			refresh_actor_states();

			update_operation();
		}

		/// <summary>
		/// Completes every in-flight item sprite at once: its destination_reached callback runs so
		/// the move it stands for finishes, then its bitmap is cleared and the sprite disposed.
		/// When the sprite targets another player's inventory layer that has already terminated,
		/// the callback is dropped instead of run.
		/// </summary>
		void terminate_running_iconanimation()
		{
			if (sprite_move_to_destination.Count > 0)
			{
				foreach (Sprite_to_destination_coords sprite in sprite_move_to_destination.ToArray())
				{
					if (sprite.otherplayer_sceneinventory != null && sprite.otherplayer_sceneinventory.is_terminated) { sprite.destination_reached = null; }
					if (sprite.destination_reached != null) { sprite.destination_reached(); }
					sprite.sprite_item.bitmap.clear();
					sprite.sprite_item.dispose();
				}
				sprite_move_to_destination.Clear();
			}
		}

		/// <summary>
		/// Selects an equipment slot and clears the inventory slot. ElementAtOrDefault yields null
		/// for an index past the equips list, so a missing slot selects no item.
		/// </summary>
		void select_equipment(int ix)
		{
			equipment_index = ix;
			slot_index = -1;
			selected_item = actor.equips.ElementAtOrDefault(ix);
			item_grid_window.selected_item = selected_item;

			if (actor_detailed_window != null) { actor_detailed_window.setup_for_actor(actor, selected_item); }
			actor_preview_window.selected_item = selected_item;
			actor_stats_window.selected_item = selected_item;

			update_operation();
		}

		/// <summary>
		/// Selects slot ix of the current bag and clears the equipment index before sharing the
		/// item with the dependent windows.
		/// </summary>
		void select_item(int ix)
		{
			equipment_index = -1;
			slot_index = ix;
			selected_item = inventory.item_at_slot(bag_index, ix);
			if (ix == -1) { throw new Exception("Select Item -- slot index == -1; selected item = " + selected_item.@object.name); }
			propagate_item_selection();
			update_operation();
		}

		/// <summary>
		/// Pushes selected_item to the grid, detail, preview and stats windows. select_chest_item
		/// sets the same windows inline but leaves the detail window out.
		/// </summary>
		void propagate_item_selection()
		{
			item_grid_window.selected_item = selected_item;
			if (actor_detailed_window != null) { actor_detailed_window.setup_for_actor(actor, selected_item); }
			actor_preview_window.selected_item = selected_item;
			actor_stats_window.selected_item = selected_item;
		}

		/// <summary>
		/// Does anything only while an operation is active; operation_data[0] holds its
		/// Inventory_Command. For Inspect, the previously focused window is deselected when focus
		/// has moved. The first comparison panel is refreshed with the selection, or with nothing
		/// for the bag grid's phone placeholder. The second panel is retargeted when focus is on
		/// the actor preview or stats window, and is otherwise dropped. Move hands off to
		/// move_update.
		/// </summary>
		void update_operation()
		{
			if (operation_data != null)
			{
				if (Inventory_Command.Inspect == (Inventory_Command)operation_data[0])
				{
					Window_DB_Base current_selected_control = Control.selected_control(player_index)?.window;
					if (last_control != null && current_selected_control != last_control.window && last_control.window != null)
					{
						last_control.window.selected = false;
					}

					if (window_confronto_1 != null && window_confronto_1.visible)
					{
						if (selected_item == Window_Inventory2_BagGrid.phone_item) { window_confronto_1.set_reference_item(null, null); }
						else { window_confronto_1.set_reference_item(null, selected_item); }
					}

					if (window_confronto_2 != null && window_confronto_2.visible)
					{
						if (current_selected_control is Window_Inventory2_ActorPreview || current_selected_control is Window_Inventory2_ActorStats)
						{
							select_tag_for_window_actor_stats();
						}
						else
						{
							// Dropping the second comparison panel shows the grids again and
							// reactivates every inventory grid so they take input.
							item_grid_window.show();
							bag_grid_window.show();
							window_confronto_2.dispose(); window_confronto_2 = null;
							foreach (Window_InventoryGrid_Base iw in inventory_windows) { iw.active = true; }
						}
					}
				}
				else if (Inventory_Command.Move == (Inventory_Command)operation_data[0])
				{
					move_update();
				}
			}
		}

		/// <summary>
		/// Slots 20 and above are ignored. Items come from bag 0 of other_inventory, and the
		/// detailed window is not updated here.
		/// </summary>
		void select_chest_item(int ix)
		{
			if (ix >= 20) { return; }
			equipment_index = -1;
			slot_index = ix;
			if (other_inventory == null) { throw new NullReferenceException("other_inventory is null player index " + player_index); }
			selected_item = other_inventory.item_at_slot(0, ix);
			if (ix == -1) { throw new Exception("select_chest_item -- slot index == -1; selected item = " + selected_item.@object.name); }

			item_grid_window.selected_item = selected_item;
			if (item_grid_window == null) { throw new NullReferenceException("item grid window is null, player index " + player_index); }
			actor_preview_window.selected_item = selected_item;
			if (actor_preview_window == null) { throw new NullReferenceException("actor_preview_window is null player index " + player_index); }
			actor_stats_window.selected_item = selected_item;
			if (actor_stats_window == null) { throw new NullReferenceException("actor_stats_window is null player index " + player_index); }

			update_operation();
		}

		/// <summary>
		/// Switches to new_bag_index only when the actor has capacity there. Otherwise bag_index
		/// stays, and only the selected item below is updated.
		/// </summary>
		void select_bag(int new_bag_index)
		{
			bool actor_has_bag_files = actor.inventory.bag_capacity(new_bag_index) > 0;

			bool bag_changed = bag_index != new_bag_index;
			if (actor_has_bag_files)
			{
				bag_index = new_bag_index;
				item_grid_window.bag_index = new_bag_index;

				// On a real change, flying item sprites are completed as in
				// terminate_running_iconanimation. The item grid or bag grid selection is kept in
				// step depending on which has focus, and the item grid is told of a major change.
				if (bag_changed)
				{
					if (sprite_move_to_destination.Count > 0)
					{
						foreach (Sprite_to_destination_coords sprite in sprite_move_to_destination.ToArray())
						{
							if (sprite.otherplayer_sceneinventory != null && sprite.otherplayer_sceneinventory.is_terminated) { sprite.destination_reached = null; }
							if (sprite.destination_reached != null) { sprite.destination_reached(); }
							sprite.sprite_item.bitmap.clear();
							sprite.sprite_item.dispose();
						}
						sprite_move_to_destination.Clear();
					}
					if (item_grid_window.selected)
					{
						item_grid_window.fix_selection();
						bag_grid_window.bag_index = new_bag_index;
					}
					else if (bag_grid_window.selected)
					{
						// select moves the bag grid cursor; when the cursor already sits on this
						// bag, only its bag_index is synced.
						if (bag_grid_window.selected_index != new_bag_index) { bag_grid_window.select(new_bag_index); }
						else { bag_grid_window.bag_index = new_bag_index; }
					}
					else
					{
						bag_grid_window.select(new_bag_index);
					}
					item_grid_window.on_major_change();
				}
				else
				{
					bag_grid_window.bag_index = new_bag_index;
				}
			}

			// While the bag grid has focus, the selected item is the bag itself, or the phone
			// placeholder at index 3.
			if (bag_grid_window.selected)
			{
				if (new_bag_index == 3) { selected_item = Window_Inventory2_BagGrid.phone_item; }
				else { selected_item = actor?.inventory.bags.ElementAtOrDefault(new_bag_index); }
			}
			item_grid_window.selected_item = selected_item;

			update_operation();
		}

		/// <summary>
		/// Activates and focuses the item grid for this player before selecting the slot, so the
		/// selection lands in the focused window.
		/// </summary>
		void select_slot(int slot_index)
		{
			item_grid_window.activate(true);
			WindowManager.Select(player_index, item_grid_window);
			item_grid_window.select_slot(slot_index);
		}

		/// <summary>
		/// Same as select_slot but for other_window, which must exist here.
		/// </summary>
		void select_chest_slot(int slot_index)
		{
			other_window.activate(true);
			WindowManager.Select(player_index, other_window);
			other_window.select_slot(slot_index);
		}

		#endregion
		#region update

		/// <summary>
		/// Updates every inventory grid, then each optional window that exists; the favorites
		/// window is also skipped once disposed.
		/// </summary>
		internal override void update_all_windows()
		{
			for (int i = 0; i < inventory_windows.Count; i++)
			{
				inventory_windows[i].update();
			}
			if (window_confronto_1 != null) { window_confronto_1.update(); }
			if (window_confronto_2 != null) { window_confronto_2.update(); }
			if (description_window_right != null) { description_window_right.update(); }
			if (actor_detailed_window != null) { actor_detailed_window.update(); }
			if (fav_window != null && !fav_window.disposed) { fav_window.update(); }
			if (orderparty_window != null) { orderparty_window.update(); }
			if (resign_window != null) { resign_window.update(); }
		}

		/// <summary>
		/// Acts only while no options popup is open and either the first comparison panel or the
		/// detailed window has focus. Then it makes sure description_window_right exists, creating
		/// it over the item grid's area down to the bag grid's bottom, one z level above the item
		/// grid. The window is left hidden, with this layer's viewport.
		/// </summary>
		void Description_window_selected_changed(object sender, EventArgs e)
		{
			if (pop_options_window != null) { return; }
			if ((window_confronto_1 != null && window_confronto_1.selected) || (actor_detailed_window != null && actor_detailed_window.selected))
			{
				if (description_window_right == null || !description_window_right.visible)
				{
					if (description_window_right == null)
					{
						description_window_right = new Window_Craft_Description(player_index, true, item_grid_window.x, item_grid_window.y, item_grid_window.width, bag_grid_window.bottom - item_grid_window.y,
							GameLogic.map.interpreters[player_index].event_id, Control_ItemDescription_Panel.Usage.Inventory, on_detailed_control_clicked, on_detailed_control_selected);
						description_window_right.z = item_grid_window.z + 1;
					}
					description_window_right.viewport = viewport;
					description_window_right.hide();
				}
			}
		}

		internal override void update()
		{
			// Stats are refreshed when the battle status was flagged for this player.
			if (actor_stats_window.visible && GameLogic.temp.battlestatus_needs_refresh[player_index]) { actor_stats_window.refresh_data(); }
			base.update();
			// In singleplayer the map clock is updated and new recipes are shown after saving the
			// slot selection. While a blocking window owns the player, sprites keep animating, and
			// an outside click cancels a message that has choices and a nonzero cancel type. In
			// multiplayer a blocking window halts the frame.
			if (GameLogic.players.Length == 1)
			{
				scene_map.clock_spriteset.update();

				if (transitioning) { return; }
				if (GameLogic.temp.recipe_aquired.Count > 0) { save_selected_slot(); scene_map.set_new_recipe_to_visualize(true); }
				if (Game_Temp.player_blocking_windows[player_index] != null)
				{
					update_sprites();
					if (!player_blocked_by_window) { player_blocked_by_window = true; }
					if (InputManager.clicked_outside_window)
					{
						InputManager.clicked_outside_window = false;
						if (GameLogic.messages[player_index] is Game_Message gm && Game_Temp.player_blocking_windows[player_index] is Window_Message wm && gm.choices.Count > 0 && gm.choice_cancel_type != 0) { wm.process_cancel_from_scene(); }
					}
					return;
				}
			}
			else
			{
				if (transitioning) { return; }
				if (Game_Temp.player_blocking_windows[player_index] != null)
				{
					if (!player_blocked_by_window) { player_blocked_by_window = true; }
					return;
				}
			}
			// A pause menu request cancels the running operation; only when none is running does
			// it close the layer.
			if (player.menu_calling == MenuType.PauseMenu)
			{
				if (operation_data == null) { begin_close(false); return; }
				cancel_operation();
				return;
			}
			// player_blocked_by_window records that a blocking window was open on an earlier
			// frame, so on_messagemanager_cancel runs once on the first free frame.
			if (player_blocked_by_window) { player_blocked_by_window = false; on_messagemanager_cancel(); }

			if (shop_mode) { update_shop_mode(); }

			update_battler_effect_messages();
			update_sprites();

			// START or an outside click cancels an open message window; once it reports closed,
			// on_messagemanager_cancel restores the layer. Grid input runs only when no blocking
			// window is open.
			if (Game_Temp.player_blocking_windows[player_index] != null && Game_Temp.player_blocking_windows[player_index].is_open)
			{
				if (InputManager.trigger(player_index, Command.START, true) || InputManager.clicked_outside_window)
				{
					InputManager.clicked_outside_window = false;
					(Game_Temp.player_blocking_windows[player_index] as Window_Message)?.process_cancel_from_scene();
				}
				else
				{
					if (Game_Temp.player_blocking_windows[player_index].is_close)
					{
						on_messagemanager_cancel();
					}
				}
			}
			else
			{
				update_input();
			}

			// Free particles are advanced here only in singleplayer on the map scene.
			if (!multiplayer && SceneManager.is_map)
			{
				Sprite_ParticleGenerator.UpdateFreeParticles();
			}
		}

		#region update

		/// <summary>
		/// Checks the other window, the item grid and the equip grid in that order, and repositions
		/// the price sprite for the first one with focus. That happens only when its selected index
		/// or the focused grid changed since the last frame. The player's own grids are skipped
		/// when the other inventory is take-only.
		/// </summary>
		void update_shop_mode()
		{
			if (other_window != null && other_window.selected)
			{
				if (other_window.selected_index != last_selected_item_index_for_price || grid_selected != other_window)
				{
					last_selected_item_index_for_price = other_window.selected_index;
					positionate_sprite_price_item(other_window);
				}
				grid_selected = other_window;
				return;
			}

			if (item_grid_window.selected && !other_inv_is_take_only)
			{
				if (item_grid_window.selected_index != last_selected_item_index_for_price || grid_selected != item_grid_window)
				{
					last_selected_item_index_for_price = item_grid_window.selected_index;
					positionate_sprite_price_item(item_grid_window);
				}
				grid_selected = item_grid_window;
				return;
			}

			if (equip_grid_window.selected && !other_inv_is_take_only)
			{
				if (equip_grid_window.selected_index != last_selected_item_index_for_price || grid_selected != equip_grid_window)
				{
					last_selected_item_index_for_price = equip_grid_window.selected_index;
					positionate_sprite_price_item(equip_grid_window);
				}
				grid_selected = equip_grid_window;
				return;
			}

			// With no grid focused and no shop popup, the price sprite hides and the index resets
			// to -1, so the next focus always repositions it.
			if (pop_shop_window == null && sprite_price_item.visible)
			{
				sprite_price_item.visible = false;
				last_selected_item_index_for_price = -1;
			}
		}

		/// <summary>
		/// Keeps the hint fully shown while hint_timer counts down, then fades it one opacity step
		/// per frame and disposes it at 2 or below. Starting from 255, the fade lasts 253 frames.
		/// </summary>
		protected override void update_hint_sprite()
		{
			if (hint_sprite == null) { return; }

			if (hint_timer > 0)
			{
				hint_timer--;
				return;
			}
			hint_sprite.opacity -= 1;
			if (hint_sprite.opacity <= 2)
			{
				dispose_hint_sprite();
			}
		}

		void update_sprites()
		{
			if (actor_sprite != null)
			{
				// The actor sprite is updated at zoom 1, then drawn at zoom 2.
				actor_sprite.zoom_x = actor_sprite.zoom_y = 1f;
				actor_sprite.update();
				actor_sprite.zoom_x = 2f;
				actor_sprite.zoom_y = 2f;
			}

			// Consumes the party's dirty flag and remembers it in survival_state_changed so
			// terminate_part4 can set it again on close.
			if (party.survival_states_dirty)
			{
				refresh_actor_states();
				survival_state_changed = true;
				party.survival_states_dirty = false;
			}

			// Once the preview animation has started and stopped playing, its temporary sprite is
			// torn down.
			if (actor_sprite != null && !actor_sprite.animation && animation_initialized)
			{
				terminate_actor_sprite();
			}

			if (sprite_move_to_destination.Count != 0) { update_moving_sprites(); }

			// Chest hints appear only when button hints are shown and more than one additional
			// event exists. The show-chest hint is visible while SHIFT is not held, and the left
			// and right hints replace it while SHIFT is held. Each hint sprite is built once, on
			// demand; after that only its visibility changes.
			if (InputManager.should_show_button_hints(player_index))
			{
				if (additional_events != null && additional_events.Length > 1)
				{
					// shift chest hint
					if (hint_sprite == null && (hint_sprite_show_chest == null || !hint_sprite_show_chest.visible))
					{
						if (hint_sprite_show_chest == null)
						{
							String shift_text = GameTextHelper.convert_hotkey(player_index, Command.SHIFT);
							String text = shift_text ?? "";
							// The hint width is the measured text width, capped at the other
							// window's width.
							int width = Math.Min(other_window.measure_text_ex(other_window.convert_escape_characters(text)).max_x, other_window.width);
							hint_sprite_show_chest = create_hint_sprite(text, other_window, width, false, other_window.x + other_window.width, 48);
							AdvancedBitmap adv = (AdvancedBitmap)hint_sprite_show_chest.bitmap;
							adv.clear();
							adv.draw_text_ex(0, 0, shift_text ?? "", adv.width, adv.height / 2);
							adv.draw_text_ex(0, 24, "\\I[980]", adv.width, adv.height / 2);
							hint_sprite_show_chest.x = other_window.x;
							hint_sprite_show_chest.y = other_window.y - 48;
						}
					}
					if (hint_sprite_show_chest != null) { hint_sprite_show_chest.visible = !InputManager.press(player_index, Command.SHIFT) && additional_events.Length > 1; }

					// shift : left right taskbar hint
					if (hint_sprite == null && (hint_sprite_shift_chest_left == null || !hint_sprite_shift_chest_left.visible))
					{
						if (hint_sprite_shift_chest_left == null)
						{
							String shift_text = GameTextHelper.convert_hotkey(player_index, Command.L);
							hint_sprite_shift_chest_left = create_hint_sprite("", other_window, 40, false, other_window.x + other_window.width, 24);
							AdvancedBitmap adv = (AdvancedBitmap)hint_sprite_shift_chest_left.bitmap;
							adv.clear();
							adv.draw_text_ex(0, 0, "\\I[" + DataBase.system.terms.commands[230].icon_index + "]", adv.width / 2, adv.height);
							adv.draw_text_ex(16, 0, shift_text ?? "", adv.width / 2, adv.height);
							hint_sprite_shift_chest_left.x = other_window.x;
							hint_sprite_shift_chest_left.y = other_window.y - 48;
						}
						if (hint_sprite_shift_chest_right == null)
						{
							String shift_text = GameTextHelper.convert_hotkey(player_index, Command.R);
							hint_sprite_shift_chest_right = create_hint_sprite("", other_window, 40, false, other_window.x + other_window.width, 24);
							AdvancedBitmap adv = (AdvancedBitmap)hint_sprite_shift_chest_right.bitmap;
							adv.clear();
							adv.draw_text_ex(0, 0, shift_text ?? "", adv.width / 2, adv.height);
							adv.draw_text_ex(16, 0, "\\I[" + DataBase.system.terms.commands[231].icon_index + "]", adv.width / 2, adv.height);
							hint_sprite_shift_chest_right.x = other_window.right - hint_sprite_shift_chest_right.width;
							hint_sprite_shift_chest_right.y = other_window.y - 48;
						}
					}
					// The right hint follows the left hint's check, since both are created in the
					// same block above.
					if (hint_sprite_shift_chest_left != null) { hint_sprite_shift_chest_left.visible = hint_sprite_shift_chest_right.visible = InputManager.press(player_index, Command.SHIFT) && additional_events.Length > 1; }
				}
			}

			// Effect sprites are kept only while the last focused control belongs to
			// description_window_right; any other focus disposes them.
			if (effect_sprites != null)
			{
				if (last_control == null || last_control.window != description_window_right)
				{
					foreach (Sprite sprite in effect_sprites)
					{
						sprite.dispose();
					}
					effect_sprites.Clear();
				}
			}
		}

		/// <summary>
		/// Runs only in survival mode. In singleplayer the survival GUI is refreshed in place, and
		/// with another inventory shown its suggested position is cleared. Otherwise the GUI is
		/// anchored at the actor change window, moved to the equip grid's right edge for even
		/// player indices.
		/// </summary>
		void refresh_actor_states()
		{
			if (!GameLogic.IsSurvivalMode) { return; }
			if (scene_map == null) { return; }
			Spriteset_SurvivalGUI spriteset_ss = scene_map.survival_spritesets[player_index];
			if (singleplayer) { spriteset_ss.refresh_actor_states(actor); return; }
			if (other_window != null)
			{
				spriteset_ss.set_suggested_pos(null);
				spriteset_ss.refresh_actor_states(actor);
				return;
			}

			Vector2 actor_states_pos = new Vector2(actor_change_window.x, actor_change_window.y);
			if (player_index % 2 == 0) { actor_states_pos.X = equip_grid_window.right; }
			// When either viewport is zoomed, the point goes through this layer's draw transform
			// and then the GUI viewport's inverse, so it lands at the same screen spot.
			if (viewport.zoom != 1.0f || spriteset_ss.viewport.zoom != 1.0f)
			{
				actor_states_pos = Vector2.Transform(actor_states_pos, viewport.draw_transform);
				actor_states_pos = Vector2.Transform(actor_states_pos, spriteset_ss.viewport.inverse_draw_transform);
			}
			spriteset_ss.set_suggested_pos(new int[] { (int)actor_states_pos.X, (int)actor_states_pos.Y });
			spriteset_ss.refresh_actor_states(actor);
		}

		/// <summary>
		/// Advances each message by one frame at 60 per second and removes dead ones in place;
		/// decrementing i after Remove keeps the next message from being skipped.
		/// </summary>
		void update_battler_effect_messages()
		{
			for (int i = 0; i < gpMessages.Count; i++)
			{
				Game_BattleMessage gm = gpMessages[i];
				gm.update(1f / 60f);
				if (!gm.isAlive)
				{
					gm.dispose();
					gpMessages.Remove(gm);
					i--;
				}
			}
		}

		/// <summary>
		/// Disposes the preview animation's sprite and character, then tells the preview window the
		/// wait has ended. When an actors popup is open, it gets the same notice instead of the
		/// preview being redrawn.
		/// </summary>
		void terminate_actor_sprite()
		{
			actor_sprite.dispose();
			actor_sprite = null;
			actor_character.dispose();
			actor_character = null;
			animation_initialized = false;

			actor_preview_window.end_wait_animation();
			if (pop_actors_window != null) { pop_actors_window.end_wait_animation(); }
			else { actor_preview_window.refresh_preview(); }
		}

		/// <summary>
		/// Returns the main scene rectangle, taken from the first popup present in a fixed order.
		/// Shop and split popups are extended down by 72 pixels with the hybrid virtual gamepad.
		/// With no popup, it spans the actor preview plus the item grid horizontally, and the
		/// equip, item and bag grids plus two spacings vertically.
		/// </summary>
		protected override Rectangle rectangle_scene
		{
			get
			{
				int padding = 0;
				if (InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid) { padding = 72; }
				if (crafting_categories_window != null) { return crafting_categories_window.rectangle; }
				if (fav_window != null && fav_window.visible) { return fav_window.rectangle; }
				if (orderparty_window != null && orderparty_window.visible) { return orderparty_window.rectangle; }
				if (pop_options_window != null && pop_options_window.visible) { return pop_options_window.rectangle; }
				if (pop_actors_window != null && pop_actors_window.visible) { return pop_actors_window.rectangle; }
				if (pop_shop_window != null) { return new Rectangle(pop_shop_window.x, pop_shop_window.y, pop_shop_window.width, pop_shop_window.height + padding); }
				if (pop_split_window != null) { return new Rectangle(pop_split_window.x, pop_split_window.y, pop_split_window.width, pop_split_window.height + padding); }
				if (other_window != null)
				{
					return new Rectangle(actor_preview_window.x, actor_change_window.y,
						actor_preview_window.width + window_spacing + item_grid_window.width,
						equip_grid_window.height + window_spacing * 2 + item_grid_window.height + bag_grid_window.height);
				}
				return new Rectangle(actor_preview_window.x, actor_change_window.y,
						actor_preview_window.width + window_spacing + item_grid_window.width,
						equip_grid_window.height + window_spacing * 2 + item_grid_window.height + bag_grid_window.height);
			}
		}

		/// <summary>
		/// Extra rectangles: the arrow strip of the shop or split popup when its arrows are
		/// visible, from the left arrow's x to the right arrow's right edge. The other window is
		/// added only when no popup is open.
		/// </summary>
		protected override List<Rectangle> other_rectangles_scene
		{
			get
			{
				List<Rectangle> rectangles = new List<Rectangle>();
				if (pop_shop_window != null && pop_shop_window.arrows_visible && pop_shop_window.arrows != null && pop_shop_window.arrows[0] != null && pop_shop_window.arrows[1] != null)
				{ rectangles.Add(new Rectangle(pop_shop_window.arrows[0].x, pop_shop_window.arrows[0].y, pop_shop_window.arrows[1].right - pop_shop_window.arrows[0].x, pop_shop_window.arrows[0].height)); }
				if (pop_split_window != null && pop_split_window.arrows_visible && pop_split_window.arrows != null && pop_split_window.arrows[0] != null && pop_split_window.arrows[1] != null)
				{ rectangles.Add(new Rectangle(pop_split_window.arrows[0].x, pop_split_window.arrows[0].y, pop_split_window.arrows[1].right - pop_split_window.arrows[0].x, pop_split_window.arrows[0].height)); }

				if (other_window != null && pop_options_window == null && pop_actors_window == null && pop_split_window == null && pop_shop_window == null)
				{
					rectangles.Add(new Rectangle(other_window.x, other_window.y, other_window.width, other_window.height));
				}

				return rectangles;
			}
		}
		#endregion
		#endregion
	}
}
