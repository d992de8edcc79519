/*
 * Draws a scrollable, zoomable world map into the window's contents bitmap. It layers islands over
 * a sea fill, optionally masked by fog-of-war chunk textures and a 64-tile grid, then adds map
 * pins, the player marker, a compass image, gadget icons and a discovery particle effect.
 * Positions are kept in world tiles: the view centre is the player's world tile plus
 * Offset_x_t/Offset_y_t, and each draw scales the tile distance from that centre by tilesToPixels
 * and adds half the contents size. The Zoom setter must run before the offsets mean anything,
 * because it derives the scale factors and the offset clamping bounds and then re-applies the
 * remembered offset. Setting need_refresh makes the next update redraw once, and creative_mode
 * switches to an editor view with every activable island, bookmarks and a cursor over the visible
 * map area.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Windows
{
    public class Window_Cartography : Window_Base
    {
        /// <summary>
        /// Size in tiles of the visible map area; in this class it only sizes cursor_rect over the
        /// current island in creative mode.
        /// </summary>
        public static int spriteset_visible_w_t = 50;
        public static int spriteset_visible_h_t = 50;
        /// <summary>
        /// Shift of the view centre from the player's world tile, in tiles, after clamping by the
        /// setters.
        /// </summary>
        private int _offset_x_t;
        private int _offset_y_t;
        /// <summary>
        /// While true, a zoom change resets both offsets to 0 instead of re-applying the last
        /// requested ones.
        /// </summary>
        public bool centered;
        /// <summary>
        /// Starts at -1 so the first Zoom assignment is not skipped by the setter's equality check.
        /// </summary>
        double _zoom = -1;
        public bool creative_mode;
        /// <summary>
        /// Overwritten by refresh: 5 in creative mode, 4 otherwise.
        /// </summary>
        public int max_zoom = 4;
        /// <summary>
        /// Taken once from the world's discovery queue at construction; refresh plays a particle
        /// ring at it on every redraw.
        /// </summary>
        Point3? discovery_point = null;

        /// <summary>
        /// Screen pixels per world tile, derived from Zoom; pixelsToTiles is its inverse.
        /// </summary>
        double tilesToPixels;
        public double pixelsToTiles;
        double pl_scale;
        /// <summary>
        /// Clamping bounds for the offsets, recomputed only when Zoom changes value, so they
        /// reflect the player position at that moment.
        /// </summary>
        double min_ox_t;
        double max_ox_t;
        double min_oy_t;
        double max_oy_t;
        /// <summary>
        /// Last offsets requested through the setters before clamping, re-applied when the zoom
        /// changes while not centered.
        /// </summary>
        int not_fixed_offset_xt;
        int not_fixed_offset_yt;
        /// <summary>
        /// When set, the next update call runs refresh once and clears the flag.
        /// </summary>
        public bool need_refresh;
        /// <summary>
        /// When false, refresh skips the fog and grid passes and draws the active islands unmasked.
        /// </summary>
        public bool show_FOW = true;
        /// <summary>
        /// The base constructor runs first, so contents and player are available when the Zoom
        /// setter reads them.
        /// </summary>
        public Window_Cartography(int x, int y, int default_width, int default_height) :
			base(x, y, default_width, default_height) {
            if (GameLogic.world.recent_discovery_points.Count > 0)
            {
                discovery_point = GameLogic.world.recent_discovery_points.Dequeue();
            }
            // Zoom has to be set before the offsets because it computes the bounds the offset
            // setters clamp against.
            Zoom = 2;
			Offset_x_t = 0;
			Offset_y_t = 0;
			centered = true;
		}
		/// <summary>
		/// Higher values zoom out. Changing the value recomputes the scale factors and offset
		/// bounds, then re-applies the offsets.
		/// </summary>
		public double Zoom {
			get { return _zoom; }
			set {
				if (_zoom == value)
					return;
				// the offsets do not get scaled due to zoom.
				// this is done so that the center of the loaded fog 
				// of war is always displayed as the center of the screen.
				_zoom = value;
                // Maps zoom to scale. Zoom 1 gives 3 pixels per tile, 2 gives 2, 3 gives 1, 4
                // gives 1/3 and 5 gives 1/5. The tiny threshold treats zoom 3 as exactly 1.
                double input = _zoom - 3;
                if (input <= 0.000009999999747378752)
                    tilesToPixels = -input + 1;
                else
                    tilesToPixels = 1d / ((input + 0.5) * 2);
                pixelsToTiles = 1 / tilesToPixels;
                // Indoor maps count each player step as half a world tile; refresh and
                // cartography_center_at use the same scale.
                pl_scale = (GameLogic.map.outside ? 1f : 0.5f); 
                // The lowest offset puts the view's left edge at world x 0. For example, a player
                // tile of 500 with a 400-pixel contents width at 2 pixels per tile gives -(500 -
                // 200 * 0.5) = -400.
                min_ox_t= -(player.x * pl_scale +
                    GameLogic.island.bounds.X + GraphicSettings.map_border
                    - contents.width / 2 * pixelsToTiles);
                // The highest offset puts the view's right edge at the world width.
                max_ox_t = min_ox_t +
                    DataBase.world.width - contents.width * pixelsToTiles;
                min_oy_t = -(player.y * pl_scale +
                    GameLogic.island.bounds.Y + GraphicSettings.map_border
                    - contents.height / 2 * pixelsToTiles);
                max_oy_t = min_oy_t +
                    DataBase.world.height - contents.height * pixelsToTiles;
				// Re-applying the offsets clamps them to the new bounds. When centered, 0 is
				// passed, which leaves centered true.
				if (centered) {
					Offset_x_t = 0;
					Offset_y_t = 0;
				} else {
					Offset_x_t = not_fixed_offset_xt;
					Offset_y_t = not_fixed_offset_yt;
				}
			}
		}
        /// <summary>
        /// Clamps the requested vertical offset to [min_oy_t, max_oy_t] and remembers the request
        /// for later zoom changes.
        /// </summary>
        public int Offset_y_t {
            get { return _offset_y_t; }
            set {
                // Only a nonzero value leaves centered mode; assigning 0 keeps the current flag.
                if (value != 0)
                    centered = false;
                not_fixed_offset_yt = value;
                // When the view is taller than the world the range is inverted, so the view is
                // pinned to the midpoint of the bounds. The cast truncates the sum before the
                // integer division.
                if (min_oy_t > max_oy_t)
                {
                    _offset_y_t = (int)(min_oy_t + max_oy_t) / 2;
                    return;
                }
                _offset_y_t = (int)Math.Min(Math.Max(min_oy_t, value), max_oy_t);
            }
        }
        /// <summary>
        /// Horizontal counterpart of Offset_y_t, with the same clamping and midpoint rule.
        /// </summary>
        public int Offset_x_t {
            get { return _offset_x_t; }
            set {
                if (value != 0)
                    centered = false;
                not_fixed_offset_xt = value;
                if (min_ox_t > max_ox_t)
                {
                    _offset_x_t = (int)(min_ox_t + max_ox_t) / 2;
                    return;
                }
                _offset_x_t = (int)Math.Min(Math.Max(min_ox_t, value), max_ox_t);
            }
        }
        /// <summary>
        /// Lets other code request a redraw by setting need_refresh instead of calling refresh
        /// directly.
        /// </summary>
        public override void update() {
            base.update();
            if (need_refresh)
            {
                refresh();
                need_refresh = false;
            }
        }
        /// <summary>
        /// Redraws the whole map into contents. It saves render target slot 1, draws into contents
        /// and restores the slot at the end.
        /// </summary>
        public override void refresh()
        {
            if (disposed) return;
            base.refresh();
            // Player position in world tiles: steps scaled for indoor maps, plus the island's
            // world origin and the map border.
            float pl_scale = (GameLogic.map.outside ? 1f : 0.5f);
            float pl_x_t = player.x * pl_scale +
                GameLogic.island.bounds.X + GraphicSettings.map_border;
            float pl_y_t = player.y * pl_scale +
                GameLogic.island.bounds.Y + GraphicSettings.map_border;
            double view_width_t = contents.width * pixelsToTiles;
            double view_height_t = contents.height * pixelsToTiles;
            // The view rectangle is centred on the player tile plus the offset and spans the
            // contents size converted to tiles.
            double left_t = (pl_x_t + _offset_x_t) - view_width_t / 2;
            double top_t = (pl_y_t + _offset_y_t) - view_height_t / 2;
            var view_rect_t = new Rectangle((int)left_t, (int)top_t, (int)view_width_t, (int)view_height_t);
            SamplerState st = null;
            // Point sampling keeps pixels crisp at zoom 2 and below; at wider zooms the sampler is
            // left null.
            if (Zoom <= 2) st = SamplerState.PointClamp;
            // The editor view clears to black and shows activable islands, not just active ones,
            // with no fog, pins or player marker.
            if (creative_mode)
            {
                max_zoom = 5;
                Graphics.saveRenderTarget(1);
                Graphics.ClearAndSetRenderTarget((RenderTarget2D)contents, Color.Black);
                Graphics.SpriteBatch.Begin(
                    SpriteSortMode.Deferred, null,
                    samplerState: null);
                DrawSeaAndIslands(pl_x_t, pl_y_t, view_rect_t, true);
                Graphics.SpriteBatch.End();
                // Bookmarks are drawn after the sprite batch has ended, through the window's own
                // icon drawing.
                DrawIslandBookmarks(pl_x_t, pl_y_t);
                Graphics.restoreRenderTarget(1);
            }
            else
            {
                max_zoom = 4;
                Graphics.saveRenderTarget(1);
                if (!show_FOW)
                {
                    Graphics.ClearAndSetRenderTarget((RenderTarget2D)contents, Color.Transparent);
                    Graphics.SpriteBatch.Begin(
                        SpriteSortMode.Deferred, null,
                        samplerState: st);
                    DrawSeaAndIslands(pl_x_t, pl_y_t, view_rect_t, false);
                    Graphics.SpriteBatch.End();
                }
                else
                {
                    // With fog on, the fog chunks are drawn opaque first so that the island and
                    // grid passes, using GraphicStates blend states, combine with the fog already
                    // in the target.
                    Graphics.ClearAndSetRenderTarget((RenderTarget2D)contents, Color.Transparent);
                    Graphics.SpriteBatch.Begin(
                        SpriteSortMode.Deferred, BlendState.Opaque,
                        samplerState: SamplerState.PointClamp,
                        depthStencilState: DepthStencilState.None,
                        rasterizerState: RasterizerState.CullCounterClockwise);
                    DrawFoW(pl_x_t, pl_y_t, view_rect_t);
                    Graphics.SpriteBatch.End();
                    Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred,
                        GraphicStates.cancelling_blendstate,
                        samplerState: st);
                    DrawSeaAndIslands(pl_x_t, pl_y_t, view_rect_t, false);
                    Graphics.SpriteBatch.End();

                    Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred,
                        GraphicStates.lines_cancelling_blendstate);
                    DrawGridLines(view_rect_t);
                    Graphics.SpriteBatch.End();
                }


                // Pins, player marker and overlays below are drawn through the contents bitmap's
                // own batch, which is ended before the render target is restored.
                contents.begin_batch(false);

                // Pin filter: 1 hides all pins, 2 keeps only pins tied to an event, 3 keeps only
                // pins without an event (event_id -1), and any other value shows all.
                foreach (var pin in GameLogic.world.mapPins)
                {
                    if (GameLogic.temp.cartography_pin_filter == 1)
                        break;
                    if (GameLogic.temp.cartography_pin_filter == 2 &&
                        pin.event_id == -1)
                        continue;
                    if (GameLogic.temp.cartography_pin_filter == 3 &&
                        pin.event_id != -1)
                        continue;
                    // Pins with no positive island id store world tile coordinates directly.
                    if (pin.island_id <= 0)
                    {
                        int pin_x = (int)((pin.X - pl_x_t - _offset_x_t) * tilesToPixels);
                        int pin_y = (int)((pin.Y - pl_y_t - _offset_y_t) * tilesToPixels);
                        // The 12-pixel shift centres a 24-pixel icon on the pin position.
                        draw_icon(pin.icon_id, pin_x + contents.width / 2 - 12,
                            pin_y + contents.height / 2 - 12);
                        // Labels only appear at zoom 2 and closer; at exactly zoom 2 the font
                        // drops to 18 and is reset to 24 after drawing.
                        if (!string.IsNullOrWhiteSpace(pin.player_custom_text) &&
                            _zoom <= 2)
                        {
                            var text_size = measure_text_ex(pin.player_custom_text);
                            if (_zoom >= 2)
                            {
                                contents.font.size = 18;
                            }
                            // The label is centred horizontally on the pin and placed 9 pixels
                            // below its centre.
                            draw_text_ex(
                                pin_x + contents.width / 2 - text_size.max_x / 2, 
                                pin_y + contents.height / 2 + 9, pin.player_custom_text);
                            contents.font.size = 24;
                        }
                    }
                    else {
                        // Island pins store coordinates local to the island, so the island's world
                        // position and the map border are added first.
                        var island_rectangle = GameLogic.world.IslandPosition(pin.island_id);
                        int pin_x = (int)((island_rectangle.X + GraphicSettings.map_border
                            - pl_x_t - _offset_x_t + pin.X) * tilesToPixels);
                        int pin_y = (int)((island_rectangle.Y + GraphicSettings.map_border
                            - pl_y_t - _offset_y_t + pin.Y) * tilesToPixels);
                        draw_icon(pin.icon_id, pin_x + contents.width / 2 - 12,
                            pin_y + contents.height / 2 - 12);
                        if (_zoom <= 2)
                        {
                            if (pin.string_index >= 0)
                            {
                                // When the pin has a string index, its label comes from the global
                                // string table, keyed by island, map and event.
                                var event_ref = new PELRILOR.Game.Game_Strings.global_event_reference()
                                {
                                    island_id = pin.island_id,
                                    map_id = pin.map_id,
                                    event_id = pin.event_id
                                };
                                Game_Strings.global_string_data dat = null;
                                if (GameLogic.strings != null)
                                {
                                    dat = GameLogic.strings[event_ref];
                                    if (dat != null && !string.IsNullOrWhiteSpace(dat.data[pin.string_index]))
                                    {
                                        var text_size = measure_text_ex(dat.data[pin.string_index]);
                                        if (_zoom >= 2)
                                        {
                                            contents.font.size = 18;
                                        }
                                        draw_text_ex(
                                            pin_x + contents.width / 2 - text_size.max_x / 2,
                                            pin_y + contents.height / 2 + 9, dat.data[pin.string_index]);
                                        contents.font.size = 24;
                                    }
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(pin.player_custom_text))
                            {
                                if (_zoom >= 2)
                                {
                                    contents.font.size = 18;
                                }
                                var text_size = measure_text_ex(pin.player_custom_text);
                                draw_text_ex(pin_x + contents.width / 2 - text_size.max_x / 2, pin_y + contents.height / 2 + 9, pin.player_custom_text);
                                contents.font.size = 24;
                            }
                        }
                    }
                }
                // The player is drawn at the view centre minus the offset, since the view centre
                // is the player tile plus the offset.
                int draw_x = contents.width / 2 - (int)(_offset_x_t * tilesToPixels) - 12;
                int draw_y = contents.height / 2 - (int)(_offset_y_t * tilesToPixels) - 12;
                draw_icon(player.actor.actor.icon_index, draw_x, draw_y);
                int icon = 932;
                Bitmap square_icons = GraphicCache.system("IconSetSquared");
                var square_rect = IconSet.rect(icon);
                // Places four rotated square icons 16 pixels from the player icon's centre.
                // Rotating (16, 0) by 90° times (i + 1) gives (0, 16), (-16, 0), (0, -16) and (16,
                // 0), and each copy is also turned 90° times i about its 12-pixel centre.
                for (int i = 0; i < 4; i++)
                {
                    Vector2 offset = Vector2.Transform(Vector2.UnitX * 16, Microsoft.Xna.Framework.Matrix.CreateRotationZ((float)(Math.PI / 2 * (1 + i)) ));
                    contents.blt(draw_x + 12 + (int)offset.X, draw_y + 12 + (int)offset.Y, square_icons, square_rect, 255, 1, new Vector2(1, 1) * 12, 90 * i);
                }

                // Compass image anchored to the top-right corner.
                Bitmap windstar = GraphicCache.system("windstar", true);
                contents.blt(
                    contents.width - windstar.width, 0,
                    windstar, (Rect)null);
                float a, b;
                GameLogic.world.change_reference_system(GameLogic.island.island_id,
                    player.x, player.y, -1, out a, out b);
                // With this gadget the world tile at the view centre is printed in the bottom-left
                // corner.
                bool has_gadget = party.has_gadget_item(264);
                if (has_gadget)
                {
                    var center_x_t = left_t + contents.width / 2 * pixelsToTiles;
                    var center_y_t = top_t + contents.height / 2 * pixelsToTiles;
                    draw_text_ex(2, contents.height - contents.font.size,
                        string.Format("M:{0},{1}", (int)(center_x_t), (int)(center_y_t))
                        , contents.width - 2);
                }
                // Owned gadgets that are not activable are drawn right to left from the right
                // edge, 24 pixels apart, one line above the bottom text row.
                var gadgets = (party.owned_gadgets.Except(party.activable_gadgets)).Select(x => DataBase.items[x]).ToArray();
                int gi = 1;
                foreach (var item in gadgets)
                {
                    draw_item_icon(item, contents.width - 2 - 24 * gi,
                        contents.height - contents.font.size - line_height, true);
                    gi++;
                }
                // The discovery point's X and Y are world tiles and Z is a radius in tiles.
                if (discovery_point.HasValue && discovery_point.HasValue)
                {
                    var v = discovery_point.Value;
                    int x = (int)((v.X - pl_x_t - _offset_x_t) * tilesToPixels);
                    int y = (int)((v.Y - pl_y_t - _offset_y_t) * tilesToPixels);
                    // Existing particles are cleared first, so repeated refreshes restart the
                    // effect instead of stacking it.
                    dispose_particles(true);
                    var p = DataBase.particle_generators[339].BinaryClone();
                    // The cloned generator's radius is converted to pixels, and its output rate is
                    // scaled by the same ratio. A radius twice the template's doubles the rate.
                    p.radius.value = (float)(v.Z * tilesToPixels); 
                    p.particleOutputRate_npframe.value = p.particleOutputRate_npframe.value * (p.radius.value / DataBase.particle_generators[339].radius.value);
                    // Particle positions use window coordinates, so the contents padding is added
                    // to the contents-relative centre.
                    var rect = new Rect(x + contents.width / 2 + padding - (int)p.radius.value, y + contents.height / 2 + padding - (int)p.radius.value, (int)p.radius.value * 2, (int)p.radius.value * 2);
                    // The effect only plays when its whole circle fits inside the window's padded
                    // inner area.
                    if(rect.x >= padding && rect.right <= width - padding
                        && rect.y >= padding && rect.bottom <= height - padding)
                    {
                        play_particle_effect(
                            new Point(x + contents.width / 2 + padding, y + contents.height / 2 + padding), p);
                    }
                }
                contents.end_batch();
                Graphics.restoreRenderTarget(1);
            }
        }
        /// <summary>
        /// Converts a contents pixel to a world tile relative to the view origin and reports
        /// whether it lies strictly inside any fog exploration circle (X, Y centre, Z radius).
        /// </summary>
        bool discovered(int x, int y, Rectangle view_rect_t)
        {
            x = (int)(x * pixelsToTiles + view_rect_t.X);
            y = (int)(y * pixelsToTiles + view_rect_t.Y);
            return GameLogic.world.fogofwar_exploration_points.Any((p) =>
            {
                int dx = x - p.X;
                int dy = y - p.Y;
                return dx * dx + dy * dy < p.Z * p.Z;
            });
        }

        void DrawCurrentViewRect() {
        }
        /// <summary>
        /// Draws lines every 64 world tiles so the grid stays fixed to the world while the view
        /// scrolls.
        /// </summary>
        void DrawGridLines(Rectangle view_rect)
        {
            int spacing = 64;
            int s = (int)(spacing * tilesToPixels);
            // Line thickness is 4/zoom pixels with a floor of 1, so 2 at zoom 2 and 1 at zoom 4.
            double th = Math.Max(1, 4 / _zoom);
            PELRILOR.Base.Color c = get_ui_color(4);
            // First line position: at 2 pixels per tile s is 128, and a view starting at tile 100
            // gives 128 - 200 % 128 = 56, which lands on world tile 128.
            int x = s - (int)(view_rect.X * tilesToPixels) % s;
            while (x < contents.width)
            {
                Graphics.SpriteBatch.Draw(Graphics.mono,
                    new Rectangle((int)(x - th / 2), 0, (int)th, contents.height),
                    (Color)c);
                x += s;
            }
            int y = s - (int)(view_rect.Y * tilesToPixels) % s;
            while (y < contents.height)
            {
                Graphics.SpriteBatch.Draw(Graphics.mono,
                    new Rectangle(0, (int)(y - th / 2), contents.width, (int)th),
                    (Color)c);
                y += s;
            }
        }
        /// <summary>
        /// Fog is stored as 256-tile square chunks indexed from fogofwar_min_p, and each chunk is
        /// scaled to 256 tiles of screen space.
        /// </summary>
        void DrawFoW(float pl_x_t, float pl_y_t, Rectangle view_rect_t) {
            // I am using SpriteSortMode.Deferred clamp so that the start of the first sprite is guaranteed to be in the top left
            // draws the fog of war texture atomically, using the tilesToPixels factor to convert from square size to tilesize
            // depends on the zoom.
            int min_sub_x = (view_rect_t.X - GameLogic.world.fogofwar_min_p.X) / 256;
            // Chunk index range covering the view. For example, a minimum at 0 with a view
            // spanning tiles 300 to 700 gives chunks 1 and 2.
            int max_sub_x = (view_rect_t.Right - GameLogic.world.fogofwar_min_p.X) / 256;
            int min_sub_y = (view_rect_t.Y - GameLogic.world.fogofwar_min_p.Y) / 256;
            int max_sub_y = (view_rect_t.Bottom - GameLogic.world.fogofwar_min_p.Y) / 256;
            for (int sub_x = min_sub_x; sub_x <= max_sub_x; sub_x++)
            {
                // The loop runs one chunk row past the computed bottom edge.
                for (int sub_y = min_sub_y; sub_y <= max_sub_y + 1; sub_y++)
                {
                    // extra pixels to make sure there is no black pixel separation due to aliasing
                    var texture = GameLogic.world.fogofwar[sub_x, sub_y]?.texture;
                    int px = (int)((GameLogic.world.fogofwar_min_p.X - _offset_x_t + sub_x * 256 - pl_x_t) * tilesToPixels);
                    int py = (int)((GameLogic.world.fogofwar_min_p.Y - _offset_y_t + sub_y * 256 - pl_y_t) * tilesToPixels);
                    int px2 = (int)(256 * tilesToPixels);
                    // A missing chunk is filled with transparent colour, which under the opaque
                    // blend state overwrites whatever was there.
                    if(texture is null)
                    {
                        Graphics.SpriteBatch.Draw(Graphics.mono,
                            new Rectangle(px + contents.width / 2,
                                py + contents.height / 2,
                                px2, px2), Color.Transparent);

                        continue;
                    }
                    int eps = 1;
                    Rectangle v = new Rectangle(px + contents.width / 2,
                            py + contents.height / 2, px2 + eps, px2 + eps);
                    Graphics.SpriteBatch.Draw(texture, v,
                        new Rectangle(0, 0, texture.Width + eps, texture.Height + eps), Color.White);
                }
            }
        }


        /// <summary>
        /// Editor overlay marking every event bookmark on a concrete island of the current island
        /// set with one shared tag icon.
        /// </summary>
        void DrawIslandBookmarks(float pl_x_t, float pl_y_t) {
            int icon_index = DataBase.system.terms.event_tiles_tags[2].icon_index;

            var bookmarks = DataBase.world.make_bookmarks();
            foreach (var bm in bookmarks)
            {
                // Only bookmarks with a non-negative island and a nonzero event id are drawn.
                if (bm.island_id >= 0 && bm.event_id != 0)
                {
                    var island = DataBase.world.islands[bm.island_id];
                    if (island.isabstract ||
                        island.island_set != DataBase.island_set)
                        continue;
                    // Bookmark coordinates are local to the island, which is placed with its
                    // database bounds plus the map border.
                    int sx_t = (int)((island.bounds.X + GraphicSettings.map_border 
                        - pl_x_t - _offset_x_t + bm.x) * tilesToPixels);
                    int sy_t = (int)((island.bounds.Y + GraphicSettings.map_border
                        - pl_y_t - _offset_y_t + bm.y) * tilesToPixels);
                    draw_icon(icon_index, sx_t + contents.width / 2 - 12,
                        sy_t + contents.height / 2 - 12);
                }
            }
        }

        /// <summary>
        /// Sets the zoom, then moves the view so the given tile becomes its centre, subject to the
        /// offset clamping.
        /// </summary>
        public void cartography_center_at(int x, int y, int island_id, int zoom)
        {
            // Zoom is applied first so the offset bounds match the new scale before the offsets
            // are assigned.
            Zoom = zoom;
            float pl_x_scale = (GameLogic.map.outside ? 1f : 0.5f);
            float pl_x_t = player.x * pl_x_scale +
                GameLogic.island.bounds.X + GraphicSettings.map_border;
            float pl_y_t = player.y * pl_x_scale +
                GameLogic.island.bounds.Y + GraphicSettings.map_border;
            // Island id 0 means the current island; a negative id means x and y are already world
            // tiles.
            if (island_id == 0)
                island_id = GameLogic.island.island_id;
            int px = x;
            int py = y;
            if (island_id > 0)
            {
                var po = GameLogic.world.IslandPosition(island_id);
                px += po.X + GraphicSettings.map_border;
                py += po.Y + GraphicSettings.map_border;
            }
            // The offset is the target minus the player's truncated world tile. For example, a
            // target at 700 with the player at 500 gives 200.
            Offset_x_t = px - (int)pl_x_t;
            Offset_y_t = py - (int)pl_y_t;
        }
        /// <summary>
        /// Fills the sea colour, then draws each island whose world rectangle meets the view,
        /// choosing the best available texture.
        /// </summary>
        void DrawSeaAndIslands(float pl_x_t, float pl_y_t, Rectangle view_rect, bool show_inactive)
        {
            // Creative mode darkens this sea colour to 80%.
            Color bg_col = new Color(54, 54, 97);
            if (creative_mode)
            {
                bg_col = new Color(bg_col.ToVector3() * 0.8f);
            }
            Graphics.SpriteBatch.Draw(Graphics.mono, ((Texture2D)contents).Bounds, bg_col);
            // The cursor is hidden off-map by default and only placed again when the current
            // island is drawn in creative mode.
            cursor_rect.set(0,0,0,0);
            IEnumerable<Island> active_islands;
            // Creative mode passes true to include activable islands; the normal map uses only
            // active ones.
            if (show_inactive)
            {
                active_islands = GameLogic.world.activable_islands;
            }
            else
            {
                active_islands = GameLogic.world.active_islands;
            }
            foreach (var island in active_islands)
            {
                var island_position = GameLogic.world.IslandPosition(island.id);
                // Islands outside the view rectangle are skipped.
                if (island_position.Intersects(view_rect))
                {
                    Texture2D texture = null;
                    Game_Island_Data id;
                    GameLogic.world.islands_data.TryGetValue(island.id, out id);
                    // Texture priority: the current island's custom cartography texture, then the
                    // stored custom texture for that island, then the cached island image.
                    if (GameLogic.island.island_id == island.id 
                        && GameLogic.island.custom_cartography_texture != null)
                    {
                        texture = GameLogic.island.custom_cartography_texture;
                    }
                    else if (id != null && id.custom_cartography_texture != null)
                    {
                        texture = id.custom_cartography_texture;
                    }
                    if(texture != null)
                    {
                        // A render target that lost its content is disposed, and the disposed
                        // check below then falls back to the cached image.
                        if (texture is RenderTarget2D && (texture as RenderTarget2D).IsContentLost)
                        {
                            texture.Dispose();
                        }
                        if (texture.IsDisposed)
                            texture = null;
                    }
                    if (texture == null)
                    {
                        var img = GraphicCache.island(island.id);
                        if (!GraphicCache.IsMissing(img))
                            texture = (Texture2D)img;
                    }
                    if (texture != null)
                    {

                        // In creative mode the island's whole rectangle, border included, is
                        // backed with a slightly darker sea tone so its extent is visible.
                        if (creative_mode)
                        {
                            int v_px = (int)((island_position.X
                                - _offset_x_t - pl_x_t) * tilesToPixels);
                            int v_py = (int)((island_position.Y
                                -_offset_y_t - pl_y_t) * tilesToPixels);
                            int v_w_px = (int)(island_position.Width * tilesToPixels);
                            int v_h_px = (int)(island_position.Height * tilesToPixels);

                            Rectangle v = new Rectangle(v_px + contents.width / 2,
                                    v_py + contents.height / 2, v_w_px, v_h_px);
                            Color bg = new Color((new Vector3(54, 54, 97) / 255f) * 0.9f);
                            Graphics.SpriteBatch.Draw(Graphics.mono, v,
                                bg); // a bit darker version of the bg_col of the main map
                        }
                        // The island texture fills the rectangle inset by the map border on every
                        // side.
                        int px = (int)((island_position.X
                            - _offset_x_t + GraphicSettings.map_border
                            - pl_x_t) * tilesToPixels);
                        int py = (int)((island_position.Y
                            - _offset_y_t + GraphicSettings.map_border
                            - pl_y_t) * tilesToPixels);
                        int px_w = (int)((island_position.Width
                            - 2 * GraphicSettings.map_border) * tilesToPixels);
                        int py_h = (int)((island_position.Height
                            - 2 * GraphicSettings.map_border) * tilesToPixels);
                        Graphics.SpriteBatch.Draw(texture,
                            new Rectangle(px + contents.width / 2,
                                py + contents.height / 2, px_w, py_h),
                            new Rectangle(0, 0, texture.Width,
                                texture.Height), Color.White);
                        // In creative mode a cursor frames the part of the current island shown by
                        // the map view, sized by spriteset_visible_w_t and spriteset_visible_h_t.
                        if (creative_mode && GameLogic.island.island_id == island.id)
                        {
                            int ratio = 1;
                            // Indoor maps use a ratio of 2, matching the half-tile player scale
                            // used elsewhere.
                            if (!GameLogic.map.outside)
                                ratio = 2;
                            cursor_rect.set(
                                px + (int)(
                                (GameLogic.map.display_x * tilesToPixels / ratio)) + contents.width / 2,
                                py + (int)(
                                (GameLogic.map.display_y * tilesToPixels / ratio)) + contents.height / 2,
                                (int)(spriteset_visible_w_t * tilesToPixels / ratio),
                                (int)(spriteset_visible_h_t * tilesToPixels / ratio) );
                            hideCursor = false;
                        }
                    }
                }
            }
        }
    }
}
