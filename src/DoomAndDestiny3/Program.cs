using System;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;

namespace DoomAndDestiny3
{
    /// <summary>
    /// The desktop start. It does what the Android activity did: it creates the game's activity, sets up the
    /// platform layer and runs the game.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Startup options come as key=value arguments (e.g. ddws=file), where the activity read them from
            // the intent that started it.
            foreach (var option in args.Select(a => a.Split('=', 2)).Where(kv => kv.Length == 2))
                ApplicationSettings.startup_options[option[0]] = option[1];

            GamePlatform.Initialize(new DND_Activity());
            using (var game = new DoomAndDestiny3Game())
            {
                // The game asks for the full screen. A virtual screen has no monitor to fill, so there the game
                // runs in a window.
                if (ScreenIsVirtual())
                {
                    game.graphics.IsFullScreen = false;
                    Graphics.fullscreen = false;
                }
                game.Run();
            }
        }

        /// <summary>
        /// True when the X display the game opens (DISPLAY, e.g. ":99") is served by Xvfb, the X server that
        /// keeps its screen in memory.
        /// </summary>
        static bool ScreenIsVirtual()
        {
            var display = Environment.GetEnvironmentVariable("DISPLAY");
            if (string.IsNullOrEmpty(display) || !display.Contains(':') || !Directory.Exists("/proc"))
                return false;
            var number = display.Substring(display.IndexOf(':')).Split('.')[0];
            foreach (var process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    var command = File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0');
                    if (Path.GetFileName(command[0]) == "Xvfb" && command.Contains(number))
                        return true;
                }
                catch (IOException)
                {
                    // the process ended, or is not ours to read
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return false;
        }
    }
}
