/*
 * Wraps an XNA texture, usually a pooled render target, as a drawing surface with fills, blits,
 * text, tiled borders, pixel reads and palette recoloring, most of which forward to the static
 * Graphics helpers. Render targets come from Graphics.pool_rendertarget and go back through
 * release_rendertarget once the reference count reaches zero, while textures flagged
 * texture_disposable are disposed directly. Pixel reads use a PixelData copy loaded lazily from a
 * .bin file named after the texture, not the live GPU contents. Recoloring maps exact colors
 * through one static palette table built from the "ColorPalette" system bitmap. Batch blits must
 * sit between begin_batch and end_batch, and shape drawing between start_pixel_editing and
 * end_pixel_editing.
 */
using System;
using PELRILOR.Base;
using PELRILOR.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using System.Collections.Generic;
using Color = PELRILOR.Base.Color;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Drawing
{
    /// <summary>
    /// Instances are ordered for drawing by CompareTo, using draw_priority first and then uniq.
    /// </summary>
    public class Bitmap
    {

        /// <summary>
        /// Every constructor increments this counter and copies it into uniq, so each bitmap
        /// created in the process gets a higher number than the ones before it.
        /// </summary>
        private static int maxUniq;
        public int uniq;
        public const int window_back_color_size = 4;
        private Font _font;
        /// <summary>
        /// Each dispose of a render-target bitmap lowers this by one, and the target is released
        /// only when it drops to zero or below. A value of 3 therefore needs three dispose calls
        /// before the target returns to the pool.
        /// </summary>
        public int references { get; set; } = 1;
        /// <summary>
        /// Created on first access, so a bitmap that never draws text never allocates a Font.
        /// </summary>
        public Font font
        {
            get
            {
                if (_font == null)
                {
                    _font = new Font();
                }
                return _font;
            }
        }
        /// <summary>
        /// Either a pooled RenderTarget2D or a plain Texture2D. It is set to null after disposal,
        /// and blur, change_hue and recolor can replace it.
        /// </summary>
        internal Texture2D texture;
        private static Bitmap _default;
        private bool _disposed;
        /// <summary>
        /// File-based pixel copy read by get_pixel and the recolor path. It is loaded once by
        /// check_pixel_data and never updated when the texture is drawn to.
        /// </summary>
        private PixelData color_data;
        public int draw_priority = 0;
        /// <summary>
        /// Shared palette stored row by row with materialColorsWidth entries per row. Recolor id k
        /// reads column k - 1, and a color scheme number is used directly as a column. It stays
        /// cached until clearCachedData.
        /// </summary>
        private static XnaColor[] material_colors;
        private static int materialColorsWidth;
        /// <summary>
        /// Non-null only between start_pixel_editing and end_pixel_editing. draw_ellipse and
        /// draw_rectangle throw when it is null.
        /// </summary>
        private uint[] drawing_data;
        public bool is_composite;
        public bool texture_disposable;
        public const byte translucent_alpha = 96;

        protected Texture2D texture_prot { get { return texture; } }

        /// <summary>
        /// Lazily created empty bitmap with no texture. dispose returns early for it, so it is
        /// never released.
        /// </summary>
        public static Bitmap Default
        {
            get
            {
                if (_default == null)
                {
                    _default = new Bitmap();
                }
                return _default;
            }
        }
        /// <summary>
        /// Leaves texture null and both sizes at 0. setup or resize must be called before drawing.
        /// </summary>
        public Bitmap()
        {
            this.uniq = maxUniq = maxUniq + 1;
            width = 0;
            height = 0;
        }

        public String text_name { get { return (texture == null) ? "null" : texture.Name; } }
        /// <summary>
        /// Reads the texture size rather than width and height, so it throws when there is no
        /// texture.
        /// </summary>
        public Rect rect { get { return new Rect(0, 0, texture.Width, texture.Height); } }

        /// <summary>
        /// Gets a cleared render target with no depth buffer from the pool through setup.
        /// </summary>
        public Bitmap(int width, int height)
        {
            this.uniq = maxUniq = maxUniq + 1;
            this.setup(width, height);
        }
        public Bitmap(int width, int height, DepthFormat DepthFormat)
        {
            this.uniq = maxUniq = maxUniq + 1;
            this.setup(width, height, DepthFormat);
        }

        public Bitmap(int width, int height, DepthFormat DepthFormat, string name)
        {
            this.uniq = maxUniq = maxUniq + 1;
            this.setup(width, height, DepthFormat, true, name);
        }


        /// <summary>
        /// Only drops references. dispose_destructor never returns a render target to the pool and
        /// never touches references.
        /// </summary>
        ~Bitmap()
        {
            if (!disposed) dispose_destructor();
        }

        /// <summary>
        /// Each side is capped at 4096, but the positive-area test uses the requested values.
        /// setup(5000, 10) therefore makes a 4096x10 target, and a zero size leaves the bitmap
        /// without a texture. Calling it again on a bitmap that has a texture throws, so use resize
        /// to change the size.
        /// </summary>
        public void setup(int width, int height, DepthFormat DepthFormat = DepthFormat.None, bool clear = true, String name = null)
        {
            this.width = Math.Min(width, 4096);
            this.height = Math.Min(height, 4096);
            if (width * height > 0)
            {
                if (texture != null)
                {
                    throw new InvalidOperationException("Bitmap already has a texture");
                }
                // The clear flag is passed through to the pool, which clears the new target when
                // it is true. A null result triggers MyDebug.Break.
                texture = Graphics.pool_rendertarget(this.width, this.height, DepthFormat, name, clear);
                if (texture == null)
                    MyDebug.Break();
            }
        }
        /// <summary>
        /// Wraps an existing texture without marking it disposable. dispose therefore releases it
        /// only if it is a render target or the caller sets texture_disposable.
        /// </summary>
        public Bitmap(Texture2D texture2D)
        {
            this.uniq = maxUniq = maxUniq + 1;
            texture = texture2D;
            width = texture2D.Width;
            height = texture2D.Height;
        }
        /// <summary>
        /// Reads a 4x4-spaced grid of the window skin, 8 entries per row starting at y = 96. For n
        /// = 10 that gives x = 10 % 8 * 4 = 8 and y = 96 + 1 * 4 = 100. It goes through get_pixel,
        /// so the skin's .bin pixel data must exist.
        /// </summary>
        public static Color text_color(int n, String skin_name = "gui_window_game")
        {
            if (n >= 32) throw new ArgumentOutOfRangeException("n cannot be greater than 31");
            Bitmap windowskin = GraphicCache.system(skin_name);
            return windowskin.get_pixel(n % 8 * 4, 96 + n / 8 * 4);
        }
        /// <summary>
        /// When ui_recolor is above 0, palette row n and column ui_recolor - 1 are used: ui_recolor
        /// = 2 and n = 3 read index 3 * width + 1. Otherwise the skin pixel at (32 + n % 8 * 4, n /
        /// 8 * 4) is used, so n = 10 reads (40, 4).
        /// </summary>
        public static Color ui_color(int n, String skin_name = "gui_window_game")
        {
            if (GraphicSettings.ui_recolor > 0)
            {
                material_colors = material_colors ?? make_material_colors();
                return new Color(material_colors[materialColorsWidth * n + GraphicSettings.ui_recolor - 1]);
            }
            Bitmap windowskin = GraphicCache.system(skin_name);
            return windowskin.get_pixel(32 + n % 8 * 4, n / 8 * 4);

        }
        /// <summary>
        /// Binds this texture through prepare_draw_over. Every batch_blt call must come after this
        /// and before end_batch.
        /// </summary>
        public void begin_batch(bool scale = false, Matrix? matrix = null)
        {
            Graphics.prepare_draw_over("begin_batch", texture, scale, false, matrix);
        }
        /// <summary>
        /// Lets a Bitmap be passed straight to SpriteBatch.Draw, as batch_blt does. It yields null
        /// for a bitmap without a texture and throws for a null bitmap.
        /// </summary>
        public static implicit operator Texture2D(Bitmap op1)
        {
            return op1.texture;
        }
        public void batch_blt(int x, int y, Bitmap source, Rect source_rect)
        {
            Graphics.SpriteBatch.Draw(source, new Vector2(x, y), source_rect, XnaColor.White);
        }
        public void batch_blt(Rect dest, Bitmap source, Rect source_rect)
        {
            Graphics.SpriteBatch.Draw(source, dest, source_rect, XnaColor.White);
        }
        public void end_batch()
        {
            Graphics.end_draw_over();
        }
        /// <summary>
        /// Unlike setup, it does not throw when a texture exists. With a zero requested area it
        /// updates width and height but keeps the old texture unchanged.
        /// </summary>
        public void resize(int width, int height)
        {
            this.width = Math.Min(width, 4096);
            this.height = Math.Min(height, 4096);
            if (width * height > 0)
            {
                // A new target is taken from the pool without clearing, so it is cleared here. The
                // previous pooled target is returned to the pool first.
                if (texture is RenderTarget2D) Graphics.release_rendertarget(texture as RenderTarget2D);
                texture = Graphics.pool_rendertarget(this.width, this.height, DepthFormat.None, null, false);
                clear();
            }
        }
        /// <summary>
        /// Replaces the font only if one was already created, so the lazy creation in the font
        /// getter still applies.
        /// </summary>
        public void reset_font()
        {
            if (_font == null) return;
            _font = new Font();
        }
        public bool disposed
        {
            get
            {
                return _disposed;
            }
        }
        /// <summary>
        /// A disposable texture is destroyed outright. Otherwise a render target loses one
        /// reference. A non-disposable plain texture is left alone and disposed stays false.
        /// </summary>
        public void dispose()
        {
            if (_disposed) return;
            if (this == Default) return;
            if (texture_disposable)
            {
                texture.Dispose();
                texture = null;
                texture_disposable = false;
                _disposed = true;
                return;
            }
            if (texture is RenderTarget2D)
            {
                step_rendertarget_reference_and_dispose(texture as RenderTarget2D);
                return;
            }
        }
        /// <summary>
        /// Unlike dispose, it marks the bitmap disposed and drops a render target without releasing
        /// it to the pool or touching references.
        /// </summary>
        public void dispose_destructor()
        {
            if (disposed) return;
            if (texture_disposable)
            {
                texture.Dispose();
                texture_disposable = false;
            }
            texture = null;
            _disposed = true;
        }
        /// <summary>
        /// Fills the destination with back_color, then draws only the edge and corner pieces of
        /// source_rect_border as tiles half the size of size. The first column or row reads source
        /// offset 0, the last reads from the far edge of the border rect, and the middle ones read
        /// start_loop_x or start_loop_y.
        /// </summary>
        public void draw_with_border(int size, Rect source_rect_border, Color back_color, Rect destination_rect, Bitmap source_bitmap
            , int start_loop_x = 0, int start_loop_y = 0)
        {
            int x = destination_rect.x;
            int step_x = size;
            int y = destination_rect.y;
            int step_y = size;
            // A zero means the default, one quarter of the border rect, which is where interior
            // tiles read from.
            if (start_loop_x == 0) start_loop_x = source_rect_border.width / 4;
            if (start_loop_y == 0) start_loop_y = source_rect_border.height / 4;
            
            Graphics.prepare_draw_over("draw_with_border", texture, false, true);
            fill_rect(destination_rect, (XnaColor)back_color);
            // Halving gives the tile size, and the Math.Min keeps tiles no larger than half of a
            // small destination. For size = 16 and a 100x40 destination, tiles are 8x8.
            Point size_ = new Point(Math.Min(size, destination_rect.width) / 2, Math.Min(size, destination_rect.height) / 2); // scaled size
            x = destination_rect.x;
            step_x = Math.Max(1, size_.X);
            y = destination_rect.y;
            // Keeps both steps at least 1 so the loops always move forward.
            step_y = Math.Max(1, size_.Y);
            // Only width and height carry over between iterations. x and y are reassigned on every
            // pass before the Offset call, so the offsets never add up.
            Rect source_rect = new Rect(source_rect_border.x, source_rect_border.y, size_.X, size_.Y);
            Rect rect = new Rect(0, 0, size_.X, size_.Y);
            rect.x = x;
            while (rect.x < destination_rect.right)
            {
                rect.y = y;
                while (rect.y < destination_rect.bottom)
                {
                    // The first-column test is checked before the last-column test, so a
                    // destination only one tile wide draws the left-edge source only. In the
                    // 100x40 example with a 32-wide border rect, the tile at x = 96 would reach
                    // 104, so it reads source x 24 and is snapped back to x = 92.
                    if (rect.x == x) source_rect.x = 0;
                    else if (rect.right >= destination_rect.right)
                    {
                        source_rect.x = source_rect_border.width - size_.X;
                        rect.x = destination_rect.right - rect.width;
                    }
                    else source_rect.x = start_loop_x;

                    if (rect.y == y) source_rect.y = 0;
                    else if (rect.bottom >= destination_rect.bottom)
                    {
                        source_rect.y = source_rect_border.height - size_.Y;
                        rect.y = destination_rect.bottom - rect.height;
                    }
                    else source_rect.y =  start_loop_y;
                    // A tile whose source offsets both equal the interior values is skipped, which
                    // leaves the back_color fill showing in the middle.
                    if (source_rect.y != start_loop_y || source_rect.x != start_loop_x)
                    {
                        source_rect.Offset(source_rect_border.x, source_rect_border.y);
                        blt(rect, source_bitmap, source_rect);
                    }
                    rect.y = rect.y + step_y;
                }
                rect.x = rect.x + step_x;
            }
            Graphics.end_draw_over();
        }
        /// <summary>
        /// Tiles source_rect_filler over the whole destination at full size first, then draws the
        /// same half-size edge and corner pass as the other overload, with interior offsets fixed
        /// at a quarter of the border rect.
        /// </summary>
        public void draw_with_border(int size, Rect source_rect_border, Rect source_rect_filler, Rect destination_rect
            , Bitmap source_bitmap)
        {
            int x = destination_rect.x;
            int step_x = size;
            int y = destination_rect.y;
            int step_y = size;
            // Rect is a reference type and the filler rect's size is changed inside the loop, so
            // its size is saved here and put back afterwards. Otherwise the caller's rect would
            // keep the last tile's size.
            int original_fill_width = source_rect_filler.height;
            int original_fill_height = source_rect_filler.width;
            Graphics.prepare_draw_over("draw_with_border", texture, false, true);



            Rect tile_rect = new Rect(0, 0, size, size);
            tile_rect.x = x;
            while (tile_rect.x < destination_rect.right)
            {
                tile_rect.y = y;
                while (tile_rect.y < destination_rect.bottom)
                {
                    // Clips the last row and column to the destination and shrinks the source the
                    // same way, so edge tiles are cropped rather than squeezed. For a 50-wide
                    // destination and size = 16, columns start at 0, 16, 32 and 48, and the last
                    // one is 2 wide.
                    tile_rect.width = Math.Min(size, destination_rect.right - tile_rect.x);
                    tile_rect.height = Math.Min(size, destination_rect.bottom - tile_rect.y);
                    source_rect_filler.width = tile_rect.width;
                    source_rect_filler.height = tile_rect.height;
                    blt(tile_rect, source_bitmap, source_rect_filler);
                    tile_rect.y = tile_rect.y + step_y;
                }
                tile_rect.x = tile_rect.x + step_x;
            }
            source_rect_filler.width = original_fill_height;
            source_rect_filler.height = original_fill_width;
            

            Point size_ = new Point(Math.Min(size, destination_rect.width) / 2, Math.Min(size, destination_rect.height) / 2); // scaled size
            x = destination_rect.x;
            step_x = Math.Max(1, size_.X);
            y = destination_rect.y;
            step_y = Math.Max(1, size_.Y);
            Rect source_rect = new Rect(source_rect_border.x, source_rect_border.y, size_.X, size_.Y);
            Rect rect = new Rect(0, 0, size_.X, size_.Y);
            rect.x = x;
            while (rect.x < destination_rect.right)
            {
                rect.y = y;
                while (rect.y < destination_rect.bottom)
                {
                    if (rect.x == x) source_rect.x = 0;
                    else if (rect.right >= destination_rect.right)
                    {
                        source_rect.x = source_rect_border.width - size_.X;
                        rect.x = destination_rect.right - rect.width;
                    }
                    else source_rect.x = source_rect_border.width / 4;

                    if (rect.y == y) source_rect.y = 0;
                    else if (rect.bottom >= destination_rect.bottom)
                    {
                        source_rect.y = source_rect_border.height - size_.Y;
                        rect.y = destination_rect.bottom - rect.height;
                    }
                    else source_rect.y = source_rect_border.height / 4;
                    // Interior tiles are skipped because the filler pass already covered them.
                    if (source_rect.y != source_rect_border.height / 4 || source_rect.x != source_rect_border.width / 4)
                    {
                        source_rect.Offset(source_rect_border.x, source_rect_border.y);
                        blt(rect, source_bitmap, source_rect);
                    }
                    rect.y = rect.y + step_y;
                }
                rect.x = rect.x + step_x;
            }
            Graphics.end_draw_over();
        }
        /// <summary>
        /// Returns early while references remain. At zero or below it returns the target to the
        /// pool, drops the font and marks the bitmap disposed.
        /// </summary>
        private void step_rendertarget_reference_and_dispose(RenderTarget2D renderTarget2D)
        {
            this.references -= 1;
            if (references > 0) return;

            Graphics.release_rendertarget(renderTarget2D);
            texture = null;

            if (_font != null)
            {
                _font = null;
            }
            _disposed = true;
        }

        internal void Premultiply()
        {
            texture.ToPremultipliedAlpha();
        }
        /// <summary>
        /// When the text fits, it is centred vertically, and the X offset is half the spare width
        /// times padding. For width 100 and text 60 the half slack is 20, so padding 0 gives x + 0,
        /// 1 gives x + 20 and 2 gives x + 40. Text of exactly the box width counts as fitting here
        /// but not in the other overloads. Wider text is left-aligned and squeezed horizontally by
        /// width / text width, so 150 into 100 scales by about 0.667.
        /// </summary>
        public void draw_text(int x,int y, int width, int height, string text, int padding = 0)
        {
            if (text == null) return;
            Vector2 text_sizef = font.text_sizef(text);
            bool space_available = text_sizef.X <= width;
            Vector2 position_offset = Vector2.Zero;
            if (space_available)
            { // center align
                position_offset = (new Vector2(width,height) - text_sizef) / 2;
                position_offset.X = (float)Math.Floor(position_offset.X * padding);
                // The vertical offset is clamped to 0, so text taller than the box starts at y
                // instead of above it.
                position_offset.Y = (float)Math.Max(Math.Floor(position_offset.Y),0);
                Vector2 position = new Vector2(x, y) + position_offset;
                Graphics.DrawText(texture, font, text, position,new Vector2(1,1));
            }
            else
            {
                position_offset = (new Vector2(width, height) - text_sizef) / 2;
                position_offset.X = 0; // left align
                position_offset.Y = (float)Math.Max(Math.Floor(position_offset.Y),0);
                var scale = new Vector2((float)width / text_sizef.X, 1f);
                var position = new Vector2(x, y) + position_offset;
                Graphics.DrawText(texture, font, text, position, scale);
            }
        }
        /// <summary>
        /// The offset is floored before it is multiplied by padding. Caller scales apply only when
        /// either one is above 1, otherwise the text is drawn at scale 1. Overflowing text is drawn
        /// at (x, y) with the caller's scales and no centring.
        /// </summary>
        public void draw_text(int x,int y, int width, int height, string text, int padding
            ,float scale_x, float scale_y, float angle = 0)
        {
            Vector2 text_sizef = font.text_sizef(text);
            bool space_available = text_sizef.X < width;
            Vector2 position_offset = Vector2.Zero;
            if (space_available)
            { // center align
                position_offset = (new Vector2(width, height) - text_sizef) / 2;
                position_offset.Floor();
                position_offset.X *= padding; // left/right edge align
                Vector2 position = new Vector2(x, y) + position_offset;
                if (scale_x > 1 || scale_y > 1)
                    Graphics.DrawText(texture, font, text, position, new Vector2(scale_x, scale_y), angle);
                else Graphics.DrawText(texture, font, text, position,Vector2.One, angle);
            }
            else
            {
                var dim = new Vector2(scale_x, scale_y);
                Graphics.DrawText(texture, font, text, new Vector2(x,y), dim, angle);
            }
        }
        /// <summary>
        /// A null rect means the whole bitmap, which needs a texture. Overflowing text gets an X
        /// scale of rect width / text width and a Y scale of min(2 * X scale, 1), so height shrinks
        /// only below half width. For X scale 0.4 that gives Y 0.8, and the rect moves down by
        /// font.size * 0.2 before the scaled text is centred.
        /// </summary>
        public void draw_text(Rect rect, string text, int padding)
        {
            if (rect == null) rect = this.rect;
            if (text == null || text.Length == 0) return;
            Vector2 text_sizef = font.text_sizef(text);
            bool space_available = text_sizef.X < rect.width;
            Vector2 position_offset = Vector2.Zero;
            if (space_available)
            { // center align
                position_offset = (rect.Size - font.text_sizef(text)) / 2;
                position_offset.Floor();
                position_offset.X *= padding;
                Vector2 position = rect.Pos + position_offset;
                Graphics.DrawText(texture, font, text,position,Vector2.One);
            }
            else
            {
                var scale = new Vector2((float)rect.width / text_sizef.X, 1f);
                scale.Y = Math.Min(scale.X * 2, 1f);
                // This builds a new Rect instead of changing the passed one, so the caller's rect
                // is not modified.
                if (scale.Y < 1) rect = new Rect(rect.x, rect.y + (int)(font.size * (1f - scale.Y)), rect.width, rect.height);
                position_offset = (rect.Size - font.text_sizef(text) * scale) / 2;
                position_offset.Floor();
                Graphics.DrawText(texture, font, text, rect.Pos + position_offset, scale);
            }
        }

        private string to_string(object p)
        {
            if (p is string) return p as string;
            return p.ToString();
        }

        /// <summary>
        /// Looks for "Graphics/&lt;texture name without folder or extension&gt;.bin" first. After
        /// any exception it retries with "&lt;name&gt;.bin". An exception from the second attempt
        /// reaches the caller.
        /// </summary>
        public void get_pixel_data()
        {
            String str = "Graphics/";
            string file = Path.GetFileNameWithoutExtension(texture.Name);
            string file_bin = str + file +".bin";
            try
            {
                MyDebug.WriteLine("Trying to load texture data for : " + texture.Name, MyDebug.LogFlags.General);
                using (Stream stream = GraphicCache.OpenStream(file_bin))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        color_data = new PixelData();
                        color_data.binary_read(reader);
                    }
                }
                MyDebug.WriteLine("Loading data success for " + file_bin, MyDebug.LogFlags.General);

            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(string.Format("{0} while loading pixel data for {1} at {2}",ex,texture.Name,file_bin), MyDebug.LogFlags.General);
                file_bin = file + ".bin";
                using (Stream stream = GraphicCache.OpenStream(file_bin))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        color_data = new PixelData();
                        color_data.binary_read(reader);
                    }
                }
                MyDebug.WriteLine("Loading data (2) success for " + file_bin, MyDebug.LogFlags.General);
            }
        }
        /// <summary>
        /// Indexes the file data as x + y * texture width. The result reflects the .bin contents,
        /// not anything drawn onto the texture since.
        /// </summary>
        public Color get_pixel(int x, int y)
        {
            check_pixel_data();
            var pix = color_data.getPix((x) + (y) * texture.Width);
            return new Color(pix);
        }

        public int width { get; set; }
        public int height { get; set; }


        public void gradient_fill_rect(Rect rect, Color color1, Color color2, bool vertical)
        {
            Graphics.gradient_fill_rect(texture, rect, color1, color2, vertical);
        }
        /// <summary>
        /// Omitting the direction flag gives the same result as passing vertical = false.
        /// </summary>
        public void gradient_fill_rect(Rect rect, Color color1, Color color2)
        {
            gradient_fill_rect(rect, color1, color2, false);
        }
        public void fill_rect(Rect rect, XnaColor color)
        {
            Graphics.fill_rect(texture, rect, color, 0.5f);
        }
        public void fill_rect(Rect rect, XnaColor color, Effect fx)
        {
            Graphics.fill_rect(texture, rect, color, 0.5f,fx);
        }
        /// <summary>
        /// A null color skips the interior. The border is four strips drawn inside rect,
        /// overlapping at the corners. For a 10x10 rect with border 2 they are (0,0,10,2),
        /// (0,0,2,10), (8,0,2,10) and (0,8,10,2).
        /// </summary>
        public void fill_rect(Rect rect, Color color, int border_width, Color border_color)
        {
            if (color != null)
                fill_rect(rect, (XnaColor)color);
            fill_rect(new Rect(rect.x, rect.y, rect.width, border_width), (XnaColor)border_color);
            fill_rect(new Rect(rect.x, rect.y, border_width, rect.height), (XnaColor)border_color);
            fill_rect(new Rect(rect.right - border_width, rect.y, border_width, rect.height), (XnaColor)border_color);
            fill_rect(new Rect(rect.x, rect.bottom - border_width, rect.width, border_width), (XnaColor)border_color);
        }
        public void gradient_fill_rect(int x, int y, int width, int height, Color color1, Color color2, bool vertical = false)
        {
            gradient_fill_rect(new Rect(x,y,width,height), color1, color2, vertical);
        }
        public void fill_rect(int x, int y, int width, int height, Color color)
        {
            fill_rect(new Rect(x, y, width, height), (XnaColor)color);
        }
        /// <summary>
        /// Scaled copy about pivot, which defaults to (0, 0). It is unmirrored and shares one
        /// Graphics call with the mirror overload below.
        /// </summary>
        public void blt(int x, int y, Bitmap source, Rect source_rect, byte alpha
            , float scale, Vector2 pivot = default)
        {
            Graphics.blt_with_scale(texture, x, y, source, source_rect, alpha, scale, pivot, false);
        }
        public void blt(int x, int y, Bitmap source, Rect source_rect, byte alpha
            , float scale, Vector2 pivot,bool mirror)
        {
            Graphics.blt_with_scale(texture, x, y, source, source_rect, alpha, scale, pivot,mirror);
        }
        /// <summary>
        /// Same as the scaled overload but routed to blt_with_angle, which also takes a rotation
        /// angle.
        /// </summary>
        public void blt(int x, int y, Bitmap source, Rect source_rect, byte alpha
            , float scale, Vector2 pivot, int angle)
        {
            Graphics.blt_with_angle(texture, x, y, source, source_rect, alpha, scale, pivot,angle);
        }
        public void blt(int x, int y, Bitmap source, Rect source_rect, byte alpha)
        {
            Graphics.blt(texture, x, y, source, source_rect, alpha);
        }
        public void blt(int x, int y, Bitmap source, Rect source_rect, Color color)
        {
            Graphics.blt(texture, x, y, source, source_rect, color);
        }
        /// <summary>
        /// Without an alpha or color argument, blits are drawn fully opaque at 255.
        /// </summary>
        public void blt(int x, int y, Bitmap source, Rect source_rect)
        {
            Graphics.blt(texture, x, y, source, source_rect, (byte)255);
        }
        public void blt(Rect dest, Bitmap source, Rect source_rect)
        {
            Graphics.blt(texture, dest, source, source_rect, (byte)255);
        }
        public void blt(Rect dest, Bitmap source, Rect source_rect, byte alpha)
        {
            Graphics.blt(texture, dest, source, source_rect, alpha);
        }
        public void blt(Rect dest, Bitmap source, Rect source_rect, Color color)
        {
            Graphics.blt(texture, dest, source, source_rect, color);
        }

        /// <summary>
        /// The texture reference is swapped for whatever Graphics.blur returns.
        /// </summary>
        public void blur(int intensity = 1)
        {
            texture = Graphics.blur(texture, intensity);
        }

        public void clear()
        {
            clear(false);
        }
        /// <summary>
        /// Does nothing for a plain texture. Clearing leaves this target bound, so passing restore
        /// = true calls restoreRenderTarget(0) afterwards. The parameterless clear passes false and
        /// leaves the target bound.
        /// </summary>
        public void clear(bool restore)
        {
            if (this.texture is RenderTarget2D)
            {
                RenderTarget2D renderTarget2D = this.texture as RenderTarget2D;
                Graphics.ClearAndSetRenderTarget(renderTarget2D, XnaColor.Transparent);
                if (restore) Graphics.restoreRenderTarget(0);
                // no need to dispose
            }
        }
        /// <summary>
        /// Unlike clear(bool), it throws for a disposed bitmap, a null texture or a
        /// non-render-target texture, and it never restores the previous target.
        /// </summary>
        public void clear(Color color)
        {
            if (disposed) throw new InvalidOperationException("Cannot clear a disposed bitmap");
            if (texture == null) throw new NullReferenceException("Cannot clear null Texture");
            if (texture is RenderTarget2D)
            {
                RenderTarget2D renderTarget2D = texture as RenderTarget2D;
                Graphics.ClearAndSetRenderTarget(renderTarget2D, (XnaColor)color);
                return;
            }
            throw new Exception("Cannot clear a non rendertarget Bitmap");
        }
        /// <summary>
        /// A plain texture reaches Graphics.clear_rect as null because of the as cast.
        /// </summary>
        public void clear_rect(Rect rectangle)
        {
            Graphics.clear_rect(texture as RenderTarget2D, rectangle);
        }

        /// <summary>
        /// A zero delta keeps the current texture. Any other value replaces it with the result of
        /// ImageTools.ModifyHue.
        /// </summary>
        public void change_hue(int hue_delta)
        {
            if (hue_delta != 0)
            {
                texture = ImageTools.ModifyHue(hue_delta, texture);
            }
        }

        public bool has_texture
        {
            get {
                return texture != null;
            }
            
        }

        /// <summary>
        /// Opaque blending overwrites the destination pixels, including alpha, instead of blending
        /// over them, and point sampling keeps scaled pixels sharp. Afterwards the target is
        /// unbound with null rather than restored.
        /// </summary>
        public void stretch_blt(Rect dest_rect, Bitmap source_btmp, Rect source_rect)
        {
            if (texture is RenderTarget2D)
            {
                RenderTarget2D renderTarget2D = texture as RenderTarget2D;
                Graphics.SetRenderTarget(renderTarget2D);
                Graphics.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp);
                Graphics.SpriteBatch.Draw(source_btmp.texture, dest_rect, source_rect, XnaColor.White);
                Graphics.SpriteBatch.End();
                Graphics.SetRenderTarget(null);
                return;
            }
            throw new Exception("Cannot clear a non rendertarget Bitmap");
        }

        /// <summary>
        /// A null src_rect becomes a default Rect before it is passed to SavePngShort.
        /// </summary>
        public void save(string destination_filename, FileManager fm = null, Rect src_rect = null)
        {
            if (src_rect == null) src_rect = new Rect();
            texture.SavePngShort(destination_filename, false, fm,false,src_rect);
        }

        public byte[] saveToMem()
        {
            return texture.SavePngToMemory(false);
        }

        public override string ToString()
        {
            if (texture != null)
                return texture.Name;
            return base.ToString();
        }

        public void set_name(string value)
        {
            Graphics.rename_texture(texture, value);
        }

        /// <summary>
        /// Two bitmaps with the same uniq compare equal. Otherwise a lower draw_priority sorts
        /// first, and equal priorities fall back to creation order. Priority 1 created first still
        /// sorts after priority 0 created later.
        /// </summary>
        internal int CompareTo(Bitmap bitmap)
        {
            if (uniq != bitmap.uniq)
            {
                if (draw_priority != bitmap.draw_priority) return draw_priority.CompareTo(bitmap.draw_priority);
                return uniq.CompareTo(bitmap.uniq);
            }
            return 0;
        }

        internal int hue_change { get; set; }

        public bool is_rendertarget
        {
            get
            {
                return texture is RenderTarget2D;
            } 
        }

        internal void set_pixel(int x, int y, Color color)
        {
        }

        /// <summary>
        /// The pool flag lives in the render target's Graphics.RenderTargetTag. Both accessors
        /// throw when there is no texture or it is not a render target.
        /// </summary>
        public bool rt_pool_disabled {
            get {
                if (texture == null) throw new NullReferenceException("Texture");
                if (texture is RenderTarget2D == false) throw new Exception("Texture is not a rendertarget");
                var tag = (texture.Tag as Graphics.RenderTargetTag);
                return tag.PoolDisabled;
            }
            set
            {
                if (texture == null) throw new NullReferenceException("Texture");
                if (texture is RenderTarget2D == false) throw new Exception("Texture is not a rendertarget");
                var tag = (texture.Tag as Graphics.RenderTargetTag);
                tag.PoolDisabled = value;
            }
        }

        /// <summary>
        /// The next ui_color or recolor call rebuilds the palette from the "ColorPalette" bitmap.
        /// </summary>
        internal static void clearCachedData()
        {
            Bitmap.material_colors = null;
        }

        /// <summary>
        /// Returns a recolored copy of src_rect, or null for recolor_id 0, and leaves this bitmap's
        /// texture unchanged.
        /// </summary>
        public Texture2D recolor(Rect src_rect, int recolor_id, int secondary_recolor, int tertiary_recolor, int original_color_scheme = -1, int secondary_color_scheme = -1, int tertiary_color_scheme = -1, bool allow_caching = true)
        {
            if (recolor_id == 0) return null;
            return recolor_using_textureGetData(src_rect, recolor_id, secondary_recolor, tertiary_recolor, original_color_scheme, secondary_color_scheme, tertiary_color_scheme);
        }
        /// <summary>
        /// Replaces the whole texture with its recolored copy, releasing an old render target to
        /// the pool first. When id 0 or a null result comes back, the current texture stays.
        /// </summary>
        public void recolor(int recolor_id, int secondary_recolor, int tertiary_recolor, int original_color_scheme = -1, int secondary_color_scheme = -1, int tertiary_color_scheme = -1, bool allow_caching = true)
        {
            if (recolor_id == 0) return;

            Texture2D newtexture= recolor_using_textureGetData(null, recolor_id, secondary_recolor, tertiary_recolor, original_color_scheme, secondary_color_scheme, tertiary_color_scheme);
            if (newtexture == null) return;
            if (texture is RenderTarget2D) Graphics.release_rendertarget(texture as RenderTarget2D);
            texture = newtexture;
        }

        /// <summary>
        /// Takes source pixels from the loaded file data when available, copying row by row with
        /// the texture width as the stride. Otherwise it reads the GPU texture, either whole or
        /// just src_rect.
        /// </summary>
        Texture2D recolor_using_textureGetData(Rect src_rect, int recolor_id, int secondary_recolor, int tertiary_recolor, int original_color_scheme, int secondary_color_scheme, int tertiary_color_scheme)
        {
            XnaColor[] color;
            if (this.color_data != null)
            {
                if (src_rect == null)
                    src_rect = new Rect(0, 0, texture.Width, texture.Height);
                color = new XnaColor[src_rect.width * src_rect.height];

                for (int y = 0; y < src_rect.height; y++)
                {
                    // For src_rect (4,2,3,2) on a 10-wide texture, row 0 copies 3 entries from
                    // index 24 into color[0..2], and row 1 copies from 34 into color[3..5].
                    Array.Copy(color_data.color_table, (src_rect.y + y) * texture.Width + src_rect.x, color, (y) * src_rect.width, src_rect.width);
                }
            }
            else if (src_rect == null)
            {
                color = new XnaColor[texture.Width * texture.Height];
                texture.GetData<XnaColor>(color);
                src_rect = new Rect(0, 0, texture.Width, texture.Height);
            }
            else
            {
                color = new XnaColor[src_rect.width * src_rect.height];
                texture.GetData<XnaColor>(0, src_rect, color, 0, color.Length);
            }

            return recolor_using_textureGetData(color, src_rect.width, src_rect.height, recolor_id, secondary_recolor, tertiary_recolor, original_color_scheme, secondary_color_scheme, tertiary_color_scheme);

        }

        /// <summary>
        /// Builds an exact-match color map and applies it to every pixel with alpha of 16 or more.
        /// Keys that are not in the map keep their color. The palette row count is the table length
        /// divided by materialColorsWidth.
        /// </summary>
        Texture2D recolor_using_textureGetData(XnaColor[] color, int width, int height, int recolor_id, int secondary_recolor, int tertiary_recolor, int original_color_scheme, int secondary_color_scheme, int tertiary_color_scheme)
        {
            material_colors = material_colors ?? make_material_colors();
            Dictionary<XnaColor, XnaColor> colors = new Dictionary<XnaColor, XnaColor>();
            int colorw = materialColorsWidth;
            int colorh = material_colors.Length / colorw;
            // With a scheme given, each palette row maps the scheme column to column recolor_id -
            // 1. Secondary and tertiary maps are added only for ids 1 to 63 and are written after
            // the primary one, so a shared key takes their value.
            if (original_color_scheme >= 0)
            {

                for (int j = 0; j < colorh; j++)
                    colors[material_colors[j * colorw + original_color_scheme]] = material_colors[j * colorw + recolor_id - 1];
                if (secondary_recolor > 0 && secondary_recolor < 64 && secondary_color_scheme >= 0)
                {
                    for (int j = 0; j < colorh; j++)
                        colors[material_colors[j * colorw + secondary_color_scheme]] = material_colors[j * colorw + secondary_recolor - 1];
                }
                if (tertiary_recolor > 0 && tertiary_recolor < 64 && tertiary_color_scheme >= 0)
                {
                    for (int j = 0; j < colorh; j++)
                        colors[material_colors[j * colorw + tertiary_color_scheme]] = material_colors[j * colorw + tertiary_recolor - 1];
                }
                // A null result tells the in-place recolor to keep the current texture.
                if (colors.Count == 0) return null;
            }
            else
            {

                // Without a scheme, the image's left pixel column is the key. Row j's first pixel
                // maps to palette row j, column recolor_id - 1, for as many rows as both the
                // palette and the image have.
                for (int j = 0; j < colorh && j < height; j++)
                {
                    if (color[j * width].A >= 16)
                        colors[color[j * width]] = material_colors[j*colorw + recolor_id - 1];
                }
                if (colors.Count == 0)
                    return null;
                // Those key pixels are made transparent so the key column does not show in the
                // result. This happens before the replacement pass, so they are not remapped.
                for (int j = 0; j < colorh && j < height; j++)
                    color[j * width] = new XnaColor(0, 0, 0, 0);
            }

            for (int i = 0; i < color.Length; i++)
            {
                if (color[i].A >= 16)
                {
                    XnaColor newvalue = color[i];
                    if (colors.TryGetValue(color[i],out newvalue))
                        color[i] = newvalue;
                }
            }

            string texturename = string.Format("Recolor({1},{2},{3},{4},{5},{6})", texture.Name, recolor_id, secondary_recolor, tertiary_recolor, original_color_scheme, secondary_color_scheme, tertiary_color_scheme);
            return Graphics.create_texture(width, height, color, "bitmap_recolor", texturename);
        }

        /// <summary>
        /// The palette bitmap's pixel data comes from its .bin file through check_pixel_data. Its
        /// width is stored as the row stride used by ui_color and recolor.
        /// </summary>
        internal static XnaColor[] make_material_colors()
        {
            Bitmap bitmap = GraphicCache.system("ColorPalette");
            bitmap.check_pixel_data();
            material_colors = new XnaColor[bitmap.width * bitmap.height];
            materialColorsWidth = bitmap.width;
            material_colors = bitmap.color_data.ToColorArray();
            return material_colors;
        }

        /// <summary>
        /// Centre is (x + width / 2, y + height / 2) with radii width / 2 - 1 and height / 2 - 1.
        /// Each point is written into the editing buffer using this bitmap's width as the stride.
        /// </summary>
        public void draw_ellipse(int x, int y, int width, int height, XnaColor color,bool fill = false)
        {
            if (drawing_data == null) throw new Exception("call start_pixel_editing and end_pixel_editing before and after this command");
            foreach (Point point in GeometryHelper.ellipses(x + width / 2, y + height / 2, width / 2 - 1, height / 2 - 1, fill))
            drawing_data[point.X + point.Y * this.width] = color.PackedValue;
        }
        /// <summary>
        /// Points come from GeometryHelper.rectangle between (x, y) and (x + width, y + height).
        /// The caller's color is stored as its packed value.
        /// </summary>
        public void draw_rectangle(int x, int y, int width, int height, XnaColor color)
        {
            if (drawing_data == null) throw new Exception("call start_pixel_editing and end_pixel_editing before and after this command");
            foreach (Point point in GeometryHelper.rectangle(x, y, x+width, y+height, true))
            drawing_data[point.X + point.Y * this.width] = color.PackedValue;
        }

        /// <summary>
        /// The buffer is width * height, which matches the texture whenever those sizes came from
        /// it, and it holds the texture's current pixels.
        /// </summary>
        public void start_pixel_editing()
        {
            drawing_data = new uint[width * height];
            texture.GetData<uint>(drawing_data);
        }
        /// <summary>
        /// Uploads the edited buffer and drops it, so later shape calls throw until editing starts
        /// again.
        /// </summary>
        public void end_pixel_editing()
        {
            texture.SetData<uint>(drawing_data);
            drawing_data = null;
        }

        internal void check_pixel_data()
        {
            if (color_data == null)
                get_pixel_data();
        }

        /// <summary>
        /// Reads a sheet with 4 characters per row, each 3 patterns wide and 4 direction rows tall,
        /// and direction / 2 - 1 picks the row. For index 5, pattern 1, direction 4 and 32x48
        /// cells, the source is x = (1 * 3 + 1) * 32 = 128 and y = (1 * 4 + 1) * 48 = 240. The cell
        /// is scaled to fit the box with the pivot at (cw / 2, ch).
        /// </summary>
        public void draw_character(string character_name, int character_index, int pattern, int direction, int x, int y, int width, int height, byte alpha)
        {
            if (character_name == null) return;
            int cw, ch;
            Bitmap bitmap = GraphicCache.character(character_name);
            Sprite.GetCharacterSize(character_name, out cw, out ch);
            int i = character_index;
            Rect src_rect = new Rect((i % 4 * 3 + pattern) * cw
            , (i / 4 * 4 + (direction / 2 - 1)) * ch, cw, ch);
            float scale = Math.Min((float)height / (float)ch, (float)width / (float)cw);
            blt(x, y, bitmap, src_rect, alpha, scale, new Vector2(cw / 2, ch));
        }

        /// <summary>
        /// Icons above IconSet.first_ui_icon_to_recolor are tinted with ui_color(3) at alpha 216,
        /// or translucent_alpha when disabled. Other icons keep their own colors at full or
        /// translucent alpha.
        /// </summary>
        public void draw_icon_base(int icon_index, int x, int y, bool enabled)
        {
            Bitmap icon_set = GraphicCache.system("IconSetSquared");
            Rect src_rect = IconSet.rect(icon_index);
            if (icon_index > IconSet.first_ui_icon_to_recolor)
            { // to be recolored
                var c = Bitmap.ui_color(3);
                if (!enabled) c.alpha = Bitmap.translucent_alpha;
                else c.alpha = 216;
                blt(x, y, icon_set, src_rect, c);
            }
            else
                blt(x, y, icon_set, src_rect, enabled ? (byte)255 : Bitmap.translucent_alpha);
        }
    }
}
