using PELRILOR.Base;

namespace PELRILOR.Windows
{
    /// <summary>
    /// A class that does nothing, but passes on information. It is required by Control_StackLayout to
    /// resize another control proportional to its siblings.
    /// </summary>
    public class Control_Filler : Control
    {
        public virtual Color back_color { get => _back_color; protected set => _back_color = value; }
        Color _back_color = new Color(0f, 0f, 0f, 0f);
        public Control_Filler() : base()
        {
        }
    }
}
