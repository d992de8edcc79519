/*
 * Pools reusable instances across threads. Get takes any returned item, in no set order, or makes
 * a new one from the generator when the bag is empty.
 */
using System;
using System.Collections.Concurrent;

namespace PELRILOR.Base
{
	public class ConcurrentObjectPool<T>
	{
		private readonly ConcurrentBag<T> _objects;
		private readonly Func<T> _objectGenerator;

		public ConcurrentObjectPool(Func<T> objectGenerator)
		{
			_objectGenerator = objectGenerator ?? throw new ArgumentNullException(nameof(objectGenerator));
			_objects = new ConcurrentBag<T>();
		}

		public T Get()
		{
			T item;
			if (!_objects.TryTake(out item))
			{
				return _objectGenerator();
			}
			return item;
		}

		public void Return(T item)
		{
			_objects.Add(item);
		}
	}
}
