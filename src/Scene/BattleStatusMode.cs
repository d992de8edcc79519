namespace PELRILOR.Windows
{
    /// <summary>
    /// What the battle status window lists: nothing yet (None, the mode before any list is
    /// opened), the party's status, the living enemies to target, or the party to target.
    /// </summary>
    public enum BattleStatusMode
    {
        None,
        PartyStatus,
        EnemyTarget,
        ActorTarget
    }
}
