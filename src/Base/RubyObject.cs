using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace PELRILOR.Base
{
	/// <summary>
	/// Base for objects saved to binary. clone is a memberwise copy, so reference fields are
	/// shared.
	/// </summary>
	[Serializable]
    public abstract class RubyObject : IBinarizable
	{
		// this function makes a fast copy
		// note that some members will need a deeper copy, if that is required either
		// override or use deep clone
		public abstract void binary_write(BinaryWriter bw);
        public abstract void binary_read(BinaryReader br);
		// not in RUBY
		public virtual RubyObject clone()
		{
			return (RubyObject)this.MemberwiseClone();
		}


        // not in RUBY
        public virtual RubyObject deep_clone()
        {
            // seriously! a deep-copy implemented with serialization and deserialization? yes!
            using (var ms = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(ms, this);
                ms.Position = 0;

                return (RubyObject)formatter.Deserialize(ms);
            }
        }
    }
}
