/*
 * Runs the in-game pause menu shown over the map. The constructor disables map input for every
 * player, and start pauses sound and the event scheduler, locks the virtual gamepad, and builds
 * the command window, the version label and two corner icons. Each frame, update sends input to
 * whichever layer is on top: a running cheat-code procedure, the options window, the cheats list
 * and its sub-window, or a yes/no prompt. START or a tap outside closes the innermost layer. The
 * options window can start a cheat-code procedure that validates the code, decodes it into event
 * commands and runs them in a temporary interpreter. return_scene re-enables map input, and
 * terminate undoes start's pauses and disposes the sprites and viewport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.SpriteSet;
using PELRILOR.Windows;
using PELRILOR.Base;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using static PELRILOR.Scene.Scene_Map;

namespace PELRILOR.Scene
{
    public class Scene_PauseMenu : Scene_MenuBase
    {
        /// <summary>
        /// Text popup of the cheat-code procedure. It is non-null only while cheatcode_proc is
        /// waiting on it, and both update and paste_pressed check it before using it.
        /// </summary>
        Window_Pop_Text window_text_input;
        /// <summary>
        /// Root menu. rectangle_scene falls back to it, so it must exist whenever the scene
        /// updates.
        /// </summary>
        Window_PauseMenuCommand command_window;
        /// <summary>
        /// Non-null only while the options screen is open. update disposes it and reactivates the
        /// command window once it reports closed.
        /// </summary>
        Window_DB_Options options_window;
        /// <summary>
        /// Horizontal choice row that prepare_prompt creates once and reopens later.
        /// clear_all_windows nulls it so that the next prompt builds it again.
        /// </summary>
        Window_DB_HorzCommand yesno_save_window;
        /// <summary>
        /// Body of the prompt built by prepare_prompt; it sits 5 z-levels above the command window.
        /// </summary>
        Window_Base message_window;
        /// <summary>
        /// Version label bounds in render coordinates, not viewport coordinates. update compares
        /// them directly with released touch positions, and other_rectangles_scene maps them
        /// through inverse_draw_transform first.
        /// </summary>
        PELRILOR.Base.Rect rectangle_version_sprite;
        /// <summary>
        /// Reason the game cannot be saved. CannotSaveError.None allows saving.
        /// command_to_title_nosave switches it to DontSave so that command_to_title skips the save.
        /// </summary>
        Scene_Map.CannotSaveError can_save;

        /// <summary>
        /// These three bitmaps are loaded when the scene is constructed.
        /// refresh_google_play_game_sprite_bitmap swaps them on the service icon without reloading.
        /// </summary>
        Bitmap loading_bmp = GraphicCache.picture("loading");
        Bitmap google_play_game_disconnect_bmp = GraphicCache.picture("google_play_game_disconnect");
        Bitmap google_play_game_bmp = GraphicCache.picture("google_play_game");
        /// <summary>
        /// Frame counter that wraps at service_t_rotation_frame_rate. Only on the frame it wraps to
        /// 0 is the icon refreshed, and rotated by service_t_rotation_angle_delta while the service
        /// is connecting.
        /// </summary>
        int service_t_rotation;
        int service_t_rotation_frame_rate = 15;
        int service_t_rotation_angle_delta = 30;
        Sprite version_sprite;
        /// <summary>
        /// Set by resume when options were open, so that the next start reopens them; start clears
        /// it again.
        /// </summary>
        bool start_with_options;
        /// <summary>
        /// Cheats list. Its sub-window (fast travel, time skip, pick lists, debug options) lives in
        /// additional_cheats_window, and command_back always closes the innermost of the two first.
        /// </summary>
        Window_Command cheats_window;
        Window_Base additional_cheats_window;
        bool confirmed_exit_multi;
        /// <summary>
        /// Holds the background sprite and the version label at z 205, one below the menu
        /// viewport's 206, so both draw under the menu windows.
        /// </summary>
        Viewport background_viewport;
        /// <summary>
        /// Taps on the version label. A tap that arrives when the count is already
        /// touch_needed_to_activate_debug toggles debug mode: with 5 needed, taps 1 to 5 count up
        /// and the sixth toggles.
        /// </summary>
        int touch_on_version = 0;
        int touch_needed_to_activate_debug = 5;
        /// <summary>
        /// Countdown of frames without a released touch, starting from max_counter_activate_debug.
        /// While taps are pending it drops by one per such frame, and at 0 it clears the taps and
        /// restarts from 60. Taps do not restart it.
        /// </summary>
        int counter_activate_debug = 0;
        int max_counter_activate_debug = 60;

        /// <summary>
        /// Items behind the current pick list. The popup's selectedIndex is used directly as an
        /// index into this list, so the list and the popup's rows must stay in the same order.
        /// </summary>
        List<IListItem> cheats_selection_list;

        Sprite join_discord_sprite;
        /// <summary>
        /// Hit area of the icon in viewport coordinates. It is mapped with viewport.draw_transform
        /// before being tested against touch positions.
        /// </summary>
        Rectangle join_discord_rectangle;
        Sprite google_play_game_sprite;
        Rectangle google_play_game_rectangle;
        bool google_play_connected = true;
        /// <summary>
        /// Set by the service event handlers and consumed by update_service_sprites. Because of
        /// this, the icon bitmap only changes on a throttled update frame.
        /// </summary>
        bool connection_icon_dirty = false;
        Sprite hint_google_play_game;
        /// <summary>
        /// Yields this scene's own windows before the base class's windows. Fields that have not
        /// been created yet are yielded as null.
        /// </summary>
        protected override IEnumerable<Window_Base> get_all_windows()
        {
            yield return command_window;
            yield return options_window;
            yield return message_window;
            yield return yesno_save_window;
            yield return cheats_window;
            yield return additional_cheats_window;
            foreach (Window_Base w in base.get_all_windows()) yield return w;
        }
        /// <summary>
        /// Forgets only the help window and the two prompt windows. The next prepare_prompt
        /// therefore builds fresh ones instead of reopening the old ones.
        /// </summary>
        protected override void clear_all_windows()
        {
            help_window = null;
            message_window = null;
            yesno_save_window = null;
        }
        public override void resume()
        {
            // If the options screen was open when this scene was covered, the flag makes start
            // reopen it.
            if (options_window != null) start_with_options = true;
            base.resume();
        }
        public Scene_PauseMenu(int player_index, CannotSaveError can_save)
        {
            // Starts the debug-tap countdown full, so the first pending tap gets the whole window
            // of frames.
            counter_activate_debug = max_counter_activate_debug;
            this.can_save = can_save;
            this.player_index = player_index;
            // Paired with return_scene, which calls OnMapInputEnabled on every player when the
            // scene it returns to is a map.
            foreach (var player in GameLogic.players) player.OnMapInputDisabled();
        }
        /// <summary>
        /// The topmost open layer defines the scene's main area, in this order: options, then the
        /// cheat sub-window, then the cheats list, then the command window. Touches outside it
        /// count as clicks outside the menu.
        /// </summary>
        protected override Rectangle rectangle_scene { get {
            if (options_window != null) return options_window.rectangle;
            if (additional_cheats_window != null) return additional_cheats_window.rectangle;
            if (cheats_window != null) return cheats_window.rectangle;
            return command_window.rectangle; } }
        /// <summary>
        /// Extra areas where a touch does not count as outside the menu: the version label (mapped
        /// into viewport space), the options window and both corner icons.
        /// </summary>
        protected override List<Rectangle> other_rectangles_scene
        {
            get
            {
                List<Rectangle> rectangles = new List<Rectangle>();
                if (rectangle_version_sprite != null)
                {
                    var point = new Vector2(rectangle_version_sprite.x, rectangle_version_sprite.y);
                    point = Vector2.Transform(point, viewport.inverse_draw_transform);
                    rectangles.Add(new Rectangle((int)point.X, (int)point.Y, rectangle_version_sprite.width, rectangle_version_sprite.height));
                }
                if (options_window != null)
                {
                    rectangles.Add(options_window.rectangle);
                }
                if (join_discord_sprite != null)
                {
                    rectangles.Add(join_discord_rectangle);
                }
                if (google_play_game_sprite != null) {
                    rectangles.Add(google_play_game_rectangle);
                }
                return rectangles;
            }
        }
        internal override void start()
        {
            base.start();
            // The menu viewport must sit above background_viewport (205) so that the windows draw
            // over the background sprite and the version label.
            viewport.z = 206;
            background_viewport = new Viewport("background_viewport");
            background_viewport.z = 205;
            InputManager.add_virtualgamepad_lock("SCENE_LOCK");
            InputManager.on_pause_menu = true;
            background_sprite.viewport = background_viewport;
            Sound.play_ok();
            Sound.pause();
            GameLogic.event_scheduler.pause();
            // The zoom and transform must be set before anything is placed, because the icon
            // placement below maps points through viewport.inverse_draw_transform.
            if (GameLogic.options.zoom_windows)
            {
                var vp = new List<Viewport>() { viewport };
                change_viewport_zoom_and_transform(vp);
            }
            // The command window has to exist before command_options runs, since rectangle_scene
            // and prepare_prompt read it. It must also exist before the service icon, whose
            // gamepad hint uses command_window.convert_escape_characters.
            create_command_window();
            if (start_with_options)
            {
                start_with_options = false;
                command_options();
            }
            create_sprite_join_discord();
            create_sprite_google_play_game();
        }
        /// <summary>
        /// Any previous icon is disposed first so that a rebuild does not leave an orphan sprite
        /// behind.
        /// </summary>
        private void create_sprite_google_play_game()
        {
            if (google_play_game_sprite != null)
            {
                google_play_game_sprite.dispose();
                google_play_game_sprite = null;
            }
            google_play_game_sprite = Sprite.Create();
            google_play_game_sprite.viewport = viewport;
            google_play_game_sprite.visible = true;
            // The bitmap must be set before zoom and origin are computed from its size.
            refresh_google_play_game_sprite_bitmap();
            int icon_size = 48;
            if (InputManager.touch_friendly_ui)
            {
                icon_size = 72;
            }
            // The zoom scales the bitmap height to icon_size. For example, a 96 px tall bitmap
            // with the touch-friendly size of 72 gets a zoom of 0.75.
            google_play_game_sprite.zoom_x = google_play_game_sprite.zoom_y = (float)icon_size / (float)google_play_game_sprite.bitmap.height;
            google_play_game_sprite.ox = google_play_game_sprite.bitmap.width / 2;
            google_play_game_sprite.oy = google_play_game_sprite.bitmap.height / 2;
            google_play_game_sprite.z = viewport.z + 1;
            // The centre is placed 6 px in from the top-right corner using the unscaled bitmap
            // size. With render_width 1280 and a 96 px bitmap, the point is (1226, 54) before it
            // is mapped into viewport space.
            Vector2 point = new Vector2(GraphicSettings.render_width - 6 - google_play_game_sprite.bitmap.width / 2, 6 + google_play_game_sprite.bitmap.height / 2);
            if (google_play_game_sprite.viewport != null)
            {
                point = Vector2.Transform(point, google_play_game_sprite.viewport.inverse_draw_transform);
            }
            google_play_game_sprite.x = (int)point.X;
            google_play_game_sprite.y = (int)point.Y;
            // The hit rectangle is the scaled sprite box around its centred origin. With ox 48 and
            // zoom 0.5, the left edge is x - 24 and the width is width * 0.5.
            google_play_game_rectangle = new Rectangle(google_play_game_sprite.x - (int)(google_play_game_sprite.ox * google_play_game_sprite.zoom_x), google_play_game_sprite.y - (int)(google_play_game_sprite.oy * google_play_game_sprite.zoom_y), (int)(google_play_game_sprite.width * google_play_game_sprite.zoom_x), (int)(google_play_game_sprite.height * google_play_game_sprite.zoom_y));

            // The same handler serves both events; terminate removes both subscriptions.
            GameLogic.serviceprovider.handleConnectingChanged += Serviceprovider_handleConnectedChanged;
            GameLogic.serviceprovider.handleConnectedChanged += Serviceprovider_handleConnectedChanged;

            if (hint_google_play_game != null)
            {
                hint_google_play_game.dispose();
                hint_google_play_game = null;
            }

            // A button hint is drawn only when player 1's preferred input is a gamepad. It shows
            // the glyph of the Y command, which update uses to toggle the connection.
            if (InputManager.favoriteInput[0] == InputMode.Gamepad)
            {
                string display_key = GameTextHelper.convert_hotkey(player_index, Command.Y);
                hint_google_play_game = Sprite.Create();
                // The hint is rendered into a 24x24 bitmap and placed 12 px below the icon centre.
                var screen_bitmap = new AdvancedBitmap(24, 24);
                screen_bitmap.begin_batch();
                screen_bitmap.clear();
                var str = command_window.convert_escape_characters(display_key);
                TextPos text_position = screen_bitmap.measure_text_ex(str);
                screen_bitmap.draw_text_ex(0, 0, str, screen_bitmap.width, screen_bitmap.height, 1);
                screen_bitmap.end_batch();

                hint_google_play_game.viewport = viewport;
                hint_google_play_game.bitmap = screen_bitmap;
                hint_google_play_game.y = (int)point.Y + 12;
                hint_google_play_game.z = viewport.z + 1;
                hint_google_play_game.x = (int)point.X;
            }
        }

        /// <summary>
        /// The bitmap is not swapped here; the dirty flag leaves that to update_service_sprites.
        /// </summary>
        private void Serviceprovider_handleConnectedChanged()
        {
            connection_icon_dirty = true;
            if (GameLogic.serviceprovider.IsConnected)
            {
                // The cloud save metadata request runs on a separate task so that the event
                // handler does not wait for it.
                Task.Factory.StartNew(() => GameLogic.serviceprovider.GetCloudSaveMetadata(onCloudMetadataReceived, true));
            }
        }

        private void onCloudMetadataReceived()
        {
        }

        /// <summary>
        /// Picks the icon by priority: the loading bitmap while connecting, then the disconnected
        /// bitmap, then the connected one. The angle is reset first because only the loading bitmap
        /// is ever rotated.
        /// </summary>
        private void refresh_google_play_game_sprite_bitmap()
        {
            if (google_play_game_sprite == null) return;
            google_play_game_sprite.angle = 0.0f;
            if (GameLogic.serviceprovider.IsConnecting)
            {
                google_play_game_sprite.bitmap = loading_bmp;
                return;
            }

            if (!GameLogic.serviceprovider.IsConnected)
            {
                google_play_game_sprite.bitmap = google_play_game_disconnect_bmp;
                return;
            }

            google_play_game_sprite.bitmap = google_play_game_bmp;
        }

        private void create_sprite_join_discord()
        {
            if (join_discord_sprite != null)
            {
                join_discord_sprite.dispose();
                join_discord_sprite = null;
            }

            // In TV mode the sprite stays null. Every later use checks for null, so the icon and
            // its hit area simply do not exist.
            if (ApplicationSettings.TVMode)
            {
                return;
            }
            join_discord_sprite = Sprite.Create();
            join_discord_sprite.viewport = viewport;
            join_discord_sprite.visible = true;
            join_discord_sprite.bitmap = GraphicCache.picture("discord");
            int icon_size = 48;
            if (InputManager.touch_friendly_ui)
            {
                icon_size = 64;
            }
            join_discord_sprite.zoom_x = join_discord_sprite.zoom_y = (float)icon_size / (float)join_discord_sprite.bitmap.height;
            // The origin is the bottom-right corner, so the x/y set below pin the icon 6 px in
            // from the bottom-right of the render area.
            join_discord_sprite.ox = join_discord_sprite.width;
            join_discord_sprite.oy = join_discord_sprite.height;
            join_discord_sprite.z = viewport.z + 1;
            Vector2 point = new Vector2(GraphicSettings.render_width - 6, GraphicSettings.render_height - 6);
            if (join_discord_sprite.viewport != null)
            {
                point = Vector2.Transform(point, join_discord_sprite.viewport.inverse_draw_transform);
            }
            join_discord_sprite.x = (int)point.X;
            join_discord_sprite.y = (int)point.Y;
            // Same rectangle formula as the service icon. With the origin at full width and
            // height, the rectangle extends up and left from the anchor point.
            join_discord_rectangle = new Rectangle(join_discord_sprite.x - (int)(join_discord_sprite.ox * join_discord_sprite.zoom_x), join_discord_sprite.y - (int)(join_discord_sprite.oy * join_discord_sprite.zoom_y), (int)(join_discord_sprite.width * join_discord_sprite.zoom_x), (int)(join_discord_sprite.height * join_discord_sprite.zoom_y));
        }
        /// <summary>
        /// Sets each viewport's zoom from either the touch-zoom rule or the user's window zoom
        /// option. It then rebuilds the draw transform, which both the sprite placement and the
        /// touch hit tests depend on.
        /// </summary>
        protected void change_viewport_zoom_and_transform(List<Viewport> viewports)
        {
            foreach (var viewport in viewports)
            {
                if (InputManager.touch_zoom_ui)
                {
                    viewport.zoom = GraphicSettings.render_height / GraphicSettings.original_menu_height;
                }
                else 
                { 
                    viewport.zoom = GameLogic.options.zoom_f_wind;
                }
                viewport.update_draw_transform();
            }
        }
        /// <summary>
        /// Sends one frame of input to exactly one layer. The order is: running procedure, service
        /// toggle, START or outside tap, cheat windows, options lifecycle, then touch release
        /// handling. Several branches return early so that a press is consumed once.
        /// </summary>
        internal override void update()
        {
            // While the cheat-code procedure runs, the command window is kept inactive during
            // base.update so that it ignores input. Only the text popup receives cursor and
            // handling updates.
            if (ProcedureManager.Running)
            {
                command_window.active = false;
                base.update();
                if (window_text_input != null && window_text_input.active)
                {
                    update_cursor_movement();
                    update_handling();
                }
                command_window.active = true;
                return;
            }
            // On a gamepad, Y toggles the online service connection, matching the hint drawn under
            // the icon.
            if (InputManager.favoriteInput[0] == InputMode.Gamepad)
            {
                if (InputManager.trigger(player_index, Command.Y))
                {
                    if (GameLogic.serviceprovider.IsConnected)
                    {
                        GameLogic.serviceprovider.Disconnect();
                    }
                    else
                    {
                        GameLogic.serviceprovider.UserExplicitConnect();
                    }
                }
            }
            // clicked_outside_window is set by a touch release on an earlier frame. It is consumed
            // here as if START had been pressed.
            if (InputManager.trigger(player_index, Command.START) || clicked_outside_window)
            {
                clicked_outside_window = false;
                // Closes only the innermost layer. If the command window is active the menu is
                // left; if options are focused they are cancelled; if a cheat window is focused
                // command_back pops it.
                if (command_window.active)
                {
                    Sound.play_cancel();
                    return_scene();
                }
                else if (options_window != null && options_window.selected)
                {
                    options_window.on_cancel_pressed();
                }
                else if (additional_cheats_window != null && additional_cheats_window.selected && additional_cheats_window.active || cheats_window != null && cheats_window.selected)
                {
                    command_back();
                }
                base.update();
                return;
            }
            base.update();
            update_service_sprites();
            if (cheats_window != null || additional_cheats_window != null)
            {
                update_cursor_movement();
                if (update_handling()) return;
            }
            // update_sequence_unlock comes from the base class and runs on every frame that
            // reaches this point.
            update_sequence_unlock();
            if (options_window != null)
            {
                // Tracks the options window's open and close animation. When it is fully open, the
                // command window is deactivated and pause is disabled. When it is fully closed,
                // and no scene change is under way, it is disposed and the menu regains focus.
                if (options_window.is_open && command_window.active)
                {
                    command_window.deactivate();
                    InputManager.disablePause();
                }
                else if (options_window.is_close && !command_window.active && !scene_changing)
                {
                    options_window.dispose();
                    options_window = null;
                    // Focus goes back to the command window only when a cheats list is not holding
                    // it.
                    if (cheats_window == null || !cheats_window.active) command_window.activate(true);
                    InputManager.enablePause();
                }
                else if (options_window.active || options_window.popup_selected)
                {
                    if (update_handling()) return;
                    update_cursor_movement();
                }
            }
            update_mouse_touch_movement();
            //More than one touch release may happen simultaneously, but we are dealing with 1 per frame at most
            if (InputManager.touch_release_left(out releasedTouch) && !InputManager.sleeping(player_index))
            {
                if (!InputManager.has_touches) return;

                Vector2 point = releasedTouch.Position;
                // rectangle_version_sprite is in render coordinates, which matches the raw touch
                // position used here.
                if (rectangle_version_sprite != null && rectangle_version_sprite.contains(point))
                {
                    if (touch_on_version >= touch_needed_to_activate_debug)
                    {
                        var version_point = new Vector2(rectangle_version_sprite.x, rectangle_version_sprite.y);
                        version_point = Vector2.Transform(version_point, viewport.inverse_draw_transform);
                        // The debug toggle is anchored 24 px above the label's top-left corner, in
                        // viewport coordinates.
                        activate_deactivate_debug_mode((int)version_point.X, (int)version_point.Y - 24);
                        touch_on_version = 0;
                    }
                    else
                    {
                        touch_on_version++;
                    }
                }
                else
                {
                    touch_on_version = 0;
                }
                // If the released touch started inside the menu area, the release is ignored. An
                // outside click needs the press and the release both outside.
                bool first_touch_outside = false;
                foreach (TouchLocation t in first_touches)
                {
                    if (t.Id == releasedTouch.Id)
                    {
                        if (click_outside_rect(t.Position))
                        {
                            first_touch_outside = true;
                        }
                        else {
                            return;
                        }
                    }
                }
                
                Control.last_finalized_forced = true;
                if (click_outside_rect(point) && InputManager.direct_mouse_touch_interaction)
                {
                    // The release must also fall strictly inside the render area. The click itself
                    // is acted on next frame through the START branch, and the 20-frame input
                    // sleep keeps the same touch from also reaching other controls.
                    if (first_touch_outside && point.X > 0 && point.Y > 0 && point.X < GraphicSettings.render_width && point.Y < GraphicSettings.render_height)
                    {
                        clicked_outside_window = true;
                        InputManager.sleep(player_index, 20);
                    }
                }
            }
            else
            {
                // Frames without a usable release run down the countdown, so scattered taps do not
                // add up toward debug mode forever.
                if (touch_on_version > 0)
                {
                    if (counter_activate_debug == 0)
                    {
                        touch_on_version = 0;
                        counter_activate_debug = max_counter_activate_debug;
                    }
                    else {
                        counter_activate_debug--;
                    }
                }
            }
        }

        private void update_service_sprites()
        {
            // With a frame rate value of 15, the counter goes 1 to 14, then 0. Refresh and
            // rotation therefore happen once every 15 frames, and a connecting icon turns 30 per
            // step.
            service_t_rotation = (1 + service_t_rotation) % service_t_rotation_frame_rate;
            if (service_t_rotation == 0)
            {
                if (connection_icon_dirty)
                {
                    refresh_google_play_game_sprite_bitmap();
                    connection_icon_dirty = false;
                }
                if (GameLogic.serviceprovider.IsConnecting)
                {
                    google_play_game_sprite.angle += service_t_rotation_angle_delta;
                }
            }
        }

        /// <summary>
        /// Builds the root menu and the version label. The command window decides which commands
        /// exist, so optional handlers are bound only when has_command finds them. Player 0 gets
        /// save, quit-without-save and error report, while other players get disconnect.
        /// </summary>
        public void create_command_window()
        {
            // The second argument tells the window whether saving is possible.
            command_window = new Window_PauseMenuCommand(player_index, can_save == CannotSaveError.None);
            command_window.set_handler(":resume", return_scene);
            command_window.set_handler(":options", command_options);
            // When saving is blocked, returning to the title first asks for confirmation with the
            // reason from error_string.
            if (can_save == CannotSaveError.None)
            {
                command_window.set_handler(":to_title", command_to_title);
            }
            else
            {
                command_window.set_handler(":to_title", command_window_confirm_quit);
            }
            command_window.set_handler(":to_background", command_background);
            command_window.set_handler(":cancel", return_scene);
            if (command_window.has_command(":cheats")) command_window.set_handler(":cheats", command_cheats);

            if (player_index == 0)
            {
                if (command_window.has_command(":save"))
                {
                    command_window.set_handler(":save", command_save);
                }
                if (command_window.has_command(":to_title_nosave"))
                {
                    command_window.set_handler(":to_title_nosave", command_to_title_nosave);
                }
                if (command_window.has_command(":report_error"))
                {
                    command_window.set_handler(":report_error", command_report_error);
                }
            }
            else
            {
                if (command_window.has_command(":disconnect_player"))
                {
                    command_window.set_handler(":disconnect_player", command_disconnect);
                }
            }

            command_window.viewport = viewport;
            WindowManager.Select(player_index, command_window);

            version_sprite = Sprite.Create_Label(null, DataBase.ApplicationFullVersionText, new PELRILOR.Base.Color(0f, 0f, 0f, 0f), true, 24);
            // The label goes on background_sprite's viewport, which start has already moved to
            // background_viewport, so it draws under the menu.
            version_sprite.viewport = background_sprite.viewport;
            version_sprite.ox = 0;
            // The origin is bottom-left, so the label hugs the bottom edge 6 px from the left. Its
            // rectangle therefore starts one label height above render_height.
            version_sprite.oy = version_sprite.height;
            version_sprite.x = 6;
            version_sprite.y = GraphicSettings.render_height;
            version_sprite.z = background_sprite.z + 1;
            var point = new Vector2(version_sprite.x, version_sprite.y - version_sprite.height);
            rectangle_version_sprite = new PELRILOR.Base.Rect((int)point.X, (int)point.Y, version_sprite.width, version_sprite.height);
        }

        /// <summary>
        /// Tracks touches by Id so that an icon acts only on the release of a touch whose press
        /// this method saw. Released touches are dropped, moved touches replace their stored entry,
        /// and a new press becomes the only first touch.
        /// </summary>
        protected override void update_mouse_touch_movement()
        {
            // After an outside click, and whenever there are no touches, all tracking is dropped
            // so stale ids cannot match later.
            if (clicked_outside_window)
            {
                first_touches.Clear();
                old_touches.Clear();
                return;
            }
            if (InputManager.game_space_touches.Count() == 0)
            {
                first_touches.Clear();
                old_touches.Clear();
                return;
            }
            foreach (TouchLocation touch in InputManager.game_space_touches)
            {
                if (touch.State != TouchLocationState.Invalid)
                {
                    for (int i = 0; i < old_touches.Count; i++)
                    {
                        TouchLocation old_state = old_touches[i];
                        if (old_state.Id == touch.Id)
                        {
                            if (touch.State == TouchLocationState.Released)
                            {
                                if (join_discord_sprite != null)
                                {
                                    if (join_discord_sprite.visible)
                                    {
                                        // The icon rectangle is in viewport coordinates. It is
                                        // mapped forward with draw_transform into the space of the
                                        // touch positions before the hit test.
                                        PELRILOR.Base.Rect join_discord_rect = new PELRILOR.Base.Rect(join_discord_rectangle);
                                        join_discord_rect.transform(viewport.draw_transform);
                                        if (join_discord_rect.contains(touch.Position))
                                        {
                                            string url = "https://chat.example/invite";
                                            GameServices.open_http(url);
                                        }
                                    }
                                }
                                if (google_play_game_sprite != null)
                                {
                                    if (google_play_game_sprite.visible)
                                    {
                                        PELRILOR.Base.Rect google_play_game_rect = new PELRILOR.Base.Rect(google_play_game_rectangle);
                                        google_play_game_rect.transform(viewport.draw_transform);
                                        if (google_play_game_rect.contains(touch.Position))
                                        {
                                            if (GameLogic.serviceprovider.IsConnected)
                                            {
                                                GameLogic.serviceprovider.Disconnect();
                                            }
                                            else
                                            {
                                                GameLogic.serviceprovider.UserExplicitConnect();
                                            }
                                        }
                                    }
                                }

                                // The entry is removed while looping by index, so i is stepped
                                // back to avoid skipping the next element.
                                old_touches.Remove(old_state);
                                i--;
                            }
                            else
                            {
                                // TouchLocation is a struct, so the stored copy is replaced to
                                // keep the latest position.
                                if (old_state.Position != touch.Position)
                                {
                                    old_touches.Remove(old_state);
                                    old_touches.Add(touch);
                                }
                            }
                        }
                    }
                    // A new press restarts first_touches with just this touch. update reads it to
                    // tell whether a released touch began outside the menu.
                    if (touch.State == TouchLocationState.Pressed)
                    {
                        old_touches.Add(touch);
                        first_touches.Clear();
                        first_touches.Add(touch);
                    }
                }
            }
        }

        private void command_cheats()
        {
            // The corner icon is hidden while the cheats list is open; command_back shows it
            // again.
            if (join_discord_sprite != null) join_discord_sprite.visible = false;
            // Any leftover sub-window is dropped so that a reopened cheats list starts without
            // one.
            if (additional_cheats_window != null)
            {
                additional_cheats_window.dispose();
                additional_cheats_window = null;
            }
            WindowCommand[] commands = new WindowCommand[] {
                new WindowCommand(Vocab.get("Auto_win"), ":auto_win"),
                new WindowCommand(Vocab.get("Max_stats"), ":max_stats"),
                new WindowCommand(Vocab.get("Crafting"), ":crafting"),
                new WindowCommand(Vocab.get("Variables"), ":variables"),
                new WindowCommand(Vocab.get("Switches"), ":switches"),
                new WindowCommand(Vocab.get("Fast Travel"), ":fast_travel"),
                new WindowCommand(Vocab.get("Spawn Event"), ":spawn_event"),
                new WindowCommand(Vocab.get("Give ITEM"), ":give_item"),
                new WindowCommand(Vocab.get("Time Skip"), ":fast_time"),
                new WindowCommand(Vocab.get("Craft all"), ":activate_mode_craft_all"),
                new WindowCommand(Vocab.get("Add Talent"), ":add_talent"),
                new WindowCommand(Vocab.get("Debug Options"), ":debug_options"),
                new WindowCommand(Vocab.get("Back"), ":cancel"),
            };
            // Height is 30 px per row plus 12. For these 13 commands that is 13 * 30 + 12 = 402.
            cheats_window = new Window_Command(0, 0, 250, commands.Length * 30 + 12, commands, player_index);
            cheats_window.set_handler(":cancel", command_back);
            cheats_window.set_handler(":auto_win", auto_win);
            cheats_window.set_handler(":crafting", crafting);
            cheats_window.set_handler(":variables", ToggleVariables);
            cheats_window.set_handler(":switches", ToggleSwitches);
            cheats_window.set_handler(":spawn_event", SpawnEvent);
            cheats_window.set_handler(":give_item", GiveItem);
            cheats_window.set_handler(":fast_travel", fast_travel);
            cheats_window.set_handler(":fast_time", fast_time);
            cheats_window.set_handler(":max_stats", max_stats);
            cheats_window.set_handler(":add_talent", GiveTalent);
            cheats_window.set_handler(":debug_options", debug_options);
            cheats_window.set_handler(":activate_mode_craft_all", activate_mode_craft_all);
            // When achievements are missing, the cheats list still opens; the problem is only
            // logged.
            if (GameLogic.achievements != null)
            {
                cheats_window.set_handler(":reset_achievement", GameLogic.achievements.onAchievementResetChoose);
            }
            else 
            {
                MyDebug.LogMessage(LogType.Error, $"achievements is null in command_cheats in ScenePause menu");
            }
            cheats_window.center();
            cheats_window.viewport = viewport;
            cheats_window.z = viewport.z + 1;
            cheats_window.activate(true);
            cheats_window.update_scrollbar();
        }

        /// <summary>
        /// Flips the craft-all flag, keeps the cheats list focused, and shows the new value as
        /// feedback for 1.5.
        /// </summary>
        private void activate_mode_craft_all()
        {
            if (GameLogic.temp.activate_mode_craft_all)
            {
                GameLogic.temp.activate_mode_craft_all = false;
            }
            else
            {
                GameLogic.temp.activate_mode_craft_all = true;
            }
            cheats_window.activate(true);
            cheats_window.show_feedback(string.Format("Craft all is {0}", GameLogic.temp.activate_mode_craft_all), 1.5f);
        }

        private void crafting()
        {
            // The menu is left first, and the crafting layer is then added on top of whichever
            // scene is current after that.
            return_scene();
            Crafting.debug_mode = true;
            SceneLayer_Base_Linearized crafting_layer = SceneManager.create_crafting_layer(player_index, false, false);
            SceneManager.add_layer(crafting_layer);
        }

        /// <summary>
        /// Bound to the debug options entry of the same name. It raises an exception straight out
        /// of the menu handler.
        /// </summary>
        private void throw_exception()
        {
            throw new Exception("Test Exception");
        }

        /// <summary>
        /// Opens the destination list as the cheats sub-window. Every destination is bound to
        /// travel_to, which reads the selected symbol to pick the target. Height for these 15 rows
        /// is 15 * 30 + 12 = 462.
        /// </summary>
        private void fast_travel()
        {
            WindowCommand[] commands = new WindowCommand[] {
                new WindowCommand(Vocab.get("Torre Destino"), ":torre_destino"),
                new WindowCommand(Vocab.get("Faro A"), ":faroA"),
                new WindowCommand(Vocab.get("Faro B"), ":faroB"),
                new WindowCommand(Vocab.get("Faro Guardiano"), ":faro_guardiano"),
                new WindowCommand(Vocab.get("Shaman"), ":shaman"),
                new WindowCommand(Vocab.get("Guardiano Tropicale"), ":guardiano_tropicale"),
                new WindowCommand(Vocab.get("Guardiano Nordica"), ":guardiano_nordica"),
                new WindowCommand(Vocab.get("Oracolo"), ":oracolo"),
                new WindowCommand(Vocab.get("Orafo"), ":orafo"),
                new WindowCommand(Vocab.get("Geologo"), ":geologo"),
                new WindowCommand(Vocab.get("Casa Tro"), ":casa1"),
                new WindowCommand(Vocab.get("Casa Med"), ":casa2"),
                new WindowCommand(Vocab.get("Casa Nor"), ":casa3"),
                new WindowCommand(Vocab.get("Sab Island"), ":sabisland"),
                new WindowCommand(Vocab.get("Back"), ":back"),
            };
            Window_Command window_fasttravel = new Window_Command(0, 0, 250, commands.Length * 30 + 12, commands, player_index);
            window_fasttravel.set_handler(":back", command_back);
            window_fasttravel.set_handler(":torre_destino", travel_to);
            window_fasttravel.set_handler(":faroA", travel_to);
            window_fasttravel.set_handler(":faroB", travel_to);
            window_fasttravel.set_handler(":faro_guardiano", travel_to);
            window_fasttravel.set_handler(":shaman", travel_to);
            window_fasttravel.set_handler(":guardiano_tropicale", travel_to);
            window_fasttravel.set_handler(":guardiano_nordica", travel_to);
            window_fasttravel.set_handler(":oracolo", travel_to);
            window_fasttravel.set_handler(":orafo", travel_to);
            window_fasttravel.set_handler(":geologo", travel_to);
            window_fasttravel.set_handler(":casa1", travel_to);
            window_fasttravel.set_handler(":casa2", travel_to);
            window_fasttravel.set_handler(":sabisland", travel_to);
            window_fasttravel.set_handler(":casa3", travel_to);
            window_fasttravel.center();
            window_fasttravel.z = cheats_window.z + 1;
            window_fasttravel.viewport = viewport;
            window_fasttravel.activate(true);
            window_fasttravel.update_scrollbar();
            additional_cheats_window = window_fasttravel;
        }

        /// <summary>
        /// Each label shows the setting's value at the moment the window is built. Every toggle
        /// calls command_back to close the window, so reopening it is what shows the new value.
        /// </summary>
        private void debug_options()
        {
            WindowCommand[] commands = new WindowCommand[] {
                new WindowCommand($"Disable Achievement Provider : {DebugSettings.disable_achievement_provider}", ":disable_achievement_provider"),
                new WindowCommand($"Disable Achievement Saving : {DebugSettings.disable_achievement_saving}", ":disable_achievement_saving"),
                new WindowCommand($"Show Achievement State : {DebugSettings.show_achievement_state}", ":show_achievement_state"),
                new WindowCommand($"Alternative Storage : {DebugSettings.force_alternative_storage_system}", ":force_alternative_storage_system"),
                new WindowCommand(Vocab.get("Throw Exception"), ":throw_exception"),
                new WindowCommand(Vocab.get("Back"), ":back"),
            };
            Window_Command window_debug_options = new Window_Command(0, 0, 250, commands.Length * 30 + 12, commands, player_index);
            window_debug_options.set_handler(":back", command_back);
            window_debug_options.set_handler(":disable_achievement_provider", () => { DebugSettings.disable_achievement_provider = !DebugSettings.disable_achievement_provider; command_back(); });
            window_debug_options.set_handler(":disable_achievement_saving", () => { DebugSettings.disable_achievement_saving = !DebugSettings.disable_achievement_saving; command_back(); });
            window_debug_options.set_handler(":show_achievement_state", () => { DebugSettings.show_achievement_state = !DebugSettings.show_achievement_state; command_back(); });
            window_debug_options.set_handler(":force_alternative_storage_system", force_alternative_storage_system_toggle);
            window_debug_options.set_handler(":throw_exception", throw_exception);
            window_debug_options.center();
            window_debug_options.z = cheats_window.z + 1;
            window_debug_options.viewport = viewport;
            window_debug_options.activate(true);
            window_debug_options.update_scrollbar();
            additional_cheats_window = window_debug_options;
        }

        /// <summary>
        /// The save manager is reinitialised right after the flag flips so that the storage choice
        /// takes effect without a restart.
        /// </summary>
        private void force_alternative_storage_system_toggle()
        {
            DebugSettings.force_alternative_storage_system = !DebugSettings.force_alternative_storage_system;
            DoomAndDestiny3.Platform.InitializeSaveManager();
            command_back();
        }

        /// <summary>
        /// Adds hours - 1 to variable 2 and reserves a common event. It then closes the time
        /// sub-window and hands focus and selection back to the cheats list.
        /// </summary>
        void skip_time(int hours)
        {
            GameLogic.variables[2] = GameLogic.variables[2] + hours - 1;
            GameLogic.temp.reserve_common_event(0, 1, 0, -1, -1);
            additional_cheats_window.deactivate();
            additional_cheats_window.dispose();
            additional_cheats_window = null;
            cheats_window.activate(true);
            WindowManager.Select(player_index, cheats_window);
        }

        /// <summary>
        /// Works out how many hours to pass to skip_time from variable 46 and variable 2. An equal
        /// or earlier target day is pushed a week ahead. For example, current 5 and target 1 give
        /// target 8, so delta is 3 * 24 - variables[2] + 6; with variable 2 at 10 that is 68.
        /// </summary>
        void set_week_day(int desired_day)
        {
            int curr_day = GameLogic.variables[46];
            if (curr_day >= desired_day) desired_day += 7;
            int delta_hours = (desired_day - curr_day) * 24 - GameLogic.variables[2] + 6;
            skip_time(delta_hours);
        }

        /// <summary>
        /// Each row carries its own action, so unlike the other sub-windows no set_handler calls
        /// are needed.
        /// </summary>
        private void fast_time()
        {
            WindowActionCommand[] commands = new WindowActionCommand[] {

                new WindowActionCommand(Vocab.get("+2 ore"), () => skip_time(2)),
                new WindowActionCommand(Vocab.get("+4 ore"), () => skip_time(4)),
                new WindowActionCommand(Vocab.get("+8 ore"), () => skip_time(8)),
                new WindowActionCommand(Vocab.get("+16 ore"), () => skip_time(16)),
                new WindowActionCommand(Vocab.get("+1 gg"), () => skip_time(24)),
                new WindowActionCommand(Vocab.get("+2 gg"), () => skip_time(48)),
                new WindowActionCommand(Vocab.get("+7 gg"), () => skip_time(24*7)),
                new WindowActionCommand(Vocab.get("+14 gg"), () => skip_time(24*7*2)),
                new WindowActionCommand(Vocab.get("Prossimo LUN"), () => set_week_day(0)),
                new WindowActionCommand(Vocab.get("Prossimo MAR"), () => set_week_day(1)),
                new WindowActionCommand(Vocab.get("Prossimo MER"), () => set_week_day(2)),
                new WindowActionCommand(Vocab.get("Prossimo GIO"), () => set_week_day(3)),
                new WindowActionCommand(Vocab.get("Prossimo VEN"), () => set_week_day(4)),
                new WindowActionCommand(Vocab.get("Prossimo SAB"), () => set_week_day(5)),
                new WindowActionCommand(Vocab.get("Prossimo DOM"), () => set_week_day(6)),
            };
            Window_ActionCommand window_fasttime = new Window_ActionCommand(0, 0, commands, player_index);
            window_fasttime.center();
            window_fasttime.z = cheats_window.z + 1;
            window_fasttime.viewport = viewport;
            window_fasttime.activate(true);
            window_fasttime.update_scrollbar();
            additional_cheats_window = window_fasttime;
        }

        /// <summary>
        /// Refuses to move anyone while any player is busy or in battle by throwing, which is not
        /// caught here. A player who is already transferring, or who has a visible message, only
        /// hears the cancel sound and nothing is reserved.
        /// </summary>
        public void transfer(int dest_island_id, int dest_map_id, int dest_filter_id, int dx, int dy, int dz)
        {
            foreach (Game_Player p in GameLogic.players) if (p.busy || p.party.in_battle) throw new Exception("Cannot transfer while another player is in a menu or in battle");
            if (player.transferring || GameLogic.messages[player_index].visible)
            {
                Sound.play_cancel();
                return;
            }
            MyDebug.WriteLine(string.Format("--Transferring to I{0}:M{1} filter:{2}", dest_island_id, dest_map_id, dest_filter_id), MyDebug.LogFlags.General);
            // The transfer is only reserved on the player. It happens later in the map's own
            // update.
            player.reserve_transfer(dest_island_id, dest_map_id, dest_filter_id, dx, dy, dz, 2, Game_Player.TransferType.HardChange);
        }
        /// <summary>
        /// Maps the selected symbol of the fast-travel list to fixed destination arguments. A
        /// symbol with no case reserves nothing but still closes the menus.
        /// </summary>
        protected void travel_to()
        {
            Window_Command tp_cheats = (Window_Command)additional_cheats_window;
            switch (tp_cheats.current_symbol)
            {
                
                case ":torre_destino":
                    transfer(13, 10, 0, 36, 32, 9);
                    break;

                case ":faroA":
                    transfer(27, 10, 0, 59, 65, 9);
                    break;
                case ":faroB":
                    transfer(38, 10, 0, 79, 82, 0);
                    break;
                case ":faro_guardiano":
                    transfer(41, 10, 0, 78, 92, 3);
                    break;
                case ":shaman":
                    transfer(45, 10, 0, 73, 74, 3);
                    break;
                case ":guardiano_tropicale":
                    transfer(48, 10, 0, 76, 88, 0);
                    break;
                case ":guardiano_nordica":
                    transfer(31, 10, 0, 83, 90, 1);
                    break;
                case ":oracolo":
                    transfer(94, 10, 0, 83, 90, 1);
                    break;
                case ":orafo":
                    transfer(95, 10, 0, 83, 90, 1);
                    break;
                case ":geologo":
                    transfer(96, 10, 0, 83, 90, 1);
                    break;
                case ":casa1":
                    transfer(100, 10, 0, 83, 90, 1);
                    break;
                case ":casa2":
                    transfer(101, 10, 0, 83, 90, 1);
                    break;
                case ":sabisland":
                    transfer(69, 10, 0, 11, 12, 1);
                    break;
                case ":casa3":
                    transfer(102, 10, 0, 83, 90, 1);
                    break;
            }
            // The first command_back closes the fast-travel list, the second closes the cheats
            // list, and return_scene leaves the menu so the reserved transfer can run on the map.
            command_back(); command_back(); return_scene();
        }

        protected void SpawnEvent()
        {
            // Only non-null templates with a name are listed. Their order here is the order of the
            // popup rows that doSpawnEvent indexes.
            cheats_selection_list = DataBase.event_templates.Where(x => x != null && !string.IsNullOrEmpty(x.name)).Select(x => (IListItem)x).ToList();
            // The popup height is 540 divided by the viewport zoom, so the zoomed window stays
            // about 540 px tall on screen.
            Window_Pop_List window_pop_event = new Window_Pop_List("Event", 250, (int)(540 / viewport.zoom), cheats_selection_list.Select(x => x.list_name).ToList(), 1, cheats_selection_list, null, true);
            window_pop_event.ok_clicked += doSpawnEvent;
            window_pop_event.cancel_clicked += command_back;
            window_pop_event.center();
            window_pop_event.z = cheats_window.z + 1;
            window_pop_event.viewport = viewport;
            window_pop_event.activate(true);
            WindowManager.Select(player_index, window_pop_event);
            window_pop_event.tab_pressed();
            additional_cheats_window = window_pop_event;
        }

        protected void GiveItem()
        {
            cheats_selection_list = DataBase.items.Where(x => x != null && !string.IsNullOrEmpty(x.name)).Select(x => (IListItem)x).ToList();
            Window_Pop_List window_pop_event = new Window_Pop_List("Item", 250, 500, cheats_selection_list.Select(x => x.list_name).ToList(), 1, cheats_selection_list, null, true);
            window_pop_event.ok_clicked += doGiveItem;
            window_pop_event.cancel_clicked += command_back;
            window_pop_event.center();
            window_pop_event.z = cheats_window.z + 1;
            window_pop_event.viewport = viewport;
            window_pop_event.activate(true);
            WindowManager.Select(player_index, window_pop_event);
            window_pop_event.tab_pressed();
            additional_cheats_window = window_pop_event;
        }

        protected void GiveTalent()
        {
            // The talent with list_id 0 is kept even without a name, and talent_sorter puts it
            // first. The first row is then relabelled "Remove all talents", and doGiveTalent
            // treats index 0 as a respec.
            cheats_selection_list = DataBase.talents.Where(x => x != null && (!string.IsNullOrEmpty(x.name) || x.list_id == 0)).Select(x => (IListItem)x).OrderBy(talent_sorter).ToList();
            // Each row reads id:[parameter term:unlock level] followed by the coloured name. The
            // term is taken from the system parameter terms at param_index + 12.
            var filtered_strings = cheats_selection_list.Select(x => x as Talent).Select(x => $"{x.id}:[{DataBase.system.terms.@params[x.param_index+12]}:{x.level_to_unlock}] {x.ToStringEx(ListDisplayMode.IconColoredName)}").ToList();
            filtered_strings[0] = $"Remove all talents";
            Window_Pop_List window_pop_event = new Window_Pop_List("Talent", 512, 500, filtered_strings, 1, cheats_selection_list, null, true);
            window_pop_event.show_descriptions_on_select = true;
            window_pop_event.ok_clicked += doGiveTalent;
            window_pop_event.cancel_clicked += command_back;
            window_pop_event.center();
            window_pop_event.z = cheats_window.z + 1;
            window_pop_event.viewport = viewport;
            window_pop_event.activate(true);
            WindowManager.Select(player_index, window_pop_event);
            window_pop_event.tab_pressed();
            additional_cheats_window = window_pop_event;
        }

        /// <summary>
        /// Sort key that groups talents by parameter and then by unlock level, with list_id 0
        /// always first at -1. For example, param 2 at level 5 gives 2005, while level 12 gives
        /// 2012 + 100000 = 102012. Every talent above level 10 therefore sorts after all the
        /// others.
        /// </summary>
        private int talent_sorter(IListItem arg)
        {
            var talent = arg as Talent;
            if (talent.list_id == 0) return -1;
            return talent.param_index * 1000 + talent.level_to_unlock + (talent.level_to_unlock > 10 ? 100000 : 0);
        }

        /// <summary>
        /// Works on the current leader (player.actor) and keeps the popup open with feedback so
        /// that several talents can be added in a row.
        /// </summary>
        private void doGiveTalent()
        {
            Sound.play_ok();
            var win = additional_cheats_window as Window_Pop_List;
            var selectedIndexUnfiltered = win.selectedIndex;
            var t1 = cheats_selection_list[selectedIndexUnfiltered] as Talent;

            if (selectedIndexUnfiltered == 0)
            {
                player.actor.respec();
                win.activate(true);
                win.show_feedback("Talents reset to current leader", 1.5f);
                return;
            }
            player.actor.add_talent(t1.id);

            win.activate(true);
            win.show_feedback($"Talent {t1} added to current leader", 1.5f);

        }

        /// <summary>
        /// Spawns the chosen template two tiles ahead of the player. Direction 2 adds to Y, 4
        /// subtracts from X, 6 adds to X and 8 subtracts from Y, and any other value spawns on the
        /// player's tile.
        /// </summary>
        private void doSpawnEvent()
        {
            Window_Pop_List window = (Window_Pop_List)additional_cheats_window;
            Game_Player p = player;
            Vector2 c = new Vector2(p.x, p.y);
            switch (p.direction)
            {
                case 2:
                    c.Y += 2;
                    break;
                case 4:
                    c.X -= 2;
                    break;
                case 6:
                    c.X += 2;
                    break;
                case 8:
                    c.Y -= 2;
                    break;
            }
            IListItem sel_item = cheats_selection_list[window.selectedIndex];
            GameLogic.map.gameplay_addEvent(sel_item.list_id, 0, c.X, c.Y, p.z, null, true);
            // Holding SHIFT keeps the list open for repeated spawns. Otherwise both cheat layers
            // close and the menu is left so the event can be seen.
            if (InputManager.press(player_index, Command.SHIFT))
            {
                WindowManager.Select(player_index, additional_cheats_window);
                additional_cheats_window.show_feedback($"EVENT SPAWNED", 1.5f);
            }
            else
            {
                command_back();
                command_back();
                return_scene();
            }
        }

        /// <summary>
        /// Drops one unit of the chosen item as loot on the player's tile. The list stays open.
        /// </summary>
        private void doGiveItem()
        {
            Window_Pop_List window = (Window_Pop_List)additional_cheats_window;
            Game_Player p = player;
            IListItem sel_item = cheats_selection_list[window.selectedIndex];
            GameLogic.map.enqueue_loot(new Game_Loot(p.x, p.y, p.z, GameLogic.implementItem(sel_item.list_id), 1));
            window.show_feedback($"Item dropped at player feet", 1.5f);
        }

        /// <summary>
        /// Cycles the debug inspector through switch views. The first call switches to mode 1, and
        /// later calls step the sub-mode and skip value 2. From 4 upward, sub-mode n selects the
        /// (n-4)th event, by id, whose switch 40 is on. For example, with two such events, 4 and 5
        /// select them and 6 wraps to 0 with no event.
        /// </summary>
        protected void ToggleSwitches()
        {
            if (!(GameLogic.debug.inspector_varswitch_mode == 1))
            {
                GameLogic.debug.inspector_varswitch_mode = 1;
            }
            else
            {
                GameLogic.debug.inspector_varswitch_gameislplay_mode++;
                if (GameLogic.debug.inspector_varswitch_gameislplay_mode == 2)
                {
                    GameLogic.debug.inspector_varswitch_gameislplay_mode++;
                }
            }
            if (GameLogic.debug.inspector_varswitch_gameislplay_mode > 3)
            {
                int events_length = GameLogic.debug.inspector_varswitch_gameislplay_mode - 4;
                Game_Event[] events = GameLogic.map.events.Values.Where(x => x.switches != null && x.switches[40]).OrderBy(x => x.id).ToArray();
                if (events_length >= events.Length)
                {
                    GameLogic.debug.inspector_varswitch_gameislplay_mode = 0;
                    GameLogic.debug.inspector_varswitch_eventid = -1;
                }
                else
                {
                    GameLogic.debug.inspector_varswitch_eventid = events[events_length].id;
                }
            }
            // An open debug scene is refreshed in place instead of stacking a second one.
            if (SceneManager.scene is Scene_Debug)
            {
                (SceneManager.scene as Scene_Debug).refresh();
            }
            else
            {
                SceneManager.stack_scene(new Scene_Debug());
            }
        }

        /// <summary>
        /// Same cycle as ToggleSwitches, but for the variables view (mode 0).
        /// </summary>
        protected void ToggleVariables()
        {
            if (!(GameLogic.debug.inspector_varswitch_mode == 0))
            {
                GameLogic.debug.inspector_varswitch_mode = 0;
            }
            else
            {
                GameLogic.debug.inspector_varswitch_gameislplay_mode++;
                if (GameLogic.debug.inspector_varswitch_gameislplay_mode == 2)
                {
                    GameLogic.debug.inspector_varswitch_gameislplay_mode++;
                }
            }
            if (GameLogic.debug.inspector_varswitch_gameislplay_mode > 3)
            {
                int events_length = GameLogic.debug.inspector_varswitch_gameislplay_mode - 4;
                Game_Event[] events = GameLogic.map.events.Values.Where(x => x.switches != null && x.switches[40]).OrderBy(x => x.id).ToArray();
                if (events_length >= events.Length)
                {
                    GameLogic.debug.inspector_varswitch_gameislplay_mode = 0;
                    GameLogic.debug.inspector_varswitch_eventid = -1;
                }
                else
                {
                    GameLogic.debug.inspector_varswitch_eventid = events[events_length].id;
                }
            }
            if (SceneManager.scene is Scene_Debug)
            {
                (SceneManager.scene as Scene_Debug).refresh();
            }
            else
            {
                SceneManager.stack_scene(new Scene_Debug());
            }
        }

        /// <summary>
        /// Gives each battle actor exactly the experience still missing for the next level.
        /// opt_extra_exp is forced on for the call and then restored to its earlier value, so the
        /// setting is unchanged afterwards.
        /// </summary>
        private void max_stats()
        {
            foreach (int m in GameLogic.players[player_index].party.battle_actors)
            {
                bool opt_extra_exp = DataBase.system.opt_extra_exp;
                DataBase.system.opt_extra_exp = true;
                GameLogic.actors[m].gain_exp(GameLogic.actors[m].next_level_exp - GameLogic.actors[m].exp);
                DataBase.system.opt_extra_exp = opt_extra_exp;
            }
            cheats_window.activate(true);
            cheats_window.show_feedback("Level up +1 all actors", 1.5f);
        }

        /// <summary>
        /// Flips the automatic battle win flag, shows the new state, and closes the cheats list
        /// through command_back.
        /// </summary>
        private void auto_win()
        {
            if (GameLogic.temp.win_battle)
            {
                cheats_window.show_feedback("Automatic win battle deactivated", 1.5f);
                GameLogic.temp.win_battle = false;
            }
            else
            {
                cheats_window.show_feedback("Automatic win battle activated", 1.5f);
                GameLogic.temp.win_battle = true;
            }
            command_back();
        }
        /// <summary>
        /// The 5-frame input sleep stops the press that closed the menu from also acting on the
        /// map. When the scene underneath is a map, visible message windows get their selection
        /// back and every player's map input is enabled again.
        /// </summary>
        internal override void return_scene()
        {
            InputManager.sleep(player_index, 5);
            base.return_scene();
            Scene_Map map = SceneManager.scene as Scene_Map;
            if (map != null)
            {
                foreach (Window_Message w in map.message_windows) { if (w != null) w.select_if_visible(); }
                foreach (Game_Player p in GameLogic.players) p.OnMapInputEnabled();
            }
            // A game over that arose while the menu was open is checked as soon as the menu
            // closes.
            GameLogic.world.check_gameover();
        }
        /// <summary>
        /// Asks before quitting when saving is blocked. The prompt text gets the reason from
        /// error_string, "yes" goes to command_to_title (which then skips saving) and "no" goes to
        /// command_back.
        /// </summary>
        private void command_window_confirm_quit()
        {
            string txt = string.Format(DataBase.system.terms.commands["scenepause_unsavedprompt"].name.localization, error_string());
            string yes = DataBase.system.terms.commands["scenepause_unsavedprompt_yes"].name.localization;
            string no = DataBase.system.terms.commands["scenepause_unsavedprompt_no"].name.localization;
            prepare_prompt(txt, new string[2]
            {
            ":cancel",
            ":ok"
            }, new string[2]
            {
            no,
            yes
            }, new Action[2]
            {
            command_back,
            command_to_title
            });

        }
        /// <summary>
        /// Turns the save-blocking reason into its localised text for the prompt's {0} placeholder.
        /// None, DontSave and any other value give an empty string.
        /// </summary>
        private string error_string()
        {
            switch (can_save)
            {
                case CannotSaveError.InBattle:
                    return DataBase.system.terms.commands["scenepause_unsaved_inbattle"].name.localization;
                case CannotSaveError.InterpreterRunning:
                    return DataBase.system.terms.commands["scenepause_unsaved_interpreterrun"].name.localization;
                case CannotSaveError.PlayerIsBusy:
                    return DataBase.system.terms.commands["scenepause_unsaved_playerbusy"].name.localization;
                case CannotSaveError.PlayerIsMoving:
                    return DataBase.system.terms.commands["scenepause_unsaved_playermove"].name.localization;
                case CannotSaveError.WindowBlockingPlayer:
                    return DataBase.system.terms.commands["scenepause_unsaved_winblock"].name.localization;
                case CannotSaveError.SaveInProgress:
                    return DataBase.system.terms.commands["scenepause_unsaved_saveinprogress"].name.localization;
                default:
                    return "";
            }
        }
        /// <summary>
        /// Pops one layer: it closes any open prompt, then the cheat sub-window if there is one
        /// (refocusing the cheats list), otherwise the cheats list (refocusing the command window).
        /// With no cheats list it just refocuses the command window.
        /// </summary>
        private void command_back()
        {
            if (join_discord_sprite != null) join_discord_sprite.visible = true;
            if (yesno_save_window != null) yesno_save_window.close();
            if (message_window != null) message_window.close();
            if (cheats_window != null)
            {
                if (additional_cheats_window != null)
                {
                    additional_cheats_window.close();
                    cheats_window.activate(true);
                    additional_cheats_window.dispose();
                    additional_cheats_window = null;
                }
                else
                {
                    cheats_window.close();
                    command_window.activate(true);
                }
            }
            else
            {
                command_window.activate(true);
            }
        }
        private void command_disconnect()
        {
            // Casts the prior scene to a map without a null check. Disconnecting is offered only
            // while the map allows players to join. Otherwise a single-button notice explains why
            // not.
            if ((SceneManager.prior_scene as Scene_Map).other_players_can_join)
            {
                string txt = string.Format(DataBase.system.terms.commands["scenepause_unsavedpromptmulti"].name.localization, error_string());
                string yes = DataBase.system.terms.commands["scenepause_unsavedprompt_yes"].name.localization;
                string no = DataBase.system.terms.commands["scenepause_unsavedprompt_no"].name.localization;
                prepare_prompt(txt, new string[2]
                {
                ":cancel",
                ":ok"
                }, new string[2]
                {
                no,
                yes
                }, new Action[2]
                {
                command_back,
                exit_multi
                });
            } else {
                Sound.play_buzzer();
                string info = Vocab.get("not_disconnect_player_busy");
                prepare_prompt(info, new string[1]
                {
                    ":cancel"
                }, new string[1]
                {
                Vocab.get("Cancel")
                }, new Action[1]
                {
                command_back
                });
            }

        }

        /// <summary>
        /// flags, texts and callbacks are parallel arrays and must be the same length; entry i
        /// binds texts[i] under flags[i] to callbacks[i]. Both windows are created on first use and
        /// reopened after that.
        /// </summary>
        private void prepare_prompt(string prompt, string[] flags, string[] texts, Action[] callbacks)
        {
            if (message_window == null) message_window = new Window_Base(0, 0, 480, 128, player_index);
            else message_window.open();

            message_window.viewport = command_window.viewport;
            message_window.z = command_window.z + 5;
            message_window.center();
            // The prompt is wrapped to the message window's content width and drawn one line per
            // line_height.
            List<string> lines = message_window.TextWrap(prompt, message_window.contents_width);
            for (int i = 0; i < lines.Count; i++)
            {
                message_window.draw_text_ex(0, i * message_window.line_height, lines[i], message_window.contents_width, message_window.line_height, 1);
            }
            message_window.viewport = viewport;

            List<WindowCommand> commands = new List<WindowCommand>();
            for (int i = 0; i < flags.Length; ++i)
            {
                commands.Add(new WindowCommand(texts[i], flags[i]));
            }
            if (yesno_save_window == null) yesno_save_window = new Window_DB_HorzCommand(commands.ToArray(), 0, 0, 480, 50, 0, player_index);
            else yesno_save_window.open();
            for (int i = 0; i < flags.Length; ++i) yesno_save_window.set_handler(flags[i], callbacks[i]);

            yesno_save_window.center();
            // The choice row is centred and then placed 130 px below the message window's top,
            // just under its 128 px height.
            yesno_save_window.y = message_window.y + 130;
            yesno_save_window.viewport = command_window.viewport;
            yesno_save_window.z = message_window.z + 5;
            yesno_save_window.active = true;
            yesno_save_window.selected = true;
        }

        /// <summary>
        /// The menu must be left first so that SceneManager.scene is the map again before the
        /// player's input slot is toggled there.
        /// </summary>
        private void exit_multi()
        {
            return_scene();
            (SceneManager.scene as Scene_Map).togglePlayer(InputManager.player_to_input_index[player_index]);
        }

        private void command_report_error()
        {
            ErrorReportManager.ReportError(command_window);
        }

        /// <summary>
        /// Saving opens the save scene on top of the menu. When saving is blocked, the command
        /// window stays active and a buzzer sounds.
        /// </summary>
        private void command_save()
        {

            if (can_save == CannotSaveError.None)
            {

                SceneManager.stack_scene(new Scene_Save());
            }
            else
            {
                command_window.active = true;
                Sound.play_buzzer();
            }
        }

        /// <summary>
        /// DontSave is not None, so the save step in command_to_title is skipped.
        /// </summary>
        private void command_to_title_nosave()
        {
            can_save = CannotSaveError.DontSave;
            command_to_title();
        }
        /// <summary>
        /// Undoes start: it resumes sound, weather and the event scheduler, and unblocks every
        /// quick bar. It then drops the service event subscriptions, with any exception ignored,
        /// and disposes the sprites and the viewport.
        /// </summary>
        internal override void terminate()
        {
            base.terminate();
            Sound.resume();
            GameLogic.screen.resume_weather();
            GameLogic.event_scheduler.unpause();
            foreach (Game_Player p in GameLogic.players) p.block_quick_bar(false);
            if (join_discord_sprite != null)
            {
                join_discord_sprite.dispose();
                join_discord_sprite = null;
            }
            try
            {
                GameLogic.serviceprovider.handleConnectedChanged -= Serviceprovider_handleConnectedChanged;
                GameLogic.serviceprovider.handleConnectingChanged -= Serviceprovider_handleConnectedChanged;
            }
            catch
            {

            }
            if (google_play_game_sprite != null)
            {
                google_play_game_sprite.dispose();
                google_play_game_sprite = null;
            }
            if (hint_google_play_game != null)
            {
                hint_google_play_game.dispose();
                hint_google_play_game = null;
            }
            if (version_sprite != null)
            {
                version_sprite.dispose();
            }
            version_sprite = null;
            if (viewport != null)
            {
                viewport.dispose();
            }
            viewport = null;
            // The gamepad lock is removed and the touch limits refreshed only when testing_touch
            // is set.
            if (InputManager.testing_touch)
            {
                InputManager.remove_virtualgamepad_lock("SCENE_LOCK");
                //Update the screen_offset and virtualgamepad limitations if they were changed in the scene
                GameLogic.refresh_touch_screen_limits();
            }
        }

        /// <summary>
        /// Opens the options screen and routes its close, controls and cheat-code events back here.
        /// The height argument 452 also drives the offset below: a window 500 px tall is moved up
        /// by (500 - 452) / 2 = 24 px after centring.
        /// </summary>
        public void command_options()
        {
            if (join_discord_sprite != null) join_discord_sprite.visible = false;
            options_window = new Window_DB_Options(player_index, true, (Action<Window_Base>)ErrorReportManager.ReportError, 452);
            options_window.open_cheatcodes = start_cheatcode_proc;
            options_window.viewport = viewport;
            options_window.on_close += options_closed;
            options_window.controls_changed += controls_changed;
            options_window.center();
            options_window.y -= (options_window.height - 452) / 2;
            options_window.open();
            InputManager.disablePause();
            // Focus is given to input slot 0 whichever player opened the menu.
            WindowManager.Select(0, options_window);
        }

        /// <summary>
        /// Runs the prompt as a procedure. While it is queued and running, update takes its
        /// ProcedureManager.Running branch, so the other windows do not take input.
        /// </summary>
        private void start_cheatcode_proc(Window_DB_Options opwin)
        {
            ProcedureManager.EnqueueProcedure(cheatcode_proc(opwin));
        }

        /// <summary>
        /// Shows a text popup inside the options window and yields each frame until it is confirmed
        /// or cancelled. It then detaches the popup and runs the code. It shows a success or
        /// failure message, waits 30 frames, and plays the matching sound.
        /// </summary>
        private IEnumerator<int> cheatcode_proc(Window_DB_Options opwin)
        {
            options_window.deactivate();
            bool exit = false;
            string entered_cheat = null;
            window_text_input = new Window_Pop_Text((string)DataBase.system.terms.commands["options_cheat_prompt"].name, "", int.MaxValue, 1, false, false);
            // Ctrl+V is bound to this popup only; DetachAllHandlersFrom removes the binding once
            // the wait ends.
            InputManager.AddHandler(new HotkeyOperation(Keys.LeftControl, Keys.V, paste_pressed), window_text_input);

            opwin.show_popup(window_text_input);
            window_text_input.tab_pressed();

            IEnumerator<int> awaiter = ProcedureManager.await_window(window_text_input, () => entered_cheat = window_text_input.get_text(), () => exit = true);
            while (awaiter.MoveNext()) yield return 1;

            InputManager.DetachAllHandlersFrom(window_text_input, player_index, dispose: true);
            opwin.dismiss_popup(window_text_input);
            window_text_input = null;
            // Cancelling or submitting an empty string ends the procedure without a message or
            // sound.
            if (exit || entered_cheat == "") yield break;

            Exception outer_exception = null;
            bool cheat_success = true;
            // Anything execute_cheat throws here, such as Remove(4) on an input shorter than four
            // characters, is reported as a failed cheat.
            try
            {
                cheat_success = execute_cheat(entered_cheat);
            }
            catch (Exception new_exception)
            {
                outer_exception = new_exception;
                Sound.play_buzzer();
                cheat_success = false;
            }
            string msg_to_read = null;
            if (!cheat_success) msg_to_read = (string)DataBase.system.terms.commands["options_cheat_fail"].name;
            else msg_to_read = (string)DataBase.system.terms.commands["options_cheat_success"].name;
            options_window.activate(true);
            MessageManager.create(player_index, msg_to_read, false);
            for (int i = 0; i < 30; ++i) yield return 1;
            if (cheat_success) Sound.play_system_sound(SystemSound.Favorite);
            else Sound.play_buzzer();
        }

        private void paste_pressed()
        {
            if (window_text_input != null && window_text_input.active && window_text_input.selected)
            {
                window_text_input.paste_pressed(MyClipboard.get());
            }
        }

        /// <summary>
        /// A code is a 4-character check value followed by one or more ';'-separated Base64 command
        /// records. The check value must match the hash of the rest. Each record becomes an
        /// EventCommand followed by an Empty command, and the whole list runs once in a fresh
        /// interpreter.
        /// </summary>
        private bool execute_cheat(string entered_cheat)
        {
            // Two fixed words are swapped for fixed codes before parsing, compared
            // case-insensitively.
            if (entered_cheat.ToLowerInvariant() == "gamersarena23") entered_cheat = "+Q8sdQAGVAIBAAAAAAAAgACA";
            if (entered_cheat.ToLowerInvariant() == "fish") entered_cheat = "KwtodQAGVwIBAAAAAAAAgACA";
            string control = entered_cheat.Remove(4);
            entered_cheat = entered_cheat.Substring(4);
            if (!validate_cheat(entered_cheat, control))
            {
                return false;
            }
            try
            {
                string[] commands = entered_cheat.Split(';');
                RList<EventCommand> evList = new RList<EventCommand>();
                foreach (string cmd in commands)
                {
                    byte[] test_tb = get_bytes_from_encoded_string(cmd);
                    using (MemoryStream input = new MemoryStream(test_tb))
                    {
                        BinaryReader reader = new BinaryReader(input);

                        var evc = new EventCommand();
                        evc.binary_read_compact(reader);
                        evc.DigestParameters();

                        evList.Add(evc);
                    }
                    evList.Add(new EventCommand() { code = EventCommand.Code.Empty });
                }
                // The player's busy flag is cleared and a paused scheduler is resumed only for the
                // single interpreter update. Both are put back afterwards. If the interpreter
                // throws, the catch returns false and neither is restored.
                bool prior_busy = GameLogic.players[player_index].busy;
                bool prior_paused = GameLogic.event_scheduler.paused;
                if (prior_paused) GameLogic.event_scheduler.unpause();
                GameLogic.players[player_index].busy = false;
                Game_Interpreter interpreter = new Game_Interpreter();
                interpreter.setup(player_index, evList, 0, 0, null);
                interpreter.update();
                interpreter.Dispose();
                GameLogic.players[player_index].busy = prior_busy;
                if (prior_paused) GameLogic.event_scheduler.pause();
                return true;
            }
            catch
            {
                return false;
            }

        }

        private byte[] get_bytes_from_encoded_string(string entered_cheat)
        {
            return Convert.FromBase64String(entered_cheat);
        }

        /// <summary>
        /// The control is valid when it equals the 4-character StringToVariableLengthHash of the
        /// remaining text.
        /// </summary>
        private bool validate_cheat(string entered_cheat, string control)
        {
            return HashingHelper.StringToVariableLengthHash(entered_cheat, 4) == control;
        }

        /// <summary>
        /// After a bindings change, refreshes the capabilities of each connected gamepad. It also
        /// redraws the map's quick-slot and clock button sprites so that their glyphs match the new
        /// controls.
        /// </summary>
        public void controls_changed()
        {
            for (int i = 0; i < InputManager.player_to_input_index.Length; ++i)
                if (InputManager.Is_GamePadConnected(i)) InputManager.refreshGamePadCapabilities(InputManager.player_to_input_index[i]);

            Scene_Map map = SceneManager.prior_scene as Scene_Map;
            if (map != null)
            {
                foreach (SpriteSet_QuickSlot ss in map.quickslot_windows) { if (ss != null) ss.refresh_button_sprite(); }
                map.clock_spriteset.refresh_button_sprites();
            }
        }
        /// <summary>
        /// Applies and saves the options, then disposes every window and the version label and
        /// rebuilds the command window and label from scratch.
        /// </summary>
        private void options_closed()
        {
            if (join_discord_sprite != null) join_discord_sprite.visible = true;
            DataManager.apply_save_options();
            dispose_all_windows();
            if (version_sprite != null)
            {
                version_sprite.dispose();
                version_sprite = null;
            }
            create_command_window();
        }
        /// <summary>
        /// Runs update until the command window's close animation finishes, then saves if allowed.
        /// It then clears island and message state, leaves classic mode if active, fades out, and
        /// replaces the whole scene stack with the title scene.
        /// </summary>
        public void command_to_title()
        {
            command_window.close();
            while (!command_window.is_close) update();
            if (can_save == CannotSaveError.None) DataManager.save_game(true, -1);
            DataBase.clear_cached_islands();
            foreach (Game_Message m in GameLogic.messages) { m?.clear(); }
            if (GameLogic.IsClassicMode)
            {
                GameLogic.ClearPreconfCache();
                DataBase.RevertToNormalMode();
            }
            fadeout_all();
            SceneManager.clear();
            SceneManager.change_scene(new Scene_Title(true));
            DataManager.load_restart_file();
        }
        /// <summary>
        /// Calls the base return_scene directly instead of this class's override. So the map's
        /// message windows are not reselected, player map input is not re-enabled, and game over is
        /// not checked before the app is sent to the background.
        /// </summary>
        public void command_background()
        {
            InputManager.sleep(player_index, 5);
            base.return_scene();
            GameLogic.serviceprovider.sendToBackground();
        }

        /// <summary>
        /// The options window is dumped with a limit of 10 for crash reports and 20 otherwise.
        /// </summary>
        protected override void create_local_scene_report(StringBuilder stringBuilder, bool for_crash_report)
        {
            stringBuilder.AppendLine(Base.ObjectDumper.Dump(this.options_window, 4, 2, for_crash_report ? 10 : 20));
        }
    }
}
