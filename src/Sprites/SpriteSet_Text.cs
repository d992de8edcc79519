/*
 * Turns a string into one sprite per glyph layer, cut from a SpriteFont's texture, and can animate
 * those sprites afterwards. Append lays out the characters line by line and makes an optional
 * shadow sprite, four optional outline sprites and a fill sprite for each glyph. It stores each
 * glyph's sprites with their unanimated positions in spritePositions. Update moves the sprites
 * from those stored positions according to effect, and moved shifts the stored positions. The
 * first Append switches the viewport to point sampling and keeps the old mode, which Dispose
 * restores after disposing every sprite.
 */
namespace PELRILOR.Sprites
{
    using Microsoft.Xna.Framework;
    using System.Collections.Generic;
    using System;
    using PELRILOR.Drawing;
    using PELRILOR.Base;
    using Microsoft.Xna.Framework.Graphics;
    using static PELRILOR.Rpg.Voice;
    using Viewport = PELRILOR.Drawing.Viewport;

    public class SpriteSet_Text
    {
        /// <summary>
        /// Update reads this on every call; with None the sprites stay where Append or the caller
        /// put them.
        /// </summary>
        public FontEffectType effect;

        Font font;
        public Viewport viewport;

        /// <summary>
        /// One bitmap wraps the font texture and is shared by every glyph sprite; Dispose disposes
        /// it.
        /// </summary>
        private Bitmap bitmap;
        private SpriteFont spriteFont;
        private Dictionary<char, SpriteFont.Glyph> gliphs;

        /// <summary>
        /// z is the layer for shadow and outline sprites, and fill sprites go to z + 1 so they draw
        /// over them. time counts Update calls.
        /// </summary>
        private int z, time;

        /// <summary>
        /// Holds the viewport's sampling mode from before the first Append changed it; null means
        /// there is nothing to restore.
        /// </summary>
        private SamplerState stored_sampling;

        private double
            Wave_Amplitude = 3,
            Wave_Period = 5,
            Wave_WLenght = 96;

        private double
            Shake_Amplitude = 0.75,
            Shake_Period = 0.25,
            Shake_WLenght = 96;

        /// <summary>
        /// One array per laid-out glyph, in creation order: shadow, outlines, fill. The fill sprite
        /// is always last, and Update uses its stored position as the glyph's base. Each Vector2 is
        /// the sprite's position before any animation offset.
        /// </summary>
        private List<Tuple<Sprite, Vector2>[]> spritePositions = new List<Tuple<Sprite, Vector2>[]>();

        public SpriteSet_Text(Font font, Viewport vp, int z)
        {
            this.font = font;
            bitmap = new Bitmap(font.spriteFont.Texture);
            spriteFont = font.spriteFont;
            gliphs = spriteFont.GetGlyphs();

            viewport = vp;

            this.z = z;
        }

        public void Dispose()
        {
            // Sprites already disposed elsewhere are skipped, so calling dispose twice on the same
            // sprite is avoided.
            foreach (var sprites in spritePositions)
                foreach (var sprite in sprites)
                    if (!sprite.Item1.disposed)
                        sprite.Item1.dispose();
            spritePositions.Clear();

            bitmap.dispose();
            spriteFont = null;
            if (gliphs != null) gliphs.Clear();
            gliphs = null;

            if (viewport != null && stored_sampling != null)
            {
                viewport.sprite_sampling_mode = stored_sampling;
                stored_sampling = null;
            }
            viewport = null;
        }

        public void Update()
        {
            time++;
            // Wraps the counter before it can overflow; the animation jumps back to its t = 0
            // phase when this happens.
            if (time > int.MaxValue - 2) time = 0;
            // t grows by 1 every 60 calls, so Wave_Period 5 means one wave cycle per 300 calls.
            double t = time / 60.0;
            switch (effect)
            {
                case FontEffectType.Shake:
                    // The fixed seed replays the same sequence on every call, so each glyph keeps
                    // the same shake direction from frame to frame and only the size of the offset
                    // changes.
                    Random random = new Random(10);
                    foreach (var sprites in spritePositions)
                    {
                        Vector2 basePos = sprites[sprites.Length - 1].Item2;
                        double ang = random.NextDouble() * Math.PI * 2;
                        Vector2 dir = new Vector2((float)Math.Cos(ang), (float)Math.Sin(ang));
                        // Phase delay grows with the glyph's x; for example basePos.X 48 gives 48
                        // / 96 * 5 = 2.5.
                        double offsT = (basePos.X / Shake_WLenght) * Wave_Period;
                        Vector2 offset = dir * (float)(Shake_Amplitude * Math.Sin((t - offsT) / Shake_Period * Math.PI * 2));
                        foreach (var sprite in sprites)
                        {
                            Sprite spr = sprite.Item1;
                            Vector2 pos = sprite.Item2;
                            // All of a glyph's layers move by the same offset, and the cast
                            // truncates, so an offset under 1 pixel often leaves a sprite in
                            // place.
                            spr.x = (int)(pos.X + offset.X);
                            spr.y = (int)(pos.Y + offset.Y);
                        }
                    }
                    break;

                case FontEffectType.Wave:
                    foreach (var sprites in spritePositions)
                    {
                        Vector2 basePos = sprites[sprites.Length - 1].Item2;
                        // Glyphs at x 0 and x 96 get delays 0 and 5, one full Wave_Period apart,
                        // so they move in step.
                        double offsT = (basePos.X / Wave_WLenght) * Wave_Period;
                        double offset = Wave_Amplitude * Math.Sin((t - offsT) / Wave_Period * Math.PI * 2);
                        int inc = 0;
                        foreach (var sprite in sprites)
                        {
                            Sprite spr = sprite.Item1;
                            Vector2 pos = sprite.Item2;
                            spr.x = (int)pos.X;
                            spr.y = (int)(pos.Y + offset);
                            // Gives each sprite of a glyph a distinct, increasing value in
                            // creation order, starting at int.MaxValue - 1000.
                            spr.incremental_value = (int.MaxValue - 1000) + inc;
                            inc++;
                        }
                    }
                    break;

                case FontEffectType.None:
                default:
                    break;
            }
        }

