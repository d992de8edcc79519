using System.Collections.Generic;
using System.IO;

namespace PELRILOR.Base
{
    /// <summary>
    /// SDictionary: basic dictionary with binary serialization
    /// </summary>
    public class SDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IBinarizable
    {
        /// <summary>
        /// Empty contructor
        /// </summary>
        public SDictionary()
        {
				
        }

        /// <summary>
        /// A copy of the given dictionary's pairs.
        /// </summary>
        public SDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        /// <summary>
        /// Costruttore con keys e vals alla base
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="values"></param>
        public SDictionary(TKey[] keys, TValue[] values)
        {
            // values must be at least as long as keys. A null keys gives an empty dictionary.
            if (keys != null)
                for (int i = 0; i < keys.Length; i++)
                    this[keys[i]] = values[i];
        }

        /// <summary>
        /// Keys and values are written as two lists in the same enumeration order, which
        /// binary_read pairs up by index.
        /// </summary>
        public virtual void binary_write(BinaryWriter bw)
        {
            // keys
            bw.Write(new List<TKey>(this.Keys));
            bw.Write(new List<TValue>(this.Values));
        }

        public virtual void binary_read(BinaryReader br)
        {
            this.Clear();
            var keys = new List<TKey>();
            var values = new List<TValue>();
            br.ReadList(ref keys);
            br.ReadList(ref values);
            for(int i = 0; i < keys.Count; i++)
                this[keys[i]] = values[i];
        }

    }
}
