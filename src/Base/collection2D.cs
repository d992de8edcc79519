/*
 * Contract for a two-dimensional grid of T with indexed access, emptiness checks and
 * coordinate-tagged enumeration, plus an internal contract that reports a heap size as an int.
 */
#region Using Directives

using System.Collections.Generic;

#endregion

namespace PELRILOR.Base
{
    public interface IMatrix2<T> : IEnumerable<T>
    {
        int size_x {get; set;}
        int size_y { get; set; }
        long total_size{get; set;}
        IEnumerable<IndexedItem2<T>> with_indices { get; }

        bool IsCellEmpty(int x, int y);
        T this[int x, int y] { get; set; }

        void Clear();
        void Dispose();

    }

    internal interface IHeapSizable
    {
        int get_heap_size();
    }
}
