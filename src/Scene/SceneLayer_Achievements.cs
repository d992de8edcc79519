/*
 * Shows one achievements window for one player on top of the master scene, and lets the player
 * edit tracked items through that window's track-edit child. start builds the window and moves the
 * player's message window onto this layer's viewport at depth 210. terminate puts the message
 * window back and applies any track edits still pending. Each update first handles cancel input,
 * then sets up a newly present track-edit window; both its ok and its cancel run the same
 * line-limit check before the edit is applied and closed. Cancelling with no edit open closes the
 * layer, and it returns to the inventory when it was opened from there.
 */
using System.Collections.Generic;
using PELRILOR.Drawing;
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.SpriteSet;
using PELRILOR.Windows;
using System.Linq;

namespace PELRILOR.Scene
{
    public class SceneLayer_Achievements : SceneLayer_MenuBase
    {
        /// <summary>
        /// Created in start and cleared by clear_all_windows. rectangle_scene, update and the
        /// tracking methods read it without a null check, so they rely on start having run.
        /// </summary>
        Window_Achievements window_achievements;
        /// <summary>
        /// When true, cancelling opens a new inventory layer as the next scene and closes with
        /// KeepUIHidden set.
        /// </summary>
        bool from_inventory;
        /// <summary>
        /// Null when the master scene is not a Scene_Map; start and terminate then skip the
        /// message-window depth changes.
        /// </summary>
        Scene_Map scene_map;

        internal override IEnumerable<Window_Base> get_all_windows()
        {
            yield return window_achievements;
        }

        protected override void clear_all_windows()
        {
            this.window_achievements = null;
        }

        public SceneLayer_Achievements(int player_index, bool from_inventory) : base(player_index)
        {
            this.from_inventory = from_inventory;
        }

        public override void begin_close(bool KeepUIHidden, SceneLayer_Base next_scene = null)
        {
            base.begin_close(KeepUIHidden, next_scene);
        }

        internal override void start()
        {
            base.start();
            scene_map = master_scene as Scene_Map;
            // While the layer is open, the message window is drawn in this layer's viewport at
            // depth 210; terminate hands it back to the map's own viewport and z.
            if (scene_map != null && scene_map.message_windows[player_index] != null)
            {
                scene_map.message_windows[player_index].set_depth_params(viewport, 210);
            }
            if (GameLogic.options.zoom_windows)
            {
                change_viewport_zoom_and_transform(new List<Viewport> { viewport });
            }
            // Centred horizontally at 550 wide: with render_width 1280, x = 640 - 275 = 365. This
            // position is then replaced by bounds a few lines below.
            window_achievements = new Window_Achievements(player_index, GraphicSettings.render_width / 2 - (550 / 2), 86, 550, 423, viewport);
            window_achievements.player_index = player_index;
            window_achievements.openness = 255;
            window_achievements.visible = true;
            window_achievements.activate();
            window_achievements.select(0);
            window_achievements.transitionBehav = TransitionBehaviour.openclose;
            int input_index = InputManager.player_to_input_index[player_index];
            // setBounds gets the input index and the window size, and the window is then moved to
            // bounds.x and bounds.y.
            this.setBounds(input_index, window_achievements.width, window_achievements.height);

            window_achievements.SetXY(bounds.x, bounds.y);
        }

        protected override void OnTransitionInFinished()
        {
            base.OnTransitionInFinished();
            if (InputManager.touch_friendly_ui)
            {
                create_back_sprite();
                // The back sprite sits 10 pixels left of the window and is centred on the window's
                // height.
                positionate_back_sprite(window_achievements.x - back_sprite.width - 10, window_achievements.y + window_achievements.height / 2 - back_sprite.height / 2);
            }
        }

        protected override bool there_is_active_window
        {
            get
            {
                return window_achievements != null;
            }
        }

        protected override Rectangle rectangle_scene
        {
            get
            {
                // Touch hit tests use this rectangle, so while the track-edit window is visible
                // only taps inside it count as inside the scene.
                if (window_achievements.window_trackedit != null && window_achievements.window_trackedit.visible)
                {
                    return window_achievements.window_trackedit.rectangle;
                }
                else
                {
                    return window_achievements.rectangle;
                }
            }
        }

