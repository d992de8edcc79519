/*
 * Manages all game audio through shared static state: short sound effects (SE), looping background
 * music (BGM) played through MediaPlayer, a single looping background sound (BGS), music effects
 * (ME) that pause the BGM until they end, and looping per-area sounds whose volume follows map
 * area falloff data. Each category loads its content through ContentLoad on first use, caches the
 * loaded asset by name, and records names that failed to load so that later requests return at
 * once. Volume properties rescale whatever is playing, and Mute or pause stop or hold output. init
 * must run before any playback because it creates the caches, and update is meant to run once per
 * frame to drive fades, cursor-pitch resets, SE cooldowns, BGM resumption after an ME, and
 * area-sound volume ramps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace PELRILOR.Rpg
{
    public static class Sound
    {
        /// <summary>
        /// When true, play_area_sound returns at once, so area targets and the stored falloff stay
        /// as they were.
        /// </summary>
        public static bool AreaBGSPaused = false;

        /// <summary>
        /// Zero uses the system sounds from data_system; a value n above zero replaces system
        /// sounds 0–3 with entry n-1 of sound_mode, so with the one set defined here only 1 selects
        /// an alternative.
        /// </summary>
        public static int mode = 0;
        /// <summary>
        /// Alternative sets for the first four system sounds, indexed in the same order as
        /// data_system.sounds 0–3.
        /// </summary>
        internal static List<SE[]> sound_mode = new List<SE[]> {
            new SE[]
            {
                new SE("AlternativeWood_Cursor2", 100),
                new SE("AlternativeWood_Ok2", 100),
                new SE("AlternativeWood_Cancel", 100),
                new SE("AlternativeWood_Buzzer", 100)
            }
        };

        public static SystemRpg data_system;

        /// <summary>
        /// Per-player position in that player's note table, advanced on each cursor sound and
        /// wrapped modulo 4.
        /// </summary>
        private static int[] cursor_t = new int[MultiplayerSettings.maxPlayers];
        /// <summary>
        /// Per-player countdown of update calls; when it reaches zero the player's note position
        /// returns to 0, so after 60 idle updates the cursor pitch sequence starts over.
        /// </summary>
        private static int[] timer_reset_cursor_t = new int[MultiplayerSettings.maxPlayers];
        private static int max_timer_reset_cursor_t = 60;
        /// <summary>
        /// Note tables used by change_cursor_pitch: notes0 when only one player is present,
        /// notes_pl1 to notes_pl4 per player otherwise. Each entry is multiplied by 12 and added to
        /// the base pitch 100.
        /// </summary>
        private static int [] notes0 = new int [4] {0,0,0,0};
        private static int[] notes_pl1 = new int[4] { 0, 0, 0, 0 };
        private static int[] notes_pl2 = new int[4] { -6, -6, -6, -6 };
        private static int[] notes_pl3 = new int[4] { 4, 4, 4, 4 };
        private static int[] notes_pl4 = new int[4] { 8, 8, 8, 8 };

        /// <summary>
        /// Fade flags are set by fade_bgs, fade_bgm and fade_ME and cleared by update when the fade
        /// finishes or the sound is gone.
        /// </summary>
        public static bool BGS_Fading = false;
        public static bool BGM_Fading = false;
        public static bool ME_Fading = false;
        /// <summary>
        /// Volumes recorded when a sound started; the fades in update interpolate from these values
        /// down to zero.
        /// </summary>
        private static float BGS_Volume = 0, BGM_Volume = 0, ME_Volume = 0;
        /// <summary>
        /// Elapsed fade time in milliseconds, advanced by a fixed 16 per update call.
        /// </summary>
        private static float BGStime = 0, BGMtime = 0, MEtime = 0;
        /// <summary>
        /// Fade lengths in milliseconds; a fade ends on the first update where the elapsed time
        /// reaches this value.
        /// </summary>
        private static float BGSfadeDuration = 0, BGMfadeoff = 0, MEfadeoff = 0;

        private static ContentManager Content;

        /// <summary>
        /// The most recently started instance of each kind; SE_sei is replaced by each play_SE
        /// call, so stop_SE only reaches the last one.
        /// </summary>
        private static SoundEffectInstance SE_sei, ME_sei, BGS_sei;

        private static Song BGM_song;

        /// <summary>
        /// Set by play_ME when it pauses a playing BGM; update clears it and restarts or resumes
        /// the BGM once the ME has stopped.
        /// </summary>
        private static bool meStoppingBGM = false;

        /// <summary>
        /// Caches of loaded assets keyed by the exact name passed in, so the same file requested
        /// under a different spelling loads again.
        /// </summary>
        private static SDictionary<string, SoundEffect> SElist, MElist, BGSlist;
        private static SDictionary<string, Song> BGMlist;

        /// <summary>
        /// Names that failed to load; play calls check these before touching content so a missing
        /// file is tried only once until the program restarts.
        /// </summary>
        private static HashSet<string> NASElist, NAMElist, NABGMlist, NABGSlist;

        /// <summary>
        /// Names of SEs played during the current cooldown, used by play_SE to drop repeats of the
        /// same sound.
        /// </summary>
        private static Dictionary<string, int> last_player_se_names = new Dictionary<string, int>();

        /// <summary>
        /// Frames left in the SE cooldown; while above zero, play_system_sound plays nothing and
        /// play_SE refuses names already in last_player_se_names.
        /// </summary>
        private static int last_played_se = 0;
        private static string BGM_name, ME_name, BGS_name;
        public static BGS current_BGS;
        private static string SE_name;

        private static float BGM_Pitch;

        /// <summary>
        /// A BGS instance handed over by stop_BGS; update keeps stopping it until it reports not
        /// playing, then drops the reference.
        /// </summary>
        private static SoundEffectInstance BGStoSTOP = null;

        /// <summary>
        /// The Song last handed to MediaPlayer, compared with BGM_song after an ME to choose
        /// between resuming the paused song and starting the current one.
        /// </summary>
        private static Song BGMonMediaPlayer_song;

        private static SystemSound play_se_next_frame;

        private static float BGS_Pitch;

        /// <summary>
        /// Packed area falloff values from the last play_area_sound call, reused when volumes or
        /// mute state change.
        /// </summary>
        private static uint[] area_falloff;

        public static bool paused;

        private static float _musicVolume = 1.0f;
        public static float MusicVolume
        {
            get { return _musicVolume; }
            set
            {
                // Clamps to [0.01, 1] so _musicVolume never becomes zero and the division below
                // always has a non-zero divisor.
                float f = MathHelper.Min(MathHelper.Max(value, 0.01f), 1);
                if (!Mute && BGM_song != null)
                {
                    // Rescales the playing BGM by the ratio of new to old setting; for example
                    // BGM_Volume 0.8 at setting 1.0 becomes 0.4 when the setting changes to 0.5.
                    BGM_Volume = BGM_Volume * f / _musicVolume;
                    MediaPlayer.Volume = calc_exp(BGM_Volume);
                }
                _musicVolume = f;
            }
        }

        // Name of the background sound that's currently playing (with "Audio/BGS/" removed)
        public static string BGSname
        {
            get
            {
                if (string.IsNullOrEmpty(BGS_name))
                {
                    return BGS_name;
                }
                else
                {
                    // Drops as many leading characters as "Audio/BGS/" has, without checking that
                    // the name actually begins with that prefix.
                    return BGS_name.Substring("Audio/BGS/".Length);
                }
            }
        }

        private static float _soundEffectVolume = 1.0f;
        public static float SoundEffectVolume
        {
            get { return _soundEffectVolume; }
            set
            {
                // Same clamp as MusicVolume, keeping the divisor below non-zero.
                float f = MathHelper.Min(MathHelper.Max(value, 0.01f), 1);
                if (!Mute)
                {
                    if (ME_sei != null)
                    {
                        // Rescales the live ME by the ratio of new to old setting and clamps it to
                        // the valid instance range [0, 1].
                        ME_sei.Volume =
                            MathHelper.Min(MathHelper.Max(((ME_sei.Volume * f / _soundEffectVolume)), 0), 1);
                    }
                    if (SE_sei != null)
                    {
                        SE_sei.Volume =
                            MathHelper.Min(MathHelper.Max(((SE_sei.Volume * f / _soundEffectVolume)), 0), 1);
                    }
                }
                _soundEffectVolume = f;
            }
        }

        private static float _backgroundSoundVolume = 1.0f;
        public static float BackgroundSoundVolume
        {
            get { return _backgroundSoundVolume; }
            set
            {
                float f = MathHelper.Min(MathHelper.Max(value, 0.01f), 1);
                if (!Mute)
                {
                    if (BGS_sei != null)
                    {
                        // Rescales the single BGS instance, then recomputes area sound targets
                        // from the stored falloff so they track the change as well.
                        BGS_sei.Volume = BGS_sei.Volume * f / _backgroundSoundVolume;
                    }
                    play_area_sound(area_falloff);
                }
                _backgroundSoundVolume = f;
            }
        }

        private static bool _mute = false;
        public static bool Mute
        {
            get { return _mute; }
            set
            {
                _mute = value;
                // Muting pauses the BGM so it can resume later, but disposes the BGS, ME and SE
                // instances and forgets their names, so those do not come back when unmuting.
                if (_mute)
                {
                    if (MediaPlayer.State == MediaState.Playing)
                    {
                        MediaPlayer.Pause();
                    }
                    // Only sets area targets to zero; each AreaSound stops itself in later update
                    // calls once its volume falls below the threshold.
                    StopAreaBGS();
                    if (BGS_sei != null)
                    {
                        // Stop and Dispose on the BGS instance are guarded so a failure there
                        // still lets the ME and SE be released below.
                        try
                        {
                            BGS_sei.Stop();
                            BGS_sei.Dispose();
                        }
                        catch { }
                        BGS_sei = null;
                        BGS_name = null;
                    }
                    if (ME_sei != null)
                    {
                        ME_sei.Stop();
                        ME_sei.Dispose();
                        ME_sei = null;
                        ME_name = null;
                    }
                    if (SE_sei != null)
                    {
                        SE_sei.Stop();
                        SE_sei.Dispose();
                        SE_sei = null;
                        SE_name = null;
                    }
                }
                else
                {
                    // Unmuting restores only the MediaPlayer song; BGS, ME and area sounds start
                    // again only through later play calls.
                    if (MediaPlayer.State == MediaState.Paused)
                    {
                        MediaPlayer.Resume();
                    }
                }
            }
        }

        /// <summary>
        /// Playing-state helpers: each requires both a current asset or instance and the matching
        /// playing state, so a paused or stopped sound counts as not playing.
        /// </summary>
        private static bool BGM_is_playing
        {
            get { return BGM_song != null && MediaPlayer.State == MediaState.Playing; }
        }
        private static bool ME_is_playing
        {
            get { return ME_sei != null && ME_sei.State == SoundState.Playing; }
        }
        private static bool BGS_is_playing
        {
            get { return BGS_sei != null && BGS_sei.State == SoundState.Playing; }
        }

        public static bool bgm_paused { 
            get
            { 
                return BGM_song != null && MediaPlayer.State == MediaState.Paused;
            }
        }
        
        /// <summary>
        /// Reports the last bgs_pause or bgs_unpause call, not the actual state of the BGS
        /// instance.
        /// </summary>
        public static bool bgs_paused { get; private set; }

        private static BGM stored_last_bgm;
        private static BGS stored_last_bgs;

        /// <summary>
        /// Plays the sound with the given offset
        /// </summary>
        /// <param name="sound"></param>
        /// <param name="player_index">Index offset</param>
        public static void play(SystemSound sound, int player_index)
        {
            // Only the cursor sound gets a per-player pitch; every other system sound plays at its
            // configured pitch.
            if (sound == SystemSound.Cursor)
            {
                change_cursor_pitch(player_index);
            }
            play_system_sound((int)sound);
        }

        /// <summary>
        /// Plays the sound with the player indexed at 0
        /// </summary>
        /// <param name="sound"></param>
        public static void play(SystemSound sound)
        {
            if (sound == SystemSound.Cursor)
            {
                change_cursor_pitch(0);
            }
            play_system_sound((int)sound);
        }
        
		public static void play_system_sound(SystemSound sound)
		{
			play_system_sound((int)sound);
		}
		
		/// <summary>
		/// Plays system sound n from data_system, doing nothing while the SE cooldown runs, when
		/// the table is missing, when n is past its end, or when the slot is empty.
		/// </summary>
		public static void play_system_sound(int n)
		{
			if (last_played_se > 0)
			{
				return;
			}
			if (data_system.sounds == null || n >= data_system.sounds.Length)
			{
				return;
			}
			if (data_system.sounds[n] == null)
			{
				return;
			}
            // For indices 0–3 with an alternative mode selected, the sound_mode entry replaces the
            // configured one; higher indices always use data_system.
            if (n < 4 && mode > 0) {
                sound_mode[mode - 1][n].play();
            } else {
                data_system.sounds[n].play();
            }
        }
        public static void play_cursor(int player_index)
        {
            change_cursor_pitch(player_index);
            play_system_sound(0);
        }

        /// <summary>
        /// Sets the cursor system sound's pitch from the player's note table and advances that
        /// player's note. With two or more players, player 1's second call reads notes_pl2[1] = -6,
        /// giving offset -72 and pitch 28; a player index above 3 leaves the offset at 0 and pitch
        /// 100.
        /// </summary>
        private static void change_cursor_pitch(int player_index)
        {
			int offset = 0;
            if (InputManager.PlayerCount > 1)
            {
                switch (player_index)
                {
                    case 0:
                        offset = 12 * notes_pl1[cursor_t[player_index]];
                        break;
                    case 1:
                        offset = 12 * notes_pl2[cursor_t[player_index]];
                        break;
                    case 2:
                        offset = 12 * notes_pl3[cursor_t[player_index]];
                        break;
                    case 3:
                        offset = 12 * notes_pl4[cursor_t[player_index]];
                        break;
                }
            } else {
				offset = 12 * notes0[cursor_t[player_index]];
			}
            // Writes to the shared cursor sound object, so the pitch applies to whichever cursor
            // sound plays next.
            data_system.sounds[(int)SystemSound.Cursor].pitch = 100 + offset;
            // Restarts the idle countdown so the note sequence continues while the cursor keeps
            // moving.
            timer_reset_cursor_t[player_index] = max_timer_reset_cursor_t;
            // Wraps with the table length 4, so the sequence cycles 0, 1, 2, 3, 0.
            cursor_t[player_index] = ((cursor_t[player_index] + 1) % notes_pl1.Length);
        }
        public static void play_ok()
        {
            play_system_sound(SystemSound.OK);
        }
        public static void play_cancel()
        {
            play_system_sound(SystemSound.Cancel);
        }
        public static void play_buzzer()
        {
            play_system_sound(SystemSound.Buzzer);
        }
        public static void play_save()
        {
            play_system_sound(SystemSound.Save);
        }
        public static void play_load()
        {
            play_system_sound(SystemSound.Load);
        }
        public static void play_battle_start()
        {
            play_system_sound(SystemSound.BattleStart);
        }
        public static void play_escape()
        {
            play_system_sound(SystemSound.Escape);
        }
        public static void play_enemy_attack()
        {
            play_system_sound(SystemSound.EnemyAttack);
        }
        public static void play_enemy_damage()
        {
            play_system_sound(SystemSound.EnemyDamage);
        }
        public static void play_enemy_collapse()
        {
            play_system_sound(SystemSound.EnemyCollapse);
        }
        public static void play_boss_collapse1()
        {
            play_system_sound(SystemSound.BossCollapse1);
        }
        public static void play_boss_collapse2()
        {
            play_system_sound(SystemSound.BossCollapse2);
        }
        public static void play_actor_damage()
        {
            play_system_sound(SystemSound.ActorDamage);
        }
        public static void play_actor_collapse()
        {
            play_system_sound(SystemSound.ActorCollapse);
        }
        public static void play_recovery()
        {
            play_system_sound(SystemSound.Recovery);
        }
        public static void play_miss()
        {
            play_system_sound(SystemSound.Miss);
        }
        public static void play_evasion()
        {
            play_system_sound(SystemSound.Evasion);
        }
        public static void play_magic_evasion()
        {
            play_system_sound(SystemSound.MagicEvasion);
        }
        public static void play_reflection()
        {
            play_system_sound(SystemSound.Reflection);
        }
        public static void play_shop()
        {
            play_system_sound(SystemSound.Shop);
        }
        public static void play_use_item()
        {
            play_system_sound(SystemSound.UseItem);
        }
        public static void play_use_skill()
        {
            play_system_sound(SystemSound.UseSkill);
        }

        /// <summary>
        /// Must run before any play call: it keeps the content manager used by ContentLoad and
        /// creates empty caches and failure sets, so calling it again discards what was cached.
        /// </summary>
        public static void init(ContentManager ContentManager)
        {
            Sound.Content = ContentManager;
            SElist = new SDictionary<string, SoundEffect>();
            BGSlist = new SDictionary<string, SoundEffect>();
            MElist = new SDictionary<string, SoundEffect>();
            BGMlist = new SDictionary<string, Song>();
            NASElist = new HashSet<string>();
            NABGMlist = new HashSet<string>();
            NABGSlist = new HashSet<string>();
            NAMElist = new HashSet<string>();
        }

        /// <summary>
        /// Maps a numeric id to an SE name via DataBase.SEHashTable; an unknown id is logged and
        /// yields a default SE instead of throwing.
        /// </summary>
        public static SE SE_Hash(int id, int volume, int pitch)
        {
            string name;
            DataBase.SEHashTable.TryGetValue(id, out name);
            if (name == null)
            {
                MyDebug.WriteLine(string.Format("SE name for hash {0} not found", id), MyDebug.LogFlags.General);
                return new SE();
            }
            else
            {
                return new SE(name, volume, pitch);
            }
        }

        /// <summary>
        /// Stops BGM and BGS, unloads all content, disposes every cached effect, song and area
        /// sound, and empties the caches. The sets of failed names are kept, so those names stay
        /// blocked.
        /// </summary>
        public static void Stop_audio()
        {
            MediaState media_state = Microsoft.Xna.Framework.Media.MediaPlayer.State;
            if (media_state != MediaState.Stopped)
            {
                MediaPlayerStop();
            }
            SoundState sound_state = BGS_sei != null ? BGS_sei.State : SoundState.Stopped;
            if (BGS_sei != null && BGS_sei.State != SoundState.Stopped)
            {
                BGS_sei.Stop();
            }
            Content.Unload();
            foreach (var se in SElist.Concat(BGSlist.Concat(MElist)))
            {
                se.Value.Dispose();
            }
            foreach (var song in BGMlist)
            {
                song.Value.Dispose();
            }

            foreach (var areaSound in area_bgs_map.Values)
            {
                areaSound.Dispose();
            }
            area_bgs_map.Clear();
            SElist.Clear();
            BGSlist.Clear();
            MElist.Clear();
            BGMlist.Clear();
        }

        /// <summary>
        /// Tears down like Stop_audio, but first records whether the BGM and BGS were active,
        /// resets the OpenAL controller, then reloads and restarts what was playing. Unlike
        /// Stop_audio, it throws if any cached entry is null.
        /// </summary>
        private static void ResetAudioDevice()
        {
            // The states captured below are taken after this 500 ms wait, immediately before the
            // teardown.
            TaskSupport.Sleep(500);
            MediaState media_state = Microsoft.Xna.Framework.Media.MediaPlayer.State;
            if (media_state != MediaState.Stopped)
            {
                MediaPlayerStop();
            }
            SoundState sound_state = BGS_sei != null ? BGS_sei.State : SoundState.Stopped;
            if (BGS_sei != null && BGS_sei.State != SoundState.Stopped)
            {
                BGS_sei.Stop();
            }
            Content.Unload();
            foreach (var se in SElist.Concat(BGSlist.Concat(MElist)))
            {
                if (se.Value == null)
                {
                    throw new Exception("se.Value was null");
                }
                se.Value.Dispose();
            }
            foreach (var song in BGMlist)
            {
                if (song.Value == null)
                {
                    throw new Exception("song.Value was null");
                }
                song.Value.Dispose();
            }
            foreach (var areaSound in area_bgs_map.Values)
            {
                if (areaSound == null)
                {
                    throw new Exception("areaSound was null");
                }
                areaSound.Dispose();
            }
            area_bgs_map.Clear();
            SElist.Clear();
            BGSlist.Clear();
            MElist.Clear();
            BGMlist.Clear();

            // Reset the sound controller
            try
            {
                // Failures from the controller reset are ignored so the reload below still runs.
                Microsoft.Xna.Framework.Audio.OpenALSoundController.Reset();
            }
            catch
            {
            }

            // Play BGM
            if (media_state != MediaState.Stopped)
            {
                string t = BGM_name;
                try
                {
                    BGM_song = ContentLoad<Song>(t);
                    if (BGM_song == null)
                    {
                        throw new ContentLoadException(string.Format("BGM {0} could not be loaded", t));
                    }
                    if (BGM_song.IsDisposed)
                    {
                        BGM_song = null;
                    }
                    BGMlist.Add(t, BGM_song);
                }
                catch (ContentLoadException)
                {
                    NABGMlist.Add(t);
                    BGM_song = null;
                    return;
                }
                catch (InvalidOperationException)
                {
                    BGM_song = null;
                    return;
                }
                if (!Mute)
                {
                    MediaPlayerPlay(BGM_song);
                }
                MediaPlayer.Pitch = BGM_Pitch;
                BGMonMediaPlayer_song = BGM_song;
                MediaPlayer.Volume = calc_exp(BGM_Volume);
            }
            // Plays and then pauses again so a song that was paused before the reset is paused
            // afterwards.
            if (media_state == MediaState.Paused)
            {
                MediaPlayer.Pause();
            }



            // PlayBGS
            if (sound_state == SoundState.Playing)
            {
                string t = BGS_name;
                try
                {
                    SoundEffect se = ContentLoad<SoundEffect>(t);
                    if (se == null)
                    {
                        throw new ContentLoadException(string.Format("BGS {0} not found", t));
                    }
                    BGSlist.Add(t, se);
                    BGS_sei = se.CreateInstance();
                }
                catch (ContentLoadException)
                {
                    NABGSlist.Add(t);
                    return;
                }
                BGS_sei.Pitch = BGS_Pitch;
                BGS_sei.Volume = BGS_Volume;
                if (!Mute)
                {
                    try
                    {
                        BGS_sei.Play();
                    }
                    catch (InstancePlayLimitException iple)
                    {
                        ManageIPLE(iple);
                    }
                }
            }

            play_area_sound(area_falloff);
        }

        #region Update
        /// <summary>
        /// Per-frame driver for cursor-note resets, the three fades, stopping released BGS
        /// instances, resuming BGM after an ME, the SE cooldown, and area sound ramps; fade timing
        /// assumes 16 ms per call.
        /// </summary>
        public static void update()
        {
            for (int i = 0; i < timer_reset_cursor_t.Length; i++)
            {
                // A player's countdown runs only while their note position is past 0; at zero it
                // resets both the countdown and the note position.
                if (cursor_t[i] > 0)
                {
                    timer_reset_cursor_t[i]--;
                }
                if (timer_reset_cursor_t[i] <= 0)
                {
                    timer_reset_cursor_t[i] = max_timer_reset_cursor_t;
                    cursor_t[i] = 0;
                }
            }

            if (BGS_Fading)
            {
                if (BGS_sei != null)
                {
                    // With fade_bgs(1000), the time reaches 1008 on the 63rd call, which stops the
                    // sound; before that the volume falls linearly from BGS_Volume toward 0.
                    BGStime += 16;
                    if (BGSfadeDuration <= BGStime)
                    {
                        BGS_sei.Stop();
                        BGS_Fading = false;
                        BGS_Volume = 0;
                        BGS_sei = null;
                        // The fade clears the instance and current_BGS but keeps BGS_name, so
                        // BGSname still reports the faded sound.
                        current_BGS = null;
                    }
                    else
                    {
                        BGS_sei.Volume = MathHelper.Lerp(BGS_Volume, 0, (BGStime * 1f) / BGSfadeDuration);
                    }
                }
                else
                {
                    BGS_Fading = false;
                }
            }

            if (BGM_Fading)
            {
                if (BGM_song != null)
                {
                    BGMtime += 16f;
                    if (BGMfadeoff <= BGMtime)
                    {
                        MediaPlayerStop();
                        BGM_Fading = false;
                        BGM_Volume = 0;
                        BGM_song = null;
                    }
                    else
                    {
                        // Interpolates the stored linear volume and then maps it through calc_exp.
                        // With BGM_Volume 0.8 and fade_bgm(1000), at 496 ms the linear value is
                        // 0.8 × 0.504 = 0.4032.
                        float newVol = MathHelper.Lerp(BGM_Volume, 0, Math.Min((BGMtime * 1f) / BGMfadeoff, 1f));
                        MediaPlayer.Volume = calc_exp(newVol);
                    }
                }
                else
                {
                    BGM_Fading = false;
                }
            }


            if (ME_Fading)
            {
                if (ME_sei != null)
                {
                    MEtime += 16f;
                    if (MEfadeoff <= MEtime)
                    {
                        ME_sei.Stop();
                        ME_Fading = false;
                        ME_Volume = 0;
                        ME_sei = null;
                    }
                    else
                    {
                        ME_sei.Volume = MathHelper.Lerp(ME_Volume, 0, (MEtime * 1f) / MEfadeoff);
                    }
                }
                else
                {
                    ME_Fading = false;
                }
            }

            if (BGStoSTOP != null)
            {
                // Stop is repeated on each update until the instance reports another state; only
                // then is the reference dropped.
                if (BGStoSTOP.State == SoundState.Playing)
                {
                    BGStoSTOP.Stop();
                }
                else
                {
                    BGStoSTOP = null;
                }
            }


            // Once the ME has stopped or been released, the held BGM continues: it resumes when
            // the paused song is still the current one, otherwise the current song starts from the
            // beginning. Muting delays this step.
            if (meStoppingBGM && !Mute && (ME_sei == null || ME_sei.State == SoundState.Stopped))
            {
                if (BGM_song != null)
                {
                    if (MediaPlayer.State == MediaState.Paused && BGMonMediaPlayer_song == BGM_song)
                    {
                        MediaPlayer.Resume();
                    }
                    else if (MediaPlayer.State != MediaState.Playing || BGMonMediaPlayer_song != BGM_song)
                    {
                        MediaPlayerPlay(BGM_song);
                    }
                }
                meStoppingBGM = false;
            }


            // Counts down the SE cooldown; the per-name counts decrease alongside, but only the
            // global counter reaching zero clears the names.
            if (last_played_se > 0)
            {
                last_played_se--;
                if (last_played_se == 0)
                {
                    last_player_se_names.Clear();
                }
                else
                {
                    foreach (var key in last_player_se_names.Keys.ToArray())
                    {
                        last_player_se_names[key] = last_player_se_names[key] - 1;
                    }
                }
            }

            if (play_se_next_frame > SystemSound.Cursor)
            {
                if (last_played_se == 0)
                {
                    play(play_se_next_frame);
                }
                play_se_next_frame = SystemSound.Cursor;
            }

            // Each area sound moves one step toward its target volume, starting or stopping as its
            // thresholds require.
            foreach (var kv in area_bgs_map)
            {
                kv.Value.Update();
            }
        }
        #endregion Update

        /// <summary>
        /// Loads an asset with fallbacks and returns null when every attempt fails. A Song is first
        /// tried as "Content/&lt;path&gt;.m4a"; any type then tries the plain path, then a path
        /// with a normalized file name, then that normalized name with its first character's case
        /// swapped.
        /// </summary>
        private static T ContentLoad<T>(string path) where T : class
        {
            T result = null;
            try
            {
                if (typeof(T) == typeof(Song))
                {
                    // Try M4A first
                    try
                    {
                        // An M4A failure is only logged, so loading continues with the plain path.
                        result = Content.Load<T>("Content/" + path + ".m4a");
                    }
                    catch (Exception m4aError)
                    {
                        MyDebug.LogError(7, "Song M4A " + path + " could not be loaded", m4aError);
                    }
                }
                if (result == null)
                {
                    result = Content.Load<T>(path);
                }
                if (result == null)
                {
                    throw new ContentLoadException();
                }
                set_name(result, path);
            }
            catch (Exception e)
            {
                if (typeof(T) == typeof (Song))
                {
                    MyDebug.LogError(6, "Song XNB or M4A " + path + " could not be loaded", e);
                }
                else
                {
                    MyDebug.LogError(6, "Sound Effect " + path + " could not be loaded", e);
                }
                // Retry with a normalized file name
                try
                {
                    var file_name = System.IO.Path.GetFileName(path);
                    var directory_name = System.IO.Path.GetDirectoryName(path);
                    path = System.IO.Path.Combine(directory_name, file_name.normalize());
                    result = Content.Load<T>(path);
                    set_name(result, path);
                    if (result == null)
                    {
                        throw new ContentLoadException();
                    }
                }
                catch (Exception f)
                {
                    MyDebug.WriteLine(f);
                    // Swap the first character's case
                    try
                    {
                        // This attempt starts from the path already rewritten by the normalize
                        // attempt, not from the original.
                        var file_name = System.IO.Path.GetFileName(path);
                        var directory_name = System.IO.Path.GetDirectoryName(path);
                        path = System.IO.Path.Combine(directory_name, file_name[0].swap_case() + file_name.Substring(1, file_name.Length - 1));
                        result = Content.Load<T>(path);
                        set_name(result, path);
                        if (result == null)
                        {
                            throw new ContentLoadException();
                        }
                    }
                    catch (Exception g)
                    {
                        MyDebug.WriteLine(g);
                        return null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the load path as a SoundEffect's name; Songs are left as they are, and any other
        /// type triggers MyDebug.Break.
        /// </summary>
        private static void set_name<T>(T result, string path) where T : class
        {
            if (result is SoundEffect)
            { 
                (result as SoundEffect).Name = path;
            }
            else if (result is Song)
            {
                // A song has no name to set
            } 
            else
            {
                MyDebug.Break();
            }
        }

        /// <summary>
        /// Plays a one-shot effect by content path. volume and pitch are percentages: volume 80
        /// with SoundEffectVolume 0.5 gives 0.4, and pitch 150 gives instance pitch 0.5 while 100
        /// gives 0.
        /// </summary>
        public static void play_SE(string name, int volume = 100, int pitch = 100)
        {
            if (Mute)
            {
                return;
            }
            // During the cooldown the same name is refused, but a different name still plays and
            // restarts the cooldown.
            if (last_played_se > 0 && last_player_se_names.ContainsKey(name))
            {
                return;
            }
            // A name ending in a directory separator, or an empty name, has no file name and is
            // ignored.
            if (System.IO.Path.GetFileName(name) == "")
            {
                return;
            }
            if (NASElist.Contains(name))
            {
                return;
            }
            SoundEffect se;
            if (!SElist.TryGetValue(name, out se))
            {
                try
                {
                    se = ContentLoad<SoundEffect>(name);
                    if (se == null)
                    {
                        throw new ContentLoadException(string.Format("SE {0} could not be loaded", name));
                    }
                    SElist.Add(name, se);
                }
                catch (ContentLoadException)
                {
                    NASElist.Add(name);
                    return;
                }
            }
            // A fresh instance is created on every call; the previous SE_sei reference is replaced
            // but not stopped.
            SE_sei = se.CreateInstance();
            SE_sei.Pitch = (pitch - 100) / 100f;
            SE_sei.Volume = (volume / 100f) * SoundEffectVolume;
            if (!Mute)
            {
                try
                {
                    SE_sei.Play();
                }
                catch (InstancePlayLimitException iple)
                {
                    ManageIPLE(iple);
                }
            }
            // Starts a five-update cooldown shared by all SEs; the name cannot already be in the
            // dictionary here, since that case returned above.
            const int se_interval = 5;
            last_played_se = se_interval;
            last_player_se_names.Add(name, se_interval);
            SE_name = name;
        }

        /// <summary>
        /// Starts or updates the looping BGM and returns false when muted, when the name is blank,
        /// or when the song cannot be loaded. Calling it again with the song already playing only
        /// changes volume and pitch.
        /// </summary>
        public static bool play_BGM(string name, int volume, int pitch)
        {

            if (Mute)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // Trailing spaces are trimmed before comparing and caching, so "Town" and "Town "
            // share one entry.
            name = name.TrimEnd(' ');
            // A song counts as new when the name changed or nothing is playing, so a paused or
            // stopped current song restarts from the beginning.
            bool newSong = (BGM_name != name) || !BGM_is_playing;
            if (newSong)
            {
                if (BGMlist.ContainsKey(name))
                {
                    BGM_song = BGMlist[name];
                }
                else
                {
                    if (NABGMlist.Contains(name))
                    {
                        return false;
                    }
                    try
                    {
                        BGM_song = ContentLoad<Song>(name);
                        // A disposed Song is treated as a failed load and its name is added to the
                        // failure set.
                        if (BGM_song != null && BGM_song.IsDisposed)
                        {
                            BGM_song = null;
                        }
                        if (BGM_song == null)
                        {
                            throw new ContentLoadException(string.Format("BGM {0} could not be loaded", name));
                        }
                        BGMlist.Add(name, BGM_song);
                    }
                    catch (ContentLoadException)
                    {
                        NABGMlist.Add(name);
                        BGM_song = null;
                        return false; // No BGM found
                    }
                    catch (InvalidOperationException)
                    {
                        BGM_song = null;
                        return false;
                    }
                }
                BGM_Fading = false;
                try
                {
                    // Errors from setting repeat mode are ignored so playback still proceeds.
                    MediaPlayer.IsRepeating = true;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Cancelling a fade on the same song sets the stored volume to zero so the
                // comparison below always reapplies the requested volume.
                if (BGM_Fading)
                {
                    BGM_Volume = 0;
                }
                BGM_Fading = false;
            }

            BGM_Pitch = (pitch - 100) / 100f;
            var normalized_volume = (volume / 100f) * MusicVolume;
            // MediaPlayer volume changes only for a new song or a different requested level; the
            // stored value stays linear and only the player receives the curved value.
            if (newSong || (BGM_Volume != normalized_volume))
            {
                MediaPlayer.Volume = calc_exp(normalized_volume);
                BGM_Volume = normalized_volume;
            }

            if (newSong && BGM_song != null)
            {
                // While an ME holds the BGM, the new song is only recorded; update starts it when
                // the ME ends because it differs from BGMonMediaPlayer_song.
                if (!meStoppingBGM)
                {
                    if (!Mute)
                    {
                        MediaPlayerPlay(BGM_song);
                    }
                    MediaPlayer.Pitch = BGM_Pitch;
                    BGMonMediaPlayer_song = BGM_song;
                }
                BGM_name = name;
            }
            return true;
        }

        /// <summary>
        /// Maps a linear volume in [0, 1] to the player volume with a power-of-two curve. Examples:
        /// 1.0 gives (1 − 0.03) × 1.03 ≈ 0.999, 0.5 gives (2^-2.5 − 0.03) × 1.03 ≈ 0.151, and 0.1
        /// gives ≈ 0.015, which is below 0.02 and becomes 0.
        /// </summary>
        private static float calc_exp(float volume)
        {
            var newVol = (((Math.Pow(2,((volume * 100 - 100) / 20))) - .03)) * 1.03;
            newVol = (float)(newVol < .02 ? 0 : newVol);
            return (float)newVol;
        }

        /// <summary>
        /// Starts or updates the single looping BGS. A new name or a non-playing BGS replaces the
        /// instance, while a repeat call for the playing sound only changes volume, pitch and
        /// current_BGS.
        /// </summary>
        public static void play_BGS(string name, int volume, int pitch)
        {
            if (Mute)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            bool newSound = BGS_name != name || !BGS_is_playing;
            if (newSound)
            {
                if (BGS_is_playing)
                {
                    // Stops at once rather than letting the loop finish, so the old and new sounds
                    // never overlap.
                    BGS_sei.Stop(true);
                    if (!BGS_sei.IsDisposed)
                    {
                        BGS_sei.Dispose();
                    }
                    BGS_sei = null;
                }
                if (BGSlist.ContainsKey(name))
                {
                    BGS_sei = BGSlist[name].CreateInstance();
                }
                else
                {
                    if (NABGSlist.Contains(name))
                    {
                        return;
                    }
                    try
                    {
                        var se = ContentLoad<SoundEffect>(name);
                        if (se == null)
                        {
                            throw new ContentLoadException(string.Format("BGS {0} not found", name));
                        }
                        BGSlist.Add(name, se);
                        BGS_sei = se.CreateInstance();
                    }
                    catch (ContentLoadException)
                    {
                        NABGSlist.Add(name);
                        return;
                    }
                }
                // Sets a default fade length of 1000 ms, which fade_bgs overrides.
                BGSfadeDuration = 1000;
                BGS_Fading = false;
                BGS_sei.IsLooped = true;
            }
            else
            {
                // Zeroing the stored volume when a fade is cancelled is overwritten a few lines
                // below, where the new volume is always stored.
                if (BGS_Fading)
                {
                    BGS_Volume = 0;
                }
                BGS_Fading = false;
            }
            BGS_sei.Pitch = (pitch - 100) / 100f;
            BGS_Pitch = BGS_sei.Pitch;
            BGS_sei.Volume = (volume / 100f) * BackgroundSoundVolume;
            BGS_Volume = BGS_sei.Volume;
            if (newSound)
            {
                if (!Mute)
                {
                    try
                    {
                        BGS_sei.Play();
                    }
                    catch (InstancePlayLimitException iple)
                    {
                        ManageIPLE(iple);
                    }
                }
                BGS_name = name;
                // current_BGS holds the name with the "Audio/BGS/" prefix removed, together with
                // the percentage volume and pitch as passed in.
                current_BGS = new BGS(BGSname, volume, pitch);
            }
            else
            {
                if (current_BGS != null)
                {
                    current_BGS.volume = volume;
                    current_BGS.pitch = pitch;
                }
            }
        }

        /// <summary>
        /// Plays a music effect; when it starts while the BGM is playing, the BGM is paused and
        /// marked so update resumes it after the ME ends. A repeat call for a playing ME only
        /// changes volume and pitch.
        /// </summary>
        public static void play_ME(string name, int volume, int pitch)
        {
            if (Mute)
            {
                return;
            }
            bool newSound = (ME_name != name) || !ME_is_playing;

            if (newSound)
            {
                if (ME_sei != null && ME_sei.State == SoundState.Playing)
                {
                    ME_sei.Stop(true);
                    ME_sei.Dispose();
                    ME_sei = null;
                }
                if (MElist.ContainsKey(name))
                {
                    ME_sei = MElist[name].CreateInstance();
                }
                else
                {
                    if (NAMElist.Contains(name))
                    {
                        return;
                    }
                    try
                    {
                        var se = ContentLoad<SoundEffect>(name);
                        if (se == null)
                        {
                            throw new ContentLoadException(string.Format("ME {0} could not be loaded", name));
                        }
                        MElist.Add(name, se);
                        // The instance comes from the cache entry just added, which is the same
                        // effect as se.
                        ME_sei = MElist[name].CreateInstance();
                    }
                    catch (ContentLoadException)
                    {
                        NAMElist.Add(name);
                        return;
                    }
                }
            }
            else
            {
                if (ME_Fading)
                {
                    ME_Volume = 0;
                }
                ME_Fading = false;
            }
            ME_sei.Pitch = (pitch - 100) / 100f;
            ME_sei.Volume = (volume / 100f) * SoundEffectVolume;
            ME_Volume = ME_sei.Volume;
            if (newSound)
            {
                if (!Mute)
                {
                    try
                    {
                        ME_sei.Play();
                    }
                    catch (InstancePlayLimitException iple)
                    {
                        ManageIPLE(iple);
                    }
                }
                ME_name = name;

                // Only a playing BGM is paused and marked; if the BGM is already paused, update
                // does not resume it after this ME.
                if (BGM_is_playing)
                {
                    meStoppingBGM = true;
                    MediaPlayer.Pause();
                }
            }
        }

        public static void stop_ME()
        {
            if (ME_sei != null)
            {
                ME_sei.Stop(true);
            }
        }

        public static void stop_SE()
        {
            if (SE_sei != null)
            {
                SE_sei.Stop(true);
            }
        }

        /// <summary>
        /// Stops the player and clears the current song; BGM_name stays, so the next play_BGM with
        /// that name still counts as new because nothing is playing.
        /// </summary>
        public static void stop_BGM()
        {
            if (BGM_song == null)
            {
                return;
            }
            MediaPlayerStop();
            BGM_Volume = 0;
            BGM_song = null;
        }

        private static void MediaPlayerStop()
        {
            MediaPlayer.Stop();
        }

        private static void MediaPlayerPlay(Song song)
        {
            MediaPlayer.Play(song);
        }

        /// <summary>
        /// Stops the BGS only when bgs_name equals the full stored name; current_BGS is cleared
        /// even when the names differ. Unlike the overload without arguments, BGS_name keeps its
        /// value.
        /// </summary>
        public static void stop_BGS(string bgs_name)
        {
            current_BGS = null;
            if (BGS_sei == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(bgs_name))
            {
                return;
            }
            if (BGS_name != bgs_name)
            {
                return;
            }
            BGS_sei.Stop(true);
            // The stopped instance goes to BGStoSTOP so update can keep stopping it until it is no
            // longer playing.
            BGStoSTOP = BGS_sei;
            BGS_sei = null;
        }

        public static void stop_BGS()
        {
            if (BGS_sei != null)
            {
                BGS_sei.Stop(true);
                BGStoSTOP = BGS_sei;
                BGS_sei = null;
                BGS_name = "";
                current_BGS = null;
            }
        }

        /// <summary>
        /// The argument is ignored; any call stops the current BGM.
        /// </summary>
        public static void stop_BGM(string p)
        {
            stop_BGM();
        }

        public static void stop_ME(string p)
        {
            stop_ME();
        }

        /// <summary>
        /// Starts a linear BGM fade that update advances by 16 ms per call and that ends by
        /// stopping the player.
        /// </summary>
        public static void fade_bgm(int millisec = 1000)
        {
            BGMfadeoff = millisec;
            BGMtime = 0;
            BGM_Fading = true;
        }

        public static void bgm_pause()
        {
            if (BGM_song != null)
            {
                MediaPlayer.Pause();
            }
        }

        public static void bgm_unpause()
        {
            if (BGM_song != null)
            {
                MediaPlayer.Resume();
            }
        }

        /// <summary>
        /// Fades the BGS only if one exists and, when bgs_name is given, only if it equals the full
        /// stored name.
        /// </summary>
        public static void fade_bgs(int millisec = 1000, string bgs_name = null)
        {
            if (BGS_sei == null)
            {
                return;
            }
            if (bgs_name != null && BGS_name != bgs_name)
            {
                return;
            }
            BGSfadeDuration = millisec;
            BGStime = 0;
            BGS_Fading = true;
        }

        public static void bgs_pause()
        {
            bgs_paused = true;
            if (BGS_sei != null)
            {
                BGS_sei.Pause();
            }
        }

        public static void bgs_unpause()
        {
            bgs_paused = false;
            if (BGS_sei != null)
            {
                BGS_sei.Resume();
            }
        }

        public static void fade_ME(int millisec)
        {
            MEfadeoff = millisec;
            MEtime = 0;
            ME_Fading = true;
        }

        /// <summary>
        /// Pauses music and BGS and silences area sounds; a repeated call does nothing until resume
        /// runs.
        /// </summary>
        public static void pause()
        {
            if (paused)
            {
                return;
            }
            paused = true;
            if (MediaPlayer.State == MediaState.Playing)
            {
                MediaPlayer.Pause();
            }
            if (BGS_sei != null)
            {
                BGS_sei.Pause();
            }
            foreach (var kv in area_bgs_map)
            {
                // Zero volume and zero target put both values below the stop threshold, so each
                // area sound stops on its next update.
                kv.Value.seInstance.Volume = 0;
                kv.Value.target_volume = 0;
            }
        }

        /// <summary>
        /// Reverses pause: MediaPlayer resumes at the stored volume unless muted, a disposed BGS
        /// instance is dropped, and area targets are rebuilt from the stored falloff.
        /// </summary>
        public static void resume()
        {
            if (!paused)
            {
                return;
            }
            paused = false;
            if (MediaPlayer.State == MediaState.Paused)
            {
                if (!Mute)
                {
                    MediaPlayer.Resume();
                    MediaPlayer.Volume = calc_exp(BGM_Volume);
                }
            }
            if (BGS_sei != null)
            {
                if (BGS_sei.IsDisposed)
                {
                    BGS_sei = null;
                }
                else
                {
                    if (!Mute)
                    {
                        BGS_sei.Resume();
                    }
                }
            }
            play_area_sound(area_falloff);
        }

        #region Internal classes

        /// <summary>
        /// One looping area sound whose volume moves toward target_volume by at most speed per
        /// update, starting when the target rises above the threshold and stopping when both volume
        /// and target fall below it.
        /// </summary>
        class AreaSound
        {
            private string name;
            public SoundEffectInstance seInstance;
            internal float target_volume;
            internal float target_pitch;
            public bool IsStopped { get; internal set; }
            internal float speed = 0.0075f;
            private const float area_threshold_stop = 0.005f;
            public AreaSound(string name, SoundEffectInstance soundEffectInstance, int sound_speed)
            {
                this.name = name;
                this.seInstance = soundEffectInstance;
                // sound_speed is a per-update volume step in thousandths; for example 10 gives
                // 0.01, so rising from 0.005 to 0.5 takes about 50 updates.
                this.speed = sound_speed / 1000f;
            }

            public void Update()
            {
                // A disposed instance is left alone; Stop_audio disposes these before clearing the
                // map.
                if (seInstance.IsDisposed)
                {
                    return;
                }
                if (seInstance.State != SoundState.Playing)
                {
                    if (target_volume > area_threshold_stop)
                    {
                        if (!Mute)
                        {
                            try
                            {
                                seInstance.Play();
                            }
                            catch(InstancePlayLimitException iple)
                            {
                                ManageIPLE(iple);
                            }
                        }
                        // Playback starts at the threshold volume instead of the target, and the
                        // else branch then ramps it up over later updates.
                        seInstance.Volume = area_threshold_stop;
                        seInstance.Pitch = 0;
                        seInstance.IsLooped = true;
                        IsStopped = false;
                    }
                }
                else
                {
                    float current_volume = seInstance.Volume;
                    if (current_volume < area_threshold_stop && target_volume < area_threshold_stop)
                    {
                        seInstance.IsLooped = false;
                        seInstance.Stop();
                        IsStopped = true;
                    }
                    else
                    {
                        if (current_volume != target_volume)
                        {
                            float diff = target_volume - current_volume;
                            // Moves by the smaller of speed and the remaining gap, so the volume
                            // lands exactly on the target instead of overshooting it.
                            current_volume += Math.Min(speed, Math.Abs(diff)) * Math.Sign(diff);
                            seInstance.Volume = current_volume;
                        }
                    }
                }
            }

            internal void Dispose()
            {
                IsStopped = true;
                seInstance.Dispose();
            }
        }

        #endregion Internal classes

        /// <summary>
        /// Area sounds keyed by full BGS path, so areas that share a BGS share one instance;
        /// entries are removed only by Stop_audio and ResetAudioDevice.
        /// </summary>
        static Dictionary<string, AreaSound> area_bgs_map = new Dictionary<string, AreaSound>();

        /// <summary>
        /// Sets every target to zero so each sound fades out and then stops in later updates.
        /// </summary>
        public static void StopAreaBGS()
        {
            foreach (var kv in area_bgs_map)
            {
                kv.Value.target_volume = 0;
            }
        }

        static uint[] stored_area_falloff = new uint[] { };

        /// <summary>
        /// Recomputes area sound targets from packed values: the upper 16 bits are an area id and
        /// the lower 16 bits an attenuation in thousandths. For example 0x000301F4 means area 3 at
        /// 500, so a BGS with volume 80 at BackgroundSoundVolume 1 gets a target of 0.8 × 0.5 =
        /// 0.4.
        /// </summary>
        public static void play_area_sound(uint[] area_falloff)
        {
            if (Mute || AreaBGSPaused)
            {
                return;
            }
            // Every target drops to zero first, so areas missing from the new list fade out while
            // listed ones get fresh targets.
            foreach (var kv in area_bgs_map)
            {
                kv.Value.target_volume = 0;
            }
            // The list is stored before the null check, so a null argument also clears what resume
            // and the volume setter later reapply.
            Sound.area_falloff = area_falloff;
            if (area_falloff == null)
            {
                return;
            }
            foreach(var area_data in area_falloff)
            {
                uint area_id = area_data >> 16;
                uint distanceAttenuation = (area_data << 16) >> 16;
                // Areas with zero attenuation add nothing, and their sound keeps the zero target
                // set above.
                if (distanceAttenuation > 0)
                {
                    BGS bgs = DataBase.areas[(int)area_id].audio;
                    if (bgs != null)
                    {
                        string bgs_name = "Audio/BGS/" + bgs.name;


                        AreaSound areaSound;

                        if (!area_bgs_map.TryGetValue(bgs_name, out areaSound))
                        {
                            SoundEffectInstance sei = null;
                            SoundEffect se;
                            if (BGSlist.TryGetValue(bgs_name, out se))
                            {
                                // A disposed cached effect is removed so a fresh copy is loaded
                                // below.
                                if (se.IsDisposed) {
                                    BGSlist.Remove(bgs_name);
                                } else {
                                    sei = se.CreateInstance();
                                }
                            }
                            if (sei == null)
                            {
                                if (NABGSlist.Contains(bgs_name))
                                {
                                    continue;
                                }
                                try
                                {
                                    var newSE = ContentLoad<SoundEffect>(bgs_name);
                                    if (newSE == null)
                                    {
                                        throw new ContentLoadException(string.Format("BGS {0} not found", bgs_name));
                                    }
                                    BGSlist.Add(bgs_name, newSE);
                                    sei = newSE.CreateInstance();
                                } 
                                catch(ContentLoadException)
                                {
                                    NABGSlist.Add(bgs_name);
                                    continue;
                                }
                            }
                            
                            sei.IsLooped = true;
                            areaSound = new AreaSound(bgs_name, sei, DataBase.areas[(int)area_id].sound_speed);
                            area_bgs_map[bgs_name] = areaSound;
                            
                        }
                        var volume = (float)bgs.volume / 100 * Sound.BackgroundSoundVolume * distanceAttenuation / 1000f;
                        // When several areas use the same BGS, the loudest contribution wins.
                        areaSound.target_volume = Math.Max(areaSound.target_volume, volume);
                        areaSound.target_pitch = (bgs.pitch - 100) / 100f;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a play-limit failure into an exception whose message counts the live sound
        /// instances grouped by their ToString text, in the form "(x3)of(name)".
        /// </summary>
        static void ManageIPLE(InstancePlayLimitException iple)
        {
            var sound_effect_instance_pool = SoundEffectInstance.GetInstances().GroupBy(x => x.ToString()).Select(x => string.Format("(x{0})of({1})", x.Count(), x.Key)).ToArray();
            throw new Exception("Exception while playing sound: objects in pool are:" + string.Join(",", sound_effect_instance_pool), iple);
        }

        /// <summary>
        /// Lists the file names without extensions under Audio/&lt;folder_name&gt; from the content
        /// file manager, with "(none)" inserted first so index 0 always means no sound.
        /// </summary>
        public static IEnumerable<string> getSoundList(string folder_name)
        {
            var list = ApplicationSettings.GetFileManagerFor(FileUsageContext.Content)
                .GetFiles(System.IO.Path.Combine("Audio", folder_name), "*", false)
                .Select(x => System.IO.Path.GetFileNameWithoutExtension(x)).ToList<string>();
            list.Insert(0, "(none)");
            return list;
        }

        /// <summary>
        /// Captures the current area falloff and the BGM.last and BGS.last values so
        /// restore_sound_state can reapply them later.
        /// </summary>
        public static void store_sound_state()
        {
            stored_area_falloff = area_falloff;
            stored_last_bgm = BGM.last;
            stored_last_bgs = BGS.last;
        }

        /// <summary>
        /// Rebuilds area sound targets from the saved falloff and puts back the saved last BGM and
        /// BGS values; it does not start any BGM or BGS itself.
        /// </summary>
        public static void restore_sound_state()
        {
            Sound.play_area_sound(stored_area_falloff);
            BGM.last = Sound.stored_last_bgm;
            BGS.last = Sound.stored_last_bgs;
        }

        public static void play_hover()
        {
            // Not a method that does anything for us, but we sometimes need the hook
        }
    }
}
