/*
 * Holds a screen region that owns sprites (through a preserving sprite batcher), windows and
 * planes, and draws them with a scroll and zoom transform, scissor clipping and tone and color
 * overlays. Setters for position, size, origin and zoom only mark a cached transform dirty, and
 * update_draw_transform rebuilds it and its inverse at draw time. update is expected once per
 * frame: it settles pending sprite re-sorts and fades a flash color. draw_to_screen draws
 * directly, or when tone.gray is nonzero it draws into a pooled render target first and then
 * copies that through a tone effect. Construction registers the viewport with Graphics when
 * autoAdd is set, and dispose and clear release the batcher and dispose child windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using PELRILOR.Base;
using PELRILOR.Storage;

namespace PELRILOR.Drawing
{
	/// Z heuristic
	/// the Z component of the viewport determines when is drawn in comparison to other viewports
	/// viewports with greater Z values will be drawn in front
	/// If all viewports have a Z of zero, the order by wish they are drawn in undefined
	/// another lower level heuristic is used to ensure drawing consistency, but that is out of our control
	/// So... If you want to clip 2d space by using stencil buffer, you can give its viewport a negative Z value,
	/// and everything will be clipped between zero and the viewport
	public class Viewport : SortableGraphicItem
	{
		/// <summary>
		/// Assign through stencil_state so the batcher's comparer is refreshed; writing this field
		/// alone only changes the state that DrawBatch receives.
		/// </summary>
		public Microsoft.Xna.Framework.Graphics.DepthStencilState _stencil_state = Microsoft.Xna.Framework.Graphics.DepthStencilState.None;
		public Microsoft.Xna.Framework.Graphics.DepthStencilState stencil_state { get { return _stencil_state; }
			set { _stencil_state=value; refresh_sprite_sorter();} }

		/// <summary>
		/// Chooses the sprite comparer from the depth setting: a depth-enabled state sorts with
		/// comparerZBuffer, any other with comparerUI. Before initialize creates the batcher this
		/// returns early, so initialize calls it again.
		/// </summary>
		private void refresh_sprite_sorter()
		{
			if(spritebatch==null)
				return;
			if(_stencil_state.DepthBufferEnable)
				spritebatch.SpriteComparer = Sprite_DrawItem.comparerZBuffer;
			else
				spritebatch.SpriteComparer = Sprite_DrawItem.comparerUI;
		}
		
		/// <summary>
		/// Source rectangles in the window skin; drawArrow uses index 0 at the bottom edge, 1 at
		/// the left, 2 at the right and 3 at the top.
		/// </summary>
		public static System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> content_arrows = new System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle>() {
			new Microsoft.Xna.Framework.Rectangle(88, 40, 16, 8),
			new Microsoft.Xna.Framework.Rectangle(80, 24, 8, 16),
			new Microsoft.Xna.Framework.Rectangle(104, 24, 8, 16),
			new Microsoft.Xna.Framework.Rectangle(88, 16, 16, 8)
		};

		/// <summary>
		/// The four frames of the pause animation, chosen by pattern, which cycles 0 to 3.
		/// </summary>
		public static System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle> pause_arrows = new System.Collections.Generic.List<Microsoft.Xna.Framework.Rectangle>() {
			new Microsoft.Xna.Framework.Rectangle(96, 64, 16, 16),
			new Microsoft.Xna.Framework.Rectangle(112, 64, 16, 16),
			new Microsoft.Xna.Framework.Rectangle(96, 80, 16, 16),
			new Microsoft.Xna.Framework.Rectangle(112, 80, 16, 16)
		};

		/// <summary>
		/// Starts true so the first draw builds draw_transform from the initial bounds.
		/// </summary>
		private bool _draw_transform_dirty = true;

		private readonly System.Collections.Generic.List<Window> windows = new System.Collections.Generic.List<Window>();
		private readonly System.Collections.Generic.List<Plane> planes = new System.Collections.Generic.List<Plane>();

		private int _ox;
		private int _oy;
		/// <summary>
		/// Writing this field directly does not mark the transform dirty; only the zoom setter
		/// does.
		/// </summary>
		public float _zoom=1;

		/// <summary>
		/// Null after dispose or clear; most members that use it check for null first.
		/// </summary>
		private PELRILOR.Drawing.SpriteBatcher_Preserving spritebatch;

		public bool visible = true;
		public bool disposing;
		public string name;

		public PELRILOR.Base.Tone tone = new Tone(0f, 0f, 0f);

		/// <summary>
		/// Fill color drawn over the whole viewport; flash drives its alpha, and any alpha above
		/// zero keeps the viewport from counting as empty.
		/// </summary>
		public PELRILOR.Base.Color color = new PELRILOR.Base.Color(0f, 0f, 0f, 0f);

		private string perf_label_name;

		private byte opacity = 255;

		/// <summary>
		/// Deferred query over windows, evaluated again on each enumeration, so it follows later
		/// adds, removes and visibility changes.
		/// </summary>
		private System.Collections.Generic.IEnumerable<Window> to_draw_windows;

		private System.Collections.Generic.IEnumerable<Plane> to_draw_planes;

		private PELRILOR.Base.Color flash_color_start;
		private int flash_duration;
		private int flash_timer;
		private int anime;
		private int pattern;

		/// <summary>
		/// Additive and subtractive overlay colors filled by tone.toColors on each draw with a
		/// non-default tone.
		/// </summary>
		private Microsoft.Xna.Framework.Color plus;
		private Microsoft.Xna.Framework.Color minus;

		///GPU STUFF
		private Microsoft.Xna.Framework.Graphics.Viewport xna_viewport;

		private Microsoft.Xna.Framework.Graphics.Effect toneEffect;
		/// <summary>
		/// Created on the first grayscale draw at render resolution with a 24-bit depth buffer,
		/// reused afterwards, and released in dispose.
		/// </summary>
		private Microsoft.Xna.Framework.Graphics.RenderTarget2D viewportBuffer;

		/// <summary>
		/// Sprites whose sort position is stale; invalidate_sprite_sorting fills it and update
		/// drains it.
		/// </summary>
		public HashSet<Sprite_DrawItem> invalidated_sprites= new HashSet<Sprite_DrawItem>();

		/// <summary>
		/// Maps sprite coordinates to the screen; inverse_draw_transform maps back and is rebuilt
		/// together with it.
		/// </summary>
		public Microsoft.Xna.Framework.Matrix draw_transform = Matrix.Identity;
		public Microsoft.Xna.Framework.Matrix inverse_draw_transform = Matrix.Identity;

		public bool auto_dispose = true;

		/// <summary>
		/// When true, Add ignores every item, whatever its type.
		/// </summary>
		public bool bypassSorting;

		internal Microsoft.Xna.Framework.Graphics.Viewport clip_viewport;

		private Microsoft.Xna.Framework.Graphics.Viewport prevViewport;

		public Microsoft.Xna.Framework.Graphics.SamplerState sprite_sampling_mode = GraphicStates.CompatibleLinearSampler;

		/// <summary>
		/// Decides whether initialize registers the new viewport with Graphics.
		/// </summary>
		internal static bool autoAdd=true;

		#region accessors
		public int ox
		{
			get { return _ox; }
			set 
			{
				// The equality check keeps an unchanged value from forcing a transform rebuild; y,
				// zoom, x, width, height and rect follow the same rule.
				if (_ox == value) return;
				_ox = value;
				_draw_transform_dirty = true;
			}
		}

		public int oy
		{
			get { return _oy; }
			set 
			{
				if (_oy == value) return;
				_oy = value;
				_draw_transform_dirty = true;
			}
		}

		public float zoom
		{
			get { return _zoom; }
			set 
			{
				if (_zoom == value) return;
				_zoom = value;
				_draw_transform_dirty = true;
			}
		}
		#endregion

		#region public rect x y ...
		public Microsoft.Xna.Framework.Rectangle rect
		{
			get { return xna_viewport.Bounds; }
			set
			{
				// Compares the whole bounds once, then copies the four fields into the XNA
				// viewport struct.
				if (xna_viewport.Bounds == value) return;
				xna_viewport.X = value.X;
				xna_viewport.Y = value.Y;
				xna_viewport.Width = value.Width;
				xna_viewport.Height = value.Height;
				_draw_transform_dirty = true;
			}
		}

		public int x
		{
			get { return xna_viewport.X; }
			set
			{
				if (xna_viewport.X == value) return;
				xna_viewport.X = value;
				_draw_transform_dirty = true;
			}
		}

		public int y
		{
			get { return xna_viewport.Y; }
			set
			{
				if (xna_viewport.Y == value) return;
				xna_viewport.Y = value;
				_draw_transform_dirty = true;
			}
		}

		public override int z
		{
			get { return base.z; }
			// Only an actual change is reported, so Graphics can reorder viewports by depth.
			set {
				if(base.z==value)
					return;
				base.z = value;
				Graphics.viewport_depth_changed(this);
			}
		}

		public int width
		{
			get { return xna_viewport.Width; }
			set { 
				if (xna_viewport.Width == value) return;				
				xna_viewport.Width = value;
				_draw_transform_dirty = true;
			}
		}

		public int height
		{
			get { return xna_viewport.Height; }
			set { 
				if (xna_viewport.Height == value) return;
				xna_viewport.Height = value;
				_draw_transform_dirty = true;
			}
		}
		#endregion

		public Boolean ContainsSprite( Sprite sprite ) { return this.spritebatch.Contains( sprite ); }

		public void rotate(int degrees)
		{
		}

		/// <summary>
		/// Covers the full render resolution from the origin.
		/// </summary>
		public Viewport(string name)
            : this(name, 0, 0, PELRILOR.Base.GraphicSettings.render_width, PELRILOR.Base.GraphicSettings.render_height)
		{
		}

		public Viewport(int x, int y, int width, int height)
			: this("not_set", x, y, width, height)
		{
		}

		public Viewport( string name, Microsoft.Xna.Framework.Rectangle rect )
			: this( name, rect.X, rect.Y, rect.Width, rect.Height )
		{
		}

		/// <summary>
		/// Builds the lazy window and plane queries after initialize, since both read lists the
		/// field initializers have already created.
		/// </summary>
		public Viewport(string name, int x, int y, int width, int height)
		{
			initialize(name, x, y, width, height);

			to_draw_windows=windows.Where(window => window.drawable);

			to_draw_planes=planes.Where(plane => plane.visible);
		}


		/// <summary>
		/// Subclass only constructor
		/// </summary>
		public Viewport()
		{
		}

		protected void initialize(string name, PELRILOR.Base.Rect r)
		{
			initialize(name, r.x, r.y, r.width, r.height);
		}

		/// <summary>
		/// Needs Graphics.Device to exist, because the batcher is created on it.
		/// </summary>
		protected void initialize(string name, int x, int y, int width, int height)
		{
			this.name = name;

			this.perf_label_name = "sprites.DrawBatch(" + name + ")";

			this.xna_viewport = new Microsoft.Xna.Framework.Graphics.Viewport(x, y, width, height);

			if (autoAdd)
			{
				Graphics.addItem(this);
			}

			spritebatch = new SpriteBatcher_Preserving(Graphics.Device);
			spritebatch.parent = this;

			refresh_sprite_sorter();//must be done after spritebatch is initialized to something
		}

		internal void disconnect()
		{
			Graphics.removeItem(this);
		}

		private void makeLabel(string name)
		{
			Sprite.Create_Label( this, name, new PELRILOR.Base.Color(255, 0, 0, 128), true, 24 );
		}

		/// <summary>
		/// Repeated calls return at once through _disposed; the buffer, batcher and windows are
		/// released before the viewport leaves Graphics.
		/// </summary>
		public override void dispose()
		{
			if (_disposed)
				return;

			if (viewportBuffer != null)
			{
				viewportBuffer.Dispose();
				viewportBuffer = null;
			}

			// Set before the children are disposed, so it is already true while they are torn
			// down.
			disposing = true;

			if (spritebatch != null)
			{
				spritebatch.Dispose();
				spritebatch.Clear();
				spritebatch = null;
			}

			// loop through array of windows
			Window[] _windows = windows.ToArray();

			// loop through the windows required to garbage collect associated Viewport Window
			foreach (Window window in _windows)
			{
				// Iterates a copy so the loop stays valid even if a window's dispose changes the
				// windows list.
				window.dispose();
			}

			windows.Clear();

			Graphics.removeItem(this);

			_disposed = true;
		}

		/// <summary>
		/// Both conversions read xna_viewport, so a null operand throws NullReferenceException; the
		/// XNA viewport is a struct and is returned as a copy.
		/// </summary>
		public static implicit operator Microsoft.Xna.Framework.Graphics.Viewport(Viewport op1)
		{
			return op1.xna_viewport;
		}

		public static implicit operator Microsoft.Xna.Framework.Rectangle(Viewport op1)
		{
			return op1.xna_viewport.Bounds;
		}

		public void flash(PELRILOR.Base.Color color, int duration)
		{
			// With the reduce-flashes option on, the call does nothing and any flash already
			// running keeps fading.
			if (GraphicSettings.options_reduce_flashes)
				return;
			if (this.color == null)
				this.color = new PELRILOR.Base.Color();
			this.color.set(color);
			flash_color_start = color;
			flash_duration = duration;
			flash_timer = duration;
		}

		/// <summary>
		/// With several stale sprites, flags are cleared and one full Sort runs; with one, only
		/// that sprite is repositioned.
		/// </summary>
		public virtual void update()
		{
			if (invalidated_sprites.Count>0)
			{
				if(invalidated_sprites.Count>1)
				{
					// OPTIMIZATION: realtime resorting at a for expensive,
					// So we better sort all the sprites at once to save time
					foreach (Sprite_DrawItem sprite in invalidated_sprites)
						sprite.sorting_dirty=false;
					spritebatch?.Sort();
				}
				else
				{ 
					// The flag is cleared before sort_sprites, so that method's removal branch is
					// skipped and Clear below empties the set.
					Sprite_DrawItem sprite = invalidated_sprites.FirstOrDefault(); // since there only is one! .First();
					sprite.sorting_dirty=false;
					sort_sprites(sprite);
				}
				invalidated_sprites.Clear();
			}

			if (flash_timer > 0)
			{
				flash_timer -= 1;
				// Linear fade: a start alpha of 200 over 30 updates gives 200*29/30 ≈ 193.3 after
				// the first and 0 after the thirtieth. A duration of 0 leaves the timer at 0, so
				// this never divides by zero.
				color.alpha = flash_color_start.alpha * ((float)flash_timer / (float)flash_duration);
			}

		}

		/// <summary>
		/// Planes arrive in ascending z order from Add; a new sprite batch begins only when
		/// blend_type differs from the previous plane.
		/// </summary>
		private void draw_plane(IEnumerable<Plane> planes, Matrix transform)
		{
			Plane current_plane = null;
			foreach (Plane plane in planes)
			{
				if (current_plane == null || current_plane.blend_type != plane.blend_type)
				{
					if(current_plane!=null)
						Graphics.SpriteBatch.End();

					// blend_type 1 selects additive blending, any other value alpha blending;
					// scissor testing clips to the rectangle set by draw_simple.
					Graphics.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.FrontToBack, plane.blend_type == 1 ?
						GraphicStates.blendAdd
						: Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend, GraphicStates.CompatiblePointSampler,
						null, GraphicStates.ScissorTestRasterizer, null, transform);
				}
			Microsoft.Xna.Framework.Rectangle dest = new Microsoft.Xna.Framework.Rectangle();
				dest.X = dest.Y = 0;
			Microsoft.Xna.Framework.Rectangle src = new Microsoft.Xna.Framework.Rectangle();
			Bitmap b = plane.bitmap;
			
			int bitmapW = b.width;
			int bitmapH = b.height;
				// Wraps ox into [0, bitmapW) before negating, so the first tile starts at or left
				// of zero: for bitmapW 64, ox -10 gives sx -54 and ox 70 gives sx -6. A zero-sized
				// bitmap makes this divide by zero.
				int sx = -((plane.ox % bitmapW + bitmapW) % bitmapW);
				int sy = -((plane.oy % bitmapH + bitmapH) % bitmapH);
				int width = plane.src_rect.width;
				int height = plane.src_rect.height;

				dest.Width = src.Width = b.width;
				dest.Height = src.Height = b.height;

				// Tiles cover plane.src_rect's width, stepping one bitmap width at a time.
				for (int x = sx; x < width; x += bitmapW)
				{
					if (x < 0)
					{
						//as a first-approximation to clipping the viewport to the current rectangle...
						src.X = ox;
						// Clips the first, partial column: with x -54 and bitmapW 64 it takes 10
						// source pixels and offsets dest.X by 54.
						src.Width = (bitmapW + x);
						dest.X = (bitmapW - src.Width);
					}
					else
					{
						src.X = (x + ox);

						// The last column is cut to what is left of width.
						if (x >= width - bitmapW)
							src.Width = width - x;
						else
							src.Width = bitmapW;
						dest.X = 0;
					}

					for (int y = sy; y < height; y += bitmapH)
					{
						if (y < 0)
						{
							//as a first-approximation to clipping the viewport to the current rectangle...
							src.Y = oy;
							// Same clipping as for columns: bitmapH + y source rows, offset by the
							// rows cut away.
							src.Height = bitmapH + y;
							dest.Y = bitmapH - src.Height;
						}
						else
						{
							src.Y = (y + oy);

							if (y > height - bitmapH)
								src.Height = height - y;
							else
								src.Height = bitmapH;
							dest.Y = 0;
						}
						// Source and destination sizes stay equal, so tiles are drawn unscaled.
						dest.Width = src.Width;
						dest.Height = src.Height;
						Graphics.SpriteBatch.Draw(b, src, dest, plane.prem_color);
					}
				}
			
				// Remembered so the next plane can tell whether the blend state changes.
				current_plane = plane;
			}
			// This runs only when at least one plane is visible, so a Begin has always come before
			// this End.
			Graphics.SpriteBatch.End();
		}

		public void ClearEffect()
		{
			spritebatch.ClearEffect();

		}

		public void SetupEffect(Microsoft.Xna.Framework.Graphics.Effect eff, Microsoft.Xna.Framework.Graphics.EffectTechnique simpleTech, Microsoft.Xna.Framework.Graphics.EffectTechnique toneColorTech, Func<Microsoft.Xna.Framework.Graphics.Texture2D, bool> textureDependentEffectSetup)
		{
			spritebatch.SetupEffect(eff, simpleTech, toneColorTech, textureDependentEffectSetup);
		}

		/// <summary>
		/// Shows an arrow on each side where the contents extend past the visible source rectangle;
		/// a paused window shows the pause animation instead of the down arrow.
		/// </summary>
		private void drawArrow(Window window, ref Microsoft.Xna.Framework.Color cc)
		{
			if (window.contents_sprite.src_rect.x > 0)
			{
				Graphics.SpriteBatch.Draw(window.windowskin, new Vector2(window.pos.X + 4, window.pos.Y + (window.height / 2) - 8),
					content_arrows[1], cc);
			}
			if (window.contents_sprite.src_rect.y > 0)
			{
				Graphics.SpriteBatch.Draw(window.windowskin, new Vector2(window.pos.X + (window.width / 2) - 8, window.pos.Y + 4),
					content_arrows[3], cc);
			}
			if (window.contents_sprite.src_rect.right < window.contents.width)
			{
				Graphics.SpriteBatch.Draw(window.windowskin, new Vector2(window.pos.X + window.width - 12, window.pos.Y + (window.height / 2) - 8),
					content_arrows[2], cc);
			}

			// if paused...
			if (window.pause)
			{
				// cycle through the animation of the pause symbol
				anime++;
				// if the animation is reset...
				if (anime > 16) {
					// reset animation counter
					anime = 0;
					// Each call raises anime, and the 17th call wraps it to 0, so the frame
					// advances once every 17 calls; the counter is shared by all windows of this
					// viewport.
					pattern = (pattern + 1) % 4;
				}
				Graphics.SpriteBatch.Draw(window.windowskin, new Vector2(window.pos.X + window.width / 2 - 8, window.pos.Y + window.height - 16),
					pause_arrows[pattern], cc);
			}
				
				// if not paused....
			else if (window.contents_sprite.src_rect.bottom < window.contents.height)
			{
				Graphics.SpriteBatch.Draw(window.windowskin, new Vector2(window.pos.X + (window.width / 2) - 8, window.pos.Y + window.height - 12),
					content_arrows[0], cc);
			}
		}

		public void draw_to_screen()
		{

			// Hidden or empty viewports draw nothing, not even their color fill.
			if (empty || !visible)
				return;

			if (tone.gray != 0)
			{
				if (viewportBuffer == null)
				{
					// Sized to the whole render resolution, not the viewport, so the buffer is
					// drawn back at Vector2.Zero.
					viewportBuffer = Graphics.pool_rendertarget(GraphicSettings.render_width, GraphicSettings.render_height,
						Microsoft.Xna.Framework.Graphics.DepthFormat.Depth24);
				}

				// Slot 1 saves the current target so the viewport can draw offscreen and then
				// return to it.
				Graphics.saveRenderTarget(1);
				Graphics.SetRenderTarget(viewportBuffer);
				Microsoft.Xna.Framework.Color oldColor = Graphics.ClearColor;
				Graphics.Device.Clear(oldColor);
				draw_simple();
				Graphics.restoreRenderTarget(1);

				if (toneEffect == null)
					toneEffect = SpriteBatcher_Preserving.ToneColorEffect;
				// Only the gray channel of the tone is passed; the flash is zeroed and opacity is
				// full.
				toneEffect.Parameters["color_flash"].SetValue(new Vector4(0f, 0f, 0f, 0f));
				toneEffect.Parameters["tone"].SetValue(new Vector4(0f, 0f, 0f, tone.gray / 255f));
				toneEffect.Parameters["opacity"].SetValue(1f);

				int height = PELRILOR.Base.GraphicSettings.render_height;
				int width = PELRILOR.Base.GraphicSettings.render_width;

				// Orthographic projection over the render size with y pointing down, matching
				// sprite coordinates.
				toneEffect.Parameters["Projection"].SetValue(Matrix.CreateOrthographicOffCenter(0, width, height, 0, 0, 10));
				toneEffect.CurrentTechnique = toneEffect.Techniques["ToneColor_Technique"];

				// Immediate mode applies toneEffect to the draw; opaque blending replaces the
				// target with the whole buffer, including its cleared background.
				Graphics.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.BlendState.Opaque,
					Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp, Microsoft.Xna.Framework.Graphics.DepthStencilState.None,
					Microsoft.Xna.Framework.Graphics.RasterizerState.CullCounterClockwise, toneEffect);
				Graphics.SpriteBatch.Draw(viewportBuffer, Vector2.Zero, Microsoft.Xna.Framework.Color.White);
				Graphics.SpriteBatch.End();

			}
			else
			{
				draw_simple();
			}
		}

		/// <summary>
		/// Draws planes, then sprites, then the additive and subtractive tone passes, then the
		/// color fill, all after the transform is refreshed.
		/// </summary>
		private void draw_simple()
		{
			bool spritesVisible = false;

			if (spritebatch != null)
			{
				spritesVisible = spritebatch.oneVisible();
			}
			bool windowsVisibleOne = winVisibleOne();
			bool planesVisibleOne = planeVisibleOne();
			if (windowsVisibleOne || planesVisibleOne || spritesVisible
				|| color.alpha > 0)
			{
				update_draw_transform();

				// The returned rasterizer state carries the scissor rectangle into the sprite
				// batch.
				var rasterizerState = Graphics.setScissorRectangle(xna_viewport.Bounds,is_screen_space);

				if (planesVisibleOne)
				{
					draw_plane(to_draw_planes, draw_transform);
				}

				if (spritesVisible)
				{
					spritebatch.DrawBatch(sprite_sampling_mode, stencil_state, rasterizerState, draw_transform);
				}

				if (!tone.isDefault)
				{
					//this is bad for performance
					tone.toColors(out plus, out minus);
					// Each tone pass runs only if its color has a nonzero channel.
					if ((plus.A + plus.R + plus.G + plus.B) > 0)
					{
						Graphics.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, GraphicStates.blendAdd);
						Graphics.SpriteBatch.Draw(Graphics.mono, xna_viewport.Bounds, plus);
						Graphics.SpriteBatch.End();
					}
					if ((minus.A + minus.R + minus.G + minus.B) > 0)
					{
						Graphics.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, GraphicStates.blendSubtract);
						Graphics.SpriteBatch.Draw(Graphics.mono, xna_viewport.Bounds, minus);
						Graphics.SpriteBatch.End();
					}
				}

				if (color.alpha > 0)
				{
					Graphics.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred);
					Graphics.SpriteBatch.Draw(Graphics.mono, xna_viewport.Bounds, (Microsoft.Xna.Framework.Color)color);
					Graphics.SpriteBatch.End();
				}
			}


		}

		public void update_draw_transform()
		{

			if (_draw_transform_dirty)
			{
				// Offsets by position minus origin, then scales by zoom about the viewport center.
				// For bounds 0,0,640,480, ox 100 and zoom 2, the point (150,0) becomes (50,0),
				// then (-270,-240), then (-540,-480), then (-220,-240). At zoom 1 the center steps
				// cancel.
				draw_transform
					= Matrix.CreateTranslation(new Vector3(xna_viewport.X - _ox, xna_viewport.Y - _oy, 0))
					* Matrix.CreateTranslation(new Vector3(-xna_viewport.X - xna_viewport.Width / 2, -xna_viewport.Y - xna_viewport.Height / 2, 0))
					* Matrix.CreateScale(this.zoom, this.zoom, 1)
					* Matrix.CreateTranslation(new Vector3(xna_viewport.X + xna_viewport.Width / 2, xna_viewport.Y + xna_viewport.Height / 2, 0));

				inverse_draw_transform = Matrix.Invert(draw_transform);
				_draw_transform_dirty = false;
			}
		}

		/// <summary>
		/// Overrides the computed matrix until a setter marks it dirty again;
		/// inverse_draw_transform is left as it was.
		/// </summary>
		public void apply_draw_transform(Matrix draw_transform)
		{
			_draw_transform_dirty = false;
			this.draw_transform = draw_transform;

		}

		/// <summary>
		/// Same test as to_draw_planes, so a true result means draw_plane gets at least one plane.
		/// </summary>
		private bool planeVisibleOne()
		{
			foreach (Plane a in planes)
			{
				if (a.visible)
					return true;
			}
			return false;
		}

		private bool winVisibleOne()
		{
			foreach (Window a in windows)
			{
				if (a.drawable)
					return true;
			}
			return false;
		}

		internal void sort_sprites(Sprite_DrawItem sprite)
		{
			if (spritebatch == null)
				return;
			// With more than one pending sprite, update will run a full Sort, so a single
			// repositioning is skipped.
			if (invalidated_sprites.Count > 1)
				return;
			spritebatch.sort_sprites(sprite);
			
			// A sprite still flagged after sorting no longer needs the pending full sort, so it
			// leaves the set.
			if(sprite.sorting_dirty)
			{
				sprite.sorting_dirty=false;
				invalidated_sprites.Remove(sprite);
			}
		}

		internal void invalidate_sprite_sorting(Sprite_DrawItem sprite)
		{
			// A sprite already pending is not queued twice and keeps its flag.
			if (invalidated_sprites.Count>0 && invalidated_sprites.Contains(sprite))
				return;

			invalidated_sprites.Add(sprite);
			sprite.sorting_dirty=true;
		}

		internal bool sorting_mode_with_zbuffer
		{
			get { return _stencil_state.DepthBufferEnable; }
		}


		public void Add(SortableGraphicItem item)
		{
			if (bypassSorting)
				return;//we'll use normal order

			if (disposed)
				return;

			// Sprites go to the batcher with their dirty flag cleared, windows and planes go to
			// lists, and any other type throws.
			if (item is Sprite)
			{
				Sprite sprite = item as Sprite;
				spritebatch.Add(sprite);
				sprite.sorting_dirty=false;
			}
			else if (item is Window)
			{
				windows.Add(item as Window);
			}
			else if (item is Plane)
			{
				// List.Sort is not stable, so planes with equal z may not keep their insertion
				// order.
				planes.Add(item as Plane);
				// Planes are sorted by ascending z, smallest first, each time one is added.
				planes.Sort(new System.Comparison<Plane>((Plane a, Plane b) => a.z.CompareTo(b.z)));
			}
			else
			{
				throw new NotImplementedException();
			}

		}

		public void Remove(SortableGraphicItem sprite)
		{
			// Once the batcher is null after dispose or clear, nothing is removed, including
			// windows and planes.
			if (spritebatch != null)
			{
				if (sprite is Sprite)
				{
					spritebatch.Remove(sprite as Sprite);
				}
				else if (sprite is Window)
				{
					windows.Remove(sprite as Window);
				}
				else if (sprite is Plane)
				{
					planes.Remove(sprite as Plane);
				}
				else
				{
					throw new NotImplementedException();
				}
			}

		}

		public bool empty
		{
			get
			{

				// spritebatch?.Count == 0 is false when the batcher is null, so a viewport without
				// a batcher never counts as empty.
				return windows.Count == 0 && 
						spritebatch?.Count == 0 && 
						planes.Count == 0 && color.alpha == 0;
			}
		}

		/// <summary>
		/// Passed to setScissorRectangle when the clip rectangle is set for a draw.
		/// </summary>
		public bool is_screen_space { get; internal set; }

		public void prepare()
		{
			// Only windows are prepared, and only when the viewport would be drawn.
			if (empty || !visible)
				return;
			foreach (Window win in windows)
			{
				win.prepare();
			}
		}

		public override string ToString()
		{
			// Placeholders are name, sprite count, window count and z, in that order.
			return string.Format("{0}(z:{3}) , {1} sprites , {2} windows", name, spritebatch.Count, windows.Count, z);
		}

		internal bool Contains(Sprite sprite_Mouse)
		{
			return spritebatch != null && spritebatch.Contains(sprite_Mouse);
		}

		/// <summary>
		/// Forwards resume to the batcher, every window and every plane.
		/// </summary>
		public void resume()
		{
			spritebatch.resume();
			foreach (Window win in windows)
			{
				win.resume();
			}
			foreach (Plane plane in planes)
			{
				plane.resume();
			}
		}

		/// <summary>
		/// Unlike dispose, this also disposes planes and leaves the viewport registered and not
		/// marked disposed.
		/// </summary>
		public void clear()
		{
			if (spritebatch != null)
				spritebatch.Dispose();

			spritebatch = null;

			if (windows != null) {

				// loop through the windows required to garbage collect associated Viewport Window
				foreach (Window window in windows.ToArray()) {
					window.dispose();
				}

			}

			windows.Clear();

			foreach (Plane plane in planes)
			{
				plane.dispose();
			}
			planes.Clear();
		}

		/// <summary>
		/// Passes the file manager and path to the batcher, which holds the sprites.
		/// </summary>
		internal void save_all_sprites_to_disk(FileManager file, string path)
		{
			spritebatch.save_all_sprites_to_disk(file, path);
		}
	}
}
