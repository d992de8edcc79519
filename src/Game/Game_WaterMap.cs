/*
 * Simulates how surface water spreads over a tile map at the layer WaterSettings.water_z, where
 * each tile height is split into water_subdivisions levels. Water spreads from a "front" of tiles
 * that are at least two subdivisions above a neighbour. Each pass pushes water outward in the four
 * axis directions, dropping one level per tile, and collects the next front in a rotating set of
 * three lists. After spreading, the tiles that were touched get new autotile indices, and the
 * tileset is told which ones changed. A separate 3D WaterCell simulation is woken by edits and
 * walls, and map events can subscribe to tile changes. setup must run before update, and water
 * level changes are only applied inside the next update.
 */
using PELRILOR.Base;
using Performance = PELRILOR.Base.Performance;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base.Performance;
using static PELRILOR.Game.Game_DebugInfo;

namespace PELRILOR.Game
{
    public class Game_WaterMap : IBinarizable
    {
        /// <summary>
        /// Tiles that spread water in the current pass. update_waterfront reads this list and then
        /// rotates it with nextWaterFront and waterFront_swapBuffer, so the same three lists are
        /// reused from pass to pass.
        /// </summary>
        public List<Point> waterFront = new List<Point>();
        /// <summary>
        /// Tiles found by CheckWaterFront or ResetWaterLevel during a pass; they become waterFront
        /// for the pass after it.
        /// </summary>
        public List<Point> nextWaterFront = new List<Point>();
        public List<Point> waterFront_swapBuffer = new List<Point>();
        private int width;
        private int height;
        /// <summary>
        /// Number of WaterCells with a nonzero source. It is added to the per-step update cap, so
        /// each source adds one more cell processed per simulation step.
        /// </summary>
        private int source_sink_count;
        public WaterMap watermap;
        public Rpg.Map map;
        public List<float[]> contour_points ;
        /// <summary>
        /// Cycles from 0 to water_refresh_rate - 1; the front is only spread on calls where it
        /// wraps to 0.
        /// </summary>
        private int water_update_counter;
        /// <summary>
        /// Sum of change_water_level calls, applied and reset to 0 in the next update.
        /// </summary>
        private int waterlevel_change;
        private int max_watercell_updates = 32;
        /// <summary>
        /// Scratch list refilled on every simulation step with the cells taken off the awake queue.
        /// </summary>
        private List<WaterCell> processed_watercells = new List<WaterCell>();
        /// <summary>
        /// Cells queued by wall_removed; they are woken at the start of the next UpdateWatercells.
        /// </summary>
        private Queue<WaterCell> cells_to_wake = new Queue<WaterCell>();
        /// <summary>
        /// FIFO of cells to simulate. A cell's awake flag is true while it is queued, so AwakeCell
        /// never enqueues a cell twice.
        /// </summary>
        private Queue<WaterCell> awake = new Queue<WaterCell>();
        /// <summary>
        /// Tiles whose level-1 water was cleared because fewer than two neighbours hold deeper
        /// water. UpdateWaterAutotiles checks them again on every pass.
        /// </summary>
        private List<Point> suppressed_level_1 = new List<Point>();

        /// <summary>
        /// Tiles whose autotile must be recomputed. Duplicates are avoided with Contains, which
        /// scans the whole list, so the cost grows with its length.
        /// </summary>
        List<Point> watertiles_to_update = new List<Point>();
        /// <summary>
        /// Event ids per tile, keyed by x + y * width.
        /// </summary>
        private Dictionary<int, List<int>> subscribed_event_ids = new Dictionary<int, List<int>>();

        public Game_WaterMap()
        {
        }

        /// <summary>
        /// Must be called with the loaded map before update. It copies the map size, spreads the
        /// existing water until no front is left, and builds wave contour points only when the
        /// water layer is above 0.
        /// </summary>
        public void setup(Rpg.Map map)
        {
            this.map = map;
            this.watermap = map.watermap;
            width = map.tiles.size_x;
            height = map.tiles.size_y;

            Performance.TC.tick(".Game_WaterMap.StabilizeWaterfront");
            StabilizeWaterfront();
            Performance.TC.tocktick_console(".Generate contour points");
            if (WaterSettings.water_z > 0)
            {
                GenerateParticleWavePoints();
            }
            Performance.TC.tock_console(".Generate contour points");
        }

