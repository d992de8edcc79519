// Stand-in for the Android-only parts of MonoGame (MonoGame.Framework.Android): AndroidGameActivity, the static
// Game.Activity that returns it, and the Game.licenseErrorShown and GameWindow.RequestSaveBeforeExit members
// the game's Android build of MonoGame had. On the desktop they are C# 14 extension members on MonoGame
// DesktopGL's Game and GameWindow (declared in the global namespace so every file finds them).
using System;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework
{
	/// <summary>
	/// The activity a MonoGame game runs in. The last one created is the one Game.Activity returns.
	/// </summary>
	public class AndroidGameActivity : Android.App.Activity
	{
		internal static AndroidGameActivity current;

		public AndroidGameActivity()
		{
			current = this;
		}
	}
}

public static class AndroidGameMembers
{
	static bool license_error_shown;
	static EventHandler request_save_before_exit;

	extension(Game)
	{
		public static AndroidGameActivity Activity
		{
			get { return AndroidGameActivity.current; }
		}

		public static bool licenseErrorShown
		{
			get { return license_error_shown; }
			set { license_error_shown = value; }
		}
	}

	extension(GameWindow window)
	{
		/// <summary>
		/// Handlers to run when the system asks the game to save before it is closed (there is one window).
		/// </summary>
		public EventHandler RequestSaveBeforeExit
		{
			get { return request_save_before_exit; }
			set { request_save_before_exit = value; }
		}
	}
}
