/*
 * Builds a preview of the current actor in two parts. The first is a separate sprite holding its
 * standing character frame, shadow, name, level, EXP gauge and EXP text. The second is a four-cell
 * grid of STR, AGI, INT and WIS. refresh_preview redraws the sprite, and refresh_data recomputes
 * the grid's texts and colors against the selected equipment's requirements. Setting selected_item
 * or calling on_major_change triggers these refreshes. start_wait_animation and end_wait_animation
 * suspend and resume refresh_preview, and the x and y overrides keep the sprite attached as the
 * window moves.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Drawing;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Vocab = PELRILOR.Rpg.Vocab;

namespace PELRILOR.Windows
{
    public class Window_Inventory2_ActorPreview : Window_InventoryGrid_Base
    {
        const int x_cells = 4;
        const int y_cells = 3;

        public event Action<int> command_select;
        /// <summary>
        /// Source rectangles in the gauge bitmap, all 7 pixels tall. tg_borders holds the left end,
        /// the stretchable middle frame and the right end; tg_bar holds the fill, the fill's end
        /// cap and the empty background. draw_textured_gauge uses both.
        /// </summary>
        private static Rect[] tg_borders = new Rect[]
        {
            new Rect(0, 0, 2, 7),
            new Rect(4, 0, 1, 7),
            new Rect(7, 0, 2, 7),
        };
        private static Rect[] tg_bar = new Rect[]
        {
            new Rect(11, 0, 1, 7),
            new Rect(14, 0, 2, 7),
            new Rect(18, 0, 1, 7),
        };
        /// <summary>
        /// pars holds parameter indices, vals the actor's matching values, and reqs the selected
        /// equipment's requirement for each; refresh_data fills all three.
        /// </summary>
        int[] pars;
        int[] vals;
        int[] reqs;
        public Sprite actor_sprite;
        /// <summary>
        /// colors and texts hold one entry per grid cell. texts stays null until make_controls_list
        /// builds the grid, and other members use that to tell whether the grid exists.
        /// </summary>
        int[] colors;
        string[] texts;
        Bitmap cached_bitmap;
        Rect char_dest;
        /// <summary>
        /// Set by start_wait_animation. While it is true, refresh_preview returns at once and the
        /// sprite keeps its last image.
        /// </summary>
        bool refresh_blocked;
        const int tgh = 7;

        Game_BaseItem _selected_item;
        public Game_BaseItem selected_item
        {
            get { return this._selected_item; }
            set
            {
                // Refreshes only on a real change and only once texts exists, so reassigning the
                // same item, or assigning before the grid is built, redraws nothing.
                if (this._selected_item != value)
                {
                    this._selected_item = value;
                    if (this.texts != null)
                        this.refresh_data();
                }
            }
        }

        public override void on_major_change()
        {
            base.on_major_change();

            // The sprite is redrawn every time; the stat texts are redrawn only once the grid has
            // been built.
            this.refresh_preview();
            if (this.texts != null)
                this.refresh_data();
        }

        public Window_Inventory2_ActorPreview(int player_index, bool compact, Viewport vp)
        {
            int contents_width = (48 + Window_InventoryGrid_Base.cell_spacing) * Window_Inventory2_ActorPreview.x_cells + Window_InventoryGrid_Base.cell_spacing + 8;

            #region preview
            // bh is three cell strides less 16. Compact mode adds 10 pixels to the window height.
            int bh = (48 + Window_InventoryGrid_Base.cell_spacing) * 3 - 16;
            #endregion
            int contents_height = bh + Window_InventoryGrid_Base.cell_spacing + 12;

            if (compact)
                this.initialize(0, 0, contents_width, contents_height + 10);
            else
                this.initialize(0, 0, contents_width, contents_height);

            this.player_index = player_index;
            // The viewport is stored before setup so the actor sprite built later can be placed in
            // it.
            this.viewport = vp;
            this.actor_id = this.party.battle_actors.ElementAtOrDefault(0);

            this.setup(null);
        }

        public override void accept()
        {
            Sound.play_buzzer();
        }

        public void refresh_preview()
        {
            if (this.refresh_blocked)
                return;

            // The character is updated, and also refreshed when it is the player, before its sheet
            // name and index are read.
            this.actor.character.update();
            if (this.actor.character is Game_Player)
                (this.actor.character as Game_Player).refresh();

            string file = this.actor.character.character_name;
            int index = this.actor.character.character_index;

            int cw, ch;
            int pat = 1, dir = 2;

            this.cached_bitmap = GraphicCache.composite_bitmap(file);
            Bitmap shadow_bitmap = GraphicCache.system("_tx_Shadow");
            // The sheet is cut into 12 columns and 8 rows: four blocks across and two down, each
            // block three frames wide and four directions tall.
            cw = this.cached_bitmap.width / 12;
            ch = this.cached_bitmap.height / 8;

            int charw = cw / 2;
            int charh = ch;
            // index picks the block, pat 1 picks the middle frame, and dir 2 gives a row offset of
            // 0. For index 5: x = (1*3 + 1)*cw = 4cw and y = (1*4 + 0)*ch = 4ch.
            int x = (index % 4 * 3 + pat) * cw;
            int y = (index / 4 * 4 + (dir - 2) / 2) * ch;
            Rect char_src = new Rect(x, y, cw, ch);

            int zm = 2;

            #region pixel scale 2 * 2  

            AdvancedBitmap buffer;
            // The existing bitmap is cleared and reused only while its size still matches contents
            // width + 16 by twice the frame height + 16. Otherwise the old bitmap is disposed and
            // replaced.
            if (this.actor_sprite == null)
            {
                this.actor_sprite = Sprite.Create();
                buffer = new AdvancedBitmap(this.contents.width + 16, ch * zm + 16, 0);
                this.actor_sprite.bitmap = buffer;                
            }
            else
            {
                if (this.actor_sprite.bitmap.width != (this.contents.width + 16) || this.actor_sprite.bitmap.height != ch * zm + 16)
                {
                    this.actor_sprite.bitmap.dispose();
                    buffer = new AdvancedBitmap(this.contents.width + 16, ch * zm + 16, 0);
                    this.actor_sprite.bitmap = buffer;
                }
                else
                {
                    buffer = this.actor_sprite.bitmap as AdvancedBitmap;
                    buffer.clear();
                }
            }

            var zoom_pixels = 40;
            int pad = 22 * zm;
            // The shadow is scaled from a 32-pixel base to 40 pixels and then doubled, so a
            // 32-pixel-wide shadow is drawn 80 wide. The shadow and the character are both shifted
            // left of center by pad (44), leaving the right half for text.
            Rect shadow_dest = new Rect(buffer.width / 2 - (int)(shadow_bitmap.width / 32.0f * zoom_pixels / 2.0f * zm) - pad, (ch - (int)(shadow_bitmap.height / 32.0f * zoom_pixels / 2.0f) + 2) * zm,
                shadow_bitmap.width / 32 * zm * zoom_pixels, shadow_bitmap.height * zm);

            #region text block
            // namedest starts at buffer.width/2 + 8, just right of center. The level line, EXP
            // gauge and EXP text are stacked below the name.
            var text_pad = buffer.width / 2 - 8;
            Rect namedest = new Rect(buffer.width - text_pad, shadow_dest.bottom - 42 * zm, text_pad, 16 * zm);
            Rect expdest = new Rect(namedest.x, namedest.bottom, buffer.width / 2 - 8, 16 * zm);

            Rect scorebottom = new Rect(namedest.x, expdest.bottom, buffer.width / 2 - 10, 8 * zm);
            #endregion

            // The frame is drawn at double size, 2*zm pixels from the top. get_actor_sprite_pos
            // later reads this rectangle.
            this.char_dest = new Rect(buffer.width / 2 - charw / 2 * zm - pad, 2 * zm, cw * zm, ch * zm);            

            // Progress through the current level: with current_level_exp 100, next_level_exp 200
            // and exp 150, the rate is 0.5. draw_textured_gauge clamps any value above 1.
            float exp_rate = (float)(this.actor.exp - this.actor.current_level_exp) / (this.actor.next_level_exp - this.actor.current_level_exp);

            // Drawing order matters here: the gauge first, then the shadow, then the frame over
            // the shadow, then the batched text on top.
            this.draw_textured_gauge(GraphicCache.system("ExpBar"), buffer, expdest.x, expdest.y + 20, expdest.width, exp_rate);
            buffer.blt(shadow_dest, shadow_bitmap, new Rect(0, 0, shadow_bitmap.width, shadow_bitmap.height));
            buffer.blt(this.char_dest, this.cached_bitmap, char_src);

            buffer.begin_batch();

            buffer.font.size = 18 * zm;
            buffer.draw_text(namedest, this.actor.name, (int)Control.AlignmentEnum.Center);

            buffer.font.size = 12 * zm;
            buffer.draw_text(expdest, Vocab.level_a + " " + this.actor.level.ToString(), (int)Control.AlignmentEnum.Center);
            var xp_text = string.Format("{0} {1}/{2}", Vocab.xp_a, this.actor.exp, this.actor.next_level_exp);
            // When the full text is wider than its box and exp is above 10000, both numbers are
            // shown in whole thousands, so 12345/20000 becomes 12K/20K. Smaller values keep the
            // full text even when it does not fit.
            if (buffer.measure_text_ex(xp_text).max_x > scorebottom.width)
            {
                if (this.actor.exp > 10000)
                    xp_text = string.Format("{0} {1}K/{2}K", Vocab.xp_a, this.actor.exp / 1000, this.actor.next_level_exp / 1000);
            }

            buffer.font.size = 12 * zm;
            buffer.draw_text(scorebottom, xp_text, (int)Control.AlignmentEnum.Center);

            buffer.end_batch();

            buffer.set_name("actor_sprite");

            #endregion

            // The origin is set to the sprite's right edge and vertical middle. The sprite
            // therefore ends at the window's x plus contents width and is centered on the window's
            // y, and its visibility follows the window's.
            this.actor_sprite.visible = this.visible;
            this.actor_sprite.ox = this.actor_sprite.width;
            this.actor_sprite.oy = this.actor_sprite.height / 2;
            this.actor_sprite.zoom_x = 1.0f;
            this.actor_sprite.zoom_y = 1.0f;
            this.actor_sprite.opacity = 255;
            this.actor_sprite.skew_x = 0.0f;
            this.actor_sprite.viewport = this.viewport;
            this.actor_sprite.z = this.z + 1;
            this.actor_sprite.x = this.x + this.contents.width;
            this.actor_sprite.y = this.y;
            this.actor_sprite.update();
            this.actor_sprite.Refresh();
        }

        public Vector2 get_actor_sprite_pos()
        {
            // Returns the screen point under the character's feet: the sprite's top-left corner
            // plus the center x and bottom y of char_dest.
            Vector2 r = new Vector2(
                this.actor_sprite.x - this.actor_sprite.ox + this.char_dest.x + this.char_dest.width / 2,
                this.actor_sprite.y - this.actor_sprite.oy + this.char_dest.y + this.char_dest.height);
            return r;
        }


        public override void hide()
        {
            // hide, show and dispose expect refresh_preview to have created actor_sprite already.
            this.actor_sprite.visible = false;
            base.hide();
        }

        public override void show()
        {
            this.actor_sprite.visible = true;
            base.show();
        }

        public void draw_textured_gauge(Bitmap bitmap, Bitmap dest, int x, int y, int contents_width, float rate)
        {
            // Only the upper bound is clamped. A rate of 0 or less draws the empty bar with no
            // fill.
            rate = Math.Min(1, rate);

            dest.begin_batch();

            // Layers are drawn back to front: the background across the inner width plus 2, then
            // the fill and its end cap, then the frame middle, then both ends. For contents_width
            // 100 and rate 0.5, the inner width is 96 and bar_length is ceil(48) = 48.
            dest.batch_blt(new Rect(x + tg_borders[0].width - 1, y, contents_width - tg_borders[0].width - tg_borders[2].width + 2, 7), bitmap, tg_bar[2]);

            if (rate > 0)
            {
                int bar_length = (int)Math.Ceiling((contents_width - tg_borders[0].width - tg_borders[2].width) * rate);

                dest.batch_blt(new Rect(x + tg_borders[0].width - 1, y, bar_length, 7), bitmap, tg_bar[0]);
                dest.batch_blt(x + tg_borders[0].width - 1 + bar_length, y, bitmap, tg_bar[1]);
            }
       
            dest.batch_blt(new Rect(x + tg_borders[0].width - 1, y, contents_width - tg_borders[0].width - tg_borders[2].width + 2, 7), bitmap, tg_borders[1]);        

            dest.batch_blt(x, y, bitmap, tg_borders[0]);
            dest.batch_blt(x + contents_width - tg_borders[2].width, y, bitmap, tg_borders[2]);            

            dest.end_batch();
        }

        public override int x
        {
            get { return base.x; }
            set
            {
                base.x = value;
                if (this.actor_sprite != null)
                {
                    // Applies the same offset refresh_preview uses, so moving the window moves the
                    // preview sprite with it.
                    this.actor_sprite.x = this.x + this.contents.width;
                }
            }
        }

        public override int y { get { return base.y; }
            set
            {
                base.y = value;
                if (this.actor_sprite != null)
                {
                    this.actor_sprite.y = this.y;
                }
            }
        }

        public override void dispose()
        {
            // The bitmap is disposed first, then the sprite, then the window itself.
            this.actor_sprite.bitmap.dispose();
            this.actor_sprite.bitmap = null;
            this.actor_sprite.dispose();

            base.dispose();
        }

        protected override void make_controls_list(object ext)
        {
            // Without an actor no grid is made and texts stays null, which keeps selected_item and
            // on_major_change from calling refresh_data.
            if (this.actor == null)
                return;

            // Four slots whose values index texts and colors; draw_stat_icon adds 13 to a slot
            // value to get its parameter term.
            object[] stat_slots = Base.Extensions.Times(4).Select(x => (object)x).ToArray();
            this.colors = new int[stat_slots.Length];
            this.texts = new string[stat_slots.Length];

            this.grid = new Control_SpriteGrid(stat_slots,
                this.draw_stat_icon);

            this.setup_grid();

            // The row is four strides wide, centered, and sits 12 pixels above the window bottom.
            // Each cell is 30 pixels taller than an icon to make room for the value text.
            this.grid.width = (Window_InventoryGrid_Base.cell_size_spacing + 1) * stat_slots.Length;
            this.grid.x = (this.contents.width - this.grid.width) / 2;
            this.grid.item_height = cell_size + 30;
            this.grid.y = this.height - this.grid.item_height - 12;
            this.grid.height = this.grid.item_height;

            this.grid.on_select_ext += this.Grid_on_select_ext;
            this.add_control(this.grid);

            this.refresh_data();
        }

        private void Grid_on_select_ext(object new_index, object old_index)
        {
            // A null selection ends the handler, and the cursor sound plays only when the
            // selection actually moved.
            int index = (int)(this.grid.selected_item ?? -1);
            if (index < 0)
                return;

            if (this.actor != null)
                this.command_select(index);

            if (old_index == null || new_index == null || (int)new_index != (int)old_index)
                Sound.play_cursor(this.player_index);


        }

        void draw_stat_icon(object index_bx, PELRILOR.Base.Rect rect)
        {
            int index = (int)index_bx;

            // Slots 0 to 3 map to parameter terms 13 to 16, the same indices refresh_data puts in
            // pars.
            int iconIndex = index + 13;
            var icon = DataBase.system.terms.@params[iconIndex].icon_index;
            int target_x = rect.x;
            int target_y = rect.y;
            target_x /= 2;
            target_y /= 2;
            this.draw_icon(icon, target_x, target_y, this.actor_id == this.actor_id);
            // The value text is drawn at half render scale under the icon. The previous scale is
            // restored afterwards so later drawing is unaffected.
            var f = contents.font.render_scale;
            contents.font.render_scale *= 0.5f;
            change_color(text_color(this.colors[index]));
            this.draw_text(target_x, rect.bottom / 2 - 11, this.grid.item_width / 2, 8, this.texts[index], (int)Control.AlignmentEnum.Center);
            contents.font.render_scale = f;
        }



        void refresh_data()
        {
            pars = new int[] { 13, 14, 15, 16 };
            // Values are read in the same order as pars, so slot i pairs parameter pars[i] with
            // vals[i].
            vals = new int[] { this.actor.STR, this.actor.AGI, this.actor.INT, this.actor.WIS };

            // reqs stays all zero unless the selected item is equipment. In that case each entry
            // is the equipment's parameter at the matching index.
            this.reqs = new int[4];
            if (this.selected_item != null && this.selected_item.is_equip)
            {
                EquipItem eq = this.selected_item.equip_object;
                reqs = pars.Select(idx => eq.@params[idx]).ToArray();
            }

            var ar = this.frame.height - cell_size - 26;
            var hr = cell_size;

            for (int i = 0; i < this.pars.Length; i++)
            {
                // Color 0 means no requirement, 2 means the requirement is above the current
                // value, and 3 means it is met. With STR 12 and a requirement of 15, the text is
                // 12/15 in color 2.
                int color = (this.reqs[i] == 0) ? 0 : (this.reqs[i] > this.vals[i]) ? 2 : 3;

                string next = "";
                if (this.reqs[i] > 0)
                {
                    next = string.Format("{0}/{1}",
                        this.vals[i], this.reqs[i]);
                }
                else
                {
                    next = string.Format("{0}", this.vals[i]);
                }

                // The grid is invalidated only when a text or color actually changed.
                if (next != this.texts[i] || color != this.colors[i])
                {
                    this.texts[i] = next;
                    this.colors[i] = color;
                    if (this.grid != null)
                        this.grid.Invalidate();
                }
            }
        }

        public Vector2 get_actor_preview_cell_center_coords()
        {
            // x is the sprite's left edge plus half the character width; y is the sprite's anchor,
            // the window's y.
            return new Vector2(
                this.actor_sprite.x - this.actor_sprite.width + this.char_dest.width / 2,                
                this.actor_sprite.y
                );
        }

        public void start_wait_animation()
        {
            // Only refresh_preview is suspended; refresh_data still runs when the item changes.
            this.refresh_blocked = true;
        }

        public void end_wait_animation()
        {
            this.refresh_blocked = false;
        }
    }
}