        /// <summary>
        /// Resamples each closed wave polyline at a fixed spacing of 4 units. Leftover distance is
        /// carried into the next segment, so the spacing stays even across corners. Example: with a
        /// segment 10 long and no leftover, lerp_val goes 0, 0.4, 0.8 and gives three points. The
        /// next value, 1.2, leaves (1.2 - 1) * 10 = 2 units, so the next segment starts 2 units in.
        /// </summary>
        private void GenerateParticleWavePoints() {
            contour_points = new List<float[]>();
            List<List<float[]>> waveset = map.watermap.generated_wavepoints;
            const float dist = 4.0f;

            if (waveset == null || waveset.Count == 0)
                return;
            // With exactly one wave set, each sample also emits up to three extra points stepping
            // outward along the sample's angle.
            int extended_connections = waveset.Count == 1 ? 3 : 0;
            foreach (var ws in waveset){
                int size = ws.Count;
                // Appends the first point to close the loop so the last segment wraps around. It
                // is removed again after the loop, which leaves generated_wavepoints unchanged.
                ws.Add(ws[0]);
                float movement_length_portion = 0;

                // The starting point is copied with one extra trailing element, which stays 0.
                float[] first = new float[ws[0].Length + 1];
                Array.Copy(ws[0], first, ws[0].Length);
                contour_points.Add(first);
                for (int p = 0; p < size; p++) {
                    var p0 = ws[p];
                    var p1 = ws[p + 1];
                    float x_dist = p1[0] - p0[0];
                    float y_dist = p1[1] - p0[1];
                    float length = (float)Math.Sqrt(x_dist * x_dist + y_dist * y_dist);
                    float lerp_val = movement_length_portion / length;
                    float increment = dist / length;
                    int count = 1;

                    while (lerp_val <= 1) {
                        float x1 = MathHelper.Lerp(p0[0], p1[0], lerp_val);
                        float y1 = MathHelper.Lerp(p0[1], p1[1], lerp_val);
                        // Each entry holds x, y, the angle of the segment start, and the segment
                        // index plus count hundredths. For example, the third sample of segment 2
                        // gets 2.03.
                        contour_points.Add(new float[] { x1, y1, p0[2], p + count / 100.0f });

                        var rot = MathHelper.ToRadians(p0[2]);
                        if(extended_connections>0)
                        for (int j = 1; j <= extended_connections; j++) {
                              x1 += (float)Math.Cos(rot) * dist;
                              y1 += (float)Math.Sin(rot)* dist;
                                // The outward extension stops at the first position that is off
                                // the map or holds a nonzero tile at the water layer.
                                if (!map.valid(x1,y1) || map.tiles[(int)x1, (int)y1, WaterSettings.water_z] != 0)
                                    break;

                            contour_points.Add(new float[] { x1, y1, p0[2], p + count / 100 + j / 1000.0f });
                        }

                        lerp_val += increment;
                        count++;
                    }
                    // Distance past the segment end, carried over as the start offset of the next
                    // segment.
                    movement_length_portion = (lerp_val - 1) * length;
                }
                ws.RemoveAt(size);
            }
        }

        /// <summary>
        /// Debug-only: draws each Bezier segment as Sample(6) points, converted from tiles to
        /// pixels at 32 per tile and lifted by water_z * tileDepth. The first point of each segment
        /// is a large red dot labelled with the segment index; the others are small white dots.
        /// </summary>
        private void DebugDrawBezier(List<InterpolationUtils.BeizerCurveSegment> bezier) {
            int cur = 0;
            foreach (var be in bezier) {
                int i = 0;
                foreach (var pot in be.Sample(6)) {
                    DebugPoint p = new DebugPoint();
                    p.p = new Point((int)(pot.X * 32f), (int)(pot.Y * 32f - WaterSettings.water_z * GraphicSettings.tileDepth));
                    if (i == 0) {
                        p.color = new PELRILOR.Base.Color(255f, 0f, 0f, 255f);
                        p.text = cur + "";
                        p.diameter = 24;
                        GameLogic.debug.new_points.Add(p);
                    } else {
                        p.color = new PELRILOR.Base.Color(255f, 255f, 255f, 255f);
                        p.diameter = 8;
                        GameLogic.debug.new_points.Add(p);
                    }
                    i++;
                }

                cur++;
            }
        }

       

        /// <summary>
        /// Rebuilds the front from scratch. Every interior tile is checked, because border rows and
        /// columns are never spread into. Passes then run until no front tile is left, and the
        /// touched tiles are autotiled last.
        /// </summary>
        private void StabilizeWaterfront()
        {
            waterFront.Clear();
            nextWaterFront.Clear();
            waterFront_swapBuffer.Clear();

            for (int x = 1; x < map.tiles.size_x - 1; ++x)
            {
                for (int y = 1; y < map.tiles.size_y - 1; ++y)
                {
                    CheckWaterFront(x, y);
                }
            }

            // CheckWaterFront fills nextWaterFront, so the seeds are moved into waterFront before
            // the first pass. update_waterfront clears nextWaterFront at its start.
            waterFront.AddRange(nextWaterFront);
            while (waterFront.Count > 0)
            {
                update_waterfront();
            }

            UpdateWaterAutotiles();
        }



        /// <summary>
        /// Sets the surface level of the tile, queues the tile for autotiling once, and notifies
        /// events on it and its subscribers.
        /// </summary>
        private void surface_water_level_increase(int x, int y, int new_level){
            Point point = new Point(x, y);
            if(!watertiles_to_update.Contains(point)){
                watertiles_to_update.Add(point);
            }
            watermap.surface_water_level_set(x, y, new_level);
            on_change(x, y);
            
        }
        /// <summary>
        /// Same as setting the level to 0: the tile is queued for autotiling and events are
        /// notified.
        /// </summary>
        private void surfacelevel_clear(int x, int y){
            Point point = new Point(x, y);
            if (!watertiles_to_update.Contains(point)) {
                watertiles_to_update.Add(point);
            }
            watermap.surface_water_level_set(x, y, 0);
            on_change(x, y);
        }

        /// <summary>
        /// Both getters measure against the land height at the water layer; the level arithmetic
        /// itself lives in watermap.
        /// </summary>
        private int surfacelevel_get(int x, int y) {
            return watermap.surfacelevel_get(x, y, WaterSettings.water_z, map.calc_land_height(x, y, WaterSettings.water_z));
           
        }

