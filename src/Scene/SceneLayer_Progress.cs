/*
 * Shows progress for one player in up to two steps, a statistics window and then a completion
 * window. only_statistics leaves out the completion window, while only_progress leaves out
 * statistics and shows completion at once. Otherwise completion is created hidden, and update
 * shows it once statistics has been disposed. The layer closes when statistics is gone with no
 * completion window, or when completion asks to end; from the inventory it returns there. In
 * single-player the clock's interaction is off while this is open.
 */
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.SpriteSet;
using PELRILOR.Windows;

namespace PELRILOR.Scene
{
	public class SceneLayer_Progress : SceneLayer_MenuBase
	{
		Window_ProgressStatistic window_progressStatistic;
		Window_ProgressCompletion window_progressCompletion;

		internal override IEnumerable<Window_Base> get_all_windows() {
			yield return window_progressStatistic;
			yield return window_progressCompletion;
		}

		protected override void clear_all_windows() {
			this.window_progressStatistic = null;
			this.window_progressCompletion = null;
		}

		bool only_statistics;
		bool only_progress;
		bool individual;
		bool from_inventory;

		public SceneLayer_Progress(int player_index, bool only_statistics, bool only_progress = false, bool individual = false, bool from_inventory = false) : base(player_index) {
			this.only_statistics = only_statistics;
			this.only_progress = only_progress;
			this.individual = individual;
			this.from_inventory = from_inventory;
		}

		public override bool move_survival()
		{
			return false;
		}

		/// <summary>
		/// Multiplayer only. Windows go to the corner for the input index: 0 top-left, 1 top-right,
		/// 2 bottom-left, 3 bottom-right. Other indices and single-player keep the centred
		/// position.
		/// </summary>
		void place(int player_index)
		{
			int input_index = InputManager.player_to_input_index[player_index];
			if (GameLogic.players.Length > 1)
			{
				if (input_index == 0)
				{
					window_progressStatistic.x = 0;
					window_progressStatistic.y = 0;
					window_progressCompletion.x = 0;
					window_progressCompletion.y = 0;
				}
				else if (input_index == 1)
				{
					window_progressStatistic.x = GraphicSettings.render_width - window_progressStatistic.width;
					window_progressStatistic.y = 0;
					window_progressCompletion.x = GraphicSettings.render_width - window_progressCompletion.width;
					window_progressCompletion.y = 0;
				}
				else if (input_index == 2)
				{
					window_progressStatistic.x = 0;
					window_progressStatistic.y = GraphicSettings.render_height - window_progressStatistic.height;
					window_progressCompletion.x = 0;
					window_progressCompletion.y = GraphicSettings.render_height - window_progressCompletion.height;
				}
				else if (input_index == 3)
				{
					window_progressStatistic.x = GraphicSettings.render_width - window_progressStatistic.width;
					window_progressStatistic.y = GraphicSettings.render_height - window_progressStatistic.height;
					window_progressCompletion.x = GraphicSettings.render_width - window_progressCompletion.width;
					window_progressCompletion.y = GraphicSettings.render_height - window_progressCompletion.height;
				}
			}
		}

		public override void begin_close(bool KeepUIHidden, SceneLayer_Base next_scene = null)
		{
			base.begin_close(KeepUIHidden, next_scene);
			// Clock interaction is turned back on only in single-player, when closing with no next
			// layer.
			if (next_scene == null && singleplayer)
			{
				((Scene_Map)master_scene).clock_spriteset.interaction_enabled = true;
			}
		}

		internal override void start()
		{
			base.start();
			// Placed above the base viewport's z of 200.
			viewport.z = 206;
			if (GameLogic.options.zoom_windows)
			{
				change_viewport_zoom_and_transform(new List<Viewport> { viewport });
			}
			// From the inventory only this player's progression is refreshed; otherwise every
			// player's is.
			if (from_inventory)
			{
				GameLogic.statistics[player_index].RefreshProgression(); //this will refresh stats only for current player
			}
			else
			{
				foreach (Game_Player player in GameLogic.players)
				{
					GameLogic.statistics[player.player_index].RefreshProgression(); //this will refresh stats for all players
				}
			}

			var scene_map = master_scene as Scene_Map;

			// Blocks this player's quick bar while the layer is open.
			player.block_quick_bar(true);
			if (singleplayer)
			{
				scene_map.clock_spriteset.interaction_enabled = false;
			}

			if (!only_progress)
			{
				window_progressStatistic = new Window_ProgressStatistic(player_index, individual);
				window_progressStatistic.transitionBehav = TransitionBehaviour.openclose;
				window_progressStatistic.viewport = viewport;
				window_progressStatistic.visible = true;
				window_progressStatistic.selected = true;
				window_progressStatistic.activate();
				window_progressStatistic.center();
			}

			if (!only_statistics)
			{
				window_progressCompletion = new Window_ProgressCompletion(player_index, individual);
				// Without only_progress, the completion window keeps its default transition, is
				// not activated and stays hidden until statistics closes.
				if (only_progress)
				{
					window_progressCompletion.transitionBehav = TransitionBehaviour.openclose;
				}
				window_progressCompletion.viewport = viewport;
				window_progressCompletion.center();
				if (only_progress)
				{
					window_progressCompletion.activate();
				}
				window_progressCompletion.visible = only_progress;
			}
			// Corner placement runs after centring, so in multiplayer it overrides the centre.
			if (from_inventory)
			{
				place(player_index);
			}
			post_reposition();
		}

