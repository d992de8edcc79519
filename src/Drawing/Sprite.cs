/*
 * Defines the pooled sprite type and the helpers that size character sheets from their file names.
 * Sprites come from Create, which reuses one from the static pool after clear_after_pool resets
 * its drawing state, and dispose returns them to the pool. Static size lookups read leading flag
 * characters of a sheet name, or combine the sizes of the parts in a composite name, and cache the
 * results in charSizeDic keyed by file name. Label and icon factories build a sprite, fill its
 * bitmap or source rectangle and attach it to a viewport.
 */
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using System;
using System.Text.RegularExpressions;
using PELRILOR.Storage;
using System.Diagnostics;
using System.Linq;
using PELRILOR.Drawing;
using PELRILOR;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Drawing
{
public class Sprite : Sprite_DrawItem, IScreenElement
{
  /// <summary>
  /// Upper bound for z when it is mapped to depth; any z at or above 255 gives depth 1.
  /// </summary>
  const float max_z = 255f;
  public string name;
  public object tag;

  /// <summary>
  /// Maps z to 0..1 for layer depth, e.g. z 51 gives 0.2; only the top is clamped, so a negative z
  /// gives a negative depth.
  /// </summary>
  public float depth
  {
    get
    {
      return (MathF.Min(z, max_z)) / max_z;
    }
  }

  #region Properties

  public bool mirror
  {
    get { return effect == SpriteEffects.FlipHorizontally; }
    set { effect = value ? SpriteEffects.FlipHorizontally : SpriteEffects.None; }
  }
  /// <summary>
  /// Screen rectangle after pivot and zoom: with x 100, ox 16, zoom_x 2 and width 32, left is 68
  /// and width is 64.
  /// </summary>
  public Rectangle destination_rect
  {
    get { return new Rectangle((int)(x - ox * zoom_x), (int)(y - oy * zoom_y), (int)(width * zoom_x), (int)(height * zoom_y)); }
  }
  public int left { get { return (int)(x - ox * zoom_x); } }
  public int top { get { return (int)(y - oy * zoom_y); } }
  public int right { get { return (int)(x + (width - ox) * zoom_x); } }
  public int bottom { get { return (int)(y + (height - oy) * zoom_y); } }

  /// <summary>
  /// The setters call updateSourceRectangle even when the value is unchanged, so every write
  /// recomputes the rectangle.
  /// </summary>
  public int src_x
  {
    get { return _src_rect.x; }
    internal set
    {
      if (_src_rect.x != value)
      {
        _src_rect.x = value;
      }
      updateSourceRectangle();
    }
  }

  public int src_y
  {
    get { return _src_rect.y; }
    internal set
    {
      if (_src_rect.y != value)
      {
        _src_rect.y = value;
      }
      updateSourceRectangle();
    }
  }
  public int src_width
  {
    get { return _src_rect.width; }
    internal set
    {
      if (_src_rect.width != value)
      {

        _src_rect.width = value;
      }
      updateSourceRectangle();
    }
  }

  public int src_height
  {
    get { return _src_rect.height; }
    internal set
    {
      if (_src_rect.height != value)
      {
        _src_rect.height = value;
      }
      updateSourceRectangle();
    }
  }

  /// <summary>
  /// Unlike destination_rect, the result goes through the viewport's draw transform and, for
  /// screen-space viewports, into buffer space.
  /// </summary>
  public Rectangle Bounds
  {
    get
    {
      Rect result = new Rect(left, top, (int)(width * zoom_x), (int)(height * zoom_y));
      if (viewport != null)
      {
        result.transform(viewport.draw_transform);
        if (viewport.is_screen_space)
          result.transform(Graphics.ScreenToBufferSpaceTransform);
      }
      return result._xna_rectangle;
    }
  }
  #endregion

  #region Static Properties
  /// <summary>
  /// Cache of [width, height] per sheet name, shared by GetCharacterSize, GetAccessorySize and
  /// GetGearSize; a name used with more than one of them returns whichever size was stored first.
  /// </summary>
  public static Dictionary<string, int[]> charSizeDic = new Dictionary<string, int[]>();
  /// <summary>
  /// Holds sprites queued by dispose, which Create hands out again.
  /// </summary>
  private static Queue<Sprite> pool = new Queue<Sprite>();
  #endregion

  #region Constructors
  public Sprite() { basic_initialize(null); }
  public Sprite(Viewport viewport) { basic_initialize(viewport); }
  /// <summary>
  /// With detached true, neither the default bitmap nor initialize runs.
  /// </summary>
  public Sprite(bool detached)
  {
    if (!detached) basic_initialize(null); ;
  }
  private void basic_initialize(Viewport viewport)
  {
    bitmap = Bitmap.Default;
    initialize(viewport);
  }

  #endregion

  #region Methods

  /// <summary>
  /// Create calls this on every sprite it returns, new or pooled, to clear the disposed flag.
  /// </summary>
  public virtual void setup()
  {
    _disposed = false;
  }

  /// <summary>
  /// A second dispose returns quietly instead of throwing, so a sprite cannot be queued twice; the
  /// first call detaches it and queues it for reuse by Create.
  /// </summary>
  public override void dispose()
  {
    if (_disposed) return;
    base.dispose();
    pool.Enqueue(this);
  }

  /// <summary>
  /// Disposes and detaches without putting the sprite into the pool.
  /// </summary>
  protected void dispose_no_pool()
  {
    base.dispose();
  }

  public override void update()
  {
    // Stops in the debugger when the bitmap was already disposed, then updates as usual.
    if (bitmap?.disposed ?? false)
    {
      Debugger.Break();
    }
    base.update();
  }
  public void center_pivot()
  {
    ox = width / 2;
    oy = height / 2;
  }
  public void prepare()
  {
  }

  #endregion

  #region Standard Methods
  public override string ToString()
  {
    return
      (name != null) ? string.Format(" x:{0} y:{1} z:{2} n:{3} ", x, y, z, name) + base.ToString() :
      ((bitmap != null) ? string.Format(" x:{0} y:{1} z:{2} t:{3} ", x, y, z, bitmap.text_name) + base.ToString() :
      string.Format(" x:{0} y:{1} z:{2} ", x, y, z) + base.ToString());
  }
  #endregion

  #region static methods
  /// <summary>
  /// The 32 by 32 fallback applies only to a null name, the one case where the lookup returns null.
  /// </summary>
  public static void GetCharacterSize(String filename, out int cw, out int ch)
  {
    var vals = GetCharacterSize(filename);
    if (vals == null)
    {
      cw = 32; ch = 32;
      return;
    }
    cw = vals[0];
    ch = vals[1];
  }

  /// <summary>
  /// The size comes from the cache or the sheet, while steps, directions and columns come from name
  /// flags alone; the fourth value (rows) from getStepDirsChars is not used.
  /// </summary>
  public static void GetCharacterSize(String filename, out int cw, out int ch, out int steps, out int dirs, out int cols)
  {
    var vals = GetCharacterSize(filename);
    if (vals == null)
    {
      cw = 32; ch = 32; steps = 3; dirs = 4; cols = 4;
      return;
    }
    cw = vals[0];
    ch = vals[1];
    vals = getStepDirsChars(filename);
    steps = vals[0];
    dirs = vals[1];
    cols = vals[2];
  }

  public static int[] GetCharacterSize(String filename)
  {
    int[] gearSize;
    if (filename == null) return null;
    if (!charSizeDic.TryGetValue(filename, out gearSize))
    {

      // A name starting with * is a composite of parts joined by +; its cell is the composed
      // bitmap split into a 12 by 8 grid when one is cached, otherwise the largest width and
      // height among the parts.
      if (filename.StartsWith("*"))
      {
        gearSize = new int[2];
        Bitmap composed;
        if (GraphicCache.try_get_composite_bitmap(filename, out composed))
        {
          gearSize[0] = composed.width / 12;
          gearSize[1] = composed.height / 8;
        }
        else
        {
          
          var accs = filename.Substring(1).Split('+');
          foreach (var acc in accs)
          {
            string parsed = acc;
            // Drops the first #digits# marker from a part before sizing it.
            var res = Regex.Match(parsed, "\\#\\d+\\#");
            if (res.Success)
              parsed = parsed.Remove(res.Index, res.Length);

            // Parts starting with ? are gear; only the text before the first *, with the ?
            // removed, is passed to GetGearSize.
            if (parsed.StartsWith("?"))
            {
              var gr = parsed.Split('*');
              int gw, gh;
              GetGearSize(gr[0].Substring(1), out gw, out gh);
              if (gw > gearSize[0]) gearSize[0] = gw;
              if (gh > gearSize[1]) gearSize[1] = gh;
            }
            else
            {
              int is_w, is_h;
              // Recursive call, so each plain part also gets its own cache entry.
              GetCharacterSize(parsed, out is_w, out is_h);
              if (is_w > gearSize[0]) gearSize[0] = is_w;
              if (is_h > gearSize[1]) gearSize[1] = is_h;
            }
          }
        }
      }
      else
      {
        var bmp = GraphicCache.character(filename);
        gearSize = getSizeInternal(filename, bmp);
      }
      // Caches the result, including a composite's combined size, so later calls skip the bitmap
      // lookups.
      charSizeDic[filename] = gearSize;
    }
    return gearSize;
  }

  public static int[] GetAccessorySize(string filename)
  {
    int[] gearSize;
    if (filename == null) return null;
    if (!charSizeDic.TryGetValue(filename, out gearSize))
    {
      var image = GraphicCache.accessory(filename);
      // Two pixels are taken off the width before splitting it into four frames; e.g. a 130 px
      // wide image gives 32 px cells.
      int imgw = image.width - 2;
      gearSize = new int[] { imgw / 4, image.height };
      charSizeDic[filename] = gearSize;
    }
    return gearSize;
  }

  /// <summary>
  /// Reads the leading run of !, _, $ and digits and acts on the first character there that is $,
  /// _, 1, 2, 4 or 6, skipping others such as !. For example a name starting "!$" hits $ and gives
  /// a 3 by 4 grid, and a name with no such flag falls back to 12 by 8.
  /// </summary>
  static int[] getSizeInternal(string filename, Bitmap bitmap)
  {
    var gearSize = new int[2];
    var flags = filename.scan_one("^[\\!_\\$\\d]*");
    if (flags != null && flags.Length > 0)
    {
      for (int i = 0; i < flags.Length; i++)
      {
        switch (flags[i])
        {
          case '$':
          case '_':
            gearSize[0] = bitmap.width / 3;
            gearSize[1] = bitmap.height / 4;
            return gearSize;
          case '1':
            gearSize[0] = bitmap.width;
            gearSize[1] = bitmap.height;
            return gearSize;
          case '2':
            gearSize[0] = bitmap.width / 6;
            gearSize[1] = bitmap.height / 4;
            return gearSize;
          case '4':
            gearSize[0] = bitmap.width / 6;
            gearSize[1] = bitmap.height / 8;
            return gearSize;
          case '6':
            gearSize[0] = bitmap.width / 9;
            gearSize[1] = bitmap.height / 8;
            return gearSize;
        }
      }
    }
    gearSize[0] = bitmap.width / 12;
    gearSize[1] = bitmap.height / 8;
    return gearSize;
  }
  /// <summary>
  /// Returns order in steps, directions, columns, row
  /// </summary>
  public static int[] getStepDirsChars(string filename)
  {
    // Uses the same flag rules as getSizeInternal; e.g. the default sheet has 3 steps, 4
    // directions, 4 columns and 2 rows of characters, matching 12 = 3 × 4 cells across and 8 = 4 ×
    // 2 down.
    var result = new int[4];
    var flags = filename.scan_one("^[\\!_\\$\\d]*");
    if (flags != null && flags.Length > 0)
    {
      for (int i = 0; i < flags.Length; i++)
      {
        switch (flags[i])
        {
          case '$':
          case '_':
            result[0] = 3; result[1] = 4; result[2] = 1; result[3] = 1;
            return result;
          case '1':
            result[0] = 1; result[1] = 1; result[2] = 1; result[3] = 1;
            return result;
          case '2':
            result[0] = 3; result[1] = 4; result[2] = 2; result[3] = 1;
            return result;
          case '4':
            result[0] = 3; result[1] = 4; result[2] = 2; result[3] = 2;
            return result;
          case '6':
            result[0] = 3; result[1] = 4; result[2] = 3; result[3] = 2;
            return result;
        }
      }
    }
    result[0] = 3; result[1] = 4; result[2] = 4; result[3] = 2;
    return result;
  }



  /// <summary>
  /// Measures with the default sprite font rather than font_size, and pads the width by 2 so text
  /// drawn at x 1 has a pixel on each side.
  /// </summary>
  public static Sprite Create_Label(Viewport viewport, string text, Color color, bool rt_pool_disabled, int font_size = 24)
  {
    var spr = Sprite.Create();
    var size = Font.default_spritefont.MeasureString(text);
    spr.bitmap = new Bitmap((int)size.X + 2, (int)(size.Y));
    spr.bitmap.clear(color);
    spr.bitmap.rt_pool_disabled = rt_pool_disabled;
    spr.z = 200;
    spr.bitmap.font.size = font_size;
    spr.bitmap.draw_text(1, 0, (int)size.X, (int)size.Y, text);
    spr.bitmap.set_name(text);
    spr.viewport = viewport;
    return spr;
  }

  /// <summary>
  /// Blank label whose bitmap height is font_size plus 12, e.g. 36 px for size 24.
  /// </summary>
  public static Sprite Create_Label(Viewport viewport, int width, Color color, bool rt_pool_disabled, int font_size = 24)
  {
    var spr = Sprite.Create();
    spr.bitmap = new Bitmap(width, font_size + 12);
    spr.bitmap.clear(color);
    spr.bitmap.rt_pool_disabled = rt_pool_disabled;
    spr.z = 200;
    spr.bitmap.font.size = font_size;
    spr.bitmap.set_name("generic label");
    spr.viewport = viewport;
    return spr;
  }


  public static Sprite Create_Icon(Viewport viewport, int icon_index)
  {
    var spr = Sprite.Create();
    spr.z = 200;
    // The viewport is set before set_icon because set_icon reads viewport.zoom.
    spr.viewport = viewport;
    spr.set_icon(icon_index);
    return spr;
  }
  public void set_icon(int icon_index)
  {
    bitmap = GraphicCache.system("IconSetSquared");
    var rect = IconSet.rect(icon_index);
    var size = 24;
    // In a zoomed viewport the cell is inset by one pixel on each side, leaving 22 px, and the
    // pivot follows at 11.
    if (viewport != null && viewport.zoom > 1)
    {
      rect.x += 1;
      rect.y += 1;
      size -= 2;
      rect.width = size;
      rect.height = size;
    }

    src_rect = rect;
    ox = size / 2;
    oy = size / 2;
    tag = icon_index;
  }

  public void center()
  {
    center_pivot();
    x = GraphicSettings.render_width / 2;
    y = GraphicSettings.render_height / 2;
  }

  /// <summary>
  /// A null name gives 32 by 32 without touching the cache; otherwise the gear bitmap is sized by
  /// the same flag rules.
  /// </summary>
  public static void GetGearSize(string filename, out int cw, out int ch)
  {
    int[] gearSize;
    if (filename == null) { cw = ch = 32; return; }
    if (!charSizeDic.TryGetValue(filename, out gearSize))
    {
      var bmp = GraphicCache.gear(filename);
      gearSize = getSizeInternal(filename, bmp);
      charSizeDic[filename] = gearSize;
    }
    cw = gearSize[0];
    ch = gearSize[1];
  }
  /// <summary>
  /// Pooled sprites are reset by clear_after_pool first; both paths end in setup.
  /// </summary>
  public static Sprite Create()
  {
    Sprite result = null;
    if (pool.Count > 0)
    {
      result = pool.Dequeue();
      result.clear_after_pool();
    }
    else
      result = new Sprite();
    result.setup();
    return result;
  }
  protected override void clear_after_pool()
  {
    base.clear_after_pool();
    blend_type = SpriteBlend.Normal;
    _disposed = false;
    mirror = false;
    // A fresh counter value makes a reused sprite sort like a newly made one among items with
    // equal translucency and z.
    incremental_value = SortableGraphicItem.max_priority++;
    additional_data = null;

    skew_x = 0;
    perspective_x = 0;
    angle = 0;
    zoom_x = 1;
    zoom_y = 1;
    verticality = 0;

    ox = 0; oy = 0;
    z = 0; dz = 0;
    tone = new Tone();
    // Transparent color; tone, blend, transforms, pivot and z also go back to defaults here, while
    // name is not reset by this method.
    color = new Color(0, 0, 0, 0f);
    _translucency = false;
    visible = true;
    tag = null;
  }
  public static void ClearPool()
  {
    pool.Clear();
  }

  /// <summary>
  /// Distance in pixels between the two positions; pivots and zoom are ignored.
  /// </summary>
  public double distance_from(Sprite sprite)
  {
    int dx = sprite.x - x;
    int dy = sprite.y - y;
    return Math.Sqrt(dx * dx + dy * dy);
  }

  #endregion

  #region Linq

  /// <summary>
  /// Bounding box over the corner vertices of all non-null sprites, refreshing stale vertices
  /// first; with no sprites the result is built from the int.MaxValue and int.MinValue starting
  /// values.
  /// </summary>
  public static Rectangle CalcEnclosingRect(IEnumerable<Sprite> all_sprites)
  {
    int minx, miny, maxw, maxh;
    minx = miny = int.MaxValue;
    maxw = maxh = int.MinValue;
    foreach (var sprite in all_sprites)
    {
      if (sprite == null) continue;
      if (sprite.vertices_dirty_any)
      {
        sprite.Refresh();
        sprite.vertices_dirty_any = false;
      }
      // Both left corners are checked for the minimum x and both bottom ones for the maximum y,
      // which covers rotated or skewed quads.
      if (minx > sprite.vertexTL.Position.X) minx = (int)sprite.vertexTL.Position.X;
      if (minx > sprite.vertexBL.Position.X) minx = (int)sprite.vertexBL.Position.X;
      if (miny > sprite.vertexTL.Position.Y) miny = (int)sprite.vertexTL.Position.Y;
      if (miny > sprite.vertexTR.Position.Y) miny = (int)sprite.vertexTR.Position.Y;
      if (maxw < sprite.vertexBR.Position.X) maxw = (int)sprite.vertexBR.Position.X;
      if (maxw < sprite.vertexTR.Position.X) maxw = (int)sprite.vertexTR.Position.X;
      if (maxh < sprite.vertexBR.Position.Y) maxh = (int)sprite.vertexBR.Position.Y;
      if (maxh < sprite.vertexBL.Position.Y) maxh = (int)sprite.vertexBL.Position.Y;
    }
    return new Rectangle(minx, miny, (maxw - minx), (maxh - miny));
  }
  #endregion

  /// <summary>
  /// Writes the source-rectangle region of the bitmap into a new image of that size; nothing is
  /// written when the source width is zero.
  /// </summary>
  internal override void save_to_disk(FileManager file, string path)
  {
    if (_src_rect.width == 0) return;
    var result = new Bitmap(_src_rect.width, _src_rect.height);
    var sprint_rect = new Rect((int)vertexTL.Position.X, (int)vertexTL.Position.Y, (int)(vertexBR.Position.X - vertexTL.Position.X), (int)(vertexBR.Position.Y - vertexTL.Position.Y));
    var view_rect = new Rectangle(viewport.ox, viewport.oy, viewport.width, viewport.height);

    // A sprite whose vertex box lies wholly outside the viewport's area gets a solid fill before
    // the bitmap is copied over it.
    if (!view_rect.Contains((Rectangle)sprint_rect) && !view_rect.Intersects((Rectangle)sprint_rect))
    {
      result.clear(new Color(max_z, 0, 0, max_z));
    }
    result.blt(0, 0, bitmap, _src_rect);
    result.save(path, file);
    // The temporary bitmap is disposed after saving.
    result.dispose();
  }
}
}
