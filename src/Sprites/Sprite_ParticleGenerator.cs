/*
 * Turns a Game_ParticleGenerator's output into particle sprites. Each update follows the parent
 * sprite's zoom, takes the pending particle count, trims or refuses it against max_particles,
 * spawns the rest at the parent's anchor, then updates every particle and drops spent ones. When
 * the parent is disposed, the generator asks the map to remove it. dispose either kills its
 * particles or moves them to the shared free_particles list, which UpdateFreeParticles keeps
 * animating until each expires.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace PELRILOR.Sprites
{
    public class Sprite_ParticleGenerator
    {
        public Sprite_Base parent_sprite;
        protected Viewport _viewport;
        protected float zoom_x;
        protected float zoom_y;
        protected bool disposed;
        /// <summary>
        /// Shared by all generators; holds particles orphaned by a non-immediate dispose until they
        /// expire.
        /// </summary>
        internal static List<Sprite_Particle> free_particles = new List<Sprite_Particle>();
        internal List<Sprite_Particle> particles = new List<Sprite_Particle>();

        public Game.Game_ParticleGenerator generator { get; private set; }

        public int id => generator.id;

        public int data_id => generator.data.id;

        public int particle_count => particles.Count;

        public Sprite_ParticleGenerator(Game.Game_ParticleGenerator generator, Viewport vp, Sprite_Base parent = null)
        {
            this.generator = generator;
            parent_sprite = parent;
            if (parent != null)
            {
                zoom_x = parent.zoom_x;
                zoom_y = parent.zoom_y;
            }
            else
            {
                zoom_x = 1f;
                zoom_y = 1f;
            }

            _viewport = vp;
        }

        public void update()
        {
            if (parent_sprite != null)
            {
                // A disposed parent stops this update and removes the generator from the map.
                if (parent_sprite.disposed)
                {
                    Game.GameLogic.map.remove_particlegen(generator);
                    return;
                }

                if (parent_sprite.zoom_x != zoom_x)
                {
                    // Particles rescale by the ratio of zooms: going from 1 to 2 doubles each
                    // particle's zoom. Only zoom_x is compared; zoom_y is copied along with it.
                    float zoom_ratio = parent_sprite.zoom_x / zoom_x;
                    foreach (Sprite_Particle item in particles)
                    {
                        item.zoom_x *= zoom_ratio;
                        item.zoom_y *= zoom_ratio;
                    }

                    zoom_x = parent_sprite.zoom_x;
                    zoom_y = parent_sprite.zoom_y;
                }
            }

            int new_particles = generator.consume_particles();
            if (new_particles > 0)
            {
                // A max_particles of 0 or less means no cap.
                if (generator.data.max_particles > 0 && generator.data.max_particles <= particles.Count)
                {
                    if (generator.data.free_space_for_new_particles)
                    {
                        // Frees room for the batch by removing the oldest particles at the front
                        // of the list: at 100 of a max of 100 with 5 pending, the first 5 go;
                        // removal never exceeds the current count.
                        int remove_count = Math.Min(particles.Count - generator.data.max_particles + new_particles,
                            particles.Count);
                        for (int i = 0; i < remove_count; i++)
                        {
                            particles[i].dispose();
                        }

                        particles.RemoveRange(0, remove_count);
                    }
                    else
                    {
                        // Without free space the whole batch is dropped.
                        new_particles = 0;
                    }
                }

                for (int j = 0; j < new_particles; j++)
                {
                    Instantiate();
                }
            }

            // After a RemoveAt the index steps back, so the next particle, now at the same index,
            // is not skipped.
            for (int particle_index = 0; particle_index < particles.Count; particle_index++)
            {
                particles[particle_index].update();
                if (particles[particle_index].opacity <= 0 || particles[particle_index].life <= 0f)
                {
                    particles[particle_index].dispose();
                    particles.RemoveAt(particle_index);
                    particle_index--;
                }
            }
        }

        protected void Instantiate()
        {
            if (generator.particle_template == null)
            {
                return;
            }

            if (!generator.can_generate)
            {
                return;
            }

            generator.start_instantate();
            Point zero = Point.Zero;
            var type = generator.data.type;
            // A non-Default override replaces the data's position type.
            if (generator.override_position != ParticleGenerator.ParticleGeneratorType.Default)
            {
                type = generator.override_position;
            }

            // Default and AboveLight spawn with no anchor offset; other types add the parent's
            // anchor point.
            if (parent_sprite != null && !parent_sprite.disposed &&
                type != ParticleGenerator.ParticleGeneratorType.Default &&
                type != ParticleGenerator.ParticleGeneratorType.AboveLight)
            {
                // Generator types after Default map onto anchor types shifted by one.
                zero = parent_sprite.get_anchor((AnchorType)(type - 1));
            }

            // Each call spawns multi_particles sprites; the generator fills coords and velocity
            // before setup runs, because setup does not touch them.
            for (int i = 0; i < generator.multi_particles; i++)
            {
                Sprite_Particle sprite_Particle = Sprite_Particle.Create();
                generator.setup_particle(sprite_Particle.coords, sprite_Particle.velocity, out var angle,
                    out sprite_Particle.angle_velocity,
                    out sprite_Particle.limit_y, out var pictures);
                sprite_Particle.coords[0] += zero.X;
                sprite_Particle.coords[1] += zero.Y;
                if (parent_sprite != null && parent_sprite.verticality > 0f)
                {
                    // Depth falls by the parent's verticality over 24 for each pixel of anchor Y:
                    // verticality 1 with anchor Y -48 raises coords[2] by 2.
                    sprite_Particle.coords[2] -= parent_sprite.verticality / 24f * zero.Y;
                }

                sprite_Particle.setup(generator.particle_template);
                if (generator.override_particle_icon > 0)
                {
                    // The icon override comes after setup so that setup's own bitmap choice does
                    // not replace it.
                    sprite_Particle.set_icon(generator.override_particle_icon);
                }

                sprite_Particle.verticality = 0f;
                sprite_Particle.angle = angle;
                sprite_Particle.zoom_x = zoom_x;
                sprite_Particle.zoom_y = zoom_y;
                sprite_Particle.viewport = _viewport;
                particles.Add(sprite_Particle);
            }
        }

        public virtual void dispose(bool immediate = false)
        {
            if (disposed)
            {
                return;
            }

            // immediate discards the particles now; otherwise they keep animating in
            // free_particles. In both cases this generator's list is emptied, and further dispose
            // calls do nothing.
            if (immediate)
            {
                foreach (Sprite_Particle particle in particles)
                {
                    particle.dispose();
                }
            }
            else
            {
                foreach (Sprite_Particle particle2 in particles)
                {
                    free_particles.Add(particle2);
                }
            }

            particles.Clear();
            disposed = true;
        }

        internal void set_zoom(float scale)
        {
        }

        internal void translate(float dx, float dy)
        {
            foreach (Sprite_Particle particle in particles)
            {
                particle.coords[0] += dx;
                particle.coords[1] += dy;
            }

            // Particles from a wave generator also lose three quarters of their speed when moved.
            if (generator is Game.Game_WaveGenerator)
            {
                foreach (Sprite_Particle particle in particles)
                {
                    particle.velocity = new[] { particle.velocity[0] / 4f, particle.velocity[1] / 4f };
                }
            }
        }

        public static void UpdateFreeParticles()
        {
            // Same update-and-cull loop as update, with the index stepping back after each
            // removal.
            for (int i = 0; i < free_particles.Count; i++)
            {
                free_particles[i].update();
                if (free_particles[i].opacity <= 0 || free_particles[i].life <= 0f)
                {
                    free_particles[i].dispose();
                    free_particles.RemoveAt(i);
                    i--;
                }
            }
        }
    }
}
