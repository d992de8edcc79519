/*
 * Declares a listener for sign-in success or failure, and enums for stats, presence state and the
 * contexts passed with achievement updates.
 */
using Android.Content;
using Android.OS;
using BaseGameUtils;
using PELRILOR.Base;
using PELRILOR.Game;
using Xamarin.Essentials;

namespace BaseGameUtils
{
    public interface IGameHelperListener
    {
        void OnSignInFailed();

        void OnSignInSucceeded();
    }
}

namespace DoomAndDestiny3
{
    public enum Stats
    {
        stat_1,
        stat_2,
        stat_3,
    }

    public enum PresenceType
    {
            /// <summary>
            /// unset is zero, so a default PresenceType means no presence has been chosen.
            /// </summary>
            unset
        ,   menu
        ,   battle
    }

    public enum AchievementContext
    {
        EnemyCount,
        Escape,
        Online_battles_win,
        SidequestStateChanged,
        SkillLearnt,
    }
}
