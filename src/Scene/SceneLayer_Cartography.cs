/*
 * Runs the in-game map screen for one player. start builds the cartography window with legend and
 * calendar sprites. Once the open transition finishes, ConfigureHandlers binds keys and touch
 * gestures to panning, zooming, pin filtering and pin editing. Holding Ctrl, or double-tapping,
 * shows a crosshair. Over empty ground a second pin command opens a name layer that creates a pin.
 * Over an existing pin it opens a yes/no prompt that detaches all map input until command_back
 * restores it. Each update turns mouse wheel and accumulated drag distance into zoom or icon-wheel
 * steps, and terminate stores the chosen icon index on the player before disposing the layer's
 * sprites and dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Windows;
using PELRILOR.Rpg;
using PELRILOR.Input;

namespace PELRILOR.Scene
{
	internal partial class SceneLayer_Cartography : SceneLayer_MenuBase
	{
		/// <summary>
		/// Yields the map window and the quest-name window; the second is built only in
		/// singleplayer, so callers can receive null for it.
		/// </summary>
		internal override IEnumerable<Window_Base> get_all_windows()
		{
			yield return main_window;
			yield return small_quest_window;
		}

		protected override void clear_all_windows()
		{
			main_window = null;
			small_quest_window = null;
		}
		#region Vars

		/// <summary>
		/// Map view whose Zoom, Offset_x_t/Offset_y_t and pixelsToTiles feed the pan, zoom and
		/// pin-position calculations in this class.
		/// </summary>
		Window_Cartography main_window;

		Window_QuestName small_quest_window;

		/// <summary>
		/// Index into list_icon_id for the pin icon being placed; start restores it from the player
		/// and terminate writes it back, so the choice survives closing the map.
		/// </summary>
		int icon_index_selected;
		bool creative_mode = false;
		/// <summary>
		/// Fractional part of the last pointer delta seen by drag_update.
		/// </summary>
		public Vector2 remainder = new Vector2();

		/// <summary>
		/// Filled only by the five-argument constructor as x, y, island id, scale; when present,
		/// start centers the map on it instead of restoring the last zoom.
		/// </summary>
		int[] preconfig_data = null;

		Drawing.Sprite instruction_sprite;
		Drawing.Sprite calendar_sprite;

		Drawing.Sprite sprite_fillrect = null;

		/// <summary>
		/// Pixel step for one crosshair move, also the gap between the crosshair and the icon wheel
		/// above it: 12+15 = 27 with zoom_ui, 12+6 = 18 otherwise.
		/// </summary>
		int crossair_move
		{
			get {
				if (Game.GameLogic.options.zoom_ui)
					return 24 / 2 + 15;
				else
					return 24 / 2 + 6;
				
			}
		}
		Drawing.Sprite crossair = null;
		/// <summary>
		/// Pin icons offered by the wheel, 35 entries; icon_index_selected indexes this list and
		/// refresh_icon_wheel wraps around its ends.
		/// </summary>
		List<int> list_icon_id = new List<int> {
				96,//address, point_of_interest, info-2
				155,//skull, danger
				163,//shipwreck
				202,//chest
				218,//tent, 

				234,//lighthouse
				336,//black diamond, 
				337,//purple diamond
				338,//green square
				339,//red cross

				363,//save point
				395,//shop
				411,//red bed
				576,//hole, exit

				//:/"Key___" vague symbol
				646,//X logo

				//:/Signpost___position symbol:
				648,//quest
				737,//NE - north east
				738,//E - east
				739,//SE - south east
				740,//S - south

				736,//<=not a position symbol
				698,//<--rock, red rock symblo
				158,//bug, 
				159,//ghost and skull
				238,//city

				944,// +x +y arrows - move
				945,// +x -y arrows
				946,// -x -y arrows
				947,// -x +y
				948,// +y

				949,// -y
				950,// +x
				951,// -x
				952,// random icon, radnom icon from random generator
				953,// free space
			};

		List<Drawing.Sprite> icon_wheel;
		Drawing.Sprite selector;

		/// <summary>
		/// Number of wheel slots drawn; refresh_icon_wheel puts the current selection in slot
		/// visible_icon_count / 2, the middle one for an odd count.
		/// </summary>
		int visible_icon_count = 5;
		/// <summary>
		/// Base pan step in pixels; it also sets the pin pick radius in find_pin_if_exist (24/2 =
		/// 12 px scaled to tiles) and the drag length per wheel step in manager_hor_drag.
		/// </summary>
		int delta_move_px = 24;
		/// <summary>
		/// Last Ctrl state seen by update, so the legend is redrawn only when Ctrl changes.
		/// </summary>
		bool old_pressed_ctrl = false;
		/// <summary>
		/// True while a crosshair made by double tap must stay shown without Ctrl; update hides the
		/// crosshair and wheel when this and Ctrl are both false.
		/// </summary>
		bool double_tap_create_crossair;
		/// <summary>
		/// Name-input layer opened to create a pin; manager_click will not add or remove pins while
		/// it has not terminated.
		/// </summary>
		SceneLayer_Name layer;
		#endregion vars
		/// <summary>
		/// Pin found under the crosshair when the delete prompt opens; delete_pin removes this
		/// exact instance from the world pin list.
		/// </summary>
		Game.Game_World.MapPin pin_temp;
		Window_Base message_window;
		Window_DB_HorzCommand yesno_pin_delete_window;

		public SceneLayer_Cartography(int player_index, int x, int y, int island_id, int scale)
			: base(player_index)
		{
			preconfig_data = new int[] { x, y, island_id, scale };
		}

		public SceneLayer_Cartography(int player_index)
			: base(player_index)
		{ }

		#region Layer methods
		internal override void dispose_main_viewport()
		{
			base.dispose_main_viewport();
		}

		internal override void start()
		{
			base.start();
			// Drawn above the map scene; the quick bar and, in singleplayer, the clock stop
			// reacting while the map is open, and begin_close re-enables the clock.
			viewport.z = 205;
			var sm = this.master_scene as Scene.Scene_Map;
			player.block_quick_bar(true);
			if (singleplayer)
				sm.clock_spriteset.interaction_enabled = false;

			#region Remember icon selected the last time the window was opened
			// -1 means nothing was saved yet, leaving the index at 0.
			if (player.saved_icon_index_selected_for_map != -1)
				icon_index_selected = player.saved_icon_index_selected_for_map;
			#endregion remember

			// Called before the window is built, so its first draw sees the refreshed fog of war.
			player.InsertExplorationPoint();
			Game.GameLogic.world.refresh_fogofwar();

			if (Game.GameLogic.options.zoom_windows) change_viewport_zoom_and_transform(new List<Drawing.Viewport>() { viewport });

			#region Window configure Player
			// Split screen: the window is capped at 544x400 or half the render size per axis, e.g.
			// a 960x540 render gives 480x270, and is placed in the bounds assigned to this
			// player's input slot.
			if (Game.GameLogic.players.Length > 1)
			{
				int max_width = Math.Min(544, Base.GraphicSettings.render_width / 2);
				int max_height = Math.Min(400, Base.GraphicSettings.render_height / 2);

				main_window = new Window_Cartography(0, 0, max_width, max_height);
				main_window.viewport = this.viewport;
				main_window.player_index = player_index;
				main_window.z = viewport.z + 1;
				main_window.transitionBehav = Drawing.TransitionBehaviour.openclose;

				var input_index = Input.InputManager.player_to_input_index[player_index];
				this.setBounds(input_index, main_window.width, main_window.height);
				main_window.x = bounds.x;
				main_window.y = bounds.y;
			}
			else
			{
				// Singleplayer takes the full render size as bounds; outside zoom_ui the window
				// sits 8 px under the quick bar instead of staying centered.
				setBounds(0, Base.GraphicSettings.render_width, Base.GraphicSettings.render_height);
				if (!creative_mode)
				{
					main_window = new Window_Cartography(0, 0, 544, 400);
					if (Input.InputManager.touch_friendly_ui || Base.ApplicationSettings.VerticalQuickBar)
					{
						main_window.transitionBehav = Drawing.TransitionBehaviour.left;
					}
					else
					{
						main_window.transitionBehav = Drawing.TransitionBehaviour.bottom;
					}
					main_window.viewport = this.viewport;
					main_window.center();
				}
				main_window.creative_mode = creative_mode;
				main_window.player_index = player_index;
				if (!creative_mode && !Game.GameLogic.options.zoom_ui)
					main_window.y = Game.GameLogic.rectangle_quick.bottom + 8;
			}
			#endregion
			// A preconfigured target wins over the zoom remembered from the previous opening.
			if (preconfig_data != null)
				main_window.cartography_center_at(preconfig_data[0], preconfig_data[1], preconfig_data[2], preconfig_data[3]);
			else
				main_window.Zoom = Game.GameLogic.temp.map_cartography_zoom;

			#region Instruction Sprite
			main_window.need_refresh = true;

			// The editor gets neither legend nor calendar; write_map_legend returns early while
			// instruction_sprite is null.
			if (!Base.ApplicationSettings.is_editor)
			{
				instruction_sprite = Drawing.Sprite.Create();
				instruction_sprite.viewport = this.viewport;
				instruction_sprite.z = main_window.z + 1;
				instruction_sprite.bitmap = new Game.AdvancedBitmap(196, 100);

				write_map_legend(false);

				// Anchored to the bottom-left of the window contents: y = contents top + contents
				// height - 100.
				instruction_sprite.x = (int)main_window.contents_pos.X;
				instruction_sprite.y = (int)main_window.contents_pos.Y + main_window.contents_height - instruction_sprite.bitmap.height;
				instruction_sprite.z = main_window.z + 1;
				main_window.add_child(instruction_sprite);
			#endregion


				#region calendar Sprite
				calendar_sprite = Drawing.Sprite.Create();
				calendar_sprite.viewport = this.viewport;
				calendar_sprite.z = main_window.z + 1;
				calendar_sprite.bitmap = new Game.AdvancedBitmap(196, 48);

				write_calendar();

				calendar_sprite.x = (int)main_window.contents_pos.X;
				// The calendar takes the top-left corner of the contents, above the legend.
				calendar_sprite.y = (int)main_window.contents_pos.Y;
				calendar_sprite.z = main_window.z + 1;
				main_window.add_child(calendar_sprite);
				#endregion
			}

			WindowManager.Select(player_index, main_window);

			// Touch layouts call hide_show_track for this player and, in survival mode, hide this
			// player's survival spriteset while the map is open.
			if (Input.InputManager.touch_friendly_ui)
			{
				if (sm != null) sm.hide_show_track(player_index, true);
				if (Game.GameLogic.IsSurvivalMode)
					sm.survival_spritesets[player_index].visible = false;
			}

			// Only singleplayer creates small_quest_window; get_all_windows, show_feedback and
			// begin_close therefore have to cope with it being null.
			if (singleplayer)
			{
				small_quest_window = new Window_QuestName(viewport);

				// se sta già visualizzando un messaggio
				if (sm.spriteset.is_questmessage_visible())
					small_quest_window.hide();
			}
		}

		/// <summary>
		/// Registers trigger bindings and, on touch, replaces the global gesture table. It runs
		/// after the open transition, on activate and from command_back, since deactivate and the
		/// delete prompt detach everything. The plain L, R and X handlers return false and do
		/// nothing while Ctrl is held, so only the Ctrl-modified pin bindings act on those combos.
		/// </summary>
		void ConfigureHandlers()
		{
			#region Ctrl

			Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, close_layer_ctrl, Command.Y).AddModifier(Command.CTRL), this);

			if (!Base.ApplicationSettings.is_editor)
			{
				Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, change_pin_mode, Command.X).AddModifier(Command.CTRL), this);
				Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, modify_pin, Command.B).AddModifier(Command.CTRL), this);
				Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, add_remove_pin, Command.C).AddModifier(Command.CTRL), this);
				Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, update_wheel, Command.L).AddModifier(Command.CTRL), this);
				Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, update_wheel, Command.R).AddModifier(Command.CTRL), this);
			}

			#endregion
			Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, change_zoom_plus, Command.L), this);
			Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, change_zoom_minus, Command.R), this);
			Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, center_map, Command.X), this);
			if (Base.ApplicationSettings.DebugMode)
				Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, toggle_FOW, Command.F9), this);
			Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, true, move_left, Command.LEFT), this);
			Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, true, move_right, Command.RIGHT), this);
			Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, true, move_up, Command.UP), this);
			Input.InputManager.AddHandler(new Input.TriggerOperation(player_index, true, move_down, Command.DOWN), this);

			if (Input.InputManager.touch_interaction_ui)
			{
				// Clearing drops every gesture handler registered before; deactivate clears the
				// table again and terminate removes this layer's entries.
				Input.InputManager.gesture_handlers.Clear();

				Input.InputManager.gesture_handlers.Add(GestureType.DoubleTap, manager_double_tap);
				Input.InputManager.gesture_handlers.Add(GestureType.Tap, manager_tap);
				Input.InputManager.gesture_handlers.Add(GestureType.HorizontalDrag, manager_hor_drag);
				Input.InputManager.gesture_handlers.Add(GestureType.DragComplete, manager_drag);

				Input.InputManager.gesture_handlers.Add(GestureType.Pinch, manager_pinch);
				Input.InputManager.gesture_handlers.Add(GestureType.PinchComplete, manager_pinchcomplete);
			}
		}

		void toggle_sprites()
		{
			if (instruction_sprite != null)
				instruction_sprite.visible = !instruction_sprite.visible;
		}

		double set_zoom_movement = -1;
		/// <summary>
		/// Pinch zoom, ignored while the crosshair is shown. The first moving sample only records
		/// finger distance and pixelsToTiles as a baseline; later samples derive offset = current
		/// distance / (start distance * start pixelsToTiles) and map it to a zoom level.
		/// </summary>
		void manager_pinch(GestureSample obj)
		{
			if (crossair != null && crossair.visible) return;

			if (obj.Delta != Vector2.Zero || obj.Delta2 != Vector2.Zero)//NOTA: aggiungendo delta2 quando rimane fermo senza toccare lo schermo qualcosa di strano accade
			{
				if (!pinch_started)
				{
					starting_pinch_lenght = (obj.Position2 - obj.Position).Length();
					starting_pinch_pixelsToTiles = main_window.pixelsToTiles;
					pinch_started = true;
					return;
				}

				var zoom_scale = starting_pinch_lenght / (obj.Position2 - obj.Position).Length() * starting_pinch_pixelsToTiles;

				double new_zoom = 1;
				var offset = 1 / zoom_scale;
				// With a starting pixelsToTiles of 1, spreading to twice the distance gives offset
				// 2 and zoom 4-2 = 2; pinching to half gives offset 0.5 and zoom 1/1+2.5 = 3.5;
				// both formulas give 3 at offset 1. A result outside 1..max_zoom leaves Zoom
				// unchanged.
				if (offset >= 1)
					new_zoom = 1 - offset + 3;
				else
					new_zoom = 1 / (offset * 2) + 2.5;

				if (new_zoom <= main_window.max_zoom && new_zoom >= 1)
					main_window.Zoom = Base.Mathf.Clamp((float)new_zoom, 1, main_window.max_zoom);//1 - 2 = 0.5x, 0.5 - 4 = 1x, 0.5 - 8 = 2x, 0.5 - 16 = 3x,
			}
		}

		/// <summary>
		/// Resets pinch state so the next pinch takes a fresh baseline.
		/// </summary>
		void manager_pinchcomplete(GestureSample obj)
		{
			set_zoom_movement = -1;
			starting_pinch_lenght = 0;
			pinch_started = false;
		}

		/// <summary>
		/// Drag end discards leftover fractional wheel movement.
		/// </summary>
		void manager_drag(GestureSample obj)
		{
			drag_movement = 0;
		}

		double drag_movement = 0;
		bool pinch_started = false;
		double starting_pinch_lenght = 0, starting_pinch_pixelsToTiles;
		/// <summary>
		/// A horizontal drag outside an open delete prompt dismisses it. With the crosshair shown,
		/// each 24 px of drag adds one wheel step to drag_movement, e.g. 60 px adds 2.5, which
		/// update turns into 2 steps while keeping 0.5.
		/// </summary>
		void manager_hor_drag(GestureSample obj)
		{
			var pos = Vector2.Transform(obj.Position, viewport.inverse_draw_transform);
			if (yesno_pin_delete_window != null && yesno_pin_delete_window.visible
				&& !yesno_pin_delete_window.rectangle.Contains(pos))
			{
				command_back();//close windows
			}
			else if (crossair != null && crossair.visible)
			{
				var delta = obj.Delta;

				var deltax = delta.X;
				var deltai = (deltax / delta_move_px);
				drag_movement += deltai;
			}
		}
		/// <summary>
		/// Tap radius in pixels around the crosshair; taps farther away leave pin mode.
		/// </summary>
		int max_distance_for_adding_pin = 64;
		void manager_tap(GestureSample obj)
		{
			manager_click(obj.Position);
		}

		void manager_double_tap(GestureSample obj)
		{
			manager_double_click(obj.Position);
		}

		/// <summary>
		/// Tap handling in viewport coordinates; taps outside the map window are ignored. Order
		/// matters: an open delete prompt is dismissed first, then a tap far from an existing
		/// crosshair hides it and restores double tap (add_remove_pin removes that handler), and
		/// only a near tap with no name layer running adds or removes a pin.
		/// </summary>
		bool manager_click(Vector2 pos)
		{
			var pos2 = Vector2.Transform(pos, viewport.inverse_draw_transform);

			if (!main_window.rectangle.Contains(pos2)) return false;

			max_distance_for_adding_pin = 64;
			if (yesno_pin_delete_window != null && yesno_pin_delete_window.visible
				&& !yesno_pin_delete_window.rectangle.Contains(pos2))
			{
				command_back();//close windows
			}
			else if (crossair != null
						&& (new Vector2(crossair.x, crossair.y) - pos2).Length() > max_distance_for_adding_pin)
			{
				double_tap_create_crossair = false;
				crossair.visible = false;
				write_map_legend(Input.InputManager.press(player_index, Command.CTRL));

				if (!Input.InputManager.gesture_handlers.ContainsKey(GestureType.DoubleTap))
					Input.InputManager.gesture_handlers.Add(GestureType.DoubleTap, manager_double_tap);

				return false;
			}
			else if (crossair != null && crossair.visible
				&& (layer == null || layer.is_terminated)
				)
			{
				add_remove_pin();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Double tap enters pin mode at the tap point and immediately runs add_remove_pin, which
		/// opens the wheel over empty ground or the delete prompt over a pin; creative mode and
		/// taps outside the window are ignored.
		/// </summary>
		bool manager_double_click(Vector2 pos)
		{
			if (!main_window.rectangle.Contains(Vector2.Transform(pos, viewport.inverse_draw_transform))) return false;
			if (creative_mode)
				return false;

			var pos2 = Vector2.Transform(pos, viewport.inverse_draw_transform);
			Base.MyDebug.WriteLine(string.Format("double tap {0}, {1}, pos {2}", pos.X, pos.Y, pos2), Base.MyDebug.LogFlags.General);

			create_crossair((int)pos2.X, (int)pos2.Y);
			// create_crossair places the sprite only when it first creates it, so a reused
			// crosshair is moved here.
			crossair.x = (int)pos2.X;
			crossair.y = (int)pos2.Y;
			add_remove_pin();
			// Keeps the crosshair and wheel shown in update even though Ctrl is not held.
			double_tap_create_crossair = true;
			write_map_legend(true);

			return true;
		}

		/// <summary>
		/// Bound to F9 only in DebugMode; flips fog-of-war drawing and forces a redraw.
		/// </summary>
		bool toggle_FOW()
		{
			main_window.show_FOW = !main_window.show_FOW;
			main_window.need_refresh = true;
			return true;
		}

		/// <summary>
		/// Drops all of this layer's input bindings and touch gestures; activate rebuilds them
		/// through ConfigureHandlers.
		/// </summary>
		internal override void deactivate()
		{
			Input.InputManager.DetachAllHandlersFrom(this, player_index, true);
			if (Input.InputManager.touch_interaction_ui)
				Input.InputManager.gesture_handlers.Clear();
			if (main_window != null)
				main_window.refresh();

			base.deactivate();
		}

		/// <summary>
		/// Throws when main_window is gone, reporting whether the layer has already terminated;
		/// otherwise reselects the window if needed and rebinds input.
		/// </summary>
		internal override void activate()
		{
			if (main_window == null)
				throw new NullReferenceException(String.Format("Main Window, scenelayer is terminated = {0}", terminated));

			main_window.need_refresh = true;
			if (!main_window.selected)
				WindowManager.Select(player_index, main_window);

			ConfigureHandlers();

			base.activate();
		}

		/// <summary>
		/// Redraws the control hints upward from the bottom of the 196x100 bitmap: the k-th line
		/// from the bottom is drawn at height - size*k. Hybrid virtual gamepad users get touch
		/// hints, two lines with the crosshair shown and three otherwise; others get four plain
		/// lines, or with Ctrl five lines on a fixed 20 px pitch, so the top one lands at 100 -
		/// 20*5 = 0.
		/// </summary>
		void write_map_legend(bool ctrl_pressed)
		{
			if (instruction_sprite == null)
				return;
			instruction_sprite.bitmap.clear();

			var btmap = (Game.AdvancedBitmap)instruction_sprite.bitmap;
			TermList commands = DataBase.system.terms.commands;
			TermList platform = DataBase.system.terms.platform;
			var _pi = player_index;
			int size = btmap.font.size;
			if (Input.InputManager.favoriteInput[player_index] == Input.InputMode.VirtualGamepad_Hybrid)
			{
				if (crossair != null && crossair.visible)
				{
					btmap.draw_text_ex(2, btmap.height - size * 2, String.Format("{0}: {1}", commands["drag"], commands["map_choose_pin"]),
						btmap.width - 2, 24, 0);

					btmap.draw_text_ex(2, btmap.height - size * 1, String.Format("{0}: {1}",
						commands["tap"],
						commands["map_add_rem_pin"]
						), btmap.width - 2, 24, 0);
				}
				else
				{
					btmap.draw_text_ex(2, btmap.height - size * 3, String.Format("{0}: {1}",
						commands["drag"],
						commands["map_pan"]), btmap.width - 2, 24, 0);
					btmap.draw_text_ex(2, btmap.height - size * 2, String.Format("{0}: {1}",
						commands["pinch"],
						commands["map_zoom"]), btmap.width - 2, 24, 0);
					btmap.draw_text_ex(2, btmap.height - size * 1, String.Format("{0}: {1}",
						commands["double_tap"],
						commands["map_pin_mode"]), btmap.width - 2, 24, 0);
				}
				return;
			}

			if (!ctrl_pressed)
			{
				btmap.draw_text_ex(2, btmap.height - size * 4, String.Format("{0} {1}", Game.GameTextHelper.convert_hotkey(_pi, Command.Move),
					commands["map_pan"]), btmap.width - 2, 24, 0);
				btmap.draw_text_ex(2, btmap.height - size * 3, String.Format("{0} {1}", Game.GameTextHelper.convert_hotkey(_pi, Command.X),
					commands["map_center"]), btmap.width - 2, 24, 0);
				btmap.draw_text_ex(2, btmap.height - size * 2, String.Format("{0}{1} {2}", Game.GameTextHelper.convert_hotkey(_pi, Command.L), Game.GameTextHelper.convert_hotkey(_pi, Command.R),
					commands["map_zoom"]), btmap.width - 2, 24, 0);
				btmap.draw_text_ex(2, btmap.height - size * 1, String.Format("{0} {1}", Game.GameTextHelper.convert_hotkey(_pi, Command.CTRL),
					commands["map_pin_mode"]), btmap.width - 2, 24, 0);
			}
			else
			{
				size = 20;
				btmap.draw_text_ex(2, btmap.height - size * 5, Game.GameTextHelper.convert_hotkey(_pi, Command.Move) + (" \\}" + String.Format("{0}", commands["map_move_cursor"])),
					btmap.width - 2, 24, 0);
				btmap.draw_text_ex(2, btmap.height - size * 4, Game.GameTextHelper.convert_hotkey(_pi, Command.X) + (" \\}" + String.Format("{0}", commands["map_mode_pin"])),
					btmap.width - 2, 24, 0);
				btmap.draw_text_ex(2, btmap.height - size * 3, Game.GameTextHelper.convert_hotkey(_pi, Command.C) + (" \\}" + String.Format("{0}", commands["map_add_rem_pin"])),
					btmap.width - 2, 24, 0);
				btmap.draw_text_ex(2, btmap.height - size * 2, Game.GameTextHelper.convert_hotkey(_pi, Command.B) + (" \\}" + String.Format("{0}", commands["map_change_text"])),
					btmap.width - 2, 24, 0);
				btmap.draw_text_ex(2, btmap.height - size * 1, Game.GameTextHelper.convert_hotkey(_pi, Command.L) + Game.GameTextHelper.convert_hotkey(_pi, Command.R) + ("\\}" + String.Format("{0}", commands["map_choose_pin"])),
					btmap.width - 2, 24, 0);
			}
		}

		/// <summary>
		/// Draws the calendar_gameday_format and calendar_weekday strings after game escape codes
		/// are expanded for this player, the second one font height below the first.
		/// </summary>
		private void write_calendar()
		{
			PELRILOR.Game.AdvancedBitmap btmap = (PELRILOR.Game.AdvancedBitmap)calendar_sprite.bitmap;
			var str = PELRILOR.Game.CompiledRegexGame.convert_escape_characters_game(PELRILOR.Rpg.Vocab.get_ex("calendar_gameday_format"), player_index);
			btmap.draw_text_ex(2, 0, str, btmap.width - 2, 24, 0);
			str = PELRILOR.Game.CompiledRegexGame.convert_escape_characters_game(PELRILOR.Rpg.Vocab.get_ex("calendar_weekday"), player_index);
			btmap.draw_text_ex(2, 1 * btmap.font.size, str, btmap.width - 2, 24, 0);
		}
		/// <summary>
		/// Saves the wheel selection for the next opening, releases input and gestures, restores
		/// the pause handlers unless pause is deactivated, and disposes the crosshair, wheel,
		/// background, selector, dialog and legend sprites.
		/// </summary>
		internal override void terminate()
		{
			old_touches.Clear();
			player.saved_icon_index_selected_for_map = icon_index_selected;
			Input.InputManager.DetachAllHandlersFrom(this, player_index, true);
			base.terminate();
			Game.GameLogic.temp.gui_visibility_changed = true;
			double_tap_create_crossair = false;
			Input.InputManager.gesture_handlers.Remove(GestureType.DoubleTap);
			Input.InputManager.gesture_handlers.Remove(GestureType.Tap);
			if (!Input.InputManager.pause_deactivated)
				Input.InputManager.add_handlers_pause();
			Input.InputManager.gesture_handlers.Remove(GestureType.HorizontalDrag);
			Input.InputManager.gesture_handlers.Remove(GestureType.DragComplete);
			Input.InputManager.gesture_handlers.Remove(GestureType.Pinch);
			Input.InputManager.gesture_handlers.Remove(GestureType.PinchComplete);

			if (crossair != null)
			{
				crossair.dispose();
				crossair = null;
			}
			if (icon_wheel != null)
			{
				foreach (Drawing.Sprite item in icon_wheel)
				{
					if (item != null)
						item.dispose();
				}
				icon_wheel.Clear();
				icon_wheel = null;
			}
			if (sprite_fillrect != null)
			{
				sprite_fillrect.dispose();
				sprite_fillrect = null;
			}
			if (selector != null)
			{
				selector.dispose();
				selector = null;
			}
			if (yesno_pin_delete_window != null)
			{
				yesno_pin_delete_window.dispose();
				yesno_pin_delete_window = null;
			}
			if (instruction_sprite != null)
				instruction_sprite.dispose();
			instruction_sprite = null;
			if (calendar_sprite != null)
				calendar_sprite.dispose();
			calendar_sprite = null;
			if (message_window != null)
			{
				// Disposed children are cleaned from the message window before the window itself
				// is disposed.
				message_window.cleanup_disposed_children();
				message_window.dispose();
			}
			message_window = null;
		}

		/// <summary>
		/// Only the map window is updated here; the delete prompt is updated at the start of
		/// update.
		/// </summary>
		internal override void update_all_windows()
		{
			main_window.update();
		}


		/// <summary>
		/// Lays the wheel slots in a row centered on the crosshair x and above it by its height
		/// plus crossair_move. Without zoom_ui a crosshair at x 300 gives slots at 240, 264, 288,
		/// 312, 336; with zoom_ui the pitch is 36. Throws NullReferenceException when
		/// create_icon_wheel or create_crossair has not run yet.
		/// </summary>
		void refresh_icon_wheel()
		{
			if (icon_wheel == null)
				throw new NullReferenceException("Icon Wheel");

			if (crossair == null)
				throw new NullReferenceException("crossair");

			if (sprite_fillrect == null)
				throw new NullReferenceException("sprite_fillrect");

			if (selector == null)
				throw new NullReferenceException("selector");

			if (list_icon_id == null)
				throw new NullReferenceException("list_icon_id");

			var icon_for_group = (visible_icon_count - 1) / 2;
			var part_value = -icon_for_group;

			int starting_pos;
			if (Game.GameLogic.options.zoom_ui)
				starting_pos = crossair.x - (visible_icon_count * (24 + 24 / 2) / 2);
			else
				starting_pos = crossair.x - (visible_icon_count * 24 / 2);
			sprite_fillrect.x = starting_pos;
			sprite_fillrect.y = crossair.y - crossair.height - crossair_move - 2;
			for (int i = 0; i < visible_icon_count; i++)
			{
				if (icon_wheel[i] == null)
					throw new NullReferenceException("icon_wheel[i]");

				if (Game.GameLogic.options.zoom_ui)
					icon_wheel[i].x = starting_pos + (24 + 24 / 2) * i;
				else
					icon_wheel[i].x = starting_pos + 24 * i;
				icon_wheel[i].y = crossair.y - crossair.height - crossair_move;
				icon_wheel[i].z = crossair.z;

				// Slot i shows entry icon_index_selected + i - 2, so the middle slot holds the
				// selection and receives the selector; indexes wrap once, e.g. selection 0 shows
				// entries 33, 34, 0, 1, 2.
				int ind = icon_index_selected + i - visible_icon_count / 2;//-1 == last
				if (ind == icon_index_selected)
				{
					selector.x = icon_wheel[i].x;
					selector.y = icon_wheel[i].y;
					selector.z = icon_wheel[i].z;
				}
				// Opacity falls off from the middle: the cosine term gives 256 at the center,
				// 96+160*0.707 = 209 one slot out and 96 at the edges.
				icon_wheel[i].opacity = 96 + (int)(160 * Math.Cos((float)part_value / (float)icon_for_group * Math.PI / 2));
				part_value++;

				if (ind < 0)
					ind = ind + list_icon_id.Count;
				if (ind >= list_icon_id.Count)
					ind = ind - list_icon_id.Count;

				int icon_id = list_icon_id[ind];

				icon_wheel[i].src_rect_set(Base.IconSet.rect(icon_id));
				icon_wheel[i].update();
			}
		}
		/// <summary>
		/// Does nothing before create_icon_wheel; otherwise shows or hides icons, background and
		/// selector together.
		/// </summary>
		void visible_wheel(bool visibility)
		{
			if (icon_wheel == null) return;

			foreach (var item in icon_wheel)
			{
				item.visible = visibility;
			}
			sprite_fillrect.visible = visibility;
			selector.visible = visibility;

		}

		#endregion

		#region properties
		protected override bool base_creative_mode { get { return creative_mode; } }
		#endregion

		#region Update
		/// <summary>
		/// Per frame: the delete prompt updates, the mouse wheel steps the icon wheel while the
		/// crosshair is shown or zooms otherwise, then base update runs. Nothing further happens
		/// while a blocking window is open for this player. After that come cancel/close, the
		/// legend refresh on Ctrl change, drag-driven wheel steps and crosshair visibility.
		/// </summary>
		internal override void update()
		{
			if (yesno_pin_delete_window != null)
				yesno_pin_delete_window.update();
			
			if (Input.InputManager.mouse_wheel != 0)
			{
				if (crossair != null && crossair.visible)
				{
					//NOTA: mouse_wheel must be inverted from handled up and handled down. however, because the mechanics is not correctly implemented, it doesn't have the same result of expected.
					//      so I set drag_movement to positive movement for scrolling up and to negative movement of scrolling down.
					//      with this result there is a definitive behaviour:	when you scroll up (bring it in the center of the display) the movement should go positive and the icon_wheel should go ++ (next)
					//												when you scroll down (moving it down to the display), the movement should go negative and the icon_wheel shoud go --(previous)
					drag_movement = -Input.InputManager.mouse_wheel;
				}
				else
				{
					if (Input.InputManager.mouse_wheel > 0)//zoom_in
					{
						//-=1 = -1/11*3. where 3 is the delta movement for each zoom factor
						var zoom = main_window.Zoom;
						// Zoom moves by wheel/11, e.g. a reading of 11 lowers Zoom by 1; a result
						// outside 1..max_zoom is dropped, and the current Zoom is stored so the
						// next opening restores it.
						zoom -= Input.InputManager.mouse_wheel / 11f;
						if (zoom <= main_window.max_zoom && zoom >= 1)
							main_window.Zoom = Base.Mathf.Clamp((float)zoom, 1, main_window.max_zoom);
						Game.GameLogic.temp.map_cartography_zoom = main_window.Zoom;
						main_window.need_refresh = true;
					}
					else if (Input.InputManager.mouse_wheel < 0)
					{
						var zoom = main_window.Zoom;
						zoom -= Input.InputManager.mouse_wheel / 11f;// -=1 = -1/11*3. where 3 is the delta movement for each zoom factor
						if (zoom <= main_window.max_zoom && zoom >= 1)
							main_window.Zoom = Base.Mathf.Clamp((float)zoom, 1, main_window.max_zoom);
						Game.GameLogic.temp.map_cartography_zoom = main_window.Zoom;
						main_window.need_refresh = true;
					}
				}
			}

			base.update();

			if (Game.Game_Temp.player_blocking_windows[player_index] != null)
				return;

			var pressed_ctrl = Input.InputManager.press(player_index, Command.CTRL);

			#region press b and exit
			// Cancel, Start, the M key or a click outside the window: with the crosshair shown
			// this only clears double-tap mode, so the crosshair hides below once Ctrl is not
			// held; otherwise the map closes.
			if ((!pressed_ctrl && Input.InputManager.trigger(player_index, Command.B, true))
				|| Input.InputManager.trigger(player_index, Command.START, true)
				|| Input.InputManager.keyboardTrigger(player_index, Microsoft.Xna.Framework.Input.Keys.M)
				|| Input.InputManager.clicked_outside_window
				)
			{
				Sound.play_cancel();
				Input.InputManager.clicked_outside_window = false;
				if (crossair != null && crossair.visible)
				{
					//Skip the delete point option with ctrl. but if touch_interaction is enabled it's delete is also a double press
					double_tap_create_crossair = false;
					write_map_legend(Input.InputManager.press(player_index, Command.CTRL));

					if (!Input.InputManager.gesture_handlers.ContainsKey(GestureType.DoubleTap))
						Input.InputManager.gesture_handlers.Add(GestureType.DoubleTap, manager_double_tap);
				}
				else
				{
					close_layer(Vector2.Zero);
				}
			}
			#endregion

			if (old_pressed_ctrl != pressed_ctrl && !Base.ApplicationSettings.is_editor)
			{
				write_map_legend(pressed_ctrl);
				old_pressed_ctrl = pressed_ctrl;
			}

			// Truncates toward zero, e.g. 2.5 gives 2 and -1.7 gives -1; any full step builds or
			// advances the wheel, and drag_wheel_movement subtracts the steps it consumes.
			int change_pin_id = Math.Sign(drag_movement) * (int)Math.Abs(drag_movement);
			if (change_pin_id != 0)
			{
				create_icon_wheel();
				visible_wheel(true);
				refresh_icon_wheel();
			}

			// Holding Ctrl shows the crosshair; it is placed at the window center only when first
			// created and keeps its last position after that. The editor map and an open delete
			// prompt suppress it.
			if (pressed_ctrl
				&& yesno_pin_delete_window == null
				&& !Game.GameLogic.map.is_editor
				)//muovi c'è icon_wheel
			{
				create_crossair(main_window.rectangle.Center.X, main_window.rectangle.Center.Y);
			}
			else if (!double_tap_create_crossair)
			{
				// Without Ctrl and outside double-tap mode, the crosshair and wheel are hidden
				// every frame.
				if (crossair != null)
					crossair.visible = false;
				if (icon_wheel != null)
					visible_wheel(false);
			}
		}



		/// <summary>
		/// Ctrl+B: opens a PinString name layer for the pin under the crosshair. find_pin only
		/// builds a probe whose coordinates are used to look up the stored pin, and event pins are
		/// not returned by that lookup apart from its two listed icon ids.
		/// </summary>
		bool modify_pin()
		{
			if (crossair == null) return false;
			var pin = find_pin();
			var work_pin = find_pin_if_exist(pin.X, pin.Y, pin.island_id);
			if (work_pin != null)
			{
				Sound.play_ok();

				pin = work_pin;
				var namescene = new Scene.SceneLayer_Name(player_index);
				namescene.prepare(0, 20, Rpg.NameInputMode.PinString, pin, false);
				SceneManager.add_layer(namescene);

				main_window.need_refresh = true;

				return true;
			}
			return false;
		}
		/// <summary>
		/// Ctrl+L / Ctrl+R: the first press builds the wheel; later presses step it in the
		/// direction of the held L or R inside create_icon_wheel.
		/// </summary>
		bool update_wheel()
		{
			create_icon_wheel();
			visible_wheel(true);
			refresh_icon_wheel();
			return true;
		}
		/// <summary>
		/// Ctrl+X cycles the shared pin filter 0, 1, 2, 3, 0 and shows the vocab name of the new
		/// value through show_feedback with 1.5.
		/// </summary>
		bool change_pin_mode()
		{
			Game.GameLogic.temp.cartography_pin_filter++;
			if (Game.GameLogic.temp.cartography_pin_filter >= 4)
				Game.GameLogic.temp.cartography_pin_filter = 0;
			main_window.need_refresh = true;

			var m = "";
			Sound.play_ok();
			switch (Game.GameLogic.temp.cartography_pin_filter)
			{
				case 0:
					m += Vocab.get("change_pin_allpin");//0
					break;
				case 1:
					m += Vocab.get("change_pin_nopin");//1
					break;
				case 2:
					m += Vocab.get("change_pin_playerpin");//2
					break;
				case 3:
					m += Vocab.get("change_pin_gamepin");//3
					break;
			}
			var text = String.Format(Vocab.get("change_pin_mode_"), m);//change pin mode
			main_window.show_feedback(text, 1.5f);

			return true;
		}
		public override bool quickbar_hidden()
		{
			return false;
		}
		/// <summary>
		/// Loads the Crosshair system bitmap once and centers its origin so x,y is the crosshair
		/// center; later calls only make it visible and do not use posx/posy.
		/// </summary>
		void create_crossair(int posx, int posy)
		{
			if (crossair == null)
			{
				Drawing.Bitmap cross = Drawing.GraphicCache.system("Crosshair");

				crossair = Drawing.Sprite.Create();
				crossair.viewport = this.viewport;
				crossair.bitmap = cross;
				crossair.z = main_window.z + 1;
				crossair.ox = crossair.width / 2;
				crossair.oy = crossair.height / 2;
				crossair.x = posx;
				crossair.y = posy;
				if (Game.GameLogic.options.zoom_ui)
				{
					crossair.zoom_x = 1.5f;
					crossair.zoom_y = 1.5f;
				}
			}
			else
			{
				crossair.visible = true;
			}
		}

		/// <summary>
		/// Ctrl+C or tap. With filter 1 active it only switches the filter to 0 and reports that,
		/// returning false. Over empty ground the first call shows the wheel and the next one,
		/// while the selector is visible, opens a name layer that creates the pin. Over an existing
		/// pin it opens the yes/no delete prompt.
		/// </summary>
		bool add_remove_pin()
		{
			if (crossair == null) return false;
			// Double tap stays unregistered until manager_click or cancel dismisses the crosshair.
			Input.InputManager.gesture_handlers.Remove(GestureType.DoubleTap);
			if (Game.GameLogic.temp.cartography_pin_filter == 1
				|| Game.GameLogic.temp.cartography_pin_filter == 1
				)
			{
				Sound.play_ok();
				Game.GameLogic.temp.cartography_pin_filter = 0;
				main_window.need_refresh = true;
				var text = String.Format(Vocab.get("change_pin_mode_"), Vocab.get("change_pin_allpin"));
				main_window.show_feedback(text, 1.5f);
				return false;
			}

			var pin = find_pin();
			pin_temp = find_pin_if_exist(pin.X, pin.Y, pin.island_id);
			if (pin_temp == null)
			{
				if (yesno_pin_delete_window != null && yesno_pin_delete_window.visible)
					command_back();
				if (icon_wheel == null || !selector.visible)
				{
					create_icon_wheel();
					visible_wheel(true);
					refresh_icon_wheel();
				}
				else
				{
					Sound.play_ok();
					#region Zoom
					// At Zoom 2 or more the map recenters on the new pin at scale 2 and the
					// crosshair moves to the window center to follow it; island id 0 is passed as
					// -1.
					if (main_window.Zoom >= 2)
					{
						int island_id = pin.island_id;
						if (island_id == 0)
							island_id = -1;
						main_window.cartography_center_at(pin.X, pin.Y, island_id, 2);
						Game.GameLogic.temp.map_cartography_zoom = main_window.Zoom;
						crossair.x = main_window.rectangle.Center.X;
						crossair.y = main_window.rectangle.Center.Y;
						refresh_icon_wheel();
						main_window.need_refresh = true;
					}
					#endregion

					layer = new Scene.SceneLayer_Name(player_index);
					layer.prepare(0, 20, Rpg.NameInputMode.PinString, pin, true);
					SceneManager.add_layer(layer);
				}
			}
			else
			{
				Sound.play_ok();

				Input.InputManager.gesture_handlers.Remove(GestureType.Tap);
				visible_wheel(false);

				// Text and buttons each use a 300x50 window; the text is centered in bounds then
				// lifted by its own height, and the buttons sit right under it.
				int line_height = 50;

				if (message_window != null)
				{
					message_window.dispose();
					message_window = null;
				}
				
				message_window = new Window_Base(0, 0, 300, line_height, player_index);
				message_window.z = main_window.z + 5;
				string desc = DataBase.system.terms.commands["cartography_deletepin"].name.localization;
				string com_yes_str = DataBase.system.terms.commands["cartography_deletepin_yes"].name.localization;
				string com_no_str = DataBase.system.terms.commands["cartography_deletepin_no"].name.localization;

				var lines = message_window.TextWrap(desc, message_window.contents_width);
				for (int i = 0; i < lines.Count; i++)
					message_window.draw_text_ex(0, i * message_window.line_height, lines[i], message_window.contents_width, message_window.line_height, 1, false);

				message_window.viewport = viewport;

				if (yesno_pin_delete_window != null)
				{
					yesno_pin_delete_window.dispose();
					yesno_pin_delete_window = null;
				}

				Input.InputManager.sleep(player_index, 5);

				yesno_pin_delete_window = new Window_DB_HorzCommand(new WindowCommand[2] {
						new WindowCommand(com_yes_str, ":Yes"),
						new WindowCommand(com_no_str, ":No")
					}, 0, 0, 300, line_height, 0, player_index);
				yesno_pin_delete_window.set_handler(":Yes", delete_pin);
				yesno_pin_delete_window.set_handler(":No", command_back);
				yesno_pin_delete_window.y = message_window.y + line_height;
				yesno_pin_delete_window.viewport = viewport;
				yesno_pin_delete_window.z = message_window.z + 5;
				yesno_pin_delete_window.active = true;
				yesno_pin_delete_window.selected = true;
				main_window.active = false;

				message_window.center(bounds);
				yesno_pin_delete_window.center(bounds);
				message_window.y -= message_window.height;
				yesno_pin_delete_window.y = message_window.bottom;

				#region handlers I/O
				// All map bindings stay detached while the prompt is open; command_back rebinds
				// them.
				Input.InputManager.DetachAllHandlersFrom(this, player_index, true);
				#endregion
			}
			main_window.need_refresh = true;

			return true;
		}

		/// <summary>
		/// Pans the map by finger movement while the crosshair is hidden. Each touch is matched to
		/// its stored copy by Id. A released touch is dropped, and ind-- keeps the loop on the next
		/// entry. A moved touch replaces its copy and pans by the difference, inverted so the map
		/// follows the finger: moving 10 px right gives deltax -10 and move_left(10).
		/// </summary>
		protected override void update_mouse_touch_movement()
		{
			if (Input.InputManager.clicked_outside_window) return;//can't drag on map and this function use first_touches that is busy with onclick outside of main window

			foreach (var item in Input.InputManager.game_space_touches)
			{
				for (int ind = 0; ind < old_touches.Count; ind++)
				{
					var old_touch = old_touches[ind];
					if (old_touch.Id == item.Id)
					{
						//test first touch
						bool outside = false;
						foreach (var first_touch in first_touches)
						{
							// Movement is ignored when a remembered first touch began outside the
							// window but still on screen.
							outside = touchPos_outside_rect(first_touch.Position) && first_touch.Position.X > 0 && first_touch.Position.Y > 0 && first_touch.Position.X < Base.GraphicSettings.render_width && first_touch.Position.Y < Base.GraphicSettings.render_height;
							if (outside)
								break;
						}

						if (item.State == TouchLocationState.Released)
						{
							old_touches.Remove(old_touch);
							ind--;
						}
						else if (old_touch.Position != item.Position && !outside)
						{
							if (crossair == null || !crossair.visible)
							{
								old_touches.Remove(old_touch);
								old_touches.Add(item);

								if (item.State == TouchLocationState.Invalid)
									break;

								float deltax = old_touch.Position.X - item.Position.X;
								float deltay = old_touch.Position.Y - item.Position.Y;

								if (deltay > 0)
									move_down(Math.Abs(deltay));
								else if (deltay < 0)
									move_up(Math.Abs(deltay));
								if (deltax > 0)
									move_right(Math.Abs(deltax));
								else if (deltax < 0)
									move_left(Math.Abs(deltax));
							}
						}
					}
				}

				// New presses are tracked; first_touches holds at most two, since it is cleared
				// when a third would be added.
				if (item.State == TouchLocationState.Pressed)
				{
					old_touches.Add(item);

					if (first_touches.Count > 1)
						first_touches.Clear();

					first_touches.Add(item);
				}
			}
		}
		#endregion

		#region Transition Override
		#region Overridable
		/// <summary>
		/// Input is bound only after the open transition; touch UIs also get a back button 10 px
		/// left of the window, vertically centered.
		/// </summary>
		protected override void OnTransitionInFinished()
		{
			base.OnTransitionInFinished();

			if (Input.InputManager.touch_friendly_ui)
			{
				create_back_sprite();
				positionate_back_sprite(main_window.x - back_sprite.width - 10, main_window.y + main_window.height / 2 - back_sprite.height / 2);
			}

			ConfigureHandlers();
		}
		#endregion

		#endregion

		#region Delete Pin

		/// <summary>
		/// Closes and disposes the delete prompt and its text window, both of which must exist,
		/// reactivates the map window, sleeps this player's input for 30 and rebinds the handlers
		/// detached by add_remove_pin.
		/// </summary>
		void command_back()
		{
			yesno_pin_delete_window.close();
			yesno_pin_delete_window.dispose();
			yesno_pin_delete_window = null;

			message_window.close();
			message_window.dispose();
			message_window = null;

			main_window.activate(true);
			Input.InputManager.sleep(player_index, 30);
			ConfigureHandlers();
		}

		/// <summary>
		/// Yes button: removes pin_temp from the world pin list, then closes the prompt.
		/// </summary>
		void delete_pin()
		{
			PELRILOR.Game.GameLogic.world.mapPins.Remove(pin_temp);
			main_window.need_refresh = true;
			main_window.active = true;
			command_back();

		}
		#endregion
	}
}
