/*
 * Map-tile sprites that are kept in a shared static queue and reused instead of being rebuilt each
 * time. Create takes a tile from the queue, or makes one, and resets its texture, anchor, source
 * rectangle and animation step. dispose puts the tile back in the queue. Each frame,
 * update_loop_xy turns the fixed anchor (ax, ay) into a zoomed screen position relative to a
 * scroll origin and moves the source rectangle to the current animation frame.
 * reverse_set_position_xy goes the other way, without zoom.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace PELRILOR.Drawing
{
	/**************************************************************************/
	/*                                 Tile                                   */
	/**************************************************************************/
	public class MaxiTile : Sprite
	{
		/// <summary>
		/// Shared by every MaxiTile. A tile enters it in dispose and leaves it in Create.
		/// </summary>
		static Queue<MaxiTile> pool = new Queue<MaxiTile>();
		/// <summary>
		/// Only X is read here: it is the horizontal step between animation frames in the texture,
		/// and any positive value marks the tile as animated.
		/// </summary>
		public Point animation_off;
		public int ax, ay;
		/// <summary>
		/// Frame 0's source X. Animation always offsets from this value, never from the current
		/// src_rect_x.
		/// </summary>
		int original_source_x;
		internal bool has_shadow;

		public bool animated {
			get {
				return animation_off.X > 0;
			}
		}

		public override void dispose()
		{
			// The guard keeps a tile that is already disposed from being queued twice and handed
			// out to two callers.
			if (_disposed) return;

			dispose_no_pool();
			pool.Enqueue(this);
		}

		public override void setup()
		{
			base.setup();
			// All-zero colour, so a reused tile carries no tint from its previous use.
			color = new PELRILOR.Base.Color(0, 0, 0, 0);
			visible = true;
			has_shadow = false;
		}

		public static MaxiTile Create(Texture2D texture2D, int ax, int ay, int z, Rectangle source, Point animation_off, Viewport viewport, float dz = 0, bool translucent = false)
		{
			MaxiTile result = null;

			if (pool == null) { throw new System.NullReferenceException("Pool is null"); }
			// Null entries are skipped; any non-null entry is reset with setup before use.
			while (result == null && pool.Count > 0) {
				result = pool.Dequeue();
				if (result != null) { result.setup(); }
			}
			if (result == null) { result = new MaxiTile(); }

			// With a null texture, no bitmap is assigned here.
			if (texture2D != null) {
				result.bitmap = new Bitmap(texture2D);
				result.bitmap.draw_priority = -1;
			}
			result.verticality = 0;

			result.ax = ax;
			result.ay = ay;
			result.x = ax;
			result.y = ay;
			result.z = z;
			result.src_rect_set(source);
			result.original_source_x = source.X;
			result.animation_off = animation_off;
			result.translucency = translucent;
			result.dz = dz;
			result.viewport = viewport;

			return result;
		}

		public MaxiTile() : base(true)
		{
		}

		public void update_loop_xy(int ox, int oy, int mapw, int maph, int pattern)
		{
			x = (int)((ax - ox) * zoom_x);
			y = (int)((ay - oy) * zoom_y);

			if (animated) {
				// Example: original_source_x 32, step 32, pattern 2 gives a source X of 32 + 32*2
				// = 96.
				src_rect_x = original_source_x + animation_off.X * pattern;
			}

		}

		internal void reverse_set_position_xy(int ox, int oy)
		{
			// Uses the screen x/y without dividing out zoom, so it undoes update_loop_xy exactly
			// only at zoom 1.
			ax = x + ox;
			ay = y + oy;
		}
	}
}
