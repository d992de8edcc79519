/*
 * Holds the window size, position and full-screen flag, with windowed 960x540 defaults at the
 * origin, saved and loaded as five fields in a fixed order.
 */
using System;
using System.IO;
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace PELRILOR.Drawing
{
    [Serializable]
    public class WindowSettings : IBinarizable
    {
        public bool FullScreen;
        public int width = 960, height = 540;
        public Point position = Point.Zero;

        /// <summary>
        /// binary_read must read in this same order; the record is four int32 values plus a
        /// one-byte bool, 17 bytes in all.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(width);
            bw.Write(height);
            bw.Write(position.X);
            bw.Write(position.Y);
            bw.Write(FullScreen);
        }

        public void binary_read(BinaryReader br)
        {
            width = br.ReadInt32();
            height = br.ReadInt32();
            position.X = br.ReadInt32();
            position.Y = br.ReadInt32();
            FullScreen = br.ReadBoolean();
        }
    }
}
