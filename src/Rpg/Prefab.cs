/*
 * Prefab holds a level fragment as sparse grids: a 3D grid of tile ids, a 3D grid of carpet id
 * arrays and a 2D grid of event lists, plus a z-depth value. The dense-array setters convert a
 * full array into a sparse grid, storing only the non-empty cells. binary_read and binary_write
 * handle the base fields first and then the depth value and the three grids in one fixed order, so
 * the two must stay in step. clear disposes the tile and event grids and sets them to null, so
 * they must be reassigned before further use.
 */
using System;
using PELRILOR.Base;
using System.Collections.Generic;
using System.IO;

namespace PELRILOR.Rpg {
    [Serializable]
    public class Prefab : BaseData, IBinarizable {
        /// <summary>
        /// Set by set_tiles from the new grid's z size. It is serialized right after the base
        /// fields.
        /// </summary>
        public int subtable_max_z = 0;
        /// <summary>
        /// The grids start as 1x1x1 placeholders, so the fields are non-null before any read or
        /// setter call.
        /// </summary>
        public SparseMatrix3Val<uint> tiles = new SparseMatrix3Val<uint>(1, 1, 1);
        public SparseMatrix3Val<uint[]> carpets = new SparseMatrix3Val<uint[]>(1, 1, 1);
        public SparseMatrix2Bin<EventImplementationA> events = new SparseMatrix2Bin<EventImplementationA>();

        public Prefab() {
        }

        /// <summary>
        /// The read order must mirror binary_write exactly: base fields, the int, then tiles,
        /// carpets and events.
        /// </summary>
        public override void binary_read(BinaryReader br) {
            base.binary_read(br);
            subtable_max_z = br.ReadInt32();
            tiles = br.Read<SparseMatrix3Val<uint>>();
            carpets = br.Read<SparseMatrix3Val<uint[]>>();
            events = br.Read<SparseMatrix2Bin<EventImplementationA>>();
        }

        public override void binary_write(BinaryWriter bw) {
            base.binary_write(bw);
            bw.Write(subtable_max_z);
            bw.Write(tiles);
            bw.Write(carpets);
            bw.Write(events);
        }

        /// <summary>
        /// Replaces the whole tile grid with one sized from v's three dimensions. Zero counts as
        /// empty and is not stored, so a 2x2x1 array with one nonzero cell yields one stored entry.
        /// </summary>
        public void set_tiles(uint[,,] v) {
            int xmax = v.GetLength(0);
            int ymax = v.GetLength(1);
            int zmax = v.GetLength(2);
            tiles = new SparseMatrix3Val<uint>(xmax, ymax, zmax);

            for (int x = 0; x < xmax; x++)
            for (int y = 0; y < ymax; y++)
            for (int z = 0; z < zmax; z++)
                if (v[x, y, z] != 0)
                    tiles[x, y, z] = v[x, y, z];

            subtable_max_z = tiles.size_z;
        }

        /// <summary>
        /// Works like set_tiles, except a null cell counts as empty and is skipped. Non-null arrays
        /// are stored by reference.
        /// </summary>
        public void set_carpets(uint[,,][] v) {
            int xmax = v.GetLength(0);
            int ymax = v.GetLength(1);
            int zmax = v.GetLength(2);
            carpets = new SparseMatrix3Val<uint[]>(xmax, ymax, zmax);

            for (int x = 0; x < xmax; x++)
            for (int y = 0; y < ymax; y++)
            for (int z = 0; z < zmax; z++)
                if (v[x, y, z] != null)
                    carpets[x, y, z] = v[x, y, z];

            subtable_max_z = tiles.size_z;
        }

        /// <summary>
        /// After this call, code that touches tiles or events fails until set_tiles or binary_read
        /// assigns them again.
        /// </summary>
        public void clear() {
            tiles.Dispose();
            tiles = null;
            events.Dispose();
            events = null;
        }

        public override string ToString() {
            return name;
        }

        /// <summary>
        /// A growable array of EventImplementation that is both serializable and enumerable. It is
        /// the cell type of the events grid.
        /// </summary>
        public class EventImplementationA : IBinarizable, IEnumerable<EventImplementation> {
            /// <summary>
            /// Starts empty rather than null, so Length and enumeration work before any read.
            /// </summary>
            EventImplementation[] _array = new EventImplementation[0];

            public EventImplementationA() {
            }

            public EventImplementationA(int size) {
                _array = new EventImplementation[size];
            }

            public int Length => _array.Length;

            /// <summary>
            /// The whole array is replaced by what the stream holds.
            /// </summary>
            public void binary_read(BinaryReader br) {
                _array = br.ReadNonNullArrayOfBin<EventImplementation>();
            }

            public void binary_write(BinaryWriter bw) {
                bw.WriteValueArray<EventImplementation>(_array);
            }

            public IEnumerator<EventImplementation> GetEnumerator() {
                return ((IEnumerable<EventImplementation>)_array).GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return _array.GetEnumerator();
            }

            /// <summary>
            /// Array.Resize keeps elements up to the new size and fills added slots with default
            /// values.
            /// </summary>
            public void Resize(int newsize) {
                Array.Resize(ref _array, newsize);
            }

            public EventImplementation this[int i] {
                get => _array[i];
                set => _array[i] = value;
            }
        }
    }
}