        public List<Sprite> Append(string text, Vector2 position)
        {
            // pos is relative to the start of the text; position is added only when a sprite's
            // place is computed.
            Vector2 pos = Vector2.Zero;
            bool first = true;
            List<Sprite> result = new List<Sprite>();
            // The font must contain '*': the indexer throws otherwise, even if every character of
            // text is present.
            SpriteFont.Glyph solidGliph = gliphs['*'];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '\r':
                        continue;

                    case '\n':
                        {
                            pos.X = 0;
                            pos.Y += spriteFont.LineSpacing;
                            first = true;
                            continue;
                        }

                    default:
                        break;
                }
                SpriteFont.Glyph glyph = solidGliph;
                if (gliphs.ContainsKey(c))
                {
                    glyph = gliphs[c];
                }
                else
                {
                    // Logging errors are swallowed so a missing glyph never stops the layout; the
                    // '*' glyph is drawn instead.
                    try
                    {
                        MyDebug.LogMessage(7, String.Format("In spriteset Text, gliph '{0}' was not found. Language is {1}.",
                            c, Rpg.LanguagePreferences.LanguageEnglishNames[LocString.lang]));
                    }
                    catch { }
                    if (System.Diagnostics.Debugger.IsAttached)
                        System.Diagnostics.Debugger.Break();
                }
                if (first)
                {
                    // At the start of a line a negative bearing is clamped to 0, so no glyph
                    // starts left of position.
                    pos.X = Math.Max(glyph.LeftSideBearing, 0);
                    first = false;
                }
                else
                {
                    // Example: with Spacing 1, a first glyph with bearing 1, width 8 and right
                    // bearing 0 leaves pos.X at 9, and a next glyph with bearing -1 starts at 9 +
                    // 1 - 1 = 9.
                    pos.X += spriteFont.Spacing + glyph.LeftSideBearing;
                }
                Vector2 p = pos;
                p.X += glyph.Cropping.X;
                p.Y += glyph.Cropping.Y;
                p += position;
                List<Tuple<Sprite, Vector2>> spriteSet = new List<Tuple<Sprite, Vector2>>();
                if (font.shadow)
                {
                    Sprite spr = new Sprite(true);
                    spr.bitmap = bitmap;
                    spr.src_rect_set(glyph.BoundsInTexture);
                    // The shadow's stored position is p + (1, 1), while its first x and y are set
                    // one pixel further, at p + 2.
                    Vector2 sp = p + Vector2.One;
                    spr.x = (int)sp.X + 1;
                    spr.y = (int)sp.Y + 1;
                    spr.z = z;
                    spr.color = font.out_color;
                    spr.viewport = viewport;
                    spriteSet.Add(new Tuple<Sprite, Vector2>(spr, sp));
                    result.Add(spr);
                }
                if (font.outline)
                {
                    for (int u = 0; u < 4; u++)
                    {
                        Sprite spr = new Sprite(true);
                        spr.bitmap = bitmap;
                        spr.src_rect_set(glyph.BoundsInTexture);
                        // u = 0..3 gives offsets (-1,-1), (1,-1), (-1,1), (1,1): one copy on each
                        // diagonal.
                        Vector2 sp = p + new Vector2(u % 2 * 2 - 1, u / 2 * 2 - 1);
                        spr.x = (int)sp.X;
                        spr.y = (int)sp.Y;
                        spr.z = z;
                        spr.color = font.out_color;
                        spr.viewport = viewport;
                        spriteSet.Add(new Tuple<Sprite, Vector2>(spr, sp));
                        result.Add(spr);
                    }
                }
                Sprite fill_sprite = new Sprite(true);
                fill_sprite.bitmap = bitmap;
                fill_sprite.src_rect_set(glyph.BoundsInTexture);
                fill_sprite.x = (int)p.X;
                fill_sprite.y = (int)p.Y;
                fill_sprite.z = z + 1;
                fill_sprite.color = font.color;
                fill_sprite.viewport = viewport;
                spriteSet.Add(new Tuple<Sprite, Vector2>(fill_sprite, p));
                result.Add(fill_sprite);
                // Stored whether or not a sprite's visible, so Update and moved reach every layer
                // of this glyph.
                spritePositions.Add(spriteSet.ToArray());
                pos.X += glyph.Width + glyph.RightSideBearing;
            }
            // Only the first Append saves the mode, so later calls cannot overwrite the saved
            // value with PointClamp.
            if (viewport != null && stored_sampling == null)
            {
                stored_sampling = viewport.sprite_sampling_mode;
                viewport.sprite_sampling_mode = SamplerState.PointClamp;
            }
            return result;
        }

        /// <summary>
        /// Only the stored base positions change; the sprites take the shift on the next Update
        /// with Shake or Wave, not with None.
        /// </summary>
        public void moved(int dx, int dy)
        {
            foreach (var sprites in spritePositions)
                for (int i = 0; i < sprites.Length; i++)
                    sprites[i] = new Tuple<Sprite, Vector2>(sprites[i].Item1, sprites[i].Item2 + new Vector2(dx, dy));
        }
    }
}
