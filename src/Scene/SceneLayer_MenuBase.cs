/*
 * Turns per-player input into cursor calls on whichever window currently owns a movable cursor,
 * shows a single fading hint sprite, places the layer on screen and plays window transitions when
 * the layer closes. Each frame, update_cursor_movement and update_handling read input and call the
 * virtual *_pressed handlers, and each of these looks up its target through
 * window_with_movable_cursor. Placement goes through setBounds, which runs reposition and then
 * post_reposition. post_reposition builds the WindowTransitionManager only once, from the windows
 * that are non-null at that moment. update advances transitions and refreshes the transitioning
 * flag, and begin_close waits for the transition out before closing and optionally pushing the
 * next layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace PELRILOR.Scene
{
	public abstract class SceneLayer_MenuBase : SceneLayer_Base_Linearized
	{
		/// <summary>
		/// The only hint on screen: show_hint_text disposes the previous sprite before it stores a
		/// new one.
		/// </summary>
		public Sprite hint_sprite;
		/// <summary>
		/// Frames the hint stays at full opacity before update_hint_sprite starts fading it;
		/// dispose_hint_sprite resets it to 0.
		/// </summary>
		public int hint_timer;
		/// <summary>
		/// Pixel gap used as the screen-edge margin in setBounds and as the hint margin; derived
		/// layers change it in start before placing themselves.
		/// </summary>
		protected int window_spacing = 6;
		protected bool holding_shift;
		/// <summary>
		/// Copy of transitionManager.transitioning, refreshed at the top of update, so derived
		/// update methods can skip input while windows animate.
		/// </summary>
		protected bool transitioning;
		/// <summary>
		/// Added to the centred position only in single-player placement.
		/// </summary>
		protected int scene_offset_x;
		protected int scene_offset_y;
		List<Sprite> state_sprites = new List<Sprite>();
		
		protected bool closing_to_map;
		/// <summary>
		/// Created lazily by post_reposition and disposed in terminate.
		/// </summary>
		protected WindowTransitionManager transitionManager;
		/// <summary>
		/// Window that hints are drawn on when a call does not name one.
		/// </summary>
		protected abstract PELRILOR.Windows.Window_Base getMainWindow();

		public SceneLayer_MenuBase(int player_index) : base(player_index)
		{
		}


		/// <summary>
		/// Only one key is handled per frame, in this else-if order, so holding LEFT hides any
		/// RIGHT or UP press. repeat decides whether to act this frame, and the result of trigger
		/// is passed on as the wrap flag.
		/// </summary>
		internal void update_cursor_movement()
		{
			// Shift is always read from input slot 0, whatever player_index is.
			holding_shift = InputManager.press(0, Command.SHIFT);
			
			if (InputManager.repeat(player_index, Command.LEFT))
			{
				this.left_pressed(InputManager.trigger(player_index, Command.LEFT, false));
			}
			else if (InputManager.repeat(player_index, Command.RIGHT))
			{
				this.right_pressed(InputManager.trigger(player_index, Command.RIGHT, false));
			}
			else if (InputManager.repeat(player_index, Command.UP))
			{
				this.up_pressed(InputManager.trigger(player_index, Command.UP, false));
			}
			else if (InputManager.repeat(player_index, Command.DOWN))
			{
				this.down_pressed(InputManager.trigger(player_index, Command.DOWN, false));
			}
			else if (InputManager.repeat(player_index, Command.R))
			{
				pgdown_pressed();
			}
			else if (InputManager.repeat(player_index, Command.L))
			{
				pgup_pressed();
			}
			else if (InputManager.keyClick(Keys.Home))
			{
				home_pressed();
			}
			else if (InputManager.keyClick(Keys.End))
			{
				end_pressed();
			}
			else if (InputManager.keyClick(Keys.Tab))
			{
				tab_pressed(holding_shift);
			}
		}

		/// <summary>
		/// Accept takes priority over cancel. Returns the handler's result, or false when neither
		/// was pressed.
		/// </summary>
		protected bool update_handling()
		{
			if (InputManager.trigger(player_index, Command.C, true))
			{
				return on_accept_pressed();
			}
			else if (InputManager.trigger(player_index, Command.B, true))
			{
				return on_cancel_pressed();
			}
			return false;
		}

		/// <summary>
		/// Returns the first window from get_all_windows that is selected and implements
		/// IMovableCursor, or null. An inactive window is skipped unless it is a Window_DB_Base
		/// with a popup that is not among this layer's windows: a popup_window outside the list, or
		/// a popup_windows_rpg list with at least one entry outside it. An inactive parent with
		/// such a popup still receives input.
		/// </summary>
		private IMovableCursor window_with_movable_cursor()
		{
			// Snapshot taken once so the Contains checks below search the same set the loop walks.
			Window_Base[] non_null_windows = get_all_windows().ToArray();
			foreach (var window in non_null_windows)
			{
				if (window != null)
				{
					if (!window.active) {
						var db_window = window as Window_DB_Base;
						if (db_window == null || (db_window.popup_window == null && (db_window.popup_windows_rpg == null || db_window.popup_windows_rpg.Count == 0))
						    || db_window.popup_window != null && non_null_windows.Contains(db_window.popup_window))
						{
							continue;
						}
						else if (db_window.popup_windows_rpg != null && db_window.popup_windows_rpg.Count > 0)
						{
							var all_shown = db_window.popup_windows_rpg.All(w => non_null_windows.Contains(w));
							if (all_shown) continue;
						}
					
					}
					if (window != null && window.selected && window is IMovableCursor)
					{
						return window as IMovableCursor;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// A null cursor window means nothing consumed the press, reported as false.
		/// </summary>
		protected virtual bool on_accept_pressed()
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor == null) return false;
			return mCursor.on_accept_pressed();
		}

		protected virtual bool on_cancel_pressed()
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor == null) return false;
			return mCursor.on_cancel_pressed();
		}

		protected virtual void up_pressed(bool wrap)
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor != null) mCursor.cursor_up(wrap, holding_shift);
		}

		protected virtual void down_pressed(bool wrap)
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor != null) mCursor.cursor_down(wrap, holding_shift);
		}

		protected virtual void left_pressed(bool wrap)
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor != null) mCursor.cursor_left(wrap, holding_shift);
		}

		protected virtual void right_pressed(bool wrap)
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor != null)
			{
				mCursor.cursor_right(wrap, holding_shift);
			}
		}


		protected virtual bool pgdown_pressed()
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor == null) return false;
			return mCursor.cursor_pagedown(holding_shift);
		}

		protected virtual bool pgup_pressed()
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor == null) return false;
			return mCursor.cursor_pageup(holding_shift);
		}
		
		/// <summary>
		/// Empty defaults; derived layers override these to use Home and End.
		/// </summary>
		protected virtual void home_pressed()
		{

		}

		protected virtual void end_pressed()
		{

		}

		/// <summary>
		/// The parameter shadows the holding_shift field, so callers choose the shift state passed
		/// on.
		/// </summary>
		protected virtual void tab_pressed(bool holding_shift)
		{
			IMovableCursor mCursor = window_with_movable_cursor();
			if (mCursor != null) mCursor.tab_pressed(holding_shift);
		}

		public override void show_feedback(string text, int posx = -1)
		{
			show_hint_text(text, posx);
		}

		/// <summary>
		/// Width -1 makes create_hint_sprite use the full layer width.
		/// </summary>
		protected void show_hint_text(string text, int posx = -1)
		{
			dispose_hint_sprite();
			hint_sprite = create_hint_sprite(text, null, -1, colored: true, posx: posx, size_height: 24);
		}

		protected virtual void dispose_hint_sprite()
		{
			hint_timer = 0;
			if (hint_sprite == null) return;
			hint_sprite.dispose();
			hint_sprite = null;
		}

		/// <summary>
		/// A size_width of -1 becomes bounds.width, so bounds must be set before the first hint.
		/// </summary>
		protected Sprite create_hint_sprite(string text, Window_Base window = null,
			int size_width = -1,
			bool colored = true, int posx = -1, int size_height = 24)
		{
			var _window = window != null ? window : getMainWindow();
			if (size_width == -1)
			{
				size_width = bounds.width;
			}

			return _window.create_hint_sprite(text, size_width, window_spacing,
				colored: colored, posx: posx, size_height: size_height);
		}

		/// <summary>
		/// Always spans the full layer width, with window_spacing as margin.
		/// </summary>
		protected List<Sprite> create_hint_sprites_on_more_lines(string text, bool overlap,
			Window_Base window = null)
		{
			var _window = window != null ? window : getMainWindow();
			var size_width = bounds.width;
			return _window.create_hint_sprites_on_more_lines(text, size_width, window_spacing, overlap);
		}

		/// <summary>
		/// The virtual gamepad lock is released only when the current scene is a Scene_Map with
		/// exactly one layer. The hint is disposed after base.terminate.
		/// </summary>
		internal override void terminate()
		{
			if (transitionManager != null)
			{
				transitionManager.dispose();
				transitionManager = null;
			}
			var map_scene = SceneManager.scene as Scene_Map;
			if (map_scene != null && map_scene.layers.Count == 1)
			{
				InputManager.remove_virtualgamepad_lock("SCENELAYER_LOCK");
			}
			base.terminate();
			dispose_hint_sprite();
		}

		/// <summary>
		/// Transitions advance before base.update, so the flag is current for the rest of the
		/// frame.
		/// </summary>
		internal override void update()
		{
			if (transitionManager != null && transitionManager.transitioning)
			{
				transitionManager.UpdateTransitions();
				this.transitioning = true;
			}else
			{
				this.transitioning = false;
			}
			base.update();
			update_hint_sprite();
		}
		
		/// <summary>
		/// After hint_timer runs out, opacity drops 3 per frame and the sprite is disposed at 3 or
		/// less; from 255 that takes 84 frames.
		/// </summary>
		protected virtual void update_hint_sprite()
		{
			if (hint_sprite == null) return;
			if (hint_timer > 0)
			{
				hint_timer--;
				return;
			}
			hint_sprite.opacity -= 3;
			if (hint_sprite.opacity <= 3)
			{
				dispose_hint_sprite();
			}
		}

		/// <summary>
		/// Single-player centres the layer. Multiplayer uses cindex as a quadrant: 0 is top-left, 1
		/// top-right, 2 bottom-left and 3 bottom-right, each inset by window_spacing. The shift
		/// flags tell reposition which way the layer grows away from its corner.
		/// </summary>
		internal void setBounds(int cindex, int scene_width, int scene_height)
		{
			int x;
			int y;
			bool x_shift_right = true;
			bool y_shift_down = true;
			if (singleplayer)
			{
				x = (GraphicSettings.render_width - scene_width) / 2 + scene_offset_x;
				if (InputManager.touch_zoom_ui)
				{
					// Top margin of the zoomed scene in screen pixels, kept at least
					// window_spacing, then mapped back to unzoomed coordinates around the screen
					// centre. Example: height 720, scene 400, zoom 1.5 gives a margin of 60 and y
					// = (60 - 360) / 1.5 + 360 = 160.
					float max_height = (GraphicSettings.render_height - scene_height * (this.viewport.zoom)) / 2;
					y = (int)((Math.Max(window_spacing, max_height) - GraphicSettings.render_height/2) / viewport.zoom) + GraphicSettings.render_height / 2
						+ scene_offset_y;
				}
				else
				{
					y = (GraphicSettings.render_height - scene_height) / 2 + scene_offset_y;
				}
			}
			else
			{
				if (cindex < 2)
				{
					y = this.window_spacing;
					y_shift_down = true;
				}
				else
				{
					y = GraphicSettings.render_height - scene_height - this.window_spacing;
					y_shift_down = false;
				}

				if (cindex % 2 == 0)
				{
					x = this.window_spacing;
					x_shift_right = true;
				}
				else
				{
					// Example: render_width 1280, scene_width 544 and spacing 6 give x = 730.
					x = GraphicSettings.render_width - scene_width - this.window_spacing;
					x_shift_right = false;
				}
			}
			setBounds(x, y, scene_width, scene_height, x_shift_right, y_shift_down);
		}

		/// <summary>
		/// Order matters: bounds must be stored before reposition reads them, and post_reposition
		/// needs the windows to exist before it builds the transition manager.
		/// </summary>
		internal virtual void setBounds(int x, int y, int scene_width, int scene_height, bool x_shift_right = true, bool y_shift_down = true)
		{
			this.bounds.set(x, y, scene_width, scene_height);
			this.reposition(x_shift_right, y_shift_down);
			this.post_reposition();
		}
		
		/// <summary>
		/// Restores the player's last selection when no control is selected.
		/// </summary>
		internal void fix_null_selected_control()
		{
			if (Control.selected_control(player_index) == null)
			{
				Control.reselect_last(player_index);
			}
		}

		protected virtual void reposition(bool x_shift_right, bool y_shift_down)
		{
		}
		
		/// <summary>
		/// Runs only on the first call. Windows created after the manager exists are not added to
		/// its transitions.
		/// </summary>
		protected void post_reposition()
		{
			if (transitionManager == null)
			{
				var windows = get_all_windows().Where(x => x != null);
				transitionManager = new WindowTransitionManager(windows);
				transitionManager.onTransitionInFinished += OnTransitionInFinished;
			}
		}

		protected virtual void OnTransitionInFinished()
		{
			//do nothing by default
		}

		/// <summary>
		/// The back sprite goes at once, while closing waits for the transition out, or happens
		/// immediately when there is no manager. Opening the survival inventory next also turns off
		/// the player's party states on the map.
		/// </summary>
		public virtual void begin_close(bool KeepUIHidden = false, SceneLayer_Base next_scene = null)
		{
			if (back_sprite != null) {
				back_sprite.dispose();
				back_sprite = null;
			}
			Action finished = delegate ()
			{
				close(KeepUIHidden);
				if (next_scene != null)
				{
					SceneManager.add_layer(next_scene);
					if (next_scene is SceneLayer_Inventory2 && GameLogic.IsSurvivalMode)
					{
						var map = SceneManager.scene as Scene_Map;
						if (map != null)
						{
							map.toggle_party_states_for_player(player_index, false, false);
						}
					}
				}
			};
			if (transitionManager != null)
			{
				transitionManager.onTransitionOutFinished = finished;
				transitionManager.StartTransitionOut();
			}
			else
			{
				finished?.Invoke();
			}
		}
	}
	
}
