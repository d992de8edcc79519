/*
 * Base classes for scene layers, per-player UI layers placed on a master scene. SceneLayer_Base
 * runs a blocking main: it initializes (start, then post_start) or resumes, updates while
 * master_scene is set, then terminates or goes to the stack. Each update refreshes the windows
 * from get_all_windows and, with touch interaction, turns a release outside the scene rectangle
 * into InputManager.clicked_outside_window for subclasses to handle. SceneLayer_Base_Linearized
 * swaps the loop for a state machine that runs one update per main call and rebuilds the layer on
 * resume.
 */
using System;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Base;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Input;
using PELRILOR.SpriteSet;
using PELRILOR.Windows;

namespace PELRILOR.Scene
{
    public abstract class SceneLayer_Base
    {
        /// <summary>
        /// Created by create_main_viewport at the end of start with z 200, and disposed in
        /// terminate. touchPos_outside_rect maps scene rectangles through its draw transform.
        /// </summary>
        internal Viewport viewport;
        /// <summary>
        /// Set after the first initialize. With can_sleep, a later main resumes from the stack
        /// instead of starting again.
        /// </summary>
        protected bool initialized;
        [DontDump]
        internal Scene_Base master_scene;
        public bool active { get; private set; } = true;

        public int player_index;
        /// <summary>
        /// Guards against terminating twice; start resets it to false.
        /// </summary>
        protected bool _terminated;

        public bool terminated
        {
            get
            {
                return _terminated;
            }
        }
        /// <summary>
        /// The linearized close unfreezes the map only when this is null.
        /// </summary>
        internal SceneLayer_Base parent_layer;
        /// <summary>
        /// Set by send_to_stack and cleared by resume_from_stack.
        /// </summary>
        private bool stacked;
        public SceneLayer_Base(int player_index, bool make_fiber = true)
        {
            this.player_index = player_index;
        }

        internal virtual void activate()
        {
            active = true;
        }

        internal virtual void deactivate()
        {
            active = false;
        }

        /// <summary>
        /// Blocks in the update loop until master_scene is cleared. A layer that can sleep and is
        /// still in the SceneManager stack is only marked as stacked. Any other layer is torn down
        /// once, with pre_terminate before terminate.
        /// </summary>
        internal virtual void main()
        {
            if (!initialized || !can_sleep) initialize(); else resume_from_stack();
            while (master_scene != null)
            {
                update();
            }
            if (!can_sleep || !SceneManager.in_stack(this)) { if (!_terminated) { pre_terminate(); terminate(); } }
            else send_to_stack();

        }

        internal virtual void initialize()
        {
            start();
            post_start();
            initialized = true;
        }

        internal virtual void resume_from_stack()
        {
            stacked = false;
        }

        internal virtual void send_to_stack()
        {
            stacked = true;
        }

        /// <summary>
        /// All three defaults return true only for a single player with touch_zoom_ui. start uses
        /// them to hide the quick bar and to shift the track and survival displays.
        /// </summary>
        public virtual bool quickbar_hidden()
        {
            return GameLogic.players.Length == 1 && InputManager.touch_zoom_ui;
        }

        public virtual bool move_track_right()
        {
            return GameLogic.players.Length == 1 && InputManager.touch_zoom_ui;
        }

        public virtual bool move_survival()
        {
            return GameLogic.players.Length == 1 && InputManager.touch_zoom_ui;
        }

        internal virtual void start()
        {
            // Recomputed on each start, so a rebuild after resume picks up a changed player count.
            singleplayer = GameLogic.players.Length == 1;
            multiplayer = !singleplayer;
            if (InputManager.touch_zoom_ui && master_scene is Scene_Map)
            {
                var scene_map = master_scene as Scene_Map;
                // Only the first quick slot is looked at, whatever player_index is.
                SpriteSet_QuickSlot quick = scene_map.quickslot_windows.ElementAtOrDefault(0);
                if (quick != null)
                {
                    if (quickbar_hidden())
                    {
                        quick.hide();
                    }
                    else
                    {
                        quick.show();
                    }
                }
                bool move = move_track_right();
                // This uses quick.x, so the track window is repositioned only when a quick
                // slot exists.
                Window_Track track_window = scene_map.track_windows[player_index];
                if (track_window != null && quick != null)
                {
                    // A true move_track_right passes false as the third reposition argument, and a
                    // false one passes true.
                    if (move)
                    {
                        track_window.reposition(quick.x, quick.width, false, true);
                    }
                    else
                    {
                        track_window.reposition(quick.x, quick.width, true, true);
                    }
                }

                bool move_right = move_survival();
                // Survival sprites are repositioned only when move_survival is true. The second
                // argument is false for battle layers.
                if (scene_map.survival_spritesets != null && scene_map.survival_spritesets[player_index] != null)
                {
                    if (move_right)
                    {
                        scene_map.survival_reposition(player_index, !(this is SceneLayer_Battle), false);
                    }
                }
            }
            

            InputManager.add_virtualgamepad_lock("SCENELAYER_LOCK");
            _terminated = false;
            // The viewport is created last, so subclasses that call base.start first can use it
            // right after.
            create_main_viewport();
        }

