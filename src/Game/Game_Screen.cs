/*
 * Tracks and animates everything that tints or moves the whole screen: fade brightness, layered
 * colour tones, flashes, shake, pictures, shadow shape, water colour, a time-of-day clock, and
 * simulated weather with its rain particles, rain sound and lightning. update() (or
 * update_editor()) is called once per frame and runs each step in a fixed order. update_timer
 * first advances time_of_day_slow, which then feeds the shadow interpolation and the weather
 * simulation. The weather code reads and writes shared GameLogic state: variables, the island's
 * reference climate, the map's particle generators and survival party temperatures. binary_write
 * and binary_read save and restore the state in the same field order, gated by
 * GameData_World.version_id.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using System.IO;
using System.Linq.Expressions;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using PELRILOR.Base;

namespace PELRILOR.Game
{
    /// <summary>
    /// Many fields are public and set directly by other code, so the per-frame update methods must
    /// cope with any combination of pending durations.
    /// </summary>
    public class Game_Screen : Base.IBinarizable
    {
        #region global vars start
        /// <summary>
        /// Brightness (255 - fully bright, 0 - fully dark)
        /// </summary>
        public int brightness = 255;
		
		/// <summary>
		/// True while the player is in a building; it switches which tone layers are blended,
		/// reroutes weather requests into external_weather, and is changed only through set_inside
		/// and set_outside.
		/// </summary>
		private bool inside;
		
		/// <summary>
		/// Timer to track how fast time of day is progressing.
		/// </summary>
		public float time_of_day_slow = -1;
		/// <summary>
		/// Starts at -1 so the first ++ in update() gives 0, and 0 % weather_update_schedule is 0,
		/// so weather is evaluated on the very first frame.
		/// </summary>
		private int weather_update_timer = -1;
		/// <summary>
		/// Weather is re-evaluated once every this many update() calls unless a weather transition
		/// is running, in which case it runs every frame.
		/// </summary>
		private int weather_update_schedule = 60;
		
		/// <summary>
		/// Screen color.[A] of the color is set to 0.
		/// </summary>
		public Base.Tone tone = new Base.Tone();
        /// <summary>
        /// Screen flash color
        /// </summary>
        public Base.Color flash_color = new Base.Color();
        /// <summary>
        /// Picture object
        /// </summary>
        public Game_Pictures pictures;
        /// <summary>
        /// Shake position in pixels (-x means to the left, +x means to the right)
        /// </summary>
        public int shake;
        /// <summary>
        /// Weather type
        /// </summary>
        public Rpg.WeatherType weather_type;
        /// <summary>
        /// Maximum number of rain drops, etc...
        /// </summary>
        public float weather_power;
        /// <summary>
        /// Wipe remaining time
        /// </summary>
        public int fadein_duration;
        /// <summary>
        /// Wipe remaining time
        /// </summary>
        public int fadeout_duration;
        /// <summary>
        /// Flush time
        /// </summary>
        public int flash_duration;
        /// <summary>
        /// Shake power
        /// </summary>
        public int shake_power;
        /// <summary>
        /// Shake speed
        /// </summary>
        public int shake_speed;
        /// <summary>
        /// Shake time
        /// </summary>
        public int shake_duration;
        /// <summary>
        /// Shake direction (1 for right, -1 for left)
        /// </summary>
        public int shake_direction;
        /// <summary>
        /// Weather target value
        /// </summary>
        public float weather_power_target;
        /// <summary>
        /// Weather change time
        /// </summary>
        public int weather_duration;
        /// <summary>
        /// Outside tone
        /// </summary>
        private Base.Tone outside_tone = new Base.Tone();
        /// <summary>
        /// Weather tone
        /// </summary>
        private Base.Tone weather_tone = new Base.Tone();
        /// <summary>
        /// Basic tone
        /// </summary>
        private Base.Tone basic_tone = new Base.Tone();
        /// <summary>
        /// Inside tone
        /// </summary>
        private Base.Tone inside_tone = new Base.Tone();
        /// <summary>
        /// Outside tone target
        /// </summary>
        private Base.Tone outside_tone_target = new Base.Tone();
        /// <summary>
        /// Weather tone target
        /// </summary>
        private Base.Tone weather_tone_target = new Base.Tone();
        /// <summary>
        /// Basic tone target
        /// </summary>
        private Base.Tone basic_tone_target = new Base.Tone();
        /// <summary>
        /// Inside tone target
        /// </summary>
        private Base.Tone inside_tone_target = new Base.Tone();
        /// <summary>
        /// Outside tone change time
        /// </summary>
        private int outside_tone_duration;
        /// <summary>
        /// Weather change time
        /// </summary>
        private int weather_tone_duration;
        /// <summary>
        /// Inside tone change time
        /// </summary>
        private int inside_tone_duration;
        /// <summary>
        /// Tone change Flag
        /// </summary>
        private bool tone_changing;
        /// <summary>
        /// Basic tone change time
        /// </summary>
        public int basic_tone_duration;
        #endregion
        /// <summary>
        /// Shadow shape outputs written each frame by update_shadows, interpolated from the two
        /// shadow timings around time_of_day_slow.
        /// </summary>
        public int shadow_delta_skew_x;
        public float shadow_scale_x;
        public float shadow_scale_y;
        public int shadow_opacity;
        public bool weather_bgs_override;
        public Rpg.BGS weather_bgs;
        public Rain_splash_generator weather_pgen;
        private Rpg.ParticleGenerator rain_generation_data;
        private Rpg.ParticleGenerator rain_on_water_generation_data;
        /// <summary>
        /// Reference hour boundaries that the shadow timings in the database are written against;
        /// refresh_time_bounds remaps them onto the island's own boundaries.
        /// </summary>
        private int[] default_time_bounds = new int[]{ 0, 6, 7, 12, 19, 20, 24 };
        /// <summary>
        /// Per-island hour boundaries; indices 0 and 6 are fixed at 0 and 24, and 1 to 5 come from
        /// island variables 13 to 17.
        /// </summary>
        public int[] time_bounds;
        /// <summary>
        /// Hour at which each database shadow timing applies on this island; null until the first
        /// refresh_time_bounds call, which update_shadows makes on demand.
        /// </summary>
        private float[] shadow_times;

        /* Lightning strikes */
        private readonly int lightning_strike_frequency_frames = 1200;
        /// <summary>
        /// When false, the weather stays as last set by change_weather and
        /// update_weather_simulation is skipped.
        /// </summary>
        private bool weather_simulation = true;
        /// <summary>
        /// Counted down by weather_update_schedule on each storm weather update, so the value is in
        /// frames; 600 frames is ten weather updates at the default schedule.
        /// </summary>
        private int next_strike = 600; // first strike half of regular strike, only when on ourdoor map, not in building

        /* external payload */
        private Rpg.WeatherType external_weather = Rpg.WeatherType.none;
        /// <summary>
        /// Weather requested or active while inside is held here and applied by update_weather once
        /// the map is outside; a power of zero means nothing is pending.
        /// </summary>
        private float external_weather_power = 0;

        /* gameplay vars*/
        public const int TEMPERATURE_VAR_ID = 41;
        /// <summary>
        /// Indices into GameLogic.variables that receive the simulated temperature, moisture and
        /// wind as integers.
        /// </summary>
        public const int MOISTURE_VAR_ID = 42;
        public const int WIND_VAR_ID = 43;

        public bool shadow_visible = true;
		/// <summary>
		/// Lighting value at which diffuse_intensity reaches 1 and the tone curves in
		/// refresh_hdr_simulation reach their brightest end.
		/// </summary>
		private const float _lighting_for_max_diffuse = 73440f;
		public float temperature_level;
		public float moisture_level;
		public float wind_level;

        /// <summary>
        /// Setting a different value keeps the previous one in _old_lighting and immediately
        /// recomputes the lighting tone; setting the same value does nothing.
        /// </summary>
        public float lighting
        {
            get { return _lighting; }
            set
            {
                if (_lighting != value)
                {
                    _old_lighting = _lighting;
                    _lighting = value;
                    refresh_hdr_simulation();
                }
            }
        }

        /// <summary>
        /// Not clamped: for example a lighting of 36720 gives 0.5, and values above
        /// _lighting_for_max_diffuse give more than 1.
        /// </summary>
        public float diffuse_intensity
        {
            get { return _lighting / _lighting_for_max_diffuse; }
        }

        private float _old_lighting;
        private float _lighting;

        /// <summary>
        /// Resets every effect to its neutral state; clear_pictures dereferences pictures, so it
        /// must exist before this runs.
        /// </summary>
        public void clear()
        {
            clear_fade();
            clear_tone();
            clear_outside_tone();
            clear_weather_tone();
            clear_inside_tone();
            clear_flash();
            clear_shake();
            clear_weather();
            clear_pictures();
        }

        public void clear_fade()
        {
            brightness = 255;
            fadeout_duration = 0;
            fadein_duration = 0;
        }

        /// <summary>
        /// Rebuilds runtime-only weather objects after binary_read, since particle generators and
        /// sound objects are not part of the saved data.
        /// </summary>
        public void on_after_load()
        {
            GameLogic.screen.weather_refresh_rain_effect();
            // If the rain sound is already playing, wrap it in a new BGS object with the same
            // volume formula used in weather_refresh_rain_effect, so weather code can later fade
            // it.
            if (Rpg.Sound.BGSname == "RainSoft" || Rpg.Sound.BGSname == "RainHard")
            {
                weather_bgs = new Rpg.BGS(Rpg.Sound.BGSname, (int)Math.Min(70 + this.weather_power / 8 * 30, 100), 0);
            }
            // A rain sound left over while the weather is neither rain nor storm is faded out and
            // dropped.
            if (weather_bgs != null && weather_type != Rpg.WeatherType.rain && weather_type != Rpg.WeatherType.storm)
            {
                weather_bgs.FadeOut(15);
                weather_bgs = null;
            }
            // int.MaxValue cannot equal any truncated temperature, so the next weather update
            // always sees a change, writes the variable and refreshes survival temperatures.
            GameLogic.variables[TEMPERATURE_VAR_ID] = int.MaxValue; // force set since was not saved in previous version
            // The tone targets derive from _lighting, which binary_read restores without going
            // through the lighting setter.
            refresh_hdr_simulation();
        }

        public void clear_tone()
        {
            tone = new Base.Tone();
            basic_tone_target = new Base.Tone();
            basic_tone_duration = 0;
        }

        public void clear_outside_tone()
        {
            outside_tone = new Base.Tone();
            outside_tone_target = new Base.Tone();
            outside_tone_duration = 0;
        }

        public void clear_inside_tone()
        {
            inside_tone = new Base.Tone();
            inside_tone_target = new Base.Tone();
            inside_tone_duration = 0;
        }

        public void clear_weather_tone()
        {
            weather_tone = new Base.Tone();
            weather_tone_target = new Base.Tone();
            weather_tone_duration = 0;
        }

        public void clear_flash()
        {
            flash_color = new Base.Color();
            flash_duration = 0;
        }

        public void clear_shake()
        {
            shake_power = 0;
            shake_speed = 0;
            shake_duration = 0;
            shake_direction = 1;
            shake = 0;
        }

        public void clear_weather()
        {
            weather_type = Rpg.WeatherType.none;
            weather_power = 0;
            weather_power_target = 0;
            weather_duration = 0;
        }

        public void clear_pictures()
        {
            pictures.Each(delegate (Game_Picture picture)
            {
                picture.erase();
            });
        }

        public Game_Screen()
        {
            // Pictures must be created before clear(), because clear_pictures calls erase on each
            // of them.
            pictures = new Game_Pictures();
            clear();
        }

        /// <summary>
        /// Starting a fade-out cancels any fade-in, so only one of the two durations is ever
        /// non-zero after these calls; update_fadeout then eases brightness towards 0.
        /// </summary>
        public void start_fadeout(int duration = 30)
        {
            fadeout_duration = duration;
            fadein_duration = 0;
        }

        public void start_fadein(int duration = 30)
        {
            fadein_duration = duration;
            fadeout_duration = 0;
        }

        /// <summary>
        /// Colour offset added on top of the outside tone for the current weather; weather types
        /// not listed, including none, give a zero tone.
        /// </summary>
        private Base.Tone get_weather_tone()
        {
            switch (this.weather_type)
            {
                case Rpg.WeatherType.rain:
                    return new Base.Tone(-16f, -16f, -16f, 32f);
                case Rpg.WeatherType.storm:
                    return new Base.Tone(-32f, -32f, -32f, 64f);
                case Rpg.WeatherType.snow:
                    return new Base.Tone(6f, 6f, 6f, 16f);
                case Rpg.WeatherType.fog:
                    return new Base.Tone(-8f, -8f, -8f, 32f);
            }
            return new Base.Tone(0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Sets a new target for one of the three tone layers; a duration of 0 copies the target
        /// into the layer at once, otherwise update_tone eases towards it over that many frames.
        /// </summary>
        public void start_tone_change(Base.Tone tone_target, int duration, Rpg.TintTarget target_type)
        {
            if (target_type == Rpg.TintTarget.Outside)
            {
                this.outside_tone_target = tone_target.Clone();
                this.outside_tone_duration = duration;
                if (this.outside_tone_duration == 0)
                {
                    this.outside_tone = this.outside_tone_target.Clone();
                }
            }
            else if (target_type == Rpg.TintTarget.Inside)
            {
                this.inside_tone_target = tone_target.Clone();
                // Only the inside layer keeps the longer of the new and the remaining duration, so
                // a short or zero request cannot cut an inside fade that is still running.
                this.inside_tone_duration = Math.Max(duration, this.inside_tone_duration);
                if (this.inside_tone_duration == 0)
                {
                    this.inside_tone = this.inside_tone_target.Clone();
                }
            }
            else
            {
                this.basic_tone_target = tone_target.Clone();
                this.basic_tone_duration = duration;
                if (this.basic_tone_duration == 0)
                {
                    this.basic_tone = this.basic_tone_target.Clone();
                }
            }
            // Always set so that update_tone recomputes tone on the next frame, including after an
            // instant change.
            this.tone_changing = true;
        }

        public void start_flash(Base.Color color, int duration)
        {
            flash_color = color.Clone();
            flash_duration = duration;
        }

        public void start_shake(int power, int speed, int duration)
        {
            shake_power = power;
            shake_speed = speed;
            shake_duration = duration;
        }
		
		/// <summary>
		/// Public entry for scripted weather: choosing none hands control back to the simulation,
		/// while any other type switches the simulation off so the scripted weather stays.
		/// </summary>
		public void change_weather(Rpg.WeatherType type, float power, int duration)
		{
			if (type == Rpg.WeatherType.none)
			{
				this.weather_simulation = true;
			}
			else
			{
				this.weather_simulation = false;
			}
			change_weather_private(type, power, duration);
		}

        /// <summary>
        /// Shared by scripted, simulated and restored weather changes; it sets type, power target
        /// and tone target and starts or updates the rain effect.
        /// </summary>
        protected void change_weather_private(Rpg.WeatherType new_type, float power, int duration)
        {
            // While inside, nothing visible changes; the request is remembered and replayed by
            // update_weather when outside.
            if (inside)
            {
                external_weather = new_type;
                external_weather_power = power;
                return;
            }

            // Powers are compared after truncation to int, so a request of 3.9 while the target is
            // 3.2 is ignored; this stops the simulation restarting the transition every weather
            // update.
            if (this.weather_type == new_type && (int)this.weather_power_target == (int)power)
            {
                return;
            }

            // A type change drops the old sound with a long fade and removes the particle
            // generator, so weather_refresh_rain_effect builds fresh ones for the new type.
            if (this.weather_type != new_type)
            {
                if (weather_bgs != null)
                {
					weather_bgs_override = false;
                    weather_bgs.FadeOut(1000);
                    weather_bgs = null;
                }

                if (this.weather_pgen != null)
                {
                    GameLogic.map.remove_particlegen(this.weather_pgen);
                    this.weather_pgen.dispose();
                    this.weather_pgen = null;
                }
            }

            this.weather_type = new_type;
            // The power target for none is forced to 0 whatever power was passed.
            this.weather_power_target = (new_type == Rpg.WeatherType.none) ? 0 : power;
            this.weather_duration = duration;
            // With duration 0 power jumps to the target; otherwise update_weather eases
            // weather_power towards it, one step per frame while weather_duration is positive.
            if (duration == 0)
            {
                this.weather_power = this.weather_power_target;
            }
            weather_refresh_rain_effect();
            this.weather_tone_target = get_weather_tone();
            // Keeps the longer of the new and remaining weather tone durations, so a pending tone
            // fade is not shortened by a quick weather change.
            this.weather_tone_duration = System.Math.Max(duration, this.weather_tone_duration);
            if (duration == 0)
            {
                this.weather_tone = this.weather_tone_target.Clone();
            }
            else
            {
                this.tone_changing = true;
            }
        }

        /// <summary>
        /// Starts or adjusts the rain sound and rain particles for rain and storm; for every other
        /// type it returns without touching anything.
        /// </summary>
        public void weather_refresh_rain_effect()
        {
            if (this.weather_type != Rpg.WeatherType.rain && this.weather_type != Rpg.WeatherType.storm)
            {
                return;
            }
			
			// When muted the sound object is dropped rather than faded.
			if(GameLogic.options.mute)
			{
				this.weather_bgs = null;
				this.weather_bgs_override = false;
			}
			else
			{
				// Sound volume is 70 + weather_power / 8 * 30, capped at 100: power 4 gives 85 and
				// power 8 or more gives 100.
				this.weather_bgs_override = true;
				PELRILOR.Rpg.Sound.play_area_sound(new uint[]{});
				// A new sound is created only when none exists; otherwise only its volume is
				// updated, so repeated calls do not restart the sound.
				if (this.weather_bgs == null)
				{
					if (this.weather_type == Rpg.WeatherType.rain)
					{
						this.weather_bgs = new Rpg.BGS("RainSoft", (int)Math.Min(70 + this.weather_power / 8 * 30, 100), 0);
					}
					else
					{
						this.weather_bgs = new Rpg.BGS("RainHard", (int)Math.Min(70 + this.weather_power / 8 * 30, 100), 0);
					}
				}
				else
				{
					this.weather_bgs.volume = (int)Math.Min(70 + this.weather_power / 8 * 30, 100);
				}
				this.weather_bgs.play();
			}

            // With a generator already on the map only the emission rate is refreshed: rain at
            // target power 5 gives 0.1 + 5 * 0.033 = 0.265, and a storm adds 0.15.
            if (this.weather_pgen != null)
            {
                this.rain_generation_data.particleOutputRate_npframe = new Rpg.Dist(0.1f + this.weather_power_target * 0.033f + ((weather_type == Rpg.WeatherType.storm) ? 0.15f : 0f), 0f, Rpg.Dist.DistributionType.normal);
                return;
            }

            // The two generator templates are cloned from the database once and reused for every
            // later generator, so edits below never touch the database entries.
            if (rain_generation_data == null)
            {
                rain_on_water_generation_data = Rpg.DataBase.particle_generators[107].BinaryClone();
                rain_generation_data = Rpg.DataBase.particle_generators[81].BinaryClone();
            }

            // Both generators get the same spawn area based on the render size and a depth just
            // above the water surface.
            rain_generation_data.x = new Rpg.Dist(Base.GraphicSettings.render_width / 2, Base.GraphicSettings.render_width / 2, Rpg.Dist.DistributionType.rectangular);
            rain_generation_data.y = new Rpg.Dist(Base.GraphicSettings.render_height / 2 + 32, Base.GraphicSettings.render_height / 2 + 32, Rpg.Dist.DistributionType.rectangular);
            rain_generation_data.z = new Rpg.Dist(Rpg.WaterSettings.water_z + 0.01f, 0f, Rpg.Dist.DistributionType.normal);
            rain_generation_data.template.limit_y = -1073741824;
            // Initial rate is 0.3 + target * 0.066, plus 0.2 in a storm: rain at power 5 gives
            // 0.63 and a storm at power 5 gives 0.83.
            rain_generation_data.particleOutputRate_npframe = new Rpg.Dist(0.3f + this.weather_power_target * 0.066f + ((weather_type == Rpg.WeatherType.storm) ? 0.2f : 0f), 0f, Rpg.Dist.DistributionType.normal);

            rain_on_water_generation_data.x = new Rpg.Dist(Base.GraphicSettings.render_width / 2, Base.GraphicSettings.render_width / 2, Rpg.Dist.DistributionType.rectangular);
            rain_on_water_generation_data.y = new Rpg.Dist(Base.GraphicSettings.render_height / 2 + 32, Base.GraphicSettings.render_height / 2 + 32, Rpg.Dist.DistributionType.rectangular);
            rain_on_water_generation_data.z = new Rpg.Dist(Rpg.WaterSettings.water_z + 0.01f, 0f, Rpg.Dist.DistributionType.normal);
            rain_on_water_generation_data.template.limit_y = -1073741824;
            rain_on_water_generation_data.particleOutputRate_npframe = new Rpg.Dist(0.3f + this.weather_power_target * 0.066f + ((weather_type == Rpg.WeatherType.storm) ? 0.2f : 0f), 0f, Rpg.Dist.DistributionType.normal);

            // The generator is registered with the map, and change_weather_private and
            // update_weather_inside remove and dispose it again.
            weather_pgen = new Rain_splash_generator(rain_generation_data, rain_on_water_generation_data, 0, 0, 0);
            weather_pgen.match_with_ground_level = Rpg.WaterSettings.water_z;
            GameLogic.map.add_particlegen(weather_pgen);
        }

        /// <summary>
        /// Per-frame game update; fades run before tones because update_tone reads brightness, and
        /// update_timer runs before update_shadows and update_weather, which read time_of_day_slow.
        /// </summary>
        public void update()
        {
            Base.Performance.PC.tick("Game_Screen.update()");

            update_fadeout();
            update_fadein();
            update_tone();
            update_flash();
            update_shake();
            update_timer();
            // Runs weather on the first frame, then every weather_update_schedule frames, and
            // every frame while weather_duration is positive so transitions run at frame rate.
            if (++this.weather_update_timer % this.weather_update_schedule == 0 || this.weather_duration > 0)
            {
                update_weather();
                this.weather_update_timer = 0;
            }
            update_pictures();
            update_shadows();
            update_watercolor();
            Base.Performance.PC.tock("Game_Screen.update()");
        }

        /// <summary>
        /// Editor variant: it skips fades, shake, the time-of-day timer and water colour, so
        /// time_of_day_slow keeps whatever value it already has.
        /// </summary>
        public void update_editor()
        {
            Base.Performance.PC.tick("Game_Screen.update()");

            update_tone();
            update_flash();
            if (++this.weather_update_timer % this.weather_update_schedule == 0 || this.weather_duration > 0)
            {
                update_weather();
                this.weather_update_timer = 0;
            }
            update_pictures();
            update_shadows();
            Base.Performance.PC.tock("Game_Screen.update()");
        }
		

        /// <summary>
        /// Moves time_of_day_slow smoothly towards TOD, which is game variable 2 capped at 23 plus
        /// one, so it ranges from 1 to 24 for variable values from 0 upwards.
        /// </summary>
        private void update_timer()
        {
            int TOD = Math.Min(GameLogic.variables[2], 23) + 1;
			// A negative value marks the clock as not started; once variable 2 exists it starts at
			// TOD - 1 and then climbs towards TOD.
			if(this.time_of_day_slow < 0 
				&& GameLogic.variables != null
				&& GameLogic.variables.data != null 
				&& GameLogic.variables.data.ContainsKey(2))
			{
				this.time_of_day_slow = (float)(TOD - 1);
			}
			// Exact float comparison is reliable here because every branch assigns TOD or TOD - 1
			// exactly when it stops.
			if(this.time_of_day_slow != TOD)
			{
				if(this.time_of_day_slow < TOD)
				{
					// Each call adds 1/60 divided by variable 32 (at least 1); with variable 32 at
					// 1 it takes 60 frames to climb from TOD - 1 to TOD, and a clock more than one
					// hour behind jumps to TOD - 1 first.
					this.time_of_day_slow = Math.Max(
						(float)(TOD - 1), 
						this.time_of_day_slow + (0.016666668f / Math.Max(1, GameLogic.variables[32]))
						);
				}
				
				// Covers both an overshoot from the last step and a drop in TOD: at 24.0 with a
				// new TOD of 1, the clock snaps to 1.
				if(this.time_of_day_slow > TOD)
				{
					if(TOD < 1)
					{
						this.time_of_day_slow = TOD - 1;
					}
					else
					{
						this.time_of_day_slow = TOD;
					}
				}
			}
		}

        private int last_i;
        /// <summary>
        /// Moves the current water colour in a straight line through RGBA space towards the target,
        /// by at most water_max_color_change_per_frame per frame.
        /// </summary>
        public void update_watercolor()
        {
            if (Rpg.WaterSettings.water_xcolor_changing == false)
                return;
            else
            {
                Microsoft.Xna.Framework.Vector4 deltaColor = Rpg.WaterSettings.water_v4color_target - Rpg.WaterSettings.water_v4color_current;
                float diff = deltaColor.Length();

                // Once the remaining distance is below one step the colour snaps to the target and
                // the changing flag is cleared, so the method stops working until something sets
                // it again.
                if (diff < Rpg.WaterSettings.water_max_color_change_per_frame)
                {
                    Rpg.WaterSettings.water_v4color_current = Rpg.WaterSettings.water_v4color_target;
                    Rpg.WaterSettings.water_xcolor = new Microsoft.Xna.Framework.Color(Rpg.WaterSettings.water_v4color_current);
                    Rpg.WaterSettings.water_xcolor_changing = false;
                    return;
                }

                // diff is non-zero here because the branch above returns when it is below the
                // positive step size.
                Microsoft.Xna.Framework.Vector4 normalizedColor = deltaColor / diff;

                Rpg.WaterSettings.water_v4color_current += normalizedColor * Math.Min(diff, Rpg.WaterSettings.water_max_color_change_per_frame);
                
                Rpg.WaterSettings.water_xcolor = new Microsoft.Xna.Framework.Color(Rpg.WaterSettings.water_v4color_current);
            }
        }

        /// <summary>
        /// Remaps every database shadow timing onto this island's hours; it is called lazily by
        /// update_shadows.
        /// </summary>
        public void refresh_time_bounds()
        {
            time_bounds = new int[]
            {
                0,
                GameLogic.island.variables[13],
                GameLogic.island.variables[14],
                GameLogic.island.variables[15],
                GameLogic.island.variables[16],
                GameLogic.island.variables[17],
                24
            };
            shadow_times = new float[Rpg.DataBase.system.shadow_timings.Length];
            for (int i = 0; i < Rpg.DataBase.system.shadow_timings.Length; i++)
            {
                var shadow_timing = Rpg.DataBase.system.shadow_timings[i];
                // Timings up to the reference noon boundary are mapped within [bound 1, bound 3],
                // later ones within [bound 3, bound 5], so each half stretches on its own.
                if (Rpg.DataBase.system.shadow_timings[i].t <= default_time_bounds[3]) {
					// Example: reference bounds 6 and 12 with t = 9 give uL = 0.5; island bounds 4
					// and 12 then place that timing at 4 + 0.5 * 8 = 8.
					float uL = (float)(shadow_timing.t - default_time_bounds[1]) / (float)(default_time_bounds[3] - default_time_bounds[1]);
					shadow_times[i] = time_bounds[1] + uL * (time_bounds[3] - time_bounds[1]);
				}
				else {
					// Example: reference bounds 12 and 20 with t = 16 give uR = 0.5; island bounds
					// 12 and 22 give 12 + 0.5 * 10 = 17.
					float uR = (float)(shadow_timing.t - default_time_bounds[3]) / (float)(default_time_bounds[5] - default_time_bounds[3]);
					shadow_times[i] = time_bounds[3] + uR * (time_bounds[5] - time_bounds[3]);
				}
            }
        }

		/// <summary>
		/// Linearly interpolates skew, x and y scale and opacity between the two shadow timings
		/// around time_of_day_slow.
		/// </summary>
		public void update_shadows()
		{
			int i = 0;
            if (shadow_times == null)
            {
                refresh_time_bounds();
            }
            // At or after the last shadow time there are no shadows at all.
            if (shadow_times[shadow_times.Length - 1] <= this.time_of_day_slow)
            {
                this.shadow_opacity = 0;
                return;
            }
            // Finds the segment index i such that shadow_times[i + 1] is the first time at or
            // after the clock.
            while (shadow_times[i + 1] < this.time_of_day_slow)
            {
                i++;
            }
            if (i != last_i)
            {
                last_i = i;
            }

            var t = Rpg.DataBase.system.shadow_timings;

            Rpg.SystemRpg.ShadowTiming timing_x = t[i];
            Rpg.SystemRpg.ShadowTiming timing_y = t[i + 1];
            float TOD_i = shadow_times[i];
            float TOD_j = shadow_times[i + 1];
            float delta_max = TOD_j - TOD_i;
            float delta = this.time_of_day_slow - TOD_i;
            // Clamped below at 0 so a clock before the first shadow time uses the first timing
            // unchanged, for example when the clock is still -1.
            float delta01 = Math.Max(0, delta / delta_max);

            // Lerping two Vector2s built from a single float and taking X is a plain scalar lerp:
            // skews 10 and 30 at delta01 = 0.25 give 15.
            shadow_delta_skew_x = (int)Microsoft.Xna.Framework.Vector2.Lerp(new Microsoft.Xna.Framework.Vector2(timing_x.skew), new Microsoft.Xna.Framework.Vector2(timing_y.skew), delta01).X;
            shadow_scale_x = Microsoft.Xna.Framework.Vector2.Lerp(new Microsoft.Xna.Framework.Vector2(timing_x.xscale), new Microsoft.Xna.Framework.Vector2(timing_y.xscale), delta01).X;
            shadow_scale_y = Microsoft.Xna.Framework.Vector2.Lerp(new Microsoft.Xna.Framework.Vector2(timing_x.yscale), new Microsoft.Xna.Framework.Vector2(timing_y.yscale), delta01).X;
            shadow_opacity = (int)Microsoft.Xna.Framework.Vector2.Lerp(new Microsoft.Xna.Framework.Vector2(timing_x.opacity), new Microsoft.Xna.Framework.Vector2(timing_y.opacity), delta01).X;
        }

        /// <summary>
        /// Each frame brightness becomes (brightness * (d - 1) + 0) / d: from 255 with d = 30 it
        /// drops to 246, and the d = 1 step reaches 0 exactly.
        /// </summary>
        public void update_fadeout()
        {
            if (fadeout_duration > 0)
            {
                int d = fadeout_duration;
                float target = 0;
                brightness = (int)((brightness * (d - 1) + target) / (d));
                fadeout_duration--;
            }
        }

        /// <summary>
        /// Same easing towards 255; the last step with d = 1 always lands on 255.
        /// </summary>
        public void update_fadein()
        {
            if (fadein_duration > 0)
            {
                int d = fadein_duration;
                float target = 255;
                brightness = (int)((brightness * (d - 1) + target) / (d));
                fadein_duration--;
            }
        }

        /// <summary>
        /// Eases each pending tone layer one step and rebuilds the combined tone; tone_changing is
        /// cleared first and set again by any layer still moving, so once all layers finish the
        /// method does no work.
        /// </summary>
        public void update_tone()
        {
            if (tone_changing)
            {
                tone_changing = false;

                if (basic_tone_duration > 0)
                {
                    int d = basic_tone_duration;
                    // While the screen is nearly black (brightness 16 or less) the layer jumps
                    // straight to its target, since the change cannot be seen.
                    if (brightness <= 16)
                        d = 1;

                    // Dividing by the remaining frame count gives a linear fade: red 0 towards -60
                    // with d = 3 goes -20, -40, then -60.
                    basic_tone.red = ((basic_tone.red * (d - 1) + basic_tone_target.red) / (d));
                    basic_tone.green = ((basic_tone.green * (d - 1) + basic_tone_target.green) / (d));
                    basic_tone.blue = ((basic_tone.blue * (d - 1) + basic_tone_target.blue) / (d));
                    basic_tone.gray = ((basic_tone.gray * (d - 1) + basic_tone_target.gray) / (d));

                    basic_tone_duration = (d - 1);
                    tone_changing = true;
                }

                if (weather_tone_duration > 0)
                {
                    int d = weather_tone_duration;
                    if (brightness <= 16)
                        d = 1;

                    weather_tone.red = ((weather_tone.red * (d - 1) + weather_tone_target.red) / (d));
                    weather_tone.green = ((weather_tone.green * (d - 1) + weather_tone_target.green) / (d));
                    weather_tone.blue = ((weather_tone.blue * (d - 1) + weather_tone_target.blue) / (d));
                    weather_tone.gray = ((weather_tone.gray * (d - 1) + weather_tone_target.gray) / (d));

                    weather_tone_duration = (d - 1);
                    tone_changing = true;
                }

                // Inside, the inside layer animates and the outside layer is snapped to its
                // target, so leaving a building shows the finished outside tone.
                if (inside)
                {
                    if (inside_tone_duration > 0)
                    {
                        int d = inside_tone_duration;
                        if (brightness <= 16)
                            d = 1;

                        inside_tone.red = ((inside_tone.red * (d - 1) + inside_tone_target.red) / (d));
                        inside_tone.green = ((inside_tone.green * (d - 1) + inside_tone_target.green) / (d));
                        inside_tone.blue = ((inside_tone.blue * (d - 1) + inside_tone_target.blue) / (d));
                        inside_tone.gray = ((inside_tone.gray * (d - 1) + inside_tone_target.gray) / (d));

                        inside_tone_duration = (d - 1);
                        tone_changing = true;
                    }

                    if (outside_tone_duration > 0)
                    {
                        outside_tone = outside_tone_target.Clone();
                        outside_tone_duration = 0;
                    }

                    // The weather tone is left out indoors even though its fade above still
                    // advances.
                    tone = basic_tone + inside_tone;
                }
                else
                {
                    if (outside_tone_duration > 0)
                    {
                        int d = outside_tone_duration;
                        if (brightness <= 16)
                            d = 1;

                        outside_tone.red = ((outside_tone.red * (d - 1) + outside_tone_target.red) / (d));
                        outside_tone.green = ((outside_tone.green * (d - 1) + outside_tone_target.green) / (d));
                        outside_tone.blue = ((outside_tone.blue * (d - 1) + outside_tone_target.blue) / (d));
                        outside_tone.gray = ((outside_tone.gray * (d - 1) + outside_tone_target.gray) / (d));

                        outside_tone_duration = (d - 1);
                        tone_changing = true;
                    }

                    if (inside_tone_duration > 0)
                    {
                        inside_tone = inside_tone_target.Clone();
                        inside_tone_duration = 0;
                    }

                    // Outdoors the final tone is the sum of the basic, outside and weather layers,
                    // and any pending inside fade is finished instantly.
                    tone = basic_tone + outside_tone + weather_tone;
                }
            }
        }

        /// <summary>
        /// Fades the flash alpha with the same d-step easing, so the final d = 1 step makes it 0.
        /// </summary>
        public void update_flash()
        {
            if (flash_duration > 0)
            {
                int d = flash_duration;
                flash_color.alpha = flash_color.alpha * (d - 1) / (d);
                flash_duration--;
            }
        }

        /// <summary>
        /// Marks the screen as outside and sets tone_changing so the next update_tone switches to
        /// the outside blend.
        /// </summary>
        internal void set_outside()
        {
            if (this.inside)
            {
                this.inside = false;
                this.shadow_visible = true;
                this.tone_changing = true;
            }
        }

        /// <summary>
        /// On entering, shadows are hidden and the inside layer is set to full dark with duration
        /// 0, which applies at once unless an inside fade is still pending.
        /// </summary>
        internal void set_inside()
        {
            if (!this.inside)
            {
                this.inside = true;
                this.shadow_visible = false;
                this.start_tone_change(new Base.Tone(-255f, -255f, -255f, 0f), 0, Rpg.TintTarget.Inside);
            }
        }

        /// <summary>
        /// Swings shake back and forth between -2 * power and +2 * power; it keeps running after
        /// the duration ends until shake returns to 0.
        /// </summary>
        public void update_shake()
        {
            if (shake_duration > 0 || shake != 0)
            {
                // Per-frame step in pixels: power 2 and speed 5 give delta 1, so shake climbs to
                // 5, turns, and swings down to -5.
                double delta = (shake_power * shake_speed * shake_direction) / 10.0;
                // On the last frame, or after it, a step that would cross zero sets shake to
                // exactly 0 so the screen comes to rest.
                if (shake_duration <= 1 && shake * (shake + delta) < 0)
                {
                    shake = 0;
                }
                else
                {
                    shake += (int)delta;
                }
                if (shake > shake_power * 2)
                {
                    shake_direction = -1;
                }
                if (shake < -shake_power * 2)
                {
                    shake_direction = 1;
                }
                shake_duration--;
            }
        }

        /// <summary>
        /// Converts _lighting into a dark tint and starts a fade to it; the fade lasts 12 frames
        /// (factor 0.2) when the light rises and 240 frames (factor 4) when it falls.
        /// </summary>
        private void refresh_hdr_simulation()
        {
            if (this.inside)
            {
                float factorality = 0.2f;
                if (this._old_lighting > this._lighting)
                {
                    factorality = 4f;
                }
                float lightRatio = Math.Min(this._lighting / _lighting_for_max_diffuse, 1f);
                // Indoors the ratio is eased with sin(ratio * pi / 2): at lighting 36720 the ratio
                // is 0.5, r is about 0.707, and blue becomes -255 + 219 * 0.707, about -100.
                float r = (float)Math.Sin(lightRatio * (float)(Math.PI / 2.0));
                float darkAtNight = Microsoft.Xna.Framework.MathHelper.Lerp(
                    -255f, 
                    -36.0f, r);
                float darkAtNightRed = Microsoft.Xna.Framework.MathHelper.Lerp(
                    -255f, 
                    -30.0f, r);
                Base.Tone insideColor = new Base.Tone(darkAtNight, darkAtNightRed, darkAtNightRed);
                // In the editor the delay is 0, so the tint applies instantly.
                int frameDelay = (int)(60f * factorality);
                if (GameLogic.map.is_editor)
                {
                    frameDelay = 0;
                }
                // The basic layer's remaining duration is set to the same frame delay.
                basic_tone_duration = frameDelay;
                this.start_tone_change(insideColor, frameDelay, Rpg.TintTarget.Inside);
            }
            else
            {
                float factorality = 0.2f;
                if (this._old_lighting > this._lighting)
                {
                    factorality = 4f;
                }
                float lightRatio = Math.Min(this._lighting / _lighting_for_max_diffuse, 1f);
                // Outdoors the curve is linear and less dark at night: a ratio of 0.5 gives -196 +
                // 160 * 0.5 = -116.
                float darkAtNight = Microsoft.Xna.Framework.MathHelper.Lerp(
                    -196f, 
                    -36.0f, lightRatio);
                float darkAtNightRed = Microsoft.Xna.Framework.MathHelper.Lerp(
                    -196f, 
                    -30.0f, lightRatio);
                Base.Tone outsideColor = new Base.Tone(darkAtNight, darkAtNightRed, darkAtNightRed);
                float frameDelay = 60f * factorality;
                // Outside maps and the editor apply the tint with no fade.
                if (GameLogic.map.is_editor || GameLogic.map.outside)
                {
                    frameDelay = 0;
                }
                this.start_tone_change(outsideColor, (int)frameDelay, Rpg.TintTarget.Inside);
            }
        }

        /// <summary>
        /// Runs at the weather schedule: it handles inside maps, replays stored weather, advances
        /// power transitions, and otherwise runs the simulation, rain placement and lightning.
        /// </summary>
        public void update_weather()
		{
			if(!GameLogic.map.outside) 
			{
				update_weather_inside();
				return;
			}
			// Stored weather is replayed with duration 0 so it reappears instantly outside, then
			// the store is cleared.
			if(this.external_weather_power != 0) 
			{
				change_weather_private(this.external_weather, this.external_weather_power, 0);
				this.external_weather_power = 0;
				this.external_weather = Rpg.WeatherType.none;
			}
			if(this.weather_duration > 0)
			{
				int duration = this.weather_duration;
				// Same d-step easing as the fades: power 0 towards 6 with duration 3 goes 2, 4,
				// then 6.
				this.weather_power = (this.weather_power * (float)(duration - 1) + this.weather_power_target) / (float)duration;
				this.weather_duration--;
				// A transition that ends at power 0 is finished by switching the type to none,
				// which also tears down the sound and particles when the previous type was still
				// set.
				if(this.weather_duration == 0 && this.weather_power_target == 0f)
				{
					change_weather_private(Rpg.WeatherType.none, 0f, 0);
				}
			}
			else
			{
                // The simulation only runs when no transition is active, so it does not restart
                // the 60-frame change it requested itself.
                if (this.weather_simulation)
                {
                    update_weather_simulation();
                }
                // Keeps the rain emitter aligned with the camera, converting map display
                // coordinates to pixels and adding the vertical offset from display depth.
                if (weather_pgen != null)
                {
                    weather_pgen.x = (int)(GameLogic.map.display_x * 32);
                    float view_offset = Base.GraphicSettings.tileDepth * ((GameLogic.map).display_z);
                    weather_pgen.y = (int)(GameLogic.map.display_y * 32 + view_offset);
                    this.rain_generation_data.z = new Rpg.Dist(Rpg.WaterSettings.water_z + 0.001f, 0f, Rpg.Dist.DistributionType.normal);
                }

				#region storm lightning
				if (weather_type == Rpg.WeatherType.storm)
				{
					// Because this branch runs once per weather update, the countdown subtracts
					// the schedule length to stay in frames.
					next_strike -= this.weather_update_schedule;
					if(next_strike <= 0)
					{
						this.lighting_strike();
						// The next interval is the average of two
						// Base.GM.rand(lightning_strike_frequency_frames) results.
						this.next_strike = (Base.GM.rand(lightning_strike_frequency_frames) + Base.GM.rand(lightning_strike_frequency_frames)) / 2;
					}
				}
				#endregion
            }
        }
		
		/// <summary>
		/// Indoors climate is reduced to a mild temperature and no moisture or wind, and any active
		/// weather is moved into external_weather to be replayed outside.
		/// </summary>
		private void update_weather_inside() 
		{
			// Temperatures above 25 are lowered by 5 and below 15 raised by 5: reference 30 gives
			// 25, 10 gives 15, and 20 stays 20.
			this.temperature_level = GameLogic.island.reference_temperature;
			
			// Make sure we don't go too cold inside, but still allow extremes
			if(this.temperature_level > 25)
			{
				this.temperature_level -= 5;
			}
			else if(this.temperature_level < 15)
			{
				this.temperature_level += 5;
			}
			
			// Survival temperatures are refreshed only when the truncated value changes, not on
			// every update.
			int oldTemp = GameLogic.variables[TEMPERATURE_VAR_ID];
			int newTemp = (int)(this.temperature_level);
			if (oldTemp != newTemp)
			{
				GameLogic.variables[TEMPERATURE_VAR_ID] = newTemp;
				if (GameLogic.IsSurvivalMode)
				{
					foreach (var party in GameLogic.parties)
					{
						party.refresh_survival_temps(newTemp);
					}
				}
			}
			
			moisture_level = 0;
			wind_level = 0;
			
			// The weather is switched off directly rather than through change_weather_private,
			// which while inside would only store the request instead of stopping it.
			if(this.weather_type != Rpg.WeatherType.none) 
			{
				this.external_weather = this.weather_type;
				this.external_weather_power = this.weather_power_target;
				this.weather_type = Rpg.WeatherType.none;
				this.weather_bgs_override = false;
				if (weather_bgs != null)
				{
					weather_bgs.FadeOut(1000);
					weather_bgs = null;
				}
				this.weather_power = 0;
				this.weather_power_target = 0;
				if (this.weather_pgen != null)
				{
					GameLogic.map.remove_particlegen(weather_pgen);
					weather_pgen.dispose();
					weather_pgen = null;
				}
			}
			
			return;
		}
		
		/// <summary>
		/// Re-attaches the rain sound and particles for the current weather type.
		/// </summary>
		public void resume_weather()
		{
			weather_refresh_rain_effect();
		}
		
		/// <summary>
		/// Derives temperature, moisture and wind from time and the island's reference climate,
		/// publishes them to game variables and picks weather from thresholds; the rules must match
		/// weatherForecast.
		/// </summary>
		private void update_weather_simulation()
		{
			temperature_level = calc_temperature_daytime(time_of_day_slow) + GameLogic.island.reference_temperature;
            // Moisture uses total hours, game variable 11 times 24 plus the clock, so its slow
            // wave continues across days.
            moisture_level = calc_moisture_daytime(GameLogic.variables[11] * 24 + time_of_day_slow) + calc_moisture_temperature(temperature_level) + GameLogic.island.reference_moisture;
            wind_level = calc_wind_daytime(time_of_day_slow) + GameLogic.island.reference_wind_force;

            // Survival temperatures are refreshed only when the truncated temperature changes.
            int oldTemp = GameLogic.variables[TEMPERATURE_VAR_ID];
			int newTemp = (int)temperature_level;
            if (oldTemp != newTemp)
            {
                GameLogic.variables[TEMPERATURE_VAR_ID] = newTemp;
                if (GameLogic.IsSurvivalMode)
                {
                    foreach (var party in GameLogic.parties)
                    {
                        party.refresh_survival_temps(newTemp);
                    }
                }
            }
            // Moisture and wind are written on every simulation step and truncated towards zero.
            GameLogic.variables[MOISTURE_VAR_ID] = (int)(moisture_level);
            GameLogic.variables[WIND_VAR_ID] = (int)(wind_level);

            /// moisture_visualization_level scales increases immediacy of changing weather - 1-20ish
            int moisture_visualization_level = (int)((moisture_level - 100f) / 5 + 1);

            // Weather power follows (moisture - 100) / 5 + 1: moisture 112 gives 3.4, which
            // becomes 3 when the int is passed as power.
            if (moisture_level > 100f)
            {
                if (temperature_level > 0)
                { 
                    if (wind_level > 20f)
                    {
                        this.change_weather_private(Rpg.WeatherType.storm, moisture_visualization_level, 60);
                    }
                    else
                    {
                        this.change_weather_private(Rpg.WeatherType.rain, moisture_visualization_level, 60);
                    }
                }
                else
                {
                    this.change_weather_private(Rpg.WeatherType.snow, moisture_visualization_level, 60);
                }
            }
            else 
            {
                // Fog needs moisture above 80 and a temperature in (0, 15]; its power is 5 +
                // (moisture - 80) / 10 - wind / 10, plus 2 between 5 and 10 degrees.
                if (moisture_level > 80f && temperature_level > +0 && temperature_level <= 15f)
                {
                    // Example: moisture 90, wind 10 and temperature 8 give 5 + 1 - 1 + 2 = 7.
                    float fog_visualization_level = 5 + ((moisture_level - 80f) / 10) - (wind_level / 10);

                    /// Fog chance is increased for certain temps.
                    if (temperature_level > 5f && temperature_level <= 10f)
                    {
                        fog_visualization_level += 2f;
                    }

                    /// Fog generation SUCCESS (only do when we get enough fog level)
                    if (fog_visualization_level > 0)
                    {
                        this.change_weather_private(Rpg.WeatherType.fog, fog_visualization_level, 60);
                    }
                    else /// Fog generation FAIL
                    {
                        this.change_weather_private(Rpg.WeatherType.none, 0, 60);
                    }
                }
                else
                {
                    this.change_weather_private(Rpg.WeatherType.none, 0, 60);
                }
            }
            
            
        }
		
		/// <summary>
		/// Gets the weather forecast from sim.
		/// </summary>
		/// <returns>The forecast.</returns>
		/// <param name="time">Time.</param>
		public Rpg.WeatherType weatherForecast(int days, float time) 
		{
			// Works like update_weather_simulation for any day count and hour but changes no
			// state; it reads the island reference values as they are at the time of the call.
			float temperature_level = (calc_temperature_daytime(time) + GameLogic.island.reference_temperature);
			float moisture_level = (calc_moisture_daytime(days * 24 + time) + calc_moisture_temperature(temperature_level) + GameLogic.island.reference_moisture);
            float wind_level = (calc_wind_daytime(time) + GameLogic.island.reference_wind_force);

            // The thresholds here repeat those in update_weather_simulation and must be changed
            // together with them.
            if (moisture_level > 100f)
			{
				if(temperature_level > 0) 
				{
					if(wind_level > 20f)
					{
						return Rpg.WeatherType.storm;
					}
					else 
					{
						return Rpg.WeatherType.rain;
					}
				}
				else 
				{
					return Rpg.WeatherType.snow;
				}
			}
            else 
			{
				// Fog 
				if(moisture_level > 80f && temperature_level > 0 && temperature_level <= 15f)
				{ 
					float levelOfFogIntensity = 5 + ((moisture_level - 80f) / 10) - (wind_level / 10);
					if(temperature_level > 5f && temperature_level <= 10f)
					{
						levelOfFogIntensity += 2;
					}
					
					if(levelOfFogIntensity > 0)
					{
						return Rpg.WeatherType.fog;
					}
					else
					{ 
						return Rpg.WeatherType.none;
					}
				}
				else 
				{
					return Rpg.WeatherType.none;
				}
			}
        }

        /// <summary>
        /// Either branch flashes white; only the first, longer one also shakes the screen.
        /// </summary>
        private void lighting_strike()
        {
            if (Base.GM.rand(2) == 0)
            {
                this.start_flash(new Base.Color(Base.Color.White), 30);
                this.start_shake(2, 5, 60);
                Rpg.Sound.play_SE("Audio/SE/ThunderStorm1", (int)(100f), 100);
            }
            else
            {
                this.start_flash(new Base.Color(Base.Color.White), 15);
                Rpg.Sound.play_SE("Audio/SE/ThunderStorm2", (int)(100f), 100);
            }
        }

        /// <summary>
        /// Wind runs from -10 at midnight to +10 at noon: t folds the hour to its distance from
        /// midnight, so hour 6 and hour 18 both give 0.
        /// </summary>
        private float calc_wind_daytime(float time)
        {
            // Simple day/night wind curve every 24 hours
            // a1 (max wind)
            // a2 (min wind)
            int a1 = 10;
            int a2 = -10;

            float t = (time <= 12) ? time : (24 - time);

            // Wind is strongest at noon
            float v1 = Microsoft.Xna.Framework.MathHelper.Lerp(a2, a1, (t / 12));

            return v1;
        }

        /// <summary>
        /// MathHelper.Lerp does not clamp, so temperatures outside 0 to 50 extrapolate: 0 gives 10,
        /// 20 gives 0, 50 gives -15, and -10 gives 15.
        /// </summary>
        private float calc_moisture_temperature(float temperature_level)
        {
            // Simple curve to adjust moisture level due to higher fluctuation at higher temps
            // a1 (max moisture)
            // a2 (min moisture)
            int a1 = 10;
            int a2 = -15;

            float ret = Microsoft.Xna.Framework.MathHelper.Lerp(a1, a2, (temperature_level / 50));

            return ret;
        }

        /// <summary>
        /// Adds a slow and a fast sine wave; sin(x * pi) repeats every 2 units of x, so these terms
        /// repeat every 336 and 48 hours.
        /// </summary>
        private float calc_moisture_daytime(float total_hours_time)
        {
            // formula for dirty sine curve, uses y = sin(t)
            // th1 (hours, to reshape wave)
            // a1 (amplitude)
            // c1 (shift value if needed)
            float th1 = 168; // 7 days
            float a1 = 25;
            float a2 = -0.5f;
            float c1 = -0.5f;


            // formula for dirty sine curve, uses y = sin(t)
            float th2 = 24; // hours
            float a3 = 10;
            float a4 = -0.5f;
            float c2 = -0.5f;

            // sine works as wave by shifting degrees as it is cycling from 0 - 2*pi
            double t = (total_hours_time / th1 + c1) * Math.PI;
            double t2 = (total_hours_time / th2 + c2) * Math.PI;

            // Example: hour 24 gives a slow term of about -22.5 and a fast term of +10, about
            // -12.5 in total.
            return (float)(Math.Sin(t) * a1 + Math.Sin(t2) * a3);
        }

        /// <summary>
        /// Piecewise linear daily curve with m = 5: hour 4 gives -2.5, 10 gives 2.5, 12 to 14 gives
        /// 5, 17 gives 2.5 and 22 gives -2.5.
        /// </summary>
        private float calc_temperature_daytime(float time)
        {
            // Simple day/night temperature curve every 24 hours
            float m = 5;
            // Hour 20 exactly falls into the 14 to 20 branch and gives 0, which joins the night
            // segment without a jump.
            if (time > 20)
            {
                // Temperature is colder inbetween 20-24
                return Microsoft.Xna.Framework.MathHelper.Lerp(
                    0,
                    -1f * m,
                    (time - 20) / 4);
            }
            else if (time >= 8)
            {
                if (time > 14)
                {
                    // Temperature is colder from 14-20
                    return Microsoft.Xna.Framework.MathHelper.Lerp(
                        m,
                        0,
                        (time - 14) / 6);
                }
                else if (time > 12)
                {
                    // Temperature is standard from 12-14
                    return 1.0f * m;
                }
                else
                {
                    // Temperature is warmer in the morning from 8-12
                    return Microsoft.Xna.Framework.MathHelper.Lerp(
                        0,
                        m,
                        (time - 8) / 4);
                }
            }
            else
            {
                // Temperature is coldest in the middle of night, between 20 - 8
                return Microsoft.Xna.Framework.MathHelper.Lerp(-1f * m, 0, (time) / 8);
            }
        }
		
        public void update_pictures()
        {
            pictures.update();
        }

        /// <summary>
        /// A short red flash at half alpha that fades over 8 frames.
        /// </summary>
        public void start_flash_for_damage()
        {
            start_flash(new Base.Color(255, 0, 0, 128), 8);
        }

        #region Serialization
        /// <summary>
        /// Field order is the file format: binary_read must read the same types in the same
        /// positions, including the repeated weather_tone_target.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(brightness);
            bw.Write(tone);
            bw.Write(flash_color);
            bw.Write(pictures);
            bw.Write(shake);
            bw.Write((int)weather_type);
            bw.Write(weather_power);
            bw.Write(fadein_duration);
            bw.Write(fadeout_duration);
            bw.Write(flash_duration);
            bw.Write(shake_power);
            bw.Write(shake_speed);
            bw.Write(shake_duration);
            bw.Write(shake_direction);
            bw.Write(weather_power_target);
            bw.Write(weather_duration); 
            bw.Write(basic_tone_target);
            bw.Write(basic_tone_duration);

            // Fields after each of these checks are written only when version_id reaches 123, 126
            // and 163, and binary_read stops at the same thresholds.
            if (GameData_World.version_id < 123)
                return;
            bw.Write(weather_simulation);
            bw.Write(temperature_level);
            bw.Write(moisture_level);
            bw.Write(wind_level);
            bw.Write(next_strike);

            bw.Write((int)external_weather);
            bw.Write(external_weather_power);

            bw.Write(outside_tone);
            bw.Write(weather_tone);
            bw.Write(inside_tone);
            bw.Write(shadow_visible);
            bw.Write(_lighting);

            if (GameData_World.version_id < 126)
                return;
            bw.Write(inside);

            if (GameData_World.version_id < 163)
                return;
            bw.Write(basic_tone);
            bw.Write(outside_tone_target);
            bw.Write(weather_tone_target);
            bw.Write(inside_tone_target);
            bw.Write(weather_tone_target);
            bw.Write(outside_tone_duration);
            bw.Write(weather_tone_duration);
            bw.Write(inside_tone_duration);
        }
        /// <summary>
        /// Mirrors binary_write field by field; runtime objects such as the rain generator and
        /// sound are rebuilt afterwards by on_after_load.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            brightness = br.ReadInt32();
            tone = br.Read<Base.Tone>();
            flash_color = br.Read<Base.Color>();
            pictures = br.Read<Game_Pictures>();
            shake = br.ReadInt32();
            weather_type = (Rpg.WeatherType)br.ReadInt32();
            weather_power = br.ReadSingle();
            fadein_duration = br.ReadInt32();
            fadeout_duration = br.ReadInt32();
            flash_duration = br.ReadInt32();
            shake_power = br.ReadInt32();
            shake_speed = br.ReadInt32();
            shake_duration = br.ReadInt32();
            shake_direction = br.ReadInt32();
            weather_power_target = br.ReadSingle();
            weather_duration = br.ReadInt32();
            this.basic_tone_target = br.Read<Base.Tone>();
            this.basic_tone_duration = br.ReadInt32();

            // Fields that are not read keep the values they already had, such as those set by
            // clear() in the constructor.
            if (GameData_World.version_id < 123)
                return;
            weather_simulation = br.ReadBoolean();
            temperature_level = br.ReadSingle();
            moisture_level = br.ReadSingle();
            wind_level = br.ReadSingle();
            next_strike = br.ReadInt32();

            external_weather = (Rpg.WeatherType)br.ReadInt32();
            external_weather_power = br.ReadSingle();
            outside_tone = br.Read<Base.Tone>();
            weather_tone = br.Read<Base.Tone>();
            inside_tone = br.Read<Base.Tone>();
            shadow_visible = br.ReadBoolean();
            _lighting = br.ReadSingle();
            if (GameData_World.version_id < 126)
                return;
            inside = br.ReadBoolean();


            if (GameData_World.version_id < 163)
                return;
            basic_tone = br.Read<Base.Tone>();
            outside_tone_target = br.Read<Base.Tone>();
            weather_tone_target = br.Read<Base.Tone>();
            inside_tone_target = br.Read<Base.Tone>();
            weather_tone_target = br.Read<Base.Tone>();
            outside_tone_duration = br.ReadInt32();
            weather_tone_duration = br.ReadInt32();
            inside_tone_duration = br.ReadInt32();


            // tone_changing is not saved, so it is derived from the pending durations to let
            // update_tone continue a fade that was in progress when the data was saved.
            if (outside_tone_duration > 0 || inside_tone_duration > 0 || weather_tone_duration > 0 || this.basic_tone_duration > 0)
                tone_changing = true;
        }
        #endregion
    }
}
