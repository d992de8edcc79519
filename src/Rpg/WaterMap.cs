/*
 * Stores per-column water state on a size_x by size_y grid: a height table measured in
 * subdivisions of a z level, an autotile table and a sparse 3D matrix of cells. calc_height or
 * surface_water_level_set write the heights. The two level getters read them back relative to a
 * base z, with the stored value capped just below the top of the water layer. binary_write and
 * binary_read cover the two tables and the cells, while the generated wavepoint lists have their
 * own separate read and write pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;

namespace PELRILOR.Rpg
{
    public class WaterMap : IBinarizable
    {
        public Table water_autotile_map = new Table(1, 1, 1);
        /// <summary>
        /// Heights in subdivision units: a z level times WaterSettings.water_subdivisions, plus any
        /// offset.
        /// </summary>
        public Table water_subd_height_map = new Table(1, 1, 1);
        /// <summary>
        /// Per-entry lists of float arrays; both a null whole list and null entries round-trip
        /// through the wavepoint methods.
        /// </summary>
        public List<List<float[]>> generated_wavepoints;
        public SparseMatrix3Bin<WaterCell> watercells = new SparseMatrix3Bin<WaterCell>(1, 1, 1);

        private bool _disposed;

        public WaterMap() { }

        /// <summary>
        /// Both tables are size_x by size_y with depth 1; size_z only sizes watercells. Every
        /// column is then initialised as if it were at z 0.
        /// </summary>
        public WaterMap(int size_x, int size_y, int size_z)
        {
            water_subd_height_map = new Table(size_x, size_y, 1);
            water_autotile_map = new Table(size_x, size_y, 1);
            watercells = new SparseMatrix3Bin<WaterCell>(size_x, size_y, size_z);

            for (int i = 0; i < size_x; i++)
            {
                for (int j = 0; j < size_y; j++)
                {
                    calc_height(i, j, 0);
                }
            }
        }

        /// <summary>
        /// Example with water_subdivisions 4 and water_z 2: the cap is 3*4-1 = 11, so a stored 13
        /// reads as 11. With local_height 2, v = 11-8 = 3 &gt; 0, and z_base 2 returns 3;
        /// local_height 3 gives v = -1 and returns 0.
        /// </summary>
        public int surfacelevel_get(int x, int y, int z_base, int local_height)
        {
            int persistentlevel = Math.Min(water_subd_height_map[x, y], (WaterSettings.water_z + 1) * WaterSettings.water_subdivisions - 1);
            int v = persistentlevel - local_height * WaterSettings.water_subdivisions;
            return v > 0 ? persistentlevel - z_base * WaterSettings.water_subdivisions : 0;
        }

        /// <summary>
        /// Uses the same capped level and v as surfacelevel_get, but returns v itself clamped at 0;
        /// in that example, local_height 2 gives 3.
        /// </summary>
        public int locallevel_get(int x, int y, int z_base, int local_height)
        {
            int persistentlevel = Math.Min(water_subd_height_map[x, y], (WaterSettings.water_z + 1) * WaterSettings.water_subdivisions - 1);
            int v = persistentlevel - local_height * WaterSettings.water_subdivisions;
            return Math.Max(v, 0);
        }

        /// <summary>
        /// surface_level is an offset above the bottom of the water z level, and anything above
        /// water_subdivisions passes the top and throws. A level of 0 also clears the autotile at
        /// that column.
        /// </summary>
        public void surface_water_level_set(int x, int y, int surface_level)
        {
            water_subd_height_map[x, y] = surface_level + WaterSettings.water_z * WaterSettings.water_subdivisions;
            if (water_subd_height_map[x, y] > (WaterSettings.water_z + 1) * WaterSettings.water_subdivisions)
            {
                throw new Exception();
            }
            if (surface_level == 0) water_autotile_map[x, y] = 0;
        }

        /// <summary>
        /// Columns below water_z get a fixed shore height and autotile 10; at or above it, the
        /// height is z whole levels and the autotile is left as is. The constructor and
        /// recalc_heighmap pass z 0, so when water_z is positive every column takes the shore
        /// branch.
        /// </summary>
        public void calc_height(int x, int y, int z)
        {
            if (z < WaterSettings.water_z)
            {
                water_subd_height_map[x, y] = WaterSettings.water_z * WaterSettings.water_subdivisions + WaterSettings.water_shore;
                water_autotile_map[x, y] = 10;
            }
            else
            {
                water_subd_height_map[x, y] = z * WaterSettings.water_subdivisions;
            }
        }

        /// <summary>
        /// watercells is written after the two tables and read back in binary_read, so both sides must change
        /// together to keep the file format aligned.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(water_subd_height_map);
            bw.Write(water_autotile_map);
            bw.Write(watercells);
        }

        public void binary_read(BinaryReader br)
        {
            water_subd_height_map = br.Read<Table>();
            water_autotile_map = br.Read<Table>();
            watercells = br.Read<SparseMatrix3Bin<WaterCell>>();
        }

        /// <summary>
        /// Sets the flag reported by Disposed and disposes both tables.
        /// </summary>
        internal void dispose()
        {
            _disposed = true;
            water_autotile_map.dispose();
            water_subd_height_map.dispose();
        }

        /// <summary>
        /// Iterates over the autotile table's dimensions, which after binary_read are whatever the
        /// stream stored.
        /// </summary>
        internal void recalc_heighmap()
        {
            for (int i = 0; i < water_autotile_map.sizex; i++)
            {
                for (int j = 0; j < water_autotile_map.sizey; j++)
                {
                    calc_height(i, j, 0);
                }
            }
        }

        public bool Disposed
        {
            get
            {
                return _disposed;
            }
        }

        internal void generate_wavepoints(Map map)
        {
        }

        private void create_debug_point(int x, int y, string text, Color color, int diameter)
        {
        }

        /// <summary>
        /// Format: a presence flag and the outer count, then for each entry a non-null flag and, if
        /// set, an inner count followed by that many float arrays. write_generated_wavepoints must
        /// emit the same layout.
        /// </summary>
        internal void read_generated_wavepoints(BinaryReader br)
        {
            bool hadit = br.ReadBoolean();
            if (!hadit)
            {
                generated_wavepoints = null;
                return;
            }

            int zca = br.ReadInt32();
            generated_wavepoints = new List<List<float[]>>(zca);

            for (int i = 0; i < zca; i++)
            {
                bool gencp_nonnull = br.ReadBoolean();

                if (!gencp_nonnull)
                {
                    generated_wavepoints.Add(null);
                    continue;
                }

                int csz = br.ReadInt32();
                List<float[]> gencp = new List<float[]>(csz);

                for (int j = 0; j < csz; j++)
                {
                    gencp.Add(br.ReadArrayOf<float>(false));
                }

                generated_wavepoints.Add(gencp);
            }
        }

        /// <summary>
        /// Example: [[a, b], null] writes true, 2, true, 2, a, b, false.
        /// </summary>
        internal void write_generated_wavepoints(BinaryWriter bw)
        {
            bw.Write(generated_wavepoints != null);

            if (generated_wavepoints == null)
                return;

            int zca = generated_wavepoints.Count;
            bw.Write(zca);

            for (int i = 0; i < zca; i++)
            {
                List<float[]> gencp = generated_wavepoints[i];
                bw.Write(gencp != null);

                if (gencp != null)
                {
                    int csz = gencp.Count;
                    bw.Write(csz);

                    for (int j = 0; j < csz; j++)
                    {
                        bw.Write(gencp[j]);
                    }
                }
            }
        }
    }
}
