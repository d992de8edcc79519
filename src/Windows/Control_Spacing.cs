/*
 * Adds no state, input handling or drawing of its own: the constructor is empty and Draw only
 * calls the base Control.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Input;
using PELRILOR.Drawing;
using PELRILOR.Game;

namespace PELRILOR.Windows {
    class Control_Spacing : Control {

        public Control_Spacing() {
        }

        internal override void Draw(Rect draw_rect) {
            base.Draw(draw_rect);
        }
    }
}
