/*
 * A debug overlay and input handler for debug mode, turned off with Ctrl-F11. When enabled it
 * draws an autosave/battle-position status banner, help text and tracked variables and switches.
 * Each update it routes number keys to player selection, and F1–F4 to stat or level changes for
 * party actors. DrawAlways also shows the pause or playback-speed state and, if enabled, the
 * achievement provider's state text. Toggling battle position hooks player 0's cell changes to
 * rebuild coloured debug points, which are added to the shared debug info's new_points and queued
 * in rem_points when replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using Color = Microsoft.Xna.Framework.Color;

namespace DoomAndDestiny3
{
    class View_Debug:View_Special
    {

        public View_Debug(SpriteBatch spriteBatch) : base(spriteBatch) { }
        protected override string NAME { get { return "DebugView"; } }
        protected override string DEBUG_HELP_TEXT
        {
            get
            {
                // Verbatim string: the leading spaces of each following line are part of the text
                // that gets drawn.
                return @"CTRL-F11 DISABLE DEBUG MODE
                CTRL-O TOGGLE BATTLEPOSITION
                CTRL-F8 TOGGLE AUTOSAVE
                CTRL-F9 CICLE GAME/ISL/PL VARIABLES
                CTRL-F10 CICLE GAME/ISL/PL SWITCHES";
            }
        }

        protected override PELRILOR.Input.HotkeyOperation[] operations_enabled
        {
            get
            {
                return new HotkeyOperation[]
            {

            new HotkeyOperation(Keys.LeftControl, Keys.F11, Disable)
            ,new HotkeyOperation(Keys.LeftControl, Keys.F10, ToggleSwitches)
                ,new HotkeyOperation(Keys.LeftControl, Keys.F9, ToggleVariables)
                    ,new HotkeyOperation(Keys.LeftControl, Keys.F8, ToggleAutosave)
                      ,new HotkeyOperation(Keys.LeftControl, Keys.O, ToggleBattlePosition)
                      ,new HotkeyOperation(Keys.LeftControl, Keys.OemPeriod, () => GameLogic.map.water.change_water_level(1))
                      ,new HotkeyOperation(Keys.LeftControl, Keys.OemComma, () => GameLogic.map.water.change_water_level(-1))
            };
            }
        }

        internal override void Enable()
        {
            base.Enable();
            // debug_view is only set when the active scene is a map; scene_map is cached for the
            // update code.
            scene_map = SceneManager.scene as Scene_Map;
            if (scene_map != null)
                scene_map.debug_view = true;
        }

        internal override void Disable()
        {
            base.Disable();
            scene_map = SceneManager.scene as Scene_Map;
            if (scene_map != null)
                scene_map.debug_view = false;
        }

        protected override int signature_switch_id
        {
            get
            {
                return 11;
            }
        }

        /// <summary>
        /// Static, so every instance shares it; it holds the points currently drawn so they can be
        /// queued for removal before being replaced.
        /// </summary>
        static List<Game_DebugInfo.DebugPoint> battleposition_points = new List<Game_DebugInfo.DebugPoint>();
        bool show_battleposition = false;

        protected override void DrawAlways()
        {
            // The speed label is 2 raised to reproduction_speed: a value of 3 shows "SPEED 8x",
            // and -2 shows "SPEED 1/4x". Pause takes precedence over speed.
            if (DebugRpg.paused == true || (DebugRpg.reproduction_speed != 0))
            {


                SpriteFont font = PELRILOR.Drawing.Font.default_spritefont;
                if (font == null)
                    return;


                spriteBatch.Begin();



                if (DebugRpg.paused == true)
                    this.DrawText(this.spriteBatch, font, "PAUSED [ctrl+F3 to unpause, ctrl+F4 to step one frame]", new Rectangle(0, 0, 456, 32));
                else if (DebugRpg.reproduction_speed != 0)
                {
                    if (DebugRpg.reproduction_speed > 0)
                    {
                        this.DrawText(this.spriteBatch, font, $"SPEED {((int)Math.Pow(2, DebugRpg.reproduction_speed))}x [ctrl+F2 to slow, ctrl+F4 to speed up]", new Rectangle(0, 0, 456, 32));
                    }
                    else
                    {
                        this.DrawText(this.spriteBatch, font, $"SPEED 1/{((int)Math.Pow(2, -DebugRpg.reproduction_speed))}x [ctrl+F2 to slow, ctrl+F4 to speed up]", new Rectangle(0, 0, 456, 32));
                    }
                }
                spriteBatch.End();
            }

            if(DebugSettings.show_achievement_state)
            {
                SpriteFont font = PELRILOR.Drawing.Font.default_spritefont;
                // This return leaves the whole method, not just this block.
                if (font == null)
                    return;


                // The provider base class returns "NOT IMPLEMENTED" unless a platform provider
                // overrides it.
                string text = GamePlatform.AchievementProvider.GetMultilineStateString();

                spriteBatch.Begin();
                this.DrawText(this.spriteBatch, font, text, new Rectangle(16, 16, 512, 512));
                spriteBatch.End();
            }
        }

        /// <summary>
        /// Subscribes to player 0's cell changes only. Turning it off unsubscribes and queues the
        /// current points for removal, but the list keeps its contents.
        /// </summary>
        protected void ToggleBattlePosition()
        {
            show_battleposition = !show_battleposition;

            if(show_battleposition == true)
            {
                GameLogic.players[0].on_cell_changed += View_Debug_on_cell_changed;
            }
            else
            {
                GameLogic.players[0].on_cell_changed -= View_Debug_on_cell_changed;
                if(battleposition_points.Count > 0)
                    GameLogic.debug.rem_points.AddRange(battleposition_points);
            }
        }

        /// <summary>
        /// Each cell change recomputes emulated battle positions around the player's feet cell,
        /// queues the previous points for removal, then rebuilds the list. The centre is green,
        /// party slots blue and enemy slots red, all size 12, and everything is added to
        /// new_points.
        /// </summary>
        private void View_Debug_on_cell_changed(int feet_xi, int feet_yi, int z, int player_index)
        {


            Vector3 center;
            SceneLayer_Battle.BattleCharacterPosition[] party_positions, enemy_positions;
            SceneLayer_Battle.emulate_battlepositions(feet_xi, feet_yi, z, player_index, out center, out party_positions, out enemy_positions);


            if(battleposition_points.Count > 0)
                GameLogic.debug.rem_points.AddRange(battleposition_points);

            battleposition_points.Clear();

            battleposition_points.Add(Game_DebugInfo.DebugPoint.Create(center.X, center.Y, (int)center.Z, 12, Color.Green));

            foreach(SceneLayer_Battle.BattleCharacterPosition pos in party_positions)
            {
                // Party and enemy X and Y are offsets added to the centre, while Z is used as
                // given, without adding center.Z.
                battleposition_points.Add(Game_DebugInfo.DebugPoint.Create(pos.X+center.X, pos.Y+center.Y, pos.Z, 12, Color.Blue));
            }

            foreach (SceneLayer_Battle.BattleCharacterPosition pos in enemy_positions)
            {
                battleposition_points.Add(Game_DebugInfo.DebugPoint.Create(pos.X + center.X, pos.Y + center.Y, pos.Z, 12, Color.Red));
            }

            GameLogic.debug.new_points.AddRange(battleposition_points);
        }

        protected override void DrawEnabled()
        {
            SpriteFont font = PELRILOR.Drawing.Font.default_spritefont;
            if (font == null)
                return;



            spriteBatch.Begin();

            int vertical = 0;
            const string DEBUG_MODE_ENABLED = "[ASAVE:{0}{1}] DEBUG MODE ENABLED, HOLD F11 FOR HELP";
            // Autosave shows ON only when mins_btw_autosaves is exactly 3, giving for example
            // "[ASAVE:ON BPOS:ON] DEBUG MODE ENABLED...".
            this.DrawText(this.spriteBatch, font, string.Format(DEBUG_MODE_ENABLED, GameLogic.system.mins_btw_autosaves == 3 ? "ON" : "OFF", show_battleposition ? " BPOS:ON" : ""), new Rectangle(GraphicSettings.window_width - 456, 0, 456, 32));
            vertical = 32;
            
            if (this.showing_help == true)
            {

                String name = this.DEBUG_HELP_TEXT;

                this.DrawText(this.spriteBatch, font, name, new Rectangle(GraphicSettings.window_width - 456, vertical, 456, 32));
                vertical += 32;

            }

            if (GameLogic.temp.tracked_variables.Count > 0 || GameLogic.temp.tracked_switches.Count > 0)
            {
                string text = "";
                int lines = 0;
                foreach (int[] vardata in GameLogic.temp.tracked_variables)
                {
                    Game_Variables v = GameLogic.get_variable_set(vardata[0], GameLogic.debug.inspector_varswitch_eventid, GameLogic.map.map_id, GameLogic.island.island_id, 0);
                    text += string.Format("{0}:{1}", DataBase.system.make_var_name(vardata[0], vardata[1], false), v[vardata[1]]) + "\n";
                    lines++;
                }
                foreach (int[] swdata in GameLogic.temp.tracked_switches)
                {
                    Game_Switches s = GameLogic.get_switch_set(this, swdata[0], GameLogic.debug.inspector_varswitch_eventid, GameLogic.map.map_id, GameLogic.island.island_id, 0);
                    text += string.Format("{0}:{1}", DataBase.system.make_sw_name(swdata[0], swdata[1], false), s[swdata[1]]) + "\n";
                    lines++;
                }
                this.DrawText(this.spriteBatch, font, text, new Rectangle(GraphicSettings.window_width - 456, vertical, 456, 8 + lines * 24));
            }


            spriteBatch.End();

            if (SceneManager.is_map)
                this.Draw_Map();
        }

        protected override void UpdateAlways()
        {
        }

        protected override void UpdateEnabled()
        {
            // Debug mode being switched off elsewhere closes this view on its next update.
            if (ApplicationSettings.DebugMode == false)
            {
                this.Disable();
                return;
            }

            this.scene_map = SceneManager.scene as Scene_Map;
            // The help line shows only while F11 is held this frame.
            this.showing_help = InputManager.keyPress(Keys.F11);


            // Mouse debug events run only on a map with no layers open. A map with layers falls
            // through; any scene other than pause menu, debug, test or map closes the view.
            if (this.scene_map != null && this.scene_map.layers.Count == 0)
            {
                this.UpdateMouseDebugEvents();
            }
            else if (!(SceneManager.scene is Scene_PauseMenu) && !(SceneManager.scene is Scene_Debug) && !(SceneManager.scene is Scene_Test) && !(SceneManager.scene is Scene_Map))
            {
                this.Disable();
                return;
            }

            // Only one digit is handled per frame. With Left Control, digits 1–4 toggle that
            // player on the map (skipped when not on a map); without it they choose which player
            // the keyboard drives. 0 sets keyboard_player to -1.
            if (InputManager.keyClick(Keys.D1))
            {
                if (InputManager.keyHold(Keys.LeftControl))
                {
                    this.scene_map?.togglePlayer(0);
                }
                else
                {
                    InputManager.keyboard_player = 0;
                }
            }
            else if (InputManager.keyClick(Keys.D2))
            {
                if (InputManager.keyHold(Keys.LeftControl))
                {
                    this.scene_map?.togglePlayer(1);
                }
                else
                {
                    InputManager.keyboard_player = 1;
                }
            }
            else if (InputManager.keyClick(Keys.D3))
            {
                if (InputManager.keyHold(Keys.LeftControl))
                {
                    this.scene_map?.togglePlayer(2);
                }
                else
                {
                    InputManager.keyboard_player = 2;
                }
            } 
            else if (InputManager.keyClick(Keys.D4))
            {
                if (InputManager.keyHold(Keys.LeftControl))
                {
                    this.scene_map?.togglePlayer(3);
                }
                else
                {
                    InputManager.keyboard_player = 3;
                }
            }
            else if (InputManager.keyClick(Keys.D0))
            {
                InputManager.keyboard_player = -1;
            }

            // dont interfere with performance viewer..

            if (!View_Manager.PerformanceView.Enabled)
            {
                if (this.scene_map == null)
                    return;


                // F1–F4 select position 0–3 in all parties' non-reinforcement actors, flattened in
                // party order. For example, parties [5,7] and [9] make F3 pick actor 9.
                int noparty = -1;

                if (InputManager.keyClick(Keys.F1))
                    noparty = 0;
                else if (InputManager.keyClick(Keys.F2))
                    noparty = 1;
                else if (InputManager.keyClick(Keys.F3))
                    noparty = 2;
                else if (InputManager.keyClick(Keys.F4))
                    noparty = 3;

                if (noparty >= 0)
                {
                    int[] npm = GameLogic.parties.SelectMany(x => x.actors_no_reinf).ToArray();
                    IEnumerable<Game_Actor> no_players = npm.Select(x => GameLogic.actors[x]);

                    // ElementAtOrDefault yields null when the flattened list is shorter than the
                    // chosen position, so a missing actor is ignored.
                    if (no_players.ElementAtOrDefault(noparty) != null)
                    {
                        SceneLayer_Base scene_layer0 = scene_map?.layers.ElementAtOrDefault(0);

                        // scene can exist but have no layer after map load
                        if (scene_layer0 != null && scene_layer0 is SceneLayer_Inventory2)
                        {
                            // With the inventory layer on top, extra-exp is forced on only for
                            // this call, and the actor gets exactly next_level_exp minus exp to
                            // reach the next level. The old setting is restored afterwards.
                            bool prev_extraexp = DataBase.system.opt_extra_exp;
                            DataBase.system.opt_extra_exp = true;

                            int actor_id = npm[noparty];
                            GameLogic.actors[actor_id].gain_exp(GameLogic.actors[actor_id].next_level_exp - GameLogic.actors[actor_id].exp);

                            scene_layer0.show_feedback($"{GameLogic.actors[actor_id].name} is now level {GameLogic.actors[actor_id].level}", -1);

                            DataBase.system.opt_extra_exp = prev_extraexp;
                        }
                        else
                        {
                            // Elsewhere the selected stat changes by +1 with SHIFT held or -1
                            // without. ALT picks mp, CTRL picks sp and otherwise hp, read from
                            // player 0's commands.
                            int signal = 1;
                            if (!InputManager.press(0, Command.SHIFT))
                                signal *= -1;

                            if (InputManager.press(0, Command.ALT))
                                no_players.ElementAtOrDefault(noparty).mp += signal;
                            else if (InputManager.press(0, Command.CTRL))
                                no_players.ElementAtOrDefault(noparty).sp += signal;
                            else
                                no_players.ElementAtOrDefault(noparty).hp += signal;

                            // Only battle status slot 0 is flagged for refresh, and only when the
                            // top layer is a battle layer.
                            if (scene_map?.layers != null && scene_map.layers.ElementAtOrDefault(0) is SceneLayer_Battle)
                                GameLogic.temp.battlestatus_needs_refresh[0] = true;
                        }

                    }
                }
            }
        }
    }
}
