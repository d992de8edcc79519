namespace PELRILOR.Rpg
{
    /// <summary>
    /// What the name input layer is naming: an island, an actor, an event string or a map pin.
    /// </summary>
    public enum NameInputMode
    {
        Island,
        Actor,
        EventString,
        PinString
    }
}
