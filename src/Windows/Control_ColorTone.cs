/*
 * Shows a tone sample sprite over the window at the place the control was last drawn. Draw only
 * records the rectangle; update then moves the sprite there, offset by the window's contents
 * position, at z 255.
 */
using System;
using PELRILOR.Windows;
using PELRILOR.Game;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
    class Control_ColorTone : Control
    {
        public String label;
        public Sprite sprite;
        Rect draw_rect;

        public Control_ColorTone(String label, int x, int y)
        {
            sprite = new Sprite();
            sprite.bitmap = GraphicCache.system("tone_sample");
            sprite.visible = false;
            this.label = label;
        }

        public override void update()
        {
            base.update();
            // The sprite is made visible on every update, even before a first Draw has supplied
            // its position.
            sprite.visible = true;
            sprite.z = 255;
            if (draw_rect == null)
                return;
            sprite.x = draw_rect.x + (int)window.contents_pos.X;
            sprite.y = draw_rect.y + (int)window.contents_pos.Y;
            sprite.update();
        }

        internal override void Draw(Rect draw_rect)
        {
            this.draw_rect = draw_rect;
        }

        public override void dispose()
        {
            sprite.dispose();
            base.dispose();
        }
    }
}
