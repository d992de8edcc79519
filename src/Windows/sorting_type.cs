namespace PELRILOR.Windows
{
    /// <summary>
    /// Sorting and filtering modes of the crafting lists. The numbers are the codes of the
    /// Sorting_Mode entries that Window_Crafting_Mk2.create_list_with_sorting_type offers. Modes
    /// below MODECATEGORY only order the list; modes above it filter it by a category. NOTSET
    /// means no choice was made yet, so the category's default applies.
    /// </summary>
    public enum sorting_type
    {
        NOTSET = -1,
        MODEDEFAULT = 0,
        MODEABC = 1,
        MODECRAFTABLE = 3,
        MODECATEGORY = 4,
        STRENGHT = 5,
        DEXTERITY = 6,
        CHARISMA = 7,
        WISDOM = 8,
        GADGET = 10,
        BAGS = 11,
        RINGS = 12,
        SNACK = 13,
        DRUGS = 14,
        FEAST = 17,
        MISSILES = 18,
        BOMBS = 19,
        SCROLLS = 20,
        OFFICESUPPLY = 21,
        EXPLOSIVE = 22,
        AE = 23,
        FL = 24,
        MO = 25,
        PT = 26,
        UZ = 27,
        TROPICANA = 28,
        LAMPIRAE = 29,
        GEORAMA = 30,
        CONTAINER = 31,
        INTERIOR = 32,
        EXTERIOR = 33,
        LIGHTING = 34,
    }
}
