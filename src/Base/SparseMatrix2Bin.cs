/*
 * Keeps a sparse 2D grid whose dictionary maps the row-major flat index x + y * size_x straight to
 * the value, without stored coordinates. Coordinates are recomputed from the key whenever
 * positioned cells are enumerated. As in the other matrices, quick_access builds a dense array
 * mirror, the setter writes both stores, and a default value removes the dictionary entry. Values
 * are serialized through WriteArrayOfBin and ReadArrayOfBin, with the key list written first and
 * the two lists paired by position on reading.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PELRILOR.Base
{
    [Serializable]
	public class SparseMatrix2Bin<T> : RubyObject, IMatrix2<T>
		where T : IBinarizable, new()
	{
        // Replaces the dictionary with a table for quick access.
        // This function sets the bool.
        public bool _quick_access;
        public bool quick_access
        {
            get { return _quick_access; }
            set
            {
                _quick_access = value;
                // Enabling copies the cells into a fresh array, and disabling drops it so lookups
                // use the dictionary again.
                if (_quick_access && _table == null)
                {
                    prepare_table();
                }
                else if (!_quick_access && _table != null)
                {
                    _table = null;
                }
            }
        }
        T[,] _table;
        public T[,] make_subtable(int minx, int miny, int maxx, int maxy)
        {
            // Extracts the half-open box [minx,maxx) x [miny,maxy) with its origin at the min
            // corner. For example, minx=1 and maxx=4 give a width of 3.
            int sx = maxx - minx;
            int sy = maxy - miny;
            var subtable = new T[sx, sy];
            if (this._table != null)
            {
                for (int x = 0; x < sx; x++)
                {
                    for (int y = 0; y < sy; y++)
                    {
                        subtable[x, y] = this._table[x + minx, y + miny];
                    }
                }
            }
            else
            {
                for (int x = 0; x < sx; x++)
                {
                    for (int y = 0; y < sy; y++)
                    {
                        // The indexer returns default for coordinates outside the grid, so in this
                        // path a box extending past the edge is padded with default. The array
                        // path above indexes directly and has no such handling.
                        subtable[x, y] = this[x + minx, y + miny];
                    }
                }
            }
            return subtable;
        }
        void prepare_table()
        {
            // Built from with_indices, so keys whose row falls outside size_y are not copied.
            this._table = new T[this.size_x, this.size_y];
            foreach (var item in this.with_indices)
            {
                this._table[item.x, item.y] = item.value;
            }
        }

		public int size_x { get; set; }
		public int size_y { get; set; }

		public long total_size { get; set;}

		public Dictionary<int, T> _cells = new Dictionary<int, T> ();

		public System.Collections.Generic.IEnumerable<IndexedItem2<T>> with_indices { get { 
				foreach (var item in _cells) {
					// Key decoding: 10 on a width of 4 gives y = 2 and x = 10 - 8 = 2. A key whose
					// row is at or past size_y is skipped.
					int y = item.Key / this.size_x;
					if (y < this.size_y) {
						int x = item.Key - y * this.size_x;
						yield return new IndexedItem2<T>(x, y, item.Value);
					}
				}
		} }

		public SparseMatrix2Bin() {}

		public SparseMatrix2Bin(int size_x, int size_y){
			this.size_x = size_x;
			this.size_y = size_y;
			this.total_size = size_x * size_y;
		}

		public bool IsCellEmpty (int x, int y){
			if (this._table != null) {
				return object.Equals (_table [x, y], default(T));
			}
			int index = x + y * this.size_x;
			return !_cells.ContainsKey (index);
		}

		public System.Collections.Generic.IEnumerator<T> GetEnumerator ()
		{
			// Yields bare values in dictionary order, without coordinates.
			return this._cells.Values.GetEnumerator ();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
		{
			return this._cells.Values.GetEnumerator ();
		}

		public override void binary_write (BinaryWriter bw)
		{
			// Write the size.
			bw.Write (this.size_x);
			bw.Write (this.size_y);

			// Keys are written before values, in the same dictionary order, which binary_read
			// relies on.
			bw.Write (new List<int> (this._cells.Keys));
			bw.WriteArrayOfBin (_cells.Values);
		}

		public override void binary_read (BinaryReader br)
		{
			_cells.Clear ();
			this.size_x = br.ReadInt32 ();
			this.size_y = br.ReadInt32 ();
			// total_size is recomputed from the sizes just read.
			this.total_size = this.size_x * this.size_y;
			var keys = new List<int> ();
			br.ReadList (ref keys);
			var values = br.ReadArrayOfBin<T> ();
			for (int i = 0; i < keys.Count; i++) {
				var index = keys [i]; 
				_cells [index] = values [i];
			}
			// Rebuilds the mirror from the loaded cells when quick access is on.
			if (_table != null)
				prepare_table ();
		}

		public T this[int x, int y] { 
			get { 
                if (this._table != null){
                    return _table[x, y];
                }
                T ret = default(T);
                // Only the dictionary path guards the range and returns default for coordinates
                // outside the grid.
                if (x < 0 || x >= size_x)
                {
                    return ret;
                }
                if (y < 0 || y >= size_y)
                {
                    return ret;
                }
				var index = x + y * this.size_x;
				this._cells.TryGetValue(index, out ret);
				return ret;
			}
			set { 
                if (_table != null)
                {
                    _table[x, y] = value;
                }
                var index = x + y * size_x;

				// Storing default deletes the entry, so the dictionary holds only non-default
				// values.
				if (EqualityComparer<T>.Default.Equals (value, default(T))) {
					this._cells.Remove (index);
				} else {
					_cells [index] = value;
				}
			}
		}

		public bool TryGetValue(int x, int y, out T values){
			// In table mode a default value reports false, matching a missing key in dictionary
			// mode.
			if (this._table != null) {
				values = this._table [x, y];
				if (object.Equals (values, default(T))) {
					return false;
				}
				return true;
			}
			var index = x + y * this.size_x;
			return _cells.TryGetValue (index, out values);
		}

		public override RubyObject deep_clone ()
		{
			return this.BinaryClone ();
		}

		public IEnumerable<IndexedItem2<T>> in_range (int imin, int imax, int jmin, int jmax)
		{
            // Bounds are used as given, with no clamping. The array path indexes every (i, j) in
            // the rectangle, while the dictionary path only filters stored keys.
            if (_table != null)
            {
                for (int i = imin; i < imax; i++)
                {
                    for (int j = jmin; j < jmax; j++)
                    {
                        var value = _table[i, j];
                        if (!object.Equals(value, default(T)))
                        {
                            // Positioned items are created on the fly here because the dictionary
                            // stores bare values.
                            yield return new IndexedItem2<T>(i, j, _table[i, j]);
                        }
                    }
                }
            }
            else
            {
                foreach (var item in _cells)
                {
                    
                    // The row is decoded first so whole rows outside [jmin,jmax) are rejected
                    // before x is computed.
                    int y = item.Key / size_x;
                    if (y >= jmin && y < jmax)
                    {
                        int x = item.Key - y * size_x;
                        if (x >= imin && x < imax)
                        {
                            yield return new IndexedItem2<T>(x, y, item.Value);
                        }
                    }
                }
            }
		}

		public int get_heap_size ()
		{
			return 0;
		}

		public void Clear ()
		{
			if (this._cells != null) {
				this._cells.Clear ();
			}
            if (_table != null)
            {
                // The mirror is emptied at the same size, so quick access stays on.
                _table = new T[size_x, size_y];
            }
		}

		public void Dispose ()
		{
            _table = null;
			if (this._cells != null) {
				this._cells.Clear ();
			}
			this._cells = null;
		}
		public override string ToString ()
		{
			// The element count is the number of dictionary entries, which are the non-default
			// cells.
			return string.Format ("{0} ({1},{2}) [{3} non-null elements]", this.GetType (), this.size_x, this.size_y, this._cells.Count);
		}
	}
}
