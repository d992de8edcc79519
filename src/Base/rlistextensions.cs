/*
 * RList helpers: in-place null removal, per-element copying through RubyObject.clone, and joining
 * strings with no separator.
 */
using System;
using System.Linq;

namespace PELRILOR.Base
{
	public static class RListExtensions
	{
		// compact
		public static RList<T1> compact<T1>(this RList<T1> list)
		{
			// Unlike RList.Compact, this drops the nulls, shortening the list itself, and returns
			// the same instance.
			list.RemoveAll(t => ReferenceEquals(t, null));
			return list;
		}

		// dup
		public static RList<T1> dup<T1>(this RList<T1> list)
			where T1 : RubyObject
		{
			RList<T1> new_list = new RList<T1>(list.Count);
			foreach (T1 t in list)
				new_list.Add((T1)t.clone());
			return new_list;
		}

		public static string merge(this RList<string> list)
		{
			var m = "";
			foreach (var t in list)
				m += t;
			
			return m;
		}
	}

}
