/*
 * Game-wide enumerations for inventory and placement errors, menu kinds, categories of damage
 * messages, floating-message motion, message cancel choices, crafting phases, recipe colours,
 * sprite effects and battle outcomes, plus a contract for objects that can refresh.
 */
using PELRILOR.Base;

namespace PELRILOR.Game
{
    public enum Inventory_Error
    {
        /// <summary>
        /// None is not zero here: a default Inventory_Error is InventoryFull, so check explicitly
        /// for None.
        /// </summary>
        InventoryFull
        , BagNotEmpty
        , OutsideMap
        , FirstBag
        , Insufficient_Stats
        , Incompatible_Bag
        , FarDummy
        , Insufficient_Items
        ,None
        ,OnBoat
        ,Swimming
        ,InvalidState
        ,EquipmentBroken
    }

    public enum MenuType
    {
          /// <summary>
          /// Inventory is 1 and PauseMenu is fixed at 3, so no member has the value 2.
          /// </summary>
          None
        , Inventory
        , PauseMenu = 3
    }

    public enum MessDamageType 
    {
        /// <summary>
        /// None is zero, the default damage category.
        /// </summary>
        None
        ,Miss
        ,HP
        ,MP
        ,SP
        ,HP_Regen
        ,MP_Regen
        ,SP_Regen
        ,EXP
        ,Evaded
        ,Hunger_Regen
        ,Thirst_Regen
        ,Sleep_Regen
        ,State_Add
        ,State_Removal
        ,Ineffective
    }

    /// <summary>
    /// How a floating message moves and leaves.
    /// </summary>
    public enum MessageBehaviour {
        StayExplosion,
        ExitTop,
        StayFade,
        ThrowBounceLeft,
        ThrowBounceRight,
        Stay,
    }

    public enum MessageCancelType
    {
        /// <summary>
        /// Disallow is zero, so a default cancel type forbids cancelling.
        /// </summary>
        Disallow,
        First,
        Second,
        Third,
        Fourth,
        Branch,
    }

    public enum PlacementError
    {
        /// <summary>
        /// None is zero, so a default PlacementError means placement is allowed.
        /// </summary>
        None
        , PixelInvalid
        , TileInvalid
        , TerrainTag
        , Water
        , Collision
        , Unpassable
        , AlreadyExisting
        , UpOnlyTapestry
        , AcquaticOutOfWater
    }

    public enum Crafting_Phase
    {
        /// <summary>
        /// No_Phase is zero, the default before crafting starts.
        /// </summary>
        No_Phase,
        Select_Category,
        Select_Recipe,
        Normal,
        Select_Primary_Ingredient,
        Select_Secondary_Ingredient,
        Create,
    }

    public enum RecipeColor
    {
        None
        , Blue
        , Red
        , Yellow
        , Green
    }

    public enum SpriteEffectType
    {
        none,
        blink,
        instant_collapse,
        boss_collapse,
        collapse,
        whiten,
        appear,
        disappear,
    }

    public enum BattleResult
    {
        /// <summary>
        /// Undecided is -1, which makes Victory 0. A default BattleResult therefore reads as
        /// Victory, not Undecided.
        /// </summary>
        Undecided = -1,
        Victory,
        Abort,
        Defeat,
    }

    public interface IRefreshable
    {
        void refresh();
    }
}
