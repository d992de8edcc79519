/*
 * RList extends List<T> with Ruby-style behaviour: forgiving indexing (negative indices, default
 * on out-of-range reads, padding on writes), an optional capacity-bound mode for unshift, and many
 * helpers that return new lists instead of changing this one. Binary persistence goes through the
 * BinaryWriter and BinaryReader value-array extensions, and Count can be assigned to truncate the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PELRILOR.Base
{
	[Serializable]
	public class RList<T> : List<T>, ICollection<T>, IBinarizable, IHeapSizable
	{
		/// <summary>
		/// Only unshift reads this flag; the RList(int, bool) constructor sets it together with the
		/// capacity it limits.
		/// </summary>
		public bool @fixed;

		public RList():base() {}
		public RList(IEnumerable<T> collection):base(collection) {}
		public RList(int count) : base(count) {}
		public RList(int count, bool @fixed) : base(count) { this.@fixed = @fixed; }

		public bool empty
		{
			get
			{
				return this.Count == 0;
			}
		}

		/// <summary>
		/// Reads never throw: on [a,b,c], [-1] is c and [-3] is a, while [3] and [-4] are
		/// default(T).
		/// </summary>
		public new T this[int i]
		{
			get
			{
				if (i < Count)
				{
					if (i >= 0)
						return base[i];
					else if (i >= -Count)
						return base[Count + i];
				}
				return default(T);
			}
			set
			{
				// Writing past the end pads with default(T): setting [5] on a 3-item list adds two
				// defaults, then puts the value at index 5.
				while(i > Count)
					base.Add(default(T));
				if(i == Count)
					base.Add(value);
				else
					base[i] = value;
			}
		}
		
		// not in RUBY
		public RList<T> RemoveAll_Ch(Predicate<T> predicate) {
			RList<T> r = new RList<T>(this);
			r.RemoveAll(predicate);
			return r;
		}
		
		public new void Insert(int index, T item)
		{
			// Index Count+1 appends rather than throwing, and index Count already appends through
			// List.Insert.
			if (index - 1 == Count)
            {
				base.Add(item);
            }
			else
            {
				base.Insert(index, item);
            }
		}

		public T rotate(bool front_to_back)
		{
			T value = this[0];
			RemoveAt(0);
			Add(value);
			return value;
		}

		// Max_By
		public T Max_by(Func<T, long> action)
		{
			// Strict > keeps the first of several equal maxima; on an empty list result_index
			// stays -1 and the indexer turns this[-1] into default(T).
			int result_index = -1;
			long maxValue = long.MinValue;
			for (int i = 0; i < Count; i++)
			{
				long currentValue = action(this[i]);
				if (currentValue > maxValue)
				{
					result_index = i;
					maxValue = currentValue;
				}
			}
			return this[result_index];
		}

		// Min_By
		public T Min_by(Func<T, int> action)
		{
			int result_index = -1;
			int minValue = int.MaxValue;
			for (int i = 0; i < Count; i++)
			{
				int currentValue = action(this[i]);
				if (currentValue < minValue)
				{
					result_index = i;
					minValue = currentValue;
				}
			}
			return this[result_index];
		}

		//  a | b
		public RList<T> Union(RList<T> other)
		{
		    //ensure no repeats left /right by first combining
		    var a = new RList<T>(this);

		    // Duplicates already in this list are kept and only the items of other are filtered,
		    // so [1,1] with [1,2] gives [1,1,2].
		    foreach (var t in other)
		        if (!a.Contains(t))
		            a.Add(t);

		    return a;
		}

		// each_with_index
		public void Each_with_index(Action<T, int> action)
		{
			for (int i = 0; i < this.Count(); i++)
				action(this[i], i);
		}
		
		/// <summary>
		/// Stops at the first item for which action returns true.
		/// </summary>
		public void EachWithIndexBreak(Func<T, int, bool> action) {
			int i=0;
			foreach(T p in this)
			{
				if(action(p,i))
					break;
				i++;
			}
		}

		/// <summary>
		/// Uses foreach, so changing the list inside action makes the List enumerator throw;
		/// Each_with_index loops by index instead.
		/// </summary>
		public void each_with_index(Action<T, int> action)
		{
			int i=0;
			foreach(T p in this)
			{
				action(p,i);
				i++;
			}
		}

		// Each_index
		public void Each_index(Action<int> action)
		{
			for (int i = 0; i < this.Count(); i++)
				action(i);
		}

		// any?
		public bool Any(Func<T, bool> function)
		{
			foreach (T p in this)
				if( function(p) )
					return true;

			return false;
		}

		//  find_index - not in ruby

		// find_index
		public int FindIndex(T item)
		{
			for (int i = 0; i < Count; i++)
			{
				if (this[i].Equals(item))
					return i;
			}
			return -1;
		}

		// find_index
		public int FindIndex(Predicate<T> test)
		{
			for (int i = 0; i < Count; i++)
				if (test(this[i]))
					return i;
			return -1;
		}

		// [from_to] - not in ruby

		public RList<T> From_To(int startindex, int count)
		{
			RList<T> r = new RList<T>();
			// count is reused as the exclusive end index, clamped to Count: start 2 and count 5 on
			// 4 items copies indices 2 and 3.
			count = Math.Min(startindex + count, Count);
			for (int i = startindex; i < count; i++)
				r.Add(this[i]);            
			return r;
		}
		// from_to
		public static RList<int> from_to(int first_int, int last_int)
		{
			// Inclusive on both ends, so from_to(1, 3) gives [1, 2, 3].
			RList<int> l = new RList<int>(last_int - first_int + 1);
			for (int i = first_int; i <= last_int; i++)
				l.Add(i);
			return l;
		}


		// unshift
		public void unshift(T data)
		{
			// When a fixed list is at capacity, the last item is dropped so the new front item doesn't
			// grow it.
			if( @fixed && Count > 0 && Capacity == Count )
				RemoveAt(Count - 1);
			Insert(0, data);
		}
		// push
		public RList<T> push(T data)
		{
			// Null items are ignored, and this is returned either way so calls can be chained.
			if (!ReferenceEquals(data, null))
			{
				base.Add(data);
				return this;
			}
			return this;
		}

		public RList<T> push(RList<T> data)
		{
			if (!ReferenceEquals(data, null))
			{
				base.AddRange(data);
				return this;
			}
			return this;
		}

		// uniq
		public RList<T> uniq
		{
			get
			{
				// Keeps first occurrences in their original order; because it checks each item
				// with Contains, the cost grows quadratically with the length.
				RList<T> result = new RList<T>();
				foreach (var t in this)
					if (!result.Contains(t))
						result.Add(t);
				return result;
			}
		}

		// reverse
		public RList<T> reverse
		{
			get
			{
				RList<T> r = new RList<T>(Count);
				for (int i = Count - 1; i >= 0; i--)
					r.Add(this[i]);
				return r;
			}
		}


		//  +
		public RList<T> Concat(RList<T> b)
		{
			var a = new RList<T>(this);
			a.AddRange(b);
			return a;
		}

		//  +
		public RList<T> Concat(T b)
		{
			var a = new RList<T>(this);
			a.Add(b);
			return a;
		}

		//  +
		public RList<T> Concat()
		{
			return new RList<T>(this);
		}

		// delete_at_bottom
		public T shift()
		{
			if (Count > 0)
			{
				T result = this[0];
				base.Remove(result);
				return result;
			}
			return default(T);
		}

		// compact
		public void Compact()
		{
			
			// Moves non-null items forward into earlier null slots without removing anything:
			// [a,null,b,null,c] becomes [a,b,c,null,null] and Count is unchanged.
			if (Count > 0) {
				for (int i = 0; i < Count-1; i++) {
					if (ReferenceEquals(this[i],null))
					{
						for (int j = i + 1; j < Count; j++)
							if (!ReferenceEquals(this[j],null)){
								this[i] = this[j];
								this[j] = default(T);
								break;
							}
								
					}
				} 
			}
		}

		// Max_by
		public T Max_by(Func<T, float> action)
		{
			int result_index = -1;
			float maxValue = float.MinValue;
			for (int i = 0; i < Count; i++)
			{
				float currentValue = action(this[i]);
				if (currentValue > maxValue)
				{
					result_index = i;
					maxValue = currentValue;
				}
			}
			return this[result_index];
		}

		

		//--------------------------------------------------
		// pop
		public T pop()
		{
			if (Count > 0)
			{
				T result = this[Count - 1];
				RemoveAt(Count - 1);
				return result;
			}
			return default(T);
		}

		//--------------------------------------------------
		// Convert to own [String]-Representation
		public override string ToString()
		{
			return base.ToString();
		}

		//--------------------------------------------------
		// Binarization
		public virtual void binary_write(BinaryWriter bw)
		{
			bw.WriteValueArray<T>(this.ToArray());
		}

		public virtual void binary_read(BinaryReader br)
		{
			// Existing contents are discarded, then the array read from br is appended if there is
			// one.
			if (Count > 0)
				this.Clear();
			var array = br.ReadValueArray<T>();
			if (!ReferenceEquals(array, null))
				AddRange(array);
		}




		public bool include_qm(T p)
		{
			return Contains(p);
		}

		public bool empty_qm()
		{
			return Count == 0;
		}

		public int size
		{
			get
			{
				return Count;
			}
		}

		public int index(T p)
		{
			return FindIndex(p);
		}

		public void delete(T element)
		{
			Remove(element);
		}

		public void Remove(IEnumerable<T> elements)
		{
			foreach (T element in elements)
				Remove(element);
		}

		/// <summary>
		/// Copies the item references only, so the elements are shared with the original.
		/// </summary>
		public RList<T> clone()
		{
			return new RList<T>(this);
		}

		public new int Count
		{
			get { return base.Count; }
			set
			{
				// Assigning a smaller value removes items from the end, while an equal or larger
				// value changes nothing.
				if (value < Count)
				{
					RemoveRange(value, Count - value);
					if (Count != value)
						throw new Exception("la funzione non è implementata correttamente");
				}
			}
		}

		// get_heap_size
		public int get_heap_size()
		{
			return 0;
		}
	}
}
