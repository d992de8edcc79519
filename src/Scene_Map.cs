/*
 * Runs the gameplay map scene. It owns the map spriteset and each player's on-screen UI: quickslot
 * bars, tracked-item windows, building bars, survival HUDs, message windows and the day/night
 * clock. Each frame, update first runs a stack of coroutine procedures such as fades, and returns
 * early while one is still running. After that it handles quest popups and autosave, building
 * windows, battle cursors, players, tap-to-move, drop-in/drop-out joining, the follow camera,
 * transfers and menu requests. Layers pushed onto the scene hide and restore per-player UI. Most
 * cross-system signalling goes through flags on GameLogic.temp that other code sets and this scene
 * clears after acting on them.
 */
using System;
using System.Collections.Generic;

using PELRILOR.Windows;
using PELRILOR.Sprites;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;
using PELRILOR.SpriteSet;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Text;
using Microsoft.Xna.Framework.Input.Touch;
using System.Linq;

namespace PELRILOR
{
    namespace Scene
    {
        using Base;

        public partial class Scene_Map : Scene_Base
        {
            /// <summary>
            /// Viewport scaled by the UI zoom option. It holds the clock, building bars, survival
            /// HUDs and screen-locked balloons. create_ui_viewports creates it only when it is null
            /// or disposed. Because auto_dispose is false, terminate disposes it explicitly.
            /// </summary>
            internal Viewport ui_viewport;
            /// <summary>
            /// Viewport for message, map-name and track windows and for the spriteset's timer
            /// sprite. create_ui_windows zooms it only when the zoom_windows option is on, so the
            /// UI zoom option does not affect it.
            /// </summary>
            private Viewport not_scaled_ui_viewport;
            /// <summary>
            /// Viewport at z 200, above the other two UI viewports at z 190. It holds the quickslot
            /// bars and the circular action gauge, and its zoom follows zoom_windows.
            /// </summary>
            private Viewport ui_viewport_quick;

			public SpriteSet_DayNightClock clock_spriteset;
			[DontDump]
			public Spriteset_Map spriteset = null;
			[DontDump]
			public Spriteset_SurvivalGUI[] survival_spritesets = null;

			public Window_Message[] message_windows = null;
            public Window_SpecialMessage special_text_window = null;
            public Window_MapName map_name_window = null;

            private bool _debug_view = false;
            /// <summary>
            /// The setter passes the value to the spriteset before the equality check, so every
            /// assignment reaches the spriteset. It needs spriteset to be non-null, which holds
            /// only between create_spriteset and terminate.
            /// </summary>
            public bool debug_view {
                get {
                    return this._debug_view; 
                }
                set {
                    this.spriteset.debug_view = value;
                    if (this._debug_view == value)
                        return;
                    this._debug_view = value;
                }
            }


            /// <summary>
            /// The null-conditional calls skip players who have no track window; a player gets one
            /// only after tracking at least one item.
            /// </summary>
            internal void hide_show_track(int player_index, bool hide)
            {
                if (hide) 
                    this.track_windows[player_index]?.hide();
                else 
                    this.track_windows[player_index]?.show();
            }

            /// <summary>
            /// Aligns the player's track window to the x and width of that player's quickslot bar.
            /// The quickslot bar for that index must exist, because it is read without a null
            /// check.
            /// </summary>
            internal void repos_track_window(int player_index, bool forCrafting)
            {
                SpriteSet_QuickSlot quickslot = this.quickslot_windows[player_index];
                this.track_windows[player_index]?.reposition(
                    quickslot.x, quickslot.width, forCrafting, false, 0);
            }
            protected override bool can_sleep
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Guards freeze and unfreeze, so a second freeze before an unfreeze, or an unfreeze
            /// without a freeze, does nothing.
            /// </summary>
            private bool frozen = false;
            /// <summary>
            /// Full-screen sprite that shows the snapshot taken by freeze while the live map
            /// viewport is hidden; unfreeze disposes it.
            /// </summary>
            private Sprite background_sprite;
			/// <summary>
			/// Recomputed every frame by UpdateChangePlayer; togglePlayer plays a buzzer and
			/// refuses the change while it is false.
			/// </summary>
			public bool other_players_can_join = false;
			/// <summary>
			/// While set, update only runs players, quickslots and survival HUDs, and only while
			/// layers exist; the first frame with no layers calls unpause and continues the full
			/// update.
			/// </summary>
			private bool paused = false;
            /// <summary>
            /// Per-player UI flag, reallocated to the player count by create_ui_windows;
            /// hide_ui_for_player and show_ui_for_player ignore indexes past its length.
            /// </summary>
            public bool[] player_ui_visible = new bool[0];
            /// <summary>
            /// Copy of player_ui_visible taken by send_to_stack and read by resume_from_stack to
            /// bring back only the UIs that were shown before.
            /// </summary>
            private bool[] temp_ui_visible;
            private bool temp_timer_visible;
            /// <summary>
            /// Counts frames for which player 0's pause-menu request has been put off because some
            /// player is moving; update_call_menu opens the menu once it exceeds
            /// max_timer_action_running.
            /// </summary>
            private int menu_call_retry_timer = 0;
            public Building_Sprites_Lines[] building_windows = new Building_Sprites_Lines[0];
			public SpriteSet_QuickSlot[] quickslot_windows = new SpriteSet_QuickSlot[0];
            public Window_Track[] track_windows = new Window_Track[0];
            /// <summary>
            /// Index 1 picks the 1f entry of zoom_levels, which create_spriteset passes to the new
            /// Spriteset_Map.
            /// </summary>
            protected int current_zoom_index = 1;
            protected float[] zoom_levels = new float[] { 2f, 1f, 0.5f, 0.25f, 0.125f };
            public SceneLayer_Battle[] battlelayers = new SceneLayer_Battle[MultiplayerSettings.maxPlayers];
            /// <summary>
            /// Coroutines run one step per frame at the top of update; only the top one advances,
            /// and while it yields true the rest of the frame's update is skipped.
            /// </summary>
            private Stack<System.Collections.Generic.IEnumerator<bool>> procedure_stack = new Stack<System.Collections.Generic.IEnumerator<bool>>();
            /// <summary>
            /// Incremented on every update call; update_building_windows lets the crafting-station
            /// highlight scan run once it reaches max_sec_sprite_crafting, then resets it to 0.
            /// </summary>
            private int timer_sprite_crafting = 0;
            /// <summary>
            /// Number of frames the action gauge must charge before a held tap-to-move action first
            /// fires.
            /// </summary>
            private int max_timer_action_ready_in = 45;
            /// <summary>
            /// Frames between repeated tap-to-move actions once charged. The same value sets the
            /// fade speeds, the input sleep after a menu call, the pause-menu retry limit and the
            /// two-finger hold time.
            /// </summary>
            private int max_timer_action_running = 30;
            /// <summary>
            /// 6*30 = 180 frames between crafting highlight scans.
            /// </summary>
            private const int max_sec_sprite_crafting = 6*30;


            private Vector2 touch_player_destination = Vector2.Zero;
            /// <summary>
            /// Set by togglePlayer after a join or leave; UpdateChangePlayer then calls
            /// shift_tracked_if_on_press_join, which clears it.
            /// </summary>
            private bool num_player_changed = false;
            /// <summary>
            /// Circular gauge created lazily by update_tap_to_move on the first charging frame;
            /// only hidden afterwards, and disposed in terminate.
            /// </summary>
            private SpriteSet_CircularGauge spriteset_action_ready_in;
            /// <summary>
            /// Charge counter, 0 up to max_timer_action_ready_in; hide_sprite_action resets it to
            /// 0.
            /// </summary>
            private int timer_action_ready_in = 0;
            /// <summary>
            /// Starts at max_timer_action_running, so the first frame after the charge completes
            /// fires the action at once; hide_sprite_action restores that value.
            /// </summary>
            private int timer_action_running = 30;
            /// <summary>
            /// Frames two fingers have been held; the hold interaction fires when it reaches
            /// max_timer_action_running.
            /// </summary>
            private int timer_next_action_two_tap = 0;
            /// <summary>
            /// Seconds to wait before the next quest popup; set to 1 after each popup and
            /// decremented once per second in update.
            /// </summary>
            private int wait_sec_next_quest = 0;

            
            public Scene_Map()
			{
                // Registers the scene's (empty) debug draw hook with Graphics.
                Graphics.debugDrawToScreen = debugDrawToScreen;
            }
            /// <summary>
            /// Order matters here. The player bounds are computed and the map centred before the
            /// spriteset exists. The spriteset is created before the windows, and the timer sprite
            /// is moved only after create_all_windows has created not_scaled_ui_viewport.
            /// </summary>
            internal override void start()
			{
				base.start();
                InputManager.remove_virtualgamepad_lock("SCENE_LOCK");
                InputManager.enablePause();

                Game_Options.DefaultFontChanged = OnDefaultFontChanged;
                // Hook for the graphics settings: showing the GUI clears game_gui_disabled.
                // terminate removes the hook by setting it to null.
                GraphicSettings.change_gui_visibility = (b) =>
                {
                    GameLogic.system.game_gui_disabled = !b;
                };
                SceneManager.clear();
                GameCache.Clear();

				// Players are straightened before follow_zoom reads their positions, so the
				// initial bounds use settled coordinates.
				foreach (var player in GameLogic.players)
					player.straighten();

				// follow_zoom fills the map's player min/max bounds. follow_xy then centres on
				// them with its final argument true, the same value update_transfer_player passes
				// after a transfer, and update_follow performs the first normal camera step.
				this.follow_zoom(GameLogic.players.Average((x) => { return x.x; }),
								 GameLogic.players.Average((x) => { return x.y; }));
                float center_x, center_y, center_z;
				GameLogic.map.follow_xy(out center_x, out center_y, out center_z, true);
				this.update_follow();

				// Hides every player's message data object, so no message carries over visibly
				// into the new scene.
				for (int i = 0; i < GameLogic.messages.Length; i++)
					GameLogic.messages[i].visible = false;
                
				this.create_spriteset();
                refresh_additional_sprites();

                // Raising the global flag and each player's tracking flag makes
                // create_track_window, called from create_all_windows, build a track window for
                // every player that tracks items.
                GameLogic.temp.someone_add_remove_item_tracked = true;
                for (int i = 0; i < MultiplayerSettings.maxPlayers; i++)
                    GameLogic.temp.player_tracking_change(i, true);
                this.create_all_windows();
                // not_scaled_ui_viewport exists only after create_all_windows, so this assignment
                // must stay after that call.
                this.spriteset.timer_sprite.viewport = this.not_scaled_ui_viewport;

                // When a player's preferred input mode changes, the quick window, clock and
                // skippable prompts are flagged for refresh, so their glyphs match the new device
                // on the next update.
                InputManager.FavoriteInputModeChanged = (i, m) =>
                {
                    GameLogic.temp.quick_window_needs_refresh[i] = true;
                    GameLogic.temp.daynight_clock_need_refresh = true;
                    GameLogic.temp.skippable_changed[i] = true;
                };


                // In touch testing, the touch screen limits are recomputed once the UI exists.
                if (InputManager.testing_touch)
                    GameLogic.refresh_touch_screen_limits();

                foreach (var player in GameLogic.players)
                    player.on_scene_map_started();

                bool was_hybrid = InputManager.touch_interaction_ui;

            }

           

            /// <summary>
            /// Called through Game_Options when the default font changes. Null windows returned by
            /// get_all_windows are skipped, message windows take the current language, and each
            /// layer refreshes its own text.
            /// </summary>
            void OnDefaultFontChanged()
			{
				foreach (var window in this.get_all_windows())
					window?.contents.reset_font();

				foreach (var msg_win in message_windows)
					if(msg_win != null)
						msg_win.lang = LocString.lang;
				
				foreach (var layer in layers)
					layer?.OnDefaultFontChanged();
			}

			/// <summary>
			/// Closes only the topmost layer, and only if it is a menu layer; returns whether
			/// something was closed, so callers can fall back to other handling.
			/// </summary>
			internal bool close_top_layer()
            {
                SceneLayer_MenuBase menuLayer = this.layers.LastOrDefault() as SceneLayer_MenuBase;
                if(menuLayer != null)
                {
                    menuLayer.close(true);
                    return true;
                }
                return false;
            }

            public void call_debug()
			{
				SceneManager.stack_scene(new Scene_Debug());
			}

			/// <summary>
			/// Recreates the spriteset's ping sprite; called again after resolution or player-count
			/// changes.
			/// </summary>
			private void refresh_additional_sprites()
			{
				this.spriteset.create_ping();
			}

			/// <summary>
			/// Rebuilds all per-player UI after a resolution or player-count change. Quickslots,
			/// track windows, the clock, survival HUDs and building bars are disposed first.
			/// create_ui_windows then allocates fresh arrays, and create_survival_spriteset throws
			/// if any survival HUD is still alive. The clock must be non-null here.
			/// </summary>
			private void refresh_windows()
			{
				foreach (var quickslot in this.quickslot_windows)
					quickslot?.dispose();
				foreach (var track in this.track_windows)
					track?.dispose();
                clock_spriteset.dispose();
                clock_spriteset = null;
				
                if (GameLogic.IsSurvivalMode)
				{
					foreach (var survival_spriteset in this.survival_spritesets)
						survival_spriteset?.dispose();
				}

				// Only message windows for slots at or above the new player count are disposed;
				// ElementAtOrDefault yields null past the array end. Windows for remaining players
				// are kept, and create_ui_windows resizes the array around them.
				for (int i = GameLogic.players.Length; i < MultiplayerSettings.maxPlayers; i++)
				{
					this.message_windows.ElementAtOrDefault(i)?.dispose();
				}


				for (int i = 0; i < this.building_windows.Length; i++)
				{
					if(this.building_windows[i] != null)
					{
						this.building_windows[i].dispose();
						this.building_windows[i] = null;
					}
				}

				// Viewports are recreated only if missing or disposed, so existing ones keep their
				// settings and create_ui_windows then reapplies the zoom options to them.
				this.create_ui_viewports();
				this.create_ui_windows();
			}


