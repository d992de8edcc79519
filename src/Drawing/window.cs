/*
 * Represents a framed, openable window built from sprite sets: a background and a selection
 * border, a cursor and a hover highlight, plus one sprite that shows the contents bitmap. Most
 * property setters only raise dirty flags or the rectangles' changed markers, and prepare()
 * applies them, computing visibility first and then lazily creating, resizing and placing the
 * sprite sets. Openness scales the visible height in current_rectangle, centred vertically inside
 * rectangle, and the content source, cursor and background follow that scale. UpdateTransition
 * moves the window by interpolating between a recorded start point and a target.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Input;

namespace PELRILOR.Drawing
{
	public class Window : SortableGraphicItem, IScreenElement
	{
		private const byte minOpacityForVisibility = 32;
		private const int minSizeForVisibility = 16;
		private const byte minOpennessForVisibility = 16;
		private const byte defaultCursorAlpha = 255;

		public static Microsoft.Xna.Framework.Color borderColor = Microsoft.Xna.Framework.Color.White;
		private static Microsoft.Xna.Framework.Color _fontColor = Microsoft.Xna.Framework.Color.White;

		private int _padding = 12;
		/// <summary>
		/// Changing padding moves the contents origin and shrinks the contents source width by
		/// twice the padding, never below zero.
		/// </summary>
		public virtual int padding
		{
			get => _padding;
			set
			{
				_padding = value;
				_contents_pos.X = padding + _pos.X;
				_contents_pos.Y = padding + _pos.Y;
				if (contents_sprite != null)
				{
					contents_sprite.src_width = Math.Max(0, current_rectangle.Width - 2 * padding);
				}
			}
		}

		private bool _visibility_dirty = true;

		public string back_filename;
		public Bitmap windowskin => GraphicCache.system(back_filename, back_recolor);

		public int back_recolor = -1;
		public int back_player_index = -1;
		public int back_texture_index = 1;
		public bool white_border;

		public Bitmap contents;
		protected internal Sprite contents_sprite;
		protected SpriteSet_Rect back_sprites;

		protected SpriteSet_Rect selected_sprites;

		protected SpriteSet_Rect cursor_sprites;
		protected SpriteSet_Rect hover_sprites;

		protected Sprite continue_sprites;

		private bool _active;

		private bool _visible_override;
		private bool _cached_visibility;

		private int _ox;
		private int _oy;

		public PELRILOR.Base.ChangeAwareRect cursor_rect { get => _cursor_rect; }
		public PELRILOR.Base.ChangeAwareRect hover_rect { get => _hover_rect; }
		private PELRILOR.Base.ChangeAwareRect _cursor_rect = new PELRILOR.Base.ChangeAwareRect();
		private PELRILOR.Base.ChangeAwareRect _hover_rect = new PELRILOR.Base.ChangeAwareRect();

		public virtual bool active
		{
			get => _active;
			set => _active = value;
		}
		/// <summary>
		/// Reads the computed visibility, not the requested one: setting true still reads false
		/// while openness or the visible height is 16 or less.
		/// </summary>
		public bool visible
		{
			get => _cached_visibility;
			set
			{
				_visible_override = value;
				update_visibility();
				_visibility_dirty = true;
			}
		}

		private bool calc_back_visible()
			=> _cached_visibility && !current_rectangle.IsEmpty && _back_opacity > minOpacityForVisibility;

		private bool calc_content_visible()
			=> _cached_visibility && _contents_opacity > minOpacityForVisibility;

		private bool calc_cursor_visible()
			=> _cached_visibility && !hideCursor && !current_rectangle.IsEmpty && _cursor_alpha_base > minOpacityForVisibility && !_cursor_rect.is_Empty;
		private bool calc_hover_visible()
			=> _cached_visibility && !hideCursor && !current_rectangle.IsEmpty && _cursor_alpha_base > minOpacityForVisibility && !_hover_rect.is_Empty;

		/// <summary>
		/// Example: height 100 and openness 128 give a visible height of 50, so the window counts
		/// as visible; openness 10 fails the openness test.
		/// </summary>
		private void update_visibility()
		{
			bool new_value = _visible_override
				&& openness > minSizeForVisibility
				&& current_rectangle.Height > minSizeForVisibility;
			if (_cached_visibility != new_value)
			{
				_cached_visibility = new_value;
			}
		}

		/// <summary>
		/// A sprite set that does not exist yet is not created here; its dirty marker is raised
		/// instead so the matching update method in prepare() can build it if it is now visible.
		/// </summary>
		private void update_sprite_visibility()
		{
			if (back_sprites != null)
			{
				back_sprites.visible = calc_back_visible();
				// The selection border only shows while the background shows and white_border is
				// set; it is created alongside back_sprites in CreateBack.
				selected_sprites.visible = back_sprites.visible && white_border;
			}
			else
			{
				_back_rect_dirty = true;
			}

			if (contents_sprite != null) { contents_sprite.visible = calc_content_visible(); }

			if (cursor_sprites != null)
			{
				cursor_sprites.visible = calc_cursor_visible();
			}
			else
			{
				_cursor_rect.changed = true;
			}

			if (hover_sprites != null)
			{
				hover_sprites.visible = calc_hover_visible();
			}
			else
			{
				_hover_rect.changed = true;
			}
		}


		public bool pause { get; set; }

		/// <summary>
		/// Moving the window shifts every Sprite child by the same delta so they keep their
		/// offsets, and queues a rebuild of background and cursor placement.
		/// </summary>
		public virtual int x
		{
			get => rectangle.X;
			set
			{
				if (rectangle.X == value) { return; }

				var old_x = rectangle.X;
				rectangle.X = value;
				_pos.X = value;
				_contents_pos.X = value + padding;

				var diff_x = value - old_x;

				if (has_children)
				{
					foreach (var child in children)
					{
						if (child is Sprite sprite)
						{
							sprite.x += diff_x;
						}
					}
				}

				_back_rect_dirty = true;
				_cursor_rect.changed = true;
			}
		}
		public virtual int y
		{
			get => rectangle.Y;
			set
			{
				if (rectangle.Y == value) { return; }

				var old_y = rectangle.Y;
				rectangle.Y = value;
				_pos.Y = value;
				_contents_pos.Y = value + padding;

				var diff_y = value - old_y;

				if (has_children)
				{
					foreach (var child in children)
					{
						if (child is Sprite sprite)
						{
							sprite.y += diff_y;
						}
					}
				}

				_back_rect_dirty = true;
				_cursor_rect.changed = true;
			}
		}

		/// <summary>
		/// Adds the vertical offset of the partly open area, so a half-open window draws its
		/// background centred on its full rectangle.
		/// </summary>
		public virtual int draw_y => rectangle.Y + current_rectangle.Y;

		public virtual int draw_x => rectangle.X + current_rectangle.X;

		public virtual int width
		{
			get => rectangle.Width;
			set
			{
				rectangle.Width = value;
				current_rectangle.Width = value;
				if (contents_sprite != null)
				{
					contents_sprite.src_width = value - 2 * padding;
				}
				_back_rect_dirty = true;
			}
		}

		/// <summary>
		/// Moved receives the delta before x and y are assigned, and only when the window has
		/// children and the position actually changes.
		/// </summary>
		public virtual void SetXY(int x, int y)
		{
			if (has_children)
			{
				var diffX = x - this.x;
				var diffY = y - this.y;
				if (diffX != 0 || diffY != 0)
				{
					OnMoved(diffX, diffY);
				}
			}
			this.x = x;
			this.y = y;
		}

		protected virtual void OnMoved(int x, int y) => Moved?.Invoke(x, y);
		protected event Action<int, int> Moved;

		public virtual int height
		{
			get => rectangle.Height;
			set
			{
				if (rectangle.Height == value) { return; }

				// A new full height rescales the visible height through the current openness.
				rectangle.Height = value;
				openness_changed();
				_visibility_dirty = true;
				_back_rect_dirty = true;
			}
		}

		public int bottom => rectangle.Bottom;
		public int right => rectangle.Right;

		public override int z
		{
			get => _z;
			set
			{
				if (_z != value)
				{
					_z = value;
				}
				if (back_sprites != null)
				{
					back_sprites.Z = _z;
				}
				if (selected_sprites != null)
				{
					// The selection border sits one z step above the background.
					selected_sprites.Z = _z + 1;
				}
				if (contents_sprite != null)
				{
					contents_sprite.z = _z;
				}
				if (cursor_sprites != null)
				{
					cursor_sprites.Z = _z;
				}
			}
		}

		private byte _cursorAlpha = 255;
		public byte cursorAlpha
		{
			get => _cursorAlpha;
			set
			{
				_cursorAlpha = value;
				// Without a cursor set, a positive alpha marks the cursor rect changed so
				// prepare() can create it.
				if (cursor_sprites == null)
				{
					if (value > 0) { _cursor_rect.changed = true; }
				}
				else
				{
					cursor_sprites.opacity = _cursorAlpha;
				}
			}
		}


		/// <summary>
		/// Background and selection sets are always disposed together, and children are cleaned up
		/// before the references are cleared.
		/// </summary>
		private void dispose_back()
		{
			if (back_sprites == null) { return; }
			back_sprites.dispose();
			selected_sprites.dispose();
			cleanup_disposed_children();
			back_sprites = null;
			selected_sprites = null;
		}

		protected void dispose_cursor()
		{
			if (cursor_sprites == null) { return; }
			cursor_sprites.dispose();
			cleanup_disposed_children();
			cursor_sprites = null;
		}

		protected void dispose_hover()
		{
			if (hover_sprites == null) { return; }
			hover_sprites.dispose();
			cleanup_disposed_children();
			hover_sprites = null;
		}


		private void CreateCursor()
		{
			dispose_cursor();
			cursor_sprites = new SpriteSet_Rect(
				"cursor_sprites+" + GetType().Name,
				reserve: (s, w, h) => GraphicsWindowHelpers.window_cursor_sprites(s, w, h, back_filename, back_player_index, back_recolor),
				_cursor_rect.width, _cursor_rect.height
			);
			cursor_sprites.viewport = viewport;
			cursor_sprites.Z = z;
			cursor_sprites.opacity = _cursorAlpha;
			add_child(cursor_sprites);
		}

		private void CreateHover()
		{
			dispose_hover();
			hover_sprites = new SpriteSet_Rect(
				"hover_sprites+" + GetType().Name,
				reserve: (s, w, h) => GraphicsWindowHelpers.window_cursor_sprites(s, w, h, back_filename, back_player_index, back_recolor),
				_hover_rect.width, _hover_rect.height
			);
			hover_sprites.viewport = viewport;
			hover_sprites.Z = z;
			hover_sprites.opacity = hoverAlpha;
			add_child(hover_sprites);
		}


		protected void update_contents_sprite(int padding)
		{
			if (contents_sprite == null)
			{
				contents_sprite = Sprite.Create();
				add_child(contents_sprite);
				if (cursor_sprites != null)
				{
					// A newly created contents sprite takes an incremental value one below the
					// first cursor sprite's.
					var incr = cursor_sprites._spriteArray[0].incremental_value - 1;
					if (contents_sprite.incremental_value != incr)
					{
						contents_sprite.incremental_value = incr;
						contents_sprite.SortingChanged();
					}
				}
			}
			contents_sprite.bitmap = contents;
			// Source offsets skip half the hidden height plus the scroll; with height 100 and
			// visible height 50, src_y is 25 + oy.
			contents_sprite.src_rect_set(
				((rectangle.Width - current_rectangle.Width) / 2) + ox,
				((rectangle.Height - current_rectangle.Height) / 2) + oy,
				current_rectangle.Width - (2 * padding),
				Math.Max(0, current_rectangle.Height - (2 * padding))
			);
			contents_sprite.x = x + padding;
			contents_sprite.y = y + padding;
			contents_sprite.z = z;
			contents_sprite.opacity = contents_opacity;
			contents_sprite.visible = calc_content_visible();
		}



		public int ox { get => _ox;
			set
			{
				_ox = value;
				_contents_pos.X = _pos.X + padding;
				if (contents_sprite != null)
				{
					contents_sprite.src_x = value;
				}
			}
		}
		public int oy {
			get => _oy;
			set
			{
				_oy = value;
				_contents_pos.Y = _pos.Y + padding;
				if (contents_sprite != null)
				{
					// Source height is capped by the bitmap rows left below src_y: contents height
					// 200, src_y 180, visible height 100 and padding 12 give min(20, 76) = 20.
					contents_sprite.src_y = ((rectangle.Height - current_rectangle.Height) / 2) + _oy;
					contents_sprite.src_height = Math.Min(
						contents.height - contents_sprite.src_y,
						current_rectangle.Height - (2 * padding)
					);
				}
			}
		}

		private byte _back_opacity = 255;
		public virtual byte back_opacity
		{
			get => _back_opacity;
			set
			{
				if (_back_opacity == value) { return; }
				_back_opacity = value;
				_visibility_dirty = true;
				if (back_sprites != null)
				{
					back_sprites.opacity = _back_opacity;
					// The second sprite of the background set never exceeds opacity 40:
					// back_opacity 255 gives 40, while 20 stays 20.
					back_sprites.sprites.ElementAt(1).opacity = (byte)Math.Min(_back_opacity, (byte)40);
				}
			}
		}
		private byte _contents_opacity = 255;
		public int contents_opacity
		{
			get => _contents_opacity;
			set
			{
				if (_contents_opacity == value) { return; }
				// Out-of-range values are clamped, so 300 stores 255.
				_contents_opacity = (byte)Mathf.Clamp(value, 0, 255);
				if (contents_sprite != null)
				{
					contents_sprite.opacity = _contents_opacity;
				}
				_visibility_dirty = true;
			}
		}

		private int _openness = 255;
		public int openness
		{
			get => _openness;
			set
			{
				if (_openness != value)
				{
					// Values are clamped to 0 through 255, so 300 becomes 255.
					_openness = Math.Max(0, Math.Min(255, value));
					openness_changed();
					update_visibility();
					_visibility_dirty = true;
				}
			}
		}

		private void openness_changed()
		{
			// Example: height 100 and openness 128 give 100 * 128 / 255 = 50.2, truncated to 50,
			// with Y offset (100 - 50) / 2 = 25.
			current_rectangle.Height = (int)(rectangle.Height * (_openness / (float)(byte.MaxValue)));
			current_rectangle.Y = (rectangle.Height - current_rectangle.Height) / 2;
			if (contents_sprite != null)
			{
				contents_sprite.src_rect_set(
					((rectangle.Width - current_rectangle.Width) / 2) + _ox,
					((rectangle.Height - current_rectangle.Height) / 2) + _oy,
					current_rectangle.Width - (2 * padding),
					Math.Max(0, current_rectangle.Height - (2 * padding))
				);
			}
			_back_rect_dirty = true;
			_cursor_rect.changed = true;
		}

		protected bool _opening;
		public bool opening => _opening;
		protected bool _closing;
		public bool closing => _closing;

		// No need to calc every frame, only when position changed.
		private Vector2 _pos = Vector2.Zero;
		public Vector2 pos { get => _pos; }

		private Vector2 _contents_pos = Vector2.Zero;
		/// <summary>
		/// The contents origin is pushed down by half the hidden height so the contents stay
		/// centred while opening or closing.
		/// </summary>
		public Vector2 contents_pos => _contents_pos + (Vector2.UnitY * (rectangle.Height - current_rectangle.Height) / 2);
		
		public bool arrows_visible = InputManager.touch_friendly_ui;

		/// <summary>
		/// rectangle holds the full size and position; current_rectangle is the visible part,
		/// offset within it by openness.
		/// </summary>
		public Rectangle rectangle; // These are relative to parent viewport, if any.
		public Rectangle current_rectangle;
		private byte _cursor_alpha_base = defaultCursorAlpha;
		private bool _back_rect_dirty = true;

		public Window()
		{
			viewport = null;
		}

		/// <summary>
		/// current_rectangle is replaced after width and height are set, resetting it to the full
		/// size; visible is set last so the visibility check sees the final height.
		/// </summary>
		public void initialize(int x, int y, int width, int height)
		{
			_z = default_window_z;
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
			current_rectangle = new Rectangle(0, 0, rectangle.Width, rectangle.Height);
			visible = true;
			active = true;
		}

		public override void dispose()
		{
			// Repeat calls are no-ops once _disposed is set.
			if (_disposed) { return; }

			if (has_children) { dispose_children(); }
			selected_sprites = null;
			back_sprites = null;
			cursor_sprites = null;
			hover_sprites = null;
			contents_sprite = null;

			// A window without a viewport is removed from the global graphics list; inside a
			// viewport it is removed from it, and an emptied auto-disposing viewport is disposed
			// as well.
			if (viewport == null)
			{
				Drawing.Graphics.removeItem(this);
			}
			else if (!viewport.disposing)
			{
				viewport.Remove(this);
				if (viewport.empty && viewport.auto_dispose) { viewport.dispose(); }
			}

			_disposed = true;

			contents?.dispose();
		}

		public virtual void update()
		{ }

		const int default_window_z = 100;

		#region Cursor

		/// <summary>
		/// The marker is cleared first; a hidden cursor that was never built returns without
		/// creating sprites.
		/// </summary>
		private void update_cursor_rect()
		{
			_cursor_rect.changed = false;
			var visible = calc_cursor_visible();
			if (!visible && cursor_sprites == null) { return; }

			if (cursor_sprites == null) { CreateCursor(); }
			cursor_sprites.visible = visible;
			// The cursor height and vertical offset follow the open ratio; at height 100 and
			// visible height 50 the scale is 0.5, so a 20-pixel cursor rect draws 10 pixels tall.
			var scale = current_rectangle.Height / (float)rectangle.Height;
			cursor_sprites.resize(cursor_rect.width, (int)(cursor_rect.height * scale));
			// Cursor rect coordinates are relative to the contents, so the contents origin is
			// added and the scroll offsets subtracted.
			cursor_sprites.X = cursor_rect.x + (int)_contents_pos.X - _ox;
			cursor_sprites.Y = cursor_rect.y + (int)(_contents_pos.Y + (scale * (rectangle.Height - current_rectangle.Height) / 2f)) - _oy;
		}

		private void update_hover_rect()
		{
			_hover_rect.changed = false;
			var visible = calc_hover_visible();
			if (!visible && hover_sprites == null) { return; }

			if (hover_sprites == null) { CreateHover(); }
			hover_sprites.visible = visible;
			var scale = current_rectangle.Height / (float)rectangle.Height;
			hover_sprites.resize(hover_rect.width, (int)(hover_rect.height * scale));
			hover_sprites.X = hover_rect.x + (int)_contents_pos.X - _ox;
			hover_sprites.Y = hover_rect.y + (int)(_contents_pos.Y + (scale * (rectangle.Height - current_rectangle.Height) / 2f)) - _oy;
		}
		#endregion

		#region Back
		private void update_back_rect()
		{
			_back_rect_dirty = false;
			var visible = calc_back_visible();
			// The background is built lazily, only once it would be visible.
			if (!visible && back_sprites == null) { return; }

			if (back_sprites == null) { CreateBack(); }
			back_sprites.visible = visible;
			back_sprites.resize(current_rectangle.Width, current_rectangle.Height);
			selected_sprites.resize(current_rectangle.Width, current_rectangle.Height);
			back_sprites.X = draw_x;
			back_sprites.Y = draw_y;
			selected_sprites.X = draw_x;
			selected_sprites.Y = draw_y;

			var scale = current_rectangle.Height / (float)rectangle.Height;
			if (contents_sprite != null)
			{
				// Contents sprite is squashed vertically by the same open ratio as the background.
				contents_sprite.zoom_y = scale;
				contents_sprite.x = (int)_contents_pos.X;
				contents_sprite.y = (int)_contents_pos.Y + ((rectangle.Height - current_rectangle.Height) / 2);
				contents_sprite.viewport = viewport;
				contents_sprite.z = z;
			}
		}
		#endregion

		public virtual void refresh() { }

		public PELRILOR.Base.Color text_color(int n) => Bitmap.text_color(n, back_filename);
		public PELRILOR.Base.Color get_ui_color(int n) => Bitmap.ui_color(n, back_filename);

		protected void CreateBack()
		{
			// A zero or negative area leaves the background unbuilt.
			if (width * height <= 0) { return; }

			dispose_back();

			selected_sprites = new SpriteSet_Rect(
				"selection_rect+" + GetType().Name,
				reserve: (s, w, h) => GraphicsWindowHelpers.window_selection_sprites(s, w, h),
				width, height
			);
			selected_sprites.Z = z + 1;
			selected_sprites.visible = false;
			add_child(selected_sprites);

			back_sprites = new SpriteSet_Rect(
				"back_sprites+" + GetType().Name,
				reserve: (s, w, h) => GraphicsWindowHelpers.window_back_sprites(s, w, h, back_filename, get_ui_color(4), get_ui_color(3), get_ui_color(3), back_recolor, back_texture_index, back_player_index),
				width, height
			);
			back_sprites.Z = z;
			back_sprites.opacity = _back_opacity;
			add_child(back_sprites);
			_back_rect_dirty = true;

			// After the new sets are added, contents and each cursor sprite receive fresh
			// incremental values from max_priority, in that order, and re-sort.
			if (contents_sprite != null)
			{
				contents_sprite.incremental_value = max_priority++;
				contents_sprite.SortingChanged();
			}
			if (cursor_sprites != null)
			{
				for (int i = 0; i < cursor_sprites._spriteArray.Length; ++i)
				{
					cursor_sprites._spriteArray[i].incremental_value = max_priority++;
					cursor_sprites._spriteArray[i].SortingChanged();
				}
			}
			_visibility_dirty = true;
		}

		public bool hideCursor
		{
			// hideCursor is derived from cursor_alpha_base: any base below 32 counts as hidden.
			get => cursor_alpha_base < minOpacityForVisibility;
			set
			{
				if (value)
				{
					cursor_alpha_base = 0;
				}
				else
				{
					cursor_alpha_base = defaultCursorAlpha;
				}
			}
		}
		public byte cursor_alpha_base
		{
			get => _cursor_alpha_base;
			set
			{
				// Both cursor and hover are marked changed because their visibility depends on
				// this base.
				if (_cursor_alpha_base == value) { return; }
				_cursor_alpha_base = value;
				_cursor_rect.changed = true;
				_hover_rect.changed = true;
			}
		}

		public bool is_open => openness == byte.MaxValue;
		public bool is_close => openness == 0;

		public void prepare()
		{
			// Visibility is recomputed first because the back, cursor and hover updates all read
			// _cached_visibility through their calc_ helpers.
			if (_visibility_dirty)
			{
				_visibility_dirty = false;
				update_visibility();
				update_sprite_visibility();
			}
			if (_back_rect_dirty) { update_back_rect(); }
			if (_cursor_rect.changed) { update_cursor_rect(); }
			if (_hover_rect.changed) { update_hover_rect(); }
		}


		public virtual void resume()
		{
			// Dropping the background forces the next prepare() to rebuild it from the current
			// windowskin settings.
			dispose_back();
			_back_rect_dirty = true;
		}

		public bool drawable
		{
			get
			{
				if (!visible) { return false; }
				if (back_opacity > 0) { return true; }
				if (!hideCursor && cursor_rect != null) { return true; }
				if (contents_opacity > 0) { return true; }
				return false;

			}
		}

		public virtual int sorting_z => z;

		private const byte hoverAlpha = 128;

		public Rectangle Bounds
		{
			// Bounds use the contents bitmap size, so contents must be set before reading them.
			get => new Rectangle((int)contents_pos.X, (int)contents_pos.Y,
					contents.width, contents.height);
		}

		public virtual void show() { visible = true; }
		public virtual void hide() { visible = false; }

		public Point target
		{
			get
			{
				return _target;
			}

			set
			{
				_target = value;
				// Setting a target records the current position as the transition start.
				_start = new Point(rectangle.X, rectangle.Y);
			}
		}

		public Point targetIn = new Point(-1, -1);
		private Point _target;
		private Point _start;

		public TransitionBehaviour transitionBehav;
		protected int t;

		public void UpdateTransition(float transitionTimer)
		{
			if (transitionBehav != TransitionBehaviour.none)
			{
				// Lerp maps transitionTimer 0 to the start and 1 to the target; start 0, target
				// 100 and timer 0.25 give 25.
				SetXY((int)MathHelper.Lerp(_start.X, _target.X, transitionTimer),
					(int)MathHelper.Lerp(_start.Y, _target.Y, transitionTimer));
			}
			// update() runs on every call, whether or not a transition behaviour is set.
			update();
		}
	}
}
