namespace PELRILOR.Game
{
	/// <summary>
	/// State ids of the database that the game logic sets itself.
	/// </summary>
	public enum States
	{
		// Starting states of the actors that only the easy option keeps (48 to 53).
		survival_1 = 48,
		Easy = survival_1,
		survival_2 = 49,
		survival_3 = 50,
		survival_4 = 51,
		survival_5 = 52,
		survival_6 = 53,
		NoCP = survival_6,
		// Party states of hunger, thirst and sleep, mild to worst (73 to 81).
		Hungry = 73,
		Starving = 74,
		Famished = 75,
		Thirsty = 76,
		Parched = 77,
		Dehydrated = 78,
		Sleepy = 79,
		Tired = 80,
		Insomniac = 81,
	}

	/// <summary>
	/// Item tag ids (it_tags) the party logic tests, and the item ids of the party tools that
	/// get a button (slingshot, gun, drone).
	/// </summary>
	public enum ItemTags
	{
		blueprint = 20,
		gadget = 81,
		food = 5,
		potion = 6,
		ammunition = 7,
		fuel = 8,
		kindling = 9,
		slingshot = 1,
		gun = 2,
		drone = 3,
	}

	/// <summary>
	/// Event tags (event_tiles_tags) the map logic tests on event templates.
	/// </summary>
	public static class TagType
	{
		// The event stays stored even when it moves out of every chunk.
		public const int KeepEvenOutsideWorld = 113;
		// The event is always found by tag searches, whatever tags are asked.
		public const int Forever = 112;
	}

	/// <summary>
	/// Game switch ids the game sets from the platform, the options and the date.
	/// </summary>
	public enum SwitchName
	{
		dialogue_box = 4981,
		skip_tutorials = 4982,
		IsDesktopInterface = 4983,
		IsMobileInterface = 4984,
		IsConsoleInterface = 4985,
		IsTVInterface = 4986,
		IsTouchInterface = 4987,
		IsWebInterface = 4988,
		fDLC0_Mast_IsClassicMastery = 4989,
		SeasonalEvent_halloween_is_now = 4990,
		SeasonalEvent_xmas_is_now = 4991,
		SeasonalEvent_carnival_is_now = 4992,
	}

	/// <summary>
	/// Game variable ids the game reads or sets itself.
	/// </summary>
	public enum VariableIndex
	{
		// 3 is night. The window colours follow its changes (SceneManager.on_var_12_change_refresh_ui).
		daylight_session_phase = 12,
		Language_current_lang = 4982,
		PlayerDetails_index = 4983,
		// The day number of the last rest at a fireplace: the fireplace event sets it (the clock's day is variable
		// 11) before its save command; Scene_Map.perform_autosave saves under that day (Day_NNNN) and the load
		// window (Scene_LoadDays) lists it as "Day N".
		LastFireplace = 4984,
		SeasonalEvent_halloween_year = 4985,
		SeasonalEvent_questing_last_year = 4986,
		SeasonalEvent_xmas_year = 4987,
		SeasonalEvent_questing_xmas_year = 4988,
		SeasonalEvent_carnival_year = 4989,
		SeasonalEvent_carnival_year_last_race_with_tutorial = 4990,
	}

	/// <summary>
	/// Island variable ids the world logic reads.
	/// </summary>
	public enum island_variables
	{
		// Where the island is placed in a new world: 1 east, 2 west, 3 north, 4 south, 0 or less
		// in the centre.
		h_see_distance = 100,
	}

	/// <summary>
	/// Original ids of islands the world generation places apart.
	/// </summary>
	public enum Loc
	{
		perma_110_Isola = 110,
		perma_888_Capanna_del_demolitore = 888,
	}

	/// <summary>
	/// What starts a common event (CommonEvent.trigger_type, stored by number): nothing, a game,
	/// island or party switch.
	/// </summary>
	public enum TriggerType
	{
		No_Trigger,
		Switch,
		Island_Switch,
		Party_Switch,
	}

	/// <summary>
	/// Param ids of a party (Game_Party.param): the maximum and the current hunger, thirst and
	/// sleep.
	/// </summary>
	public static class CharParams
	{
		public enum id
		{
			MHUNGER = 27,
			MTHIRST = 28,
			MSLEEP = 29,
			HUNGER = 30,
			THIRST = 31,
			SLEEP = 32,
		}
	}

	/// <summary>
	/// Kinds of variable sets (Game_Variables.type): 3 is a player's party.
	/// </summary>
	public static class Game_Variable
	{
		public const int VARIABLE_CHARACTER = 3;
	}

	/// <summary>
	/// Kinds of switch sets (Game_Switches.type): 3 is a player's party.
	/// </summary>
	public static class Game_Switch
	{
		public const int SWITCH_CHARACTER = 3;
	}

	/// <summary>
	/// Achievement ids of the database counted by the game logic.
	/// </summary>
	public enum AchievementsIDs
	{
		// Tiles placed in building mode.
		PIECES_OF_ALOT = 26,
	}

	/// <summary>
	/// Achievement ids of the database counted when crafting.
	/// </summary>
	public enum AchievementID
	{
		ThrowablesCreated = 28,
		PotionsCreated = 29,
		// Completed step by step, the code being the item id - 2000.
		BuildingsBuilt = 30,
	}

	public static class Achievements
	{
		/// <summary>
		/// Achievements completed step by step through codes (SetStepCodeCompleted).
		/// </summary>
		public enum AchievementCodes
		{
			// One code for each blueprint item learned.
			ACHIEVEMENT_BLUEPRINTS = 24,
		}
	}
}