        private int locallevel_get(int x, int y) {
            return  watermap.locallevel_get(x, y, WaterSettings.water_z, map.calc_land_height(x, y, WaterSettings.water_z));
        }

        /// <summary>
        /// Runs in three passes. First, suppressed level-1 tiles are checked again. Second,
        /// isolated level-1 tiles are cleared. Third, each queued tile gets its autotile index.
        /// </summary>
        private void UpdateWaterAutotiles(){
            foreach (Point point in suppressed_level_1) {
                int h = 0;
                // Border tiles keep h = 0 and fall into the removal branch. Interior tiles get at
                // least 1, so a dry interior tile (level 0) is treated like a level-1 tile.
                if (point.X > 0 && point.Y > 0 && point.X < width - 1 && point.Y < height - 1)
                    h = Math.Max(1, locallevel_get(point.X, point.Y));
                if (h == 1) {
                    int highconnections = 0;
                    foreach (Point p in Helpers.confining_tiles(point.X, point.Y))
                        if (locallevel_get(p.X, p.Y) > 1)
                            highconnections++;

                    // A suppressed tile that now touches two or more deeper tiles is queued again,
                    // so the second pass can restore it.
                    if (highconnections > 1)
                    if(!watertiles_to_update.Contains(point))
                        watertiles_to_update.Add(point);
                } else {
                    suppressed_level_1.Remove(point);
                    watertiles_to_update.Add(point);
                    // The loop stops after one removal because the list it is iterating was just
                    // changed. Any other suppressed tile that needs removing waits for a later
                    // call.
                    break;
                }
            }
            foreach (Point point in watertiles_to_update) {
                if (point.X >= width || point.Y >= height)
                    continue;
                // A level-1 tile that touches fewer than two deeper tiles is emptied and
                // remembered, so it can be restored once more deep water arrives next to it.
                int local_level = this.locallevel_get(point.X, point.Y);
                if (local_level == 1) {
                    int highconnections = 0;
                    foreach (Point p in Helpers.confining_tiles(point.X, point.Y))
                        if (locallevel_get(p.X, p.Y) > 1)
                            highconnections++;

                    if (highconnections < 2) {
                        if (!suppressed_level_1.Contains(point))
                            suppressed_level_1.Add(point);
                        this.surfacelevel_clear(point.X, point.Y);
                    }
                }
            }

            foreach (Point point in watertiles_to_update) {
                // Edge tiles are not autotiled. They get index 10, with their coordinates clamped
                // into the array.
                if (point.X <= 0 || point.Y <= 0 || point.X >= map.width - 1 || point.Y >= map.height - 1){
                    watermap.water_autotile_map[
                        Math.Max(0, Math.Min(point.X, map.width - 1)),
                        Math.Max(0, Math.Min(point.Y, map.height - 1)) ]= 10;
                    continue;
                }


                int pointlevel = this.locallevel_get(point.X, point.Y);
                if (pointlevel > 0) {
                    int prev_autotile = watermap.water_autotile_map[point.X, point.Y];
                    autotile_water(point);
                    // A wet tile is only reported to the tileset when its index actually changed.
                    // A dry tile is reset to 0 and always reported.
                    if (prev_autotile != watermap.water_autotile_map[point.X, point.Y])
                        GameLogic.tileset.tilemap_change.Enqueue(new int[] { point.X, point.Y, -999 });
                }
                else {
                    watermap.water_autotile_map[point.X, point.Y] = 0;
                    GameLogic.tileset.tilemap_change.Enqueue(new int[] { point.X, point.Y, -999 });
                }
            }
            watertiles_to_update.Clear();
        }

