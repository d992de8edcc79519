/*
 * Declares GraphicMapHelper, whose only member savePass takes no arguments and does nothing.
 */
using System.IO.Compression;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.Storage;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;

namespace PELRILOR.Scene
{
    class GraphicMapHelper {
        internal static void savePass()
        {
        }
    }
}