        internal override void update()
        {
            // During transitions only the base update runs, so no cancel input is read.
            if (transitioning)
            {
                base.update();
                return;
            }
            if (InputManager.trigger(player_index, Input.Command.B) || InputManager.trigger(player_index, Input.Command.START) ||
                InputManager.clicked_outside_window)
            {
                Sound.play_cancel();
                // The shared flag is cleared here so one outside click is consumed only once.
                if (InputManager.clicked_outside_window)
                {
                    InputManager.clicked_outside_window = false;
                }
                // A visible track-edit window takes the cancel itself; the layer closes only when
                // no edit window is showing.
                if (window_achievements.window_trackedit != null && window_achievements.window_trackedit.visible)
                {
                    window_achievements.window_trackedit.process_cancel_from_scene();
                }
                else
                {
                    on_cancel_pressed();
                }
            }

            base.update();
            // Sets up any newly present track-edit window before that window is updated below.
            update_pos_trackwindow();
            if (window_achievements.window_trackedit != null)
            {
                window_achievements.window_trackedit.update();
            }
        }
        /// <summary>
        /// With the touch-friendly UI this returns false, which makes the base start pass true as
        /// the third reposition argument; otherwise it passes false.
        /// </summary>
        public override bool move_track_right()
        {
            if (InputManager.touch_friendly_ui)
            {
                return false;
            }
            else
            {
                return true;
            }

        }
        /// <summary>
        /// Handles both ok and cancel of the edit window. If there are too many tracked lines, it
        /// shows a hint at the window's x and a buzzer, and the edit stays open. Otherwise it
        /// applies the changes, records the tracking change for this player, sets the global flag,
        /// refreshes the list and closes the edit window.
        /// </summary>
        private void on_tracking_ok_cancel()
        {
            if (Window_TrackEdit.over_max_lines(window_achievements.window_trackedit.tracked_Items, window_achievements.window_trackedit.myorders))
            {
                show_hint_text(DataBase.system.terms.vocab["adv_too_many_trackedItems"].name, window_achievements.x);
                Sound.play_buzzer();
            }
            else
            {
                modify_add_remove_items_from_player_track();
                GameLogic.temp.player_tracking_change(player_index);
                GameLogic.temp.someone_add_remove_item_tracked = true;
                Sound.play_ok();
                window_achievements.refresh();
                on_tracking_cancel();
            }
        }
        /// <summary>
        /// The null check lets terminate call this whether or not an edit window exists. New items
        /// are added before requests are applied to the tracked items.
        /// </summary>
        private void modify_add_remove_items_from_player_track()
        {
            if (window_achievements.window_trackedit != null)
            {
                window_achievements.window_trackedit.add_new_items_to_tracked_items();
                window_achievements.window_trackedit.modify_requests_to_tracked_items();
            }
        }
        /// <summary>
        /// After disposing the edit window, it reactivates every non-null window of this layer,
        /// reselects the achievements window and puts this player's input to sleep with a value of
        /// 1.
        /// </summary>
        private void on_tracking_cancel()
        {
            window_achievements.window_trackedit.deactivate();
            window_achievements.window_trackedit.dispose();
            window_achievements.window_trackedit = null;

            foreach (var w in get_all_windows())
            {
                if (w != null)
                {
                    w.active = true;
                }
            }
            WindowManager.Select(player_index, window_achievements);
            InputManager.sleep(player_index, 1);
        }
        private void update_pos_trackwindow()
        {
            // Setup runs while the edit window reports it is not open. Example: list at x 365 and
            // width 550, edit width 300, gives x = 365 + 275 - 150 = 490. The edit sits two z
            // steps above the list, and the list is deactivated so only the edit takes input.
            if (window_achievements.window_trackedit != null && !window_achievements.window_trackedit.is_open)
            {
                window_achievements.window_trackedit.openness = 255;
                window_achievements.window_trackedit.viewport = window_achievements.viewport;
                window_achievements.window_trackedit.z = window_achievements.z + 2;
                window_achievements.window_trackedit.x = (window_achievements.x + window_achievements.width / 2) - window_achievements.window_trackedit.width / 2;
                window_achievements.window_trackedit.y = (window_achievements.y + window_achievements.height / 2) - window_achievements.window_trackedit.height / 2;
                window_achievements.window_trackedit.set_handler(":ok", on_tracking_ok_cancel);
                window_achievements.window_trackedit.set_handler(":cancel", on_tracking_ok_cancel);
                window_achievements.window_trackedit.activate();
                window_achievements.deactivate();
            }
        }

        protected override bool on_cancel_pressed()
        {
            SceneLayer_Base next_scene = null;
            // From the inventory, the next scene is a fresh inventory layer, and from_inventory is
            // also passed as KeepUIHidden.
            if (from_inventory)
            {
                next_scene = SceneManager.create_inventory_layer_from_sublayer(player_index, true, false, -1);
            }
            begin_close(from_inventory, next_scene: next_scene);
            return true;
        }

        internal override void terminate()
        {
            // Undoes the depth change made in start, using the map's own viewport and z for that
            // window.
            if (scene_map!=null && scene_map.message_windows[player_index] != null)
            {
                Window_Message window = scene_map.message_windows[player_index];
                window.set_depth_params(scene_map.GetViewportFor(window), scene_map.GetZFor(window));
            }
            // Applies pending tracked-item edits when the layer closes while an edit window still
            // exists.
            modify_add_remove_items_from_player_track();
            InputManager.DetachAllHandlersFrom(this, player_index);
            base.terminate();
        }

        protected override Window_Base getMainWindow()
        {
            return window_achievements;
        }
    }
}
