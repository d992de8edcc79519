using PELRILOR.Windows;

namespace PELRILOR.Scene
{
    /// <summary>
    /// Values the scenes give a player's message_mode (Game_Player.message_mode, read by
    /// Window_Message as a ScriptMessageMode).
    /// </summary>
    public static class Player
    {
        public static class MessageMode
        {
            /// <summary>
            /// While a menu layer is open: messages are centred on the layer's bounds
            /// (player.scenelayer_bounds).
            /// </summary>
            public const int WINDOW = ScriptMessageMode.Center_On_Player;
            /// <summary>
            /// No layer open, or a battle: messages are shown at the character.
            /// </summary>
            public const int ALL = ScriptMessageMode.Show_At_Character;
        }
    }
}
