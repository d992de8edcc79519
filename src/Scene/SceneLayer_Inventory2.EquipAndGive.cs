/*
 * Runs the actor-choice popup of the inventory scene. setup_window_actor_choice builds the target
 * list for an Equip, UseItem, Place, UseItemAllParty, GiveTo or EquipCosplay command, opens the
 * popup over the window the item came from and deactivates the inventory windows. Moving the
 * cursor calls on_select_actor_selection_changed, which updates the previewed actor. Confirming
 * calls on_actor_option_ok, which passes to actor_selected_clicked; that dispatches to
 * equip_to_target, use_item, give_to_other_player or equip_cosplay_to_target. After a use or a
 * give the popup is rebuilt while the source slot still holds items; otherwise
 * on_select_actor_cancel closes it. The fields origin_window, pop_actors_window,
 * pop_useitem_help_window and hovered_actor_target carry state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using PELRILOR.Sprites;
using PELRILOR.Windows;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PELRILOR;


namespace PELRILOR.Scene
{
	#pragma warning disable 114

	public partial class SceneLayer_Inventory2 : SceneLayer_MenuBase 
	{
		/// <summary>
		/// Returns true only when the popup was opened. Rejections play the buzzer, except an empty
		/// source slot, which returns false silently.
		/// </summary>
		public bool setup_window_actor_choice(Inventory_Command option)
		{
			// When no origin is preset, the currently selected inventory window is taken as the
			// source of the item.
			if (origin_window == null)
				origin_window = inventory_windows.FirstOrDefault(x=>x.selected);
			
			// A source window that is not active refuses the command with the buzzer.
			if ( !origin_window.active )
			{
				Sound.play_buzzer();
				return false;
			}

			// is_useitem_option decides whether a help window is shown above the popup;
			// is_target_mode is passed to the popup for the use and place commands.
			bool is_useitem_option=false, is_target_mode=false;
			List<string> option_texts =null;
			List<bool> enabled_options =null;
			Dictionary<int, List<Game_Actor>> list_actors =null;
			switch ( option )
			{
			// Commands without their own case get the Equip target list.
			default:
			case Inventory_Command.Equip:
				Window_Command_ActorChoice.equip_target_actors_string(player_index, selected_item, actor, out option_texts, out list_actors, out enabled_options);
				break;
			case Inventory_Command.UseItemAllParty:
				Window_Command_ActorChoice.item_target_actors_string(player_index, selected_item, actor, out option_texts, out list_actors, out enabled_options, true);
				// For the all-party use, the party must own at least one item per actor in the
				// first target group: with 3 potions and 4 actors in list_actors[0], 3 < 4 shows
				// the Insufficient_Items error and no popup opens.
				int item_count = party.item_number_from_id((int)selected_item._item_id); 
				if (list_actors==null || list_actors.Count==0 || item_count<list_actors[0].Count)
				{
					show_error_suggestion(option, Inventory_Error.Insufficient_Items );
					option_texts = null; //for simplicity in the following if(option_texts==null)...
				}
				is_useitem_option = true;
				is_target_mode = true;
				break;
			case Inventory_Command.UseItem:
			case Inventory_Command.Place:
				Window_Command_ActorChoice.item_target_actors_string(player_index, selected_item, actor, out option_texts, out list_actors, out enabled_options, false);
				is_useitem_option = true;
				is_target_mode = true;
				break;
			case Inventory_Command.GiveTo:
				// Giving from the bag grid offers a bag transfer; other sources pass whether the
				// item comes from a window other than other_window.
				if (origin_window==bag_grid_window)
					Window_Command_ActorChoice.give_bag_target_actors_string_other_players(player_index, selected_item, actor, true, out option_texts, out list_actors, out enabled_options);
				else
				{
					bool from_same_bag_as_other = (origin_window!=other_window) ;
					Window_Command_ActorChoice.give_target_actors_string_other_players(player_index, selected_item, actor, from_same_bag_as_other , out option_texts, out list_actors, out enabled_options);
				}
				is_useitem_option = false;
				break;
			case Inventory_Command.EquipCosplay:
				Window_Command_ActorChoice.equipcosplay_target_actors_string(player_index, selected_item, actor, out option_texts, out list_actors, out enabled_options);
				break;
			}

			// An empty or cleared target list, including the insufficient-items case, ends with
			// the buzzer.
			if(option_texts == null || option_texts.Count==0)
			{
				Sound.play_buzzer();
				return false;
			}

			// Items picked in the other window are read from other_inventory, which is addressed
			// through bag 0 only.
			Game_Inventory source_inventory = inventory;
			int source_bag_index = bag_index;
			if (origin_window==other_window)
			{
				source_inventory = other_inventory;
				source_bag_index = 0;
			}

			int source_item_number = 0;
			if (origin_window == bag_grid_window) // the bag grid case allways 1 bag
			{
				source_item_number=1;
			}
			else
			{
				source_item_number = source_inventory.item_number_at_slot(source_bag_index, slot_index);
			}
			if (source_item_number<=0)
				return false; //do nothing it's for support the item delete oportunity in other players

			int popup_width=256;
			// Escape codes are converted first so the width measurement uses the displayed text.
			for(int i=0 ;i <option_texts.Count;i++ )
			{
				option_texts[i] =	actor_change_window.convert_escape_characters(option_texts[i]);
			}
			string joined_texts = string.Join("\n",option_texts);
			// popup_width starts at 256 and grows in steps of 48 until it is at least the widest
			// line: a measured width of 300 goes 256, then 304, and stops at 304.
			for( var n = actor_change_window.measure_text_ex(joined_texts, -1).max_x;n > popup_width;popup_width += 48){}
			// Any popup left from a previous choice is disposed before a new one is created.
			if(pop_actors_window != null)pop_actors_window.dispose();
			pop_actors_window = new Window_Command_ActorChoice(player_index, false, selected_item, source_item_number , option_texts, list_actors,enabled_options, 0, 0, popup_width); 
			// The width given to the constructor is then replaced by width_with_measure_text over
			// the same texts.
			pop_actors_window.width=pop_actors_window.width_with_measure_text(option_texts,40,256 );
			pop_actors_window.viewport = viewport;
			pop_actors_window.z = item_grid_window.z + 1;
			pop_actors_window.target_mode = is_target_mode;
			// The three handlers connect the popup back to this scene: confirm, cancel and cursor
			// movement.
			pop_actors_window.set_handler(":ok", on_actor_option_ok);
			pop_actors_window.set_handler(":cancel", on_select_actor_cancel);
			pop_actors_window.set_handler(":selection", on_select_actor_selection_changed);

			// if there is no actor remote selected set index 0
			pop_actors_window.index = Math.Max(list_actors.FindIndex(x=> (x.Value!=null) && x.Value.Contains (actor)  ),0) ;
			pop_actors_window.show();

			pop_actors_window.activate();

			// All inventory windows stop taking input while the popup is open;
			// on_select_actor_cancel reactivates them.
			foreach  ( var item in inventory_windows )
			{
				item.active = false;
			}

			item_grid_window.center(pop_actors_window);

			// if the option is EQ in the actor window position at the right
			if ( option == Inventory_Command.Equip)
			{
				pop_actors_window.x = actor_change_window.right;
			}
			// mode stores the command so on_actor_option_ok can dispatch it later.
			pop_actors_window.mode = option;


			//create the help window that indicates the next hotkey, but that this is for the the others party members
			if ( pop_useitem_help_window != null)
			{
				pop_useitem_help_window.dispose();
				pop_useitem_help_window=null;
			}
			// For use and place commands a help window at least 256 wide shows the actor and item,
			// is linked to the popup, and both are handed to the origin window to show.
			if(is_useitem_option )
			{
				pop_useitem_help_window = new Window_Help(player_index, Math.Max( pop_actors_window.width,256), 48 );
				pop_useitem_help_window.autoresize=true;
				pop_useitem_help_window.amount_item_visible = true;
				pop_useitem_help_window.set_actor(actor);
				pop_useitem_help_window.set_item(selected_item);
				pop_useitem_help_window.viewport = pop_actors_window.viewport ;
				pop_useitem_help_window.z = pop_actors_window.z ;
				// The help window is centred over the popup and placed 6 pixels above it: x =
				// popup.x + popup.width/2 - help.width/2.
				pop_useitem_help_window.SetXY(pop_actors_window.x+ pop_actors_window.width/2-pop_useitem_help_window.width/2 , pop_actors_window.y - pop_useitem_help_window.height -6);
				pop_useitem_help_window.show();

				pop_actors_window.help_window = pop_useitem_help_window;
				origin_window.show_popups(pop_actors_window, pop_useitem_help_window );
			}
			else
			{
				origin_window.show_popups(pop_actors_window);
			}

			return true;


		}


		/// <summary>
		/// Points every preview, stats and grid window at the given actor id, together with
		/// selected_item for the stats. The detailed window is skipped when null.
		/// </summary>
		void set_preview_actor_id(int actor_id)
		{
			if ( actor_detailed_window != null )
				actor_detailed_window.setup_for_actor( GameLogic.actors[actor_id], selected_item);
			
			actor_preview_window.actor_id = actor_id;
			actor_stats_window.selected_item = selected_item;
			actor_stats_window.actor_id = actor_id;
			equip_grid_window.actor_id = actor_id;
			actor_change_window.actor_id = actor_id;
			bag_grid_window.actor_id =  actor_id;
		}


		/// <summary>
		/// This event happen before on_actor_option_ok()
		/// </summary>
		void on_select_actor_selection_changed()
		{
			// options_change is set by pop_actors_window.setup in actor_selected_clicked. Right
			// after a rebuild the actor sprite is kept and the flag is consumed here; otherwise
			// the sprite is terminated.
			if ( actor_sprite !=null && ! options_change)
			{
				terminate_actor_sprite();
			}
			if ( options_change )
				options_change = false;

			var previous_target = hovered_actor_target;

			// With a single entry the first key is used whatever the index; otherwise the entry at
			// the popup index is read. Its first actor becomes the hovered target, or null when
			// the list is null or empty.
			if(pop_actors_window.target_list.Count()==1)
			{
				hovered_actor_target = pop_actors_window.target_list[ pop_actors_window.target_list.First().Key ] ?.ElementAtOrDefault(0);	
			}
			else
			{
				hovered_actor_target = pop_actors_window.target_list[ pop_actors_window.target_list.ElementAt(pop_actors_window.index).Key ] ?.ElementAtOrDefault(0);
			}


			// The previously hovered actor's gauges are reset when the hover moves to another
			// actor.
			if ( previous_target !=null && previous_target != hovered_actor_target  )
			{
				previous_target.reset_gauges();
			}

			if ( hovered_actor_target != null)
			{
				set_preview_actor_id(hovered_actor_target.actor_id);
			}
			

		}

		// the actor option windows has been canceled
		void on_select_actor_cancel()
		{
			// The origin window dismisses the popup, and the help window too when one exists.
			if ( origin_window != null )
			{
				if (pop_useitem_help_window != null)
					origin_window.dismiss_popups_rpg(pop_actors_window, pop_useitem_help_window );
				else
					origin_window.dismiss_popups_rpg(pop_actors_window);
			}

			foreach  ( var item in inventory_windows )
			{
				item.active = true;
			}

			// Selection returns to the window the item came from, with the item grid as the
			// default.
			if ( origin_window != null && origin_window==bag_grid_window)
			{
				WindowManager.Select(player_index,bag_grid_window);
			}
			else if ( origin_window != null && origin_window==other_window)
			{
				WindowManager.Select(player_index,other_window);
			}
			else
			{
				WindowManager.Select(player_index,item_grid_window);	
			}
			// Clearing these fields lets the next setup_window_actor_choice pick a new origin
			// window.
			origin_window=null;
			pop_actors_window=null;
			pop_useitem_help_window=null;
			// The hovered actor's gauges are reset and its player's quick window is flagged for
			// refresh.
			if ( hovered_actor_target != null )
			{
				hovered_actor_target.reset_gauges();
				GameLogic.temp.quick_window_needs_refresh[hovered_actor_target.player_index] = true;
				hovered_actor_target=null;
			}
			// The preview returns to the scene's own actor before operation_end closes the
			// operation.
			set_preview_actor_id(actor.actor_id);
			operation_end();
		}


		// this event happen after on_select_actor_selection_changed()
		void on_actor_option_ok( )
		{
			// for example the casting of the atlas mind, the de choice actor will dispose the current sprite and if we don't do this
			// the next sprite retrieved in the actor_selected_clicked() will never be disposed
			if ( actor_sprite !=null )
			{
				terminate_actor_sprite();
			}

			// A null target list or a disabled entry at the popup index is refused, and the popup
			// stays active.
			if ( pop_actors_window.target_list.ElementAt( pop_actors_window.index ).Value == null || pop_actors_window.enabled_list.ElementAt( pop_actors_window.index ) == false)
			{
				//rejected if the option is already filled for others or there is nil in the equipment
				Sound.play_buzzer();
				pop_actors_window.activate();
				return;
			}

			actor_selected_clicked( pop_actors_window.mode, pop_actors_window.target_list.ElementAt( pop_actors_window.index ).Value  ) ;
		}

		/// <summary>
		/// Equip and EquipCosplay close the popup at once and reselect the grid item. Use and give
		/// commands instead rebuild the popup for the same command, so the player can repeat the
		/// action.
		/// </summary>
		void actor_selected_clicked( Inventory_Command option , List<Game_Actor> ntargets)
		{
			switch ( option )
			{
			case Inventory_Command.Equip:
				equip_to_target(ntargets.FirstOrDefault(), false);
				on_select_actor_cancel();
				select_item( item_grid_window.selected_index);
				return;
			
			case Inventory_Command.UseItem:
			case Inventory_Command.Place:
			case Inventory_Command.UseItemAllParty:	
				use_item(ntargets, option == Inventory_Command.UseItemAllParty);
				break;

			case Inventory_Command.GiveTo:
				give_to_other_player(ntargets.First(), false);
				break;

			case Inventory_Command.EquipCosplay:
				equip_cosplay_to_target(ntargets.FirstOrDefault());
				on_select_actor_cancel();
				select_item( item_grid_window.selected_index);
				return;
			default:
				// Any command outside these cases throws.
				throw new NotImplementedException("Inventory option not managed");
			}

			
			// A use or give that leaves selected_item null closes the popup.
			if ( selected_item == null )
			{
				on_select_actor_cancel() ;
				return;
			}

			List<string> option_texts =null;
			Dictionary<int, List<Game_Actor>> list_actors  =null;
			List<bool> enabled_options =null;
			// The target lists are rebuilt from the state after the action.
			switch ( option )
			{
			default:
				Window_Command_ActorChoice.equip_target_actors_string(player_index, selected_item, actor, out option_texts, out list_actors, out enabled_options);
				break;
			case Inventory_Command.UseItemAllParty:
				// For the all-party use the list is rebuilt only while the party owns at least one
				// item per battle actor. With 2 left and 4 battle actors, option_texts stays null
				// and the popup closes below.
				if ( party.item_number_from_id((int)selected_item._item_id) >=  party.battle_actors.Count)
					Window_Command_ActorChoice.item_target_actors_string(player_index, selected_item, actor, out option_texts, out list_actors, out enabled_options, true);
				break;
			case Inventory_Command.UseItem:
			case Inventory_Command.Place:
				Window_Command_ActorChoice.item_target_actors_string(player_index, selected_item, actor, out option_texts, out list_actors, out enabled_options, false);
				break;
			case Inventory_Command.GiveTo:
				/* this can be a bag of item*/
				bool from_other_window = (origin_window!=other_window);
				// A give takes the other-players target list with the same source flag as in
				// setup_window_actor_choice.
				Window_Command_ActorChoice.give_target_actors_string_other_players(player_index, selected_item, actor, from_other_window, out option_texts, out list_actors, out enabled_options);
				break;
			}


			// If the source slot is now empty, the popup closes and the matching inventory view is
			// refreshed instead.
			if  ( origin_window == other_window )
			{
				
				int other_amount = other_inventory.item_number_at_slot(0, other_window.selected_index);
				if (other_amount<=0 ) // comes from useitem, dragon armor of created clothes for him otherplayers window etc....
				{
					//refresh everything and empty the actor target to cancel is the only posibility
					on_select_actor_cancel();
					on_all_or_other_inv_changed();
					return;
				}
			}
			else
			{
				int amount =inventory.item_number_at_slot(bag_index,item_grid_window.selected_index);
				if ( amount<=0 ) // comes from actor windows because use item command
				{
					//refresh everything and empty the actor target to cancel is the only posibility
					on_select_actor_cancel();
					on_inventory_changed();
					return;
				}
			}
			
			if ( option_texts == null || option_texts.Count==0)
			{
				on_select_actor_cancel() ;
				return;
			}

			for (int i = 0; i < option_texts.Count; i++) {
				option_texts[i] = actor_change_window.convert_escape_characters(option_texts[i]);
			}
			// setup reloads the popup in place and reports through options_change whether the
			// options changed; the next selection event reads it.
			pop_actors_window.setup(option_texts, list_actors, enabled_options, out options_change);
			pop_actors_window.activate();

		}

		/// <summary>
		/// Moves the selected item from the current actor's slot into target_actor's equipment slot
		/// for its etype_id. A non-equip item goes into the first empty bag slot of the target
		/// instead.
		/// </summary>
		void equip_to_target(Game_Actor target_actor , bool from_move_action=false)
		{

			Game_BaseItem item_to_be_equip = selected_item;
			if (from_move_action)
				item_to_be_equip = (Game_BaseItem)operation_data[1];

			// With nothing selected the operation ends with the buzzer.
			if (selected_item==null)
			{
				Sound.play_buzzer();
				operation_end();
				return;
			}


			// A negative slot_index means there is no source slot, so the equip is refused with a
			// warning log.
			if (slot_index<0)
			{
				//selected_item this in public but we do nullcheck
				MyDebug.LogMessage( LogType.Warning , "Unexpected Behaviour, origin slot_index<0 in SLI2.equip_to_target");
				Sound.play_buzzer();
				operation_end();
				return;
			}

			if (selected_item.is_equip )
			{

				// The target's sub-favorites for this equipment type are cleared before the
				// equippable check.
				int etype_id = ((EquipItem)selected_item.@object).etype_id;
				target_actor.clear_subfavorites_by_etype_id(etype_id);
				if (target_actor.equippable(selected_item) )
				{
					// The equip callback stays attached only for this equip and is cleared again
					// before after_equip_change.
					target_actor.on_equip_added_to_actor =on_equip_added_to_actor;
					Game_Actor source_actor = GameLogic.actors[actor.actor_id];

					// The source slot content is read before it is removed, since it goes into the
					// target's equipment slot further down.
					Game_BaseItem original_equipment = source_actor.inventory.item_at_slot(bag_index,slot_index);

					//the item from item window

					source_actor.inventory.remove_at_slot(bag_index, slot_index, 1);
					target_actor.before_equip_change() ; //for royal, yi mey, cristal style equip unequip

					// The item currently worn at this type is taken off, and both grids are
					// refreshed to show the change.
					Game_BaseItem old_pos_equipment = target_actor.remove_equip_and_item_on_pos(etype_id);
					if (old_pos_equipment != null)
					{
						if (equip_grid_window!=null)
							equip_grid_window.refresh();
					}

					if (item_grid_window!=null)
						item_grid_window.refresh();


					bool no_problem_with_the_old_equipment =false;

					if ( old_pos_equipment!=null && !old_pos_equipment.is_nil)
					{
						// Unless the target is another battle actor, the slot-added callback and
						// an animation start at the equipment cell are set. The old item then goes
						// to the target's inventory, and a gain above zero sets the flag.
						if (!(party.battle_actors.Contains(target_actor.actor_id)  && target_actor!=actor))
						{
							target_actor.inventory.on_item_added_to_slot = on_item_added_to_slot;
							animation_source_coords = equip_grid_window.get_global_cell_center_coords( etype_id);
						}

						no_problem_with_the_old_equipment=(target_actor.inventory.gain_item(old_pos_equipment, 1)>0 );

					}

					// When the old item was stored, put_old_equipment_in_inventory_ handles it,
					// animating from the target's cell in the actor window. A false result clears
					// selected_item.
					if (no_problem_with_the_old_equipment)
					{

						source_actor.inventory.on_item_added_to_slot = on_item_added_to_slot;
						animation_source_coords = actor_change_window.get_global_cell_center_coords( target_actor.battle_index);

						if ( !target_actor.put_old_equipment_in_inventory_(original_equipment, etype_id, old_pos_equipment, source_actor, bag_index, slot_index) )
							selected_item=null;
						else
							if( sprite_move_to_destination.Count>0)
								sprite_move_to_destination.Last().destination_reached = on_equipment_changed ;

					}
					// The animation source is reset to the item grid cell before the new equipment
					// goes into the slot.
					animation_source_coords = item_grid_window.get_global_cell_center_coords(slot_index);


					if ( original_equipment!=null)
						target_actor.put_item_in_equipment_slot(etype_id ,original_equipment);


					// Every callback set above is detached so that later inventory changes don't
					// trigger them.
					target_actor.on_equip_added_to_actor = null;
					target_actor.inventory.on_item_added_to_slot = null;
					source_actor.inventory.on_item_added_to_slot = null;

					target_actor.after_equip_change() ; //for royal, yi mey, cristal style equip unequip

					// The last moving sprite, if any, calls on_equipment_changed when it arrives.
					if( sprite_move_to_destination.Count>0)
						sprite_move_to_destination.Last().destination_reached =  on_equipment_changed ;

					show_hotkey_suggestion( Inventory_Command.Equip , -1);
					return;
				}
				else
				{
					//item is riights equip but the PNJ not can equip by some reason

					//get string of the param in which the character fails
					var params_where_fails = target_actor.why_unequippable(selected_item);
					
					// The hint names the target and the item. When specific params fail, format3
					// also lists their terms joined with commas; ids of 100 or more use the
					// generic format1 text.
					string causes = null;
					if ( params_where_fails == null)
					{
						//the only one that I know is Game_Character active ==false, inside this scene never is going to happend
						causes = string.Format ( DataBase.system.terms.commands["command_inv_cannotequip_format1"].name ,  target_actor.actor.ToStringEx(ListDisplayMode.IconColoredName) , selected_item.GetIconTextEx());
					}
					else if ( params_where_fails.Any(x=> x >=100) )
					{
						//magic cant equip
						causes = string.Format ( DataBase.system.terms.commands["command_inv_cannotequip_format1"].name ,  target_actor.actor.ToStringEx(ListDisplayMode.IconColoredName) , selected_item.GetIconTextEx());
					}
					else
					{
						//term fails in the affected params
						var params_where_fails_string = params_where_fails.Select(x=> DataBase.system.terms.@params[x].ToStringEx() );
						causes = string.Format ( DataBase.system.terms.commands["command_inv_cannotequip_format3"].name ,  target_actor.actor.ToStringEx(ListDisplayMode.IconColoredName), string.Join(",",params_where_fails_string), selected_item.GetIconTextEx() );
					}

					show_hint_text( causes,"",90);
					Sound.play_buzzer();
				}
			}
			else
			{
				//item it's a backpack
				for(int bag_slot=0; bag_slot < target_actor.inventory.bags.Count() ; bag_slot++)
				{
					// Null and nil entries both count as free bag slots.
					Game_BaseItem bag_item = target_actor.inventory.bags.ElementAtOrDefault(bag_slot);
					if (bag_item == null || bag_item.is_nil)
					{
						//first empty bag slot
						this.equip_bag_at_index(target_actor,bag_slot,inventory,bag_index,slot_index, selected_item);						
						return ;
					}
				}
			}

			// Reached after an equippable failure or when the target has no free bag slot.
			Sound.play_buzzer();
		}


		/// <summary>
		/// Removes one item from the source slot and sets it as bag i of target_actor. The
		/// animation starts from the other window when the source inventory has no owner actor, and
		/// from the item grid otherwise.
		/// </summary>
		public void equip_bag_at_index(Game_Actor target_actor,int i,Game_Inventory source_inventory, int source_bag_index, int source_slot_index, Game_BaseItem item)
		{
			if ( source_inventory.owner_actor==null)
			{
				animation_source_coords = other_window.get_global_cell_center_coords( source_slot_index);
			}
			else
			{
				animation_source_coords = item_grid_window.get_global_cell_center_coords(source_slot_index);
			}
			source_inventory.remove_at_slot(source_bag_index, source_slot_index, 1);	
			target_actor.inventory.set_bag(i,item);
			on_bag_eq_to(item, target_actor, i);
			Sound.play(SystemSound.Equip);

			// When the last queued sprite arrives, on_inventory_changed refreshes the view.
			sprite_move_to_destination.Last().destination_reached = on_inventory_changed ;

			show_hotkey_suggestion( Inventory_Command.Equip , -1);

		}

		/// <summary>
		/// Transfers the whole stack at the source slot to the receiver's party. It returns false
		/// when nothing was given, when the first bag is refused, or when part of the stack is left
		/// over. In that last case the leftover becomes map loot and the source slot is
		/// emptied.
		/// </summary>
		bool give_to_other_player(Game_Actor receiver_actor , bool from_actor_window = false)
		{
			if (receiver_actor == null)
			{
				Sound.play_buzzer();
				return false;
			}

			Sound.play_use_item();

			// These defaults read the scene's current slot and bag; the other window, or
			// operation_data for a drag from the actor window, overrides them below.
			int start_slot = slot_index;
			int start_bag = bag_index;
			Game_Inventory source_inventory = inventory;
			Game_BaseItem item_to_give = selected_item;


			// A bag picked in the bag grid is handed over whole through give_bag; the bag at index
			// 0 can't be given.
			if ( origin_window == bag_grid_window)
			{
				if (item_to_give == null) {
					throw new NullReferenceException("item");
				}
				if (bag_grid_window == null) {
					throw new NullReferenceException("bag_grid_window");
				}
				if (item_to_give.is_bag && bag_grid_window.selected_index==0)
				{
					show_error_suggestion( Inventory_Command.GiveTo , Inventory_Error.FirstBag);
					Sound.play_buzzer();
					return false;
				}

				if (source_inventory == null) {
					throw new NullReferenceException("source_inventory");
				}

				if (actor_change_window == null) {
					throw new NullReferenceException("actor_change_window");
				}

				animation_source_coords = actor_change_window.get_global_cell_center_coords( actor_change_window.selected_index);
				// The on_bag_eq_to callback is attached only around give_bag.
				source_inventory.on_bag_eq_to= on_bag_eq_to;
				source_inventory.give_bag(bag_index, receiver_actor.inventory);
				source_inventory.on_bag_eq_to = null;

				on_inventory_changed();

				if (sprite_move_to_destination == null) {
					throw new NullReferenceException("sprite_move_to_destination");
				}

				if( sprite_move_to_destination.Count>0)
				{
					if (sprite_move_to_destination.Last() == null) {
						throw new NullReferenceException("sprite_move_to_destination.Last()");
					}
					// When the last sprite arrives, select_first_bag runs.
					sprite_move_to_destination.Last().destination_reached =  select_first_bag ;
				}

				Sound.play(SystemSound.Equip);


				return true;
			}


			if (origin_window == other_window )
			{
				if (other_window == null) {
					throw new NullReferenceException("other_window");
				}

				start_slot = other_window.selected_index;
				start_bag=0;
				source_inventory = other_inventory;
			}

			if ( from_actor_window)
			{
				// operation_data holds the drag: [1] the item, [2] the source battle index, [3]
				// the bag, [4] the slot. A negative battle index means the source is
				// other_inventory, or the inventory of moving_otherwindow_start_event when one is
				// set.
				item_to_give = (Game_BaseItem)operation_data[1];
				int start_actor_battle_index = (int)operation_data[2];
				start_bag = (int)operation_data[3];
				start_slot =(int)  operation_data[4];
				source_inventory = start_actor_battle_index<0 ? (moving_otherwindow_start_event !=null ? moving_otherwindow_start_event.inventory : other_inventory) :  GameLogic.actors[ party.battle_actors[start_actor_battle_index ]].inventory ;
			}


			if (source_inventory == null)
			{
				throw new NullReferenceException("source_inventory2");
			}
			// The whole stack is given: 5 arrows at the slot gives an amount_to_give of 5.
			int amount_to_give = source_inventory.count_at_slot(start_bag, start_slot);

			if ( from_actor_window)
			{
				if ( source_inventory.owner_actor == null)
				{
					animation_source_coords= other_window.get_global_cell_center_coords( slot_index);
				}
				else
				{
					if (actor_change_window == null) {
						throw new NullReferenceException("actor_change_window2");
					}
					animation_source_coords = actor_change_window.get_global_cell_center_coords( (int)operation_data[2]);
				}
			}
			else
			{
				if (origin_window == null) {
					throw new NullReferenceException("origin_window");			
				}
				animation_source_coords = origin_window.get_global_cell_center_coords( start_slot);
			}

			IEnumerable<Game_Inventory> summarize_inv = new List<Game_Inventory>();
			
			if (player_to_open_scene_inventory == null) {
				throw new NullReferenceException("player_to_open_scene_inventory");
			}

			// When the receiver's player has an open inventory scene, every member inventory of
			// every party gets the slot and blueprint callbacks. Otherwise on_item_added_to_player
			// handles the feedback.
			if ( player_to_open_scene_inventory.ContainsKey(receiver_actor.player_index ))
			{
				foreach( var game_party in GameLogic.parties){
					summarize_inv = summarize_inv.Concat( game_party.all_members.Select( m => ((Game_Actor)m).inventory) );
				}
				foreach( var inv in summarize_inv)
				{
					if (inv == null)
					{
						throw new NullReferenceException("inv");
					}
					inv.on_item_added_to_slot = on_item_added_to_slot;
					inv.on_blueprint_added_to_slot = on_blueprint_added_to_slot;
				}
			}
			else
				on_item_added_to_player(receiver_actor, item_to_give);

			if (receiver_actor?.party==null)
			{
				throw new NullReferenceException("receiver_actor?.party ");
			}
			
			// A real_gained above zero sends the flow to the leftover path below.
			int real_gained = receiver_actor.party.gain_item (item_to_give, amount_to_give , receiver_actor.battle_index );

			// A receiver belonging to another player is notified through rumble.
			if (receiver_actor.player_index!=player_index)
			{
				InputManager.rumbleOrNotify(receiver_actor.player_index,InputManager.NotificationType.Rumble20);
			}

			// The callbacks are detached right after the gain; summarize_inv stays empty when none
			// were attached.
			foreach( var inv2 in summarize_inv)
			{
				if (inv2 == null)
				{
					throw new NullReferenceException("inv2");
				}
				inv2.on_item_added_to_slot = null;
				inv2.on_blueprint_added_to_slot = null;
			}

			if (real_gained>0)
			{
				if (item_to_give == null) {
					throw new NullReferenceException("item_to_give");
				}

				// The leftover is dropped as map loot and the function returns early. The source
				// slot is emptied first.
				item_to_give.create_map_loot(real_gained, player, receiver_actor);
				source_inventory.remove_at_slot(start_bag, start_slot, amount_to_give);

				return false;
			}


			//track item feature change
			if (receiver_actor == null) {
				throw new NullReferenceException("receiver_actor");
			}

			// With several players and a different receiver, the tracked-item entry the receiver
			// ordered for this item is removed. The giver's list is checked first, then the other
			// players' lists, stopping at the first match.
			if (GameLogic.players.Length>1 && receiver_actor.player_index!=player_index)
			{

				bool already_tracked = false;

				//check first if the orderer receiver has already tracked this item

				already_tracked = remove_tracked_item_if_in_pl(receiver_actor, player);

				if (! already_tracked) //try to remove in the rest
				{
					foreach ( var other_player in GameLogic.players )
					{
						if (already_tracked ) break;

						if (other_player == null)
						{
							throw new NullReferenceException("pl");
						}
						if (other_player.tracked_Items != null)
						{					
							already_tracked = remove_tracked_item_if_in_pl(receiver_actor, other_player);
						}
					}
				}

				// The receiver's tracking is flagged as changed whether or not an entry was
				// removed.
				GameLogic.temp.player_tracking_change(receiver_actor.player_index, true);

			}

			// On this path the full stack is removed from the source slot.
			source_inventory.remove_at_slot(start_bag, start_slot, amount_to_give);


			if (sprite_move_to_destination == null) {
				throw new NullReferenceException("sprite_move_to_destination3");
			}

			if (player_to_open_scene_inventory == null) {
				throw new NullReferenceException("player_to_open_scene_inventory2");
			}

			if( sprite_move_to_destination.Count>0)
			{
				// The receiver's open scene gets the sprite and refreshes its inventory when it
				// arrives.
				if ( player_to_open_scene_inventory.ContainsKey(receiver_actor.player_index ))
				{
					var sprite = sprite_move_to_destination.Last();
					if (sprite == null) {
						throw new NullReferenceException("sprite2");
					}
					sprite.otherplayer_sceneinventory = player_to_open_scene_inventory[receiver_actor.player_index];
					sprite.destination_reached = player_to_open_scene_inventory[receiver_actor.player_index].on_inventory_changed;
				}
			}

			show_hotkey_suggestion(Inventory_Command.GiveTo, -1);
			return true;
		}

		/// <summary>
		/// Moves the stack at a slot into dest_inventory at dest_bag_index and removes the amount
		/// minus real_gained: with 10 at the slot and 3 returned, 7 are removed.
		/// </summary>
		public void give_item(int start_slot, int start_bag, Game_Inventory source_inventory, Game_BaseItem item, Game_Inventory dest_inventory, int dest_bag_index)
		{
			int amount_to_give = source_inventory.count_at_slot(start_bag, start_slot );
			int real_gained =dest_inventory.gain_item (item, amount_to_give , dest_bag_index,false,true);
			source_inventory.remove_at_slot(start_bag, start_slot, amount_to_give -real_gained);

		}

		/// <summary>
		/// Removes from pl's tracked list the first entry that matches selected_item's id and class
		/// and was ordered by receiver_actor's player. It then flags the tracking change for pl and
		/// returns true; it returns false when nothing matches.
		/// </summary>
		private bool remove_tracked_item_if_in_pl(Game_Actor receiver_actor, Game_Player pl)
		{
			if (pl.tracked_Items != null)
				for( int i = 0; i < pl.tracked_Items.Count  ; i  ++ )
				{
					var item_tracked = pl.tracked_Items[i];
					if( item_tracked != null &&
						item_tracked.item._item_id  == selected_item._item_id

						&& 	item_tracked.item._class == selected_item._class
						&& 	item_tracked.player_that_order_index == receiver_actor.player_index
					)
					{
						pl.tracked_Items.RemoveAt(i);
						
						GameLogic.temp.player_tracking_change(pl.player_index, true);
						GameLogic.temp.someone_add_remove_item_tracked = true;

						return true;
					}
				
				}
			return false;

		}



		
	}

	#pragma warning restore 114

}
