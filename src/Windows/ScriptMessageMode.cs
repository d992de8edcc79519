namespace PELRILOR.Windows
{
    /// <summary>
    /// Where Window_Message places a player's message, read from Game_Player.message_mode (an int).
    /// 0 is the default of a new player.
    /// </summary>
    public static class ScriptMessageMode
    {
        /// <summary>
        /// At the speaking character; centred horizontally when there is one player.
        /// </summary>
        public const int Show_At_Character = 0;
        /// <summary>
        /// At the character, at the position worked out for the overworld.
        /// </summary>
        public const int Overworld_Specific = 1;
        /// <summary>
        /// Centred on the bounds of the player's open menu layer.
        /// </summary>
        public const int Center_On_Player = 2;
        /// <summary>
        /// Centred on the screen (MessageManager's own message windows).
        /// </summary>
        public const int Center_Fixed = 3;
    }
}
