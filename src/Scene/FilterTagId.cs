using PELRILOR.Rpg;

namespace PELRILOR.Scene
{
    /// <summary>
    /// Tags that keep states out of the states menu. As in Tags, a tag id is the position of its key
    /// in DataBase.system.terms.it_tags, and -1 (no state has it) when the database lacks the key.
    /// </summary>
    public static class FilterTagId
    {
        /// <summary>
        /// A state never listed in the menu.
        /// </summary>
        public static int HIDE_MENU => DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#HIDE_MENU");
        /// <summary>
        /// A state listed only in survival mode.
        /// </summary>
        public static int SAVE_AFTER_MAP => DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#SAVE_AFTER_MAP");
    }
}
