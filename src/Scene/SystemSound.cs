namespace PELRILOR.Rpg
{
    /// <summary>
    /// The system sounds, by their index in DataBase.system.sounds (Sound.play_system_sound plays
    /// data_system.sounds[(int)sound]). The first four are the ones the alternative sound modes
    /// replace; Cursor is also Sound's "nothing queued" value, so it stays 0.
    /// </summary>
    public enum SystemSound
    {
        Cursor,
        OK,
        Cancel,
        Buzzer,
        Equip,
        Save,
        Load,
        BattleStart,
        Escape,
        EnemyAttack,
        EnemyDamage,
        EnemyCollapse,
        BossCollapse1,
        BossCollapse2,
        ActorDamage,
        ActorCollapse,
        Recovery,
        Miss,
        Evasion,
        MagicEvasion,
        Reflection,
        Shop,
        UseItem,
        UseSkill,
        InventorySort,
        Favorite,
        MoveItem,
        Crafting,
        ThrowItem,
        Pickup,
        PlaceBlock,
        Jump,
        Reinforcement
    }
}
