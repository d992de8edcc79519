/*
 * Controls that draw game graphics inside a window. Control_Graphics cuts one frame out of a
 * character sheet as its main child bitmap. It adds one child bitmap for each sub-graphic entry,
 * scaled together so the whole stack fits the control's height. Control_GraphicsBox shows a whole
 * bitmap as a grid of cells, splitting tall bitmaps into side-by-side strips, and maps clicks back
 * to a cell position it keeps in pos. Control_GraphicsBox2Bitmap places two sprites where it was
 * last drawn. The icon controls paint an icon id or item icon with optional text, and
 * Control_Image paints cells of an event's character sheet.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Sprites;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Windows {
    /// <summary>
    /// Shows one character frame plus any sub-graphic overlays. The children are rebuilt from the
    /// graphic description by refresh.
    /// </summary>
    public class Control_Graphics : Control {
        /// <summary>
        /// Description of the character sheet, index, pattern, direction and overlay entries that
        /// refresh reads on every rebuild.
        /// </summary>
        PELRILOR.Rpg.EventTemplate.Page.Graphic graphic;
        /// <summary>
        /// Upper bound on the main bitmap's scale; refresh combines it with the fit-to-height limit
        /// it computes from the overlays.
        /// </summary>
        float max_scale;
        /// <summary>
        /// Direction code that overrides graphic.direction when above zero; zero or less keeps the
        /// graphic's own direction.
        /// </summary>
        int forced_dir;
        Control main_graphics;
        /// <summary>
        /// Overlay bitmaps, one per sub-graphic entry that has no particle generator and a
        /// character name, in the order of graphic.subGraphics.
        /// </summary>
        List<Control_Bitmap> sub_graphics;
        bool constrain_proportions;

        Sprite_Character sprite;
        /// <summary>
        /// The control takes the rectangle's position and size, and builds its children right away
        /// through refresh. The graphic must therefore be non-null and its sheet loadable when the
        /// control is constructed.
        /// </summary>
        public Control_Graphics(Rectangle rect, PELRILOR.Rpg.EventTemplate.Page.Graphic graphic, float max_scale = float.MaxValue, int rotate_by = 0) {
            this.x = rect.X;
            this.y = rect.Y;
            this.width = rect.Width;
            this.height = rect.Height;
            this.graphic = graphic;
            this.max_scale = max_scale;
            this.forced_dir = rotate_by;
            this.constrain_proportions = true;

            this.refresh();
        }

        /// <summary>
        /// Whenever the control is not active, every update tears down and rebuilds all child
        /// graphics through recreate.
        /// </summary>
        public override void update() {
            base.update();
            if(this.active == false) {
                this.recreate();
            }
        }
        /// <summary>
        /// Disposes the main bitmap, the sprite and every overlay before refresh, so each rebuild
        /// starts with no stale children attached.
        /// </summary>
        void recreate() {

            if (this.main_graphics != null) {
                this.remove_child(main_graphics, false);
                this.main_graphics.dispose();
            }
            if (this.sprite != null) {
                this.sprite.dispose();
                this.sprite = null;
            }
            if (this.sub_graphics != null) {
                foreach (var s in this.sub_graphics) {
                    this.remove_child(s, false);
                    s.dispose();
                }
                this.sub_graphics.Clear();
            }
            this.refresh();
        }
        /// <summary>
        /// Same teardown as recreate, but finishes with the base disposal instead of rebuilding.
        /// </summary>
        public override void dispose() {
            if (this.main_graphics != null) {
                this.remove_child(main_graphics, false);
                this.main_graphics.dispose();
            }
            if (this.sprite != null) {
                this.sprite.dispose();
                this.sprite = null;
            }
            if (this.sub_graphics != null) {
                foreach (var s in this.sub_graphics) {
                    this.remove_child(s, false);
                    s.dispose();
                }
                this.sub_graphics.Clear();
            }
            base.dispose();
        }
        /// <summary>
        /// Works in two passes. The first pass measures how far the overlays reach above and below
        /// the main frame, which gives a fit-to-height scale. The second pass builds the main frame
        /// bitmap, then places each overlay relative to it using the scale and draw offsets that
        /// the main bitmap reports.
        /// </summary>
        void refresh() {
            if (this.main_graphics != null) {
                this.remove_child(main_graphics, false);
                this.main_graphics.dispose();
            }
            Bitmap character_bitmap;
            int cw, ch, w, h, s, sub_s, max_dir_pattern, temp_h;
            // Direction codes map to sheet rows through (s - 2) / 2, so 2, 4, 6 and 8 select rows
            // 0, 1, 2 and 3.
            s = graphic.direction;
            if (forced_dir > 0) {
                s = forced_dir;
            }
            // With no overlays this stays at 999, so only the max_scale argument limits the main
            // bitmap.
            float max_scaleg = 999;
            // First pass: the vertical extent starts as the main frame's own span, 0 to its
            // height, and each overlay can widen it.
            if (graphic.subGraphics != null && graphic.subGraphics.Length > 0) {
                Sprite.GetCharacterSize(graphic.character_name, out w, out temp_h);
                
                int min_y = 0;
                int max_y = temp_h;
                int size_h = w;

                int size_w = temp_h;
                max_dir_pattern = temp_h;
                foreach (var sub in graphic.subGraphics) {
                    if(sub.particle_gen == 0) {
                        if (sub.character_name != null) {
                            Sprite.GetCharacterSize(sub.character_name, out cw, out ch);
                            sub_s = s;
                            // For even direction codes, s / 2 - 1 gives the same row as (s - 2) /
                            // 2. For example, 6 gives 2.
                            var sub_dir_pattern = sub_s / 2 - 1;

                            // The overlay's own direction wins. Otherwise the per-direction
                            // entry's dir is doubled into a direction code, so a dir of 3 becomes
                            // 6.
                            if (sub.direction > 0) {
                                sub_s = sub.direction;
                                sub_dir_pattern = sub_s / 2 - 1;
                            } else if (sub.directions[sub_dir_pattern].dir > 0) {
                                sub_s = (int)sub.directions[sub_dir_pattern].dir * 2;
                                sub_dir_pattern = sub_s / 2 - 1;
                            }
                            int sub_pattern = graphic.pattern;
                            var sub_w = cw / 2;
                            var sub_h = ch;
                            
                            // Aligns the overlay's bottom with the main frame's bottom, then
                            // applies the overlay's y offset for its direction. Example: offset
                            // -20, main height 48, overlay height 64 gives a top of -36.
                            var temp_y = (int)sub.directions[(sub_s - 2) / 2].y + max_dir_pattern - sub_h;
                            // Tracks the highest top and the lowest bottom of all overlays, so
                            // min_y never goes above zero and max_y never falls below the main
                            // height.
                            min_y = Math.Min(temp_y, min_y);
                            max_y = Math.Max(temp_y + ch, max_y);
                        }
                    }
                }
                // Scale that lets the whole stack fit the control height. Example: height 96 with
                // min_y -16 and max_y 64 gives 96 / 80 = 1.2.
                max_scaleg = ((float)this.height / (float)(max_y - min_y));
            }
            character_bitmap = GraphicCache.character(graphic.character_name);
            Sprite.GetCharacterSize(graphic.character_name, out w, out h);
            // Sheet row within the character block for the chosen direction, using the same
            // mapping as in the first pass.
            var dir_pattern = ((s - 2) / 2);
            max_dir_pattern = h;
            {

                // The sheet holds four characters per row, each three patterns wide and four
                // directions tall. Index 5, pattern 1 and width 48 give x = ((1 * 3) + 1) * 48 =
                // 192, and y = (4 + row) * h.
                int temp_x = ((graphic.character_index % 4) * 3 + graphic.pattern) * w;
                int temp_y = ((graphic.character_index / 4) * 4 + dir_pattern) * h;
                Rect source_rect = new PELRILOR.Base.Rect(temp_x, temp_y, w, h);
                Control_Bitmap main_graphics = new Control_Bitmap(character_bitmap, source_rect);
                main_graphics.constrain_proportions = this.constrain_proportions;
                // The main frame uses whichever is smaller: the overlay fit scale or the caller's
                // max_scale.
                main_graphics.max_scale = Math.Min(max_scaleg, this.max_scale);
                this.main_graphics = main_graphics;
                this.add_child(this.main_graphics);
                // Clears overlays left from an earlier refresh before new ones are added, so the
                // list never holds duplicates.
                if (this.sub_graphics != null) {
                    foreach (var s2 in this.sub_graphics) {
                        this.remove_child(s2, false);
                        s2.dispose();
                    }
                    this.sub_graphics.Clear();
                }
                if (graphic.subGraphics != null && graphic.subGraphics.Length > 0) {
                    if (this.sub_graphics == null) this.sub_graphics = new List<Control_Bitmap>();
                    // The layout is repeated whenever moving the main frame changes its height,
                    // because that changes the scale the main bitmap reports.
                    bool recalc = true;
                    while (recalc) {
                        recalc = false;
                        int draw_xgb;
                        int draw_ythgb;
                        // Scale and draw offsets of the main frame inside its box. Every overlay
                        // in this pass is pinned to exactly this scale.
                        float scale = main_graphics.calc_scale(out draw_xgb, out draw_ythgb);
                        foreach (var sub in graphic.subGraphics) {
                            if (sub.particle_gen == 0) {
                                if (sub.character_name != null) {
                                    var character_bitmap2 = GraphicCache.character(sub.character_name);
                                    Sprite.GetCharacterSize(sub.character_name, out cw, out ch);
                                    sub_s = s;
                                    var sub_dir_pattern = sub_s / 2 - 1;

                                    if (sub.direction > 0) {
                                        sub_s = sub.direction;
                                        sub_dir_pattern = sub_s / 2 - 1;
                                    } else if (sub.directions[sub_dir_pattern].dir > 0) {
                                        sub_s = (int)sub.directions[sub_dir_pattern].dir * 2;
                                        sub_dir_pattern = sub_s / 2 - 1;
                                    }
                                    int sub_pattern = graphic.pattern;
                                    // A positive sub pattern overrides the main graphic's
                                    // animation pattern; otherwise the overlay follows the main
                                    // frame.
                                    if (sub.pattern > 0) {
                                        sub_pattern = sub.pattern;
                                    }
                                    var sub_w = cw / 2;
                                    var sub_h = ch;
                                    // Uses the same sheet layout as the main frame, measured in
                                    // the overlay's own cell size.
                                    temp_x = ((sub.character_index % 4) * 3 + sub_pattern) * cw;
                                    temp_y = ((sub.character_index / 4) * 4 + sub_dir_pattern) * ch;
                                    Rect source_rect_s = new PELRILOR.Base.Rect(temp_x, temp_y, cw, ch);
                                    Control_Bitmap sub_graphics = new Control_Bitmap(character_bitmap2, source_rect_s);
                                    sub_graphics.constrain_proportions = this.constrain_proportions;
                                    sub_graphics.max_scale = scale;
                                    sub_graphics.min_scale = scale;
                                    sub_graphics.overlapping = true;
                                    this.add_child(sub_graphics);
                                    this.sub_graphics.Add(sub_graphics);

                                    // The overlay's box is sized to its scaled frame, so its own
                                    // calc_scale yields offsets comparable with the main frame's.
                                    sub_graphics.width = (int)(scale * cw);
                                    sub_graphics.height = (int)(scale * ch);

                                    int adjx = 0;
                                    int adjy = 0;
                                    sub_graphics.calc_scale(out var sub_draw_xgb, out var sub_draw_ythgb);

                                    sub_graphics.y = 0;
                                    // Horizontal placement: the scaled direction offset, plus the
                                    // difference between the main and overlay draw offsets, plus
                                    // half the width difference. This keeps the two frames centred
                                    // on each other before the offset applies.
                                    sub_graphics.x = (int)(scale * sub.directions[sub_dir_pattern].x) + draw_xgb - sub_draw_xgb + (int)(scale * (w / 2 - sub_w));
                                    // Vertical placement is computed the same way, but starts from
                                    // the main frame's current y and lines up the bottoms through
                                    // h - sub_h.
                                    adjy += this.main_graphics.y + (int)(scale * sub.directions[sub_dir_pattern].y) + (draw_ythgb - sub_draw_ythgb + (int)(scale * (h - sub_h)));
                                    // A negative result means the overlay would stick out above
                                    // the control. In that case the main frame is pushed down
                                    // instead, and the overlay stays at y 0.
                                    if (adjy < 0) {
                                        // When the overshoot is deeper than the main frame's top
                                        // offset, that offset is subtracted once more, which makes
                                        // the downward shift larger.
                                        if (adjy < -draw_ythgb) {
                                            adjy -= draw_ythgb;
                                        }

                                        this.main_graphics.y += -adjy;
                                        // The main frame's height shrinks to the space left below
                                        // its new y, and it never exceeds the control's height.
                                        var oy = Math.Min(this.height, (this.height - this.main_graphics.y));
                                        // Only a changed height changes the main scale, so only
                                        // then is another pass needed.
                                        if (this.main_graphics.height != oy) {
                                            this.main_graphics.height = oy;
                                            recalc = true;
                                        }
                                    } else {
                                        sub_graphics.y += adjy;
                                    }
                                }
                            }
                        }
                        // Every overlay placed in this pass is discarded, and the loop rebuilds
                        // them all against the updated main frame.
                        if (recalc) {
                            foreach (var hull in this.sub_graphics.ToArray()) {
                                this.remove_child(hull, false);
                                this.sub_graphics.Remove(hull);
                                hull.dispose();
                            }

                        }
                    }
                }
                // For this one sheet name at index 0, the finished main frame is moved up by one
                // pixel.
                if (graphic.character_name == "!$Other_96x128_04" && graphic.character_index == 0) {
                    this.main_graphics.y -= 1;
                }
            }
            
        }
        internal override void Draw(Rect parent_rect_globals) {

            base.Draw(parent_rect_globals);
        }
    }
    /// <summary>
    /// Shows a bitmap scaled to fit the screen and divided into cells of a given size. A tall grid
    /// is cut into strips laid side by side. The control tracks the selected cell as a column and
    /// an overall row.
    /// </summary>
    public class Control_GraphicsBox : Control {
        private int split_rows;
        

        Bitmap _current_bitmap;
        /// <summary>
        /// Setting a bitmap recomputes the scale, grid and strips, then resets the selection to the
        /// top-left cell.
        /// </summary>
        public Bitmap current_bitmap {
            get {
                return _current_bitmap;
            }
            set {
                _current_bitmap = value;
                setupSize();
                pos = new Point(0, 0);
            }
        }
        /// <summary>
        /// Cell size in bitmap pixels. An X of zero treats the whole bitmap as one cell and turns
        /// off click selection.
        /// </summary>
        public Point size;
        /// <summary>
        /// Selected cell, where Y counts rows across all strips. Row 14 with 10 rows per strip lies
        /// in the second strip.
        /// </summary>
        public Point pos;
        /// <summary>
        /// Factor from bitmap pixels to screen pixels, set by setupSize. Click handling divides by
        /// it and drawing multiplies by it.
        /// </summary>
        float scale;
        /// <summary>
        /// Size the control asks for after scaling and strip splitting.
        /// </summary>
        public Point requested_control_size;
        /// <summary>
        /// The bitmap is assigned before pos, because the setter resets the selection and the
        /// constructor's pos must win.
        /// </summary>
        public Control_GraphicsBox(Bitmap current_bitmap, Point size, Point pos) {
            this.size = size;
            this.current_bitmap = current_bitmap;
            this.pos = pos;
            this.clicked_handler += on_choseGraphic;
        }

        public event Action<Point> doubleClick;
        /// <summary>
        /// Time of the previous click, compared against the double-click window when the same cell
        /// is clicked again.
        /// </summary>
        private DateTime last_click;
        int ncols;
        int nrows;
        /// <summary>
        /// Number of side-by-side strips, at least 1. split_rows holds the rows per strip.
        /// </summary>
        int n_splits = 1;
        /// <summary>
        /// Works out the scale, the grid and the strip split. It must run before a click or a draw,
        /// because both read scale, ncols, split_rows and n_splits.
        /// </summary>
        public void setupSize() {
            // Without a bitmap the control asks for a default size and a single-cell grid, and
            // leaves the scale unchanged.
            if(current_bitmap == null) {
                requested_control_size = new Point(512, 416);
                split_rows = 1;
                this.nrows = 1;
                this.ncols = 1;
                return;
            }
            scale = 1;
            requested_control_size = new Point((int)(_current_bitmap.width * scale), (int)(_current_bitmap.height * scale));
            // Shrinks by 5% each pass until the width is below the render width. The height must
            // also leave 64 pixels spare, unless doubling the width would still fit, since strips
            // can then absorb the height.
            while (requested_control_size.X >= GraphicSettings.render_width ||
                (requested_control_size.Y > GraphicSettings.render_height - 64 && requested_control_size.X * 2 >= GraphicSettings.render_width)) {
                this.scale *= 0.95f;
                requested_control_size = new Point((int)(_current_bitmap.width * scale), (int)(_current_bitmap.height * scale));
            }
            // Cell size after scaling, or the whole scaled bitmap when no cell size is set.
            Point _s = (this.size.X == 0 ? new Point((int)(_current_bitmap.width * scale), (int)(_current_bitmap.height * scale)) : (size.ToVector2()*scale).ToPoint());

            // A zero scaled cell width would divide by zero, so the grid keeps its old values.
            if (_s.X == 0) return;
            // Cells of at most 32x32 count only whole cells, rounding down. Larger cells round up
            // so a partial last cell still counts, so 100 / 48 gives 3.
            if (_s.X <= 32 && _s.Y <= 32) {
                this.ncols = requested_control_size.X / _s.X;
                this.nrows = requested_control_size.Y / _s.Y;
            } else {
                this.ncols = (int)Math.Ceiling((float)requested_control_size.X / (float)_s.X);
                this.nrows = (int)Math.Ceiling((float)requested_control_size.Y / (float)_s.Y);
            }


            split_rows = this.nrows;
            n_splits = 1;
            // Add strips until the height fits with 64 pixels spare. 20 rows in 2 strips gives
            // (20+2-1)/2 = 10 rows each; stop once the strips would pass the width less 128 or
            // exceed 10.
            while (requested_control_size.Y > GraphicSettings.render_height - 64) {
                n_splits++;
                split_rows = (this.nrows + n_splits - 1) / n_splits;
                requested_control_size.Y = split_rows * _s.Y;
                requested_control_size.X = ncols * n_splits * _s.X;
                if(requested_control_size.X > GraphicSettings.render_width - 128 || n_splits > 10) {
                    break;
                }
            }
        }
        /// <summary>
        /// Turns a click into a cell. A click on the selected cell within the double-click time
        /// raises doubleClick; a click elsewhere moves the selection.
        /// </summary>
        private void on_choseGraphic(object sender, EventClickArgs arg) {
            var _click_pos = arg.click_pos;
            if(this.size.X == 0) {
                return;
            }
            // Converts screen coordinates back to unscaled bitmap pixels, matching the cell size
            // units.
            _click_pos = new Point((int)(_click_pos.X/scale), (int)(_click_pos.Y / scale));
            if (_click_pos.X > _current_bitmap.width*n_splits || _click_pos.Y > split_rows*n_splits*size.Y) {
                return;
            }
            // Each strip spans one bitmap width, so the strip index is X divided by that width.
            // Example: width 384 and X 400 give strip 1 with local X 16.
            int actual_split = _click_pos.X / _current_bitmap.width;
            _click_pos.X = _click_pos.X - (actual_split * _current_bitmap.width);
            // Rows in later strips continue the row count. With 10 rows per strip, local row 3 in
            // strip 1 becomes row 13.
            Point new_pos = new Point(_click_pos.X / size.X, _click_pos.Y / size.Y + (actual_split * split_rows));
            if (pos == new_pos) {
                if (DateTime.Now < last_click + InputSettings.DoubleClickTime) {
                    doubleClick?.Invoke(pos);
                }
            } else {
                pos = new_pos;
            }
            // Recorded on every click, so a double-click needs two clicks on the same cell, each
            // within the window of the one before.
            last_click = DateTime.Now;
            Invalidate();

            // For bitmaps whose name contains this text, the cell is also shown as an icon number
            // counted with 42 cells per row.
            if(this._current_bitmap.text_name.Contains("IconSetSquared")) {
                this.window?.show_feedback("IconId: " + (new_pos.X +new_pos.Y*42), 1.5f, opacity: 164);
            }
            arg.Consumed = true;
        }

        /// <summary>
        /// Blits each strip next to the previous one, draws a separator before every strip after
        /// the first, then outlines the selected cell.
        /// </summary>
        internal override void Draw(Rect draw_rect) {
            if (split_rows == 0)
                return;
            // Splits the overall row into a strip and a row within it. Example: pos (3, 14) with
            // 10 rows per strip and 8 columns gives strip 1, column 11 and row 4.
            int current_split = pos.Y / split_rows;
            int current_graphic_index = (current_split * ncols) + pos.X;
            int pos_y = (pos.Y) % split_rows;
            if (_current_bitmap == null) return;
            if (!_current_bitmap.has_texture) return;
            Point grid_size = (this.size.X == 0 ? new Point(_current_bitmap.width, _current_bitmap.height) : this.size);
            Vector2 draw_sizev = (this.size.X == 0 ? new Vector2(_current_bitmap.width * scale, _current_bitmap.height * scale) : this.size.ToVector2()*scale);
            Point start_p = new Point(draw_rect.x, draw_rect.y);

            // Source rectangle of one strip, in unscaled bitmap pixels. The loop moves it down by
            // one strip height each pass.
            Rect draw_rect2 = new Rect(0, 0, ncols * grid_size.X, split_rows * grid_size.Y);

            for (int i=0;i<n_splits;i++) {
                draw_rect2.y = i * (split_rows * grid_size.Y);
                // The last strip is clipped to the bitmap's bottom and right edges, then its full
                // size is restored for the next pass.
                if (draw_rect2.bottom > current_bitmap.height) {
                    draw_rect2.height = current_bitmap.height - draw_rect2.y;
                }
                if(draw_rect2.right > current_bitmap.width) {
                    draw_rect2.width = current_bitmap.width - draw_rect2.x;
                }
                window.contents.blt(start_p.X + (i * ncols) * grid_size.X, start_p.Y, _current_bitmap, draw_rect2, 255, scale);
                draw_rect2.width = ncols * grid_size.X;
                draw_rect2.height = split_rows * grid_size.Y;
                if (i > 0) {
                    // Separator 2 pixels wide at the strip's left edge, extending 16 pixels above
                    // and below the strip.
                    window.contents.fill_rect(new Rect(start_p.X + (i * ncols) * grid_size.X - 1, start_p.Y - 16, 2, draw_rect2.height + 32), new Color(255, 0, 255));
                }
            }
            
            if (draw_sizev.X != 0) {
                
                Color rect_fill = new Color(196, 196, 196, 196);

                // The outline is placed by its global column and drawn at the scaled cell size. It
                // is clipped to the control's right and bottom edges.
                int draw_x = (int)(draw_rect.x + current_graphic_index * draw_sizev.X);
                int draw_width = (int)Math.Min(draw_sizev.X, width + draw_rect.x - draw_x);

                int draw_y = (int)(draw_rect.y + pos_y * draw_sizev.Y);
                int draw_height = (int)Math.Min(draw_sizev.Y, height + draw_rect.y - draw_y);

                // The outline is made of four bars, each 2 pixels thick: top, bottom, left and
                // right.
                window.contents.fill_rect(new Rect(draw_x, draw_y, draw_width, 2), rect_fill);
                window.contents.fill_rect(new Rect(draw_x, draw_y + draw_height - 2, draw_width, 2), rect_fill);
                window.contents.fill_rect(new Rect(draw_x, draw_y, 2, draw_height), rect_fill);
                window.contents.fill_rect(new Rect(draw_x + draw_width - 2, draw_y, 2, draw_height), rect_fill);
            }
        }

        internal Point selectedPoint() {
            return this.pos;
        }
    }
    /// <summary>
    /// Shows two bitmaps as sprites stacked at the same spot, where the control was last drawn. Its
    /// Draw records the rectangle, and its update moves the sprites there.
    /// </summary>
    class Control_GraphicsBox2Bitmap : Control {

        public Sprite sprite1;
        public Sprite sprite2;

        public Control_GraphicsBox2Bitmap(Bitmap b1, Bitmap b2, int x, int y) {
            this.x = x;
            this.y = y;
            this.sprite1 = new Sprite();
            this.sprite1.bitmap = b1;
            // Sprites start hidden and become visible on the first update.
            this.sprite1.visible = false;
            this.sprite2 = new Sprite();
            this.sprite2.bitmap = b2;
            this.sprite2.visible = false;
        }
        public void setBdown(Bitmap b) {
            this.sprite1.bitmap = b;
        }
        public void setBup(Bitmap b) {
            this.sprite2.bitmap = b;
        }

        Rect draw_rect;
        /// <summary>
        /// Every update shows both sprites at z 255. Until the first Draw has stored a rectangle,
        /// they are not moved.
        /// </summary>
        public override void update() {
            base.update();
            this.sprite1.visible = true;
            this.sprite1.z = 255;
            this.sprite2.visible = true;
            this.sprite2.z = 255;
            if (this.draw_rect == null) return;
            // The window's contents offset turns the control's draw rectangle into sprite screen
            // coordinates.
            this.sprite1.x = draw_rect.x+(int)this.window.contents_pos.X;
            this.sprite1.y = draw_rect.y + (int)this.window.contents_pos.Y;
            this.sprite2.x = draw_rect.x + (int)this.window.contents_pos.X;
            this.sprite2.y = draw_rect.y + (int)this.window.contents_pos.Y;
            this.sprite1.update();
            this.sprite2.update();
        }

        /// <summary>
        /// No painting happens here; the rectangle is kept for the next update.
        /// </summary>
        internal override void Draw(Rect draw_rect) {
            this.draw_rect = draw_rect;
        }

        public override void dispose() {
            this.sprite1.dispose();
            this.sprite2.dispose();
            base.dispose();
        }
    }
    /// <summary>
    /// Selectable 50x24 cell that paints an icon id, an item or a game item, with optional text
    /// either overlaid or placed to the right.
    /// </summary>
    public class Control_IconValue : Control_Selectable {
        public int icon_id;
        string text;
        bool enabled;
        int color;
        bool overlay_number;
        public bool show_border = false;
        public Game_BaseItem gitem;
        public BaseItem item;

        public float scale = 1;
        /// <summary>
        /// The fourth argument sets overlay_number. Only this constructor hooks the hover
        /// highlight.
        /// </summary>
        public Control_IconValue(int icon_id, string text = null, bool enabled = true, bool use_default_control_position = true, int color = 0, float scale = 1) {
            this.icon_id = icon_id;
            this.overlay_number = use_default_control_position;
            this.height = 24;
            this.width = 50;
            this.text = text;
            this.enabled = enabled;
            this.color = color;
            this.scale = scale;

            this.hover += Control_IconValue_hover;
        }

        /// <summary>
        /// While selectable and active, it sets the window's hover rectangle to the control grown
        /// on every side by the window boost plus the control boost. A boost of 3 turns 50x24 into
        /// 56x30.
        /// </summary>
        private bool Control_IconValue_hover(Point arg1, bool arg2) {
            if (this.selectable && this.active) {
                int cursor_size_boost = window.controls_cursor_size_boost + this.cursor_size_boost;
                window.hover_rect.set(this.global_window_rect.x - cursor_size_boost, this.global_window_rect.y - cursor_size_boost,
                    this.global_window_rect.width + 2 * cursor_size_boost, this.global_window_rect.height + 2 * cursor_size_boost);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An icon_id of -1 makes Draw use the item. A game item, when set, takes precedence over
        /// the base item.
        /// </summary>
        public Control_IconValue(BaseItem item, string text = null, bool enabled = true, bool overlay_number = true, int color = 0, float scale = 1) {
            this.item = item;
            this.icon_id = -1;
            this.overlay_number = overlay_number;
            this.height = 24;
            this.width = 50;
            this.text = text;
            this.enabled = enabled;
            this.color = color;
            this.scale = scale;
        }
        public Control_IconValue(Game_BaseItem gitem, string text = null, bool enabled = true, bool overlay_number = true, int color = 0, float scale = 1) {
            this.gitem = gitem;
            this.icon_id = -1;
            this.overlay_number = overlay_number;
            this.height = 24;
            this.width = 50;
            this.text = text;
            this.enabled = enabled;
            this.color = color;
            this.scale = scale;
        }
        public override void dispose() {
            this.item = null;
            base.dispose();
        }
        internal override void Draw(Rect draw_rect) {
            base.Draw(draw_rect);
            // Nothing is drawn for an icon id of 0 without an item. A negative id with a null item
            // still reaches the item drawing calls.
            if (this.item == null && this.icon_id == 0) return;
            Color col = window.text_color(this.color);
            window.change_color(col, this.enabled);
            
            // Overlay mode centres a 24x28 box in the cell and writes the text over its lower
            // part. Side mode puts the icon at the left edge with the text 24 pixels to its right.
            if (this.overlay_number) {

                if (scale != 1f) {
                    // Centres the scaled box. Scale 2 in a 50x24 cell gives x + 1 and y - 16.
                    var temp_x = draw_rect.x + (draw_rect.width - (int)(24 * scale)) / 2;
                    var temp_y = draw_rect.y + (draw_rect.height - (int)(28 * scale)) / 2;
                    if (icon_id >= 0) {
                        window.draw_icon_with_scale(this.icon_id, temp_x, temp_y, this.enabled, scale);
                    } else {
                        if (gitem != null) {
                            window.draw_item_icon_with_scale(this.gitem, temp_x, temp_y, scale, this.enabled);
                        } else {
                            window.draw_item_icon_with_scale(this.item, temp_x, temp_y, scale, this.enabled);
                        }
                    }
                    if (show_border) {
                        // Icon 650 is painted over the item as its border, at the same place and
                        // scale.
                        window.draw_icon_with_scale(650, temp_x, temp_y, this.enabled, scale);
                    }
                    
                    // A text of "-" is skipped in overlay mode, but not in side mode.
                    if (this.text != null && this.text != "-") {
                        var font_size = window.contents.font.size;
                        // Scales the font and rounds down to a multiple of 4. Size 22 at 1.5 gives
                        // 33, then 32. The original size is restored after the text is drawn.
                        var scaled_font_size = 4*(int)(window.contents.font.size*scale / 4);
                        window.contents.font.size = scaled_font_size;
                        window.draw_text_ex(draw_rect.x, temp_y + (int)(10 * scale), this.text, draw_rect.width, 10, 1, false);
                        window.contents.font.size = font_size;
                    }
                } else {
                    var temp_x = draw_rect.x + (draw_rect.width - 24) / 2;
                    var temp_y = draw_rect.y + (draw_rect.height - 28) / 2;
                    if (icon_id >= 0) {
                        window.draw_icon(this.icon_id, temp_x, temp_y, this.enabled);
                    } else {
                        if (gitem != null) {
                            window.draw_item_icon(this.gitem, temp_x, temp_y, this.enabled);
                        } else {
                            window.draw_item_icon(this.item, temp_x, temp_y, this.enabled);
                        }
                    }

                    if (show_border) {
                        window.draw_icon(650, temp_x, temp_y, this.enabled);
                    }
                    if (this.text != null && this.text != "-") {
                        window.draw_text_ex(draw_rect.x, temp_y + 10, this.text, draw_rect.width, 10, 1, false);
                    }
                }
            } else {

                // The icon is centred in a 28-pixel-tall band. Item icons in this mode are drawn
                // without the scale.
                var s = draw_rect.y + (draw_rect.height - 28) / 2;
                if (icon_id >= 0) {
                    if (scale != 1) {
                        window.draw_icon_with_scale(this.icon_id, draw_rect.x, s, this.enabled, scale);
                    } else {
                        window.draw_icon(this.icon_id, draw_rect.x, s, this.enabled);
                    }
                } else {
                    if (gitem != null) {
                        window.draw_item_icon(this.gitem, draw_rect.x, s, this.enabled);
                    } else {
                        window.draw_item_icon(this.item, draw_rect.x, s, this.enabled);
                    }
                }
                if (show_border) {
                    window.draw_icon(650, draw_rect.x, s, this.enabled);
                }
                if (this.text != null) {
                    window.draw_text_ex(draw_rect.x + 24, draw_rect.y, this.text, draw_rect.width - 24, draw_rect.height, 1, false);
                }
            }
        }
    }
    /// <summary>
    /// Selectable 50x24 cell that draws its icon or item centred, but only while selected. Changes
    /// through the setters repaint it.
    /// </summary>
    class Control_RecipeIcon : Control_Selectable {
        public bool enabled;

        int _icon_id;
        public int icon_id {
            get {
                return _icon_id;
            }
            // Assigning the same value does nothing, so the control is not repainted needlessly.
            set {
                if(_icon_id == value) {
                    return;
                }
                this._icon_id = value;
                this.Invalidate();
            }
        }
        BaseItem _item;
        public BaseItem item {
            get {
                return _item;
            }
            set {
                if (_item == value) {
                    return;
                }
                this._item = value;
                this.Invalidate();
            }
        }
        public Control_RecipeIcon(int icon_id, bool enabled) {
            this._icon_id = icon_id;
            this.height = 24;
            this.width = 50;
            this.enabled = enabled;

            this.hover += Control_IconValue_hover;
            this.clicked_handler += Control_RecipeIcon_clicked;
        }

        /// <summary>
        /// Marks clicks as handled, so they go no further than this control.
        /// </summary>
        private void Control_RecipeIcon_clicked(object sender, EventClickArgs arg) {
            arg.Consumed = true;
        }

        public override bool on_click(Point click_pos) {
            return base.on_click(click_pos);

        }
        private bool Control_IconValue_hover(Point arg1, bool arg2) {
            if (this.selectable && this.active) {
                window.hover_rect.set(this.global_window_rect);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the icon-id constructor, this one hooks neither the hover nor the click handler.
        /// </summary>
        public Control_RecipeIcon(BaseItem item, bool enabled) {
            this._item = item;
            this._icon_id = -1;
            this.height = 24;
            this.width = 50;
            this.enabled = enabled;
        }
        public override void dispose() {
            this._item = null;
            base.dispose();
        }
        internal override void Draw(Rect draw_rect) {
            base.Draw(draw_rect);
            // As in Control_IconValue, an icon id of 0 without an item draws nothing.
            if (this._item == null && this._icon_id == 0)
                return;
            if (selected==false) return;
            {
                var s = draw_rect.y + (draw_rect.height - 24) / 2;
                if (_icon_id >= 0) {
                    window.draw_icon(_icon_id, draw_rect.x + (draw_rect.width - 24) / 2, s, enabled);
                } else {
                    window.draw_item_icon(_item, draw_rect.x + (draw_rect.width - 24) / 2, s, enabled);
                }
            }
        }
    }
    /// <summary>
    /// Icon cell with text that can be drawn at double size. The text sits under the icon in
    /// overlay mode, or to the right otherwise.
    /// </summary>
    class Control_IconValue2x : Control_Selectable {
        private int icon_id;
        string text;
        bool enabled;
        int color;
        bool overlay_number;
        bool big;
        public bool show_border = false;
        public BaseItem item;
        public bool allow_text_overflow;

        public int text_padding = 1;
        /// <summary>
        /// Any non-negative value fills the cell with the first text color before the icon is
        /// drawn.
        /// </summary>
        internal int back_color = -1;
        /// <summary>
        /// Size and content come from set, which needs big to be assigned first.
        /// </summary>
        public Control_IconValue2x(int icon_id, string text, bool enabled, bool overlay_number, bool big, int color = 0) {
            this.big = big;
            set(icon_id, text, enabled, overlay_number, color);
        }
        public Control_IconValue2x(BaseItem item, string text, bool enabled, bool overlay_number, bool big, int color = 0) {
            this.big = big;
            this.item = item;
            // Prepares the item's icon before the first draw; Invalidate repeats this on each
            // later self-invalidation.
            Window_Base.ensure_item_icon_ready(item);
            set(-1, text, enabled, overlay_number, color);
        }
        public override void dispose() {
            this.item = null;
            base.dispose();
        }
        public override void Invalidate(bool from_child = false) {
            if (from_child == false && item != null) {
                Window_Base.ensure_item_icon_ready(item);
            }
            base.Invalidate(from_child);
        }
        internal override void Draw(Rect draw_rect) {
            base.Draw(draw_rect);
            if(back_color >= 0) {
                window.contents.fill_rect(draw_rect, Base.Color.textColors[0]);
            }
            Matrix transformMatrix = Matrix.Identity;
            int x = draw_rect.x, y = draw_rect.y;
            // Big mode draws through a 2x transform, so the coordinates are halved to land the
            // icon at the same screen spot at double size.
            if (big) {
                transformMatrix.M11 = transformMatrix.M22 = 2;
                x = x / 2;
                y = y / 2;
            }
            Graphics.prepare_draw_over("Draw", window.contents, false, matrix: transformMatrix);
            if (this.icon_id >= 0) {
                window.draw_icon(this.icon_id, x, y, this.enabled);
            } else if (this.item != null) {
                window.draw_item_icon(this.item, x, y, this.enabled);
            }
            Graphics.end_draw_over();
            if (this.text != null && this.text != "-") {
                Color col = window.text_color(this.color);
                window.change_color(col, this.enabled);
                var font_size = window.contents.font.size;
                // In normal size the text uses a font 4 points smaller, and the size is restored
                // after drawing.
                if(!big)window.contents.font.size = font_size - 4;
                if (overlay_number) {
                    var draw_x = draw_rect.x + 1;
                    var draw_w = draw_rect.width - 2;
                    if (allow_text_overflow) {
                        // Overflow widens the text box by half, from 22 to 33 for a 24-wide cell.
                        // Text padding 2 keeps the right edge fixed and clears the newly covered
                        // band left of the cell first. Padding 1 shifts the box by half the new
                        // width, for example x + 6.
                        int new_draw_w = (int)(draw_w * 1.5f);
                        if(text_padding == 2) {
                            draw_x = draw_x + draw_w - new_draw_w;
                            window.contents.clear_rect(new Rect(draw_x, draw_rect.bottom - (big ? 24 : 18), new_draw_w - draw_w, (big ? 24 : 12)));
                        }else if(text_padding == 1) {
                            draw_x = draw_x + draw_w - new_draw_w/2;
                        }
                        draw_w = new_draw_w;
                    }
                    window.draw_text_ex(draw_x, draw_rect.bottom - (big ? 24 : 18), this.text, draw_w, (big ? 24 : 12), text_padding, false);
                } else {
                    // Side text is anchored to the right edge: 48 pixels wide in big mode,
                    // otherwise the cell width minus the 24-pixel icon.
                    var draw_w = (big ? 48 : (draw_rect.width - 24));
                    var draw_x = draw_rect.right - draw_w;
                    if (allow_text_overflow) {
                        // Side text overflow widens the box five times, with the same left shift
                        // for padding 2 and padding 1 as in overlay mode.
                        int new_draw_w = draw_w * 5;
                        if (text_padding == 2) {
                            draw_x = draw_x + draw_w - new_draw_w;
                        } else if (text_padding == 1) {
                            draw_x = draw_x + draw_w - new_draw_w / 2;
                        }
                        draw_w = new_draw_w;
                    }
                    window.draw_text_ex(draw_x, (int)draw_rect.Center.Y - (big ? 10 : 6), this.text, draw_w, (big ? 10 : 20), text_padding, false);
                }
                if(!big)window.contents.font.size = font_size;
            }
        }

        /// <summary>
        /// Sets the content and resizes the cell. Overlay mode is 24x42 normally or 48x74 when big;
        /// side mode is 48x24 or 96x48. The control then repaints.
        /// </summary>
        internal void set(int icon_id, string text, bool enabled, bool overlay_number, int color) {
            this.icon_id = icon_id;
            this.overlay_number = overlay_number;
            int scale = big ? 2 : 1;
            if (overlay_number) {
                this.width = 24*scale;
                this.height = (24 + (big?13:18))*scale;
            } else {
                this.width = 48 * scale;
                this.height = 24 * scale;
            }
            this.text = text;
            this.enabled = enabled;
            this.color = color;
            this.Invalidate();
        }
    }
    [Obsolete()]
    public class Control_Image : Control {
        public bool locked;

        Bitmap bitmap;
        Vector2 position;
        Game_Event eve;
        /// <summary>
        /// Loads the bitmap from the given folder at once, but Draw paints nothing until set_data
        /// has supplied an event.
        /// </summary>
        public Control_Image(string filename, string folder, Vector2 position, int width, int height, bool locked = false) {
            this.position = position;
            this.width = width;
            this.height = height;
            bitmap = GraphicCache.load_bitmap(folder, filename);
            this.locked = locked;
        }

        private bool ControlImage_clicked(Point arg) {
            return false;
        }

        internal override void Draw(Rect draw_rect) {
            if (this.visible == false) {
                return;
            }
            if (this.eve == null) {
                return;
            }
            // Copies the cell at position * 32 with the control's size, and paints it at twice the
            // scale.
            window.contents.blt(draw_rect.x, draw_rect.y, this.bitmap, new Rect((int)position.X*32, (int)position.Y*32, width, height), 255, scale: 2);
            
        }
        /// <summary>
        /// Loads the event page's character sheet from the Characters folder, resets the cell to
        /// the top-left, and repaints.
        /// </summary>
        internal void set_data(Game_Event eve) {
            this.eve = eve;
            var image_name = eve.page.graphic.character_name;
            var image_folder = "Characters";
            this.position.X = 0;
            this.position.Y =  0;
            this.bitmap = GraphicCache.load_bitmap(image_folder, image_name);
            this.Invalidate();
        }
    }
}
