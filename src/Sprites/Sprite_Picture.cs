/*
 * Mirrors one Game_Picture onto a sprite. The constructor stores the picture and runs update once,
 * and every update copies the picture's state in a fixed order: bitmap from the graphic cache by
 * name, then origin, position, zoom and the rest.
 */
namespace PELRILOR.Sprites
{
	public class Sprite_Picture : PELRILOR.Drawing.Sprite
	{
		// fields

		Game.Game_Picture picture;

		// constructors

		internal Sprite_Picture(Drawing.Viewport viewport, Game.Game_Picture picture) : base(viewport) 
		{
			initialize(picture);
		}

		// initialization

		public void initialize(Game.Game_Picture picture)
		{
			this.picture = picture;
			update();
		}
		
		// disposal

		public override void dispose()
		{
			if (bitmap != null)
			{
				bitmap.dispose();
			}
			dispose_no_pool();
		}
		
		// updates

		public override void update()
		{
			base.update();
			update_bitmap();
			// Origin must follow update_bitmap, because centring reads the width and height of the
			// bitmap just loaded.
			update_origin();
			update_position();
			update_zoom();
			update_other();
		}
		
		public void update_bitmap()
		{
			bitmap = Drawing.GraphicCache.picture(picture.name);
		}

		public void update_origin()
		{
			// An origin of 0 means top-left; any other value centres, so a 64x32 bitmap gives ox
			// 32, oy 16.
			if (picture.origin == 0.0f)
			{
				ox = 0;
				oy = 0;
				return;
			}

			// otherwise assume 1
			ox = bitmap.width / 2;
			oy = bitmap.height / 2;
		}
		
		public void update_position()
		{
			x = (int) picture.x;
			y = (int) picture.y;
			// Pictures are drawn at z 200 plus their number, so picture 3 sits at z 203.
			z = picture.number + 200;
		}
		
		public void update_zoom()
		{
			// Picture zoom is stored as a percentage, so 150 becomes a scale of 1.5.
			zoom_x = picture.zoom_x / 100.0f;
			zoom_y = picture.zoom_y / 100.0f;
		}
		
		public void update_other()
		{
			opacity = (byte) (int) picture.opacity;
			blend_type = (Drawing.SpriteBlend) picture.blend_type;
			angle = (int) picture.angle;
			tone.set(picture.tone);
		}
	}
}
