/*
 * Holds a dense grid of ints in one flat array indexed i + j*sizex + k*sizex*sizey. It offers 1-,
 * 2- and 3-argument accessors, resizing and shifting that rebuild the array, and binary
 * persistence of the three sizes followed by the data.
 */
using System;
using System.IO;
using System.Reflection;

namespace PELRILOR.Base
{
	[Serializable]
	[Obfuscation(Exclude = true)]
	public class Table : RubyObject
	{
		public int sizex;
		public int sizey;
		public int sizez;
		private int[] data = new int[0];

		public Table()
		{
		}

		/// <summary>
		/// The sizes stay 0 here, so the 2- and 3-argument accessors return -1 and ignore writes;
		/// only the flat indexer reaches the data.
		/// </summary>
		public Table(int size)
		{
			data = new int[size];
		}

		public Table(int sizex, int sizey)
		{
			data = new int[sizex * sizey];
			this.sizex = sizex;
			this.sizey = sizey;
		}

		public Table(int sizex, int sizey, int sizez)
		{
			data = new int[sizex * sizey * sizez];
			this.sizex = sizex;
			this.sizey = sizey;
			this.sizez = sizez;
		}

		public Table(BinaryReader br)
		{
			binary_read(br);
		}

		/// <summary>
		/// Coordinates at or beyond a size read as -1, and the 3-argument setter ignores them; only
		/// upper bounds are tested.
		/// </summary>
		public int getValue(int i, int j, int k)
		{
			if (i < sizex && j < sizey && k < sizez)
			{
				return data[i + j * sizex + k * (sizey * sizex)];
			}
			return -1;
		}

		[Obfuscation(Exclude = true)]
		public int this[int i, int j, int k]
		{
			get
			{
				if (i < sizex && j < sizey && k < sizez)
				{
					return data[i + j * sizex + k * (sizey * sizex)];
				}
				return -1;
			}
			set
			{
				if (i < sizex && j < sizey && k < sizez)
				{
					data[i + j * sizex + k * (sizey * sizex)] = value;
				}
			}
		}

		[Obfuscation(Exclude = true)]
		public int this[int index]
		{
			get
			{
				return data[index];
			}
			set
			{
				data[index] = value;
			}
		}

		/// <summary>
		/// Uses only the first layer (k = 0), checking i against sizex and j against sizey.
		/// </summary>
		[Obfuscation(Exclude = true)]
		public int this[int i, int j]
		{
			get
			{
				if (i < sizex && j < sizey)
				{
					return data[i + j * sizex];
				}
				return -1;
			}
			set
			{
				if (i < sizex && j < sizey)
				{
					data[i + j * sizex] = value;
				}
			}
		}

		public override void binary_write(BinaryWriter bw)
		{
			bw.Write(sizex);
			bw.Write(sizey);
			bw.Write(sizez);
			BinaryExtensions.Write<int>(bw, data);
		}

		public override void binary_read(BinaryReader br)
		{
			sizex = br.ReadInt32();
			sizey = br.ReadInt32();
			sizez = br.ReadInt32();
			data = BinaryExtensions.ReadArrayOf<int>(br, true);
		}

		/// <summary>
		/// Copies the x-y window [minx,maxx) by [miny,maxy) over every layer. Source cells outside
		/// the grid come back as -1.
		/// </summary>
		public Table subtable(int minx, int miny, int maxx, int maxy)
		{
			Table result = new Table(maxx - minx, maxy - miny, sizez);
			for (int x = 0; x < result.sizex; x++)
			{
				for (int y = 0; y < result.sizey; y++)
				{
					for (int z = 0; z < result.sizez; z++)
					{
						result[x, y, z] = this[x + minx, y + miny, z];
					}
				}
			}
			return result;
		}

		public override RubyObject deep_clone()
		{
			return BinaryExtensions.BinaryClone<Table>(this);
		}

		/// <summary>
		/// Cells in the overlap of the old and new sizes keep their values, and the rest start at
		/// 0. For example, a 2x2x1 table grown by dx 1 moves (1,1,0) from old index 3 to 1 + 1*3 =
		/// 4.
		/// </summary>
		public void inflate(int dx, int dy = 0, int dz = 0)
		{
			int[] old_data = data;
			int old_sizex = sizex;
			int old_sizey = sizey;
			int old_sizez = sizez;
			sizex += dx;
			sizey += dy;
			sizez += dz;
			data = new int[sizex * sizey * sizez];
			for (int x = 0; x < Math.Min(old_sizex, sizex); x++)
			{
				for (int y = 0; y < Math.Min(old_sizey, sizey); y++)
				{
					for (int z = 0; z < Math.Min(old_sizez, sizez); z++)
					{
						data[x + y * sizex + z * (sizey * sizex)] = old_data[x + y * old_sizex + z * (old_sizey * old_sizex)];
					}
				}
			}
		}

		/// <summary>
		/// Every value moves by (dx,dy,dz) into a fresh zeroed array of the same size. Values
		/// pushed past an edge are dropped, and vacated cells become 0.
		/// </summary>
		public void shift(int dx, int dy, int dz = 0)
		{
			int[] old_data = data;
			data = new int[sizex * sizey * sizez];
			for (int x = 0; x < sizex; x++)
			{
				int nx = x + dx;
				if (nx >= 0 && nx < sizex)
				{
					for (int y = 0; y < sizey; y++)
					{
						int ny = y + dy;
						if (ny >= 0 && ny < sizey)
						{
							for (int z = 0; z < sizez; z++)
							{
								int nz = z + dz;
								if (nz >= 0 && nz < sizez)
								{
									data[nx + ny * sizex + nz * (sizey * sizex)] = old_data[x + y * sizex + z * (sizey * sizex)];
								}
							}
						}
					}
				}
			}
		}

		public void dispose()
		{
			data = null;
		}
	}
}
