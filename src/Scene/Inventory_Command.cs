namespace PELRILOR.Windows
{
    /// <summary>
    /// The commands the inventory offers on an item, an actor or a bag (Window_Command_InventoryOptions
    /// lists them, SceneLayer_Inventory2 runs them). Only used in memory and by name, never saved.
    /// </summary>
    public enum Inventory_Command
    {
        Statistics,
        Crafting,
        RecipeBook,
        LevelUp,
        Resign,
        OrderAll,
        TakeAndEquip,
        Take,
        Learn,
        TakeAll,
        Move,
        OrderSingleBag,
        OrderBox,
        Buy,
        Sell,
        Inspect,
        Compare,
        Throw,
        Unequip,
        UnequipCosplay,
        ShowBag,
        MoveToChest,
        MakeLeader,
        OrderParty,
        QuestLog,
        Favorite,
        Bestiary,
        Doompedia,
        States,
        DetailedStats,
        SimpleStats,
        Sort,
        FillWith,
        Split,
        Equip,
        EquipCosplay,
        UseItem,
        Place,
        UseItemAllParty,
        GiveTo,
        EmptyBag,
        RemoveCharacterFromParty,
        ChangePlayer,
        Repair,
        Destroy,
        Achievements,
        ActorChange,
        BagChange
    }
}
