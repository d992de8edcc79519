/*
 * Shows a single Window_SaveFiles_Days over a scaled background and returns to the previous scene
 * when that window reports cancel. The window receives the on_file_selected callback and handles
 * file selection itself. A touch released outside the window, within the screen bounds, is flagged
 * as an outside click.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework.Input.Touch;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Windows;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Storage;


namespace PELRILOR.Scene
{
    class Scene_LoadDays : Scene_MenuBase
    {

        protected override IEnumerable<Window_Base> get_all_windows() { yield return this.main_window; }
        Window_SaveFiles_Days main_window;


        public Scene_LoadDays(PlayerInfo info, Action<int, string> on_file_selected) :
            base()
        {
            
            // Input for this scene is read as player 0.
            this.player_index = 0;
            this.main_window = new Window_SaveFiles_Days(DataManager.fileManager,DebugSettings.show_hidden_files, on_file_selected);
            
                    
            this.main_window.viewport = viewport;
            this.main_window.center();
            // Cancel in the window returns to the previous scene.
            this.main_window.cancel_clicked += this.return_scene;//assigns event
            WindowManager.Select(0, main_window);
            main_window.tab_pressed(false);
        }
        //PUBLIC METHODS
        internal override void terminate()
        {
            this.main_window.dispose();
          

          
            base.terminate();
        }

        
        bool there_is_active_window
        {
            get
            {
                // True while the window exists; it gates the outside-click handling below.
                return main_window != null;
            }
        }
        protected override Rectangle rectangle_scene
        {
            get
            {
                return main_window.rectangle;
            }
        }
        internal override void update()
        {
           

            // Cursor and handling updates run before base.update, and touch release handling runs
            // after it.
            update_cursor_movement();
            update_handling();
            base.update();
            if (InputManager.touch_interaction_ui)
            {
                update_mouse_touch_movement();

                if (InputManager.has_touches && InputManager.touch_release_left(out releasedTouch))
                {

                    // A release with no recorded touch start is ignored.
                    if (first_touches.Count == 0) return;
                    // A released touch that began inside the window belongs to the window and is
                    // not treated as an outside click.
                    foreach (TouchLocation fl in first_touches)
                    {
                        if (fl.Id == releasedTouch.Id && !click_outside_rect(fl.Position))
                            return;
                    }

                    Vector2 v = releasedTouch.Position;

                    Control.last_finalized_forced = true;
                    // An outside click counts only when direct touch interaction is on and the
                    // release lies strictly inside the render area, so X = 0 is rejected; input
                    // for the player then pauses for 20.
                    if (click_outside_rect(v) && there_is_active_window && InputManager.direct_mouse_touch_interaction && v.X > 0 && v.Y > 0 && v.X < GraphicSettings.render_width && v.Y < GraphicSettings.render_height)
                    {
                        this.clicked_outside_window = true;
                        InputManager.sleep(this.player_index, 20);
                    }
                   
                }
            }
        }
        internal override void create_background()
        {
            this.background_sprite = new Sprite();
            background_sprite.bitmap = GraphicCache.title1("Credits");
            // Scales both axes by the render height ratio, so a 720-pixel-high image at 1080 gets
            // zoom 1.5 on both axes and its width may overflow or fall short.
            background_sprite.zoom_x = background_sprite.zoom_y = (float)GraphicSettings.render_height / (float)background_sprite.bitmap.height;
            background_sprite.color.set(255, 255, 255, 255);
            background_sprite.center();
        }

    }

}
