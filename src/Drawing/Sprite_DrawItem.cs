/*
 * Keeps one textured quad per sprite as four VertexPositionColorTexture corners whose positions,
 * texture coordinates, colours and Z depth come from position, origin, zoom, angle, skew,
 * perspective, source rectangle and flip state. Setters mostly record changes in dirty flags, and
 * Refresh rebuilds only the affected corners and depth, so it must run after changes and before
 * the vertices are drawn. Opacity, tone, blend, base colour and a frame-counted flash feed
 * color_effect and has_special_effect. Changes to y, z, dz, translucency and bitmap reach the
 * viewport through SortingChanged, which can be deferred between begin_batch_sorting and
 * end_batch_sorting, and three nested comparers define the draw orders.
 */
using PELRILOR.Base;
using PELRILOR.Storage;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Drawing
{
	public class Sprite_DrawItem : SortableGraphicItem
	{

		/// <summary>
		/// Stored as a byte; the opacity setter clamps to 0..255 before casting, so out-of-range
		/// input cannot wrap.
		/// </summary>
		protected byte _opacity = 255;
		private const float offset = 0f;
		private SpriteBlend _blend_type;
		private Color _flash_color;
		private Color flash_color_start;
		private int flash_duration;
		private int flash_timer;
		protected bool flash_hide;
		/// <summary>
		/// The tint actually applied, chosen by refresh_color as either the base colour or the
		/// flash colour; any non-zero alpha here makes has_special_effect true.
		/// </summary>
		internal Microsoft.Xna.Framework.Color color_effect = Microsoft.Xna.Framework.Color.Transparent;
		private uint white_pv = Microsoft.Xna.Framework.Color.White.PackedValue;
		private uint tblack_pv = Microsoft.Xna.Framework.Color.Transparent.PackedValue;
		private Tone _tone = new Tone();
		internal bool _visible = true;
		private Color _color;
		/// <summary>
		/// Unscaled vertex tint kept apart from opacity so refreshVertexColor can recombine the two
		/// whenever either changes.
		/// </summary>
		private Microsoft.Xna.Framework.Color _vertexColor = Microsoft.Xna.Framework.Color.White;
		/// <summary>
		/// Slot 0 holds the translucency saved while a flash is shown; refresh_color drops the
		/// array again when that was its only slot.
		/// </summary>
		protected object[] additional_data;
		internal bool has_special_effect = false;
		private Bitmap _bitmap;
		protected float _verticality;
		private float _dz;
		internal bool sorting_dirty;
		internal bool batch_sort_changes;

		public VertexPositionColorTexture vertexTL, vertexTR, vertexBL, vertexBR;
		private SpriteEffects _effect;
		/// <summary>
		/// _ox and _oy hold the negated origin, which is why ox and oy return the negation and the
		/// corner formulas add them directly.
		/// </summary>
		private int _x, _y, _ox, _oy;
		private float _w, _h;
		private float _scx = 1;
		private float _scy = 1;
		private float _perspective_x;
		/// <summary>
		/// Horizontal shift of the top edge and of the bottom edge; skew_x is their difference.
		/// </summary>
		private float _sk_tx, _sk_bx;
		public bool vertices_dirty_any = false;
		private bool vertices_dirty_all = false;
		private bool vertices_dirty_x, vertices_dirty_y, vertices_dirty_w, vertices_dirty_h;

		/// <summary>
		/// Cached sine and cosine of angle, starting at the values for 0 degrees so the corner
		/// formulas work before angle is ever set.
		/// </summary>
		private float sin = 0f;
		private float cos = 1f;
		private float _angle;
		private bool depth_dirty;
		protected internal Rect _src_rect = new Rect(0, 0, 0, 0);


		public static ComparerZBuffer comparerZBuffer = new ComparerZBuffer();
		public static ComparerNoZBuffer comparerNoZBuffer = new ComparerNoZBuffer();
		public static ComparerUI comparerUI = new ComparerUI();

		public void resume()
		{

		}

		public SpriteBlend blend_type
		{
			get
			{
				return _blend_type;
			}
			set
			{
				if (_blend_type != value)
				{
					_blend_type = value;
					update_has_special_effect();
				}

			}
		}

		/// <summary>
		/// The check runs before clamping, so setting 300 on an item already at 255 still passes,
		/// stores 255 again and refreshes.
		/// </summary>
		public int opacity
		{
			get
			{
				return _opacity;
			}
			set
			{
				if (_opacity != value)
				{
					_opacity = (byte)Mathf.Clamp(value, 0, 255);
					refreshVertexColor();
					update_has_special_effect();
				}
			}
		}

		protected void clear_colors()
		{
			_flash_color = null;
			flash_timer = 0;
			flash_color_start = null;
			flash_hide = false;
			_color.set(0f, 0f, 0f, 0f);
			color_effect = Microsoft.Xna.Framework.Color.Transparent;

		}

		/// <summary>
		/// A null colour hides the sprite for duration frames, because visible is false while
		/// flash_hide is set; otherwise two clones are kept, one to fade and one to remember the
		/// starting alpha.
		/// </summary>
		public void flash(Color color, int duration)
		{
			if (color == null)
			{
				flash_hide = true;
			}
			else
			{
				_flash_color = color.Clone();
				flash_color_start = color.Clone();
			}
			flash_duration = duration;
			flash_timer = duration;
			refresh_color();
		}

		public Color color
		{
			get
			{
				return _color;
			}
			set
			{
				if (_color != value)
				{
					// A different object carrying the same packed colour is ignored, so the old
					// reference stays and no refresh happens.
					if (_color == null || value == null || _color.original_color.PackedValue != value.original_color.PackedValue)
					{
						this._color = value;
						refresh_color();
					}
				}
			}
		}

		/// <summary>
		/// Fades the flash one step per call. With duration 4 and start alpha 200, alpha goes to
		/// 150, 100 and 50, and on the fourth call it is forced to 0 and flash_hide is cleared.
		/// </summary>
		public virtual void update()
		{
			if (flash_timer > 0)
			{
				flash_timer--;
				if (!flash_hide)
				{
					_flash_color.alpha = flash_color_start.alpha * (flash_timer / (float)flash_duration);
				}

				if (flash_timer == 0)
				{
					flash_hide = false;
					if (_flash_color != null)
					{
						_flash_color.alpha = 0;
					}
				}
				refresh_color();
			}
		}

		public void refresh_color()
		{
			// A visible flash wins whenever its alpha is at least the base colour's alpha.
			if (_flash_color == null || _flash_color.alpha == 0 || _color.alpha > _flash_color.alpha)
			{
				color_effect = this._color.original_color;
				// When the base colour takes over again, the translucency saved while flashing is
				// restored and its slot cleared.
				if (additional_data != null && additional_data[0] != null)
				{
					translucency = (bool)additional_data[0];
					additional_data[0] = null;
					if (additional_data.Length == 1)
					{
						additional_data = null;
					}
				}
			}
			else
			{
				// Saves the translucency in slot 0 when the flash first takes over, before forcing
				// it on, so that blending the flash does not lose the old setting.
				additional_data = additional_data ?? new object[1];
				if (additional_data[0] == null)
				{
					additional_data[0] = _translucency;
				}
				color_effect = (Microsoft.Xna.Framework.Color)this._flash_color;
				translucency = true;
			}

			update_has_special_effect();
		}

		private void update_has_special_effect()
		{
			has_special_effect = (!tone.isDefault || color_effect.A != 0 || _blend_type != SpriteBlend.Normal);
		}

		public Tone tone
		{
			get
			{
				return _tone;
			}
			set
			{
				_tone = value;

				update_has_special_effect();
			}
		}

		/// <summary>
		/// The getter also requires positive opacity, no hiding flash and a bitmap with a texture,
		/// while the setter only changes the flag.
		/// </summary>
		public bool visible
		{
			get
			{
				return _visible && opacity > 0 && !flash_hide && bitmap != null && bitmap.has_texture;
			}
			set
			{
				if (_visible != value)
				{
					_visible = value;
					on_visible_changed();
				}
			}
		}

		protected virtual void on_visible_changed()
		{

		}

		public Bitmap bitmap
		{
			get
			{
				return _bitmap;
			}
			set
			{
				Bitmap old_bitmap = this._bitmap;

				// Null is replaced by Bitmap.Default, which empties the source rectangle and skips
				// the size check below.
				if (value == null)
				{
					value = Bitmap.Default;
				}

				if (this._bitmap == value)
				{
					return;
				}
				this._bitmap = value;
				if (this._bitmap == Bitmap.Default)
				{
					this.src_rect.empty();
					SortingChanged();
					return;
				}

				if (_bitmap != null)
				{
					// The source rectangle is reset to the full bitmap only when the size differs
					// from the previous bitmap, so swapping in a same-sized bitmap keeps the
					// current crop.
					if (old_bitmap == null || old_bitmap.width != _bitmap.width || old_bitmap.height != _bitmap.height)
					{
						this.src_rect = new Rect(0, 0, _bitmap.width, _bitmap.height);
					}

					SortingChanged();
				}
			}
		}

		/// <summary>
		/// Besides entering the sort order, verticality raises the Z of the top corners in Refresh.
		/// </summary>
		public float verticality
		{
			get
			{
				return this._verticality;
			}
			set
			{
				if (_verticality != value)
				{
					_verticality = value;
					vertices_dirty_any = true;
					depth_dirty = true;
					on_verticality_changed();
				}
			}
		}

		public virtual void on_verticality_changed()
		{

		}


		/// <summary>
		/// z, translucency and dz all take part in sorting and in the depth written by Refresh, so
		/// each change re-sorts and marks depth dirty.
		/// </summary>
		public override int z
		{
			set
			{
				if (this._z != value)
				{
					this._z = value;
					SortingChanged();
					vertices_dirty_any = true;
					depth_dirty = true;
				}

			}
		}

		public override bool translucency
		{
			set
			{
				if (this._translucency != value)
				{
					this._translucency = value;
					SortingChanged();
					vertices_dirty_any = true;
					depth_dirty = true;
				}
			}
		}

		public float dz
		{
			get
			{
				return this._dz;
			}
			set
			{
				if (this._dz != value)
				{
					this._dz = value;
					SortingChanged();
					vertices_dirty_any = true;
					depth_dirty = true;
				}
			}
		}

		public void begin_batch_sorting()
		{
			this.batch_sort_changes = true;
		}

		/// <summary>
		/// Does nothing when not attached. With no viewport, a Sprite is queued in
		/// Graphics.sprites_with_invalid_sorting for later; with bypassSorting nothing happens;
		/// during a batch the viewport is only told the sorting is invalid, otherwise it re-sorts
		/// at once.
		/// </summary>
		public void SortingChanged()
		{
			if (!attached) return;

			if (_viewport == null)
			{
				if ((this) is Sprite)
				{
					Graphics.sprites_with_invalid_sorting.Add((this) as Sprite);
				}

				return;
			}

			if (_viewport.bypassSorting) return;


			if (batch_sort_changes)
			{
				_viewport.invalidate_sprite_sorting(this);
			}
			else
			{
				_viewport.sort_sprites(this);
			}
		}

		public void end_batch_sorting()
		{
			if (!attached) return;

			// Calling this without begin_batch_sorting throws; a resort happens only when
			// sorting_dirty is set.
			if (!batch_sort_changes) throw new Exception();

			this.batch_sort_changes = false;

			if (!this.sorting_dirty) return;


			_viewport.sort_sprites(this);
		}

		//-------------
		public Sprite_DrawItem()
		{
			vertexTL = new VertexPositionColorTexture();
			vertexTR = new VertexPositionColorTexture();
			vertexBL = new VertexPositionColorTexture();
			vertexBR = new VertexPositionColorTexture();


			// Going through the color property runs refresh_color, which also sets color_effect
			// and has_special_effect for the new item.
			this.color = new Color(0f, 0f, 0f, 0f);
			vertexTL.Color = Color.White;
			vertexTR.Color = Color.White;
			vertexBL.Color = Color.White;
			vertexBR.Color = Color.White;
		}

		public Microsoft.Xna.Framework.Color VertexColor
		{
			get
			{
				return vertexTL.Color;
			}
			set
			{
				_vertexColor = value;
				refreshVertexColor();
			}
		}


		/// <summary>
		/// Premultiplies the tint by opacity: white at opacity 128 gives a ratio of about 0.502, so
		/// each channel and the alpha become about 128.
		/// </summary>
		private void refreshVertexColor()
		{
			float opacity_ratio = opacity / 255f;
			Microsoft.Xna.Framework.Color newColor = new Microsoft.Xna.Framework.Color(
			_vertexColor.R / 255f * opacity_ratio, 
			_vertexColor.G / 255f * opacity_ratio, 
			_vertexColor.B / 255f * opacity_ratio, 
			opacity_ratio);
			vertexTL.Color = newColor;
			vertexTR.Color = newColor;
			vertexBL.Color = newColor;
			vertexBR.Color = newColor;

		}

		/// <summary>
		/// Flips are applied by swapping texture coordinates in updateSourceRectangle rather than
		/// by moving corners.
		/// </summary>
		protected SpriteEffects effect
		{
			get
			{
				return _effect;
			}
			set
			{
				if (_effect != value)
				{
					_effect = value;
					updateSourceRectangle();
				}
			}
		}


		/// <summary>
		/// Each texture edge is shared by two corners, so every setter writes both of them to keep
		/// the quad rectangular in texture space.
		/// </summary>
		private float texCoordL
		{
			get
			{
				return vertexTL.TextureCoordinate.X;
			}
			set
			{
				vertexTL.TextureCoordinate.X = value;
				vertexBL.TextureCoordinate.X = value;
			}
		}

		private float texCoordT
		{
			get
			{
				return vertexTL.TextureCoordinate.Y;
			}
			set
			{
				vertexTL.TextureCoordinate.Y = value;
				vertexTR.TextureCoordinate.Y = value;
			}
		}

		private float texCoordR
		{
			get
			{
				return vertexBR.TextureCoordinate.X;
			}
			set
			{
				vertexTR.TextureCoordinate.X = value;
				vertexBR.TextureCoordinate.X = value;
			}
		}

		private float texCoordB
		{
			get
			{
				return vertexBR.TextureCoordinate.Y;
			}
			set
			{
				vertexBL.TextureCoordinate.Y = value;
				vertexBR.TextureCoordinate.Y = value;
			}
		}


		public int height
		{
			get
			{
				return src_rect.height;
			}
		}

		public int width
		{
			get
			{
				return src_rect.width;
			}
		}

		public int x
		{
			get
			{
				return _x;
			}
			set
			{
				if (_x != value)
				{
					_x = value;
					vertices_dirty_any = vertices_dirty_x = true;
				}

			}
		}

		public int y
		{
			get
			{
				return _y;
			}
			set
			{
				if (_y != value)
				{
					_y = value;
					vertices_dirty_any = vertices_dirty_y = true;
					SortingChanged();
				}
			}
		}

		/// <summary>
		/// Changing the origin shifts every corner, so all of them are rebuilt.
		/// </summary>
		public int ox
		{
			get
			{
				return -_ox;
			}
			set
			{
				if ((-_ox) != value)
				{
					_ox = -value;
					vertices_dirty_any = vertices_dirty_all = true;
				}
			}
		}

		public int oy
		{
			get
			{
				return -_oy;
			}
			set
			{
				if ((-_oy) != value)
				{
					_oy = -value;
					vertices_dirty_any = vertices_dirty_all = true;
				}
			}
		}

		/// <summary>
		/// Only updateSourceRectangle sets w and h; a change marks just the right or bottom corners
		/// for rebuilding.
		/// </summary>
		private float w
		{
			
			set
			{

				if (_w != value)
				{
					_w = value;
					vertices_dirty_any = vertices_dirty_w = true;
				}
			}
		}

		private float h
		{
			set
			{

				if (_h != value)
				{
					_h = value;
					vertices_dirty_any = vertices_dirty_h = true;
				}
			}
		}

		/// <summary>
		/// With x=10, y=20, ox=4, oy=0, size 16x16, angle 0 and zoom 1, the corners come out as TL
		/// (6,20), TR (22,20), BL (6,36) and BR (22,36).
		/// </summary>
		public void Refresh()
		{

			if (vertices_dirty_all)
			{
				TLX();
				TLY();
				TRX();
				TRY();
				BLX();
				BLY();
				BRX();
				BRY();
				if (_perspective_x != 0)
				{
					var middle = (vertexTL.Position + vertexTR.Position) / 2;
					var half_edge = (vertexTR.Position - vertexTL.Position) / 2;
					vertexTL.Position = middle - half_edge * _perspective_x;
					vertexTR.Position = middle + half_edge * _perspective_x;
				}

				vertices_dirty_all = vertices_dirty_x = vertices_dirty_y = vertices_dirty_w = vertices_dirty_h = false;
			}
			else
			{
				// x adds only to X and y only to Y, so a pure move recomputes a single coordinate
				// of each corner.
				if (vertices_dirty_y)
				{
					TLY();
					TRY();
					BLY();
					BRY();

					vertices_dirty_y = false;
				}

				if (vertices_dirty_x)
				{
					TLX();
					TRX();
					BLX();
					BRX();
					if (_perspective_x != 0)
						pinch_top_edge();

					vertices_dirty_x = false;
				}

				// Only the bottom corners contain _h in their formulas, so a height change leaves
				// the top edge alone.
				if (vertices_dirty_h)
				{
					BLX();
					BLY();
					BRX();
					BRY();

					vertices_dirty_h = false;
				}

				// Width only moves the right column, so the left corners stay as they are, except
				// that the top left is rebuilt when the perspective pinch must be applied again.
				if (vertices_dirty_w)
				{
					TRX();
					TRY();
					BRX();
					BRY();
					if (_perspective_x != 0)
					{
						TLX();
						TLY();
						pinch_top_edge();
					}

					vertices_dirty_w = false;
				}

			}

			if (depth_dirty)
			{
				// z is mapped to depth by dividing by 255, so z=51 gives 0.2, and dz is added on
				// top.
				float depth = ((float)_z / 255f);

				vertexBL.Position.Z = depth + _dz;
				vertexBR.Position.Z = depth + _dz;
				vertexTR.Position.Z = depth + _dz;
				vertexTL.Position.Z = depth + _dz;

				if (_verticality > 0)
				{
					// Raises the top corners by the drawn height in pixels, that is texture span
					// times bitmap height times zoom_y times verticality, divided by tileDepth and
					// then by 255; a full 32-pixel frame at zoom 1, verticality 1 and a tileDepth
					// of 32 adds 1/255.
					float verticality_offset = ((vertexBR.TextureCoordinate.Y - vertexTL.TextureCoordinate.Y) * bitmap.height * _scy * verticality) / (GraphicSettings.tileDepth);
					vertexTR.Position.Z += verticality_offset / 255f;
					vertexTL.Position.Z += verticality_offset / 255f;
				}

				depth_dirty = false;
			}
		}

		/// <summary>
		/// Scales the top edge about its middle; with corners at 6 and 22 and a factor of 0.5, the
		/// middle is 14 and the half edge 8, so TL moves to 10 and TR to 18. A value of 0 disables
		/// the pinch.
		/// </summary>
		public float perspective_x
		{
			get
			{
				return _perspective_x;
			}
			set
			{
				if (_perspective_x != value)
				{
					_perspective_x = value;
					vertices_dirty_any = vertices_dirty_all = true;
				}
			}
		}

		/// <summary>
		/// Each corner is its local offset from the origin, scaled by zoom and rotated by the
		/// cached sin and cos about (x, y).
		/// </summary>
		private void TLX()
		{
			vertexTL.Position.X = _x + (_ox + _sk_tx) * cos * _scx
			- _oy * sin * _scy;
			
		}
		private void TLY()
		{
			vertexTL.Position.Y = _y + (_ox + _sk_tx) * sin * _scx +
			 _oy * cos * _scy;
		}

		// Narrows or widens the top edge around its middle by the perspective factor.
		private void pinch_top_edge()
		{
			var middle = (vertexTL.Position + vertexTR.Position) / 2;
			var half_edge = (vertexTR.Position - vertexTL.Position) / 2;
			vertexTL.Position = middle - half_edge * _perspective_x;
			vertexTR.Position = middle + half_edge * _perspective_x;
		}

		private void TRX()
		{
			vertexTR.Position.X = _x + (_ox + _sk_tx + _w) * cos * _scx - _oy * sin * _scy;
		}

		private void TRY()
		{
			vertexTR.Position.Y = _y + (_ox + _sk_tx + _w) * sin * _scx + _oy * cos * _scy;
		}

		private void BLX()
		{
			vertexBL.Position.X = _x + (_ox + _sk_bx) * cos * _scx -
				(_oy + _h) * sin * _scy;
		}
		private void BLY()
		{
			vertexBL.Position.Y = _y + (_ox + _sk_bx) * sin * _scx +
				(_oy + _h) * cos * _scy;
		}

		private void BRX()
		{
			vertexBR.Position.X = _x + (_ox + _sk_bx + _w) * cos * _scx - (_oy + _h) * sin * _scy;
		}

		private void BRY()
		{
			vertexBR.Position.Y = _y + (_ox + _sk_bx + _w) * sin * _scx +
			(_oy + _h) * cos * _scy;
		}

		public float zoom_x
		{
			get { return _scx; }
			set
			{
				if (_scx != value)
				{
					_scx = value;
					vertices_dirty_any = vertices_dirty_all = true;
				}
			}
		}

		/// <summary>
		/// Splits the skew so the row at the origin stays fixed: with h=32, oy=32 and value 8, the
		/// top shifts by 8 and the bottom by 0. _h is read at set time, so later size changes keep
		/// the old split.
		/// </summary>
		public float skew_x
		{
			get
			{
				return _sk_tx - _sk_bx;
			}
			set
			{
				if (_sk_tx - _sk_bx != value)
				{
					_sk_tx = (-_oy / _h) * value;
					_sk_bx = _sk_tx - value;
					vertices_dirty_any = vertices_dirty_all = true;
				}
			}
		}

		public float zoom_y
		{
			get { return _scy; }
			set
			{
				if (_scy != value)
				{
					_scy = value;
					vertices_dirty_any = vertices_dirty_all = true;
				}
			}
		}

		public float angle
		{
			get { return _angle; }
			// Degrees are converted to radians once here, so Refresh only multiplies by the cached
			// sin and cos.
			set
			{
				if (angle != value)
				{
					_angle = value;
					sin = (float)Math.Sin(angle / 180f * (float)System.Math.PI);
					cos = (float)Math.Cos(angle / 180f * (float)System.Math.PI);
					vertices_dirty_any = vertices_dirty_all = true;
				}
			}
		}
		internal void initialize(Viewport viewport)
		{
			this.viewport = viewport;
		}

		public override void dispose()
		{
			// Written to the field directly, bypassing the setter, so no dirty flags or callbacks
			// fire during disposal.
			this._verticality = -1;

			base.dispose();

			if (bitmap != null)
			{
				bitmap.dispose();
			}

			// The bitmap setter turns null into Bitmap.Default, so after dispose bitmap is not
			// null.
			bitmap = null;
		}

		public Rect src_rect
		{
			get
			{
				return _src_rect;
			}
			internal set
			{
				if (this._src_rect != value)
				{
					this._src_rect = value;
					updateSourceRectangle();
				}
			}
		}

		public void src_rect_set(Microsoft.Xna.Framework.Rectangle source)
		{
			if ((Microsoft.Xna.Framework.Rectangle)this._src_rect == source)
			{
				return;
			}

			// Mutates the existing Rect in place instead of replacing it, so holders of src_rect
			// see the new values.
			this._src_rect.set(source);
			updateSourceRectangle();
		}

		public void src_rect_set(int x, int y, int w, int h)
		{
			if ((this._src_rect.x == x && this._src_rect.y == y && this._src_rect.width == w && this._src_rect.height == h))
				return;
			this._src_rect.set(x, y, w, h);
			updateSourceRectangle();
		}

		public int src_rect_x
		{
			get
			{
				return _src_rect.x;
			}
			// Only horizontal texture coordinates are recomputed, because moving the crop does not
			// change the quad's size.
			set
			{
				if (_src_rect.x != value)
				{
					_src_rect.x = value;

					int width = Math.Max(1, bitmap.width);
					texCoordL = ((float)_src_rect.x + offset) / width;
					texCoordR = ((float)_src_rect.x + offset + _src_rect.width) / width;

					if ((effect & SpriteEffects.FlipHorizontally) != 0)
					{
						float swap = texCoordR;
						texCoordR = texCoordL;
						texCoordL = swap;
					}
				}
			}
		}

		public int src_rect_y
		{
			get
			{
				return _src_rect.y;
			}
			set
			{
				if (_src_rect.y != value)
				{
					_src_rect.y = value;

					texCoordT = ((float)_src_rect.y + offset) / Math.Max(1f, (float)bitmap.height);
					texCoordB = ((float)_src_rect.y + offset + _src_rect.height) / bitmap.height;

					if ((effect & SpriteEffects.FlipVertically) != 0)
					{
						float swap = texCoordB;
						texCoordB = texCoordT;
						texCoordT = swap;
					}
				}
			}
		}

		public int src_rect_width
		{
			get
			{
				return _src_rect.width;
			}
			set
			{
				if (_src_rect.width != value)
				{
					_src_rect.width = value;
					updateSourceRectangle();
				}
			}
		}

		public int src_rect_height
		{
			get
			{
				return _src_rect.height;
			}
			set
			{
				if (_src_rect.height != value)
				{
					_src_rect.height = value;
					updateSourceRectangle();
				}
			}
		}

		/// <summary>
		/// For a 64-pixel-wide bitmap and a source x of 16 with width 32, left becomes 0.25 and
		/// right 0.75; a horizontal flip swaps them to 0.75 and 0.25.
		/// </summary>
		internal void updateSourceRectangle()
		{
			if (bitmap == null)
			{
				return;
			}

			if (_src_rect != null)
			{
				w = _src_rect.width;
				h = _src_rect.height;
				texCoordL = ((float)_src_rect.x + offset) / Math.Max(1f, (float)bitmap.width);
				texCoordT = ((float)_src_rect.y + offset) / Math.Max(1f, (float)bitmap.height);
				texCoordR = ((float)_src_rect.x + offset + _src_rect.width) / bitmap.width;
				texCoordB = ((float)_src_rect.y + offset + _src_rect.height) / bitmap.height;
			}
			else
			{
				w = bitmap.width;
				h = bitmap.height;
				texCoordL = offset / Math.Max(1f, (float)bitmap.width);
				texCoordT = offset / Math.Max(1f, (float)bitmap.height);
				texCoordR = (offset + bitmap.width) / bitmap.width;
				texCoordB = (offset + bitmap.height) / bitmap.height;
			}

			if ((effect & SpriteEffects.FlipVertically) != 0)
			{
				float swap = texCoordB;
				texCoordB = texCoordT;
				texCoordT = swap;
			}

			if ((effect & SpriteEffects.FlipHorizontally) != 0)
			{
				float swap = texCoordR;
				texCoordR = texCoordL;
				texCoordL = swap;
			}

			// The verticality depth offset depends on the texture span, so a new source rectangle
			// must trigger a depth recompute.
			if (_verticality > 0)
			{
				vertices_dirty_any = true;
				depth_dirty = true;
			}
		}
		/// <summary>
		/// Restores tint and opacity for an item taken from a pool, and reapplies them to the
		/// vertices.
		/// </summary>
		protected virtual void clear_after_pool()
		{
			_vertexColor = Microsoft.Xna.Framework.Color.White;
			_opacity = 255;
			refreshVertexColor();
		}

		internal virtual void save_to_disk(FileManager file, string v)
		{

		}

		/// <summary>
		/// Opaque sprites are grouped by bitmap and creation order, while translucent ones fall
		/// back to the Z-then-Y order of ComparerNoZBuffer.
		/// </summary>
		public class ComparerZBuffer : Comparer<Sprite_DrawItem>
		{
			public override int Compare(Sprite_DrawItem S1, Sprite_DrawItem S2)
			{
				if (S1._translucency != S2._translucency)
				{
					return S1._translucency.CompareTo(S2._translucency); // opaque sprites (false) have priority, they will render first
					// comparison is done in a way that false < true
				}

				if (S1._translucency) // both are translucent
				{
					return comparerNoZBuffer.Compare(S1, S2); // with no ZBuffer, we sort first by Z and then Y
				}
				if (S1.bitmap != S2.bitmap)
				{
					if (S1.bitmap == null)
					{
						return -1;
					}
					if (S2.bitmap == null)
					{
						return 1;
					}
					return S1.bitmap.CompareTo(S2.bitmap); // reduce bitmap switching
				}
				return S1.incremental_value.CompareTo(S2.incremental_value); // preserve creation order
			}
		}

		/// <summary>
		/// Order is z, then verticality, dz, y, bitmap and finally creation order; when either
		/// bitmap is null the bitmap step is skipped.
		/// </summary>
		public class ComparerNoZBuffer : Comparer<Sprite_DrawItem>
		{
			public override int Compare(Sprite_DrawItem S1, Sprite_DrawItem S2)
			{
				if (S1.z != S2.z)
				{
					return S1.z.CompareTo(S2.z); // sort by Z
				}
				if (S1.verticality != S2.verticality)
				{
					return S1.verticality.CompareTo(S2.verticality); // sort by verticality
				}

				if (S1.dz != S2.dz)
				{
					return S1.dz.CompareTo(S2.dz); // sort by dz
				}

				if (S1.y != S2.y)
				{
					return S1.y.CompareTo(S2.y); // sort by Y
				}
				if (S1.bitmap != S2.bitmap && S1.bitmap != null && S2.bitmap != null)
				{
					return S1.bitmap.CompareTo(S2.bitmap); // reduce bitmap switching
				}
				return S1.incremental_value.CompareTo(S2.incremental_value); // preserve creation order
			}
		}

		/// <summary>
		/// Ignores y, verticality and bitmap, ordering only by z, dz and creation order.
		/// </summary>
		public class ComparerUI : Comparer<Sprite_DrawItem>
		{
			public override int Compare(Sprite_DrawItem S1, Sprite_DrawItem S2)
			{
				if (S1.z != S2.z)
				{
					return S1.z.CompareTo(S2.z); // sort by Z
				}
				if (S1.dz != S2.dz)
				{
					return S1.dz.CompareTo(S2.dz); // sort by dz
				}
				return S1.incremental_value.CompareTo(S2.incremental_value); // preserve creation order
			}
		}
	}


}
