/*
 * Stores an image as a palette of distinct colours plus one short index per pixel. The constructor
 * builds both from a flat colour array. binary_write and binary_read store and restore the two
 * arrays in the same order: colour count, packed colours, index count, indexes. getPix and
 * ToColorArray map indexes back to colours.
 */
using PELRILOR.Base;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Drawing
{
	/**************************************************************************/
	/*                               PixelData                                */
	/**************************************************************************/
	public class PixelData : IBinarizable
	{
		Color[] colors;
		short[] indexes;
		Color[] _color_table;
		/// <summary>
		/// The full colour array is built on first access and then reused.
		/// </summary>
		internal Color[] color_table {
			get {
				if (_color_table == null) {
					_color_table = ToColorArray();
				}
				return _color_table;
			}
		}

		public PixelData() { }
		public PixelData(Color[] data)
		{
			var palettecolors = new List<Color>();
			var pixs = new List<short>();
			for (int i = 0; i < data.Length; i++) {
				// Uses a linear search over the palette, so cost grows with pixel count times
				// distinct colours.
				int id = palettecolors.IndexOf(data[i]);
				if (id < 0) {
					palettecolors.Add(data[i]);
					id = palettecolors.Count - 1;
				}
				// The cast assumes at most 65536 distinct colours. Indexes are read back as
				// unsigned values.
				pixs.Add((short)id);
			}
			colors = palettecolors.ToArray();
			indexes = pixs.ToArray();
		}

		public void binary_write(BinaryWriter bw)
		{
			bw.Write(colors.Length);
			foreach (Color s in colors) {
				bw.Write(s.PackedValue);
			}
			bw.Write(indexes.Length);
			foreach (short s in indexes) {
				bw.Write(s);
			}
		}
		public void binary_read(BinaryReader br)
		{
			int i = br.ReadInt32();
			colors = new Color[i];
			for (int l = 0; l < i; l++) {
				colors[l] = new Color { PackedValue = br.ReadUInt32() };
			}
			i = br.ReadInt32();
			indexes = new short[i];
			for (int l = 0; l < i; l++) {
				indexes[l] = br.ReadInt16();
			}
		}

		internal Color getPix(int p)
		{
			// A pixel past the end reads as opaque black instead of throwing.
			if (indexes.Length <= p) { return new Color(0, 0, 0, 255); }
			// Example: index 40000 is stored as the short -25536, and this cast turns it back into
			// 40000.
			return colors[(ushort)indexes[p]];
		}

		internal Color[] ToColorArray()
		{
			var arr = new Color[indexes.Length];
			for (int i = 0; i < indexes.Length; i++) {
				arr[i] = colors[(ushort)indexes[i]];
			}
			return arr;
		}
	}
}
