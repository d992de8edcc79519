using System;
using System.IO;

namespace DoomAndDestiny3
{
    static class SystemPaths
    {
        /// <summary>
        /// The user's own folder for the named program's data: under the roaming application data folder
        /// (~/.config on Linux) or the local one (~/.local/share on Linux).
        /// </summary>
        public static string UserDataFolder(string name, bool roaming)
        {
            var root = Environment.GetFolderPath(roaming ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            return Path.Combine(root, name);
        }
    }
}
