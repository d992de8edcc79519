namespace PELRILOR.Rpg
{
	/// <summary>
	/// Counters of Game_Statistics. Stored by number in saves and in the IncreaseStatistic event
	/// command: new values go at the end.
	/// </summary>
	public enum StatType
	{
		EnemiesDefeated,
		ObjectDestroyed,
		BrokenEquip,
		ItemsCreated,
		PlacedEvents,
		PlacedTiles,
		TimeOnBoat,
		Steps,
		IslandsFound,
		IslandsCompleted,
		DoomstonesFound,
		KalimeraKilled,
		PartyToolsFound,
		Recipes,
		SolomonStoneKilled,
		TakittothuKilled,
	}

	/// <summary>
	/// Weather of Game_Screen. Stored by number in saves and in the SetWeather event command.
	/// </summary>
	public enum WeatherType
	{
		none,
		rain,
		storm,
		snow,
		fog,
	}

	/// <summary>
	/// How the player moves (Game_Player.vehicle_type, Game_Vehicle.type); Disabled turns a
	/// vehicle back into its event. Stored by number in saves and in the Vehicolize command.
	/// </summary>
	public enum VehicleType
	{
		Walk,
		Boat,
		Ship,
		Airship,
		Disabled,
	}

	/// <summary>
	/// Which tone a TintScreen command changes: the outside (day and night) or the inside one.
	/// Stored by number in the command.
	/// </summary>
	public enum TintTarget
	{
		Outside,
		Inside,
	}

	/// <summary>
	/// Reference point of a battle clip command: the acting character, its target, their
	/// parties, everybody or the battle centre. Stored by number in clip commands.
	/// </summary>
	public enum RelativeTo
	{
		Hero,
		Target,
		Party,
		TargetParty,
		EveryBody,
		BattleCenter,
	}

	/// <summary>
	/// Where a clip's instant text comes from: the hero's or the target's hit, heal and taunt
	/// lines of their database entry, or the name of what is used. Stored by position in clip
	/// commands.
	/// </summary>
	public enum InstaTextSource
	{
		Hero_Hit,
		Hero_Heal,
		Hero_Taunt,
		Target_Hit,
		Target_Heal,
		Target_Taunt,
		SkillItem_Used,
		Clip_Used,
		Action_Used,
	}

	/// <summary>
	/// How a progress parameter shows in the progress window: a bar, a counter, grouped with the
	/// others of its term, with the current event's image, or only whether it is enabled.
	/// Stored by number in the progress event commands.
	/// </summary>
	public enum ProgressParameterMode
	{
		progress,
		counter,
		group,
		currenteventimage,
		_progressenabled,
	}
}
