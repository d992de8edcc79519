namespace PELRILOR.Base
{
    /// <summary>
    /// Constants that define Online and Offline Coop mode parameters.
    /// </summary>
    public static class MultiplayerSettings
    {
        public static float giveItemRadius = 1.5f;
        public static float mapResurrectionRadius = 1.5f;
        /// <summary>
        /// The maximum number of local players allowed.
        /// </summary>
        public static int maxPlayers = 1;
        /// <summary>
        /// Kept separate from maxPlayers. Both are 1 here, so there is one local player with one
        /// controller.
        /// </summary>
        public static int maxControllers = 1;
    }
}