        /// <summary>
        /// Runs one spreading pass over waterFront. A front tile with level L &gt; 1 writes level L
        /// - j into the tile j steps away in each axis direction, for j from 1 to L - 1. A
        /// direction stops at the first tile whose subdivided height is above h - j. If the height
        /// equals h - j, the water has met a surface at the same height; that tile is checked as a
        /// front, its neighbours are queued for autotiling, and the direction ends. Example: L = 4,
        /// h = 20, and an east neighbour at 17: it gets level 3 and, because 3 &gt; 1, becomes a
        /// front candidate.
        /// </summary>
        private void update_waterfront() {
            nextWaterFront.Clear();
            foreach (Point p in waterFront) {
                if (p.X < 1 || p.Y < 1 || p.X >= width - 1 || p.Y >= height - 1)
                    continue;

                // Levels of 0 or 1 cannot spread, because the loops below need j < level.
                int level = this.surfacelevel_get(p.X, p.Y);
                if (level > WaterSettings.water_subdivisions - 1) {
                    level = this.surfacelevel_get(p.X, p.Y);
                }
                if (level <= 1)
                    continue;
                // Subdivided water height of the source tile, which the heights along each
                // direction are compared against.
                int h = map.watermap.water_subd_height_map[p.X, p.Y];
                for (int i = -1; i < 2; i += 2) {
                    for (int j = 1; j < level; j++) {
                        int position = p.X + i * j;
                        // Horizontal spreading stops at the map edge, so border tiles are never
                        // written.
                        if (position >= map.width - 1 || position <= 1)
                            break;
                        int watersurface = map.watermap.water_subd_height_map[position, p.Y];

                        if (h - j < watersurface)
                            break;
                        if (h - j == watersurface) {
                            CheckWaterFront(position, p.Y);

                            foreach (Point point in Helpers.confining_tiles(position, p.Y)) {
                                if(!watertiles_to_update.Contains(point))
                                    watertiles_to_update.Add(point);
                            }
                            break;
                        }
                        surface_water_level_increase(position, p.Y, level - j);
                        // A tile left with more than one level can spread further, so it is
                        // checked as a front. A tile left with level 1 marks the edge of the
                        // water, and its neighbours are queued for new shore tiles.
                        if (level - j > 1) 
                            CheckWaterFront(position, p.Y);
                        else {
                            foreach (Point point in Helpers.confining_tiles(position, p.Y))
                            {
                                if (!watertiles_to_update.Contains(point))
                                    watertiles_to_update.Add(point);
                            }
                        }
                    }
                    for (int j = 1; j < level; j++) {
                        int position = p.Y + i * j;
                        if (position <= 1 || position >= map.height - 1)
                            continue;
                        int watersurface = map.watermap.water_subd_height_map[p.X, position];

                        if (h - j < watersurface)
                            break;
                        if (h - j == watersurface) {
                            CheckWaterFront(p.X, position);
                            foreach (Point point in Helpers.confining_tiles(p.X, position))
                            {
                                if (!watertiles_to_update.Contains(point))
                                    watertiles_to_update.Add(point);
                            }
                            break;
                        }


                        surface_water_level_increase(p.X, position    , level - j);

                        if (level - j > 1)
                            CheckWaterFront(p.X, position);
                        else if(j == level-1)
                        {
                            foreach (Point point in Helpers.confining_tiles(p.X, position))
                            {
                                if (!watertiles_to_update.Contains(point))
                                    watertiles_to_update.Add(point);
                            }
                        }
                    }
                }
            }
            // Rotation: the list that collected new front tiles becomes waterFront, and the
            // emptied old list becomes the spare. This keeps three distinct list objects.
            waterFront.Clear();
            var swap = waterFront;
            waterFront = nextWaterFront;
            nextWaterFront = waterFront_swapBuffer;
            waterFront_swapBuffer = swap;
        }

        /// <summary>
        /// Adds a tile to nextWaterFront once if it holds at least level 2 and some neighbour's
        /// subdivided height is below its own height minus 1. Example: a tile at 20 with a
        /// neighbour at 18 qualifies (19 &gt; 18); a neighbour at 19 does not. A tile below level 2
        /// instead has its autotile cleared when its water height is not above its land height
        /// times water_subdivisions.
        /// </summary>
        private void CheckWaterFront(int x, int y){
            int level = this.surfacelevel_get(x, y);
            if (level < 2){
                if (this.watermap.water_subd_height_map[x, y] - map.land_height_map[x, y] * WaterSettings.water_subdivisions <= 0) {
                    map.watermap.water_autotile_map[x, y] = 0;
                }
                    return;
            }

            int current_level = this.watermap.water_subd_height_map[x, y] - 1;


            foreach (Point p in Helpers.confining_tiles(x, y, false)){
                if (current_level > this.watermap.water_subd_height_map[p.X, p.Y]){
                    Point point = new Point(x, y);
                    if (nextWaterFront.Contains(point))
                        return;
                    nextWaterFront.Add(point);
                    return;
                }
            }
        }

        public void update()
        {
            PC.tick("Game_Map.update_water()");
                if (waterlevel_change != 0)
                    ApplyWaterlevelChange();
            
            water_update_counter = (water_update_counter + 1) % WaterSettings.water_refresh_rate;
            if (water_update_counter == 0){
                // The collected front is promoted only if there is one. Otherwise whatever is
                // already in waterFront, such as a loaded front, is processed as it is.
                if (nextWaterFront.Count > 0)
                {
                    waterFront.Clear();
                    var swap = waterFront;
                    waterFront = nextWaterFront;
                    nextWaterFront = waterFront_swapBuffer;
                    waterFront_swapBuffer = swap;
                }
                while (waterFront.Count > 0)
                {
                    update_waterfront();
                }
                UpdateWaterAutotiles();
            }
            if (InputManager.keyClick(Keys.I))
                UpdateWatercells();

            PC.tock("Game_Map.update_water()");
        }


        /// <summary>
        /// The water surface is stored as water_z whole tiles plus water_shore subdivisions.
        /// Example with 8 subdivisions, z = 2, shore = 7, change +3: shore becomes 10,
        /// float_water_z = (16 + 10) / 8 = 3.25, z = 3, and shore = 10 % 8 = 2. With change -3 from
        /// z = 2, shore = 1: shore becomes -2, float_water_z = 1.75, z = 1, and shore = -2 + 8 = 6.
        /// </summary>
        private void ApplyWaterlevelChange() {
            WaterSettings.water_shore += waterlevel_change;
            WaterSettings.float_water_z = (float)(WaterSettings.water_z * WaterSettings.water_subdivisions + WaterSettings.water_shore) / (float)WaterSettings.water_subdivisions;
            WaterSettings.water_z = (int)WaterSettings.float_water_z;
            if (WaterSettings.water_shore < 0) {
                WaterSettings.water_shore += WaterSettings.water_subdivisions;
            } else
                WaterSettings.water_shore %= WaterSettings.water_subdivisions;


            Game_Chunk[] chunks = GameLogic.map.chunks_close_to(GameLogic.map.current_chunk_id).ToArray();
            // In the editor the whole height map is rebuilt and every interior tile is checked as
            // a front. The spreading then happens on the next refresh tick of update. Outside the
            // editor, only the chunks near the current chunk are refreshed, and they are spread
            // right away.
            if (GameLogic.map.is_editor) {
                map.recalc_heighmap();
                for (int x = 1; x < GameLogic.map.width - 1; x++)
                    for (int y = 1; y < GameLogic.map.height - 1; y++) {
                        CheckWaterFront(x, y);
                    }
            } else
                refresh_chunk_quotes(chunks);

            waterlevel_change = 0;
        }

