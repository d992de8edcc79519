namespace PELRILOR.Windows
{
    /// <summary>
    /// Ids of the database command terms (DataBase.system.terms.commands) that the windows build
    /// their own entries from.
    /// </summary>
    public enum WindowChoiceList
    {
        /// <summary>
        /// Name and icon of the crafting category of tracked recipes, put first in the crafting
        /// menu while the player tracks items (the favourites category beside it uses 300).
        /// </summary>
        craft_track_cat = 301,
    }
}
