namespace PELRILOR.Rpg
{
	/// <summary>
	/// Kind of database entry a Game_BaseItem holds. Saved by number (Game_BaseItem, CraftedProperties).
	/// </summary>
	public enum ItemType
	{
		none,
		skill,
		item,
		weapon,
		armor,
		achievement
	}
}