        /// <summary>
        /// Heights are recomputed first, because the players' bush depth and z and the front checks
        /// all read them. Front checks extend by overlap tiles past each chunk, clamped to the
        /// interior. Example: a chunk spanning x 32 to 64 with overlap 2 checks x 30 to 65.
        /// Spreading and autotiling then run to completion.
        /// </summary>
        public void refresh_chunk_quotes (Game_Chunk[] chunks_close_to_player, int overlap = 0) {
            foreach (var chunk in chunks_close_to_player)
                if (chunk != null) {
                    int start_x = Math.Max(1, chunk.chunk.start_x);
                    int end_x = Math.Min(chunk.chunk.end_x, width - 1);
                    int start_y = Math.Max(1, chunk.chunk.start_y);
                    int end_y = Math.Min(chunk.chunk.end_y, height - 1);
                    for (int x = start_x; x < end_x; x++)
                        for (int y = start_y; y < end_y; y++) {
                            recalc_height(x, y);
                        }
                }

            foreach (var player in GameLogic.players) {
                player.update_bush_depth();
                player.z = player.calc_z();
                player.update_particle_generators();
            }

            foreach (var chunk in chunks_close_to_player)
                if (chunk != null)
                {
                    int start_x = Math.Max(1, chunk.chunk.start_x - overlap);
                    int end_x = Math.Min(chunk.chunk.end_x + overlap, width - 1);
                    int start_y = Math.Max(1, chunk.chunk.start_y - overlap);
                    int end_y = Math.Min(chunk.chunk.end_y + overlap, height - 1);
                    for (int x = start_x; x < end_x; x++)
                        for (int y = start_y; y < end_y; y++)
                        {
                            CheckWaterFront(x, y);
                        }
                }




            waterFront.AddRange(nextWaterFront);
            while (waterFront.Count > 0) {
                update_waterfront();
            }
            UpdateWaterAutotiles();

        }

        /// <summary>
        /// Recomputes the map height at the tile and notifies its events and subscribers.
        /// </summary>
        private void recalc_height(int X, int Y) {
            var autotile = watermap.water_autotile_map[X, Y];
            map.calc_height(X, Y);
            
                on_change(X, Y);
        }

        /// <summary>
        /// Off-map positions report water_subdivisions - 1. Land height is capped at z before the
        /// level is read.
        /// </summary>
        internal int level_old(int x, int y, int z) {
            if (!GameLogic.map.valid(x, y, z)) {
                return WaterSettings.water_subdivisions - 1;
            }
            int height = map.calc_land_height(x, y, z);
            height = Math.Min(z, height);
            return watermap.surfacelevel_get(x, y, z, height);
            
        }
        /// <summary>
        /// Off-map positions above the water layer report 0. At or below it they report (z -
        /// water_z + 1) * water_subdivisions - 1; for example, 7 at the water layer with 8
        /// subdivisions.
        /// </summary>
        internal int level_new(int x, int y, int z) {
            if (!GameLogic.map.valid(x, y, z)) {
                if (z > WaterSettings.water_z)
                    return 0;
                else
                    return (z - WaterSettings.water_z + 1) * WaterSettings.water_subdivisions - 1;
            }
            int height = map.calc_land_height(x, y, z);
            height = Math.Min(z, height);
            return watermap.surfacelevel_get(x, y, z, height);

        }

