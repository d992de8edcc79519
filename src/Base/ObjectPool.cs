/*
 * Pools objects through weak references, so idle pooled objects can still be garbage-collected;
 * pull skips entries that were collected and falls back to new T().
 */
using System;
using System.Collections.Generic;

namespace PELRILOR.Base
{
	public class ObjectPool<T> where T : PooledObject, new()
	{
		private Queue<WeakReference> pool;
		private object threadLock = false;

		public ObjectPool(int startingSize)
		{
			pool = new Queue<WeakReference>(startingSize);
			for (int i = 0; i < startingSize; i++)
			{
				T item = new T();
				pool.Enqueue(new WeakReference(item));
			}
		}

		public T pull()
		{
			while (pool.Count > 0)
			{
				WeakReference reference = pool.Dequeue();
				if (reference.IsAlive)
				{
					T item = reference.Target as T;
					item.IsInPool = false;
					return item;
				}
			}
			return new T();
		}

		public void Release(PooledObject obj)
		{
			// The IsInPool flag keeps one object from being queued twice.
			if (!obj.IsInPool)
			{
				pool.Enqueue(new WeakReference(obj));
				obj.IsInPool = true;
			}
		}
	}
}
