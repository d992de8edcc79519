/*
 * Builds and drives one player's building toolbar. The toolbar has rows of twelve 32-pixel item
 * slots ("lines"), a selection frame, key-hint sprites, a floating item-name label and a tinted
 * world preview of the item to be placed. The constructor calls setup, which creates the hint
 * sprites, the selection frame, the line bitmaps and, for touch interfaces, the hit rectangles.
 * After that, update runs every frame. It follows the player's building_line_cursor and
 * building_window_cursor, re-lays out the lines, and handles touch taps and the mouse wheel.
 * update_building_single_sprite_preview separately rebuilds, moves and tints the placement
 * preview. State is shared with Game_Player (building_original_coords,
 * building_lines_state_changed, last_selected_building_item) and with static flags on InputManager
 * and VirtualGamepad_Hybrid. dispose detaches the drag handler and frees the sprites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Sprites;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace PELRILOR.Windows
{

    public class Building_Sprites_Lines
    {
        #region variabili
        /// <summary>
        /// The value 64 serves three purposes. It is the gap between the player's screen position
        /// and the item-name label. It is also the x of the multi-player cursor cut in the
        /// constructor, and the origin of the 128-pixel arrow sprites.
        /// </summary>
        public const int item_name_delta_y = 64;
        /// <summary>
        /// Selection frame over the chosen slot of the active line. setup_cursor_item replaces it
        /// whenever the selected item instance changes.
        /// </summary>
        public Sprite cursor_item;
        /// <summary>
        /// Marker for the active line. It exists only when there is more than one line and is shown
        /// only while line switching is in progress in the horizontal layout.
        /// </summary>
        public Sprite cursor_line;
        /// <summary>
        /// One sprite per line, indexed by line number. Each bitmap holds up to twelve 32-pixel
        /// slots, which is why it is 384 by 40, or 40 by 384 when vertical. The active line is
        /// drawn at zoom 1 and the others at 0.5.
        /// </summary>
        public Sprite[] line_list;
        public Bitmap selection_frame_item;
        public Bitmap selection_frame_line;
        /// <summary>
        /// Loaded lazily the first time an icon-type item is drawn, either in a slot or in the
        /// preview, and then reused.
        /// </summary>
        private Bitmap iconset_bmp;
        private Viewport viewport;
        public int player_index;
        /// <summary>
        /// When true, only player.current_building_item is shown, in a single slot, instead of the
        /// whole placeable list.
        /// </summary>
        private bool single_slot;
        /// <summary>
        /// Touch hover highlight. update moves it to hover_rect and hides it while that rect is
        /// empty.
        /// </summary>
        private Sprite cursor;
        /// <summary>
        /// Index into rectangles of the area currently held under a finger. update_clicked_sprite
        /// resets it to -1 at the start of each touch pass.
        /// </summary>
        private int _hoverIndex;
        private int last_hover;
        /// <summary>
        /// Area outlined by cursor. update_clicked_sprite sets it only for slot rectangles and
        /// empties it for the arrows.
        /// </summary>
        private Base.Rect hover_rect = new Base.Rect();
        /// <summary>
        /// Line index the sprites were last laid out for. update compares it with
        /// player.building_line_cursor to notice that the active line changed.
        /// </summary>
        public int line_indx;
        private bool _visible;
        private Sprite sprite_current_item_name;
        private InputMode input_being_shown;
        private Sprite sprite_move_horizontal_qw;
        private Sprite sprite_move_vertical_qw;
        private Sprite sprite_cycle_variants_s;
        private Sprite sprite_press_ctrl;
        private Sprite sprite_press_ctrl_shift;
        /// <summary>
        /// Distance in pixels that pushes the bar away from the screen edge. It is added for the
        /// two top corners and subtracted for the two bottom ones.
        /// </summary>
        private int space_y = 30;
        private int dim_width_arrow_vertical = 35;
        private int dim_width_backspritevertical = 48;
        /// <summary>
        /// Touch hit areas in viewport coordinates. Entries 0 and 1 are the previous-line and
        /// next-line arrows. Entries 2 to 13 are the twelve slots of the active line, so slot index
        /// = entry - 2. In the non-hybrid layout, entries 0 and 1 stay Rectangle.Empty and never
        /// match.
        /// </summary>
        private Rectangle[] rectangles = new Rectangle[2 + 6 * 2];
        /// <summary>
        /// Taken from InputManager.hybrid_ui in the constructor. When true, the bar is a column
        /// near the right edge; when false, it is a row in the player's screen corner.
        /// </summary>
        private bool vertical;
        /// <summary>
        /// Ids of touches that went down on a hit area. A release acts as a tap only if its id was
        /// recorded here first.
        /// </summary>
        private List<int> pressed_touches = new List<int>();
        /// <summary>
        /// Viewport of the world-space preview, which is separate from the toolbar's own viewport.
        /// </summary>
        private Viewport viewport_for_preview_sprite;
        private Sprite sprite_arrow_left;
        private Sprite sprite_arrow_right;
        public Sprite building_preview_sprite;
        #endregion
        #region mouse, touch and key virtualing





        /// <summary>
        /// Drag state shared by drag_update and drag_end. started_inside is set once the drag
        /// passes over the bar. started_outside latches when the drag began off the bar or the bar
        /// was hidden; after that the drag is ignored until drag_end clears both flags.
        /// </summary>
        private bool started_inside;
        private bool started_outside;
        private Sprite sprite_zoom_touch;
        private Sprite back_button_sprite;
        private Base.Rect back_button_rect;
        /// <summary>
        /// Rectangle index last used by drag_preview. -2 means no drag preview is active, and -1
        /// means the drag is over the bar but on no slot.
        /// </summary>
        private int last_drag_cursor = -2;
        /// <summary>
        /// Horizontal gap between the vertical-layout hint sprites and the selection frame.
        /// </summary>
        private int additional_hint_sprite_distancey = 12;



        #endregion
        #region proprerties
        public Game_Player player
        {
            // Re-read from GameLogic.players on every access rather than cached.
            get { return GameLogic.players[player_index]; }
        }
        public bool visible
        {
            get { return _visible; }
            // Pushes visibility to the frame, the lines and the hint sprites. The horizontal-move
            // hint stays hidden in single-slot mode, and the variant hint shows only when the
            // current item has variants. Changing the flag does not re-run the line layout, so the
            // half-zoom lines become visible as well.
            set
            {
                _visible = value;
                cursor_item.visible = _visible;
                foreach (Sprite sprite in line_list)
                {
                    sprite.visible = _visible;
                }

                if (sprite_press_ctrl_shift != null)
                    sprite_press_ctrl_shift.visible = _visible;

                if (sprite_move_horizontal_qw != null)
                    sprite_move_horizontal_qw.visible = _visible && !single_slot;

                if (sprite_cycle_variants_s != null)
                    sprite_cycle_variants_s.visible = _visible && calc_can_cycle_variants();

                if (sprite_press_ctrl != null)
                    sprite_press_ctrl.visible = _visible;
                // On touch interfaces, also updates two virtual gamepad buttons. Button 2 takes
                // the result of calc_is_placeabletile, and button 4 is inactive while the bar is
                // hidden or the item has no variants. The null check matters because
                // calc_is_placeabletile reads current_building_item directly.
                if (InputManager.touch_friendly_ui && player.current_building_item != null)
                {

                    VirtualGamepad_Hybrid.button_op_notactive[2] = calc_is_placeabletile();
                    VirtualGamepad_Hybrid.button_op_notactive[4] = !_visible || !calc_can_cycle_variants();
                }
            }
        }
        #endregion
        #region constructor
        /// <summary>
        /// Construction order matters. The building flag and layout are set first, setup then
        /// creates every toolbar sprite, and only then is the hover cursor built. Registering the
        /// drag handler last means drag callbacks find line_list already filled.
        /// </summary>
        public Building_Sprites_Lines(int player_index, int line_num, Viewport viewport, bool single_slot, Viewport viewport_for_preview_sprite)
        {
            InputManager.building_active = true;
            vertical = InputManager.hybrid_ui;
            this.viewport_for_preview_sprite = viewport_for_preview_sprite;
            this.viewport = viewport;
            this.player_index = player_index;
            this.single_slot = single_slot;
            _visible = true;
            // The array is only sized here. create_all_lines, or the single-slot branch of setup,
            // fills the entries.
            line_list = new Sprite[line_num];
            setup();
            cursor = Sprite.Create();
            cursor.z = 200;
            cursor.bitmap = new Bitmap(32, 32);
            // With several players, each player's cursor is cut from a different 32-pixel row (y =
            // player_index * 32) at x 64 of the back graphic. A single player uses row 1 at x 0.
            if (GameLogic.players.Length > 1)
                cursor.bitmap.blt(0, 0, GraphicCache.system(GameLogic.get_back_filename()), new Base.Rect(item_name_delta_y, player_index * 32, 32, 32));
            else
                cursor.bitmap.blt(0, 0, GraphicCache.system(GameLogic.get_back_filename()), new Base.Rect(0, 1 * 32, 32, 32));
            cursor.visible = false;
            cursor.viewport = this.viewport;


            #region mouse and touch virtualing


            // Only player 0 registers touch dragging, which matches select_item and
            // update_clicked_sprite writing to GameLogic.players[0].
            if (player_index == 0)
                InputManager.AddHandler(new DragOperation(drag_update, drag_end), this);
            #endregion
        }


        #region iniatilaize sprites
        /// <summary>
        /// Rebuilds the preview for the current item. altezza_muro is the number of wall levels
        /// drawn under a tile. The kind is chosen by _item_id: up to 1000 is an icon from the
        /// squared icon set, above 2000 an event template graphic, and anything else a tile from
        /// DataBase.tiles at index id - 1000. If the event graphic has no character name, the
        /// method returns with no preview sprite. If a bitmap is missing, it returns with a sprite
        /// that has no bitmap. Either early return happens before dz is set.
        /// </summary>
        private void setup_building_item_preview(int altezza_muro = 1)
        {
            if (player.current_building_item == null)
                return;
            // The old preview, including any Game_Character it owns, is freed first so only one
            // preview exists at a time.
            dispose_building_preview_sprite();
            //oggetto o evento
            if (player.current_building_item._item_id <= 1000)
            {
                building_preview_sprite = Sprite.Create();
                building_preview_sprite.viewport = viewport_for_preview_sprite;
                int iconIndex = player.current_building_item.@object.icon_index;
                Base.Rect icon_rect = Base.IconSet.rect(iconIndex);
                if (iconset_bmp == null)
                    iconset_bmp = GraphicCache.system("IconSetSquared");

                // The anchor is placed at (12, 24) within the icon rectangle, so the icon is
                // positioned by a point near its bottom middle.
                building_preview_sprite.ox = 12;
                building_preview_sprite.oy = 24;

                building_preview_sprite.bitmap = iconset_bmp;
                building_preview_sprite.translucency = true;
                building_preview_sprite.src_rect_set(icon_rect);
            }
            else if (player.current_building_item._item_id > 2000)
            {
                Game_Player building_player = GameLogic.players[player_index];
                EventTemplate event_template = DataBase.event_templates[player.current_building_item.@object.id - 2000];

                EventTemplate.Page.Graphic graphic = null;
                // Templates with variants use the page for the player's current variant id.
                // Templates without variants fall back to the first page.
                if (event_template.variants != null && event_template.variants.Count() > 0)
                    graphic = event_template.getPage(building_player.current_building_item_variant_id).graphic;
                else
                    graphic = event_template.pages[0].graphic;

                if (graphic.character_name == null)
                    return;
                // Graphics made of several sub-graphics need a real Game_Character and
                // Sprite_Character to compose them, and that preview is drawn opaque. Single
                // graphics go to the else branch, which cuts one frame and draws it translucent.
                if (graphic.subGraphics != null && graphic.subGraphics.Any(x => x != null && !string.IsNullOrEmpty(x.character_name)))
                {
                    Game_Character character = new Game_Character();
                    character.setup_graphic(graphic, null);
                    // Verticality is stored as a percentage: a page value of 50 becomes 0.5f.
                    character.verticality = event_template.pages[0].verticality / 100f;
                    character.update();

                    Sprite_Character char_s = Sprite_Character.Create(viewport_for_preview_sprite, character, 1f, 1);

                    char_s.update();

                    building_preview_sprite = char_s;
                    building_preview_sprite.translucency = false;
                }
                else
                {
                    building_preview_sprite = Sprite.Create();
                    building_preview_sprite.viewport = viewport_for_preview_sprite;
                    Bitmap bmp = GraphicCache.character(graphic.character_name);
                    if (bmp == null)
                        return;
                    Sprite.GetCharacterSize(graphic.character_name, out int char_width, out int char_height);
                    int character_index = graphic.character_index;
                    // Character sheets hold four characters per row. Each character is a block
                    // three pattern columns wide and four direction rows high. Example: index 5,
                    // pattern 1, direction 4 gives column (5 % 4) * 3 + 1 = 4 and row (5 / 4) * 4
                    // + (4 / 2 - 1) = 5, so x = 4 * char_width and y = 5 * char_height. Directions
                    // 2, 4, 6 and 8 map to rows 0 to 3.
                    Base.Rect src_rect = new Base.Rect(
                        ((character_index % 4) * 3 + graphic.pattern) * char_width
                        , ((character_index / 4) * 4 + (graphic.direction / 2 - 1)) * char_height
                        , char_width
                        , char_height);

                    building_preview_sprite.bitmap = bmp;
                    // Bottom-centre anchor, so the frame stands on the target cell the same way
                    // the map's characters do.
                    building_preview_sprite.ox = char_width / 2;
                    building_preview_sprite.oy = char_height;

                    building_preview_sprite.src_rect_set(src_rect);
                    building_preview_sprite.translucency = true;

                    building_preview_sprite.verticality = event_template.pages[0].verticality / 100f;
                }
            }
            else
            {
                building_preview_sprite = Sprite.Create();
                building_preview_sprite.viewport = viewport_for_preview_sprite;
                Game_Player building_player = GameLogic.players[player_index];
                TileInfo tileInfo = DataBase.tiles[building_player.current_building_item.@object.id - 1000];
                // Wall faces are added only for a tile that has a wall_id, sits on layer 0, and is
                // not being built in building_mode_PavimentiInterni. Otherwise the bitmap is a
                // single tile.
                bool wall = tileInfo.wall_id != 0 && tileInfo.layer == 0 && !building_player.building_mode_PavimentiInterni;
                // Walls get extra height below the top face, one tileDepth for each wall level, so
                // a 2-level wall is tileSize + 2*tileDepth tall.
                Bitmap bitmap = new Bitmap(GraphicSettings.tileSize, GraphicSettings.tileSize + (wall ? GraphicSettings.tileDepth * altezza_muro : 0));
                Bitmap bmp = GraphicCache.tileset(tileInfo.bitmap_name);
                if (bmp == null)
                    return;

                // The tile's source rectangle supplies the origin, and its size is forced to one
                // tile so only the top face is copied.
                Base.Rect src_rect = new Base.Rect(tileInfo.make_source_rect());
                src_rect.width = GraphicSettings.tileSize;
                src_rect.height = GraphicSettings.tileSize;

                bitmap.blt(new Base.Rect(0, 0, GraphicSettings.tileSize, GraphicSettings.tileSize), bmp, src_rect);

                //muri
                if (wall)
                {
                    TileInfo wall_tileInfo = DataBase.tiles[tileInfo.wall_id];
                    Bitmap wall_bmp = GraphicCache.tileset(wall_tileInfo.bitmap_name);
                    Rectangle wall_src_rect = wall_tileInfo.make_source_rect();
                    // Each wall level is assembled from four 16 by 12 quarters taken from the wall
                    // tile's source. Source steps are 48 pixels across and 36 down. Destinations
                    // form a 32 by 24 block below the top face. Example: level 1, quarter w = 3
                    // reads (X + 48, Y + 36) and writes at (16, 12 + tileSize + tileDepth).
                    for (int i = 0; i < altezza_muro; ++i)
                        for (int w = 0; w < 4; ++w)
                        {
                            src_rect = new Base.Rect(wall_src_rect.X + (w % 2) * 16 * 3,
                            wall_src_rect.Y + (w / 2) * 12 * 3,
                            16, 12);
                            bitmap.blt(new Base.Rect((w % 2) * 16, (w / 2) * 12 + GraphicSettings.tileSize + i * GraphicSettings.tileDepth, 16, 12), wall_bmp, src_rect);
                        }
                }



                // The whole composed bitmap, top face plus walls, becomes the source. The anchor
                // is at its bottom centre, so taller walls grow upward from the cell's bottom
                // edge.
                src_rect = new Base.Rect(0, 0, bitmap.width, bitmap.height);
                building_preview_sprite.bitmap = bitmap;
                building_preview_sprite.src_rect_set(src_rect);
                building_preview_sprite.ox = building_preview_sprite.width / 2;
                building_preview_sprite.oy = building_preview_sprite.height;


            }
            building_preview_sprite.dz = 0.002f;
        }

        /// <summary>
        /// Adjusts the tile preview instead of creating it. The sprite is rebuilt only when its
        /// height no longer matches the expected height. Indoors, when the target is above the
        /// player, one wall level is added per level of difference: dest_z 3 with player.z 1
        /// expects tileSize + 2 * tileDepth and rebuilds with altezza_muro 2.
        /// </summary>
        private void create_tile_building_preview_sprite(float fdest_x, float fdest_y, int dest_z)
        {
            if (dest_z > player.z && !GameLogic.map.outside)
            {
                // When building above the player indoors, the preview is rebuilt with one wall
                // level for each level of height difference. oy is set to the full height, as the
                // tile goes one level above the target cell.
                if (building_preview_sprite.height != GraphicSettings.tileSize + GraphicSettings.tileDepth * (dest_z - player.z))
                    setup_building_item_preview(dest_z - player.z);
                building_preview_sprite.oy = building_preview_sprite.height;
            }
            else
            {
                // Otherwise the expected height is tileSize plus one tileDepth, or just tileSize
                // for a carpet. A mismatch rebuilds with one wall level.
                if (building_preview_sprite.height != GraphicSettings.tileSize + GraphicSettings.tileDepth * (player.tile_to_build.is_carpet ? 0 : 1))
                    setup_building_item_preview(1);
            }
            // Coordinates are truncated to the cell before scaling, so a tile snaps to the grid.
            // For example, fdest_x 3.7 with tileSize 32 gives 3 * 32 + 16 = 112. y is the cell's
            // bottom edge raised by dest_z * tileDepth.
            building_preview_sprite.x = (int)(fdest_x) * GraphicSettings.tileSize + GraphicSettings.tileSize / 2;
            building_preview_sprite.y = ((int)(fdest_y) + 1) * GraphicSettings.tileSize - dest_z * GraphicSettings.tileDepth;
            building_preview_sprite.z = dest_z;
        }
        /// <summary>
        /// Tints and moves an event preview. When the cell itself passed, the template is checked
        /// further: tapestries first get their added height set and then use their own check. Tints
        /// are translucent red for an error, grey for a no-building area and green for allowed.
        /// </summary>
        private void create_event_building_preview_sprite(float fdest_x, float fdest_y, int dest_z, PlacementError cell_error, Base.Color color)
        {
            if (cell_error == PlacementError.None)
            {
                PlacementError can_create_error;
                if (!player.is_tapestry)
                    can_create_error = Game_Event.event_can_create(player.eventTemplate_to_build, fdest_x, fdest_y, dest_z);
                else
                {
                    Game_Player.set_tapestry_added_height(player.eventTemplate_to_build);
                    can_create_error = Game_Event.event_can_create_Tapestry(player.eventTemplate_to_build, player, fdest_x, fdest_y, dest_z);
                }
                // cell_error is already None inside this branch, so the outcome depends on
                // can_create_error and the no-building area.
                if (can_create_error != PlacementError.None || cell_error != PlacementError.None)
                    color = new Base.Color(128, 0, 0, 128);
                else if (GameLogic.map.inside_NoBuilding_area(fdest_x, fdest_y) != null)
                    color = new Base.Color(64, 64, 64, 192);
                else
                    color = new Base.Color(0, 128, 0, 128);
            }
            // A plain sprite is positioned without truncation, so events can sit between cells.
            // For example, fdest_x 3.5 with tileSize 32 gives 3.5 * 32 + 16 = 128.
            if (!(building_preview_sprite is Sprite_Character event_sprite))
            {
                int dest_x = (int)(fdest_x * GraphicSettings.tileSize + GraphicSettings.tileSize / 2);
                int dest_y = (int)((fdest_y + 1) * GraphicSettings.tileSize - dest_z * GraphicSettings.tileDepth);
                if (color != null)
                    building_preview_sprite.color = color;
                building_preview_sprite.x = dest_x;
                building_preview_sprite.y = dest_y;
                building_preview_sprite.z = dest_z;
            }
            else
            {
                // Recolouring, including the sub-sprites, happens only when the packed colour
                // differs from the current one, so unchanged tints cost nothing per frame.
                if (color != null && (event_sprite.color == null || event_sprite.color.original_color.PackedValue != color.original_color.PackedValue))
                {
                    event_sprite.color = color;
                    foreach (var sub_sprite in event_sprite.sub_sprites)
                    {
                        Sprite sub_sprite_sprite = sub_sprite as Sprite;
                        if (sub_sprite_sprite != null)
                            sub_sprite_sprite.color = color;
                    }
                }

                // A Sprite_Character follows its Game_Character, so the character is moved and
                // updated instead of the sprite.
                event_sprite.character.moveto_ns(fdest_x, fdest_y, dest_z);
                event_sprite.character.update();
            }
        }
        /// <summary>
        /// Per-frame preview driver. It frees the preview when this player is not in building mode.
        /// It rebuilds when no preview exists, when the selected item instance or variant changed,
        /// or when a hidden preview is shown again. It then finds the target cell in front of the
        /// player and tints and places the preview according to the item kind.
        /// </summary>
        public void update_building_single_sprite_preview()
        {
            if (!GameLogic.temp.building_mode[player_index])
            {
                dispose_building_preview_sprite();
                return;
            }


            bool just_enabled = false;
            if (building_preview_sprite != null)
            {
                // A preview hidden earlier (see below when no item is selected) is rebuilt on
                // reappearing, because the item may have changed meanwhile.
                if (!building_preview_sprite.visible)
                {
                    building_preview_sprite.visible = true;
                    just_enabled = true;
                }
            }
            // ReferenceEquals compares instances, so selecting a different item object rebuilds
            // even if it describes the same item. The last_* fields are stored before rebuilding
            // so the next frame sees no change.
            if ((building_preview_sprite == null || (!ReferenceEquals(player.current_building_item, player.last_selected_building_item) || player.current_building_item_variant_id != player.last_building_item_variant_id)) || just_enabled)
            {
                player.last_selected_building_item = player.current_building_item;
                player.last_building_item_variant_id = player.current_building_item_variant_id;
                setup_building_item_preview(1);
            }
            if (player.current_building_item == null && building_preview_sprite != null)
            {
                building_preview_sprite.visible = false;
            }
            if (building_preview_sprite != null && GameLogic.temp.building_mode[player_index] && player.current_building_item != null)
            {
                GameLogic.players[player_index].front_place_position(out float fdest_x, out float fdest_y, out int dest_z);
                // The cell error is computed once. It decides the tint for icon and tile items and
                // is passed on to the event helper, which refines it.
                PlacementError cell_error = player.building_placement_error(fdest_x, fdest_y, dest_z);
                Base.Color color;
                if (cell_error != PlacementError.None)
                    color = new Base.Color(128, 0, 0, 128);
                else if (GameLogic.map.inside_NoBuilding_area(fdest_x, fdest_y) != null)
                    color = new Base.Color(64, 64, 64, 192);
                else
                    color = new Base.Color(0, 128, 0, 128);
                // Icon items are placed like events, without snapping. Tiles go through the tile
                // helper, which may also rebuild the sprite. Everything else is treated as an
                // event.
                if (player.current_building_item._item_id < 1000)
                {

                    building_preview_sprite.x = (int)(fdest_x * GraphicSettings.tileSize + GraphicSettings.tileSize / 2);
                    building_preview_sprite.y = (int)((fdest_y + 1) * GraphicSettings.tileSize - dest_z * GraphicSettings.tileDepth);
                    building_preview_sprite.z = dest_z;
                    building_preview_sprite.color = color;
                }
                else if (player.current_building_item._item_id < 2000)
                {

                    create_tile_building_preview_sprite(fdest_x, fdest_y, dest_z);

                    building_preview_sprite.color = color;
                }
                else
                {
                    //event
                    create_event_building_preview_sprite(fdest_x, fdest_y, dest_z, cell_error, color);
                }
                building_preview_sprite.update();
            }
        }
        /// <summary>
        /// A Sprite_Character preview also owns the Game_Character created for it in
        /// setup_building_item_preview, so that object is disposed too. Calling this with no
        /// preview does nothing.
        /// </summary>
        private void dispose_building_preview_sprite()
        {
            if (building_preview_sprite is Sprite_Character ch && ch.character != null)
                ch.character.dispose();
            if (building_preview_sprite != null)
            {
                building_preview_sprite.dispose();
                building_preview_sprite = null;
            }
        }


        /// <summary>
        /// Order matters here. The hint sprites are created first so that set_cursor_position,
        /// reached through check_and_create_cursor_item_for_variants, can place them around the
        /// frame. The frame must exist before set_cursor_position reads cursor_item. The touch
        /// rectangles are computed last from line_list[0], which must already be positioned.
        /// </summary>
        private void setup()
        {
            #region Preparazione sprites
            // The four hint sprites are created together under one condition. The positioning code
            // relies on this: when sprite_cycle_variants_s exists, the move and ctrl/shift hints
            // exist too.
            if (InputManager.should_show_button_hints(player_index))
            {
                create_sprite_move();
                create_sprite_rot_s();
                create_sprite_ctrl_shift();
                create_sprite_change_line();
            }
            check_and_create_cursor_item_for_variants();
            //le due linee
            //item linea superiore
            if (cursor_line == null && line_list.Length > 1)
            {
                cursor_line = new Sprite(true);
                cursor_line.z = 101;
                cursor_line.visible = false;
                cursor_line.bitmap = new Bitmap(15, 15);
                cursor_line.ox = cursor_line.bitmap.width / 2;
                cursor_line.oy = cursor_line.bitmap.height / 2;
                selection_frame_line = GraphicCache.system("sel_frame_line");
                cursor_line.bitmap.blt(0, 0, selection_frame_line, selection_frame_line.rect);
                cursor_line.viewport = viewport;
            }
            set_cursor_position();
            update_cursor_item_coord_x();

            #endregion
            #region set new item bitmaps
            // input_index picks the screen corner in set_spriteline_position: 0 top-left, 1
            // top-right, 2 bottom-left, 3 bottom-right.
            int input_index = InputManager.player_to_input_index[player_index];
            // Single-slot mode builds one line sprite by hand. It gets one bordered slot, the
            // current item's image and its stock count.
            if (single_slot)
            {
                Bitmap gui_Bitmap = GraphicCache.system("gui_panel_building", GraphicSettings.ui_recolor);
                int i = 0;
                Sprite[] single_line = new Sprite[] { Sprite.Create() };
                single_line[i].viewport = viewport;
                if (vertical)
                    single_line[i].bitmap = new Bitmap(2 * 20, 16 * 24);
                else
                    single_line[i].bitmap = new Bitmap(16 * 24, 2 * 20);

                single_line[i].z = 100;
                single_line[i].visible = player.building_line_cursor == 0;
                set_spriteline_position(input_index, i, single_line, vertical);

                // The slot is inset 4 pixels across the bar: downward in the horizontal layout,
                // rightward in the vertical one.
                Base.Rect rect = new Base.Rect(0, 4, 32, 32);
                if (vertical)
                    rect = new Base.Rect(4, 0, 32, 32);

                // Both border sources come from gui_panel_building. The first is column
                // input_index on row 1. The second is x 32 in building_mode_PavimentiInterni and x
                // 0 otherwise, which gives the two modes different slot frames.
                if (player.building_mode_PavimentiInterni)
                    single_line[i].bitmap.draw_with_border(32, new Base.Rect(input_index * 32, 1 * 32, 32, 32), new Base.Rect(32, 0 * 32, 32, 32), rect, gui_Bitmap);
                else
                    single_line[i].bitmap.draw_with_border(32, new Base.Rect(input_index * 32, 1 * 32, 32, 32), new Base.Rect(0 * 32, 0 * 32, 32, 32), rect, gui_Bitmap);
                Base.Rect icon_rect = new Base.Rect(4, 8, 24, 24);
                if (vertical)
                    icon_rect = new Base.Rect(8, 4, 24, 24);
                create_single_item_sprite(player, single_line, player.current_building_item, i, rect, icon_rect);
                // The count is drawn at half scale, and the scale is put back so later text drawn
                // on this bitmap is unaffected.
                single_line[i].bitmap.font.scale = 0.5f;
                if (vertical)
                    single_line[i].bitmap.draw_text(4, 2, 12, 12, player.party.item_number(player.current_building_item).ToString(), 0);
                else
                    single_line[i].bitmap.draw_text(2, 4, 12, 12, player.party.item_number(player.current_building_item).ToString(), 0);
                single_line[i].bitmap.font.scale = 1f;
                line_list[i] = single_line[i];
                rescale_lines(false);
            }
            else
            {
                // The local player is the same GameLogic.players[player_index] object that the
                // property returns.
                Game_Player player = create_all_lines();
                rescale_lines(false);
                // Snapshot of every line's laid-out position. update later restores lines from it
                // and moves the active line into entry 0's position, so that entry marks the spot
                // nearest the screen edge.
                player.building_original_coords = new Vector2[line_list.Length];
                for (int i = 0; i < line_list.Count(); i++)
                {
                    player.building_original_coords[i] = new Vector2(line_list[i].x, line_list[i].y);
                }
                set_actual_line_coords(player.building_line_cursor);
                // Default selection when nothing is chosen and refresh is not blocked: the first
                // placeable entry with cursor 0, or a cleared item if the list is empty. The
                // variant resets to 0 either way.
                if (player.current_building_item == null && !player.block_refresh_building)
                {
                    if (player.actual_piazzabili_list.Count > 0)
                    {
                        player.current_building_item = player.actual_piazzabili_list.ElementAt(0).Item1;
                        player.building_window_cursor = 0;
                    }
                    else
                    {
                        player.clear_current_building_item(true);
                    }
                    player.current_building_item_variant_id = 0;
                }
            }
            #endregion
            // Touch hit areas are reset to Empty first, so arrow entries that are never filled
            // cannot match a touch.
            if (InputManager.touch_interaction_ui)
            {
                for (int i = 0; i < rectangles.Length; ++i)
                    rectangles[i] = Rectangle.Empty;
                if (InputManager.hybrid_ui)
                {
                    create_sprite_arrows();
                    // Vertical slots are stacked 32 pixels apart, 5 pixels in from the bar's left
                    // edge. Example: entry 5 is slot 3 at line y + 96.
                    for (int i = 2; i < rectangles.Length; ++i)
                        rectangles[i] = new Rectangle(line_list[0].x + 5, line_list[0].y + ((i - 2) % 12) * 32, 32, 32);
                    // The on-screen back button appears only for a single player using fixed
                    // digital or full-screen analog touch movement with the hybrid virtual gamepad
                    // as the favourite input.
                    if (GameLogic.players.Length <= 1
                        && (InputManager.touch_move_mode == MovementVirtualControlMode.FixedDigital || InputManager.touch_move_mode == MovementVirtualControlMode.FullScreenAnalog)
                        && InputManager.favoriteInput[0] == InputMode.VirtualGamepad_Hybrid)
                        create_back_button();
                }
                else
                {
                    // Horizontal slots are spaced 32 pixels apart. The line sprite's origin is its
                    // vertical centre (oy = height / 2), so y - 16 gives a 32-pixel box centred on
                    // the row.
                    for (int i = 2; i < rectangles.Length; ++i)
                        rectangles[i] = new Rectangle(line_list[0].x + ((i - 2) % 12) * 32, line_list[0].y - 16, 32, 32);
                }
            }
        }

        private void create_back_button()
        {
            if (back_button_sprite == null)
            {
                back_button_sprite = Sprite.Create();
                back_button_sprite.viewport = viewport;
                back_button_sprite.bitmap = new AdvancedBitmap(48, 48);
            }
            back_button_sprite.bitmap.clear();
            back_button_sprite.visible = true;
            back_button_sprite.ox = 0;
            back_button_sprite.oy = 0;
            back_button_sprite.x = line_list[0].x + line_list[0].width;
            back_button_sprite.y = line_list[0].y;
            back_button_sprite.z = 101;
            back_button_sprite.bitmap = GraphicCache.system("_tx_BackIcon");
            back_button_rect = new Base.Rect(back_button_sprite.x, back_button_sprite.y, 48, 48);
        }
        #endregion

        #region  mouse and touch virtualing
        /// <summary>
        /// Drag release handler. It returns false and resets state when the drag began off the bar,
        /// and returns false when the release falls outside the bar. Otherwise it returns true. A
        /// slot is selected only if the drag had also passed over the bar (started_inside). Points
        /// are mapped through the inverse draw transform when the viewport is zoomed.
        /// </summary>
        private bool drag_end(Vector2 pos)
        {
            if (started_outside || line_list == null)
            {
                started_inside = false;
                started_outside = false;
                last_drag_cursor = -2;
                return false;
            }
            if (sprite_zoom_touch != null)
                sprite_zoom_touch.visible = false;
            Base.Rect client_rect = make_clickrect();
            if (viewport.zoom != 1)
                pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
            if (pos.X - client_rect.x < 0 ||
                pos.Y - client_rect.y < 0 ||
                pos.X - client_rect.x > client_rect.width ||
                pos.Y - client_rect.y > client_rect.height
            )
            {
                started_inside = false;
                return false;
            }
            int old_item_index = player.building_window_cursor;
            // Single-slot mode only tests the two arrow entries and the first slot.
            int item_num = single_slot ? 2 + 1 : rectangles.Length;
            for (int i = 0; i < item_num; ++i)
            {
                if (rectangles[i].Contains(pos))
                {
                    // The rectangle index minus the two arrow entries gives the slot index.
                    if (started_inside)
                        select_item(i - 2);
                    // The cursor sound plays only when the selection really moved; old_item_index
                    // was read before select_item ran.
                    if (player.building_window_cursor != old_item_index)
                        Sound.play_cursor(player_index);
                    started_inside = false;
                    last_drag_cursor = -2;
                    return true;
                }
            }
            last_drag_cursor = -2;
            return true;
        }

        /// <summary>
        /// Drag move handler. Once the drag is latched as outside it is ignored. A hidden bar
        /// latches it outside immediately. Leaving the bar after having entered it does not latch,
        /// so the finger can come back. Over the bar, the slot under the finger, or -1 for none, is
        /// handed to drag_preview.
        /// </summary>
        private bool drag_update(Vector2 pos, Vector2 last_pos)
        {
            if (started_outside)
                return false;
            if (!visible)
            {
                started_outside = true;
                return false;
            }
            if (line_list == null)
                return false;
            Base.Rect client_rect = make_clickrect();
            if (viewport.zoom != 1)
                pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
            if (pos.X - client_rect.x < 0 ||
                pos.Y - client_rect.y < 0 ||
                pos.X - client_rect.x > client_rect.width ||
                pos.Y - client_rect.y > client_rect.height)
            {
                if (!started_inside)
                    started_outside = true;
                return false;
            }
            started_inside = true;
            for (int i = 2; i < rectangles.Length; ++i)
            {
                if (rectangles[i].Contains(pos))
                {
                    drag_preview(i);
                    return true;
                }
            }
            drag_preview(-1);
            return true;
        }


        private Base.Rect make_clickrect()
        {
            Base.Rect client_rect = new Base.Rect(line_list[0].x, line_list[0].y, line_list[0].width, line_list[0].height);
            if (viewport != null)
                client_rect.Offset(viewport.rect.X, viewport.rect.Y);
            if (single_slot)
            {
                if (vertical)
                    client_rect.height = 40;
                else
                    client_rect.width = 40;
            }

            return client_rect;
        }


        /// <summary>
        /// Repeated calls for the same index are ignored. The cursor sound plays when moving onto a
        /// slot only if a preview was already active (last_drag_cursor is not -2), so the first
        /// touch of a drag is silent.
        /// </summary>
        private void drag_preview(int i)
        {
            if (last_drag_cursor == i)
                return;
            if (i >= 0 && last_drag_cursor != -2)
                Sound.play_cursor(player_index);
            create_or_change_sprite_zoom(i);
            last_drag_cursor = i;
        }
        /// <summary>
        /// Shows a 2x magnified copy of the slot under the finger, or hides it for index -1. index
        /// is a rectangle index. In single-slot mode, anything past the first slot is ignored.
        /// </summary>
        private void create_or_change_sprite_zoom(int index)
        {
            if (index == last_drag_cursor)
                return;
            if (single_slot && index > 2)
                return;
            if (index < 0)
            {
                if (sprite_zoom_touch != null)
                    sprite_zoom_touch.visible = false;
                return;
            }
            if (player.actual_piazzabili_list == null && player.current_building_item == null)
                return;
            if (sprite_zoom_touch == null)
            {
                sprite_zoom_touch = Sprite.Create();
                sprite_zoom_touch.viewport = viewport;
                sprite_zoom_touch.bitmap = new AdvancedBitmap(32, 32);
                sprite_zoom_touch.z = viewport.z;
            }

            sprite_zoom_touch.bitmap.clear();
            AdvancedBitmap ab = (AdvancedBitmap)sprite_zoom_touch.bitmap;
            sprite_zoom_touch.visible = true;
            ab.begin_batch();
            Bitmap gui_Bitmap = GraphicCache.system("gui_panel_building", GraphicSettings.ui_recolor);
            Base.Rect rect = new Base.Rect(0, 4, 32, 32);
            if (vertical)
                rect = new Base.Rect(4, 0, 32, 32);
            if (player.building_mode_PavimentiInterni)
                ab.blt(0, 0, gui_Bitmap, new Base.Rect(32, 0, 32, 32));
            else
                ab.blt(0, 0, gui_Bitmap, new Base.Rect(0, 0, 32, 32));
            int ii = player.building_line_cursor * 12 + index - 2;
            if (single_slot)
                create_single_item_bitmap(ab, player.current_building_item, rect, new Base.Rect(0, 0, 32, 32));
            else if (player.actual_piazzabili_list != null && ii < player.actual_piazzabili_list.Count)
                create_single_item_bitmap(ab, player.actual_piazzabili_list[ii].Item1, rect, new Base.Rect(0, 0, 32, 32));
            ab.end_batch();
            // At zoom 2, the bitmap's bottom-right corner is placed at (x, y).
            sprite_zoom_touch.zoom_y = sprite_zoom_touch.zoom_x = 2;
            sprite_zoom_touch.ox = sprite_zoom_touch.width;
            sprite_zoom_touch.oy = sprite_zoom_touch.height;
            Rectangle orig_ric_rect = rectangles[index];
            sprite_zoom_touch.x = orig_ric_rect.X;
            // This reduces to rect.Y + height + tileSize / 2. With a 32-pixel bitmap and tileSize
            // 32, that is rect.Y + 48.
            sprite_zoom_touch.y = orig_ric_rect.Y + (int)(sprite_zoom_touch.height * sprite_zoom_touch.zoom_y - sprite_zoom_touch.height * sprite_zoom_touch.zoom_y / 2f + GraphicSettings.tileSize / 2);

            // v is the magnified height mapped into viewport space, used as the lowest y that
            // keeps the enlarged image from running off the top.
            var v = Vector2.Transform(new Vector2(0, sprite_zoom_touch.height * sprite_zoom_touch.zoom_y * viewport.zoom), viewport.inverse_draw_transform);

            Vector2 vv = Vector2.Transform(new Vector2(0, GraphicSettings.render_height - GraphicSettings.safezone_offset_bottom_px), viewport.inverse_draw_transform);
            // Clamps y between that top limit and the bottom of the screen minus the bottom safe
            // zone.
            sprite_zoom_touch.y = (int)(Math.Min(Math.Max(v.Y, sprite_zoom_touch.y), vv.Y));
        }

        #endregion





        private void create_sprite_arrows()
        {
            sprite_arrow_left = create_arrow_vertical_mode(sprite_arrow_left, true);
            sprite_arrow_right = create_arrow_vertical_mode(sprite_arrow_right, false);
        }

        /// <summary>
        /// Builds one previous-line or next-line arrow for the vertical layout. Both arrows use the
        /// same 128 by 128 cut of _tx_move2, and the right one is rotated 180 degrees. The origin
        /// is the cut's centre. The left arrow sits on the bar's left edge, the right one on its
        /// right edge, both at half height. The bitmap created on first use is replaced by the
        /// system graphic.
        /// </summary>
        private Sprite create_arrow_vertical_mode(Sprite arrow, bool left)
        {
            if (arrow == null)
            {
                arrow = Sprite.Create();
                arrow.viewport = viewport;
                arrow.bitmap = new AdvancedBitmap(128, 128);
            }
            arrow.bitmap.clear();
            // Arrows are hidden in single-slot mode, and the line checks below can hide one
            // further.
            arrow.visible = !single_slot;
            arrow.ox = item_name_delta_y;
            arrow.oy = item_name_delta_y;
            if (left)
                arrow.x = line_list[0].x;
            else
                arrow.x = line_list[0].x + line_list[0].width;
            arrow.y = line_list[0].y + line_list[0].height / 2;
            arrow.z = 101;
            if (left)
            {
                arrow.bitmap = GraphicCache.system("_tx_move2");
                arrow.src_rect_set(128, 128, 128, 128);
                if (line_indx == 0)
                    arrow.visible = false;
            }
            else
            {
                arrow.bitmap = GraphicCache.system("_tx_move2");
                arrow.src_rect_set(128, 128, 128, 128);
                arrow.angle = 180f;
                if (line_indx == player.max_building_line_number
                    || line_list.Length == 1
                )
                    arrow.visible = false;

            }
            // Hit areas sit just outside the bar. The left box spans line x - 35 to line x, and
            // the right box spans the bar's right edge to 35 pixels past it. Both run from 26
            // pixels above the arrow centre to 28 below.
            if (left)
                rectangles[0] = new Base.Rect(arrow.x + 29 - arrow.ox, arrow.y + 38 - arrow.oy, dim_width_arrow_vertical, 54);
            else
                rectangles[1] = new Base.Rect(arrow.x + item_name_delta_y - arrow.ox, arrow.y + 38 - arrow.oy, dim_width_arrow_vertical, 54);
            return arrow;
        }





        /// <summary>
        /// Builds the line-switching hint with the L and R keys. It starts hidden;
        /// visibility_sprites_press_ctrl shows it only while a line switch is in progress. Rows are
        /// stacked upward from the bitmap bottom in steps of font size: two rows when vertical,
        /// four when horizontal.
        /// </summary>
        private void create_sprite_change_line()
        {
            if (sprite_move_vertical_qw == null)
            {
                sprite_move_vertical_qw = Sprite.Create();
                sprite_move_vertical_qw.viewport = viewport;

                if (vertical)
                    sprite_move_vertical_qw.bitmap = new AdvancedBitmap(48, 48);
                else
                    sprite_move_vertical_qw.bitmap = new AdvancedBitmap(40, 96);
            }
            sprite_move_vertical_qw.bitmap.clear();
            int input_index = player_index;
            AdvancedBitmap ab = (AdvancedBitmap)sprite_move_vertical_qw.bitmap;
            sprite_move_vertical_qw.visible = false;
            sprite_move_vertical_qw.z = 101;

            if (vertical)
            {

                ab.draw_text_ex(0, ab.height - ab.font.size * 2, string.Format("\\I[{0}] {1}"
                    , DataBase.system.terms.commands[230].icon_index
                    , GameTextHelper.convert_hotkey(input_index, Command.L)), ab.width - 2, 24, 0);
                ab.draw_text_ex(0, ab.height - ab.font.size, string.Format("{0} \\I[{1}]"
                    , GameTextHelper.convert_hotkey(input_index, Command.R)
                    , DataBase.system.terms.commands[231].icon_index)
                    , ab.width - 2, 24, 0);
            }
            else
            {
                ab.draw_text_ex(2, ab.height - ab.font.size * 4, string.Format("\\I[{0}] "
                    , DataBase.system.terms.commands[232].icon_index), ab.width - 2, 24, 0);
                ab.draw_text_ex(2, ab.height - ab.font.size * 3, String.Format("{0}"
                    , GameTextHelper.convert_hotkey(input_index, Command.L)) ?? "", ab.width - 2, 24, 0);
                ab.draw_text_ex(2, ab.height - ab.font.size * 2, String.Format("{0}"
                    , GameTextHelper.convert_hotkey(input_index, Command.R)) ?? "", ab.width - 2, 24, 0);
                ab.draw_text_ex(2, ab.height - ab.font.size, string.Format("\\I[{0}]"
                    , DataBase.system.terms.commands[233].icon_index), ab.width - 2, 24, 0);
            }
        }
        /// <summary>
        /// Builds the "+" ctrl hint. Its width is measured with sprite_press_ctrl_shift's bitmap,
        /// so create_sprite_ctrl_shift must have run first. Both are created under the same hint
        /// condition, with setup creating the ctrl/shift sprite before create_all_lines calls this.
        /// Escape codes are converted before measuring so icons count at their drawn width. The
        /// bitmap size is fixed at first creation.
        /// </summary>
        private void create_sprite_press_ctrl()
        {
            string hint = "+" + GameTextHelper.convert_hotkey(player_index, Command.CTRL);
            string compiled_text = CompiledRegexGame.convert_escape_characters_game(hint, player_index);
            int text_width = (sprite_press_ctrl_shift.bitmap as AdvancedBitmap).measure_text_ex(compiled_text).max_x;
            if (sprite_press_ctrl == null)
            {
                sprite_press_ctrl = Sprite.Create();
                sprite_press_ctrl.viewport = viewport;
                sprite_press_ctrl.bitmap = new AdvancedBitmap(text_width, 40);
            }
            sprite_press_ctrl.bitmap.clear();
            AdvancedBitmap ab = (AdvancedBitmap)sprite_press_ctrl.bitmap;

            sprite_press_ctrl.visible = true;
            sprite_press_ctrl.z = 101;
            ab.draw_text_ex(2, ab.height - ab.font.size, hint, ab.width - 2, 24, 2);
        }
        /// <summary>
        /// Builds the variant-cycling hint for the Y key, visible only when the current item has
        /// variants. Vertically, two icons rotated 90 degrees sit above and below the key text.
        /// Horizontally, icon, key and icon are drawn in one row.
        /// </summary>
        private void create_sprite_rot_s()
        {
            if (sprite_cycle_variants_s == null)
            {
                sprite_cycle_variants_s = Sprite.Create();
                sprite_cycle_variants_s.viewport = viewport;
                if (vertical)
                    sprite_cycle_variants_s.bitmap = new AdvancedBitmap(40, 72);
                else
                    sprite_cycle_variants_s.bitmap = new AdvancedBitmap(72, 40);
            }
            sprite_cycle_variants_s.bitmap.clear();
            int input_index = player_index;
            AdvancedBitmap ab = (AdvancedBitmap)sprite_cycle_variants_s.bitmap;
            sprite_cycle_variants_s.visible = calc_can_cycle_variants();
            sprite_cycle_variants_s.z = 101;
            if (vertical)
            {
                ab.draw_icon_angle(DataBase.system.terms.commands[234].icon_index, 0, 0, true, 90);
                ab.draw_text_ex(0, 24, GameTextHelper.convert_hotkey(input_index, Command.Y) ?? "", ab.width - 2, 24, 0);
                ab.draw_icon_angle(DataBase.system.terms.commands[235].icon_index, 0, 48, true, 90);
            }
            else
                ab.draw_text_ex(2, ab.height - ab.font.size, string.Format("\\I[{0}]{1}\\I[{2}]"
                    , DataBase.system.terms.commands[234].icon_index
                    , GameTextHelper.convert_hotkey(input_index, Command.Y)
                    , DataBase.system.terms.commands[235].icon_index)
                    , ab.width - 2, 24, 0);

        }
        /// <summary>
        /// Builds the ctrl/shift hint. Vertically it is a fixed 104-pixel box with the two keys on
        /// rows 0 and 28. Horizontally it is one row as wide as the measured text. Later calls
        /// reuse the existing width instead of measuring again.
        /// </summary>
        private void create_sprite_ctrl_shift()
        {
            string text = GameTextHelper.convert_hotkey(player_index, Command.CTRL) + " \\I[713]     " + GameTextHelper.convert_hotkey(player_index, Command.SHIFT) + " \\I[712]";

            AdvancedBitmap ab;
            //calcola la larghezza del testo
            int w;
            int margin = 4;

            if (sprite_press_ctrl_shift == null)
            {
                sprite_press_ctrl_shift = Sprite.Create();
                sprite_press_ctrl_shift.viewport = viewport;
                sprite_press_ctrl_shift.bitmap = new AdvancedBitmap();
                string compiled_text = CompiledRegexGame.convert_escape_characters_game(text, player_index);
                w = (sprite_press_ctrl_shift.bitmap as AdvancedBitmap).measure_text_ex(compiled_text).max_x;

                if (vertical)
                    sprite_press_ctrl_shift.bitmap.setup(104, 48 + margin);
                else
                    sprite_press_ctrl_shift.bitmap.setup(w, 40);
            }
            else
            {
                w = sprite_press_ctrl_shift.width;
            }
            sprite_press_ctrl_shift.bitmap.clear();
            ab = (AdvancedBitmap)sprite_press_ctrl_shift.bitmap;
            if (vertical)
                sprite_press_ctrl_shift.src_rect_set(0, 0, 104, 48 + margin);
            else
                sprite_press_ctrl_shift.src_rect_set(0, 0, w, 40);


            sprite_press_ctrl_shift.visible = true;
            sprite_press_ctrl_shift.z = 101;



            if (vertical)
            {
                ab.draw_text_ex(0, 0, GameTextHelper.convert_hotkey(player_index, Command.CTRL) + " \\I[713]", ab.width - 2, 24, 2);
                ab.draw_text_ex(0, 24 + margin, GameTextHelper.convert_hotkey(player_index, Command.SHIFT) + " \\I[712]", ab.width - 2, 24, 2);
            }
            else
            {
                ab.draw_text_ex(2, ab.height - ab.font.size, text, ab.width - 2, 24, 0);
            }
        }
        /// <summary>
        /// Builds the L/R slot-movement hint, hidden in single-slot mode. It is laid out vertically
        /// or as a single row like the variant hint.
        /// </summary>
        private void create_sprite_move()
        {
            if (sprite_move_horizontal_qw == null)
            {
                sprite_move_horizontal_qw = Sprite.Create();
                sprite_move_horizontal_qw.viewport = viewport;

                if (vertical)
                    sprite_move_horizontal_qw.bitmap = new AdvancedBitmap(40, 96);
                else
                    sprite_move_horizontal_qw.bitmap = new AdvancedBitmap(96, 40);
            }
            sprite_move_horizontal_qw.bitmap.clear();

            int input_index = player_index;
            AdvancedBitmap ab = (AdvancedBitmap)sprite_move_horizontal_qw.bitmap;
            sprite_move_horizontal_qw.visible = !single_slot;
            sprite_move_horizontal_qw.z = 101;

            if (vertical)
            {
                ab.draw_icon_angle(DataBase.system.terms.commands[230].icon_index, 0, 0, true, 90);
                ab.draw_text_ex(0, 24, GameTextHelper.convert_hotkey(input_index, Command.L) ?? "", ab.width - 2, 24, 0);
                ab.draw_text_ex(0, 48, GameTextHelper.convert_hotkey(input_index, Command.R) ?? "", ab.width - 2, 24, 0);
                ab.draw_icon_angle(DataBase.system.terms.commands[231].icon_index, 0, 72, true, 90);
            }
            else
                ab.draw_text_ex(2, ab.height - ab.font.size, string.Format("\\I[{0}]{1}{2}\\I[{3}]"
                    , DataBase.system.terms.commands[230].icon_index
                    , GameTextHelper.convert_hotkey(input_index, Command.L)
                    , GameTextHelper.convert_hotkey(input_index, Command.R)
                    , DataBase.system.terms.commands[231].icon_index)
                    , ab.width - 2, 24, 0);


        }
        /// <summary>
        /// Draws one item's image into slot id_linea's bitmap. It uses the same id ranges as the
        /// preview: up to 1000 an icon, above 2000 the first page of an event template, and
        /// otherwise a tile. Missing bitmaps leave the slot empty.
        /// </summary>
        public void create_single_item_sprite(Game_Player building_player, Sprite[] s, Game_BaseItem item, int id_linea, Base.Rect dest_rect, Base.Rect dest_rect_icon)
        {
            if (item != null)
            {
                if (item.@object.id <= 1000)
                {
                    #region costruzione oggetto con icona
                    int iconIndex = item.@object.icon_index;
                    Base.Rect icon_rect = Base.IconSet.rect(iconIndex);
                    if (iconset_bmp == null)
                        iconset_bmp = GraphicCache.system("IconSetSquared");




                    s[id_linea].bitmap.blt(dest_rect_icon, iconset_bmp, icon_rect);
                    #endregion
                }
                else if (item.@object.id > 2000)
                {
                    #region costruzione di eventi
                    EventTemplate eventTemplate = DataBase.event_templates[item.@object.id - 2000];

                    EventTemplate.Page.Graphic graphic = eventTemplate.pages[0].graphic;
                    Bitmap bmp = GraphicCache.character(graphic.character_name);
                    if (bmp != null && graphic.character_name != null)
                    {
                        // Determine the width and height of the character
                        Sprite.GetCharacterSize(graphic.character_name, out int char_width, out int char_height);
                        int character_index = graphic.character_index;
                        Base.Rect src_rect = new Base.Rect(
                            ((character_index % 4) * 3 + graphic.pattern) * char_width
                            , ((character_index / 4) * 4 + (graphic.direction / 2 - 1)) * char_height
                            , char_width
                            , char_height);
                        // The character frame is scaled to fit a 22-pixel box and centred 16
                        // pixels into the slot. A 32 by 48 frame gives min(22/48, 22/32) = 0.458.
                        float icon_zoom = (float)Math.Min(22f / char_height, 22f / char_width);
                        s[id_linea].bitmap.blt(dest_rect.x + 16, dest_rect.y + 16, bmp, src_rect, 255, icon_zoom, new Vector2(char_width / 2, char_height / 2));
                        #endregion
                    }
                }
                else if (item.@object.id > 1000)
                {
                    #region costruzione di tile con pezzo di tileset (che poi andranno invertiti con gli eventi e messi sopra)
                    TileInfo tile = DataBase.tiles[item.@object.id - 1000];
                    Bitmap location_bitmap = GraphicCache.tileset(tile.bitmap_name);
                    if (location_bitmap != null)
                    {
                        // Only one tile's area is copied from the tile's source origin, so
                        // multi-part tiles show just their first cell.
                        Rectangle rect = tile.make_source_rect();
                        rect.Width = GraphicSettings.tileSize;
                        rect.Height = GraphicSettings.tileSize;
                        Base.Rect src_rect = new Base.Rect(rect);
                        s[id_linea].bitmap.blt(dest_rect_icon, location_bitmap, src_rect);
                    }
                    #endregion
                }
            }
        }
        /// <summary>
        /// Same drawing as create_single_item_sprite, but into a given AdvancedBitmap; the touch
        /// zoom sprite uses it.
        /// </summary>
        public void create_single_item_bitmap(AdvancedBitmap bitmap, Game_BaseItem item, Base.Rect dest_rect, Base.Rect dest_rect_icon)
        {
            if (item != null)
            {
                if (item.@object.id <= 1000)
                {
                    #region costruzione oggetto con icona
                    int iconIndex = item.@object.icon_index;
                    Base.Rect icon_rect = Base.IconSet.rect(iconIndex);
                    if (iconset_bmp == null)
                        iconset_bmp = GraphicCache.system("IconSetSquared");




                    bitmap.blt(dest_rect_icon, iconset_bmp, icon_rect);
                    #endregion
                }
                else if (item.@object.id > 2000)
                {
                    #region costruzione di eventi
                    EventTemplate eventTemplate = DataBase.event_templates[item.@object.id - 2000];

                    EventTemplate.Page.Graphic graphic = eventTemplate.pages[0].graphic;
                    Bitmap bmp = GraphicCache.character(graphic.character_name);
                    if (bmp != null && graphic.character_name != null)
                    {
                        // Determine the width and height of the character
                        Sprite.GetCharacterSize(graphic.character_name, out int char_width, out int char_height);
                        int character_index = graphic.character_index;
                        Base.Rect src_rect = new Base.Rect(
                            ((character_index % 4) * 3 + graphic.pattern) * char_width
                            , ((character_index / 4) * 4 + (graphic.direction / 2 - 1)) * char_height
                            , char_width
                            , char_height);
                        float icon_zoom = (float)Math.Min(22f / char_height, 22f / char_width);
                        bitmap.blt(dest_rect.x + 16, dest_rect.y + 16, bmp, src_rect, 255, icon_zoom, new Vector2(char_width / 2, char_height / 2));
                        #endregion
                    }
                }
                else if (item.@object.id > 1000)
                {
                    #region costruzione di tile con pezzo di tileset (che poi andranno invertiti con gli eventi e messi sopra)
                    TileInfo tile = DataBase.tiles[item.@object.id - 1000];
                    Bitmap location_bitmap = GraphicCache.tileset(tile.bitmap_name);
                    if (location_bitmap != null)
                    {
                        Rectangle rect = tile.make_source_rect();
                        rect.Width = GraphicSettings.tileSize;
                        rect.Height = GraphicSettings.tileSize;
                        Base.Rect src_rect = new Base.Rect(rect);
                        bitmap.blt(dest_rect_icon, location_bitmap, src_rect);
                    }
                    #endregion
                }
            }
        }

        private void set_spriteline_position(int position_index, int id_linea, Sprite[] s, bool vertical = false)
        {
            Vector2 calculated_position = Vector2.Zero;
            s[id_linea].ox = 0;
            s[id_linea].oy = s[id_linea].bitmap.height / 2;
            float zoom = 1;
            if (viewport != null)
                zoom = viewport.zoom;
            if (vertical)
            {
                s[id_linea].oy = 0;
                s[id_linea].ox = 0;
                calculated_position.X = GraphicSettings.render_width - GraphicSettings.safezone_offset_right_px - (s[id_linea].width + dim_width_backspritevertical) * zoom;
                calculated_position.Y = 6 * zoom + s[id_linea].oy + id_linea * 40;
            }
            else
            {
                switch (position_index)
                {
                    case 0:
                        calculated_position.X = 6 * zoom;
                        calculated_position.Y = (6 + s[id_linea].oy + id_linea * 40) * zoom;
                        break;
                    case 1:
                        // Right-hand corners reserve 384 pixels for twelve slots, or one 32-pixel
                        // slot when building_mode_Single is set.
                        if (player.building_mode_Single)
                            calculated_position.X = GraphicSettings.render_width - 6 - 32;
                        else
                            calculated_position.X = GraphicSettings.render_width - 6 - 384;
                        calculated_position.Y = 6 + s[id_linea].oy + id_linea * 40;
                        break;
                    case 2:
                        calculated_position.X = 6;
                        calculated_position.Y = GraphicSettings.render_height - 6 - s[id_linea].oy - id_linea * 40;
                        break;
                    case 3:
                        if (player.building_mode_Single)
                            calculated_position.X = GraphicSettings.render_width - 6 - 32;
                        else
                            calculated_position.X = GraphicSettings.render_width - 6 - 384;
                        calculated_position.Y = GraphicSettings.render_height - 6 - s[id_linea].oy - id_linea * 40;
                        break;
                }
                if (position_index == 0 || position_index == 1)
                    calculated_position.Y += space_y * zoom;
                else
                    calculated_position.Y -= space_y * zoom;
            }
            // Screen positions are mapped into viewport space only when the viewport is zoomed in.
            if (viewport != null && viewport.zoom > 1f)
                calculated_position = Vector2.Transform(calculated_position, viewport.inverse_draw_transform);
            s[id_linea].x = (int)calculated_position.X;
            s[id_linea].y = (int)calculated_position.Y;
        }
        /// <summary>
        /// Replaces the selection frame with a new 30 by 45 one drawn from sel_frame_v or
        /// sel_frame_h. The old frame's bitmap and sprite are both freed first.
        /// </summary>
        private void setup_cursor_item()
        {
            if (cursor_item != null)
            {
                cursor_item.bitmap.dispose();
                cursor_item.dispose();
            }
            cursor_item = new Sprite(true);
            cursor_item.z = 101;
            cursor_item.visible = true;
            cursor_item.bitmap = new AdvancedBitmap(30, 45);
            if (vertical)
                selection_frame_item = GraphicCache.system("sel_frame_v");
            else
                selection_frame_item = GraphicCache.system("sel_frame_h");
            cursor_item.bitmap.blt(0, 0, selection_frame_item, selection_frame_item.rect);
            AdvancedBitmap ab = cursor_item.bitmap as AdvancedBitmap;

            input_being_shown = InputManager.favoriteInput[player_index];
            cursor_item.viewport = viewport;

        }
        /// <summary>
        /// Places the selection frame, and the line marker when line_cursor_too is set, for the
        /// player's corner. It then arranges the hint sprites around the frame. Left corners (even
        /// input_index) grow the hints rightward from the frame, and right corners grow them
        /// leftward. space_y is added to the frame's y only at the end, so the hints are placed
        /// relative to its unshifted y.
        /// </summary>
        private void set_cursor_position(bool line_cursor_too = true)
        {
            int input_index = InputManager.player_to_input_index[player_index];
            Vector2 position = Vector2.Zero;
            Vector2 position_line = Vector2.Zero;
            switch (input_index)
            {
                case 0:
                    if (!vertical)
                    {
                        position = new Vector2(5, 7 * viewport.zoom);
                        position = Vector2.Transform(position, viewport.inverse_draw_transform);
                    }
                    else
                    {
                        position = new Vector2(GraphicSettings.render_width - GraphicSettings.safezone_offset_right_px - (40 + dim_width_backspritevertical - 5) * viewport.zoom, 5);
                        if (viewport != null && viewport.zoom > 1f)
                            position = Vector2.Transform(position, viewport.inverse_draw_transform);
                    }
                    if (line_cursor_too && cursor_line != null)
                    {
                        position_line = new Vector2(10 * viewport.zoom, (26 + space_y) * viewport.zoom);
                        if (viewport != null && viewport.zoom > 1f)
                            position_line = Vector2.Transform(position_line, viewport.inverse_draw_transform);
                    }

                    break;
                case 1:
                    position = new Vector2(GraphicSettings.render_width - 389 * viewport.zoom, 7);
                    if (viewport != null && viewport.zoom > 1f)
                        position = Vector2.Transform(position, viewport.inverse_draw_transform);

                    if (line_cursor_too && cursor_line != null)
                    {
                        position_line = new Vector2(GraphicSettings.render_width - 385 * viewport.zoom, (26 + space_y) * viewport.zoom);
                        if (viewport != null && viewport.zoom > 1f)
                            position_line = Vector2.Transform(position_line, viewport.inverse_draw_transform);
                    }
                    break;
                case 2:
                    position = new Vector2(7 * viewport.zoom, GraphicSettings.render_height - 43 * viewport.zoom);
                    if (viewport != null && viewport.zoom > 1f)
                        position = Vector2.Transform(position, viewport.inverse_draw_transform);

                    if (line_cursor_too && cursor_line != null)
                    {
                        position_line = new Vector2(10 * viewport.zoom, GraphicSettings.render_height - (26 + space_y) * viewport.zoom);
                        if (viewport != null && viewport.zoom > 1f)
                            position_line = Vector2.Transform(position_line, viewport.inverse_draw_transform);
                    }


                    break;
                case 3:
                    position = new Vector2(GraphicSettings.render_width - 389 * viewport.zoom, GraphicSettings.render_height - 43 * viewport.zoom);
                    if (viewport != null && viewport.zoom > 1f)
                        position = Vector2.Transform(position, viewport.inverse_draw_transform);

                    if (line_cursor_too && cursor_line != null)
                    {
                        position_line = new Vector2(GraphicSettings.render_width - 385 * viewport.zoom, GraphicSettings.render_height - (26 + space_y) * viewport.zoom);
                        if (viewport != null && viewport.zoom > 1f)
                            position_line = Vector2.Transform(position_line, viewport.inverse_draw_transform);
                    }

                    break;
            }

            cursor_item.x = (int)position.X;
            cursor_item.y = (int)position.Y;
            // Vector2.Zero doubles as "not computed", so the marker keeps its position when
            // line_cursor_too is false.
            if (cursor_line != null && position_line != Vector2.Zero)
            {
                cursor_line.x = (int)position_line.X;
                cursor_line.y = (int)position_line.Y;
            }


            if (sprite_move_horizontal_qw != null)
            {
                if (vertical)
                {
                    sprite_move_horizontal_qw.x = cursor_item.x - sprite_move_horizontal_qw.width;
                    sprite_move_horizontal_qw.y = cursor_item.y - 10;
                }
                else
                {
                    if (input_index % 2 != 0)
                        sprite_move_horizontal_qw.x = GraphicSettings.render_width - sprite_move_horizontal_qw.width - 6;
                    else
                        sprite_move_horizontal_qw.x = cursor_item.x - 6;
                    sprite_move_horizontal_qw.y = cursor_item.y - 10;
                }
            }
            if (sprite_cycle_variants_s != null)
            {
                if (vertical)
                {
                    // These hint sprites are created together in setup, so when
                    // sprite_cycle_variants_s exists, the move sprites it reads exist too.
                    if (sprite_move_horizontal_qw.visible || sprite_move_vertical_qw.visible)
                        sprite_cycle_variants_s.y = sprite_move_horizontal_qw.y + sprite_move_horizontal_qw.height;
                    else
                        sprite_cycle_variants_s.y = cursor_item.y - 10;
                    sprite_cycle_variants_s.x = cursor_item.x - sprite_cycle_variants_s.width;
                }
                else
                {
                    if (input_index % 2 == 0)
                    {
                        if (sprite_move_horizontal_qw.visible || sprite_move_vertical_qw.visible)
                            sprite_cycle_variants_s.x = sprite_move_horizontal_qw.x + sprite_move_horizontal_qw.width;
                        else
                            sprite_cycle_variants_s.x = cursor_item.x;
                    }
                    else
                    {
                        if (sprite_move_horizontal_qw.visible || sprite_move_vertical_qw.visible)
                            sprite_cycle_variants_s.x = sprite_move_horizontal_qw.x - sprite_cycle_variants_s.width;
                        else
                            sprite_cycle_variants_s.x = GraphicSettings.render_width - sprite_cycle_variants_s.width;
                    }
                    sprite_cycle_variants_s.y = cursor_item.y - 10;
                }
            }
            if (sprite_press_ctrl_shift != null)
            {
                if (vertical)
                {
                    // When the ctrl hint exists, this one is stacked directly above it. In
                    // single-slot mode it follows the variant hint, or sits next to the frame when
                    // that hint is hidden.
                    if (sprite_press_ctrl != null && line_list[0] != null)
                        sprite_press_ctrl_shift.y = 402 - sprite_press_ctrl.height;
                    else if (single_slot)
                    {
                        if (sprite_cycle_variants_s != null && sprite_cycle_variants_s.visible)
                            sprite_press_ctrl_shift.y = sprite_cycle_variants_s.bottom;
                        else
                            sprite_press_ctrl_shift.y = cursor_item.y + 4;
                    }
                    else
                        sprite_press_ctrl_shift.y = 402;

                    sprite_press_ctrl_shift.x = cursor_item.x - sprite_press_ctrl_shift.width - additional_hint_sprite_distancey;
                }
                else
                {
                    if (input_index % 2 == 0)
                    {
                        if (sprite_move_horizontal_qw.visible || sprite_move_vertical_qw.visible)
                        {
                            // The ctrl/shift hint goes after the move hint with an 18-pixel gap,
                            // and moves further by the variant hint's width when that is shown.
                            sprite_press_ctrl_shift.x = sprite_move_horizontal_qw.right + 18;
                            if (sprite_cycle_variants_s.visible)
                                sprite_press_ctrl_shift.x += sprite_cycle_variants_s.width;
                        }
                        else if (sprite_cycle_variants_s.visible)
                        {
                            sprite_press_ctrl_shift.x = sprite_cycle_variants_s.right + 18;
                        }
                        else
                            sprite_press_ctrl_shift.x = cursor_item.x;

                    }
                    else
                    {
                        if (sprite_move_horizontal_qw.visible)
                        {
                            sprite_press_ctrl_shift.x = sprite_move_horizontal_qw.x - sprite_press_ctrl_shift.width;
                            if (sprite_cycle_variants_s.visible)
                                sprite_press_ctrl_shift.x += -sprite_cycle_variants_s.width;
                        }
                        else if (sprite_cycle_variants_s.visible)
                            sprite_press_ctrl_shift.x = sprite_cycle_variants_s.x - sprite_press_ctrl_shift.width;
                        else
                            sprite_press_ctrl_shift.x = GraphicSettings.render_width - sprite_press_ctrl_shift.width;

                    }
                    sprite_press_ctrl_shift.y = cursor_item.y - 10;
                }
            }
            if (sprite_move_vertical_qw != null && line_list[0] != null)
            {
                if (vertical)
                {
                    sprite_move_vertical_qw.x = cursor_item.x - sprite_move_vertical_qw.width - additional_hint_sprite_distancey;
                    sprite_move_vertical_qw.y = cursor_item.y + 5;
                }
                else
                {
                    if (input_index % 2 != 0)
                        sprite_move_vertical_qw.x = cursor_item.x - sprite_move_vertical_qw.width + 10;
                    else
                        sprite_move_vertical_qw.x = cursor_item.x + line_list[0].width;

                    // Top corners keep the line hint level with the frame. Bottom corners lift it
                    // by 60 pixels so it stays on screen.
                    if (input_index == 0 || input_index == 1)
                        sprite_move_vertical_qw.y = cursor_item.y;
                    else
                        sprite_move_vertical_qw.y = cursor_item.y - 48 - 12;
                }
            }
            // The frame is pushed away from the screen edge by space_y last, matching the offset
            // used for the lines.
            if (input_index == 0 || input_index == 1)
                cursor_item.y += space_y;
            else cursor_item.y -= space_y;
        }

        #endregion


        #region metodi

        /// <summary>
        /// Per-frame update. It moves the hover cursor and the name label, slides the frame to
        /// building_window_cursor, lays out again when the active line changed, applies the
        /// line-switching layout, updates all sprites, then handles touch taps and the mouse wheel.
        /// </summary>
        public void update()
        {
            if (hover_rect.width != 0 && hover_rect.height != 0)
            {
                cursor.x = hover_rect.x;
                cursor.y = hover_rect.y;
                cursor.visible = true;
            }
            else
                cursor.visible = false;
            if (sprite_current_item_name != null)
            {
                sprite_current_item_name.update();
                sprite_current_item_name.x = (int)player.screen_pos.X;
                sprite_current_item_name.y = (int)player.screen_pos.Y - item_name_delta_y;
            }
            update_cursor_item_coord_x();

            #region aggiornamento posizione linea di costruzione



            // A line change moves the marker, refreshes the vertical arrows, rescales the lines
            // and raises building_lines_state_changed so the block below re-lays out in this same
            // frame.
            if (line_indx != player.building_line_cursor)
            {
                int input_index = InputManager.player_to_input_index[player_index];
                Vector2 position_line = Vector2.Zero;
                float zoom = 1;
                if (viewport != null)
                    zoom = viewport.zoom;
                if ((input_index == 0 || input_index == 1) && cursor_line != null)
                {
                    if (input_index == 0 || input_index == 1)
                        position_line.Y = (26 + player.building_line_cursor * 40 + space_y) * zoom;
                    else
                        position_line.Y = (26 + player.building_line_cursor * 40 - space_y) * zoom;
                }
                else if ((input_index == 2 || input_index == 3) && cursor_line != null)
                {
                    // Here input_index is 2 or 3, so the else branch applies: y = render_height -
                    // (26 + line * 40 + space_y) * zoom.
                    if (input_index == 0 || input_index == 1)
                        position_line.Y = GraphicSettings.render_height - (26 + player.building_line_cursor * 40 - space_y) * zoom;
                    else
                        position_line.Y = GraphicSettings.render_height - (26 + player.building_line_cursor * 40 + space_y) * zoom;
                }

                if (viewport != null && viewport.zoom > 1f)
                    position_line = Vector2.Transform(position_line, viewport.inverse_draw_transform);
                if (cursor_line != null)
                    cursor_line.y = (int)position_line.Y;
                line_indx = player.building_line_cursor;
                if (vertical)
                {
                    if (line_indx == 0)
                    {
                        sprite_arrow_left.visible = false;
                    }
                    else
                    {
                        sprite_arrow_left.visible = true;
                    }
                    // The right arrow is hidden on the last line (max_building_line_number - 1) or
                    // when there is only one line.
                    if (line_indx == player.max_building_line_number - 1
                        || line_list.Length == 1)
                    {
                        sprite_arrow_right.visible = false;
                    }
                    else
                    {
                        sprite_arrow_right.visible = true;
                    }
                }
                rescale_lines(!vertical);
                player.building_lines_state_changed = true;
            }
            #endregion
            #region aggiornamena scorrimento dela linea di building

            if (player.building_lines_state_changed)
            {
                if (player.building_lines_preview_active)
                {
                    //scorri le come se quella di sotto non ci fosse. Vai a riscalarla in alto
                    visibility_sprites_press_ctrl(false);
                    if (cursor_line != null && !vertical)
                        cursor_line.visible = true;
                    cursor_item.visible = false;
                    if (vertical)
                        line_list[line_indx].y = (int)player.building_original_coords[0].Y;
                    else
                        line_list[line_indx].y = (int)player.building_original_coords[line_indx].Y;
                    line_list[line_indx].x = (int)player.building_original_coords[line_indx].X;
                    MyDebug.WriteLine(String.Format("x: {0}, y: {1}", line_list[line_indx].x, line_list[line_indx].y), MyDebug.LogFlags.General);

                    rescale_lines(!vertical);


                }
                else
                {
                    visibility_sprites_press_ctrl(true);
                    cursor_item.visible = true;
                    if (cursor_line != null)
                        cursor_line.visible = false;
                    for (int i = 0; i < line_list.Count(); i++)
                    {
                        if (i == line_indx)
                        {
                            line_list[i].x = (int)player.building_original_coords[0].X;
                            line_list[i].y = (int)player.building_original_coords[0].Y;
                        }
                        else
                        {
                            line_list[i].x = (int)player.building_original_coords[i].X;
                            line_list[i].y = (int)player.building_original_coords[i].Y;
                            line_list[i].visible = false;

                        }
                    }
                    rescale_lines(false);
                }
                player.building_lines_state_changed = false;
            }
            #endregion
            cursor_item.update();
            if (cursor_line != null)
                cursor_line.update();
            foreach (var s in line_list)
            {
                s.update();
            }

            update_clicked_sprite();
            // Each wheel notch moves the slot cursor once: positive values move left, negative
            // values move right. A value of -2 calls building_cursor_right twice.
            if (InputManager.mouse_wheel != 0)
            {
                if (InputManager.mouse_wheel > 0)
                    for (int i = 0; i != InputManager.mouse_wheel; i++)
                    {
                        GameLogic.players[player_index].building_cursor_left();
                    }
                else
                    for (int i = 0; i != InputManager.mouse_wheel; i--)
                    {
                        GameLogic.players[player_index].building_cursor_right();
                    }
            }
        }


        /// <summary>
        /// Touch tap handling for the bar. Only the first entry of game_space_touches is examined
        /// each frame. A press on a hit area records the touch id and marks it processed with
        /// InputManager. A release with a recorded id acts as a tap, and a held touch sets the
        /// hover index. A tap on the back button ends building mode for player 0.
        /// </summary>
        private void update_clicked_sprite()
        {
            int pi = _hoverIndex;
            if (InputManager.touch_interaction_ui)
            {
                _hoverIndex = -1;
                if (InputManager.direct_mouse_touch_interaction && InputManager.has_touches)
                {
                    foreach (TouchLocation touch in InputManager.game_space_touches)
                    {
                        bool button_up = touch.State == TouchLocationState.Released;
                        Vector2 current_mouse = new Vector2(touch.Position.X, touch.Position.Y);
                        if (viewport.zoom != 1)
                            current_mouse = Vector2.Transform(current_mouse, viewport.inverse_draw_transform);

                        if (back_button_rect != null && back_button_rect.contains(current_mouse))
                        {
                            if (button_up)
                                GameLogic.players[0].building_mode_end();
                        }
                        int item_num = single_slot ? 2 + 1 : rectangles.Length;
                        for (int i = 0; i < item_num; ++i)
                        {
                            if (rectangles[i].Contains(current_mouse))
                            {
                                if (button_up)
                                {

                                    // Arrow taps are ignored at the ends: the left arrow on the
                                    // first line and the right arrow on the last line. Arrow taps
                                    // only raise flags on player 0; the line change itself happens
                                    // in Game_Player.
                                    if (pressed_touches.Contains(touch.Id)
                                        && !(i == 0 && line_indx == 0)
                                        && !(i == 1 && line_indx == player.max_building_line_number - 1))
                                    {
                                        if (line_list.Length == 0)
                                            break;
                                        if (i == 0)
                                            GameLogic.players[0].building_window_cursor_decrement = true;
                                        else if (i == 1)
                                            GameLogic.players[0].building_window_cursor_increment = true;
                                        else
                                            select_item(i - 2);
                                    }
                                }
                                else if (touch.State == TouchLocationState.Pressed)
                                {
                                    pressed_touches.Add(touch.Id);
                                    InputManager.mark_touch_as_processed(touch.Id);

                                }
                                else
                                    _hoverIndex = i;

                                break;
                            }
                        }
                        break;
                    }
                    // A hover change plays a sound. The highlight is set only for slot rectangles,
                    // and only when no line change is still pending.
                    if (_hoverIndex != pi)
                    {
                        Sound.play_hover();

                        if (_hoverIndex < 2
                          || line_indx != player.building_line_cursor
                          || (single_slot && _hoverIndex > 2)
                        )
                            hover_rect.empty();
                        else
                            hover_rect.set(rectangles[_hoverIndex]);
                    }
                }
            }
        }

        /// <summary>
        /// Always targets player 0, matching the touch handlers, which only player 0 registers.
        /// building_index_state_changed tells the player code that building_window_cursor was set
        /// from outside.
        /// </summary>
        private void select_item(int i)
        {

            Game_Player building_player = GameLogic.players[0];
            building_player.building_index_state_changed = true;
            building_player.building_window_cursor = i;

        }

        /// <summary>
        /// changing_lines is true in normal mode, which shows the ctrl, variant and move hints. The
        /// line-switching hint is shown only when it is false.
        /// </summary>
        private void visibility_sprites_press_ctrl(bool changing_lines)
        {
            if (sprite_press_ctrl != null)
                sprite_press_ctrl.visible = changing_lines;
            if (sprite_cycle_variants_s != null)
                sprite_cycle_variants_s.visible = changing_lines && calc_can_cycle_variants();
            if (sprite_move_horizontal_qw != null)
                sprite_move_horizontal_qw.visible = changing_lines && !single_slot;
            if (sprite_move_vertical_qw != null)
                sprite_move_vertical_qw.visible = !changing_lines;
        }
        /// <summary>
        /// Returns true only for event items (_item_id of 2000 or more) whose template has at least
        /// one variant. _item_id 2000 maps to template 0.
        /// </summary>
        private bool calc_can_cycle_variants()
        {
            if (player.current_building_item == null)
                return false;
            if (player.current_building_item._item_id < 2000)
                return false;
            EventTemplate et = DataBase.event_templates[player.current_building_item._item_id - 2000];

            if (et == null)
                return false;
            if (et.variants == null)
                return false;
            if (et.variants.Length == 0)
                return false;
            return true;
        }

        private Game_Player create_all_lines()
        {
            foreach (Sprite sprite in line_list)
                sprite?.bitmap.clear();



            Game_Player player = GameLogic.players[player_index];
            Bitmap gui_Bitmap = GraphicCache.system("gui_panel_building", GraphicSettings.ui_recolor);
            int input_index = InputManager.player_to_input_index[player_index];
            int index_dispose = 0;
            for (int i = 0; i < line_list.Length; i++)
            {
                if (line_list[i] == null || line_list[i].disposed)
                {
                    Sprite sprite = Sprite.Create();
                    sprite.viewport = viewport;


                    if (vertical)
                        sprite.bitmap = new Bitmap(2 * 20, 16 * 24);
                    else
                        sprite.bitmap = new Bitmap(16 * 24, 2 * 20);

                    sprite.z = 100;
                    line_list[i] = sprite;
                }
            }

            line_list[index_dispose].visible = GameLogic.players[player_index].building_line_cursor == 0;
            set_spriteline_position(input_index, index_dispose, line_list, vertical);

            for (int i = 0; i <= line_list.Count() * 12; ++i)
            {
                if ((i != 0 && i % 12 == 0) || i == line_list.Count() * 12)
                {
                    if (i == line_list.Count() * 12)
                        break;
                    index_dispose++;
                    set_spriteline_position(input_index, index_dispose, line_list, vertical);
                }
                if (i == 12 && InputManager.should_show_button_hints(player_index))
                {
                    {
                        create_sprite_press_ctrl();
                        if (vertical)
                        {
                            sprite_press_ctrl.y = 402;
                            sprite_press_ctrl.x = cursor_item.x - sprite_press_ctrl.width - additional_hint_sprite_distancey;
                        }
                        else
                        {
                            if (input_index == 0 || input_index == 1)
                                sprite_press_ctrl.y = line_list[index_dispose].y - 35;
                            else
                                sprite_press_ctrl.y = line_list[index_dispose].y - 20;
                            sprite_press_ctrl.x = line_list[index_dispose].x;
                        }
                    }
                }
                Base.Rect rect = new Base.Rect((i % 12) * 32, 4, 32, 32);
                if (vertical)
                    rect = new Base.Rect(4, (i % 12) * 32, 32, 32);

                if (player.building_mode_PavimentiInterni)
                    line_list[index_dispose].bitmap.draw_with_border(32, new Base.Rect(input_index * 32, 1 * 32, 32, 32), new Base.Rect(32, 0 * 32, 32, 32), rect, gui_Bitmap);
                else
                    line_list[index_dispose].bitmap.draw_with_border(32, new Base.Rect(input_index * 32, 1 * 32, 32, 32), new Base.Rect(0 * 32, 0 * 32, 32, 32), rect, gui_Bitmap);
                Base.Rect icon_rect = new Base.Rect(4 + (i % 12) * 32, 8, 24, 24);
                if (vertical)
                    icon_rect = new Base.Rect(8, 4 + (i % 12) * 32, 24, 24);

                // Slots beyond the placeable list keep only their empty frame.
                if ((i == 0 && single_slot) || (!single_slot && i < player.actual_piazzabili_list.Count))
                {
                    //la riga se è per singolo elemento sta sempre su 0.
                    Game_BaseItem item = player.current_building_item;
                    int number = player.party.item_number(player.current_building_item);
                    if (!single_slot)
                    {
                        Tuple<Game_BaseItem, int> item_tuple = player.actual_piazzabili_list[i];
                        item = item_tuple.Item1;
                        number = item_tuple.Item2;
                    }

                    create_single_item_sprite(player, line_list, item, index_dispose, rect, icon_rect);


                    // A zero count is not drawn, so the slot shows just the image.
                    if (number != 0)
                    {
                        line_list[index_dispose].bitmap.font.scale = 0.5f;
                        if (vertical)
                            line_list[index_dispose].bitmap.draw_text(
                            4, 2 + (i % 12) * 32, 12, 12, number.ToString());
                        else
                            line_list[index_dispose].bitmap.draw_text(
                            2 + (i % 12) * 32, 4, 12, 12, number.ToString());

                        line_list[index_dispose].bitmap.font.scale = 1;
                    }
                }
            }

            return player;
        }
        /// <summary>
        /// Slides the frame along the bar to building_window_cursor, after rebuilding it if the
        /// item changed. Vertical: y = 5 + 32 * zoom * cursor, so cursor 3 at zoom 1 gives 101.
        /// Left corners: x = (7 + 32 * cursor) * zoom, giving 103 for cursor 3. Right corners count
        /// from render_width - 389 * zoom.
        /// </summary>
        public void update_cursor_item_coord_x()
        {
            int input_index = InputManager.player_to_input_index[player_index];


            check_and_create_cursor_item_for_variants();
            if (vertical)
            {
                Vector2 position = new Vector2(0, 5 + 32 * viewport.zoom * player.building_window_cursor);
                if (viewport != null && viewport.zoom > 1f)
                    position = Vector2.Transform(position, viewport.inverse_draw_transform);
                cursor_item.y = (int)position.Y;
            }
            else
            {
                Vector2 position = Vector2.Zero;
                if (input_index == 0 || input_index == 2)
                {
                    position.X = (7 + 32 * player.building_window_cursor) * viewport.zoom;
                }
                else if (input_index == 1 || input_index == 3)
                {
                    // The single-slot formula reduces to render_width - (37 + 32 * cursor) * zoom.
                    // Cursor 0 at zoom 1 gives render_width - 37.
                    if (!single_slot)
                        position.X = GraphicSettings.render_width - (389 - 32 * player.building_window_cursor) * viewport.zoom;
                    else
                        position.X = GraphicSettings.render_width - (389 + 32 * player.building_window_cursor - (30 * 12) + 8) * viewport.zoom;
                }
                if (viewport != null && viewport.zoom > 1f)
                    position = Vector2.Transform(position, viewport.inverse_draw_transform);
                cursor_item.x = (int)position.X;
            }
        }

        /// <summary>
        /// Skipped while the frame exists and the current item is the same instance as
        /// last_selected_building_item. In this class, that field is only assigned in
        /// update_building_single_sprite_preview, so the frame is rebuilt on each call until that
        /// method records the new item. A rebuild renames the label, refreshes the variant hint and
        /// gamepad flags, and places the new frame without moving the line marker.
        /// </summary>
        private void check_and_create_cursor_item_for_variants()
        {
            if (cursor_item != null && ReferenceEquals(player.current_building_item, player.last_selected_building_item))
                return;
            create_current_item_name_sprite(player.current_building_item);

            if (sprite_cycle_variants_s != null)
                sprite_cycle_variants_s.visible = calc_can_cycle_variants();

            if (InputManager.touch_friendly_ui && player.current_building_item != null)
            {
                VirtualGamepad_Hybrid.button_op_notactive[2] = calc_is_placeabletile();
                VirtualGamepad_Hybrid.button_op_notactive[4] = !calc_can_cycle_variants();
            }
            setup_cursor_item();
            set_cursor_position(false);
        }

        /// <summary>
        /// True only for ids from 1000 up to 1999, the tile range. Callers check
        /// current_building_item for null first.
        /// </summary>
        private bool calc_is_placeabletile()
        {
            if (player.current_building_item._item_id < 1000)
                return false;
            if (player.current_building_item._item_id >= 2000)
                return false;
            return true;
        }

        /// <summary>
        /// Writes the item's name into a 196 by 24 label, or falls back to the building_mode_on
        /// vocabulary text when there is no item. The origin is the label's centre, so it floats
        /// centred 64 pixels above the player.
        /// </summary>
        private void create_current_item_name_sprite(Game_BaseItem item)
        {
            string text = null;
            if (item != null)
                text = item.@object.name;
            else
                text = Vocab.command("building_mode_on");
            int width = 196;

            if (sprite_current_item_name == null)
            {
                sprite_current_item_name = Sprite.Create();
                sprite_current_item_name.viewport = viewport;
                sprite_current_item_name.bitmap = new AdvancedBitmap(width, 24);
            }

            sprite_current_item_name.bitmap.clear();
            sprite_current_item_name.x = (int)player.screen_pos.X;
            sprite_current_item_name.y = (int)player.screen_pos.Y - item_name_delta_y;
            sprite_current_item_name.z = 100;
            sprite_current_item_name.ox = sprite_current_item_name.width / 2;
            sprite_current_item_name.oy = sprite_current_item_name.height / 2;
            sprite_current_item_name.visible = true;
            sprite_current_item_name.bitmap.begin_batch();
            sprite_current_item_name.bitmap.font.size = 18;
            sprite_current_item_name.bitmap.draw_text(new Base.Rect(0, 0, sprite_current_item_name.width - 2, sprite_current_item_name.height), text, 1);
            sprite_current_item_name.bitmap.end_batch();
            sprite_current_item_name.update();
            sprite_current_item_name.Refresh();
        }

        /// <summary>
        /// The active line is drawn at full size and always shown. Other lines are drawn at half
        /// size and shown only when other_visible is true.
        /// </summary>
        public void rescale_lines(bool other_visible = true)
        {
            for (int i = 0; i < line_list.Count(); i++)
            {
                if (line_list[i] != null)
                {
                    if (i != player.building_line_cursor)
                    {
                        line_list[i].zoom_x = .5f;
                        line_list[i].zoom_y = .5f;
                        line_list[i].visible = other_visible;
                    }
                    else
                    {
                        line_list[i].zoom_x = 1;
                        line_list[i].zoom_y = 1;
                        line_list[i].visible = true;
                    }
                }
            }
        }

        public void set_actual_line_coords(int line_id)
        {
            if (line_id > 0 && line_id < line_list.Length)
            {
                line_list[line_id].x = (int)player.building_original_coords[0].X;
                line_list[line_id].y = (int)player.building_original_coords[0].Y;
            }
        }

        #endregion
        #region dispose
        /// <summary>
        /// Teardown. It detaches the input handlers, clears the global building flag and every
        /// virtual gamepad inactive flag, then frees the sprites and drops references to them.
        /// line_list is set to null, and the drag handlers check for that.
        /// </summary>
        public void dispose()
        {
            InputManager.DetachAllHandlersFrom(this, player_index);
            InputManager.building_active = false;
            if (InputManager.touch_friendly_ui)
                for (int i = 0; i < VirtualGamepad_Hybrid.button_op_notactive.Length; ++i)
                    VirtualGamepad_Hybrid.button_op_notactive[i] = false;
            foreach (Sprite item in line_list)
            {
                item.dispose();
            }
            line_list = null;


            dispose_building_preview_sprite();
            if (cursor_item != null)
            {
                cursor_item.dispose();
                cursor_item = null;
            }
            if (cursor_line != null)
            {
                cursor_line.dispose();
                cursor_line = null;
            }
            if (sprite_current_item_name != null)
                sprite_current_item_dispose();

            if (sprite_move_horizontal_qw != null)
            {
                sprite_move_horizontal_qw.dispose();
                sprite_move_horizontal_qw = null;
            }
            if (sprite_cycle_variants_s != null)
            {
                sprite_cycle_variants_s.dispose();
                sprite_cycle_variants_s = null;
            }
            if (sprite_press_ctrl_shift != null)
            {
                sprite_press_ctrl_shift.dispose();
                sprite_press_ctrl_shift = null;
            }
            if (sprite_press_ctrl != null)
            {
                sprite_press_ctrl.dispose();
                sprite_press_ctrl = null;
            }
            if (sprite_move_vertical_qw != null)
            {
                sprite_move_vertical_qw.dispose();
                sprite_move_vertical_qw = null;
            }
            if (back_button_sprite != null)
            {
                back_button_sprite.dispose();
                back_button_sprite = null;
            }
            if (sprite_arrow_left != null)
            {
                sprite_arrow_left.dispose();
                sprite_arrow_left = null;
            }
            if (sprite_arrow_right != null)
            {
                sprite_arrow_right.dispose();
                sprite_arrow_right = null;
            }
            if (sprite_zoom_touch != null)
            {
                sprite_zoom_touch.dispose();
                sprite_zoom_touch = null;
            }
            if (cursor != null)
            {
                cursor.dispose();
                cursor = null;
            }
        }

        private void sprite_current_item_dispose()
        {
            sprite_current_item_name.dispose();
            sprite_current_item_name = null;
        }

        #endregion



    }
}