        /// <summary>
        /// Level above 2 gives index 10. Levels 1 and 2 choose a shore index from the first
        /// neighbour that is dry and at the same land height, checked in this order: x+1 (then
        /// refined by y+1 or y-1), x-1 (refined the same way), y-1, y+1, then the four diagonals.
        /// If none matches, the index is 10. For example, dry neighbours at x+1 and y+1 give 14.
        /// Levels of 0 or less leave the map unchanged.
        /// </summary>
        private void autotile_water(Point point){
            var locallevel = locallevel_get(point.X,point.Y);

            if (locallevel > 2) {
                // fully filled with water
                watermap.water_autotile_map[point.X, point.Y] = 10;
                return;
            }
            if (locallevel > 0)
            {
                int height = map.calc_land_height_for_watertiles(point.X, point.Y);
                if (this.map.calc_land_height_for_watertiles(point.X + 1, point.Y) == height && locallevel_get(point.X + 1, point.Y) == 0) {
                    if (this.map.calc_land_height_for_watertiles(point.X, point.Y + 1) == height && locallevel_get(point.X, point.Y + 1) == 0) {
                        this.watermap.water_autotile_map[point.X, point.Y] = 14;
                        return;
                    }
                    if (this.map.calc_land_height_for_watertiles(point.X, point.Y - 1) == height && locallevel_get(point.X, point.Y - 1) == 0) {
                        this.watermap.water_autotile_map[point.X, point.Y] = 8;
                        return;
                    }
                    this.watermap.water_autotile_map[point.X, point.Y] = 11;
                    return;
                }
                if (map.calc_land_height_for_watertiles(point.X - 1, point.Y) == height && locallevel_get(point.X - 1, point.Y) == 0) {
                    if (map.calc_land_height_for_watertiles(point.X, point.Y + 1) == height && locallevel_get(point.X, point.Y + 1) ==0) {
                        this.watermap.water_autotile_map[point.X, point.Y] = 12; return;
                    }
                    if (map.calc_land_height_for_watertiles(point.X, point.Y - 1) == height && locallevel_get(point.X, point.Y - 1) == 0) {
                        this.watermap.water_autotile_map[point.X, point.Y] = 6; return;
                    }
                    this.watermap.water_autotile_map[point.X, point.Y] = 9; return;
                }
                if (map.calc_land_height_for_watertiles(point.X, point.Y - 1) == height && locallevel_get(point.X, point.Y - 1) == 0) {
                    this.watermap.water_autotile_map[point.X, point.Y] = 7; return;
                }
                if (map.calc_land_height_for_watertiles(point.X, point.Y + 1) == height && locallevel_get(point.X, point.Y + 1) == 0) {
                    this.watermap.water_autotile_map[point.X, point.Y] = 13; return;
                }
                if (map.calc_land_height_for_watertiles(point.X + 1, point.Y - 1) == height && locallevel_get(point.X + 1, point.Y - 1) == 0) {
                    this.watermap.water_autotile_map[point.X, point.Y] = 2;
                    return;
                }
                if (map.calc_land_height_for_watertiles(point.X - 1, point.Y - 1) == height && locallevel_get(point.X - 1, point.Y - 1) == 0) {
                    this.watermap.water_autotile_map[point.X, point.Y] = 1;
                    return;
                }
                if (map.calc_land_height_for_watertiles(point.X - 1, point.Y + 1) == height && locallevel_get(point.X - 1, point.Y + 1) == 0) {
                    this.watermap.water_autotile_map[point.X, point.Y] = 4;
                    return;
                }
                if (map.calc_land_height_for_watertiles(point.X + 1, point.Y + 1) == height && locallevel_get(point.X + 1, point.Y + 1) == 0) {
                    this.watermap.water_autotile_map[point.X, point.Y] = 5;
                    return;
                }
                this.watermap.water_autotile_map[point.X, point.Y] = 10; return;
            }
        }

        /// <summary>
        /// For a wet tile below the water layer, the water height is reset to the global surface,
        /// water_shore + water_z * water_subdivisions (19 for z = 2, shore = 3, 8 subdivisions),
        /// and the tile is checked again. A wet tile at or above the layer is emptied instead.
        /// </summary>
        private void ResetWaterLevel(int x, int y, int level) {
            if (level > 0){
                int current_height = map.land_height_map[x, y];
                if (current_height < WaterSettings.water_z){
                    watermap.water_subd_height_map[x, y] = WaterSettings.water_shore + WaterSettings.water_z * WaterSettings.water_subdivisions;
                    if (watermap.water_subd_height_map[x, y] > (WaterSettings.water_z + 1) * WaterSettings.water_subdivisions)
                        MyDebug.BreakDisabled();
                    Point p = new Point(x,y);
                    if(!watertiles_to_update.Contains(p))
                        watertiles_to_update.Add(p);
                    GameLogic.tileset.tilemap_change.Enqueue(new int[] { x, y, -999 });
                    CheckWaterFront(x, y);
                }
                else
                    surfacelevel_clear(x, y);

                
                // Neighbours with a smaller positive level were fed from this tile and are reset
                // recursively. Each call passes a strictly smaller positive level, which limits
                // the recursion depth. Deeper neighbours become fronts so they can spread again.
                foreach (Point it in Helpers.confining_tiles(x, y, false)){
                    int nl = surfacelevel_get(it.X, it.Y);
                    if (nl > 0){
                        if (level > nl){
                            if (it.X > 1 && it.Y > 1 && it.X < width - 1 && it.Y < height - 1)
                                ResetWaterLevel(it.X, it.Y, nl);
                            
                        }
                        
                        else if (nl > 1) {
                            if (!nextWaterFront.Contains(it))
                                nextWaterFront.Add(it);
                            if (!watertiles_to_update.Contains(it))
                                watertiles_to_update.Add(it);
                        } else if (!watertiles_to_update.Contains(it))
                            watertiles_to_update.Add(it);
                    }
                }
            }
            else{
                foreach (Point it in Helpers.confining_tiles(x, y, false)){
                    int nl = surfacelevel_get(it.X, it.Y);
                    if (nl > 1) {
                        if (!nextWaterFront.Contains(it))
                            nextWaterFront.Add(it);
                        if (!watertiles_to_update.Contains(it))
                            watertiles_to_update.Add(it);
                    }
                }
            }
            Point p2 = new Point(x, y);
            if (!watertiles_to_update.Contains(p2))
                watertiles_to_update.Add(p2);
        }


        /// <summary>
        /// Re-evaluates the tile from its current surface level; z is not read.
        /// </summary>
        internal void refresh_tile(int x, int y, int z) {
            int level = surfacelevel_get(x, y);
            
            ResetWaterLevel(x, y, level);
        }

        /// <summary>
        /// Calls made in the same frame add up and are applied together by ApplyWaterlevelChange.
        /// </summary>
        public void change_water_level(int change) {
            waterlevel_change += change;
        }

