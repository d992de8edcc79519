namespace PELRILOR.Scene
{
    /// <summary>
    /// Achievements completed step by step through codes (Game_Achievements.SetStepCodeCompleted),
    /// by their achievement id.
    /// </summary>
    public enum AchCategory
    {
        /// <summary>
        /// Every actor at max level; the code is the actor id (as in Game_Actor.achievement_maxLevel).
        /// </summary>
        LevelUp = 23
    }
}
