/*
 * Text-entry layer that renames the island, an actor, a map pin, or fills one string slot of a map
 * event. The caller chooses the target with a prepare overload before start. start then builds one
 * Window_ControlTextBox seeded with the current text and places it on screen. on_input_ok writes
 * the box's name back to the chosen target and closes; cancel, a click outside the box or START
 * close without writing.
 */
using System.Collections.Generic;
using System.Linq;

using System;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using Microsoft.Xna.Framework.Input;

namespace PELRILOR.Scene
{
	internal class SceneLayer_Name : SceneLayer_MenuBase
	{
		private NameInputMode nameInputMode;

		private int entity_id;

		private int max_char;

		private Game_World.MapPin pin;

		/// <summary>
		/// Slot in the event's string list. Slot 0 gets the name caption, and any other slot gets
		/// the description caption.
		/// </summary>
		private int string_index;

		private string player_custom_text;

		/// <summary>
		/// A new pin is added to the world's pin list only when the input is confirmed.
		/// </summary>
		private bool is_new;

		private Game_Actor actor;

		private Window_ControlTextBox controlTextBox;

		/// <summary>
		/// Its coordinates seed a new string record when the event has none.
		/// </summary>
		private Game_Event @event;

		internal override IEnumerable<Window_Base> get_all_windows()
		{
			yield return controlTextBox;
		}

		protected override void clear_all_windows()
		{
			controlTextBox = null;
		}

		public SceneLayer_Name(int player_index) : base(player_index)
		{
		}

		/// <summary>
		/// This overload leaves string_index at its previous value, which is 0 on a fresh layer.
		/// </summary>
		public void prepare(int entity_id, int max_char, NameInputMode nameInputMode)
		{
			this.nameInputMode = nameInputMode;
			this.entity_id = entity_id;
			this.max_char = max_char;
		}

		public void prepare(int entity_id, int max_char, NameInputMode nameInputMode, int string_index)
		{
			this.nameInputMode = nameInputMode;
			this.entity_id = entity_id;
			this.max_char = max_char;
			this.string_index = string_index;
		}

		/// <summary>
		/// string_index is copied from the pin, unlike the other overloads.
		/// </summary>
		public void prepare(int entity_id, int max_char, NameInputMode nameInputMode, Game_World.MapPin pin, bool new_pin)
		{
			this.nameInputMode = nameInputMode;
			this.entity_id = entity_id;
			this.max_char = max_char;
			this.pin = pin;
			string_index = pin.string_index;
			player_custom_text = pin.player_custom_text;
			is_new = new_pin;
		}