        /// <summary>
        /// Every event on the tile re-checks its water. Outside the editor, events with updateable
        /// false are also updated directly. Then every subscriber of the tile is scheduled for a
        /// refresh.
        /// </summary>
        public void on_change(int x, int y) {
            Game_Event[] eve = GameLogic.map.events_xy(x, y).ToArray();
            if (eve != null) {
                foreach (Game_Event e in eve) {
                    e.check_water();
                }
            }
            if (!GameLogic.map.is_editor)
            if (eve != null) {
                foreach (Game_Event e in eve) {
                    if (!e.updateable)
                        e.update();
                }
            }


            if (subscribed_event_ids == null)
                return;
            // Row-major key; for example, with width 100, tile (3, 2) maps to 203.
            int id = x + y * this.width;
            List<int> subscribers = null;
            if (!subscribed_event_ids.TryGetValue(id, out subscribers))
                return;
            
            foreach (int i in subscribers)
                GameLogic.map.schedule_event_refresh(i);
            
        }


        /// <summary>
        /// The same event id can be added more than once for one tile.
        /// </summary>
        public void Subscribe_Event(int x, int y, int event_id) {
            int id = x + y * this.width;
            if(subscribed_event_ids == null)
                subscribed_event_ids = new SDictionary<int, List<int>>();
            List<int> subscribers = null;
            if (!subscribed_event_ids.TryGetValue(id, out subscribers))
            {
                subscribers = new List<int>();
                subscribed_event_ids.Add(id, subscribers);
            }
            subscribers.Add(event_id);

        }

        /// <summary>
        /// List.Remove drops only the first matching id. The tile's list stays in the dictionary
        /// even when it becomes empty.
        /// </summary>
        public void Unsubscribe_Event(int x, int y, int event_id) {
            int id = x + y * this.width;
            if (subscribed_event_ids == null)
                return;
            List<int> subscribers = null;
            if (!subscribed_event_ids.TryGetValue(id, out subscribers))
                return;
            subscribers.Remove(event_id);
        }

        /// <summary>
        /// Only applies to empty tiles (tile id 0). An existing cell is first detached from its
        /// parent. Level and source are copied, source_sink_count follows the switch between zero
        /// and nonzero source, and the cell is queued for redraw and woken.
        /// </summary>
        public void ChangeWaterCell(int x, int y, int z, WaterCell watercell_to_copy) {
            if (GameLogic.map.map.tiles[x, y, z] != 0 )
                return;
            WaterCell cell = watermap.watercells[x, y, z];
            if (cell == null) {
                cell = new WaterCell(x, y, z);
                watermap.watercells[x, y, z] = cell;
            } else {
                if (cell.parent != null)
                    cell.parent.RemoveCell(cell);
            }
            cell.level = watercell_to_copy.level;
            int wassource = cell.source;
            cell.source = watercell_to_copy.source;
            
            if (wassource != 0 && cell.source == 0)
                source_sink_count--;
            else if (wassource == 0 && cell.source != 0)
                source_sink_count++;
            GameLogic.tileset.watercell_change.Enqueue(new int[] { x,y,z});
            AwakeCell(cell);
        }

        /// <summary>
        /// Does nothing for a cell that is already awake. Otherwise the cell is queued, and
        /// connections are made to existing or newly created cells in empty tiles beside it and
        /// below it. A cell above it is only linked when this cell's level reaches
        /// new_water_subdivisions and it is not on the top layer. A new cell created directly under
        /// the water layer gets source -20 and is counted in source_sink_count.
        /// </summary>
        private void AwakeCell(WaterCell cell) {
            if (cell.awake)
                return;
            cell.awake = true;
            awake.Enqueue(cell);
            WaterCell nb = null;

            
            foreach (Point iter in Helpers.confining_tiles(cell.x, cell.y, false)) {
                nb = watermap.watercells[iter.X, iter.Y,cell.z];
                if(nb == null)
                    if (GameLogic.map.map.tiles[iter.X, iter.Y, cell.z] == 0) {
                        nb = new WaterCell(iter.X, iter.Y, cell.z);
                        watermap.watercells[iter.X, iter.Y, cell.z] = nb;
                }
                if (nb != null) 
                    cell.TryConnect(nb, WaterConnection.Type.Sides);
                
            }
            if (cell.z > 0) {
                int z = cell.z - 1;
                nb = watermap.watercells[cell.x, cell.y,z];
                if (nb == null)
                    if (GameLogic.map.map.tiles[cell.x, cell.y, z] == 0) {
                        nb = new WaterCell(cell.x, cell.y, z);
                        watermap.watercells[cell.x, cell.y, z] = nb;
                        if (z == WaterSettings.water_z - 1) {
                            nb.source = -20;
                            source_sink_count++;
                        }
                }
                if (nb != null) 
                    cell.TryConnect(nb, WaterConnection.Type.Below);
            }
            if (cell.level >= GraphicSettings.new_water_subdivisions && cell.z < map.depth - 1) {
                int z = cell.z + 1;
                nb = watermap.watercells[cell.x, cell.y, z];
                if (nb == null)
                    if (GameLogic.map.map.tiles[cell.x, cell.y, z] == 0) {
                        nb = new WaterCell(cell.x, cell.y, z);
                        watermap.watercells[cell.x, cell.y, z] = nb;
                    }
                if (nb != null)
                    cell.TryConnect(nb, WaterConnection.Type.Over);
           
            }
        }

