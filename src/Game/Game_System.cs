/*
 * Holds the per-save game state: disable flags, counters, version stamps, saved music and the
 * window and battle overrides. on_before_save records the frame count and the playing BGM and BGS;
 * on_after_load_map restores the frame count and replays them. Playtime is derived from the global
 * draw frame count at 60 frames a second. binary_read stops at version thresholds based on the
 * version_id it reads, while binary_write checks GameData_World.version_id, so the two must agree
 * for a save to read back.
 */
using System;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;


namespace PELRILOR.Game{
    /// <summary>
    /// Game Data of the running game.
    /// </summary>
    public class Game_System : IBinarizable {
        #region Members
        public bool save_disabled = false;  
        public bool menu_disabled = false;  
        public bool encounter_disabled = false;  
        public bool formation_disabled = false;  
        public bool movement_all_players_disabled = false;  
        private bool _game_gui_disabled;
        public int battle_count = 0;
        public int save_count = 0;  
        public int version_id = 0;
        public int db_version_id_started_game = 0;
        public bool timer_working = false;
        public long frames_on_save = 0;
        public long game_ticks;
        public int svn_version_id_started_game;
        public int svn_version_id_saved_game;
        private BGM saved_bgm;
        private BGM bgm_on_save;
        private BGS bgs_on_save;

        /// <summary>
        /// Four fixed player tones, built in the constructor and not serialized here.
        /// </summary>
        public PELRILOR.Base.Tone[] player_tone = new PELRILOR.Base.Tone[] {
            new PELRILOR.Base.Tone(0.0f,0.0f,0.0f,0.0f),
            new PELRILOR.Base.Tone(128.0f,96.0f,-128.0f,0.0f),
            new PELRILOR.Base.Tone(128.0f,0.0f,-128.0f,0.0f),
            new PELRILOR.Base.Tone(32.0f,96.0f,-96.0f,0.0f)
        };
        private PELRILOR.Base.Tone _window_tone;
        #endregion Members

        /// <summary>
        /// gui_visibility_changed is flagged only when the value actually changes.
        /// </summary>
        public bool game_gui_disabled {
            get => _game_gui_disabled;
            set {
                if (_game_gui_disabled != value) {
                    _game_gui_disabled = value;
                    GameLogic.temp.gui_visibility_changed = true;
                }
            }
        }
        #region Properties
        public bool japanese {
            get {return DataBase.system.japanese;}
        }

        public PELRILOR.Base.Tone window_tone{
            // The getter combines the override with the database window tone through
            // Extensions.Or; binary_write stores only the override field.
            get {return PELRILOR.Base.Extensions.Or(_window_tone, DataBase.system.window_tone);}
            set {
                if (_window_tone != value) {
                    _window_tone = value;
                    // Subscribers are notified only when the new tone differs from the stored one.
                    window_tone_changed?.Invoke(value);
                }
            }
        }
        private event System.Action<PELRILOR.Base.Tone> window_tone_changed;
        #region Battle

        public PELRILOR.Rpg.BGM battle_bgm {
            get => PELRILOR.Base.Extensions.Or(_battle_bgm, DataBase.system.battle_bgm);
            set => _battle_bgm = value;
        }
        public PELRILOR.Rpg.ME battle_end_me {
            get => PELRILOR.Base.Extensions.Or(_battle_end_me, DataBase.system.battle_end_me);
            set => _battle_end_me = value;
        }
        private PELRILOR.Rpg.BGM _battle_bgm;
        private PELRILOR.Rpg.ME _battle_end_me;
        #endregion Battle

        #endregion Properties
        #region Constructors

        public Game_System(){
            initialize();
        }

        ///<summary>If memory had been altered we need to call this</summary>
        public void initialize(){
            save_disabled = false;
            menu_disabled = false;
            encounter_disabled = false;
            formation_disabled = false;
            movement_all_players_disabled = false;
            game_gui_disabled = false;
            battle_count = 0;
            save_count = 0;
            version_id = 0;
            db_version_id_started_game = 0;
            svn_version_id_started_game = 0;
            svn_version_id_saved_game = 0;
            window_tone = null;

            battle_bgm = null;
            battle_end_me = null;
            saved_bgm = null;
        }
        #endregion Constructors

        /// <summary>
        /// Increments save_count, stamps the database version, and captures the frame count and the
        /// last BGM and BGS for restoring after load.
        /// </summary>
        public void on_before_save(){
            save_count += 1;
            version_id = DataBase.system.version_id;
            frames_on_save = PELRILOR.Base.GraphicSettings.draw_frame_count;
            bgm_on_save = BGM.last;
            bgs_on_save = BGS.last;
        }

