using System;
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
                // The game asks for the full screen; the start option fullscreen=false keeps it in a window. Where no
                // window manager runs (Xvfb), a full-screen window keeps its first size and place: the picture is
                // cut and the mouse misses what it shows.
                if (ApplicationSettings.startup_options.TryGetValue("fullscreen", out var fullscreen) && fullscreen == "false")
                {
                    game.graphics.IsFullScreen = false;
                    Graphics.fullscreen = false;
                }
                // The left button reaches MonoGame's touch panel, whose gestures the game reads.
                game.Components.Add(new Microsoft.Xna.Framework.MouseTouch(game));
                game.Run();
            }
        }
    }
}
