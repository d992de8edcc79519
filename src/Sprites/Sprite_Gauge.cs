/*
 * Base for small bar sprites. Subclasses set rate and back_rate, and update redraws the bar into
 * the sprite's own bitmap only when rate has changed. While visible, the bar stays centered
 * horizontally on the parent battle sprite, one layer above it. The bar is composed from slices of
 * one system strip.
 */
using System;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using Microsoft.Xna.Framework;

namespace PELRILOR.Sprites
{
    public class Sprite_Gauge : Sprite_Base
    {
        /// <summary>
        /// Source slices for the left end, a slice stretched across the inner width, and the right
        /// end, each 7 pixels tall.
        /// </summary>
        private static readonly Rect[] borders = new Rect[3]
        {
            new Rect(0, 0, 2, 7),
            new Rect(4, 0, 1, 7),
            new Rect(7, 0, 2, 7)
        };

        /// <summary>
        /// Fill slices: 0 and 1 are the front fill and its end column, 2 the background stretched
        /// under everything, 3 and 4 the back fill and its end column.
        /// </summary>
        private static readonly Rect[] bar = new Rect[5]
        {
            new Rect(11, 0, 1, 7),
            new Rect(14, 0, 2, 7),
            new Rect(18, 0, 1, 7),
            new Rect(21, 0, 1, 7),
            new Rect(25, 0, 1, 7)
        };

        private AdvancedBitmap abitmap;
        private PELRILOR.Drawing.Bitmap source_bitmap;
        private const int h = 7;
        protected Sprite_BattleCharacter parent_sprite;
        /// <summary>
        /// Both rates start at -1, equal to old_rate, so nothing is drawn until a subclass assigns
        /// a rate.
        /// </summary>
        public float rate = -1f;
        public float back_rate = -1f;
        private float old_rate = -1f;
        private float old_back_rate = -1f;

        public Sprite_Gauge(string barName, int width, int height)
        {
            abitmap = new AdvancedBitmap(width, height);
            bitmap = abitmap;
            source_bitmap = GraphicCache.system(barName);
        }

        /// <summary>
        /// Dereferences parent_sprite, so it needs a parent; yields null when the parent's battler
        /// is not a Game_Actor.
        /// </summary>
        public Game_Actor actor => ((parent_sprite.character as Game_BattleCharacter).battler as Game_Actor);

        public override void dispose()
        {
            base.dispose();
        }

        public override void update()
        {
            // A change to back_rate alone does not redraw; the next rate change picks it up.
            if (old_rate != rate)
            {
                draw_textured_gauge(0, 0, width, rate);
                old_rate = rate;
            }

            base.update();
            if (visible && parent_sprite != null)
            {
                x = parent_sprite.x - width / 2;
                y = parent_sprite.y;
                z = parent_sprite.z + 1;
            }
        }

        internal virtual void SetParent(Sprite_BattleCharacter sprite)
        {
            parent_sprite = sprite;
        }

        protected void draw_textured_gauge(int x, int y, int gauge_width, float rate)
        {
            rate = Mathf.Clamp(0f, rate, 1f);
            abitmap.clear();
            abitmap.begin_batch();
            // Layers go back to front: background, back fill, front fill, the stretched overlay
            // slice, then both end caps. The inner width excludes both caps; for a 48-pixel gauge
            // with 2-pixel caps it is 44, so rate 0.5 fills ceil(22) = 22 pixels from x+1, and the
            // end column lands at x+23.
            abitmap.batch_blt(new Rect(x + borders[0].width - 1, y, gauge_width - borders[0].width - borders[2].width + 2, 7),
            source_bitmap, bar[2]);
            if (back_rate > 0f)
            {
                int back_fill_width = (int)Math.Ceiling((double)((gauge_width - borders[0].width - borders[2].width) *
                                            back_rate));
                abitmap.batch_blt(new Rect(x + borders[0].width - 1, y, back_fill_width, 7), source_bitmap, bar[3]);
                abitmap.batch_blt(x + (borders[0].width - 1) + back_fill_width, y, source_bitmap, bar[4]);
            }

            if (rate > 0f)
            {
                int fill_width = (int)Math.Ceiling((double)((gauge_width - borders[0].width - borders[2].width) *
                                             rate));
                abitmap.batch_blt(new Rect(x + borders[0].width - 1, y, fill_width, 7), source_bitmap, bar[0]);
                abitmap.batch_blt(x + (borders[0].width - 1) + fill_width, y, source_bitmap, bar[1]);
            }

            abitmap.batch_blt(new Rect(x + borders[0].width - 1, y, gauge_width - borders[0].width - borders[2].width + 2, 7),
                source_bitmap, borders[1]);
            abitmap.batch_blt(x, y, source_bitmap, borders[0]);
            abitmap.batch_blt(x + gauge_width - borders[2].width, y, source_bitmap, borders[2]);
            abitmap.end_batch();
        }
    }
}
