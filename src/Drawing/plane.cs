/*
 * A sprite-like surface that draws a Bitmap over a viewport. Its origin, ox and oy, is an alias
 * for the source rectangle's position, which starts at the viewport's size. Setting opacity or
 * color recomputes a premultiplied draw colour. It is visible only while it has a bitmap with a
 * texture.
 */
using PELRILOR.Base;

namespace PELRILOR.Drawing
{
	/**************************************************************************/
	/*                                 Plane                                  */
	/**************************************************************************/
	public class Plane : SortableGraphicItem
	{
		public Bitmap bitmap;
		public Rect src_rect;
		public int blend_type;
		public float zoom_x;
		public float zoom_y;
		public Tone tone;

		public void resume()
		{

		}

		bool _visible = true;
		float _opacity = 255;
		Color _color = new Color();
		/// <summary>
		/// Premultiplied draw colour: every channel, alpha included, times opacity/255.
		/// </summary>
		public Microsoft.Xna.Framework.Color _prem_color = Microsoft.Xna.Framework.Color.White;

		public Plane(Viewport viewport) : base()
		{
			this.viewport = viewport;
			this.src_rect = new Rect(0, 0, viewport_width, viewport_height);
		}

		public override void dispose()
		{
			base.dispose();
			if (bitmap != null && !bitmap.disposed) { bitmap.dispose(); }
			bitmap = null;
		}

		public int ox {
			get { return src_rect.x; }
			set { src_rect.x = value; }
		}

		public int oy {
			get { return src_rect.y; }
			set { src_rect.y = value; }
		}

		public bool visible {
			// Setting visible to true has no effect until a bitmap with a texture is attached.
			get { return bitmap != null && bitmap.has_texture && _visible; }
			set { _visible = value; }
		}

		public float opacity {
			get {
				return _opacity;
			}
			set {
				if (_opacity != value) {
					_opacity = value;
					refresh_prem_color();
				}
			}
		}


		public Color color {
			get { return _color; }
			set {
				_color = value;
				if (_color.alpha != 255) {
					// A colour whose alpha is below 255 also becomes the opacity. This bypasses
					// the opacity setter, and refresh_prem_color runs on the next line.
					_opacity = _color.alpha;
				}
				refresh_prem_color();
			}
		}

		void refresh_prem_color()
		{
			// Example: white at opacity 128 gives about 0.5 in every channel.
			_prem_color = new Microsoft.Xna.Framework.Color(opacity / 255.0f * _color.ToVector4());
		}

		public Microsoft.Xna.Framework.Color prem_color {
			get { return _prem_color; }
			private set { _prem_color = value; }
		}
	}
}
