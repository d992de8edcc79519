/*
 * Draws a circular gauge from four 16×16 quarter sprites cut from the "survival_gauge" system
 * bitmap, each turned 90 degrees further than the last, over a 34×34 icon sprite. Setting
 * value_0_to_1 turns the fraction into a whole percentage and picks one of six fill frames for
 * each quarter. Both set_parent overloads tint the quarters, redraw the icon and set X and Y from
 * a screen point mapped through the viewport's inverse draw transform, centring the icon there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PELRILOR.Drawing;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using Microsoft.Xna.Framework;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.SpriteSet
{
    public class SpriteSet_CircularGauge : SpriteSet_Base
    {
        /// <summary>
        /// set_gauge fills these from index 3 down, so index 3 shows the first 25 percent.
        /// </summary>
        private Sprite[] _sprites;
        private Sprite sprite_icon;
        private float _value;
        private Game_Character parent_event;
        private int parent_event_w;
        private int parent_event_h;

        public SpriteSet_CircularGauge(Viewport vp)
        {
            var bmp = GraphicCache.system("survival_gauge");
            _sprites = new Sprite[4];
            for (int i = 0; i < 4; i++)
            {
                var sp = Sprite.Create();
                _sprites[i] = sp;
                sp.bitmap = bmp;
                // With ox 0 and oy 16 each quarter turns about its bottom-left corner, so the four
                // angles meet at one point and form a full circle; all start on frame 0.
                sp.src_rect_set(1, 1, 16, 16);
                sp.ox = 0;
                sp.oy = 16;
                sp.angle = 90 * i;
                sp.x = 0;
                sp.y = -16;
                sp.z = 6;
            }
            sprite_icon = Sprite.Create();
            sprite_icon.bitmap = new AdvancedBitmap(34, 34);
            sprite_icon.ox = 0;
            sprite_icon.oy = 16;
            sprite_icon.z = 5;

            viewport = vp;
        }

        public float value_0_to_1
        {
            get { return _value; }
            set
            {
                _value = value;
                // Rounds first, e.g. 0.604 gives 60; values above 1 fill every quarter and
                // negative ones empty them through the clamp in set_gauge.
                set_gauge((int)Math.Round(value * 100));
            }
        }

        private void set_gauge(int value)
        {
            for (int i = 3; i >= 0; i--)
            {
                // Each quarter covers 25 points in steps of 5, giving frames 0..5 that are 18 px
                // apart from x = 1. For 60: index 3 gets 12, clamped to 5; index 2 gets 7, clamped
                // to 5; index 1 gets 2 (x = 37); index 0 gets -3, clamped to 0.
                int q = Mathf.Clamp(value / 5, 0, 5);
                _sprites[i].src_rect_set(18 * q + 1, 1, 16, 16);
                value -= 25;
            }
        }

        public void update()
        {
        }

        public Color color
        {
            set
            {
            }
        }

        public void set_parent(Game_Character new_parent, Game_BaseItem weapon, Color color, bool fall_action=false)
        {
            bool on_vehicle = false;
            if (new_parent is Game_Player && (new_parent as Game_Player).vehicle != null)
            {
                on_vehicle = true;
            }
            if (new_parent != parent_event)
            {
                parent_event = new_parent;
                // parent_event is dereferenced here and again at the end of this method, so both
                // places skip a null parent, as the icon block below does.
                if (parent_event != null)
                    Sprite.GetCharacterSize(parent_event.character_name, out parent_event_w, out parent_event_h);
            }
            foreach (var s in _sprites)
            {
                s.color = color;
            }

            var bmp = (AdvancedBitmap)sprite_icon.bitmap;
            bmp.clear();
            var _c = color.original_color;
            // Moves each channel halfway toward white, e.g. (0.2, 0.4, 0.6, 1) becomes (0.6, 0.7,
            // 0.8, 1); this disc is filled before the circle frame is blitted over it.
            var slightly_lighten = new Microsoft.Xna.Framework.Color(_c.ToVector4() + (Microsoft.Xna.Framework.Color.White.ToVector4() - _c.ToVector4()) * 0.5f);
            bmp.fill_rect(new Rect(5, 5, 24, 24), slightly_lighten);
            bmp.blt(0, 0, GraphicCache.system("interaction_circle"), new Rect(0, 0, 34, 34));
            bmp.begin_batch(false);
            // With no parent the icon keeps only the lightened disc and frame, but the batch is
            // still opened and closed.
            if (new_parent != null)
            {
                if (new_parent is Game_Event)
                {
                    var evt = (Game_Event)new_parent;
                    // Events test the first player's actor: an armed interaction shows the
                    // weapon's icon, otherwise a fixed icon index.
                    if (evt.armed_interaction(GameLogic.players[0].actor))
                    {
                        bmp.draw_item_icon(weapon, 5, 5, true);
                    }
                    else
                    {
                        bmp.draw_icon_with_scale(1218, 5, 5, true);
                    }
                }
                else if (on_vehicle)
                {
                    bmp.draw_icon_with_scale(1218, 5, 5, true);
                }
                else if (fall_action)
                {
                    bmp.draw_icon_with_scale(1302, 5, 5, true);
                }
                else
                {
                    bmp.draw_item_icon(weapon, 5, 5, true);
                }
            }
            bmp.end_batch();

            if (parent_event == null) return;
            // Raises the anchor by the cached character height so the icon sits over the top of
            // the character sprite, then maps it into viewport space.
            var pos = new Vector2(parent_event.screen_pos.X, parent_event.screen_pos.Y - parent_event_h);
            pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
            X = (int)pos.X;
            Y = (int)pos.Y;
            // Subtracting 17, half of 34, centres the icon on X, Y.
            sprite_icon.x = X - 17;
            sprite_icon.y = Y - 17;
        }

        public void set_parent(int pos_x, int pos_y, Command button, Color color, int player_index)
        {
            foreach (var s in _sprites)
            {
                s.color = color;
            }

            var bmp = (AdvancedBitmap)sprite_icon.bitmap;
            bmp.clear();
            var _c = color.original_color;
            var slightly_lighten = new Microsoft.Xna.Framework.Color(_c.ToVector4() + (Microsoft.Xna.Framework.Color.White.ToVector4() - _c.ToVector4()) * 0.5f);
            bmp.fill_rect(new Rect(5, 5, 24, 24), slightly_lighten);
            bmp.blt(0, 0, GraphicCache.system("interaction_circle"), new Rect(0, 0, 34, 34));

            var hotkey = GameTextHelper.convert_hotkey(player_index, button);

            bmp.begin_batch(false);
            bmp.draw_text_ex(0, 0, hotkey, 12, 12, 1);
            bmp.end_batch();

            // Uses the height cached by the character overload; if that overload has never set it,
            // the field is still 0 and the given point is used unchanged.
            var pos = new Vector2(pos_x, pos_y - parent_event_h);
            pos = Vector2.Transform(pos, viewport.inverse_draw_transform);
            X = (int)pos.X;
            Y = (int)pos.Y;
            sprite_icon.x = X - 17;
            sprite_icon.y = Y - 17;
        }

        public override IEnumerable<Sprite> sprites
        {
            get
            {
                if (sprite_icon != null) yield return sprite_icon;
                foreach (var s in _sprites)
                {
                    yield return s;
                }
            }
        }
    }
}
