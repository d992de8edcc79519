/*
 * Converts objects to and from bytes with DataContractSerializer over the binary XML encoding.
 * Deserialize reads back what Serialize wrote, given the same T.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace PELRILOR.Base
{
	public static class BinarySerializer
	{
		public static byte[] Serialize<T>(T obj)
		{
			DataContractSerializer serializer = new DataContractSerializer(typeof(T));
			MemoryStream stream = new MemoryStream();
			// The writer must be disposed before ToArray so that its buffered output is flushed
			// into the stream.
			using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
			{
				serializer.WriteObject(writer, obj);
			}
			return stream.ToArray();
		}

		public static T Deserialize<T>(byte[] data)
		{
			DataContractSerializer serializer = new DataContractSerializer(typeof(T));
			using (MemoryStream stream = new MemoryStream(data))
			{
				using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
				{
					return (T)serializer.ReadObject(reader);
				}
			}
		}
	}
}
