/*
 * Runtime state for one particle emitter built from a ParticleGenerator definition. Each update
 * adds a fractional particle count, follows the map display position when there is no parent and
 * window_mode is off, and pauses itself once the burst length is reached. consume_particles then
 * hands out whole particles. For each particle, setup_particle first computes the spawn position
 * and angles, then derives velocity from those angles, so position must come before speed.
 * Subclasses override can_generate, start_instantate, setup_particle and particle_template to
 * change where and how particles appear.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
namespace PELRILOR.Game
{
    public class Game_ParticleGenerator
    {
        public int id = -1;
        public Game_CharacterBase parent;
        public int x, y, z;
        public List<object> tags = new List<object>();
        protected ParticleGenerator _data;
        private bool _paused = false;
        public event Action when_paused;
        public ParticleGenerator data => _data;
        public float generation_factor = 1;
        private int duration;
        public float angle = 0;
        /// <summary>
        /// An override_position of 0 counts as unset, so the definition's own type is used.
        /// </summary>
        public ParticleGenerator.ParticleGeneratorType position
        {
            get
            {
                if (override_position != 0)
                    return override_position;
                return data.type;
            }
        }
        public ParticleGenerator.ParticleGeneratorType override_position;
        public int override_particle_icon;
        public int multi_particles = 1;
        public bool paused { get => _paused; private set => _paused = value; }
        public virtual Particle particle_template => _data.template;
        /// <summary>
        /// Holds the fractional particles carried between frames; consume_particles releases only
        /// the integer part.
        /// </summary>
        float pending_particle_count = 0;
        internal bool temp_boolean_flag;
        public int override_limity;
        public bool window_mode = false;

        public Game_ParticleGenerator(ParticleGenerator data, int x, int y, int z, Game_CharacterBase parent = null)
        {
            this._data = data;
            this.x = x;
            this.y = y;
            this.z = z;
            this.parent = parent;
            // A parentless AboveLight generator is fixed near the screen centre, 32 px below it.
            // The x and y distributions of the passed definition object itself are replaced with
            // equal-bound ones.
            if (parent == null && this.position == ParticleGenerator.ParticleGeneratorType.AboveLight)
            {
                data.x = new Dist(GraphicSettings.render_width / 2, GraphicSettings.render_width / 2, Dist.DistributionType.rectangular);
                data.y = new Dist(GraphicSettings.render_height / 2 + 32, GraphicSettings.render_height / 2 + 32, Dist.DistributionType.rectangular);
            }

        }

        public override string ToString() => _data!=null?"Game_PG: "+_data.ToString():base.ToString();

        public void dispose()
        {
            parent = null;
            tags.Clear();
        }

        public virtual void update()
        {
            if (_paused) return;
            // If generate returns 0.4 each frame and consume_particles runs every frame, the count
            // goes 0.4, 0.8, 1.2. One particle is released on the third frame and 0.2 is kept.
            pending_particle_count += data.particleOutputRate_npframe.generate() * generation_factor;
            if (parent == null && !window_mode)
            {
                // Display coordinates are in tiles, so multiplying by 32 gives pixels. y is also
                // shifted by display_z times tileDepth.
                x = (int)(GameLogic.map.display_x * 32);
                float z_dis_px = GraphicSettings.tileDepth * GameLogic.map.display_z;
                y = (int)(GameLogic.map.display_y * 32 + z_dis_px);
            }
            // duration counts frames since play. Reaching burst_duration pauses once, and a
            // burst_duration of 0 or less never triggers an automatic pause.
            if (duration < data.burst_duration)
            {
                duration++;
                if (duration == data.burst_duration)
                    pause();
            }
        }

        public int consume_particles()
        {
            // Truncates and keeps the remainder: 2.7 returns 2 and leaves 0.7.
            int result = (int)pending_particle_count;
            pending_particle_count -= result;
            return result;
        }

        public void resume() => play();


        /// <summary>
        /// Resetting duration restarts the burst count. Unlike pause, no event is raised.
        /// </summary>
        private void play()
        {
            paused = false;
            duration = 0;
        }

        public void pause()
        {
            // The paused guard makes when_paused fire once per pause, however often pause is
            // called.
            if (paused) return;
            paused = true;
            when_paused?.Invoke();
        }

        public virtual bool can_generate => true;

        public virtual void start_instantate(){ }

        public virtual void setup_particle(float[] coords, float[] velocity, out float p_angle, out float p_angle_velocity, out int p_limit_y, out string name)
        {
            float phi_angle;
            // Position runs first because it produces the particle angle and the radial phi angle
            // that the speed step adds into the exit direction.
            setup_particle_position(coords, out p_angle, out phi_angle, out p_limit_y);
            setup_particle_speed(velocity, p_angle, phi_angle, out p_angle_velocity);
            name = null;
        }

        protected void setup_particle_speed(float[] velocity, float p_angle, float s_angle, out float p_angle_velocity)
        {
            // Divides the per-second value by 60 to get a per-frame step.
            float speed = data.exit_velocity_modulus_pxps.generate() / 60;
            // The direction in degrees is the generator angle plus phi, plus the particle angle
            // when exit_rotation_linked is set. With angle 90, phi 0 and exit angle 0, velocity
            // points along positive y.
            float full_rotation_angle = this.angle + s_angle;
            if (data.exit_rotation_linked)
                full_rotation_angle += p_angle;
            double angle = Math.PI * (data.exit_velocity_angle_deg.generate() + full_rotation_angle) / 180.0;
            velocity[0] = (float)(speed * Math.Cos(angle));
            velocity[1] = (float)(speed * Math.Sin(angle));
            p_angle_velocity = data.exit_rotation_velocity_degps.generate() / 60;
        }

        protected void setup_particle_position(float[] coords, out float p_angle, out float s_angle, out int p_limit_y)
        {
            int parent_y_relative_to_bush_depth = 0;
            // With a parent, the spawn point is offset by the parent's world pixel position. y
            // subtracts the parent's z times tileDepth and adds its bush_depth, and that y offset
            // is reused for the limit below.
            if (parent != null)
            {
                parent_y_relative_to_bush_depth = parent.world_y_px - parent.z * GraphicSettings.tileDepth + parent.bush_depth;
                coords[0] = x + data.x.generate() + parent.world_x_px;
                coords[1] = y + data.y.generate() + parent_y_relative_to_bush_depth;
                coords[2] = z + data.z.generate() + parent.z;
            }
            else
            {
                coords[0] = x + data.x.generate();
                coords[1] = y + data.y.generate();
                coords[2] = z + data.z.generate();
            }
            // Radial mode moves the point onto a circle of sampled radius. s_angle returns the
            // sampled phi so speed and facing can follow it.
            if (data.radial)
            {
                float radius = data.radius.generate();
                s_angle = data.phi.generate();
                float phi_angle_radians = MathHelper.ToRadians(s_angle + angle);
                coords[0] += (float)(radius * Math.Cos(phi_angle_radians));
                // Both offsets include the generator angle as well as phi.
                coords[1] += (float)(radius * Math.Sin(phi_angle_radians));
            }
            else
                s_angle = 0;
            p_angle = data.exit_rotation_deg.generate() + angle;
            // phi_rotation_linked turns the particle to face along its radial direction.
            if (data.phi_rotation_linked)
                p_angle += s_angle;
            // A non-zero override_limity is measured from y plus the parent offset. Otherwise the
            // template's limit_y is added to y without the parent offset.
            if (override_limity != 0)
                p_limit_y = (override_limity + y) + parent_y_relative_to_bush_depth;
            else p_limit_y = y + particle_template.limit_y;
        }
    }
}
