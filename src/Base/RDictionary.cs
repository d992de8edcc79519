/*
 * Dictionary subclass with Ruby-style helpers: a lookup that returns default for missing keys,
 * bulk construction from parallel arrays, predicate removal, per-value cloning and key tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PELRILOR.Base
{
	public class RDictionary<TKey,TValue> : SDictionary<TKey,TValue>, IBinarizable,IHeapSizable
	{
		public RDictionary():base(){}
		public new TValue this[TKey key]
		{
			get
			{
				// Missing keys yield default(TValue) instead of throwing, while the setter adds or
				// overwrites.
				if (ContainsKey(key))
					return base[key];
				return default(TValue);
			}
			set
			{
				base[key] = value;
			}
		}

		public RDictionary(TKey[] keys, TValue[] values)
		{
			// keys[i] is paired with values[i]; a null keys array gives an empty dictionary, and a
			// repeated key keeps its last value.
			if (!ReferenceEquals(keys, null))
				for (int i = 0; i < keys.Length; i++)
					this[keys[i]] = values[i];
		}


		//--------------------------------------------------
		// Remove_if (predicate_for_Values)
		public void Remove_if(Predicate<TValue> predicate)
		{
			// The keys are copied first so that entries can be removed while iterating.
			var keys = new TKey[Keys.Count];
			Keys.CopyTo(keys, 0);
			foreach (var key in keys)
				if (predicate(this[key]))
					Remove(key);
		}

		// Remove_if (predicate_for_Keys)
		public void Remove_if(Predicate<TKey> predicate)
		{
			var keys = new TKey[Keys.Count];
			Keys.CopyTo(keys, 0);
			foreach (var key in keys)
				if (predicate(key))
					Remove(key);
		}

		// Remove_if (predicate_for_keyvalue)
		public void Remove_if(Func<TKey, TValue, bool> predicate)
		{
			var keyvalues = this.ToArray();
			foreach (var keyvalue in keyvalues)
				if (predicate(keyvalue.Key, keyvalue.Value))
					Remove(keyvalue.Key);
		}


		// Clone
		public RDictionary<TKey, TValue> Clone()
		{
			RDictionary<TKey, TValue> result = new RDictionary<TKey, TValue>();
			foreach (TKey k in Keys)
			{
				// Values implementing ICloneable are cloned; all other values, and the keys, are
				// shared with the original.
				ICloneable c = this[k] as ICloneable;
				result[k] = c != null ? (TValue) c.Clone() : this[k];
			}
			return result;		
		}

		//--------------------------------------------------
		// Binarization
		public override void binary_read(BinaryReader br) { base.binary_read(br); }
		public override void binary_write(BinaryWriter bw) { base.binary_write(bw); }

		// include?
		public bool include_qm(TKey key) 
		{
			return ContainsKey(key);
		}
		// include?
		public bool include_qm(RList<TKey> keys) 
		{
			// An empty key list counts as fully included.
			foreach (TKey key in keys) 
				if (!ContainsKey(key))
					return false;
			return true;
		}

		// empty
		public bool empty {
			get { return Keys.Count == 0; }
		}

		// each_pair
		public void each_pair(Action<TKey,TValue> action) 
		{
			foreach (TKey key in Keys)
				action(key, this[key]);
		}

		// get_heap_size
		public int get_heap_size()
		{
			return 0;
		}
	}
}