        /// <summary>
        /// Has each window reset the font of its contents; null windows are skipped.
        /// </summary>
        internal void OnDefaultFontChanged()
        {
            foreach (var w in get_all_windows())
            {
                if (w != null)
                {
                    w.contents.reset_font();
                }
            }
        }

        /// <summary>
        /// The scene area in viewport coordinates that counts as inside for touch hit tests.
        /// </summary>
        protected abstract Rectangle rectangle_scene
        {
            get;
        }

        /// <summary>
        /// Extra areas that also count as inside. The default is an empty list, built anew on every
        /// read.
        /// </summary>
        protected virtual List<Rectangle> other_rectangles_scene
        {
            get
            {
                return new List<Rectangle>();
            }
        }

        internal abstract IEnumerable<Window_Base> get_all_windows();
        protected abstract void clear_all_windows();

        internal virtual void post_start()
        {

        }

        internal bool singleplayer;
        internal bool multiplayer;
        /// <summary>
        /// Filled by touch_release_left in update and used as the release position.
        /// </summary>
        protected TouchLocation releasedTouch;
        protected bool no_input_processing;

        /// <summary>
        /// old_touches follows the current touch points by Id. first_touches holds only the latest
        /// press, because it is cleared on each new press.
        /// </summary>
        protected List<TouchLocation> old_touches = new List<TouchLocation>();
        protected List<TouchLocation> first_touches = new List<TouchLocation>();

        /// <summary>
        /// Touch tracking is skipped while an outside click is still waiting for the layer to
        /// handle it.
        /// </summary>
        protected virtual void update_mouse_touch_movement()
        {
            if (InputManager.clicked_outside_window)
            {
                return;
            }
            foreach (var touch in InputManager.game_space_touches)
            {
                for (int i = 0; i < old_touches.Count; i++)
                {
                    var old_t = old_touches[i];
                    if (old_t.Id == touch.Id)
                    {
                        // Removing shifts later entries down, so the index steps back one to avoid
                        // skipping the next entry.
                        if (touch.State == TouchLocationState.Released)
                        {
                            old_touches.Remove(old_t);
                            i = i - 1;
                        }
                        else if (old_t.Position != touch.Position)
                        {
                            old_touches.Remove(old_t);
                            old_touches.Add(touch);
                        }
                    }
                }
                if (touch.State == TouchLocationState.Pressed)
                {
                    old_touches.Add(touch);
                    first_touches.Clear();
                    first_touches.Add(touch);
                }
            }
        }

        /// <summary>
        /// Windows update first, so the touch handling below tests against rectangles after this
        /// frame's window updates.
        /// </summary>
        internal virtual void update()
        {
            update_basic();
            if (InputManager.touch_interaction_ui)
            {
                update_mouse_touch_movement();
                // A release counts only outside creative mode, when input processing is on, with
                // no back button pressed and this player not asleep.
                if (!this.base_creative_mode && !no_input_processing && !InputManager.BackButtonPressed && InputManager.touch_release_left(out releasedTouch) && !InputManager.sleeping(player_index))
                {
                    if (!InputManager.has_touches)
                    {
                        return;
                    }

                    // If the released touch started inside the scene, the gesture is ignored even
                    // if it ended outside, for example a drag out of a window.
                    foreach (var first_t in first_touches)
                    {
                        if (first_t.Id == releasedTouch.Id && !touchPos_outside_rect(first_t.Position))
                        {
                            return;
                        }
                    }

                    Vector2 position = releasedTouch.Position;
                    Control.last_finalized_forced = true;

                    #region clicked outside of window

                    // Cleared on every counted release, so the flag is set only by a release that
                    // ends outside.
                    InputManager.clicked_outside_window = false;
                    if (touchPos_outside_rect(position))
                    {
                        // Needs direct interaction and a point strictly inside the render area, so
                        // a release at x 0 or at x = render_width is ignored. A match sleeps this
                        // player's input for 10 and stores the touch.
                        if (InputManager.direct_mouse_touch_interaction &&
                            (position.X > 0 && position.Y > 0 &&
                            position.X < GraphicSettings.render_width && position.Y < GraphicSettings.render_height))
                        {
                            InputManager.sleep(player_index, 10);
                            InputManager.clicked_outside_window = true;
                            InputManager.clicked_outside_window_location = releasedTouch;
                        }
                    }

                    #endregion
                }
            }
        }


