/*
 * Shows a dropped item on the map as a pooled sprite: Create reuses a queued instance or makes
 * one, and setup picks the image and adds a shadow child. Each update places the sprite at the
 * loot's pixel position, raised by its height. While the loot swims, the shadow hides, the sprite
 * bobs and a ripple child follows; otherwise the shadow tracks the loot. dispose returns the
 * sprite to the pool.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace PELRILOR.Sprites
{
    public class Sprite_Loot : Sprite
    {
        private static Dictionary<int, WeakReference> ripple_sizes = new Dictionary<int, WeakReference>();
        private static Queue<Sprite_Loot> pool = new Queue<Sprite_Loot>();
        internal Game_Loot loot;
        internal Sprite shadow;
        /// <summary>
        /// Reset to 1 on every setup; it drops below 1 only for event-graphic items scaled to fit a
        /// 24-pixel cell.
        /// </summary>
        public float original_zoom = 1f;
        private int anime_count;
        private int floating_pattern;
        private Sprite ripples;

        internal Sprite_Loot()
            : base(true)
        {
        }

        protected void setup(Game_Loot loot)
        {
            original_zoom = 1f;
            base.setup();
            this.loot = loot;
            PELRILOR.Game.Game_BaseItem item = loot.item;
            int recolor_type = 0;
            int icon_index = item.@object.icon_index;
            ox = 0;
            oy = 0;
            // Only plain items (not crafted, not equipment) can use the event graphic or the
            // drawn-icon path; others keep the object's icon index.
            if (item.crafted_properties == null && !item.is_equip)
            {
                if (item._item_id > 2000UL)
                {
                    // Ids above 2000 index placeable_events and event_templates by id - 2000, so
                    // id 2005 uses entry 5.
                    icon_index = DataBase.placeable_events[item._item_id - 2000UL].icon_index;
                    if (icon_index <= 0)
                    {
                        EventTemplate eventTemplate = DataBase.event_templates[item._item_id - 2000UL];
                        EventTemplate.Page.Graphic graphic = eventTemplate.pages[0].graphic;
                        bitmap = PELRILOR.Drawing.GraphicCache.character(graphic.character_name);
                        GetCharacterSize(graphic.character_name, out var width, out var height);
                        int character_index = graphic.character_index;
                        // The character sheet holds four characters per row, each three patterns
                        // wide and four directions tall; direction 2, 4, 6 or 8 picks rows 0 to 3.
                        // Character 5, pattern 1, direction 2 gives column 4 and row 4.
                        src_rect_set(new Microsoft.Xna.Framework.Rectangle((character_index % 4 * 3 + graphic.pattern) * width,
                            (character_index / 4 * 4 + (graphic.direction / 2 - 1)) * height, width, height));
                        // Fits the larger side into 24 pixels: a 32 by 48 frame gives min(0.5,
                        // 0.75) = 0.5.
                        original_zoom = Math.Min(24f / height, 24f / width);
                        // Zero keeps the icon branches below from replacing the character graphic
                        // unless a recolor applies.
                        icon_index = 0;
                    }
                }
                else if (item.@object.id > 1000)
                {
                    src_rect_set(0, 0, 24, 24);
                    original_zoom = 1f;
                    // Negative icon_index is the signal to draw the icon into a private 24x24 bitmap
                    // below.
                    icon_index = -(int)item._item_id;
                }
            }

            recolor_type = item.get_icon_recolor();
            if (recolor_type > 0)
            {
                bitmap = PELRILOR.Drawing.GraphicCache.recolor_icon(icon_index, recolor_type);
                bitmap.references++;
                src_rect_set(0, 0, 24, 24);
            }
            else if (icon_index > 0)
            {
                bitmap = PELRILOR.Drawing.GraphicCache.system("IconSetSquared");
                src_rect_set(IconSet.rect(icon_index));
            }
            else if (icon_index < 0)
            {
                bitmap = new AdvancedBitmap(24, 24);
                (bitmap as AdvancedBitmap).draw_icon(icon_index, 0, 0);
            }

            // The origin moves to the bottom center of the image so the item stands on its map
            // position.
            ox += width / 2;
            oy += height;
            verticality = 1f;
            shadow = Create();
            shadow.visible = true;
            shadow.bitmap = PELRILOR.Drawing.GraphicCache.system("_tx_Shadow");
            shadow.ox = shadow.width / 2;
            shadow.oy = shadow.height / 2;
            shadow.translucency = true;
            shadow.dz = 0.001f;
            add_child(shadow);
            zoom_x = zoom_y = original_zoom * 1f;
            update();
        }


        public override void dispose()
        {
            // Children go first, then the sprite is queued for reuse and its loot reference
            // dropped; a reused instance gets a new loot and shadow from setup.
            shadow.dispose();
            shadow = null;
            cleanup_disposed_children();
            dispose_ripples();
            dispose_no_pool();
            pool.Enqueue(this);
            loot = null;
        }

        public override void update()
        {
            base.update();
            update_position();
            update_ripples();
        }

        public void update_position()
        {
            x = loot.world_x_px;
            y = loot.world_y_px - loot.z * GraphicSettings.tileDepth;
            z = loot.z;
            if (loot.swimming)
            {
                shadow.visible = false;
                int water_sublevel = loot.water_level % WaterSettings.water_subdivisions;
                update_floating_updown();
                // Patterns 0, 1, 2, 3 map to 0, 1, 2, 1, so the bob term 2 × (p - 1) runs -2, 0,
                // 2, 0 pixels.
                int bob_pattern = floating_pattern == 3 ? 1 : floating_pattern;
                if (ripples != null)
                {
                    ripples.x = x;
                    ripples.y = y - 15;
                    ripples.z = z;
                    // The ripple dz uses sublevel + 1 and the sprite's own dz below uses sublevel
                    // + 2, so the two keep a fixed depth order.
                    ripples.dz = (0.125f + (water_sublevel + 1f) / WaterSettings.water_subdivisions) / 255f;
                    ripples.visible = true;
                    ripples.zoom_x = 1f;
                    ripples.zoom_y = 1f;
                    int frame_width = ripples.bitmap.width / 2;
                    int frame_height = ripples.bitmap.height / 2;
                    int ripple_frame = floating_pattern;
                    // The ripple sheet is a 2 by 2 grid; pattern p picks column p % 2 and row p /
                    // 2.
                    ripples.src_rect_set(ripple_frame % 2 * frame_width, ripple_frame / 2 * frame_height, frame_width, frame_height);
                }

                float water_depth = (float)water_sublevel / WaterSettings.water_subdivisions * GraphicSettings.tileDepth;
                int quarter_height = height / 4;
                // Only water depth past a quarter of the sprite's height shifts it: depth 10 on a
                // 24-pixel sprite gives 4, and with bob pattern 2, y is reduced by 6.
                float depth_beyond_quarter = Math.Max(water_depth - quarter_height, 0f);
                float y_offset = depth_beyond_quarter + 2 * (bob_pattern - 1);
                dz = (0.125f + (water_sublevel + 2f) / WaterSettings.water_subdivisions) / 255f;
                y -= (int)y_offset;
            }
            else
            {
                shadow.visible = GameLogic.screen.shadow_opacity >= 32;
                if (shadow.visible)
                {
                    shadow.x = loot.world_x_px_shadow;
                    shadow.y = loot.world_y_px_shadow - loot.z * GraphicSettings.tileDepth;
                    shadow.z = loot.z;
                    dz = shadow.dz + 0.001f;
                    shadow.zoom_x = shadow.zoom_y = 1f;
                }
            }
        }

        public void update_floating_updown()
        {
            anime_count++;
            // The pattern advances once every 19 updates, so a full bob cycle takes 76.
            if (anime_count > 18)
            {
                floating_pattern = (floating_pattern + 1) % 4;
                anime_count = 0;
            }
        }

        private void start_ripples()
        {
            dispose_ripples();
            ripples = Sprite.Create();
            string text = "Generated/_tx_water_ripples_" + src_rect.width;
            ripples.bitmap = GraphicCache.system(text);
            ripples.translucency = true;
            ripples.ox = ripples.width / 4;
            ripples.oy = ripples.height / 4 + 2;
            ripples.dz = 0.001f;
            add_child(ripples);
            update_ripples();
        }

        public void dispose_ripples()
        {
            if (ripples != null)
            {
                ripples.dispose();
                ripples = null;
            }
        }

        public void update_ripples()
        {
            // Created lazily once the loot is swimming and visible. Removed when either stops or
            // the child was disposed elsewhere; a later call then recreates it.
            if (ripples == null)
            {
                if (loot.swimming && visible)
                {
                    start_ripples();
                    return;
                }
            }
            else if (!visible || !loot.swimming || ripples.disposed)
            {
                dispose_ripples();
                return;
            }
        }

        public static Sprite_Loot Create(Viewport vp, Game_Loot loot)
        {
            Sprite_Loot sprite_Loot = null;
            // Loot whose item has no object gets no sprite; callers receive null.
            if (loot.item.@object == null)
            {
                return null;
            }

            sprite_Loot = pool.Count <= 0 ? new Sprite_Loot() : pool.Dequeue();
            sprite_Loot.additional_data = null;
            sprite_Loot.setup(loot);
            sprite_Loot.viewport = vp;
            return sprite_Loot;
        }
    }
}
