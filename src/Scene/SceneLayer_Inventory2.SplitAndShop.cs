using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;

namespace PELRILOR.Scene
{
	public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase
	{
		private void take_all_from_chest()
		{
			// controllo se c'è spazio per prendere item dalla chest
			bool has_space = false;
			// Stops at the first chest slot whose content fits somewhere in the bags. An empty
			// slot also goes to there_is_space_in_bags, so its answer for null decides whether an
			// all-empty chest passes.
			for (int slot = 0; slot < other_inventory.bag_capacity(); slot++)
			{
				if (there_is_space_in_bags(other_inventory.item_at_slot(0, slot)))
				{
					has_space = true;
					break;
				}
			}
			// non c'è spazio: mostro errore
			if (!has_space)
			{
				// Shows the error and leaves the chest unchanged; nothing is moved unless at least
				// one slot can be taken.
				show_error_suggestion(Inventory_Command.TakeAll, Inventory_Error.InventoryFull);
				return;
			}

			// posso mettere qualcosa nelle borse
			for (int slot = 0; slot < other_inventory.bag_capacity(); slot++)
			{
				// Only bag 0 of the chest is read; every chest slot index refers to that bag.
				Game_BaseItem item = other_inventory.item_at_slot(0, slot);
				int total = other_inventory.count_at_slot(0, slot);
				// remain counts what is still in the chest slot. The final removal takes total -
				// remain, so whatever could not be placed stays in the chest.
				int remain = total;

				// controllo se l'oggetto è autoequipaggiabile
				if (item != null)
				{
					if (item.autoequip_valid)
					{
						// Assumes an autoequip-valid item always carries an EquipItem;
						// equip.etype_id is read without a null check.
						EquipItem equip = item.@object as EquipItem;
						Game_Actor target_actor = party.find_autoequip_actor(item);
						if (target_actor != null)
						{
							// The callback is set only for this one change_equip call, so the
							// added-equip animation starts from this chest cell and no later equip
							// change reuses it.
							target_actor.on_equip_added_to_actor = on_equip_added_to_actor;
							animation_source_coords = other_window.get_global_cell_center_coords(slot);
							target_actor.change_equip(equip.etype_id, item, false, false, -1);
							target_actor.on_equip_added_to_actor = null;
                            // The equipped unit leaves the chest here and is taken out of both
                            // total and remain. For example total 3 with one auto-equipped: the chest drops
                            // 1 now and 2 - 0 later if both fit in the bags.
                            other_inventory.remove_at_slot(0, slot, 1);
							total = total - 1;
							remain = remain - 1;
							schedule_floatness_check(target_actor);
						}
					}
					if (remain > 0)
					{
						// Hooks the add-to-slot callbacks on every party inventory, because
						// gain_item may spread the stack over several members. They are unhooked
						// right after so later gains raise no animation.
						foreach (Game_Inventory inv in party.all_members.Select(m => (m as Game_Actor).inventory))
						{
							inv.on_item_added_to_slot = on_item_added_to_slot;
							inv.on_blueprint_added_to_slot = on_blueprint_added_to_slot;
						}
						animation_source_coords = other_window.get_global_cell_center_coords(slot);
						// gain_item returns how many units did not fit. That count is left in the
						// chest by the removal below.
						remain = party.gain_item(item, remain, actor.battle_index, bag_index, false, true);
                        foreach (Game_Inventory inv in party.all_members.Select(m => (m as Game_Actor).inventory))
                        {
                            inv.on_item_added_to_slot = null;
                            inv.on_blueprint_added_to_slot = null;
                        }
                    }
					other_inventory.remove_at_slot(0, slot, total - remain);
                }
			}

			// aggiorno la finestra delle altre cose
			if (other_window != null)
			{
				other_window.on_major_change();
			}

			// se ho preso qualcosa da chest
			GameLogic.temp.player_tracking_change(player_index, true);

			// When item sprites are still flying, the refresh waits for the last one to land. If
			// there are none, the refresh is not called here.
			if (sprite_move_to_destination.Count > 0)
			{
				sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;
			}
			cancel_operation();
			Sound.play(SystemSound.MoveItem);
		}

		public void repair_start(bool quick = false)
		{
			// Loops because cancel_operation may unwind only one level of a nested operation;
			// repairs start only with no operation pending.
			while (operation_data != null)
			{
				cancel_operation();
			}

			// controllo se l'oggetto selezionato è riparabile
			if (!selected_item.is_equip || selected_item.durability == selected_item.equip_object.max_durability)
			{
				Sound.play_buzzer();
				return;
			}

			// primo controllo se esiste cera_d_api
			Game_BaseItem wax_item = GameLogic.implementItem(583);
			// Does nothing, with no message, when item 583 cannot be built.
			if (wax_item.is_nil)
			{
				return;
			}

			save_selected_slot();
			// calcolo il costo di riparazione
			int equip_price = DataBase.getUnitPrice(selected_item.@object, selected_item.crafted_properties, false);
			// The part of the price still covered by current durability. For example price 100,
			// durability 30 of 120 gives 25, so the repair costs 75.
			double prezzo_riparazione = (double)(equip_price * selected_item.durability) / selected_item.equip_object.max_durability;
			double costo_riparazione = equip_price - prezzo_riparazione;
			// calcolo api necessarie tramite costo_riparazione diviso valore di cera_d_api
			int unit_price_of_wax = DataBase.getUnitPrice(wax_item.@object, wax_item.crafted_properties, false);
			// Rounds up so that partial wax still counts as a whole unit. For example cost 75 with
			// wax worth 20 needs 3.75, so 4 wax.
			int api_richieste = (int)Math.Ceiling(costo_riparazione / unit_price_of_wax);
			// controllo se il party ha api necessarie
			int available_wax = party.item_number_from_id(583);
			// controllo se possiedo api
			if (available_wax == 0)
			{
				string msg = string.Format((string)DataBase.system.terms.commands["inventory_repair_impossible_format2"].name, selected_item.ToStringEx(), api_richieste);
				create_message(msg, null, null, MessageCancelType.Second);
				return;
			}
			// controllo api richieste
			if (available_wax < api_richieste)
			{
				string msg = string.Format((string)DataBase.system.terms.commands["inventory_repair_impossible_format2"].name, selected_item.ToStringEx(), api_richieste);
				create_message(msg, null, null, MessageCancelType.Second);
				return;
			}
			// Layout read back by repair_prompt_ok: [0] command, [1] item, [2] wax needed, [3] wax
			// owned. The indices must stay in step with it.
			operation_data = new object[] { Inventory_Command.Repair, selected_item, api_richieste, available_wax };
			// se posso scrivo messaggio richiesta
			string question = string.Format((string)DataBase.system.terms.commands["inventory_repair_prompt_format2"].name, selected_item.ToStringEx(), api_richieste);
			string[] chosen_actions = new string[] { (string)DataBase.system.terms.commands["inventory_repair_choice_ok"].name,
														(string)DataBase.system.terms.commands["inventory_repair_choice_cancel"].name };
			Action[] choose_callback = new Action[] { repair_prompt_ok, on_messagemanager_cancel };

			create_message(question, chosen_actions, choose_callback, MessageCancelType.Second);
		}

		private void create_message(string message, string[] choices = null, Action[] actions = null, MessageCancelType cancel_type = MessageCancelType.Second)
		{
			// Saves the slot before windows are deactivated, so the selection can be restored
			// after the popup.
			save_selected_slot();
			// prendo il pupop attualmente attivo e lo inserisco come pupop bloccante
			Window_Message pupop_messaggio = scene_map.message_windows[this.player_index];
			// Registers this player's message window as blocking, so the scene ignores other input
			// while the message is open.
			Game_Temp.player_blocking_windows[this.player_index] = pupop_messaggio;

			// disattivo tutte le finestre delle scelte
			foreach (var window_to_deactivate in this.inventory_windows)
			{
				window_to_deactivate.active = false;
			}

			// imposto il messaggio per essere rappresentato e aggiungo il bottone conferma
			if (choices == null || actions == null)
			{
				// A null for either choices or actions falls back to a plain message without
				// buttons.
				MessageManager.create(player_index, message, Game_Message.Mode.Normal);
			}
			else
			{
				MessageManager.create_with_choices(player_index, message, choices, actions, cancel_type, true);
			}
			// mostro il messaggio e cambio posizione
			if (pupop_messaggio != null)
			{
				// The window is updated twice, as the comment above says, so the message is shown
				// and then moved into position in the same frame.
				pupop_messaggio.update();
				pupop_messaggio.update();
			}
		}

		private void repair_prompt_ok()
		{
			Game_BaseItem item_to_repair = (Game_BaseItem)operation_data[1];
			int wax_request = (int)operation_data[2];
			int wax_owned = (int)operation_data[3];
			int new_durability = 0;
			// riparo item con la cera
			if (wax_owned < wax_request)
			{
				// Partial repair in proportion to the wax owned. This branch is unreachable from
				// repair_start, which requires owned >= requested. Note the result is the restored
				// amount, not added to the current durability.
				new_durability = (int)Math.Floor((double)((item_to_repair.equip_object.max_durability - item_to_repair.durability) * wax_owned) / wax_request);
			}
			else
			{
				new_durability = item_to_repair.equip_object.max_durability;
			}
			// tolgo la cera usata per la riparazione
			Game_BaseItem wax_item = GameLogic.implementItem(583);
			// Spends the smaller of owned and requested, so never more wax than the party holds.
			party.lose_item(wax_item, Math.Min(wax_owned, wax_request), this.actor.actor_id, 2);

			// rimetto durabilità all'oggetto
			item_to_repair.durability = new_durability;

			// aggiorno visore e suoni
			if (origin_window == this.equip_grid_window)
			{
				this.equip_grid_window.on_major_change();
			}
			else if (other_window != null && origin_window == this.other_window)
			{
				other_window.on_major_change();
			}
			else if (origin_window == this.item_grid_window)
			{
				// A repair that starts from the item grid also refreshes the equip grid, not the
				// item grid.
				this.equip_grid_window.on_major_change();
			}
			Sound.play(SystemSound.Crafting);

			// riattivo la finestra eventuale di provenienza e distruggo operazione in corso
			if (origin_window != null)
			{
				origin_window.activate();
			}
			cancel_operation();
		}

        public void split_start(bool quick)
		{
			// Clears any pending operation before starting a split.
			while (operation_data != null)
			{
				cancel_operation();
			}

			// rilevo la finestra di origine per poter calcolare se l'item selezionato è nell'ItemGrid o nell' other_window
			Window_InventoryGrid_Base source_window = null;
			Game_Inventory source_inv;
			int current_bag = this.bag_index;
			if (other_window != null && other_window.selected)
			{
				source_window = other_window;
				source_inv = other_inventory;
				// The other inventory has a single bag, so its bag index is always 0.
				current_bag = 0;
			}
			else if (item_grid_window.selected)
			{
				source_window = item_grid_window;
				source_inv = inventory;
			}
			else
			{
				Sound.play_buzzer();
				return;
			}

			int item_quantity_at_slot = source_inv.item_number_at_slot(current_bag, source_window.selected_index);
			// controllo se c'è abbastanza item nello slot che seleziono e nel caso creo la finestra che seleziona la quantità di item da splittare
			if (item_quantity_at_slot <= 1)
			{
				Sound.play_buzzer();
			}
			else
			{
				// controllo se posso fare lo split rapido senza mostrare la finestra di selezione numero item
				if (quick)
				{
					// A quick split moves half the stack, rounded down. For example 7 moves 3.
					split_item(item_quantity_at_slot / 2);
					return;
				}

				// creo la finestra per la scelta del numero di item da splittare
				pop_split_window = new Window_Split_Number(player_index, selected_item, item_quantity_at_slot, 0, 0, (int)(item_grid_window.contents_width * 1.3), 120);
				pop_split_window.set_handler(":ok", on_split_number_ok);
				pop_split_window.set_handler(":cancel", split_end);

				// disattivo le finestre
				foreach (Window_InventoryGrid_Base window_to_deactivate in this.inventory_windows)
				{
					window_to_deactivate.active = false;
				}
				// imposto la posizione della finestra di split al centro dello schermo
				item_grid_window.center(pop_split_window);
				// Centres the popup over the span from the actor preview to the right edge of the
				// item grid, rather than over the item grid alone.
				int space_for_preview = this.item_grid_window.x - this.actor_preview_window.x + this.item_grid_window.width;
				pop_split_window.x = (space_for_preview / 2) - (pop_split_window.width / 2) + this.actor_preview_window.x;
				pop_split_window.show();

				// Remembers which grid the split started from, so split_item picks the right
				// inventory and split_end closes the popups on it. The item grid is the fallback.
				origin_window = inventory_windows.FirstOrDefault(x => x.selected);
				if (origin_window == null)
				{
					origin_window = item_grid_window;
				}

				// attivo la finestra aperta e imposto il comportamento dei popups rini alla finestra selezionata
				pop_split_window.activate();
				// mostro la finestra di split
				origin_window.show_popups(pop_split_window);
				// cambio posizione a pop_split_window
				pop_split_window.update();
			}
		}

		private void split_end()
		{
			// Reactivates every inventory window, even ones that were inactive before the split
			// began.
			origin_window?.dismiss_popups_rpg(pop_split_window);
			pop_split_window = null;
			foreach (Window_InventoryGrid_Base window_to_activate in this.inventory_windows)
			{
				window_to_activate.active = true;
			}
			cancel_operation();
		}

		private void on_split_number_ok()
		{
			// controllo se il numero massimo impostato tramite slider sia maggiore del numero item selezionato
			int number_to_insert = pop_split_window.max - pop_split_window.number;
			if (number_to_insert > 0)
			{
				split_item(number_to_insert);
			}
			else
			{
				split_end();
			}
		}

		private void split_item(int number_to_split)
		{
			if (selected_item == null)
			{
				split_end();
				return;
			}

			// progetto la cella o l'equip destinazione
			Game_Inventory dest_inventory = inventory;
			int bag_index = this.bag_index;

			// A quick split skips the popup, so the origin is read from the grid that is selected
			// now.
			if (origin_window == null)
			{
				origin_window = inventory_windows.FirstOrDefault(x => x.selected);
			}

			if (origin_window != null && origin_window == other_window)
			{
				dest_inventory = other_inventory;
				bag_index = 0;
			}

			Game_Inventory potential_destination = dest_inventory;

			// controllo se non esiste nessuna cella libera nell'inventory della destinazione
			if (!potential_destination.check_free_slot(true))
			{
				potential_destination = null;
			}
			// controllo in tutti i personaggi della party
			if (potential_destination == null && dest_inventory != other_inventory)
			{
				Game_Actor actor_with_space = party.get_free_inventory_cell();
				if (actor_with_space != null)
				{
					potential_destination = actor_with_space.inventory;
				}
			}
			if (dest_inventory != null && potential_destination != null)
			{
				// The units leave the origin slot before gain_item. Note they are added into
				// potential_destination, which may be another party member.
				dest_inventory.remove_at_slot(bag_index, slot_index, number_to_split);
				if (dest_inventory.owner_actor == null)
				{
					animation_source_coords = other_window.get_global_cell_center_coords(slot_index);
				}
				else
				{
					animation_source_coords = item_grid_window.get_global_cell_center_coords(slot_index);
				}

				potential_destination.on_item_added_to_slot = this.on_item_added_to_slot;
				// Units that cannot be placed are dropped on the map as loot, so none are lost.
				int number_not_inserted = potential_destination.gain_item(selected_item, number_to_split, bag_index, true, false);

				// lancio codice che droppa sulla mappa l'item non inserito - PROMPT
				if (number_not_inserted > 0)
				{
					selected_item.create_map_loot(number_not_inserted, player);
				}

				potential_destination.on_item_added_to_slot = null;
				if (sprite_move_to_destination.Count > 0)
				{
					sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;
				}
				else
				{
					on_all_or_other_inv_changed();
				}
				show_hotkey_suggestion(Inventory_Command.Split);
			}
			else
			{
				Sound.play_buzzer();
				show_error_suggestion(Inventory_Command.Split, Inventory_Error.InventoryFull);
			}

			split_end();
		}

		public void shop_start(bool quick_one = false, bool quick_all = false, bool only_stack = false)
		{
			if (operation_data != null)
			{
				// An Inspect already running in shop mode stays open so the trade can start from
				// it; any other operation is cancelled.
				if ((Inventory_Command)operation_data[0] != Inventory_Command.Inspect || !shop_mode)
				{
					while (operation_data != null)
					{
						cancel_operation();
					}
				}
			}

			Window_InventoryGrid_Base target_window = null;
			Game_Inventory source_inv = null;
			int current_bag = this.bag_index;
			int total_to_move = 0;
			// rilevo la finestra di origine per poter calcolare se l'item selezionato è nell'ItemGrid o nell' other_window
			if (other_window != null && other_window.selected)
			{
				target_window = other_window;
				source_inv = other_inventory;
				current_bag = 0;
				if (source_inv.item_number_at_slot(current_bag, target_window.selected_index) != 0)
				{
					// Buying defaults to every unit of this item the merchant has; only_stack
					// limits it to the selected stack.
					int my_to_move = other_inventory.item_number(selected_item);
					if (only_stack)
					{
						my_to_move = other_inventory.item_number_at_slot(current_bag, target_window.selected_index);
					}
					int available_space_of_dest = party.available_space_for(selected_item); // calcolo spazio libero inventari
					total_to_move = my_to_move;
				}
			}
			else if (item_grid_window.selected || equip_grid_window.selected)
			{
				// A take-only merchant does not buy from the player.
				if (other_inv_is_take_only)
				{
					Sound.play_buzzer();
					show_hint_text(Vocab.get("merchant_doesnt_buy"), "");
					return;
				}

				if (item_grid_window.selected)
				{
					target_window = item_grid_window;
					source_inv = inventory;
					if (source_inv.item_number_at_slot(current_bag, target_window.selected_index) != 0)
					{
						int my_to_move = party.item_number(selected_item, false);
						if (only_stack)
						{
							my_to_move = inventory.item_number_at_slot(current_bag, target_window.selected_index);
						}
						int available_space_of_dest = other_inventory.available_space_for(selected_item); // calcolo spazio libero inventario neg
						total_to_move = my_to_move;
					}
				}
				else
				{
					target_window = equip_grid_window;
					Game_BaseItem equip = inventory.owner_actor.get_equip(target_window.selected_index);
					if (equip != null)
					{
						int available_space_of_dest = other_inventory.available_space_for(equip);
						// An equipped item is always sold one at a time.
						total_to_move = 1;
					}
				}
			}
			else
			{
				Sound.play_buzzer();
				return;
			}

			if (total_to_move < 1)
			{
				Sound.play_buzzer();
				return;
			}

			// Refuses tags the merchant won't buy while selling, and never trades the currency
			// item itself.
			if (shop_rules.Any(x => x.code == ShopRule.RuleCode.WontBuyTag && selected_item.has_tag(x.data_id) && shop_selling)
				|| selected_item.@object == shop_currency_item)
			{
				show_hint_text(Vocab.get("merchant_doesnt_buy"), "");
				Sound.play_buzzer();
				return;
			}

			origin_window = inventory_windows.FirstOrDefault(x => x.selected);
			if (origin_window == null)
			{
				origin_window = item_grid_window;
			}

			// controllo se posso fare lo split rapidamente senza mostrare la finestra di selezione numero item
			if (quick_one)
			{
				// Quick modes skip the popup and let shop_split_item work out the price itself.
				shop_split_item(1);
				return;
			}
			else if (quick_all)
			{
				shop_split_item(total_to_move);
				return;
			}

			Sound.play_ok();
			// creo la finestra per la scelta del numero di item da splittare
			if (InputManager.PlayerCount > 1)
			{
				this.pop_shop_window = new Window_Shop_Number(player_index, selected_item, shop_selling, shop_rules,
				other_event.id, total_to_move, 0, 0, (int)(item_grid_window.contents_width * 2.2) + 10, 156);
			}
			else
			{
				this.pop_shop_window = new Window_Shop_Number(player_index, selected_item, shop_selling, shop_rules,
				other_event.id, total_to_move, 0, 0, (int)(item_grid_window.contents_width * 1.3) + 10, 156);
			}

			pop_shop_window.set_handler(":ok", on_shop_number_ok);
			pop_shop_window.set_handler(":cancel", shop_end);
			pop_shop_window.activate();
			// disattivo le finestre
			foreach (Window_InventoryGrid_Base window_to_deactivate in this.inventory_windows)
			{
				window_to_deactivate.deactivate();
			}
			if (window_confronto_1 != null && window_confronto_1.visible)
			{
				window_confronto_1.deactivate();
			}

			// imposto la posizione della finestra al centro dello schermo
			item_grid_window.center(pop_shop_window);
			pop_shop_window.show();
			// mostro la finestra
			origin_window.show_popups(pop_shop_window);
		}

		private void shop_end()
		{
			if (other_inventory != null)
			{
				// Re-sorts the merchant stock when any trade ends, including a cancel.
				other_inventory.sort_inventory_shop(shop_currency_id, !shop_selling);
			}
			if (origin_window == other_window)
			{
				other_window.select_slot(other_window.selected_index);
			}
			origin_window?.dismiss_popups_rpg(pop_shop_window);
			origin_window = null;
			pop_shop_window = null;
			foreach (Window_InventoryGrid_Base window_to_activate in this.inventory_windows)
			{
				window_to_activate.active = true;
			}
			if (window_confronto_1 != null && window_confronto_1.visible)
			{
				activate_confronto_1();
			}
			show_hotkey_suggestion(Inventory_Command.Sell);
		}

		private void activate_confronto_1()
		{
			this.hide_actor_preview_and_stats();    // NOTE don't show pop up for orizontal preview
			this.window_confronto_1.activate(false);
		}

		private void on_shop_number_ok()
		{
			// controllo se il numero impostato tramite slider sia maggiore di zero
			int number_to_insert = pop_shop_window.number;
			if (number_to_insert > 0)
			{
				shop_split_item(number_to_insert, pop_shop_window.currency_item, pop_shop_window.cost);
			}
			else
			{
				shop_end();
			}
		}

		private void shop_split_item(int number_to_split, Item shop_currency_item = null, int currency_cost = 1)
		{
			if (shop_currency_item == null) // quick shop mode
			{
				// A quick trade has no popup price, so it is computed here; this also sets the
				// currency item.
				currency_cost = Window_Shop_Number.calc_cost(number_to_split, player_index, shop_selling, shop_rules, 
					other_event.id, selected_item, out shop_currency_item);
			}
			if (selected_item == null)
			{
				shop_end();
				return;
			}

			Game_BaseItem shopCurrency = GameLogic.implementItem(shop_currency_item.id);
			if (shop_selling)
			{
				int current_currency = other_inventory.number_by_baseitem(shopCurrency);
				int available_space = other_inventory.available_space_for(selected_item);

				// A sale needs both room in the merchant stock and enough merchant currency for
				// the whole price. If either is short, nothing changes.
				if (available_space >= number_to_split && current_currency >= currency_cost)
				{
					other_inventory.on_item_added_to_slot = this.on_item_added_to_slot;
					other_inventory.on_blueprint_added_to_slot = this.on_blueprint_added_to_slot;
					if (origin_window == item_grid_window)
					{
						animation_source_coords = item_grid_window.get_global_cell_center_coords(slot_index);
					}
					else
					{
						animation_source_coords = equip_grid_window.get_global_cell_center_coords(slot_index);
					}
					// aggiungi item slot ---------
					other_inventory.gain_item(selected_item, number_to_split, 0, false, false);
					// disattivo il prompt on item
					other_inventory.on_item_added_to_slot = null;
					other_inventory.on_blueprint_added_to_slot = null;

					// rimuovi item selezionato
					if (origin_window == item_grid_window || (item_grid_window.active && item_grid_window.selected))
					{
						// Units the slot could not supply are taken from elsewhere in the party.
						int not_lost = inventory.remove_at_slot(bag_index, slot_index, number_to_split);
						if (not_lost > 0)
						{
							party.lose_item(selected_item, not_lost, 0, 2);
						}
						item_grid_window.refresh();
					}
					else
					{
						actor.discard_equip(this.selected_item);
						this.selected_item = null;
						equip_grid_window?.on_major_change();
					}
					// aggiungere oro al party
					int not_gained = party.gain_item(shopCurrency, currency_cost, 0, 0, false, true);
					// lancio codice che droppa sulla mappa l'item non inserito - PROMPT
					if (not_gained > 0)
					{
						shopCurrency.create_map_loot(not_gained, player);
					}
					// togli l'oro dal venditore
					other_inventory.lose_item(shopCurrency, currency_cost, 0);

					if (sprite_move_to_destination.Count > 0)
					{
						sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;
					}
				}
				else
				{
					Sound.play_buzzer();
					if (current_currency < currency_cost)
					{
						show_feedback(string.Format((string)DataBase.system.terms.commands[143].name), -1);
						return;
					}
					else if (available_space < number_to_split)
					{
						show_feedback(string.Format((string)DataBase.system.terms.commands[142].name), -1);
						return;
					}
				}
			}
			else
			{
				int current_currency = party.item_number(shopCurrency, false);
				// Purchase room counts only battle actors, but the items are given to the whole
				// party.
				int available_space = party.battle_actors.Sum(id => GameLogic.actors[id].inventory.available_space_for(selected_item));

				// In debug mode, holding CTRL buys without enough currency.
				bool debug = ApplicationSettings.DebugMode && InputManager.press(player_index, Command.CTRL);
				
				if (available_space >= number_to_split && (current_currency >= currency_cost || debug))
				{
					System.Collections.Generic.IEnumerable<Game_Inventory> inventory_members = party.all_members.Select(m => (m as Game_Actor).inventory);

					foreach (Game_Inventory inv in inventory_members)
					{
						inv.on_item_added_to_slot = on_item_added_to_slot;
						inv.on_blueprint_added_to_slot = on_blueprint_added_to_slot;
					}
					animation_source_coords = other_window.get_global_cell_center_coords(slot_index);
					// aggiungi item selezionato ai personaggi della party
					party.gain_item(selected_item, number_to_split, actor.battle_index, bag_index, false, false);
					foreach (Game_Inventory inv in inventory_members)
					{
						inv.on_item_added_to_slot = null;
						inv.on_blueprint_added_to_slot = null;
					}
					// togli l'oro
					party.lose_item(shopCurrency, currency_cost, 0, 2);
					other_window.refresh();
					// rimuovi item selezionato
					int number_not_removed = other_inventory.remove_at_slot(0, slot_index, number_to_split);
					// A bought amount larger than the selected stack is pulled from the merchant's
					// other stacks of the same item, until all of it has been removed.
					while (number_not_removed > 0)
					{
						var match = other_inventory.first_item_in_inventory(selected_item, out Game_BaseItem bitem);
						number_not_removed = other_inventory.remove_at_slot(0, match.Item2, number_not_removed);
					}
					other_window.refresh();
					// aggiungere item all'inventario
					if (!other_inv_is_take_only)
					{
						other_inventory.gain_item(shopCurrency, currency_cost, 0, false, false);
					}
					
					if (sprite_move_to_destination.Count > 0)
					{
						sprite_move_to_destination.Last().destination_reached = on_all_or_other_inv_changed;
					}
				}
				else
				{
					Sound.play_buzzer();
					if (current_currency < currency_cost)
					{
						show_feedback(string.Format((string)DataBase.system.terms.commands[145].name), -1);
						return;
					}
					else if (available_space < number_to_split)
					{
						show_feedback(string.Format((string)DataBase.system.terms.commands[144].name), -1);
						return;
					}
				}
			}

			Sound.play_shop();
			GameLogic.temp.player_tracking_change(player.player_index, true);
			shop_end();
			// reset sprite manca 1 item
			if (sprite_price_item.visible)
			{
				sprite_price_item.visible = false;
				last_selected_item_index_for_price = -1;
			}
		}

        // metodo per mostrare suggerimenti comandi su hotkeys
        private void show_hotkey_suggestion(Inventory_Command split, int duration = -1)
		{
			if (InputManager.should_show_button_hints(player_index))
			{
				// impostazione della durata dell'animazione del suggerimento
				if (duration == -1)
				{
					// Hints last 90 frames with at most two players or above 720 pixels in height,
					// otherwise 10.
					if (GameLogic.players.Length <= 2 || GraphicSettings.render_height > 720)
					{
						duration = 90;
					}
					else
					{
						duration = 10;
					}
				}

				// inserito update suggerimenti pressione ctrl (e successivi)
				if (InputManager.press(player_index, Command.CTRL))
				{
					return;
				}

				// impostazione delle singole combinazioni accettate da rimanipolare sottoforma di stringa
				Command[] input_command = null;
				switch (split)
				{
					case Inventory_Command.MakeLeader:
						input_command = new Command[] { Command.SHIFT, Command.Y };
						break;
					case Inventory_Command.Inspect:
						if (InputManager.press(player_index, Command.Y))
						{
							return;
						}
						input_command = new Command[] { Command.Y };
						break;
					case Inventory_Command.Equip:
					case Inventory_Command.Split:
						input_command = new Command[] { Command.CTRL, Command.X };
						break;
					case Inventory_Command.Sort:
						input_command = new Command[] { Command.X };
						break;
					case Inventory_Command.Move:
						input_command = new Command[] { Command.CTRL, Command.C };
						break;
					case Inventory_Command.OrderSingleBag:
					case Inventory_Command.OrderBox:
						input_command = new Command[] { Command.X };
						break;
					case Inventory_Command.Take:
					case Inventory_Command.Throw:
					case Inventory_Command.Unequip:
					case Inventory_Command.MoveToChest:
					case Inventory_Command.Learn:
						input_command = new Command[] { Command.CTRL, Command.B };
						break;
					case Inventory_Command.GiveTo:
						input_command = new Command[] { Command.CTRL, Command.Y };
						break;
					case Inventory_Command.OrderAll:
						input_command = new Command[] { Command.CTRL, Command.SHIFT, Command.X };
						break;
					case Inventory_Command.DetailedStats:
					case Inventory_Command.SimpleStats:
						input_command = new Command[] { Command.CTRL, Command.SHIFT, Command.Y };
						break;
					default:
						// Commands without a shortcut clear the current hint instead of showing
						// one.
						dispose_hint_sprite();
						return;
				}

				if (input_command == null)
				{
					return;
				}

				string button_hotkeys = string.Join("+", input_command.Select(x => GameTextHelper.convert_hotkey(player_index, x)));
				string hint = string.Format((string)DataBase.system.terms.commands["inventory_quick_format"].name, Window_Command_InventoryOptions.option_description(split));

				// mostra suggerimenti hotkey
				show_hint_text(hint, button_hotkeys, duration);
			}
		}

		protected override void dispose_hint_sprite()
		{
			base.dispose_hint_sprite();
			// Brings back the quest window that the hint had hidden.
			if (small_quest_window != null && !small_quest_window.visible)
			{
				small_quest_window.show();
			}
		}
	}
}
