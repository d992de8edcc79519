namespace PELRILOR.Rpg
{
	/// <summary>
	/// Kind of database entry a Game_BaseItem holds. Saved by number (Game_BaseItem, CraftedProperties); event data
	/// gives 0, 1 and 2 for item, weapon and armor (Game_Interpreter's inventory space operand).
	/// </summary>
	public enum ItemType
	{
		item,
		weapon,
		armor,
		none,
		skill,
		achievement
	}
}