		protected override void OnTransitionInFinished()
		{
			base.OnTransitionInFinished();
		}

		protected override bool there_is_active_window
		{
			get
			{
				// Every term checks its window for null, so either window may be missing.
				return ((window_progressStatistic != null && window_progressStatistic.active) ||
						 (window_progressCompletion != null && window_progressCompletion.active) ||
						 (window_progressCompletion != null && window_progressCompletion.options_window != null));
			}
		}

		protected override Rectangle rectangle_scene
		{
			get
			{
				// The hit-test area follows the front window: the options window first, then
				// visible statistics, then completion. It is Empty when none exists.
				if (window_progressCompletion != null && window_progressCompletion.options_window != null)
				{
					return window_progressCompletion.options_window.rectangle;
				}
				else if (window_progressStatistic != null && window_progressStatistic.visible)
				{
					return window_progressStatistic.rectangle;
				}
				else if (window_progressCompletion != null)
				{
					return window_progressCompletion.rectangle;
				}
				return Rectangle.Empty;
			}
		}

		internal override void update()
		{
			base.update();
			// base.update runs first; during transitions nothing else is handled.
			if (transitioning)
			{
				return;
			}

			// The completion window is absent with only_statistics, so it is checked first.
			if (window_progressCompletion != null && window_progressCompletion.options_window != null)
			{
				window_progressCompletion.options_window.update();
			}

			// An outside click closes the front window: statistics if present, otherwise the
			// completion options, or else the completion window itself.
			if (InputManager.clicked_outside_window)
			{
				InputManager.clicked_outside_window = false;
				if (window_progressStatistic != null)
				{
					window_progressStatistic.on_cancel_pressed();
					return;
				}
				else if (window_progressCompletion != null)
				{
					if (window_progressCompletion.options_window != null)
					{
						window_progressCompletion.on_option_cancel();
						return;
					}
					else
					{
						window_progressCompletion.on_cancel_pressed();
						return;
					}
				}
			}

			// When statistics has closed, the layer closes if there is no completion window.
			// Otherwise completion is shown and opened with a transition, the back sprite moves
			// beside it and its close button is selected.
			if (window_progressStatistic != null && window_progressStatistic.disposed)
			{
				window_progressStatistic = null;
				if (window_progressCompletion == null)
				{
					begin_close(from_inventory);
					return;
				}
				window_progressCompletion.visible = true;
				window_progressCompletion.open();
				window_progressCompletion.transitionBehav = TransitionBehaviour.openclose; //the first window to arrive at progressStatistics has no transition, this replace it
				transitionManager.AfterPrepare(window_progressCompletion);
				if (back_sprite != null)
				{
					positionate_back_sprite(window_progressCompletion.x - back_sprite.width - 10, window_progressCompletion.y + window_progressCompletion.height / 2 - back_sprite.height / 2);
				}
				window_progressCompletion.selected = true;
				Control.ForceSelect(player_index, window_progressCompletion.close_button);
			}

			// When completion asks to end, the layer closes, and returns to a new inventory layer
			// when it was opened from there.
			if (window_progressCompletion != null && window_progressCompletion.termination_requested)
			{
				SceneLayer_Base next_layer = null;
				if (from_inventory)
				{
					next_layer = SceneManager.create_inventory_layer_from_sublayer(player_index, true, false, -1);
				}
				begin_close(from_inventory, next_scene: next_layer);
			}

			// Cursor movement runs only when update_handling returns false.
			if (!update_handling())
			{
				update_cursor_movement();
			}
		}

		internal override void terminate()
		{
			// Windows are nulled after disposal, so the base dispose pass skips them.
			if (!only_statistics)
			{
				if (window_progressCompletion != null)
				{
					window_progressCompletion.dispose();
					window_progressCompletion = null;
				}
			}
			if (window_progressStatistic != null)
			{
				window_progressStatistic.dispose();
				window_progressStatistic = null;
			}

			InputManager.DetachAllHandlersFrom(this, player_index);
			base.terminate();
		}

		/// <summary>
		/// Returns null once statistics has been cleared, or when only_progress is set.
		/// </summary>
		protected override Window_Base getMainWindow()
		{
			return window_progressStatistic;
		}
	}
}
