/*
 * Maps an icon index to its 24-pixel square on a sheet 42 icons wide, filled row by row; index 43
 * sits at column 1, row 1, which is (24, 24).
 */
using PELRILOR.Base;

namespace PELRILOR.Base
{
    public static class IconSet
    {
        public const int size = 24;
        public const string filename = "IconSetSquared";

        public const int columns = 42;

        public static Rect rect(int indx)
        {
            return new Rect((indx % columns) * size, indx / columns * size, size, size);
        }

        public static int first_ui_icon_to_recolor = 1680;
    }
}
