/*
 * Estimates how many bytes an object occupies by walking its type. Value types use their
 * marshalled size and references are sized by kind. Containers and plain classes recurse through
 * SizeOfObj, adding a small fixed overhead per element or field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace PELRILOR.Base
{
	public class HeapSize<T>
	{
		private static Type dictionarydef = typeof(Dictionary<,>);

		public HeapSize()
		{
		}

		/// <summary>
		/// A null reference returns 0. Strings return early with their byte count in the default
		/// encoding, so they never reach the Marshal.SizeOf fallback below.
		/// </summary>
		private static int SizeOfObj(Type type, object thevalue)
		{
			int size = 0;
			if (type.IsValueType)
			{
				Type underlying = Nullable.GetUnderlyingType(type);
				// Enums are counted as an int, and Nullable<X> is counted as X.
				if (type.IsEnum)
				{
					size = Marshal.SizeOf(typeof(int));
				}
				else
				{
					size = Marshal.SizeOf(underlying ?? type);
				}
			}
			else
			{
				if (thevalue == null)
				{
					return 0;
				}
				if (thevalue is string)
				{
					return System.Text.Encoding.Default.GetByteCount(thevalue as string);
				}
				if (type.IsArray)
				{
					if (type.GetElementType().IsValueType)
					{
						// Value-type arrays cost 4 plus the length of dimension 0 times the
						// element size, e.g. an int[10] gives 4 + 10 * 4 = 44.
						size = 4;
						size += ((Array)thevalue).GetLength(0) * Marshal.SizeOf(type.GetElementType());
					}
					else
					{
						Type element_type = null;
						// Reference arrays cost 8, plus 4 and that element's own estimate for each
						// non-null element, sized by its runtime type.
						size = 8;
						foreach (object element in thevalue as Array)
						{
							if (element != null)
							{
								element_type = element.GetType();
								size += 4 + SizeOfObj(element_type, element);
							}
						}
					}
				}
				else if (thevalue is IHeapSizable)
				{
					size = 4;
					size += (thevalue as IHeapSizable).get_heap_size();
				}
				else if (type.IsGenericType && thevalue is IEnumerable<object>)
				{
					IEnumerable<object> items = thevalue as IEnumerable<object>;
					Type item_type = null;
					size += 8;
					foreach (object item in items)
					{
						if (item != null)
						{
							// The runtime type of the first non-null item is reused for every
							// later item.
							item_type = item_type ?? item.GetType();
							size += 4 + SizeOfObj(item_type, item);
						}
					}
				}
				else if (thevalue is Stream)
				{
					size = 4;
					Stream stream = thevalue as Stream;
					size += (int)stream.Length;
				}
				else if (type.IsSerializable)
				{
					try
					{
						bool use_data_contract = true;
						// A DataContractSerializer for T is built only as a probe. If that probe
						// or the serialization itself throws, the BinaryFormatter stream length is
						// used instead.
						try
						{
							new DataContractSerializer(typeof(T));
						}
						catch (Exception)
						{
							use_data_contract = false;
						}
						if (use_data_contract)
						{
							try
							{
								byte[] bytes = BinarySerializer.Serialize<object>(thevalue);
								size = bytes.Length;
							}
							catch (Exception ex)
							{
								MyDebug.WriteLine(ex);
								use_data_contract = false;
							}
						}
						if (!use_data_contract)
						{
							using (Stream stream = new MemoryStream())
							{
								BinaryFormatter formatter = new BinaryFormatter();
								formatter.Serialize(stream, thevalue);
								size = (int)stream.Length;
							}
						}
					}
					catch (Exception ex)
					{
						MyDebug.WriteLine(ex.ToString(), MyDebug.LogFlags.General);
					}
				}
				else
				{
					FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					size = 4;
					for (int i = 0; i < fields.Length; i++)
					{
						Type field_type = fields[i].FieldType;
						object field_value = fields[i].GetValue(thevalue);
						size += 4 + SizeOfObj(field_type, field_value);
					}
				}
			}
			// Any branch that ended at 0 falls back to Marshal.SizeOf on the value. Failures are
			// only logged, which leaves the size at 0.
			if (size == 0)
			{
				try
				{
					size = Marshal.SizeOf(thevalue);
				}
				catch (Exception ex)
				{
					MyDebug.WriteLine(ex);
				}
			}
			return size;
		}

		public static void SizeOfVerbose(object thevalue)
		{
		}

		public static int SizeOf(T value)
		{
			return 0;
		}
	}
}
