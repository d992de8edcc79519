using System;
using System.Collections.Generic;

using PELRILOR.Base;
using Microsoft.Xna.Framework;
using System.Linq;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Game;
using PELRILOR.Rpg;


namespace PELRILOR.Game
{
	public partial class Game_Map : IBinarizable
	{

		internal partial class HeatingZone
		{
			internal List<List<int[]>> frozen_tiles_by_z = new List<List<int[]>>();
			private List<int[]> frozen_tiles_breaking = new List<int[]>();

			/// <summary>
			/// Keeps frozen_tiles_by_z as one list per height, each list holding tiles of a single
			/// z, so every non-empty list is keyed by its first tile's z.
			/// </summary>
			void insert_tile(int[] tile)
			{
				//find zone that includes this tile
				if(intersection_zones != null)
				{
					// The first intersection zone whose radius covers the tile takes it, so
					// overlapping intersections depend on list order.
					foreach(var intersec in intersection_zones)
					{
						if(distance(tile, intersec.center) <= intersec.radius)
						{
							//tile is inside this intersection
							intersec.insert_tile(tile);
							return;
						}
					}
				}

				//tile is in the main zone
				//add tile to z list properly
				if(frozen_tiles_by_z .Count == 0)
				{
					frozen_tiles_by_z.Add(new List<int[]>(){ tile });
					return;
				}

				// Empty lists are dropped here because the lookups below read the first tile of
				// each list and would fail on an empty one.
				frozen_tiles_by_z.RemoveAll(x => x.Count == 0);//Facilitates deletion of empty lists


				// Picks the last list whose z is at or above the tile's; with no such list the
				// tile goes to the front.
				List<int[]> frozen_col_le = frozen_tiles_by_z .LastOrDefault(x => x .FirstOrDefault()[2] >= tile[2]);
				if(frozen_col_le == null)
				{
					frozen_tiles_by_z .Insert(0, new List<int[]>(){ tile });
					return;
				}
				if(frozen_col_le .FirstOrDefault()[2] == tile[2])
				{
					frozen_col_le .Add(tile);
					return;
				}

				int index = frozen_tiles_by_z .IndexOf(frozen_col_le);
				if(frozen_tiles_by_z .Count - 1 == index)
				{
					//list is ordered ascending.
					//This tile should come last on the list
					frozen_tiles_by_z .Add(new List<int[]>(){ tile });
					return;
				}

				// The new height goes right after the matched list, e.g. lists at z 5 and 2 with a
				// tile at z 3 give 5, 3, 2.
				frozen_tiles_by_z .Insert(index + 1, new List<int[]>(){ tile });
				return;
			}

			double distance(int[] a, Point p)
			{
				int dx = a[0] - p.X;
				int dy = a[1] - p.Y;
				return Math.Sqrt(dx * dx + dy * dy);
			}

			internal double distance(float x, float y, Point p)
			{
				float dx = x - p.X;
				float dy = y - p.Y;
				return Math.Sqrt(dx * dx + dy * dy);
			}


			/// <summary>
			/// Outside the radius this zone and its intersections add nothing; inside, dt plus each
			/// intersection's own delta adds up, e.g. dt 4 with one covering intersection of 2
			/// gives 6.
			/// </summary>
			internal int delta_t_from_xy(float x, float y)
			{
				double dist = distance(x, y, center);
				if(dist > radius)
				{
					return 0; 
				}


				int final_delta_t = dt;

				if(intersection_zones != null)
				{
					foreach(var intersec in intersection_zones)
					{
						final_delta_t += intersec .delta_t_from_xy(x, y);
					}
				}
				return final_delta_t;

			}
		}
	}
}
