/*
 * Shows the game-over screen. The music switches to the game-over effect, and the previous frame
 * is faded and frozen. One bobbing sprite per battle actor is drawn over a stretched background,
 * with a message line above the sprites. Each confirm, cancel or start press, or each left touch
 * release, raises a click counter that swaps the message, flashes the screen, plays a sound and
 * speeds up the bobbing. On the third press the save is marked as defeated, caches and the scene
 * stack are cleared, and the game returns to the title scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Drawing;
using PELRILOR.Windows;

using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Input;


namespace PELRILOR.Scene
{
    internal class Scene_Gameover : Scene_Base
    {
        /// <summary>
        /// One sprite per battle actor, in party order; the list index also serves as the phase
        /// index passed to ghost_oscillation.
        /// </summary>
        List<Sprite> sprite_ghosts = new List<Sprite>();
        /// <summary>
        /// Vertical rest line of the ghosts; each frame their y is this value plus or minus up to
        /// ghost_amplitude_px.
        /// </summary>
        private int y_ghosts = GraphicSettings.render_height / 2;
        /// <summary>
        /// With no clicks one full bob takes ghost_period seconds; each click divides that by
        /// clicks + 1, so the cycle is 6, then 3, then 2 seconds.
        /// </summary>
        float ghost_period = 6.0f; int ghost_amplitude_px = 24;

        Sprite sprite_background;
        Sprite sprite_text;

        /// <summary>
        /// Seconds elapsed, advanced by 1/60 in every update, so it matches real time only at 60
        /// updates per second.
        /// </summary>
        float t;

        /// <summary>
        /// Count of accepted presses; it picks the message key suffix and the bob speed, and
        /// reaching 3 leaves the scene.
        /// </summary>
        int clicks;

        
        /// <summary>
        /// Receives the touch reported by touch_release_left; only the fact that a release happened
        /// is used here.
        /// </summary>
        protected Microsoft.Xna.Framework.Input.Touch.TouchLocation releasedTouch;

        #region ----------------------CONSTRUCTOR------------------------

        #endregion

        #region ----------------------PUBLIC METHODS---------------------- 

        internal override void start()
        {

            
            
            InputManager.add_virtualgamepad_lock("SCENE_LOCK");
            
            base.start();
            play_gameover_music();
            fadeout_frozen_graphics();

            create_sprites();
            create_background();
        }
        void create_sprites()
        {
            // Flattens every party's battle_actors into one array of actor ids; each id must be 1
            // to 4, because id - 1 indexes chars_ch and any other value throws.
            int[] chars = GameLogic.parties.SelectMany(PX => PX.battle_actors).ToArray();
            string[] chars_ch = { "1", "2", "3", "4" };
            int xe = 48;
            // Centres the row: with 3 actors and a 640 render width, xs = 320 - 48 = 272, giving x
            // = 272, 320, 368, which are sprite centres since ox is half the width.
            int xs = GraphicSettings.render_width / 2 - (int)((chars.Length - 1) * xe / 2f);
            int i = 0;
            foreach (int id in chars)
            {
                Sprite s = Sprite.Create();
                s.bitmap = GraphicCache.picture("gameover_" + chars_ch[id - 1] + "_tx_");
                s.x = xs + i * xe;
                // Starts at the same offset that update computes, so the first frame does not
                // jump.
                s.y = y_ghosts + (int)(ghost_amplitude_px * ghost_oscillation(i));
                s.viewport = viewport;
                // Ghosts at z 51 draw above the text at 50 and the background at 10.
                s.z = 51;
                s.ox = s.width / 2;
                s.oy = 0;
                this.sprite_ghosts.Add(s);
                i++;
            }


            sprite_text = Sprite.Create();
            // A 512 by 32 bitmap drawn with alignment 1; update redraws into this same bitmap, so
            // every later message is limited to this size.
            sprite_text.bitmap = new Bitmap(512, 32);
            sprite_text.bitmap.font.size = 28;
            sprite_text.bitmap.draw_text(0, 0, sprite_text.bitmap.width, sprite_text.bitmap.height, Vocab.get("ironman_deathmessage_0"), 1);
            sprite_text.ox = sprite_text.width / 2;
            // With ox at half the width and oy at the full height, (x, y) is the bottom centre of
            // the text, 48 pixels above the middle of the screen.
            sprite_text.oy = sprite_text.height;
            sprite_text.x = GraphicSettings.render_width / 2;
            sprite_text.y = GraphicSettings.render_height / 2-48;
            sprite_text.viewport = viewport;
            sprite_text.z = 50;
        }

        internal override void terminate()
        {
            base.terminate();
            dispose_sprites();
            dispose_background();
        }

        void dispose_sprites()
        {

            foreach (Sprite s in this.sprite_ghosts)
            {
                s.dispose();
                
            }
            // Clearing the list and nulling the text sprite leave no disposed sprite reachable;
            // the ghost bitmaps come from GraphicCache and are not disposed here.
            sprite_ghosts.Clear();
            sprite_text.dispose();
            sprite_text = null;
        }

        internal override void update()
        {
            base.update();
            this.t += 1.0f / 60;
            int i = 0;
            foreach (Sprite s in this.sprite_ghosts)
            {
                // Neighbouring ghosts are a quarter cycle apart in phase, so the row moves as a
                // wave rather than in unison.
                s.y = y_ghosts + (int)(ghost_amplitude_px * ghost_oscillation(i));
                i++;
            }
            // Confirm, cancel and start on input 0, and a left touch release, all count as one
            // press.
            if (InputManager.trigger(0, Command.C, true) ||
                InputManager.trigger(0, Command.B, true) ||
                InputManager.trigger(0, Command.START, true) ||
                InputManager.touch_release_left(out releasedTouch))
            {
                // On the third press goto_respawn requests the title scene, yet the redraw, flash
                // and sound below still run in that same frame, using key suffix 3.
                clicks++;
                if (clicks == 3)
                    goto_respawn();
                sprite_text.bitmap.clear();
                sprite_text.bitmap.font.size = 28;
                // Message keys follow the click count: suffix 0 from create_sprites, then 1, 2 and
                // 3.
                sprite_text.bitmap.draw_text(0, 0, sprite_text.bitmap.width, sprite_text.bitmap.height, Vocab.get("ironman_deathmessage_" + clicks), 1);
                // Full white flash with duration 60; the flash only shows because the screen's
                // flash_color is copied onto the viewport below each frame.
                GameLogic.screen.start_flash(new Color(255, 255, 255, 255), 60);
                Sound.play_SE("Audio/SE/Gameover_SE", 80, 100);
            }
            GameLogic.screen.update();
            viewport.color.set(GameLogic.screen.flash_color);
        }
        double ghost_oscillation(int ghost_index)
        {
            // Computes cos(t * (clicks + 1) * 2π / 6 + index * π/2); at t = 1.5 with no clicks,
            // ghost 0 gets cos(π/2) = 0 and ghost 1 gets cos(π) = -1, which puts it 24 pixels
            // above the rest line.
            return Math.Cos(this.t * (clicks+1) * 2.0f *Math.PI / ghost_period + 0.5f * Math.PI * ghost_index);
        }

        internal override void perform_transition()
        {
            // The entry transition uses fadein_speed, 120, twice the fadeout_speed used before the
            // freeze in start.
            Graphics.transition(this.fadein_speed);
        }
        #endregion

        #region ----------------------PUBLIC METHODS---------------------- 
        public void play_gameover_music()
        {
            // Stops the looping music and background sound, so only the game-over effect plays.
            BGM.stop();
            BGS.stop();
            DataBase.system.gameover_me.play();
        }

        public void fadeout_frozen_graphics()
        {
            Graphics.transition(fadeout_speed);
            Graphics.freeze(null);
        }
        public void create_background()
        {
            this.sprite_background= Sprite.Create();
            this.sprite_background.bitmap = GraphicCache.picture("gameover_fondo");
            this.sprite_background.viewport = viewport;
            this.sprite_background.x =0;
            this.sprite_background.y = 0;
            // Each axis is stretched to the render size on its own, so the aspect ratio is not
            // kept: a 320x240 image at 640x360 gets zoom 2 and 1.5.
            float new_zoomx = (float)GraphicSettings.render_width / (float)this.sprite_background.width;
            this.sprite_background.zoom_x = new_zoomx;

            float new_zoomy = (float)GraphicSettings.render_height / (float)this.sprite_background.height;
            this.sprite_background.zoom_y = new_zoomy;
            
            this.sprite_background.z = 10;
        }
        public void dispose_background()
        {
            // This bitmap is disposed along with its sprite, unlike the ghost bitmaps.
            this.sprite_background.bitmap.dispose();
            this.sprite_background.dispose();
            this.sprite_background = null;
        }
        #endregion

        #region ----------------------INTERNAL PROPERTIES---------------------- 
        internal int fadeout_speed { get { return 60; } }

        internal int fadein_speed { get { return 120; } }
        #endregion



        public void goto_respawn()
        {
            
            // The current save is flagged as defeated before any cache is cleared or the scene is
            // left.
            DataManager.mark_file_as_defeated();

            
            DataBase.clear_cached_islands();
            if (GameLogic.IsClassicMode)
            {
                // Classic mode also drops the Preconf cache and switches the database back to
                // normal mode.
                GameLogic.ClearPreconfCache();
                DataBase.RevertToNormalMode();
                
            }
            
            // The scene stack is cleared and everything is faded out before the title scene is
            // requested.
            SceneManager.clear();

            
            fadeout_all();
          
            SceneManager.change_scene(new Scene_Title(false));
        }
        
        /// <summary>
        /// The scene owns no windows, so the base window iteration and clearing have nothing to do.
        /// </summary>
        protected override IEnumerable<Window_Base> get_all_windows()
        {
            yield break;
        }

        protected override void clear_all_windows()
        {
        }
    }
}