			/// <summary>
			/// Runs when a stacked scene is popped. It restores the UIs recorded by send_to_stack;
			/// the length check covers a snapshot taken with fewer players. It removes any
			/// press-start prompts, and if the screen is not at full brightness it pushes a fade-in
			/// over max_timer_action_running frames.
			/// </summary>
			protected override void resume_from_stack()
			{
				base.resume_from_stack();

                foreach (Game_Player player in GameLogic.players)
                    if (this.temp_ui_visible.Length > player.player_index && this.temp_ui_visible[player.player_index])
                        this.show_ui_for_player(player.player_index);

				if (this.clock_spriteset != null)
                    this.clock_spriteset.visible = this.temp_timer_visible;

                this.spriteset.dispose_press_start_to_join();
				this.spriteset.resume_from_stack();

                if (Graphics.brightness < 255)
                    this.procedure_stack.Push(this.fadein(max_timer_action_running));
            }

			/// <summary>
			/// The UI flags and clock visibility are saved before hiding, so resume_from_stack can
			/// bring them back. The UI is hidden and drawn before the freeze so the background
			/// snapshot shows the map without HUD.
			/// </summary>
			protected override void send_to_stack()
			{
                this.temp_ui_visible = player_ui_visible.ToArray();
                temp_timer_visible = clock_spriteset?.visible ?? false;
                foreach (Game_Player player in GameLogic.players)
                    hide_ui_for_player(player.player_index, true);

                ///Set this and forceupdate already all sprites and so also timer,
                ///so that take freeze screenshot with up to date timer state
                Graphics.update();
				Graphics.Draw();
				Graphics.freeze();
				SceneManager.snapshot_for_background();
				this.spriteset.send_to_stack();
				base.send_to_stack();
			}

			/// <summary>
			/// When the screen is fully black, an instant transition is used and a fade-in is
			/// pushed onto procedure_stack instead of the base transition.
			/// </summary>
			internal override void perform_transition()
			{
                if(Graphics.brightness == 0)
                {
                    Graphics.transition(0);
                    procedure_stack.Push(this.fadein(this.fadein_speed));
                }
                else
				    base.perform_transition();
			}

			internal override int transition_speed { get { return 15; } }

			internal override void pre_terminate()
			{
				base.pre_terminate();
			}

			/// <summary>
			/// Clears the player's battle slot so update_follow and update stop using the layer.
			/// The UI is then shown for the layer's player on whichever scene is current, if that
			/// scene is a Scene_Map.
			/// </summary>
			public override void remove_layer(SceneLayer_Base layer)
			{
				if(layer is SceneLayer_Battle)
				{
					SceneLayer_Battle bl = layer as SceneLayer_Battle;
					this.battlelayers[bl.player_index] = null;
				}
				base.remove_layer(layer);
                if (SceneManager.scene is Scene_Map)
                    (SceneManager.scene as Scene_Map).show_ui_for_player(layer.player_index);
			}



			/// <summary>
			/// Battle layers are stored by player index. A layer being restored skips
			/// pre_battle_scene, so its message window, saved music and battle start sound are left
			/// alone. The map name window closes under any new layer.
			/// </summary>
			public override void add_layer(SceneLayer_Base layer)
			{
				if(layer is SceneLayer_Battle)
				{
					SceneLayer_Battle bl = layer as SceneLayer_Battle;
					this.battlelayers[bl.player_index] = bl;
					if (!bl.restoring)
						pre_battle_scene(bl.player_index);
				}
                
				if (this.map_name_window != null && map_name_window.visible)
					this.map_name_window.close(true);

				base.add_layer(layer);
                // Locks the virtual gamepad while any layer is open; remove_virtualgamepad_lock
                // for it is not called in this class.
                if (this.layers.Count > 0) InputManager.add_virtualgamepad_lock("SCENELAYER_LOCK");
            }

			/// <summary>
			/// The battle slot is cleared under the layer's current player_index before the base
			/// call reassigns it, then stored under the new index.
			/// </summary>
			internal override void layer_change_master_player(SceneLayer_Base layer, int new_player_index)
			{
				if(layer is SceneLayer_Battle)
				{
					SceneLayer_Battle bl = layer as SceneLayer_Battle;
					this.battlelayers[bl.player_index] = null;
					this.battlelayers[new_player_index] = bl;
				}

				base.layer_change_master_player(layer, new_player_index);
			}

			/// <summary>
			/// Releases everything the scene created. The background snapshot is taken before the
			/// spriteset is disposed, so it still contains the map. Viewports are disposed
			/// explicitly because auto_dispose is off.
			/// </summary>
			internal override void terminate()
			{
				foreach (var p in GameLogic.players)
					p.destination_event = null;

				InputManager.disablePause();
                InputManager.add_virtualgamepad_lock("SCENE_LOCK");
                base.terminate();
                GraphicSettings.change_gui_visibility = null;

				if (this.spriteset_action_ready_in != null)
				{
					this.spriteset_action_ready_in.dispose();
					this.spriteset_action_ready_in = null;
				}

				if (this.clock_spriteset != null)
				{
					this.clock_spriteset.dispose();
					this.clock_spriteset = null;
				}

				SceneManager.snapshot_for_background();
				if (this.spriteset != null) this.spriteset.dispose();
				this.spriteset = null;
				
				if (this.quickslot_windows != null)
				{
					foreach (var quickslot in this.quickslot_windows)
						quickslot?.dispose();
				}

                if (this.track_windows != null)
                {
                    foreach (Window_Track track in this.track_windows)
						track?.dispose();
                }

				if (this.building_windows != null)
				{
					for (int i = 0; i < this.building_windows.Length; i++)
					{
						if (this.building_windows[i] != null)
						{
							this.building_windows[i].dispose();
							this.building_windows[i] = null;
						}
					}
				}

				if (this.message_windows != null)
				{
					foreach (var message_window in this.message_windows)
						message_window?.dispose();
					// Replaces the disposed message windows with an empty array sized to the
					// player count, so later code that compares lengths sees a match.
					if (GameLogic.players != null)
						this.message_windows = new Window_Message[GameLogic.players.Length];
				}

				if(this.survival_spritesets != null)
				{
					for (int i = 0; i < this.survival_spritesets.Length; i++)
					{
						Spriteset_SurvivalGUI spriteset = this.survival_spritesets[i];
						if (spriteset != null)
							spriteset.dispose();
						this.survival_spritesets[i] = null;
					}
				}
				this.ui_viewport?.dispose();
				this.ui_viewport = null;
				this.not_scaled_ui_viewport?.dispose();
				this.not_scaled_ui_viewport = null;
				if (DebugRpg.debugView_datas != null)
					DebugRpg.debugView_datas.Clear();
			}

			/// <summary>
			/// One frame of the map scene. Each early return calls PC.tock to balance the PC.tick
			/// below.
			/// </summary>
			internal override void update()
			{
				timer_sprite_crafting++;

				// Only the top procedure advances. If it yields, the whole frame ends here. When
				// it finishes, it is popped only if the stack size did not change during MoveNext.
				// A procedure that pushed a new one stays below it, is resumed after it and is
				// popped when it reports completion.
				while (procedure_stack.Count > 0)
				{
					int iProcs = this.procedure_stack.Count;
					var proc = this.procedure_stack.Peek();
					var moveNext = proc.MoveNext();
					if (moveNext) return; // if(moveNext == false) remove and continue
					if(iProcs == this.procedure_stack.Count)
                        this.procedure_stack.Pop();
                }

				
				// The special text window is created lazily when message 0 leaves Normal mode, and
				// the field is cleared once the window has disposed itself, so the next special
				// message creates a new one.
				if(this.special_text_window == null)
				{
					if(GameLogic.messages[0].mode != Game_Message.Mode.Normal)
					{
						this.create_special_text_window();
					}
				}
				else if(this.special_text_window.disposed)
				{
					this.special_text_window = null;
				}

				PELRILOR.Base.Performance.PC.tick("Scene_Map.Update()");

				// Set by OnLayerRemoved, unfreeze and other code. Each player's UI is recomputed,
				// but the clock's visibility is left alone while an inventory, level-up or
				// crafting layer is open.
				if (GameLogic.temp.gui_visibility_changed)
				{
					GameLogic.temp.gui_visibility_changed = false;

					bool any_inventory_layer = layers.Any((x) => x is SceneLayer_Inventory2 || x is SceneLayer_LevelUp2 || x is SceneLayer_Crafting_MK2);
					foreach (Game_Player player in GameLogic.players)
						refresh_gui_visibility(player.player_index);

					if (!any_inventory_layer)
						clock_spriteset.visible = !GameLogic.system.game_gui_disabled;					
				}

				base.update();
				// While paused and a layer is open, players without a blocking window still
				// update, together with their quickslot bar and, in survival mode, their HUD, so
				// the world keeps running behind the menus.
				if (this.paused)
				{
					// No Interpreter here...
					if (layers.Count > 0)
					{
						foreach (Game_Player player in GameLogic.players)
						{
							if (update_blocking_window(player.player_index))
								continue;

							player.do_update();
							this.quickslot_windows[player.player_index].update();
							if (GameLogic.IsSurvivalMode)
								survival_spritesets[player.player_index].Update();
						}
						PELRILOR.Base.Performance.PC.tock("Scene_Map.Update()");
						return;
					}
					this.unpause();
				}

                if (GlobalTimers.oneMinute_timer_flag)
                    GameLogic.temp.autosave_minutes_passed++;

                // Once per second, an autosave is attempted when a fireplace save was requested or
                // the minute counter reached the configured interval. perform_autosave resets both
                // only when the checks pass, so a blocked save retries the next second.
                if (GlobalTimers.oneSecond_timer_flag)
                {
                    if (GameLogic.temp.save_game_fireplace_requested || 
                        (GameLogic.temp.autosave_minutes_passed >= GameLogic.system.mins_btw_autosaves))
                        this.perform_autosave(true);

                    // Clears a pending wait when no notification is queued and none is showing, so
                    // the next one can appear at once.
                    if(Game_Quests.quest_notifications.Count == 0 && !spriteset.is_questmessage_visible() && wait_sec_next_quest > 0)
                        wait_sec_next_quest = 0;

                    ///Show message recived quest notification
                    ///Check that there are no messages popup events for any player before showing notifications
                    if (Game_Quests.quest_notifications.Count > 0 && !spriteset.is_questmessage_visible() &&
                        !GameLogic.messages[0].any_busy
                        && (GameLogic.map.interpreters[0] != null && !GameLogic.map.interpreters[0].is_running)
                        && !map_name_window.visible
                        )
                    {
                        if(wait_sec_next_quest > 0)
                        {
                            wait_sec_next_quest--;
                        }
                        else {


                            QuestNotification qn = Game_Quests.quest_notifications.Dequeue();


                            string message = qn.StepName;

                            bool big_font = false;

                            // With one or two players, big_font stays false and the popup goes to
                            // (12, render_height − 48). With three or more, it is centred 10 px
                            // above the clock and uses the big font.
                            Vector2 popup_pos = new Vector2(GraphicSettings.render_width / 2, 150);
                            if (GameLogic.players.Length > 2)
                            {
                                big_font = true;
                                popup_pos = new Vector2(clock_spriteset.X + clock_spriteset.Width / 2, clock_spriteset.Y - 10);
                            }

                            if (!big_font)
                            {
                                popup_pos = new Vector2(12, GraphicSettings.render_height - 48);
                            }

                            // A completed step shows for 100 units with flash and slide-up
                            // animations. A new quest shows for 220 with opacity fades. Each plays
                            // its own sound, and the step name is placed between the \} and \{
                            // codes.
                            if (qn.type == QuestNotification.Type.StepCompleted)
                            {
                                Sound.play_SE("Audio/SE/QuestCompleted");

                                message = @"\I[1093] \}" + message + @"\{";//complete square icon 50% scale

                                Game_InstantMessage.Show(popup_pos, message, 100, true,
                                    Sprite_InstantMessage.Notification_Type.Quest,
                                    Sprite_InstantMessage.NotificationAnimation_Type.Flash,
                                    Sprite_InstantMessage.NotificationAnimation_Type.SlideUp, true, big_font);

                                wait_sec_next_quest = 1; // Ignore timer with them
                            }
                            else
                            {
                                Sound.play_SE("Audio/SE/NewQuest");

                                message = @" \I[43] \}" + message + @"\{";

                                Game_InstantMessage.Show(popup_pos, message, 220, true,
                                    Sprite_InstantMessage.Notification_Type.Quest,
                                    Sprite_InstantMessage.NotificationAnimation_Type.OnlyOpacityFade,
                                    Sprite_InstantMessage.NotificationAnimation_Type.OnlyOpacityFade, true, big_font);

                                wait_sec_next_quest = 1; // Ignore timer with them
                            }
                        }
                    }
                }

				// While the world is paused, only the screen and the spriteset update. Players,
				// map, windows and menus stay frozen.
				GameLogic.world.update();
				if (GameLogic.world.paused)
				{
					GameLogic.screen.update();
					this.spriteset.update();
					PELRILOR.Base.Performance.PC.tock("Scene_Map.Update()");
					return;
				}

				// Handles building starts flagged elsewhere. For each flagged player, the survival
				// HUD is hidden, a one-line or multi-line building bar is created, and the
				// quickslot bar is hidden and refreshed.
				if (GameLogic.temp.building_changed)
				{
					for (int i = 0; i < InputManager.PlayerCount; i++)
					{
						if (GameLogic.temp.start_building[i])
						{
							if (this.survival_spritesets != null)
								this.survival_spritesets[i].hide();
                            if(GameLogic.players[i].building_mode_Single)
                                this.create_singleslot_building_window(i);
                            else
                                this.create_multislot_building_window(i);
							
                            GameLogic.temp.start_building[i] = false;
                            
                            this.quickslot_windows[i].hide();
                            this.quickslot_windows[i].refresh();
                            
							}
					}
					GameLogic.temp.building_changed = false;
				}

				this.update_building_windows();

				// When a battle's acting battler changes, the quick bar cursor moves to that
				// actor's slot group; each actor owns four slots. For example, an actor at index 2
				// in battle_actors sets quick_bar_cursor to 8.
				if (this.battlelayers != null)
				{
					for (int i = 0; i < GameLogic.players.Length; i++)
						if (this.battlelayers[i] != null && this.battlelayers[i].battle_manager.subject_changed)
						{
							int actor_id = GameLogic.players[i].id_actor_acting_in_battle;

							//No one can use your reserve actors, so quicybar would not work
							if (GameLogic.players[i].party.actors_no_reinf.Contains(actor_id))
							{
								// a reserve can use, as reinfmorcements, the same actor in the party,
								// we select the actor from party here
								int id_actor = GameLogic.players[i].party.battle_actors.FindIndex(actor_id);
								GameLogic.players[i].quick_bar_cursor = id_actor * 4;
							}
							else
							{
								// For non-reserve actors, the first player whose party contains
								// the actor gets the cursor, which may be a different player from
								// the one whose battle changed.
								foreach (Game_Player player in GameLogic.players)
								{
									if (player.party.battle_actors.Contains(actor_id))
									{
										int id_actor = GameLogic.players[player.player_index].party.battle_actors.FindIndex(actor_id);
										GameLogic.players[player.player_index].quick_bar_cursor = id_actor * 4;
										break;
									}
								}
							}

							this.battlelayers[i].battle_manager.subject_changed = false;
						}
				}

                // Quickslot bars update before the map and players, so they act on last frame's
                // player state.
                foreach (Game_Player player in GameLogic.players)
				{
					this.quickslot_windows[player.player_index].update();
				}
                
				GameLogic.event_scheduler.update();
				GameLogic.map.update(true);
				// Players with a blocking window are skipped. The loop stops at the first player
				// who requests a menu, so players after that one do not update this frame.
				foreach (Game_Player player in GameLogic.players)
				{
					if (update_blocking_window(player.player_index))
						continue;

					player.do_update();
					if (player.menu_calling != MenuType.None)
						break;
				}

                update_tap_to_move();
				
				// At most one acquired recipe is handled per frame.
				if (GameLogic.temp.recipe_aquired.Count > 0)
					this.set_new_recipe_to_visualize(false);
				this.UpdateChangePlayer();

				// After a far-view change, the sprites and windows are rebuilt only if the
				// resolution change succeeds; the flag is cleared either way.
				if (GameLogic.options.farview_changed)
				{
					if (SceneManager.SetGamePlayResolution(-1))
					{
						this.resume();
						this.refresh_additional_sprites();
						this.refresh_windows();
					}
					GameLogic.options.farview_changed = false;
				}


				// Camera, timer, sprites, transfers and menus are skipped unless the scene's fiber
				// is in its normal updating state.
				if (sceneFiberData.main_state != SceneFiberData.SceneMainState.Updating)
				{
					PELRILOR.Base.Performance.PC.tock("Scene_Map.Update()");
					return;
				}

                this.update_follow();

                if (GameLogic.timer != null)
				    GameLogic.timer.update();
				// Sprites update only while replaying input or while multiframe_index is at most
				// 32. The survival HUD is created lazily here if it does not exist yet.
				if (ReplayManager.is_replaying_input || SceneManager.multiframe_index <= 32)
				{
					if (GameLogic.IsSurvivalMode)
					{
						if (survival_spritesets == null)
							this.create_survival_spriteset();
						foreach (Game_Player player in GameLogic.players)
							survival_spritesets[player.player_index].Update();
					}

					this.clock_spriteset.update();
					this.spriteset.update();
				}
				// Transfers wait until no message is busy or visible.
				if (this.scene_change_ok)
					this.update_scene();
				if (!this.scene_changing)
					this.update_call_menu();

				this.update_loot_raccolti();

				this.update_instant_message();
				PELRILOR.Base.Performance.PC.tock("Scene_Map.Update()");
			}

