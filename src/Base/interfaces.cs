/*
 * Contracts for screen elements with rectangular bounds and for replay events stamped with a frame
 * number.
 */
namespace PELRILOR.Base
{
    public interface IScreenElement
    {
        Microsoft.Xna.Framework.Rectangle Bounds { get; }
    }

    public interface IReplayEvent
    {
        ulong FrameN { get; }
    }
}