		/// <summary>
		/// Each mode seeds the box with the target's current text and its own caption. The box must
		/// exist before setBounds so that post_reposition includes it in transitions.
		/// </summary>
		internal override void start()
		{
			base.start();
			this.viewport.z = 205;
			Game_Strings.global_event_reference global_event_reference;
			Game_Strings.global_string_data global_string_data;
			string caption;
			switch (nameInputMode)
			{
				case NameInputMode.Island:
					controlTextBox = new Window_ControlTextBox(player_index, GameLogic.island.display_name, max_char, (string)DataBase.system.terms.vocab["insert_name_island"].name);
					break;

				case NameInputMode.Actor:
					actor = GameLogic.actors[entity_id];
					controlTextBox = new Window_ControlTextBox(player_index, actor, max_char, (string)DataBase.system.terms.vocab["insert_name_actor"].name);
					break;

				case NameInputMode.EventString:
					{
						// Key that identifies the event across islands and maps, rebuilt the same
						// way in on_input_ok.
						global_event_reference = new Game_Strings.global_event_reference
						{
							island_id = GameLogic.island.island_id,
							map_id = GameLogic.map.map_id,
							event_id = entity_id
						};
						global_string_data = null;
						if (GameLogic.strings != null)
						{
							global_string_data = GameLogic.strings[global_event_reference];
						}

						@event = GameLogic.map.events[entity_id];
						if (global_string_data == null)
						{
							global_string_data = new Game_Strings.global_string_data
							{
								x = (int)@event.x,
								y = (int)@event.y,
								data = new List<string>()
							};
							GameLogic.strings[global_event_reference] = global_string_data;
						}

						// Pads the list with empty strings until the slot exists. For example,
						// string_index 2 on an empty list adds three entries.
						while (global_string_data.data.Count < string_index + 1)
						{
							global_string_data.data.Add("");
						}

						caption = ((string_index != 0) ? ((string)DataBase.system.terms.vocab["insert_description_event"].name) : ((string)DataBase.system.terms.vocab["insert_name_event"].name));
						controlTextBox = new Window_ControlTextBox(player_index, global_string_data.data[string_index], max_char, caption);
						break;
					}

				case NameInputMode.PinString:
					{
						caption = (is_new ? ((string)DataBase.system.terms.vocab["insert_pin"].name) : ((string)DataBase.system.terms.vocab["insert_newname_pin"].name));
						if (pin.player_custom_text != null)
						{
							controlTextBox = new Window_ControlTextBox(player_index, pin.player_custom_text, max_char, caption);
						}
						else
						{
							controlTextBox = new Window_ControlTextBox(player_index, "", max_char, caption);
						}

						break;
					}
			}

			if (singleplayer)
			{
				window_spacing = 3;
			}
			int input_index = InputManager.player_to_input_index[base.player_index];
			// In multiplayer, the fixed positions below replace the placement from bounds.
			setBounds(input_index, controlTextBox.width, controlTextBox.width);
			if (parent_layer != null)
			{
				controlTextBox.z = viewport.z + 1;
			}

			// With more than one player, each box sits 90 px in from a side edge. Players 2 and 3
			// sit at render_height - 320, so on a 1080-high render their y is 760.
			if (GameLogic.players.Length > 1)
			{
				if (base.player_index == 0)
				{
					controlTextBox.SetXY(90, 80);
				}
				else if (base.player_index == 1)
				{
					controlTextBox.SetXY(GraphicSettings.render_width - controlTextBox.width - 90, 80);
				}
				else if (base.player_index == 2)
				{
					controlTextBox.SetXY(90, GraphicSettings.render_height - 400 + 80);
				}
				else
				{
					controlTextBox.SetXY(GraphicSettings.render_width - controlTextBox.width - 90, GraphicSettings.render_height - 400 + 80);
				}
			}
			else
			{
				controlTextBox.SetXY(bounds.x, bounds.y);
			}

			// Selects the box for this player and wires its OK and back events to the handlers
			// below.
			WindowManager.Select(base.player_index, controlTextBox);
			controlTextBox.on_ok_pressed += on_input_ok;
			controlTextBox.on_back_pressed += on_input_cancel;
		}

		/// <summary>
		/// The EventString record was created in start, so the lookup here finds it.
		/// </summary>
		public void on_input_ok()
		{
			Game_Strings.global_event_reference key;
			Game_Strings.global_string_data global_string_data;
			switch (nameInputMode)
			{
				case NameInputMode.Island:
					GameLogic.island.display_name = controlTextBox.name;
					break;

				case NameInputMode.Actor:
					actor.name = controlTextBox.name;
					break;

				case NameInputMode.EventString:
					key = new Game_Strings.global_event_reference
					{
						island_id = GameLogic.island.island_id,
						map_id = GameLogic.map.map_id,
						event_id = entity_id
					};
					global_string_data = GameLogic.strings[key];
					global_string_data.data[string_index] = controlTextBox.name;
					break;

				case NameInputMode.PinString:
					pin.player_custom_text = controlTextBox.name;
					if (is_new)
					{
						GameLogic.world.mapPins.Add(pin);
						// New pins are kept ordered by priority. List.Sort is not stable, so pins
						// with equal priority may change order.
						GameLogic.world.mapPins.Sort((Game_World.MapPin a, Game_World.MapPin b) => a.priority.CompareTo(b.priority));
					}
					break;
			}

			close(false);
		}

		public void on_input_cancel()
		{
			close(false);
		}

		protected override Window_Base getMainWindow()
		{
			return controlTextBox;
		}

		protected override bool there_is_active_window => controlTextBox != null;

		protected override Microsoft.Xna.Framework.Rectangle rectangle_scene => controlTextBox.rectangle;

		/// <summary>
		/// base.update runs first (transitions, hint fade), then cursor routing and accept/cancel.
		/// </summary>
		internal override void update()
		{
			base.update();
			update_cursor_movement();
			update_handling();
			if (InputManager.clicked_outside_window)
			{
				// The flag is cleared before cancelling so the click is not handled again.
				InputManager.clicked_outside_window = false;
				on_input_cancel();
			}
			// START goes through the box's own cancel action when the box exists, then this
			// player's input sleeps for 1.
			if (InputManager.press(player_index, Command.START))
			{
				if (controlTextBox != null)
				{
					controlTextBox.clicked_Annulla();
				}
				else
				{
					on_input_cancel();
				}

				InputManager.sleep(base.player_index, 1);
			}
		}
	}
}
