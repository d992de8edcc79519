/*
 * Stores the map's islands by id and keeps a bounding box over those that are not abstract and
 * belong to DataBase.island_set. refresh_size rebuilds the box from scratch and then calls
 * end_bounds_editing. apply_island_bounds only widens the box for one island. binary_read rebuilds
 * the dictionary and then calls refresh_size, so the box itself is never written. WorldInfo is a
 * separate list entry that stores only its id, name and color.
 */
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using Microsoft.Xna.Framework;

namespace PELRILOR.Rpg
{
	/// <summary>
	/// Class to virtualize the map over a big x y grid.
	/// May be edited, even on the fly
	/// </summary>
	[System.Serializable]
	public class World : IBinarizable, System.ICloneable
	{
		public int width;

		public int height;

		/// <summary>
		/// Left-most x position of any island
		/// </summary>
		public int min_x { get; private set; }
		/// <summary>
		/// Upper-most y position of any island
		/// </summary>
		public int min_y { get; private set; }
		/// <summary>
		/// Right-most x position of any island
		/// </summary>
		public int max_x { get; private set; }
		/// <summary>
		/// Bottom-most y position of any island
		/// </summary>
		public int max_y { get; private set; }

		/// <summary>
		/// Partially depends on the map's bounds,
		/// so recompute it after resizing a map.
		/// </summary>
		public List<Bookmark> make_bookmarks()
		{
			List<Bookmark> temp = new List<Bookmark>();

			foreach (Island island in islands.Values)
			{
				// Each island first gets a level-10 bookmark at the centre of its bounds, at the
				// water height; bounds of 64 by 40 give 32, 20.
				temp.Add(new Bookmark(
					island.id,
					10,
					"",
					0,
					island.bounds.Width / 2,
					island.bounds.Height / 2,
					WaterSettings.water_z));

				foreach (int level in island.enabled_levels)
				{
					if (level != 10) // Default bookmark for level 10 added by each island.
					{
						// Other enabled levels get a bookmark at the full bounds width and height
						// with z 0.
						temp.Add(new Bookmark(island.id, level, "", 0, island.bounds.Width, island.bounds.Height, 0));
					}
				}

				foreach (Bookmark b in island.bookmarks)
				{
					temp.Add(b);
				}
			}
			// Sorting by island, then map, then event id keeps each island's bookmarks together.
			var sorted = temp.OrderBy(x => x.island_id).ThenBy(
				x => x.map_id).ThenBy(x => x.event_id).ToList();
			return sorted;
		}

		public bool bookmarks_changed;

		/// <summary>
		/// Change width and height to the bounds of the islands
		/// </summary>
		public void refresh_size()
		{
			// Starting at the opposite int limits lets the first counted island set every extent.
			min_x = int.MaxValue;
			min_y = int.MaxValue;
			max_x = int.MinValue;
			max_y = int.MinValue;
			width = int.MinValue;
			height = int.MinValue;
			foreach (Island island in islands.Values)
			{
				if (!island.isabstract && island.island_set == DataBase.island_set)
				{
					if (min_x > island.bounds.X) { min_x = island.bounds.X; }
					if (min_y > island.bounds.Y) { min_y = island.bounds.Y; }
					if (max_x < island.bounds.Right) { max_x = island.bounds.Right; }
					if (max_y < island.bounds.Bottom) { max_y = island.bounds.Bottom; }
					if (width < island.bounds.Right) { width = island.bounds.Right; }
					if (height < island.bounds.Bottom) { height = island.bounds.Bottom; }
				}

			}
			// Replaces min_x and min_y with fixed defaults and insets all four extents by the map
			// border; width and height keep the largest right and bottom edges.
			end_bounds_editing();
			if (width == 0) { MyDebug.Break(); }
		}

		public void binary_read(System.IO.BinaryReader br)
		{
			islands = new Dictionary<int, Island>();
			Island[] v = br.ReadArrayOfBin<Island>();

			foreach (Island island in v)
			{
				// Dictionary.Add throws if two islands share an id.
				islands.Add(island.id, island);
			}
			refresh_size();
		}

		public void binary_write(System.IO.BinaryWriter bw)
		{
			Island[] v = islands.Values.ToArray();
			bw.Write<Island>(v);
		}

		public bool loop_xy;

		public Dictionary<int, Island> islands = new Dictionary<int, Island>();

		public World() { }

		/// <summary>
		/// Copies each island through Island.Clone plus the six extent values; other fields keep
		/// the new World's defaults.
		/// </summary>
		public object Clone()
		{
			World cp = new World();
			foreach (var island in islands)
			{
				cp.islands[island.Key] = (Island)island.Value.Clone();
			}

			cp.min_x = this.min_x;
			cp.max_x = this.max_x;
			cp.min_y = this.min_y;
			cp.max_y = this.max_y;
			cp.width = this.width;
			cp.height = this.height;
			return cp;
		}

		/// <summary>
		/// Wraps values from -width upward into [0, width): with width 100, -3 becomes 97 and 250
		/// becomes 50. A zero or negative size leaves that axis unchanged.
		/// </summary>
		public void wrap_xy(ref double x, ref double y)
		{
			if (width > 0)
			{ x = (x + width) % width; }
			if (height > 0)
			{ y = (y + height) % height; }
		}

		/// <summary>
		/// Grows the extents to cover bounds but never shrinks them. The island under key only
		/// decides whether the bounds count, and its stored bounds are not read.
		/// </summary>
		public void apply_island_bounds(int key, Rectangle bounds)
		{
			Island island = islands[key];
			if (island.isabstract)
			{ return; }
			if (island.island_set != DataBase.island_set)
			{ return; }

			if (min_x > bounds.X) { min_x = bounds.X; }
			if (min_y > bounds.Y) { min_y = bounds.Y; }

			if (max_x < bounds.Right) { max_x = bounds.Right; }
			if (max_y < bounds.Bottom) { max_y = bounds.Bottom; }

			if (width < bounds.Right) { width = bounds.Right; }
			if (height < bounds.Bottom) { height = bounds.Bottom; }
		}

		public void end_bounds_editing()
		{
			// Defaults
			min_x = 45 ;
			min_y = -5 ;
			min_x += GraphicSettings.map_border;
			min_y += GraphicSettings.map_border;
			max_x -= GraphicSettings.map_border;
			max_y -= GraphicSettings.map_border;
		}
	}

	public class WorldInfo : IListItem, IBinarizable
	{
        /// <summary>
        /// Reads id, name and color in the order binary_write writes them.
        /// </summary>
        public void binary_read(System.IO.BinaryReader br)
        {
			list_id = br.ReadInt32();
			list_name = br.ReadString();
			list_color = br.ReadInt32();
		}

        public void binary_write(System.IO.BinaryWriter bw)
        {
			bw.Write(list_id);
			bw.Write(list_name);
			bw.Write(list_color);
		}

        public int list_color { get; set; }
		public int list_id { get; set; }
		public string list_name { get => name; set => name = value; }
		public bool touched { get; set; }
		public string checksum { get; set; }

		public string name;
	}
}
