using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Game
{
	/// <summary>
	/// What the debug views show over the map: points and segments (queued in new_*, shown in
	/// points/segments, taken away through rem_*), and which switches or variables the debug
	/// inspector lists.
	/// </summary>
	public class Game_DebugInfo
	{
		/// <summary>
		/// A marker at pixel p of the map at height z, with an optional label.
		/// </summary>
		public class DebugPoint
		{
			public Point p;
			public int z;
			public int diameter;
			public Color color;
			public string text;

			// x and y in tiles, z a height level.
			public static DebugPoint Create(float x, float y, int z, int diameter, Microsoft.Xna.Framework.Color color)
			{
				return new DebugPoint
				{
					p = to_pixels(x, y, z),
					z = z,
					diameter = diameter,
					color = new Color(color),
				};
			}
		}

		/// <summary>
		/// A line from p1 at height z1 to p2 at height z2.
		/// </summary>
		public class DebugSegment
		{
			public Point p1;
			public Point p2;
			public int z1;
			public int z2;
			public float width;
			public Color color;

			public static DebugSegment Create(float x1, float y1, int z1, float x2, float y2, int z2, float width, Microsoft.Xna.Framework.Color color)
			{
				return new DebugSegment
				{
					p1 = to_pixels(x1, y1, z1),
					p2 = to_pixels(x2, y2, z2),
					z1 = z1,
					z2 = z2,
					width = width,
					color = new Color(color),
				};
			}
		}

		// Tiles are 32 pixels; each height level raises the drawing by a tile depth.
		static Point to_pixels(float x, float y, int z)
		{
			return new Point((int)(x * 32), (int)(y * 32 - z * GraphicSettings.tileDepth));
		}

		public List<DebugPoint> new_points = new List<DebugPoint>();
		public List<DebugPoint> points = new List<DebugPoint>();
		public List<DebugPoint> rem_points = new List<DebugPoint>();
		public List<DebugSegment> new_segments = new List<DebugSegment>();
		public List<DebugSegment> segments = new List<DebugSegment>();
		public List<DebugSegment> rem_segments = new List<DebugSegment>();

		// Set when a character drops its path, so the path drawing is made again.
		public bool refresh_path;

		// 0 lists variables, 1 switches.
		public int inspector_varswitch_mode;
		// Whose: 0 game, 1 island, 3 party, from 4 the map events with switch 40 on, in id order.
		public int inspector_varswitch_gameislplay_mode;
		public int inspector_varswitch_eventid = -1;

		// Takes away everything drawn for the map that is left.
		public void ClearMapSetup()
		{
			rem_points.AddRange(points);
			rem_points.AddRange(new_points);
			new_points.Clear();
			rem_segments.AddRange(segments);
			rem_segments.AddRange(new_segments);
			new_segments.Clear();
		}

		public void toggle_switches(bool on_map = true)
		{
			toggle_inspector(1, on_map);
		}

		public void toggle_variables(bool on_map = true)
		{
			toggle_inspector(0, on_map);
		}

		// A first press shows the other list; each further press steps to the next owner, past
		// the events (there are none off the map) back to the game's own.
		void toggle_inspector(int mode, bool on_map)
		{
			if (inspector_varswitch_mode != mode)
				inspector_varswitch_mode = mode;
			else
			{
				inspector_varswitch_gameislplay_mode++;
				if (inspector_varswitch_gameislplay_mode == 2)
					inspector_varswitch_gameislplay_mode++;
			}
			if (inspector_varswitch_gameislplay_mode > 3)
			{
				int events_index = inspector_varswitch_gameislplay_mode - 4;
				Game_Event[] events = on_map && GameLogic.map != null
					? GameLogic.map.events.Values.Where(x => x.switches != null && x.switches[40]).OrderBy(x => x.id).ToArray()
					: new Game_Event[0];
				if (events_index >= events.Length)
				{
					inspector_varswitch_gameislplay_mode = 0;
					inspector_varswitch_eventid = -1;
				}
				else
					inspector_varswitch_eventid = events[events_index].id;
			}
		}
	}
}
