/*
 * Turns a three-dimensional grid of map values into baked chunks. Each value splits into a tile id
 * (value / 48), which indexes tileatlas and DataBase.tiles, and an autotile variant (value % 48).
 * CreateTiles builds one Tile per cell from the map, carpet, border and wall data. CreateMaxiTile
 * then bakes each block of sizeInTilesX by sizeInTilesY cells on one z layer into a MaxiTile, and
 * water_map gets a parallel water layer. update runs once per frame: it advances animation, builds
 * the grid on first use or after clear, and shifts the grid one chunk per axis or rebuilds it as
 * ox and oy move. Cell edits rebuild Tiles and queue chunk rebakes, which update drains five at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.CompilerServices;
using System.IO;
using PELRILOR.Rpg;
using PELRILOR.Base;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Drawing
{
    /// <summary>
    /// The constructor does not set tileatlas, map_data, carpet_data or shadow_data. CreateTiles,
    /// SetTile and CreateMaxiTile read them without null checks, so they must be assigned before
    /// the first update builds the grid.
    /// </summary>
    public class Tilemap
	{
        /// <summary>
        /// When true, SetTile drops empty and carpet-only cells. CreateTile swaps each tile for a
        /// fixed atlas entry chosen by its DataBase type, and drops Normal tiles whose layer is not
        /// 0.
        /// </summary>
        public bool simple_mode = false;

		public Viewport viewport;

        /// <summary>
        /// Frees the shared shadow atlas and nulls it, so the next Tilemap constructor rebuilds it
        /// through init_shadow_atlas.
        /// </summary>
        public static void resume()
        {
            if (shadow_atlas != null)
            {
                shadow_atlas.Dispose();
                shadow_atlas = null;
            }
        }

		/// <summary>
		/// Edge of one source tile in pixels. It is static so the static autotile helpers can use
		/// it. Multiplying it by scale gives destination_tile_size.
		/// </summary>
		static int tileSize = 32;
		/// <summary>
		/// Scroll origin in scaled pixels. update_tile_grid divides it by destination_tile_size *
		/// sizeInTilesX to find which world chunk sits in grid slot 0.
		/// </summary>
		public int ox;
		public int oy;
        public int sizeinMaxiTilesX;
        public int sizeinMaxiTilesY;
        /// <summary>
        /// Number of chunk columns and rows kept resident, as computed by MakeMaxiTiles. Grid slots
        /// run from 0 to MTsizex - 1 and from 0 to MTsizey - 1.
        /// </summary>
        private int MTsizex;
		private int MTsizey;
        /// <summary>
        /// Resident chunks indexed by grid slot and z layer, 256 layers deep. Slot (i, j) shows
        /// world chunk (i + lastI, j + lastJ).
        /// </summary>
        private Matrix3Fast<MaxiTile> MaxiTiles;
        /// <summary>
        /// One water chunk per grid slot, kept apart from MaxiTiles so water can be recreated,
        /// moved, tinted or hidden on its own.
        /// </summary>
        private Matrix2Fast<MaxiTile> WaterMaxiTiles;

        public IMatrix3<uint> border_data;
        public IMatrix3<uint> wall_data;
        public IMatrix3<uint[]> carpet_data;
        public IMatrix2<uint> area_data;
		/// <summary>
		/// Backing field for map_data. A value of 0 marks an empty cell. soft_transfer writes this
		/// field directly to avoid the setter's clear.
		/// </summary>
		private IMatrix3<uint> _map_data;
        /// <summary>
        /// Static count of carpet layers to draw. SetTile attaches carpet entry i only when i is
        /// below this value, so 0 hides every carpet.
        /// </summary>
        public static int max_carpet_layer { get; private set; } = 3;
        public Table water_map;
        public Table flags;
        public Tile[] water_tile;

        public uint waterfall_tile_id = 45;
		/// <summary>
		/// Frame counter behind water and tile animation. It only counts toward a reset while
		/// drawWater is true, and update sets it back to 0 after frame 24.
		/// </summary>
		int anime_count = 0;
		int water_pattern = 0;
        /// <summary>
        /// Set by soft_transfer. The next update_tile_grid then rebuilds every per-cell Tile and
        /// repositions the existing chunks instead of clearing the whole grid.
        /// </summary>
        bool soft_transfer_waiver = false;

        /// <summary>
        /// 128 by 128 target holding sixteen 32-pixel shadow masks. A shadow value v selects the
        /// cell at column v % 4 and row v / 4.
        /// </summary>
        public static Texture2D shadow_atlas;
        /// <summary>
        /// Atlas tiles keyed by tile id. CreateTile treats any id at or above Count as absent, so
        /// lookups rely on ids staying below the entry count.
        /// </summary>
        public Dictionary<uint, Tile> tileatlas;

        /// <summary>
        /// Tile animation counter cycling 0 to 3, one step per 25 frames. update_tile_grid folds it
        /// into the frame index 0, 1, 2, 1.
        /// </summary>
        int pattern = 0;
		/// <summary>
		/// Per-cell Tiles, the same size as map_data. CreateTiles and the change handlers fill it,
		/// and CreateMaxiTile reads it when baking.
		/// </summary>
		IMatrix3<Tile> tiles;
        /// <summary>
        /// Cells per chunk edge at scale 1. MakeMaxiTiles and soft_transfer derive sizeInTilesX/Y
        /// by dividing these by scale: a base of 16 at scale 2 gives 8 cells.
        /// </summary>
        public int sizeInTilesBaseX = GraphicSettings.maxitile_size_X;
        public int sizeInTilesBaseY = GraphicSettings.maxitile_size_Y;
        public int sizeInTilesX = GraphicSettings.maxitile_size_X;
        public int sizeInTilesY = GraphicSettings.maxitile_size_Y;

        /// <summary>
        /// tileSize * scale, truncated: scale 1.5 gives 48. The render sizes are chunk extents in
        /// scaled pixels, and the view sizes are the same extents in unscaled world pixels.
        /// </summary>
        public int destination_tile_size;
		public int render_size_x;
		public int render_size_y;
		public int view_size_x;
		public int view_size_y;
		private const int lowestLayer = 0;
		private const int highestLayer = 200;
        private int[] lowestLayerBounds = new int[] { lowestLayer, 65, lowestLayer };
        private int[] highestLayerBounds = new int[] { 65, highestLayer, highestLayer };
        
        public bool _show_areas = false;
        public bool _show_water = true;
        public bool _show_shadows = true;
        
        /// <summary>
        /// World chunk index shown in grid slot 0. int.MinValue means no grid exists yet, so the
        /// next update calls InitializeGrid. clear puts both values back to that state.
        /// </summary>
        int lastI = int.MinValue;
        int lastJ = int.MinValue;

        /// <summary>
        /// Snapshots of the water level. update compares them with WaterSettings each frame to
        /// decide whether to recreate or only move the water chunks.
        /// </summary>
        int last_water_z;
        float last_float_water_z;

        public bool outside = false;
        public bool drawWater = false;
        public bool visible = true;
        public bool disposed = false;

        /// <summary>
        /// Raised whenever the water animation steps. It is consumed in update_tile_grid, so water
        /// chunks are only re-stepped on frames where the step changed.
        /// </summary>
        bool water_pattern_changed;

        public bool editor_mode = false;

        /// <summary>
        /// Lazily built palette of 32 colours, each a text colour scaled to 66 percent. The area
        /// overlay in CreateMaxiTile indexes it by each area's list_color.
        /// </summary>
        static Color[] textColors;

        /// <summary>
        /// Tint currently applied to the water chunks. update compares it with
        /// WaterSettings.water_xcolor by packed value and repaints every water chunk when they
        /// differ.
        /// </summary>
        Color water_current_xcolor = WaterSettings.water_xcolor;

        public int maxz;
        public Table ztable;

        /// <summary>
        /// Shadow mask index per cell. CreateMaxiTile reads it while baking and turns each value
        /// into a cell of shadow_atlas.
        /// </summary>
        public SparseMatrix3Val<uint> shadow_data;
        Color shadow_color = new Color();
        private int _shadow_opacity;
        public int shadow_opacity
        {
            get
            {
                return _shadow_opacity;
            }
            set
            {
                // Changes inside the same band of 8 are ignored and the old value is kept. Going
                // from 40 to 45 does nothing because both give 5; going from 40 to 48 applies.
                if (_shadow_opacity / 8 == value / 8)
                    return;
                _shadow_opacity = value;
                // All four channels take the opacity. Tinting the black mask atlas with this
                // colour while baking makes the shadow's darkness follow shadow_opacity.
                shadow_color = new Color(shadow_opacity, shadow_opacity, shadow_opacity, shadow_opacity);

                if (MaxiTiles == null)
                    return;
                // Only chunks baked with a shadow are queued for a rebake. Each entry holds the
                // grid slot, the z layer and the world chunk, matching the format
                // onCellTileChanged uses.
                foreach (var item in MaxiTiles.with_indices)
                {
                    if (item.value.has_shadow)
                        invalidatedMaxiTiles.Enqueue(new int[]{ item.x, item.y, item.z, item.x + lastI, item.y + lastJ, item.z });
                }
            }
        }
        
        Rectangle draw_animated_source = Rectangle.Empty;

        Rectangle shadow_source = new Rectangle(32, 96, 32, 32);

        float _scale = 1;
        public float scale
        {
            get
            {
                return _scale;
            }
            set
            {
                // Any scale change calls refresh. Once chunks exist, this clears them so the next
                // update recomputes every size for the new scale.
                _scale = value;
                refresh();
            }
        }

        public Tilemap(Viewport viewport, float scale)
		{
			// scale is set before viewport. The refresh behind the scale setter does nothing while
			// MaxiTiles is null, so it never reads the viewport here.
			this.scale = scale;
			this.viewport = viewport;
            // One static viewport is created for all Tilemaps and kept from auto disposal. Every
            // Tile made here is bound to it rather than to the drawing viewport.
            if (fake_viewport == null)
            {
                fake_viewport = new Viewport("Fake");
                fake_viewport.auto_dispose = false;
                fake_viewport.disconnect();
                fake_viewport.bypassSorting = true;
            }
						
            // The shadow atlas is static and built once. The water tiles are per instance, so each
            // new Tilemap cuts its own set.
            if (shadow_atlas == null)
                init_shadow_atlas();
            if (water_tile == null)
                init_watertiles();
		}

        static public Viewport fake_viewport = null;

        Dictionary<uint, Tile> autoTileCacheDict = new Dictionary<uint, Tile>();
        Queue<int[]> invalidatedMaxiTiles = new Queue<int[]>();

        /// <summary>
        /// Returns a cached Tile for variant autoid of the waterfall atlas entry. With
        /// waterfall_tile_id 45 and autoid 3, the key is 45 * 48 + 3 = 2163. The tile shares
        /// autoTileCacheDict with autotiles, so dispose also frees it.
        /// </summary>
        public Tile waterfall_tile(uint autoid)
        {
            uint mapValue = autoid + waterfall_tile_id * 48u;
            Tile tile;
            if (!autoTileCacheDict.TryGetValue(mapValue, out tile))
            {
                tile = CreateTile(mapValue, 0, 0, 0);
                tile.transparent = true;
                autoTileCacheDict[mapValue] = tile;
            }
            return tile;
        }

        void init_watertiles()
        {
            List<Tile> t = new List<Tile>();
            Bitmap bmp = GraphicCache.system("acqua_autotile_test");
            // Cuts 15 tiles from a three-column sheet: tile i sits at column i % 3 and row i / 3.
            // Tile 7 comes from (32, 64). The animation offset of 96 pixels moves each frame three
            // cells to the right.
            for (int i = 0; i < 15; i++)
            {
                t.Add(Tile.Create(  bmp, 0, 0, WaterSettings.water_z, 0, new Rectangle((i % 3) * tileSize, (i / 3) * tileSize, tileSize, tileSize), new Point(96, 0), false, fake_viewport));
            }
            water_tile = t.ToArray();
        }

		void init_shadow_atlas()
		{
			// A single opaque black texel. It is drawn through a 16 by 16 source rectangle into
			// each quarter of a mask cell selected below.
			Texture2D half_alphatile = new Texture2D(Graphics.Device, 1, 1);
			half_alphatile.SetData<Color>(new Color[1] { new Color(0, 0, 0, 255) });
			
			shadow_atlas = Graphics.pool_rendertarget(128, 128, false);
			Graphics.SetRenderTarget(shadow_atlas as RenderTarget2D);
			Graphics.Device.Clear(Color.Transparent);
			
            int realX, realY;
            Rectangle half_tile_rect = new Rectangle(0, 0, 16, 16);

			Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);
            
            // Cell i lies at ((i % 4) * 32, (i / 4) * 32), and bits 1, 2, 4 and 8 fill its
            // top-left, top-right, bottom-left and bottom-right quarter. For i = 6, bits 2 and 4
            // fill the top-right and bottom-left quarters of the cell at (64, 32).
            for (int i = 0; i < 16; i++)
            {
                realX = (i % 4) * 32;
                realY = (i / 4) * 32;

                if ((i & 1) != 0)
                    Graphics.SpriteBatch.Draw(half_alphatile, new Vector2(realX, realY), half_tile_rect, Color.White);

                if ((i & 2) != 0)
                    Graphics.SpriteBatch.Draw(half_alphatile, new Vector2(realX + 16, realY), half_tile_rect, Color.White);

                if ((i & 4) != 0)
                    Graphics.SpriteBatch.Draw(half_alphatile, new Vector2(realX, realY + 16), half_tile_rect, Color.White);

				if ((i & 8) != 0)
					Graphics.SpriteBatch.Draw(half_alphatile, new Vector2(realX + 16, realY + 16), half_tile_rect, Color.White);
			}
			Graphics.SpriteBatch.End();
			Graphics.restoreRenderTarget(0);
        }

		/// <summary>
		/// Runs once thanks to the disposed flag. It frees chunks and per-cell Tiles through clear,
		/// then atlas tiles and every cached autotile, whose baked bitmaps the per-cell Tiles
		/// shared.
		/// </summary>
		public void dispose()
		{
            if (disposed)
                return;
			clear();
            if (tileatlas != null)
            {
                foreach (Tile v in tileatlas.Values)
                {
                    v.dispose();
                }
                tileatlas.Clear();
            }
            tileatlas = null;
            foreach (Tile v in autoTileCacheDict.Values)
            {
                if (v != null)
                    v.dispose();
            }
            autoTileCacheDict.Clear();
            autoTileCacheDict = null;
            disposed = true;
		}

        /// <summary>
        /// Drops all chunks and per-cell Tiles. Nulling MaxiTiles makes the next update run
        /// MakeMaxiTiles, which recomputes sizes and rebuilds the Tiles. Resetting lastI/lastJ to
        /// int.MinValue forces InitializeGrid.
        /// </summary>
        public void clear()
		{
            invalidatedMaxiTiles.Clear();

            lastI = int.MinValue;
            lastJ = int.MinValue;

            // The water snapshots are resynced here so the first update after a clear does not
            // treat the current level as a change and recreate water a second time.
            last_water_z = WaterSettings.water_z;
            last_float_water_z = WaterSettings.float_water_z;

			ClearMiniTiles();
			if (MaxiTiles != null)
			foreach (MaxiTile tile in MaxiTiles)
				tile.dispose();
			if (WaterMaxiTiles != null)
			foreach (MaxiTile tile in WaterMaxiTiles)
				tile.dispose();
			MaxiTiles = null;
            WaterMaxiTiles = null;
		}
		
		void ClearMiniTiles()
        {
            if (tiles != null)
            {
                foreach (Tile t in tiles)
                    if (t != null)
                        t.dispose();
            }
            tiles = null;
		}

		/// <summary>
		/// Order matters: counters and water state are updated first, so update_tile_grid bakes and
		/// steps chunks with this frame's patterns.
		/// </summary>
		public void update()
		{
			anime_count++;

			if (drawWater)
			{
                if (water_current_xcolor.PackedValue != WaterSettings.water_xcolor.PackedValue)
                {
                    water_current_xcolor = WaterSettings.water_xcolor;
                    PELRILOR.Base.Color c = new PELRILOR.Base.Color(water_current_xcolor);
                    if (WaterMaxiTiles != null)
                    foreach (var tile in WaterMaxiTiles)
                    {
                        if (tile != null)
                            tile.color = c;
                    }
                }

                // Over a 25-frame cycle the water steps at frame 12 and again at frame 25, while
                // pattern steps once at frame 25. The counter then goes back to 0.
                if (anime_count == 12)
				{
                    water_pattern_changed = true;

					water_pattern = (water_pattern + 1) % WaterSettings.water_steps;
				}
				if (anime_count > 24)
				{
                    water_pattern_changed = true;

                    pattern = (pattern + 1) % 4;
                    water_pattern = (water_pattern + 1) % WaterSettings.water_steps;

					anime_count = 0;
				}

                // A change in the integer water level needs fresh water chunks because rows shift.
                // A change only in the fraction just moves the existing chunks.
                if (last_water_z != WaterSettings.water_z)
                {
                    recreate_water_tiles();
                    last_water_z = WaterSettings.water_z;
                    last_float_water_z = WaterSettings.float_water_z;
                }
                else if (last_float_water_z != WaterSettings.float_water_z)
                {
                    refresh_water_tiles_pos();
                    last_float_water_z = WaterSettings.float_water_z;
                }
            }

            update_tile_grid();
		}

        void refresh_water_tiles_pos()
        {
            // Splits the water height in pixels into whole rows and a remainder. With tileDepth
            // times the level equal to 40 and tileSize 32, this gives i = 1 and d = 8. Only the
            // change in remainder moves the chunks: going from 8 to 12 at scale 1 moves each chunk
            // up 4 pixels.
            int last_i = (int)(last_float_water_z * GraphicSettings.tileDepth / tileSize);
            int last_d = (int)(last_float_water_z * GraphicSettings.tileDepth - last_i * tileSize);
            int new_i = (int)(WaterSettings.float_water_z * GraphicSettings.tileDepth / tileSize);
            int new_d = (int)(WaterSettings.float_water_z * GraphicSettings.tileDepth - new_i * tileSize);

            for (int i = 0; i < MTsizex; i++)
            {
                for (int j = 0; j < MTsizey; j++)
                {
                    MaxiTile mt = WaterMaxiTiles[i, j];
                    if (mt != null)
                    {
                        int d = (int)((last_d - new_d) * scale);
                        mt.ay += d;
                        mt.y += d;
                        // The depth offset keeps the 0.125 / 255 base that CreateWaterMaxiTile
                        // sets and adds the fractional level above water_z, divided the same way.
                        mt.dz = (0.125f + WaterSettings.float_water_z - WaterSettings.water_z) / 255;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every water slot for its current world chunk. Queued water entries, marked by
        /// -999, are then dropped because the fresh chunks already reflect them.
        /// </summary>
        void recreate_water_tiles()
        {
            for (int i = 0; i < MTsizex; i++)
            {
                for (int j = 0; j < MTsizey; j++)
                {
                    if (WaterMaxiTiles[i, j] != null)
                        WaterMaxiTiles[i, j].dispose();
                    
                    WaterMaxiTiles[i, j] = CreateWaterMaxiTile(i + lastI, j + lastJ);
                }
            }
            invalidatedMaxiTiles = new Queue<int[]>(invalidatedMaxiTiles.Where(x => x[2] != -999));
        }

        /// <summary>
        /// Makes sure the chunk grid matches ox and oy. It builds the grid when none exists, and
        /// for a soft transfer it first rebuilds the per-cell Tiles under the existing chunks.
        /// Rebakes run before a one-chunk shift; a larger jump rebuilds the whole grid. The last
        /// step advances the frame of every tile chunk, and of every water chunk when the water
        /// step changed.
        /// </summary>
        void update_tile_grid()
        {
            if (MaxiTiles == null)
            {
                // A negative global chunk size means one chunk spans the whole map. The static
                // GraphicSettings value is overwritten with the map size, which also affects later
                // Tilemaps.
                if (GraphicSettings.maxitile_size_X < 0)
                {
                    GraphicSettings.maxitile_size_X = _map_data.size_x;
                    sizeInTilesX = sizeInTilesBaseX = GraphicSettings.maxitile_size_X;
                }
                if (GraphicSettings.maxitile_size_Y < 0)
                {
                    GraphicSettings.maxitile_size_Y = _map_data.size_y;
                    sizeInTilesY = sizeInTilesBaseY = GraphicSettings.maxitile_size_Y;
                }

                MakeMaxiTiles();
            }

            if (lastI == int.MinValue || lastJ == int.MinValue)
            {
                InitializeGrid(ox, oy);
            }
            else if (soft_transfer_waiver)
            {

                // CreateTiles can bake autotiles, which switch render targets and end on the null
                // target. Saving and restoring slot 1 keeps the caller's target intact.
                Graphics.saveRenderTarget(1);
                ClearMiniTiles();
                CreateTiles();
                Graphics.restoreRenderTarget(1);

                // Each chunk that has a bitmap gets the new scroll origin. The chunks are kept,
                // since only the per-cell Tiles were rebuilt.
                foreach (MaxiTile tile in MaxiTiles)
                {
                    if (tile != null && tile.bitmap != null)
                        tile.reverse_set_position_xy(ox, oy);
                }
                foreach (MaxiTile tile in WaterMaxiTiles)
                {
                    if (tile != null && tile.bitmap != null)
                        tile.reverse_set_position_xy(ox, oy);
                }

                // The waiver is consumed here. Pending rebakes run before the grid moves because
                // their entries hold slots relative to the current lastI/lastJ.
                soft_transfer_waiver = false;
                if (invalidatedMaxiTiles.Count > 0)
                    RemakeInvalidatedMaxiTiles();

                // Floor division of ox by the chunk width, including negatives. With
                // destination_tile_size 32 and sizeInTilesX 8, ox = -257 gives (-288 / 32) = -9,
                // then (-9 - 7) / 8 = -2, which is floor(-257 / 256). ox = -1 gives -1.
                int newI;
                if (ox < 0)
                    newI = ((ox - destination_tile_size + 1) / destination_tile_size - sizeInTilesX + 1) / sizeInTilesX;
                else
                    newI = ox / destination_tile_size / sizeInTilesX;
                int newJ;
                if (oy < 0)
                    newJ = ((oy - destination_tile_size + 1) / destination_tile_size - sizeInTilesY + 1) / sizeInTilesY;
                else
                    newJ = oy / destination_tile_size / sizeInTilesY;

                //Dispose
                if (Math_Extensions.abs(newI - lastI) > 1 || Math_Extensions.abs(newJ - lastJ) > 1)
                {
                    // A jump of more than one chunk on either axis cannot be handled by a single
                    // shift, so every chunk is freed and the grid is rebuilt at the new origin.
                    DisposeGrid();
                    //Reinitialize
                    InitializeGrid(ox, oy);
                }
                else
                    ShiftTileGrid(newI, newJ);
            }
            else
            {
                // Normal scrolling. It uses the same floor division as above: a move of one chunk
                // per axis shifts the grid, and a larger move rebuilds it.
                int newI;
                if (ox < 0)
                    newI = ((ox - destination_tile_size + 1) / destination_tile_size - sizeInTilesX + 1) / sizeInTilesX;
                else
                    newI = ox / destination_tile_size / sizeInTilesX;
                int newJ;
                if (oy < 0)
                    newJ = ((oy - destination_tile_size + 1) / destination_tile_size - sizeInTilesY + 1) / sizeInTilesY;
                else
                    newJ = oy / destination_tile_size / sizeInTilesY;

                //Dispose
                if (Math_Extensions.abs(newI - lastI) > 1 || Math_Extensions.abs(newJ - lastJ) > 1)
                {
                    MyDebug.WriteLine("Disposing tile grid", MyDebug.LogFlags.General);
                    DisposeGrid();
                    //Reinitialize
                    InitializeGrid(ox, oy);
                }
                else
                {
                    if (invalidatedMaxiTiles.Count > 0)
                        RemakeInvalidatedMaxiTiles();
                    ShiftTileGrid(newI, newJ);
                }
            }

            // Maps pattern 0, 1, 2, 3 to frames 0, 1, 2, 1, so three-frame animated chunks play
            // back and forth.
            int spb = pattern < 3 ? pattern : 1;
            // Map size in unscaled pixels. It is passed with the frame index to every chunk's
            // update_loop_xy.
            int mvx = 32 * _map_data.size_x;
            int mvy = 32 * _map_data.size_y;
            foreach (MaxiTile tile in MaxiTiles)
            {
                if (tile != null && tile.bitmap != null)
                    tile.update_loop_xy(0, 0, mvx, mvy, spb);
            }

            if (water_pattern_changed)
            {
                foreach (MaxiTile tile in WaterMaxiTiles)
                {
                    if (tile != null && tile.bitmap != null)
                        tile.update_loop_xy(0, 0, mvx, mvy, water_pattern);
                }
                water_pattern_changed = false;
            }
        }


        /// <summary>
        /// Swaps in new map data without clearing the chunks. The cell counts per chunk are
        /// recomputed for the current scale, and lastI/lastJ are wrapped into the range from
        /// -deltaI to boost - deltaI.
        /// </summary>
        public void soft_transfer(IMatrix3<uint> data)
        {
            sizeInTilesX = (int)(sizeInTilesBaseX / scale);
            sizeInTilesY = (int)(sizeInTilesBaseY / scale);

            int deltaI_borders = GraphicSettings.map_border / sizeInTilesX;
            int deltaJ_borders = GraphicSettings.map_border / sizeInTilesY;
            // Worked example: map_border 16, sizeInTilesX 8 and map_max_x 64 give deltaI 2 and
            // boost 4 * 2 + 8 = 16. lastI = 15 becomes ((17 + 16) % 16) - 2 = -1, and lastI = -3
            // becomes 15 - 2 = 13.
            int boost_i_signed = 4 * deltaI_borders + GraphicSettings.map_max_x / sizeInTilesX;
            int boost_j_signed = 4 * deltaJ_borders + GraphicSettings.map_max_y / sizeInTilesY;
            
            lastI = (((lastI + deltaI_borders) + boost_i_signed) % boost_i_signed) - deltaI_borders;
            lastJ = (((lastJ + deltaJ_borders) + boost_j_signed) % boost_j_signed) - deltaJ_borders;

            // Writes the backing field so the map_data setter's clear does not run. update then
            // rebuilds the Tiles and keeps the chunks, because soft_transfer_waiver is set.
            _map_data = data;

            soft_transfer_waiver = true;
        }

        /// <summary>
        /// Shifts at most one chunk per axis. lastI is updated before the vertical shift, so the
        /// new row is built at the new column origin. A move toward higher indices slides the
        /// contents toward slot 0, which is why lastI + 1 calls ShiftGridLeft.
        /// </summary>
        void ShiftTileGrid(int newI, int newJ)
        {
            if (newI == lastI + 1)         
                ShiftGridLeft(newI, lastJ);
            else if (newI == lastI - 1)                
                ShiftGridRight(newI, lastJ);
            lastI = newI;
            if (newJ == lastJ + 1)
                ShiftGridUp(lastI, newJ);
            else if (newJ == lastJ - 1)
                ShiftGridDown(lastI, newJ); 
            lastJ = newJ;
        }

        /// <summary>
        /// Rebakes at most five queued chunks per call, spreading the cost over frames. An entry
        /// holds the grid slot, the z layer, the world chunk and the z layer again. Its world chunk
        /// is recomputed from the current lastI/lastJ, and team[5] supplies the layer. Entries
        /// outside the grid are dropped without counting toward the five.
        /// </summary>
        void RemakeInvalidatedMaxiTiles()
        {
            int counter = 0;

            while (invalidatedMaxiTiles.Count > 0 && counter < 5)
            {
                int[] team = invalidatedMaxiTiles.Dequeue();

                int i = team[0];
                int j = team[1];
                int k = team[2];

                if (i < 0 || i >= MaxiTiles.size_x ||
                    j < 0 || j >= MaxiTiles.size_y)
                    continue;

                // Water entries carry -999 in place of z. Without a water_map the slot is left
                // empty; otherwise it is rebuilt from water_map.
                if (k == -999) // water maxitile
                {
                    if (WaterMaxiTiles[i, j] != null)
                        WaterMaxiTiles[i, j].dispose();
                    if (water_map == null)
                        WaterMaxiTiles[i, j] = null;
                    else
                        WaterMaxiTiles[i, j] = CreateWaterMaxiTile(i + lastI, j + lastJ);
                }
                else
                {
                    // A z outside the 256 layers of MaxiTiles is dropped.
                    if (k < 0 || k >= MaxiTiles.size_z)
                        continue;

                    if (MaxiTiles[i, j, k] != null)
                        MaxiTiles[i, j, k].dispose();

                    MaxiTiles[i, j, k] = CreateMaxiTile(i + lastI, j + lastJ, team[5]);
                }
                counter++;
            }
        }

        
        /// <summary>
        /// Sizes the grid from the viewport, scale and map. With viewport width 640, scale 1, 16
        /// cells per chunk and a map 100 cells wide: sizeinMaxiTilesX = 6 + 1 = 7 and testsize =
        /// min(100, 20) = 20. That gives MTsizex = (20 + 15) / 16 = 2, raised to 3 because 2 is
        /// below 7.
        /// </summary>
        void MakeMaxiTiles()
        {
            int testsize = 0;

            // The Math.Max keeps at least one cell per chunk at large scales: a base of 16 at
            // scale 32 gives 0.5, stored as 1.
            sizeInTilesX = (int)Math.Max(1.0f, sizeInTilesBaseX / scale);
            sizeInTilesY = (int)Math.Max(1.0f, sizeInTilesBaseY / scale);

            sizeinMaxiTilesX = map_data.size_x / sizeInTilesX + ((map_data.size_x % sizeInTilesX) > 0 ? 1 : 0);
            sizeinMaxiTilesY = map_data.size_y / sizeInTilesY + ((map_data.size_y % sizeInTilesY) > 0 ? 1 : 0);

            destination_tile_size = (int)(tileSize * scale);
            render_size_x = sizeInTilesX * destination_tile_size;
            render_size_y = sizeInTilesY * destination_tile_size;
            view_size_x = sizeInTilesX * tileSize;
            view_size_y = sizeInTilesY * tileSize;

            // Viewport width in tiles, rounded up, capped at the map width and divided by scale.
            testsize = (int)(Math.Min(map_data.size_x, (viewport.width + tileSize - 1) / tileSize) / scale);
            MTsizex = (testsize + sizeInTilesX - 1) / sizeInTilesX;
            // One spare column lets a partial chunk show while scrolling, unless the whole map
            // already fits. Outdoor maps always get the spare.
            if (MTsizex < (map_data.size_x + sizeInTilesX - 1) / sizeInTilesX || outside)
                MTsizex++;

            testsize = (int)(Math.Min(map_data.size_y, (viewport.height + tileSize - 1) / tileSize) / scale);
            MTsizey = (testsize + sizeInTilesY - 1) / sizeInTilesY;
            if (MTsizey < (map_data.size_y + sizeInTilesY - 1) / sizeInTilesY || outside)
                MTsizey++;

            // Rows get one more slot than the column rule gives, on top of any spare added above.
            MTsizey++;
            
            
            // Depth is fixed at 256 layers, so any z used in the Tiles must stay below 256.
            // CreateTiles runs right after to fill the Tiles that the chunks bake from.
            MaxiTiles = new Matrix3Fast<MaxiTile>(MTsizex, MTsizey, 256);
            WaterMaxiTiles = new Matrix2Fast<MaxiTile>(MTsizex, MTsizey);
            CreateTiles();
        }

        public IMatrix3<uint> map_data
        {
            get
            {
                return _map_data;
            }
            // Assigning a different map clears every chunk and Tile and resyncs the water tint.
            // Assigning the same reference does nothing, so changes inside the same map must go
            // through the change handlers or refresh.
            set
            {
                if (_map_data != value)
                {
                    clear();
                    _map_data = value;
                    water_current_xcolor = WaterSettings.water_xcolor;
                }
            }
        }

        /// <summary>
        /// Applies at once to existing water chunks. CreateWaterMaxiTile reads _show_water for
        /// chunks made later.
        /// </summary>
        public bool show_water
        {
            get { return _show_water; }
            set {
                _show_water = value;
                if (WaterMaxiTiles != null)
                {
                    foreach (var tile in WaterMaxiTiles) {
                        if (tile != null)
                            tile.visible = _show_water;
                    }
                }
            }
        }
        /// <summary>
        /// Cycles the static carpet layer count 0, 1, 2, 3, back to 0. Nothing is rebuilt here, so
        /// the change shows only when Tiles are next built.
        /// </summary>
        public void cycle_carpet_view()
        {
            max_carpet_layer = (max_carpet_layer + 1) % 4; 
        }

        /// <summary>
        /// The area overlay is baked into the chunks, so a real change calls refresh to rebake
        /// them. Setting the same value returns early.
        /// </summary>
        public bool show_areas
        {
            get { return _show_areas; }
            set
            {
                if (_show_areas == value)
                    return;
                _show_areas = value; 
                refresh();
            }
        }

		public void Initialize()
		{
		}
		/// <summary>
		/// Builds the per-cell Tiles in three passes: nonzero map cells, then cells holding only
		/// carpet, then wall faces. Walls come last because process_walls replaces or adds layers
		/// to cells at z - 1 that the first pass built.
		/// </summary>
		void CreateTiles()
		{
            tiles = new Matrix3Fast<Tile>(map_data.size_x, map_data.size_y, map_data.size_z);
            tiles.quick_access = true;

            // The nonzero cells are materialized once because both the first pass and the wall
            // pass walk them.
            IndexedItem<uint>[] its = map_data.with_indices.Where( x => x.value != 0 ).ToArray();

			foreach (IndexedItem<uint> item in its)
            {
                if (!tiles.isIndexValid(item.x, item.y, item.z))
                {
                    MyDebug.LogMessage(9, "Tried to insert a Tile in an invalid position (" + item.x + ", " + item.y + ", " + item.z + ") inside the tiles in CreateTiles");
                    continue;
                }
                tiles[item.x, item.y, item.z] = SetTile(item.x, item.y, item.z, item.value, false);
            }

            foreach (var item in carpet_data.with_indices)
            {
                // Cells already built in the first pass are skipped, since SetTile attached their
                // carpets there.
                if (tiles[item.x, item.y, item.z] != null)
                    continue;
                if (!tiles.isIndexValid(item.x, item.y, item.z))
                {
                    MyDebug.LogMessage(9, "Tried to insert a Carpet in an invalid position (" + item.x + ", " + item.y + ", " + item.z + ") inside the tiles in CreateTiles");
                    continue;
                }
                tiles[item.x, item.y, item.z] = SetTile(item.x, item.y, item.z, 0, false);
            }


            foreach (IndexedItem<uint> item in its)
            {  
                process_walls(item.x, item.y, item.z);
            }
            
		}

        /// <summary>
        /// Returns the Tile for one cell, or null when nothing there needs drawing. wall marks a
        /// wall face, which is cut to tileDepth rows, and deepwall keeps that face in place and
        /// marks it for the abyss gradient. Carpets go on layers 1 and up, and a border brick or
        /// fixed overlay goes on layer 0.
        /// </summary>
        Tile SetTile(int x, int y, int z, uint mapValue, bool wall, bool deepwall = false)
        {
            uint[] carpet = null;
            // An empty cell survives only if some carpet entry is 48 or higher, meaning it names a
            // tile id above 0.
            if (mapValue == 0)
            {
                if (simple_mode)
                    return null;
                bool has_carpet = false;
                if (carpet_data.TryGetValue(x, y, z, out carpet))
                {
                    for (int i = 0; i < carpet.Length; i++)
                    {
                        var value = carpet[i];
                        if (value / 48 > 0)
                            has_carpet = true;
                    }
                }
                if (!has_carpet) return null;
            }

            // Occlusion test for floor tiles. If the cell above holds a different tile whose atlas
            // entry is transparent, this cell stays. Otherwise it is kept only when the cell in
            // front on this layer is filled and the cell in front one layer up is empty or
            // transparent.
            if (!wall && z < map_data.size_z - 1)
            {
                uint above = map_data[x, y, z + 1] / 48;
                if (above != 0)                
                {
                    uint current = mapValue / 48;

                    bool above_empty = above != current && tileatlas[above].transparent;
                    if (!above_empty)
                    {
                        if (_map_data[x, y + 1, z] == 0 || !null_or_transparent(x, y + 1, z + 1, current))
                            return null;
                    }
                }
            }
            
            int dX = x * tileSize;
            int dY = y * tileSize;
            int layer = getLayer(y, z);

            // Sets the static tileSize back to 32 for every later calculation, including those in
            // the static helpers.
            tileSize = 32;

            Tile tile = null;
            bool hasWallTile = false;
            // A tile counts as having a wall tile when its DataBase wall_id is nonzero and that
            // id's atlas entry names a wall_tile_id of its own.
            uint wall_value = DataBase.tiles[mapValue / 48].wall_id;
            if (wall_value != 0)
                hasWallTile = tileatlas[wall_value].wall_tile_id != 0;

            if (hasWallTile && z == 4 && !outside)
            {
                uint newValue = 165u * 48u + 1u;  // plataforma
                tile = CreateTile(newValue, dX, dY, layer);
                tile.wall_tile_id = wall_value;
            }
            else
                tile = CreateTile(mapValue, dX, dY, layer);
            
            // A tile that cannot be drawn still returns a bitmap-less placeholder when a carpet
            // exists, so the carpet layers have a tile to hang on.
            if (tile == null)
            {
                if (carpet != null)
                    tile = Tile.Create((Bitmap)null, dX, dY, layer, 0, new Rectangle(0, 0, 32, 32), Point.Zero, false, fake_viewport);
                else return null;
            }
            
            // Wall faces keep only tileDepth rows of the source. A normal face moves down to the
            // cell's bottom edge: with tileDepth 12 it moves by 20 pixels. A deep wall keeps its
            // position and gets the gradient when baked.
            if (wall)
            {
                Rect r = new Rect(tile.src_rect);
                r.height = GraphicSettings.tileDepth;
                tile.src_rect = r;
                if (!deepwall)
                    tile.y += tileSize - GraphicSettings.tileDepth;
                else
                    tile.deepwall = true;
            }
            
            // Carpets go on floor tiles, and on wall faces whose front cell is empty while the
            // cell in front one layer down is filled.
            if ((!wall || (tile_front(x, y, z) == 0 && tile_front_below(x, y, z + 1) != 0)))
            {
                if (carpet_data != null && tile != null)
                {
                    // The carpet already read for an empty cell is reused. Carpet entry i goes to
                    // layer i + 1, leaving layer 0 for borders and bricks.
                    uint[] al = carpet ?? carpet_data[x, y, z];
                    if (al != null)
                    for (int i = al.Length - 1; i >= 0 ; i--)
                    {
                        uint u = al[i];
                        if (u > 0 && i < max_carpet_layer)
                        {
                            tile.set_layer(i + 1, CreateTile(u, dX, dY, layer));
                        }
                    }
                }
                
            } 
            
            
            if (border_data != null && tile != null)
            {
                // A border variant on a tile whose wall has its own wall tile becomes a brick
                // layer. The key is that wall's wall_tile_id * 48 + the border variant.
                uint b_value = border_data[x, y, z];

                if (b_value != 0 && tile.wall_tile_id != 0 && tileatlas[tile.wall_tile_id].wall_tile_id != 0)
                {
                    uint brick = tileatlas[tile.wall_tile_id].wall_tile_id * 48u + b_value;
                    tile.set_layer(0, CreateTile(brick, dX, dY, layer));
                }
                //terminais do dispario
                if (!hasWallTile && z == 4 && !outside)
                {
                    // Indoors on z 4, tiles without a wall tile get a fixed overlay on layer 0,
                    // built from their variant plus a constant atlas offset.
                    tile.set_layer(0, CreateTile(mapValue % 48u + 6960u, dX, dY, layer));
                }
            }
            

            return tile;
        }
        /// <summary>
        /// True for an empty value, or when the tile or its wall is marked transparent in DataBase.
        /// </summary>
        bool is_tranparent(uint autotile_id)
        {
            if (autotile_id == 0)
                return true;
            var item = DataBase.tiles[autotile_id / 48u];
            if (item.transparent)
                return true;

            var wall_info = DataBase.tiles[item.wall_id];
            if (wall_info.transparent)
                return true;

            return false;
        }
        /// <summary>
        /// Same test as is_tranparent, read from the map at (x, y, z). A tile whose id equals
        /// this_tile counts as opaque even when marked transparent.
        /// </summary>
        bool null_or_transparent(int x, int y, int z, uint this_tile)
        {
            uint v = _map_data[x, y, z];
            if (v == 0)
                return true;

            var item = DataBase.tiles[v / 48];
            if (item.id != this_tile)
            {
                if (item.transparent)
                    return true;

                var wall_info = DataBase.tiles[item.wall_id];
                if (wall_info.transparent)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Makes a new positioned Tile for a map value, or null for id 0, an id past the atlas, or
        /// an atlas entry without a bitmap. Plain 32-pixel-wide sources are copied directly. Other
        /// sources are autotiles: they are baked once per map value into autoTileCacheDict, and
        /// every call returns a new Tile that shares the baked bitmap.
        /// </summary>
        Tile CreateTile(uint mapValue, int dX, int dY, int layer)
        {
            uint t = mapValue / 48u;
            uint v = mapValue % 48u;

            if (t == 0)
                return null;

            if (t >= tileatlas.Count)
                return null;

            Tile sourceVersion = tileatlas[t];
            
            if (sourceVersion.bitmap == null)
                return null;

            // The Border, Wall and Normal types are replaced with fixed atlas ids. Border keeps
            // its variant and the other two use variant 0, so the cache key changes with them.
            if (simple_mode)
            {
                var tilemap_item = DataBase.tiles[t];
                switch (tilemap_item.type)
                {
                    case TileType.Border: t = 213; break;
                    case TileType.Wall: t = 212; v = 0; break;
                    case TileType.Normal:
                        if (tilemap_item.layer != 0)
                            return null;
                        t = 211; v = 0; break;
                }
                mapValue = t * 48u + v;
                sourceVersion = tileatlas[t];
            }

            if (sourceVersion.src_rect.width == tileSize)
            {
                Tile tile = Tile.Create(sourceVersion.bitmap, dX, dY, layer, sourceVersion.wall_tile_id, (Rectangle)sourceVersion.src_rect, sourceVersion.animation_off, false, fake_viewport);
                tile.transparent = sourceVersion.transparent;
                return tile;
            }

            Tile result = null;

            // A disposed cached entry counts as a miss and is baked again.
            if (!autoTileCacheDict.TryGetValue(mapValue, out result)
                || result == null || result.disposed)
            {
                // The atlas DrawTable flag selects the rectanglesTable layout instead of the
                // layouts chosen by source shape.
                bool drawTable = (sourceVersion.flags & (int)TilemapFlags.DrawTable) != 0;
                if (!drawTable)
                {
                    result = drawAutotile((Texture2D)sourceVersion.bitmap, dX, dY, layer, sourceVersion.wall_tile_id, (Rectangle)sourceVersion.src_rect, v, sourceVersion.animation_off, mapValue);
                } 
                else
                {
                    result = drawAutotileTable((Texture2D)sourceVersion.bitmap, dX, dY, layer, sourceVersion.wall_tile_id, (Rectangle)sourceVersion.src_rect, v, sourceVersion.animation_off, mapValue);
                }
                
                // A null bake result is stored too. The lookup above treats null as a miss, so the
                // bake is tried again on the next call.
                autoTileCacheDict[mapValue] = result;
                
                if (result == null)
                {
                    return null;
                }
                result.transparent = sourceVersion.transparent;
                autoTileCacheDict[mapValue] = result;
            }
            Tile t2 = Tile.Create(result.bitmap, dX, dY, layer, sourceVersion.wall_tile_id, (Rectangle)result.src_rect, result.animation_off, false, fake_viewport);
            t2.transparent = result.transparent;
            return t2;
		}

		/// <summary>
		/// Fills grid slot (i, j) with world chunk (ii, jj). It collects the Tiles in cells ii *
		/// sizeInTilesX up to that plus sizeInTilesX, and the matching rows, with each z layer
		/// shifted by tileDepth / tileSize rows. One MaxiTile is made per distinct z found, plus a
		/// water chunk when drawWater is set.
		/// </summary>
		void CreateMaxiTiles(int i, int j, int ii, int jj)
		{
            int compensated_view_size_x = sizeInTilesX * tileSize;
            int compensated_view_size_y = sizeInTilesY * tileSize;
            int cc_min_x = ii * compensated_view_size_x / tileSize;
            int cc_max_x = cc_min_x + sizeInTilesX;
            int cc_min_y = jj * compensated_view_size_y / tileSize;
            int cc_max_y = cc_min_y + sizeInTilesY;
            IndexedItem<Tile>[] in_range = tiles.in_range_z_compensated(cc_min_x, cc_max_x, cc_min_y, cc_max_y, (float)GraphicSettings.tileDepth / tileSize).ToArray();

			int[] zz = in_range.Select(t => t.z).Distinct().ToArray();
            foreach (int k in zz)
			{
                MaxiTiles[i, j, k] = CreateMaxiTile(ii, jj, k);
			}

            if (drawWater)
                WaterMaxiTiles[i, j] = CreateWaterMaxiTile(ii, jj);

        }

        /// <summary>
        /// Bakes the Tiles of world chunk (ii, jj) on layer k into a pooled render target. A first
        /// pass checks whether any Tile exists and whether any is animated; the second pass draws.
        /// Null means nothing visible landed in the chunk.
        /// </summary>
        MaxiTile CreateMaxiTile(int ii, int jj, int k)
        {
            MaxiTile tile = null;
			Rectangle mt_grid_region = new Rectangle(ii * view_size_x, jj * view_size_y, view_size_x, view_size_y);
            Rectangle clip_rect = new Rectangle(0, 0, render_size_x, render_size_y);
            int count = 0;
                       
            Rectangle dest_rect = new Rectangle();
            int ox = mt_grid_region.X, oy = mt_grid_region.Y;
            // Each layer is raised by k * tileDepth pixels, split into whole rows and a remainder.
            // With tileDepth 12 and k = 5, the 60 pixels give i_offset 1 and oz 28: rows start one
            // lower, and 28 pixels are taken off the chunk's screen y.
            int i_offset = (k * GraphicSettings.tileDepth / tileSize);
            int oz = k * GraphicSettings.tileDepth - i_offset * tileSize;

            int first_i = Math.Max(0, mt_grid_region.X / tileSize);
            int last_i = first_i + sizeInTilesX;
            int first_j = Math.Max(0, mt_grid_region.Y / tileSize + i_offset);
            int last_j = first_j + sizeInTilesY;
            last_i = Math.Min(map_data.size_x, last_i);
            last_j = Math.Min(map_data.size_y, last_j);

            bool isAnimated = false;
            int anim = 0;
            for (int i = first_i; i < last_i; i++)
            {
                for (int j = first_j; j < last_j; j++)
                {
                    // Indices wrap with modulo over the map size.
                    var tilee = tiles[i % map_data.size_x, j % map_data.size_y, k];
                    if (tilee != null)
                    {
                        anim++;

                        if (tilee.animated)
                        {
                            isAnimated = true;
                            // The scan stops at the first animated Tile. From then on, anim only
                            // needs to be nonzero.
                            break;
                        }
                    }
                }
                if (isAnimated)
                    break;
            }

            if (anim == 0)
                return null;
            bool areAnyShadows = false;

            RenderTarget2D alt_graphic;
            // Animated chunks hold three frames side by side, render_size_x apart. The MaxiTile
            // gets that offset as its animation step.
            int split = 1;
            if (isAnimated)
            {
                alt_graphic = Graphics.pool_rendertarget(render_size_x * 3, render_size_y, DepthFormat.None, "TILEM", false);
                split = 3;
            }
            else 
            alt_graphic = Graphics.pool_rendertarget(render_size_x, render_size_y, DepthFormat.None, "TILEM", false);

            Graphics.SetRenderTarget(alt_graphic);

            if (DebugSettings.show_mt_color)
                Graphics.Device.Clear(new Color(128, 0, 0, 128));
            else
                Graphics.Device.Clear(Color.Transparent);

            Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            bool has_any_transparency = false;
            // Starts inverted, with the origin at the far corner and a negative size, so the first
            // drawn Tile sets the bounds. Later Tiles widen them, clamped to the render area.
            Rectangle real_max_clip_rect = new Rectangle(render_size_x, render_size_y, -render_size_x, -render_size_y);

            for (int i = first_i; i < last_i; i++)
            {
                // The row above first_j is also visited, so a Tile taller than a cell that reaches
                // into the chunk gets drawn. The bounds test below drops Tiles that do not reach
                // it.
                for (int j = Math.Max(first_j - 1, 0); j < last_j; j++)
                {


                    Tile tilee = tiles[i % map_data.size_x, j % map_data.size_y, k];

                    if (tilee != null)
                    {
                        dest_rect.Width = destination_tile_size;
                        dest_rect.Height = (int)(tilee.height * scale);
                        dest_rect.Y = (int)((tilee.y - oy - i_offset * tileSize) * scale);
                        dest_rect.X = (int)((tilee.x - ox) * scale);

                        if (dest_rect.X > mt_grid_region.Width || dest_rect.X < -dest_rect.Width || 
                            dest_rect.Y > mt_grid_region.Height || dest_rect.Y < -dest_rect.Height)
						{
							continue;
						}
						
						for (int this_step = 0; this_step < split; this_step++)
						{
							// For frame this_step, the destination moves one frame width right and
							// the source moves by the Tile's animation offset. Both are restored
							// at the end of the step because the Tiles are kept for later bakes.
							dest_rect.X += this_step * render_size_x;

							int old_rect_x = tilee.src_rect_x;
							tilee.src_rect_x += this_step * tilee.animation_off.X;

							count++;
                            has_any_transparency |= tilee.transparent;

							// Only frame 0 grows the bounds, since the other frames repeat it at
							// fixed offsets.
							if (this_step == 0)
							{
                                //realiza um unionrect mas sem a condição de Width e Height ser diferente de zero
								int maxx_test = real_max_clip_rect.Right;
								int maxy_test = real_max_clip_rect.Bottom;
								real_max_clip_rect.X = Math.Max(Math.Min(real_max_clip_rect.X, dest_rect.X), 0);
								real_max_clip_rect.Y = Math.Max(Math.Min(real_max_clip_rect.Y, dest_rect.Y), 0);
								real_max_clip_rect.Width = Math.Min(Math.Max(maxx_test, dest_rect.Right), render_size_x) - real_max_clip_rect.X;
								real_max_clip_rect.Height = Math.Min(Math.Max(maxy_test, dest_rect.Bottom), render_size_y) - real_max_clip_rect.Y;
							}

							//draw layers
							///////////////////////////////////////////////////////////////////////

							if (tilee.bitmap != null && tilee.bitmap.has_texture)
								Graphics.SpriteBatch.Draw((Texture2D)tilee.bitmap, dest_rect, (Rectangle)tilee.src_rect, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0f);

							if (tilee.layers != null)
							{
								foreach (Tile t in tilee.layers)
								{
									if (t == null)
										continue;

									int old_layer_x = t.src_rect_x;
									t.src_rect_x += this_step * t.animation_off.X;
									// Layers whose source height is not a full tile, such as wall
									// faces, are drawn at their own y and height rather than
									// filling the cell.
									if (tileSize != t.src_rect.height)
									{
										Rect layer_rect = new Rect(dest_rect);
										layer_rect.height = t.src_rect.height;
										layer_rect.y = (int)((t.y - oy - i_offset * tileSize) * scale);
										Graphics.SpriteBatch.Draw((Texture2D)t.bitmap, (Rectangle)layer_rect, (Rectangle)t.src_rect, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0f);
									}
									else
										Graphics.SpriteBatch.Draw((Texture2D)t.bitmap, dest_rect, (Rectangle)t.src_rect, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0f);
									t.src_rect_x = old_layer_x;
								}
							}

							// The area overlay tints cells with a nonzero area whose index is
							// below DataBase.areas.Length, using that area's list_color.
							if (_show_areas && area_data[i, j] > 0)
							{
								if (textColors == null)
								{
									textColors = new Color[32];
									for (int cc = 0; cc < 32; cc++)
									{
										textColors[cc] = new Color((Bitmap.text_color(cc, "gui_window_game").ToVector4() * 0.66f));
									}
								}
								if (DataBase.areas.Length > area_data[i, j])
									Graphics.SpriteBatch.Draw(Graphics.mono, dest_rect, null, textColors[DataBase.areas[area_data[i, j]].list_color], 0f, Vector2.Zero, SpriteEffects.None, 0.6f);
							}

							uint shadow_value = 0;
							// A shadow value v reads the atlas cell at ((v % 4) * 32, (v / 4) *
							// 32), so 6 reads (64, 32). With no shadow in the cell below and no
							// Tile in the layer above, the bottom 8 pixels are cut from both
							// rectangles, and the destination height is put back afterwards.
							bool draw_shadow = (_show_shadows && shadow_data.TryGetValue(i, j, k, out shadow_value));
							if (draw_shadow)
							{
								Rectangle this_shadow_source = new Rectangle((int)((shadow_value % 4) * tileSize), (int)((shadow_value / 4) * tileSize), tileSize, tileSize);

								bool has_block_under = shadow_data[i, j + 1, k] != 0 || tiles[i, j, k + 1] != null;
								int cut_shadow = 8;
								if (!has_block_under)
								{
									this_shadow_source.Height -= cut_shadow;
									dest_rect.Height -= cut_shadow;
								}

								areAnyShadows = true;
								Graphics.SpriteBatch.Draw(shadow_atlas, dest_rect, this_shadow_source, shadow_color, 0f, Vector2.Zero, SpriteEffects.None, 0.6f);

								if (!has_block_under)
									dest_rect.Height += cut_shadow;
							}

							// Deep walls get a gradient from transparent to
							// DataBase.system.abyss_color on top.
							if (tilee.deepwall)
								Graphics.gradient_fill_rect_current_rt(dest_rect, new PELRILOR.Base.Color(0f, 0f, 0f, 0f), DataBase.system.abyss_color, true);

							tilee.src_rect_x = old_rect_x;
							dest_rect.X -= this_step * render_size_x;
						}
                    }

                }
            }

            Graphics.SpriteBatch.End();

            // The MaxiTile keeps only the drawn bounds. It is placed at the chunk origin times
            // scale plus the bounds offset, and lifted by the oz remainder.
            if (count > 0 && real_max_clip_rect.Width * real_max_clip_rect.Height > 0)
            {
                int layer = getLayer(((jj - 1) * sizeInTilesY + (real_max_clip_rect.Y + real_max_clip_rect.Height) / tileSize), k);
                clip_rect.X = real_max_clip_rect.X;
                clip_rect.Y = real_max_clip_rect.Y;
                clip_rect.Width = real_max_clip_rect.Width;
                clip_rect.Height = real_max_clip_rect.Height;
				if (DebugSettings.show_mt_border)
				{
					clip_rect.Width -= 2;
					clip_rect.Height -= 2;
					mt_grid_region.X++;
					mt_grid_region.Y++;
				}
                Point destination = new Point((int)(mt_grid_region.X * scale + clip_rect.X), (int)((mt_grid_region.Y - oz) * scale) + clip_rect.Y);

				tile = MaxiTile.Create(alt_graphic, destination.X, destination.Y, layer, clip_rect, isAnimated ? new Point(render_size_x, 0) : Point.Zero, viewport, 0f);
				tile.has_shadow = areAnyShadows;
                tile.translucency = has_any_transparency;

            }
            else return null;

            if (DebugSettings.debug_maxitiles)
            {
                Graphics.SetRenderTarget(null);

                tile.bitmap.save(String.Format("Debug/{0}_{1}_{2}", ii, jj, k));
			}
			return tile;
		}
        
        /// <summary>
        /// Bakes the water of world chunk (ii, jj) with water_steps frames side by side, using
        /// water_map values as indices into water_tile. Cells outside the map, including row and
        /// column 0, count as tile 10 so edges stay covered. The chunk gets the current tint and
        /// visibility.
        /// </summary>
        MaxiTile CreateWaterMaxiTile(int ii, int jj)
        {
            MaxiTile tile = null;
            Rectangle mt_grid_region = new Rectangle(ii * view_size_x, jj * view_size_y, view_size_x, view_size_y);
            Rectangle clip_rect = new Rectangle(0, 0, render_size_x, render_size_y);
            int count = 0;

            Rectangle dest_rect = new Rectangle();
            int ox = mt_grid_region.X, oy = mt_grid_region.Y;
            // Same row/remainder split as CreateMaxiTile, but driven by the fractional water
            // level.
            int i_offset = (int)((WaterSettings.float_water_z * GraphicSettings.tileDepth) / tileSize);
            int oz = (int)(WaterSettings.float_water_z * GraphicSettings.tileDepth - i_offset * tileSize);

            int first_i = mt_grid_region.X / tileSize;
            int last_i = first_i + sizeInTilesX;
            int first_j = mt_grid_region.Y / tileSize + i_offset;
            int last_j = first_j + sizeInTilesY;

            bool areAnyBlanks = false;
            int anim = 0;
            for (int i = first_i; i < last_i; i++)
            {
                for (int j = first_j; j < last_j; j++)
                {
                    bool is_valid = i > 0 && i < map_data.size_x && j > 0 && j < map_data.size_y;
                    if (!is_valid || water_map[i, j] != 0)
                        anim++; 

                    areAnyBlanks |= !is_valid;
                }
            }
            if (anim == 0)
                return null;

            RenderTarget2D alt_graphic;
            int split = WaterSettings.water_steps;
            bool animated_tile = split > 1;
             
            alt_graphic = Graphics.pool_rendertarget(render_size_x * split, render_size_y, DepthFormat.None, "TILEMW", false);

            Graphics.SetRenderTarget(alt_graphic);
            Graphics.Device.Clear(Color.Transparent);

            // Opaque blending is used unless the editor needs to see cells outside the map. Those
            // get a dark grey fill and alpha blending.
            if (areAnyBlanks && editor_mode)
                Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            else
                Graphics.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
            
            Rectangle real_max_clip_rect = new Rectangle(render_size_x, render_size_y, -render_size_x, -render_size_y);

            for (int i = first_i; i < last_i; i++)
            {
                for (int j = first_j; j < last_j; j++)
                {
                    bool is_valid = i > 0 && i < map_data.size_x && j > 0 && j < map_data.size_y;

                    int ti = 10;
                    if (is_valid)
                        ti = water_map[i, j];

                    if (ti > 0)
                    {
                        Tile tilee = water_tile[ti];
                        if (tilee != null)
                        {
                            dest_rect.Width = destination_tile_size;
                            dest_rect.Height = (int)(tilee.height * scale);
                            dest_rect.Y = (int)((j * tileSize - oy - i_offset * tileSize) * scale);
                            dest_rect.X = (int)((i * tileSize - ox) * scale);

                            if (dest_rect.X > mt_grid_region.Width || dest_rect.X < -dest_rect.Width ||
                                dest_rect.Y > mt_grid_region.Height || dest_rect.Y < -dest_rect.Height)
                            {
                                continue;
                            }
                            // One random start frame is picked per cell. Applying it to the tile
                            // marked by the comment below puts neighbouring cells out of phase.
                            int random_step = GM.rand(split);

                            for (int this_step = 0; this_step < split; this_step++)
                            {
                                dest_rect.X += this_step * render_size_x;

                                int old_rect_x = tilee.src_rect_x;
                                
                                int this_this_step = this_step;
                                if (old_rect_x == 32 && tilee.src_rect_y == 96) //water
                                    this_this_step = (random_step + this_this_step) % split;

                                tilee.src_rect_x += this_this_step * tilee.animation_off.X;
                                count++;

                                if (this_step == 0)
                                {
                                    //realiza um unionrect mas sem a condição de Width e Height ser diferente de zero
                                    int maxx_test = real_max_clip_rect.Right;
                                    int maxy_test = real_max_clip_rect.Bottom;
                                    real_max_clip_rect.X = Math.Max(Math.Min(real_max_clip_rect.X, dest_rect.X), 0);
                                    real_max_clip_rect.Y = Math.Max(Math.Min(real_max_clip_rect.Y, dest_rect.Y), 0);
                                    real_max_clip_rect.Width = Math.Min(Math.Max(maxx_test, dest_rect.Right), render_size_x) - real_max_clip_rect.X;
                                    real_max_clip_rect.Height = Math.Min(Math.Max(maxy_test, dest_rect.Bottom), render_size_y) - real_max_clip_rect.Y;
                                }

                                if (!is_valid && editor_mode)
                                    Graphics.SpriteBatch.Draw(Graphics.mono, dest_rect, Color.DarkGray);

                                //drawing the tiles
                                if (tilee.bitmap != null && tilee.bitmap.has_texture)
                                    Graphics.SpriteBatch.Draw((Texture2D)tilee.bitmap, dest_rect, (Rectangle)tilee.src_rect, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0.1f);

                                tilee.src_rect_x = old_rect_x;
                                dest_rect.X -= this_step * render_size_x;
                            }
                        }
                    }
                }
            }


            if (DebugSettings.debug_maxitiles || DebugSettings.debug_water_maxitiles)
            {
                for (int bia = 0; bia < split; bia++)
                {
                    string msg = String.Format("i:{0} j:{1}", ii, jj);
                    Vector2 msg_size = Font.default_spritefont.MeasureString(msg);
                    Vector2 pos = new Vector2(real_max_clip_rect.Center.X + bia * render_size_x, real_max_clip_rect.Center.Y) - msg_size / 2;
                    Graphics.SpriteBatch.DrawString(Font.default_spritefont, msg, pos, Color.White);
                }
            }

            Graphics.SpriteBatch.End();
            
            if (count > 0 && real_max_clip_rect.Width * real_max_clip_rect.Height > 0)
            {
                int layer = getLayer(((jj - 1) * sizeInTilesY + (real_max_clip_rect.Y + real_max_clip_rect.Height) / tileSize), WaterSettings.water_z);
                clip_rect.X = real_max_clip_rect.X;
                clip_rect.Y = real_max_clip_rect.Y;
                clip_rect.Width = real_max_clip_rect.Width;
                clip_rect.Height = real_max_clip_rect.Height;
                if (DebugSettings.show_mt_border)
                {
                    clip_rect.Width -= 2;
                    clip_rect.Height -= 2;
                    mt_grid_region.X++;
                    mt_grid_region.Y++;
                }
                Point destination = new Point((int)(mt_grid_region.X * scale + clip_rect.X), (int)((mt_grid_region.Y - oz) * scale) + clip_rect.Y);

                // Base depth offset for water. refresh_water_tiles_pos adds the fractional level
                // on top of the same 0.125 / 255.
                float dz = 0.125f / 255;
                tile = MaxiTile.Create(alt_graphic, destination.X, destination.Y, layer, clip_rect, animated_tile ? new Point(render_size_x, 0) : Point.Zero, viewport, dz, true);

            }
            else return null;

            if (DebugSettings.debug_water_maxitiles)
            {
                Graphics.SetRenderTarget(null);

                tile.bitmap.save(String.Format("Debug/w_{0}_{1}_water", ii, jj));
            }

            tile.color = new PELRILOR.Base.Color(water_current_xcolor);
            tile.visible = _show_water;
            return tile;
        }

		/// <summary>
		/// Finds the world chunk for slot 0 with the same floor division as update_tile_grid, then
		/// builds every grid slot.
		/// </summary>
		void InitializeGrid(int ox, int oy)
		{
            if (ox < 0)
                lastI = ((ox - destination_tile_size + 1) / destination_tile_size - sizeInTilesX + 1) / sizeInTilesX;
            else
                lastI = ox / (destination_tile_size * sizeInTilesX);
            if (oy < 0)
                lastJ = ((oy - destination_tile_size + 1) / destination_tile_size - sizeInTilesY + 1) / sizeInTilesY;
            else
                lastJ = oy / (destination_tile_size * sizeInTilesY);

            for (int i = 0; i < MTsizex; i++)
			{
				for (int j = 0; j < MTsizey; j++)
				{
                    CreateMaxiTiles(i, j, i + lastI, j + lastJ);
				}
			}
		}
        /// <summary>
        /// Frees every chunk and empties both matrices. The queue is dropped because its entries
        /// name slots of the old grid.
        /// </summary>
        void DisposeGrid()
        {
            foreach (var item in MaxiTiles.with_indices)
            {
                item.value.dispose();
            }
            foreach (var item in WaterMaxiTiles)
            {
                item.dispose();
            }
            MaxiTiles.Clear();
            WaterMaxiTiles.Clear();

            invalidatedMaxiTiles.Clear();
        }


		/// <summary>
		/// Called when newJ is lastJ - 1. The bottom row is freed, everything moves down one row in
		/// descending order so nothing is overwritten before it moves, and row 0 is rebuilt for
		/// world row newJ. Water follows only when drawWater is set.
		/// </summary>
		void ShiftGridDown(int newI, int newJ)
		{
            //Disposes unused column
            foreach (var item in MaxiTiles.with_indices.Where(item => item.y == MTsizey - 1).ToArray())
            {
                if (item.value != null)
                    item.value.dispose();
                MaxiTiles[item.x, item.y, item.z] = null;
            }
            if (drawWater)
                foreach (var item in WaterMaxiTiles.with_indices.Where(item => item.y == MTsizey - 1).ToArray())
                {
                    if (item.value != null)
                        item.value.dispose();
                    WaterMaxiTiles[item.x, item.y] = null;
                }
			//Shifts everything down
            foreach (var item in MaxiTiles.with_indices.OrderByDescending( t => t.y).ToArray())
            {
                MaxiTiles[item.x, item.y + 1, item.z] = item.value;
                MaxiTiles[item.x, item.y, item.z] = null;
			}
            if(drawWater)
                foreach (var item in WaterMaxiTiles.with_indices.OrderByDescending(t => t.y).ToArray())
                {
                    WaterMaxiTiles[item.x, item.y + 1] = item.value;
                    WaterMaxiTiles[item.x, item.y] = null;
                }
			//Creates a unused column
            int j = 0;
            for (int i = 0; i < MTsizex; i++)
			{
                CreateMaxiTiles(i, j, i + newI, j + newJ);
			}
		}
		/// <summary>
		/// Called when newJ is lastJ + 1. Row 0 is freed, everything moves up one row in ascending
		/// order, and the last row is rebuilt for world row newJ + MTsizey - 1.
		/// </summary>
		void ShiftGridUp(int newI, int newJ)
		{
			//Disposes unused column
            foreach (var item in MaxiTiles.with_indices.Where(item => item.y == 0).ToArray())
            {
                if (item.value != null)
                    item.value.dispose();
                MaxiTiles[item.x, item.y, item.z] = null;
			}
            if (drawWater)
                foreach (var item in WaterMaxiTiles.with_indices.Where(item => item.y == 0).ToArray())
                {
                    if (item.value != null)
                        item.value.dispose();
                    WaterMaxiTiles[item.x, item.y] = null;
                }
			//Shifts everything up
            foreach (var item in MaxiTiles.with_indices.OrderBy(t => t.y).ToArray())
            {
                MaxiTiles[item.x, item.y - 1, item.z] = item.value;
                MaxiTiles[item.x, item.y, item.z] = null;
			}
            if (drawWater)
                foreach (var item in WaterMaxiTiles.with_indices.OrderBy(t => t.y).ToArray())
                {
                    WaterMaxiTiles[item.x, item.y - 1] = item.value;
                    WaterMaxiTiles[item.x, item.y] = null;
                }

			//Creates a unused column
			int j = MTsizey - 1;
            for (int i = 0; i < MTsizex; i++)
			{
                CreateMaxiTiles(i, j, i + newI, j + newJ);
			}
		}
		/// <summary>
		/// Called when newI is lastI - 1. The last column is freed, everything moves right in
		/// descending x order, and column 0 is rebuilt.
		/// </summary>
		void ShiftGridRight(int newI, int newJ)
		{
			//Disposes unused column
            foreach (var item in MaxiTiles.with_indices.Where(item => item.x == MTsizex - 1).ToArray())
            {
                if (item.value != null)
                    item.value.dispose();
                MaxiTiles[item.x, item.y, item.z] = null;
			}
            if(drawWater)
                foreach (var item in WaterMaxiTiles.with_indices.Where(item => item.x == MTsizex - 1).ToArray())
                {
                    if (item.value != null)
                        item.value.dispose();
                    WaterMaxiTiles[item.x, item.y] = null;
                }

			//Shifts everything right
            foreach (var item in MaxiTiles.with_indices.OrderByDescending(t => t.x).ToArray())
            {
                MaxiTiles[item.x + 1, item.y, item.z] = item.value;
                MaxiTiles[item.x, item.y, item.z] = null;
			}
            if (drawWater)
                foreach (var item in WaterMaxiTiles.with_indices.OrderByDescending(t => t.x).ToArray())
                {
                    WaterMaxiTiles[item.x + 1, item.y] = item.value;
                    WaterMaxiTiles[item.x, item.y] = null;
                }

			//Creates a unused column
			int i = 0;
            for (int j = 0; j < MTsizey; j++)
			{
                CreateMaxiTiles(i, j, i + newI, j + newJ);
			}
		}
		/// <summary>
		/// Called when newI is lastI + 1. Column 0 is freed, everything moves left in ascending x
		/// order, and the last column is rebuilt for world column newI + MTsizex - 1.
		/// </summary>
		void ShiftGridLeft(int newI, int newJ)
		{
            //Disposes unused column
            foreach (var item in MaxiTiles.with_indices.Where(item => item.x == 0).ToArray())
            {
                if (item.value != null)
                    item.value.dispose();
                MaxiTiles[item.x, item.y, item.z] = null;
            }
            if(drawWater)
                foreach (var item in WaterMaxiTiles.with_indices.Where(item => item.x == 0).ToArray())
                {
                    if (item.value != null)
                        item.value.dispose();
                    WaterMaxiTiles[item.x, item.y] = null;
                }
			//Shifts everything left

            foreach (var item in MaxiTiles.with_indices.OrderBy(t => t.x).ToArray())
            {
                MaxiTiles[item.x - 1, item.y, item.z] = item.value;
                MaxiTiles[item.x, item.y, item.z] = null;
			}
            if (drawWater)
                foreach (var item in WaterMaxiTiles.with_indices.OrderBy(t => t.x).ToArray())
                {
                    WaterMaxiTiles[item.x - 1, item.y] = item.value;
                    WaterMaxiTiles[item.x, item.y] = null;
                }

			//Creates a unused column
			int i = MTsizex - 1;
            for (int j = 0; j < MTsizey; j++)
			{
                CreateMaxiTiles(i, j, i + newI, j + newJ);
			}
		}


        /// <summary>
        /// Draw layer comes from z alone; y is ignored.
        /// </summary>
        int getLayer(int y, int z)
        {
            return z;
        }

        /// <summary>
        /// Desenha o autotile no renderTarget atual, e trata ele como de tamanho (tileSize, tileSize)
        /// </summary>
        public static Tile drawAutotile(Texture2D tile, int dX, int dY, int layer, uint wall_id, Rectangle source, uint tilemapVariant, Point animatedOff, uint mapValue)
        {
            // Bakes one autotile variant into a pooled 32-pixel target, three frames wide when
            // animatedOff is nonzero. The Tile gets a fixed 32-pixel frame step. The bake ends on
            // the null render target, which callers must restore.
            if (source.Height <= 0)
                return null;

            int split = 1;
            RenderTarget2D alt_graphic;
            int source_tile_size_h = tileSize;
            if (animatedOff != Point.Zero)
            {
                split = 3;
                alt_graphic = Graphics.pool_rendertarget(tileSize * 3, source_tile_size_h, DepthFormat.None, "TILEA", false);
            }
            else
                alt_graphic = Graphics.pool_rendertarget(tileSize, source_tile_size_h, DepthFormat.None, "TILEA", false);

            Graphics.SetRenderTarget(alt_graphic);
            Graphics.Device.Clear(Color.Transparent);
            
            Graphics.SpriteBatch.Begin();

            drawAutoTileToGraphicTarget(split, tile, layer, source, tilemapVariant, animatedOff, 0, 0);
            Graphics.SpriteBatch.End();
            Graphics.SetRenderTarget(null);
            
            
            source = new Rectangle(0, 0, tileSize, source_tile_size_h);

            Tile t = Tile.Create((Texture2D)alt_graphic, dX, dY, layer, wall_id, source, animatedOff == Point.Zero ? Point.Zero : new Point(32, 0), true, fake_viewport);

            return t;
        }

		/// <summary>
		/// Draws a tile from four 16-pixel quarters, placed top-left, top-right, bottom-left and
		/// bottom-right. The table comes from the source shape: width twice the height, height/3
		/// equal to width/2 (64 by 96), or square, where the variant is capped at 15. A square 64
		/// by 64 source gives 16 by 16 quarters. Each animation frame is drawn tileSize further
		/// right.
		/// </summary>
		public static void drawAutoTileToGraphicTarget(int nsteps, Texture2D tile, int layer, Rectangle source, uint tilemapVariant, Point animatedOff, int ox, int oy)
		{

			int tile_source_width = 16;
			int tile_source_height = 16;
			
			short[] rectanglesToDraw;
			int source_tile_height = tileSize; 
			if (source.Width == 2 * source.Height)
				rectanglesToDraw = rectanglesDoubleWidth[tilemapVariant];
			else if (source.Height / 3 == source.Width / 2)
				rectanglesToDraw = rectanglesThreeTwo[tilemapVariant];
			else
			{
				rectanglesToDraw = rectanglesSquare[(int)Math.Min(tilemapVariant, 15)];
				source_tile_height = source.Height / 2;
				tile_source_height = source_tile_height / 2;
			}
            
			Rectangle destination = new Rectangle(0, 0, tileSize / 2, source_tile_height / 2);
			
			Rectangle s = new Rectangle(0, 0, tile_source_width, tile_source_height);


			for (int bz = 0; bz < nsteps; bz++)
			for (int a = 0; a < 4; a++)
			{
                if (tile != null)
				{
					// A cell number n reads column (n - 1) % 4 and row (n - 1) / 4 of the source.
					// n = 6 reads offset (16, 16).
					s.X = source.X + (animatedOff.X*bz) + (((rectanglesToDraw[a]) - 1) % 4) * tile_source_width;
					s.Y = source.Y + (animatedOff.Y*bz) + (((rectanglesToDraw[a]) - 1) / 4) * tile_source_height;
					destination.X = ox + (a % 2) * destination.Width + tileSize * bz;
					destination.Y = oy + (a / 2) * destination.Height;

					Graphics.SpriteBatch.Draw(tile, destination, s, Color.White, 0f, Vector2.Zero, SpriteEffects.None, layer / 500f);
				}
			}
			
		}

        /// <summary>
        /// Rows of cell numbers, indexed directly by the variant. Rows of four fill a 32 by 32
        /// tile, and rows of six fill a 32 by 48 tile. Decoding works as in
        /// drawAutoTileToGraphicTarget.
        /// </summary>
        static short[][] rectanglesTable = new short[][]{
                    new short[]{ 19, 18, 15, 14, }, 
                    new short[]{ 03, 18, 15, 14, },
                    new short[]{ 19 ,04 ,15 ,14, }, 
                    new short[]{ 03, 04, 15 ,14, },
                    new short[]{ 19, 18, 15, 08 },  
                    new short[]{ 03, 18, 15, 08 }, 
                    new short[]{ 19, 04, 15, 08 }, 
                    new short[]{ 03, 04, 15, 08 },
                    new short[]{ 19, 18, 07, 14 }, 
                    new short[]{ 03, 18, 07, 14 }, 
                    new short[]{ 19, 04, 07, 14 }, 
                    new short[]{ 01, 02, 13, 14 },
                    new short[]{ 19, 18, 07, 08 }, 
                    new short[]{ 03, 18, 07, 08 }, 
                    new short[]{ 19, 04, 07, 08 }, 
                    new short[]{ 03, 04, 07, 08 }, 
                    new short[]{ 17, 18, 13, 14 }, 
                    new short[]{ 17, 04, 13, 14 }, 
                    new short[]{ 17, 18, 13, 08 },
                    new short[]{ 17, 04, 13, 08 }, 
                    new short[]{ 11, 10, 15, 14 }, 
                    new short[]{ 11, 10, 15, 08 }, 
                    new short[]{ 11, 10, 07, 14 }, 
                    new short[]{ 11, 10, 07, 08 },
                    new short[]{ 19, 20, 15, 16 }, 
                    new short[]{ 19, 12, 07, 16 }, 
                    new short[]{ 03, 12, 15, 16 }, 
                    new short[]{ 03, 20, 07, 16 }, 
                    new short[]{ 19, 18, 15, 14, 23, 22 }, 
                    new short[]{ 03, 18, 15, 14, 23, 22 },
                    new short[]{ 19 ,04 ,15 ,14, 23, 22 }, 
                    new short[]{ 03, 04, 15 ,14, 23, 22 },
                    new short[]{ 17, 20, 13, 16 }, 
                    new short[]{ 11, 10, 15, 14, 23, 22 },
                    new short[]{ 09, 10, 13, 14 }, 
                    new short[]{ 09, 10, 13, 08 },
                    new short[]{ 11, 12, 15, 16 }, 
                    new short[]{ 11, 12, 07, 16 }, 
                    new short[]{ 19, 20, 15, 16, 23, 24 }, 
                    new short[]{ 03, 20, 15, 16, 23, 24 }, 
                    new short[]{ 17, 18, 13, 14 , 21, 22}, 
                    new short[]{ 17, 04, 13, 14 , 21, 22}, 
                    new short[]{ 09, 12, 13, 16 },
                    new short[]{ 09, 10, 13, 14, 21, 22 },
                    new short[]{ 17, 20, 13, 16, 21, 24 },
                    new short[]{ 11, 12, 15, 16 ,23, 24 },
                    new short[]{ 09, 12, 13, 16, 21, 24 },
        };
        
        /// <summary>
        /// Desenha o autotile no renderTarget atual, e trata ele como de tamanho (tileSize, tileSize)
        /// </summary>
        public static Tile drawAutotileTable(Texture2D tile, int dX, int dY, int layer, uint wall_id, Rectangle source, uint tilemapVariant, Point animatedOff, uint mapValue)
        {
            // Bakes one rectanglesTable row: 32 by 32 for four-cell rows, 32 by 48 for six-cell
            // rows. Only one frame is drawn, and animatedOff is passed to the Tile unchanged.
            Tile result = null; 
            short[] rectanglesToDraw = rectanglesTable[tilemapVariant];

            RenderTarget2D alt_graphic = null;
            
            if (rectanglesToDraw.Length == 4)
            {
                alt_graphic = Graphics.pool_rendertarget(tileSize, tileSize, DepthFormat.None, "TILEAT", false);

                Graphics.SetRenderTarget(alt_graphic);
                Graphics.Device.Clear(Color.Transparent);

                Graphics.SpriteBatch.Begin();
                drawAutotileTableToGraphicTarget(tile, layer, source, rectanglesToDraw, 0, 0);

                Graphics.SpriteBatch.End();
                Graphics.SetRenderTarget(null);
                
                source = new Rectangle(0, 0, tileSize, tileSize);

                result = Tile.Create((Texture2D)alt_graphic, dX, dY, layer, wall_id, source, animatedOff, true, fake_viewport);
                return result;
            }
            else
            {
                alt_graphic = Graphics.pool_rendertarget(tileSize, tileSize * 3 / 2, DepthFormat.None, "TILEAT", false);

                Graphics.SetRenderTarget(alt_graphic);
                Graphics.Device.Clear(Color.Transparent);

                Graphics.SpriteBatch.Begin();

                drawAutotileTableToGraphicTarget(tile, layer, source, rectanglesToDraw, 0, 0);
                Graphics.SpriteBatch.End();
                Graphics.SetRenderTarget(null);

                source = new Rectangle(0, 0, tileSize, tileSize * 3 / 2);

                result = Tile.Create((Texture2D)alt_graphic, dX, dY, layer, wall_id, source, animatedOff, true, fake_viewport);

                return result;                
            }
        }
        public static void drawAutotileTableToGraphicTarget(Texture2D tile,  int layer, Rectangle source, short[] rectanglesToDraw, int ox, int oy)
        {

            int source_tile_width = 16;
            int source_tile_height = 16;
            
            Rectangle destination = new Rectangle(0, 0, tileSize / 2, tileSize / 2);

            Rectangle s = new Rectangle(0, 0, source_tile_width, source_tile_height);

            if (rectanglesToDraw.Length == 4)
            {
                for (int a = 0; a < 4; a++)
                {
                    s.X = source.X + (((rectanglesToDraw[a]) - 1) % 4) * source_tile_width;
                    s.Y = source.Y + (((rectanglesToDraw[a]) - 1) / 4) * source_tile_height;
                    destination.X = ox + (a % 2) * destination.Width;
                    destination.Y = oy + (a / 2) * destination.Height;

                    Graphics.SpriteBatch.Draw(tile, destination, s, Color.White, 0f, Vector2.Zero, SpriteEffects.None, layer / 500f);
                }
                return;
            }

            // In six-cell rows, pairs 0, 1 and 2 land at y 0, 16 and 24, so the last pair covers
            // the lower 8 pixels of the middle pair. Its slightly higher depth (a / 6000) keeps it
            // in front.
            source_tile_height = 16;
            s = new Rectangle(0, 0, source_tile_width, source_tile_height);

            for (int a = 0; a < 6; a++)
            {
                s.X = source.X + (((rectanglesToDraw[a]) - 1) % 4) * source_tile_width;
                s.Y = source.Y + (((rectanglesToDraw[a]) - 1) / 4) * source_tile_height;
                destination.X = ox + (a % 2) * destination.Width;

                switch (a / 2)
                {
                    case 0: destination.Y = oy; break;
                    case 1: destination.Y = oy + destination.Height; break;
                    case 2: destination.Y = oy + 3*destination.Height / 2; break;
                    default:break;
                }
                
                Graphics.SpriteBatch.Draw(tile, destination, s, Color.White, 0f, Vector2.Zero, SpriteEffects.None, layer / 500f + a / 6000f);
            }
        }

		/// <summary>
		/// Does nothing until chunks exist. After that it clears everything, so the next update
		/// rebuilds all Tiles and chunks.
		/// </summary>
		public void refresh()
		{
            if (MaxiTiles == null)
				return;
			clear();
		}

        /// <summary>
        /// Queues a water chunk rebake for the cell, with water_z setting the row offset. change[2]
        /// is read but ignored. Cells outside the map are dropped.
        /// </summary>
        public void process_water_change(int[] change)
        {             
            int z = change[2];
            
            int i = change[0];
            int j = change[1];

            if (i < 0 || j < 0 || i >= _map_data.size_x || j >= _map_data.size_y)
                return;
            
            onCellTileChanged(i, j, WaterSettings.water_z, true);
        }

        /// <summary>
        /// Rebuilds the Tile of one edited cell and queues its chunk. It writes tiles and the queue
        /// without locking, sharing both with update. The cell is rebuilt only on the top layer, or
        /// when the cell above is empty or see-through. A see-through case also re-runs for the
        /// layer above.
        /// </summary>
        public void process_tile_change_threadunsafe(int[] change)
        {
            if (tiles == null)
                return;
            int i = change[0];
            int j = change[1];
            int z = change[2];

            if (i < 0 || j < 0 || i >= _map_data.size_x || j >= _map_data.size_y)
                return;

            if (z < 0 || z > map_data.size_z - 1)
                return;

            bool any_transparency = false;

            // any_transparency is assigned only when both earlier tests fail, because || stops at
            // the first true term.
            if (z == map_data.size_z - 1 || tile_above(i, j, z) == 0 || (any_transparency = is_wall_above_transparent(i, j, z)))
            {
                if (tiles[i, j, z] != null)
                    tiles[i, j, z].dispose();
                tiles[i, j, z] = SetTile(i, j, z, _map_data[i, j, z], false);
                onCellTileChanged(i, j, z);

                if (any_transparency)
                {
                    process_tile_change_threadunsafe(new int[] { i, j, z + 1 });
                }
            }

            // processando paredes
            if (process_walls(i, j, z, true))
            {
                onCellTileChanged(i, j, z - 1);
            }
        }

        /// <summary>
        /// Converts a cell to its world chunk and grid slot, and queues the slot unless the same
        /// slot and z are already waiting. With 16 cells per chunk, x = 40 gives ii = 2, and lastI
        /// = 1 gives slot 1. Rows shift by the layer's tileDepth offset, and water entries use
        /// -999.
        /// </summary>
        void onCellTileChanged(int x, int y, int z, bool water = false)
        {
            int i_offset = (z * GraphicSettings.tileDepth / tileSize);

            int ii = x * 32 / (tileSize * sizeInTilesX);
            int jj = (y - i_offset) * 32 / (tileSize * sizeInTilesY);
            int i = ii - lastI;
            int j = jj - lastJ;

            if (water)
                z = -999;

            int[] new_update = new int[] { i, j, z, ii, jj, z };
            if (!invalidatedMaxiTiles.Any(pp => pp[0] == new_update[0] && pp[1] == new_update[1] && pp[2] == new_update[2]))
                invalidatedMaxiTiles.Enqueue(new_update);
        }

        /// <summary>
        /// True when the tile above is transparent, or the cell in front is filled while the cell
        /// in front one layer up is empty.
        /// </summary>
        private bool is_wall_above_transparent(int i, int j, int z)
        {
            return tileatlas[_map_data[i, j, z + 1] / 48].transparent || (_map_data[i, j + 1, z] != 0 && _map_data[i, j + 1, z + 1] == 0);
        }
        /// <summary>
        /// Rebuilds wall faces around cell (i, j, z) and returns true when it rebuilt something.
        /// Cells in the last row or column are skipped. An empty cell rebuilds what its removal
        /// uncovers. With propagate set, neighbours behind it are processed too.
        /// </summary>
        private bool process_walls(int i, int j, int z, bool propagate = false)
        {
            if (j >= tiles.size_y - 1)
                return false;
            if (i >= tiles.size_x - 1)
                return false;
            uint v = _map_data[i, j, z];
            if (v == 0)
            {
                if (z == 0)
                {
                    Tile lost_tile = tiles[i, j + 1, z];
                    if (lost_tile != null)
                        lost_tile.dispose();
                    tiles[i, j + 1, z] = SetTile(i, j + 1, z, _map_data[i, j + 1, z], false);
                    return true;
                }
                Tile lost_tile2 = tiles[i, j, z - 1];
                if (lost_tile2 != null)
                    lost_tile2.dispose();
                tiles[i, j, z - 1] = SetTile(i, j, z - 1, _map_data[i, j, z - 1], false);
                if (propagate)
                {
                    if (j > 0 && _map_data[i, j - 1, z] != 0)
                    {
                        Tile lost_tile3 = tiles[i, j - 1, z - 1];
                        if (lost_tile3 != null)
                            lost_tile3.dispose();
                        tiles[i, j - 1, z - 1] = SetTile(i, j - 1, z - 1, _map_data[i, j - 1, z - 1], false);
                        process_walls(i, j - 1, z);
                    }

                    if (z < _map_data.size_z - 1 && _map_data[i, j - 1, z + 1] != 0)
                    {
                        process_walls(i, j - 1, z + 1);
                    }
                    if (z > 0 && _map_data[i, j - 1, z - 1] != 0)
                    {
                        process_walls(i, j - 1, z - 1);
                    }
                }
                return true;
            }
            uint next_autotile_wall_id = 0;
            // An opaque wall in front hides this face entirely. A transparent one records its wall
            // id so an identical wall continuing forward is skipped below.
            if (j < _map_data.size_y - 1 && _map_data[i, j + 1, z] != 0)
            {
                var info = DataBase.tiles[_map_data[i, j + 1, z] / 48];
                var def_info = DataBase.tiles[info.wall_id];

                if (!def_info.transparent)
                    return false;

                next_autotile_wall_id = info.wall_id;
            }

            uint t = v / 48;
            if (t >= tileatlas.Count)
                return false;
            Tile source_check = tileatlas[t];
            // Face key is the atlas wall_tile_id * 48 plus the wall variant. A key of 0 means no
            // face.
            uint new_val = source_check.wall_tile_id * 48 + wall_data[i, j, z];
            if (new_val == 0)
                return false;

            if (next_autotile_wall_id > 0 && next_autotile_wall_id == source_check.wall_tile_id)
                return false;

            // On the ground layer, faces are drawn only outdoors, as deep walls in the front cell.
            // The front chunk is queued only when j + 1 starts a chunk row: with 16 cells per
            // chunk, j = 15 queues row 16.
            if (z == 0)
            {
                if (!outside) return false;
                if (tiles[i, j + 1, 0] != null)
                    tiles[i, j + 1, 0].dispose();
                tiles[i, j + 1, 0] = SetTile(i, j + 1, 0, new_val, true, true);
                if ((j + 1) % sizeInTilesY == 0)
                    onCellTileChanged(i, j + 1, 0);
            }
            else if (source_check.transparent || (tile_front_below(i, j, z) != 0 && is_tranparent(tile_front(i, j, z))))
            {
                // When the front is see-through, the face is added as layer 5 on an existing Tile
                // below, so that Tile stays visible behind it.
                if (tiles[i, j, z - 1] == null)
                    tiles[i, j, z - 1] = SetTile(i, j, z - 1, new_val, true);
                else
                    tiles[i, j, z - 1].set_layer(5, SetTile(i, j, z - 1, new_val, true));
            }
            else
            {
                // Opaque case: the Tile below is replaced by the face. With propagate set,
                // processing continues one layer down if the cell in front-left is filled.
                if (tiles[i, j, z - 1] != null)
                    tiles[i, j, z - 1].dispose();
                tiles[i, j, z - 1] = SetTile(i, j, z - 1, new_val, true);
                if (propagate && z > 0 && _map_data[i, j -1, z - 1] != 0)
                {
                    process_walls(i, j, z - 1);
                }
            }
            return true;
        }



        /// <summary>
        /// Neighbour reads from _map_data for the cell in front one layer down, the cell in front,
        /// and the cell above. They go straight to the indexer, so callers keep j + 1 and z ± 1
        /// inside the map.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private uint tile_front_below(int i, int j, int z)
        {
            return _map_data[i, j + 1, z - 1];
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private uint tile_front(int i, int j, int z)
        {
            return _map_data[i, j + 1, z];
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private uint tile_above(int i, int j, int z)
        {
            return _map_data[i, j, z + 1];
        }

        /// <summary>
        /// Sixteen cell-number rows for square sources. drawAutoTileToGraphicTarget caps the
        /// variant at 15 before indexing.
        /// </summary>
        static Int16[][] rectanglesSquare = new short[][]{
                new short[]{11,10,07,06,},
                new short[]{09,10,05,06,},
                new short[]{03,02,07,06,},
                new short[]{01,02,05,06,},
                new short[]{11,12,07,08},
                new short[]{09,12,05,08},
                new short[]{03,04,07,08},
                new short[]{01,04,05,08},
                new short[]{11,10,15,14},
                new short[]{09,10,13,14},
                new short[]{03,02,15,14},
                new short[]{01,02,13,14},
                new short[]{11,12,15,16},
                new short[]{09,12,13,16},
                new short[]{03,04,15,16},
                new short[]{01,04,13,16},
        };
        /// <summary>
        /// Four rows for sources twice as wide as tall, indexed by the variant without a cap.
        /// </summary>
        static Int16[][] rectanglesDoubleWidth = new short[][]{
                new short[]{03,02,07,06,},
                new short[]{01,02,05,06,},
                new short[]{03,04,07,08},
                new short[]{01,04,05,08},
        };

        /// <summary>
        /// Rows for 3:2 sources, indexed by the variant without a cap. Every row has four cell
        /// numbers, so each tile is 32 pixels square.
        /// </summary>
        static Int16[][] rectanglesThreeTwo = new short[][]{
                new short[]{ 19, 18, 15, 14, }, 
                new short[]{ 03, 18, 15, 14, },
                new short[]{ 19 ,04 ,15 ,14, }, 
                new short[]{ 03, 04, 15 ,14, },
                new short[]{ 19, 18, 15, 08 },  
                new short[]{ 03, 18, 15, 08 }, 
                new short[]{ 19, 04, 15, 08 }, 
                new short[]{ 03, 04, 15, 08 },
                new short[]{ 19, 18, 07, 14 }, 
                new short[]{ 03, 18, 07, 14 }, 
                new short[]{ 19, 04, 07, 14 }, 
                new short[]{ 03, 04, 07, 14 },
                new short[]{ 19, 18, 07, 08 }, 
                new short[]{ 03, 18, 07, 08 }, 
                new short[]{ 19, 04, 07, 08 }, 
                new short[]{ 03, 04, 07, 08 }, 
                new short[]{ 17, 18, 13, 14 }, 
                new short[]{ 17, 04, 13, 14 }, 
                new short[]{ 17, 18, 13, 08 },
                new short[]{ 17, 04, 13, 08 }, 
                new short[]{ 11, 10, 15, 14 }, 
                new short[]{ 11, 10, 15, 08 }, 
                new short[]{ 11, 10, 07, 14 }, 
                new short[]{ 11, 10, 07, 08 },
                new short[]{ 19, 20, 15, 16 }, 
                new short[]{ 19, 20, 07, 16 }, 
                new short[]{ 03, 20, 15, 16 }, 
                new short[]{ 03, 20, 07, 16 }, 
                new short[]{ 19, 18, 23, 22 }, 
                new short[]{ 03, 18, 23, 22 },
                new short[]{ 19 ,04 ,23 ,22 }, 
                new short[]{ 03, 04, 23 ,22 },
                new short[]{ 17, 20, 13, 16 }, 
                new short[]{ 11, 10, 23, 22 },
                new short[]{ 09, 10, 13, 14 }, 
                new short[]{ 09, 10, 13, 08 },
                new short[]{ 11, 12, 15, 16 }, 
                new short[]{ 11, 12, 07, 16 }, 
                new short[]{ 19, 20, 23, 24 }, 
                new short[]{ 03, 20, 23, 24 }, 
                new short[]{ 17, 18, 21, 22 }, 
                new short[]{ 17, 04, 21, 22 }, 
                new short[]{ 09, 12, 13, 16 },
                new short[]{ 09, 10, 21, 22 },
                new short[]{ 17, 20, 21, 24 },
                new short[]{ 11, 12, 23, 24 },
                new short[]{ 09, 12, 21, 24 },
        };
	}
}
