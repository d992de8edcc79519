/*
 * Builds and runs the visuals for the current map. It sets up four stacked viewports: tilemap and
 * characters, weather, tint, and an over-tint layer. From game state it creates sprites for the
 * tilemap, events, players and followers, loot, particles, pictures, timer, pings and lights, and
 * it disposes them together. Each frame, update drains change queues that game logic fills (tiles,
 * water cells, events, loot, particles, damage grid, debug shapes) in a fixed order, and several
 * queues are capped per frame so bursts spread over later frames. Shared sets record which
 * character sprites need shadow, wind or light work each frame. The constructor ends with one full
 * update, so GameLogic's map, island and players must already be loaded.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Viewport = PELRILOR.Drawing.Viewport;
using Color = Microsoft.Xna.Framework.Color;
using Performance = PELRILOR.Base.Performance;

namespace PELRILOR.Sprites {
    /// <summary>
    /// Holds every sprite object for one map. In character_sprites, map events use their own event
    /// ids as keys, while players and followers use negated ids; dispose_player_followers_sprites
    /// relies on that sign to tell them apart.
    /// </summary>
    public class Spriteset_Map {
        /// <summary>
        /// Drawn at z 0 and set as Graphics.main_viewport. Each frame its draw transform is copied
        /// onto the weather and over-tint viewports so all three scroll together.
        /// </summary>
        public Viewport viewport1_tilemap;      // Tilemap and Events

        /// <summary>
        /// Drawn at z 50. Each frame it takes its tint from the screen flash colour and its origin
        /// from the tilemap viewport.
        /// </summary>
        public Viewport viewport2_weather;      // Weather

        /// <summary>
        /// Drawn at z 100. Its colour alpha is 255 minus screen brightness, and both light layers
        /// draw onto it.
        /// </summary>
        public Viewport viewport3_tint;         // Screen tone and flash

        /// <summary>
        /// Drawn at z 101. Holds pictures and particle generators of type AboveLight, so they stay
        /// uncovered by tone and light layers.
        /// </summary>
        public Viewport viewport4_overtint;     // Animations on top of screen_tone and flashes

        protected Sprite shadow_sprite;

        /// <summary>
        /// Every live character sprite, keyed as described on the class. Removal must go through
        /// remove_character so the shadow, wind, light and per-frame sets stay in step.
        /// </summary>
        protected Dictionary<int, Sprite_Character> character_sprites;

        /// <summary>
        /// The subset of character_sprites whose update runs every frame outside the editor.
        /// Sprites not listed here are only updated when one of the change queues names them.
        /// </summary>
        protected Dictionary<int, Sprite_Character> character_sprites_to_update;

        /// <summary>
        /// Indexed by player index. Each array has the leader sprite first, then the follower
        /// sprites in the order of the followers list.
        /// </summary>
        public Sprite_BattleCharacter[][] player_characters;

        /// <summary>
        /// Indexed by actor id minus one, so actors 1 to 7 fit. Each gauge is parented to whichever
        /// sprite currently shows that actor.
        /// </summary>
        protected Sprite_ExpGauge[] expGauge_sprites;

        /// <summary>
        /// One stamina gauge per player index, each parented to that player's leader sprite.
        /// </summary>
        protected Sprite_StaminaGauge[] staminaGauge_sprites;

        /// <summary>
        /// Created lazily per gamepad slot by update_press_start_to_join and freed by the
        /// dispose_press_start_to_join methods.
        /// </summary>
        public Sprite[] press_start_to_join = new Sprite[MultiplayerSettings.maxPlayers];

        /// <summary>
        /// Cached join text per gamepad. The sprite's tag holds the text last drawn, and the bitmap
        /// is redrawn only when the two differ.
        /// </summary>
        private string[] cmd_to_show = new string[MultiplayerSettings.maxPlayers];

        public Spriteset_Ping[] ping_cursors;

        /// <summary>
        /// Declared as a List but created as an RList by create_loot.
        /// </summary>
        protected List<Sprite_Loot> loot_sprites;

        /// <summary>
        /// Battle layers registered through add_layer. They are searched for particle parents and
        /// light sprites, and this spriteset disposes them in dispose.
        /// </summary>
        private List<SpritesetLayer_Battle> layers = new List<SpritesetLayer_Battle>();

        /// <summary>
        /// The map and island the current sprites were built for. A mismatch makes update request a
        /// full character and loot refresh, and makes sync_tilemap_data assign map data in full
        /// instead of soft_transfer.
        /// </summary>
        protected int map_id;
        protected int island_id;

        protected Spriteset_Weather weather;

        /// <summary>
        /// Battle messages handed over through add_orphaned_battlemessage. Each is ticked by 1/60
        /// of a second per frame and disposed once it stops being alive.
        /// </summary>
        protected List<Game_BattleMessage> orphaned_battle_messages = new List<Game_BattleMessage>();

        /// <summary>
        /// Indexed by screen picture number and filled on demand by update_pictures.
        /// </summary>
        protected RList<Sprite_Picture> picture_sprites;

        public Sprite_Timer timer_sprite;

        protected Tilemap tilemap;

        /// <summary>
        /// Cleared or pruned alongside the other per-sprite sets whenever a character is removed.
        /// </summary>
        protected HashSet<Sprite_Character> sprite_water_update = new HashSet<Sprite_Character>();

        /// <summary>
        /// Holds visible sprites whose needs_update is false. These get update_shadow every outdoor
        /// frame even though they are not in the per-frame list.
        /// </summary>
        protected HashSet<Sprite_Character> sprite_shadow_update = new HashSet<Sprite_Character>();

        /// <summary>
        /// Holds visible sprites with nonzero verticality whose character has a nonzero vertical
        /// flexibility rate. Their horizontal skew is driven by the wind and wave tables.
        /// </summary>
        protected HashSet<Sprite_Character> sprite_wind_update = new HashSet<Sprite_Character>();

        /// <summary>
        /// Advances by 0.05 per frame in update_water_shaders and feeds the shader's WaterT
        /// parameter.
        /// </summary>
        private float WaterTime = 0;       //tracks water distortion cycles

        /// <summary>
        /// The last texture width sent to the shader as WaterA. The effect callback compares
        /// against it and skips the parameter write when the width is unchanged.
        /// </summary>
        private int saved_width = 0;    //prevents unnecessary updates

        /// <summary>
        /// Water cells from the map's water map, indexed by x, y, z. watercell_tiles mirrors its
        /// dimensions and holds the surface tile drawn for each visible cell.
        /// </summary>
        public SparseMatrix3Bin<WaterCell> watercell_map;

        private SparseMatrix3Val<Tile> watercell_tiles;

        /// <summary>
        /// Passed to the water shader at half strength as DepthColor.
        /// </summary>
        private Color _DepthColor = DataBase.system.abyss_color;

        /// <summary>
        /// For each damaged cell, two crack sprites: one for the top face and one stretched over
        /// the front face.
        /// </summary>
        private SparseMatrix3Val<Sprite[]> DamageGridSprites;

        public List<Sprite_InstantMessage> instant_messages = new List<Sprite_InstantMessage>();

        private List<Sprite_ParticleGenerator> pgen_sprites = new List<Sprite_ParticleGenerator>();

        /// <summary>
        /// Filled each frame from the screen tone. plus goes to the additive light layer and minus
        /// to the subtractive one.
        /// </summary>
        private Color plus = Color.Black, minus = Color.Black;

        private Sprite_LightLayer light_layer_minus;

        private Sprite_LightLayer light_layer_plus;

        /// <summary>
        /// Holds the same two layer objects as light_layer_minus and light_layer_plus, so
        /// update_lightmaps can loop over them.
        /// </summary>
        private Sprite_LightLayer[] light_sprite_finals;

        private bool disposed = false;

        private Effect water_shader_effect;

        private Color saved_color;

        /// <summary>
        /// Counter shared by the per-frame queue loops in update_characters and update_particles.
        /// Each loop resets it to zero when it finishes.
        /// </summary>
        private int changes_processed = 0;

        /// <summary>
        /// With the maximum int value, the event add and remove queue is drained completely every
        /// frame.
        /// </summary>
        private int max_eventchanges_to_process = int.MaxValue;

        /// <summary>
        /// Original opacities of sprites changed for the simplified view, keyed like
        /// character_sprites. They are written back when the view is turned off.
        /// </summary>
        private Dictionary<int, byte> changed_characters;

        /// <summary>
        /// Defaults only. update_outside_characters_shadows_wind_waves recomputes all of these from
        /// the island's wind force whenever wind_changed is set.
        /// </summary>
        private double wind_force_const_angle_deg = 3.0;
        private double wind_force_delta_angle_deg = 3.0;
        private double waves_force_const_angle_deg = 2.0;
        private double waves_force_delta_angle_deg = 5.0;

        private int wind_force_period_frames = 120;
        private int wave_force_period_frames = 120;
        /// <summary>
        /// Number of phase-shifted lookup tables. Each sprite picks one through incremental_value
        /// modulo nphases, so neighbouring sprites do not sway in unison.
        /// </summary>
        private int nphases = 7;

        /// <summary>
        /// wind_phases and wave_phases hold each table's random phase offset. sin_wind and
        /// sin_waves hold one period of precomputed sine values per table.
        /// </summary>
        private int[] wind_phases;
        private int[] wave_phases;
        private double[][] sin_wind;
        private double[][] sin_waves;

        /// <summary>
        /// Frame indices into the wind and wave tables. They advance by one per outdoor frame,
        /// modulo the current period.
        /// </summary>
        private int wind_timer;
        private int wave_timer;
        /// <summary>
        /// Shared by reference with both light layers. refresh_diffuse_light also sums over it to
        /// set the screen's diffuse lighting.
        /// </summary>
        private HashSet<Sprite_Character> light_sprites = new HashSet<Sprite_Character>();

        private bool debug_show_chunks = false;
        protected List<Sprite> debug_sprites;

        private Bitmap debug_bmp;

        private bool _debug_view = false;

        /// <summary>
        /// Opacity given to sprites whose priority differs from characters in simplified view.
        /// Same-as-characters events get three times this, 192.
        /// </summary>
        private byte opacity_for_simplified_events = 64;

        /// <summary>
        /// Setting wind_changed forces the first outdoor update to rebuild the wind and wave
        /// tables.
        /// </summary>
        public Spriteset_Map(float zoom) {
            GameLogic.island.wind_changed = true;
            Graphics.ClearColor = DataBase.system.abyss_color.original_color;
            initialize();
        }
        public Viewport tilemap_viewport {
            get { return viewport1_tilemap; }
        }
        /// <summary>
        /// Also sets the layer's parent_spriteset. remove_layer clears that back-reference before
        /// dropping the layer.
        /// </summary>
        internal void add_layer(SpritesetLayer_Battle spritesetLayer_Battle) {
            layers.Add(spritesetLayer_Battle);
            spritesetLayer_Battle.parent_spriteset = this;
        }
        internal void remove_layer(SpritesetLayer_Battle spritesetLayer_Battle) {
            spritesetLayer_Battle.parent_spriteset = null;
            layers.Remove(spritesetLayer_Battle);
        }
        /// <summary>
        /// Viewports come first because everything else attaches to them. Lightmaps need
        /// viewport3_tint. Characters come before particle generators because
        /// create_particle_generators looks up parent sprites in character_sprites. The map and
        /// island ids are recorded only after building, then one update brings everything to the
        /// current frame.
        /// </summary>
        private void initialize() {
            Performance.TC.tick("Spriteset_Map.initialize");
            create_viewports();
            create_lightmaps();
            create_tilemap();
            create_characters();
            create_loot();
            create_weather();
            create_pictures();
            create_particle_generators();
            create_timer();
            create_ping();
            if (_debug_view) {
                create_debug_sprites();
            }


            map_id = GameLogic.map.map_id;
            island_id = GameLogic.island.island_id;
            Performance.TC.tick(".Spriteset_Map.initialize-update");
            update();
            Performance.TC.tock_console(".Spriteset_Map.initialize-update");
            Performance.TC.tock_console("Spriteset_Map.initialize");
        }
        /// <summary>
        /// Rebuilds the sprite list from the map's generators. Each generator whose parent matches
        /// a character sprite's character gets that sprite as its parent; otherwise the parent is
        /// null.
        /// </summary>
        private void create_particle_generators() {
            pgen_sprites.Clear();
            foreach (var pgen in GameLogic.map.particle_generators.Values) {
                pgen_sprites.Add(new Sprite_ParticleGenerator(pgen, viewport1_tilemap, character_sprites.Values.FirstOrDefault(x => pgen.parent == x.character)));
            }
        }
        /// <summary>
        /// Flips the lighting setting and allows the outdoor tone carousel.
        /// </summary>
        public void ToggleLighting() {
            ToggleLighting(!GraphicSettings.lighting_enabled, true);
        }
        /// <summary>
        /// Outdoors with the carousel allowed, each call steps to the next tint from the day/night
        /// common event, and after the last tint lighting turns off. For example, with three tints
        /// and the current tone at index 2, the index becomes 3, which equals the count, so
        /// lighting turns off at once with tone (-1,-1,-1,-1). The next call starts from -1,
        /// reaches 0, and fades to the first tint over 60 frames. In every other case the enable
        /// argument is applied as given.
        /// </summary>
        public void ToggleLighting(bool enable, bool allow_lighting_carousel) {
            if (GameLogic.map.outside && allow_lighting_carousel) {
                var tones = DataBase.common_events[CommonEvent.NightDayId].list.Where(x => x.code == EventCommand.Code.TintScreen).Select(x => (Tone)x.parameters[0]).ToArray();
                var curr_tone = tones.FindIndex(GameLogic.screen.tone);
                if (!GraphicSettings.lighting_enabled) {
                    curr_tone = -1;
                }
                curr_tone += 1;

                TintTarget target = TintTarget.Inside;
                if (GameLogic.map.outside) {
                    target = TintTarget.Outside;
                }

                if (curr_tone == tones.Length) {
                    curr_tone = -1;
                    GameLogic.screen.start_tone_change(new Tone(-1, -1, -1, -1), 0, target);
                    GraphicSettings.lighting_enabled = false;
                } else {
                    GameLogic.screen.start_tone_change(tones[curr_tone], 60, target);
                    GraphicSettings.lighting_enabled = true;
                }
            } else {
                GraphicSettings.lighting_enabled = enable;
            }

            // With lighting off the screen lighting value is zeroed; with it on, the diffuse total
            // is recomputed from the current light sprites.
            if (!GraphicSettings.lighting_enabled) {
                GameLogic.screen.lighting = 0;
            } else {
                refresh_diffuse_light();
            }

            // Every map event goes through add_extra_sprite, whichever way lighting ended up.
            foreach (var evt in GameLogic.map.events.Values) {
                GameLogic.map.add_extra_sprite(evt);
            }

            // Finally the light layers are created or disposed so they exist exactly when lighting
            // is enabled.
            if (GraphicSettings.lighting_enabled) {
                if (light_layer_minus == null) {
                    create_lightmaps();
                }
            } else if (!GraphicSettings.lighting_enabled && light_layer_minus != null) {
                dispose_lightmaps();
            }
        }
        /// <summary>
        /// The carpet view is changed on the current tilemap before that tilemap is disposed and
        /// rebuilt.
        /// </summary>
        public void cycle_carpet_view() {
            tilemap.cycle_carpet_view();
            dispose_tilemap();
            create_tilemap();
        }
        /// <summary>
        /// Disposes and rebuilds the tilemap, which reloads map data and the tile atlas.
        /// </summary>
        public void refresh_tilemap() {
            dispose_tilemap();
            create_tilemap();
        }
        /// <summary>
        /// Undoes send_to_stack and restores the clear colour it saved. It should follow a
        /// send_to_stack call, because until then saved_color holds the default colour.
        /// </summary>
        public void resume_from_stack() {
            viewport1_tilemap.visible = true;
            viewport2_weather.visible = true;
            viewport3_tint.visible = true;
            Graphics.ClearColor = saved_color;
        }
        /// <summary>
        /// Hides the tilemap, weather and tint viewports, but not the over-tint one. It saves the
        /// clear colour and switches to transparent.
        /// </summary>
        public void send_to_stack() {
            viewport1_tilemap.visible = false;
            viewport2_weather.visible = false;
            viewport3_tint.visible = false;
            saved_color = Graphics.ClearColor;
            Graphics.ClearColor = Color.Transparent;
        }
        /// <summary>
        /// setup_water_shaders is called here because it attaches its effect to viewport1_tilemap,
        /// which must already exist. auto_dispose is false on all four viewports, so they live
        /// until dispose_viewports.
        /// </summary>
        public void create_viewports() {
            Performance.TC.tick(".Spriteset_Map.create_viewports");
            viewport1_tilemap = new Viewport("Spriteset_Map viewport1_TILEMAP");
            viewport1_tilemap.stencil_state = DepthStencilState.Default;  //needed for alpha testing
            viewport1_tilemap.sprite_sampling_mode = SamplerState.LinearClamp;
            viewport1_tilemap.z = 0;

            setup_water_shaders();

            viewport1_tilemap.auto_dispose = false;
            Graphics.main_viewport = viewport1_tilemap;


            viewport2_weather = new Viewport("Spriteset_Map viewport2_WEATHER");
            viewport2_weather.auto_dispose = false;
            viewport2_weather.z = 50;


            viewport3_tint = new Viewport("Spriteset_Map viewport3_TINT");
            viewport3_tint.z = 100;
            viewport3_tint.stencil_state = DepthStencilState.None;
            viewport3_tint.auto_dispose = false;

            viewport4_overtint = new Viewport("Spriteset_Map viewport4_OVERTINT");
            viewport4_overtint.z = 101;
            viewport4_overtint.stencil_state = DepthStencilState.None;
            viewport4_overtint.auto_dispose = false;


            Performance.TC.tock_console(".Spriteset_Map.create_viewports");
        }
        /// <summary>
        /// WaterT is offset by the tilemap's vertical translation (M42) divided by 2π, which ties
        /// the wave phase to the scroll position. For example, an M42 of -62.83 adds 10 to the time
        /// value.
        /// </summary>
        private void update_water_shaders() {
            WaterTime += 0.05f;    //controls distortion's cycle speed

            float WaterT = WaterTime - (1) * viewport1_tilemap.draw_transform.M42 / 6.2831855f;
            water_shader_effect.Parameters["WaterT"].SetValue(WaterT);
        }
        /// <summary>
        /// Attaches the water effect only when the map has water, no effect is attached yet, and
        /// the water_shaders option is on. On maps without water, any attached effect is cleared.
        /// </summary>
        private void setup_water_shaders() {
            if (GameLogic.map.has_water) {
                if (water_shader_effect == null && GameLogic.options.water_shaders) {
                    water_shader_effect = SpriteBatcher_Preserving.ToneColorEffect;

                    // Alpha threshold of 96/255, about 0.376.
                    water_shader_effect.Parameters["alphatreshold"].SetValue(96f / 255f);

                    water_shader_effect.Parameters["DepthColor"].SetValue(_DepthColor.ToVector3() / 2f);

                    //Depth
                    float depth_top = 0.9882353f;
                    float depth_bottom = 1.0117648f;
                    water_shader_effect.Parameters["DepthStart"].SetValue(depth_top);
                    water_shader_effect.Parameters["DepthLength"].SetValue(depth_top - depth_bottom);

                    water_shader_effect.Parameters["WaterL"].SetValue(48f);

                    // Callback run by the viewport with the current texture. It sets WaterA to 1.5
                    // divided by the texture width, so a width of 1024 gives about 0.00146. It
                    // returns false when the width has not changed.
                    Func<Texture2D, bool> AC = new Func<Texture2D, bool>((Texture2D tex) => {
                        if (tex.Width == saved_width) { return false; }  //prevent excessive repetitive updates
                        saved_width = tex.Width;

                        water_shader_effect.Parameters["WaterA"].SetValue(1.5f / tex.Width);

                        return true;
                    });
                    viewport1_tilemap.SetupEffect(water_shader_effect, water_shader_effect.Techniques["Simple_UW_Technique"], water_shader_effect.Techniques["ToneColor_UW_Technique"], AC);
                }
            } else {
                if (water_shader_effect != null) {
                    viewport1_tilemap.ClearEffect();
                    water_shader_effect = null;
                }
            }
        }
        /// <summary>
        /// Does nothing while lighting is disabled, so light_layer_minus stays null. set_cursor and
        /// ToggleLighting check for that, and update_lightmaps returns before using the layers.
        /// Both layers share the light_sprites set.
        /// </summary>
        public void create_lightmaps() {
            if (!GraphicSettings.lighting_enabled) { return; }

            light_sprite_finals = new Sprite_LightLayer[2];

            light_layer_minus = new Sprite_LightLayer(viewport3_tint, SpriteBlend.Subtract);
            light_layer_minus.light_sprites = light_sprites;
            light_sprite_finals[0] = light_layer_minus;

            light_layer_plus = new Sprite_LightLayer(viewport3_tint, SpriteBlend.Add);
            light_layer_plus.light_sprites = light_sprites;
            light_sprite_finals[1] = light_layer_plus;
        }
        /// <summary>
        /// Runs update on every character sprite once and adds those that report special_update to
        /// the per-frame update list. It does nothing after the tilemap viewport has been disposed.
        /// </summary>
        public void update_all_sprites() {
            if (viewport1_tilemap.disposed) {
                return;
            }

            foreach (var sprite in character_sprites.Values) {
                sprite.update();
                if (sprite.special_update) {
                    character_sprites_to_update[sprite.character.id] = sprite;
                }
            }
        }
        public void ToggleWater() {
            tilemap.show_water = !tilemap.show_water;
        }
        /// <summary>
        /// Map data is synced before load_tileset so the atlas is built for a tilemap that already
        /// has its layers. The damage-grid matrix is then recreated at the map's dimensions.
        /// </summary>
        public virtual void create_tilemap() {
            Performance.TC.tick("Spriteset_Map.create_tilemap");
            tilemap = new Tilemap(viewport1_tilemap, 1);
            sync_tilemap_data();


            load_tileset();
            DamageGridSprites = new SparseMatrix3Val<Sprite[]>(GameLogic.map.width, GameLogic.map.height, GameLogic.map.depth);
            Performance.TC.tock_console("Spriteset_Map.create_tilemap");
        }
        /// <summary>
        /// A different map or island, or the editor, assigns map and area data in full. The same
        /// map outside the editor goes through soft_transfer instead.
        /// </summary>
        private void sync_tilemap_data() {

            if (map_id != GameLogic.map.map_id || island_id != GameLogic.island.island_id || GameLogic.map.is_editor) {
                tilemap.map_data = GameLogic.map.data;
                tilemap.area_data = GameLogic.map.map.area_table;
            } else {

                tilemap.soft_transfer(GameLogic.map.data);
            }

            tilemap.shadow_data = GameLogic.map.map.shadows;

            tilemap.outside = GameLogic.map.outside;
            // Water is drawn outdoors, and on any map whose id is below 100.
            tilemap.drawWater = GameLogic.map.outside || GameLogic.map.map_id < 100;

            tilemap.wall_data = GameLogic.map.map.wall_autotile;
            tilemap.carpet_data = GameLogic.map.map.carpet_autotile;
            tilemap.border_data = GameLogic.map.map.border_autotile;

            tilemap.ztable = GameLogic.map.map.visibility_ztable;

            setup_water_shaders();

            // A water map that has already been disposed is reported as an error rather than used.
            if (GameLogic.map.has_water && GameLogic.map.watermap != null) {
                if (GameLogic.map.watermap.Disposed) {
                    throw new ObjectDisposedException("GameLogic.map.watermap");
                }

                tilemap.water_map = GameLogic.map.watermap.water_autotile_map;
                set_watercells(GameLogic.map.watermap.watercells);

                // The clear colour becomes the abyss colour on water maps and opaque black on all
                // others.
                Graphics.ClearColor = DataBase.system.abyss_color;
            } else {
                tilemap.water_map = null;
                Graphics.ClearColor = new Color(0, 0, 0, 255);


            }
            // Ripple requests queued before this sync are dropped; update would otherwise apply
            // them to sprites in the next frame.
            GameLogic.temp.sprite_water_changed.Clear();
        }
        /// <summary>
        /// Replaces the cell source and starts a new empty tile matrix with the same dimensions.
        /// </summary>
        public void set_watercells(SparseMatrix3Bin<WaterCell> watercells) {

            watercell_map = watercells;
            watercell_tiles = new SparseMatrix3Val<Tile>(watercell_map.size_x, watercell_map.size_y, watercell_map.size_z);
        }
        /// <summary>
        /// change holds x, y, z. A missing or hidden cell that has a tile gets the tile disposed,
        /// and the method returns without touching display_level. A visible cell with no tile gets
        /// a new tile, and a visible cell that has one gets it moved. In every non-returning case,
        /// an existing cell then records its current level as display_level.
        /// </summary>
        public void process_watercell_change(int[] change) {
            WaterCell watercell = watercell_map[change[0], change[1], change[2]];
            Tile tile = watercell_tiles[change[0], change[1], change[2]];

            if (watercell == null || !watercell.visible) {
                if (tile != null) {
                    tile.dispose();
                    watercell_tiles[change[0], change[1], change[2]] = null;
                    return;
                }
            } else if (tile == null) {
                watercell_tiles[change[0], change[1], change[2]] = make_watercell_tile(watercell);
            } else {
                update_watercell_tile(watercell, tile);
            }


            if (watercell != null) watercell.display_level = watercell.level;
        }
        /// <summary>
        /// Uses entry 10 of the tilemap's water tiles as the source image and places the tile at
        /// the cell's surface height.
        /// </summary>
        private Tile make_watercell_tile(WaterCell watercell) {
            Tile water_tile = tilemap.water_tile[10];

            // The surface is lowered by the unfilled fraction of the cell. With 4 subdivisions,
            // level 3 and z = 2, surface_height = 2 − 1/4 = 1.75 tile depths above ground.
            float surface_height = watercell.z - ((float)(GraphicSettings.new_water_subdivisions - watercell.level) / GraphicSettings.new_water_subdivisions);
            Tile tile = Tile.Create(water_tile.bitmap, watercell.x * GraphicSettings.tileSize, (watercell.y * GraphicSettings.tileSize) - (int)(surface_height * GraphicSettings.tileDepth), watercell.z, 0, water_tile.src_rect, water_tile.animation_off, water_tile.ownsItsBitmap, viewport1_tilemap);

            // Small negative depth offset, presumably to sort the surface against other tiles at
            // the same z.
            tile.dz = -1f / 510f;
            return tile;
        }
        /// <summary>
        /// Applies to the tilemap, weather and tint viewports only. Setting the current value again
        /// does nothing.
        /// </summary>
        public bool visible {
            get { return _visible; }
            set {
                if (_visible == value) {
                    return;
                }
                _visible = value;
                viewport1_tilemap.visible = value;
                viewport2_weather.visible = value;
                viewport3_tint.visible = value;
            }
        }
        /// <summary>
        /// Same surface-height formula as make_watercell_tile, but it moves an existing tile
        /// vertically only.
        /// </summary>
        private void update_watercell_tile(WaterCell watercell, Tile tiletoupdate) {
            float surface_height = watercell.z - ((float)(GraphicSettings.new_water_subdivisions - watercell.level) / GraphicSettings.new_water_subdivisions);
            tiletoupdate.y = (watercell.y * GraphicSettings.tileSize) - (int)(surface_height * GraphicSettings.tileDepth);
        }
        /// <summary>
        /// Builds an atlas from every tile id from 1 up, skipping empty entries, and hands it to
        /// the tilemap. Width is 32, or 64 for autotiles. Height is twice tileDepth for wall
        /// autotiles, 96 for other autotiles, and 32 otherwise. Animated tiles triple the
        /// horizontal stride.
        /// </summary>
        private void load_tileset() {
            Performance.TC.tick("Spriteset_Map.load_tileset");

            tilemap.refresh();

            int tileSize = 32;

            var tilesetNames = new Dictionary<uint, Tile>();

            //Handle regular tiles
            int[] used_tiles = GameLogic.map.map.used_tiles;
            for (uint tileId = 1; tileId < DataBase.tiles.Length; tileId++) {
                TileInfo tinfo = DataBase.tiles[tileId];
                if (tinfo == null) continue;
                int tileLayer = tinfo.layer;
                int isAnimated = tinfo.animated ? 3 : 1;
                int atSize = tinfo.autotile ? tileSize * 2 : tileSize;
                int tileHeight = tinfo.autotile ? tinfo.type == TileType.Wall ? GraphicSettings.tileDepth * 2 : tileSize * 3 : tileSize;
                // For example, an animated autotile at x = 2 has atSize 64, so srcX = 2 × 64 × 3 =
                // 384, and its animation offset steps 64 pixels to the right per frame.
                int srcX = tinfo.x * atSize * isAnimated;
                int srcY = tinfo.y * tileHeight;

                Point anim_off = new Point(tinfo.animated ? atSize : 0, 0);
                Rectangle src_rect = new Rectangle(srcX, srcY, atSize, tileHeight);
                var new_tile = Tile.Create(GraphicCache.tileset(tinfo.bitmap_name), 0, 0, tileLayer, tinfo.wall_id, src_rect, anim_off, false, Tilemap.fake_viewport);
                new_tile.flags = tinfo.flags;
                // Transparency is kept if either the tile or its wall tile is transparent.
                new_tile.transparent |= tinfo.transparent;
                new_tile.transparent |= DataBase.tiles[tinfo.wall_id].transparent;

                tilesetNames.Add(tileId, new_tile);
            }

            tilemap.tileatlas = tilesetNames;
            Performance.TC.tock_console("Spriteset_Map.load_tileset");
        }
        /// <summary>
        /// Starts both dictionaries afresh, adds a sprite for each map event from a snapshot of the
        /// events, then adds player and follower sprites.
        /// </summary>
        public void create_characters() {
            Performance.TC.tick("Spriteset_Map.create_characters");
            character_sprites = new Dictionary<int, Sprite_Character>();
            character_sprites_to_update = new Dictionary<int, Sprite_Character>();
            foreach (var e in GameLogic.map.events.ToArray()) {
                apply_event_add(e.Key);
            }
            create_player_followers_sprites();


            Performance.TC.tock_console("Spriteset_Map.create_characters");
        }
        /// <summary>
        /// Disposes old gauges, creates seven experience gauges, then builds leader and follower
        /// sprites for each player that has a followers list. A player whose followers list is null
        /// gets no sprite and no stamina gauge. Any id already in use throws.
        /// </summary>
        public void create_player_followers_sprites() {
            if (expGauge_sprites != null && expGauge_sprites.Length != 0) {
                foreach (var sprite in expGauge_sprites) {
                    if (sprite != null) {
                        sprite.dispose();
                    }

                }
            }

            expGauge_sprites = new Sprite_ExpGauge[7];

            if (staminaGauge_sprites != null && staminaGauge_sprites.Length != 0) {
                foreach (var sprite in staminaGauge_sprites) {
                    if (sprite != null) {
                        sprite.dispose();
                    }

                }
            }

            staminaGauge_sprites = new Sprite_StaminaGauge[MultiplayerSettings.maxPlayers];

            for (int i = 0; i < expGauge_sprites.Length; i++) {
                Sprite_ExpGauge s = new Sprite_ExpGauge();
                s.viewport = viewport1_tilemap;
                expGauge_sprites[i] = s;
            }

            if (GameLogic.players == null) throw new NullReferenceException("players");
            if (character_sprites == null) throw new NullReferenceException("character_sprites");
            if (character_sprites_to_update == null) throw new NullReferenceException("character_sprites_to_update");


            player_characters = new Sprite_BattleCharacter[GameLogic.players.Length][];
            foreach (var p in GameLogic.players) {
                if (p == null) throw new NullReferenceException("player");


                // Ids count down from player_index × 10 + follower count + 1. For player 0 with
                // two followers, the last follower gets -3, the first gets -2 and the leader gets
                // -1. For player 1 with one follower, the follower gets -12 and the leader gets
                // -11.
                int index = p.player_index * 10;
                if (p.followers != null) {
                    if (p.followers.data == null) throw new NullReferenceException("followers");
                    int id = index + p.followers.data.Count + 1;
                    var player_sprites = new List<Sprite_BattleCharacter>();
                    foreach (var f in p.followers.data.reverse) {
                        if (f == null) throw new NullReferenceException("follower");
                        if (character_sprites.ContainsKey(-id)) throw new ArgumentException(string.Format("follower {0} already added to character_sprites", id));
                        if (character_sprites_to_update.ContainsKey(-id)) throw new ArgumentException(string.Format("follower {0} already added to character_sprites_to_update", id));
                        Sprite_BattleCharacter s = Sprite_BattleCharacter.Create(viewport1_tilemap, f.actor, f, 1f, -id);
                        if (s == null) throw new NullReferenceException("sprite");
                        s.zoom_x = s.zoom_y = 1f;
                        character_sprites.Add(-id, s);
                        character_sprites_to_update.Add(-id, s);
                        // A player in a vehicle gets each follower sprite updated immediately.
                        if (p.vehicle_id != 0) {
                            s.update();
                        }

                        if (f.actor != null) {
                            // Parents the gauge for this actor id, so the actor id must lie
                            // between 1 and 7.
                            expGauge_sprites[f.actor.actor_id - 1].SetParent(s);
                        }

                        player_sprites.Add(s);
                        id--;
                    }

                    var player_sprite = Sprite_BattleCharacter.Create(viewport1_tilemap, p.actor, p, 1f, -id);

                    if (staminaGauge_sprites[p.player_index] != null) {
                        staminaGauge_sprites[p.player_index].dispose();
                    }

                    Sprite_StaminaGauge gauge = new Sprite_StaminaGauge(p.player_index);
                    gauge.viewport = viewport1_tilemap;
                    gauge.SetParent(player_sprite);
                    // The gauge shows only while stamina is below its maximum.
                    gauge.visible = p.stamina < p.stamina_max;
                    staminaGauge_sprites[p.player_index] = gauge;
                    p.staminaGauge_sprite = staminaGauge_sprites[p.player_index];

                    expGauge_sprites[p.actor.actor_id - 1].SetParent(player_sprite);
                    player_sprites.Add(player_sprite);
                    // Followers were added last-first and the leader last, so reversing gives the
                    // leader first, then followers in list order.
                    player_sprites.Reverse();
                    player_characters[p.player_index] = player_sprites.ToArray();
                    if (character_sprites.ContainsKey(-id)) throw new ArgumentException(string.Format("player {0} already added to character_sprites", id));
                    if (character_sprites_to_update.ContainsKey(-id)) throw new ArgumentException(string.Format("player {0} already added to character_sprites_to_update", id));

                    character_sprites.Add(-id, player_sprite);
                    character_sprites_to_update.Add(-id, player_sprite);
                }

            }
        }
        /// <summary>
        /// Disposes and unregisters every sprite with a negative key, meaning all players and
        /// followers. It iterates over a copy, so removal during the loop is allowed.
        /// </summary>
        public void dispose_player_followers_sprites() {
            List<int> to_remove = new List<int>();
            foreach (var csprite in character_sprites.ToArray()) {
                if (csprite.Key < 0) {
                    csprite.Value.dispose();
                    remove_character(csprite.Key, csprite.Value);
                }
            }
        }

        /// <summary>
        /// Callers dispose the sprite first. A sprite that carried light and was still in
        /// light_sprites triggers a diffuse light recount before the sets are pruned.
        /// </summary>
        private void remove_character(int id, Sprite_Character character) {
            if (character != null && character.light_size > 0 && light_sprites.Remove(character)) {
                refresh_diffuse_light();
            }
            character_sprites_to_update.Remove(id);
            sprite_shadow_update.Remove(character);
            sprite_water_update.Remove(character);
            sprite_wind_update.Remove(character);
            character_sprites.Remove(id);
        }
        public void ToggleAreas(bool show) {
            tilemap.show_areas = show;
        }
        /// <summary>
        /// Recomputes the join text when join permission changes or nothing is cached yet. A new
        /// sprite gets a 111×28 bitmap, widened when the text is wider. Later text changes redraw
        /// into the existing bitmap without resizing it.
        /// </summary>
        public void update_press_start_to_join(int curr_gamepad, Viewport viewport, bool other_players_can_join, bool last_can_join) {
            if (other_players_can_join != last_can_join || cmd_to_show[curr_gamepad] == null) {
                if (other_players_can_join) {
                    cmd_to_show[curr_gamepad] = $"P{curr_gamepad + 1} {DataBase.system.terms.commands["game_start_to_join"].name}";
                } else {
                    cmd_to_show[curr_gamepad] = DataBase.system.terms.commands["game_mp_please_wait"].name;
                }
            }
            Sprite s = press_start_to_join[curr_gamepad];
            if (s == null) {
                s = Sprite.Create();
                var ab = new AdvancedBitmap(111, 28, 0);
                int width = ab.measure_text_ex(cmd_to_show[curr_gamepad]).max_x;
                if (width > ab.width) {
                    ab = new AdvancedBitmap(width, 28, 0);
                }
                s.bitmap = ab;
                s.visible = true;
                s.z = 100;
                ab.player_index = curr_gamepad;
                ab.draw_text_ex(0, 2, cmd_to_show[curr_gamepad], ab.width, 24, 1);
                s.tag = cmd_to_show[curr_gamepad];
                s.viewport = viewport;
                press_start_to_join[curr_gamepad] = s;
            } else if (((s.tag as string) != cmd_to_show[curr_gamepad])) {
                var ab = (AdvancedBitmap)s.bitmap;
                ab.clear();
                ab.draw_text_ex(0, 2, cmd_to_show[curr_gamepad], ab.width, 24, 1);
                s.tag = cmd_to_show[curr_gamepad];
            }
            s.opacity = other_players_can_join ? 255 : 196;
            // Even gamepads sit 6 px from the left edge and odd ones 6 px from the right.
            if (curr_gamepad % 2 == 0) {
                s.x = 6;
            } else {
                s.x = GraphicSettings.render_width - s.width - 6;
            }
            // Gamepads 0 and 1 go at the top, below the quick-access rectangle, or for gamepad 1
            // below the timer while the timer runs. Gamepads 2 and up go 6 px above the bottom
            // edge.
            if (curr_gamepad / 2 == 0) {
                if (curr_gamepad == 1) {
                    if (GameLogic.timer.working) {
                        s.y = 6 + timer_sprite.y + timer_sprite.height;
                    } else {
                        if (GameLogic.players.Length == 1) {
                            Game_Party party = GameLogic.parties.FirstOrDefault();
                            if (party != null && party.actors_no_reinf.Length >= 4) {
                                s.y = GameLogic.rectangle_quick.height;
                            } else {
                                s.y = GameLogic.rectangle_quick.height;
                            }
                        } else {
                            s.y = GameLogic.rectangle_quick.height;
                        }
                    }
                } else {
                    s.y = GameLogic.rectangle_quick.height;
                }
            } else {
                s.y = GraphicSettings.render_height - s.height - 6;
            }
        }
        /// <summary>
        /// Loot whose sprite factory returns null gets no sprite.
        /// </summary>
        public void create_loot() {
            loot_sprites = new RList<Sprite_Loot>();
            foreach (Game_Loot loot in GameLogic.map.loot.Values) {
                Sprite_Loot sprite_Loot = Sprite_Loot.Create(viewport1_tilemap, loot);
                if (sprite_Loot != null) {
                    loot_sprites.Add(sprite_Loot);
                }
            }
        }
        #region Balloons
        /// <summary>
        /// Caps on-screen notifications at 20. add_balloon itself does not check this cap.
        /// </summary>
        public bool CanAddBalloon { get { return instant_messages.Count < 20; } }
        /// <summary>
        /// Runs one update right away so the new balloon is positioned before its first draw.
        /// </summary>
        public Sprite_InstantMessage add_balloon(Game_InstantMessage t, Viewport viewport) {
            Sprite_InstantMessage s = Sprite_InstantMessage.Create(t);
            s.set_viewport(viewport);
            s.update();
            instant_messages.Add(s);
            return s;
        }
        /// <summary>
        /// Returns the first non-exiting message that targets this character, or null when there is
        /// none.
        /// </summary>
        public Game_InstantMessage find_balloon(Game_Character chara) {

            var spr = instant_messages.FirstOrDefault(x => !x.message.is_exiting && x.message.target == chara);
            if (spr == null) return null;
            return spr.message;
        }
        #endregion

        public void create_weather() {
            Performance.TC.tick("Spriteset_Map.create_weather");
            weather = new Spriteset_Weather(viewport2_weather, viewport1_tilemap);
            Performance.TC.tock_console("Spriteset_Map.create_weather");
        }
        /// <summary>
        /// Disposes any old cursors, then creates one per player, all drawn on the tilemap
        /// viewport.
        /// </summary>
        public void create_ping() {
            Performance.TC.tick("Spriteset_Map.create_weather");
            if (ping_cursors != null) {
                for (int i = 0; i < ping_cursors.Length; i++) {
                    ping_cursors[i]?.dispose();
                    ping_cursors[i] = null;
                }
            }
            ping_cursors = new Spriteset_Ping[GameLogic.players.Length];
            for (int i = 0; i < ping_cursors.Length; i++) {
                int player_id = InputManager.player_to_input_index[i];
                ping_cursors[i] = new Spriteset_Ping(i);
                ping_cursors[i].viewport = tilemap_viewport;
            }
            Performance.TC.tock_console("Spriteset_Map.create_weather");
        }
        /// <summary>
        /// Starts empty; update_pictures creates a sprite the first time each picture number
        /// appears.
        /// </summary>
        public void create_pictures() {
            Performance.TC.tick("Spriteset_Map.create_pictures");
            picture_sprites = new RList<Sprite_Picture>();
            Performance.TC.tock_console("Spriteset_Map.create_pictures");
        }
        public void create_timer() {
            Performance.TC.tick("Spriteset_Map.create_timer");
            timer_sprite = new Sprite_Timer(null);
            Performance.TC.tock_console("Spriteset_Map.create_timer");
        }
        /// <summary>
        /// A second call returns at once. Viewports are disposed after everything drawn on them.
        /// Layers are disposed from a copy of the list, so the list may change while they dispose.
        /// </summary>
        public void dispose() {
            Performance.TC.tick("Spriteset_Map.dispose");
            if (disposed) {
                return;
            }
            dispose_tilemap();
            dispose_loot();
            dispose_instant_messages();
            dispose_orphaned_battle_messages();
            dispose_characters();
            dispose_weather();
            dispose_pictures();
            dispose_ping();
            dispose_timer();
            dispose_particle_generators();
            if (_debug_view) {
                dispose_debug_sprites();
            }
            dispose_lightmaps();
            dispose_additional_sprites();
            dispose_viewports();
            Graphics.ClearColor = new Color(0, 0, 0, 255);
            if (layers != null) {
                foreach (var layer in layers.ToArray()) {
                    layer.dispose();
                }
                layers.Clear();
            }

            disposed = true;
            Performance.TC.tock_console("Spriteset_Map.dispose");
        }

        private void dispose_instant_messages() {
            foreach (var msg in instant_messages) {
                msg.dispose();
            }
            instant_messages.Clear();
        }
        private void dispose_orphaned_battle_messages() {
            foreach (var msg in orphaned_battle_messages) {
                msg.dispose();
            }
            orphaned_battle_messages.Clear();
        }
        /// <summary>
        /// Disposes both layers and then the finals array. That array holds the same objects, so
        /// entries already disposed are only cleared.
        /// </summary>
        private void dispose_lightmaps() {
            light_layer_minus?.dispose();
            light_layer_minus = null;
            light_layer_plus?.dispose();
            light_layer_plus = null;
            if (light_sprite_finals != null) {
                for (int i = 0; i < light_sprite_finals.Length; i++) {
                    if (light_sprite_finals[i] != null && !light_sprite_finals[i].disposed) {
                        light_sprite_finals[i].dispose();
                    }
                    light_sprite_finals[i] = null;
                }
            }
            light_sprite_finals = null;
        }

        /// <summary>
        /// Disposes both crack sprites of every damaged cell, then empties the matrix.
        /// </summary>
        private void dispose_additional_sprites() {

            foreach (var group in DamageGridSprites) {
                for (int i = 0; i < group.Length; i++) {
                    group[i].dispose();
                    group[i] = null;
                }
            }
            DamageGridSprites.Clear();
        }

        /// <summary>
        /// Each generator is disposed with the argument false.
        /// </summary>
        private void dispose_particle_generators() {
            foreach (var pgen in pgen_sprites) {
                pgen.dispose(false);
            }
            pgen_sprites.Clear();
        }
        public void dispose_tilemap() {
            tilemap.dispose();
        }
        /// <summary>
        /// Also disposes the exp and stamina gauges and sets both arrays to null, so
        /// create_characters or create_player_followers_sprites must run before update_characters
        /// uses them again. light_sprites is emptied without recomputing diffuse light.
        /// </summary>
        public void dispose_characters() {
            Performance.TC.tick("Spriteset_Map.dispose_characters");
            foreach (var character_sprite in character_sprites.Values) {
                character_sprite.dispose();
            }

            sprite_shadow_update.Clear();
            sprite_water_update.Clear();
            sprite_wind_update.Clear();

            character_sprites.Clear();
            character_sprites_to_update.Clear();

            foreach (var sprite in expGauge_sprites) {
                if (sprite != null) {
                    sprite.dispose();
                }
            }
            expGauge_sprites = null;

            foreach (var sprite in staminaGauge_sprites) {
                if (sprite != null) {
                    sprite.dispose();
                }
            }
            staminaGauge_sprites = null;

            light_sprites.Clear();
            Performance.TC.tock_console("Spriteset_Map.dispose_characters");
        }
        /// <summary>
        /// Disposes the join sprite for one gamepad and clears its slot, so the next update creates
        /// a new one.
        /// </summary>
        public void dispose_single_press_start_to_join(int curr_gamepad) {
            if (press_start_to_join[curr_gamepad] != null) {
                press_start_to_join[curr_gamepad].dispose();
                press_start_to_join[curr_gamepad] = null;
            }
        }
        public void dispose_press_start_to_join() {
            for (int i = 0; i < press_start_to_join.Length; i++) {
                dispose_single_press_start_to_join(i);
            }
        }
        /// <summary>
        /// Disposes every loot sprite, then empties the list.
        /// </summary>
        public void dispose_loot() {
            foreach (var loot_sprite in loot_sprites) {
                loot_sprite.dispose();
            }
            loot_sprites.Clear();
        }
        public void dispose_weather() {
            Performance.TC.tick("Spriteset_Map.dispose_weather");
            weather.dispose();
            Performance.TC.tock_console("Spriteset_Map.dispose_weather");
        }
        public void dispose_pictures() {
            Performance.TC.tick("Spriteset_Map.dispose_pictures");
            picture_sprites.each(sprite => sprite?.dispose());
            Performance.TC.tock_console("Spriteset_Map.dispose_pictures");
        }
        public void dispose_ping() {
            Performance.TC.tick("Spriteset_Map.dispose_ping");
            if (ping_cursors != null) {
                for (int i = 0; i < ping_cursors.Length; i++) {
                    ping_cursors[i]?.dispose();
                    ping_cursors[i] = null;
                }
            }
            Performance.TC.tock_console("Spriteset_Map.dispose_ping");
        }
        public void dispose_timer() {
            timer_sprite.dispose();
        }
        public void dispose_viewports() {
            Performance.TC.tick("Spriteset_Map.dispose_viewports");
            viewport1_tilemap.dispose();
            viewport2_weather.dispose();
            viewport3_tint.dispose();
            viewport4_overtint.dispose();
            Performance.TC.tock_console("Spriteset_Map.dispose_viewports");
        }
        public void set_battle() {
        }
        /// <summary>
        /// Full rebuild of character sprites and loot. Outside the editor, the screen's diffuse
        /// lighting is zeroed until the next once-per-second refresh.
        /// </summary>
        public void refresh_characters() {
            Performance.TC.tick("Spriteset_Map.refresh_characters");
            dispose_characters();
            create_characters();
            refresh_loot();
            if (!GameLogic.map.is_editor) {
                GameLogic.screen.lighting = 0;
            }
            Performance.TC.tock_console("Spriteset_Map.refresh_characters");
        }

        public void refresh_loot() {
            dispose_loot();
            create_loot();
        }
        /// <summary>
        /// Order matters. Ripple and dirty-set bookkeeping come before characters update. A change
        /// of map or island makes update_characters rebuild all character sprites this frame and
        /// makes update_loot drain its queue. Viewports update after sprite positions, because the
        /// water shader and pictures read their transforms and origins, and light layers update
        /// last.
        /// </summary>
        public virtual void update() {
            Performance.PC.tick("Spriteset_Map.update()");
            if (GameLogic.temp.sprite_water_changed.Count > 0) {
                foreach (var changed in GameLogic.temp.sprite_water_changed) {
                    if (character_sprites.TryGetValue(changed, out var sprite)) {
                        sprite.update_ripples();
                    }
                }
                GameLogic.temp.sprite_water_changed.Clear();
            }
            if (Game_Temp.dirty_update_sprites.Count > 0) {

                // A visible sprite goes into the shadow set when it is not in per-frame update,
                // and into the wind set when it bends. An invisible sprite leaves both sets. Ids
                // without a sprite are skipped, and the dirty set is then cleared.
                foreach (var changed in Game_Temp.dirty_update_sprites) {
                    if (character_sprites.TryGetValue(changed, out var sprite)) {
                        if (sprite.visible) {
                            if (!sprite.needs_update) {
                                sprite_shadow_update.Add(sprite);
                            } else {
                                sprite_shadow_update.Remove(sprite);
                            }

                            if (sprite.verticality != 0 && sprite.character.vertical_flexibility_rate != 0) {
                                sprite_wind_update.Add(sprite);
                            } else {
                                sprite_wind_update.Remove(sprite);
                            }
                        } else {
                            sprite_shadow_update.Remove(sprite);
                            sprite_wind_update.Remove(sprite);
                        }


                    }
                }
                Game_Temp.dirty_update_sprites.Clear();
            }

            // Sprites belong to another map or island: request a full character and loot pass.
            if (island_id != GameLogic.island.island_id || map_id != GameLogic.map.map_id) {
                GameLogic.map.characters_changed = true;
                GameLogic.map.loot_changed = true;
            }


            update_tileset();
            update_tilemap();
            update_loot();
            update_instant_messages();
            update_battle_messages();
            update_characters();
            update_particles();

            if (_debug_view) {
                update_debug_sprites();
            }

            update_weather();
            update_ping();
            update_pictures();
            update_timer();
            update_viewports();
            update_lightmaps();

            Performance.PC.tock("Spriteset_Map.update()");
        }

        /// <summary>
        /// After a removal the index steps back so the next message is not skipped.
        /// </summary>
        private void update_instant_messages() {
            for (int i = 0; i < instant_messages.Count; i++) {
                Sprite_InstantMessage instant_message = instant_messages[i];
                instant_message.update();
                if (!instant_message.isAlive) {
                    instant_message.dispose();
                    instant_messages.Remove(instant_message);
                    i--;
                }
            }
        }
        /// <summary>
        /// Battle messages advance by a fixed step of 1/60 of a second per frame, whatever the
        /// frame time.
        /// </summary>
        public void update_battle_messages() {
            for (int i = 0; i < orphaned_battle_messages.Count; i++) {
                var battle_message = orphaned_battle_messages[i];
                battle_message.update(1f / 60);
                if (!battle_message.isAlive) {
                    battle_message.dispose();
                    orphaned_battle_messages.Remove(battle_message);
                    i--;
                }
            }
        }



        /// <summary>
        /// Applies either tile changes or water-cell changes in one frame, never both, so
        /// water-cell changes wait while the tile queue is non-empty. A changed tileset reloads the
        /// atlas and rebuilds all character sprites.
        /// </summary>
        public void update_tileset() {
            Performance.PC.tick("Spriteset_Map.update_tileset()");
            if (GameLogic.tileset.tilemap_change.Count > 0) {
                applyTilemapChangesUIT();
            } else if (GameLogic.tileset.watercell_change.Count > 0) {
                applyWaterCellChangesUIT();

            }

            if (GameLogic.tileset.changed) {
                load_tileset();
                refresh_characters();
                GameLogic.tileset.changed = false;
            }
            Performance.PC.tock("Spriteset_Map.update_tileset()");
        }

        /// <summary>
        /// An entry whose third value is -999 marks a water change; any other entry is a tile
        /// change. Both branches drain the whole queue in this frame.
        /// </summary>
        private void applyTilemapChangesUIT() {
            if (GameLogic.tileset.tilemap_change.All(xyz => xyz[2] == -999)) {
                while (GameLogic.tileset.tilemap_change.Count > 0) {
                    var to_change = GameLogic.tileset.tilemap_change.Dequeue();
                    tilemap.process_water_change(to_change);
                }
            } else
                while (GameLogic.tileset.tilemap_change.Count > 0) {
                    var to_change = GameLogic.tileset.tilemap_change.Dequeue();

                    if (to_change[2] == -999) {
                        tilemap.process_water_change(to_change);
                    } else {
                        tilemap.process_tile_change_threadunsafe(to_change);
                    }
                }
        }
        /// <summary>
        /// Drains the whole water-cell queue; each entry is an x, y, z triple.
        /// </summary>
        private void applyWaterCellChangesUIT() {
            while (GameLogic.tileset.watercell_change.Count > 0) {
                var to_change = GameLogic.tileset.watercell_change.Dequeue();
                process_watercell_change(to_change);
            }
        }

        /// <summary>
        /// The tilemap resyncs when the map's data object has been replaced. Its origin is display
        /// position times tile size, so display_x 10.5 with 32-pixel tiles gives 336. The editor
        /// always uses shadow opacity 128.
        /// </summary>
        public void update_tilemap() {
            Performance.PC.tick("Spriteset_Map.update_tilemap()");
            if (tilemap.map_data != GameLogic.map.data) {
                sync_tilemap_data();
            }
            var tx = (int)(GameLogic.map.display_x * GraphicSettings.tileSize * 1);
            var ty = (int)(GameLogic.map.display_y * GraphicSettings.tileSize * 1);
            if (tx != tilemap.ox || ty != tilemap.oy) {
                tilemap.ox = tx;
                tilemap.oy = ty;
            }

            if (GameLogic.map.is_editor) tilemap.shadow_opacity = 128;
            else tilemap.shadow_opacity = GameLogic.screen.shadow_opacity;

            tilemap.update();


            // Only one damage-grid change is taken per frame. A positive value creates or reuses
            // the cell's crack sprites; zero or below disposes them.
            if (GameLogic.map.damage_grid_changes.Count > 0) {
                var change = GameLogic.map.damage_grid_changes.Dequeue();
                var xyz = change.Item1;
                var change_val = change.Item2;
                if (change_val > 0f) {

                    var crack_sprites = DamageGridSprites[xyz.X, xyz.Y, xyz.Z];
                    if (crack_sprites == null) {
                        crack_sprites = new Sprite[2];
                        for (int i = 0; i < crack_sprites.Length; i++) {
                            Sprite sprite = Sprite.Create();
                            sprite.viewport = viewport1_tilemap;
                            sprite.bitmap = GraphicCache.system("crack");
                            sprite.x = xyz.X * GraphicSettings.tileSize;
                            sprite.y = xyz.Y * GraphicSettings.tileSize - xyz.Z * GraphicSettings.tileDepth;
                            sprite.z = xyz.Z;
                            crack_sprites[i] = sprite;
                        }
                        // The second sprite covers the front face. It is shifted 32 px down,
                        // placed one z lower, and stretched vertically to tileDepth pixels.
                        crack_sprites[1].y += 32;
                        crack_sprites[1].z -= 1;
                        crack_sprites[1].zoom_y = GraphicSettings.tileDepth / 32f;

                        DamageGridSprites[xyz.X, xyz.Y, xyz.Z] = crack_sprites;
                    }
                    foreach (var cls in crack_sprites) {
                        // Opacity grows with damage from 128; a value of 0.5 gives 0.5 × 128 + 128
                        // = 192.
                        cls.opacity = (int)(change_val * 128f) + 128;
                    }

                } else {
                    if (DamageGridSprites[xyz.X, xyz.Y, xyz.Z] != null) {


                        Sprite[] csprites = DamageGridSprites[xyz.X, xyz.Y, xyz.Z];
                        foreach (var cls in csprites) {
                            cls.dispose();
                        }
                        for (int i = 0; i < csprites.Length; i++) {
                            csprites[i] = null;
                        }
                        DamageGridSprites[xyz.X, xyz.Y, xyz.Z] = null;
                    }
                }
            }

            Performance.PC.tock("Spriteset_Map.update_tilemap()");
        }
        /// <summary>
        /// Works only while lighting layers exist. It places a cursor light of size 10 on the
        /// subtractive layer.
        /// </summary>
        public void set_cursor(Vector3 position) {
            if (light_layer_minus == null) return;
            light_layer_minus.cursor_pos = position;
            light_layer_minus.cursor_light_size = 10;
        }

        /// <summary>
        /// Applies at most 10 generator changes per frame. Positive ids are additions and negative
        /// ids are removals of the matching generator. Remaining changes wait for later frames, and
        /// all generators and free particles update every frame.
        /// </summary>
        public void update_particles() {
            Performance.PC.tick("Spriteset_Map.update_particles()");

            if (GameLogic.map.particle_changes.Count > 0) {

                while (GameLogic.map.particle_changes.Count > 0 && changes_processed < 10) {
                    var change = GameLogic.map.particle_changes.Dequeue();
                    if (change > 0) {
                        apply_pgen_add(change);
                    } else {
                        apply_pgen_remove(-change);
                    }
                    changes_processed++;
                }
                changes_processed = 0;
            }

            foreach (var pgen in pgen_sprites) {
                pgen.update();
            }
            Sprite_ParticleGenerator.UpdateFreeParticles();
            Performance.PC.tock("Spriteset_Map.update_particles()");
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because removing entries while
        /// enumerating the dictionary would throw.
        /// </summary>
        public void dispose_characters(IEnumerable<Game_BattleCharacter> followers) {
            List<int> to_remove = new List<int>();
            foreach (var csprite in character_sprites) {
                // This removes only the sprites of the given followers, including from the
                // shadow, wind and light sets.
                if (followers.Contains(csprite.Value.character)) {
                    to_remove.Add(csprite.Key);
                }
            }
            foreach (var key in to_remove) {
                var removed_sprite = character_sprites[key];
                removed_sprite.dispose();
                remove_character(key, removed_sprite);
            }
        }

        /// <summary>
        /// Disposes every sprite with this generator id, then drops them from the list.
        /// </summary>
        private void apply_pgen_remove(int change) {
            foreach (var pgen in pgen_sprites.Where(x => x.id == change)) {
                pgen.dispose(false);
            }
            pgen_sprites.RemoveAll(x => x.id == change);
        }

        /// <summary>
        /// Ids no longer present on the map are ignored. A parent is looked up first among
        /// battle-layer enemy sprites, then among map character sprites, and the generator is
        /// created without a parent if neither matches.
        /// </summary>
        private void apply_pgen_add(int change) {


            if (!GameLogic.map.particle_generators.TryGetValue(change, out var tpgen))
                return;

            Viewport view = viewport1_tilemap;
            if (tpgen.position == ParticleGenerator.ParticleGeneratorType.AboveLight) {
                view = viewport4_overtint;
            }

            if (tpgen.parent != null) {
                Sprite_Character parent = null;
                foreach (var layer in layers) {
                    if (layer == null) continue;
                    parent = layer.enemy_sprites.FirstOrDefault(x => x.character == tpgen.parent);
                    if (parent != null) {
                        break;
                    }
                }
                if (parent == null) {
                    parent = character_sprites.Values.FirstOrDefault(x => tpgen.parent == x.character);
                }
                pgen_sprites.Add(new Sprite_ParticleGenerator(tpgen, view, parent));
            } else {
                pgen_sprites.Add(new Sprite_ParticleGenerator(tpgen, view, null));
            }
        }

        /// <summary>
        /// Runs in stages: full rebuild when requested, party-order fixes, event additions and
        /// removals, update-type changes, then the extra-update queue. Outside the editor, the
        /// per-frame sprite, shadow, wind and gauge updates follow.
        /// </summary>
        public void update_characters() {
            Performance.PC.tick("Spriteset_Map.update_characters()");

            if (GameLogic.map.characters_changed) {
                refresh_characters();
                if (_debug_view) {
                    dispose_debug_sprites();
                    create_debug_sprites();
                }
                GameLogic.map.characters_changed = false;
                island_id = GameLogic.island.island_id;
                map_id = GameLogic.map.map_id;
            }

            // After a party reorder, followers recompute dive and swim ability, and players are
            // flagged for refresh. Exp gauges are reattached for ids -1 to -4, which are player
            // 0's leader and first three followers.
            if (GameLogic.temp.party_order_dirty) {
                GameLogic.temp.party_order_dirty = false;
                foreach (var p in GameLogic.players) {
                    if (p.followers != null)
                        foreach (var f in p.followers.data) {
                            f.refresh_can_dive_swim(false);
                        }
                    p.need_refesh = true;
                }
                for (int i = 0; i < 4; i++) {
                    if (character_sprites.TryGetValue(-i - 1, out var x)) {
                        int actor_id = ((x.character as Game_BattleCharacter)?.battler as Game_Actor)?.actor_id ?? 0;
                        if (actor_id > 0) {
                            expGauge_sprites[actor_id - 1].SetParent(character_sprites[-i - 1] as Sprite_BattleCharacter);
                        }
                    }
                }
            }

            if (GameLogic.map.spriteset_event_changes.Count > 0) {

                while (GameLogic.map.spriteset_event_changes.Count > 0 && changes_processed < max_eventchanges_to_process) {
                    var change = GameLogic.map.spriteset_event_changes.Dequeue();
                    if (change > 0) {

                        apply_event_add(change);
                    } else {

                        apply_event_remove(-change);
                    }
                    changes_processed++;
                }
                changes_processed = 0;
            }

            // Processes at most 10 update-type changes per frame, and only once no event additions
            // or removals are pending. changes_processed is 0 here, so with 25 queued, 10 are
            // handled now. Requeued entries count toward the cap, which keeps the loop finite.
            if (GameLogic.map.spriteset_event_changes.Count == 0) { //keep event updates as much behind adding/removing events as possible
                int updates_to_process = Math.Min(10, changes_processed + GameLogic.map.events_that_changed_update_type.Count);
                while (GameLogic.map.events_that_changed_update_type.Count > 0 && changes_processed < updates_to_process) {
                    var change = GameLogic.map.events_that_changed_update_type.Dequeue();
                    // A positive id puts the sprite into per-frame update, or is requeued until
                    // the sprite exists.
                    if (change > 0) {

                        if (character_sprites.TryGetValue(change, out var sprite)) {
                            character_sprites_to_update[change] = sprite;
                        } else {
                            GameLogic.map.events_that_changed_update_type.Enqueue(change);
                        }
                    } else {
                        // A negative id asks to leave per-frame update. Erased events are
                        // disposed, or requeued while an animation still plays. Sprites that still
                        // need updates stay and are requeued. All others are removed from the
                        // per-frame list.
                        if (!character_sprites.TryGetValue(-change, out var sprite)) {
                            sprite = null;
                        } else if (!sprite.needs_update) {
                            sprite.update();
                        }
                        if (sprite != null && ((Game_Event)sprite.character).erased) {

                            if (sprite.animation) {
                                GameLogic.map.events_that_changed_update_type.Enqueue(change);
                            } else {
                                sprite.dispose();
                                remove_character(-change, sprite);
                            }
                        } else if (sprite != null && sprite.needs_update) {
                            // Requeues only when the opposite, positive request for this id is not
                            // already queued.
                            if (!GameLogic.map.events_that_changed_update_type.Contains(-change))
                                GameLogic.map.events_that_changed_update_type.Enqueue(change);
                        } else {
                            character_sprites_to_update.Remove(-change);
                        }
                    }
                    changes_processed++;
                }
                changes_processed = 0;
            }

            // Up to 10 extra updates per frame. Ids without a sprite go back to the end, and c
            // counts them so the loop stops once only requeued ids remain.
            if (GameLogic.map.spriteset_extra_sprites_to_update_queue.Count > 0) {
                int c = 0;
                while (GameLogic.map.spriteset_extra_sprites_to_update_queue.Count > c && changes_processed < 10) {
                    Sprite_Character sprite = null;
                    int change = GameLogic.map.spriteset_extra_sprites_to_update_queue[0];
                    GameLogic.map.spriteset_extra_sprites_to_update_queue.RemoveAt(0);
                    if (character_sprites.TryGetValue(change, out sprite)) {
                        sprite.update();
                        if (sprite.needs_update) {
                            character_sprites_to_update[change] = sprite;
                        }
                        sprite.character.in_extra_update_queue = false;
                    } else {
                        GameLogic.map.spriteset_extra_sprites_to_update_queue.Add(change);
                        c++;
                    }
                    changes_processed++;
                }
                changes_processed = 0;
            }

            if (!GameLogic.map.is_editor) {

                if (GameLogic.map.outside) {
                    update_outside_characters_shadows_wind_waves();
                }
                foreach (KeyValuePair<int, Sprite_Character> sprite in character_sprites_to_update) {
                    sprite.Value.update();
                }

                // A pending exp flag marks every gauge for an exp refresh before the gauges
                // update.
                if (GameLogic.temp.expgain_needs_update) {
                    GameLogic.temp.expgain_needs_update = false;
                    foreach (var s in expGauge_sprites) {
                        s.needs_exp_update = true;
                    }
                }
                foreach (var s in expGauge_sprites) {
                    s.update();
                }

                foreach (var s in staminaGauge_sprites) {
                    if (s != null) {
                        s.update();
                    }

                }
            }
            Performance.PC.tock("Spriteset_Map.update_characters()");
        }

        /// <summary>
        /// On a wind change the tables are rebuilt with m = wind force / 100. With m = 0.5, wind
        /// sways 6.5° ± 3.39° over 90 frames and waves sway 4° ± 7° over 115 frames. Wind periods
        /// never drop below 20 frames and wave periods never below 80.
        /// </summary>
        private void update_outside_characters_shadows_wind_waves() {
            if (GameLogic.island.wind_changed) {

                double m = GameLogic.island.reference_wind_force / 100.0;

                wind_force_const_angle_deg = 13.0 * (m);
                wind_force_delta_angle_deg = 0.75 + Math.Pow(Math.Abs(m) * 3.25, 2);
                wind_force_period_frames = (int)Math.Max(Math.Ceiling(140 - 100 * Math.Abs(m)), 20);

                waves_force_const_angle_deg = 8.0 * (m);
                waves_force_delta_angle_deg = 3 + Math.Pow(Math.Abs(m) * 4f, 2); ;
                wave_force_period_frames = (int)Math.Max(Math.Ceiling(140 - 50 * Math.Abs(m)), 80);


                if (wind_phases == null || wind_phases.Length != nphases) {
                    wind_phases = new int[nphases];
                    wave_phases = new int[nphases];
                    sin_wind = new double[nphases][];
                    sin_waves = new double[nphases][];

                }

                for (int p = 0; p < nphases; p++) {
                    float period_offset = 0.2f;
                    // Each table's wind phase is shifted by 0.2 × period × (GM.rand() − 0.5).
                    wind_phases[p] = (int)(wind_force_period_frames * period_offset * (GM.rand() - 0.5));

                    if (sin_wind[p] == null || sin_wind[p].Length != wind_force_period_frames) {
                        sin_wind[p] = new double[wind_force_period_frames];
                    }
                    for (int i = 0; i < wind_force_period_frames; i++) {

                        // Over one period the angle swings sinusoidally around the constant tilt
                        // by the delta. Each entry stores the sine of that angle in radians.
                        double deg = Math.Sin((double)(2 * (i + wind_phases[p]) / (double)wind_force_period_frames) * Math.PI) * wind_force_delta_angle_deg + wind_force_const_angle_deg;
                        sin_wind[p][i] = Math.Sin(deg / 180.0 * Math.PI);
                    }
                    // Wave tables take a random phase anywhere in the period.
                    wave_phases[p] = GM.rand(wave_force_period_frames);

                    if (sin_waves[p] == null || sin_waves[p].Length != wave_force_period_frames) {
                        sin_waves[p] = new double[wave_force_period_frames];
                    }
                    for (int i = 0; i < wave_force_period_frames; i++) {

                        double deg = Math.Sin((double)(2 * (i + wave_phases[p]) / (double)wave_force_period_frames) * Math.PI) * waves_force_delta_angle_deg + waves_force_const_angle_deg;
                        sin_waves[p][i] = Math.Sin(deg / 180.0 * Math.PI);
                    }
                }

                GameLogic.island.wind_changed = false;
            }
            wind_timer = (wind_timer + 1) % wind_force_period_frames;
            wave_timer = (wave_timer + 1) % wave_force_period_frames;


            foreach (var s in sprite_shadow_update) {
                s.update_shadow();
            }


            foreach (var s in sprite_wind_update) {
                double a = 0;
                // Characters below the water level sway with the waves; all others sway with the
                // wind.
                if (s.character.z < WaterSettings.water_z) {

                    a = sin_waves[s.incremental_value % nphases][wave_timer];
                } else {

                    a = sin_wind[s.incremental_value % nphases][wind_timer];
                }
                // Skew grows with sprite height; height 64, sine 0.1 and flexibility 0.5 give a
                // skew of 3.2.
                s.skew_x = (float)(s.height * a * s.character.vertical_flexibility_rate);
            }
        }

        /// <summary>
        /// Removes the sprite for this event id, if one exists, from every tracking set after
        /// disposing it.
        /// </summary>
        private void apply_event_remove(int event_id) {
            Sprite_Character sprite = null;
            if (character_sprites.TryGetValue(event_id, out sprite)) {
                if (sprite != null) {
                    sprite.dispose();
                }
                remove_character(event_id, sprite);
            }
        }
        /// <summary>
        /// Returns null when the event is missing, erased or already has a sprite. Otherwise it
        /// registers the sprite, applies simplified-view opacity when that mode is on, adds it to
        /// per-frame update when needed, and queues a light update for events with light or
        /// sub-characters.
        /// </summary>
        protected virtual Sprite_Character apply_event_add(int event_id) {
            Game_Event evt = null;
            if (!GameLogic.map.events.TryGetValue(event_id, out evt) || evt.erased) {
                return null;
            }
            if (character_sprites.ContainsKey(event_id)) {
                return null;
            }

            Sprite_Character sprite = Sprite_Character.Create(viewport1_tilemap, evt, 1f, event_id);
            character_sprites.Add(event_id, sprite);

            if (tilemap.simple_mode) {
                simple_mode_sprite_added(event_id, sprite);
            }

            if (evt.updateable || sprite.needs_update) {
                character_sprites_to_update[event_id] = sprite;
            }

            if (evt.light_size > 0 || evt.has_sub_characters) {
                GameLogic.temp.sprite_light_changed.Add(evt.id);
            }
            return sprite;
        }

        public void update_loot() {

            Performance.PC.tick("Spriteset_Map.update_loot()");
            // Positive entries create a sprite for new loot at its original zoom. Negative entries
            // dispose every sprite for that loot id, and disposed sprites are then dropped.
            if (GameLogic.map.loot_changed) {
                while (GameLogic.map.loot_changes.Count > 0) {
                    var change = GameLogic.map.loot_changes.Dequeue();

                    if (change > 0) {
                        Game_Loot loot = null;
                        if (GameLogic.map.loot.TryGetValue(change, out loot)) {
                            Sprite_Loot sprite = Sprite_Loot.Create(viewport1_tilemap, loot);
                            if (sprite != null) {
                                sprite.zoom_x = sprite.zoom_y = 1 * sprite.original_zoom;
                                loot_sprites.Add(sprite);
                            }
                        }
                    } else {
                        change = -change;
                        foreach (var sprite in loot_sprites) {
                            if (sprite.loot.id == change) {
                                sprite.dispose();
                            }
                        }
                        loot_sprites.RemoveAll(x => x.disposed);
                    }
                }
                GameLogic.map.loot_changed = false;
            }

            foreach (var sprite in loot_sprites) {
                sprite.update();
            }
            Performance.PC.tock("Spriteset_Map.update_loot()");
        }
        /// <summary>
        /// Copies weather type, power and scroll position from the screen and map into the weather
        /// set before it updates.
        /// </summary>
        public void update_weather() {
            Performance.PC.tick("Spriteset_Map.update_weather()");
            weather.type = GameLogic.screen.weather_type;
            weather.power = GameLogic.screen.weather_power;
            weather.ox = (int)(GameLogic.map.display_x * GraphicSettings.tileSize);
            weather.oy = (int)(GameLogic.map.display_y * GraphicSettings.tileSize);
            weather.update();
            Performance.PC.tock("Spriteset_Map.update_weather()");
        }

        /// <summary>
        /// Pictures are created on first sight of each number. Each is offset by the over-tint
        /// viewport's origin, which update_viewports copies from the tilemap.
        /// </summary>
        public void update_pictures() {
            Performance.PC.tick("Spriteset_Map.update_pictures()");


            foreach (var picture in GameLogic.screen.pictures.Values) {
                if (picture_sprites[picture.number] == null) {
                    picture_sprites[picture.number] = new Sprite_Picture(viewport4_overtint, picture);

                }

                picture_sprites[picture.number].update();
                picture_sprites[picture.number].x += viewport4_overtint.ox;
                picture_sprites[picture.number].y += viewport4_overtint.oy;
            }
            Performance.PC.tock("Spriteset_Map.update_pictures()");
        }

        /// <summary>
        /// Players whose index is beyond the cursor array are skipped.
        /// </summary>
        public void update_ping() {
            Performance.PC.tick("Spriteset_Map.update_ping()");
            foreach (var player in GameLogic.players) {
                if (ping_cursors.Length > player.player_index) {
                    ping_cursors[player.player_index].Update();
                }
            }
            Performance.PC.tock("Spriteset_Map.update_ping()");
        }
        public void update_timer() {
            Performance.PC.tick("Spriteset_Map.update_timer()");
            timer_sprite.update();
            Performance.PC.tock("Spriteset_Map.update_timer()");
        }
        /// <summary>
        /// Queued light ids are dropped once should_remove_light_update_temp returns true. Diffuse
        /// light is recounted once per second. The screen tone is split into additive and
        /// subtractive colours for the two layers, and its gray value goes to the tilemap viewport.
        /// </summary>
        public void update_lightmaps() {
            if (!GraphicSettings.lighting_enabled) return;

            if (GameLogic.temp.sprite_light_changed.Count > 0) {
                GameLogic.temp.sprite_light_changed.RemoveWhere(should_remove_light_update_temp);
            }

            if (GlobalTimers.oneSecond_timer_flag) { //Updates once per second
                refresh_diffuse_light();
            }


            GameLogic.screen.tone.toColors(out plus, out minus);

            light_layer_minus.set_light_color(minus);
            light_layer_plus.set_light_color(plus);
            viewport1_tilemap.tone.gray = GameLogic.screen.tone.gray;


            foreach (var sprite in light_sprite_finals) {
                sprite.update();
            }
        }
        /// <summary>
        /// Id 0 always stays queued. Ids not among map characters are looked up in battle layers,
        /// and if still not found they are dropped. Otherwise the sprite's light update decides
        /// whether to keep the id.
        /// </summary>
        private bool should_remove_light_update_temp(int id) {
            if (id == 0) return false;
            if (!character_sprites.TryGetValue(id, out var sprite)) {
                foreach (var layer in layers) {
                    sprite = layer.GetSprite(id);
                }
                if (sprite == null) {
                    return true;
                }
            }
            return update_light_sprite_temp(sprite);
        }

        /// <summary>
        /// Adds or removes the sprite and its character sub-sprites in light_sprites depending on
        /// whether each has light and a character. It returns the inverse of update_light's result,
        /// so the id leaves the queue once update_light returns false.
        /// </summary>
        internal bool update_light_sprite_temp(Sprite_Character s) {
            bool keep = s.update_light();
            if (s.sub_sprites != null) {
                foreach (var sprite in s.sub_sprites) {
                    if (sprite is Sprite_Character ss) {
                        if (ss.light_size == 0 || ss.character == null) {
                            light_sprites.Remove(ss);
                        } else {
                            light_sprites.Add(ss);
                        }
                    }
                }
            }
            if (s.light_size == 0 || s.character == null) {
                light_sprites.Remove(s);
            } else {
                light_sprites.Add(s);
            }
            return !keep;
        }

        /// <summary>
        /// Sums each light's alpha × size × 8, scaled by distance from player 0. Lights within 5
        /// cells count fully, lights beyond 15 cells are skipped, and lights in between fall off
        /// linearly.
        /// </summary>
        private void refresh_diffuse_light() {
            int max_distance = 15;
            int visibility_distance = 5;
            float diffusion_light_size = 0;
            foreach (var sprite in light_sprites) {
                if (sprite != null && sprite.character != null && sprite.character.light_color != null) {
                    float dist = (sprite.character.distance_from_character(GameLogic.players[0], false) - visibility_distance) / (max_distance - visibility_distance);
                    if (dist > 1) continue;
                    if (dist < 0) dist = 0;
                    diffusion_light_size += sprite.character.light_color.alpha * sprite.character.light_size * 8 * (1 - dist);
                }
            }
            GameLogic.screen.lighting = diffusion_light_size;
        }

        /// <summary>
        /// The tilemap origin follows the display position and is offset sideways by screen shake.
        /// A tint alpha of 255 minus brightness makes brightness 255 fully clear and brightness 0
        /// opaque black. The draw transform is rebuilt after the viewport updates and before the
        /// water shader reads it, then published for other code.
        /// </summary>
        public void update_viewports() {
            Performance.PC.tick("Spriteset_Map.update_viewports()");

            viewport1_tilemap.ox = (int)(GameLogic.map.display_x * 1 * GraphicSettings.tileSize - GameLogic.screen.shake);
            viewport1_tilemap.oy = (int)(GameLogic.map.display_y * 1 * GraphicSettings.tileSize);
            viewport1_tilemap.zoom = 1f;
            viewport2_weather.color.set(GameLogic.screen.flash_color);
            viewport2_weather.ox = viewport1_tilemap.ox;
            viewport2_weather.oy = viewport1_tilemap.oy;
            viewport2_weather.zoom = 1f;
            viewport3_tint.color.set(0, 0, 0, 255 - GameLogic.screen.brightness);
            viewport4_overtint.ox = viewport1_tilemap.ox;
            viewport4_overtint.oy = viewport1_tilemap.oy;
            viewport4_overtint.zoom = 1f;

            viewport1_tilemap.update();
            viewport2_weather.update();
            viewport3_tint.update();
            viewport4_overtint.update();

            viewport1_tilemap.update_draw_transform();
            viewport2_weather.apply_draw_transform(viewport1_tilemap.draw_transform);
            viewport4_overtint.apply_draw_transform(viewport1_tilemap.draw_transform);

            if (water_shader_effect != null) {
                update_water_shaders();
            }
            GraphicSettings.spriteset_map_transform = viewport1_tilemap.draw_transform;

            Performance.PC.tock("Spriteset_Map.update_viewports()");
        }
        public int tilemap_x {
            get { return viewport1_tilemap.x; }
            set { viewport1_tilemap.x = value; }
        }
        public int tilemap_y {
            get { return viewport1_tilemap.y; }
            set { viewport1_tilemap.y = value; }
        }

        /// <summary>
        /// Expresses the source island's origin in destination coordinates and moves weather
        /// particles by that offset in pixels. transfer_particles does the same for particle
        /// generators.
        /// </summary>
        public void transfer_weather(int source_island, int destination_island) {
            float x, y;
            GameLogic.world.change_reference_system(source_island, 0, 0, destination_island, out x, out y);
            weather.transform_particles(x * GraphicSettings.tileSize, y * GraphicSettings.tileSize);
        }

        public void transfer_particles(int source_island, int destination_island) {
            float x, y;
            GameLogic.world.change_reference_system(source_island, 0, 0, destination_island, out x, out y);
            foreach (var pgen in pgen_sprites)
                pgen.translate(x * GraphicSettings.tileSize, y * GraphicSettings.tileSize);
        }

        /// <summary>
        /// Maps a screen position to a cell through the inverse draw transform, with 32-pixel
        /// cells. z comes from the visibility table, or is 3 when the cell is outside the map. y is
        /// raised by 0.75 × z and rounded, so a world y of 320 with z 2 gives 10 + 1.5 = 11.5,
        /// which rounds to 12. x stays fractional.
        /// </summary>
        public static float[] get_mouse_cell_cohordinates(Vector2 position, Viewport viewport) {
            Vector2 mouse_position = position;
            viewport.update_draw_transform();
            var mouse_transform = Vector2.Transform(mouse_position, viewport.inverse_draw_transform);

            var tcell_cohordinates = mouse_transform / 32f;
            float x = tcell_cohordinates.X;
            float y = tcell_cohordinates.Y;
            int z = 3;

            if (GameLogic.map.valid((int)x, (int)y, 3)) {
                z = GameLogic.map.map.visibility_ztable[(int)x, (int)y];
            }
            y = (int)Math.Round(y + (z * 0.75f));
            return new float[] { x, y, z };
        }
        /// <summary>
        /// Turning the value on creates debug sprites; turning it off disposes them. Setting the
        /// current value again does nothing.
        /// </summary>
        public bool debug_view {
            get { return _debug_view; }
            set {
                if (_debug_view == value) return;
                _debug_view = value;
                if (_debug_view) {
                    create_debug_sprites();
                } else {
                    dispose_debug_sprites();
                }
            }
        }
        /// <summary>
        /// Turns lighting off while simplified view is on, with no tone carousel, and refreshes the
        /// tilemap. Entering the view saves and lowers opacities. Leaving it restores the saved
        /// opacities and debug flags, and keeps debug_observed for events that show debug text.
        /// </summary>
        public void toggle_simplified_view(bool enabled) {

            tilemap.simple_mode = enabled;
            ToggleLighting(!enabled, false);
            tilemap.refresh();


            if (enabled) {
                changed_characters = new Dictionary<int, byte>();
                foreach (var cs in character_sprites) {
                    var s = cs.Value;
                    if (s.character.priority_type != EventTemplate.Page.PriorityType.SameAsCharacters) {
                        changed_characters[cs.Key] = s.character.opacity;
                        s.character.opacity = opacity_for_simplified_events;
                        s.update();
                    } else if (s.character is Game_Event evt) {
                        changed_characters[cs.Key] = s.character.opacity;
                        s.character.opacity = (byte)(opacity_for_simplified_events * 3);
                        evt.debug_observed = true;
                        evt.debug_collision = true;
                    }
                }
            } else {
                if (changed_characters != null) {
                    DebugRpg.debugView_datas.Clear();
                    foreach (var cs in changed_characters) {
                        Sprite_Character s = null;
                        if (character_sprites.TryGetValue(cs.Key, out s)) {
                            s.character.opacity = cs.Value;
                            if (s.character is Game_Event evt) {
                                evt.debug_collision = false;
                                if (!evt.debug_text) {
                                    evt.debug_observed = false;
                                }
                            }
                            s.update();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Applies the simplified-view opacity rules to a sprite created while the view is on.
        /// </summary>
        private void simple_mode_sprite_added(int event_id, Sprite_Character sprite) {
            if (sprite.character.priority_type != EventTemplate.Page.PriorityType.SameAsCharacters) {
                changed_characters[event_id] = sprite.character.opacity;
                sprite.character.opacity = opacity_for_simplified_events;
                sprite.update();
            } else if (sprite.character is Game_Event evt) {
                changed_characters[event_id] = sprite.character.opacity;
                sprite.character.opacity = (byte)(opacity_for_simplified_events * 3);
                evt.debug_observed = true;
                evt.debug_collision = true;
            }
        }

        /// <summary>
        /// Moves pending points and segments into the main lists, then builds sprites for all of
        /// them. Zero-length segments are skipped here, while create_segment throws for any length
        /// below 1.
        /// </summary>
        public void create_debug_sprites() {
            debug_sprites = new List<Sprite>();
            if (debug_bmp != null && debug_bmp.disposed) debug_bmp = null;
            debug_bmp = debug_bmp ?? new Bitmap(Graphics.mono);
            if (debug_show_chunks)
                for (int chunk_x = 0; chunk_x < GameLogic.map.size_in_chunks_x; chunk_x++) {
                    for (int chunk_y = 0; chunk_y < GameLogic.map.size_in_chunks_y; chunk_y++) {
                        // Two chunk-length lines start at each chunk's far corner, one at angle 0
                        // and one at -90, together tracing the chunk grid.
                        int p1_x = ((chunk_x + 1) * GraphicSettings.chunk_size) * GraphicSettings.tileSize;
                        int p1_y = ((chunk_y + 1) * GraphicSettings.chunk_size) * GraphicSettings.tileSize;

                        debug_sprites.Add(CreateSegment(p1_x, p1_y, GraphicSettings.chunk_size * GraphicSettings.tileSize, 0));
                        debug_sprites.Add(CreateSegment(p1_x, p1_y, GraphicSettings.chunk_size * GraphicSettings.tileSize, -90));
                    }
                }

            GameLogic.debug.points.AddRange(GameLogic.debug.new_points);
            GameLogic.debug.new_points.Clear();
            if (GameLogic.debug.points.Count > 0) {
                foreach (var dp in GameLogic.debug.points) {
                    debug_sprites.Add(create_point(dp));
                }
            }
            GameLogic.debug.segments.AddRange(GameLogic.debug.new_segments);
            GameLogic.debug.new_segments.Clear();
            if (GameLogic.debug.segments.Count > 0) {
                foreach (var ds in GameLogic.debug.segments) {
                    Point p = ds.p2 - ds.p1;
                    float length_sqrt = (float)Math.Sqrt(p.X * p.X + p.Y * p.Y);
                    if (length_sqrt == 0) {
                        continue;
                    }
                    debug_sprites.Add(create_segment(ds));
                }
            }
        }

        /// <summary>
        /// Draws a 2×2 pixel of the mono bitmap stretched to L pixels, anchored at its bottom
        /// centre and rotated by angle_deg.
        /// </summary>
        private Sprite CreateSegment(int x, int y, float L, float angle_deg) {
            var s = Sprite.Create();
            s.viewport = viewport1_tilemap;
            s.x = x;
            s.y = y;
            s.z = 200;
            s.bitmap = debug_bmp;
            s.src_rect_set(new Rectangle(0, 0, 2, 2));
            s.ox = 1;
            s.oy = 2;
            s.zoom_x = 1;
            s.zoom_y = L / 2f;
            s.angle = angle_deg;
            s.visible = true;
            s.update();
            return s;
        }
        /// <summary>
        /// The unrotated sprite extends along y, hence the +90° on the direction angle. For p1
        /// (0,0) and p2 (30,40), the length is 50, zoom_y is 25 and the angle is 53.13 + 90 =
        /// 143.13°. verticality carries the z slope along the segment.
        /// </summary>
        private Sprite create_segment(Game_DebugInfo.DebugSegment data) {
            var p = data.p2 - data.p1;
            var angle_rad = Math.Atan2(p.Y, p.X);
            var angle_deg = MathHelper.ToDegrees((float)angle_rad);
            var length_sqrt = (float)Math.Sqrt(p.X * p.X + p.Y * p.Y);
            if (length_sqrt < 1) {
                throw new InvalidOperationException("Segment length cannot be less than 1, please check your data");
            }
            var s = Sprite.Create();
            s.viewport = viewport1_tilemap;
            s.x = data.p1.X;
            s.y = data.p1.Y;
            s.z = data.z1;
            s.dz = 1f / 100f;
            s.verticality = (data.z2 - data.z1) / length_sqrt;
            s.bitmap = debug_bmp;
            s.src_rect_set(new Rectangle(0, 0, 2, 2));
            s.ox = 1;
            s.oy = 2;
            s.zoom_x = data.width / 2f;
            s.zoom_y = length_sqrt / 2f;
            s.angle = angle_deg + 90;
            s.color = data.color;
            s.visible = true;
            s.tag = data;
            s.update();
            return s;
        }
        /// <summary>
        /// A point with text gets its own square bitmap of the given diameter, filled with its
        /// colour and labelled. A point without text scales the shared 2×2 pixel to its diameter.
        /// The tag keeps the data so the sprite can be found later for removal.
        /// </summary>
        private Sprite create_point(Game_DebugInfo.DebugPoint data) {
            var s = Sprite.Create();

            s.x = data.p.X;
            s.y = data.p.Y;
            s.z = data.z;
            s.dz = 1f / 100f;
            if (data.text != null) {
                var ab = new AdvancedBitmap(data.diameter, data.diameter, 0);
                ab.clear(data.color);
                ab.draw_text(0, 0, data.diameter, data.diameter, data.text, 0);
                s.bitmap = ab;
                s.ox = 1;
                s.oy = 1;
                s.zoom_x = 1;
                s.zoom_y = 1;
            } else {
                s.bitmap = debug_bmp;
                s.src_rect_set(new Rectangle(0, 0, 2, 2));
                s.color = data.color;
                s.ox = 1;
                s.oy = 1;
                s.zoom_x = data.diameter / 2;
                s.zoom_y = data.diameter / 2;
            }
            s.visible = true;
            s.tag = data;
            s.viewport = viewport1_tilemap;
            s.update();
            return s;
        }

        /// <summary>
        /// Applies pending additions and removals incrementally. Sprites are matched for removal by
        /// their tag holding the same data object, and only entries actually present in the main
        /// lists are removed.
        /// </summary>
        private void update_debug_sprites() {
            if (GameLogic.debug.new_points.Count > 0) {
                foreach (var dp in GameLogic.debug.new_points) {
                    debug_sprites.Add(create_point(dp));
                }
                GameLogic.debug.points.AddRange(GameLogic.debug.new_points);
                GameLogic.debug.new_points.Clear();
            }
            if (GameLogic.debug.rem_points.Count > 0) {
                foreach (var dp in GameLogic.debug.rem_points) {
                    if (GameLogic.debug.points.Remove(dp)) {
                        var spr = debug_sprites.FirstOrDefault(X => X.tag == dp);
                        if (spr != null) {
                            spr.dispose();
                            debug_sprites.Remove(spr);
                        }
                    }
                }
                GameLogic.debug.rem_points.Clear();
            }
            if (GameLogic.debug.new_segments.Count > 0) {
                foreach (var ds in GameLogic.debug.new_segments) {
                    debug_sprites.Add(create_segment(ds));
                }
                GameLogic.debug.segments.AddRange(GameLogic.debug.new_segments);
                GameLogic.debug.new_segments.Clear();
            }
            if (GameLogic.debug.rem_segments.Count > 0) {
                foreach (var dp in GameLogic.debug.rem_segments) {
                    if (GameLogic.debug.segments.Remove(dp)) {
                        var spr = debug_sprites.FirstOrDefault(X => X.tag == dp);
                        if (spr != null) {
                            spr.dispose();
                            debug_sprites.Remove(spr);
                        }
                    }
                }
                GameLogic.debug.rem_segments.Clear();
            }
        }
        /// <summary>
        /// Leaves debug_sprites null; create_debug_sprites builds a new list.
        /// </summary>
        public void dispose_debug_sprites() {
            foreach (var s in debug_sprites) {
                s.dispose();
            }
            debug_sprites.Clear();
            debug_sprites = null;
        }

        /// <summary>
        /// Disposes both crack sprites of every damaged cell and empties the matrix, as disposal
        /// does.
        /// </summary>
        public void clear_tile_cracks() {

            foreach (var group in DamageGridSprites) {
                for (int i = 0; i < group.Length; i++) {
                    group[i].dispose();
                    group[i] = null;
                }

            }
            DamageGridSprites.Clear();
        }

        private bool _visible = true;

        /// <summary>
        /// True while any on-screen notification is of the quest type.
        /// </summary>
        public bool is_questmessage_visible() {
            if (instant_messages.Any(x => x.message.type == Sprite_InstantMessage.Notification_Type.Quest)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True while any on-screen notification is of the balloon type.
        /// </summary>
        public bool is_balloonmessage_visible() {
            if (instant_messages.Any(x => x.message.type == Sprite_InstantMessage.Notification_Type.Baloon)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The message is ticked and disposed by update_battle_messages, or by dispose.
        /// </summary>
        internal void add_orphaned_battlemessage(Game_BattleMessage message) {
            orphaned_battle_messages.Add(message);
        }
    }
}
