namespace PELRILOR.Scene
{
    using System.IO;
    using PELRILOR.Base;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Helper class to serialize objects.
    /// </summary>
    class Marshal
    {
        /// <summary>
        /// Create a byte[] containing serialized data of the object
        /// </summary>
        /// <param name="data">object to serialize</param>
        /// <returns>serialized data</returns>
        internal static byte[] dump(IBinarizable data)
        {
            // The stream is read after the writer is disposed; MemoryStream.ToArray still works on
            // a closed stream.
            var stream = new MemoryStream();
                using (BinaryWriter bw = new BinaryWriter(stream))
            {
                bw.Write(data);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Dump in file
        /// </summary>
        /// <param name="gameData">object to serialize</param>
        /// <param name="file">stream to write to</param>
        internal static void dump(IBinarizable gameData, Stream file)
        {
            // The writer is not disposed, so the caller's stream stays open; the caller owns
            // flushing and closing it.
            BinaryWriter bw = new BinaryWriter(file);
            bw.Write(gameData);
        }

        /// <summary>
        /// Load the stream using a binary format
        /// </summary>
        /// <param name="file">stream to seek</param>
        /// <returns>read object</returns>
        internal static T load<T>(Stream file) where T : IBinarizable, new()
        {
            BinaryReader br = new BinaryReader(file);
            T data = new T();
            // The new T() on the line above is replaced by the read result; the new() constraint
            // is kept anyway.
            data = br.Read<T>();
            return data;
        }
    }
}
