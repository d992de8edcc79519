/*
 * Keeps a sparse 2D grid in a dictionary keyed by the row-major flat index x + y * size_x, and
 * each entry stores its own coordinates beside the value so enumeration yields positioned cells
 * directly. Enabling quick_access builds a dense array mirror from the dictionary. While the
 * mirror exists, the indexer setter updates both stores, and reads, emptiness checks and range
 * queries go to the array. Storing the default value removes the dictionary entry, so the
 * dictionary holds only non-default cells. Serialization writes the sizes, then the keys, then the
 * values, and reading rebuilds the entries by pairing them in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace PELRILOR.Base
{
	// Like Matrix2 but we keep the objects up to date in a dictionary, instead of
	// querying the object when we get something.

	// This allows direct access to the cells via the enumerator,
	// at the cost of an additional storage-item in each matrix cell.

	public class Matrix2Fast<T> : RubyObject, IMatrix2<T> 
	{
		// Replaces the dictionary with a table for quick access.
		// This function sets the bool.
		public bool _quick_access;
		/// <summary>
		/// Turning this on copies every dictionary cell into a fresh array. Turning it off drops
		/// the array, and all lookups then fall back to the dictionary.
		/// </summary>
		public bool quick_access { get { return _quick_access; } set {
				_quick_access = value;
				if (_quick_access && _table == null){
					prepare_table ();
				}else if (!_quick_access && _table != null){
					_table = null;
				}
			} }
		T[,] _table;
		void prepare_table() {
			// The array takes its dimensions from size_x and size_y at the moment of the call, so
			// the sizes must be set before quick access is enabled.
			this._table = new T[this.size_x, this.size_y];
			foreach (var item in this.with_indices) {
				this._table [item.x, item.y] = item.value;
			}
		}

		public int get_heap_size ()
		{
			return 0;
		}
		public int size_x { get; set; }
		public int size_y { get; set; }

		public long total_size { get; set;}

		Dictionary<int, IndexedItem2<T>> _cells = new Dictionary<int, IndexedItem2<T>> ();

		/// <summary>
		/// Cells come out in dictionary order, not grid order.
		/// </summary>
		public IEnumerable<IndexedItem2<T>> with_indices { get { return _cells.Values; } }

		public Matrix2Fast() {}

		public Matrix2Fast(int size_x, int size_y){
			this.size_x = size_x;
			this.size_y = size_y;
			this.total_size = size_x * size_y;
		}

		public bool IsCellEmpty (int x, int y){
			if (this._table != null) {
				return object.Equals (_table [x, y], default(T));
			}
			// Row-major flat index: x=2, y=1 on a width of 4 gives 2 + 1*4 = 6.
			int index = x + y * this.size_x;
			return !_cells.ContainsKey (index);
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

			// Keys and values are both taken from the same unchanged dictionary, so the i-th key
			// matches the i-th value; binary_read relies on this pairing.
			bw.Write (new List<int>(this._cells.Keys));
			bw.Write (new List<T>(this));
		}

		public override void binary_read (BinaryReader br)
		{
			_cells.Clear ();
			this.size_x = br.ReadInt32 ();
			this.size_y = br.ReadInt32 ();

			var indices = new List<int> ();
			var cells = new List<T> ();
			br.ReadList (ref indices);
			br.ReadList (ref cells);
			for (int i = 0; i < indices.Count; i++) {
				var index = indices [i]; 
				// Coordinates are recovered from the flat index: 6 on a width of 4 gives x = 6 % 4
				// = 2 and y = 6 / 4 = 1.
				_cells [index] = new IndexedItem2<T> (
					index % this.size_x,
					index / this.size_x,
					cells [i]);
			}
			// Rebuilds the mirror with the newly read sizes so it reflects the loaded cells.
			if (_table != null) {
				prepare_table ();
			}
		}

		public T this[int x, int y] { 
			get { 
				if (_table != null) {
					return _table [x, y];
				}
				var index = x + y * this.size_x;
				IndexedItem2<T> indexed_item = null;
				this._cells.TryGetValue (index, out indexed_item);
				if (indexed_item == null) {
					return default(T);
				}
				return indexed_item.value;
			}
			set { 
				// The dictionary is updated as well, so switching quick access off later loses
				// nothing.
				if (_table != null) {
					_table [x, y] = value;
				}
				var index = x + y * size_x;

				// Storing the default value deletes the entry rather than keeping it, which keeps
				// the dictionary sparse and keeps IsCellEmpty consistent in both modes.
				if (EqualityComparer<T>.Default.Equals (value, default(T))) {
					this._cells.Remove (index);
				} else {
					_cells [index] = new IndexedItem2<T> (x, y, value);
				}
			}
		}

		public override RubyObject deep_clone ()
		{
			return this.BinaryClone ();
		}

		public IEnumerable<IndexedItem2<T>> in_range (int imin, int imax, int jmin, int jmax)
		{
			// The bounds are clamped to the grid.
			imin = Math.Max (imin, 0);
			jmin = Math.Max (jmin, 0);
			imax = Math.Min (imax, this.size_x);
			jmax = Math.Min (jmax, this.size_y);
			// With the array, every cell of the clamped rectangle is scanned and the stored item
			// is fetched by its flat index. Without it, every stored cell is filtered, so the cost
			// follows the number of stored cells rather than the area.
			if (this._table != null) {
				for (int i = imin; i < imax; i++) {
					for (int j = jmin; j < jmax; j++) {
						var item = this._table [i, j];
						if (!object.Equals (item, default(T))) {
							yield return this._cells[i + j * this.size_x];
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

		public void Clear ()
		{
			if (_table != null) {
				// The array is replaced by a default-filled one of the same size rather than
				// dropped, so quick access stays on.
				_table = new T[size_x, size_y];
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
			this._cells = null;
		}
	}
}
