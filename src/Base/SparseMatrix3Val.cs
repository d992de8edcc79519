/*
 * Stores a 3D grid sparsely, keeping only non-default cells in a dictionary keyed by the flat
 * index x + y*size_x + z*size_x*size_y. Turning on quick_access adds a dense array filled from the
 * dictionary; reads then use the array, and writes go to both. Range queries, shifting and
 * sub-copies decode keys back into coordinates. binary_write and binary_read persist the sizes,
 * keys and values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELRILOR.Base
{
	[Serializable]
	public class SparseMatrix3Val<T> : RubyObject, IMatrix3<T>, IEnumerable<T>, IEnumerable, IHeapSizable
	{
		/// <summary>
		/// Writing this field directly skips the property logic, so no dense array is built or
		/// dropped.
		/// </summary>
		public bool _quick_access;
		private T[,,] _table;
		/// <summary>
		/// The indexer keeps this invariant: no entry holds default(T), so a missing key and an
		/// empty cell mean the same thing.
		/// </summary>
		private Dictionary<int, T> _cells = new Dictionary<int, T>();

		public SparseMatrix3Val()
		{
		}

		public SparseMatrix3Val(int size_x, int size_y, int size_z)
		{
			this.size_x = size_x;
			this.size_y = size_y;
			this.size_z = size_z;
			// total_size is x*y*z, the bound that isIndexValid compares flat indices against.
			total_size = size_x * size_y * size_z;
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
			// Enabling builds _table from the dictionary only when none exists yet; disabling
			// releases it.
			set
			{
				_quick_access = value;
				if (_quick_access && _table == null)
				{
					prepare_table();
					return;
				}
				if (!_quick_access && _table != null)
				{
					_table = null;
				}
			}
		}

		/// <summary>
		/// Max bounds are exclusive, so width = maxx - minx. Reads use the dense array when it is
		/// present; otherwise they go through the indexer, which yields default(T) for absent
		/// cells.
		/// </summary>
		public T[,,] make_subtable(int minx, int miny, int maxx, int maxy, int minz, int maxz)
		{
			int width = maxx - minx;
			int height = maxy - miny;
			int depth = maxz - minz;
			T[,,] result = new T[width, height, depth];
			if (_table != null)
			{
				for (int x = 0; x < width; x++)
				{
					for (int y = 0; y < height; y++)
					{
						for (int z = 0; z < depth; z++)
						{
							result[x, y, z] = _table[x + minx, y + miny, z + minz];
						}
					}
				}
			}
			else
			{
				for (int x = 0; x < width; x++)
				{
					for (int y = 0; y < height; y++)
					{
						for (int z = 0; z < depth; z++)
						{
							result[x, y, z] = this[x + minx, y + miny, z + minz];
						}
					}
				}
			}
			return result;
		}

		public SparseMatrix3Val<T> make_subsparse_z(int z_min_inclusive, int z_max_exclusive)
		{
			int depth = z_max_exclusive - z_min_inclusive;
			SparseMatrix3Val<T> result = new SparseMatrix3Val<T>(size_x, size_y, depth);
			// Keys are decoded with the full layer size. The result keeps size_x and size_y, so
			// only z moves, e.g. z_min 2 moves a cell at z 5 to z 3.
			int layer = size_x * size_y;
			foreach (KeyValuePair<int, T> cell in _cells)
			{
				int z = cell.Key / layer;
				if (z < z_max_exclusive && z >= z_min_inclusive)
				{
					int y = (cell.Key - z * layer) / size_x;
					int x = cell.Key - z * layer - y * size_x;
					z -= z_min_inclusive;
					result._cells[z * layer + y * size_x + x] = cell.Value;
				}
			}
			return result;
		}

		private void prepare_table()
		{
			_table = new T[size_x, size_y, size_z];
			foreach (IndexedItem<T> item in with_indices)
			{
				_table[item.x, item.y, item.z] = item.value;
			}
		}

		public long total_size { get; set; }

		public int Count
		{
			get
			{
				return _cells.Count;
			}
		}

		public void Clear()
		{
			if (_cells != null)
			{
				_cells.Clear();
			}
			if (_table != null)
			{
				// An enabled dense array is replaced by an empty one of the same size, so quick
				// access stays on.
				_table = new T[size_x, size_y, size_z];
			}
		}

		public void Dispose()
		{
			if (_cells != null)
			{
				_cells.Clear();
			}
			// With _cells null, any later read or write of the matrix fails, so the matrix must
			// not be used after this call.
			_cells = null;
			_table = null;
		}

		public IEnumerable<IndexedItem<T>> with_indices
		{
			get
			{
				// Decoding example on a 4x3x2 grid: key 21 gives layer 12, z = 21/12 = 1, y =
				// (21-12)/4 = 2 and x = 21-12-8 = 1, which is cell (1,2,1).
				int layer = size_x * size_y;
				foreach (KeyValuePair<int, T> cell in _cells)
				{
					int z = cell.Key / layer;
					int y = (cell.Key - z * layer) / size_x;
					int x = cell.Key - z * layer - y * size_x;
					yield return new IndexedItem<T>(x, y, z, cell.Value);
				}
			}
		}

		public bool IsCellEmpty(int x, int y, int z)
		{
			if (_table != null)
			{
				// Both paths agree because the setter never stores default(T) in the dictionary.
				return EqualityComparer<T>.Default.Equals(_table[x, y, z], default(T));
			}
			int index = x + y * size_x + z * size_x * size_y;
			return !_cells.ContainsKey(index);
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Enumerates only the stored non-default values, in dictionary order and without
			// coordinates.
			return _cells.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _cells.Values.GetEnumerator();
		}

		public override void binary_write(BinaryWriter bw)
		{
			bw.Write(size_x);
			bw.Write(size_y);
			bw.Write(size_z);
			// Keys and values are written as two separate arrays, which binary_read pairs back up
			// by position.
			BinaryExtensions.Write<int>(bw, _cells.Keys.ToArray());
			BinaryExtensions.Write<T>(bw, _cells.Values.ToArray());
		}

		public override void binary_read(BinaryReader br)
		{
			// The dictionary is reloaded; an existing dense array is rebuilt from the loaded data.
			_cells.Clear();
			size_x = br.ReadInt32();
			size_y = br.ReadInt32();
			size_z = br.ReadInt32();
			total_size = size_x * size_y * size_z;
			List<int> keys = new List<int>();
			List<T> values = new List<T>();
			BinaryExtensions.ReadList<int>(br, ref keys);
			BinaryExtensions.ReadList<T>(br, ref values);
			if (keys != null && values != null)
			{
				for (int i = 0; i < keys.Count; i++)
				{
					_cells[keys[i]] = values[i];
				}
			}
			if (_table != null)
				prepare_table();
		}

		public T this[int x, int y, int z]
		{
			get
			{
				if (_table != null)
				{
					return _table[x, y, z];
				}
				int index = x + y * size_x + z * size_x * size_y;
				T value = default(T);
				_cells.TryGetValue(index, out value);
				return value;
			}
			set
			{
				// The dense array is updated first and the dictionary second, so the two stay in
				// step. Assigning default(T) removes the entry instead of storing it.
				if (_table != null)
				{
					_table[x, y, z] = value;
				}
				int index = x + y * size_x + z * size_x * size_y;
				if (EqualityComparer<T>.Default.Equals(value, default(T)))
				{
					_cells.Remove(index);
					return;
				}
				_cells[index] = value;
			}
		}

		public bool isIndexValid(int x, int y, int z)
		{
			// Only the flat index is compared: on a 4x3x2 grid, (3,2,1) gives 3 + 8 + 12 = 23 <
			// 24, so the result is true.
			return x + y * size_x + z * size_x * size_y < total_size;
		}

		public bool TryGetValue(int x, int y, int z, out T values)
		{
			if (_table != null)
			{
				values = _table[x, y, z];
				// On the dense path a stored default(T) counts as not found, which matches the
				// dictionary path, where defaults are never present.
				return !EqualityComparer<T>.Default.Equals(values, default(T));
			}
			int index = x + y * size_x + z * size_x * size_y;
			return _cells.TryGetValue(index, out values);
		}

		public void shift(int dx, int dy, int dz)
		{
			// The snapshot is needed because with_indices reads _cells lazily and Clear empties
			// it. Cells moved past any edge are dropped, e.g. dx = 1 on size_x 4 loses x = 3.
			IndexedItem<T>[] items = with_indices.ToArray();
			Clear();
			foreach (IndexedItem<T> item in items)
			{
				int x = item.x + dx;
				if (x >= 0 && x < size_x)
				{
					int y = item.y + dy;
					if (y >= 0 && y < size_y)
					{
						int z = item.z + dz;
						if (z >= 0 && z < size_z)
						{
							this[x, y, z] = item.value;
						}
					}
				}
			}
		}

		public override RubyObject deep_clone()
		{
			return BinaryExtensions.BinaryClone<SparseMatrix3Val<T>>(this);
		}

		/// <summary>
		/// i ranges over x and j over y, both max-exclusive, across all z. The dense path indexes
		/// the array directly, so the ranges must lie inside the grid. The sparse path scans every
		/// entry, filters it and yields in dictionary order.
		/// </summary>
		public IEnumerable<IndexedItem<T>> in_range(int imin, int imax, int jmin, int jmax)
		{
			if (_table != null)
			{
				for (int i = imin; i < imax; i++)
				{
					for (int j = jmin; j < jmax; j++)
					{
						for (int k = 0; k < size_z; k++)
						{
							T value = _table[i, j, k];
							if (!EqualityComparer<T>.Default.Equals(value, default(T)))
							{
								yield return new IndexedItem<T>(i, j, k, _table[i, j, k]);
							}
						}
					}
				}
			}
			else
			{
				foreach (KeyValuePair<int, T> cell in _cells)
				{
					int z = cell.Key / (size_x * size_y);
					int y = (cell.Key - z * (size_x * size_y)) / size_x;
					if (y >= jmin && y < jmax)
					{
						int x = cell.Key - z * (size_x * size_y) - y * size_x;
						if (x >= imin && x < imax)
						{
							yield return new IndexedItem<T>(x, y, z, cell.Value);
						}
					}
				}
			}
		}

		/// <summary>
		/// Works like the four-argument form, with k also limiting z.
		/// </summary>
		public IEnumerable<IndexedItem<T>> in_range(int imin, int imax, int jmin, int jmax, int kmin, int kmax)
		{
			if (_table != null)
			{
				for (int i = imin; i < imax; i++)
				{
					for (int j = jmin; j < jmax; j++)
					{
						for (int k = kmin; k < kmax; k++)
						{
							T value = _table[i, j, k];
							if (!EqualityComparer<T>.Default.Equals(value, default(T)))
							{
								yield return new IndexedItem<T>(i, j, k, _table[i, j, k]);
							}
						}
					}
				}
			}
			else
			{
				foreach (KeyValuePair<int, T> cell in _cells)
				{
					int z = cell.Key / (size_x * size_y);
					if (z >= kmin && z < kmax)
					{
						int y = (cell.Key - z * (size_x * size_y)) / size_x;
						if (y >= jmin && y < jmax)
						{
							int x = cell.Key - z * (size_x * size_y) - y * size_x;
							if (x >= imin && x < imax)
							{
								yield return new IndexedItem<T>(x, y, z, cell.Value);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// For each layer z, the y window shifts by (int)(z * z_compensation), truncated toward
		/// zero. With 0.5, layer 3 gives offset 1 and the y range [jmin+1, jmax+1). The dense path
		/// also caps the upper y bound at size_y.
		/// </summary>
		public IEnumerable<IndexedItem<T>> in_range_z_compensated(int imin, int imax, int jmin, int jmax, float z_compensation)
		{
			if (_table != null)
			{
				for (int i = imin; i < imax; i++)
				{
					for (int k = 0; k < size_z; k++)
					{
						int offset = (int)(k * z_compensation);
						int cjmin = jmin + offset;
						for (int cjmax = Math.Min(jmax + offset, size_y), j = cjmin; j < cjmax; j++)
						{
							T value = _table[i, j, k];
							if (!EqualityComparer<T>.Default.Equals(value, default(T)))
							{
								yield return new IndexedItem<T>(i, j, k, _table[i, j, k]);
							}
						}
					}
				}
			}
			else
			{
				foreach (KeyValuePair<int, T> cell in _cells)
				{
					int z = cell.Key / (size_x * size_y);
					int offset = (int)(z * z_compensation);
					int y = (cell.Key - z * (size_x * size_y)) / size_x;
					if (y >= jmin + offset && y < jmax + offset)
					{
						int x = cell.Key - z * (size_x * size_y) - y * size_x;
						if (x >= imin && x < imax)
						{
							yield return new IndexedItem<T>(x, y, z, cell.Value);
						}
					}
				}
			}
		}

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
