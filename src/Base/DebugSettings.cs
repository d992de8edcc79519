/*
 * Global mutable switches, all false at start, that turn on diagnostic drawing, hidden-file
 * listing, achievement-state display and changes to achievement or storage handling. Because they
 * are static, one assignment affects the whole process.
 */
namespace PELRILOR.Base
{
    public static class DebugSettings
    {
        public static bool debug_maxitiles = false;
        //shows the maxtile formula in physics as water tiles.
        public static bool debug_water_maxitiles = false;
        public static bool show_mt_border = false;
        public static bool show_mt_color = false;
        public static bool draw_IA_nodes = false;
        public static bool show_hidden_files = false;
        public static bool disable_achievement_provider = false;
        public static bool disable_achievement_saving = false;
        public static bool force_alternative_storage_system = false;
        public static bool show_achievement_state = false;
    }
}
