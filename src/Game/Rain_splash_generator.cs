/*
 * Emitter for rain splashes that uses the base spawn logic, then snaps each particle to the
 * ground. The tile under the spawn point is checked. Where the land sits below
 * match_with_ground_level, or the tile is invalid, the particle is placed at that level and uses
 * the water splash template instead of the ground one.
 */
using System;
using PELRILOR.Base;
using PELRILOR.Rpg;
namespace PELRILOR.Game
{
    public class Rain_splash_generator : Game_ParticleGenerator
    {
        public ParticleGenerator water_splash_data;
        public int match_with_ground_level = -1;
        public ParticleGenerator ground_splash_data;
        public bool next_is_water = false;

        public Rain_splash_generator(ParticleGenerator ground, ParticleGenerator water, int x, int y, int z, Game_CharacterBase parent = null) : base(ground, x, y, z, parent)
        {
            water_splash_data = water;
            ground_splash_data = ground;
        }

        /// <summary>
        /// setup_particle sets next_is_water, so a template read after it matches the particle just
        /// set up.
        /// </summary>
        public override Particle particle_template => next_is_water?water_splash_data.template:ground_splash_data.template;

        public override void setup_particle(float[] coords, float[] velocity, out float p_angle, out float p_angle_velocity, out int p_limit_y, out string name)
        {
            base.setup_particle(coords, velocity, out p_angle, out p_angle_velocity, out p_limit_y, out name);
            // Both axes are divided by tileSize, so tiles are assumed square here.
            int x = (int)coords[0] / GraphicSettings.tileSize;
            int y = (int)coords[1] / GraphicSettings.tileSize;
            if (GameLogic.map.valid(x, y, 3))
            {
                // For example, with match level 2, land height 1 gives a water splash at z 2,
                // while land height 3 gives a ground splash at z of at least 3.
                int calculated_land_height = GameLogic.map.map.calc_land_height(x, y, 128);
                next_is_water = calculated_land_height < this.match_with_ground_level;
                if (next_is_water)
                    calculated_land_height = this.match_with_ground_level;
                coords[2] = Math.Max(coords[2], calculated_land_height);
            }
            else
            {
                coords[2] = match_with_ground_level;
                next_is_water = true;
            }
            // Turns height into a screen offset by moving y up tileDepth pixels per unit of z.
            coords[1] -= GraphicSettings.tileDepth * coords[2];
        }
    }
}
