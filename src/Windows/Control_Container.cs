using PELRILOR.Base;

namespace PELRILOR.Windows
{
    /// <summary>
    /// Invisible control that only groups its children inside the given rect; unlike
    /// Control_Panel it draws no background.
    /// </summary>
    public class Control_Container : Control
    {
        public Control_Container(Rect rect) : base()
        {
            set_size((Microsoft.Xna.Framework.Rectangle)rect);
        }
    }
}
