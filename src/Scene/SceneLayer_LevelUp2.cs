/*
 * Runs a level-up menu layer that takes each actor in a given list through stat choices and then
 * talent choices, one actor at a time. A stats window and a talent window share one viewport.
 * Their buttons only set flags, and update() later calls next_phase() to move on. next_phase()
 * either shows the pending talents for the current actor or moves to the next actor: it clears
 * that actor's choices, rebuilds the talent list and shows the stats window. When the list runs
 * out it disposes both windows and closes, and terminate() then calls the callback passed to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Scene;
using PELRILOR.Sprites;
using PELRILOR.Windows;


using PELRILOR.Rpg;

using Microsoft.Xna.Framework;

namespace PELRILOR.Scene
{
    /// <summary>
    /// Main Menu Scene Layer for Level UP Actors
    /// </summary>
    class SceneLayer_LevelUp2 : SceneLayer_MenuBase
    {
        public Window_ActorLevelUp2 lvlup_window;
        public Window_ActorTalent2 actor_talent_window;
        /// <summary>
        /// Holds the first four base params of the current actor plus its levelup_choice values,
        /// refilled in show_stats_window.
        /// </summary>
        int[] previos_actor_params = new int[4];

        /// <summary>
        /// Set in create_window when more than one player exists; it picks smaller window sizes and
        /// turns on corner placement in reposition.
        /// </summary>
        bool multiplayer_mode;
        /// <summary>
        /// When true, cancelling with no choices made closes the layer, and closing opens the
        /// inventory layer again.
        /// </summary>
        bool from_inventory;

        List<Game_Actor> actor_to_level_up_list = new List<Game_Actor>();
        /// <summary>
        /// Starts at -1 so the first next_phase() increment points at entry 0.
        /// </summary>
        int actor_index = -1;

        /// <summary>
        /// Set by the window buttons and read in update(), so the phase change happens on a later
        /// frame rather than inside the button callback.
        /// </summary>
        bool ready_for_next_phase = false;
        /// <summary>
        /// Set only by button_posticipa_clicked; next_phase reads it once and always resets it.
        /// </summary>
        bool skip_requested = false;
        Action on_closed;

        /// <summary>
        /// Returns null once actor_index reaches the list length, which next_phase treats as the
        /// end of the list.
        /// </summary>
        Game_Actor actor
        {
            get
            {
                if (actor_index < actor_to_level_up_list.Count) return actor_to_level_up_list[actor_index];
                return null;
            }
        }

        /// <summary>
        /// The level-up window comes first, so the arrow-key handlers and reposition look at it
        /// before the talent window.
        /// </summary>
        internal override IEnumerable<Window_Base> get_all_windows()
        {
            yield return lvlup_window;
            yield return actor_talent_window;            
        }

        protected override void clear_all_windows()
        {
            
            lvlup_window = null;
            actor_talent_window = null;
       
        }

        /// <summary>
        /// Turns the id list into actor objects from GameLogic.actors. on_closed is stored before
        /// the achievement check, so an early return still keeps the callback.
        /// </summary>
        public SceneLayer_LevelUp2(int player_index, List<int> level_up_list, bool from_inventory, Action on_closed) : base(player_index)
        {
            this.from_inventory = from_inventory;

            actor_to_level_up_list = level_up_list.Select(x => GameLogic.actors[x]).ToList();
            this.player_index = player_index;

            this.on_closed = on_closed;

            if(GameLogic.achievements==null)
            {
                MyDebug.LogMessage(LogType.Error,"achievements is null in SceneLayer_LevelUp2 in SceneLayer_LevelUp2");
                return;
            }

            // Marks the LevelUp achievement step for every battle actor in this player's party
            // that is already at max level, not only for the actors being levelled.
            foreach (var actor_id in GameLogic.parties[player_index].battle_actors)
            {
                if (GameLogic.actors[actor_id].is_max_level) GameLogic.achievements.SetStepCodeCompleted((int)AchCategory.LevelUp, actor_id);
            }
        }
        protected override void OnTransitionInFinished()
        {
            base.OnTransitionInFinished();
            // Puts the back sprite 10 pixels left of the level-up window, centred on its height;
            // lvlup_window must already exist, which start() guarantees.
            if (InputManager.touch_friendly_ui)
            {
                this.create_back_sprite();
                this.positionate_back_sprite(lvlup_window.x - back_sprite.width - 10, lvlup_window.y + lvlup_window.height / 2 - back_sprite.height / 2);
            }
        }
        internal override void start()
        {
            base.start();

            // Viewport depth 205 so the menu draws above the map layers.
            viewport.z = 205;


            if (GameLogic.options.zoom_windows) this.change_viewport_zoom_and_transform(new List<Viewport> { this.viewport });

            if (SceneManager.scene is Scene_Map)
            {
                var scene_map = (SceneManager.scene as Scene_Map);

                // With several players only this player's UI is hidden; in single player the quick
                // bar and clock interaction are blocked instead, and begin_close turns the clock
                // interaction back on.
                if (!singleplayer)
                {
                    scene_map.hide_ui_for_player(player_index, false);
                }
                else
                {
                    GameLogic.players[player_index].block_quick_bar(true);
                    scene_map.clock_spriteset.interaction_enabled = false;
                }
            }

            // Refreshes input and then pauses this player's input for 30 before the windows are
            // built and the first phase starts.
            InputManager.update();
            InputManager.sleep(player_index, 30);


            create_window();

            // With no talents pending yet, this first call moves actor_index to 0 and opens the
            // stats window for the first actor.
            next_phase();
        }

        public void create_window()
        {


            if (GameLogic.players.Length > 1)
                multiplayer_mode = true;

            // Spacing is 0 when several players share a screen of at most 1280x720, 3 on larger
            // shared screens and 6 in single player.
            if (!singleplayer && (GraphicSettings.render_width <= 1280 || GraphicSettings.render_height <= 720))
            {
                window_spacing = 0;
            }
            else if (singleplayer)
            {
                window_spacing = 6;
                Window_InventoryGrid_Base.cell_spacing = 4;
            }
            else
            {
                window_spacing = 3;
                Window_InventoryGrid_Base.cell_spacing = 3;
            }

            int window_width, window_height, window2_width, window2_height;

           
            int wx = 0;

            

            // Only the first window's height differs: 360 with several players, 416 for one.
            if (multiplayer_mode)
            {
                window_width = 498;
                window_height = 360;
                window2_width = 350;
                window2_height = 328;
                wx = (int)player.real_x - window_width / 2;
            }
            else
            {
                window_width = 498;
                window_height = 416;
                window2_width = 350;
                window2_height = 328;
                wx = Math.Max(0, (GraphicSettings.render_width - window_width) / 2);
            }

            // The same action variable is reused: the stats window gets confirm and posticipa, and
            // the talent window gets posticipa and talent_chosen_clicked.
            Action action_and_close = button_complete_and_confirm_clicked;
            Action posticipa_action = button_posticipa_clicked;

            lvlup_window = new Window_ActorLevelUp2(this.player_index, window_width, window_height, action_and_close, posticipa_action, viewport)
            {
                transitionBehav = TransitionBehaviour.openclose,
                viewport = this.viewport
            };
            lvlup_window.action_via_mouse_or_touch += this.accept_pressed;
            lvlup_window.center();

            if (SceneManager.scene is Scene_Test)
            {
                lvlup_window.x -= 64;
            }


            action_and_close = talent_chosen_clicked;
            
            actor_talent_window = new Window_ActorTalent2(this.player_index, window2_width, window2_height, posticipa_action, action_and_close)
            {
                viewport = this.viewport,
                transitionBehav = TransitionBehaviour.openclose
            };
            actor_talent_window.action_via_mouse_or_touch += this.accept_pressed;

            
            actor_talent_window.center();
            if (SceneManager.scene is Scene_Test)
            {
                actor_talent_window.x -= 64;
            }


            // Bounds follow the input slot mapped to this player and use the level-up window's
            // size, which places both windows through the setBounds override below.
            int inp_index = InputManager.player_to_input_index[this.player_index];
            
            setBounds(inp_index, lvlup_window.width, lvlup_window.height);

            WindowManager.Select(this.player_index, lvlup_window);
        }
        internal override void dispose_main_viewport()
        {
            base.dispose_main_viewport();
        }

        /// <summary>
        /// The level-up window goes to the bounds origin and the talent window is centred over it;
        /// with widths 498 and 350 the talent window sits 74 pixels to the right.
        /// </summary>
        internal override void setBounds(int x, int y, int scene_width, int scene_height, bool x_shift_right, bool y_shift_down)
        {
            base.setBounds(x, y, scene_width, scene_height, x_shift_right, y_shift_down);



            lvlup_window.x = bounds.x;
            lvlup_window.y = bounds.y;

            actor_talent_window.x = lvlup_window.x + (lvlup_window.width / 2) - (actor_talent_window.width / 2);
            actor_talent_window.y = lvlup_window.y + (lvlup_window.height / 2) - (actor_talent_window.height / 2);



        }
        /// <summary>
        /// In multiplayer the layer is moved to the screen corner for player indexes 0 to 3, 3
        /// pixels from the edges. The first window's size sets the box (256 if it is null). On a
        /// 1920-wide screen with width 498, player 1 gets xx = 1917 - 498 = 1419. Each window is
        /// centred inside that box. Other indexes leave xx and yy at 0.
        /// </summary>
        protected override void reposition(bool x_shift_right, bool y_shift_down)
        {
            if (!multiplayer_mode) return;
            var p = get_all_windows().FirstOrDefault();
            int w = (p?.width) ?? 256;
            int h = (p?.height) ?? 256;
            int px = 3, py = 3, xx = default, yy = default,
                idx = player.player_index;
            switch (idx) //...effettua operazione di route del caso
            {
                case 0: xx = px; yy = py; break;
                case 1: xx = (GraphicSettings.render_width - px) - w; yy = py; break;
                case 2: xx = px; yy = (GraphicSettings.render_height - py) - h; break;
                case 3: xx = (GraphicSettings.render_width - px) - w; yy = (GraphicSettings.render_height - py) - h; break;
            }
            foreach (var item in get_all_windows())
            {
                if (item != null) { item.x = (xx + (w - item.width) / 2); item.y = (yy + (h - item.height) / 2); }
            }
        }
        /// <summary>
        /// The talent window's confirm; next_phase then checks talents_to_show again and either
        /// shows the talent window again or moves to the next actor.
        /// </summary>
        private void talent_chosen_clicked()
        {

             ready_for_next_phase = true;
             Sound.play_ok();
        }

        /// <summary>
        /// After the stats are confirmed, the talent list is rebuilt so that talents reached by the
        /// new stat values are included before next_phase checks it.
        /// </summary>
        private void button_complete_and_confirm_clicked()
        {
            create_unlocked_talent_list();
            ready_for_next_phase = true;
            
        }
        /// <summary>
        /// Drops this actor's stat choices and asks next_phase to skip ahead, with a cancel sound.
        /// </summary>
        private void button_posticipa_clicked()
        {
            ripulisci_actor();
            ready_for_next_phase = true;
            skip_requested = true;
            Sound.play_cancel();
        }
        private void ripulisci_actor()
        {
            actor.level_up_choice_param_list.Clear();
        }

        void next_phase()
        {
            // Pauses this player's input for 30 on every phase change, whichever path follows.
            InputManager.sleep(this.player_index, 30);
            ready_for_next_phase = false;
            // A skip only counts while the stats window is active. When posticipa comes from the
            // talent window, the stats window is inactive, so any talents still listed are shown
            // again.
            bool skip = (lvlup_window != null && lvlup_window.active && skip_requested);
            if (!skip && actor_talent_window.talents_to_show.Count > 0)
            {
                show_talent_window();
                skip_requested = false;
                return;
            }
            skip_requested = false;
            actor_index++;
            if (actor == null) //fine di tutti i perosnaggi
            {
                // End of the list: both windows are disposed and nulled before closing, which is
                // why the update and input code checks them for null.
                if (lvlup_window != null) {lvlup_window.dispose(); lvlup_window = null; }
                if (actor_talent_window != null) { actor_talent_window.dispose(); actor_talent_window = null; }
                begin_close(false);
                return;
            }
            // Clears any choices left from an earlier visit, so each actor starts with empty param
            // and talent choice lists before the stats window opens.
            actor.level_up_choice_param_list.Clear();
            actor.level_up_choice_talent_list.Clear();
            create_unlocked_talent_list();
            show_stats_window();
        }
        void show_stats_window()
        {
            actor_talent_window.hide();
            actor_talent_window.deactivate();

            // Copies four base params and adds the pending level-up choice to each; for example
            // base 10 with a choice of 2 stores 12. Array.Copy needs base_params to hold at least
            // four entries.
            Array.Copy(actor.actor.base_params, previos_actor_params, 4);
            for (int i = 0; i < previos_actor_params.Length; i++)
            {
                previos_actor_params[i] += actor.levelup_choice[i];
            }

            lvlup_window.actor_id = actor.actor_id;
            lvlup_window.show();
            lvlup_window.activate(true);
            lvlup_window.refresh();
            // Every actor shown gets the posticipa button turned on again.
            lvlup_window.toggle_posticipa(true);
            WindowManager.Select(this.player_index, lvlup_window);
        }

        void show_talent_window()
        {
            lvlup_window.deactivate();

            actor_talent_window.activate(true);
            actor_talent_window.set_data(actor);
            // Two above the level-up window's z, so the talent window draws on top of it while
            // both are visible.
            actor_talent_window.z = lvlup_window.z + 2;

            actor_talent_window.show();
            WindowManager.Select(this.player_index, actor_talent_window);
            
        }


        /// <summary>
        /// Fills the talent window's two lists in pairs: a param index and the ids of the talents
        /// at one unlock level. For each of the four params the database talents are grouped by
        /// level_to_unlock. A talent is left out if its off-switch is on, its on-switch is off, or
        /// it needs a tag the actor lacks.
        /// </summary>
        private void create_unlocked_talent_list()
        {
            actor_talent_window.talents_to_show.Clear();
            actor_talent_window.param_id_for_talent.Clear();

            for (int i = 0; i < 4; i++)
            {
                var limite_alto = actor.stat(i);

                var likely_learn_talents = new Dictionary<int, List<Talent>>();

                foreach (var item in DataBase.talents)
                {
                    // Talent param_index is 1-based while the loop index is 0-based, so param 0
                    // matches param_index 1.
                    if (item.param_index == i + 1)
                    {
                        if (!likely_learn_talents.ContainsKey(item.level_to_unlock))
                        {
                            // The group key is created before the switch and tag checks, so a
                            // level whose talents are all filtered out stays as an empty list.
                            likely_learn_talents[item.level_to_unlock] = new List<Talent>();
                        }
                        //switch_required_off	
                        if (item.switch_required_off_id != 0)
                        {
                            var _switch = GameLogic.get_switch_set(player, item.switch_required_off_type, 0, GameLogic.map.map_id, GameLogic.island.island_id, player.player_index);
                            if (_switch[item.switch_required_off_id])//se lo switch off è ON... skip;
                            {
                                continue;
                            }
                        }
                        // switch_required_on
                        if (item.switch_required_on_id != 0)
                        {
                            var _switch_on = GameLogic.get_switch_set(player, item.switch_required_on_type, 0, GameLogic.map.map_id, GameLogic.island.island_id, player.player_index);
                            if (!_switch_on[item.switch_required_on_id]) //se lo switch è OFF... skip;
                            {
                                continue;
                            }
                        }

                        if (item.actor_required_tag_id == 0 || actor.has_tag(item.actor_required_tag_id))
                        {
                            likely_learn_talents[item.level_to_unlock].Add(item);
                        }
                    }
                }
                // Lists the unlock levels where the actor already owns a talent for this param;
                // each level gives at most one talent per param.
                int[] unlocked_talent_levels = new int[0];
                if (actor.talents_ids.Count > 0)
                {
                    unlocked_talent_levels = actor.talents_ids.Select(y => DataBase.talents[y])
                                                          .Where(z => z.param_index - 1 == i)
                                                          .Select(z => z.level_to_unlock)
                                                          .Distinct().ToArray();
                }

                // Keeps the levels the current stat value has reached and the actor has not used
                // yet. For example, with stat 12, groups at 5, 10 and 15, and a level-5 talent
                // already owned, only level 10 remains.
                var possible_talents_to_learn_for_param  = likely_learn_talents.Where(x => x.Key <= limite_alto && !unlocked_talent_levels.Contains(x.Key)).ToList();

                if (possible_talents_to_learn_for_param.Count > 0)
                {
                    foreach (var item in possible_talents_to_learn_for_param)
                    {
                        // All() is true for an empty group, so levels emptied by the filters are
                        // never offered. Otherwise a group is dropped only when every talent in it
                        // is unique and already owned by some actor.
                        var is_all_unique_already_unlocked = item.Value.All(talent => {
                                if (talent.unique && GameLogic.actors._data.Values.Any(a => a != null && a.talents_ids.Contains(talent.id))) { return true; }

                                return false;
                            });

                        if (!is_all_unique_already_unlocked)
                        {
                            // The param id is pushed just before its talent ids, so the two lists
                            // stay the same length and pair up entry by entry.
                            actor_talent_window.param_id_for_talent.Push(i);
                            actor_talent_window.talents_to_show.Push(item.Value.Select(x => x.id).ToArray());
                        }
                    }
                }
            }
            
        }

        internal override void terminate()
        {
            (SceneManager.scene as Scene_Map)?.spriteset.update_all_sprites();

            base.terminate();

            ME.stop();
            // The callback is nulled after the call, so it runs at most once even if terminate is
            // reached again.
            if (on_closed!=null)
            {
                on_closed();
                on_closed = null;
            }
        }

        protected override Rectangle rectangle_scene
        {
            get
            {
                // The layer's screen rectangle is the level-up window's, so it needs lvlup_window
                // to be non-null.
                return lvlup_window.rectangle;
            }
        }

        protected override bool there_is_active_window
        {
            get
            {
                // True when either window is both active and selected; null windows are ignored.
                Window_DB_Base[] win_set = { lvlup_window, actor_talent_window };
                Window_DB_Base win = win_set.FirstOrDefault(x => x != null && x.active && x.selected);
                return win != null;
            }
        }

        internal override void update()
        {
            base.update();

            // While this player has a blocking window open, nothing here runs, neither the phase
            // change nor input.
            if (Game_Temp.player_blocking_windows[player_index] != null)
                return;

            // The phase change waits until the level-up window is inactive or has no animation
            // running.
            if (ready_for_next_phase && (!lvlup_window.active || !lvlup_window.animation_running)) next_phase();

            if (master_scene == null) return;

            
            if (!multiplayer_mode)
            {
                if (SceneManager.is_map) Sprite_ParticleGenerator.UpdateFreeParticles();
            }

            // Only one input is handled per frame, in this order: cancel or a click outside, then
            // accept, then left, right, up and down. Repeat fires the move, and a fresh trigger on
            // the same frame is passed as the wrap flag.
            if (InputManager.trigger(player_index, Command.B) || InputManager.clicked_outside_window)
            {

                InputManager.clicked_outside_window = false;
                cancel_pressed();
            }
            else if (InputManager.trigger(player_index, Command.C)) accept_pressed();

            else if (InputManager.repeat(player_index, Command.LEFT))
                left_pressed(InputManager.trigger(player_index, Command.LEFT));


            else if (InputManager.repeat(player_index, Command.RIGHT)) right_pressed(InputManager.trigger(player_index, Command.RIGHT));


            else if (InputManager.repeat(player_index, Command.UP))
                up_pressed(InputManager.trigger(player_index, Command.UP));


            else if (InputManager.repeat(player_index, Command.DOWN)) down_pressed(InputManager.trigger(player_index, Command.DOWN));
        }

        internal override void update_all_windows()
        {
            // Only one window is updated per frame, and a visible talent window takes priority
            // over the level-up window.
            if (actor_talent_window != null && actor_talent_window.visible) { actor_talent_window.update(); }
            else { if (lvlup_window != null && lvlup_window.visible) lvlup_window.update(); }
        }

        public override void show_feedback(string text, int posx = -1)
        {
            if (lvlup_window?.visible??false)
                lvlup_window.show_feedback(text, 1.5f, default(Point), 164);
            else if (actor_talent_window?.visible??false)
                lvlup_window.show_feedback(text, 1.5f, default(Point), 164);
        }

        /// <summary>
        /// Also wired to both windows' mouse and touch action, so clicks and the accept key go to
        /// the visible window, with the talent window first.
        /// </summary>
        void accept_pressed()
        {
            if (actor_talent_window.visible)
                actor_talent_window.accept();
            else if (lvlup_window.visible)
                lvlup_window.accept();
        }


        void cancel_pressed()
        {
            Sound.play(SystemSound.Cancel);



            if (actor_talent_window.visible)
            {
                // With no talent chosen yet, cancel closes the layer only when it was opened from
                // the inventory; otherwise the key is ignored.
                if (actor.level_up_choice_talent_list.Count <= 0)
                {
                    if (from_inventory) begin_close(true);
                    return;
                }
                actor_talent_window.cancel_pressed();
            }
            else if (lvlup_window.visible)
            {
                // In inspect-talent mode, cancel always goes to the window and never closes the
                // layer.
                if (!lvlup_window.inspect_talent_mode)
                {
                    if (actor.level_up_choice_param_list.Count <= 0)
                    {
                        if (from_inventory) begin_close(true);
                        return;
                    }
                }
                lvlup_window.cancel_pressed();
            }
        }

        public override void begin_close(bool KeepUIHidden, SceneLayer_Base next_scene = null)
        {
            // From the inventory, closing opens the inventory layer again as the next scene;
            // otherwise, in single player on a map, the clock interaction blocked in start() is
            // turned back on.
            if (next_scene == null) if (from_inventory) next_scene = SceneManager.create_inventory_layer_from_sublayer(this.player_index, true, false, -1);

            if (next_scene == null)
            {
                if (singleplayer && master_scene is Scene_Map scene_map) scene_map.clock_spriteset.interaction_enabled = true;
            }

                base.begin_close(from_inventory, next_scene);
        }


        /// <summary>
        /// The down, up, right and left handlers move the cursor in the first window, in
        /// get_all_windows order, that is selected or has a selected popup, and then stop.
        /// </summary>
        protected override void down_pressed(bool wrap)
        {
            foreach (var win in get_all_windows())
            {
                if (win != null)
                {
                    Window_DB_Base winc = win as Window_DB_Base;
                    if (winc != null)
                    {
                        if (winc.selected || winc.popup_selected)
                        {
                            winc.cursor_down(wrap);
                            return;
                        }
                    }
                }
            }
        }

        protected override void up_pressed(bool wrap)
        {
            foreach(var win in get_all_windows())
            {
                if (win != null)
                { 
                    Window_DB_Base winc = win as Window_DB_Base;
                    if (winc != null)
                    {
                        if (winc.selected || winc.popup_selected)
                        {
                            winc.cursor_up(wrap);
                            return;
                        }
                    }
                }
            }
        }

        protected override void right_pressed(bool wrap)
        {


            foreach (var win in get_all_windows())
            {
                if (win != null)
                {
                    Window_DB_Base winc = win as Window_DB_Base;
                    if (winc != null)
                    {
                        if (winc.selected || winc.popup_selected)
                        {
                            winc.cursor_right(wrap);
                            return;
                        }
                    }
                }
            }
        }

        protected override void left_pressed(bool wrap)
        {

            foreach (var win in get_all_windows())
            {
                if (win != null)
                {
                    Window_DB_Base winc = win as Window_DB_Base;
                    if (winc != null)
                    {
                        if (winc.selected || winc.popup_selected)
                        {
                            winc.cursor_left(wrap);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The level-up window is the main window, even while the talent window is shown.
        /// </summary>
        protected override Window_Base getMainWindow()
        {
            return lvlup_window ;
        }
    }//end class
}//end namespace