        /// <summary>
        /// The zoom comes from the options, but with touch_zoom_ui it is the smaller fit ratio of
        /// render size to original menu size; height ratio 1.5 and width ratio 1.2 give 1.2. It is
        /// also stored in SceneScale before each viewport's transform is rebuilt.
        /// </summary>
        protected void change_viewport_zoom_and_transform(List<Viewport> viewports)
        {
            float zoom = GameLogic.options.zoom_f_wind;
            if (InputManager.touch_zoom_ui)
            {
                float zoom_h = GraphicSettings.render_height / GraphicSettings.original_menu_height;
                float zoom_w = GraphicSettings.render_width / GraphicSettings.original_menu_width_max;
                zoom = Math.Min(zoom_h, zoom_w);
            }

            GraphicSettings.SceneScale = zoom;

            foreach (Viewport viewport in viewports)
            {
                viewport.zoom = zoom;
                viewport.update_draw_transform();
            }
        }
        protected virtual bool there_is_active_window
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Returns false for a point inside the main rectangle, inside any extra rectangle (both
        /// mapped through the draw transform), or inside the quick-bar rectangle while the bar is
        /// shown. Edges count as inside, and the quick-bar rectangle is compared without a
        /// transform.
        /// </summary>
        protected bool touchPos_outside_rect(Vector2 touchPos)
        {
            Rect rect = new Rect(rectangle_scene);

            rect.transform(viewport.draw_transform);
            bool other_rect_touch = false;
            foreach (Rectangle other_rectangle_scene in other_rectangles_scene)
            {
                Rect other_rect = new Rect(other_rectangle_scene);
                other_rect.transform(viewport.draw_transform);

                if (touchPos.X >= other_rect.x && touchPos.X <= other_rect.right && touchPos.Y >= other_rect.y && touchPos.Y <= other_rect.bottom)
                {
                    other_rect_touch = true;
                    break;
                }
            }

            bool main_rect_touch = touchPos.X >= rect.x && touchPos.X <= rect.right && touchPos.Y >= rect.y && touchPos.Y <= rect.bottom;
            bool quick_rect_touch = !quickbar_hidden() && GameLogic.rectangle_quick != null &&
                    (touchPos.X >= GameLogic.rectangle_quick.x && touchPos.X <= GameLogic.rectangle_quick.right &&
                    touchPos.Y >= GameLogic.rectangle_quick.y && touchPos.Y <= GameLogic.rectangle_quick.bottom);
            if ( main_rect_touch || quick_rect_touch || other_rect_touch )
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// When resume has marked the layer invalid, it is terminated if needed and started again
        /// before the windows update.
        /// </summary>
        internal virtual void update_basic()
        {
            if (invalid)
            {
                if (!_terminated)
                {
                    pre_terminate();
                    terminate();
                }
                // Cleared before start, so each resume causes one rebuild.
                invalid = false;
                start();
                post_start();
            }
            update_all_windows();
        }

        internal virtual void pre_terminate()
        {

        }


        internal virtual void terminate()
        {
            // Windows are disposed before the viewport they are drawn in.
            dispose_all_windows();
            dispose_main_viewport();
            _terminated = true;
        }


        internal virtual void create_main_viewport()
        {
            viewport = new Viewport("SceneLayer VP");
            viewport.z = 200;
            // auto_dispose is off, so dispose_main_viewport is the call that releases it.
            viewport.auto_dispose = false;
        }

        internal virtual void dispose_main_viewport()
        {
            if (viewport != null)
            {
                viewport.dispose();
            }
        }



        internal virtual void fiber_resume()
        {
        }

        /// <summary>
        /// Set by resume and cleared by update_basic in this class.
        /// </summary>
        protected bool invalid { get; private set; }


        internal virtual void update_all_windows()
        {
            foreach(var w in get_all_windows())
            {
                if (w != null)
                {
                    w.update();
                }
            }
        }

        /// <summary>
        /// Disposes each non-null window that is not yet disposed, then lets subclasses clear their
        /// fields so later passes see nulls.
        /// </summary>
        internal virtual void dispose_all_windows()
        {
            foreach (var w in get_all_windows())
            {
                if (w != null && !w.disposed)
                {
                    w.dispose();
                }
            }
            clear_all_windows();
        }

        /// <summary>
        /// Marks the layer for a rebuild on the next update_basic.
        /// </summary>
        public virtual void resume()
        {
            invalid = true;
        }

        /// <summary>
        /// True when the master scene is gone or the SceneManager stack no longer holds this layer.
        /// </summary>
        internal virtual bool terminating => master_scene == null || !SceneManager.in_stack(this);

        internal virtual void change_master_player(int new_player_index)
        {
            // The master scene is told before player_index changes, so it still sees the old
            // index.
            master_scene.layer_change_master_player(this, new_player_index);
            this.player_index = new_player_index;
        }

        /// <summary>
        /// Subclasses read x and y from here after setBounds.
        /// </summary>
        internal Rect bounds=new Rect();
        
        /// <summary>
        /// party and player both look up by the current player_index, so they follow
        /// change_master_player.
        /// </summary>
        public Game_Party party
        {
            get
            {
                return GameLogic.parties[player_index];
            }
        }
        public Game_Player player
        {
            get
            {
                return GameLogic.players[player_index];
            }
        }

        public abstract void show_feedback(string text, int posx = -1);

        /// <summary>
        /// False by default, so main terminates the layer instead of keeping it on the stack.
        /// </summary>
        protected virtual bool can_sleep
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// When true, update skips touch release handling.
        /// </summary>
        protected virtual bool base_creative_mode
        {
            get
            {
                return false;
            }
        }

        internal virtual void create_local_layer_report(StringBuilder stringBuilder, bool for_crash_report)
        {
            stringBuilder.AppendLine("TypeDescriptor log:");
            // The dump's last limit is 10 for crash reports and 20 otherwise.
            stringBuilder.AppendLine(ObjectDumper.Dump(this, 4, 4, for_crash_report ? 10 : 20));
        }
    }

    /// <summary>
    /// Linearized variant: main is called again for each frame and moves LayerFiberData through its
    /// states. The layer yields after one update, and a resume rebuilds it in place.
    /// </summary>
    public abstract class SceneLayer_Base_Linearized : SceneLayer_Base
    {

        public bool scene_changing;
        private FieldInfo[] winfields;
        /// <summary>
        /// State shared with the caller of main: main_state, plus the yielding flag that ends each
        /// main call.
        /// </summary>
        public LayerFiberData layerFiberData = new LayerFiberData();

        #region background sprite
        public Sprite back_sprite;

        public SceneLayer_Base_Linearized(int player_index) : base(player_index, false)
        {
            this.player_index = player_index;
        }

        /// <summary>
        /// Uses the state machine instead of the stack test.
        /// </summary>
        internal override bool terminating => master_scene == null || this.layerFiberData.main_state == LayerFiberData.SceneLayerMainState.Terminating;

        internal override void initialize()
        {
            if (!initialized || !can_sleep)
            {
                base.initialize();
            }
            else
            {
                resume_from_stack();
            }
            // Both paths end in Updating, so the next pass of main runs update.
            layerFiberData.main_state = LayerFiberData.SceneLayerMainState.Updating;
        }

        /// <summary>
        /// Each call loops until yielding is set. Starting initializes and goes on. Updating runs
        /// one update, whose update_basic sets yielding, unless master_scene is null, which
        /// switches to Terminating in the same call. Invalid tears the layer down and restarts it.
        /// Terminating ends in Terminated or, for a sleeping layer still stacked, sends it to the
        /// stack and yields.
        /// </summary>
        internal override void main()
        {
            layerFiberData.yielding = false;

            while (!layerFiberData.yielding)
            {
                switch (layerFiberData.main_state)
                {
                    case LayerFiberData.SceneLayerMainState.Starting:
                        initialize();
                        break;
                    case LayerFiberData.SceneLayerMainState.Updating:

                        if (master_scene != null)
                        {
                            update();
                        }

                        if (master_scene == null)
                        {
                            layerFiberData.main_state = LayerFiberData.SceneLayerMainState.Terminating;
                            layerFiberData.yielding = false;
                        }
                        break;
                    case LayerFiberData.SceneLayerMainState.Invalid:
                        // refreshing_after_resize is true only during this teardown and restart.
                        refreshing_after_resize = true;
                        if (!_terminated)
                        {
                            pre_terminate();
                            terminate();
                        }
                        layerFiberData.main_state = LayerFiberData.SceneLayerMainState.Starting;
                        // initialized is reset so a later Starting pass runs a full initialize
                        // rather than a resume.
                        this.initialized = false;
                        start();
                        post_start();
                        refreshing_after_resize = false;
                        layerFiberData.main_state = LayerFiberData.SceneLayerMainState.Updating;
                        break;
                    case LayerFiberData.SceneLayerMainState.Terminating:
                        if (!can_sleep || !SceneManager.in_stack(this))
                        {
                            if (!_terminated)
                            {
                                pre_terminate();
                                terminate();
                            }
                            layerFiberData.main_state = LayerFiberData.SceneLayerMainState.Terminated;
                            // Leaves main at once; is_terminated reports true from here on.
                            return;
                        }
                        else
                        {
                            send_to_stack();
                            layerFiberData.yielding = true;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Replaces any earlier back sprite and loads the back icon at opacity 196. It is hidden
        /// when touch testing with any input mode other than VirtualGamepad_Hybrid.
        /// </summary>
        protected void create_back_sprite()
        {
            if (back_sprite != null)
            {
                back_sprite.dispose();
            }
            back_sprite = Sprite.Create();
            back_sprite.viewport = viewport;
            back_sprite.bitmap.clear();
            back_sprite.opacity = 196;
            back_sprite.bitmap = GraphicCache.system("_tx_BackIcon");

            if (InputManager.testing_touch && InputManager.favoriteInput[player_index] != InputMode.VirtualGamepad_Hybrid)
            {
                back_sprite.visible = false;
            }
            
        }

        /// <summary>
        /// The back icon size is 44 scaled by the viewport zoom and truncated to int, so zoom 1.5
        /// gives 66. Without a viewport it is 44.
        /// </summary>
        protected int back_sprite_size
        {
            get
            {
                int sprite_width = 44;
                if (viewport != null)
                {
                    return (int)(sprite_width * viewport.zoom);
                }
                return sprite_width;
            }
        }

        protected void positionate_back_sprite(int x, int y)
        {
            back_sprite.x = x;
            back_sprite.y = y;
        }

        /// <summary>
        /// Hiding always applies. Showing happens only when touch testing with
        /// VirtualGamepad_Hybrid, the same rule create_back_sprite uses.
        /// </summary>
        protected void change_back_sprite_visibility(bool visibility)
        {
            if (!visibility)
            {
                back_sprite.visible = visibility;
            }
            else
            {
                if (InputManager.testing_touch && InputManager.favoriteInput[player_index] == InputMode.VirtualGamepad_Hybrid)
                {
                    back_sprite.visible = visibility;
                }
            }
        }
        #endregion

        internal override void update_basic()
        {
            // Set first so main ends after this frame even when the window update is skipped.
            layerFiberData.yielding = true;

            if (invalid)
            {
                return;
            }

            if (Game_Temp.player_blocking_windows[player_index] != null)
            {
                return; //In Multiplayer there is a blocking window for this player
            }

            update_all_windows();
        }

        protected bool refreshing_after_resize { get; private set; }

        public bool is_terminated
        {
            get
            {
                return this.layerFiberData.main_state == LayerFiberData.SceneLayerMainState.Terminated;
            }
        }

        /// <summary>
        /// A layer still Starting keeps that state; any other becomes Invalid, and main rebuilds
        /// it.
        /// </summary>
        public override void resume()
        {
            if (layerFiberData.main_state != LayerFiberData.SceneLayerMainState.Starting)
                layerFiberData.main_state = LayerFiberData.SceneLayerMainState.Invalid;
        }

        internal override void change_master_player(int new_player_index)
        {
            master_scene.layer_change_master_player(this, new_player_index);
            this.player_index = new_player_index;
        }

        /// <summary>
        /// Unless the UI stays hidden or this is a child layer, the map is unfrozen. Then the layer
        /// is removed from the master scene and this player's input sleeps for 10.
        /// </summary>
        public virtual void close(bool KeepUIHidden)
        {
            if (!KeepUIHidden && parent_layer == null)
            {
                Scene_Map scene_map = master_scene as Scene_Map;
                if (scene_map != null)
                    scene_map.unfreeze();
            }

            master_scene.remove_layer(this);
            InputManager.sleep(player_index, 10);
        }

        public class LayerFiberData
        {
            /// <summary>
            /// Set to true to end the current main call.
            /// </summary>
            internal bool yielding;

            public enum SceneLayerMainState
            {
                Starting,
                Updating,
                Terminating,
                Invalid,
                Terminated
            }
            public SceneLayerMainState main_state;
        }
    }
}
