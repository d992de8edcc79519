/*
 * Tests a rectangle against a vector, truncating the coordinates to integers.
 */
using Microsoft.Xna.Framework;

namespace PELRILOR.Input
{
    internal static class TouchExtensions
    {
        public static bool Contains(this Rectangle r, Vector2 v) => r.Contains((int)v.X, (int)v.Y);
    }
}
