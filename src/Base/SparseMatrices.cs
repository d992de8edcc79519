/*
 * Two generic sparse matrices, one two-dimensional and one three-dimensional, store only the cells
 * whose value differs from default(T). These cells sit in a dictionary keyed by the row-major
 * linear index x + y*size_x (+ z*size_x*size_y). Setting quick_access to true builds a dense array
 * mirror from that dictionary. While the mirror exists, the indexers, emptiness checks and range
 * queries read from it, and writes go to both stores so they stay in step. Range and slice queries
 * turn each dictionary key back into coordinates by integer division by size_x and size_x*size_y.
 * Persistence writes the sizes and then parallel key and value sequences, binary_read rebuilds the
 * dictionary and any existing mirror from them, and deep_clone goes through that same binary round
 * trip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELRILOR.Base
{ 
	/// <summary>
	/// A sparse matrix consisting of values, where a zero value is treated as no value
	/// </summary>
	[Serializable]
	public class SparseMatrix2Val<T> : RubyObject, IMatrix2<T>
	{
		/// <summary>
		/// Backing field for quick_access. Assigning it directly changes the flag without building
		/// or dropping _table, so only the property keeps the two consistent.
		/// </summary>
		public bool _quick_access;
		/// <summary>
		/// Dense mirror of _cells indexed [x,y]. It is non-null only while quick access is on, and
		/// each read path checks it first.
		/// </summary>
		private T[,] _table;

		/// <summary>
		/// Holds only non-default cells, keyed by x + y*size_x. With size_x = 4, cell (2,1) is
		/// stored under key 6.
		/// </summary>
		public Dictionary<int,T> _cells = new Dictionary<int, T>();

		public SparseMatrix2Val()
		{
		}

        /// <summary>
        /// size_x is the stride of the linear index, so it must be set before any key is computed.
        /// Changing it afterwards reinterprets the existing keys.
        /// </summary>
        public int size_x {get;set;}
        public int size_y {get;set;}

        /// <summary>
        /// Turning this on builds the dense table from the current cells, and turning it off
        /// discards the table. The null checks make setting the same value twice do no extra work.
        /// </summary>
        public bool quick_access
        {
            get 
            {
                return _quick_access;
            }
            set 
            {
                _quick_access = value;
                if (_quick_access && _table==null)
                {
                    //We need to update to quick access
                    prepare_table();
                }
                else if (!_quick_access && _table!=null)
                {
                    //We need to remove quick access
                    _table = null;
                }
            }
        }
		
		/// <summary>
		/// Copies the half-open rectangle [minx,maxx) x [miny,maxy) into a new dense array whose
		/// [0,0] is (minx,miny). For minx = 2 and maxx = 5 the result has 3 columns, taken from x =
		/// 2, 3 and 4.
		/// </summary>
		public T[,] make_subtable(int minx, int miny, int maxx, int maxy)
		{
			int len_x = maxx-minx;
			int len_y = maxy-miny;
			var sub_table = new T[len_x,len_y];

			// The dense path indexes _table directly, so every coordinate must lie inside the
			// matrix. The sparse path goes through the indexer, which returns default for
			// out-of-range cells.
			if (_table != null)
			{
				for (int i = 0; i < len_x; i++) 
				{
					for (int j = 0; j < len_y; j++) 
					{
						sub_table[i,j] = _table[i+minx, j+miny];
					}
				}
			}
			else 
			{
				for (int i = 0; i < len_x; i++) 
				{
					for (int j = 0; j < len_y; j++) 
					{
						sub_table[i,j] = this[i+minx, j+miny];
					}
				}
			}
			return sub_table;
		}

		/// <summary>
		/// Allocates a size_x by size_y array, where absent cells stay default(T), then decodes
		/// each stored key and copies its value into place.
		/// </summary>
		private void prepare_table()
		{
			_table = new T[size_x,size_y];
			foreach (var it in with_indices)
			{
				_table[it.x,it.y] = it.value;
			}
		}

		/// <summary>
		/// Set to size_x*size_y by the sizing constructor and by binary_read. The parameterless
		/// constructor leaves it at 0.
		/// </summary>
		public long total_size {get;set;}

		public IEnumerable<IndexedItem2<T>> with_indices
		{
			get
			{
				// With a zero dimension the decoding below would divide by zero, so nothing is
				// yielded.
				if (size_x*size_y==0) yield break;
				foreach (var kvp in _cells)
				{
					// For in-range keys k is 0, because x + y*size_x is below size_x*size_y. In a
					// 4 by 3 matrix, key 6 gives k = 0, j = 6/4 = 1 and i = 6 - 4 = 2, which is
					// cell (2,1).
					int k = kvp.Key / (size_x * size_y);
					int j = (kvp.Key - k * (size_x * size_y)) / size_x;
					int i = kvp.Key - k*(size_x * size_y) - j * size_x;

					yield return new IndexedItem2<T>(i,j,kvp.Value);
				}
			}
		}

		/// <summary>
		/// Only this constructor sets the sizes. The parameterless one is used before binary_read
		/// fills them in.
		/// </summary>
		public SparseMatrix2Val (int size_x, int size_y)
		{
			this.size_x = size_x;
			this.size_y = size_y;

            this.total_size = size_x * size_y;
		}

		/// <summary>
		/// In dense mode a cell holding default(T) counts as empty. In sparse mode only a missing
		/// key does, which gives the same answer because the setter never stores default values.
		/// </summary>
		public bool IsCellEmpty(int x, int y)
		{
			if (_table != null)
			{
				return EqualityComparer<T>.Default.Equals(_table[x,y],default(T));
			}
			var ind = x + y * size_x;
			return !_cells.ContainsKey(ind);
		}

		/// <summary>
		/// Enumerates only the stored non-default values, in dictionary order and without
		/// coordinates. with_indices is the way to get positions as well.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			return _cells.Values.GetEnumerator ();
		}
		
		#region IEnumerable implementation

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return _cells.Values.GetEnumerator ();
		}

		#endregion

        /// <summary>
        /// Keys and values are written as two separate sequences. A dictionary's Keys and Values
        /// enumerate in matching order, so binary_read can pair them back up by position.
        /// </summary>
        public override void binary_write(BinaryWriter bw)
        {
            bw.Write(size_x);
            bw.Write(size_y);
            bw.Write(_cells.Keys.ToList());
            bw.Write(_cells.Values.ToList());
        }

        public override void binary_read(BinaryReader br)
        {
            // Reading replaces the contents; an existing quick-access table is rebuilt from them.
            _cells.Clear();

            // The sizes are read first because total_size and all key decoding depend on them.
            this.size_x = br.ReadInt32();
            this.size_y = br.ReadInt32();
            this.total_size = size_x*size_y;

            var keylist = new List<int>();
            var valueslist = new List<T>();
            br.ReadList(ref keylist);
            br.ReadList(ref valueslist);

			// Pairs the i-th key with the i-th value, so the two lists must have the same length.
			// If a key repeats, its last value wins.
			for (int i = 0; i < keylist.Count; i++) 
			{
				_cells[keylist[i]] = valueslist[i];
			}
			if (_table != null)
				prepare_table();
        }

		/// <summary>
		/// Indexer Syntax. E.g. myMatrix[x,y] = 8; val = myMatrix[x,y];
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public T this [int x, int y]
		{
			get  
			{
				// In dense mode there is no bounds check here, so the array access throws for
				// coordinates outside the matrix, whereas the sparse path below returns default.
				if (_table != null)
				{
					return _table[x,y];
				}
				T val = default(T);
				// These checks stop out-of-range coordinates from aliasing other cells through the
				// linear index. For example, (4,0) and (0,1) both map to key 4 when size_x is 4.
				if (x < 0 || x >= size_x) return val;
				if (y < 0 || y >= size_y) return val;
                var ind = x + y * this.size_x;
                // A missing key leaves val as default(T), which is how absent cells read as zero.
                _cells.TryGetValue(ind, out val);
                return val;
			}
			set 
			{
				// quick access case
                if (_table != null)
                {
                    // After writing the table, control falls through, so the dictionary is updated
                    // too. The dictionary stays the source for serialization, enumeration and
                    // ToString.
                    _table[x,y] = value;
                }
				
				// plain treat as element case
                var ind = x + y * size_x;
					
                // Assigning default(T) removes the entry instead of storing it, which keeps the
                // dictionary holding only non-default cells.
                if (EqualityComparer<T>.Default.Equals(value, default(T)))
                {
                    _cells.Remove(ind);
                    return;
                }
                else
                {
                    _cells[ind] = value;
                }
			}
		}

        /// <summary>
        /// Return true->found or set, false-> not found or not set
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public bool TryGetValue(int x, int y, out T values)
        {
            // Matches the sparse result: a default value in the table is reported as not found,
            // just like a missing key.
            if (_table != null)
            {
                values = _table[x,y];
                if (EqualityComparer<T>.Default.Equals(values, default(T)))
                {
                    return false;
                }
                return true;
			}
			var ind = x + y * size_x;
			return _cells.TryGetValue(ind, out values);
		}

		/// <summary>
		/// A deep copy made through binary serialization
		/// </summary>
		/// <returns></returns>
		public override RubyObject deep_clone() 
		{
			return this.BinaryClone();
		}

        /// <summary>
        /// Yields the non-default cells in the half-open box [imin,imax) x [jmin,jmax). The dense
        /// path scans the box x first, then y, while the sparse path visits stored cells in
        /// dictionary order, so the output order differs between the modes.
        /// </summary>
        public IEnumerable<IndexedItem2<T>> in_range(int imin, int imax, int jmin, int jmax)
        {
            var sx = this.size_x;
            if (_table != null)
            {
                for (int i = imin; i < imax; i++)
			    {
                    for (int j = jmin; j < jmax; j++)
                    {
                        var val = _table[i,j];
                        if (!EqualityComparer<T>.Default.Equals(val, default(T)))
                        {
                            yield return new IndexedItem2<T>(i,j,_table[i,j]);
                        }
                    }
			    }
			    yield break;
            }

            foreach (var kvp in _cells)
            {
                // Decoding needs only the row stride here. Key 6 with size_x 4 gives row 1 and
                // column 2.
                int j = kvp.Key / sx;
                if (j < jmin || j >= jmax) continue;
                // we've passed the j range

                int remainder = kvp.Key - j * sx;

                int i_loc = remainder;

                if (i_loc < imin || i_loc >= imax) continue;
                // we've passed the i range

                yield return new IndexedItem2<T>(i_loc, j, kvp.Value);
            }
        }

        public int get_heap_size()
        {
            return 0;
        }

        /// <summary>
        /// Keeps dense mode on by replacing the table with a fresh all-default array instead of
        /// dropping it.
        /// </summary>
        public void Clear()
        {
			if (_cells != null)
			{
				_cells.Clear ();
			}
            if (_table != null)
            {
                _table = new T[size_x,size_y];
            }
        }

		/// <summary>
		/// Afterwards _cells is null, so members that use the dictionary throw
		/// NullReferenceException.
		/// </summary>
		public void Dispose()
		{
            _table = null;
			if (_cells != null)
			{
				_cells.Clear ();

			}
			_cells = null;

		}

		public override string ToString()
        {
            // The count comes from the dictionary, so it is the number of stored non-default
            // cells.
            return string.Format("{0} ({1},{2}) [{3} non-null elements]", GetType(), size_x, size_y, _cells.Count);
        }
	}


	/// <summary>
	/// A sparse matrix consisting of values, where a zero value is treated as no value
	/// </summary>
    [Serializable]
    public class SparseMatrix3Bin<T> : RubyObject, IMatrix3<T> where T : IBinarizable,new()
    {
        /// <summary>
        /// As in the 2D matrix, writing this field directly skips building or dropping the table.
        /// </summary>
        public bool _quick_access;
        private T[,,] _table;

        /// <summary>
        /// Keys are x + y*size_x + z*size_x*size_y. In a 4 by 3 by 2 matrix, cell (2,1,1) is stored
        /// under 2 + 4 + 12 = 18.
        /// </summary>
        Dictionary<int, T> _cells = new Dictionary<int, T>();

        public SparseMatrix3Bin()
        {
        }

        public int size_x { get; set; }
        public int size_y { get; set; }
        public int size_z { get; set; }

        public bool quick_access
        {
            get
            {
                return _quick_access;
            }
            set
            {
                _quick_access = value;
                if (_quick_access && _table == null)
                {
                    //We need to update to quick access
                    prepare_table();
                }
                else if (!_quick_access && _table != null)
                {
                    //We need to remove quick access
                    _table = null;
                }
            }
        }

        /// <summary>
        /// The parameters come in the order x bounds, y bounds, then z bounds. Every upper bound is
        /// exclusive, and the result's [0,0,0] is (minx,miny,minz).
        /// </summary>
        public T[,,] make_subtable(int minx, int miny, int maxx, int maxy, int minz, int maxz)
        {
            int len_x = maxx - minx;
            int len_y = maxy - miny;
            int len_z = maxz - minz;
            var sub_table = new T[len_x, len_y, len_z];

            if (_table != null)
            {
                for (int i = 0; i < len_x; i++)
                {
                    for (int j = 0; j < len_y; j++)
                    {

                        for (int k = 0; k < len_z; k++)
                        {
                            sub_table[i, j, k] = _table[i + minx, j + miny, k + minz];
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < len_x; i++)
                {
                    for (int j = 0; j < len_y; j++)
                    {
                        for (int k = 0; k < len_z; k++)
                        {
                            sub_table[i, j, k] = this[i + minx, j + miny, k + minz];
                        }
                    }
                }
            }
            return sub_table;
        }

        /// <summary>
        /// Copies the cells of the given z range into a new matrix
        /// </summary>
        /// <param name="z_min_inclusive"></param>
        /// <param name="z_max_exclusive"></param>
        /// <returns></returns>
        public SparseMatrix3Bin<T> make_subsparse_z(int z_min_inclusive, int z_max_exclusive)
        {
            int len_z = z_max_exclusive - z_min_inclusive;
            // The copy keeps the x and y sizes but holds only the layers in [z_min_inclusive,
            // z_max_exclusive), renumbered from 0. The copy starts with quick access off.
            var ret = new SparseMatrix3Bin<T>(size_x, size_y, len_z);
			int sizexy = this.size_x * this.size_y;

			foreach (var kvp in this._cells)
			{
				// The layer is decoded first so that cells outside the z range are skipped before
				// the rest of the key is decoded.
				int k = kvp.Key / sizexy;
                if (k >= z_max_exclusive) continue;
                if (k < z_min_inclusive) continue;

                int j = (kvp.Key - k * sizexy) / size_x;
                int i = kvp.Key - k * sizexy - j * size_x;

                k -= z_min_inclusive;

                // Re-encodes each cell with its shifted layer. In a 4 by 3 matrix, key 30 decodes
                // to (2,1,2); with z_min_inclusive = 1 it becomes key 1*12 + 1*4 + 2 = 18 in the
                // copy.
                ret._cells[k * sizexy + j* size_x + i] = kvp.Value;
			}
            return ret;
        }

        private void prepare_table()
        {
            // Absent cells stay default(T). Each stored value is placed by decoding its key
            // through with_indices.
            _table = new T[size_x, size_y, size_z];
            foreach (var it in with_indices)
            {
                _table[it.x, it.y, it.z] = it.value;
            }
        }

        public long total_size { get; set; }

        /// <summary>
        /// Slice constant y
        /// </summary>
        /// <param name="comparer_cx"></param>
        /// <param name="comparer_cy"></param>
        /// <param name="slist_cx"></param>
        /// <param name="slist_cy"></param>
        public void slice_constant_xy(IComparer<T> comparer_cx, IComparer<T> comparer_cy, out SortedSet<T>[] slist_cx, out SortedSet<T>[] slist_cy)
        {
            // Builds one sorted set per x column and one per y row, then adds every stored value
            // to the set for its x and the set for its y, ignoring z. A set keeps only one of any
            // values its comparer treats as equal.
            slist_cx = new SortedSet<T>[size_x];
            for (int i = 0; i < size_x; i++)
            {
                slist_cx[i] = new SortedSet<T>(comparer_cx);
            }
            slist_cy = new SortedSet<T>[size_y];
            for (int j = 0; j < size_y; j++)
            {
                slist_cy[j] = new SortedSet<T>(comparer_cy);
            }
            // Only the sparse representation is handled. With quick access on, the method throws
            // after the output arrays are already allocated.
            if (_table != null)
            {
                throw new NotImplementedException();
            }

            foreach (var kv in _cells)
            {
                var cell_size = size_x * size_y;

                // k is needed only to strip the layer offset. For key 30 in a 4 by 3 matrix,
                // remainder = 30 - 24 = 6, so j = 1 and i = 2.
                var k = kv.Key / cell_size;

                var remainder = kv.Key - k * cell_size;

                var j = remainder / size_x;
                var i = remainder - j * size_x;

                slist_cx[i].Add(kv.Value);
                slist_cy[j].Add(kv.Value);
            }
        }

        public void slice_constant_xy(int minx, int maxx, int miny, int maxy, IComparer<T> comparer_cx, IComparer<T> comparer_cy, out SortedSet<T>[] slist_cx, out SortedSet<T>[] slist_cy)
        {
            // In this range variant the output arrays are indexed relative to minx and miny. Cells
            // outside [minx,maxx) x [miny,maxy) are skipped.
            int len_x = maxx - minx;
            slist_cx = new SortedSet<T>[len_x];
            for (int i = 0; i < len_x; i++)
                slist_cx[i] = new SortedSet<T>(comparer_cx);

            int len_y = maxy - miny;
            slist_cy = new SortedSet<T>[len_y];
            for (int j = 0; j < len_y; j++)
                slist_cy[j] = new SortedSet<T>(comparer_cy);
            if (_table != null)
            {
                throw new NotImplementedException();
            }

            foreach (var kv in _cells)
            {
                var cell_size = size_x * size_y;

                var k = kv.Key / cell_size;

                var remainder = kv.Key - k * cell_size;

                // j is made relative to miny before its range check. With miny = 1 and remainder 6
                // in a matrix 4 wide, j = 6/4 - 1 = 0.
                var j = remainder / size_x - miny;
                if (j < 0 || j >= len_y) continue;
                // miny is added back to get the absolute row, which is subtracted out before
                // shifting by minx. Continuing the example with minx = 1, i = 6 - 4 - 1 = 1.
                var i = remainder - (j + miny) * size_x - minx;
                if (i < 0 || i >= len_x) continue;

                slist_cx[i].Add(kv.Value);
                slist_cy[j].Add(kv.Value);
            }
        }


        /// <summary>
        /// Counts dictionary entries only, that is, the cells holding non-default values.
        /// </summary>
        public int Count
        {
            get { return _cells.Count; }
        }

        public void Clear()
        {
            if (_cells != null)
            {
                _cells.Clear();
            }
            // As in the 2D matrix, dense mode stays on with a fresh all-default table.
            if (_table != null)
            {
                _table = new T[size_x, size_y, size_z];
            }
        }

        public void Dispose()
        {
            if (_cells != null)
            {
                _cells.Clear();
            }
            // After this, members that use the dictionary throw NullReferenceException.
            _cells = null;
            _table = null;
        }

        /// <summary>
        /// Simple iteration - this is a sparse matrix... the indices will not in general raster over the entire range
        /// Nulls are not returned.
        /// </summary>
        public IEnumerable<IndexedItem<T>> with_indices
        {
            get
            {
                // Each key is decoded with layer stride size_x*size_y and row stride size_x. The
                // order follows the dictionary, so the indices do not raster.
                int sxy = size_x * size_y;
                foreach (var kvp in _cells)
                {
                    int z = kvp.Key / sxy;
                    int j = (kvp.Key - z * sxy) / size_x;
                    int i = kvp.Key - z * sxy - j * size_x;

                    yield return new IndexedItem<T>(i, j, z, kvp.Value);
                }
            }
        }

        public SparseMatrix3Bin(int size_x, int size_y, int size_z)
        {
            this.size_x = size_x;
            this.size_y = size_y;
            this.size_z = size_z;

            // The product is formed from the three sizes and used by isIndexValid as the upper
            // bound on linear indices.
            this.total_size = size_x * size_y * size_z;
        }

        public bool IsCellEmpty(int x, int y, int z)
        {
            if (_table != null)
            {
                return EqualityComparer<T>.Default.Equals(_table[x, y, z], default(T));
            }
            // The dictionary never holds default values, so a missing key means the cell is empty.
            var ind = x + y * size_x + z * size_x * size_y;
            return !_cells.ContainsKey(ind);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _cells.Values.GetEnumerator();
        }

        #region IEnumerable implementation

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _cells.Values.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Keys and values are written as parallel arrays in the dictionary's matching Keys and
        /// Values order.
        /// </summary>
        public override void binary_write(BinaryWriter bw)
        {
            bw.Write(size_x);
            bw.Write(size_y);
            bw.Write(size_z);
            bw.Write(_cells.Keys.ToArray());
            bw.Write(_cells.Values.ToArray());
        }

        public override void binary_read(BinaryReader br)
        {
            _cells.Clear();

            this.size_x = br.ReadInt32();
            this.size_y = br.ReadInt32();
            this.size_z = br.ReadInt32();
            this.total_size = size_x * size_y * size_z;

            var keylist = new List<int>();
            var valueslist = new List<T>();
            br.ReadList(ref keylist);
            // Values are read back as an array of T and turned into a list, so they can be paired
            // with the keys by position.
            valueslist = br.ReadArrayOfBin<T>().ToList();

            for (int i = 0; i < keylist.Count; i++)
            {
                _cells[keylist[i]] = valueslist[i];
            }
            if (_table != null)
                prepare_table();
            
        }

        /// <summary>
        /// Indexer Syntax. E.g. myMatrix[x,y,z] = 8; val = myMatrix[x,y,z];
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public T this[int x, int y, int z]
        {
            get
            {
                if (_table != null)
                {
                    return _table[x, y, z];
                }
                // There is no bounds check in this path, so a coordinate outside its own axis can
                // land on another cell's key. For example, (4,0,0) reads the same entry as (0,1,0)
                // in a matrix 4 wide.
                var ind = x + y * size_x + z * size_x * size_y;
                T item;
                item = default(T);
                _cells.TryGetValue(ind, out item);
                return item;
            }
            set
            {
                // quick access case
                if (_table != null)
                {
                    // Control falls through after the table write, so the dictionary is updated
                    // too and both stores stay in step.
                    _table[x, y, z] = value;
                }

                var ind = x + y * size_x + z * size_x * size_y;

                // Assigning default(T) deletes the entry, so the dictionary holds only non-default
                // cells.
                if (EqualityComparer<T>.Default.Equals(value, default(T)))
                {
                    _cells.Remove(ind);
                    return;
                }
                _cells[ind] = value;

            }
        }

        /// <summary>
        /// Index NOT Safe. 
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public bool isIndexValid(int x, int y, int z)
        {
            // Compares only the combined linear index with total_size. This catches indices past
            // the end but not a coordinate outside its own axis: in a 4 by 3 by 2 matrix, (5,0,0)
            // gives 5 < 24 and passes, and negative coordinates pass too.
            return x + y * size_x + z * size_x * size_y < total_size; 
        }

        /// <summary>
        /// Return true->found or set, false-> not found or not set
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public bool TryGetValue(int x, int y, int z, out T values)
        {
            if (_table != null)
            {
                // A default value in the table is reported as not found, matching the sparse
                // path's missing key.
                values = _table[x, y, z];
                if (EqualityComparer<T>.Default.Equals(values, default(T)))
                {
                    return false;
                }
                return true;
            }
            var ind = x + y * size_x + z * size_x * size_y;
            return _cells.TryGetValue(ind, out values);
        }

        public void shift(int dx, int dy, int dz)
        {
            // Moves every stored cell by (dx,dy,dz) and drops cells that would leave the matrix.
            // The snapshot is needed because the cells must be read before Clear empties the
            // dictionary, and the dictionary cannot change while it is being enumerated.
            var thelist = this.with_indices.ToArray();
            this.Clear();
            foreach (var it in thelist)
            {
                int nx = it.x + dx;
                if (nx < 0 || nx >= size_x)
                    continue;
                int ny = it.y + dy;
                if (ny < 0 || ny >= size_y)
                    continue;
                int nz = it.z + dz;
                if (nz < 0 || nz >= size_z)
                    continue;
                // Writing through the indexer also updates the dense table, if there is one,
                // because Clear left it allocated.
                this[nx, ny, nz] = it.value;
            }
        }

        /// <summary>
        /// A deep copy made through binary serialization
        /// </summary>
        /// <returns></returns>
        public override RubyObject deep_clone()
        {
            return this.BinaryClone();
        }

        /// <summary>
        /// Covers every z layer for the given x and y window. The upper bounds are exclusive.
        /// </summary>
        public IEnumerable<IndexedItem<T>> in_range(int imin, int imax, int jmin, int jmax)
        {
            var sx = this.size_x;
            var sxy = this.size_x * this.size_y;
            if (_table != null)
            {
                for (int i = imin; i < imax; i++)
                {
                    for (int j = jmin; j < jmax; j++)
                    {
                        for (int k = 0; k < this.size_z; k++)
                        {
                            var val = _table[i, j, k];
                            if (!EqualityComparer<T>.Default.Equals(val, default(T)))
                            {
                                yield return new IndexedItem<T>(i, j, k, val);
                            }
                        }
                    }
                }
                yield break;
            }

            foreach (var kvp in _cells)
            {
                // Row and column are decoded after removing the layer offset, so the x and y
                // filters apply within each layer.
                int k = kvp.Key / sxy;
                int j = (kvp.Key - k * sxy) / sx;
                if (j < jmin || j >= jmax) continue;
                // we've passed the j range

                int remainder = kvp.Key - k * sxy - j * sx;

                int i_loc = remainder;

                if (i_loc < imin || i_loc >= imax) continue;
                // we've passed the i range
                yield return new IndexedItem<T>(i_loc, j, k, kvp.Value);
            }
        }

        /// <summary>
        /// Works like the four-argument overload but also limits z to [kmin,kmax). The layer test
        /// comes first, so cells in other layers are skipped before the row is decoded.
        /// </summary>
        public IEnumerable<IndexedItem<T>> in_range(int imin, int imax, int jmin, int jmax, int kmin, int kmax)
        {
            var sx = this.size_x;
            var sxy = this.size_x * this.size_y;
            if (_table != null)
            {
                for (int i = imin; i < imax; i++)
                {
                    for (int j = jmin; j < jmax; j++)
                    {
                        for (int k = kmin; k < kmax; k++)
                        {
                            var val = _table[i, j, k];
                            if (!EqualityComparer<T>.Default.Equals(val, default(T)))
                            {
                                yield return new IndexedItem<T>(i, j, k, val);
                            }
                        }
                    }
                }
                yield break;
            }

            foreach (var kvp in _cells)
            {
                int k = kvp.Key / sxy;
                if (k < kmin || k >= kmax) continue;

                int j = (kvp.Key - k * sxy) / sx;
                if (j < jmin || j >= jmax) continue;
                // we've passed the j range

                int remainder = kvp.Key - k * sxy - j * sx;

                int i_loc = remainder;

                if (i_loc < imin || i_loc >= imax) continue;
                // we've passed the i range
                yield return new IndexedItem<T>(i_loc, j, k, kvp.Value);
            }
        }

        /// <summary>
        /// Selects a y window that slides with depth: in layer k the window is [jmin + sj, jmax +
        /// sj), where sj = (int)(k * z_compensation), truncated toward zero. With jmin = 2, jmax =
        /// 5 and z_compensation = 0.5, layer 3 gives sj = 1 and rows 3 to 5.
        /// </summary>
        public IEnumerable<IndexedItem<T>> in_range_z_compensated(int imin, int imax, int jmin, int jmax, float z_compensation)
        {
            if (_table != null)
            {
                for (int i = imin; i < imax; i++)
                {
                    for (int k = 0; k < this.size_z; k++)
                    {
                        int sj = (int)(k * z_compensation);
                        int c = jmin + sj;
                        // Only the upper bound is clipped to size_y, which keeps the shifted
                        // window from indexing past the end of the array.
                        int cjmax = Math.Min(jmax + sj, this.size_y);
                        for (int j = c; j < cjmax; j++)
                        {
                            var val = _table[i, j, k];
                            if (!EqualityComparer<T>.Default.Equals(val, default(T)))
                            {
                                yield return new IndexedItem<T>(i, j, k, val);
                            }
                        }
                    }
                }
                yield break;
            }
            else
            {
                foreach (var kvp in _cells)
                {
                    int sxy = this.size_x * this.size_y;
                    int k = kvp.Key / sxy;
                    // The same shift is worked out for each stored cell. Decoded rows always lie
                    // inside the matrix, so this path needs no clipping.
                    int sj = (int)(k * z_compensation);
                    int j = (kvp.Key - k * sxy) / size_x;
                    if (j < jmin + sj || j >= jmax + sj)
                        continue;
                    // we've passed the j range

                    int remainder = kvp.Key - k * sxy - j * size_x;

                    int i_loc = remainder;

                    if (i_loc < imin || i_loc >= imax) continue;
                    // we've passed the i range
                    yield return new IndexedItem<T>(i_loc, j, k, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Returns the cell with its coordinates whether or not it is set. An empty cell comes back
        /// with default(T) as its value.
        /// </summary>
        public IndexedItem<T> get_indexed(int i, int j, int k)
        {
            if (_table != null)
            {
                return new IndexedItem<T>(i, j, k, _table[i, j, k]);
            }
            return new IndexedItem<T>(i, j, k, this[i, j, k]);
        }


        public int get_heap_size()
        {
            return 0;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1},{2},{3}) [{4} non-null elements]", GetType(), size_x, size_y, size_z, _cells.Count);
        }
    }

}
