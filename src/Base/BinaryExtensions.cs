/*
 * Extension methods that turn IBinarizable objects, primitive arrays, lists and small dictionaries
 * into a flat byte layout for a BinaryWriter and read them back through a BinaryReader, plus a
 * checksum, cloning and stream copy built on the same writers. Most layouts start with a bool
 * presence flag and an Int32 count, and each writer has a reader that must consume the same fields
 * in the same order, so a change to one side must be mirrored on the other. Element type decides
 * the path: value-like types go through WriteValueArray and ReadValueArray, IBinarizable types
 * through per-element flags and their own binary_write and binary_read. The reflection check for
 * IBinarizable is cached in a static dictionary shared by all calls.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using PELRILOR.Base;

namespace PELRILOR.Base
{ 
	public static class BinaryExtensions
	{
		/// <summary>
		/// Created on first use by GetChecksum and then reused for every later call, so all callers
		/// share one hasher instance.
		/// </summary>
		private static SHA1Managed sha;
		
		/// <summary>
		/// Serializes obj with its own binary_write into a memory stream, rewinds it and hashes the
		/// bytes with SHA-1; the 20-byte digest becomes 40 uppercase hex characters, since
		/// BitConverter.ToString gives pairs like "0A-1B" and the dashes are stripped to "0A1B".
		/// Equal binary_write output always gives an equal checksum.
		/// </summary>
		public static string GetChecksum<T> (this T obj) where T : IBinarizable
		{
			using (MemoryStream ms = new MemoryStream ()) 
			{
				BinaryWriter bw = new BinaryWriter (ms);
				obj.binary_write(bw);
				// Rewinding is required: ComputeHash reads from the current position, which after
				// writing is the end of the stream.
				ms.Position = 0;
				sha = sha ?? new SHA1Managed ();
				byte[] sha_result = sha.ComputeHash(ms);
			
				return BitConverter.ToString(sha_result).Replace("-", string.Empty);

			}
		}

		/// <summary>
		/// Uses the object's own Clone when it implements ICloneable; otherwise round-trips it
		/// through binary_write and binary_read into a fresh instance of the runtime type, so a
		/// subclass stays a subclass. That fallback needs a public parameterless constructor, and
		/// the copy holds only what binary_write stores.
		/// </summary>
		public static T BinaryClone<T>(this T obj) where T : IBinarizable
		{
			if (obj is ICloneable) 
			{
				return (T)(obj as ICloneable).Clone ();
			}
			using (MemoryStream ms = new MemoryStream ()) 
			{
				BinaryWriter bw = new BinaryWriter (ms);
				obj.binary_write(bw);
				// Rewind so binary_read starts at the first byte written.
				ms.Position = 0;
				
				T clone = (T)Activator.CreateInstance(obj.GetType());
				BinaryReader br = new BinaryReader (ms);
				clone.binary_read(br);

				bw.Close ();
				br.Close ();
				
				return clone;
				
			}
		}
		
		/// <summary>
		/// Clones an array by writing it with the T[] overload of Write and reading it with
		/// ReadArrayOfBin. When Write routes T to WriteIBinarizableArray the two agree on the
		/// layout: presence flag, Int32 count, then a flag and binary_write data per element. Null
		/// elements come back null; each other element is rebuilt with new T() and binary_read.
		/// </summary>
		public static T[] BinaryClone<T>(this T[] obj) where T : IBinarizable, new()
		{
			using (MemoryStream ms = new MemoryStream ()) 
			{
				BinaryWriter bw = new BinaryWriter (ms);
				bw.Write(obj);
				ms.Position = 0;
				
				BinaryReader br = new BinaryReader (ms);
				T[] clone = br.ReadArrayOfBin<T>();
				
				bw.Close ();				
				br.Close ();
				
				return clone;
				
			}
		}


		/// <summary>
		/// Writes a bool presence flag, then the element's own data only when it is not null;
		/// Read&lt;T&gt; and Read(ref T) consume the same layout.
		/// </summary>
		public static void Write<T>(this BinaryWriter bw, T element) where T : IBinarizable
		{	
			if(element == null) 
			{
				bw.Write(false);
				return;
			} 
			else bw.Write(true);
			
			element.binary_write(bw);
		}

		/// <summary>
		/// Reads the ReadArrayOfBin layout; a written null array gives a null RList, anything else
		/// is wrapped in a new RList.
		/// </summary>
		public static RList<T> ReadRListB<T>(this BinaryReader br) where T : IBinarizable, new()
		{
			T[] array = br.ReadArrayOfBin<T>();
			if (array == null) 
			{
				return null;
			}
			return new RList<T>(array);
		}

		
		/// <summary>
		/// Reads the layout Write&lt;T&gt;(T[]) produces for value-like element types: presence
		/// flag, Int32 count, items. A false flag gives null, a count of 0 gives an RList built
		/// with 0 rather than null, and any other count reads the items through ReadValueArray.
		/// </summary>
		public static RList<T> ReadRListV<T>(this BinaryReader br)
		{
			if (br.ReadBoolean()) 
			{
				int l = br.ReadInt32 ();
				if(l == 0)return new RList<T>(0);
				
				Type t = typeof(T);
				T[] value_array = (T[])ReadValueArray(br,l,t,true);				
				return new RList<T>(value_array);
			}
			
			return null;
		}
		
		/// <summary>
		/// Reads a presence flag; when true, builds a new T through its public parameterless
		/// constructor via reflection and lets it read its own data, otherwise returns default(T)
		/// without reading more. A type without that constructor throws after the flag has already
		/// been consumed.
		/// </summary>
		public static T Read<T>(this BinaryReader br) where T : IBinarizable
		{
			T element = default(T);

			if(br.ReadBoolean()) 
			{
				var constructor_info = typeof(T).GetConstructor(new Type[]{});
				if(constructor_info == null) 
				{
					throw new Exception("The element requires a parameterless constructor to be correctly debinarized");
				}
				
				element = (T)constructor_info.Invoke(null);
				element.binary_read(br);
			}

			return element;
		}

		/// <summary>
		/// Same layout as Read&lt;T&gt;, but fills the caller's existing instance when there is
		/// one, so fields that binary_read does not set keep their old values; a new instance is
		/// made only when element is null, and a false flag resets element to default(T).
		/// </summary>
		public static void Read<T>(this BinaryReader br, ref T element) where T : IBinarizable
		{
			if (br.ReadBoolean ()) 
			{
				if (element == null) 
				{
					var constructor_info = typeof(T).GetConstructor (new Type[]{});
					if (constructor_info == null) 
					{
						throw new Exception ("The element requires a parameterless constructor to be correctly debinarized");
					}
				
					element = (T)constructor_info.Invoke (null);
				}
				element.binary_read (br);
			} 
			else 
			{
				element = default(T);
			}
		}

		/// <summary>
		/// Writes a presence flag, then the items in the same layout as the T[] overload, which
		/// ReadList reads back. Types that TypeInfoExtension.IsValueType accepts, arrays and
		/// strings go through WriteValueArray; IBinarizable types through WriteIBinarizableArray;
		/// for any other type only the true flag is written, and ReadList answers that with an
		/// empty list without reading further.
		/// </summary>
		public static void Write<T>(this BinaryWriter bw, List<T> list)
		{
			if(list != null)
			{
				bw.Write(true);
				
				if(TypeInfoExtension.IsValueType(typeof(T)) || typeof(T).IsArray || typeof(T) == typeof(string)) 
				{
					bw.WriteValueArray<T>(list.ToArray());
				}
				else 
				if(checkIsIBinarizable(typeof(T))) 
				{
					bw.WriteIBinarizableArray(list.ToArray());
				}
			}
			else 
			{
				bw.Write(false);
			}
		
		}

		/// <summary>
		/// Array counterpart of the List overload, with the same flag and the same choice of
		/// layout; a null array writes only false.
		/// </summary>
		public static void Write<T>(this BinaryWriter bw, T[] array)
		{
			if(array != null)
			{
				bw.Write(true);
				
				if(TypeInfoExtension.IsValueType(typeof(T)) || typeof(T).IsArray || typeof(T) == typeof(string)) 
				{
					bw.WriteValueArray<T>(array);
				}
				else
				if(checkIsIBinarizable(typeof(T))) 
				{
					bw.WriteIBinarizableArray(array);
				}
			}
			else 
			{
				bw.Write(false);
			}
		}



		/// <summary>
		/// Reads what the List or T[] Write overloads produce and assigns a new list to the ref
		/// argument. Because ReadValueArray compacts a zero count to null here, a written empty
		/// value-type list leaves the caller's list as it was instead of replacing it with an empty
		/// one; a false flag sets it to null.
		/// </summary>
		public static void ReadList<T>(this BinaryReader br, ref List<T> list)
		{
			if(br.ReadBoolean()) 
			{
				T[] array;
				if(TypeInfoExtension.IsValueType(typeof(T)) || typeof(T).IsArray || typeof(T) == typeof(string)) 
				{
					array = br.ReadValueArray<T>(true);
				}
				else
				if(checkIsIBinarizable(typeof(T))) 
				{
					array = br.ReadIBinarizableArray<T>();
				}
				else
				{
					array = new T[0];
				}
				
				if(array != null)list = new List<T>(array);		
			} 
			else 
			{
				list = null;
			}
		}
		/// <summary>
		/// Counterpart of ReadArrayOfBin: a presence flag (false for null), then the values in
		/// WriteIBinarizableArray's layout.
		/// </summary>
		public static void WriteArrayOfBin<T>(this BinaryWriter bw, IEnumerable<T> values) where T : IBinarizable
		{
			if(values == null)
			{
				bw.Write(false);
				return;
			}
			bw.Write(true);
			bw.WriteIBinarizableArray(values.ToArray());
		}

		/// <summary>
		/// Reads a presence flag and returns null when it is false; otherwise the count and
		/// elements follow as in ReadNonNullArrayOfBin.
		/// </summary>
		public static T[] ReadArrayOfBin<T>(this BinaryReader br) where T : IBinarizable, new()
		{
			if(br.ReadBoolean()) 
			{
				return br.ReadNonNullArrayOfBin<T>();
			}
			else return null;
		}

		/// <summary>
		/// Reads an Int32 count with no leading presence flag, then for each slot a flag: true
		/// creates the item with new T() and has it read itself, false leaves the slot as
		/// default(T). A negative count makes the array allocation throw.
		/// </summary>
		public static T[] ReadNonNullArrayOfBin<T>(this BinaryReader br) where T : IBinarizable, new()
		{
			int length; 
			T[] array = new T[(length = br.ReadInt32())];
			for(int index = 0; index < length; index++) 
			{
				T item = default(T);
				if(br.ReadBoolean()) 
				{
					item = new T();
					item.binary_read(br);
				}
				
				array[index] = item;
			}
			
			return array;
		}

		
		/// <summary>
		/// Reads a presence flag, then, for types that TypeInfoExtension.IsValueType accepts,
		/// arrays and strings, the ReadValueArray layout; with compact_empty_to_null set, a written
		/// empty array comes back as null, so pass false to get an empty array. Types that are
		/// neither give an empty array without reading further.
		/// </summary>
		public static T[] ReadArrayOf<T>(this BinaryReader br, bool compact_empty_to_null = true)
		{
			T[] array;
			
			if(br.ReadBoolean()) 
			{
				if(TypeInfoExtension.IsValueType(typeof(T)) || typeof(T).IsArray || typeof(T) == typeof(string)) 
				{
					array = br.ReadValueArray<T>(compact_empty_to_null);
				}
				else
				if(checkIsIBinarizable(typeof(T))) 
				{
					throw new NotImplementedException();
				}
				else
				{
					array = new T[0];
				}
			}
			else
			{
				array = null;
			}

			return array;
		} 
		
		/// <summary>
		/// Caches checkIsIBinarizable results keyed by the type's FullName, so the interface scan
		/// runs once per type name.
		/// </summary>
		private static Dictionary <string, bool > InterfaceMapping = new Dictionary<string, bool > ();
		
		/// <summary>
		/// Tests whether the type implements IBinarizable by comparing the lower-cased names of all
		/// its interfaces with IBinarizable's full name, so a match is by name rather than by type
		/// identity.
		/// </summary>
		private static bool checkIsIBinarizable(Type type)
		{
			var interface_type = typeof(IBinarizable).FullName.ToLowerInvariant ();
			bool result = false;
			if(!InterfaceMapping.TryGetValue (type.FullName, out result))
			{
				result = type.GetInterfaces().Select (interf => (interf).ToString().ToLowerInvariant()).Contains (interface_type);
				InterfaceMapping [type.FullName] = result;
			}
			return result;
				
		}



		/// <summary>
		/// Layout: Int32 length, then for each element a presence flag and its binary_write data
		/// through Write&lt;IBinarizable&gt;. An element that does not implement IBinarizable
		/// becomes null under the as cast and is written as a false flag.
		/// </summary>
		internal static void WriteIBinarizableArray<T>(this BinaryWriter bw, T[] array)
		{
			bw.Write(array.Length);
			for(int i = 0; i < array.Length; i++) 
			{
				bw.Write(array[i] as IBinarizable);
			}			
		}

		/// <summary>
		/// Reads the WriteIBinarizableArray layout. The constructor is looked up before anything is
		/// read, so a type without a public parameterless one throws with the stream untouched.
		/// Each slot gets a fresh instance that Read(ref) fills when its flag is true; a false flag
		/// replaces it with null.
		/// </summary>
		[Obsolete]
		internal static T[] ReadIBinarizableArray<T>(this BinaryReader br)
		{
			Type t = typeof(T);
			
			var constructor_info = t.GetConstructor(new Type[]{});
			if(constructor_info == null) 
			{
				throw new Exception("The element requires a parameterless constructor to be correctly debinarized");
			}
			
			int length = br.ReadInt32();
			T[] array = new T[length];
			for(int i = 0; i < length; i++) 
			{
				IBinarizable element = (T)constructor_info.Invoke(null) as IBinarizable;
				br.Read(ref element);
				array[i] = (T)(object)element;
			}

			return array;			
		}


		/// <summary>
		/// Typed entry point to the Type-based WriteValueArray below; T names the element type, and
		/// boxed_array must be an array of exactly that element type or the casts inside throw.
		/// </summary>
		public static void WriteValueArray<T>(this BinaryWriter bw, object boxed_array)
		{
			Type t = typeof(T);
			WriteValueArray(bw, boxed_array, t);
		}
		
		/// <summary>
		/// Picks a layout by element type t. Primitive types write an Int32 length then each item,
		/// so int[] {3, 7} becomes 2, 3, 7 in 12 bytes. Null strings are written as empty strings
		/// and read back as "". IBinarizable elements get a flag per item. For string[] and int[]
		/// elements each inner array writes its own length; other array element types put a
		/// presence flag before each inner array and recurse. Anything else throws.
		/// </summary>
		internal static void WriteValueArray(BinaryWriter bw, object boxed_array, Type t)
		{
			
			if(t== typeof(int)) 
			{
				var array = ((int[])boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					bw.Write (array[i]);
				}
			}
			else
			if(t == typeof(string)) 
			{
				var array = ((string[])boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					if(array[i] == null) bw.Write ("");
					else bw.Write (array[i]);
				}
			}
			else 
			if(t == typeof(bool)) 
			{
				var array = ((bool[])boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					bw.Write (array[i]);
				}
			}
			else 
			if(t == typeof(uint)) 
			{
				var array = ((uint[])boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					bw.Write (array[i]);
				}
			}
			else 
			if(t == typeof(ulong)) 
			{
				var array = ((ulong[])boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					bw.Write (array[i]);
				}
			}
			else 
			if(t == typeof(long)) 
			{
				var array = ((long[])boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					bw.Write (array[i]);
				}
			}
			else 
			if(t == typeof(float)) 
			{
				var array = ((float[])boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					bw.Write (array[i]);
				}
			}
			else 
			if(t == typeof(byte)) 
			{
				var array = ((byte[])boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					bw.Write (array[i]);
				}
			}
			else
			if(checkIsIBinarizable(t)) 
			{
				var array = ( (Array)boxed_array );
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					bw.Write (array.GetValue(i) as IBinarizable);
				}
			}
			else
			if(t==typeof(string[]))
			{
				var array = (string[][])boxed_array;
				bw.Write(array.Length);
				for(int i=0;i<array.Length;i++)
				{
					bw.WriteValueArray<string>( array[i] );
				}
			}
			else
			if(t==typeof(int[]))
			{
				var array = (int[][])boxed_array;
				bw.Write(array.Length);
				for(int i=0;i<array.Length;i++)
				{
					bw.WriteValueArray<int>( array[i] );
				}
			}
			else
			if(t.IsArray)
			{
				var inner_type = t.GetElementType();
				var array = ((Array)boxed_array);
				bw.Write (array.Length);
				for(int i = 0; i < array.Length; i++) 
				{
					object inner_boxed_array = array.GetValue(i);
					bw.Write(inner_boxed_array!=null);
					if(inner_boxed_array!=null)WriteValueArray(bw,inner_boxed_array,inner_type);
				}
				
			}
			else
			{
				throw new Exception("WriteValueArray is not supported for "+t+" types");
			}
		}

        /// <summary>
        /// Reads an Int32 count and, when it is 0 and compact_empty_to_null is set, returns null
        /// instead of an empty array; otherwise hands count and type to the Type-based reader,
        /// which must match the writer's element type.
        /// </summary>
        public static T[] ReadValueArray<T>(this BinaryReader br, bool compact_empty_to_null = true)
		{
			int l = br.ReadInt32 ();
			if (l == 0 & compact_empty_to_null)
				return null;
			Type t = typeof(T);
			return (T[])ReadValueArray(br,l,t,compact_empty_to_null);
		}


		/// <summary>
		/// Mirror of the Type-based WriteValueArray for a count the caller has already read:
		/// primitives and strings read l items. For int[] and string[] elements each inner array
		/// reads its own count, so a written empty inner array becomes null when compacting. For
		/// other array element types each slot reads a presence flag and, if set, a count, and a
		/// slot whose count is 0 stays null whatever compact_empty_to_null says. Unsupported types
		/// throw.
		/// </summary>
		internal static Array ReadValueArray(BinaryReader br, int l, Type t, bool compact_empty_to_null)
		{
			if(t == typeof(int)) 
			{
				var a = new int[l];
				for(int i = 0; i < a.Length; i++) 
				{
					a[i] = br.ReadInt32();
				}
				
				return a;
			}
			else
			if(t == typeof(string)) 
			{
				var strs = new string[l];
				for(int i = 0; i < strs.Length; i++) 
				{
					strs[i] = br.ReadString();
				}
				return strs;
			} 
			else 
			if(t == typeof(bool)) 
			{
				var a = new bool[l];
				for(int i = 0; i < a.Length; i++) 
				{
					a[i] = br.ReadBoolean();
				}
				
				return a;
			}
			else 
			if(t == typeof(uint)) 
			{
				var a = new uint[l];
				for(int i = 0; i < a.Length; i++) 
				{
					a[i] = br.ReadUInt32();
				}
				
				return a;
			}
			else 
			if(t == typeof(ulong)) 
			{
				var a = new ulong[l];
				for(int i = 0; i < a.Length; i++) 
				{
					a[i] = br.ReadUInt64();
				}
				
				return a;
			}
			else 
			if(t == typeof(long)) 
			{
				var a = new long[l];
				for(int i = 0; i < a.Length; i++) 
				{
					a[i] = br.ReadInt64();
				}
				
				return a;
			}
			else 
			if(t == typeof(float)) 
			{
				var a = new float[l];
				for(int i = 0; i < a.Length; i++) 
				{
					a[i] = br.ReadSingle();
				}
				return a;
			}
			else 
			if(t == typeof(byte)) 
			{
				var a = new byte[l];
				for(int i = 0; i < a.Length; i++) 
				{
					a[i] = br.ReadByte();
				}
				
				return a;
			} 
			else
			if(checkIsIBinarizable(t)) 
			{
			 	throw new NotImplementedException();
			} 
			else
			if(t==typeof(int[]))
			{
				var a = new int[l][];
                for(int i = 0; i < l; i++) 
				{
					a[i] = br.ReadValueArray<int>(compact_empty_to_null);
				}
				return a;
			}
			else
			if(t==typeof(string[]))
			{
				var a = new string[l][];
                for(int i = 0; i < l; i++) 
				{
					a[i] = br.ReadValueArray<string>(compact_empty_to_null);
				}
				return a;
			}
			else
			if(t.IsArray)
			{
                var inner_type = t.GetElementType();
                // Array.CreateInstance(t, l) makes an l-long array whose elements are of type t,
                // so each slot holds one inner array.
                var a = Array.CreateInstance(t, l);
                for(int i = 0; i < l; i++)
                {
                    bool elementIsNull = !br.ReadBoolean();
                    if (!elementIsNull)
                    {
                        int itemLength = br.ReadInt32();
                        if (itemLength > 0)
                            a.SetValue(ReadValueArray(br, itemLength, inner_type, compact_empty_to_null), i);
                    }
                }
                return a;
            }
			else
			{
				throw new Exception("ReadValueArray is not supported for "+t+" types");
			}
		}

		
		/// <summary>
		/// Converts the list to an array and writes it in the WriteValueArray layout, with no
		/// presence flag.
		/// </summary>
		internal static void WriteValueList<T>(this BinaryWriter bw, object boxed_list)
		{
			var list = (boxed_list as List<T>);
			var array = list.ToArray();
			bw.WriteValueArray<T>(array);
		}
		
		/// <summary>
		/// Reads the WriteValueArray layout; a zero count compacts to null and is turned into an
		/// empty list here, so the result is always a list.
		/// </summary>
		internal static List<T> ReadValueList<T>(this BinaryReader br)
		{
			var array = br.ReadValueArray<T>(true);
			if (array == null) return new List<T>();
			return new List<T>(array);
		}




		/// <summary>
		/// Treats a non-seekable stream as finished at once, and a seekable one as finished when at
		/// most one byte remains: with Length 10, Position 9 already gives true.
		/// </summary>
		public static bool IsEOF(this BinaryReader br)
		{
			
			return (!br.BaseStream.CanSeek || (br.BaseStream.Position >= (br.BaseStream.Length-1)));
		}	

		/// <summary>
		/// Reads what the Dictionary&lt;int, string&gt; binary_write produces: the keys list, then
		/// the values list with a flag per string, paired by index. Dictionary enumerates Keys and
		/// Values in the same order, which keeps the pairing correct; a repeated key keeps the last
		/// value.
		/// </summary>
		private static Dictionary<int,string> ReadNoNullDictionaryInt32String(this BinaryReader br)
		{
			var keys = br.ReadNoNullListInt32();
			var values = br.ReadNoNullListString();
			var dictionary = new Dictionary<int, string>(keys.Count);

			for (int i = 0; i < keys.Count; i++)
			{
				if (keys != null)
					dictionary[keys[i]] = values[i];
			}
			return dictionary;
		}
		private static Dictionary<string,int> ReadNoNullDictionaryStringInt32(this BinaryReader br)
		{
			var keys = br.ReadNoNullListString();
			var values = br.ReadNoNullListInt32();
			var dictionary = new Dictionary<string,int>(keys.Count);

			for (int i = 0; i < keys.Count; i++)
			{
				if (keys != null)
					dictionary[keys[i]] = values[i];
			}
			return dictionary;
		}
		/// <summary>
		/// Same key-list-then-value-list pairing as the readers above, with Int32 values; the key
		/// count sizes the dictionary.
		/// </summary>
		private static Dictionary<int,int> ReadNoNullDictionaryInt32Int32(this BinaryReader br)
		{
			var keys = br.ReadNoNullListInt32();
			var values = br.ReadNoNullListInt32();
			var dictionary = new Dictionary<int,int>(keys.Count);
				
			for (int i = 0; i < keys.Count; i++)
			{
				dictionary[keys[i]] = values[i];
			}
			return dictionary;
		}
		private static Dictionary<int,bool> ReadNoNullDictionaryInt32Bool(this BinaryReader br)
		{
			var keys = br.ReadNoNullListInt32();
			var values = br.ReadNoNullListBool();
			var dictionary = new Dictionary<int,bool>(keys.Count);

			for (int i = 0; i < keys.Count; i++)
			{
				dictionary[keys[i]] = values[i];
			}
			return dictionary;
		}

		/// <summary>
		/// Reads an Int32 count followed by that many values, the layout of the bool[] and long[]
		/// binary_write overloads, with no presence flag.
		/// </summary>
		private static bool[] ReadNoNullArrayBool(this BinaryReader br)
		{
			var count = br.ReadInt32();
			var list = new bool[count];
			for (int i = 0; i < count; i++)
			{
				list[i] = br.ReadBoolean();
			}
			return list;
		}
		private static long[] ReadNoNullArrayInt64(this BinaryReader br)
		{
			var count = br.ReadInt32();
			var list = new long[count];
			for (int i = 0; i < count; i++)
			{
				list[i] = br.ReadInt64();
			}
			return list;
		}

		/// <summary>
		/// Reads the List&lt;string&gt; binary_write layout, where each string is preceded by a
		/// flag and a false flag yields a null entry.
		/// </summary>
		private static List<string> ReadNoNullListString(this BinaryReader br)
		{
			var count = br.ReadInt32();
			var list = new List<string>(count);
			for (int i = 0; i < count; i++)
			{
				if (br.ReadBoolean ())
					list.Add (br.ReadString ());
				else
					list.Add (null);
			}
			return list;
		}
		/// <summary>
		/// Count then raw items, matching the List&lt;float&gt;, List&lt;int&gt; and
		/// List&lt;bool&gt; binary_write overloads.
		/// </summary>
		private static List<float> ReadNoNullListSingle(this BinaryReader br)
		{
			var count = br.ReadInt32();
			var list = new List<float>(count);
			for (int i = 0; i < count; i++)
			{
				list.Add(br.ReadSingle());
			}
			return list;
		}
		private static List<int> ReadNoNullListInt32(this BinaryReader br)
		{
			var count = br.ReadInt32();
			var list = new List<int>(count);
			for (int i = 0; i < count; i++)
			{
				list.Add(br.ReadInt32());
			}
			return list;
		}
		private static List<long> ReadNoNullListInt64(this BinaryReader br)
		{
			var count = br.ReadInt32();
			var list = new List<long>(count);
			for (int i = 0; i < count; i++)
			{
				list.Add(br.ReadInt64());
			}
			return list;
		}
		private static List<bool> ReadNoNullListBool(this BinaryReader br)
		{
			var count = br.ReadInt32();
			var list = new List<bool>(count);
			for (int i = 0; i < count; i++)
			{
				list.Add(br.ReadBoolean());
			}
			return list;
		}




        /// <summary>
        /// Writes keys then values as two counted lists; the readers above rebuild the dictionary
        /// by pairing the lists by index.
        /// </summary>
        public static void binary_write( this Dictionary<int, bool> enumerable, BinaryWriter bw ) 
		{
			enumerable.Keys.ToList().binary_write(bw); 
        	enumerable.Values.ToList().binary_write(bw); 
		}
        public static void binary_write( this Dictionary<int, int> enumerable, BinaryWriter bw ) 
		{
			enumerable.Keys.ToList().binary_write(bw); 
        	enumerable.Values.ToList().binary_write(bw); 
		}
        public static void binary_write( this Dictionary<string, int> enumerable, BinaryWriter bw ) 
		{
			enumerable.Keys.ToList().binary_write(bw); 
        	enumerable.Values.ToList().binary_write(bw); 
		}
        public static void binary_write( this Dictionary<int, string> enumerable, BinaryWriter bw ) 
		{
			enumerable.Keys.ToList().binary_write(bw); 
        	enumerable.Values.ToList().binary_write(bw); 
		}
		public static void binary_write <T> (this Dictionary <int, T > enumerable, BinaryWriter bw) where T : IBinarizable
		{
			enumerable.Keys.ToList().binary_write(bw);
			enumerable.Values.ToList().binary_write<T>(bw);
		}
		public static void binary_write <T> (this Dictionary <T, bool> enumerable, BinaryWriter bw) where T : IBinarizable
		{
			enumerable.Keys.ToList().binary_write<T>(bw);
			enumerable.Values.ToList().binary_write(bw);
		}
        public static void binary_write( this long[] enumerable, BinaryWriter bw ) 
		{
			bw.Write( enumerable.Length ); foreach( var item in enumerable) bw.Write( item ) ;
		}
        public static void binary_write( this int[] enumerable, BinaryWriter bw ) 
		{
			bw.Write( enumerable.Length ); foreach( var item in enumerable) bw.Write( item ) ;
		}
        public static void binary_write( this bool[] enumerable, BinaryWriter bw ) 
		{
			bw.Write( enumerable.Length ); foreach( var item in enumerable) bw.Write( item ) ;
		}
        /// <summary>
        /// Writes null items as empty strings with no flag, unlike the List&lt;string&gt; overload,
        /// so the two string layouts cannot be read with each other's reader.
        /// </summary>
        public static void binary_write( this string[] enumerable, BinaryWriter bw ) 
		{
			bw.Write( enumerable.Length ); foreach( var item in enumerable) bw.Write( item ?? "" ) ;
		}
		/// <summary>
		/// Same per-element flag layout as WriteIBinarizableArray, without a presence flag; a null
		/// array writes a count of 0, so it reads back as an empty array through
		/// ReadNonNullArrayOfBin.
		/// </summary>
		public static void binary_write<T> (this T[] enumerable, BinaryWriter bw) where T : IBinarizable
		{
			if(enumerable!= null) 
			{
				bw.Write( enumerable.Length ); foreach( var item in enumerable) 
					{
						if(item == null)
						{
							bw.Write(false);							
						}
						else
						{
							bw.Write(true);
							item.binary_write(bw);
						}
					}
			} 
			else 
			{
				bw.Write(0);
			}
		}
		public static void binary_write( this List<float> enumerable, BinaryWriter bw ) 
		{
			bw.Write( enumerable.Count ); foreach( var item in enumerable) bw.Write( item ) ;
		}
        public static void binary_write( this List<bool> enumerable, BinaryWriter bw ) 
		{
			bw.Write( enumerable.Count ); foreach( var item in enumerable) bw.Write( item ) ;
		}
        public static void binary_write( this List<int> enumerable, BinaryWriter bw ) 
		{
			bw.Write( enumerable.Count ); foreach( var item in enumerable) bw.Write( item ) ;
		}
        /// <summary>
        /// Each string is preceded by a presence flag, so null items survive a round trip through
        /// ReadNoNullListString.
        /// </summary>
        public static void binary_write( this List<string> enumerable, BinaryWriter bw ) 
		{
			bw.Write( enumerable.Count ); foreach( var item in enumerable) 
				{
				if(item == null) 
					{
						bw.Write(false);
					}
				else 
					{
						bw.Write(true);
						bw.Write(item);
					}
				}
		}
		/// <summary>
		/// Count, then per item a flag and the item's own binary_write data, the layout
		/// ReadNonNullArrayOfBin reads.
		/// </summary>
		public static void binary_write<T> (this List<T> enumerable, BinaryWriter bw) where T : IBinarizable
		{
			bw.Write( enumerable.Count ); foreach( var item in enumerable) 
				{
						if(item == null)
						{
							bw.Write(false);							
						} 
						else
						{
							bw.Write(true);
							item.binary_write(bw);
						}
				}
		}

		/// <summary>
		/// Copies the rest of FromStream, from its current position, into ToStream, using a
		/// 16384-byte buffer when bufferSize is negative; Stream.CopyTo rejects a size of 0.
		/// </summary>
		public static void MyCopyTo(this Stream FromStream, Stream ToStream, int bufferSize = -1)
		{
			if(bufferSize < 0) bufferSize = 16384;
			FromStream.CopyTo(ToStream, bufferSize);
		}
	}

}
