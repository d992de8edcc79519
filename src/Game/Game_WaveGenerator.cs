/*
 * Particle emitter that spawns shoreline waves at points along an island contour. Every 45 frames
 * it rebuilds the list of contour points inside the viewport plus a 10-tile margin. When
 * current_chunk_id is negative, it also builds extra points on a grid around the current virtual
 * chunk; these are stored separately and addressed by negative indices. start_instantate picks one
 * point per wave, steering away from recent picks, and setup_particle then emits one or more
 * particles along the tangent there. setup_island must run before the first update, because the
 * refresh reads wave_points.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
namespace PELRILOR.Game
{
    public class Game_WaveGenerator : Game_ParticleGenerator
    {
        private const int frames_btw_wavepoint_refresh = 45;
        private int frames_to_next_refresh;
        /// <summary>
        /// An entry of 0 or more indexes wave_points. An entry of -k refers to
        /// external_wave_points[k - 1].
        /// </summary>
        internal List<int> visible_wave_points_indices;
        /// <summary>
        /// Each point is an array of x and y in tiles, an angle in degrees, and a fourth value;
        /// start_instantate copies all four into selected_wave_point.
        /// </summary>
        internal List<float[]> wave_points;
        internal List<float[]> external_wave_points = new List<float[]>();
        /// <summary>
        /// A capacity-3 list of recently chosen indices, consulted to avoid repeating a point.
        /// </summary>
        internal FixedList<int> last_used_wave_points = new FixedList<int>(3);
        /// <summary>
        /// The virtual chunk the external points were last built for. setup_island sets it to
        /// int.MinValue to force a rebuild.
        /// </summary>
        int last_vchunk_x, last_vchunk_y;
        float[] selected_wave_point = new float[4];
        float speed_mod;
        public Game_WaveGenerator(ParticleGenerator data, int x, int y, int z, Game_CharacterBase parent = null) : base(data, x, y, z, parent)
        {
            visible_wave_points_indices = new List<int>();
        }

        public override void update()
        {
            // setup_island zeroes the countdown, so the first update after it refreshes
            // immediately.
            frames_to_next_refresh--;
            if (frames_to_next_refresh <= 0)
            {
                refresh_visible_wave_points();
                frames_to_next_refresh = frames_btw_wavepoint_refresh;
            }
            base.update();
        }

        private void refresh_visible_wave_points()
        {
            visible_wave_points_indices.Clear();
            // Bounds are in tiles: the display origin plus the screen size divided by tileSize,
            // widened by 10 tiles on each side.
            int viewport_margin = 10;
            float minw = GameLogic.map.display_x - viewport_margin;
            float maxw = GameLogic.map.display_x + GraphicSettings.render_width / GraphicSettings.tileSize + viewport_margin;
            float minh = GameLogic.map.display_y - viewport_margin;
            float maxh = GameLogic.map.display_y + GraphicSettings.render_height / GraphicSettings.tileSize + viewport_margin;
            for (int i = 0; i < wave_points.Count; i++)
            {
                float waveX = wave_points[i][0];
                float waveY = wave_points[i][1];
                float waveAngle = wave_points[i][2];
                if (waveX >= minw && waveX <= maxw && waveY >= minh && waveY <= maxh)
                    visible_wave_points_indices.Add(i);
            }
            // External points are built only while current_chunk_id is negative, and rebuilt only
            // when the virtual chunk changes. Otherwise their negative indices are re-added,
            // because the index list was just cleared.
            if (GameLogic.map.current_chunk_id < 0)
            {
                if (GameLogic.map.current_vchunk_x != last_vchunk_x || GameLogic.map.current_vchunk_y != last_vchunk_y)
                {
                    external_wave_points.Clear();
                    // The grid spans 5 chunk offsets on one axis and 3 on the other, giving up to
                    // 15 candidate points.
                    int minChunkShiftT = -2, maxChunkShiftT = 2, minChunkShiftU = -1, maxChunkShiftU = 1;
                    int chunk_size = GraphicSettings.chunk_size;
                    int external_points_counter = 0;
                    //transform region reference system to current island reference
                    int virtual_chunk_x = GameLogic.map.current_vchunk_x;
                    int virtual_chunk_y = GameLogic.map.current_vchunk_y;
                    int half_chunk_size = chunk_size / 2;
                    // This is the centre of the current virtual chunk. For example, chunk (2, 1)
                    // with chunk_size 64 gives (160, 96).
                    int cx = virtual_chunk_x * chunk_size + half_chunk_size, cy = virtual_chunk_y * chunk_size + half_chunk_size;
                    // x0, y0 is that centre in the current island's reference system. It is used
                    // to find the nearest island and to aim the wave angles.
                    GameLogic.world.change_reference_system(GameLogic.island.island_id, cx, cy, -1, out float x0, out float y0);
                    if (x0 == float.NaN || y0 == float.NaN)
                    {
                        MyDebug.Break();
                    }
                    int island_id = GameLogic.world.find_closest_island_id(x0, y0);
                    // With no island found, the method returns before recording the chunk, so the
                    // next refresh tries the build again.
                    if (island_id == -1)
                        return;
                    Point ip=GameLogic.world.IslandPosition(island_id).Center;
                    for (int u = minChunkShiftT; u < maxChunkShiftT + 1; u++)
                    {
                        for (int v = minChunkShiftU; v < maxChunkShiftU + 1; v++)
                        {
                            float current_island_wave_x_cs = x0 + u * chunk_size;
                            float current_island_wave_y_cs = y0 + v * chunk_size;
                            int ccx = cx + u * chunk_size, ccy = cy + v * chunk_size;
                            float x1 = current_island_wave_x_cs - ip.X, y1 = current_island_wave_y_cs - ip.Y;
                            // Angle in degrees of the shifted point as seen from the nearest
                            // island's centre, truncated to an int.
                            int angle = (int)(Math.Atan2(y1, x1) * 180/Math.PI);
                            // The stored position uses map coordinates ccx, ccy, while the angle
                            // comes from the island-relative copy.
                            float[] pt = new float[] { ccx, ccy, angle, (-ccx - ccy / 100.0f) };
                            // Only positions that map.valid rejects at water_z become external
                            // points. Each gets the next index -1, -2 and so on, which matches its
                            // list slot.
                            if (!GameLogic.map.valid(ccx, ccy, WaterSettings.water_z))
                            {
                                external_wave_points.Add(pt);
                                external_points_counter--;
                                visible_wave_points_indices.Add(external_points_counter);
                            }
                        }
                    }
                    last_vchunk_x = GameLogic.map.current_vchunk_x;
                    last_vchunk_y = GameLogic.map.current_vchunk_y;
                }
                else
                {
                    for (int j = 0; j < external_wave_points.Count; j++)
                        visible_wave_points_indices.Add(-(j + 1));
                }
            }
        }

        /// <summary>
        /// A wave can start only when at least one internal or external point is in view.
        /// </summary>
        public override bool can_generate => visible_wave_points_indices.Count>0;

        public override void start_instantate()
        {
            base.start_instantate();
            single_wave_size_in_tiles = 1.1f;
            // One less than the drawn value is the number of extra segments. multi_particles is
            // that number plus one, and total_wave_length covers the extra segments at 1.1 tiles
            // each.
            int amount_of_additional_wave_chunks = GM.rand(1, 3) - 1;
            float total_wave_length = amount_of_additional_wave_chunks * single_wave_size_in_tiles;
            multi_particles = amount_of_additional_wave_chunks + 1;
            int random_selected_point = visible_wave_points_indices[GM.rand(visible_wave_points_indices.Count)];
            // Redraws at most five times while the pick is among the recent ones; after that a
            // repeat is accepted.
            for (int i = 0; last_used_wave_points.Contains(random_selected_point) && i < 5; i++)
                random_selected_point = visible_wave_points_indices[GM.rand(visible_wave_points_indices.Count)];
            last_used_wave_points.Add(random_selected_point);
            if (random_selected_point >= 0)
                Array.Copy(wave_points[random_selected_point], selected_wave_point, 4);
            else
            {
                // Decodes a negative index, so -3 becomes external slot 2. An out-of-range slot
                // returns early and leaves selected_wave_point unchanged.
                int index = -(random_selected_point + 1);
                if (index >= external_wave_points.Count)
                    return;
                Array.Copy(external_wave_points[index], selected_wave_point, 4);
            }
            // Raises y by the water height's screen depth in tiles. With tileDepth 16, water_z 2
            // and tileSize 32, this subtracts 1 tile.
            selected_wave_point[1] -= GraphicSettings.tileDepth * WaterSettings.water_z / (float)GraphicSettings.tileSize;
            speed_mod = data.exit_velocity_modulus_pxps.generate();
            if (multi_particles > 1)
            {
                // The tangent is the wave angle plus 90 degrees. The start moves back by half the
                // total length so the segments centre on the chosen point.
                float tangnentangle = MathHelper.ToRadians((selected_wave_point[2] + 90));
                multi_particles_position_vector = new Vector2((float)(Math.Cos(tangnentangle)), (float)(Math.Sin(tangnentangle)));
                selected_wave_point[0] -= (total_wave_length / 2f) * multi_particles_position_vector.X;
                selected_wave_point[1] -= (total_wave_length / 2f) * multi_particles_position_vector.Y;
            }
            else multi_particles_position_vector = Vector2.Zero;
        }

        float single_wave_size_in_tiles;
        private Vector2 multi_particles_position_vector;

        public override void setup_particle(float[] coords, float[] velocity, out float p_angle, out float p_angle_velocity, out int p_limit_y, out string name)
        {
            // Each call emits the current point in pixels, then advances it one segment along the
            // tangent, so successive calls lay particles in a line.
            coords[0] = selected_wave_point[0] * GraphicSettings.tileSize;
            coords[1] = selected_wave_point[1] * GraphicSettings.tileSize;
            if (multi_particles > 1)
            {
                selected_wave_point[0] += multi_particles_position_vector.X * single_wave_size_in_tiles;
                selected_wave_point[1] += multi_particles_position_vector.Y * single_wave_size_in_tiles;
            }
            coords[2] = WaterSettings.water_z + 0.001f;
            float anglevar = -15;
            // Particles head opposite the stored angle, turned by a fixed -15 degrees. A point
            // angle of 30 gives 195 degrees.
            p_angle = (selected_wave_point[2] + 180) + anglevar;
            float speed = speed_mod / 60.0f;
            float angle = p_angle / 180f * (float)Math.PI;
            velocity[0] = (float)(speed * Math.Cos(angle));
            velocity[1] = (float)(speed * Math.Sin(angle));
            p_angle_velocity = data.exit_rotation_velocity_degps.generate() / 60f;
            // Uses a large negative y limit instead of the template-based one that the base class
            // computes.
            p_limit_y = int.MinValue / 2;
            name = null;
        }

        internal void setup_island(List<float[]> contour_points)
        {
            // The contour list is kept by reference. The reset fields force both a viewport
            // refresh and an external-point rebuild on the next update.
            this.wave_points = contour_points;
            external_wave_points.Clear();
            last_vchunk_x = int.MinValue;
            last_vchunk_y = int.MinValue;
            frames_to_next_refresh = 0;
        }
    }
}