        /// <summary>
        /// Each step takes up to max_watercell_updates + source_sink_count cells off the queue,
        /// collects their changes, and subtracts a decay of (0.0025 + 0.0025 * level) / steps. For
        /// example, level 4 over 5 steps gives 0.0025. The rest is added to total_pressure, and a
        /// cell goes back on the queue if it is a source, or its pressure is at least 1, or its
        /// pressure is at least 0.2 with a cell below.
        /// </summary>
        private void UpdateWatercells() {
            WaterSettings.water_simulation_steps = 5;
            while (cells_to_wake.Count > 0)
                AwakeCell(cells_to_wake.Dequeue());

            for (int i = 0; i < WaterSettings.water_simulation_steps; i++) {
                int c = Math.Min(max_watercell_updates + source_sink_count, awake.Count);
                processed_watercells.Clear();            
                
                while (c > 0) {
                    c--;
                    WaterCell cell = awake.Dequeue();
                    cell.awake = false;
                    processed_watercells.Add(cell);
                }
                WaterCell[] createChanges = processed_watercells.SelectMany(x => x.CreateChanges()).ToArray();
                foreach (WaterCell change in createChanges) {
                    change.changed = false;
                    int level = change.level;
                    float mod = (0.0025f + 0.0025f * level) / WaterSettings.water_simulation_steps;
                    change.change -= mod;

                    change.total_pressure += change.change;

                    // A redraw is queued when a cell's level or the level of its lower neighbour
                    // differs from what is displayed; the cell below is redrawn too.
                    if (change.level != change.display_level || (change.botconn != null && change.botconn.cell.level != change.botconn.cell.display_level)) {
                        GameLogic.tileset.watercell_change.Enqueue(new int[] { change.x, change.y, change.z });
                        if (change.botconn != null)
                            GameLogic.tileset.watercell_change.Enqueue(new int[] { change.x, change.y, change.z - 1 });
                    }
                    change.last_change = change.change;
                    change.change = 0;
                    if (change.total_pressure >= 1 || change.source != 0)
                        AwakeCell(change);
                    else if (change.has_below_connection && change.total_pressure >= 0.2)
                        AwakeCell(change);

                }
            }
        }

        /// <summary>
        /// The cell is unlinked from every neighbour and removed from the grid.
        /// </summary>
        internal void wall_added(int x, int y, int z) {
            WaterCell cell = watermap.watercells[x, y, z];
            if (cell == null)
                return;
            foreach (var c in cell.connections)
                c.Value.cell.remove_connection(cell);
            watermap.watercells[x, y, z] = null;

            
        }

        /// <summary>
        /// Only an existing cell is queued; it reconnects when it is woken in the next
        /// UpdateWatercells.
        /// </summary>
        internal void wall_removed(int x, int y, int z) {
            WaterCell cell = watermap.watercells[x, y, z];
            if (cell == null)
                return;
            cells_to_wake.Enqueue(cell);
        }

        /// <summary>
        /// Writes width, height, source_sink_count, then the count and points of waterFront and of
        /// nextWaterFront. binary_read reads in exactly this order. WaterCells are not written; a
        /// nonempty awake queue only logs a message.
        /// </summary>
        public void binary_write(BinaryWriter bw) {
            bw.Write(width);
            bw.Write(height);
            bw.Write(source_sink_count);
            bw.Write(waterFront.Count);
            for (int i = 0; i < waterFront.Count; i++) {
                var point = waterFront.ElementAt(i);
                bw.Write(point.X);
                bw.Write(point.Y);
            }
            bw.Write(nextWaterFront.Count);
            for (int i = 0; i < nextWaterFront.Count; i++) {
                var point = nextWaterFront.ElementAt(i);
                bw.Write(point.X);
                bw.Write(point.Y);
            }
            waterFront_swapBuffer = new List<Point>();
            if (awake.Count > 0) {
                MyDebug.WriteLine("Save and load of watercells not yet implemented", MyDebug.LogFlags.General);
                MyDebug.BreakDisabled();
            }
        }

        /// <summary>
        /// Must mirror binary_write field for field. New lists are sized from the stored counts,
        /// and the swap buffer is left as it is.
        /// </summary>
        public void binary_read(BinaryReader br) {
            width = br.ReadInt32();
            height = br.ReadInt32();
            source_sink_count = br.ReadInt32();
            int count = br.ReadInt32();
            waterFront  = new List<Point>(count);
            for (int i = 0; i < count; i++) {
                waterFront.Add(new Point(br.ReadInt32(), br.ReadInt32()));
            }
            count = br.ReadInt32();
            nextWaterFront = new List<Point>(count);
            for (int i = 0; i < count; i++) {
                nextWaterFront.Add(new Point(br.ReadInt32(), br.ReadInt32()));
            }
            if (awake.Count > 0) {
                MyDebug.WriteLine("Save and load of watercells not yet implemented", MyDebug.LogFlags.General);
                MyDebug.Break();
            }
        }

        /// <summary>
        /// Setting the counter to -1 makes the next update compute (-1 + 1) % water_refresh_rate =
        /// 0, so the queued tiles are spread and autotiled on that very call.
        /// </summary>
        internal void full_water_refresh() {
            if (watertiles_to_update.Count > 0) {
                water_update_counter = -1;
            }
        }
    }
}
