/*
 * Builds a screen-sized darkness layer in a pooled render target and draws it over the map with
 * the given blend mode. set_light_color fills the target with an opaque tone. In subtract mode it
 * also stamps a light mask at every visible sprite in light_sprites, plus one at the cursor in
 * editor mode, so lit areas reduce the layer. update adds flicker: every fourth call it re-rolls
 * an alpha drop and a small scale jitter that the mask draws use. A black tone hides the layer.
 */
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Rpg;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Sprites
{
    internal class Sprite_LightLayer : Sprite
    {
        /// <summary>
        /// Must be assigned before set_light_color runs in subtract mode; it is iterated there
        /// without a null check.
        /// </summary>
        public HashSet<Sprite_Character> light_sprites;
        public Vector3 cursor_pos;
        public float cursor_light_size;
        private RenderTarget2D rt;
        private int t;
        /// <summary>
        /// Alpha drop applied to every mask: -8 on about one roll in ten, otherwise 0.
        /// </summary>
        private int dalpha;
        private float fscale;
        private Bitmap light_mask;

        public Sprite_LightLayer(PELRILOR.Drawing.Viewport viewport, SpriteBlend blend)
            : base(viewport)
        {
            // Centered on the render area with a centered pivot so the target covers the whole
            // screen; the layer stays hidden until a non-black tone arrives.
            begin_batch_sorting();
            x = GraphicSettings.render_width / 2;
            y = GraphicSettings.render_height / 2;
            z = 200;
            rt = Graphics.pool_rendertarget(GraphicSettings.render_width, GraphicSettings.render_height, DepthFormat.None);
            bitmap = new Bitmap(rt);
            center_pivot();
            visible = false;
            end_batch_sorting();
            blend_type = blend;
        }

        internal void set_light_color(Color tone)
        {
            // Pure black (all channels 0) means no darkness, so the layer is hidden instead of
            // drawn.
            if (tone.R + tone.G + tone.B > 0)
            {
                tone.A = (byte)255;
                visible = true;
                Graphics.saveRenderTarget(0);
                Graphics.SetRenderTarget(rt);
                Graphics.Device.Clear(tone);
                if (blend_type == SpriteBlend.Subtract)
                {
                    // In the editor the batch always runs, so the cursor light is drawn even with
                    // no light sprites; elsewhere the batch is skipped when the set is empty.
                    if (GameLogic.map.is_editor)
                    {
                        Graphics.SpriteBatch.Begin(SpriteSortMode.Immediate, GraphicStates.blendSubtractNoAlpha, SamplerState.PointClamp);
                        foreach (Sprite_Character character in light_sprites)
                        {
                            if (character.visible)
                            {
                                draw_light_hole(character);
                            }
                        }

                        draw_cursor_light();
                        Graphics.SpriteBatch.End();
                    }
                    else if (light_sprites.Count > 0)
                    {
                        Graphics.SpriteBatch.Begin(SpriteSortMode.Immediate, GraphicStates.blendSubtractNoAlpha, SamplerState.PointClamp);
                        foreach (Sprite_Character character in light_sprites)
                        {
                            if (character.visible)
                            {
                                draw_light_hole(character);
                            }
                        }

                        Graphics.SpriteBatch.End();
                    }
                }

                Graphics.restoreRenderTarget(0);
            }
            else
            {
                visible = false;
            }
        }

        public override void dispose()
        {
            dispose_no_pool();
        }

        public override void update()
        {
            // t cycles 0 to 3, so the flicker values change once every four updates.
            t = (t + 1) % 4;
            if (t == 0)
            {
                if (GM.rand(100) < 10)
                {
                    dalpha = -8;
                }
                else
                {
                    dalpha = 0;
                }

                // Scale jitter around 1: a roll of 2 gives 1.02, a roll of -2 gives 0.98.
                fscale = 1f + GM.rand(-2, 2) / 100f;
            }

            base.update();
        }

        private void draw_light_hole(Sprite_Character l)
        {
            // Offsets are in thousandths of the sprite size: 500 on a 32-pixel-wide sprite gives
            // 16 pixels. The vertical offset is subtracted, so positive values move the light up.
            float offset_x = l.character.light_offset_x / 1000f * l.width;
            float offset_y = l.character.light_offset_y / 1000f * l.height;
            light_mask = get_light_mask_image(l.character.light_decay_type);
            Vector2 screen_pos = l.character.screen_pos;
            // A missing light color is replaced by opaque white and stored on the character, so
            // later draws reuse it.
            if (l.character.light_color == null)
            {
                l.character.light_color = new PELRILOR.Base.Color(255f, 255f, 255f, 255f);
            }

            float light_alpha = l.character.light_color.alpha + dalpha;
            // light_size 10 with no jitter draws the mask at its native size; alpha 255 with a -8
            // flicker becomes 247.
            float light_scale = 0.1f * l.light_size * fscale;
            Color color = new Color(l.character.light_color.red / 255f, l.character.light_color.green / 255f,
                                    l.character.light_color.blue / 255f, light_alpha / 255f);
            Graphics.SpriteBatch.Draw(light_mask, new Vector2(screen_pos.X + offset_x, screen_pos.Y - offset_y),
                null, color, 0f,
                new Vector2(light_mask.width / 2, light_mask.height / 2), light_scale, SpriteEffects.None, 0f);
        }

        private void draw_cursor_light()
        {
            int offset_x = 16;
            int offset_y = -16;
            Bitmap light_mask_image = get_light_mask_image(EventTemplate.Page.DecayType.Linear);
            Vector2 position = Vector2.Zero;
            // Tile coordinates become pixels, with height lifting the point by tileDepth per unit;
            // the map transform then maps them to screen space, and the light sits 16 pixels right
            // of and 16 pixels below that point.
            position.X = (int)(cursor_pos.X * GraphicSettings.tileSize * 1f);
            position.Y = (int)((cursor_pos.Y * GraphicSettings.tileSize - cursor_pos.Z * GraphicSettings.tileDepth) * 1f);
            Vector2 screen_pos = Vector2.Transform(position, GraphicSettings.spriteset_map_transform);
            int light_alpha = 255 + dalpha;
            float light_scale = 0.1f * cursor_light_size * fscale;
            Color color = new Color(light_alpha, light_alpha, light_alpha, light_alpha);
            Graphics.SpriteBatch.Draw(light_mask_image, new Vector2(screen_pos.X + offset_x, screen_pos.Y - offset_y),
                null, color, 0f,
                new Vector2(light_mask_image.width / 2, light_mask_image.height / 2), light_scale, SpriteEffects.None, 0f);
        }

        private Bitmap get_light_mask_image(EventTemplate.Page.DecayType light_decay_type)
        {
            // Cosine and Bubble have their own masks; every other decay type, including Linear,
            // uses the linear mask.
            switch (light_decay_type)
            {
                case EventTemplate.Page.DecayType.Cosine:
                    return GraphicCache.base_cosinelight;
                case EventTemplate.Page.DecayType.Bubble:
                    return GraphicCache.base_bubblelight;
                default:
                    return GraphicCache.base_linearlight;
            }
        }
    }
}
