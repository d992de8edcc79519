/*
 * Does for a 3D grid what Matrix2Fast does for 2D: a dictionary keyed by x + y * size_x + z *
 * size_x * size_y holds only non-default cells with their coordinates, and an optional dense array
 * mirror built by quick_access serves reads. It adds a typed TryGetValue and box extraction into a
 * plain array. It also has two rectangle queries over x and y that include every z layer; one of
 * them shifts the y window by an amount that grows with z. Serialization writes the three sizes,
 * the keys and the values in matching order, and reading decodes each key back into x, y and z.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace PELRILOR.Base
{
	// Like Matrix2Fast but for 3D.

	public class Matrix3Fast<T> : RubyObject, IMatrix3<T> 
	{
		T[,,] _table;
		public bool _quick_access;
		/// <summary>
		/// Enabling copies every stored cell into a new array, and disabling drops it, after which
		/// only the dictionary is consulted.
		/// </summary>
		public bool quick_access { get { return _quick_access; } set {
				_quick_access = value;
				if (_quick_access && _table == null){
					prepare_table ();
				}else if (!_quick_access && _table != null){
					_table = null;
				}
			} }

		/// <summary>
		/// Copies the half-open box [minx,maxx) x [miny,maxy) x [minz,maxz) into a new array whose
		/// origin is the min corner; note the z bounds come last. For example, minx=2 and maxx=5
		/// give sx=3, and subtable[0,..] holds grid x=2.
		/// </summary>
		public T[,,] make_subtable(int minx, int miny, int maxx, int maxy, int minz, int maxz){
			int sx = maxx - minx;
			int sy = maxy - miny;
			int sz = maxz - minz;
			var subtable = new T[sx,sy,sz];
			if (this._table != null) {
				for (int x = 0; x < sx; x++) {
					for (int y = 0; y < sy; y++) {
						for (int z = 0; z < sz; z++) {
							subtable [x, y, z] = this._table [x + minx, y + miny, z + minz];
						}
					}
				}
			} else {
				for (int x = 0; x < sx; x++) {
					for (int y = 0; y < sy; y++) {
						for (int z = 0; z < sz; z++) {
							// Without the mirror each cell goes through the indexer, so absent
							// cells arrive as default.
							subtable [x, y, z] = this [x + minx, y + miny, z + minz];
						}
					}
				}
			}
			return subtable;
		}

		void prepare_table() {
			// Uses the sizes at call time, so they must be set before quick access is enabled.
			this._table = new T[this.size_x, this.size_y, this.size_z];
			foreach (var item in this.with_indices) {
				this._table [item.x, item.y, item.z] = item.value;
			}
		}
		public int size_x { get; set; }
		public int size_y { get; set; }
		public int size_z { get; set; }

		public long total_size { get; set;}

		Dictionary<int, IndexedItem<T>> _cells = new Dictionary<int, IndexedItem<T>> ();

		public IEnumerable<IndexedItem<T>> with_indices { get { return _cells.Values; } }

		public Matrix3Fast() {}

		public Matrix3Fast(int size_x, int size_y, int size_z){
			this.size_x = size_x;
			this.size_y = size_y;
			this.size_z = size_z;
			// For example, a 4x3x2 grid gives 24. The product is computed in int and then widened.
			this.total_size = size_x * size_y * size_z;
		}

		public bool IsCellEmpty (int x, int y, int z){
			if (this._table != null) {
				return object.Equals (_table [x, y, z], default(T));
			}
			// Flat index example on a 4x3 layer: x=1, y=2, z=1 gives 1 + 8 + 12 = 21.
			int index = x + y * this.size_x + z * this.size_x * this.size_y;
			return !_cells.ContainsKey (index);
		}

		/// <summary>
		/// Both modes report false for an empty cell. In table mode a stored default counts as
		/// empty, and on a miss the out value is default.
		/// </summary>
		public bool TryGetValue(int x, int y, int z, out T values){
			if (this._table != null) {
				values = this._table [x, y, z];
				if (object.Equals (values, default(T))) {
					return false;
				}
				return true;
			}
			var index = x + y * this.size_x + z * this.size_x * this.size_y;
			bool rc;
			IndexedItem<T> ret;
			rc = _cells.TryGetValue (index, out ret);
			values = rc ? ret.value : default(T);
			return rc;
		}

		public IEnumerator<T> GetEnumerator ()
		{
			foreach (var item in _cells.Values) {
				yield return item.value;
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
		{
			foreach (var item in _cells.Values) {
				yield return item.value;
			}
		}

		public override void binary_write (BinaryWriter bw)
		{
			// Write the size.
			bw.Write (this.size_x);
			bw.Write (this.size_y);
			bw.Write (this.size_z);

			// Keys and values come from the same dictionary in the same order, and binary_read
			// pairs them by position.
			bw.Write (new List<int>(this._cells.Keys));
			bw.Write (new List<T>(this));
		}

		public override void binary_read (BinaryReader br)
		{
			_cells.Clear ();
			this.size_x = br.ReadInt32 ();
			this.size_y = br.ReadInt32 ();
			this.size_z = br.ReadInt32 ();
			// total_size is recomputed from the sizes just read, since it is not part of the
			// stream.
			this.total_size = this.size_x * this.size_y * this.size_z;

			var indices = new List<int> ();
			var cells = new List<T> ();
			br.ReadList (ref indices);
			br.ReadList (ref cells);
			for (int i = 0; i < indices.Count; i++) {
				var index = indices [i]; 
				// Recover the coordinates from the flat index.
				var z = index / (this.size_x * this.size_y);
				var y = (index - z * (this.size_x * this.size_y)) / this.size_x;
				var x = index - z * (this.size_x * this.size_y) - y * this.size_x;
				_cells [index] = new IndexedItem<T> (x, y, z, cells [i]);
			}
			if (this._table != null) {
				prepare_table ();
			}
		}

		public T this[int x, int y, int z] { 
			get { 
				if (this._table != null) {
					return _table [x, y, z];
				}
				var index = x + y * this.size_x + z * this.size_x * this.size_y;
				IndexedItem<T> indexed_item = null;
				if (!this._cells.TryGetValue (index, out indexed_item)) {
					return default(T);
				}
				return indexed_item.value;
			}
			set { 
				if (_table != null) {
					// The dictionary is also updated below, so the two stores stay in step.
					_table [x, y, z] = value;
				}
				var index = x + y * size_x + z * size_x * size_y;

				// A default value removes the entry, keeping only non-default cells.
				if (EqualityComparer<T>.Default.Equals (value, default(T))) {
					this._cells.Remove (index);
				} else {
					_cells [index] = new IndexedItem<T> (x, y, z, value);
				}
			}
		}

		public bool isIndexValid (int x, int y, int z)
		{
			// Only the combined flat index is compared with total_size, so on a 4x3x2 grid x=5,
			// y=0, z=0 gives 5 < 24 and counts as valid.
			return x + y * this.size_x + z * this.size_x * this.size_y < this.total_size;
		}

		public override RubyObject deep_clone ()
		{
			return this.BinaryClone ();
		}

		public IEnumerable<IndexedItem<T>> in_range (int imin, int imax, int jmin, int jmax)
		{
			// The x and y bounds are clamped to the grid, and every z layer is included.
			imin = Math.Max (0, imin);
			jmin = Math.Max (0, jmin);
			imax = Math.Min (imax, this.size_x);
			jmax = Math.Min (jmax, this.size_y);
			if (this._table != null) {
				for (int x = imin; x < imax; x++) {
					for (int y = jmin; y < jmax; y++) {
						for (int z = 0; z < this.size_z; z++) {
							var item = this._table [x, y, z];
							if (!object.Equals (item, default(T))) {
								var index = x + y * this.size_x + z * this.size_x * this.size_y;
								yield return this._cells[index];
							}
						}
					}
				}
			} else {
				foreach (var item in this._cells.Values) {
					if (item.y >= jmin && item.y < jmax && item.x >= imin && item.x < imax) {
						yield return item;
					}
				}
			}
		}

		/// <summary>
		/// For each layer the y window is shifted by (int)(z * z_compensation), truncated. With
		/// z_compensation 0.5 and z=3, comp is 1, so jmin 2 and jmax 6 become 3 and 7.
		/// </summary>
		public IEnumerable<IndexedItem<T>> in_range_z_compensated (int imin, int imax, int jmin, int jmax, float z_compensation)
		{
			// Here both ends of each range are clamped to the grid, as in in_range.
			imin = Math.Max (0, imin);
			imax = Math.Min (this.size_x, imax);
			jmin = Math.Max (0, jmin);
			jmax = Math.Min (this.size_y, jmax);
			if (this._table != null) {
				for (int i = imin; i < imax; i++) {
					for (int z = 0; z < this.size_z; z++) {
						int comp = (int)((float)(z) * z_compensation);
						int new_jmin = jmin + comp;
						// In the array path only the upper end is clamped after the shift. The
						// dictionary path below compares against the shifted bounds directly.
						int new_jmax = Math.Min (jmax + comp, this.size_y);
						for (int j = new_jmin; j < new_jmax; j++) {
							var item = this._table [i, j, z];
							if (!object.Equals (item, default(T))) {
								var index = i + j * this.size_x + z * this.size_x * this.size_y;
								yield return this._cells [index];
							}
						}
					}
				}
			} else {
				foreach (var item in this._cells.Values) {
					int comp = (int)((float)(item.z) * z_compensation);
					if (item.y >= jmin + comp && item.y < jmax + comp && item.x >= imin && item.x < imax) {
						yield return item;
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
			if (_table != null) {
				// The mirror is kept at the same size but emptied, so quick access stays on.
				_table = new T[size_x, size_y, size_z];
			}
			if (this._cells != null) {
				this._cells.Clear ();
			}
		}

		public void Dispose ()
		{
			this._table = null;
			if (this._cells != null) {
				this._cells.Clear ();
			}
			// Clear and Dispose check _cells for null, so a repeated Dispose leaves the dictionary
			// alone.
			this._cells = null;
		}
	}
}
