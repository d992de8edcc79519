/*
 * Map-tile sprites kept in a shared static queue for reuse. A tile may hold child tiles in layers.
 * The Bitmap overload of Create reuses or makes a tile and resets its fields. The Texture2D
 * overload wraps the texture in a new Bitmap, which the tile owns. dispose first disposes every
 * child layer and, when the tile doesn't own its bitmap, drops the reference. Then it puts the
 * tile back in the queue.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Drawing
{
	/**************************************************************************/
	/*                                 Tile                                   */
	/**************************************************************************/
	public class Tile : Sprite
	{
		static Queue<Tile> pool = new Queue<Tile>();
		public Point animation_off;
		public bool ownsItsBitmap;
		public int ax, ay;
		public int flags;
		public uint wall_tile_id;
		internal Tile[] layers;
		internal bool deepwall;

		/// <summary>
		/// Recursive: a tile counts as animated when its own frame step is positive or when any
		/// non-null layer is animated, however deep.
		/// </summary>
		public bool animated {
			get {
				if (animation_off.X <= 0) {
					if (layers != null) {
						return layers.Any(x => x != null && x.animated);
					}
					return false;
				}
				return true;
			}
		}

		public bool transparent {
			get {
				// Bit 0 of flags; the other bits are left untouched by the setter.
				return ((flags & 1) != 0);
			}
			set {
				if (value) {
					flags |= 1;
					return;
				}
				flags &= ~1;
			}
		}

		public static Tile Create(Bitmap bitmap, int ax, int ay, int z, uint wall_id, Rectangle source, Point animation_off, bool ownsItsBitmap, Viewport viewport)
		{
			Tile result = null;

			if (pool.Count > 0) {
				result = pool.Dequeue();
				result.setup();
			} else {
				result = new Tile();
			}

			result.bitmap = bitmap;
			result.translucency = false;
			result.transparent = false;
			result.ax = ax;
			result.ay = ay;
			result.x = ax;
			result.y = ay;
			result.z = z;
			result.deepwall = false;
			result.wall_tile_id = wall_id;
			result.src_rect_set(source);
			result.animation_off = animation_off;
			result.ownsItsBitmap = ownsItsBitmap;
			result.viewport = viewport;

			return result;
		}

		public static Tile Create(Texture2D texture2D, int ax, int ay, int z, uint wall_id, Rectangle source, Point animation_off, bool ownsItsBitmap, Viewport viewport)
		{
			var bmp = new Bitmap(texture2D);
			// Passes true whatever ownsItsBitmap was, because the bitmap made on the line above
			// belongs only to this tile.
			return Create(bmp, ax, ay, z, wall_id, source, animation_off, true, viewport);
		}

		public Tile() : base(true)
		{
		}

		public override void dispose()
		{
			// A shared bitmap is dropped here before dispose_no_pool runs.
			if (!ownsItsBitmap) {
				bitmap = null;
			}

			if (layers != null) {

				// Child layers go back to the queue along with this tile.
				foreach (var l in layers) {
					if (l != null) { l.dispose(); }
				}
				layers = null;
			}

			dispose_no_pool();
			pool.Enqueue(this);
		}

		internal void set_layer(int layer, Tile tile)
		{
			// The array grows to exactly layer + 1. Example: length 2 and layer 4 give length 5,
			// with slots 2 and 3 left null.
			if (layers == null) {
				layers = new Tile[layer + 1];
			}
			else if (layers.Length <= layer) {
				Array.Resize(ref layers, layer + 1);
			}
			layers[layer] = tile;
		}
	}
}
