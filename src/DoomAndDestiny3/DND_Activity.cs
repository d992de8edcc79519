using BaseGameUtils;

namespace DoomAndDestiny3
{
    /// <summary>
    /// The game's activity. Game.Activity returns it; the desktop start creates it before the game.
    /// </summary>
    public class DND_Activity : BaseGameActivity
    {
        /// <summary>
        /// True while the system's permission request is on screen; the pre-loading scene waits for it to
        /// end. The desktop asks for no permission at run time, so no request is ever on screen.
        /// </summary>
        public bool isRequestingPermissions { get; private set; }
    }
}
