/*
 * Stores the user's options, many of them as pass-throughs to static state in the sound, input and
 * graphics classes, so reading or setting them changes those classes directly. binary_write stores
 * the settings in a fixed order, headed by the application's svn version. binary_read reads them
 * back in the same order and stops early for older files, so fields added later keep their current
 * values. apply pushes the stored values back into the subsystems. OnLanguageChanged updates the
 * default font, clears language caches and rebuilds references on actors, map events and loot.
 */
using PELRILOR.Base;
using System;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELRILOR.Game{
    /// <summary>
    /// Information about some options in the application.
    /// </summary>
    public class Game_Options : PELRILOR.Base.IBinarizable {
        /// <summary>
        /// Used by the zoom properties below; each zoom factor is larger when this is on.
        /// </summary>
        public bool farview;
        public bool farview_changed;
        public bool always_run;
        public bool easy;
        /// <summary>
        /// The dialogue property mirrors this into game switch 118, but binary_read assigns the
        /// field directly, so reading does not update the switch.
        /// </summary>
        private bool _dialogue = false;
        private bool _skipTutorials = false;
        private bool _disable_gp1_pl1;
        public bool water_shaders = true;
        /// <summary>
        /// Null means the user has no custom mapping; binary_write stores a false flag in that case
        /// and binary_read then leaves InputManager.input_mapping unchanged.
        /// </summary>
        public Dictionary<PELRILOR.Input.Command, PELRILOR.Input.CommandList> custom_input_mapping;
        /// <summary>
        /// 0 means follow the system language; any other value is an index into
        /// LanguagePreferences.Languages.
        /// </summary>
        public int _favored_language;

        /// <summary>
        /// Compile-time capability flags; the menu code can read them, but this class does not
        /// enforce them.
        /// </summary>
        public const bool water_shaders_can_enable = true;
        public const bool disable_gp1_pl1_can_enable = false;
        public const bool farview_can_enable = false;
        public const bool displaymode_can_change = false;
        public const bool error_report_possible = true;
        public const bool can_open_cheatcodes = true;
        public const bool can_change_overscan = false;
        public const bool can_change_offsets = true;

        public const bool can_configure_controls = true;
        public const bool can_change_always_run = true;

        #region Local System Settings for the Game

        /// <summary>
        /// If the game will be saved on the local folder or on the AppData/Roaming folder. Needed to reinstall the game.
        /// </summary>
        public bool save_to_local_folder;

        #endregion

        /// <summary>
        /// Returns the effect volume as value between 0.0f and 100.0f.
        /// </summary>
        /// <returns>The effect volume.</returns>
        public float effects_volume{
            // The value lives in the static Sound class, so every Game_Options instance reads and
            // writes the same volume.
            get{return PELRILOR.Rpg.Sound.SoundEffectVolume;}
            set{PELRILOR.Rpg.Sound.SoundEffectVolume = value;}
        }
        /// <summary>
        /// Returns the background volume as value between 0.0f and 100.0f.
        /// </summary>
        /// <returns>The background effect volume.</returns>
        public float background_volume{
            get{return PELRILOR.Rpg.Sound.BackgroundSoundVolume;}
            set{PELRILOR.Rpg.Sound.BackgroundSoundVolume = value;}
        }
        /// <summary>
        /// Returns the music volume as value between 0.0f and 100.0f.
        /// </summary>
        /// <returns>The music volume.</returns>
        public float music_volume{
            get{return PELRILOR.Rpg.Sound.MusicVolume;}
            set{
                PELRILOR.Rpg.Sound.MusicVolume = value;
            }
        }

        /// <summary>
        /// Mute, vibration, input scale and the touch modes are also static state, shared by every
        /// instance.
        /// </summary>
        public bool mute { get => PELRILOR.Rpg.Sound.Mute; set => PELRILOR.Rpg.Sound.Mute = value; }
        public bool vibrationDisabled{get => PELRILOR.Input.InputManager.vibrationDisabled; set => PELRILOR.Input.InputManager.vibrationDisabled = value;}

        public static bool music_can_change = false;

        /// <summary>
        /// Day colour, night colour and background are plain indices; reset_default restores 0, 38
        /// and 1.
        /// </summary>
        public int _ui_color_day;
        public int _ui_color_night = 38;
        public int _ui_background = 1;

        /// <summary>
        /// Static initializer, evaluated once when the class is first used, so a later TVMode
        /// change does not update it.
        /// </summary>
        public static bool can_change_input_scale = !PELRILOR.Base.ApplicationSettings.TVMode;
        public float input_scale {
            get{return PELRILOR.Input.InputManager.inputScaleUser;}
            set{
                PELRILOR.Input.InputManager.inputScaleUser = value;
            }
        }

        public static float overscan_safearea_value {
            get => PELRILOR.Base.GraphicSettings.overscan;
            set {
                // Clamps to the range 50 to 150: 200 becomes 150 and 30 becomes 50. The viewport
                // is rebuilt only when the clamped value actually changes, so setting the same
                // value again does nothing.
                var v = System.Math.Min(System.Math.Max(50.0f,value),150.0f);
                if (v != PELRILOR.Base.GraphicSettings.overscan) {
                    PELRILOR.Base.GraphicSettings.overscan = v;
                    PELRILOR.Drawing.Graphics.setup_back_viewport();
                }
            }
        }

        #region Language

        /// <summary>
        /// Favored language of the user.
        /// </summary>
        /// <returns>The game language.</returns>
        public int active_language_id {
            get {
                // 0 asks LanguagePreferences for the active supported language.
                if (_favored_language == 0) {
                    return PELRILOR.Rpg.LanguagePreferences.ActiveSupportedLanguageId();
                } else {
                    // An index below Languages.Length is returned as is. Anything else falls back
                    // to 1: with five languages, a stored value of 7 returns 1.
                    if (PELRILOR.Rpg.LanguagePreferences.Languages.Length > _favored_language) {
                        return _favored_language;
                    } else {
                        return 1;
                    }
                }
            }
        }
        /// <summary>
        /// Favored language of the user.
        /// </summary>
        /// <returns>The game language.</returns>
        public string active_language_string {
            get {
                if (_favored_language == 0) {
                    return PELRILOR.Rpg.LanguagePreferences.ActiveSupportedLanguage();
                } else {
                    // Indexes Languages directly with no range check; binary_read resets
                    // out-of-range stored values to 0.
                    return PELRILOR.Rpg.LanguagePreferences.Languages[_favored_language];
                }
            }
        }

        /// <summary>
        /// Static, so it works on global game state and not on an options instance.
        /// </summary>
        public static void OnLanguageChanged(){
            var s = PELRILOR.Rpg.DataBase.system.get_default_game_font_name();
            // DefaultFontChanged is raised only when the database font name differs from the
            // current default.
            if (PELRILOR.Drawing.Font.default_name != s) {
                PELRILOR.Drawing.Font.default_name = s;
                Game_Options.DefaultFontChanged?.Invoke();
            }
            // Caches are cleared first, and then fix_references runs on the actors and on event
            // inventories.
            PELRILOR.Rpg.DataBase.clear_cached_crafting();
            GameLogic.ClearPreconfCache();
            GameLogic.ClearLanguageCache();
            // Null actor entries are skipped.
            foreach (var c in GameLogic.actors._data.Values) {
                if (c != null) {c.fix_references();}
            }
            // Covers every map of the current island, skipping null maps and erased events.
            if (GameLogic.island != null && GameLogic.island.maps_data != null) {
                foreach (var a in GameLogic.island.maps_data.Values) {
                    if (a != null && a.eventData != null) {
                        foreach (var d in a.eventData.Values) {
                            if (d != null && !d.erased && d.inventory != null) {
                                d.inventory.fix_references();
                            }
                        }
                    }
                }
            }
            // Repeats the same pass for the maps of every island in the world data.
            if (GameLogic.world != null && GameLogic.world.islands_data != null) {
                foreach (var b in GameLogic.world.islands_data.Values) {
                    if (b != null && b.game_map_data != null) {
                        foreach (var a in b.game_map_data.Values) {
                            if (a != null && a.eventData != null) {
                                foreach (var d in a.eventData.Values) {
                                    if (d != null && !d.erased && d.inventory != null) {
                                        d.inventory.fix_references();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Then the live map: its events, plus each loot entry that has an item.
            if (GameLogic.map != null && GameLogic.map.events != null) {
                foreach (var d in GameLogic.map.events.Values) {
                    if (d != null && !d.erased && d.inventory != null) {
                        d.inventory.fix_references();
                    }
                }
                foreach (var loot in GameLogic.map.loot) {
                    if (loot.Value != null && loot.Value.item != null) {
		                loot.Value.FixReferences();
	                }
                }
            }
        }
        #endregion

        #region INPUT MODE
        /// <summary>
        /// The three touch modes are stored in InputManager; binary_read restores them from newer
        /// files.
        /// </summary>
        public PELRILOR.Input.InputMode touch_input_mode { get => PELRILOR.Input.InputManager.touch_input_mode; set => PELRILOR.Input.InputManager.touch_input_mode = value; }
        public PELRILOR.Input.MovementVirtualControlMode touch_move_mode { get => PELRILOR.Input.InputManager.touch_move_mode; set => PELRILOR.Input.InputManager.touch_move_mode = value; }
        public PELRILOR.Input.ButtonsVirtualControlMode touch_buttons_mode { get => PELRILOR.Input.InputManager.touch_buttons_mode; set => PELRILOR.Input.InputManager.touch_buttons_mode = value; }
        /// <summary>
        /// Default of 10 frames; serialized with the touch modes.
        /// </summary>
        private int _touch_acceleartion_frames = 10;
        public int touch_acceleration_frames {
            get => _touch_acceleartion_frames;
            set => _touch_acceleartion_frames = value;
        }
        #endregion

        #region GameLogic Options that change by user
        /// <summary>
        /// Only in single-player. When touch zoom is on, farview is ignored; otherwise farview
        /// alone turns it on.
        /// </summary>
        public bool zoom_ui{
            get{
                if (PELRILOR.Input.InputManager.touch_zoom_ui){
                    return GameLogic.players.Length == 1;
                }else{
                    return farview && GameLogic.players.Length == 1;
                }
            }
        }
        /// <summary>
        /// Either farview or touch zoom turns it on, but again only with exactly one player.
        /// </summary>
        public bool zoom_windows{
            get{
                return (farview || PELRILOR.Input.InputManager.touch_zoom_ui) && GameLogic.players.Length == 1;
            }
        }
        /// <summary>
        /// Window zoom factor: 1.3 with farview, otherwise 1.2.
        /// </summary>
        public float zoom_f_wind{
            get{
                if (farview){
                    return 1.3f;
                }else{
                    return 1.2f;
                }
            }
        }
        /// <summary>
        /// Touch zoom with farview gives 1.6; touch zoom alone gives 1.2; farview alone gives 1.2;
        /// neither gives 1.0.
        /// </summary>
        public float zoom_f{
            get{
                if (PELRILOR.Input.InputManager.touch_zoom_ui){
                    if (farview){
                        return 1.6f;
                    }else{
                        return 1.2f;
                    }
                }else if (farview){
                    return 1.2f;
                }else{
                    return 1.0f;
                }
            }
        }
        /// <summary>
        /// Still written and read so the binary layout keeps its positions.
        /// </summary>
        [Obsolete]
        private bool _windowed;
        [Obsolete]
        private int _resolution_w;
        [Obsolete]
        private int _resolution_h;

        /// <summary>
        /// Returns if the game has dialogues.
        /// </summary>
        /// <returns>True if game has dialogues enabled.</returns>
        public bool dialogue {
            get {return _dialogue;}
            set {
                _dialogue = value;
                // Keeps game switch 118 equal to the option, so event scripts can test it.
                GameLogic.switches[118] = value;
            }
        }
        public bool SkipTutorials {
            get {return _skipTutorials;}
            set {
                _skipTutorials = value;
                // Likewise mirrored into game switch 24.
                GameLogic.switches[24] = value;
            }
        }

        public static bool support_vibration = false;
        public static bool touchinputmode_can_change = !PELRILOR.Base.ApplicationSettings.TVMode;
        /// <summary>
        /// Returns if the game has GP1/PL1 enabled.
        /// </summary>
        public bool disable_gp1_pl1 {
            get {return _disable_gp1_pl1;}
            set {
                _disable_gp1_pl1 = value;
                // Reconfigures the multiplayer controller on every set, even when the value does
                // not change.
                PELRILOR.Input.InputManager.configure_multiplayer_controller_config(_disable_gp1_pl1);
            }
        }
        public bool reduce_flashes { get => PELRILOR.Base.GraphicSettings.options_reduce_flashes; set => PELRILOR.Base.GraphicSettings.options_reduce_flashes = value; }
        public bool pixel_perfect { get => PELRILOR.Base.GraphicSettings.pixel_perfect; set => PELRILOR.Base.GraphicSettings.pixel_perfect = value; }

        #endregion

        /// <summary>
        /// Sets the game options to their default values.
        /// </summary>
        public void reset_default(){
            mute = false;
            background_volume = 100.0f;
            effects_volume = 100.0f;
            music_volume = 100.0f;
            farview = false;
            easy = false;
            _favored_language = 0;
            dialogue = false;
            SkipTutorials = false;
            disable_gp1_pl1 = false;
            always_run = false;
            water_shaders = true;
            input_scale = 1.0f;

            // Default virtual gamepad anchors: the movement control at 0,540 and the buttons at
            // 960,540.
            PELRILOR.Input.VirtualGamepad_Hybrid.last_move_reference_x = 0;
            PELRILOR.Input.VirtualGamepad_Hybrid.last_move_reference_y = 540;    
            PELRILOR.Input.VirtualGamepad_Hybrid.last_buttons_reference_x = 960;
            PELRILOR.Input.VirtualGamepad_Hybrid.last_buttons_reference_y = 540;   

            _ui_color_day = 0;
            _ui_color_night = 38;
            _ui_background = 1;
        }

        #region Offsets
        /// <summary>
        /// -1 means unset; apply pushes the offsets to the renderer only when offset_bot is 0 or
        /// more.
        /// </summary>
        public int offset_left = -1;
        public int offset_right = -1;
        public int offset_bot = -1;
        public int offset_top = -1;
        #endregion

        #region Serialization
        /// <summary>
        /// The field order here must match binary_read exactly; the leading version number is what
        /// the reader compares against to skip newer fields.
        /// </summary>
        public void binary_write(BinaryWriter bw){
            bw.Write(PELRILOR.Base.ApplicationSettings.svn_version);
            bw.Write(mute);
            bw.Write(music_volume);
            bw.Write(effects_volume);
            bw.Write(background_volume);
            if (custom_input_mapping == null){
                bw.Write(false);
            }else{
                bw.Write(true);
                // Keys are written as an int array and values as a binary array. The count comes
                // first and is used as the dictionary capacity when the mapping is read.
                bw.Write(custom_input_mapping.Count);
                bw.Write(custom_input_mapping.Keys.Cast<int>().ToArray());
                bw.Write(custom_input_mapping.Values.ToArray());
            }
            bw.Write(farview);
            bw.Write(_favored_language);
            bw.Write(_dialogue);
            bw.Write(easy);
            // Obsolete values are still written to keep the layout.
            bw.Write(_windowed);
            bw.Write(_resolution_w);
            bw.Write(_resolution_h);
            bw.Write(_disable_gp1_pl1);

            bw.Write(save_to_local_folder);
            bw.Write(water_shaders);
            bw.Write(_skipTutorials);
            // Static overscan, read back through the clamping setter.
            bw.Write(overscan_safearea_value);
            bw.Write(input_scale);
            bw.Write((int)touch_input_mode);
            bw.Write((int)touch_move_mode);
            bw.Write((int)touch_buttons_mode);
            bw.Write(touch_acceleration_frames);
            bw.Write(PELRILOR.Input.VirtualGamepad_Hybrid.last_buttons_reference_x);
            bw.Write(PELRILOR.Input.VirtualGamepad_Hybrid.last_buttons_reference_y);
            bw.Write(PELRILOR.Input.VirtualGamepad_Hybrid.last_move_reference_x);
            bw.Write(PELRILOR.Input.VirtualGamepad_Hybrid.last_move_reference_y);
            bw.Write(vibrationDisabled);
            bw.Write(always_run);
            bw.Write(offset_top);
            bw.Write(offset_left);
            bw.Write(offset_right);
            bw.Write(offset_bot);
            bw.Write(_ui_color_day);
            bw.Write(_ui_color_night);
            bw.Write(_ui_background);
            bw.Write(reduce_flashes);
            bw.Write(pixel_perfect);
        }

        internal bool individual_inventories_for_multiplayer = true;

        /// <summary>
        /// The fields are read in binary_write's order; each later version check returns early,
        /// leaving any newer fields at their current values.
        /// </summary>
        public void binary_read(BinaryReader br){
            var ver = br.ReadInt32();
            // Files written by versions below 14155 are rejected outright.
            if (ver < 14155){
                throw new Exception("Invalid version");
            }
            mute = br.ReadBoolean();
            music_volume = br.ReadSingle();
            effects_volume = br.ReadSingle();
            background_volume = br.ReadSingle();
            var custom_input_mapping_b = br.ReadBoolean();
            if (custom_input_mapping_b) {
                var c = br.ReadInt32();
                custom_input_mapping = new Dictionary<PELRILOR.Input.Command, PELRILOR.Input.CommandList>(c);
                // Keys were stored as ints and are cast back to Command; the loop below pairs them
                // with the values by index.
                var keys = br.ReadArrayOf<int>(true).Select(i => (PELRILOR.Input.Command)i).ToArray();
                var values = br.ReadArrayOfBin<PELRILOR.Input.CommandList>();
                for (var i = 0; i < keys.Length; i++) {
                    custom_input_mapping.Add(keys[i],values[i]);
                }
                // Builds a new InputManager mapping: a copy of the old one, then the custom
                // entries overwriting matching commands, then every fixed mapping appended to its
                // command's list.
                var old_mapping = PELRILOR.Input.InputManager.input_mapping;
                PELRILOR.Input.InputManager.input_mapping = new Dictionary<PELRILOR.Input.Command, PELRILOR.Input.CommandList>();
                foreach (var (k,l) in old_mapping) {
                    PELRILOR.Input.InputManager.input_mapping[k] = l;
                }
                foreach (var (k,l) in custom_input_mapping) {
                    PELRILOR.Input.InputManager.input_mapping[k] = l;
                }
                foreach (var (k,commands) in PELRILOR.Input.InputManager.fixed_input_mapping) {
                    foreach (var k2 in commands) {
                        PELRILOR.Input.InputManager.input_mapping[k].Add(k2);
                    }
                }
            }
            farview = br.ReadBoolean();
            _favored_language = br.ReadInt32();
            // An out-of-range language index falls back to 0, following the system language.
            if (_favored_language >= PELRILOR.Rpg.LanguagePreferences.Languages.Length) {_favored_language = 0;}
            _dialogue = br.ReadBoolean();
            easy = br.ReadBoolean();
            // Obsolete values are read only to advance the stream.
            _windowed = br.ReadBoolean();
            _resolution_w = br.ReadInt32();
            _resolution_h = br.ReadInt32();
            _disable_gp1_pl1 = br.ReadBoolean();

            if (ver <= 10038) {
                return;
            }
            save_to_local_folder = br.ReadBoolean();

            if (ver <= 10769) {
                return;
            }
            water_shaders = br.ReadBoolean();

            if (ver <= 11616) {
                return;
            }
            _skipTutorials = br.ReadBoolean();

            if (ver <= 11971) {
                return;
            }
            // Assigned through the property, so it is clamped to 50 to 150 and the viewport is
            // refreshed.
            overscan_safearea_value = br.ReadSingle();
            var input_scale_load = br.ReadSingle();
            // Stored scales outside 0.2 to 3.0 are treated as invalid and replaced by 1: a stored
            // 5.0 loads as 1.
            if (input_scale_load < 0.2f || input_scale_load > 3.0f) {
                input_scale = 1;
            }else {
                input_scale = input_scale_load;
            }

            if (ver <= 14177) {
                return;
            }
            touch_input_mode = (PELRILOR.Input.InputMode)br.ReadInt32();
            // For versions above 14177 up to 14236, the stored mode is read and then replaced by
            // VirtualGamepad_Hybrid.
            if (ver <= 14236) {
                touch_input_mode = PELRILOR.Input.InputMode.VirtualGamepad_Hybrid;
                return;
            }
            touch_move_mode = (PELRILOR.Input.MovementVirtualControlMode)br.ReadInt32();
            touch_buttons_mode = (PELRILOR.Input.ButtonsVirtualControlMode)br.ReadInt32();
            touch_acceleration_frames = br.ReadInt32();
            if (ver <= 14237) {
                return;
            }
            // The anchor order matches the writer: buttons x and y, then movement x and y.
            PELRILOR.Input.VirtualGamepad_Hybrid.last_buttons_reference_x = br.ReadInt32();
            PELRILOR.Input.VirtualGamepad_Hybrid.last_buttons_reference_y = br.ReadInt32();
            PELRILOR.Input.VirtualGamepad_Hybrid.last_move_reference_x = br.ReadInt32();
            PELRILOR.Input.VirtualGamepad_Hybrid.last_move_reference_y = br.ReadInt32();

            // From here the checks use "<": a file written at exactly 15059 already contains the
            // vibration flag.
            if (ver < 15059) {
                return;
            }
            vibrationDisabled = br.ReadBoolean();

            if (ver < 16104) {
                return;
            }
            always_run = br.ReadBoolean();

            if (ver < 16276) {
                return;
            }
            // Offsets are read as top, left, right, bottom, matching the write order.
            offset_top = br.ReadInt32();
            offset_left = br.ReadInt32();
            offset_right = br.ReadInt32();
            offset_bot = br.ReadInt32();

            if (ver < 16810) {
                return;
            }
            _ui_color_day = br.ReadInt32();
            _ui_color_night = br.ReadInt32();
            _ui_background = br.ReadInt32();

            if (ver < 16983) {
                return;
            }
            reduce_flashes = br.ReadBoolean();

            if (ver < 18363) {
                return;
            }
            pixel_perfect = br.ReadBoolean();
        }

        /// <summary>
        /// Applies the change the user does to the settings, just for performance and this code is called just on some operations.
        /// </summary>
        public void apply(){
            effects_volume = effects_volume;
            music_volume = music_volume;
            mute = mute;
            disable_gp1_pl1 = _disable_gp1_pl1;
            PELRILOR.Drawing.Font.default_name = PELRILOR.Rpg.DataBase.system.get_default_game_font_name();
            // Only offset_bot is checked; if it is 0 or more, all four offsets go to the renderer.
            if (offset_bot >= 0){
                PELRILOR.Base.GraphicSettings.set_offsets_px_render(offset_bot, offset_left, offset_right, offset_top);
            }

            // Subscribers are notified on every apply, whether or not the colours changed.
            on_ui_color_change?.Invoke();
        }

        public Action on_ui_color_change;
        public static bool cloud_saves_mngmt_possible = true;
        public static bool restore_purchases_possible = true;
        /// <summary>
        /// Raised by OnLanguageChanged when the default font name changes.
        /// </summary>
        public static Action DefaultFontChanged;

        #endregion
    }
}
