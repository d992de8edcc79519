/*
 * Fills its area with one colour, either solid or as a gradient from the colour to the same RGB at
 * zero alpha.
 */
using PELRILOR.Base;

namespace PELRILOR.Windows
{
    class Control_Color : Control
    {
        bool solid;
        public Color color = new Color(255, 255, 255, 255);

        public Control_Color(bool solid)
        {
            this.solid = solid;
        }

        internal override void Draw(Rect draw_rect)
        {
            window.change_color(window.normal_color);
            if (!solid)
            {
                window.contents.gradient_fill_rect(draw_rect, color, new Color(color.red, color.green, color.blue, 0));
            }
            else
            {
                window.contents.fill_rect(draw_rect, (Microsoft.Xna.Framework.Color)color);
            }
        }
    }
}
