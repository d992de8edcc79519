/*
 * Contract for disposable objects that own a viewport, and the blend modes available when drawing
 * sprites.
 */
namespace PELRILOR.Drawing
{
    public interface IHasViewport
    {
        Viewport viewport { get; set; }
        void dispose();
        bool disposed { get; }
    }

    public enum SpriteBlend
    {
        Normal,
        Add,
        Subtract,
        Wrap,
        NonPremultiplied,
    }
}