            /// <summary>
            /// Touch interaction for a single player using the hybrid virtual gamepad in
            /// fixed-digital or full-screen-analog mode. A held intention charges the gauge for 45
            /// frames, then fires the action. After that it fires again every 31 frames:
            /// timer_action_running counts 0 to 30, then the next frame fires and resets it.
            /// </summary>
            private void update_tap_to_move()
            {
                if (GameLogic.players.Length <= 1 && InputManager.favoriteInput[0] == InputMode.VirtualGamepad_Hybrid)
                {
                    if (InputManager.touch_move_mode == MovementVirtualControlMode.FixedDigital ||
                        InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog)
                    {
                        GameLogic.players[0].flash_animation_event_interactive();

                        // Outside a vehicle, activate_a is cleared before for_interaction_calc
                        // reads it, so it only keeps the gauge charging while the player is in a
                        // vehicle.
                        if (VirtualGamepad_Hybrid.activate_a && GameLogic.players[0].vehicle_id <= 0) // do not reset for vehicle
                        {
                            VirtualGamepad_Hybrid.activate_a = false;
                        }

                        Game_Player playerToTapToMove = GameLogic.players[0];

                        // A jump charges only while a jump is wanted and a direction is held.
                        bool for_jump_calc = playerToTapToMove.touch_want_jump && playerToTapToMove.input_dir != 0;

                        // Interaction charging is off while player 0 has a building bar open.
                        bool for_interaction_calc = building_windows[0] == null &&
                            (playerToTapToMove.destination_event != null
                             || playerToTapToMove.near_tile_to_destroy
                             || VirtualGamepad_Hybrid.activate_a);

                        if (playerToTapToMove != null)
                        {
                            if (for_interaction_calc || for_jump_calc)
                            {
                                // The gauge is created on the first charging frame and reused
                                // afterwards.
                                if (timer_action_ready_in == 0 && spriteset_action_ready_in == null)
                                    spriteset_action_ready_in = new SpriteSet_CircularGauge(ui_viewport_quick);

                                if (timer_action_ready_in >= max_timer_action_ready_in)
                                {
                                    // When the repeat counter is full, the action fires by setting
                                    // action_with_collider_ready for one frame and the counter
                                    // restarts.
                                    if (timer_action_running >= max_timer_action_running)
                                    {
                                        // Reset for next running

                                        timer_action_running = 0;
                                        playerToTapToMove.action_with_collider_ready = true;
                                    }
                                    else
                                    {
                                        timer_action_running += 1;

                                        // Jumps show a dark red gauge on the player. Interactions
                                        // show a green gauge with the first equipped item, on the
                                        // target event if there is one, otherwise on the player.
                                        if (for_jump_calc)
                                            spriteset_action_ready_in.set_parent(playerToTapToMove, null, new Color(139, 0, 0, 255), true);
                                        else if (playerToTapToMove.destination_event != null)
                                            spriteset_action_ready_in.set_parent(
                                                playerToTapToMove.destination_event,
                                                GameLogic.players[0].actor.equips.ElementAtOrDefault(0),
                                                new Color(0, 100, 0, 255));
                                        else
                                            spriteset_action_ready_in.set_parent(
                                                playerToTapToMove,
                                                GameLogic.players[0].actor.equips.ElementAtOrDefault(0),
                                                new Color(0, 100, 0, 255));

                                        // The gauge shows repeat progress; for example,
                                        // timer_action_running 15 of 30 gives 0.5.
                                        spriteset_action_ready_in.value_0_to_1 = ((float)timer_action_running / (float)max_timer_action_running);
                                        spriteset_action_ready_in.visible = true;
                                        playerToTapToMove.action_with_collider_ready = false;
                                    }
                                }
                                else
                                {
                                    if (for_interaction_calc || for_jump_calc)
                                    {
                                        // Add timer only if user is still wanting to do action
                                        timer_action_ready_in += 1;

                                        if (for_jump_calc)
                                            spriteset_action_ready_in.set_parent(playerToTapToMove, null, new Color(139, 0, 0, 255), true);
                                        else if (playerToTapToMove.destination_event != null)
                                            spriteset_action_ready_in.set_parent(
                                                playerToTapToMove.destination_event,
                                                GameLogic.players[0].actor.equips.ElementAtOrDefault(0),
                                               new Color(0, 100, 0, 255));
                                        else
                                            spriteset_action_ready_in.set_parent(
                                                playerToTapToMove,
                                                GameLogic.players[0].actor.equips.ElementAtOrDefault(0),
                                               new Color(0, 100, 0, 255));

                                        // During the initial charge the gauge shows
                                        // timer_action_ready_in / 45; for example, 9 frames gives
                                        // 0.2.
                                        spriteset_action_ready_in.value_0_to_1 = ((float)timer_action_ready_in / (float)max_timer_action_ready_in);
                                    }
                                }
                            }

                            // Shows the gauge again when charging resumes. When neither intention
                            // holds, it hides the gauge and resets both counters through
                            // hide_sprite_action.
                            if (spriteset_action_ready_in != null)
                            {
                                if ((for_interaction_calc || for_jump_calc) && !spriteset_action_ready_in.visible)
                                {
                                    spriteset_action_ready_in.visible = true;
                                }
                                else if (!for_interaction_calc && !for_jump_calc && spriteset_action_ready_in.visible)
                                {
                                    playerToTapToMove.action_with_collider_ready = false;
                                    hide_sprite_action(playerToTapToMove);
                                }
                            }


                            // Touches are handled only while no interpreter runs and neither the
                            // player nor the player's messages are busy. Otherwise the pending
                            // target and destroy flags are cleared.
                            if (GameLogic.map.interpreters.All((i) => i == null || !i.is_running) && !playerToTapToMove.busy
                                && !GameLogic.messages[playerToTapToMove.player_index].any_busy)
                            {
                                // A two-finger hold fills the gauge over max_timer_action_running
                                // frames, then sets performing_interaction_touch_hold; in a
                                // vehicle it also sets activate_a. While filling it returns early,
                                // so single-touch handling is skipped.
                                if (InputManager.game_space_touches.Count() == 2)
                                {
                                    // Hold interaction(with item equip or no equip)
                                    if (timer_next_action_two_tap >= max_timer_action_running)
                                    {
                                        timer_next_action_two_tap = 0;

                                        if (playerToTapToMove.vehicle != null)
                                            VirtualGamepad_Hybrid.activate_a = true;

                                        playerToTapToMove.performing_interaction_touch_hold = true; // Action button pressed(interactions)
                                    }
                                    else
                                    {
                                        timer_next_action_two_tap++;

                                        if (spriteset_action_ready_in == null)
                                            spriteset_action_ready_in = new SpriteSet_CircularGauge(ui_viewport_quick);

                                        if (playerToTapToMove.destination_event != null)
                                            spriteset_action_ready_in.set_parent(
                                                playerToTapToMove.destination_event,
                                                GameLogic.players[0].actor.equips.ElementAtOrDefault(0),
                                                new Color(0, 100, 0, 255));
                                        else
                                            spriteset_action_ready_in.set_parent(
                                                playerToTapToMove,
                                                GameLogic.players[0].actor.equips.ElementAtOrDefault(0),
                                                new Color(0, 100, 0, 255));

                                        playerToTapToMove.performing_interaction_touch_hold = false;
                                        spriteset_action_ready_in.value_0_to_1 = ((float)timer_next_action_two_tap / (float)max_timer_action_running);
                                        spriteset_action_ready_in.visible = true;

                                        return;
                                    }
                                }
                                else
                                {
                                    // Reset flag for performing action for multi-touch on two fingers
                                    playerToTapToMove.performing_interaction_touch_hold = false;
                                    timer_next_action_two_tap = 0;


                                    // Any touch count other than two resets the hold state and
                                    // goes through the touches for building placement and release
                                    // handling.
                                    foreach (var touchLocation in InputManager.game_space_touches)
                                    {
                                        if (touchLocation.State != TouchLocationState.Invalid)
                                        {
                                            if (building_windows[0] == null)
                                            {
                                                GameLogic.temp.virtual_placing_started = false;
                                            }
                                            else if (building_windows[0].building_preview_sprite != null &&
                                                     playerToTapToMove.current_building_item != null)
                                            {
                                                // Maps the preview sprite's position from map
                                                // viewport coordinates to screen coordinates, then
                                                // subtracts its origin to get the tap area. For
                                                // example, position (100, 50) under a transform of
                                                // scale 2 becomes (200, 100); with ox 16 and oy 32
                                                // the rectangle starts at (184, 68).
                                                PELRILOR.Drawing.Sprite s = this.building_windows[0].building_preview_sprite;

                                                Vector2 vpBP = Vector2.Zero;
                                                vpBP.X = s.x;
                                                vpBP.Y = s.y;

                                                //viewport to screen
                                                Vector2 vpR = Vector2.Transform(vpBP, GraphicSettings.spriteset_map_transform);

                                                PELRILOR.Base.Rect CanvasBuilding = new Rect(
                                                    (int)(vpR.X - s.ox),
                                                    (int)(vpR.Y - s.oy),
                                                    s.width, s.height);

                                                

                                                if (CanvasBuilding.contains(touchLocation.Position))
                                                {
                                                    // Pressing inside the preview starts placement.
                                                    // Dragging keeps resetting the analog stick so the
                                                    // player does not walk. Releasing inside after a
                                                    // press asks the player to place the item; touching
                                                    // outside cancels the placement.
                                                    switch (touchLocation.State)
                                                    {
                                                        case TouchLocationState.Moved:
                                                            if (GameLogic.temp.virtual_placing_started)
                                                                InputManager.reset_analog_position(0);
                                                            break;
                                                        case TouchLocationState.Pressed:
                                                            GameLogic.temp.virtual_placing_started = true;
                                                            InputManager.reset_analog_position(0);
                                                            break;
                                                        case TouchLocationState.Released:
                                                            if (GameLogic.temp.virtual_placing_started)
                                                            {
                                                                InputManager.reset_analog_position(0);
                                                                GameLogic.temp.virtual_placing_started = false;
                                                                GameLogic.players[0].virtual_tryplacing = true;
                                                            }
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                }
                                                else
                                                {
                                                    GameLogic.temp.virtual_placing_started = false;
                                                }

                                            }
                                        }

                                        // Lifting any finger clears the pending interaction target
                                        // and hides the gauge, so each tap-and-hold starts
                                        // charging from zero.
                                        if(touchLocation.State == TouchLocationState.Released)
                                        {
                                            VirtualGamepad_Hybrid.activate_a = false;
                                            playerToTapToMove.destination_event = null;
                                            playerToTapToMove.near_tile_to_destroy = false;
                                            playerToTapToMove.action_with_collider_ready = false;
                                            hide_sprite_action(playerToTapToMove);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                playerToTapToMove.destination_event = null;
                                playerToTapToMove.near_tile_to_destroy = false;
                                playerToTapToMove.performing_interaction_touch_hold = false;
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Resets the charge to 0 and the repeat counter to its maximum, so the next full
            /// charge fires at once; the gauge itself is only hidden.
            /// </summary>
            private void hide_sprite_action(Game_Player player)
            {
                this.timer_action_ready_in = 0;
                this.timer_action_running = max_timer_action_running;

                if (this.spriteset_action_ready_in != null)
                {
                    this.spriteset_action_ready_in.visible = false;
                }
            }

            /// <summary>
            /// Flags a visibility refresh, so the next update restores the UI of the player whose
            /// layer closed.
            /// </summary>
            protected override void OnLayerRemoved(int player_index)
            {
                base.OnLayerRemoved(player_index);
                GameLogic.temp.gui_visibility_changed = true;
            }



            /// <summary>
            /// Runs the save checks and returns their error without touching the counters, so the
            /// per-second check in update retries. On an attempted save, a fireplace request saves
            /// at the last fireplace variable, and both the request flag and the minute counter are
            /// cleared whether or not the save succeeded.
            /// </summary>
            public CannotSaveError perform_autosave(bool from_game)
            {
                CannotSaveError save_error = this.calc_can_autosave();
                if (save_error != CannotSaveError.None) return save_error;

                Game_Player firstPlayer = GameLogic.players.FirstOrDefault((x) => x != null);
                bool success_save = false;

                if (firstPlayer != null)
                {
                    if (GameLogic.temp.save_game_fireplace_requested)
                        success_save = DataManager.save_game(from_game, GameLogic.variables[(int)VariableIndex.LastFireplace]);
                    else
                        success_save = DataManager.save_game(from_game);
                }
                

                // The saved message is shown whenever from_game is true, whatever save_game
                // returned.
                if(from_game)// from_game is false to avoid missing map showing spam message
                    Game_InstantMessage.Show(firstPlayer, DataBase.system.terms.vocab["map_gameSavedMessage"].ToStringEx());

                GameLogic.temp.save_game_fireplace_requested = false;
                GameLogic.temp.autosave_minutes_passed = 0;
                return success_save ? CannotSaveError.None : CannotSaveError.GenericError;
            }

            /// <summary>
            /// Needs survival_spritesets to exist, as it indexes the array directly.
            /// </summary>
            internal void toggle_party_states_for_player(int player_index, bool detailed, bool inventory_positioning = false)
            {
                survival_spritesets[player_index].toggle_mode(detailed);
                survival_reposition(player_index, inventory_positioning);
            }

            /// <summary>
            /// Computes the survival HUD's target position in its viewport's coordinates and
            /// animates it there. With one player, the HUD starts at a 12 px margin inside the safe
            /// zone. With several players, it takes the corner given by its _pos_index, next to
            /// that player's quickslot bar.
            /// </summary>
            public void survival_reposition(int player_index, bool overlap_pause_button, bool immediate = false)
            {
                Spriteset_SurvivalGUI spriteset = this.survival_spritesets[player_index];
                Vector2 destination = Vector2.Zero;
                if (GameLogic.players.Length == 1)
                {
                    if (InputManager.touch_friendly_ui)
                    {
                        Vector2 mypos = new Vector2(12 + GraphicSettings.safezone_offset_left_px, 12 + GraphicSettings.safezone_offset_top_px);

                        // In the touch layout, overlapping the pause button disables it. Otherwise
                        // pause is re-enabled and the HUD moves right by the scaled clock height
                        // plus 12 px.
                        if (overlap_pause_button)
                        {
                            if (!InputManager.pause_deactivated)
                                InputManager.disablePause();
                        }
                        else
                        {
                            if (InputManager.pause_deactivated)
                                InputManager.enablePause();

                            mypos.X += (int)(clock_spriteset.Height * ui_viewport.zoom + 12);
                        }

                        // Screen coordinates go through the viewport's inverse draw transform, so
                        // the HUD lands on the same screen spot at any UI zoom.
                        destination = Vector2.Transform(mypos, spriteset.viewport.inverse_draw_transform);

                    }
                    else
                    {
                        Vector2 mypos = new Vector2(12 + GraphicSettings.safezone_offset_left_px, 12 + GraphicSettings.safezone_offset_top_px);
                        destination = Vector2.Transform(mypos, spriteset.viewport.inverse_draw_transform);
                        // Without touch UI, the HUD moves down by the quick rectangle's height
                        // when the quick bar's left edge, less 40 px, would overlap the HUD's
                        // right edge.
                        if (GameLogic.rectangle_quick.x - 40 < spriteset.X + spriteset.Width)
                        {
                            destination.Y += GameLogic.rectangle_quick.height;
                        }
                    }
                }
                else
                {
                    // An even _pos_index puts the HUD on the left edge and an odd one on the
                    // right. Indexes 0 and 1 go below the quickslot bar, others above it; for
                    // example, 3 means the right edge, above the bar.
                    if (spriteset._pos_index % 2 == 0)
                        destination.X = 0;
                    else
                        destination.X = GraphicSettings.render_width - spriteset.Width;

                    if (spriteset._pos_index / 2 == 0)
                        destination.Y = quickslot_windows[player_index].bottom;
                    else
                        destination.Y = quickslot_windows[player_index].y - spriteset.Height;
                }

                spriteset.transition_to(destination, immediate);
            }

            /// <summary>
            /// Shows the player's survival HUD unless the player is building, then repositions it.
            /// ignore_layers forces the position that does not overlap the pause button, even when
            /// an open layer asks for the other one.
            /// </summary>
            internal void repos_survival_spritesets(int player_index, bool ignore_layers)
			{
				if (this.survival_spritesets != null)
				{
					foreach (var spriteset in this.survival_spritesets)
					{
						if (spriteset != null && spriteset.player_index == player_index)
						{
							if (!GameLogic.temp.building_mode[player_index])
							{
								spriteset.visible = true;
								if (spriteset.Hidden)
									spriteset.show();
							}

							bool move_surv = !ignore_layers && layers.Any((x) => x.move_survival());
							this.survival_reposition(spriteset.player_index, move_surv);
						}
					}
				}
			}


			/// <summary>
			/// The player's UI is hidden while the screen is drawn and frozen, so the background
			/// snapshot shows only the map. The UI is then restored, the live map is hidden, and
			/// the snapshot is shown as a sprite at z 0. The scene stays paused until unfreeze.
			/// </summary>
			internal void freeze(int player_index)
			{
				if (frozen)
					return;
				this.frozen = true;

				this.hide_ui_for_player(player_index, true);

				Graphics.Draw();

				this.pause();
				Graphics.freeze();
				SceneManager.snapshot_for_background();

				this.show_ui_for_player(player_index);

				this.viewport.visible = false;
                this.spriteset.visible = false;

				this.background_sprite = new Sprite();
                this.background_sprite.bitmap = SceneManager.background_bitmap;
                this.background_sprite.color.set(255, 255, 255, 255);
                this.background_sprite.z = 0;
                this.background_sprite.update();
			}

			/// <summary>
			/// Resumes the scene and flags a visibility refresh, so UI hidden while frozen is
			/// recomputed on the next update.
			/// </summary>
			internal void unfreeze()
			{
				if (!frozen)
					return;
				this.unpause();

                GameLogic.temp.gui_visibility_changed = true;

				this.viewport.visible = true;
				this.spriteset.visible = true;

				this.frozen = false;
				this.background_sprite.dispose();
			}

			/// <summary>
			/// Returns true when the player's normal update must be skipped this frame. Message
			/// windows never block and are not updated here. When closed, they only release the
			/// slot, since the scene owns and reuses them. Other windows are updated here and
			/// disposed once closed.
			/// </summary>
			internal bool update_blocking_window(int player_index)
			{
				Window w = Game_Temp.player_blocking_windows[player_index];
				if (w == null)
					return false;
				// Windows can dispose themselves, so a disposed one only releases the slot.
				if (w.disposed) // Needed for auto dispose event windows
				{
					Game_Temp.player_blocking_windows[player_index] = null;
					return false;
				}

				if (this.message_windows.Contains(w))
				{
					if (w.is_close)
					{
						Game_Temp.player_blocking_windows[player_index] = null;
						Game_Message message = GameLogic.messages.ElementAtOrDefault(player_index);
						if (message != null)
							message.blocking_window = false;
					}
				}
				else
				{
					if (w.is_close)
					{
						w.dispose();
						Game_Temp.player_blocking_windows[player_index] = null;
						GameLogic.messages[player_index].blocking_window = false;
					}
					else
					{
						// A window that closes during this update is disposed at once, but the
						// player still skips this frame.
						w.update();
						if (w.is_close)
						{
							w.dispose();
							Game_Temp.player_blocking_windows[player_index] = null;
							GameLogic.messages[player_index].blocking_window = false;
						}

						return true;
					}
				}

				return false;
			}

			/// <summary>
			/// update calls this only when recipe_aquired is non-empty. If the player has a visible
			/// blocking window, or is busy and show_even_if_busy is false, the entry goes back to
			/// the end of the queue and is tried on a later frame.
			/// </summary>
			public void set_new_recipe_to_visualize(bool show_even_if_busy)
			{
				var t = GameLogic.temp.recipe_aquired.Dequeue();
				var player_index = t.Item1;

				Window win = Game_Temp.player_blocking_windows[player_index];
				if ((win != null && win.visible) ||
					(!show_even_if_busy && GameLogic.players[player_index].busy))
				{
					GameLogic.temp.recipe_aquired.Enqueue(t);
					return;
				}


				// Own viewport at z 216, zoomed like other windows when zoom_windows is on.
				Viewport viewport = new Viewport("aquired_recipe_win_vp");
				viewport.z = 216;
				if (GameLogic.options.zoom_windows)
				{
					viewport.zoom = GameLogic.options.zoom_f;
					viewport.update_draw_transform();
				}

                var window = new Window_Aquired_Recipe(player_index, viewport, GameLogic.players.Length > 1, 0, 0);
                Game_BaseItem item = t.Item2; // Item not changed
                window.set_item(item);
                // After the popup becomes the blocking window, it gets one update right away,
                // takes the player's input focus and switches to its first tab.
                show_blocking_popup(player_index, window);
                update_blocking_window(player_index);
                WindowManager.Select(player_index, window);
                window.tab_pressed();
            }
			/// <summary>
			/// Opens the window and makes it the player's blocking window, disposing any different
			/// window that held the slot. With one player the window is centred. Otherwise it is
			/// centred in the quarter of the screen that matches the player's controller index: 0
			/// top-left, 1 top-right, 2 bottom-left, 3 bottom-right.
			/// </summary>
			private void show_blocking_popup(int player_index, Window_Base window)
			{
				window.open();
				window.update();
				var old = Game_Temp.player_blocking_windows[player_index];
				if (old != null && old != window)
					old.dispose();
				Game_Temp.player_blocking_windows[player_index] = window;
				GameLogic.messages[player_index].blocking_window = true;
				int controller_index = InputManager.player_to_input_index[player_index];

				if (GameLogic.players.Length <= 1)
				{
					window.x = (GraphicSettings.render_width - window.width) / 2;
					window.y = (GraphicSettings.render_height - window.height) / 2;
				}
				else
				{
					if (controller_index < 2)
						window.y = GraphicSettings.render_height / 4 - window.height / 2;
					else
						window.y = GraphicSettings.render_height / 4 * 3 - window.height / 2;
					// For example, at 1280x720 a 400x200 window for controller 3 goes to x = 960 −
					// 200 = 760 and y = 540 − 100 = 440.
					if (controller_index % 2 == 0)
						window.x = GraphicSettings.render_width / 4 - window.width / 2;
					else
						window.x = GraphicSettings.render_width / 4 * 3 - window.width / 2;
				}
			}
			/// <summary>
			/// Any previous bar is disposed first. The bar has a single line, and clock interaction
			/// stays off until update_building_windows closes it.
			/// </summary>
			private void create_singleslot_building_window(int player_indx)
			{
                if (building_windows[player_indx] != null)
                    building_windows[player_indx].dispose();                    

                building_windows[player_indx] = new Building_Sprites_Lines(player_indx, 1, ui_viewport,
                                                                                true,
																				this.spriteset.viewport1_tilemap);

				clock_spriteset.interaction_enabled = false;
			}
			private void create_multislot_building_window(int player_indx)
			{
				Game_Player building_player = GameLogic.players[player_indx];
                int numero_lines = 0;

                if (!building_player.block_refresh_building)
                {
                    if (building_player.building_mode_Seed)
                    {
                        building_player.actual_piazzabili_list = building_player.party.get_item_Seed_piazzabili();
                        if(building_player.current_building_item != null)
                        {
                            int idx = building_player.actual_piazzabili_list.FindIndex((x) => x.Item1 == building_player.current_building_item);
                            building_player.building_line_cursor = idx / 12;
                            building_player.building_window_cursor = idx % 12;

                            if(idx == -1)
                                building_player.building_mode_end();
                        }
                    }
                    else if (building_player.building_mode_PavimentiInterni)
                    {
                        if (!building_player.block_refresh_building)
                        {
                            building_player.actual_piazzabili_list = building_player.party.get_item_TileInterniLayer0_piazzabili();
                        }
                        if (building_player.actual_piazzabili_list.Count <= 0)
                        {
                            building_player.building_mode_end();
                        }
                    }
                    else
                    {
                        if (!building_player.block_refresh_building)
                        {
                            building_player.actual_piazzabili_list = building_player.party.get_item_piazzabili();
                        }
                        if (building_player.temporary_item_to_craft != null)
                        {
                            // The item being crafted goes first with a count of 1, so it is
                            // selected by default.
                            building_player.actual_piazzabili_list.Insert(0, new Tuple<Game_BaseItem, int>(building_player.temporary_item_to_craft, 1));
                        }
                        if (building_player.actual_piazzabili_list.Count <= 0)
                        {
                            building_player.building_mode_end();
                        }
                    }

                    if (building_player.current_building_item != null)
                    {
                        if (building_player.building_mode_from_menu)
                        {
                            int idx = building_player.actual_piazzabili_list.FindIndex((x) => x.Item1 == building_player.current_building_item);
                            building_player.building_line_cursor = idx / 12;
                            building_player.building_window_cursor = idx % 12;
                        }
                    }
                }

                // Lines = ceil(count / 12), with at least one: 0 items give 1 line, 24 give 2 and
                // 25 give 3.
                numero_lines = building_player.actual_piazzabili_list.Count() / 12;
                if (building_player.actual_piazzabili_list.Count() % 12 > 0 || numero_lines == 0)
                    numero_lines += 1;

                building_player.max_building_line_number = numero_lines;

                if (building_windows[player_indx] != null)
                    building_windows[player_indx].dispose();
                
                building_windows[player_indx] = new Building_Sprites_Lines(player_indx, numero_lines, ui_viewport,
                                                                                 false, this.spriteset.viewport1_tilemap);
			
				clock_spriteset.interaction_enabled = false;
			}
			/// <summary>
			/// Pausing also pauses the event scheduler, so scheduled events do not fire while menus
			/// are open.
			/// </summary>
			internal void pause()
			{
				this.paused = true;
				GameLogic.event_scheduler.pause();
			}
			internal void unpause()
			{
				this.paused = false;
				GameLogic.event_scheduler.unpause();
			}
			/// <summary>
			/// Per player, closes the building bar when building mode has ended, or updates it and
			/// its preview otherwise. A player without a quickslot bar is logged and skipped.
			/// </summary>
			private void update_building_windows()
			{
				for (int i = 0; i < building_windows.Length; i++)
				{
					Building_Sprites_Lines w = building_windows[i];
					if (w == null)
						continue;
					if (quickslot_windows[i] == null)
					{
						// Disconnect after closing messages for disconnect
						// building window is updated before messages is ok
						MyDebug.WriteLine($"Error building window not removed after disconnect of a player?", MyDebug.LogFlags.General);
						continue;
					}
					Game_Player player = null;
					if (w != null)
						player = w.player;

					// On leaving building mode, the survival HUD returns and the bar's cursors and
					// lines are hidden. The quickslot bar shows unless the GUI is disabled or a
					// touch UI player is in battle. The quick bar is unblocked, the bar disposed
					// and clock interaction re-enabled.
					if (!GameLogic.temp.building_mode[i])
                    {
						if (survival_spritesets != null)
						{
							this.survival_spritesets[player.player_index].visible = true;
							this.survival_spritesets[player.player_index].show();
						}
                        w.cursor_item.visible = false;
                        if (w.cursor_line != null)
                            w.cursor_line.visible = false;
                        foreach (var sprite in w.line_list)
                            sprite.visible = false;

                        if (!GameLogic.system.game_gui_disabled && 
                            (!player.party.in_battle && InputManager.touch_friendly_ui || !InputManager.touch_friendly_ui))
                        {
                            this.quickslot_windows[i].show();
                        }
                        else
                        {
                            this.quickslot_windows[i].hide();
                        }

                        if (GameLogic.players[i].quick_bar_input_blocked) //scena battaglia necessita refreshquickbar per mostrare correttamente
                            GameLogic.players[i].block_quick_bar(false);

						w.dispose();
						building_windows[i] = null;
						clock_spriteset.interaction_enabled = true;
					}
					else
					{
						w.update();
                        building_windows[i].update_building_single_sprite_preview();

						// A changed item count rebuilds the bar, so line and slot counts match the
						// new list.
						if (player.building_item_count_changed)
						{
							if(player.building_mode_Single)
                                this.create_singleslot_building_window(player.player_index);
							else
								this.create_multislot_building_window(player.player_index);

							player.building_item_count_changed = false;
						}

						//Craft sprite change
						if (GameLogic.temp.building_mode[i] && player.current_building_item != null)
						{

							float front_x, front_y;
							int front_z;
							GameLogic.players[i].front_place_position(out front_x, out front_y, out front_z);

                            // Every 180 frames, while the item being placed has an ID past both
                            // placeable start IDs, the scan looks for crafting stations and chests
                            // near the spot in front of the player.
                            if (w.player.current_building_item._item_id >= (ulong)(DataBase.placeable_tiles_start_id+1) //past any weapon id
                                   && player.current_building_item._item_id >= (ulong)(DataBase.placeable_events_start_id+1) ////all constructibles items (placeable events)
                                   && this.timer_sprite_crafting >= max_sec_sprite_crafting)
                            {


								timer_sprite_crafting = 0;

                                //Target has Crafting tag						
                                bool crafting_tagged = player.eventTemplate_to_build.get_tags((int[])DataCache.crafting_tag_ids);
                                //Target is chest
                                bool chest_flagged = !crafting_tagged && player.eventTemplate_to_build.get_tag((int) Tags.chest_inventory_ev_tag);


                                // Runs only when the item to build has a crafting tag or is a
                                // chest. Nearby crafting-tagged events, and chests with bag
                                // capacity, get a balloon and refresh_is_updateable.
                                if (crafting_tagged || chest_flagged)
                                {

                                    GameLogic.map.scan_tags(front_x, front_y,
                                        3.75f, 4, DataCache.crafting_tag_ids,
                                        out Game_Event[] events);

                                    foreach (Game_Event ev in events)
                                    {
                                        if ((ev.template.get_tags((int[])DataCache.crafting_tag_ids) ||
                                               (ev.template.get_tag((int) Tags.chest_inventory_ev_tag)
                                                   && ev.inventory != null && ev.inventory.bag_capacity(0) > 0)))
                                        {
                                            //hardcoded crafting 
                                            ev.balloon_id = 805404384;
                                            ev.refresh_is_updateable();
                                        }

                                    }


                                }

                            }
						}
					}
				}
			}
			/// <summary>
			/// Recomputes whether joining is allowed, then goes through the free controller slots.
			/// With a maximum of 4 and one player, idx runs 0 to 2 over free_gamepad_index. A Start
			/// press toggles that controller and ends the method, so at most one join or leave
			/// happens per frame.
			/// </summary>
			public void UpdateChangePlayer()
			{
				bool old_can_join = this.other_players_can_join;
				this.other_players_can_join = this.calc_players_can_join();

				for (int free_cont_index = GameLogic.players.Length; free_cont_index < MultiplayerSettings.maxPlayers; free_cont_index++)
				{
					int idx = free_cont_index - GameLogic.players.Length;
					if (idx < 0 || idx >= InputManager.free_gamepad_index.Length)
						continue;
					int player_index = InputManager.free_gamepad_index[idx];
					if (player_index < 0 || player_index >= MultiplayerSettings.maxPlayers)
						continue;

					if (InputManager.IsConnected(player_index))
					{
						//update battery infos or something like that
						if (GlobalTimers.threeSecond_timer_flag)
						{
							int gamepadidx = InputManager.input_to_gamepad_index
								.ElementAtOrDefault(player_index);
							InputManager.refreshGamePadCapabilities(gamepadidx);
						}

						//GamePad
						if (InputManager.buttonClick(player_index, Buttons.Start))
						{
							this.togglePlayer(player_index);
							this.num_player_changed = false;
							return;
						}

						// Both the current and the previous join permission are passed, so the
						// prompt can react on the frame the permission changes.
						this.spriteset.update_press_start_to_join(
							player_index, this.viewport, this.other_players_can_join, old_can_join);
						
						if(this.num_player_changed)
                        {
							this.shift_tracked_if_on_press_join();
						}
					}
					else {
						//It was connected then Disconnected
						this.spriteset.dispose_single_press_start_to_join(player_index);
					}
				}
			}


            /// <summary>
            /// Moves track windows down 32 px while a press-start prompt occupies the corner next
            /// to them. Player 0's window moves when it is solo with tracked items and prompt 3
            /// exists, or when there are two players, player 1 is on controller 1 and prompt 2
            /// exists.
            /// </summary>
            private void shift_tracked_if_on_press_join()
            {
				if (this.track_windows[0] != null)
				{
					bool adjust_track = (GameLogic.players[0].tracked_Items.Count > 0 && GameLogic.players.Length == 1
						&& spriteset.press_start_to_join[3] != null) ||
						(GameLogic.players.Length == 2
						&& InputManager.player_to_input_index[1] == 1 &&
						 this.spriteset.press_start_to_join[2] != null);

					if (adjust_track)
						track_windows[0].reposition(quickslot_windows[0].x, quickslot_windows[0].width, false, false, 32);
					else
						track_windows[0].reposition(quickslot_windows[0].x, quickslot_windows[0].width, false, false, 0);
				}

				// Player 1's window moves when it has tracked items and prompt 3 exists, with
				// either two players and player 1 on controller 1, or three players and player 2
				// on controller 1.
				if (GameLogic.players.Length > 1 && GameLogic.players[1].tracked_Items != null && this.track_windows[1] != null)
				{
					bool adjust_track = (GameLogic.players[1].tracked_Items.Count > 0
					   && ((GameLogic.players.Length == 2
							&& InputManager.player_to_input_index[1] == 1 &&
							this.spriteset.press_start_to_join[3] != null)
					   || (GameLogic.players.Length == 3
						&& InputManager.player_to_input_index[2] == 1 &&
						 this.spriteset.press_start_to_join[3] != null)));

					if (adjust_track)
						track_windows[1].reposition(quickslot_windows[1].x, quickslot_windows[1].width, false, false, 32);
					else
						track_windows[1].reposition(quickslot_windows[1].x, quickslot_windows[1].width, false, false, 0);
				}

				this.num_player_changed = false;
			}


            /// <summary>
            /// Joining is refused in single-player builds, while any layer is open, while any
            /// interpreter runs, and during transitions and fades.
            /// </summary>
            private bool calc_players_can_join()
            {
                if (MultiplayerSettings.maxPlayers == 1)
                    return false;
				foreach (var layer in this.layers)
					if (layer != null)
						return false;
				if (GameLogic.map.any_interpreter_running)
                    return false;
                if (Graphics.IsTransitioning || Graphics.IsFadingOut || Graphics.IsFadingIn)
                    return false;
                return true;
            }
            
			/// <summary>
			/// Adds or removes the player on the given controller, depending on whether it is
			/// already mapped. Afterwards the resolution or follower sprites, the additional
			/// sprites and all windows are rebuilt, vehicle subslots are dropped, and every player
			/// is told about the change.
			/// </summary>
			public void togglePlayer(int controller_index)
			{
				if (!this.other_players_can_join)
				{
					Sound.play_buzzer();
					return;
				}

				this.num_player_changed = true;


				var old_num_players = InputManager.PlayerCount;
                var is_leaving = InputManager.player_to_input_index.FindIndex(controller_index);

				// A controller found in player_to_input_index means its player leaves; the last
				// player cannot leave.
				if (is_leaving >= 0)
				{
					if (GameLogic.players.Length <= 1)
					{
						Sound.play_buzzer();
                        return;
					}

					// Tracked items ordered by the leaving controller are moved to each other
					// player's parked list, and restored if the same controller rejoins. The i--
					// after RemoveAt keeps the next element from being skipped.
					foreach (var player in GameLogic.players)
					{
						if (player.player_index == is_leaving || player.tracked_Items == null)
							continue; 
						for (int i = 0; i < player.tracked_Items.Count; i++)
						{
							var tracked = player.tracked_Items[i];
							if (tracked.player_that_order_index == controller_index)
							{
                                player.tracked_Items_from_player_that_left_game.Add(tracked);
								player.tracked_Items.RemoveAt(i);
								i--;
							}
						}
					}

					//Swap player data and window to move such player at the end
					int left = is_leaving;
					int right = InputManager.PlayerCount-1;

					DataManager.swap_players(left, right);
					//swap windows - need to be done after swap data
					var temp_msg_wind = message_windows[right];
					this.message_windows[right] = this.message_windows[left];
					this.message_windows[left] = temp_msg_wind;
					this.message_windows[right].player_index = right;
					this.message_windows[left].player_index = left;

					InputManager.PlayerCount -= 1;

                    // Table change for fav players
                    foreach (var actor in GameLogic.actors._data)
                        actor.Value.set_table_fav_player();


                    var p2i = InputManager.player_to_input_index.ToList();
					var f = InputManager.free_gamepad_index.ToList();

					// The controller is removed from the player mapping and returned to the sorted
					// free list, and handlers for the leaving player index are detached.
					p2i.Remove(controller_index);
					f.Add(controller_index);
                    f.Sort();

                    InputManager.DetachAllHandlersFromPlayer(is_leaving, true);
                    InputManager.player_to_input_index = p2i.ToArray();
                    InputManager.on_player_to_input_index_changed();
                    MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString(), MyDebug.LogFlags.General);
                    InputManager.free_gamepad_index = f.ToArray();



                    //reducing player count affects some internal state
                    DataManager.refresh_player_count();
                    GameLogic.map.on_player_removed(is_leaving);

				}
				else
				{
					// Joining appends the controller to the mapping, so the new player takes the
					// last index; that index is read back from the mapping for on_player_added.
					InputManager.PlayerCount += 1;

                    //Table change for fav players
                    foreach (var actor in GameLogic.actors._data)
                        actor.Value.set_table_fav_player();



					var p2i = InputManager.player_to_input_index.ToList();
					var f = InputManager.free_gamepad_index.ToList();



					p2i.Add(controller_index);
					f.Remove(controller_index);

                    MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString(), MyDebug.LogFlags.General);
					InputManager.player_to_input_index = p2i.ToArray();
                    InputManager.on_player_to_input_index_changed();
                    InputManager.free_gamepad_index = f.ToArray();


					//increasing player count affects some internal state
					DataManager.refresh_player_count();

					this.spriteset.dispose_single_press_start_to_join(controller_index);
					is_leaving = InputManager.player_to_input_index.FindIndex(controller_index);

					GameLogic.map.on_player_added(is_leaving);

					// Parked tracked items that this controller ordered before leaving go back
					// into each other player's active list.
					foreach (var player in GameLogic.players)
					{
						if (player.player_index == is_leaving || player.tracked_Items_from_player_that_left_game == null)
							continue;

						for (int i = 0;
							 i < player.tracked_Items_from_player_that_left_game.Count; i++)
						{
							var tracked = player.tracked_Items_from_player_that_left_game[i];
							if (tracked.player_that_order_index == controller_index)
							{
								player.tracked_Items.Add(tracked);
								player.tracked_Items_from_player_that_left_game.RemoveAt(i);
								i--;
							}
						}
					}
				}


				DataManager.perform_final_operations(false);
				// The resolution is looked up by player count. When it differs from before, the
				// gameplay resolution is reset; otherwise only the follower sprites are rebuilt.
				if (GraphicSettings.resolutions[old_num_players] != GraphicSettings.resolutions[InputManager.PlayerCount])
				{
					SceneManager.SetGamePlayResolution(-1);
					this.resume();
				}
				else
				{
					this.spriteset.dispose_player_followers_sprites();
					this.spriteset.create_player_followers_sprites();
				}
				this.refresh_additional_sprites();
				this.refresh_windows();

                foreach (var player in GameLogic.players)
				{
					if (player.vehicle_id > 0 && player.vehicle.player_index == player.player_index)
						player.vehicle.remove_subslots();
				}

				foreach (var player in GameLogic.players)
					player.after_dropinout_other();

			}

			/// <summary>
			/// Per-frame camera step. In debug builds, F7 toggles a centering lock; while locked,
			/// only chunk loading is checked around the current display centre.
			/// </summary>
			public void update_follow()
			{
				if (ApplicationSettings.DebugMode && InputManager.keyboardTrigger(0, Keys.F7))
				{
					GameLogic.map.centering_locked = !GameLogic.map.centering_locked;
				}

				if (GameLogic.map.centering_locked)
				{
					GameLogic.map.check_chunk_change(
						GameLogic.map.center_x + GameLogic.map.display_x,
						GameLogic.map.center_y + GameLogic.map.display_y);
					return;
				}

				// Each active battle feeds its battlers' average position and battle z to the map,
				// so follow_xy can take battles into account.
				for (int i = 0; i < this.battlelayers.Length; i++)
                {
					if (this.battlelayers[i] != null)
						GameLogic.map.battlelayer_centers[i] = new Vector3(this.battlelayers[i].average_battlers_pos(), battlelayers[i].battle_center_z);
				}

				float cx, cy, cz;
				GameLogic.map.follow_xy(out cx, out cy, out cz, false);
				this.follow_zoom(cx, cy);

				if (!GameLogic.map.is_editor)
					GameLogic.map.check_chunk_change(cx, cy);
			}

			/// <summary>
			/// Recomputes the players' bounds in tile units from world pixels divided by 32, with y
			/// raised by z times tileDepth. For example, with world_y_px 320, z 2 and a tileDepth
			/// of 16, y = (320 − 32) / 32 = 9. With no players the min stays at MaxValue and the
			/// max at MinValue.
			/// </summary>
			private void follow_zoom(float cx, float cy)
			{
				GameLogic.map.players_maxx = float.MinValue;
				GameLogic.map.players_maxy = float.MinValue;
				GameLogic.map.players_minx = float.MaxValue;
				GameLogic.map.players_miny = float.MaxValue;

				int num_p = 0;
				foreach (var player in GameLogic.players)
				{
					num_p++;
					int index = player.player_index;

					Vector2 screen = player.screen_pos;
					float world_x = player.world_x_px / 32f;
					float world_y = (player.world_y_px - player.z * GraphicSettings.tileDepth) / 32f;

					GameLogic.map.players_maxx = MathHelper.Max(world_x, GameLogic.map.players_maxx);
					GameLogic.map.players_maxy = MathHelper.Max(world_y, GameLogic.map.players_maxy);
					GameLogic.map.players_minx = MathHelper.Min(world_x, GameLogic.map.players_minx);
					GameLogic.map.players_miny = MathHelper.Min(world_y, GameLogic.map.players_miny);
				}
			}



			/// <summary>
			/// Also yields null entries and the two single windows even when null, so callers must
			/// check for null.
			/// </summary>
			protected override IEnumerable<Window_Base> get_all_windows()
			{
				if (this.message_windows != null)
					foreach (var win in this.message_windows)
						yield return win;

				if (this.track_windows != null)
					foreach (var track in this.track_windows)
						yield return track;

				yield return this.special_text_window;
				yield return this.map_name_window;
			}

			/// <summary>
			/// Drops the window references without disposing them.
			/// </summary>
			protected override void clear_all_windows()
			{
				if (this.message_windows != null)
					for (int i = 0; i < this.message_windows.Length; i++)
						this.message_windows[i] = null;

                if (track_windows != null)
                    for (int i = 0; i < track_windows.Length; i++)
                        track_windows[i] = null;

                special_text_window = null;
				map_name_window = null;
			}



			internal override void update_all_windows()
			{

				// Adding or removing a tracked item rebuilds the track windows. A mere tracking
				// change refreshes only flagged windows that still exist; flags for missing
				// windows stay set.
				if (GameLogic.temp.someone_add_remove_item_tracked)
				{
					this.create_track_window();
				}
				else if (GameLogic.temp.someone_change_tracking)
				{
					for (int i = 0; i < this.track_windows.Length; i++)
					{
						if (GameLogic.temp.track_window_needs_refresh[i])
						{
							Window_Track window = this.track_windows[i];
							if (window != null && !window.disposed)
							{
								window.refresh();
								GameLogic.temp.track_window_needs_refresh[i] = false;
							}
						}
					}

					GameLogic.temp.someone_change_tracking = false;
				}

				base.update_all_windows();
			}



			/// <summary>
			/// Transfers are allowed only while no player's message is busy or visible.
			/// </summary>
			internal bool scene_change_ok
			{
				get
				{
					return !GameLogic.messages.Any((m) => m.any_busy || m.visible);
				}
			}

			public void update_scene()
			{
				if (!this.scene_changing)
				{
					this.update_transfer_player();
				}
			}

			/// <summary>
			/// Moves queued instant messages into balloons until the spriteset cannot accept more;
			/// the rest wait for later frames. Screen-locked messages use ui_viewport. Map-anchored
			/// ones use the overtint viewport and copy the UI zoom, so they match the HUD scale.
			/// </summary>
			private void update_instant_message()
			{
				while (GameLogic.temp.instant_messages_queue.Count() > 0)
				{
					if (!this.spriteset.CanAddBalloon)
						break;

					var im = GameLogic.temp.instant_messages_queue.Dequeue();
					if (im != null)
					{
						if (im.lock_to_screen)
							spriteset.add_balloon(im, ui_viewport);
						else
						{
							var b = spriteset.add_balloon(im, spriteset.viewport4_overtint);
							if (ui_viewport != null && ui_viewport.zoom != 1)
							{
								b.zoom_x = ui_viewport.zoom;
								b.zoom_y = ui_viewport.zoom;
							}
						}
					}
				}
			}

			/// <summary>
			/// Groups collected loot into one balloon per player. Loot of the same item as the
			/// player's current balloon is added to it. A balloon without loot leaves that player's
			/// queue untouched this frame.
			/// </summary>
			public void update_loot_raccolti()
			{
				foreach (var player in GameLogic.players)
				{
					if (player.game_loot_raccolti_list.Count > 0)
					{
						var spriteBalloon = spriteset.find_balloon(player);
						if (spriteBalloon != null)
						{
							if (spriteBalloon.loot == null)
								continue;

							// Non-matching loot is put back at the end. Count shrinks with each
							// merge, so with three matching entries only two merge this frame and
							// the third waits.
							for (int i = 0; i < player.game_loot_raccolti_list.Count; i++)
							{
								var loot = player.game_loot_raccolti_list.Dequeue();
								if (spriteBalloon.loot.item == loot.item)
								{
									spriteBalloon.loot.amount += loot.amount;
									spriteBalloon.refresh_loot();
								}
								else
									player.game_loot_raccolti_list.Enqueue(loot);
							}
						}
						else
						{
							if (GameLogic.temp.instant_messages_queue.Count > 0)
							{
								for (int i = 0; i < player.game_loot_raccolti_list.Count; i++)
								{
									var loot = player.game_loot_raccolti_list.Dequeue();

									foreach (var bal_im in GameLogic.temp.instant_messages_queue)
									{
										if (spriteBalloon?.loot != null && bal_im.target == player && bal_im.loot.item == loot.item)
										{
											bal_im.loot.amount += loot.amount;
											bal_im.refresh_loot();
											loot.amount = 0;
											break;
										}
									}
									if (loot.amount > 0)
										player.game_loot_raccolti_list.Enqueue(loot);
								}
							}

							if (player.game_loot_raccolti_list.Count > 0)
							{
								//New balloon
								int balloon = 1;
								if (player.game_loot_raccolti_list.Count > 20)
									balloon = 4;
								else if (player.game_loot_raccolti_list.Count > 10)
									balloon = 3;
								else if (player.game_loot_raccolti_list.Count > 5)
									balloon = 2;
								var im = new Game_InstantMessage(player,
									player.game_loot_raccolti_list.Dequeue(), balloon);
								GameLogic.temp.instant_messages_queue.Enqueue(im);

							}
						}
						// Flags the player's tracking change, so track windows reflect the new
						// counts.
						GameLogic.temp.player_tracking_change(player.player_index, true);
					}
				}
			}
			
            /// <summary>
            /// Runs a reduced update while a fade procedure blocks the normal update, so the map
            /// and sprites keep moving.
            /// </summary>
            public void update_for_fade()
			{
				// This method is called during a Fade/Transition (timer running) but there's also fiber update running
				// here for a player controlled by a THREAD and not driven by the fiber update
				update_basic();
				GameLogic.map.update(false);
				this.spriteset.update();
			}

			/// <summary>
			/// Each step sets value (i + 1) / duration × 255 and yields true, which ends that
			/// frame's update. With a duration of 30, the first step gives 8 and the last gives
			/// 255.
			/// </summary>
			public System.Collections.Generic.IEnumerator<bool> fade_loop(int duration, Action<byte> action)
			{
				for (int i = 0; i < duration; i++)
				{
					action.Invoke((byte)(255f * ((float)(i + 1) / (float)duration)));
					update_for_fade();
					yield return true;
				}
			}

			public System.Collections.Generic.IEnumerator<bool> fadein(int duration)
			{
				return fade_loop(duration, (v) => { Graphics.brightness = v; });
			}

			public System.Collections.Generic.IEnumerator<bool> fadeout(int duration)
			{
				// The value is inverted, so brightness runs from 255 down to 0.
				return fade_loop(duration, (v) => { Graphics.brightness = (byte)(255f - v); });
			}

			public System.Collections.Generic.IEnumerator<bool> white_fadein(int duration)
			{
				// White fades change the scene viewport's alpha on a white colour instead of the
				// global brightness.
				return fade_loop(duration, (v) => { viewport.color.set(255, 255, 255, 255 - v); });
			}

			public System.Collections.Generic.IEnumerator<bool> white_fadeout(int duration)
			{
				return fade_loop(duration, (v) => { viewport.color.set(255, 255, 255, v); });
			}

			public virtual void create_spriteset()
			{
                GraphicSettings.lighting_enabled = true;
				this.spriteset = new Spriteset_Map(zoom_levels[this.current_zoom_index]);
			}

			/// <summary>
			/// Viewports come first because the message, location and UI windows attach to them,
			/// and track windows come last because they align to the quickslot bars.
			/// </summary>
			public virtual void create_all_windows()
			{
                this.create_ui_viewports();
                //"fades"
                this.create_message_window();                
                this.create_location_window();
                //"Normal windows"
                this.create_ui_windows();
				this.create_track_window();
			}

			/// <summary>
			/// Does nothing unless the add/remove flag is set, which it clears. Each flagged index
			/// then gets its old window disposed and a new one only if the player tracks items.
			/// Quickslot bars must already exist for the alignment.
			/// </summary>
			private void create_track_window()
			{
				if (GameLogic.players.Length == 0)
				{
					return;
				}

				if (!GameLogic.temp.someone_add_remove_item_tracked)
					return;
				
				GameLogic.temp.someone_add_remove_item_tracked = false;

				for (int i = 0; i < this.track_windows.Length; i++)
				{
					if (!GameLogic.temp.track_window_needs_refresh[i])
						continue;

					GameLogic.temp.track_window_needs_refresh[i] = false;
					if (this.track_windows[i] != null)
					{
						track_windows[i].dispose();
						track_windows[i] = null;
					}
                    if (GameLogic.players[i].tracked_Items != null && GameLogic.players[i].tracked_Items.Count > 0)
                    {
                        track_windows[i] = new Window_Track(i, not_scaled_ui_viewport);
                        // The window moves for a crafting or achievements layer of the same
                        // player, and when any layer refuses to let the track window move right.
                        track_windows[i].reposition(quickslot_windows[i].x, quickslot_windows[i].width,
                            layers.Any((x) => (x is SceneLayer_Crafting_MK2 || x is SceneLayer_Achievements) && x.player_index == i),
                            layers.Any((x) => !x.move_track_right()), 0);
                    }
                }
			}
			public void create_message_window()
			{
				this.message_windows = new Window_Message[GameLogic.players.Length];
				for (int i = 0; i < this.message_windows.Length; i++)
					this.message_windows[i] = new Window_Message(i, not_scaled_ui_viewport);

			}
			/// <summary>
			/// Modes other than Scroll and WithTitle leave the field null, so update tries again
			/// every frame while message 0 stays in such a mode.
			/// </summary>
			public void create_special_text_window()
			{
				switch (GameLogic.messages[0].mode)
				{
					case Game_Message.Mode.Scroll:
						this.special_text_window = new Window_ScrollText(0);
						this.special_text_window.viewport = this.viewport;
						break;
					case Game_Message.Mode.WithTitle:
						this.special_text_window = new Window_WithTitleText(0);
						this.special_text_window.viewport = this.viewport;
						break;
				}
			}
			public void create_location_window()
			{
                this.map_name_window = new Window_MapName(not_scaled_ui_viewport);
			}

			private void create_ui_viewports()
			{
				// We do not use the viewports.ui.Viewport from common sprite set because this skips
				// viewport's zoom when zoom windows is set false

				if (this.ui_viewport == null || this.ui_viewport.disposed)
				{
					this.ui_viewport = new Viewport("Scene_Map.create_ui_windows",
						new Rectangle(0, 0, GraphicSettings.render_width, GraphicSettings.render_height));
					this.ui_viewport.auto_dispose = false;
					this.ui_viewport.z = 190;
				}
				if (this.not_scaled_ui_viewport == null || this.not_scaled_ui_viewport.disposed)
				{
					this.not_scaled_ui_viewport = new Viewport("Scene_Map.create_not_ui_windows",
						new Rectangle(0, 0, GraphicSettings.render_width, GraphicSettings.render_height));
					this.not_scaled_ui_viewport.auto_dispose = false;
					this.not_scaled_ui_viewport.z = 190;
				}
			}

			/// <summary>
			/// Applies the zoom options, then recreates the per-player arrays, quickslot bars,
			/// clock and survival HUD. The building, track and visibility arrays are replaced
			/// without disposing old entries, so callers dispose them first, as refresh_windows and
			/// terminate do.
			/// </summary>
			public void create_ui_windows()
			{

				if (GameLogic.options.zoom_windows && this.not_scaled_ui_viewport != null)
				{
					not_scaled_ui_viewport.zoom = GameLogic.options.zoom_f;
					not_scaled_ui_viewport.update_draw_transform();
				}
				if (GameLogic.options.zoom_ui)
				{
					// Touch zoom scales the UI so four times calc_actor_delta fills the usable
					// height (hybrid) or width. For example, 721 usable pixels with a delta of 60
					// gives a zoom of about 3.
					if (InputManager.touch_zoom_ui)
					{
						if (InputManager.hybrid_ui)
						{
							ui_viewport.zoom = (GraphicSettings.render_height + 1 - GraphicSettings.safezone_offset_top_px - GraphicSettings.safezone_offset_bottom_px) /
												(SpriteSet_QuickSlot.calc_actor_delta(true, 2) * 4f);
						}
						else
						{
							ui_viewport.zoom = ((GraphicSettings.render_width + 1 - GraphicSettings.safezone_offset_left_px - GraphicSettings.safezone_offset_right_px) /
							                      (SpriteSet_QuickSlot.calc_actor_delta(false, 2) * 4f));
						}
					}
					else
					{
						ui_viewport.zoom = GameLogic.options.zoom_f;
					}

					// The chosen zoom is also stored globally as UIScale.
					GraphicSettings.UIScale = ui_viewport.zoom;

					ui_viewport.update_draw_transform();
				}
				else if (GraphicSettings.UIScale > 1.01f)
				{
					ui_viewport.zoom = 1;
					GraphicSettings.UIScale = 1f;
					ui_viewport.oy = 0;
					ui_viewport.update_draw_transform();
				}

				// Message windows kept by refresh_windows are reused, and only missing slots get
				// new windows.
				if (this.message_windows.Length != GameLogic.players.Length)
				{
					Array.Resize(ref message_windows, GameLogic.players.Length);
					for (int i = 0; i < GameLogic.players.Length; i++)
						if (this.message_windows[i] == null)
							this.message_windows[i] = new Window_Message(i, this.not_scaled_ui_viewport);
				}



                this.building_windows = new Building_Sprites_Lines[GameLogic.players.Length];
                this.player_ui_visible = new bool[GameLogic.players.Length];
                this.track_windows = new Window_Track[GameLogic.players.Length];


                if (this.ui_viewport_quick == null || this.ui_viewport_quick.disposed)
				{
					this.ui_viewport_quick = new Viewport("Scene_Map.create_ui_windows_quick",
						new Rectangle(0, 0, GraphicSettings.render_width, GraphicSettings.render_height));
					this.ui_viewport_quick.auto_dispose = false;
					this.ui_viewport_quick.z = 200;
					this.ui_viewport_quick.ox = 0;
					this.ui_viewport_quick.oy = 0;
				}
				if (this.ui_viewport_quick != null)
				{
					if (GameLogic.options.zoom_windows)
					{
						this.ui_viewport_quick.zoom = GameLogic.options.zoom_f;
						this.ui_viewport_quick.update_draw_transform();
					}
					else
					{
						this.ui_viewport_quick.zoom = 1f;
						this.ui_viewport_quick.update_draw_transform();
					}
				}
                this.quickslot_windows = new SpriteSet_QuickSlot[GameLogic.players.Length];
				foreach (var player in GameLogic.players)
				{
					SpriteSet_QuickSlot quickslot = new SpriteSet_QuickSlot(player.player_index, this.ui_viewport_quick);

					this.player_ui_visible[player.player_index] = true;
					this.quickslot_windows[player.player_index] = quickslot;
					quickslot.show();

					// A player still in building mode gets building restarted, so the next update
					// recreates the building bar.
					if (GameLogic.temp.building_mode[player.player_index])
					{
						GameLogic.temp.building_changed = true;
						GameLogic.temp.start_building[player.player_index] = true;
					}

                    // The virtual gamepad area stops at the quick rectangle's left edge, but spans
                    // the full width when the party has three or fewer battle actors, and stops
                    // above the bottom safe zone.
                    int virtualgamepad_limit_x = GameLogic.rectangle_quick.x;
                    if (player.party.battle_actors.Count <= 3)
                        virtualgamepad_limit_x = GraphicSettings.render_width;

                    VirtualGamepad_Hybrid.SetNewScreenLimits(0, virtualgamepad_limit_x, 0, GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px);
                }


                clock_spriteset = new SpriteSet_DayNightClock(this.ui_viewport);

                // A vertical clock sits at the left safe edge, offset by its scaled height, and
                // centred vertically plus 42 px. A horizontal one is centred at the bottom; for
                // example, width 1280, clock width 200 and zoom 2 give X = 440.
                if (clock_spriteset.vertical)
                {
                    this.clock_spriteset.X = GraphicSettings.safezone_offset_left_px + (int)(clock_spriteset.Height * ui_viewport.zoom);
                    this.clock_spriteset.Y = (int)((GraphicSettings.render_height - this.clock_spriteset.Width * ui_viewport.zoom) / 2) + 42;
                }
                else
                {
                    this.clock_spriteset.X = (int)((GraphicSettings.render_width - this.clock_spriteset.Width * ui_viewport.zoom) / 2);
                    this.clock_spriteset.Y = (int)(GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px -
						this.clock_spriteset.Height * ui_viewport.zoom - 6 * ui_viewport.zoom);
                }
				this.clock_spriteset.update();
				if (GameLogic.IsSurvivalMode)
					this.create_survival_spriteset();
			}
			/// <summary>
			/// Throws InvalidOperationException if a live HUD remains, so callers dispose the old
			/// ones first. The array has maxPlayers slots indexed by player index, each HUD is
			/// placed without animation, and HUDs are shown at once only in multiplayer.
			/// </summary>
			private void create_survival_spriteset()
			{
				if (this.survival_spritesets != null)
				{
					foreach (var spriteset in this.survival_spritesets)
						if (spriteset != null && !spriteset.disposed)
							throw new InvalidOperationException();
				}
				this.survival_spritesets = new Spriteset_SurvivalGUI[MultiplayerSettings.maxPlayers];
				foreach (Game_Player player in GameLogic.players)
				{
					Spriteset_SurvivalGUI spriteset = new Spriteset_SurvivalGUI(player.player_index);
					spriteset.Z = 10;
					spriteset.viewport = ui_viewport;
					this.survival_spritesets[player.player_index] = spriteset;
                    this.survival_reposition(player.player_index, false, true);
					if (GameLogic.players.Length > 1)
						spriteset.show();
				}
			}
			/// <summary>
			/// on_before_transfer runs once before the first player transfers. After all transfers,
			/// the camera recentres, chunks and events refresh, and on_after_transfer runs.
			/// </summary>
			public void update_transfer_player()
			{
				bool is_transfering = false;
				for (int i = 0; i < GameLogic.players.Length; i++)
				{
					if (GameLogic.players[i].transferring)
					{
						if (!is_transfering)
							this.on_before_transfer();
						this.perform_transfer(i);
						is_transfering = true;
					}
				}
				if (is_transfering)
				{
					float x, y, z;
					GameLogic.map.follow_xy(out x, out y, out z, true);
					this.follow_zoom(x, y);
                    
                    if (!GameLogic.map.is_editor)
                        GameLogic.map.check_chunk_change(x, y);
                    GameLogic.map.refresh_event_changes(true);
					this.on_after_transfer();
				}
			}

			protected virtual void on_before_transfer() { }
			protected virtual void on_after_transfer() { }

			/// <summary>
			/// Opens menus that players requested during their update.
			/// </summary>
			public void update_call_menu()
			{
				if (GameLogic.system.menu_disabled)
					return;

                foreach (Game_Player player in GameLogic.players)
				{
                    if (player.menu_calling == MenuType.PauseMenu)
                    {
                        // Other players open the pause menu at once. Player 0 waits until no
                        // player moves or the retry counter passes 30; meanwhile each retry puts
                        // all players' input to sleep for 30 frames.
                        if(player.player_index != 0 || this.menu_call_retry_timer > this.max_timer_action_running 
                            || GameLogic.players.All(p => p == null || !p.moving) )
                        {
                            this.call_pause_menu(player.player_index);
							InputManager.sleep(player.player_index, max_timer_action_running);
                            player.menu_calling = MenuType.None;
                            this.menu_call_retry_timer = 0;
                        }
                        else
                        {
                            foreach (Game_Player player_to_sleep in GameLogic.players)
                                InputManager.sleep(player_to_sleep.player_index, max_timer_action_running);
                            this.menu_call_retry_timer++;
                        }
                    }
					// Inventory requests wait until that player's interpreter is idle, then the
					// request and option reset.
					if (!GameLogic.map.interpreters[player.player_index].is_running)
					{
						if (player.menu_calling == MenuType.Inventory)
						{
							this.call_scene_inventory(player.player_index, player.menu_option);
							player.menu_calling = MenuType.None;
							player.menu_option = -1;
						}
					}
				}
			}

            /// <summary>
            /// A pause request during building mode ends building instead of opening the menu.
            /// </summary>
            private void call_pause_menu(int player_index)
            {
                if (GameLogic.temp.building_mode[player_index])
                {
                    GameLogic.players[player_index].building_mode_end();
                }
                else
                {
                    SceneManager.stack_scene(new Scene_PauseMenu(player_index, calc_can_save()));
                }
            }

            /// <summary>
            /// Autosave adds two checks before the manual save checks: no player busy, and every
            /// actor present and alive.
            /// </summary>
            private CannotSaveError calc_can_autosave()
            {
                if (GameLogic.players.Any((x) => x.busy))
                    return CannotSaveError.PlayerIsBusy;
                if (GameLogic.players.Any((x) => x.actor == null || x.actor.dead))
                    return CannotSaveError.PlayerIsBusy;
                return calc_can_save();
            }

            /// <summary>
            /// Checks run in this order, and the first failure is the error reported. For example,
            /// a running interpreter is reported even when a blocking window is also open.
            /// </summary>
            private CannotSaveError calc_can_save()
            {
                if (DataManager.saving_to_disk)
                    return CannotSaveError.SaveInProgress;
                if (GameLogic.players.Any((x) => x.temporary_item_to_craft != null))
                    return CannotSaveError.PlayerIsBusy;

                for (int i = 0; i < GameLogic.map.interpreters.Length; i++)
                    if (GameLogic.map.interpreters[i] != null && GameLogic.map.interpreters[i].is_running)
                        return CannotSaveError.InterpreterRunning;

                if (Game_Temp.player_blocking_windows.Any((x) => x != null))
                    return CannotSaveError.WindowBlockingPlayer;

                if (GameLogic.players.Any((x) => x.actor.dead))
                    return CannotSaveError.PlayerIsBusy;
                foreach (var player in GameLogic.players)
                    if (player.moving && player.vehicle_getting_on)
                        return CannotSaveError.PlayerIsMoving;

                return CannotSaveError.None;
            }

            public enum CannotSaveError
            {
                None,
                InterpreterRunning,
                WindowBlockingPlayer,
                PlayerIsBusy,
                PlayerIsMoving,
                InBattle,
                DontSave,
                SaveInProgress,
                GenericError
            }

            /// <summary>
            /// The menu option stored on the player is passed as the last argument to
            /// create_inventory_layer.
            /// </summary>
            public void call_scene_inventory(int player_indx, int actor_id)
			{
				Sound.play_ok();
                var layer = SceneManager.create_inventory_layer(player_indx, 0, false, actor_id);
                SceneManager.add_layer(layer);
            }
            
            /// <summary>
            /// Moves weather and particles when the island changes and clears tile cracks. A
            /// transfer inside the map, or with transfer type 0, goes through the pre/post hard
            /// transfer fades pushed on procedure_stack. Otherwise the transfer happens at once,
            /// other players join the mover if their positions become invalid, and the camera and
            /// sprites update in the same frame.
            /// </summary>
            public virtual void perform_transfer(int index)
			{
                int old_island_id = GameLogic.island.island_id;
                Game_Player player = GameLogic.players[index];
                int new_island_id = player.new_island_id;

                if (old_island_id != new_island_id)
                {
                    this.spriteset.transfer_weather(old_island_id, new_island_id);
                    this.spriteset.transfer_particles(old_island_id, new_island_id);
                }

                this.spriteset.clear_tile_cracks();
                bool fade = !player.inside_map && player.transfer_type != 0;
                if (!fade)
                {
                    this.pre_hard_transfer();
                    GameLogic.players[index].perform_transfer(fade);
                    this.post_hard_transfer();

                }
                else
                {
                    GameLogic.players[index].perform_transfer(fade);

                    GameLogic.map.calc_players_maxmin_coords();

                    if (GameLogic.map.player_positioning_invalid())
                    {
                        foreach (var player_to_move_too in GameLogic.players)
                            if (player_to_move_too != GameLogic.players[index])
                                player_to_move_too.moveto_nsnoCenter(
                                    GameLogic.players[index].x,
                                    GameLogic.players[index].y,
                                    GameLogic.players[index].z);
                        GameLogic.map.calc_players_maxmin_coords();
                    }

                    this.update_follow();
                    this.spriteset.update_viewports();
                    this.spriteset.update_tilemap();
                    this.spriteset.update_characters();
                    this.spriteset.update_particles();
                    this.spriteset.update_weather();
                }


                // Characters are rebuilt once after a major island change, and the flag is
                // cleared.
                if (GameLogic.island.major_feature_changed)
                {
                    this.spriteset.refresh_characters();
                    GameLogic.island.major_feature_changed = false;
                }

                if (old_island_id != new_island_id)
                {
                    show_island_name();
                }


            }

            /// <summary>
            /// fade_type 0 pushes a black fade-out and 1 a white one; other values push nothing.
            /// </summary>
            public virtual void pre_hard_transfer()
			{
				switch (GameLogic.temp.fade_type)
				{
					case 0:
                        this.procedure_stack.Push(this.fadeout(this.fadeout_speed));
						break;
					case 1:
						this.procedure_stack.Push(this.white_fadeout(this.fadeout_speed));
						break;
				}
			}

			/// <summary>
			/// Preloads actor graphics for party 0. When flagged, it hides the GUI, clock and
			/// quickslots and starts a screen fade-out before the base post_start, then clears the
			/// flag.
			/// </summary>
			internal override void post_start()
			{
				// Calling preload here since it's more safe, called after MP load. Otherwise the new actors could
				// be replaced by the loaded game's ones
				GameLogic.parties[0].preload_actor_graphics();

				if (GameLogic.temp.fadout_on_new_map_scene)
				{
					GameLogic.system.game_gui_disabled = true;
					clock_spriteset.visible = false;
                    foreach(SpriteSet_QuickSlot q in quickslot_windows)
                    {
                        q.hide();
                    }
					GameLogic.screen.start_fadeout(1);
					GameLogic.temp.fadout_on_new_map_scene = false; //reset on scene_map start...
				}

				base.post_start();
			}

			/// <summary>
			/// Fade-ins are pushed only when the screen is not already fully visible; weather
			/// refreshes in both cases.
			/// </summary>
			public virtual void post_hard_transfer()
			{
				switch (GameLogic.temp.fade_type)
				{
					case 0:
						if (Graphics.brightness != 255)
							this.procedure_stack.Push(this.fadein(this.fadein_speed));
						break;
					case 1:
						if (this.viewport.color.alpha != 0.0f)
							this.procedure_stack.Push(this.white_fadein(this.fadein_speed));
						break;
				}
				GameLogic.screen.update_weather();
			}

			// Battle transitions

			public void pre_battle_scene(int player_index)
			{
				message_windows[player_index].close();
				BattleManager.save_bgm_and_bgs();
				BattleManager.play_battle_bgm();
				Sound.play_battle_start();
			}

			/// <summary>
			/// Runs the battle start transition, then freezes the graphics.
			/// </summary>
			public void perform_battle_transition()
			{
				Graphics.transition(60, "BattleStart", 100);
				Graphics.freeze();
			}

			/// <summary>
			/// Applies a player's UI state. When the GUI is enabled and the player's flag is set,
			/// track windows are shown, quickslot bars follow building mode and layer requests, and
			/// survival HUDs are repositioned. Otherwise all of them are hidden.
			/// </summary>
			private void refresh_gui_visibility(int player_index)
			{
				bool gui_are_enabled = !GameLogic.system.game_gui_disabled && this.player_ui_visible[player_index];
                if (gui_are_enabled)
                {
					foreach (var track in this.track_windows)
						if (track != null && track.player_index == player_index)
						{
							track.visible = true;
							// Track windows are repositioned only while no layer is open; layers
							// place them themselves.
							if (this.layers.Count == 0)
								track.reposition(quickslot_windows[player_index].x,
									quickslot_windows[player_index].width, false, false, 0);
						}

                    // Other not visible and visible windows depending on state, does not care of state of animations
                    foreach (var quick in this.quickslot_windows)
					{
						if (quick != null && quick.player_index == player_index)
						{
							quick.visible = true;

							bool draw_quickslot_buttons =
								GameLogic.temp.start_building[player_index]
								|| GameLogic.temp.building_mode[player_index]
								|| layers.Any((x) => x.quickbar_hidden());

                            if (quick.Hidden)
                            {
                                if (!draw_quickslot_buttons)
                                    quick.show();
                            }
                            else
                            {
                                if (draw_quickslot_buttons)
                                    quick.hide();
                                
                            }
								
						}
					}

					foreach (var building in this.building_windows)
					{
						if (building != null && building.player_index == player_index)
						{
							building.visible = GameLogic.temp.building_mode[player_index];

							for (int li = 0; li < building.line_list.Length; li++)
							{
								//invisible to all other lines, avoid rendering outside screen the cursor item
								building.line_list[0].visible = GameLogic.temp.building_mode[player_index];

								if (li == building.player.building_line_cursor)
								{
									building.line_list[li].visible = GameLogic.temp.building_mode[player_index];
								}
								else
								{
									building.line_list[li].visible = false;
								}
							}
						}
					}
					if (this.survival_spritesets != null)
					{
						foreach (var spriteset in this.survival_spritesets)
						{
							if (spriteset != null && spriteset.player_index == player_index)
							{
								if (!GameLogic.temp.building_mode[player_index])
								{
									spriteset.visible = true;
								}

								bool move_surv = layers.Any((x) => x.move_survival());
								this.survival_reposition(spriteset.player_index, move_surv);
							}
						}
                        return;
					}
				}
				else
				{
					foreach (var track in this.track_windows)
						if (track != null && track.player_index == player_index)
							track.visible = false;

					foreach (var quick in this.quickslot_windows)
						if (quick != null && quick.player_index == player_index)
							quick.visible = false;

					foreach (var building in this.building_windows)
						if (building != null && building.player_index == player_index)
							building.visible = false;

					if (this.survival_spritesets != null)
					{
						foreach (var spriteset in this.survival_spritesets)
						{
							if (spriteset != null && spriteset.player_index == player_index)
							{
								spriteset.visible = false;

								//to false in order to ignore cursor, from the screen the change is not visible since
								// all other gui(?) are gone
								this.survival_reposition(spriteset.player_index, false);
							}
						}
					}
				}

			}

			/// <summary>
			/// Indexes past player_ui_visible are ignored. The clock hides only when hide_timer is
			/// set, and the map name window always closes.
			/// </summary>
			public void hide_ui_for_player(int player_index, bool hide_timer)
			{
				if (player_index >= this.player_ui_visible.Length)
					return;
				this.player_ui_visible[player_index] = false;
				this.refresh_gui_visibility(player_index);

				if (player_index < GameLogic.players.Length)
					GameLogic.players[player_index]?.block_quick_bar(true);
				if (this.clock_spriteset != null & hide_timer)
					this.clock_spriteset.visible = false;
				if (this.map_name_window != null && map_name_window.visible)
					this.map_name_window.close(true);
			}

			/// <summary>
			/// The quick bar is unblocked only while at most one layer is open. The clock reappears
			/// only if player 0 has no battle layer.
			/// </summary>
			public void show_ui_for_player(int player_index)
			{
				if (player_index >= this.player_ui_visible.Length)
					return;
				this.player_ui_visible[player_index] = true;
				this.refresh_gui_visibility(player_index);

				if (player_index < GameLogic.players.Length && layers.Count <= 1 &&
					this.player_ui_visible[player_index])
					GameLogic.players[player_index].block_quick_bar(false);

				if (this.clock_spriteset != null && battlelayers[0] == null)
				{
					this.clock_spriteset.visible = true;
					if (this.clock_spriteset.Hidden)
						this.clock_spriteset.show();
				}
			}

			/// <summary>
			/// Both fade speeds equal max_timer_action_running, which is 30 frames.
			/// </summary>
			internal int fadeout_speed { get { return this.max_timer_action_running; } }
			internal int fadein_speed { get { return this.max_timer_action_running; } }
			internal int fadeout_speed_to_title { get { return 60; } }

			protected void debugDrawToScreen()
			{

			}

			/// <summary>
			/// Message windows use the unscaled viewport at z 200, above the other UI at 190.
			/// </summary>
			internal override Viewport GetViewportFor(Window message_window)
			{
				if (message_window is Window_Message)
					return not_scaled_ui_viewport;

				return base.GetViewportFor(message_window);
			}

			internal override int GetZFor(Window message_window)
			{

				if (message_window is Window_Message)
					return 200;

				return base.GetZFor(message_window);
			}

			/// <summary>
			/// Crash reports dump up to 5 objects per collection, other reports 15.
			/// </summary>
			protected override void create_local_scene_report(StringBuilder stringBuilder, bool for_crash_report)
			{
				int num_objects = for_crash_report ? 5 : 15;
				stringBuilder.AppendLine(GameLogic.variables.ToString());
				stringBuilder.AppendLine(GameLogic.switches.ToString());

				stringBuilder.AppendLine(ObjectDumper.Dump(building_windows, 4, 2, num_objects));
				stringBuilder.AppendLine(ObjectDumper.Dump(GameLogic.actors, 4, 3, num_objects));
				stringBuilder.AppendLine(ObjectDumper.Dump(GameLogic.temp, 4, 2, num_objects));
				stringBuilder.AppendLine(ObjectDumper.Dump(GameLogic.system, 4, 2, num_objects));
				stringBuilder.AppendLine(ObjectDumper.Dump(GameLogic.players, 4, 2, num_objects));
				stringBuilder.AppendLine(ObjectDumper.Dump(GameLogic.parties, 4, 2, num_objects));
                stringBuilder.AppendLine(ObjectDumper.Dump(GameLogic.map, 4, 2, num_objects));
                GameLogic.map.create_local_scene_report(stringBuilder, for_crash_report);
                stringBuilder.AppendLine(ObjectDumper.Dump(GameLogic.world, 4, 2, num_objects));
                stringBuilder.AppendLine(ObjectDumper.Dump(GameLogic.island, 4, 2, num_objects));
            }

			internal override void update_back_filename()
			{
				base.update_back_filename();
				if(this.message_windows != null)
				{
					foreach(var win in this.message_windows)
					{
						if (win != null && !win.disposed)
							win.update_back_filename();
					}
				}
			}

			/// <summary>
			/// The name stays hidden while a quest popup is visible.
			/// </summary>
			internal void show_island_name()
			{
                if (map_name_window != null && !spriteset.is_questmessage_visible())
                    map_name_window.open();
            }

        }
    }
}
