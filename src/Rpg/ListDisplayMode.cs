namespace PELRILOR.Base
{
	/// <summary>
	/// How a database entry renders itself in a list (ToStringEx).
	/// </summary>
	public enum ListDisplayMode
	{
		IconColoredName,
		IconName,
		ColorName,
		Name,
		IconOnly,
		NumberColor,
		Number_IconColorName
	}
}
