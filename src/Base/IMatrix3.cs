/*
 * Contract for a three-dimensional grid of T addressed by x, y and z. It can be enumerated by
 * value or, through with_indices, as items paired with their coordinates. It adds i/j range
 * queries, sub-table copies, emptiness and index-validity checks, and try-get lookup.
 */
#region Using Directives

using System.Collections.Generic;

#endregion

namespace PELRILOR.Base
{
    public interface IMatrix3<T> : IEnumerable<T>
    {
        int size_x {get; set;}
        int size_y { get; set; }
        int size_z { get; set; }
        long total_size{get; set;}
        IEnumerable<IndexedItem<T>> with_indices { get; }
        bool quick_access { get; set; }

        bool IsCellEmpty(int x, int y, int z);
        T this[int x, int y, int z] { get; set; }
        IEnumerable<IndexedItem<T>> in_range(int imin, int imax, int jmin, int jmax);
        IEnumerable<IndexedItem<T>> in_range_z_compensated(int imin, int imax, int jmin, int jmax, float z_compensation);
        RubyObject deep_clone();
        /// <summary>
        /// The parameter order interleaves axes: minx, miny, then maxx, maxy, then minz, maxz. It
        /// is not one full range per axis.
        /// </summary>
        T[,,] make_subtable(int minx, int miny, int maxx, int maxy, int minz, int maxz);

        void Clear();
        void Dispose();

        bool TryGetValue(int i, int j, int k, out T carpets);
        bool isIndexValid(int i, int j, int k);

    }
}
