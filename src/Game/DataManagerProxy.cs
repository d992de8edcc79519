/*
 * Static delegate slots through which game code reaches save-data services: checking whether a
 * save exists, reading a header or its bitmap, rendering an island preview, committing named byte
 * data and logging. Each wrapper calls its delegate directly, so the delegate must be assigned
 * before first use.
 */
using System;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework.Graphics;
namespace PELRILOR.Game
{
    public static class DataManagerProxy
    {
        public static Func<bool> save_file_exists_proxy;
        /// <summary>
        /// Reading this property with no delegate assigned throws NullReferenceException.
        /// </summary>
        public static bool save_file_exists
        {
            get
            {
                return save_file_exists_proxy();
            }
        }
        public static Func<string, GameHeader> load_header_proxy;
        public static GameHeader load_header(string dir)
        {
            return load_header_proxy(dir);
        }
        public static Func<string, Bitmap> load_header_bmp_proxy;
        public static Bitmap load_header_bmp(string dir)
        {
            return load_header_bmp_proxy(dir);
        }
        public static Action<Island, RenderTarget2D, int, bool> create_island_preview;
        public static Action<string, byte[]> commit_data;
        public static Func<bool> hasFilesToSend;
        public static ILogReceiver logger;
    }
}
