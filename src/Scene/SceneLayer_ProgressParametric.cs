/*
 * Shows one progress window built from the player's parametric parameters stored in
 * GameLogic.temp, optionally carrying over a choice pending in the player's message. The
 * constructor moves the choice callback, options and cancel type out of the message and clears it
 * while keeping its event id. start refreshes progression statistics, blocks the quick bar,
 * disables clock interaction in singleplayer and builds the window. update routes START or an
 * outside click to the window's own cancel, and once the window reports itself disposed, closes
 * the layer, reopening the inventory when it came from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PELRILOR.Scene
{

    public class SceneLayer_ProgressParametric : SceneLayer_MenuBase
    {
        Windows.Window_ProgressParametric window_progressStatistic;

        bool individual;
        string name;
        bool from_inventory;

        List<Game.Game_ProgressParameter> parameters;

        internal override IEnumerable<Windows.Window_Base> get_all_windows()
        {
            yield return window_progressStatistic;
        }

        protected override void clear_all_windows()
        {
            window_progressStatistic = null;
        }

        protected override Windows.Window_Base getMainWindow()
        {
            return window_progressStatistic;
        }

        public SceneLayer_ProgressParametric(int player_index, bool individual, string name, bool from_inventory) :
            base(player_index)
        {
            this.individual = individual;
            this.name = name;
            this.from_inventory = from_inventory;

            // Holds the list taken from temp at construction; later changes to that slot are not
            // picked up.
            parameters = Game.GameLogic.temp.parametricParams[player_index];

            var message = Game.GameLogic.messages[player_index];

            // The choice moves to this layer so the window can answer it; event_id is saved around
            // clear() so the message still refers to its event.
            if (message.choice)
            {
                message_choice_proc = message.choice_proc;
                choices = message.choices;
                choice_cancel_type = message.choice_cancel_type;
                var event_id = message.event_id;
                message.clear();
                message.event_id = event_id;
            }
        }

        public override bool move_survival()
        {
            return false;
        }

        /// <summary>
        /// No-op with one player, leaving the window centred. Players 0–3 go to the top-left,
        /// top-right, bottom-left and bottom-right corners; e.g. a 1920 render with a 600 wide
        /// window puts player 1 at x = 1320. Other indexes keep the centred position.
        /// </summary>
        void place(int player_index)
        {
            if (Game.GameLogic.players.Length <= 1)
                return;
            if (player_index == 0)
            {
                window_progressStatistic.x = 0;
                window_progressStatistic.y = 0;
            }
            else if (player_index == 1)
            {
                window_progressStatistic.x = Base.GraphicSettings.render_width - window_progressStatistic.width;

                window_progressStatistic.y = 0;
            }
            else if (player_index == 2)
            {
                window_progressStatistic.x = 0;

                window_progressStatistic.y = Base.GraphicSettings.render_height - window_progressStatistic.height;
            }
            else if (player_index == 3)
            {
                window_progressStatistic.x = Base.GraphicSettings.render_width - window_progressStatistic.width;

                window_progressStatistic.y = Base.GraphicSettings.render_height - window_progressStatistic.height;
            }
        }

        public override void begin_close(bool KeepUIHidden, SceneLayer_Base next_scene = null)
        {
            base.begin_close(KeepUIHidden, next_scene);

            // Clock interaction is restored only when the layer closes without a follow-up scene
            // in singleplayer, undoing what start disabled.
            if (next_scene == null && singleplayer)
            {
                (master_scene as Scene_Map).clock_spriteset.interaction_enabled = true;
            }
        }

        /// <summary>
        /// Stay null unless the constructor found a pending choice; choices then reaches the window
        /// as null instead of an array.
        /// </summary>
        System.Action<int> message_choice_proc = null;
        Base.RList<string> choices = null;
        Game.MessageCancelType choice_cancel_type;

        internal override void start()
        {
            base.start();

            viewport.z = 206;

            if (Game.GameLogic.options.zoom_windows)
            {
                change_viewport_zoom_and_transform(new List<Drawing.Viewport> { viewport });
            }

            // From the inventory only this player's progression is refreshed; otherwise every
            // player's is.
            if (from_inventory)
            {
                Game.GameLogic.statistics[player_index].RefreshProgression();
            }
            else
            {
                foreach (var player in Game.GameLogic.players)
                {
                    Game.GameLogic.statistics[player.player_index].RefreshProgression();
                }
            }

            var map = master_scene as Scene_Map;

            player.block_quick_bar(true);

            if (singleplayer)
            {
                map.clock_spriteset.interaction_enabled = false;
            }

            window_progressStatistic = new Windows.Window_ProgressParametric(player_index, name, parameters,
                individual, choices?.ToArray(), message_choice_proc, choice_cancel_type
                );

            window_progressStatistic.transitionBehav = Drawing.TransitionBehaviour.openclose;
            window_progressStatistic.viewport = viewport;
            window_progressStatistic.visible = true;
            window_progressStatistic.selected = true;
            window_progressStatistic.activate(true);
            // Centred first so that place, for individual windows with several players, can
            // override the position.
            window_progressStatistic.center();
            if (individual)
            {
                place(player_index);
            }

            post_reposition();
        }

        protected override void OnTransitionInFinished()
        {
            base.OnTransitionInFinished();

            if (!Input.InputManager.touch_friendly_ui)
                return;
        }

        protected override bool there_is_active_window
        {
            get
            {
                return window_progressStatistic != null && window_progressStatistic.active;
            }
        }

        protected override Rectangle rectangle_scene
        {
            get
            {
                // Returns an empty rectangle once the window is gone or hidden.
                if (window_progressStatistic != null && window_progressStatistic.visible)
                    return window_progressStatistic.rectangle;
                return Rectangle.Empty;
            }
        }

        internal override void update()
        {
            // Unlike most updates, base.update runs before the transition check, so the base layer
            // keeps updating during transitions.
            base.update();

            if (transitioning)
                return;

            if (Input.InputManager.clicked_outside_window || Input.InputManager.trigger(player_index, Input.Command.START, true))
            {
                Input.InputManager.clicked_outside_window = false;
                if (window_progressStatistic != null)
                {
                    // Closing goes through the window's own cancel path; the layer itself closes
                    // later, when the window is seen as disposed.
                    window_progressStatistic.on_cancel_pressed();
                    return;
                }
            }

            // Clearing the reference first keeps this branch from running again on the next frame.
            if (window_progressStatistic != null && window_progressStatistic.disposed)
            {
                window_progressStatistic = null;

                SceneLayer_Base next_scene = null;
                if (from_inventory)
                    next_scene = SceneManager.
                        create_inventory_layer_from_sublayer(player_index, true,
                        false, -1); // Chests should not be opened from progress

                begin_close(from_inventory, next_scene);
            }

            // Cursor movement is processed only when update_handling reports that it did not
            // handle input this frame.
            if (!update_handling())
                update_cursor_movement();
        }

        internal override void terminate()
        {
            // Disposes the window if the layer is torn down before the window closed itself.
            if (window_progressStatistic != null)
            {
                window_progressStatistic.dispose();
                window_progressStatistic = null;
            }
            Input.InputManager.DetachAllHandlersFrom(this, player_index, true);
            base.terminate();
        }
    }
}
