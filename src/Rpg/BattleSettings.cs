/*
 * Compile-time constants for battle target pointers and hidden-light values. Because they are
 * const, callers compiled against them keep the old values until they are rebuilt.
 */
namespace PELRILOR.Rpg
{
    public static class BattleSettings
    {
        public const int pointer_to_random_targets_shuffle_time_frames = 10;
        public const int pointer_speed = 10;
        public const int max_pointers_number = 10;
        public const int pointers_anim_idle_time = 20;
        public const float hidden_min_light = 140;
        public const int hidden_max_light_for_calculations = 140;
    }
}
