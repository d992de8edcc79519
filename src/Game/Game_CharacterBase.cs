/*
 * Holds the shared state and per-frame logic for map characters: position, animation, jumping,
 * water state, collision and particle effects. Movement commands such as move_pixel and
 * move_dpixel first ask pixel_passable, which checks map tiles, heights and event boxes. They then
 * advance the logical x/y, and update_move slides real_x/real_y toward those values frame by
 * frame. update() runs the animation counter, then exactly one of the jump, move or stop step,
 * then repositions any attached sub-characters. Much of the work reads or signals the global
 * GameLogic.map and GameLogic.temp, so those must exist before most methods run. binary_write and
 * binary_read share a fixed field order gated by the static reading_version_id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using static PELRILOR.Rpg.EventTemplate.Page;
using System.Linq;

namespace PELRILOR.Game
{
    /// <summary>
    ///     Base Behavior for Game_Event, Game_Character, Game_Player; it should contain the base logic
    ///     to move a character around, with all the collision stuff, etc. </summary>
    public class Game_CharacterBase : IBinarizable
    {
        #region Variables and Properties

        /// <summary>
        /// Ground jumps add a parabolic arc on top of the linear height change in
        /// refresh_jump_height; the other modes use only the linear part. Mantain also serves as
        /// the "nothing saved" marker in saved_jump_mode, which update_jump restores only when it
        /// differs from Mantain.
        /// </summary>
        public enum JumpMode { Mantain, Fly, Ground };
        /// <summary>
        /// Every field is nullable, so a null can stand for a value that was not given, as distinct
        /// from zero or false.
        /// </summary>
        internal class Character_Config
        {
            internal int? center;
            internal int? index;
            internal int? direction;
            internal int? pattern;
            internal int? angle;
            internal bool? step_anime;
            internal bool? index_locked;
            internal float? verticality;
        }

        public const int baloon_icon_mode_start = 100;
        /// <summary>
        /// baloon_opt_bit_start and baloon_opt_centered share the same bit; baloon_opt_noback is
        /// the next higher bit.
        /// </summary>
        public const int baloon_opt_bit_start = 0x10000000;
        public const int baloon_opt_noback = 0x20000000;
        public const int baloon_opt_centered = 0x10000000;
        public const int baloon_movement_blocked_by_head = 71100;
        public const int baloon_multiplayer_menu_id = 8;
        public const int baloon_fall_damage_preview_id = 15;
        public const int baloon_animated_questionmark_id = 2;

        public const int baloon_chainlink_connected_chests_id = 805404384;

        /// <summary>
        /// With no dash, speed 4 gives real_move_speed 4, which makes distance_per_frame 2^4/256 =
        /// 0.0625 of a cell per frame and animation_threshold 18 - 8 = 10.
        /// </summary>
        protected const int move_speed_when_walking = 4;
        protected const int move_speed_when_diving = 3;

        /// <summary>
        /// move_pixel tries check_jump_updown only when this is true and the last passability check
        /// left a nonzero can_jump_delta; the base check_jump_updown returns false.
        /// </summary>
        protected bool autojump_during_move = false;

        public enum CharacterParticleGen { Footsteps, Bubbles, ColdBreath,WaterCircles };

        public int center = 4;

        public int id;
        /// <summary>
        /// x and y are the logical target position in map cells; move_pixel changes them by PX.Tile
        /// per step, so they can hold fractions of a cell.
        /// </summary>
        public float x;
        public float y;
        /// <summary>
        /// setup_graphic compares the page graphic against this value, so facing is reapplied only
        /// when the page's direction itself differs.
        /// </summary>
        protected int original_direction = 2;                               // Memorized Direction in Place
        /// <summary>
        /// update_anime_pattern snaps the pattern back to this value once the character has stopped
        /// without step animation.
        /// </summary>
        public int original_pattern = 1;                                    // Memorized Pattern in Place

        protected JumpMode _jump_mode = JumpMode.Ground;

        /// <summary>
        /// The layer index used for height; the z property writes it only when the value changes.
        /// </summary>
        public int _z;
        /// <summary>
        /// real_x and real_y are the drawn position, which update_move and update_jump bring toward
        /// x and y; the moving property is true while they differ.
        /// </summary>
        public float real_x;
        public float real_y;
        /// <summary>
        /// Sub-characters receive their slot's dz divided by 1000 in update_sub_characters;
        /// binary_write stores 0 in its place.
        /// </summary>
        public float dz;
        public int angle;
        /// <summary>
        /// Written through character_name, whose setter also recomputes object_character.
        /// </summary>
        private string _character_name;
        public int _character_index;

        public int move_frequency;
        public bool walk_anime;
        public bool direction_fix;
        public byte opacity;
        public SpriteBlend blend_type;
        public int direction;
        public int pattern;
        public PriorityType priority_type;
        public bool through;
        public int bush_depth;
        /// <summary>
        /// Created lazily by set_animation; each entry holds an animation id followed by its x and
        /// y offsets.
        /// </summary>
        public Queue<int[]> scheduled_animations;
        public int balloon_id;

        public bool shadow;
        /// <summary>
        /// Copied to every sub-character each frame; it is serialized only when reading_version_id
        /// is at least 152.
        /// </summary>
        public float shadow_start_f;
        /// <summary>
        /// Height of the character above the ground under its feet, set by check_water and
        /// update_bush_depth; outside the map it becomes z + 1.
        /// </summary>
        public int shadow_dz;

        /// <summary>
        /// update_jump refreshes particle generators on landing only for creatures, players and
        /// followers.
        /// </summary>
        public bool creature;

        // Used to store particle generator references.
        [DontDump]
        public Game_ParticleGenerator footsteps_generator;
        [DontDump]
        public Game_ParticleGenerator coldbreath_generator;
        [DontDump]
        public Game_ParticleGenerator bolle_generator;
        [DontDump]
        public Game_ParticleGenerator watercircles_generator;
        /// <summary>
        /// Set to true when the water-circle generator is started or resumed, and to false when it
        /// is paused, even if the generator does not exist.
        /// </summary>
        public bool near_water = false;

        public bool _transparent;

        /// <summary>
        /// Result of the last move_pixel or move_dpixel call; move_dpixel counts the move as a
        /// success if either of its two legs passed.
        /// </summary>
        internal bool move_route_succeed = true;

        /// <summary>
        /// Only swimming, non-diving characters with this flag set, and not on a forced route, are
        /// pushed away when a swimmer bumps into them.
        /// </summary>
        public bool ripples_enabled = false;

        /// <summary>
        /// The three speed fields are kept consistent by the move_speed and dash setters: real
        /// speed is always their sum, and setting it recomputes the step size and animation
        /// threshold.
        /// </summary>
        private int _move_speed;
        private int _dash;
        private int _real_move_speed;

        public bool translucent = false;

        /// <summary>
        ///     Remember Index of Graphic Character.</summary>
        protected int original_character_index = 0;

        /// <summary>
        /// Reset to false by init_public_members.
        /// </summary>
        public bool in_extra_update_queue = false;
        /// <summary>
        ///     The amount of data calculated as distance per update frequency. </summary>
        internal float distance_per_frame;
        /// <summary>
        ///     The amount of steps to form a complete animation.</summary>
        internal float animation_threshold;

        /// <summary>
        /// can_swim, can_dive, waterborn and airborn are the capability flags read by
        /// apply_water_level, calc_z and the passability checks.
        /// </summary>
        public bool can_swim;
        public bool can_dive;
        public bool acquatic;
        public bool airborn;
        public bool waterborn;

        /// <summary>
        /// Copied to sub-characters every frame and serialized; not otherwise used here.
        /// </summary>
        public float verticality;
        /// <summary>
        ///     Counting the number of move times </summary>
        internal float anime_count;
        /// <summary>
        ///     Number of frames during which movement is stopped</summary>
        protected int stop_count;
        /// <summary>
        ///     Jump Counter </summary>
        protected int _jump_count;

        /// <summary>
        /// Key under which this character's sprite is reported in GameLogic.temp when its light or
        /// water state changes.
        /// </summary>
        public int sprite_id;
        /// <summary>
        ///     Jump peak position</summary>
        protected int _jump_peak;
        /// <summary>
        ///     If you were on the ground when you started jumping </summary>
        protected JumpMode saved_jump_mode;
        /// <summary>
        ///     Whether to pause updates </summary>
        protected bool locked;            // Locked? (to prevent pausing)
        /// <summary>
        ///     Direction before prohibition
        ///     (0: anything; other numbers: direction until fixed) </summary>
        protected int prelock_direction;
        /// <summary>
        ///     Water Level</summary>
        public int water_level;
        /// <summary>
        /// apply_water_level keeps three combinations: both flags false on land, swimming alone at
        /// the surface, and both flags true when under water.
        /// </summary>
        public bool swimming;
        public bool diving;
        public DecayType light_decay_type;
        public int light_offset_x;
        public int light_offset_y;
        public int light_duration;
        public PELRILOR.Base.Color light_color;
        /// <summary>
        /// Changed only through light_size, whose setter reports the sprite when the value differs.
        /// </summary>
        private float _light_size;
        /// <summary>
        ///     Bitmap's original height in pixels. </summary>
        public int ch;
        /// <summary>
        /// Number of z layers above z that the character's box occupies; an event blocks movers
        /// whose z lies between its z and z + collision_depth.
        /// </summary>
        public int collision_depth;
        public List<EquipItem.OverlayGraphic> overlay;
        public float vertical_flexibility_rate;

        /// <summary>
        /// sub_characters and sub_character_slots are parallel lists: entry i of one belongs with
        /// entry i of the other. add_graphic and remove_graphics change both together and keep
        /// has_sub_characters in step.
        /// </summary>
        public bool has_sub_characters;
        public bool sub_graphic_changed;
        public List<Game_Character> sub_characters;
        public List<SubGraphic> sub_character_slots;

        #region New
        /// <summary>
        /// jumping is set by the jump_count setter as jump_count &gt; 0, and jump_height is the
        /// number of pixels the sprite is lifted, subtracted in world_y_px.
        /// </summary>
        public bool jumping;
        public int jump_height;
        /// <summary>
        /// Set from character_name; object characters get a shift_y of 0 instead of 4.
        /// </summary>
        protected bool object_character;

        /// <summary>
        ///     Bitmap's additional height in pixels. </summary>
        protected int sub_ch;
        /// <summary>
        /// Start and landing layers of the current jump; refresh_jump_height interpolates between
        /// them, screen_z picks one for drawing order, and update_jump puts the character on
        /// jump_end_z at landing.
        /// </summary>
        protected int jump_start_z;
        protected int jump_end_z;
        /// <summary>
        /// px and py are x and y in pixels; feet_xi and feet_yi are the map cell under the centre
        /// of the collision box. sync_pxy recomputes all four.
        /// </summary>
        public int px;
        public int py;
        public int feet_xi;
        public int feet_yi;
        public float cx;        // Collision Box Half Width
        public float cy;        // Collision Box Half Height
        public float cox;       // Collision Box Center X
        public float coy;       // Collision Box Center Y
        #endregion //New
        public const float extra_tile_distance = 0.24f;

        /// <summary>
        /// Set by the passability checks to the layer change a jump would need there (+1, +2, -1,
        /// -2 or another difference); move_pixel clears it after a successful step.
        /// </summary>
        protected int can_jump_delta;

        /// <summary>
        /// Refreshed from the map's shadows array each time position_changed sees a new grid cell.
        /// </summary>
        public bool self_is_in_shadow;

        /// <summary>
        /// Event ids to refresh on every position change; the list is null while no event is
        /// subscribed.
        /// </summary>
        protected List<int> events_subscribed_to_our_position_change;

        public int z
        {
            get { return _z; }
            set
            {
                if (value != this._z)
                {
                    this._z = value;
                }
            }
        }

        /// <summary>
        /// Each assignment recomputes object_character, which changes shift_y and therefore the
        /// sprite's vertical placement.
        /// </summary>
        public string character_name
        {
            get { return _character_name; }
            set
            {
                _character_name = value;
                this.object_character = Rpg.EventTemplate.IsObjectCharacter(_character_name);
            }
        }

        public int character_index
        {
            get { return _character_index; }
            set
            {
                if (_character_index != value)
                {
                    _character_index = value;
                }
            }
        }

        public bool step_anime { get; set; }

        /// <summary>
        /// Any real change recomputes real_move_speed as move_speed + dash.
        /// </summary>
        public int move_speed
        {
            get { return this._move_speed; }
            set
            {
                if (this._move_speed == value)
                    return;

                this._move_speed = value;
                this.real_move_speed = this._move_speed + this._dash;
            }
        }

        public int dash
        {
            get { return this._dash; }
            set
            {
                if (this._dash == value)
                    return;

                this._dash = value;
                this.real_move_speed = this._move_speed + this._dash;
            }
        }

        /// <summary>
        /// The setter derives both movement parameters from the speed. For example, speed 4 gives
        /// threshold 18 - 8 = 10 and distance 16/256 = 0.0625 cell per frame; speed 5 gives
        /// threshold 8 and distance 0.125. Each step up halves the threshold gap and doubles the
        /// distance.
        /// </summary>
        internal int real_move_speed
        {
            get { return this._real_move_speed; }
            set
            {
                if (this._real_move_speed == value)
                    return;

                this._real_move_speed = value;

                this.animation_threshold = 18 - this._real_move_speed * 2;
                this.distance_per_frame = (float)Math.Pow(2d, this._real_move_speed) / 256f;

            }
        }

        public virtual bool transparent
        {
            get { return _transparent; }
            set { _transparent = value; }
        }

        /// <summary>
        /// Setting a new count also sets jumping and recomputes jump_height. Assigning the current
        /// value does nothing, so jumping is not recomputed in that case.
        /// </summary>
        internal int jump_count
        {
            get { return _jump_count; }
            set {
                if (this._jump_count != value)
                {
                    this._jump_count = value;
                    this.jumping = this.jump_count > 0;
                    refresh_jump_height();
                }
            }
        }

        /// <summary>
        /// jt runs from 0 at the start of the jump (count = 2 * peak) to 1 at landing (count = 0).
        /// Ground jumps add a parabola (peak² − (count − peak)²)/2, which is 0 at both ends and
        /// peak²/2 at count = peak. Example: peak 10, count 15, start and end on the same layer: jt
        /// = 0.25, arc = (100 − 25)/2 = 37.5, so height 37. When not jumping the height is left as
        /// is; update_jump sets it to 0 on landing.
        /// </summary>
        private void refresh_jump_height()
        {
            if (jumping)
            {
                float jt = 1 - (_jump_count / (2f * this.jump_peak));
                if (jump_mode == JumpMode.Ground)
                {
                    //x2 = term of depth in second degree of exponential equation
                    int x2 = _jump_peak * _jump_peak;

                    this.jump_height = (int)(GraphicSettings.tileDepth * MathHelper.Lerp(0f, (jump_end_z - jump_start_z), jt) +
                        (x2 - Math.Pow(_jump_count - _jump_peak, 2)) / 2);
                }
                else
                {
                    this.jump_height = (int)(GraphicSettings.tileDepth * MathHelper.Lerp(0f, (jump_end_z - jump_start_z), jt));
                }
            }
        }

        /// <summary>
        /// The setter always recomputes jump_height, even when the value is unchanged.
        /// </summary>
        internal int jump_peak
        {
            get { return _jump_peak; }
            set {
                this._jump_peak = value;
                refresh_jump_height();
            }
        }

        /// <summary>
        /// Changing the mode recomputes the height at once, since Ground adds the arc and the other
        /// modes do not.
        /// </summary>
        protected JumpMode jump_mode { get { return _jump_mode; } set { _jump_mode = value; refresh_jump_height(); } }

        public float light_size
        {
            get { return _light_size; }
            set
            {
                if (_light_size == value)
                    return;

                _light_size = value;
                on_light_size_changed();

            }
        }

        /// <summary>
        /// Adds the sprite id to GameLogic.temp.sprite_light_changed so the light change is picked
        /// up elsewhere.
        /// </summary>
        public void on_light_size_changed()
        {
            GameLogic.temp.sprite_light_changed.Add(sprite_id);
        }
        #endregion //Variables and Properties

        #region Universal Private Methods
            /// <summary>
            /// Index into DataBase.particle_generators used for the footsteps generator;
            /// activate_particles creates the generator only while it is above 0.
            /// </summary>
            protected int impronte_id = 1;
        #endregion //Universal Private Methods

        /// <summary>
        /// Multipliers for horizontal and vertical movement: update_move scales distance_per_frame
        /// by them and move_dpixel scales its step by them, while move_pixel steps without them.
        /// </summary>
        protected float h_move_step = 1f;
        protected float v_move_step = 1f;

        #region Universal Public Methods
        #region Init
        /// <summary>
        ///     Object initialization </summary>
        public Game_CharacterBase()
        {
            // Public members are set first, so the private reset runs against an initialized
            // speed, name and position; both are virtual, so subclasses can extend either stage.
            init_public_members();
            init_private_members();
        }

        /// <summary>
        /// Values go through the property setters, so move_speed here also fills in
        /// real_move_speed, distance_per_frame and animation_threshold. _jump_count is written
        /// directly, which skips the setter, so jumping is cleared by hand.
        /// </summary>
        internal virtual void init_public_members()
        {
            id = 0;
            x = 0;
            y = 0;
            z = 0;
            real_x = 0;
            real_y = 0;
            angle = 0;
            character_name = "";
            character_index = 0;
            move_speed = move_speed_when_walking;
            move_frequency = 6;
            walk_anime = true;
            step_anime = false;
            direction_fix = false;
            opacity = 255;
            blend_type = SpriteBlend.Normal;
            direction = 2;
            pattern = 1;
            jump_height = 0;
            _jump_count = 0;
            jumping = false;
            priority_type = PriorityType.SameAsCharacters;
            through = false;
            bush_depth = 0;
            balloon_id = 0;
            transparent = false;
            can_swim = false;
            can_dive = false;
            acquatic = false;
            swimming = false;
            airborn = false;
            waterborn = false;
            diving = false;
            sync_pxy();
            cx = 0;
            cy = 0;
            in_extra_update_queue = false;
            events_subscribed_to_our_position_change = null;
        }

        /// <summary>
        /// Clears the original graphic values, the counters and the sub-character lists;
        /// clear_particle_generators touches the map only for generators that exist.
        /// </summary>
        internal virtual void init_private_members()
        {
            original_direction = 2;
            original_pattern = 1;
            original_character_index = 0;

            anime_count = 0;
            stop_count = 0;
            jump_count = 0;
            jump_peak = 0;
            locked = false;
            prelock_direction = 0;
            move_route_succeed = true;
            clear_particle_generators();
            sub_characters = null;
            sub_character_slots = null;
            has_sub_characters = false;
            h_move_step = 1;
            v_move_step = 1;
        }
        #endregion

        #region Check position
        /// <summary>
        /// Exact float comparison, so a character still between cells never matches.
        /// </summary>
        internal bool pos(float x, float y, int z)
        {
            return (this.x == x && this.y == y && this.z == z);
        }

        /// <summary>
        /// Compares against x and y truncated toward zero, so a character at 3.9 is still in cell
        /// 3.
        /// </summary>
        internal bool cell(int x, int y)
        {
            return (x == (int)this.x && y == (int)this.y);
        }

        internal bool cell(int x, int y, int z)
        {
            return (x == (int)this.x && y == (int)this.y && z == this.z);
        }

        /// <summary>
        /// Accepts positions inside an inclusive box around this character: with tolerances of 1,
        /// an offset of exactly 1 on each axis still passes.
        /// </summary>
        internal bool toll(int x, int y, int z, int tol_x, int tol_y, int tol_z)
        {
            float dx = Math.Abs(x - this.x);
            if (dx > tol_x)
                return false;
            float dy = Math.Abs(y - this.y);
            if (dy > tol_y)
                return false;
            int dz = Math.Abs(z - this.z);
            if (dz > tol_z)
                return false;
            return true;
        }

        internal bool tollf(float x, float y, int z, float tol_x, float tol_y, int tol_z)
        {
            float dx = Math.Abs(x - this.x);
            if (dx > tol_x)
                return false;
            float dy = Math.Abs(y - this.y);
            if (dy > tol_y)
                return false;
            int dz = Math.Abs(z - this.z);
            if (dz > tol_z)
                return false;
            return true;
        }

        /// <summary>
        /// The z test here is one-sided: this.z − z must lie between tol_z_minus and tol_z_plus.
        /// With −1 and 2, this.z 5 against z 4 gives 1 and passes, and against z 7 it gives −2 and
        /// fails.
        /// </summary>
        internal bool tollf(float x, float y, int z, float tol_x, float tol_y, int tol_z_minus, int tol_z_plus)
        {
            float dx = Math.Abs(this.x - x);
            if (dx > tol_x)
                return false;
            float dy = Math.Abs(this.y - y);
            if (dy > tol_y)
                return false;
            int dz = this.z - z;
            if (dz > tol_z_plus || dz < tol_z_minus)
                return false;
            return true;
        }

        /// <summary>
        /// Integer form of the asymmetric test above, with the same z range rule.
        /// </summary>
        internal bool toll(int x, int y, int z, int tol_x, int tol_y, int tol_z_minus, int tol_z_plus)
        {
            float dx = Math.Abs(this.x - x);
            if (dx > tol_x)
                return false;
            float dy = Math.Abs(this.y - y);
            if (dy > tol_y)
                return false;
            int dz = this.z - z;
            if (dz > tol_z_plus || dz < tol_z_minus)
                return false;
            return true;
        }

        /// <summary>
        /// Same as pos, but a character with through set never matches.
        /// </summary>
        internal bool pos_nt(int x, int y, int z)
        {
            return pos(x, y, z) && !(through);
        }

        internal bool normal_priority { get { return priority_type == PriorityType.SameAsCharacters; } }

        public bool moving { get { return real_x != x || real_y != y; } }

        /// <summary>
        /// Derived only from moving and jumping, so a character waiting at its target and on the
        /// ground counts as stopping.
        /// </summary>
        internal virtual bool stopping { get { return !moving && !jumping; } }

        #endregion //Check position

        /// <summary>
        /// pixel_passable lets every move pass while this or through is true; the base returns
        /// false.
        /// </summary>
        internal virtual bool debug_through { get { return false; } }

        /// <summary>
        ///     Straighten Posture</summary>
        public void straighten()
        {
            if (walk_anime || step_anime)
                pattern = 1;
            anime_count = 0;
        }

        /// <summary>
        ///     Reverse the direction. </summary>
        internal int reverse_dir(int d)
        {
            //returns opposite 2,4,6,8 direction of given number
            return 10 - d;
        }

        #region New Functions
        /// <summary>
        ///     Change the bitmap height of the current graphic. Used to dynamically change the character
        ///     bitmap size.</summary>
        /// <param name="ch">Height value in pixels</param>
        public void set_bitmap_height(int ch)
        {
            this.ch = ch;
            update_collision_depth();
        }

        /// <summary>
        ///     Set Map Coordinates with Pixel Coordinates</summary>
        public virtual void moveto(float x, float y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            real_x = this.x;
            real_y = this.y;
            prelock_direction = 0;
            straighten();
            sync_pxy();
            this.z = Math.Max(z, 0);
            jump_count = 0;
            update_bush_depth();
        }

        /// <summary>
        ///     Set Coordinates of Pixels
        ///     Jump does not terminate or step anime does not stop.</summary>
        public virtual void moveto_ns(float x, float y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            real_x = this.x;
            real_y = this.y;
            prelock_direction = 0;
            sync_pxy();
            this.z = Math.Max(z, 0);
            jump_count = 0;
            update_bush_depth();
        }

        /// <summary>
        ///     Set Coordinates of Pixels
        ///     Jump does not terminate or step anime does not stop.</summary>
        public virtual void moveto_real_ns(float x, float y, float real_x, float real_y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.real_x = real_x;
            this.real_y = real_y;
            prelock_direction = 0;
            sync_pxy();
            this.z = Math.Max(z, 0);
            jump_count = 0;
            update_bush_depth();
        }

        /// <summary>
        ///     Set Direction. This will not change the direction if direction_fix is true, unless it's 0.
        /// </summary>
        public void sett_direction(int d)
        {
            if (d == direction)
                return; //direction did not change

            if (d != 0 && !this.direction_fix)
                this.direction = d;
            
            if(footsteps_generator != null)
            {
                switch (direction)
                {
                    case 6:
                        footsteps_generator.angle = 0;
                        break;
                    case 2:
                        footsteps_generator.angle = 90;
                        break;
                    case 4:
                        footsteps_generator.angle = 180;
                        break;
                    case 8:
                        footsteps_generator.angle = 270;
                        break;
                }
            }

            // Turning counts as activity, so update_anime_pattern does not snap back to the rest
            // pattern on the next tick.
            stop_count = 0;

            // Sub-characters whose slot has a particle generator get the same angle; add_graphic
            // created their footsteps_generator when the slot was added.
            if (this.has_sub_characters)
            {
                for (int i = 0; i < this.sub_character_slots.Count; i++)
                {
                    SubGraphic slot = this.sub_character_slots[i];
                    if (slot != null)
                    {
                        if (slot.particle_gen > 0)
                        {
                            int dir_i = this.direction / 2 - 1;
                            DirData data = slot.directions[dir_i];
                            switch (this.direction)
                            {
                                case 6:
                                    sub_characters[i].footsteps_generator.angle = 0;
                                    break;
                                case 2:
                                    sub_characters[i].footsteps_generator.angle = 90;
                                    break;
                                case 4:
                                    sub_characters[i].footsteps_generator.angle = 180;
                                    break;
                                case 8:
                                    sub_characters[i].footsteps_generator.angle = 270;
                                    break;
                            }
                        }
                    }
                }
            }

            // The collision box can depend on direction, so it is rebuilt last, after the facing
            // is settled.
            this.setup_collision();
        }

        public void setup_collision()
        {
            // get_collision_box fills the box offset and half-sizes for the current facing;
            // collision_depth then depends on the new cy.
            this.get_collision_box(direction, out cox, out coy, out cx, out cy);
            this.update_collision_depth();
        }

        public int shift_y
        {
            get
            {
                if (object_character)
                {
                    return 0;
                }
                else
                {
                    return 4;
                }
            }
        }

        /// <summary>
        /// The world pixel is raised by z * tileDepth and lowered by bush_depth so the sprite sinks
        /// into water, then mapped through the spriteset transform.
        /// </summary>
        public virtual Vector2 screen_pos
        {
            get
            {
                Vector2 pos = Vector2.Zero;
                int sx = (world_x_px);
                int sy = (world_y_px - z * GraphicSettings.tileDepth + bush_depth);
                pos.X = sx;
                pos.Y = sy;
                pos = Vector2.Transform(pos, GraphicSettings.spriteset_map_transform);
                return pos;
            }
        }

        /// <summary>
        /// Adds jump_height back, cancelling the lift that world_y_px subtracts, so this is the
        /// position of the ground under a jumping character.
        /// </summary>
        public virtual Vector2 screen_pos_no_jump
        {
            get
            {
                Vector2 pos = Vector2.Zero;
                int sx = (world_x_px);
                int sy = (world_y_px + jump_height - z * GraphicSettings.tileDepth + bush_depth);
                pos.X = sx;
                pos.Y = sy;
                pos = Vector2.Transform(pos, GraphicSettings.spriteset_map_transform);
                return pos;
            }
        }

        /// <summary>
        /// 32 pixels per cell plus 16 to reach the cell centre: real_x 3.5 gives 3.5 * 32 + 16 =
        /// 128.
        /// </summary>
        public int world_x_px
        {
            get
            {
                return (int)(this.real_x * 32 + 16);
            }
        }

        /// <summary>
        /// Bottom edge of the cell (+32) minus shift_y and the jump lift: real_y 2 for a non-object
        /// character on the ground gives 64 + 32 − 4 = 92.
        /// </summary>
        public int world_y_px
        {
            get
            {
                return (int)((this.real_y * 32 + 32) - shift_y -
                    (this.jump_height));
            }
        }

        /// <summary>
        /// Drawing layer: characters above others get z + 2. A jumping character uses one end of
        /// the jump depending on whether its target lies above (y &lt; real_y) or below. For
        /// example, a jump from layer 1 up to 3 heading up the screen draws at 3, and heading down
        /// draws at 1.
        /// </summary>
        public int screen_z
        {
            get
            {
                int result;
                if (priority_type == PriorityType.AboveCharacters)
                {
                    result = z + 2;
                    return (result );
                }
                else if (jumping)
                {
                    if (jump_start_z < jump_end_z)
                    {
                        if (this.y < this.real_y)
                        {
                            result = jump_end_z;
                        }
                        else
                        {
                            result = jump_start_z;
                        }
                    }
                    else
                    {
                        if (this.y < this.real_y)
                        {
                            result = jump_start_z;
                        }
                        else
                        {
                           result = Math.Max(this.jump_start_z, this.jump_end_z);
                        }
                    }
                    return (result);
                }
                else
                {
                    return (this.z );
                }
            }
        }

        #endregion //New Functions

        /// <summary>
        ///     Frame update </summary>
        public virtual void update()
        {
            update_animation();
            if (jumping)
            {
                update_jump();
                if (!jumping)
                    on_jump_ended();
            }
            else if (moving)
                update_move();
            else
                update_stop();

            if (has_sub_characters)
                update_sub_characters();
        }

        /// <summary>
        /// Advances only animation and sub-characters, with no movement, jumping or stop counting.
        /// </summary>
        public virtual void update_menu()
        {
            update_animation();
            if (has_sub_characters)
                update_sub_characters();
        }

        protected virtual void on_jump_ended()
        {

        }


        /// <summary>
        /// remove_graphics deletes the slot at its index, so i is stepped back to look at the entry
        /// that moves into that place.
        /// </summary>
        private void remove_all_sub_characters()
        {
            if (this.sub_characters == null)
                return;

            for (int i = 0; i < sub_character_slots.Count; i++)
            {
                if (sub_character_slots[i].character_name != null || sub_character_slots[i].particle_gen != 0)
                {
                    remove_graphics(sub_character_slots[i]);
                    i--;
                }
            }
            has_sub_characters = false;
        }

        /// <summary>
        ///     Reset Graphics</summary>
        public void setup_graphic(EventTemplate.Page.Graphic page_graphic
            , Queue<int[]> stepping_pattern, EventTemplate.Page page = null)
        {
            if (page_graphic.character_name != character_name)
            {
                character_name = page_graphic.character_name;
                character_index = page_graphic.character_index;
                original_character_index = character_index;
            }
            else if (stepping_pattern == null || original_character_index == page_graphic.character_index)
            {
                character_index = page_graphic.character_index;
                original_character_index = character_index;
            }

            // Direction and pattern are applied only when the page's value differs from the
            // remembered original, so a character turned by movement keeps its facing when the
            // same page is applied again.
            if (original_direction != page_graphic.direction)
            {
                direction = page_graphic.direction;
                original_direction = direction;
                prelock_direction = 0;
            }
            if (original_pattern != page_graphic.pattern)
            {
                pattern = page_graphic.pattern;
                original_pattern = pattern;
            }

            // The whole sub-character set is rebuilt whenever either the old or the new graphic
            // has one; nothing is patched in place.
            if (this.sub_characters != null || (page_graphic.subGraphics != null))
            {
                remove_all_sub_characters();

                if (page_graphic.subGraphics != null && page_graphic.subGraphics.Length > 0)
                {
                    foreach (SubGraphic sub_g in page_graphic.subGraphics)
                    {
                        // A slot with an empty name still gets a character, with no graphic, so
                        // that add_graphic can attach its particle generator.
                        var new_character = new Game_Character();
                        if (!string.IsNullOrEmpty(sub_g.character_name))
                        {
                            new_character.character_name = sub_g.character_name;
                            new_character.character_index = sub_g.character_index;

                            // move_together slots take the page's speed and step animation;
                            // update_sub_characters also copies the parent's pattern onto them
                            // every frame.
                            if (sub_g.move_together)
                            {
                                if (page != null)
                                {
                                    new_character.move_speed = page.move_speed;
                                    new_character.step_anime = page.step_anime;
                                }
                            }
                            else
                            {
                                if (page != null)
                                {
                                    new_character.move_speed = page.move_speed;
                                }
                                new_character.move_frequency = sub_g.move_frequency;
                                new_character.walk_anime = sub_g.walk_anime;
                                
                                new_character.step_anime = sub_g.step_anime;
                                new_character.pattern = sub_g.default_pattern;
                            }
                        }
                        this.add_graphic(new_character, sub_g);
                    }
                }
            }
        }

        /// <summary>
        /// Both lists are created together so their indices stay paired. A slot with particle_gen
        /// &gt; 0 replaces any existing footsteps generator with a paused one registered on the
        /// map; sett_direction sets its angle later.
        /// </summary>
        public void add_graphic(Game_Character character, SubGraphic slot)
        {
            if (this.sub_characters == null)
            {
                sub_characters = new List<Game_Character>();
                this.sub_character_slots = new List<SubGraphic>();
            }

            if(slot.particle_gen > 0)
            {
                if (character.footsteps_generator != null)
                {
                    character.footsteps_generator.dispose();
                }
                var generator = new Game_ParticleGenerator(DataBase.particle_generators[slot.particle_gen], 0, 0, 0, character);
                character.footsteps_generator = generator;
                GameLogic.map.add_particlegen(generator);
                generator.pause();
            }

            sub_characters.Add(character);
            this.sub_character_slots.Add(slot);
            has_sub_characters = true;
            sub_graphic_changed = true;
        }

        /// <summary>
        /// Returns without change when the slot is not found. The slot's generator is removed from
        /// the map before the character leaves the lists.
        /// </summary>
        internal void remove_graphics(SubGraphic slot)
        {
            var index = this.sub_character_slots.FindIndex(slot);
            if (index < 0)
            {
                return;
            }

            Game_Character character = sub_characters[index];
            if (slot.particle_gen > 0)
            {
                GameLogic.map.remove_particlegen(character.footsteps_generator);
            }

            sub_characters.RemoveAt(index);
            sub_character_slots.RemoveAt(index);
            has_sub_characters = sub_character_slots.Count > 0;
            sub_graphic_changed = true;
        }

        /// <summary>
        /// Each sub-character runs its own update first, then has its position overwritten relative
        /// to the parent using the slot's per-direction offsets. The offsets are in pixels, so
        /// dividing by 32 turns them into cells. Missing lists or slots throw at once.
        /// </summary>
        internal virtual void update_sub_characters()
        {
            bool dir_changed = false;

            if (sub_characters == null)
            {
                throw new Exception("sub_characters of " + this.character_name + " was null");
            }

            for (int i = 0; i < sub_characters.Count; i++)
            {
                var sc = sub_characters[i];

                if(sub_character_slots == null)
                {
                    throw new Exception("sub_character_slots of " + this.character_name + " was null");
                }

                if (sub_character_slots[i] == null)
                {
                    throw new Exception("sub_character_slots[i] of " + this.character_name + " was null");
                }

                var slot_i = sub_character_slots[i];

                // Maps directions 2, 4, 6, 8 to indices 0, 1, 2, 3 of the slot's directions array.
                var dir_i = direction/2 - 1;
                
                var data = slot_i.directions[dir_i];

                sc.update();
                sc.real_x = real_x + data.x / 32f;
                sc.real_y = real_y + data.y / 32f;
				sc.jump_count = this.jump_count;
				sc.jump_peak = this.jump_peak;
				sc.z = z;
				sc.dz = data.dz / 1000f;
                sc.bush_depth = this.bush_depth;
                sc.verticality = this.verticality;
                sc.shadow_start_f = shadow_start_f;

                if (slot_i.move_together)
                {
                    sc.pattern = this.pattern;
                }

                int last_dir = 0;

                // A nonzero dir in the slot data fixes the sub-character's facing: 1 to 4 become 2
                // to 8. Zero makes it follow the parent.
                if(data.dir != 0)
                {
                    last_dir = data.dir * 2;
                }
                else
                {
                    last_dir = this.direction;
                }

                if(sc.direction != last_dir)
                {
                    sc.sett_direction(last_dir);
                    dir_changed = true;
                }
            }

            // sub_ch is the highest point any sub-graphic reaches above the parent's own height
            // ch. For example, parent ch 48 and a sub ch 32 at offset y −24 reach 32 + 24 = 56, so
            // sub_ch = 8.
            if(dir_changed)
            {
                dir_changed = false;
                this.sub_ch = 0;
                for (int i = 0; i < sub_characters.Count; i++)
                {
                    for (int j = 0; j < sub_character_slots[i].directions.Length; j++)
                    {
                        this.sub_ch = Math.Max(this.sub_ch, (int)(sub_characters[i].ch - sub_character_slots[i].directions[j].y));
                    }
                }
                this.sub_ch = Math.Max(0, sub_ch - ch);
                this.update_collision_depth();
            }
        }

        /// <summary>
        /// Total sprite height minus the box height (2 * cy scaled by PX.Tile * 32) minus 4 pixels,
        /// floored at 0 and then cut to whole tileDepth layers.
        /// </summary>
        protected void update_collision_depth()
        {
            collision_depth = (int)(Math.Max(0,
                ch + sub_ch - cy * 2 * PX.Tile * 32 - 4) / GraphicSettings.tileDepth);
        }

        /// <summary>
        /// The count is decremented through its setter, which recomputes jump_height. Both branches
        /// move the real position by 1/(n + 1) of the remaining gap, where n is the new count, so
        /// it reaches x/y exactly at 0. Example: gap 3, count 3 → 2 moves it 1 cell.
        /// </summary>
        public virtual void update_jump()
        {
            jump_count -= 1;
            if (jump_mode == JumpMode.Ground)
            {
                real_x = (real_x * jump_count + x) / (jump_count + 1);
                real_y = (real_y * jump_count + y) / (jump_count + 1);
            }
            else
            {
                real_x += (x - real_x) / (jump_count + 1);
                real_y += (y - real_y) / (jump_count + 1);
            }

            // Landing: the sprite is placed at its target, and on_jump_ending runs before z is
            // changed. jumping is already false here, so calc_z works out the real ground. It runs
            // again after check_water, because water handling can change z or the swim state.
            if (jump_count == 0)
            {
                this.jump_height = 0;
                this.real_x = this.x;
                this.real_y = this.y;

                sync_pxy();
                on_jump_ending();

                z = this.jump_end_z;
                z = calc_z();
                check_water(-1);
                z = calc_z();
                position_changed();
                if(this.creature || ((this is Game_Player)) || ((this is Game_Follower))){
                    update_particle_generators();
                }

                if (this.saved_jump_mode != JumpMode.Mantain)
                {
                    this.jump_mode = saved_jump_mode;
                    this.saved_jump_mode = JumpMode.Mantain;
                }
            }

            // Runs every jump frame, not only on landing.
            update_bush_depth();
        }

        protected virtual void on_jump_ending()
        {

        }

        /// <summary>
        /// Must run after any change to x, y, cox or coy, since the collision and map lookups read
        /// px, py and feet_xi/feet_yi.
        /// </summary>
        public void sync_pxy()
        {
            this.px = (int)(this.x * PX.Pixel);
            this.py = (int)(this.y * PX.Pixel);
            this.feet_xi = (int)((this.px + this.cox) * PX.Tile + PX.Body_Axis[0]);
            this.feet_yi = (int)((this.py + this.coy) * PX.Tile + PX.Body_Axis[1]);
        }

        /// <summary>
        /// Water circles show only while wading: water deeper than 1, neither swimming nor diving,
        /// and moving.
        /// </summary>
        public void update_water_circle()
        {
            if (water_level > 1 && !swimming && !diving && moving)
            {
                start_or_resume_particles(CharacterParticleGen.WaterCircles);
            }
            else
            {
                pause_particles(CharacterParticleGen.WaterCircles);
            }
        }

        /// <summary>
        /// Both the footsteps and bubble generators must exist. When z is below
        /// WaterSettings.water_z, footsteps and breath pause and bubbles run with the depth
        /// difference. Otherwise bubbles pause, and footsteps are paused when swimming or scaled to
        /// speed when not.
        /// </summary>
        public void update_particle_generators()
        {
            if (this.footsteps_generator == null || bolle_generator == null)
            {
                return;
            }

            int water_level_z = WaterSettings.water_z - z;

            if (water_level_z > 0)
            {
                pause_particles(CharacterParticleGen.ColdBreath);
                pause_particles(CharacterParticleGen.Footsteps);

                resume_particles(CharacterParticleGen.Bubbles, water_level_z);
            }
            else
            {
                if (this.swimming)
                {
                    pause_particles(CharacterParticleGen.ColdBreath);
                    pause_particles(CharacterParticleGen.Footsteps);
                }
                else
                {
                    // Dividing by 0.0625 makes the factor 1 at speed 4; speed 5 moves 0.125 a
                    // frame and gives 2. The factor is 0 while standing still.
                    footsteps_generator.generation_factor = moving ? distance_per_frame / 0.0625f : 0f;
                }

                pause_particles(CharacterParticleGen.Bubbles);
            }
        }

        /// <summary>
        /// Each axis moves on its own and is clamped so it never passes its target. Example:
        /// distance 0.0625, real_x 4.97, x 5 gives min(5.0325, 5) = 5. Bush depth is refreshed only
        /// on the frame the character comes to rest.
        /// </summary>
        public void update_move()
        {
            float ds_x = distance_per_frame * h_move_step;
            float ds_y = distance_per_frame * v_move_step;
            if (x < real_x)
                real_x = Math.Max(real_x - ds_x, x);
            if (x > real_x)
                real_x = Math.Min(real_x + ds_x, x);
            if (y < real_y)
                real_y = Math.Max(real_y - ds_y, y);
            if (y > real_y)
                real_y = Math.Min(real_y + ds_y, y);

            if (!moving)
            {
                update_bush_depth();
            }
        }

        public virtual string ToStringShort()
        {
            return this.ToString();
        }

        public override string ToString()
        {
            return character_name;
        }

        /// <summary>
        /// Counts frames spent standing still unless locked; increase_steps and sett_direction
        /// reset it.
        /// </summary>
        internal virtual void update_stop()
        {
            if (!locked)
                stop_count += 1;
        }

        /// <summary>
        /// At speed 4 the threshold is 10, so a walker gaining 1.5 a frame changes frame on the 7th
        /// (10.5), and a step-animating character gaining 1 changes on the 11th.
        /// </summary>
        public void update_animation()
        {
            update_anime_count();
            if (anime_count > animation_threshold)
            {
                update_anime_pattern();
                anime_count = 0;
            }
        }

        /// <summary>
        /// The second branch also runs for a non-stepping character whose pattern is off its
        /// original, so a stopped walker still reaches the tick that puts it back.
        /// </summary>
        public void update_anime_count()
        {
            if (moving && walk_anime)
            {
                anime_count += 1.5f;
            }
            else if (step_anime || pattern != original_pattern)
            {
                anime_count += 1f;
            }
        }

        /// <summary>
        /// Walking cycles patterns 0 to 3 with wraparound (1, 2, 3, 0, 1 ...); after at least one
        /// stopped frame without step animation the pattern returns to the original instead.
        /// </summary>
        public virtual void update_anime_pattern()
        {
            if (!step_anime && stop_count > 0)
            {
                pattern = original_pattern;
            }
            else
            {
                pattern = (pattern + 1) % 4;
            }
        }

        #region New Functions V2

        /// <summary>
        /// Uses the cell from truncated x and y together with the current layer.
        /// </summary>
        internal bool kp_ladder
        {
            get
            {
                return GameLogic.map.ladder((int)x, (int)y, z);
            }
        }

        /// <summary>
        /// Land height is looked up only inside the map and is 0 otherwise. Grounded,
        /// normal-priority characters sink by water_level * 3 pixels, capped at 48, when wading or
        /// diving at WaterSettings.water_z: level 10 gives 30 and level 20 gives 48. Jumping or
        /// other-priority characters only update shadow_dz.
        /// </summary>
        public void update_bush_depth()
        {
            int new_bush_depth = 0;
            int land_height = 0;

            if (this.inside_map)
            {
                land_height = GameLogic.map.map.calc_land_height(this.feet_xi, this.feet_yi, z);
            }

            if (normal_priority && !jumping)
            {
                check_water(land_height);

                if (water_level > 0 && ((diving || !swimming) && (z == WaterSettings.water_z)))
                {
                    new_bush_depth = Math.Min(48, water_level * 3);
                }
                else
                {
                    new_bush_depth = 0;
                }
            }
            else
            {
                shadow_dz = z - land_height;
                new_bush_depth = 0;
            }

            // The sprite is queued on the map only when the depth actually changes.
            if (bush_depth != new_bush_depth)
            {
                bush_depth = new_bush_depth;
                GameLogic.map.add_extra_sprite(this);
            }
        }

        /// <summary>
        ///     Check water surface height.</summary>
        /// <param name="land_height">If -1, the method will calculate the land height below the character</param>
        public void check_water(int land_height = -1)
        {
            if (GameLogic.island.island_id == 0)
                return;
            if (GameLogic.map.map == null)
                return;
            if (land_height == -1)
                land_height = inside_map ?
                    GameLogic.map.map.calc_land_height(this.feet_xi, this.feet_yi, z) : 0;

            if (GameLogic.map.has_water)
            {
                if (this.inside_map)
                {
                    water_level = GameLogic.map.watermap.surfacelevel_get(feet_xi, feet_yi, z, land_height);
                    apply_water_level(land_height);
                    this.shadow_dz = z - land_height;
                }
                else
                {
                    water_level = WaterSettings.water_z * WaterSettings.water_subdivisions;
                    apply_water_level(land_height);
                    this.shadow_dz = z + 1;
                }
            }
            else
            {
                water_level = 0;
                apply_water_level(land_height);
                this.shadow_dz = z - land_height;
            }
        }

        /// <summary>
        /// Transitions between land, surface swimming and diving; each change calls
        /// on_swimming_changed and returns. Deep water (at least diving_min_waterlevel) lets
        /// non-divers surface, drops non-swimmers to the bottom, pins plain swimmers to the
        /// surface, and pulls land characters in. Shallower water takes a swimmer or diver back to
        /// land.
        /// </summary>
        internal virtual void apply_water_level(int land_height)
        {
            if (water_level >= WaterSettings.diving_min_waterlevel)
            {
                if (diving)
                {
                    if (!can_dive)
                    {
                        // Surfacing is allowed at or above the surface, or when every tile from z
                        // + 1 up to water_z + 1 at the feet is empty. For example, z 2 and water_z
                        // 4 check layers 3, 4 and 5.
                        bool surface = z >= WaterSettings.water_z ||
                            Enumerable.Range(z, WaterSettings.water_z - z + 1).All(
                            zi => GameLogic.map.map.tiles[feet_xi, feet_yi, zi + 1] == 0u);

                        if (surface)
                        {
                            diving = false;
                            swimming = true;
                            z = WaterSettings.water_z;
                            on_swimming_changed();
                            return;
                        }
                    }
                }
                else if (swimming)
                {
                    if (!can_swim)
                    {
                        diving = true;
                        swimming = true;
                        z = land_height;
                        on_swimming_changed();
                        return;
                    }
                    else if (!waterborn && !airborn)
                    {
                        this.z = WaterSettings.water_z;
                    }
                }
                else
                {
                    if (can_swim)
                    {
                        diving = false;
                        swimming = true;
                        if (!waterborn)
                        {
                            z = WaterSettings.water_z;
                        }
                        on_swimming_changed();
                        return;
                    }
                    else if (can_dive)
                    {
                        diving = true;
                        swimming = true;
                        if (!waterborn && !airborn)
                        {
                            z = land_height;
                        }
                        on_swimming_changed();
                        if (!(this is Game_Event))
                            balloon_id = 14;
                        return;
                    }
                }
            }
            else if (swimming || diving)
            {
                swimming = false;
                diving = false;
                on_swimming_changed();
                if (this is Game_Event && !(waterborn || airborn))
                {
                    this.z = land_height;
                }
            }
        }

        internal virtual void on_swimming_changed()
        {
            GameLogic.temp.sprite_water_changed.Add(this.sprite_id);
        }

        /// <summary>
        /// Resetting stop_count keeps update_anime_pattern cycling while walking; bush depth
        /// follows the new cell. The base ladder property is false.
        /// </summary>
        internal virtual void increase_steps()
        {
            if (ladder)
            {
                sett_direction(8);
            }
            stop_count = 0;
            update_bush_depth();
        }

        /// <summary>
        /// Resets only the remembered original pattern; the current pattern is not changed.
        /// </summary>
        public void set_graphic(String character_name, int character_index)
        {
            this.character_name = character_name;
            this.character_index = character_index;
            original_pattern = 1;
        }

        /// <summary>
        /// A null other returns positive infinity, so nearest-character searches pass over it. x
        /// and y are in cells and z in layers, mixed directly: dx 3, dy 4 gives 5.
        /// </summary>
        public virtual float distance_from_character(Game_CharacterBase other, bool consider_z_distance = false)
        {
            if (other == null)
            {
                return float.PositiveInfinity;
            }

            float dx = other.x - x;
            float dy = other.y - y;

            if (consider_z_distance)
            {
                int dz = other.z - z;
                return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            else
            {
                return (float)Math.Sqrt(dx * dx + dy * dy);
            }
        }

        public virtual float distance_from(float otx, float oty)
        {
            float dx = otx - x;
            float dy = oty - y;

            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        public virtual float distance_from(float otx, float oty, float otz)
        {
            float dx = otx - x;
            float dy = oty - y;
            float dz = otz - z;

            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// The squared forms skip the square root, for comparisons where only order matters.
        /// </summary>
        public virtual float distance_from_sq(float otx, float oty)
        {
            float dx = otx - x;
            float dy = oty - y;

            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Unlike distance_from_character, this one does not check other for null.
        /// </summary>
        public virtual float distance_from_character_sq(Game_CharacterBase other, bool consider_z_distance)
        {
            float dx = other.x - x;
            float dy = other.y - y;

            if (consider_z_distance)
            {
                int dz = other.z - z;
                return (dx * dx + dy * dy + dz * dz);
            }
            else
            {
                return (dx * dx + dy * dy);
            }
        }

        public virtual float distance_from_sq(float otx, float oty, float otz)
        {
            float dx = otx - x;
            float dy = oty - y;
            float dz = otz - z;

            return (dx * dx + dy * dy + dz * dz);
        }


        /// <summary>
        /// Pixel position of the collision box centre, used by every box intersection test.
        /// </summary>
        public float cpx { get { return this.px + cox; } }
        public float cpy { get { return this.py + coy; } }

        /// <summary>
        /// Check if the pixel (px, py) of the map is passable to the character, using characters CX, CY and geometry.
        /// </summary>
        internal virtual bool pixel_passable(int px, int py, int z, int d = 0, bool for_jump = false)
        {
            int nx, ny;
            float npx, npy;
            float nxf, nyf;
            calc_collision_parameters(px, py, d, 1f, out nxf, out nyf, out npx, out npy);

            nx = (int)nxf;
            ny = (int)nyf;

            if (through || debug_through)
                return true;

            if (!GameLogic.map.pixel_valid(npx, npy))
            {
                return pixel_passable_outside_map(z, d, npx, npy);
            }

            if (z == WaterSettings.water_z && swimming && !diving)
            {
                Game_Character collided_character = collision_character(npx, npy, this.z, d);
                return pixel_passable_process_swimming(z, d, nx, ny, nxf, nyf, npx, npy, collided_character);
            }

            if (!GameLogic.map.outside && GameLogic.map.isLockedTile(nx, ny, (z + 1)))
            {
                return false;
            }
            uint tile_id = GameLogic.map.map.tiles[nx, ny, z];
            bool z_can_go_up = tile_id == 0 || GameLogic.map.map.tiles[nx, ny, z + 1] != 0 || DataBase.tiles[(int)tile_id / 48].fence;
            var dest_z = z;
            int dz = 0;
            if (z_can_go_up)
            {
                dest_z = GameLogic.map.map.calc_land_height(nx, ny, z);
                dz = dest_z - z;
            }

            // For a straight move into a wall, or onto a step of more than 2 layers, the diagonal
            // helper may nudge the character sideways around a corner; it is skipped while already
            // moving diagonally.
            if (d != 0)
            {
                if (!(z_can_go_up) || System.Math.Abs(dz) > 2)
                {
                    if (!moving_diagonally)
                    {
                        if(!pixel_passable_process_diagonal(nx, ny, d, nxf, nyf, z_can_go_up))
                            return false;
                    }
                }
            }

            if (z_can_go_up)
            {
                return pixel_passable_process_changing_z(z, dest_z, nx, ny, npx, npy, d);
            }
            else
            {
                // A solid tile in front with empty space two layers up can be passed unless a
                // character blocks it; otherwise the move fails.
                if (GameLogic.map.map.depth > z + 2 && GameLogic.map.map.tiles[nx, ny, z + 2] == 0)
                {
                    Game_Character char_in_ns_pos = collision_character(npx, npy, z, d);
                    if (char_in_ns_pos != null)
                        return false;
                    else
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Off the map, only a surface swimmer can be blocked, by another character. If that
        /// character floats with ripples enabled and is not on a forced route, it is pushed away;
        /// the move still fails.
        /// </summary>
        protected bool pixel_passable_outside_map(int z, int d, float npx, float npy)
        {
            if (z == WaterSettings.water_z && swimming && !diving)
            {
                Game_Character collided_character = collision_character(npx, npy, this.z, d);
                if (collided_character != null)
                {
                    if (!collided_character.move_route_forcing
                        && collided_character.swimming && !collided_character.diving && collided_character.ripples_enabled)
                    {
                        float_push_away_character(collided_character);
                    }
                    return false; // impassable
                }
            }
            return true;
        }

        /// <summary>
        /// A blocking character fails the move, after pushing it away if it floats. Aquatic
        /// characters cannot leave the water, and indoor edges and locked cells block. Land higher
        /// than the surface can be climbed only where layer z + 1 has a tile, with the same
        /// diagonal nudge and height rules as on land.
        /// </summary>
        protected bool pixel_passable_process_swimming(int z, int d, int nx, int ny, float nxf, float nyf, float npx, float npy, Game_Character collided_character)
        {
            if (collided_character != null)
            {
                if (!collided_character.move_route_forcing
                    && collided_character.swimming && !collided_character.diving && collided_character.ripples_enabled)
                {
                    float_push_away_character(collided_character);
                }
                return false;
            }
            var land_height = GameLogic.map.map.calc_land_height(nx, ny, z);
            if (this.acquatic && land_height >= WaterSettings.water_z)
            {
                return false;
            }

            if (!GameLogic.map.outside)
            {
                if (land_height >= GameLogic.map.depth - 2)
                {
                    return false;
                }

                if (GameLogic.map.isLockedTile(nx, ny, 1))
                {
                    return false;
                }
            }

            if (land_height > WaterSettings.water_z)
            {
                bool z_can_go_up = GameLogic.map.map.tiles[nx, ny, z + 1] != 0;
                if (z_can_go_up)
                {
                    int delta_z = land_height - z;
                    if (d != 0)
                    {
                        if (!(z_can_go_up) || System.Math.Abs(delta_z) > 2)
                        {
                            if (!moving_diagonally)
                            {
                                if (this is Game_Player && (this as Game_Player).vehicle_id > 0)
                                {
                                    return false; // Prevent parachutes from climbing on dry land
                                }
                                if (!pixel_passable_process_diagonal(nx, ny, d, nxf, nyf, z_can_go_up))
                                    return false;
                            }
                        }
                    }
                    return pixel_passable_process_changing_z(z, land_height, nx, ny, npx, npy, d);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// shift_to_diagonal is true when the caller's z_can_go_up was false. For vertical moves
        /// the probe's x fraction decides which neighbouring cells are tested against the current
        /// height; for horizontal moves the y fraction does.
        /// </summary>
        protected bool pixel_passable_process_diagonal(int nx, int ny, int d, float nxf, float nyf,bool front_tile_impassable)
        {
            bool shift_to_diagonal = !front_tile_impassable;
            if (d == 2 || d == 8)
            {
                float xm = nxf % 1;
                float col_x = this.cx * PX.Tile;
                bool left_is_impassable = false;
                bool right_is_impassable = false;
                if (xm < col_x)
                {
                    dz = GameLogic.map.map.calc_land_height(nx - 1, ny, z) - z;
                    if (dz != 0)
                    {
                        left_is_impassable = true;
                    }
                }
                if (xm == 0)
                {
                    dz = GameLogic.map.map.calc_land_height(nx, ny, z) - z;
                    if (dz != 0)
                    {
                        right_is_impassable = true;
                    }
                }
                else if (xm > 1 - col_x)
                {
                    dz = GameLogic.map.map.calc_land_height(nx + 1, ny, z) - z;
                    if (dz != 0)
                    {
                        right_is_impassable = true;
                    }
                }

                // When exactly the left side is blocked the character is nudged one PX.Tile right;
                // when the right side is blocked it is nudged left. During a diagonal move, the
                // leg heading away from the blocked side is allowed instead. The method still
                // returns false after a nudge.
                if (left_is_impassable)
                {
                    if (!right_is_impassable && shift_to_diagonal)
                    {
                        if (this.moving_diagonally)
                        {
                            if (this.diagonal_dir_h == 6)
                                return true;
                        }
                        else
                        {
                            this.shift(this.x + PX.Tile, this.y);
                        }
                    }

                    return false;
                }
                else if (right_is_impassable)
                {
                    if (shift_to_diagonal)
                    {
                        if (this.moving_diagonally)
                        {
                            if (this.diagonal_dir_h == 4)
                                return true;
                        }
                        else
                        {
                            this.shift(this.x - PX.Tile, this.y);
                        }
                    }

                    return false;
                }
            }
            else
            {
                float ym = nyf % 1;
                float col_y = this.cy * PX.Tile;
                bool up_is_impassable = false;
                bool down_is_impassable = false;
                // Neighbour rows are only tested inside ny > 1 and ny < height − 1, which keeps
                // the lookups one row away from the map edge.
                if (ym < col_y && ny > 1)
                {
                    dz = GameLogic.map.map.calc_land_height(nx, ny - 1, z) - z;
                    if (dz != 0)
                    {
                        up_is_impassable = true;
                    }
                }
                if (ym == 0)
                {
                    dz = GameLogic.map.map.calc_land_height(nx, ny, z) - z;
                    if (dz != 0)
                    {
                        down_is_impassable = true;
                    }
                }
                else if (ym > 1 - col_y && ny < GameLogic.map.height - 1)
                {
                    dz = GameLogic.map.map.calc_land_height(nx, ny + 1, z) - z;
                    if (dz != 0)
                    {
                        down_is_impassable = true;
                    }
                }

                if (up_is_impassable)
                {
                    if (!down_is_impassable && shift_to_diagonal)
                    {
                        if (this.moving_diagonally)
                        {
                            if (this.diagonal_dir_v == 2)
                                return true;
                        }
                        else
                        {
                            this.shift(this.x, this.y + PX.Tile);
                        }
                    }

                    return false;
                }
                else if (down_is_impassable)
                {
                    if (shift_to_diagonal)
                    {
                        if (this.moving_diagonally)
                        {
                            if (this.diagonal_dir_v == 8)
                                return true;
                        }
                        else
                        {
                            shift(this.x, this.y - PX.Tile);
                        }
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Teleports by one step without interpolation and puts the old position back if a
        /// character occupies the new pixel spot.
        /// </summary>
        private void shift(float x, float y)
        {
            float x_was = this.x;
            float y_was = this.y;
            this.x = x;
            this.y = y;
            this.real_x = this.x;
            this.real_y = this.y;
            this.prelock_direction = 0;
            sync_pxy();
            Game_Character char_shift = this.collision_character(this.px, this.py, z, 0);
            if (char_shift != null )
            {
                this.x = x_was;
                this.y = y_was;
                this.real_x = this.x;
                this.real_y = this.y;
                this.prelock_direction = 0;
                sync_pxy();
            }
        }

        /// <summary>
        /// Returns true only in the branches that say so; every other path ends false, often after
        /// recording in can_jump_delta the jump that would get there. Aquatic characters stay on
        /// the surface layer, and waterborn or airborn ones ignore drops and pass unless a
        /// character is there.
        /// </summary>
        protected bool pixel_passable_process_changing_z(int z, int dest_z, int nx, int ny, float npx, float npy, int d)
        {
            if (acquatic && dest_z >= WaterSettings.water_z)
            {
                if (z == dest_z && dest_z == WaterSettings.water_z)
                {
                    if (can_swim)
                    {
                        return GameLogic.map.map.tiles[nx, ny, dest_z] == 0;
                    }
                    else
                    {
                        can_jump_delta = -1;
                    }
                }
                return false;
            }

            if (waterborn || airborn)
            {
                //Ignore height difference
                dest_z = System.Math.Max(z, dest_z);
            }

            Game_Character char_in_ns_pos = collision_character(npx, npy, dest_z, d);
            if (char_in_ns_pos != null)
            {
                return false;
            }

            if (waterborn || airborn)
            {
                return true;
            }

            if (dest_z == this.z + 1)
            {
                can_jump_delta = 1;
            }
            else if (dest_z == this.z + 2)
            {
                // A two-layer step up is recorded only for Game_BattleCharacter instances, and
                // only when the layer three above is outside the map or empty at the feet.
                if ((!GameLogic.map.character_valid(nx, ny, z + 3) || GameLogic.map.map.tiles[this.feet_xi, this.feet_yi, z + 3] == 0) &&
                    (this as Game_BattleCharacter) != null)
                {
                    can_jump_delta = 2;
                }
            }
            else if (dest_z < this.z)
            {
                // Swimmers treat any floor below the surface as the surface, so water under a
                // ledge counts as a one-layer drop.
                if (!diving && can_swim)
                {
                    //Don't consider floor lower than WaterSettings.water_z as obstacle for swimming/falling into water
                    dest_z = System.Math.Max(dest_z, WaterSettings.water_z);
                }

                if (dest_z == this.z - 1
                    || (dest_z < WaterSettings.water_z && (z == WaterSettings.water_z + 1)))
                {
                    if (dest_z < WaterSettings.water_z && !can_dive && !can_swim)
                    {
                        return false;
                    }
                    can_jump_delta = -1;
                }
                else
                {
                    if (dest_z == this.z)
                    {
                        return true;
                    }

                    if (!(this is Game_Event))
                    {
                        if (can_jump_delta == 0 && (dest_z == this.z - 2 || (dest_z < WaterSettings.water_z && (z == WaterSettings.water_z + 2))))
                        {
                            can_jump_delta = -2;
                        }
                        else if (diving && dest_z < this.z - 1)
                        {
                            can_jump_delta = -1;
                        }
                        else if (dest_z < WaterSettings.water_z && (this.z == WaterSettings.water_z || (can_jump_delta > 0
                            && this.z <= WaterSettings.water_z - can_jump_delta)))
                        {
                            //If water is just below character, it's enough to just step forward or backward.
                            return true;
                        }
                        else if (this.moving_diagonally)
                        {
                            can_jump_delta = 0;
                        }
                        else if (this is Game_Follower)
                        {
                            Game_Follower follower = (this as Game_Follower);
                            if (System.Math.Abs(follower.player.z - dest_z) <= System.Math.Abs(follower.player.z - this.z))
                            {
                                can_jump_delta = dest_z - this.z;
                            }
                            else
                            {
                                can_jump_delta = 0;
                            }
                        }
                        else
                        {
                            can_jump_delta = dest_z - this.z;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The probe point is the box centre plus Dir_One times (half-extent + distance), in
        /// pixels, then converted to fractional cell coordinates with PX.Tile and Body_Axis. A
        /// direction other than the current facing uses that direction's own box. Direction 0
        /// probes the centre.
        /// </summary>
        public void calc_collision_parameters(int px, int py, int dir02468, float distance_px, out float nxf, out float nyf, out float npx, out float npy)
        {
            if (dir02468 == 0)
            {
                if (this is Game_Event)
                {
                    npx = px + this.cox;
                    npy = py + this.coy;
                }
                else
                {
                    npx = px + this.cox;
                    npy = py + this.coy;
                }
            }
            else
            {
                int dir_digit = dir02468 / 2 - 1;
                if (dir02468 != this.direction)
                {
                    float cox_1 = 0;
                    float coy_1 = 0;
                    float cx_1 = 0;
                    float cy_1 = 0;
                    this.get_collision_box(dir02468, out cox_1, out coy_1, out cx_1, out cy_1);
                    npx = px + cox_1 + PX.Dir_One[dir_digit][0] * (cx_1 + distance_px);
                    npy = py + coy_1 + PX.Dir_One[dir_digit][1] * (cy_1 + distance_px);
                }
                else
                {
                    npx = px + cox + PX.Dir_One[dir_digit][0] * (cx + distance_px);
                    npy = py + coy + PX.Dir_One[dir_digit][1] * (cy + distance_px);
                }
            }
            nxf = (npx * PX.Tile + PX.Body_Axis[0]);
            nyf = (npy * PX.Tile + PX.Body_Axis[1]);
        }

        /// <summary>
        /// The base box is centred, with fixed half-sizes 1.24 by 0.74 for every direction;
        /// subclasses can override it per direction.
        /// </summary>
        internal virtual void get_collision_box(int dir02468, out float ncox, out float ncoy, out float ncx, out float ncy)
        {
            ncox = 0;
            ncoy = 0;
            ncx = 1.24f;
            ncy = 0.74f;
        }

        /// <summary>
        /// Builds a one-shot, skippable route: switch to the pusher's speed, step backward, restore
        /// the pushed character's own speed, end. Events also refresh whether they update, so the
        /// route can run.
        /// </summary>
        protected void float_push_away_character(Game_Character character_to_move)
        {
            var speed_of_moved_character = character_to_move.move_speed;

            var move_route = new MoveRoute()
            {
                skippable = true,
                repeat = false,
                wait = false,
                list = new MoveCommand[]
                {
                    new MoveCommand( MoveCommand.Code.CHANGE_SPEED, move_speed),
                    new MoveCommand( MoveCommand.Code.MOVE_BACKWARD),
                    new MoveCommand( MoveCommand.Code.CHANGE_SPEED, speed_of_moved_character),
                    new MoveCommand( MoveCommand.Code.END),
                }
            };
            foreach (var mc in move_route.list)
            {
                mc.ReverseDigest();
            }

            character_to_move.force_move_route(move_route);

            if (character_to_move is Game_Event)
                (character_to_move as Game_Event).refresh_is_updateable();
        }

        /// <summary>
        /// Cell-level check: no character at the cell's pixel origin on the current layer,
        /// coordinates within 0 to 256, and, unless diving, no target at or above water level more
        /// than 2 layers higher.
        /// </summary>
        public bool cell_can_pass(int d_x, int d_y, int d_z)
        {
            int pix_x = d_x * PX.Pixel;
            int pix_y = d_y * PX.Pixel;

            bool result = true;

            bool char_defined = collision_character(pix_x, pix_y, z, 0) != null;
            result = result && !char_defined;
            int td_x = d_x;
            int td_y = d_y;
            if (td_x < 0 || td_x > 256 || td_y < 0 || td_y > 256)
            {
                result = false;
            }
            else if (!diving && d_z >= WaterSettings.water_z && d_z > z + 2)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns the first colliding character other than this one, in the order the map's event
        /// dictionary lists them.
        /// </summary>
        internal virtual Game_Character collision_character(float px, float py, int dest_z, int dir = 0)
        {
            foreach (Game_Character collided_character in characters_colliding_to_character(px, py, cx, cy, dest_z, dir))
            {
                if (collided_character != this)
                    return collided_character;
            }
            return null;
        }
        /// <summary>
        /// Check all the characters that are currently colliding to character or are colliding if (px, py) and dest_z were the character's one.
        /// It should also consider the character shape and bounce boxes, returning an enumerable of  game_character
        /// </summary>
        internal static IEnumerable<Game_Character> characters_colliding_to_character(float px, float py, float cx, float cy, int z, int dir)
        {
            foreach (Game_Event gev in events_intersecting_character(px, py, cx, cy, z, dir))
            {
                if (!gev.through && gev.priority_type == PriorityType.SameAsCharacters)
                    yield return gev;
            }
        }

        /// <summary>
        /// Check all the characters and events that are currently colliding to character or are colliding if (px, py) and dest_z were the character's one.
        /// It should also consider the character shape and bounce boxes, returning an enumerable of  game_character
        /// </summary>
        internal static IEnumerable<Game_Character> characters_colliding_to_character_include_all_priorities(float px, float py, float cx, float cy, int z, int dir)
        {
            foreach (Game_Event gev in events_intersecting_character(px, py, cx, cy, z, dir))
            {
                if (!gev.through)
                    yield return gev;
            }
        }

        /// <summary>
        /// dd is −1 for direction 0, 0 for 2 and 8, and 1 or 2 for 4 and 6. Moving vertically
        /// widens only the x test by 90% of the mover's half-width; moving horizontally widens only
        /// the y test. A stationary probe widens both. Events count only when the layer lies within
        /// their collision depth and they are not erased.
        /// </summary>
        internal static IEnumerable<Game_Event> events_intersecting_character(float other_px, float other_py, float other_cx, float other_cy, int z, int dir = 0, IEnumerable<Game_Event> list = null)
        {
            int dd = (dir / 2 - 1) % 3;
            foreach (Game_Event character in GameLogic.map.events.Values)
            {
                if ( z >= character.z && z <= character.z + character.collision_depth && !character.erased)
                {
                    if (dd < 0) //First or third quarter
                    {
                        if (
                            Math_Extensions.abs(character.cpx - other_px) <= (character.cx + other_cx * 0.9f) &&
                            Math_Extensions.abs(character.cpy - other_py) <= (character.cy + other_cy * 0.9f))
                        {
                            yield return character;
                        }
                    }
                    else if (dd == 0) //Second quarter
                    {
                        if (
                            Math_Extensions.abs(character.cpx - other_px) <= (character.cx + other_cx * 0.9f) &&
                            Math_Extensions.abs(character.cpy - other_py) <= character.cy)
                        {
                            yield return character;
                        }
                    }
                    else //Forth quarter
                    {
                        if (
                            Math_Extensions.abs(character.cpx - other_px) <= character.cx &&
                            Math_Extensions.abs(character.cpy - other_py) <= (character.cy + other_cy * 0.9f))
                        {
                            yield return character;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The z range of the box must overlap this character's span from z to z + collision_depth
        /// before the plane tests run.
        /// </summary>
        internal bool collides_with_box(float opx, float opy, float ocx, float ocy, int minz, int maxz)
        {
            if (z > maxz)
                return false;
            if (z + collision_depth < minz)
                return false;

            if (Math_Extensions.abs(cpx - opx) <= (cx + ocx * 0.9f) &&
                Math_Extensions.abs(cpy - opy) <= (cy + ocy * 0.9f))
            {
                return true;
            }
            else if (Math_Extensions.abs(cpx - opx) <= (cx + ocx * 0.9f) &&
                Math_Extensions.abs(cpy - opy) <= cy)
            {
                return true;
            }
            else if (Math_Extensions.abs(cpx - opx) <= cx &&
                Math_Extensions.abs(cpy - opy) <= (cy + ocy * 0.9f))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Returns if this character/event currently intersects the one given, according to current positions and shapes.</summary>
        /// <param name="other_px">Given character's position in pixels</param>
        internal virtual bool intersects_character(float other_px, float other_py, float other_cx, float other_cy, int other_z, int other_dir)
        {
            if (z > other_z)
                return false;
            if (z + collision_depth < other_z)
                return false;

            var dd = (other_dir / 2 - 1) % 3;
            if (dd < 0) //First or third quarter
            {
                if (
                    Math_Extensions.abs(cpx - other_px) <= (cx + other_cx * 0.9f) &&
                    Math_Extensions.abs(cpy - other_py) <= (cy + other_cy * 0.9f))
                {
                    return true;
                }
            }
            else if (dd == 0) //Second quarter
            {
                if (
                    Math_Extensions.abs(cpx - other_px) <= (cx + other_cx * 0.9f) &&
                    Math_Extensions.abs(cpy - other_py) <= cy)
                {
                    return true;
                }
            }
            else //Forth quarter
            {
                if (
                    Math_Extensions.abs(cpx - other_px) <= cx &&
                    Math_Extensions.abs(cpy - other_py) <= (cy + other_cy * 0.9f))
                {
                    return true;
                }
            }

            return false;
        }

        #region Movements of all types
        internal virtual void move_straight(int d, bool turn_ok = true)
        {
            move_pixel(d, turn_ok);
        }

        internal virtual void move_diagonal(int horz, int vert)
        {
            move_dpixel(horz, vert);
        }

        /// <summary>
        /// A blocked move either turns for an auto-jump or turns and calls front_pixel_touch for
        /// the pixel one step past the box centre. A free move snaps real_x/real_y to the old spot
        /// and advances x/y one PX.Tile, so update_move animates exactly that step, then updates z,
        /// steps and position listeners.
        /// </summary>
        internal virtual void move_pixel(int d, bool turn_ok = true)
        {
            move_route_succeed = pixel_passable(this.px, this.py, this.z, d, false);
            if (!move_route_succeed)
            {
                if(can_jump_delta != 0 && autojump_during_move && check_jump_updown())
                {
                    sett_direction(d);
                    return;
                }
                if (turn_ok)
                {
                    sett_direction(d);
                    var dir_index = d / 2 - 1;
                    var front_pixel_x = px + cox;
                    var front_pixel_y = py + coy;
                    if (d != 0)
                    {
                        front_pixel_x += PX.Dir_One[dir_index][0];
                        front_pixel_y += PX.Dir_One[dir_index][1];
                    }
                    front_pixel_touch((int)front_pixel_x, (int)front_pixel_y);
                }
            }
            else
            {
                can_jump_delta = 0;
                sett_direction(d);
                int direction_i = d / 2 - 1;
                real_x = x;
                real_y = y;
                x += PX.Dir_One[direction_i][0] * PX.Tile;
                y += PX.Dir_One[direction_i][1] * PX.Tile;
                sync_pxy();
                z = calc_z();
                increase_steps();
                position_changed();
            }
        }

        /// <summary>
        /// Subclasses return true when they start a jump for the pending can_jump_delta; the base
        /// never jumps.
        /// </summary>
        protected virtual bool check_jump_updown()
        {
            return false;
        }

        /// <summary>
        /// The cell key is feet_xi + width * feet_yi, so cell_changed and the shadow refresh run
        /// once per new cell. Subscribed events are refreshed on every call, even inside the same
        /// cell.
        /// </summary>
        protected void position_changed()
        {
            int last_gridpos_int = this.feet_xi + GameLogic.map.width * this.feet_yi;

            if (this.last_gridpos_int != last_gridpos_int)
            {
                cell_changed();
                this.last_gridpos_int = last_gridpos_int;

                self_is_in_shadow = (GameLogic.map.map.shadows[feet_xi, feet_yi, z] != 0);
            }

            if (events_subscribed_to_our_position_change != null)
            {
                foreach (var ev_id in events_subscribed_to_our_position_change)
                {
                    GameLogic.map.schedule_event_refresh(ev_id);
                }
            }
        }

        /// <summary>
        /// Only characters that emit light report the change, since moving them alters light
        /// levels.
        /// </summary>
        protected virtual void cell_changed()
        {
            if(light_size > 0)
            {
                GameLogic.temp.on_change(EventTemplate.Page.ConditionCode.LIGHT_INTENSITY);
            }
        }

        /// <summary>
        /// Ignores an id that is already subscribed, so each event is refreshed once per move.
        /// </summary>
        internal void subscribe_event_to_position_change(int id)
        {
            if (events_subscribed_to_our_position_change == null)
            {
                events_subscribed_to_our_position_change = new List<int>();
            }

            if (!events_subscribed_to_our_position_change.Contains(id))
                events_subscribed_to_our_position_change.Add(id);
        }

        /// <summary>
        /// The list is dropped when it becomes empty, so position_changed can skip the loop.
        /// </summary>
        internal void unsubscribe_event_to_position_change(int id)
        {
            if (events_subscribed_to_our_position_change == null)
                return;

            if (events_subscribed_to_our_position_change.Contains(id))
                events_subscribed_to_our_position_change.Remove(id);

            if (events_subscribed_to_our_position_change.Count == 0)
                events_subscribed_to_our_position_change = null;
        }

        /// <summary>
        /// Keeps a margin of two cells: on a map 20 wide, feet_xi 2 to 18 count as inside.
        /// </summary>
        public bool inside_map
        {
            get
            {
                return this.feet_xi > 1 && this.feet_yi > 1 &&
                    this.feet_xi < GameLogic.map.width - 1 && this.feet_yi < GameLogic.map.height - 1;
            }
        }

        /// <summary>
        /// A general form of inside_map; a size of 1 gives the same test.
        /// </summary>
        public bool check_inside_map(int size)
        {
            return this.feet_xi > size && this.feet_yi > size &&
                this.feet_xi < GameLogic.map.width - size && this.feet_yi < GameLogic.map.height - size;
        }

        /// <summary>
        /// Tests map validity at the upper-left corner of the collision box, shifted 2 units up.
        /// </summary>
        public bool outside_map_island()
        {
            var feet_px = (px + cox - cx) * PX.Tile + PX.Body_Axis[0];
            var feet_py = (py + coy - cy) * PX.Tile + PX.Body_Axis[1];
            if (!GameLogic.map.map.valid(feet_px, feet_py - 2))
                return true;

            return false;
        }

        /// <summary>
        /// Jumping characters keep z until landing. Inside the map the precomputed land height is
        /// used when it equals z, otherwise it is recomputed from the current layer. Waterborn z
        /// stays between land and water_z − 1: z 5, water_z 3, land 1 gives max(min(5, 2), 1) = 2.
        /// Airborn never goes below land.
        /// </summary>
        public int calc_z()
        {
            if (jumping)
            {
                return z;
            }
            else if (inside_map)
            {
                int land_z = GameLogic.map.map.land_height_map[this.feet_xi, this.feet_yi];
                if (land_z != z)
                {
                    if (swimming && !diving)
                    {
                        land_z = GameLogic.map.map.calc_height_swimming(this.feet_xi, this.feet_yi, z);
                    }
                    else
                    {
                        land_z = GameLogic.map.map.calc_land_height(this.feet_xi, this.feet_yi, z);
                    }
                }

                if (waterborn)
                {
                    return Math.Max(Math.Min(z, WaterSettings.water_z - 1), land_z);
                }

                if (airborn)
                {
                    return Math.Max(z, land_z);
                }

                return land_z;
            }
            else if (through)
            {
                return z;
            }
            else
            {
                if (waterborn)
                {
                    return z;
                }
                else if (swimming)
                {
                    return WaterSettings.water_z;
                }
                else if (airborn)
                {
                    return z;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Read by pixel_passable_process_diagonal, which allows a blocked leg instead of nudging
        /// while a diagonal move is in progress.
        /// </summary>
        protected bool moving_diagonally = false;
        private int diagonal_dir_h = 0;
        private int diagonal_dir_v = 0;
        /// <summary>
        /// The vertical argument is detected by (d − 2) % 6 == 0, which holds for 2 and 8, so the
        /// h/v fields are right whichever order is passed. The vertical leg runs first, then the
        /// horizontal one, each tested on its own; the local direction holds the Dir_One index and
        /// hides the field of the same name.
        /// </summary>
        internal virtual void move_dpixel(int mdir2, int mdir1)
        {
            if ((mdir1 - 2) % 6 == 0)
            {
                diagonal_dir_v = mdir1;//Right foot will be placed first
                diagonal_dir_h = mdir2;
            }
            else
            {
                diagonal_dir_v = mdir2;
                diagonal_dir_h = mdir1;
            }
            moving_diagonally = true;

            move_route_succeed = false;

            this.sett_direction(mdir1);
            var direction = mdir1 / 2 - 1;
            if (this.pixel_passable(this.px, this.py, this.z, mdir1, false))
            {
                move_route_succeed = true;
                real_x = x;
                real_y = y;
                x += PX.Dir_One[direction][0] * PX.Tile * h_move_step;
                y += PX.Dir_One[direction][1] * PX.Tile * v_move_step;
                sync_pxy();
                z = calc_z();
                this.increase_steps();
            }
            else
            {
                float front_pixel_x = this.px + cox;
                float front_pixel_y = this.py + coy;
                if (mdir1 != 0)
                {
                    front_pixel_x += PX.Dir_One[direction][0];
                    front_pixel_y += PX.Dir_One[direction][1];
                }

                this.front_pixel_touch((int)front_pixel_x, (int)front_pixel_y);
            }
            // can_jump_delta is cleared between legs so the first leg's result does not leak into
            // the second test.
            can_jump_delta = 0;
            this.sett_direction(mdir2);
            if (this.pixel_passable(this.px, this.py, this.z, mdir2, false))
            {
                if (!move_route_succeed)
                {
                    real_x = x;
                    real_y = y;

                    move_route_succeed = true;
                }
                else if (this.footsteps_generator != null)
                {
                    if (mdir1 == 2)
                    {
                        footsteps_generator.angle = 45f;
                    }
                    else
                    {
                        footsteps_generator.angle = -45f;
                    }

                    if (mdir2 == 4)
                    {
                        footsteps_generator.angle += 90 * Math.Sign(footsteps_generator.angle);
                    }
                }


                direction = mdir2 / 2 - 1;
                this.x += PX.Dir_One[direction][0] * PX.Tile * h_move_step;
                this.y += PX.Dir_One[direction][1] * PX.Tile * v_move_step;
                sync_pxy();
                this.increase_steps();
            }
            else
            {
                direction = mdir2 / 2 - 1;
                float front_pixel_x = this.px + cox;
                float front_pixel_y = this.py + coy;
                if (mdir2 != 0)
                {
                    front_pixel_x += PX.Dir_One[direction][0];
                    front_pixel_y += PX.Dir_One[direction][1];
                }

                this.front_pixel_touch((int)front_pixel_x, (int)front_pixel_y);
            }

            // position_changed runs once for the whole diagonal move, after both legs.
            if (move_route_succeed)
            {
                position_changed();
            }

            this.moving_diagonally = false;
            this.diagonal_dir_h = 0;
            this.diagonal_dir_v = 0;
        }
        #endregion //Movements of all types
        #endregion //New Functions V2

        /// <summary>
        ///     Check if there is a bush</summary>
        public bool bush()
        {
            return false;
        }

        /// <summary>
        ///     Check on Ladder Tiles</summary>
        public bool ladder
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        ///     Get the terrain tag of the map.</summary>
        public uint region_id
        {
            get
            {
                int x;
                int y;
                x = (px % PX.Pixel) > 1 ? (int)this.x + 1 : (int)this.x;
                y = (py % PX.Pixel) > 1 ? (int)this.y + 1 : (int)this.y;
                return GameLogic.map.area_id(x, y, z);
            }
        }

        /// <summary>
        /// Hook for subclasses, called with the pixel just past a blocked move.
        /// </summary>
        internal virtual void front_pixel_touch(int x, int y) { }

        /// <summary>
        /// Field order here must match binary_read exactly. dz is written as a fixed 0,
        /// sub-character lists only when present, and shadow_start_f only when reading_version_id
        /// is at least 152; that check also applies when writing.
        /// </summary>
        public virtual void binary_write(BinaryWriter bw)
        {
            bw.Write(this.id);

            bw.Write(this.x);
            bw.Write(this.y);
            bw.Write(this.z);
            bw.Write(this.real_x);
            bw.Write(this.real_y);
            bw.Write(0); //this.dz
            bw.Write(this.character_name);
            bw.Write(this.character_index);
            bw.Write(this.move_speed);
            bw.Write(this.move_frequency);
            bw.Write(this.walk_anime);
            bw.Write(this.step_anime);
            bw.Write(this.direction_fix);
            bw.Write(this.opacity);
            bw.Write((int)this.blend_type);
            bw.Write(this.direction);
            bw.Write(this.pattern);
            bw.Write((int)this.priority_type);
            bw.Write(this.through);
            bw.Write(this.bush_depth);
            bw.Write(this.balloon_id);
            bw.Write(this._transparent);
            bw.Write(this.px);
            bw.Write(this.py);
            bw.Write(this.cx);
            bw.Write(this.cy);
            bw.Write(this.vertical_flexibility_rate);
            bw.Write(this.light_size);
            bw.Write(light_offset_x);
            bw.Write(light_offset_y);
            bw.Write((int)this.light_decay_type);
            bw.Write(this.light_duration);
            bw.Write(this.verticality);
            bw.Write(this.shadow);
            bw.Write(this.has_sub_characters);
            if(this.has_sub_characters)
            {
                BinaryExtensions.Write(bw, this.sub_characters);
                BinaryExtensions.Write(bw, this.sub_character_slots);
            }
            bw.Write(translucent);

            if (reading_version_id < 152)
                return;

            bw.Write(this.shadow_start_f);
        }

        /// <summary>
        /// Assignments go through setters where they exist, so character_name recomputes
        /// object_character, move_speed fills in the movement parameters and light_size reports the
        /// sprite. The stored dz is read and discarded. sync_pxy runs only after the versioned
        /// field.
        /// </summary>
        public virtual void binary_read(BinaryReader br)
        {
            this.id = br.ReadInt32();
            this.x = br.ReadSingle();
            this.y = br.ReadSingle();
            this.z = br.ReadInt32();
            this.real_x = br.ReadSingle();
            this.real_y = br.ReadSingle();
            int _dz = br.ReadInt32();
            this.character_name = br.ReadString();
            this.character_index = br.ReadInt32();
            this.move_speed = br.ReadInt32();
            this.move_frequency = br.ReadInt32();
            this.walk_anime = br.ReadBoolean();
            this.step_anime = br.ReadBoolean();
            this.direction_fix = br.ReadBoolean();
            this.opacity = br.ReadByte();
            this.blend_type = (SpriteBlend)br.ReadInt32();
            this.direction = br.ReadInt32();
            this.pattern = br.ReadInt32();
            this.priority_type = (PriorityType)br.ReadInt32();
            this.through = br.ReadBoolean();
            this.bush_depth = br.ReadInt32();
            this.balloon_id = br.ReadInt32();
            this._transparent = br.ReadBoolean();
            this.px = br.ReadInt32();
            this.py = br.ReadInt32();
            this.cx = br.ReadSingle();
            this.cy = br.ReadSingle();
            this.vertical_flexibility_rate = br.ReadSingle();
            this.light_size = br.ReadSingle();
            light_offset_x = br.ReadInt32();
            light_offset_y = br.ReadInt32();
            light_decay_type = (DecayType)br.ReadInt32();
            light_duration = br.ReadInt32();
            this.verticality = br.ReadSingle();
            this.shadow = br.ReadBoolean();
            this.has_sub_characters = br.ReadBoolean();
            if (this.has_sub_characters)
            {
                this.sub_characters = BinaryExtensions.ReadArrayOfBin<Game_Character>(br).ToList();
                this.sub_character_slots = BinaryExtensions.ReadArrayOfBin<SubGraphic>(br).ToList();
            }
            this.translucent = br.ReadBoolean();

            if (reading_version_id < 152)
                return;

            this.shadow_start_f = br.ReadSingle();
            this.sync_pxy();
        }

        /// <summary>
        /// Releases the particle generators, disposes every sub-character in turn, and leaves both
        /// lists null with has_sub_characters false.
        /// </summary>
        public virtual void dispose()
        {
            clear_particle_generators();
            if (this.sub_characters != null)
            {
                foreach (var sc in this.sub_characters)
                {
                    sc.dispose();
                }
                this.sub_characters.Clear();
                this.sub_characters = null;
            }
            if(this.sub_character_slots != null)
            {
                this.sub_character_slots.Clear();
                this.sub_character_slots = null;
            }
            this.has_sub_characters = false;
        }

        /// <summary>
        /// Each generator is removed from the map before it is disposed, and then its field is
        /// cleared.
        /// </summary>
        protected virtual void clear_particle_generators()
        {
            if (footsteps_generator != null)
            {
                GameLogic.map.remove_particlegen(footsteps_generator);
                footsteps_generator.dispose();
                footsteps_generator = null;
            }
            if (bolle_generator != null)
            {
                GameLogic.map.remove_particlegen(bolle_generator);
                bolle_generator.dispose();
                bolle_generator = null;
            }
            if (coldbreath_generator != null)
            {
                GameLogic.map.remove_particlegen(coldbreath_generator);
                coldbreath_generator.dispose();
                coldbreath_generator = null;
            }
            if (watercircles_generator != null)
            {
                GameLogic.map.remove_particlegen(watercircles_generator);
                watercircles_generator.dispose();
                watercircles_generator = null;
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Queues the animation rather than playing it; the queue is created on first use.
        /// </summary>
        public virtual void set_animation(int animation_id, int animation_offset_x, int animation_offset_y)
        {
            scheduled_animations = scheduled_animations ?? new Queue<int[]>();
            scheduled_animations.Enqueue(new int[] { animation_id, animation_offset_x, animation_offset_y});
        }

        /// <summary>
        ///     Pause all particles of given character. Called when the game is paused.</summary>
        public void deactivate_particles()
        {
            pause_particles(CharacterParticleGen.Footsteps);
            pause_particles(CharacterParticleGen.Bubbles);
            pause_particles(CharacterParticleGen.ColdBreath);
        }

        /// <summary>
        /// Creates footsteps when missing and impronte_id is above 0, rebuilds them when their data
        /// id no longer matches, and otherwise resumes them. The bubble generator is created if
        /// needed and left paused.
        /// </summary>
        public void activate_particles()
        {
            if(footsteps_generator == null)
            {
                if (impronte_id > 0)
                {
                    footsteps_generator = new Game_ParticleGenerator(DataBase.particle_generators[impronte_id], 0, 0, 0, this);
                    GameLogic.map.add_particlegen(footsteps_generator);
                }
            }
            else if (footsteps_generator.data.id != impronte_id)
            {
                GameLogic.map.remove_particlegen(footsteps_generator);
                footsteps_generator.dispose();
                footsteps_generator = null;
                if (impronte_id > 0)
                {
                    start_or_resume_particles(CharacterParticleGen.Footsteps);
                }
            }
            else
            {
                resume_particles(CharacterParticleGen.Footsteps);
            }
            start_paused_particles(CharacterParticleGen.Bubbles);
        }

        /// <summary>
        /// A missing generator is skipped; WaterCircles clears near_water even then.
        /// </summary>
        public void pause_particles(CharacterParticleGen gen)
        {
            switch(gen)
            {
                case CharacterParticleGen.Footsteps:
                    if (footsteps_generator == null)
                    {
                        return;
                    }
                    if (!footsteps_generator.paused)
                    {
                        footsteps_generator.pause();
                    }
                    break;
                case CharacterParticleGen.Bubbles:
                    if (bolle_generator == null)
                    {
                        return;
                    }
                    if (!bolle_generator.paused)
                    {
                        bolle_generator.pause();
                    }
                    break;
                case CharacterParticleGen.ColdBreath:
                    if (coldbreath_generator == null)
                    {
                        return;
                    }
                    if (!coldbreath_generator.paused)
                    {
                        coldbreath_generator.pause();
                    }
                    break;
                case CharacterParticleGen.WaterCircles:
                    near_water = false;
                    if (watercircles_generator == null)
                    {
                        return;
                    }
                    if (!watercircles_generator.paused)
                    {
                        watercircles_generator.pause();
                    }
                    break;
            }
                
        }

        /// <summary>
        /// Makes sure the generator exists, creating and registering it on the map, and leaves it
        /// paused. Footsteps use impronte_id here without the &gt; 0 check.
        /// </summary>
        public void start_paused_particles(CharacterParticleGen gen)
        {
            switch (gen)
            {
                case CharacterParticleGen.Footsteps:
                    if (footsteps_generator == null)
                    {
                        this.footsteps_generator = new Game_ParticleGenerator(DataBase.particle_generators[impronte_id], 0, 0, 0, this);
                        GameLogic.map.add_particlegen(footsteps_generator);
                    }
                    if (!footsteps_generator.paused)
                    {
                        footsteps_generator.pause();
                    }
                    break;
                case CharacterParticleGen.Bubbles:
                    if (bolle_generator == null)
                    {
                        bolle_generator = new Game_ParticleGenerator(DataBase.particle_generators[2], 0, 0, 0, this);
                        GameLogic.map.add_particlegen(bolle_generator);
                    }
                    if (!bolle_generator.paused)
                    {
                        bolle_generator.pause();
                    }
                    break;
                case CharacterParticleGen.ColdBreath:
                    if (coldbreath_generator == null)
                    {
                        coldbreath_generator = new Game_ParticleGenerator(DataBase.particle_generators[71], 0, 0, 0, this);
                        GameLogic.map.add_particlegen(coldbreath_generator);
                    }
                    if (!coldbreath_generator.paused)
                    {
                        coldbreath_generator.pause();
                    }
                    break;
                case CharacterParticleGen.WaterCircles:
                    near_water = false;
                    if (watercircles_generator == null)
                    {
                        watercircles_generator = new Game_ParticleGenerator(DataBase.particle_generators[206], 0, 0, 0, this);
                        GameLogic.map.add_particlegen(watercircles_generator);
                    }
                    if (!watercircles_generator.paused)
                    {
                        watercircles_generator.pause();
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Creates the generator if needed and resumes it. Bubbles get a y limit of 6 − diff *
        /// tileDepth pixels, where diff is the depth below the surface in layers. Cold breath moves
        /// to z −1 when facing up and 4 otherwise.
        /// </summary>
        public void start_or_resume_particles(CharacterParticleGen gen, int diff = 0)
        {
            switch (gen)
            {
                case CharacterParticleGen.Footsteps:
                    if (this.footsteps_generator == null)
                    {
                        this.footsteps_generator = new Game_ParticleGenerator(DataBase.particle_generators[impronte_id], 0, 0, 0, this);
                        GameLogic.map.add_particlegen(footsteps_generator);
                    }
                    if (footsteps_generator.paused)
                    {
                        footsteps_generator.resume();
                    }
                    break;
                case CharacterParticleGen.Bubbles:
                    if (bolle_generator == null)
                    {
                        bolle_generator = new Game_ParticleGenerator(DataBase.particle_generators[2], 0, 0, 0, this);
                        GameLogic.map.add_particlegen(bolle_generator);
                    }
                    if (bolle_generator.paused)
                    {
                        bolle_generator.resume();
                    }
                    bolle_generator.override_limity = -(diff * GraphicSettings.tileDepth) + 6;
                    bolle_generator.generation_factor = 0.5f;
                    break;
                case CharacterParticleGen.ColdBreath:
                    if (coldbreath_generator == null)
                    {
                        coldbreath_generator = new Game_ParticleGenerator(DataBase.particle_generators[71], 0, 0, 0, this);
                        GameLogic.map.add_particlegen(coldbreath_generator);
                    }

                    if (direction == 8)
                    {
                        coldbreath_generator.data.z.value = -1f;
                    }
                    else
                    {
                        coldbreath_generator.data.z.value = 4f;
                    }

                    if (coldbreath_generator.paused)
                    {
                        coldbreath_generator.resume();
                    }
                    break;

                case CharacterParticleGen.WaterCircles:
                    if (watercircles_generator == null)
                    {
                        watercircles_generator = new Game_ParticleGenerator(DataBase.particle_generators[206], 0, 0, 0, this);
                        GameLogic.map.add_particlegen(watercircles_generator);
                    }

                    near_water = true;
                    // Same speed scaling as footsteps: 1 at speed 4.
                    watercircles_generator.generation_factor = distance_per_frame / 0.0625f;

                    if (watercircles_generator.paused)
                    {
                        watercircles_generator.resume();
                    }
                    break;
            }
        }

        /// <summary>
        /// Same as start_or_resume_particles but never creates a generator; a missing one is
        /// skipped.
        /// </summary>
        public void resume_particles(CharacterParticleGen gen, int diff = 0)
        {
            switch (gen)
            {
                case CharacterParticleGen.Footsteps:
                    if (footsteps_generator == null)
                    {
                        return;
                    }
                    if (footsteps_generator.paused)
                    {
                        footsteps_generator.resume();
                    }
                    break;
                case CharacterParticleGen.Bubbles:
                    if (bolle_generator == null)
                    {
                        return;
                    }
                    if (bolle_generator.paused)
                    {
                        bolle_generator.resume();
                    }
                    bolle_generator.override_limity = -(diff * GraphicSettings.tileDepth) + 6;
                    bolle_generator.generation_factor = 0.5f;
                    break;
                case CharacterParticleGen.ColdBreath:
                    if (coldbreath_generator == null)
                    {
                        return;
                    }

                    if (direction == 8)
                    {
                        coldbreath_generator.data.z.value = -1f;
                    }
                    else
                    {
                        coldbreath_generator.data.z.value = 4f;
                    }

                    if (coldbreath_generator.paused)
                    {
                        coldbreath_generator.resume();
                    }
                    break;

                case CharacterParticleGen.WaterCircles:
                    if (watercircles_generator == null)
                    {
                        return;
                    }

                    near_water = true;
                    watercircles_generator.generation_factor = distance_per_frame / 0.0625f;

                    if (watercircles_generator.paused)
                    {
                        watercircles_generator.resume();
                    }
                    break;
            }
        }

        /// <summary>
        ///     Direction Change</summary>
        public void force_direction(int direction)
        {
            this.direction = direction;
        }

        /// <summary>
        /// Light falls off linearly from full at distance 0 to none at light_size: with size 4 and
        /// distance 1 the intensity is 0.75, and 0.75 of each channel is added. Points beyond the
        /// radius and characters without a light colour add nothing.
        /// </summary>
        internal void sum_color_intensity(float px, float py, int z, float[] total_rgb)
        {
            if (light_color == null)
                return;
            var dist = distance_from(px, py, z);

            if (dist > light_size)
                return;

            var intensity = (1 - dist / light_size);
            total_rgb[0] += light_color.red * intensity;
            total_rgb[1] += light_color.green * intensity;
            total_rgb[2] += light_color.blue * intensity;
        }

        /// <summary>
        /// Same linear falloff, using the 3D distance to the character, returning the average of
        /// the three channels scaled by intensity.
        /// </summary>
        internal float sum_light_intensity(Game_Character character)
        {
            if (light_color == null)
                return 0;

            var dist = distance_from_character(character, true);
            if (dist > light_size)
                return 0;

            var intensity = (1 - dist / light_size);
            return ((light_color.red + light_color.green + light_color.blue) * intensity / 3);
        }

        #endregion

        #region Static Section
        /// <summary>
        /// Static, so one version applies to every character while a save is read or written.
        /// </summary>
        public static int reading_version_id;

        /// <summary>
        /// Also turns on interaction switch updates for versions up to 220.
        /// </summary>
        internal static void set_reading_version_id(int version_id)
        {
            reading_version_id = version_id;

            update_interaction_switches_required = reading_version_id <= 220;
        }

        public int animations_running;

        /// <summary>
        ///     Only update interaction switches/variables while loading projects
        ///     which were saved before a certain version. This may worsen the performance
        ///     of the process on bigger maps.</summary>
        public static bool update_interaction_switches_required = false;
        #endregion

        /// <summary>
        /// Starts at 0, so a first position whose cell key is 0 does not trigger cell_changed.
        /// </summary>
        private int last_gridpos_int;
    }
}
