/*
 * Holds one process-wide object as an in-memory clipboard. set ignores null, so the last non-null
 * value remains until it is replaced.
 */
namespace PELRILOR.Base
{
    public static class MyClipboard
    {
        static object data;
        static MyClipboard()
        {
            var f = MyClipboard.IsSerializable(new Color());
        }
        public static void set(object new_clipboard)
        {
            if (new_clipboard != null)
            data = (new_clipboard);}
        public static bool IsSerializable(object obj)
        {
            return false;
        }
        public static object get()
        {return data;}
    }
}
