/*
 * A debug overlay, turned off with Ctrl-F9, that draws a banner in the top-right corner, an
 * optional help line and the live values of tracked variables and switches, then map debug
 * graphics when a map scene is active. Enable turns on AI node drawing, refreshes the nav mesh on
 * creative maps, draws the mesh, puts the map sprite set in simplified view and hides every
 * player's UI. Disable turns node drawing off and restores the view and UI. Ctrl-F10 and Ctrl-F11
 * call the base class's ToggleVariables and ToggleSwitches.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Scene;

namespace DoomAndDestiny3
{
    class View_AI : View_Special
    {
        public View_AI(SpriteBatch spriteBatch) : base(spriteBatch) { }
        protected override string NAME { get { return "AIView"; } }
        protected override string DEBUG_HELP_TEXT
        {
            get
            {
                return "CTRL-F9 DISABLE AI MODE";
            }
        }

        /// <summary>
        /// A new array is built on every read, so callers always get fresh HotkeyOperation
        /// instances bound to this view's methods.
        /// </summary>
        protected override PELRILOR.Input.HotkeyOperation[] operations_enabled
        {
            get
            {
                return new HotkeyOperation[]
            {new HotkeyOperation(Keys.LeftControl, Keys.F9, Disable),
            new HotkeyOperation(Keys.LeftControl, Keys.F10, ToggleVariables),
            new HotkeyOperation(Keys.LeftControl, Keys.F11, ToggleSwitches),};
            }
        }

        protected override int signature_switch_id
        {
            get
            {
                return 140;
            }
        }

        protected override void DrawAlways()
        {
        }

        protected override void DrawEnabled()
        {
            SpriteFont font = PELRILOR.Drawing.Font.default_spritefont;
            if (font == null)
                return;



            // All text is drawn inside this one Begin/End pair; Draw_Map is only called after End,
            // outside the batch.
            spriteBatch.Begin();


            int vertical = 0;

                        const string AI_MODE_ENABLED = "AI MODE ENABLED, HOLD F11 FOR HELP";
            // The banner is right-aligned in a 456-pixel-wide box, so with a 1280-pixel window it
            // starts at x = 824; vertical then moves the next block down 32 pixels.
            this.DrawText(this.spriteBatch, font, AI_MODE_ENABLED, new Rectangle(GraphicSettings.window_width - 456, 0, 456, 32));
            vertical = 32;
            
            if (this.showing_help == true)
            {

                String name = this.DEBUG_HELP_TEXT;

                this.DrawText(this.spriteBatch, font, name, new Rectangle(GraphicSettings.window_width - 456, vertical, 456, 32));
                vertical += 32;

            }


            // Each tracked entry is an int pair: [0] picks the variable or switch set and [1] the
            // index inside it, resolved against the inspector event id, current map and island.
            // The box is 8 + 24 pixels per line tall, so three entries give 80 pixels.
            if(GameLogic.temp.tracked_variables.Count > 0 || GameLogic.temp.tracked_switches.Count > 0){
                string text = "";
                int lines = 0;
                foreach(int[] vardata in GameLogic.temp.tracked_variables){
                    Game_Variables v = GameLogic.get_variable_set(vardata[0], GameLogic.debug.inspector_varswitch_eventid, GameLogic.map.map_id, GameLogic.island.island_id, 0);
                    text += string.Format("{0}:{1}",DataBase.system.make_var_name(vardata[0],vardata[1],false), v[vardata[1]])+"\n";
                    lines++;
                }
                foreach(int[] swdata in GameLogic.temp.tracked_switches){
                    Game_Switches s = GameLogic.get_switch_set(this, swdata[0], GameLogic.debug.inspector_varswitch_eventid, GameLogic.map.map_id, GameLogic.island.island_id, 0);
                    text += string.Format("{0}:{1}",DataBase.system.make_sw_name(swdata[0],swdata[1],false), s[swdata[1]])+"\n";
                    lines++;
                }
                this.DrawText(this.spriteBatch, font, text, new Rectangle(GraphicSettings.window_width - 456, vertical, 456, 8+ lines*24));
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
        }

        internal override void Enable()
        {
            base.Enable();




            // Set before the aimesh check, so node drawing stays on even when the early return
            // below skips the scene changes.
            DebugSettings.draw_IA_nodes = true;


            // The nav mesh is rebuilt only on creative maps; other maps use whatever aimesh
            // already holds.
            if (GameLogic.map is Game_CreativeMap)
            {
                Game_AINavMesh.refresh(null);
            }


            // Without a mesh, the map view is not simplified and player UI is left visible.
            if (GameLogic.aimesh == null)
                return;

            GameLogic.aimesh.draw_mesh();


            // Like Disable, returns early when the current scene is not a map.
            this.scene_map = SceneManager.scene as Scene_Map;

            if (this.scene_map == null)
                return;

            this.scene_map.spriteset.toggle_simplified_view(true);



            // Hides the UI for each index from 0 to players.Length - 1, matching the loop in
            // Disable that shows it again.
            for (int pid = 0; pid < GameLogic.players.Length; pid++)
            {
                this.scene_map.hide_ui_for_player(pid, true);
            }

            this.scene_map.debug_view = true;
        }

        /// <summary>
        /// Undoes Enable's flag and view changes, but does not touch the AI mesh.
        /// </summary>
        internal override void Disable()
        {
            base.Disable();


            DebugSettings.draw_IA_nodes = false;


            this.scene_map = SceneManager.scene as Scene_Map;

            if (this.scene_map == null)
                return;

            this.scene_map.spriteset.toggle_simplified_view(false);


            for (int pid = 0; pid < GameLogic.players.Length; pid++)
            {
                this.scene_map.show_ui_for_player(pid);
            }

            this.scene_map.debug_view = false;
        }
    }
}
