/*
 * A pooled sprite that moves one particle per update. Create hands out a queued or new instance.
 * setup reads a Particle template to choose the image and to roll random life, acceleration and
 * opacity values. update applies frame animation, velocity, acceleration, opacity fade and spin,
 * then writes the result to position and depth. A particle is spent once life or opacity reaches
 * zero; disposing it queues it for reuse.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace PELRILOR.Sprites
{
    public class Sprite_Particle : Sprite
    {
        private static Queue<Sprite_Particle> pool = new Queue<Sprite_Particle>();
        public float angle_velocity;
        public float opacity_velocity;
        public float life;
        /// <summary>
        /// setup leaves coords and velocity untouched; Instantiate passes them to the generator's
        /// setup_particle before setup runs.
        /// </summary>
        public float[] coords = new float[3];
        public float[] acceleration = new float[2];
        public float[] velocity = new float[2];
        public int limit_y;
        /// <summary>
        /// Unclamped opacity; the property writes a 0 to 255 clamped copy to opacity, so a fade can
        /// run below zero while opacity stays at 0.
        /// </summary>
        private float _local_opacity;
        public Particle.Particle_Animation anim_data;
        public int rotation_pivot_x;
        public int rotation_pivot_y;
        private int anim_index;
        private int soglia_di_cambio;
        private bool anim_direction_crescente = true;
        private int current_frames = 60;

        public float local_opacity
        {
            get => _local_opacity;
            set
            {
                _local_opacity = value;
                opacity = (byte)Math.Max(Math.Min(255f, _local_opacity), 0f);
            }
        }

        public Sprite_Particle()
            : base(true)
        {
        }

        public void setup(Particle data)
        {
            base.setup();
            if (data.icon_index >= 0)
            {
                bitmap = GraphicCache.system("IconSetSquared");
                // Icons are 24-pixel cells, 42 per row: icon 85 is column 1, row 2, at (24, 48).
                src_rect_set(data.icon_index % 42 * 24, data.icon_index / 42 * 24, 24, 24);
                anim_data = null;
                ox = width / 2;
                oy = height / 2;
            }
            else if (data.anim_data.type == 0)
            {
                bitmap = GraphicCache.particle(data.filename);
                anim_data = null;
                ox = bitmap.width / 2;
                oy = bitmap.height / 2;
            }
            else
            {
                bitmap = GraphicCache.particle(data.filename);
                src_rect_set(0, 0, data.anim_data.width, data.anim_data.height);
                anim_data = data.anim_data;
                // The origin is the center of one frame: a 96-pixel strip of 4 frames gives ox 12.
                ox = bitmap.width / anim_data.num_stem_anim / 2;
                oy = bitmap.height / 2;
            }

            // Life is scaled by 60 and opacity velocity by 1/60, while acceleration is scaled by
            // 1/3600, which is 1/60 squared.
            life = data._life.generate() * 60f;
            acceleration = new[]
            {
                data._acceleration[0].generate() / 3600f,
                data._acceleration[1].generate() / 3600f
            };
            local_opacity = data._opacity.generate();
            opacity_velocity = data._opacity_velocity.generate() / 60f;
            blend_type = (SpriteBlend)data.blend;
            limit_y = data.limit_y;
            rotation_pivot_x = data.rotation_pivot_x;
            rotation_pivot_y = data.rotation_pivot_y;
            // Translucent only when opacity can differ from 255 or change over time.
            translucency = data._opacity.delta != 0f || data._opacity.value != byte.MaxValue ||
                            data._opacity_velocity.value != 0f || data._opacity_velocity.delta != 0f;

            if (anim_data != null)
            {
                anim_direction_crescente = true;
                anim_index = 0;
                if (rotation_pivot_x != 0)
                {
                    ox += rotation_pivot_x;
                }

                if (rotation_pivot_y != 0)
                {
                    oy += rotation_pivot_y;
                }

                current_frames = (int)life;
                // Updates between frame changes: fps 12 gives 5, fps 0 is treated as 1 and gives
                // 60, and any fps of 31 or more gives 1.
                soglia_di_cambio = Math.Max(1, 60 / Math.Max(1, anim_data.fps));
            }
        }

        public override void update()
        {
            if (anim_data != null)
            {
                // Type 1 plays once, 2 ping-pongs and 3 loops; any other type leaves the frame
                // unchanged.
                switch (anim_data.type)
                {
                    case 1:
                        manage_ABC_anim(soglia_di_cambio);
                        break;
                    case 2:
                        manage_ABCBA_anim(soglia_di_cambio);
                        break;
                    case 3:
                        manage_ABC_Loop_anim(soglia_di_cambio);
                        break;
                }
            }

            // Velocity is updated before position, so acceleration affects the move in the same
            // update.
            velocity[0] += acceleration[0];
            velocity[1] += acceleration[1];
            coords[0] += velocity[0];
            coords[1] += velocity[1];
            local_opacity += opacity_velocity;
            begin_batch_sorting();
            angle += angle_velocity;
            // Zoom scales the stored position, not only the image, so a zoom change also spreads
            // or gathers positions around coordinate 0.
            x = (int)(coords[0] * zoom_x);
            if (limit_y == 0)
            {
                y = (int)(coords[1] * zoom_y);
            }
            else
            {
                // With a nonzero limit_y, y never goes below limit_y.
                y = Math.Max((int)(coords[1] * zoom_y), limit_y);
            }

            z = (int)coords[2];
            // Depth 3.25 gives z 3 and dz 0.25.
            dz = coords[2] - z;
            end_batch_sorting();
            if (life > 0f)
            {
                life--;
            }
        }

        private void manage_ABC_Loop_anim(int soglia_di_cambio)
        {
            if (current_frames > 0 && life > 0)
            {
                current_frames--;
            }

            // Frames change whenever current_frames is a multiple of the threshold; after the last
            // frame the index wraps to 0, and an exhausted counter is refilled to 60 × life.
            if (current_frames % soglia_di_cambio == 0)
            {
                if (anim_index < anim_data.num_stem_anim - 1)
                {
                    anim_index++;
                }
                else
                {
                    anim_index = 0;
                    if (current_frames <= 0)
                    {
                        current_frames = (int)(60f * life);
                    }
                }

                src_rect_set(anim_index * anim_data.width, 0, anim_data.width, anim_data.height);
            }
        }

        private void manage_ABCBA_anim(int soglia_di_cambio)
        {
            if (current_frames > 0 && life > 0)
            {
                current_frames--;
            }

            if (current_frames % soglia_di_cambio == 0)
            {
                // Ping-pong: with 3 frames the index runs 0, 1, 2, 1, 0, 1, 2 and so on.
                if (anim_direction_crescente)
                {
                    if (anim_index < anim_data.num_stem_anim - 1)
                    {
                        anim_index++;
                        if (anim_index >= anim_data.num_stem_anim - 1)
                        {
                            anim_direction_crescente = false;
                        }
                    }
                }
                else if (anim_index > 0)
                {
                    anim_index--;
                    if (anim_index <= 0)
                    {
                        anim_direction_crescente = true;
                    }
                }

                src_rect_set(anim_index * anim_data.width, 0, anim_data.width, anim_data.height);
            }

            if (current_frames <= 0)
            {
                current_frames = (int)(60f * life);
            }
        }

        private void manage_ABC_anim(int soglia_di_cambio)
        {
            // Index -1 marks the one-shot animation as finished; the empty source rect hides the
            // particle from then on.
            if (anim_index == -1)
            {
                src_rect_set(0, 0, 0, 0);
                return;
            }

            if (current_frames > 0 && life > 0)
            {
                current_frames--;
            }

            if (current_frames % soglia_di_cambio == 0)
            {
                if (anim_index < anim_data.num_stem_anim - 1)
                {
                    anim_index++;
                }
                else
                {
                    anim_index = -1;
                    current_frames = (int)(60f * life);
                }

                src_rect_set(anim_index * anim_data.width, 0, anim_data.width, anim_data.height);
            }
        }

        public static Sprite_Particle Create()
        {
            Sprite_Particle sprite_Particle = null;
            // Pooled instances keep their previous fields until setup is called.
            sprite_Particle = pool.Count <= 0 ? new Sprite_Particle() : pool.Dequeue();
            sprite_Particle.additional_data = null;
            return sprite_Particle;
        }

        public override void dispose()
        {
            dispose_no_pool();
            // Queued for reuse right after disposal, so Create may hand the same object out again.
            pool.Enqueue(this);
        }
    }
}
