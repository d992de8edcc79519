using System;
using System.IO;
using DoomAndDestiny3;

namespace Program.Tests
{
	/// <summary>
	/// The one game of the test process (MonoGame has one game per process): made as Main makes it, in a window,
	/// with the user data folder (saves, the cloud stand-in's folder) in a temporary folder. The first call
	/// constructs it and runs its first frame (Initialize: platform, input, content, fonts; the database starts
	/// loading); a test that needs the game further on runs its own frames with game.RunOneFrame().
	/// </summary>
	static class GameHost
	{
		static DoomAndDestiny3Game game;

		public static DoomAndDestiny3Game Start()
		{
			if (game == null)
			{
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N")));
				GamePlatform.Initialize(new DND_Activity());
				game = new DoomAndDestiny3Game();
				game.graphics.IsFullScreen = false;
				PELRILOR.Drawing.Graphics.fullscreen = false;
				game.RunOneFrame();
			}
			return game;
		}
	}
}
