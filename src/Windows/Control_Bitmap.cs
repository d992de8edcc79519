/*
 * Draws a bitmap, or a source rectangle of it, into a control's area, and adds a character preview
 * built on the same drawing. Control_Bitmap either stretches the source over the whole area or,
 * with constrain_proportions, scales it uniformly within min_scale and max_scale. In that case it
 * centres the image horizontally, aligns it vertically and records the offset and scale in
 * transformation_matrix. Control_Character picks a frame cell from a character sheet in refresh,
 * hands it to setup, and after the base Draw reads transformation_matrix to place accessory
 * sub-graphics over that frame. Clicks start its animation, then turn it, switch character or save
 * the bitmap.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using System;

namespace PELRILOR.Windows
{
    public class Control_Bitmap : Control
    {
        /// <summary>
        /// Used together with constrain_proportions: scales above 1 are cut down to whole numbers,
        /// while scales of 1 or less stay fractional.
        /// </summary>
        public bool force_pixel_perfect;
        public Bitmap bitmap;
        /// <summary>
        /// Region of bitmap that is drawn; its width and height are the base size every scale is
        /// computed from.
        /// </summary>
        protected Rect src_rect;

        /// <summary>
        /// Should the aspect ratio of this control be retained when scaled to the selected_rect
        /// </summary>
        public bool constrain_proportions;
        /// <summary>
        /// Set on each Draw to the offset (dx, dy) followed by the scale (sx, sy). With XNA's
        /// row-vector order, M41 holds dx*sx, M42 holds dy*sy, and M11 and M22 hold the scales.
        /// </summary>
        protected Matrix transformation_matrix;
        /// <summary>
        /// Limits that each axis scale is clamped to before any pixel-perfect rounding.
        /// </summary>
        public float max_scale = float.MaxValue;
        public float min_scale = 0.001f;
        /// <summary>
        /// Vertical placement when the scaled image is shorter than the area: 1 centres it, 2 puts
        /// it at the bottom, and any other value leaves it at the top.
        /// </summary>
        public int y_aligment = 1;

        public Control_Bitmap()
        {

        }

        public Control_Bitmap(Bitmap bitmap, Rect src_rect = null)
        {
            setup(bitmap, src_rect);
        }

        /// <summary>
        /// Stores the bitmap reference as given and invalidates so the next Draw uses it; dispose
        /// later disposes that same object.
        /// </summary>
        public void setup(Bitmap bitmap, Rect src_rect)
        {
            this.bitmap = bitmap;
            // No source rect means the whole bitmap.
            this.src_rect = src_rect ?? bitmap?.rect;
            Invalidate();
        }

        public override void dispose()
        {
            // Disposes the held bitmap along with the control, so a subclass that borrows a shared
            // bitmap clears the field before calling this.
            bitmap?.dispose();
            base.dispose();
        }

        internal override void Draw(Rect parent_rect_globals)
        {
            // Copied so the parent's rectangle is not altered when the size and offsets are
            // applied below.
            Rect draw_rect = new Rect(parent_rect_globals);
            int w = draw_rect.width, h = draw_rect.height;
            int dy = 0, dx = 0;
            float sy = 1, sx = 1;
            // Without this branch the source is stretched over the whole parent area, sx and sy
            // stay 1, and the matrix is a zero translation.
            if(constrain_proportions)
            {
                // Keep it locked to an integer scale to look pixel perfect
                float scale_h = Math.Min(Math.Max(min_scale, (float)h / src_rect.height), max_scale);
                float scale_w = Math.Min(Math.Max(min_scale, (float)w / src_rect.width), max_scale);
                if(force_pixel_perfect)
                {
                    scale_h = (scale_h > 1) ? (int)scale_h : scale_h;
                    scale_w = (scale_w > 1) ? (int)scale_w : scale_w;
                }
                // Example: a 100x60 area and a 32x32 source with pixel-perfect on give scale_w
                // 3.125, cut to 3, and scale_h 1.875, cut to 1. So scale_f is 1 and the image
                // stays 32x32.
                float scale_f = Math.Min(scale_h, scale_w);
                sx = scale_f;
                sy = scale_f;
                if (!constrain_proportions)
                {
                    sx = scale_w;
                    sy = scale_h;
                }

                int w1 = (int)(sx * src_rect.width);
                int h1 = (int)(sy * src_rect.height);
                // Horizontally the scaled image is always centred; in the example above dx is (100
                // - 32) / 2 = 34.
                if (w1 != w)
                {
                    draw_rect.width = w1;
                    dx += (w - w1) / 2;
                }
                if(h1 != h)
                {
                    draw_rect.height = h1;
                    // With y_aligment 1 the example gets dy = (60 - 32) / 2 = 14; with 2 it gets
                    // 28.
                    if(y_aligment == 1)
                    {
                        dy += (h - h1) / 2;
                    }
                    else if(y_aligment == 2)
                    {
                        dy += (h - h1);
                    }                    
                }
            }
            draw_rect.x += dx;
            draw_rect.y += dy;
            // The blit uses the shifted and resized rectangle, so the whole source lands inside
            // the area at the computed scale.
            this.window.contents.blt(draw_rect, bitmap, src_rect);
            // Saved on every Draw so Control_Character's accessory code can recover the image
            // offset and scale for this same frame.
            transformation_matrix = Matrix.CreateTranslation(dx,dy,0);
            transformation_matrix *= Matrix.CreateScale(sx, sy, 1);

            base.Draw(parent_rect_globals);
        }

        /// <summary>
        /// Calculates the scale of the image inside the control. This means calculating what happens on the next call to Draw(parent_size) based on what the size of 
        /// the control would be.
        /// </summary>
        internal float calc_scale(out int dx, out int dy)
        {
            // Mirrors the scaling in Draw, but measures this control's own rectangle instead of a
            // passed-in parent rectangle, and applies the clamp and rounding whether or not
            // constrain_proportions is set.
            Rectangle draw_rect = this.rectangle;
            dx = 0;
            dy = 0;
            int w = draw_rect.Width, h = draw_rect.Height;
            float scale = 1;
            float sx, sy;

            float scale_h = Math.Min(Math.Max(min_scale, (float)h / src_rect.height), max_scale);
            float scale_w = Math.Min(Math.Max(min_scale, (float)w / src_rect.width), max_scale);
            if (force_pixel_perfect)
            {
                scale_h = (scale_h > 1) ? (int)scale_h : scale_h;
                scale_w = (scale_w > 1) ? (int)scale_w : scale_w;
            }

            // The returned value is this smaller, uniform scale even when constrain_proportions is
            // off; in that case sx and sy only change the offsets written to dx and dy.
            float scale_f = Math.Min(scale_h, scale_w);
            scale = scale_f;
            sx = scale_f;
            sy = scale_f;
            if (!constrain_proportions)
            {
                sx = scale_w;
                sy = scale_h;
            }

            int w1 = (int)(sx * src_rect.width);
            int h1 = (int)(sy * src_rect.height);
            if (w1 != w)
            {
                draw_rect.Width = w1;
                dx += (w - w1) / 2;
            }
            if (h1 != h)
            {
                draw_rect.Height= h1;
                if (y_aligment == 1)
                {
                    dy += (h - h1) / 2;
                }
                else if (y_aligment == 2)
                {
                    dy += (h - h1);
                }
            }
            
            return scale;
        }
    }

    public class Control_Character : Control_Bitmap
    {
        /// <summary>
        /// Character whose sheet, pattern and direction drive the frame shown; Draw compares its
        /// name and index with the cached copies below.
        /// </summary>
        Game_Character character;
        /// <summary>
        /// Cached from character by refresh so Draw can tell when the character's graphic changed.
        /// </summary>
        string character_name;
        int character_index;
        /// <summary>
        /// Facing as a sheet value of 2, 4, 6 or 8; refresh turns it into a row with (dir - 2) / 2,
        /// giving rows 0 to 3.
        /// </summary>
        int dir = 2;
        /// <summary>
        /// Pattern column within a character's three columns; pattern 3 is mapped back to column 1.
        /// </summary>
        int pat = 1;
        /// <summary>
        /// When true, update steps the character's animation and redraws whenever its pattern
        /// column changes.
        /// </summary>
        private bool loop_poses;
        /// <summary>
        /// Set by the first click; until then update does nothing.
        /// </summary>
        private bool animation;

        /// <summary>
        /// Passed into the Control via end_value_display_handler
        /// </summary>
        internal bool disallow_interaction;

        /// <summary>
        /// Pixel-perfect, proportional scaling keeps the sprite centred and enlarged by whole
        /// multiples. No frame is chosen here; Draw calls refresh once the cached name or index
        /// differs from the character's, and the cached name starts unset.
        /// </summary>
        public Control_Character(Game_Character character, bool loop_poses = false)
        {
            this.force_pixel_perfect = true;
            this.loop_poses = loop_poses;
            this.character = character;
            this.constrain_proportions = true;
            clicked_handler += Control_Character_clicked;
        }

        public override void Invalidate(bool from_child = false)
        {
            base.Invalidate(from_child);
        }

        private void Control_Character_clicked(object sender, EventClickArgs arg)
        {
            if (disallow_interaction)
                return;
            
            // The first click only starts the animation; the turns, switches and saving below
            // happen on later clicks.
            if(!animation)
            {
                animation = true;
                arg.Consumed = true;
                return;
            }

            // Control+Alt saves the current bitmap under the first unused name. If
            // CompositeCharacter.png and CompositeCharacter_01.png exist, it writes
            // CompositeCharacter_02.png.
            if (InputManager.keyHold(Microsoft.Xna.Framework.Input.Keys.LeftControl) && InputManager.keyHold(Microsoft.Xna.Framework.Input.Keys.LeftAlt))
            {
                //---Composite

                string original = "Output/CompositeCharacter";
                string filename = original;
                for (int i = 1; System.IO.File.Exists(filename+".png"); ++i)

                    filename = string.Format("{0}_{1:00}", original, i);

                bitmap.save(filename);
                window.show_feedback("Character saved to " + filename + ".png", 1.5f, Point.Zero, 164);                
            }
            else if(InputManager.keyHold(Microsoft.Xna.Framework.Input.Keys.LeftShift))
            {                
                // Writes the next index into the character, wrapping 7 back to 0; refresh below
                // reads it back, so the cached copy catches up.
                character.character_index = (character_index + 1) % 8;
            }
            else
            {
                // Steps the facing 2, 4, 6, 8 and back to 2; for 8, (8 % 8) + 2 = 2.
                dir = ((dir) % 8)+2;
                if (dir == 0)
                    animation = false;
            }
            refresh();
            Invalidate();
            arg.Consumed = true;
        }

        public override void update()
        {
            if (!animation)
                return;

            // The character's own stepping animation runs only when poses loop.
            character.step_anime = loop_poses;
            if(loop_poses)
            {
                character.update();
                // Pattern 3 shows the same column as 1, so a step from 1 to 3 causes no redraw.
                int new_pat = (character.pattern == 3) ? 1 : character.pattern;
                if (pat != new_pat)
                {
                    pat = new_pat;                   
                    refresh();
                    Invalidate();
                }
            }

            base.update();
        }

        void refresh()
        {
            Bitmap graphic;
            int src_width, src_height;
            character_name = character.character_name;
            character_index = character.character_index;

            // Events and names without '*' read an ordinary sheet whose cell size comes from
            // Sprite.GetCharacterSize, and take pattern and direction from the character. Other
            // names use a sheet split into 12 columns and 8 rows, and keep the control's own pat
            // and dir.
            if (character is Game_Event || !character.character_name.Contains("*"))
            {
                pat = (character.pattern == 3) ? 1 : character.pattern;
                graphic = GraphicCache.character(character_name);
                dir = character.direction;
                Sprite.GetCharacterSize(character_name, out src_width, out src_height);
            }
            else
            if(character is Game_EnemyBattleCharacter)
            {
                graphic = GraphicCache.character(character_name);
                src_width = graphic.width / 12;
                src_height = graphic.height / 8;
            }
            else
            {
                // Names with '*' on characters other than enemy battle characters come from the
                // composite bitmap cache instead.
                graphic = GraphicCache.composite_bitmap(character_name);
                src_width = graphic.width / 12;
                src_height = graphic.height / 8;
            }
            int anchor_x = src_width / 2, anchor_y = src_height;
            // A sheet holds 4 characters across and 2 down, each 3 columns by 4 rows. For example,
            // index 5, pat 1 and dir 4 give column (1 * 3 + 1) = 4 and row (1 * 4 + 1) = 5.
            int sx = (character_index % 4 * 3 + pat) * src_width;
            int sy = (character_index / 4 * 4 + (dir - 2) / 2) * src_height;

            Rect src_rect = new Rect(sx, sy, src_width, src_height);
            // setup swaps in the cached graphic and invalidates; dispose clears bitmap so this
            // shared graphic is not disposed by the control.
            setup(graphic, src_rect);
        }

        internal override void Draw(Rect parent_rect_globals)
        {
            // Picks up changes made to the character elsewhere, such as a new sheet or the
            // Shift-click index switch.
            if (character_name != character.character_name || character_index != character.character_index)
            {
                refresh();
            }

            base.Draw(parent_rect_globals);
            // Accessories are blitted after the base frame so they land on top; only sub-graphics
            // in Accessory mode are drawn.
            if(character.has_sub_characters)
            {
                character.update();
                for (int slot = 0; slot < character.sub_characters.Count; slot++)
                {
                    var Sc = character.sub_character_slots[slot];
                    switch (Sc.mode)
                    {
                        case SubGraphic.Mode.Accessory:
                            {
                                int[] sizes = Sprite.GetAccessorySize(Sc.character_name);
                                Rect src_rect = new Rect(2, 0, sizes[0], sizes[1]);
                                int dir = Sc.direction;
                                int pat = Sc.pattern;
                                Bitmap accessory_bitmap;
                                // An accessory with a non-zero direction or pattern is requested
                                // with a key that combines its name, direction and pattern.
                                if (dir > 0 || pat > 0)
                                {
                                    accessory_bitmap = GraphicCache.accessory("?"+Sc.character_name+ "*" + dir + "*" + pat);
                                }
                                else
                                {
                                    accessory_bitmap = GraphicCache.accessory(Sc.character_name);
                                }
                                

                                
                                int fake_dir = character.direction / 2 - 1;
                                int fake_pattern = character.pattern < 3 ? character.pattern : 1;
                                // Each character index owns 12 entries, 4 directions by 3
                                // patterns. For example, direction 6, pattern 2 and index 1 give
                                // 12 + 2 * 3 + 2 = 20.
                                DirData dd = Sc.directions[character_index * 12 + fake_dir * 3 + fake_pattern];
                                // The entry's dir picks the accessory column, offset by the same 2
                                // pixels used as the starting x.
                                src_rect.x = src_rect.width * dd.dir + 2;
                                
                                // Starts at the parent corner plus the base image offset recovered
                                // as M41 / M11, then centres the accessory on the frame's middle
                                // shifted by dd.x. The vertical line aligns bottoms and shifts by
                                // dd.y, and both offsets are multiplied by the frame's scale.
                                int dx = (int) (parent_rect_globals.x + (int)Math.Round(transformation_matrix.M41 / transformation_matrix.M11) + ((this.src_rect.width / 2 + dd.x) - src_rect.width / 2)  * transformation_matrix.M11) ;
                                int dy = (int) (parent_rect_globals.y + (int)Math.Round(transformation_matrix.M42 / transformation_matrix.M22) + (this.src_rect.height + dd.y - src_rect.height) * transformation_matrix.M22);
                                                   
                                Vector2 vs = new Vector2(dx, dy);
                                // The far corner is the accessory size times the same scale, so
                                // the accessory grows with the base frame.
                                Vector2 vs2 = new Vector2(dx + src_rect.width*transformation_matrix.M11, dy + src_rect.height * transformation_matrix.M22);

                                Vector2 result1 = vs;
                                Vector2 result2 = vs2;

                                Rect draw_rect = new Rect((int)result1.X, (int)result1.Y, (int)(result2.X - result1.X), (int)(result2.Y - result1.Y));
                                window.contents.blt(draw_rect, accessory_bitmap, src_rect);
                                break;
                            }
                    }
                }
            }
        }

       public override void dispose()
        {
            // Cleared first so Control_Bitmap.dispose does not dispose the graphic, which refresh
            // took from GraphicCache.
            bitmap = null;
            base.dispose();
        }
    }
}
