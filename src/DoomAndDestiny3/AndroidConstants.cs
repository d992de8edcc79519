/*
 * Holds one assembly-wide mutable flag, initially false.
 */
namespace DoomAndDestiny3
{
    internal class AndroidConstants
    {
        internal static bool FileAccessPermitted = false;

    }
}
