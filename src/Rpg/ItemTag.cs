using System.Linq;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// Item tags looked up by their key in the terms, like those in Tags.refresh. A key that is
    /// not found gives -1, which no item carries.
    /// </summary>
    public static class ItemTag
    {
        /// <summary>
        /// Materials that can't unlock recipes by themselves (RpgDataBase.after_database_load).
        /// </summary>
        public static int CraftingResource => DataBase.system.terms.it_tags.FindIndex(x => x.name.key == "#Crafting Resource");
    }
}
