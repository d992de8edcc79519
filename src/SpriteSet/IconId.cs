namespace PELRILOR.SpriteSet
{
    /// <summary>
    /// Indices in IconSetSquared of the badges drawn over item icons.
    /// </summary>
    public static class IconId
    {
        /// <summary>
        /// Badge of the item set as the battle weapon.
        /// </summary>
        public const int EQUIP = 977;
        /// <summary>
        /// Badge of an item in the favourite slots.
        /// </summary>
        public const int INV_FAVORITE = 979;
    }
}
