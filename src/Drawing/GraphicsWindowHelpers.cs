/*
 * Builds window backgrounds, cursors, speech balloons and selection frames by cutting a source
 * texture into corner, edge and centre pieces and stretching them to a target size. The cut-up
 * either draws straight into a render target through the shared SpriteBatch (window_back, cursor,
 * DrawWithBorder) or becomes an array of Sprites whose positions and zooms are refreshed on each
 * call. Sprite arrays are reused between calls: a null array or null slot is filled with a new
 * sprite, while existing sprites keep most settings and only get new position and zoom. The window
 * gradient is one shared 64x64 bitmap, reference counted and rebuilt when its recolor changes or
 * its render target is lost.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Drawing
{
	public class GraphicsWindowHelpers
	{
		/// <summary>
		/// Recolor index the cached gradient was built for; compared with window_back_recolor to
		/// decide whether the gradient must be rebuilt.
		/// </summary>
		static int gradient_back_cachedcolor;
		/// <summary>
		/// Shared gradient bitmap; the cache holds one reference and each window_back_sprites call
		/// adds another for the sprite set it returns.
		/// </summary>
		static Bitmap gradient_back;
		public static void window_back(Bitmap backTex, int width, int height, string back_filename, int player_index, int back_color, Color linescolor, int background, int y_off = 0)
		{
			// Centres the window horizontally in backTex, e.g. backTex width 200 and width 160
			// give xoff 20.
			int yoff = y_off;
			int xoff = (backTex.width - width) / 2;

			// After Inflate(-2,-2) below, this becomes inset 4 on each side, e.g. width 160 gives
			// X = xoff + 4 and Width 152.
			Rectangle dest = new Rectangle(xoff + 2, yoff + 2, width - 4, height - 4);
			Bitmap backfill = GraphicCache.system(back_filename, back_color);
			Bitmap backwithlines = GraphicCache.system(string.Format("Backgrounds/gui_back_{0:00}", background));
			// The render target must be set before Begin; End must run before restoreRenderTarget,
			// or the batch is flushed to the wrong target.
			Graphics.SetRenderTarget((backTex.texture as RenderTarget2D));
			Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointWrap);
			Color linesc_withop = linescolor.Clone();
			linesc_withop.alpha = 40.8f;
			dest.Inflate(-2, -2);
			Graphics.SpriteBatch.Draw(backfill, dest, back_fill_source, Microsoft.Xna.Framework.Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0.1f);
			// Uses dest as both destination and source, so with PointWrap the line texture tiles
			// in window coordinates instead of being stretched.
			Graphics.SpriteBatch.Draw(backwithlines, dest, dest, linesc_withop, 0f, Vector2.Zero, SpriteEffects.None, 0.1f);
			dest.Inflate(2, 2);
			// player_index -1 picks entry 0 of back_border_source; stretch_center false draws only
			// the eight border pieces, leaving the fill and lines visible.
			DrawWithBorder(backfill, 16, width, height, xoff, yoff, GraphicsWindowHelpers.back_border_source[((player_index + 1))], false);
			Graphics.SpriteBatch.End();
			Graphics.restoreRenderTarget();
		}
		// Cursors are 32 wide, and 32 tall
		public static RenderTarget2D cursor(Bitmap windowskin, PELRILOR.Base.Rect cursor_rect)
		{
			// Draws a nine-piece frame with border 9 from the windowskin into a pooled render
			// target sized to cursor_rect, and returns that target to the caller.
			Rectangle rect = (Rectangle)cursor_rect;
			RenderTarget2D tex = Graphics.pool_rendertarget(rect.Width, rect.Height);
			// Cleared before drawing, since the cursor is drawn with transparent corners and a
			// reused target may hold earlier content.
			Graphics.ClearAndSetRenderTarget(tex);
			Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred);
			// With border 9 the stretched centre comes from (73,73,14,14) and fills rect.Width -
			// 18 by rect.Height - 18.
			Rectangle cursorSource = new Rectangle(64, 64, 32, 32);
			DrawWithBorder(windowskin, 9, rect.Width, rect.Height, 0, 0, cursorSource, true);
			Graphics.SpriteBatch.End();
			Graphics.restoreRenderTarget();

			return tex;
		}
		/// <summary>
		/// Returns ten sprites: the shared gradient, the tiled line pattern and eight border
		/// pieces; window_back_recolor selects both the border bitmap and the gradient cache key.
		/// </summary>
		public static Sprite[] window_back_sprites(Sprite[] sprites, int width, int height, string back_filename, Color back_color, Color dark_gradient_color, Color lines_color, int window_back_recolor = -1, int window_back_texture = 0, int back_player_index = -1)
		{
			Bitmap bitmap = GraphicCache.system(back_filename, window_back_recolor);
			string[] parts = back_filename.Split('_');
			string name = parts[parts.Length - 1];

			Bitmap lines_bmp_wrap = GraphicCache.system(string.Format("Backgrounds/gui_back_{0:00}", window_back_texture));

			// Set to true whenever gradient_back must be rebuilt below.
			bool disposed = false;
			if (gradient_back == null || gradient_back.disposed)
			{
				disposed = true;
			} else if (gradient_back_cachedcolor != window_back_recolor)
			{
				RenderTarget2D rt = (gradient_back.texture as RenderTarget2D);
				// The cache drops its own reference; the old gradient is disposed only once no
				// sprite set still counts it.
				gradient_back.references -= 1;
				if (gradient_back.references <= 0) gradient_back.dispose();
				gradient_back = null;
				disposed = true;
			} else
			{
				// Same recolor: the cached gradient is kept unless its render target is gone, lost
				// or disposed.
				RenderTarget2D rt = (gradient_back.texture as RenderTarget2D);
				if (rt == null)
				{
                    gradient_back = null;
                    disposed = true;
				}
				// A render target whose content was lost no longer holds the gradient, so it is
				// released and redrawn.
				if (rt != null && rt.IsContentLost)
				{
					rt.Dispose();
					disposed = true;
				}
				if (rt != null && rt.IsDisposed)
				{
                    gradient_back = null;
                    disposed = true;
				}
			}
			if (disposed)
			{
				// Rebuilds the gradient: 64x64 filled with back_color, with the top 24 rows
				// shading vertically from dark_gradient_color at alpha 96 down to back_color.
				gradient_back_cachedcolor = window_back_recolor;
				gradient_back = new Bitmap(64, 64);
				// This reference belongs to the cache itself and is the one released when the
				// recolor changes.
				gradient_back.references += 1;
				gradient_back.clear(back_color);
				dark_gradient_color.alpha = 96.0f;
				gradient_back.gradient_fill_rect(0, 0, 64, 24, dark_gradient_color, back_color, vertical: true);
			}
			int border = 14;
			int xoff = 0;
			int yoff = 0;
			// One reference per returned sprite set, so right after a rebuild the count is 2.
			gradient_back.references += 1;

			// Border 14 over a 32x32 source leaves 4-pixel edge strips; back_player_index -1 picks
			// entry 0 of back_border_source.
			return sprites_from_border(sprites, width, height, gradient_back, lines_bmp_wrap, lines_color, back_border_source[(back_player_index + 1)], back_fill_source, bitmap, border, xoff, yoff);
		}
		public static Sprite[] balloon_back_sprites(Sprite[] sprites, int width, int height, string back_filename)
		{
			// Nine-piece frame from (0,0,18,18) with border 6, so each corner, edge and the centre
			// are 6 pixels wide in the source.
			Bitmap bitmap = GraphicCache.system(back_filename);
			string[] parts = back_filename.Split('_');
			string name = parts[parts.Length - 1];
			int border = 6;
			int xoff = 0;
			int yoff = 0;
			Rectangle border_source = new Rectangle(0, 0, 18, 18);

			return sprites_from_border(sprites, width, height, border_source, bitmap, border, xoff, yoff);
		}

		/// <summary>
		/// Nine sprites: index 0 is the stretched centre, then top-left, top, top-right, right,
		/// bottom-right, bottom, bottom-left, left; sprites must be null or hold at least nine
		/// slots, with the same order as earlier calls.
		/// </summary>
		static Sprite[] sprites_from_border(Sprite[] sprites, int width, int height, Rectangle border_source, Bitmap bitmap, int border, int xoff, int yoff)
		{
            List<Rectangle> borderRects = new List<Rectangle>()
            {
                new Rectangle(xoff + border, yoff + border, width - 2 * border, height - 2 * border),

                new Rectangle(xoff, yoff, border, border),
                new Rectangle(xoff+border, yoff, width - 2*border, border),
                new Rectangle(xoff+width-border, yoff, border, border),

                new Rectangle(xoff+width-border, yoff + border, border, height - 2*border),

                new Rectangle(xoff+width-border, yoff + border + height - 2*border, border, border),

                new Rectangle(xoff + border, yoff + border + height - 2*border, width - 2 * border, border),
                new Rectangle(xoff, yoff + border + height - 2*border, border, border),
                new Rectangle(xoff, yoff + border, border, height - 2 * border)
            };
            List<Rectangle> sources_rect = new List<Rectangle>
            {
                new Rectangle(border_source.Left+border, border_source.Top+border, border_source.Width - 2*border, border_source.Height - 2*border),

                new Rectangle(border_source.Left, border_source.Top, border, border),
                new Rectangle(border_source.Left+border, border_source.Top, border_source.Width - 2*border, border),
                new Rectangle(border_source.Right-border, border_source.Top, border, border),

                new Rectangle(border_source.Right-border, border_source.Top + border, border, border_source.Height - 2*border),

                new Rectangle(border_source.Right-border, border_source.Bottom - border, border, border),

                new Rectangle(border_source.Left+border, border_source.Bottom - border, border_source.Width - 2*border, border),
                new Rectangle(border_source.Left, border_source.Bottom - border, border, border),
                new Rectangle(border_source.Left, border_source.Top + border, border, border_source.Height - 2*border)
            };
			// Passing null creates the array; a reused array keeps each existing sprite's bitmap
			// and source rect.
			if (sprites == null) sprites = new Sprite[sources_rect.Count];

			for (int i = 0; i < sources_rect.Count; i++)
			{
				Sprite sprite = sprites[i];
                // The parameter is reused for the current piece's source so the zoom below divides
                // by that piece's size.
                border_source = sources_rect[i];

                if (sprite == null)
				{
					sprite = Sprite.Create();
					sprite.bitmap = bitmap;
					sprite.src_rect_set(border_source);
					sprite.ox = 0;
					sprite.oy = 0;
					sprite.opacity = 255;
					sprites[i] = sprite;
				}
				
                Rectangle destination = borderRects[i];
				sprite.x = destination.X;
				sprite.y = destination.Y;
				// Zoom is destination over source, e.g. a top edge of width 100 with border 6 has
				// dest width 88 over source width 6, about 14.67.
				sprite.zoom_x = (float)destination.Width / (float)border_source.Width;
				sprite.zoom_y = (float)destination.Height / (float)border_source.Height;
			}
			return sprites;
		}
		/// <summary>
		/// Ten sprites: 0 is the gradient stretched over the window inset by 4, 1 is the line
		/// pattern, 2 to 9 are the border pieces in the order of the other overload; no centre
		/// piece is cut from the border source.
		/// </summary>
		static Sprite[] sprites_from_border(Sprite[] sprites, int width, int height, Bitmap gradient_back, Bitmap lines_bmp_wrap, Color lines_color, Rectangle border_source, Rectangle filler_source, Bitmap bitmap, int border, int xoff, int yoff)
		{
			List<Rectangle> borders = new List<Rectangle>()
			{
				new Rectangle(xoff + 4, yoff + 4, width - 8, height - 8),
				new Rectangle(xoff + 4, yoff + 4, width - 8, height - 8),

				new Rectangle(xoff, yoff, border, border),
				new Rectangle(xoff+border, yoff, width - 2*border, border),
				new Rectangle(xoff+width-border, yoff, border, border),

				new Rectangle(xoff+width-border, yoff + border, border, height - 2*border),

				new Rectangle(xoff+width-border, yoff + border + height - 2*border, border, border),

				new Rectangle(xoff + border, yoff + border + height - 2*border, width - 2 * border, border),
				new Rectangle(xoff, yoff + border + height - 2*border, border, border),
				new Rectangle(xoff, yoff + border, border, height - 2 * border)
			};
			List<Rectangle> sources_rect = new List<Rectangle>
			{
				new Rectangle(0, 0, 64, 64),
				new Rectangle(0, 0, width - 8, height - 8),

				new Rectangle(border_source.Left,
					border_source.Top,
					border, border),
				new Rectangle(border_source.Left+border,
					border_source.Top,
					border_source.Width - 2*border, border),
				new Rectangle(border_source.Right-border,
					border_source.Top,
					border, border),

				new Rectangle(border_source.Right-border,
					border_source.Top + border,
					border, border_source.Height - 2*border),

				new Rectangle(border_source.Right-border,
					border_source.Bottom - border,
					border, border),

				new Rectangle(border_source.Left+border,
					border_source.Bottom - border,
					border_source.Width - 2*border, border),
				new Rectangle(border_source.Left,
					border_source.Bottom - border,
					border, border),
				new Rectangle(border_source.Left,
					border_source.Top + border,
					border, border_source.Height - 2*border)
			};
			if (sprites == null) sprites = new Sprite[sources_rect.Count];

			for (int i = 0; i < sources_rect.Count; i++)
			{
				Sprite sprite = sprites[i];
				border_source = sources_rect[i];

				if (sprite == null)
				{
					sprite = Sprite.Create();
					if (i == 0) // back_gradient
					{
						sprite.bitmap = gradient_back;

						// It's not nescessary to increase opacity but it looks slightly better
						sprite.opacity = 255;

					} else if (i == 1) // lines
                    {
						sprite.bitmap = lines_bmp_wrap;
						sprite.VertexColor = lines_color;
						sprite.opacity = GraphicsWindowHelpers.LINES_OPACITY;
						sprite.blend_type = SpriteBlend.Wrap;
                    } else  // rest
                    {
						sprite.bitmap = bitmap;
						sprite.opacity = 255;
					}
					sprite.src_rect_set(border_source);
					sprite.ox = 0;
					sprite.oy = 0;
					sprites[i] = sprite;
				} else if (i == 0)
				{
					// Rebinds an existing sprite to the current gradient_back, which may have been
					// rebuilt since the sprite was created.
					sprite.bitmap = gradient_back;
				} else if (i == 1)
                {
					// The lines source depends on width and height, so a resized window needs it
					// set again to keep a zoom of 1.
					sprite.src_rect_set(border_source);
				}

				Rectangle destination = borders[i];
				sprite.x = destination.X;
				sprite.y = destination.Y;
				sprite.zoom_x = (float)destination.Width / (float)border_source.Width;
				sprite.zoom_y = (float)destination.Height / (float)border_source.Height;
			}
			return sprites;
		}
		// Back is 32 wide, 32 tall
		public static Sprite[] window_cursor_sprites(Sprite[] sprites, int width, int height, string back_filename, int back_player_index, int window_back_recolor)
		{
			// Nine-piece cursor with border 4, e.g. back_player_index -1 picks (0,32,32,32), whose
			// stretched centre comes from a 24x24 source.
			Bitmap bitmap = GraphicCache.system(back_filename, window_back_recolor);
			int border = 4;
			int xoff = 0;
			int yoff = 0;
			return sprites_from_border(sprites, width, height, cursorSource[(back_player_index + 1)], bitmap, border, xoff, yoff);

		}
		/// <summary>
		/// Draws through the shared SpriteBatch, so it must run between Begin and End; it cuts
		/// source into eight border pieces plus an optional stretched centre.
		/// </summary>
		public static void DrawWithBorder(
			Texture2D tex, int border,
			int width, int height,
			int xoff, int yoff, Rectangle source, bool stretch_center, byte alpha = 255)
		{
            List<Rectangle> borderRects = new List<Rectangle>()
            {
                new Rectangle(xoff, yoff, border, border),
                new Rectangle(xoff+border, yoff, width - 2*border, border),
                new Rectangle(xoff+width-border, yoff, border, border),
                new Rectangle(xoff+width-border, yoff + border, border, height - 2*border),
                new Rectangle(xoff+width-border, yoff + border + height - 2*border, border, border),
                new Rectangle(xoff + border, yoff + border + height - 2*border, width - 2 * border, border),
                new Rectangle(xoff, yoff + border + height - 2*border, border, border),
                new Rectangle(xoff, yoff + border, border, height - 2 * border)
            };
            List<Rectangle> sources_rect = new List<Rectangle>
			{
				new Rectangle(source.Left, source.Top, border, border),
				new Rectangle(source.Left+border, source.Top, source.Width - 2*border, border),
				new Rectangle(source.Right-border, source.Top, border, border),
				new Rectangle(source.Right-border, source.Top + border, border, source.Height - 2*border),
				new Rectangle(source.Right-border, source.Bottom - border, border, border),
				new Rectangle(source.Left+border, source.Bottom - border, source.Width - 2*border, border),
				new Rectangle(source.Left, source.Bottom - border, border, border),
				new Rectangle(source.Left, source.Top + border, border, source.Height - 2*border)
			};
			if (stretch_center)
			{
				// Both centre rectangles go in at index 0 so destinations and sources stay paired
				// by index.
				borderRects.Insert(0, new Rectangle(xoff + border, yoff + border, width - 2 * border, height - 2 * border));
				sources_rect.Insert(0, new Rectangle(source.Left + border, source.Top + border, source.Width - 2 * border, source.Height - 2 * border));
			}

			for (int i = 0; i < sources_rect.Count; i++)
			{
				Rectangle this_source = sources_rect[i];
				Rectangle destination = borderRects[i];
				// All four channels are set to alpha, which scales colour and opacity together as
				// premultiplied blending needs.
				Graphics.SpriteBatch.Draw(
					tex,
					destination,
					this_source,
					new Microsoft.Xna.Framework.Color(alpha, alpha, alpha, alpha)
				);
			}
		}
		public static Rectangle back_lines_source = new Rectangle(0, 64, 64, 64);
		/// <summary>
		/// A 4x4 patch stretched over the whole fill area in window_back.
		/// </summary>
		public static Rectangle back_fill_source = new Rectangle(48, 0, 4, 4);
		/// <summary>
		/// Indexed by player index + 1: entry 0 sits at (0,0), entries 1 to 4 stack down the column
		/// at x 64.
		/// </summary>
		public static Rectangle[] back_border_source = new Rectangle[]
		{
			new Rectangle(0, 0, 32, 32),
			new Rectangle(1 * 32 * 2, 0, 32, 32),
			new Rectangle(1 * 32 * 2, 1 * 32, 32, 32),
			new Rectangle(1 * 32 * 2, 2 * 32, 32, 32),
			new Rectangle(1 * 32 * 2, 3 * 32, 32, 32)
		};
		/// <summary>
		/// Indexed by player index + 1: entry 0 sits at (0,32), entries 1 to 4 stack down the
		/// column at x 96.
		/// </summary>
		public static Rectangle[] cursorSource = new Rectangle[]
		{
			new Rectangle(0, 1 * 32, 32, 32),
			new Rectangle(1 * 32 * 3, 0, 32, 32),
			new Rectangle(1 * 32 * 3, 1 * 32, 32, 32),
			new Rectangle(1 * 32 * 3, 2 * 32, 32, 32),
			new Rectangle(1 * 32 * 3, 3 * 32, 32, 32)
		};
		internal const byte LINES_OPACITY = 40;

		/// <summary>
		/// Four 2-pixel bars framing a width by height area from just outside it, each made by
		/// scaling Graphics.mono.
		/// </summary>
		internal static Sprite[] window_selection_sprites(Sprite[] sprites, int width, int height)
		{
			int border = 1;
			int border_width = 2;
			Bitmap bitmap_mono = new Bitmap(Graphics.mono);
			bitmap_mono.texture_disposable = false;
			// With border 1 and border_width 2, xoff is 2, so the frame starts 2 pixels outside
			// the area.
			int xoff = border + border_width / 2;
			int yoff = 0;
			// For a 100x50 area: top (-2,-2,104,2), bottom (-2,50,104,2), left (-2,0,2,50), right
			// (100,0,2,50).
			List<Rectangle> borderRects = new List<Rectangle>()
			{
				new Rectangle(0 - xoff, 0 - xoff, width + 2 * xoff, border_width),
				new Rectangle(0 - xoff, 0 + height + border - (border_width/2), width + 2 * xoff, border_width),
				new Rectangle(0 - xoff, 0 - xoff + border_width, border_width, height + 2 * border - border_width),
				new Rectangle(0 + width + border - (border_width/2), 0 - xoff + border_width, border_width, height + 2 * border - border_width),
			};
			Microsoft.Xna.Framework.Color filler_color = new Microsoft.Xna.Framework.Color(196, 196, 196, 196);
			if (sprites == null) sprites = new Sprite[borderRects.Count];

			for (int i = 0; i < borderRects.Count; i++)
			{
				Sprite sprite = sprites[i];
				if (sprite == null)
				{
					sprite = Sprite.Create();
					sprite.bitmap = bitmap_mono;
					sprite.ox = 0;
					sprite.oy = 0;
					sprite.opacity = 255;
					sprites[i] = sprite;
				}

				Rectangle destination = borderRects[i];
				sprite.x = destination.X;
				sprite.y = destination.Y;
				// Zoom divides by the mono bitmap's own size so each bar comes out at its
				// destination size in pixels.
				sprite.zoom_x = (float)destination.Width / (float)bitmap_mono.width;
				sprite.zoom_y = (float)destination.Height / (float)bitmap_mono.height;
			}
			return sprites;
		}
	}
}
