/*
 * Draws and drives a debug overlay on the map. Subclasses supply a name, hotkeys and a game
 * switch, and the base class turns all three on and off together. Each frame's Draw and Update is
 * split into an always-run part and an enabled-only part.
 * refresh_map_debug_event_data_before_draw_map copies observed events into the shared
 * DebugRpg.debugView_datas table ten at a time, and Draw_Map renders that table, player collision
 * boxes, battle centers and nearby island outlines inside one SpriteBatch Begin/End pair.
 * UpdateMouseDebugEvents marks events for observation on a tap or click, and the next refresh
 * picks them up.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using Color = Microsoft.Xna.Framework.Color;

namespace DoomAndDestiny3 {
    /// <summary>
    /// Subclasses provide the name, help text, hotkey list, switch id and the four draw/update
    /// hooks. spriteBatch must stay non-null until Dispose, because every drawing helper here uses
    /// it.
    /// </summary>
    abstract class View_Special {
        protected abstract string NAME { get; }
        protected abstract string DEBUG_HELP_TEXT { get; }

        /// <summary>
        /// Holds a snapshot of the map's events still waiting to be refreshed. It is refilled from
        /// GameLogic.map.events only when it is null or drained, so events added in between wait
        /// for the next refill.
        /// </summary>
        protected Queue<Game_Event> debug_event_queue;

        protected SpriteBatch spriteBatch;

        /// <summary>
        /// When non-null, the toggles run in map mode and call call_debug on it.
        /// UpdateMouseDebugEvents reads its tilemap viewport, so that method needs this field set.
        /// </summary>
        protected Scene_Map scene_map;

        protected bool enabled;
        protected bool showing_help;

        protected bool disposed;

        /// <summary>
        /// Fill colors for DrawCharacterCollision: green for updateable events, teal for events
        /// that are not updateable, and dark red for characters that are not Game_Event at all.
        /// </summary>
        Color updateable_color = new Color(32, 196, 32, 192);
        Color non_updateable_color = new Color(0, 128, 128, 128);
        Color special_color = new Color(128, 0, 0, 192);

        protected abstract HotkeyOperation[] operations_enabled { get; }
        protected abstract int signature_switch_id { get; }
        public bool Enabled { get { return enabled; } }

        public View_Special(SpriteBatch spriteBatch) {
            this.spriteBatch = spriteBatch;
        }

        /// <summary>
        /// Only marks the view disposed and drops the batch reference. Hotkey handlers and the
        /// switch keep their state, so Disable must run first if those should be released.
        /// </summary>
        internal virtual void Dispose() {
            disposed = true;
            this.spriteBatch = null;
        }

        /// <summary>
        /// Clears the switch and removes every handler registered under NAME, then hands control
        /// back to View_Manager.
        /// </summary>
        internal virtual void Disable() {
            enabled = false;
            GameLogic.switches[signature_switch_id] = false;
            InputManager.DetachAllHandlersFrom(NAME, 0, true);
            View_Manager.Enable();
        }

        /// <summary>
        /// Detaching first means a repeated Enable does not stack handlers. One handler is then
        /// added per operations_enabled entry under NAME, the same key Disable detaches by.
        /// </summary>
        internal virtual void Enable() {
            enabled = true;
            GameLogic.switches[signature_switch_id] = true;
            InputManager.DetachAllHandlersFrom(NAME, 0, true);
            foreach(HotkeyOperation operation in operations_enabled)
                InputManager.AddHandler(operation, NAME);
        }

        /// <summary>
        /// DrawAlways runs before the enabled check, so it still draws while the view is off.
        /// DrawEnabled runs after it and therefore draws on top.
        /// </summary>
        internal void Draw() {
            DrawAlways();
            if(!enabled) return;

            DrawEnabled();
        }
        /// <summary>
        /// Same order as Draw: the always part updates even while disabled, and the enabled part
        /// follows it.
        /// </summary>
        internal void Update() {
            UpdateAlways();
            if(!enabled) return;

            UpdateEnabled();
        }
        protected abstract void DrawAlways();
        protected abstract void DrawEnabled();
        protected abstract void UpdateAlways();
        protected abstract void UpdateEnabled();


        /// <summary>
        /// Tells toggle_switches whether a map scene is attached. It then either calls the map's
        /// call_debug or, when Scene_Debug is the active scene, refreshes it. With neither, only
        /// the toggle runs.
        /// </summary>
        protected void ToggleSwitches() {
            GameLogic.debug.toggle_switches(scene_map!=null);
            if(scene_map!=null) scene_map.call_debug();
            else if(SceneManager.scene is Scene_Debug)
                ((SceneManager.scene as Scene_Debug)).refresh();
        }
        /// <summary>
        /// Same flow as ToggleSwitches, applied to variables.
        /// </summary>
        protected void ToggleVariables() {
            GameLogic.debug.toggle_variables(scene_map!=null);
            if(scene_map!=null) scene_map.call_debug();
            else if(SceneManager.scene is Scene_Debug)
                ((SceneManager.scene as Scene_Debug)).refresh();
        }
        /// <summary>
        /// Alternates between a 3-minute interval and the large value. Any current value other than
        /// 3, including one set elsewhere, becomes 3.
        /// </summary>
        protected void ToggleAutosave() {
            if(GameLogic.system.mins_btw_autosaves==3)
                GameLogic.system.mins_btw_autosaves = 1073741823; // no autosave
            else
                GameLogic.system.mins_btw_autosaves = 3;
        }

        /// <summary>
        /// Fills the character's body box with a color chosen by its kind. For non-events and
        /// updateable events it also draws four pairs of collision dots. On return, pos holds the
        /// box's top-left corner in screen space, which Draw_Map uses to place the building marker.
        /// </summary>
        protected void DrawCharacterCollision(SpriteBatch batch, out Vector2 pos, Game_Character cha) {
            float x, y, width, height;

            // Zeroed so that pos is assigned before any branch. The value computed from these
            // zeros is overwritten by the body box step on every path.
            x = 0;
            y = 0;

            width = 0;
            height = 0;

            int tile_x_px = (int)(x / 4f * 32f);
            int tile_y_px = (int)(y / 4f * 32f);

            pos.X = tile_x_px;
            pos.Y = tile_y_px - cha.z * GraphicSettings.tileDepth + cha.bush_depth;
            pos = Vector2.Transform(pos, GraphicSettings.spriteset_map_transform);
            pos = Graphics.transformBufferToScreenSpace(pos);

            // rect du bas
            Game_Event e = cha as Game_Event;
            // Events that are not updateable keep teal and skip the dots. A failed cast means the
            // character is not a Game_Event, and it gets the special color.
            Color color = non_updateable_color;
            if(e==null || e.updateable) {
                if(e==null)
                    color = special_color;
                else
                    color = updateable_color;
                
                // Passes 2, 4, 6 and 8 in turn as the third argument. Each call gives an x,y
                // point, drawn blue after PX.Tile scaling and the body-axis offset, and a
                // width,height pair drawn cyan as a second point at plain times 32.
                for (int i = 0; i < 4; i++) {
                    cha.calc_collision_parameters(cha.px, cha.py, (i + 1) * 2, distance_px: 1, out width, out height, out x, out y);

                    tile_x_px = (int)((x * PX.Tile + PX.Body_Axis[0]) * 32f);
                    // jump_height is subtracted only for these dots and not for the box below, so
                    // during a jump the dots rise while the box stays put.
                    tile_y_px = (int)((y * PX.Tile + PX.Body_Axis[1]) * 32f - cha.jump_height);

                    pos.X = tile_x_px;
                    pos.Y = tile_y_px - cha.z * GraphicSettings.tileDepth + cha.bush_depth;
                    pos = Vector2.Transform(pos, GraphicSettings.spriteset_map_transform);
                    pos = Graphics.transformBufferToScreenSpace(pos);

                    draw_dot(pos.X, pos.Y, new Color(0, 0, 255, 255));

                    // collision point
                    pos.X = width * 32 * 1;
                    pos.Y = (height * 32 - cha.z * GraphicSettings.tileDepth + cha.bush_depth) * 1;
                    pos = Vector2.Transform(pos, GraphicSettings.spriteset_map_transform);
                    pos = Graphics.transformBufferToScreenSpace(pos);
                    draw_dot(pos.X, pos.Y, new Color(0, 255, 255, 255));
                }
            }

            // character sprite
            x = ((cha.px + cha.cox - cha.cx) * PX.Tile
                 + PX.Body_Axis[0]) * 32f;
            y = ((cha.py + cha.coy - cha.cy) * PX.Tile
                 + PX.Body_Axis[1]) * 32f;
            // The box spans cx on each side of its center at px+cox, scaled by PX.Tile and then by
            // 32. For example, cx = 0.25 gives a width of 16 × PX.Tile buffer pixels.
            width = 2 * cha.cx * PX.Tile * 32f * 1;
            height = 2 * cha.cy * PX.Tile * 32f * 1;

            tile_x_px = (int)(x * 1);
            tile_y_px = (int)((y * 1 - cha.z * GraphicSettings.tileDepth + cha.bush_depth) * 1);

            pos.X = tile_x_px;
            pos.Y = tile_y_px;
            // The far corner is built in buffer space and transformed on its own, so the
            // rectangle's size follows any scaling in both transforms.
            Vector2 size = pos + new Vector2(width, height);
            pos = Vector2.Transform(pos, GraphicSettings.spriteset_map_transform);
            pos = Graphics.transformBufferToScreenSpace(pos);

            size = Vector2.Transform(size, GraphicSettings.spriteset_map_transform);
            size = Graphics.transformBufferToScreenSpace(size);

            Rectangle real_rect = new Rectangle((int)pos.X, (int)pos.Y, (int)(size.X - pos.X), (int)(size.Y - pos.Y));
            spriteBatch.Draw(Graphics.mono, real_rect, color);
        }
        /// <summary>
        /// Marks the four body corners of a player's vehicle event: yellow where the event's z is
        /// at least the visibility table value there, red where it is lower.
        /// </summary>
        protected void DrawVehicleVisibility(int player) {
            Game_Event real_event = GameLogic.players[player].vehicle.original_event;
            Game_Event event_ = real_event;
            // Works in tile units rather than pixels because visibility_ztable is indexed by tile;
            // draw_dot_transform applies the ×32 later.
            float x = (event_.px + event_.cox - event_.cx) * PX.Tile
                 + PX.Body_Axis[0];
            float y = (event_.py + event_.coy - event_.cy) * PX.Tile
                 + PX.Body_Axis[1];
            float width = 2 * event_.cx * PX.Tile;
            float height = 2 * event_.cy * PX.Tile;

            Vector2 topleft;
            topleft.X = x;
            topleft.Y = y;

            // Nothing is drawn unless the whole box, sampled two tiles higher, lies strictly
            // inside the map, which keeps every table index in range. For example, y = 1.5 fails
            // because 1.5 - 2 is not greater than 0.
            if(topleft.X > 0 && topleft.X + width < GameLogic.map.map.width
               && topleft.Y - 2 > 0 && topleft.Y + height - 2 < GameLogic.map.map.height) {
                // The table is sampled two tiles above each corner, while the dots are drawn at
                // the corners themselves.
                int z_tl = GameLogic.map.map.visibility_ztable[(int)topleft.X, (int)(topleft.Y - 2)];
                int z_tr = GameLogic.map.map.visibility_ztable[(int)(topleft.X + width), (int)topleft.Y - 2];
                int z_bl = GameLogic.map.map.visibility_ztable[(int)topleft.X, (int)(topleft.Y + height) - 2];
                int z_br = GameLogic.map.map.visibility_ztable[(int)(topleft.X + width), (int)(topleft.Y + height) - 2];

                draw_dot_transform((int)topleft.X, (int)topleft.Y, real_event.z, (real_event.z >= z_tl)?Color.Yellow:Color.Red);
                draw_dot_transform((int)(topleft.X + width), (int)topleft.Y, real_event.z, (real_event.z >= z_tr)?Color.Yellow:Color.Red);
                draw_dot_transform((int)topleft.X, (int)(topleft.Y + height), real_event.z, (real_event.z >= z_bl)?Color.Yellow:Color.Red);
                draw_dot_transform((int)(topleft.X + width), (int)(topleft.Y + height), real_event.z, (real_event.z >= z_br)?Color.Yellow:Color.Red);
            }
        }
        /// <summary>
        /// Fills one tile-sized square whose top-left is tile (x, y), lifted 24 buffer pixels per z
        /// level. Its size is the screen length of a 32-pixel step, so it scales with the buffer
        /// transform.
        /// </summary>
        protected void draw_dot_transform(float x, float y, int z, Color color) {
            Vector2 pos = Vector2.Transform(new Vector2(x * 32, y * 32 - z * 24),
                                                GraphicSettings.spriteset_map_transform);
            pos = Graphics.transformBufferToScreenSpace(pos);
            Vector2 size = Graphics.transformBufferToScreenSpace(Vector2.One * 32) - Graphics.transformBufferToScreenSpace(Vector2.Zero);
            Rectangle rect = new Rectangle((int)pos.X, (int)pos.Y, (int)size.X, (int)size.Y);
            spriteBatch.Draw(Graphics.mono, rect, color);
        }
        /// <summary>
        /// A 4×4 square centered on (x, y), which are already screen coordinates.
        /// </summary>
        protected void draw_dot(float x, float y, Color color) {
            Rectangle rect = new Rectangle((int)x - 2, (int)y - 2, 4, 4);
            spriteBatch.Draw(Graphics.mono, rect, color);
        }

        /// <summary>
        /// Widens the rect by 8 px on each side for the half-transparent backing, then shrinks it
        /// back so the text starts at the original left edge.
        /// </summary>
        protected void DrawText(SpriteBatch spriteBatch, SpriteFont font, string text, Rectangle rect) {
            rect.Inflate(8, 0);
            spriteBatch.Draw(Graphics.mono, rect, new Color(0, 0, 0, 128));
            rect.Inflate(-8, 0);
            spriteBatch.DrawString(font, text, new Vector2(rect.X, rect.Y), Color.White);
        }


        /// <summary>
        /// Refreshes at most 10 queued events per call, spreading the work over frames. With 25
        /// events, three calls handle 10, 10 and 5, and the fourth call refills the queue from a
        /// new snapshot.
        /// </summary>
        protected void refresh_map_debug_event_data_before_draw_map() {
            if(debug_event_queue==null || debug_event_queue.Count==0)
                this.debug_event_queue = new Queue<Game_Event>(GameLogic.map.events.Values);

            for(int i = 0, count = System.Math.Min(debug_event_queue.Count, 10); i < count; i++) {
                Game_Event e = debug_event_queue.Dequeue();
                if(e.debug_observed) {
                    // The key is built once and kept while the event stays observed. Id 7 gives
                    // Event_007; ids above 999 just print more digits.
                    if(e.debug_key==null)
                        e.debug_key = string.Format("Event_{0:000}", e.id);

                    DebugData ddata;
                    // A missing entry and a stored null are both replaced by a fresh DebugData, so
                    // the assignments below always have an object to write to.
                    if(!DebugRpg.debugView_datas.TryGetValue(e.debug_key, out ddata) || ddata==null) {
                        ddata = new DebugData();
                        DebugRpg.debugView_datas[e.debug_key] = ddata;
                    }

                    ddata.show_collision = e.debug_collision;
                    ddata.show_text = e.debug_text;
                    ddata.screen_position = e.screen_pos;
                    // Text is rebuilt only while it is shown; an entry that stops showing text
                    // keeps its last string.
                    if(ddata.show_text)
                        ddata.text = get_text_for_event(e);

                    // Draw_Map casts this tag back to Game_Character to draw the collision box.
                    ddata.tag = e;
                } else if(e.debug_key!=null) {
                    DebugRpg.debugView_datas.Remove(e.debug_key);
                    e.debug_key = null;
                }
            }
        }
        /// <summary>
        /// Sets the label shown above observed events; the default is the event's ToString.
        /// </summary>
        protected virtual string get_text_for_event(Game_Event @event) {
            return @event.ToString();
        }
        /// <summary>
        /// Everything below, including player boxes and island outlines, is drawn only while the
        /// debug table has at least one entry. Without a default font the method returns before
        /// Begin, so Begin and End stay paired.
        /// </summary>
        internal void Draw_Map() {
            if(DebugRpg.debugView_datas.Count > 0) {
                SpriteFont font = Font.default_spritefont;
                if(font==null) return;
                spriteBatch.Begin();
                foreach(KeyValuePair<string, DebugData> dbg in DebugRpg.debugView_datas) {
                    if(dbg.Value==null) continue;
                    Vector2 pos = Graphics.transformBufferToScreenSpace(dbg.Value.screen_position);

                    // texte
                    if(dbg.Value.show_text) {
                        if(!string.IsNullOrEmpty(dbg.Value.text)) {
                            Vector2 size = font.MeasureString(dbg.Value.text);
                            // Centers the text horizontally on the event's screen position, with
                            // its top edge at that position.
                            Vector2 start = pos - Vector2.UnitX * size.X / 2;
                            Rectangle rect = new Rectangle((int)start.X, (int)start.Y, (int)size.X, (int)size.Y);
                            DrawText(spriteBatch, font, dbg.Value.text, rect);
                        }
                    }

                    // collision
                    if(dbg.Value.show_collision) {
                        Game_Character ch = dbg.Value.tag as Game_Character;
                        if(ch!=null) {
                            DrawCharacterCollision(spriteBatch, out var result, ch);
                        }
                    }


                }
                // Players are drawn on every call whether observed or not. A red dot at the box's
                // top-left marks a player holding a building item.
                foreach(Game_Player player in GameLogic.players) {
                    Vector2 real_pos = Graphics.transformBufferToScreenSpace(player.screen_pos);
                    Vector2 position = Vector2.Zero;
                    Rectangle rect = Rectangle.Empty;

                    DrawCharacterCollision(spriteBatch, out position, player);

                    if(player.current_building_item!=null) {
                        draw_dot(position.X, position.Y, Color.Red);
                    }

                    if(player.party.in_battle) {
                        // Battle layers are indexed by player_index. A missing layer skips only
                        // this player's battle marker.
                        SceneLayer_Battle layer = ((SceneManager.scene as Scene_Map).battlelayers[player.player_index]);
                        if(layer==null) continue;

                        position = layer.average_battlers_pos();
                        position = Vector2.Transform(position*32, GraphicSettings.spriteset_map_transform);
                        real_pos = Graphics.transformBufferToScreenSpace(position);
                        // The average battler position goes from tiles to buffer pixels, then to
                        // screen space, then shifts by 2 so the 4×4 square is centered.
                        position = real_pos - Vector2.One * 2;
                        rect = new Rectangle((int)position.X, (int)position.Y, 4, 4);
                        spriteBatch.Draw(Graphics.mono, rect, new Color(196, 0, 0, 196));
                    }
                }

                // Moves player 0 from the current island's reference into reference 0, the same
                // one IslandPosition rectangles are converted from below, so the distance test
                // compares like with like.
                float x = GameLogic.players[0].x;
                float y = GameLogic.players[0].y;
                GameLogic.world.change_reference_system(GameLogic.island.island_id, x, y, 0, out x, out y);

                foreach(Island exp_i in GameLogic.world.active_islands) {
                    Rectangle r = GameLogic.world.IslandPosition(exp_i.id);
                    Point start = r.Center;

                    // Only islands whose center lies within one island width and one island height
                    // of player 0 are outlined.
                    if(System.Math.Abs(start.X - x) > r.Width || System.Math.Abs(start.Y - y) > r.Height) continue;

                    // The outer outline is lifted 2.25 tiles and converted back into the current
                    // island's reference before the map and screen transforms.
                    float extra_height = 2.25f;
                    Vector2 realStart = new(r.X, r.Y - extra_height);
                    GameLogic.world.change_reference_system(0, realStart, GameLogic.island.island_id, ref realStart);

                    realStart = Vector2.Transform(realStart*32, GraphicSettings.spriteset_map_transform);
                    Vector2 TL = Graphics.transformBufferToScreenSpace(realStart);
                    Vector2 BR = Graphics.transformBufferToScreenSpace(realStart + new Vector2(r.Width*32, r.Height*32));

                    Color c = new Color(96, 96, 196, 96);
                    draw_rect(TL, BR, c);

                    // The inner outline is inset by map_border tiles on every side and drawn in
                    // red over the blue full extent.
                    realStart = new(r.X + GraphicSettings.map_border, r.Y + GraphicSettings.map_border - extra_height);
                    GameLogic.world.change_reference_system(0, realStart, GameLogic.island.island_id, ref realStart);

                    realStart = Vector2.Transform(realStart*32, GraphicSettings.spriteset_map_transform);
                    TL = Graphics.transformBufferToScreenSpace(realStart);
                    BR = Graphics.transformBufferToScreenSpace(realStart + new Vector2((r.Width - GraphicSettings.map_border * 2)*32, (r.Height - GraphicSettings.map_border * 2)*32));

                    c = new Color(196, 96, 96, 96);
                    draw_rect(TL, BR, c);
                }
                
                spriteBatch.End();
            }
        }

        /// <summary>
        /// Draws left, top, right and bottom bars, each bufferTransformScale × 32 thick. Both
        /// corners first shift up-left by half that thickness, and the right and bottom bars are
        /// then placed inward from the shifted BR.
        /// </summary>
        protected void draw_rect(Vector2 TL, Vector2 BR, Color c) {
            float width = Graphics.bufferTransformScale * 32;
            TL -= Vector2.One * width / 2.0f;
            BR -= Vector2.One * width / 2.0f;
            //right left
            Rectangle b = new Rectangle((int)TL.X, (int)TL.Y, (int)width, (int)(BR.Y - TL.Y));
            spriteBatch.Draw(Graphics.mono, b, c);
            b = new Rectangle((int)TL.X, (int)TL.Y, (int)(BR.X - TL.X), (int)width);
            spriteBatch.Draw(Graphics.mono, b, c);
            b = new Rectangle((int)BR.X - (int)width, (int)TL.Y, (int)width, (int)(BR.Y - TL.Y));
            spriteBatch.Draw(Graphics.mono, b, c);
            b = new Rectangle((int)TL.X, (int)BR.Y - (int)width, (int)(BR.X - TL.X), (int)width);
            spriteBatch.Draw(Graphics.mono, b, c);
        }


        /// <summary>
        /// Acts only in direct mouse/touch mode and only on the press frame of the first touch.
        /// Touches left of or above the tilemap viewport origin return early.
        /// </summary>
        protected void UpdateMouseDebugEvents() {
            if(!InputManager.direct_mouse_touch_interaction) return;
            bool left = InputManager.mouse_trigger_left();
            if(left) {
                if(InputManager.has_touches) {
                    if(InputManager.game_space_touches.FirstOrDefault().State==TouchLocationState.Pressed) {
                        Vector2 mouse_pos0 = InputManager.game_space_touches.FirstOrDefault().Position;
                        if(mouse_pos0.X < scene_map.spriteset.tilemap_viewport.x || mouse_pos0.Y < scene_map.spriteset.tilemap_viewport.y) return;
                        // LeftAlt clears observation and text for every event within 48 px.
                        // debug_collision stays set, but the next refresh still drops the entry
                        // because the event is no longer observed.
                        if(InputManager.keyPress(Keys.LeftAlt)) {
                            int dist = 48;
                            foreach(Game_Event ev in GameLogic.map.events.Values) {
                                float dif = (ev.screen_pos - mouse_pos0).Length();
                                if(dif < dist) {
                                    ev.debug_observed = false;
                                    ev.debug_text = false;
                                }
                            }
                        } else {
                            // Every event within 24 px flips on its own, so two nearby events in
                            // different states swap. Collision and text follow the new observed
                            // flag.
                            int dist = 24;
                            foreach(Game_Event ev in GameLogic.map.events.Values) {
                                float dif = (ev.screen_pos - mouse_pos0).Length();
                                if(dif < dist) {
                                    ev.debug_observed = !ev.debug_observed;
                                    ev.debug_collision = ev.debug_observed;
                                    ev.debug_text = ev.debug_observed;
                                }
                            }
                        }
                    }
                }
                // Runs after every left trigger, even with no touch or an unpressed one, but not
                // after the viewport early return.
                InputManager.sleep(0, 10);
            }
        }
    }
}