        public void on_after_load_map(){
            // Setting the global frame count back also restores playtime, since playtime is
            // derived from it.
            PELRILOR.Base.GraphicSettings.draw_frame_count = frames_on_save;
            if (bgm_on_save != null){
                bgm_on_save.play();
            }
            if (bgs_on_save != null){
                bgs_on_save.play();
            }
        }

        /// <summary>
        /// Whole seconds at 60 frames per second: 216000 frames gives 3600.
        /// </summary>
        internal int playtime { get { return (int)(PELRILOR.Base.GraphicSettings.draw_frame_count / 60); } }

        public string playtime_s {
            get {
                // For 3725 seconds: 1 hour, 2 minutes, 5 seconds, formatted as 01:02:05.
                var hou = playtime / 60 / 60;
                var min = (playtime / 60) %60;
                var sec = playtime % 60;
                return System.String.Format("{0:00}:{1:00}:{2:00}",hou,min,sec);
            }
        }

        /// <summary>
        /// Not serialized, so it resets to 3 for each new instance.
        /// </summary>
        public int mins_btw_autosaves = 3;

        public void save_bgm()
        {
            saved_bgm = BGM.last;
        }

        public void replay_bgm()
        {
            if (saved_bgm != null)
            {
                saved_bgm.replay();
            }
        }

        #region Serialization
        public void binary_read(System.IO.BinaryReader br)
        {
            save_disabled = br.ReadBoolean();
            menu_disabled = br.ReadBoolean();
            encounter_disabled = br.ReadBoolean();
            formation_disabled = br.ReadBoolean();
            // The flag is read to keep the stream aligned but then forced off, so a loaded game
            // always shows its GUI.
            game_gui_disabled = br.ReadBoolean();
            game_gui_disabled = false;
            battle_count = br.ReadInt32();
            save_count = br.ReadInt32();
            version_id = br.ReadInt32();
            timer_working = br.ReadBoolean();
            frames_on_save = br.ReadInt64();
            saved_bgm = br.Read<BGM>();
            bgm_on_save = br.Read<BGM>();
            bgs_on_save = br.Read<BGS>();
            var rm = new PELRILOR.Base.Tone();
            rm = br.Read<PELRILOR.Base.Tone>();
            window_tone = rm;
            _battle_bgm = br.Read<PELRILOR.Rpg.BGM>();
            _battle_end_me = br.Read<PELRILOR.Rpg.ME>();

            // The thresholds use the version_id just read from the stream, which on_before_save
            // took from the database.
            if (version_id < 181){
                return;
            }

            this.game_ticks = br.ReadInt64();
            if (version_id < 197)
            {
                // Saves before version 197 are assumed to have started on database version 196.
                this.db_version_id_started_game = 196;
            }
            else
            {
                this.db_version_id_started_game = br.ReadInt32();
            }
            if (version_id < 206)
            {
                this.svn_version_id_started_game = 0;
            }else{
                this.svn_version_id_started_game = br.ReadInt32();
            }
            if (version_id < 211)
            {
                this.svn_version_id_saved_game = 0;
            }
            else
            {
                this.svn_version_id_saved_game = br.ReadInt32();
            }
        }

        public void binary_write(System.IO.BinaryWriter bw)
        {
            bw.Write(save_disabled);
            bw.Write(menu_disabled);
            bw.Write(encounter_disabled);
            bw.Write(formation_disabled);
            bw.Write(game_gui_disabled);
            bw.Write(battle_count);
            bw.Write(save_count);
            bw.Write(version_id);
            bw.Write(timer_working);
            bw.Write(frames_on_save);
            bw.Write(saved_bgm);
            bw.Write(bgm_on_save);
            bw.Write(bgs_on_save);
            bw.Write(_window_tone);
            bw.Write(_battle_bgm);
            bw.Write(_battle_end_me);

            if (GameData_World.version_id < 181){
                return;
            }

            bw.Write(this.game_ticks);

            if (GameData_World.version_id < 197){
                return;
            }
            bw.Write(this.db_version_id_started_game);

            if (GameData_World.version_id < 206)
            {
                return;
            }
            bw.Write(this.svn_version_id_started_game);
            if (GameData_World.version_id < 211)
            {
                return;
            }
            // Writes the running application's svn version, so after a read
            // svn_version_id_saved_game holds the version that wrote the file.
            bw.Write(ApplicationSettings.svn_version);
        }
        #endregion
    }
}
