/*
 * Lists capped at a size given at construction; adding past the cap drops the oldest items from
 * the front, and FixedStack pops from the back.
 */
using System.Collections.Generic;

namespace PELRILOR.Base
{
	public class FixedList<T> : List<T>
	{
		int maxsize;
		public FixedList(int size) : base(size)
		{
			this.maxsize = size;
		}
		/// <summary>
		/// Hides List.Add, so the cap holds only when the call is made through a FixedList
		/// reference. With size 3, adding 1, 2, 3, 4 leaves 2, 3, 4.
		/// </summary>
		new public void Add(T item)
		{
			base.Add(item);
			while (Count > maxsize)
				RemoveAt(0);
		}		
	}

	public class FixedStack<T> : List<T>
	{
		int maxsize;
		public FixedStack(int size) : base(size)
		{
			this.maxsize = size;
		}
		new public void Add(T item)
		{
			base.Add(item);
			while (Count > maxsize)
				RemoveAt(0);
		}
		public void Push(T item)
		{
			base.Add(item);
			while (Count > maxsize)
				RemoveAt(0);
		}
		/// <summary>
		/// Takes the most recently pushed item; on an empty stack the indexer throws.
		/// </summary>
		public T Pop()
		{
			var item = this[Count - 1];
			RemoveAt(Count - 1);
			return item;
		}
	}
}
