/*
 * Shows the shared GameLogic.timer as mm:ss text on a 96x48 bitmap that is created once. Each
 * update first syncs visibility with the timer's working flag, and only while visible does it
 * redraw the text and place the sprite. Text is redrawn only when the timer's seconds differ from
 * the cached total_sec. Placement is either top-centre or top-right of the render area, mapped
 * into the viewport through its inverse draw transform.
 */
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;

using System;

namespace PELRILOR.Sprites
{
	public class Sprite_Timer : Sprite
	{
		// fields

		int total_sec;

		// constructors

		internal Sprite_Timer(Viewport viewport) : base(viewport) 
		{
			initialize();
		}
		
		// initialization

		internal void initialize()
		{
			create_bitmap();
			update();
		}
		
		// disposal

		public override void dispose()
		{
			bitmap.dispose();
			// The bitmap is released on every call, but the pool-free disposal runs only once.
			if (!disposed)
			{
				dispose_no_pool();
			}
		}
		
		// initial bitmap

		public void create_bitmap()
		{
			zoom_x = zoom_y = 1.0f;
			bitmap = new Bitmap(96, 48);
			bitmap.font.size = Math.Min(bitmap.height, 48);
			bitmap.font.color.set(255, 255, 255);
		}
		
		// updates

		public override void update()
		{
			base.update();
			update_visibility();
			if (visible) // don't check bitmap if not visible
			{
				update_bitmap();
				update_position();
			}
		}
		
		public void update_bitmap()
		{
			// Comparing against the cached total_sec limits redraws to frames where the shown
			// seconds actually change.
			if (GameLogic.timer != null && GameLogic.timer.sec != total_sec && GameLogic.timer.working)
			{
				total_sec = GameLogic.timer.sec;
				redraw();
			}
		}
		
		public void redraw()
		{
			bitmap.clear();
			bitmap.draw_text(bitmap.rect, timer_text, 1);
		}
		
		internal string timer_text
		{
			get 
			{
				// For example, 125 seconds gives 125 / 60 = 2 and 125 % 60 = 5, shown as "02:05".
				return string.Format("{0:00}:{1:00}", (total_sec / 60), (total_sec % 60));
			}
		}
		
		public void update_position()
		{
			if (ApplicationSettings.VerticalQuickBar)
			{
				Vector2 v = new Vector2(GraphicSettings.render_width / 2, 6);
				if (viewport != null)
				{
					v = Vector2.Transform (v, viewport.inverse_draw_transform);
				}
				
				x = (int) v.X;
				y = (int) v.Y;
				ox = bitmap.width / 2; // center of the bitmap
				oy = 0;
			}
			else
			{
				Vector2 v = new Vector2(GraphicSettings.render_width - 12, 0);
				// With a second player present, the timer drops to y 96, otherwise it stays at y
				// 12.
				if (GameLogic.players.Length > 1 && GameLogic.players[1] != null) // push lower in 2 player games
				{
					v.Y = 96;
				}
				else
				{
					v.Y = 12;
				}
				
				if (viewport != null)
				{
					v = Vector2.Transform (v, viewport.inverse_draw_transform);
				}
				// Subtracting the scaled width right-aligns the bitmap 12 pixels in from the
				// render width.
				x = (int) v.X - (int) (bitmap.width * zoom_x);
				y = (int) v.Y;
			}
			
			z = 200;
		}
		
		public void update_visibility()
		{
			// With no timer, visibility is left as it was.
			if (GameLogic.timer != null)
			{
				visible = GameLogic.timer.working;
			}
		}
	}
}
