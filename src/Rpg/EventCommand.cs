/*
 * Holds one event-script command as a code, an indent depth and an ordered parameter array, and
 * converts it between that runtime array and per-type storage lists. ReverseDigest splits
 * parameters into typed lists plus a types array of kind codes, and DigestParameters rebuilds the
 * array from them. The binary formats read and write only the typed lists and types, so a save
 * must follow ReverseDigest, and the long-form load ends in DigestParameters. Initalize builds a
 * static descriptor table keyed by code, which default_command uses when ToString has no
 * hand-written row. Static scans look for item references in command lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PELRILOR.Base;
using PELRILOR.Input;

namespace PELRILOR.Rpg
{
	/// <summary>
	/// [Serializable] together with the OnDeserialized hook means instances also pass through .NET
	/// serialization, not only through the hand-written binary format.
	/// </summary>
	[Serializable]
	public class EventCommand : IBinarizable
	{
		/// <summary>
		/// Values are stored as raw integers: binary_read reads them as Int32 and the compact
		/// format as Int16. Existing numbers must never change, and new ones must fit in a short;
		/// the largest here, 9001, does.
		/// </summary>
		public enum Code
		{
			Empty = 0,
			ShowText = 101,
			ShowChoices = 102,
			InputNumber = 103,
			SelectKeyItem = 104,
			ShowScrollingText = 105,
			Comment = 108,
			SkippableBranch = 109,
			TryBranch = 110,
			ConditionalBranch = 111,
			Loop = 112,
			BreakLoop = 113,
			ExitEventProcessing = 115,
			IgnoreEvent = 116,
			CallCommonEvent = 117,
			Label = 118,
			JumpToLabel = 119,
			ControlSwitches = 121,
			ControlVariables = 122,
			ControlSelfSwitch = 123,
			ControlTimer = 124,
			ChangeGold = 125,
			ChangeItems = 126,
			ChangeWeapons = 127,
			ChangeArmor = 128,
			ChangePartyMember = 129,
			ChangeSlots = 130,
			LockMovementAllPlayers = 131,
			ChangeBattleBGM = 132,
			ChangeBattleEndME = 133,
			ChangeSaveAccess = 134,
			ChangeMenuAccess = 135,
			Encounter = 136,
			ChangeFormationAccess = 137,
			ChangeWindowColor = 138,
			ChangeGUIVisibility = 139,
			ChangeBenchmarking = 140,
			StepPersistentStates = 141,
			MannequinEffect = 142,
			TriggerPlayerActionOnEvent = 143,
			ExposerEffect = 144,
			InstantMessage = 145,
			ForeachCharacter = 146,
			TransferPlayer = 201,
			SetVehicleLocation = 202,
			SetEventLocation = 203,
			ScrollMap = 204,
			SetMoveRoute = 205,
			GetOnOffVehicle = 206,
			Transfer = 207,
			CreatePrefab = 210,
			ChangeTransparency = 211,
			ShowAnimation = 212,
			ShowBalloonIcon = 213,
			EraseEvent = 214,
			CreateEvent = 215,
			ChangePlayerFollowers = 216,
			SetPartyFormation = 217,
			Vehicolize = 218,
			AddVehicleSlot = 219,
			Fadeout = 221,
			Fadein = 222,
			TintScreen = 223,
			FlashScreen = 224,
			ShakeScreen = 225,
			ChangeWater = 226,
			DamageTile = 227,
			Create_NoBuilding_Area = 228,
			Remove_NoBuilding_Area = 229,
			Wait = 230,
			ShowPicture = 231,
			MovePicture = 232,
			RotatePicture = 233,
			TintPicture = 234,
			ErasePicture = 235,
			SetWeather = 236,
			Refresh_Island_Map = 237,
			PlayBgm = 241,
			FadeoutBgm = 242,
			SaveBgm = 243,
			ResumeBgm = 244,
			PlayBgs = 245,
			FadeoutBgs = 246,
			PlayMe = 249,
			PlaySe = 250,
			StopSe = 251,
			PlayParticleEffect = 252,
			StopParticleEffect = 253,
			GamepadRumbleEffect = 254,
			PauseBackgroundSound = 255,
			RestartBackgroundSound = 256,
			ChangeMapDisplay = 281,
			ChangeTile = 282,
			ChangeBattleBackground = 283,
			ChangeParallaxBackground = 284,
			GetLocationInfo = 285,
			GetItemInfo = 286,
			GetEventInfo = 287,
			BattleProcessing = 301,
			ShopProcessing = 302,
			NameProcessing = 303,
			BrowseProcessing = 304,
			CraftingProcessing = 305,
			BuildingProcessing = 306,
			FishingProcessing = 307,
			ChangeHP = 311,
			ChangeMP = 312,
			ChangeState = 313,
			RecoverAll = 314,
			ChangeExp = 315,
			ChangeLevel = 316,
			ChangeParams = 317,
			ChangeSkill = 318,
			ChangeEquip = 319,
			ChangeActorName = 320,
			ChangeActorClass = 321,
			RespecTalents = 322,
			SuggestEquip = 323,
			ChangeDurability = 325,
			ChangeEnemyHp = 331,
			ChangeEnemyMp = 332,
			ChangeEnemyState = 333,
			EnemyRecover = 334,
			EnemyAppear = 335,
			EnemyTransform = 336,
			EnemyBattleAnim = 337,
			ForceAction = 339,
			AbortBattle = 340,
			MenuScreen = 351,
			SaveScreen = 352,
			GameOver = 353,
			TitleScreen = 354,
			Script = 355,
			SpawnPointProcessing = 356,
			CartographyScreen = 357,
			InvisibleWalls = 358,
			PinMapCartography = 359,
			Drop = 360,
			ChangeEventTemplateID = 361,
			ExploreMapCartography = 362,
			InsertIslandName = 363,
			HeatingZone = 364,
			ProgressScreen = 365,
			ToggleMultiplayerSuperParty = 366,
			AddParametricVariableParam = 367,
			OpenParametricScreen = 368,
			AddParametricSwitchParam = 369,
			AddQuestStep = 370,
			CompleteQuestStep = 371,
			HideQuestStep = 372,
			CompleteQuest = 373,
			AchievementReveal = 374,
			AchievementStep = 375,
			AchievementComplete = 376,
			AchievementCodedStep = 377,
			QuestLocalizationPertinency = 378,
			StatisticIncrease = 379,
			CheckTerrainLevel = 380,
			SaveGameProcessing = 381,
			ConsiderEnemyAsKilled = 382,
			ShowQuest = 383,
			MessageTextLine = 401,
			WhenBranch = 402,
			WhenCancel = 403,
			BranchEnd = 404,
			ScrollTextLine = 405,
			WhenSkip = 406,
			SkippableEnd = 407,
			CommentLine = 408,
			ElseBranch = 411,
			RepeatAbove = 413,
			Catch = 420,
			Finally = 421,
			TryEnd = 422,
			Throw = 423,
			OpenUrl = 430,
			OpenRate = 431,
			OpenBuy = 432,
			FilterCache = 501,
			FilterRemoveCache = 502,
			IfWinBranch = 601,
			IfEscapeBranch = 602,
			IfLoseBranch = 603,
			ShopLine = 605,
			FishingLine = 606,
			Create_NoDestroy_Area = 610,
			Remove_NoDestroy_Area = 611,
			Reset_Island = 612,
			DebugBreakpoint = 701,
			DebugWriteToOutput = 702,
			Root = 999,
			MoveRouteLine = 9000,
			InsertEventString = 9001,
		}

		/// <summary>
		/// ConditionalBranch commands keep this value in parameters[0]. The values run from 0 to 17
		/// with no gaps, and Enum.GetNames orders names by value, so each index of
		/// conditional_branch_options equals the value it names.
		/// </summary>
		public enum ConditionalBranchType
		{
			Switch = 0,
			Variable = 1,
			Self_Switch = 2,
			Timer = 3,
			Actor = 4,
			Enemy = 5,
			Facing = 6,
			Gold = 7,
			Item = 8,
			Weapon = 9,
			Armor = 10,
			Button = 11,
			Script = 12,
			Vehicle = 13,
			Member = 14,
			Party = 15,
			Character = 16,
			VariableItem = 17,
		}

		/// <summary>
		/// Every CommandDescriptor built in Initalize is given one of these groups.
		/// </summary>
		public enum Category
		{
			Quest							= 00,
			Achievements					= 01,
			SystemCommands					= 02,
			PlatformCommands				= 03,
			PerformanceCommands				= 04,
			Party							= 05,
			SceneControl					= 06,
			FlowControl						= 07,
			Map								= 08,
			Character						= 09,
			ScreenCommands					= 10,
			Actor							= 11,
			MusicCommands					= 12,
			Picture							= 13,
		}

		/// <summary>
		/// Offered through typeof as the only choice of the Script descriptor, so these values are
		/// what a Script command stores.
		/// </summary>
		public enum ScriptType
		{
			RefreshWeather = 0,
		}

		#region Const and version

		/// <summary>
		/// Palette indices written into \C[n] escapes by ToString. Several names share a number,
		/// with 4 used for text display, characters and fades, so changing one constant recolors
		/// only the rows that use that name.
		/// </summary>
		private const int text_param_color = 7;
		private const int text_display_color = 4;
		private const int control_color = 2;
		private const int flow_command_color = 23;
		private const int movement_command_color = 20;
		private const int debug_command_color = 5;
		private const int comment_color = 11;
		private const int party_command_color = 3;
		private const int character_command_color = 4;
		private const int fade_command_color = 4;
		private const int common_event_color = 21;
		private const int important_event_color = 6;
		private const int skippable_color = 30;
		/// <summary>
		/// Returned in place of the row text when a command has too few or wrongly typed parameters
		/// for its renderer.
		/// </summary>
		private const string invalid_command = "INVALID COMMAND or PARAMETERS, SAVE, EDIT and OK to FIX";

		#endregion


		#region GeneratingTables

		/// <summary>
		/// Parallel to change_parameter_map by index: "HUNGER" sits at index 3 and maps to 30.
		/// ToString reads the label with parameters[2] of a ChangeParams command, so both arrays
		/// must keep the same length and order.
		/// </summary>
		public static string[] change_parameter_options = new string[]{ "MHP", "MMP", "MSP", "HUNGER", "THIRST", "SLEEP", "MAXHUNGER", "MAXTHIRST", "MAXSLEEP" };
		public static int[] change_parameter_map = new int[]{ 0, 1, 2, 30, 31, 32, 27, 28, 29 };
		/// <summary>
		/// Field labels that traduci_GameDataOperand indexes with a stored number: parameters[6]
		/// for actors, enemies, characters and islands, and parameters[5] for party and other.
		/// Inserting an entry anywhere but the end shifts every stored index after it.
		/// </summary>
		public static List<string> gameData_actors = new List<string>(){"Level", "EXP", "HP", "MP", "MHP", "MMP", "ATK", "DEF", "MAT", "MDF", "AGI", "LUK" };
		/// <summary>
		/// Read for GameDataOperand.EnemyDatabase, while gameData_enemies_battle serves
		/// EnemyBattle. The two lists order their labels differently, so an index is valid only
		/// against its own list.
		/// </summary>
		public static List<string> gameData_enemies_db = new List<string>() { "KILL COUNT","-", "MHP", "MMP", "ATK", "DEF", "MAT", "MDF", "AGI", "LUK" };
		public static List<string> gameData_enemies_battle = new List<string>() { "HP","MP", "MHP", "MMP", "ATK", "DEF", "MAT", "MDF", "AGI", "LUK", "KILL COUNT" };
		public static List<string> gameData_charsParams = new List<string>(){"Map X","Map Y","Direction","Screen X","Screen Y","Proximity","Count Filter","EventTemplate Id", "Inventory Content","Owner Player Id",
		"Water Sublevels Above","Water Sublevels Below", "Move Failed (1=true)", "Map Z","Global X","Global Y","LocalLight R","LocalLight G","LocalLight B","LocalLight AVG",
		"Variant Id"};
		public static List<string> gameData_party = new List<string>() {"Member 1 actor id", "Member 2 actor id", "Member 3 actor id", "Member 4 actor id", "Member 5 actor id", "Member 6 actor id",
			"Member 7 actor id", "Member 8 actor id", "Last used item id", "Player Id","Player Front Place X","Player Front Place Y","Player Front Place Z","Player Vehicle Template ID","Player Speed","Party Member Count" };
		public static List<string> gameData_other = new List<string>(){"Map ID", "Party Member", "Gold", "Steps", "Play Time", "Timer", "Save Count", "Battle Count", "Island ID", 
		"Player Count"};
		public static List<string> gameData_island = new List<string>() 
		{ "Alternative Id", "Island Id", "Original Island ID", "Island X", "Island Y", "Island Width",
			"Island Height"};
		public static string[] inventory_char_extra_options = new string[]{"Party", "This event", "Player", "All Parties" };
		public static string[] background_options = new string[]{"Window", "Dim", "Transparent" };
		public static string[] position_options = new string[]{"Top", "Middle", "Bottom" };
		/// <summary>
		/// Built once from the enum when the type initializes, so renaming a ConditionalBranchType
		/// member changes the editor label.
		/// </summary>
		public static string[] conditional_branch_options = System.Enum.GetNames(typeof(ConditionalBranchType));
		public static string[] event_names=new string[0];
		public static string[] branch_selfswitches = new string[]{"A","B","C","D" };
		public static string[] branch_switch_options = new string[]{"ON", "OFF" };
		/// <summary>
		/// Indexed by parameters[4] of Variable and VariableItem branches, so a stored compare code
		/// selects the label at that position; for example, 3 prints "Greater than".
		/// </summary>
		public static string[] branch_variable_compare_options = new string[]{"Equal To", "Greater than or Equal To", "Less than or Equal To", "Greater than","Less than", "Not Equal To" };
		public static string[] branch_timer_options = new string[]{"or More", "or Less" };
		/// <summary>
		/// The Facing branch indexes this with direction / 2 - 1, so 2 gives "Down", 4 "Left", 6
		/// "Right" and 8 "Up".
		/// </summary>
		public static string[] branch_character_facing_options = new string[]{"Down", "Left", "Right", "Up" };
		public static string[] branch_vehicles = new string[]{"Boat", "Ship", "Air Ship" };
		/// <summary>
		/// Each ConditionalScriptCode name is turned into spaced words by ToSpacedCamelCase, and a
		/// Script branch indexes the result with parameters[1]. Index and enum value agree only if
		/// that enum's values start at 0 with no gaps.
		/// </summary>
		public static string[] branch_scripts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Enum.GetNames(typeof(ConditionalScriptCode)), x => x.ToSpacedCamelCase()));
		public static string[] branch_gold_options = new string[]{"or More", "or Less", "Under*" };
		public static string[] branch_actor_options = { "In Party", "Name", "Class", "Skill","Weapon","Armor","State","Has Tag","Weapon Tag" };
		public static string[] branch_enemy_options = new string[]{"Appeared", "State" };
		/// <summary>
		/// Indexed by parameters[2] of a Party branch.
		/// </summary>
		public static string[] branch_party_options = new string[]{"In battle", "Not Battle/Boat/MoveLocked", "Player busy", "Not Full (<5 actors)", "Not Full (<4 actors)" };
			public static string[] branch_character_options = new string[]{"Priority is \"Below\"", "Priority is \"Same as\"", "Priority is \"Above\"", "On a Move Route","On a Path","Outside Island","Inside Island","Outside Screen","Inside Screen"};
		/// <summary>
		/// Indexed by ints[1] of CallCommonEvent. ToString gives index 3 its own removal wording
		/// and shows delay and period only for 1 and 2.
		/// </summary>
		public static string[] call_commonevent_options = new string[]{"Immediate", "Delayed", "Repeating", "Remove All Calls To","Remove This Event calls to" };
		/// <summary>
		/// Both direction lists are read at value / 2, so 0 gives index 0 and 2, 4, 6 and 8 reach
		/// Down, Left, Right and Up.
		/// </summary>
		public static string[] scrollmap_dir_options = new string[]{"Center", "Down", "Left", "Right", "Up" };
		public static string[] change_dir_options = new string[]{"Retain", "Down", "Left", "Right", "Up" };
		/// <summary>
		/// Keeps the first five entries of change_dir_options and adds reference-relative and
		/// random choices. CreateEvent reads it with ints[1] / 2.
		/// </summary>
		public static string[] change_dir_options_ext = new string[]{"Retain", "Down", "Left", "Right", "Up", "Same as Reference", "Opposite of Reference", "Random", "Random H", "Random V" };
		/// <summary>
		/// ShowBalloonIcon reads this at parameters[1] - 1, so balloon 1 is "Exclamation".
		/// </summary>
		public static string[] balloon_options = new string[]{"Exclamation", "Question", "Music Note", "Heart", "Anger", "Sweet", "Cobweb", "Silence", "Light Bulb", "Zzz", "Friends", "Check!", "Floaty Equip", "Heavy Burden", "Other Icon" };
		public static string[] picture_position_options = new string[]{"Upper Left", "Center" };
		public static string[] picture_blending_options = new string[]{"Normal", "Add", "Sub" };
		/// <summary>
		/// Index 0 is "All", so callers add one to a stored enemy index: -1 shows "All" and 0 shows
		/// "Enemy 1".
		/// </summary>
		public static string[] battle_enemy_options = new string[]{"All", "Enemy 1", "Enemy 2", "Enemy 3", "Enemy 4", "Enemy 5", "Enemy 6", "Enemy 7", "Enemy 8" };
		public static string[] move_types_options ={ "Fixed", "Random", "Approach", "Custom", "Special" };
		public static string[] move_speeds_options = new string[]{"x8 Slower", "x4 Slower", "x2 Slower", "Normal", "x2 Faster", "x4 Faster", "x8 Faster" };
		public static string[] move_frequencies_options = new string[]{"Lowest", "Lower", "Normal", "Faster", "Fastest","[Extrafast]" };
		public static string[] event_priorities_options = new string[]{"Below Characters", "Same as Characters", "Above Characters" };
		public static string[] event_triggers_options = new string[]{"Action Button", "Player Touch", "Event Touch", "Autorun", "Parallel Process", "Vehicle Action Button" };

		/// <summary>
		/// Indexed by ints[1] of GetLocationInfo.
		/// </summary>
		public static List<string> location_info_options = new List<string>(){ "Tile ID (ground)", "Event Unique ID", "Tile ID (carpet layer 1)", "Tile ID (carpet layer 2)", "Tile ID (carpet layer 3)", "Area ID", "Island ID" ,"Water SubLevels Above","Water SubLevels Below",
		"Event Template ID","Island ID (landmass only)"
		};

		/// <summary>
		/// FeatureCodes and FeatureCodeEnums come from the same enum and are both ordered by value,
		/// so they line up by position.
		/// </summary>
		public static string[] FeatureCodes = System.Enum.GetNames(typeof(FeatureCode));


		public static FeatureCode[] FeatureCodeEnums = (FeatureCode[])System.Enum.GetValues(typeof(FeatureCode));
		/// <summary>
		/// Puts "Item ID" in front of the feature names. GetItemInfo treats feature 0 as this ID
		/// entry.
		/// </summary>
		public static string[] ItemInfoFeatureCodes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(new string[] { "Item ID" }, System.Enum.GetNames(typeof(FeatureCode))));

		/// <summary>
		/// new FeatureCode[1] adds one default FeatureCode in front, so these values stay aligned
		/// with ItemInfoFeatureCodes, one position past the plain lists.
		/// </summary>
		public static FeatureCode[] ItemInfoFeatureValues = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(new FeatureCode[1], FeatureCodeEnums));
		public static string[] EventPropertyCodes = System.Enum.GetNames(typeof(EventPropertyCode));
		#endregion

		#region Binarize

		/// <summary>
		/// Picks the renderer in ToString, the slot that holds the localization key, and the checks
		/// used by the reference scans.
		/// </summary>
		public Code code;
		/// <summary>
		/// Nesting depth. ToString adds three spaces for each level, and the compact format accepts
		/// only 0.
		/// </summary>
		public int indent;
		/// <summary>
		/// Typed storage: each list holds, in slot order, the parameters whose types entry names
		/// that kind. binary_write stores these lists, so ReverseDigest must refresh them after
		/// parameters change.
		/// </summary>
		public RList<List<int[]>> listarrayint;
		public RList<int> ints;
		public RList<long> int64s;
		public RList<string> strings;
		public RList<bool> bools;
		public RList<SE> sEs;
		public RList<BGM> bGMs;
		public RList<BGS> bGSs;
		public RList<ME> mEs;
		public RList<MoveCommand> moveCommands;
		public RList<MoveRoute> moveRoutes;
		public RList<RList<string>> arrays;
		public RList<Color> colors;
		public RList<Tone> tones;

		/// <summary>
		/// Runtime view of the arguments, rebuilt by DigestParameters and split back by
		/// ReverseDigest. Renderers index it directly, so slot positions are part of each command's
		/// layout.
		/// </summary>
		public object[] parameters = new object[0];
		public int[] types = new int[0]; // 0 = int,1 = long, 2 = string, 3 = bool,4 = SE, 5 = BGM, 6 = MoveCmd, 7 = MoveRoute, 8 = Array, 9 = ME, 10 = BGS, 11 = Color, 12 = Tone, 13 = listof array of int

		/// <summary>
		/// Leaves every typed list null and parameters empty.
		/// </summary>
		public EventCommand() {
		}

		/// <summary>
		/// Builds the command straight from the long binary layout, so parameters is already
		/// digested when the constructor returns.
		/// </summary>
		public EventCommand(BinaryReader br) {
			binary_read(br);
		}

		/// <summary>
		/// Stores parameters as given without splitting them; the typed lists stay null until
		/// ReverseDigest runs.
		/// </summary>
		public EventCommand(Code code, object[] parameters, int indent) {
			this.code = code;
			this.parameters = parameters;
			this.indent = indent;
		}

		/// <summary>
		/// Fields are read in exactly the order binary_write writes them, so a change on one side
		/// must be mirrored on the other.
		/// </summary>
		public void binary_read(BinaryReader br) {
			code = (Code)br.ReadInt32();
			indent = br.ReadInt32();
			ints = br.ReadRListV<int>();
			int64s = br.ReadRListV<long>();
			strings = br.ReadRListV<string>();
			bools = br.ReadRListV<bool>();
			sEs = br.ReadRListB<SE>();
			bGMs = br.ReadRListB<BGM>();
			bGSs = br.ReadRListB<BGS>();
			mEs = br.ReadRListB<ME>();
			moveCommands = br.ReadRListB<MoveCommand>();
			moveRoutes = br.ReadRListB<MoveRoute>();

			// No single reader handles the nested string lists, so a count is read first and then
			// each inner list in turn.
			int nrArrays = br.ReadInt32();
			arrays = new RList<RList<string>>();
			for (int i = 0; i < nrArrays; i++) {
				var list = new RList<string>();
				list = br.ReadRListV<string>();
				arrays.Add(list);
			}

			colors = br.ReadRListB<Color>();
			tones = br.ReadRListB<Tone>();
			// Kind codes come after every value list, so all lists are complete before
			// DigestParameters pairs them with types.
			types = br.ReadArrayOf<int>(true);

			nrArrays = br.ReadInt32();
			listarrayint = new RList<List<int[]>>();

			for (int i=0;i< nrArrays; i++) {
				var list = new List<int[]>(); 
					br.ReadList(ref list);
				listarrayint.Add(list);
			}

			// The text keys are registered before DigestParameters copies the strings into
			// parameters, so parameters receives the value tryregister returns. These indices
			// count string values only: for ShowText it is the second string value, not
			// parameters[1].
			if (code == Code.ShowText) {
				strings[1] = LocString.tryregister(strings[1]);

			} else if (code == Code.ShowScrollingText) {
				strings[0] = LocString.tryregister(strings[0]);

			} else if (code == Code.ShowChoices) {
				strings[0] = LocString.tryregister(strings[0]);

			} else if (code == Code.InstantMessage) {
					strings[0] = LocString.tryregister(strings[0]);
			}
			// Rebuilds parameters so renderers and callers can index it.
			DigestParameters();
		}

		/// <summary>
		/// Writes the typed lists and types, not parameters. Any edit made through parameters is
		/// lost unless ReverseDigest ran first.
		/// </summary>
		public void binary_write(BinaryWriter bw) {
			bw.Write((int)code);
			bw.Write(indent);
			bw.Write(ints);
			bw.Write(int64s);
			bw.Write(strings);
			bw.Write(bools);
			bw.Write(sEs);
			bw.Write(bGMs);
			bw.Write(bGSs);
			bw.Write(mEs);
			bw.Write(moveCommands);
			bw.Write(moveRoutes);
			// A null nested list is written as a count of 0, which binary_read turns into an empty
			// list.
			if(arrays == null)
			{
				bw.Write(0);
			}
			else
			{ 
			bw.Write(arrays.Count);
			for (int i = 0; i < arrays.Count; i++) {
				bw.Write(arrays[i]);
			}
		}
			bw.Write(colors);
			bw.Write(tones);

			// An empty types array is handed on as null, so the array writer sees null in both
			// cases.
			int[] written_types = types;
			if(types!=null && types.Length==0)
				written_types = null;
			bw.Write(written_types);

			// Uses the same count-then-items shape as arrays, and null is written as a count of 0.
			if (listarrayint == null)
			{
				bw.Write(0);
			}
			else
			{
				bw.Write(listarrayint.Count);
				for (int i = 0; i < listarrayint.Count; i++)
				{
					bw.Write(listarrayint[i]);
				}
			}
		}

		/// <summary>
		/// Reads the short form: a 16-bit code, a byte slot count, then one 16-bit word per slot.
		/// It fills only ints, bools and types, sets indent to 0 and does not call
		/// DigestParameters, so parameters keeps its old contents until that is called.
		/// </summary>
		public void binary_read_compact(BinaryReader br)
		{
			code = (Code)br.ReadInt16();

			var parCount = br.ReadByte();

			types = new int[parCount];
			ints = new RList<int>();
			bools = new RList<bool>();

			for (int i = 0; i < parCount; i++)
			{
				var s = br.ReadInt16();

				// The two extreme shorts stand for booleans, 32767 for true and -32768 for false;
				// every other word is an int slot.
				if (s == short.MaxValue)
				{
					bools.Add(true);
					types[i] = 3;
				}
				else if (s == short.MinValue)
				{
					bools.Add(false);
					types[i] = 3;
				}
				else
				{
					ints.Add(s);
					types[i] = 0;
				}
			}

			indent = 0;
		}

		/// <summary>
		/// Writes the short form. Only commands whose slots are all int or bool, whose ints fit
		/// strictly inside the short range and whose indent is 0 can use it; anything else throws
		/// InvalidOperationException.
		/// </summary>
		public void binary_write_compact(BinaryWriter bw)
		{

			// The code must fit in 16 bits. The byte cast keeps only the low 8 bits of the slot
			// count.
			bw.Write((short)(int)code);

			bw.Write((byte)types.Length);

			for (int i = 0; i < types.Length; i++)
			{
				switch (types[i])
				{
					case 0:
						{
							// Int values are taken from ints in slot order, the same way
							// DigestParameters reads them.
							var val = ints.rotate(true);
							// Both bounds are excluded because a reader would turn them into
							// booleans: 32767 would read back as true and -32768 as false.
							if (val >= short.MaxValue || val <= short.MinValue)
								throw new System.InvalidOperationException();

							bw.Write((short)val);
						}
						break;
					case 3:
						{
							var bval = bools.rotate(true);
							if (bval)
								bw.Write((short)short.MaxValue);
							else
								bw.Write((short)short.MinValue);
							break;
						}
					default:
						throw new System.InvalidOperationException();
				}
			}

			// The indent check runs only after every slot has been written.
			if (indent > 0)
				throw new System.InvalidOperationException();
		}


		/// <summary>
		/// need to fill the runtime fields
		/// </summary>
		public void DigestParameters()
		{

			// Walks types in order and takes one value per slot from the matching typed list
			// through rotate(true), so values land back in the slot order ReverseDigest recorded.
			var ps = new RList<object>();
			// A null types array gives an empty parameters array.
			if (types != null)
			{
				for (int i = 0; i < types.Length; i++)
				{
					switch (types[i])
					{
						// Kind -1 is a null slot recorded by ReverseDigest, and it takes nothing
						// from any list.
						case -1:
							ps.Add(null);
							continue;
						case 0:
							ps.Add(ints.rotate(true));
							continue;
						case 1:
							ps.Add(int64s.rotate(true));
							continue;
						case 2:
							ps.Add(strings.rotate(true));
							continue;
						case 3:
							ps.Add(bools.rotate(true));
							continue;
						case 4:
							ps.Add(sEs.rotate(true));
							continue;
						case 5:
							ps.Add(bGMs.rotate(true));
							continue;
						case 6:
							ps.Add(moveCommands.rotate(true));
							continue;
						case 7:
							ps.Add(moveRoutes.rotate(true));
							continue;
						case 8:
							ps.Add(arrays.rotate(true));
							continue;
						case 9:
							ps.Add(mEs.rotate(true));
							continue;
						case 10:
							ps.Add(bGSs.rotate(true));
							continue;
						case 11:
							ps.Add(colors.rotate(true));
							continue;
						case 12:
							ps.Add(tones.rotate(true));
							continue;
						case 13:
							ps.Add(listarrayint.rotate(true));
							continue;
						// An unknown kind adds nothing, so parameters ends up shorter than types
						// and later values shift to lower slots.
						default:
							continue;
					}
				}
			}

			parameters = ps.ToArray();
		}

		/// <summary>
		/// Splits parameters into fresh typed lists and records each value's kind in types at the
		/// same position. For example, {5, "a", 9} gives types {0, 2, 0}, ints {5, 9} and strings
		/// {"a"}. It must run after any edit to parameters and before binary_write.
		/// </summary>
		public void ReverseDigest()
		{
			types = new int[parameters.Length];
			listarrayint = new RList<List<int[]>>();

			ints = new RList<int>();
			int64s = new RList<long>();
			strings = new RList<string>();
			bools = new RList<bool>();
			sEs = new RList<SE>();
			bGMs = new RList<BGM>();
			moveCommands = new RList<MoveCommand>();
			moveRoutes = new RList<MoveRoute>();
			mEs = new RList<ME>();
			bGSs = new RList<BGS>();
			arrays = new RList<RList<string>>();
			colors = new RList<Color>();
			tones = new RList<Tone>();

			int j = 0;
			foreach (object ob in parameters) {
				// The is-checks test the exact boxed type, so a boxed short or an enum value is
				// not taken as int and reaches the NotImplementedException branch.
				if (ob is int) {
					ints.Add((int)ob);
					types[j] = 0;
				} else if (ob is long) {
					int64s.Add((long)ob);
					types[j] = 1;
				} else if (ob is string) {
					strings.Add((string)ob);
					types[j] = 2;
				} else if (ob is bool) {
					bools.Add((bool)ob);
					types[j] = 3;
				} else if (ob is SE) {
					sEs.Add((SE)ob);
					types[j] = 4;
				} else if (ob is BGM) {
					bGMs.Add((BGM)ob);
					types[j] = 5;
				} else if (ob is MoveCommand) {
					moveCommands.Add((MoveCommand)ob);
					types[j] = 6;
				} else if (ob is MoveRoute) {
					// Each move command in a route is split into its own typed form before the
					// route is stored.
					foreach (var mc in ((MoveRoute)ob).list) {
						mc.ReverseDigest();
					}

					moveRoutes.Add((MoveRoute)ob);
					types[j] = 7;
				} else if (ob is RList<string>) {
					arrays.Add((RList<string>)ob);
					types[j] = 8;
				} else if (ob is ME) {
					mEs.Add((ME)ob);
					types[j] = 9;
				} else if (ob is BGS) {
					bGSs.Add((BGS)ob);
					types[j] = 10;
				} else if (ob is Color) {
					colors.Add((Color)ob);
					types[j] = 11;
				} else if (ob is Tone) {
					tones.Add((Tone)ob);
					types[j] = 12;
				} else if (ob is List<int[]>) {
					listarrayint.Add((List<int[]>)ob);
					types[j] = 13;
				} else if (ob == null) {
					types[j] = -1;
				} else {
					// Any other type throws. A new parameter type needs a list, a kind code here,
					// a matching case in DigestParameters and support in both binary methods.
					throw new System.NotImplementedException("Please implement method as needed");
				}
				j++;
			}
		}

		/// <summary>
		/// Builds the descriptor list and the code-to-descriptor map that default_command reads. It
		/// must run before ToString reaches default_command, because that lookup needs the map.
		/// Each descriptor supplies texts, a row format with {n} placeholders, a category, the code
		/// and the parameter inputs.
		/// </summary>
		public static void Initalize()
		{
			var ds = new List<CommandDescriptor>();

			ds.Add(new CommandDescriptor("Foreach Character", "Foreach Character in {0}", "Iterates the following command for all items found in the filter. Calling the filter again will return the iteration element.", EventCommand.Category.FlowControl,
			EventCommand.Code.ForeachCharacter, new int[] { 0, 413 },
			new CommandParameter(x => DataBase.filters)
			));
			ds.Add(new CommandDescriptor("Trigger PlayerAction on Event", "Trigger PlayerAction on {0}", "Triggers the event as if the player stood in front of it and pressed the action button", EventCommand.Category.Character,
			EventCommand.Code.TriggerPlayerActionOnEvent,
			new CommandParameter(x => DataBase.filters)
			));
			// The choices of the second input depend on the first value: the lambda indexes
			// DataBase.quests with x[0], so the step list follows the chosen quest.
			ds.Add(new CommandDescriptor("Add Quest Step", "Add Quest Step {0}->{1}", "Adds a specific quest step to the quest log.", EventCommand.Category.Quest,
			EventCommand.Code.AddQuestStep,
			new CommandParameter(x => DataBase.quests),
			new CommandParameter(x => DataBase.quests[(int)x[0]].steps)
			));
			ds.Add(new CommandDescriptor("Complete Quest Step", "Complete Quest Step {0}->{1}", "Marks a specific quest step as completed.", EventCommand.Category.Quest,
			EventCommand.Code.CompleteQuestStep,
			new CommandParameter(x => DataBase.quests),
			new CommandParameter(x => DataBase.quests[(int)x[0]].steps)
			));
			ds.Add(new CommandDescriptor("Define Quest Step Relation", "[Related to Quest Step {0}->{1} Progress {2}]", "Marks all the following text as relative to a specific quest step, helping the translation process.", EventCommand.Category.Quest,
			EventCommand.Code.QuestLocalizationPertinency,
			new CommandParameter(x => DataBase.quests),
			new CommandParameter(x => DataBase.quests[(int)x[0]].steps),
			new CommandParameter("Progress/Time", InputParameterType.Int9999)
			));
			ds.Add(new CommandDescriptor("Hide Quest Step", "Hide Quest Step {0}->{1}", "Hides a quest step, without marking it as completed. Useful if a quest step is no longer relevant.", EventCommand.Category.Quest,
			EventCommand.Code.HideQuestStep,
			new CommandParameter(x => DataBase.quests),
			new CommandParameter(x => DataBase.quests[(int)x[0]].steps)
			));
			ds.Add(new CommandDescriptor("Complete Quest", "Complete Quest {0}", "Marks a quest as completed.", EventCommand.Category.Quest,
			EventCommand.Code.CompleteQuest,
			new CommandParameter(x => DataBase.quests)
			));
			ds.Add(new CommandDescriptor("Show Current Quest", "Show Current Quest", "Show Current Quest.", EventCommand.Category.Quest,
			EventCommand.Code.ShowQuest
			));
			ds.Add(new CommandDescriptor("Progress Screen", "Show Progress [{0},{1},{2}]", "Starts displaying the progress screens to the player(s).", EventCommand.Category.SceneControl,
			EventCommand.Code.ProgressScreen,
			new CommandParameter("Only Statistics", InputParameterType.Bool),
			new CommandParameter("Only Completion", InputParameterType.Bool),
			new CommandParameter("Individual (for MP)", InputParameterType.Bool)
			));
			ds.Add(new CommandDescriptor("Increase Statistic", "Increase Statistic [{0}] += {1}", "Increments the value of a statistic by a constant amount.", EventCommand.Category.Achievements,
			EventCommand.Code.StatisticIncrease,
			new CommandParameter(typeof(StatType)),
			new CommandParameter("Add", InputParameterType.Int9999)
			));
			ds.Add(new CommandDescriptor("Consider Enemy As Killed", "Consider Enemy As Killed [{0}]", "Marks an enemy as defeated so it can appear in the bestiary.", EventCommand.Category.Achievements,
			EventCommand.Code.ConsiderEnemyAsKilled,
			new CommandParameter(x => DataBase.enemies)
			));
			ds.Add(new CommandDescriptor("Reveal Hidden Achievement", "Reveal Hidden Achievement {0}", "Reveals an achievement that was hidden.", EventCommand.Category.Achievements,
			EventCommand.Code.AchievementReveal,
			new CommandParameter(x => DataBase.achievements)
			));
			ds.Add(new CommandDescriptor("Increase Achievement Progress", "Increase Achievement Progress [{0}] += {1}", "Increase the achievement progress by a constant value.", EventCommand.Category.Achievements,
			EventCommand.Code.AchievementStep,
			new CommandParameter(x => DataBase.achievements),
			new CommandParameter("Add", InputParameterType.Int9999)
			));
			ds.Add(new CommandDescriptor("Set Achievement Coded Step", "Set Achievement [{0}] Coded Step", "Marks a specific achievement step as completed, like an island id on a \"find all islands\" achievement.", EventCommand.Category.Achievements,
			EventCommand.Code.AchievementCodedStep,
			new CommandParameter(x => DataBase.achievements),
			new CommandParameter("Code", InputParameterType.IntOrVariable)
			));
			ds.Add(new CommandDescriptor("Complete Achievement", "Complete Achievement [{0}]", "Marks an achievement as completed", EventCommand.Category.Achievements,
			EventCommand.Code.AchievementComplete,
			new CommandParameter(x => DataBase.achievements)
			));
			ds.Add(new CommandDescriptor("Open Url", "Open Url [{0}]", "Opens an Url in the default browser, if available.", EventCommand.Category.PlatformCommands,
			EventCommand.Code.OpenUrl,
			new CommandParameter("Url", InputParameterType.String)
			));
			ds.Add(new CommandDescriptor("Open Rate Screen", "Open Rate Screen", "Opens the rate screen, if available.", EventCommand.Category.PlatformCommands,
			EventCommand.Code.OpenRate
			));
			ds.Add(new CommandDescriptor("Open Buy Screen", "Open Buy Screen", "Opens the buy screen, if available.", EventCommand.Category.PlatformCommands,
			EventCommand.Code.OpenBuy
			));

			ds.Add(new CommandDescriptor("Add Parametric Screen Param", "Add Param Screen Mode:{0}, {1} Ob:{4} Lob:{5} Tot:{6}", "Adds a param to the parametric screen.", EventCommand.Category.SceneControl,
			EventCommand.Code.AddParametricVariableParam,
			new CommandParameter("Mode:"),
			new CommandParameter(typeof(ProgressParameterMode)),
			new CommandParameter("Vocab:"),
			new CommandParameter(parameter => DataBase.system.terms.vocab.Select((Term x, int id) => new SimpleListItem(id, x.ToStringEx())).ToArray()),
			new CommandParameter("PLACEHOLDER", InputParameterType.Int999),
			new CommandParameter("Item:"),
			new CommandParameter(parameter => DataBase.all_items_enumerable.ToArray()),
			new CommandParameter("Obtained", InputParameterType.IntOrVariable),
			new CommandParameter("Last Obtained", InputParameterType.IntOrVariable),
			new CommandParameter("Total", InputParameterType.IntOrVariable),
			new CommandParameter("Suppress Checkbox", InputParameterType.Bool)
			));

			ds.Add(new CommandDescriptor("Add Parametric Switch Param", "Add Param Screen Name: {0}, [{1}/{2}] sw: [{3}]", "Adds a param to the parametric screen.", EventCommand.Category.SceneControl,
			EventCommand.Code.AddParametricSwitchParam,
			new CommandParameter("Name:"),
			new CommandParameter(parameter => DataBase.system.terms.vocab.Select((Term x, int id) => new SimpleListItem(id, x.ToStringEx())).ToArray()),
			new CommandParameter("State Enabled:"),
			new CommandParameter(parameter => DataBase.system.terms.vocab.Select((Term x, int id) => new SimpleListItem(id, x.ToStringEx())).ToArray()),
			new CommandParameter("State Disabled:"),
			new CommandParameter(parameter => DataBase.system.terms.vocab.Select((Term x, int id) => new SimpleListItem(id, x.ToStringEx())).ToArray()),
			new CommandParameter("State Switch", PELRILOR.Base.InputParameterType.Switch)
			));

			ds.Add(new CommandDescriptor("Open Parametric Screen", "Open Parametric Screen", "Opens the parametric screen, if available.", EventCommand.Category.SceneControl,
			EventCommand.Code.OpenParametricScreen,
			new CommandParameter("Vocab used for Title:"),
			new CommandParameter(parameter => DataBase.system.terms.vocab.Select((Term x, int id) => new SimpleListItem(id, x.ToStringEx())).ToArray()),
			new CommandParameter("Personal:", InputParameterType.Bool)
			));


			ds.Add(new CommandDescriptor("Toggle SuperParty", "Toggle SuperParty for party Scene indexing", "Starts/Stops considering all players of a cooperative game as a single party, for cinematics.", Category.Party,
			Code.ToggleMultiplayerSuperParty
			));
			ds.Add(new CommandDescriptor("Step Persisitent States", "Step Persistent States", "Consumes one duration step for all persistent states.", Category.Party,
			Code.StepPersistentStates
			));
			ds.Add(new CommandDescriptor("Respec Actor", "Respec Actor : [{0}]", "Reset the talent choice for an Actor", Category.Actor,
			Code.RespecTalents,
			new CommandParameter(x => DataBase.actors)
			));
			ds.Add(new CommandDescriptor("Cache Filter", "Cache Filter Result : [{0}]", "Saves the result of a filter to give faster access to the results without requiring recalculation.", Category.PerformanceCommands,
			Code.FilterCache,
			new CommandParameter(x => DataBase.filters)
			));

			ds.Add(new CommandDescriptor("Filter Remove Cache", "Clear Filter Result Cache : [{0}]", "Clears the result of a cached filter to refresh results on next filter request.", Category.PerformanceCommands,
			Code.FilterRemoveCache,
			new CommandParameter(x => DataBase.filters)
			));
			ds.Add(new CommandDescriptor("Play Particle Effect", "Play Particle Effect [{0}] on [{1}]", "Starts playing a particle effect on the selected filter", Category.ScreenCommands,
			Code.PlayParticleEffect,
			new CommandParameter(x => DataBase.particle_generators),
			new CommandParameter(x => DataBase.filters)
			));
			ds.Add(new CommandDescriptor("Stop Particle Effect", "Stop Particle Effect [{0}] on [{1}]", "Stops playing a particle effect on the selected filter", Category.ScreenCommands,
			Code.StopParticleEffect,
			new CommandParameter(x => DataBase.particle_generators),
			new CommandParameter(x => DataBase.filters)
			));
			ds.Add(new CommandDescriptor("Gamepad Rumble Effect", "Gamepad Rumble Effect [{0}]", "Starts playing a Gamepad Rumble effect", Category.ScreenCommands,
			Code.GamepadRumbleEffect,
			new CommandParameter(typeof(InputManager.NotificationType))
			));
			ds.Add(new CommandDescriptor("Refresh Island Preview", "Refresh Island Preview", Category.Map,
			Code.Refresh_Island_Map
			));
			ds.Add(new CommandDescriptor("Start Fishing", "Start Fishing", Category.SceneControl,
			Code.FishingProcessing
			));
			ds.Add(new CommandDescriptor("Pause Area Sound", "Pauses all area background Sounds", Category.MusicCommands,
			Code.PauseBackgroundSound
			));
			ds.Add(new CommandDescriptor("Restart Area Sound", "Restarts all area background Sounds", Category.MusicCommands,
			Code.RestartBackgroundSound
			));
			// Worked example for default_command: the two Label inputs add nothing and every other
			// input adds one display value. The Switch and the four IntOrVariable inputs each use
			// two parameter slots. So {0} is the filter, {1} the switch, {2} and {3} are start and
			// end X, {4} and {5} are start and end Y, and the row prints start (X,Y) then end
			// (X,Y).
			ds.Add(new CommandDescriptor("Check Level Terrain", "[{1}] = Check Level Terrain around {0} [{2},{4}]->[{3},{5}]", "Sets the result switch to true if the terrain around the defined cohordinates centered around Reference Character are level and clear of other events.", Category.Map,
			Code.CheckTerrainLevel,
			new CommandParameter("Reference Character", InputParameterType.Label),
			new CommandParameter(x => DataBase.filters),
			new CommandParameter("If terrain is level, result = true,", InputParameterType.Label),
			new CommandParameter("Result Switch ", InputParameterType.Switch),
			new CommandParameter("Start X", InputParameterType.IntOrVariable),
			new CommandParameter("End X", InputParameterType.IntOrVariable),
			new CommandParameter("Start Y", InputParameterType.IntOrVariable),
			new CommandParameter("End Y", InputParameterType.IntOrVariable)
			));
			ds.Add(new CommandDescriptor("Mannequin Effect", "Apply Mannequin Effect ({0},{1})", "Attaches the two equipments in the inventory on the characte, using head and body Y offsets (in px) defined.", Category.Character,
			Code.MannequinEffect,
			new CommandParameter("Head Offset Y", InputParameterType.Int999),
			new CommandParameter("Body Offset Y", InputParameterType.Int999)
			));
			ds.Add(new CommandDescriptor("Exposer Effect", "Apply Exposer Effect ({0})", "Attaches the icon from the first valid item in inventory on the character, using Y offsets (in px) defined.", Category.Character,
			Code.ExposerEffect,
			new CommandParameter("Var for Y Offset", InputParameterType.IntOrVariable),
			new CommandParameter("Double Size", InputParameterType.Bool)
			));


			// Prefab is a ListOrVariable input, so the first two parameters are a kind/value pair:
			// a negative kind picks DataBase.prefabs[value], and any other kind names a variable.
			ds.Add(new CommandDescriptor("Create Prefab", "Create Prefab {0}, relative to {2}, x:{3},y:{4} (mode:{1})", "Places all the events and tiles in the Prefab using the defined parameters for position and rotation.", Category.Character,
			Code.CreatePrefab,
				new CommandParameter("Prefab:", InputParameterType.ListOrVariable)
				{getter_ilistitems = (parameters) => DataBase.prefabs},
			new CommandParameter("Force Events Dir:"),
			new CommandParameter((IEnumerable<string>)change_dir_options_ext),
			new CommandParameter("Use Front/Right instead of XY?", InputParameterType.Bool),
			new CommandParameter("dXdY/dFdR Relative to:"),
			new CommandParameter(x=>DataBase.filters),
			new CommandParameter("Prefab XY center to target position."),
			new CommandParameter("dX/dF", InputParameterType.IntOrVariable),
			new CommandParameter("dY/dR", InputParameterType.IntOrVariable),
			new CommandParameter("Prefab Z bottom to target position."),
			new CommandParameter("dZ", InputParameterType.IntOrVariable)
			));

			ds.Add(new CommandDescriptor("Script", "Script : [{0}]", "Executes a pre-defined script", Category.FlowControl,
			Code.Script,
			new CommandParameter(typeof(ScriptType))
			));

			ds.Add(new CommandDescriptor("Suggest Equip", "Suggest Equipment ({0},{1})", "Suggest Equipment tag", Category.Character,
				Code.SuggestEquip,
				new CommandParameter("Tag to suggest:"),
				new CommandParameter(parameter => DataBase.system.terms.it_tags.Select((Term x, int id) => new SimpleListItem(id, x.ToStringEx())).ToArray()),
				new CommandParameter("Priority (1-10)", PELRILOR.Base.InputParameterType.IntOrVariable )
				));

			// Later entries win: a duplicate code logs a message and then replaces the earlier
			// descriptor.
			command_descriptions = ds;
			code_commanddescriptor_map = new Dictionary<EventCommand.Code, CommandDescriptor>();
			foreach (var cd in command_descriptions) {
				if (code_commanddescriptor_map.ContainsKey((Code)cd.code)) {
					MyDebug.WriteLine("! EventCommand.Code altready present, skipping 1", MyDebug.LogFlags.General);
				}

				code_commanddescriptor_map[(EventCommand.Code)cd.code] = cd;
			}

		}

		/// <summary>
		/// Null until Initalize runs.
		/// </summary>
		public static Dictionary<Code, CommandDescriptor> code_commanddescriptor_map;
		/// <summary>
		/// Null until Initalize runs; it keeps every descriptor, duplicates included, in the order
		/// they were added.
		/// </summary>
		public static List<CommandDescriptor> command_descriptions;
		#endregion

		#region WideUses - References and String Manipulation

		/// <summary>
		/// Reports whether any command in list names the given database item. Each case reads that
		/// command's own parameter layout. ChangeWeapons, ChangeArmor, ChangeEquip and the weapon
		/// and armor drops go through the preconfigured tables and compare recipe_id; the other
		/// cases compare ids directly.
		/// </summary>
		internal static bool references(RList<EventCommand> list, BaseItem current_item) {
			foreach (var item in list) {
				switch (item.code) {
					case Code.ControlVariables:
						// Operand kind 3 is the game-data operand that traduci_ControlVarParam
						// hands to traduci_GameDataOperand. Only then do parameters[4] and [5]
						// hold an operand type and an id.
						if (3 == (int)item.parameters[3]) {
							GameDataOperand gd = (GameDataOperand)item.parameters[4];

							if (gd == GameDataOperand.Item) {
								var par_id = (int)item.parameters[5];
								if (current_item is Item && current_item.id == par_id) {
									return true;
								}
							}
							if (gd == GameDataOperand.Weapon) {
								var par_id = (int)item.parameters[5];
								if (current_item is Weapon && current_item.id == par_id) {
									return true;
								}
							}
							if (gd == GameDataOperand.Armor) {
								var par_id = (int)item.parameters[5];
								if (current_item is Armor && current_item.id == par_id) {
									return true;
								}
							}
						}
						break;
					case Code.ConditionalBranch:
						if ((ConditionalBranchType)item.parameters[0] == ConditionalBranchType.Item) {
							if (current_item is Item && current_item.id == (int)item.parameters[1]) {
								return true;
							}
						}
						else if ((ConditionalBranchType)item.parameters[0] == ConditionalBranchType.Weapon) {
							if (current_item is Weapon && current_item.id == (int)item.parameters[1]) {
								return true;
							}
						}
						else if ((ConditionalBranchType)item.parameters[0] == ConditionalBranchType.Armor) {
							if (current_item is Armor && current_item.id == (int)item.parameters[1]) {
								return true;
							}
						}
						break;
					case Code.GetItemInfo:
						if (current_item is Item && current_item.id == (int)item.parameters[0]) {
							return true;
						}
						break;
					case Code.ChangeItems:
						if (current_item is Item) {
							// When parameters[7] is 0 or more it holds a variable type, as in
							// ToString, so the id slot is not a literal item id. Only shorter
							// layouts or a negative slot are compared.
							if (item.parameters.Length < 8 || 0 > (int)item.parameters[7])
							{
								if (current_item.id == (int)item.parameters[0])
								{
									return true;
								}
							}
						}
						break;
					case Code.ChangeWeapons:
						if (current_item is Weapon && DataBase.system.preconfigured_weapons[(int)item.parameters[0]].recipe_id == current_item.id) {
							return true;
						}
						break;
					case Code.ChangeArmor:
						if (current_item is Armor && DataBase.system.preconfigured_armors[(int)item.parameters[0]].recipe_id == current_item.id) {
							return true;
						}
						break;
					case Code.Drop:
						// Drop follows the same rule at parameters[4]; parameters[0] selects armor
						// (0), weapon (1) or item (2).
						if ((item.parameters.Length <= 4 || 0 > (int)item.parameters[4])) {
							var drop_id = (int)item.parameters[1];
							var drop_item_id = drop_id - 10000;
							switch ((int)item.parameters[0]) {
								case 0:
									if (current_item is Armor && DataBase.system.preconfigured_armors[(int)item.parameters[1]].recipe_id == current_item.id) {
										return true;
									}
									break;
								case 1:
									if (current_item is Weapon && DataBase.system.preconfigured_weapons[(int)item.parameters[1]].recipe_id == current_item.id) {
										return true;
									}
									break;
								case 2:
									if (current_item is Item) {
										// Item ids above 10000 point at preconfigured items and
										// are matched by crafting_id. For example, 10007 gives
										// drop_item_id = 7 and compares with getPreconfItem(7). Ids below 10000
										// are compared as plain item ids. An id of exactly 10000
										// matches neither branch.
										if (drop_item_id < 0 && current_item.id == drop_id || drop_item_id > 0 && current_item.crafting_id == DataBase.getPreconfItem(drop_item_id).crafting_id) {
											return true;

										}
									}
									break;
							}
						}
						break;
					case Code.ChangeEquip:
						// Equip type 0 is a weapon slot, and any other value is treated as armor.
						var equip_type = (int)item.parameters[1];
						if (equip_type == 0) {
							if (current_item is Weapon && DataBase.system.preconfigured_weapons[(int)item.parameters[2]].recipe_id == current_item.id) {
								return true;
							}
						}
						else {
							if (current_item is Armor && DataBase.system.preconfigured_armors[(int)item.parameters[2]].recipe_id == current_item.id) {
								return true;
							}
						}
						break;
				}

			}
			return false;
		}

		/// <summary>
		/// The same scan for a crafted item described by type and list_id. Weapons and armor
		/// compare ids as stored, while item ids carry a 10000 offset: a stored 10005 matches an
		/// item whose list_id is 5.
		/// </summary>
		internal static bool references(RList<EventCommand> list, CraftedProperties current_item) {
			foreach (var item in list) {
				switch (item.code) {
					case Code.ControlVariables:
						if (3 == (int)item.parameters[3]) {
							int iid = (int)item.parameters[5];
							int db_item_id = iid - 10000;
							GameDataOperand gd = (GameDataOperand)item.parameters[4];

							if (gd == GameDataOperand.Item) {
								if (current_item.type == ItemType.item && current_item.list_id == db_item_id) {
									return true;
								}
							}
							if (gd == GameDataOperand.Weapon) {
								if (current_item.type == ItemType.weapon && current_item.list_id == iid) {
									return true;
								}
							}
							if (gd == GameDataOperand.Armor) {
								if (current_item.type == ItemType.armor && current_item.list_id == iid) {
									return true;
								}
							}
						}
						break;
					case Code.ConditionalBranch:
						var par_id2 = (int)item.parameters[1];
						var par_id2_item = par_id2 - 10000;
						if ((ConditionalBranchType)item.parameters[0] == ConditionalBranchType.Item) {
							if (current_item.type == ItemType.item && current_item.list_id == par_id2_item) {
								return true;
							}
						}
						else if ((ConditionalBranchType)item.parameters[0] == ConditionalBranchType.Weapon) {
							if (current_item.type == ItemType.weapon && current_item.list_id == par_id2) {
								return true;
							}
						}
						else if ((ConditionalBranchType)item.parameters[0] == ConditionalBranchType.Armor) {
							if (current_item.type == ItemType.armor && current_item.list_id == par_id2) {
								return true;
							}
						}
						break;
					case Code.GetItemInfo:
						var info_id = (int)item.parameters[0];
						var info_item_id = info_id - 10000;
						if (current_item.type == ItemType.item) {
							// Applies the same parameters[7] variable rule as ChangeItems before
							// comparing.
							if (item.parameters.Length < 8 || 0 > (int)item.parameters[7])
							{
								if (current_item.list_id == info_item_id)
								{
									return true;
								}
							}
						}
						break;
					case Code.ChangeItems:
						var change_id = (int)item.parameters[0];
						var change_item_id = change_id - 10000;
						if (current_item.type == ItemType.item) {
							if (item.parameters.Length < 8 || 0 > (int)item.parameters[7])
							{
								if (current_item.list_id == change_item_id)
								{
									return true;
								}
							}
						}
						break;
					case Code.ChangeWeapons:
						var change_weapon_id = (int)item.parameters[0];
						if (current_item.type == ItemType.weapon && current_item.list_id == change_weapon_id) {
							return true;
						}
						break;
					case Code.ChangeArmor:
						var change_armor_id = (int)item.parameters[0];
						if (current_item.type == ItemType.armor && current_item.list_id == change_armor_id) {
							return true;
						}
						break;
					case Code.Drop:
						if ((item.parameters.Length <= 4 || 0 > (int)item.parameters[4])) {
							var drop_id = (int)item.parameters[1];
							var drop_item_id = drop_id - 10000;

							switch ((int)item.parameters[0]) {
								case 0:

									if (current_item.type == ItemType.armor && current_item.list_id == drop_id) {
										return true;
									}
									break;
								case 1:
									if (current_item.type == ItemType.weapon && current_item.list_id == drop_id) {
										return true;
									}
									break;
								case 2:
									if (current_item.type == ItemType.item && current_item.list_id == drop_item_id) {
										return true;

									}
									break;
							}
						}
						break;
					case Code.ChangeEquip:
						var equip_type = (int)item.parameters[1];
						var equip_id = (int)item.parameters[2];
						if (equip_type == 0) {
							if (current_item.type == ItemType.weapon && current_item.list_id == equip_id) {
								return true;
							}
						}
						else {
							if (current_item.type == ItemType.armor && current_item.list_id == equip_id) {
								return true;
							}
						}
						break;
				}
			}
			return false;
		}


		/// <summary>
		/// Returns the localization key held by a text-bearing command, or null. The slot depends
		/// on the code: parameters[4] for ShowText, [2] for ShowScrollingText and [0] for the rest.
		/// ShowText, ShowScrollingText and InstantMessage return null when the array is too short.
		/// </summary>
		public string extract_localization_key() {
			switch (code) {
				case Code.ShowText:
					if (parameters.Length > 4) {
						return (string)parameters[4];
					} else {
						break;
					}
				case Code.ShowScrollingText:
					if (parameters.Length > 2) {
						return (string)parameters[2];
					} else {
						break;
					}
				case Code.InstantMessage:
					// The length test uses 4 while the key comes from slot 0, so an InstantMessage
					// with four or fewer parameters reports no key.
					if (parameters.Length > 4) {
						return (string)parameters[0];
					} else {
						break;
					}
				case Code.ShowChoices:
					if (parameters[0] is string) {
						return (string)parameters[0];
					} else {
						break;
					}
				case Code.Comment:
				case Code.CommentLine:
					if (parameters[0] is string) {
						return (string)parameters[0];
					} else {
						break;
					}
			}
			return null;
		}

		/// <summary>
		/// Builds a speaker label from the face name in strings[0] and the face index in ints[0].
		/// Names starting with "Party" map to a party slot taken from the final digit: "Party2"
		/// with index 1 gives "Party Member 2 Happy", and "Party0" gives "Party Leader ...". Other
		/// faces are matched against DataBase.system.voices, and no match returns null.
		/// </summary>
		public string GetFaceInfo() {


			string face_name = strings[0];
			int face_index = ints[0];

			if (face_name.StartsWith("Party")) {
				// int.Parse throws FormatException when the name does not end in a digit.
				var index = int.Parse(face_name.Last<char>().ToString());
				var expression = "Normal";
				// Face indices not listed keep "Normal".
				switch (face_index) {
					case 1:
						expression = "Happy"; break;
					case 2:
						expression = "Angry"; break;
					case 3:
						expression = "Worried"; break;
					case 8:
						expression = "Amazed/Astonished"; break;
				}
				if (index == 0) {
					return "Party Leader " + expression;

				} else {
					return $"Party Member {index} {expression}";
				}

			} else {
				var voice = DataBase.system.voices.FirstOrDefault(x => x.face_name == face_name && x.face_index == face_index);
				if (voice != null)
					return voice.name;
			}

			return null;
		}


		#endregion

		#region Override Methods


		/// <summary>
		/// Searches the key text first, then each localized string of that key, both ignoring case
		/// under the current culture. Commands without a key never match.
		/// </summary>
		internal bool ContainsText(string text_to_search) {
			var key = extract_localization_key();
			if (key != null) {
				if (key.IndexOf(text_to_search, StringComparison.CurrentCultureIgnoreCase) >= 0)
					return true;

				var checker = new LocString(key);
				if (checker.localization_array != null) {
					foreach (var text in checker.localization_array) {
						if (text.IndexOf(text_to_search, StringComparison.CurrentCultureIgnoreCase) >= 0)
							return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Renders the editor row: a prefix, three spaces per indent level, a marker glyph and text
		/// with \C[n] color escapes. An exception from any case, such as a bad cast or an
		/// out-of-range index, is caught, and the row falls back to default_command followed by "
		/// WITH INVALID PARAMETERS".
		/// </summary>
		public override string ToString() {

			// The backslash is escaped, so the prefix is the two characters \ and }; indent 2
			// gives that prefix plus six spaces.
			string tabs = "\\}";
			for (int i = 0; i < indent; i++) {
				tabs += "   ";
			}
			try {
				switch (code) {
					case Code.Empty:
						return tabs + ">";

					case Code.ShowText:
						// ShowText needs five slots: [2] and [3] index background_options and
						// position_options, and [4] is the key. A key starting with "*" is wrapped
						// in the common-event color.
						if (parameters.Length < 5) {
							return invalid_command;
						}

						var text_key = (string)parameters[4];
						if (text_key != null && text_key.StartsWith("*")) {
							text_key = string.Format("\\SC\\C[{0}]{1}\\RC", common_event_color, text_key);
						}
						return tabs + ">" +  "Text : " + string.Format("\\C[{0}]{1},{2},{3},{4},{5}",
							text_param_color, parameters[0], parameters[1], background_options[(int)parameters[2]],
							position_options[(int)parameters[3]], text_key);

					case Code.ShowChoices:
						// A non-string parameters[0] marks the command as broken. Otherwise every
						// localized choice is listed, separated by commas.
						if (!(parameters[0] is string)) {
							return invalid_command;
						}

						LocString loket = new LocString(parameters[0] as string);
						return tabs + "v" + string.Format("\\C[{0}]Show Choices: ", flow_command_color) +
							string.Format("\\C[{0}]{1}", text_display_color, string.Join(", ", loket.localization_array));

					case Code.Comment:
						// "¶" characters are removed from the comment text before display.
						return tabs + ">" + string.Format("\\C[{0}]{1}", comment_color,
							((string)parameters[0]).Replace("¶", ""));


					case Code.SkippableBranch:
						return tabs + "v" + string.Format("\\C[{0}]Begin Skippable", skippable_color);

					case Code.TryBranch:
						return tabs + "v" + string.Format("\\C[{0}]Try", skippable_color);

					case Code.Catch:
						return tabs + "v" + string.Format("\\C[{0}]Catch", skippable_color);

					case Code.Finally:
						return tabs + "v" + string.Format("\\C[{0}]Finally", skippable_color);

					case Code.Throw:
						return tabs + "v" + string.Format("\\C[{0}]Throw Error", skippable_color);

					case Code.ConditionalBranch:
						// The branch type in parameters[0] decides how the rest of the array is
						// read. Types with no case print all parameters joined by commas.
						var ct = (ConditionalBranchType)parameters[0];
						string test = null;
						switch (ct) {
							case ConditionalBranchType.Switch:
								test = DataBase.system.make_sw_name((int)parameters[3], (int)parameters[1], true) + " is " +
									branch_switch_options[(int)parameters[2]];
								break;
							case ConditionalBranchType.Variable:
								try {
									// When parameters[2] is above 0 the comparison is against a
									// second variable (type [6], id [3]); otherwise [3] is a
									// constant. An error inside leaves test null, so the row ends
									// after the branch type instead of failing the whole render.
									if ((int)parameters[2] > 0) {
										// is 2nd variable
										test = DataBase.system.make_var_name((int)parameters[5], (int)parameters[1], true) + " is " +
											 branch_variable_compare_options[(int)parameters[4]] + " " +
											 DataBase.system.make_var_name((int)parameters[6], (int)parameters[3], true);
									} else {
										test = string.Format("{0} is {1} {2}", DataBase.system.make_var_name((int)parameters[5], (int)parameters[1], true),
											branch_variable_compare_options[(int)parameters[4]], (int)parameters[3]);
									}
								} catch {

								}
								break;
							case ConditionalBranchType.VariableItem:
								try {
									if ((int)parameters[2] > 0) {
										// is 2nd variable
										test = "Count of Item[" + DataBase.system.make_var_name((int)parameters[5], (int)parameters[1], true) + "] is " +
											 branch_variable_compare_options[(int)parameters[4]] + " " +
											 DataBase.system.make_var_name((int)parameters[6], (int)parameters[3], true);
									} else {
										test = string.Format("Count of Item[{0}] is {1} {2}", DataBase.system.make_var_name((int)parameters[5], (int)parameters[1], true),
											branch_variable_compare_options[(int)parameters[4]], (int)parameters[3]);
									}
								} catch {

								}
								break;
							case ConditionalBranchType.Self_Switch:
								test = DataBase.system.make_sw_name((int)parameters[3], (int)parameters[1], true) + " is " +
									branch_switch_options[(int)parameters[2]];
								break;
							case ConditionalBranchType.Timer:
								test = string.Format("is {0} {1}", parameters[1], branch_timer_options[(int)parameters[2]]);
								break;
							case ConditionalBranchType.Actor:

								// Actor branches read the typed ints list directly: ints[1] is the
								// actor (0 means the leader), ints[2] the sub-test in the order of
								// branch_actor_options, and ints[3] the id to look up. The name
								// test uses strings[0].
								var test_substatementForActor = "";
								var substatement_code = ints[2];
								switch (substatement_code) {
									case 0:
										test_substatementForActor = "in party";
										break;
									case 1:
										test_substatementForActor = "name is " + strings[0];
										break;
									case 2:
										test_substatementForActor = string.Format("class is {0}", DataBase.classes[ints[3]].name);
										break;
									case 3:
										test_substatementForActor = string.Format("has skill : {0}", DataBase.skills[ints[3]].name);
										break;
									case 4:
										test_substatementForActor = string.Format("has weapon : {0}", DataBase.getPreconfWeapon(ints[3]).name);
										break;
									case 5:
										test_substatementForActor = string.Format("has armor : {0}", DataBase.getPreconfArmor(ints[3]).name);
										break;
									case 6:
										test_substatementForActor = string.Format("has state : {0}", DataBase.states[ints[3]].name);
										break;
									case 7:
										test_substatementForActor = string.Format("has TAG : {0}", DataBase.system.terms.it_tags[ints[3]].name);
										break;
									case 8:
										test_substatementForActor = string.Format("weapon has TAG : {0}", DataBase.system.terms.it_tags[ints[3]].name);
										break;
								}

								if (ints[1] == 0) // leader
								{
									test = "Leader " + test_substatementForActor;
								} else {
									test = string.Format("{0} {1}", DataBase.actors[ints[1]].name, test_substatementForActor);

								}

								break;
							case ConditionalBranchType.Enemy:
								// The stored enemy index is shifted by one so that -1 reads "All".
								// Only sub-test 1 appends a state name.
								test = battle_enemy_options[(int)parameters[1] + 1] + " " +
									branch_enemy_options[(int)ints[2]] + " ";
								if (ints[2] == 1)
									test += string.Format("is {0}", DataBase.states[ints[3]].name);
								break;
							case ConditionalBranchType.Facing:
								// Integer division maps direction codes 2 to 9 onto the four
								// labels; for example 6 / 2 - 1 = 2 gives "Right". Codes 0, 1 or
								// 10 and above fall outside the array, and the row falls back to
								// the catch.
								test = DataBase.filters[(int)parameters[1]].name + " is facing " + branch_character_facing_options[(int)parameters[2] / 2 - 1];
								break;
							case ConditionalBranchType.Gold:
								test = string.Format("is {0} {1}", ints[1], branch_gold_options[(int)ints[2]]);
								break;
							case ConditionalBranchType.Item:
								// An id not found among all items prints an empty name instead of
								// failing.
								test = string.Format("{0} in inventory", DataBase.all_items_enumerable.FirstOrDefault(i => i.id == (int)parameters[1])?.name);
								break;
							case ConditionalBranchType.Weapon:
								test = string.Format("{0} in inventory {1} ", DataBase.getPreconfWeapon(ints[1]).name,
									bools[0] ? "or equipped" : "");
								break;
							case ConditionalBranchType.Armor:
								test = string.Format("{0} in inventory", DataBase.getPreconfArmor(ints[1]).name);
								break;
							case ConditionalBranchType.Button:
								test = string.Format("{0} is being pressed", parameters[1]);
								break;
							case ConditionalBranchType.Script:
								test = branch_scripts[(int)parameters[1]];
								break;
							case ConditionalBranchType.Vehicle:
								test = "is in " + branch_vehicles[(int)parameters[1]];
								break;

							case ConditionalBranchType.Member:

								test = "INVALID";
								break;
							case ConditionalBranchType.Party:
								test = branch_party_options[(int)parameters[2]];
								break;
							case ConditionalBranchType.Character:
								test = DataBase.filters[(int)parameters[1]].name + " " + branch_character_options[(int)parameters[2]];
								break;

							default:
								test = " " + string.Join(",", parameters);

								break;

						}
						return tabs + "v" + string.Format("\\C[{0}]Conditional Branch: {1} {2}", flow_command_color, ct, test);

					case Code.Loop: //112
						// Fewer than three parameters, or ints[0] equal to 0, means an endless
						// loop. A value of 1 uses ints[1] as a fixed count, and any other value
						// shows a variable taken from parameters[1] and [2].
						if (parameters.Length < 3 || ints[0] == 0) {
							return tabs + "V" + string.Format("\\C[{0}]Loop", flow_command_color);
						} else if (ints[0] == 1) {
							return tabs + "V" + string.Format("\\C[{0}]Loop {1} times", flow_command_color, ints[1]);
						} else {
							return tabs + "V" + string.Format("\\C[{0}]Loop {1} times", flow_command_color,
								DataBase.system.make_var_name((int)parameters[1], (int)parameters[2], true)
								);
						}

					case Code.ForeachCharacter:
						return tabs + "V" + string.Format("\\C[{0}]Foreach character in [{1}]", flow_command_color,
							DataBase.filters[(int)parameters[0]]);
					case Code.BreakLoop:
						return tabs + ">" + string.Format("\\C[{0}]Break Loop", flow_command_color);

					// Top level controls

					case Code.ExitEventProcessing:
						return tabs + ">" + string.Format("\\C[{0}]Exit Event Processing", important_event_color);
					case Code.IgnoreEvent:
						return tabs + ">" +string.Format("\\C[{0}]Ignore Event", important_event_color);
					case Code.CallCommonEvent:
						// if parameters[1]==3 it's a  remove command
						if (ints[1] == 3) {
							return tabs + ">" + string.Format("\\C[{0}]Remove scheduled Calls to CE: [{1}]", common_event_color, DataBase.common_events[ints[0]].ToStringEx());
						} else {
							var call_event_statement = string.Format("\\C[{0}]Call CE: [{1}] {2} ", common_event_color,
								DataBase.common_events[ints[0]].ToStringEx(), call_commonevent_options[ints[1]]);
							if (ints[1] == 0 || ints[1] > 2)
								return tabs + ">" +call_event_statement;
							else {
								if (bools.Count < 2)
									return invalid_command;
								var selSec = bools[1] ? "fr" : "sec";
								return tabs + ">" + call_event_statement + string.Format(" Delay {0} {1}, Period {2} {3}{4}",
									ints[2], selSec, ints[3], selSec, bools[0] ? ", Event Required" : "");
							}
						}

					// Labels

					case Code.Label:
						return tabs + ">" + string.Format("\\C[{0}]Label: {1}", flow_command_color, string.Join(",", parameters));
					case Code.JumpToLabel:
						return tabs + ">" + string.Format("\\C[{0}]Jump To Label: {1}", flow_command_color, string.Join(",", parameters));

					// Control of Flags

					case Code.ControlSwitches:
						// Equal start and end ids mean a single switch, named by make_sw_name with
						// type parameters[3]; types above 2 get the party color. Otherwise the
						// range prints zero-padded, so 5 to 12 shows [0005..0012]. parameters[2]
						// equal to 0 means ON.
						if ((int)parameters[0] == (int)parameters[1]) {
							var temp_variable_string = "[" + DataBase.system.make_sw_name((int)parameters[3], (int)parameters[0], true) + "]";
							if ((int)parameters[3] > 2) {
								temp_variable_string = string.Format("\\C[{0}]", party_command_color) + temp_variable_string + "\\RC";
							}
							return tabs + ">" +  string.Format("\\C[{0}]Control Switches: {1} = {2}", control_color, temp_variable_string, (int)parameters[2] == 0 ? "ON" : "OFF");
						} else {
							return tabs + ">" + string.Format("\\C[{0}]Control Switches: [{1:0000}..{2:0000}] = {3}", control_color, parameters[0], parameters[1], (int)parameters[2] == 0 ? "ON" : "OFF");
						}

					case Code.ControlVariables:
						return tabs + ">" + string.Format("\\C[{0}]", control_color) + traduci_ControlVarParam(parameters);
					case Code.ControlSelfSwitch:
						return tabs + ">" + string.Format("\\C[{0}]Control Self Switch: {1} = {2}", control_color, parameters[0], (int)parameters[1] == 0 ? "ON" : "OFF");
					case Code.ControlTimer:
						// Start shows its seconds as either a literal or a variable, using the
						// kind/value pair in slots 2 and 3.
						return tabs + ">" + string.Format("\\C[{0}]Control Timer : {1}", control_color, (int)parameters[0] == 0 ? "Start " + get_int_or_variable(2, 3) + " sec" : "Stop");

					// Top level values


					case Code.ChangeGold:
						return tabs + ">" + string.Format("\\C[{0}]Change Gold -> {1}", party_command_color, string.Join(",", parameters));
					case Code.ChangeItems:
						if (ints.Count < 8) {
							return "INVALID COMMAND, EDIT and PRESS OK TO FIX";
						}

						// When ints[7] is 0 or more it is the variable type for the item id.
						// Otherwise a non-negative id is a database item and a negative one
						// indexes it_tags at 1 - id, so -2 shows tag 3. parameters[2] equal to 0
						// keeps the amount as a constant, and parameters[5] names the receiving
						// filter.
						var item_test_id = ints[0];
						var item_namestring = ints[7] >= 0 ? DataBase.system.make_var_name(ints[7], item_test_id, true) : (item_test_id >= 0) ? DataBase.get_item(item_test_id).ToStringEx(Base.ListDisplayMode.IconColoredName) : DataBase.system.terms.it_tags[1 - item_test_id].ToStringEx();
						var item_unit = (int)parameters[3];
						var item_unit_string = "";
						if (parameters.Length < 7) {
							return invalid_command;
						}
						if ((int)parameters[2] == 0) {
							item_unit_string = item_unit.ToString();
						} else {
							item_unit_string = DataBase.system.make_var_name((int)parameters[6], item_unit, true);
						}

						return tabs + ">" + string.Format("\\C[{0}]{1} {2} [{3}] to {4}",
							party_command_color, ((int)parameters[1] == 0) ? "Add" : "Remove", item_unit_string, item_namestring, DataBase.filters[(int)parameters[5]].name);

					case Code.ChangeWeapons:
						var item_unit2 = (int)parameters[3];
						var item_unit_string2 = "";
						if ((int)parameters[2] == 0) {
							item_unit_string2 = item_unit2.ToString();
						} else {
							item_unit_string2 = DataBase.system.make_var_name((int)parameters[6], item_unit2, true);
						}
						if (parameters.Length < 5) {
							return invalid_command;
						}
						var item_test_id2 = (int)parameters[0];
						return tabs + ">" + string.Format("\\C[{0}]{1} {2} {3} to {4}",
							party_command_color, ((int)parameters[1] == 0) ? "Add" : "Remove", item_unit_string2, DataBase.getPreconfWeapon(item_test_id2).ToStringEx(Base.ListDisplayMode.IconColoredName), DataBase.filters[(int)parameters[5]].name);

					case Code.ChangeArmor:
						var item_unit3 = (int)parameters[3];
						var item_unit_string3 = "";
						if ((int)parameters[2] == 0) {
							item_unit_string3 = item_unit3.ToString();
						} else {
							item_unit_string3 = DataBase.system.make_var_name((int)parameters[6], item_unit3, true);
						}
						if (parameters.Length < 5) {
							return invalid_command;
						}
						var item_test_id3 = (int)parameters[0];
						return tabs + ">" + string.Format("\\C[{0}]{1} {2} {3} to {4}",
							party_command_color, ((int)parameters[1] == 0) ? "Add" : "Remove", item_unit_string3, DataBase.getPreconfArmor(item_test_id3).ToStringEx(Base.ListDisplayMode.IconColoredName), DataBase.filters[(int)parameters[5]].name);

					case Code.ChangePartyMember:
						return tabs + ">" + string.Format("\\C[{0}]Change Party Member -> {1} - {2}{3}",
							party_command_color, DataBase.tryGetActor((int)parameters[0]).name,
							((int)parameters[1] == 0) ? "Add" : "Remove", Convert.ToBoolean(parameters[2]) ? " - Initialize" : "");

					case Code.ChangeSlots:
						// parameters[1] equal to 0 prints "Set", and any other value is flagged in
						// the row. A nonzero parameters[2] makes the amount a variable of type
						// parameters[4].
						var slot_unit_value = (int)parameters[3];
						var slot_unit_value_string = "";
						if ((int)parameters[2] == 0) {
							slot_unit_value_string = slot_unit_value.ToString();
						} else {
							slot_unit_value_string = DataBase.system.make_var_name((int)parameters[4], slot_unit_value, true);
						}
						return tabs + ">" + string.Format("\\C[{0}]{1} {2} Slots to {3}",
							party_command_color, ((int)parameters[1] == 0) ? "Set" : "INVALID CODE", slot_unit_value_string, DataBase.filters[(int)parameters[0]].name);

					case Code.InstantMessage:
						var en = new LocString((string)parameters[0]);
						// The joined localized text is cut to 50 characters for the row.
						return tabs + ">" + "Balloon : " + string.Format("\\C[{0}]Filter:\\RC \\C[{1}]{2}\\RC, \\C[{3}]{4}\\RC, \\C[{5}]Life:\\RC \\C[{6}]{7}\\RC {8}",
							text_param_color, text_display_color, DataBase.filters[(int)parameters[4]], 0,
							Extensions.LimitLength(string.Join(" ", en.localization_array), 50, true), text_param_color, text_display_color, (int)parameters[2], (bool)parameters[3] ? ", Wait" : "");

					case Code.TransferPlayer:
						// TransferPlayer needs at least four ints. The direction is ints[1] / 2
						// into change_dir_options, and a negative ints[3] prints "Keep".
						if (ints.Count <= 3) {
							return "EDIT AND OK TO RESTORE";
						}
						return tabs + ">" + string.Format("\\C[{0}]Transfer -> {1} - Direction = {2} - V:{3}",
							party_command_color, DataBase.event_templates[ints[0]].name, change_dir_options[ints[1] / 2],
							ints[3] < 0 ? "Keep" : ints[3].ToString());
					case Code.Transfer:

						// Transfer reads kind/value pairs: island (0,1), filter (2,3), x, y and z
						// (4 to 9), and a further value (10,11). ints[12] / 2 gives the direction.
						if (ints.Count <= 3) {
							return "EDIT AND OK TO RESTORE";
						}

						// In each pair a negative kind means the value is literal, and island 0
						// prints "Same Island".
						var islandId = get_list_or_variable(0, 1, x => x == 0 ? "Same Island" : DataBase.world.islands[x].editor_name);

						var mapId = get_list_or_variable(2, 3, DataBase.filters);

						var xx = get_int_or_variable(4, 5);
						var yy = get_int_or_variable(6, 7);
						var zz = get_int_or_variable(8, 9);

						var dd = get_int_or_variable(10, 11);

						var direction = change_dir_options[ints[12] / 2];

						var par_i13 = ints[13];

						return tabs + ">" + string.Format("\\C[{0}]Transfer to Isl:{1} in Map:{2} at Fil:{3} + ({4},{5},{6}) - Direction = {7} ",
							party_command_color, islandId, xx, mapId, yy, zz, dd, direction);

					case Code.SetVehicleLocation:
						return "FEATURE NOT IMPLEMENTED";

					case Code.SetEventLocation:

						// A negative ints[1] or ints[3] shows the literal coordinate; otherwise
						// the value is shown as a variable of that type.
						var _x_str = ints[1] < 0 ? ints[2].ToString() : DataBase.system.make_var_name(ints[1], ints[2], true);
						var _y_str = ints[3] < 0 ? ints[4].ToString() : DataBase.system.make_var_name(ints[3], ints[4], true);
						return tabs + ">" + string.Format("\\C[{0}]Set [{1}] Location -> (x: {2} y: {3})",
							party_command_color, DataBase.filters[ints[0]].ToStringEx(), _x_str, _y_str);

					case Code.ScrollMap:
						return tabs + ">" + string.Format("\\C[{0}]Scroll Map ({1},{2},{3})",
							party_command_color, scrollmap_dir_options[ints[0] / 2], ints[1],
							move_speeds_options[ints[2]]);

					case Code.SetMoveRoute:
						var _mv = (MoveRoute)parameters[1];
						var flags_string = "";
						// Flags print in the fixed order Wait, Repeat, Skip, and only when at
						// least one is set.
						if (_mv.skippable || _mv.repeat || _mv.wait) {
							var temporary_flag_list = new List<string>();
							if (_mv.wait)
								temporary_flag_list.Add("Wait");
							if (_mv.repeat)
								temporary_flag_list.Add("Repeat");
							if (_mv.skippable)
								temporary_flag_list.Add("Skip");
							flags_string = "(" + string.Join(",", temporary_flag_list) + ")";
						}
						// Routes with at most two entries show their first command. Longer ones
						// show a count one below the list length, so five entries read "4
						// Commands".
						if (_mv.list.Length <= 2) {
							return tabs + ">" + string.Format("\\C[{0}]Set Move Route : {1} {2} {3}", movement_command_color, GetEventName((int)parameters[0]), flags_string, _mv.list[0]);
						} else {
							return tabs + ">" + string.Format("\\C[{0}]Set Move Route : {1} {2} {3} Commands", movement_command_color, GetEventName((int)parameters[0]), flags_string, (_mv.list.Length - 1));
						}

					case Code.ChangeTransparency:
						return tabs + ">" + string.Format("\\C[{0}]Change Transparency -> ", character_command_color) +

							(((int)parameters[0]) == 0).ToString();

					case Code.ShowAnimation:
						return tabs + ">" + string.Format("\\C[{0}]Show Animation -> {1} - {2} {3}",
							character_command_color, DataBase.filters[ints[0]].name,
							DataBase.animations[(int)parameters[1]].name, Convert.ToBoolean(parameters[2]) ? "Wait Completion" : "");

					case Code.ShowBalloonIcon:
						if (ints.Count > 3) {
							if (ints[3] > 0) {
								return tabs + ">" + string.Format("\\C[{0}]Show Balloon Icon -> {1} - \\I[{2}]{3}",
									character_command_color, DataBase.filters[ints[0]].name,
									(int)parameters[3], 1 == (int)parameters[2] ? " - Wait Completion" : "");

							} else {
								return tabs + ">" + string.Format("\\C[{0}]Show Balloon Icon -> {1} - {2}{3}",
									character_command_color, DataBase.filters[ints[0]].name,
									balloon_options[(int)parameters[1] - 1], 1 == (int)parameters[2] ? " - Wait Completion" : "");
							}
						} else {
							return tabs + ">" + string.Format("\\C[{0}]Show Balloon Icon -> {1} - {2}{3}",
								character_command_color, DataBase.filters[ints[0]].name,
								balloon_options[(int)parameters[1] - 1], 1 == (int)parameters[2] ? " - Wait Completion" : "");
						}

					case Code.EraseEvent:
						if (ints.Count > 0) {
							return tabs + ">" + string.Format("\\C[{0}]Erase [{1}]", important_event_color, DataBase.filters[ints[0]].ToStringEx());
						} else {
							return tabs + ">" + string.Format("\\C[{0}]Erase Event", important_event_color);
						}

					case Code.CreateEvent:
						if (ints.Count < 6) {
							return invalid_command;
						}
						// Coordinates and the template each check their variable-type slot
						// (ints[4], [5] and [6]), and a negative slot prints the literal.
						// get_event_template_id turns -1 into "Party_LastItemUsed".
						var pos_x = ints[4] >= 0 ? DataBase.system.make_var_name(ints[4], ints[2], true) : ints[2].ToString();
						var pos_y = ints[5] >= 0 ? DataBase.system.make_var_name(ints[5], ints[3], true) : ints[3].ToString();
						var template = ints[6] >= 0 ? DataBase.system.make_var_name(ints[6], ints[0], true) : get_event_template_id((int)parameters[0]).ToString();

						var position = "Pos(" + pos_x + "; " + pos_y + ")";
						return tabs + ">" + string.Format("\\C[{0}]Create Event [{1}] {2} Dir:{3}",
							character_command_color, template, position, change_dir_options_ext[ints[1] / 2]);

					case Code.ChangePlayerFollowers:
						if (ints.Count < 2) {
							return invalid_command;
						}
						// ints[0] equal to 0 means visible, and ints[1] picks Retain, ON or OFF.
						return tabs + ">" + string.Format("\\C[{0}]Change Followers -> Visible:{1} Chase:{2}", character_command_color,
							ints[0] == 0,
							(new string[] { "Retain", "ON", "OFF" })[ints[1]]);

					case Code.SetPartyFormation:
						return tabs + ">" + string.Format("\\C[{0}]Set Party Formation: ", character_command_color) + traduci_formation(parameters);

					case Code.Vehicolize:
						return tabs + ">" + string.Format("\\C[{0}]Vehicolize: ", character_command_color) + ((VehicleType)ints[0]).ToString();
					case Code.GetOnOffVehicle:
						return tabs + ">" + string.Format("\\C[{0}]Get On/Off Vehicle", character_command_color);
					case Code.InsertIslandName:
						return tabs + ">" + string.Format("\\C[{0}]Insert Island Name", character_command_color);
					case Code.InsertEventString:
						return tabs + ">" + string.Format("\\C[{0}]Insert Event String", character_command_color);
					case Code.AddVehicleSlot:
						// Sixteen ints in four groups of four, one group per facing, in the order
						// Down, Left, Right, Up.
						return tabs + ">" + string.Format("\\C[{0}]Add Vehicle Slot: ", character_command_color) +
							string.Format("{{Down {0},{1},{2},{3}}}", ints[0], ints[1], ints[2], ints[3]) +
							string.Format("{{Left {0},{1},{2},{3} }}", ints[4], ints[5], ints[6], ints[7]) +
							string.Format("{{Right {0},{1},{2},{3} }}", ints[8], ints[9], ints[10], ints[11]) +
							string.Format("{{Up {0},{1},{2},{3} }}", ints[12], ints[13], ints[14], ints[15]);

					case Code.Fadeout:
						return tabs + ">" + string.Format("\\C[{0}]FadeOut Screen", fade_command_color);
					case Code.Fadein:
						return tabs + ">" + string.Format("\\C[{0}]FadeIn Screen", fade_command_color);

					case Code.TintScreen:
						{
							// The tone comes first, followed by the duration, a wait flag and a
							// TintTarget in parameters[3].
							var _t = parameters[0] as Tone;
							if (parameters.Length < 4) {
								return "TINT: INVALID COMMAND";
							}

							var tint_statement = string.Format("({0},{1},{2},{3})", (int)_t.red, (int)_t.green, (int)_t.blue, (int)_t.gray) +
							", @" + parameters[1].ToString() + "," + (Convert.ToBoolean(parameters[2]) ? "Wait" : "") + ",@" + ((TintTarget)(int)parameters[3]).ToString();
							return tabs + ">" + string.Format("\\C[{0}]Tint Screen: {1}", fade_command_color, tint_statement);
						}
					case Code.FlashScreen:
						var flash_statement = string.Format("({0},{1},{2},{3})",
							(int)(parameters[0] as Color).red, (int)(parameters[0] as Color).green, (int)(parameters[0] as Color).blue,
							(int)(parameters[0] as Color).alpha)
							+", @" + parameters[1].ToString() + "," + (Convert.ToBoolean(parameters[2]) ? "Wait" : "");
						return tabs + ">" + string.Format("\\C[{0}]Flash Screen: {1}", fade_command_color, flash_statement);

					case Code.ShakeScreen:

						var shock_statement = string.Format("(Power:{0}, Speed:{1}, Frames{2}) ",
							parameters[0].ToString(), parameters[1].ToString(), parameters[2].ToString())
							+ (Convert.ToBoolean(parameters[3]) ? "Wait" : "");
						return tabs + ">" + string.Format("\\C[{0}]Screen Shake: {1}", fade_command_color, shock_statement);


					case Code.ChangeWater:
						return tabs + ">" + string.Format("\\C[{0}]Change Water: (Change:{1})", fade_command_color,
							ints[0]);
					case Code.Wait:

						return tabs + ">" + string.Format("\\C[{0}]Wait {1} frames", fade_command_color, parameters[0].ToString());


					case Code.ShowPicture:
						// ints[2] equal to 0 prints literal x and y from ints[3] and [4];
						// otherwise those are variable ids with types ints[9] and [10]. ints[1]
						// picks the origin label and ints[8] the blend mode.
						return tabs + ">" + string.Format("\\C[{0}]Show Picture {1} : {2} {3} ", fade_command_color, ints[0], parameters[1], picture_position_options[ints[1]]) +
							(ints[2] == 0 ? string.Format("({0},{1}),", ints[3], ints[4]) : "(" + DataBase.system.make_var_name(ints[9], ints[3], true) + "," + DataBase.system.make_var_name(ints[10], ints[4], true) + ")") +
							string.Format(" ({0}%,{1}%), {2}, {3}", ints[5], ints[6], ints[7], picture_blending_options[ints[8]]);


					case Code.MovePicture:
						// Uses the same scheme with fields moved by one: ints[3] chooses literal
						// or variable, the variable types are ints[12] and [13], ints[10] is the
						// frame count, and ints[11] equal to 1 adds Wait.
						return tabs + ">" + string.Format("\\C[{0}]Move Picture {1} : {2} ", fade_command_color, ints[0], picture_position_options[ints[2]]) +
							(ints[3] == 0 ? string.Format("({0},{1}),", ints[4], ints[5]) : "(" + DataBase.system.make_var_name(ints[12], ints[4], true) + "," + DataBase.system.make_var_name(ints[13], ints[5], true) + ")") +
							string.Format(" ({0}%,{1}%), {2}, {3}, {4} Frames", ints[6], ints[7], ints[8], picture_blending_options[ints[9]], ints[10]) +
							(ints[11] == 1 ? " Wait" : "");

					case Code.RotatePicture:

						return tabs + ">" + string.Format("\\C[{0}]Rotate Picture {1} : {2}", fade_command_color, ints[0], ints[1]);


					case Code.TintPicture:
						return tabs + ">" + string.Format("\\C[{0}]Tint Picture {1} : (", fade_command_color, ints[0]) +
							string.Format("{1},{2},{3}", (int)(parameters[1] as Tone).red, (int)(parameters[1] as Tone).green,
							(int)(parameters[1] as Tone).blue, (int)(parameters[1] as Tone).gray) + ")";

					case Code.ErasePicture:
						return tabs + ">" + string.Format("\\C[{0}]Erase Picture {1}", fade_command_color, ints[0]);

					case Code.SetWeather:
						return tabs + ">" + string.Format("\\C[{0}]Set Weather: {1}, Power:{2}", fade_command_color, (WeatherType)ints[0], ints[1]);
					case Code.PlayBgm:
						return tabs + ">" + string.Format("\\C[{0}]Play BGM: {1}", fade_command_color, parameters[0]);
					case Code.FadeoutBgm:
						return tabs + ">" + string.Format("\\C[{0}]Fadeout BGM", fade_command_color);

					case Code.SaveBgm:
						return tabs + ">" + string.Format("\\C[{0}]Save BGM", fade_command_color);

					case Code.ResumeBgm:
						return tabs + ">" + string.Format("\\C[{0}]Resume BGM", fade_command_color);


					case Code.PlayBgs:
						return tabs + ">" + string.Format("\\C[{0}]Play BGS: {1}", fade_command_color, parameters[0]);
					case Code.FadeoutBgs:
						return tabs + ">" + string.Format("\\C[{0}]Fadeout BGS", fade_command_color);
					case Code.PlayMe:
						return tabs + ">" + string.Format("\\C[{0}]Play ME: {1}", fade_command_color, parameters[0]);
					case Code.PlaySe:
						return tabs + ">" + string.Format("\\C[{0}]Play SE: {1}", fade_command_color, parameters[0]);
					case Code.StopSe:
						return tabs + ">" + string.Format("\\C[{0}]Stop SE", fade_command_color);
					case Code.ChangeMapDisplay:
						return tabs + ">" + string.Format("\\C[{0}]Change Map Name Display", fade_command_color);
					case Code.ChangeTile:

						// Each coordinate has a variable-type slot (ints[3], [4] and [6]), and a
						// negative one prints the literal value. The tile comes from the
						// kind/value pair in slots 7 and 0.
						var _sx = ints[3] >= 0 ? ("[" + DataBase.system.make_var_name(ints[3], ints[1], true) + "]") : ((int)ints[1]).ToString();
						var _sy = ints[4] >= 0 ? ("[" + DataBase.system.make_var_name(ints[4], ints[2], true) + "]") : ((int)ints[2]).ToString();
						var _sz = ints[6] >= 0 ? ("[" + DataBase.system.make_var_name(ints[6], ints[5], true) + "]") : ((int)ints[5]).ToString();

						return tabs + ">" + string.Format("\\C[{0}]Change Tile to {1} X:{2} Y:{3} Z:{4}",
							fade_command_color, get_list_or_variable(7, 0, DataBase.tiles), _sx, _sy, _sz);

					case Code.ChangeBattleBackground:
						return tabs + ">" + string.Format("\\C[{0}]Change Battle Background", fade_command_color);
					case Code.ChangeParallaxBackground:
						return tabs + ">" + string.Format("\\C[{0}]Change Parallax Background", fade_command_color);

					case Code.Create_NoBuilding_Area:
						return tabs + ">" + string.Format("\\C[{0}]Create NoBuilding Area (Width={1}, Height={2})",
							fade_command_color, parameters[0], parameters[1]);

					case Code.Remove_NoBuilding_Area:
						return tabs + ">" + string.Format("\\C[{0}]Remove NoBuilding Area",
							fade_command_color);

					case Code.Create_NoDestroy_Area:
						return tabs + ">" + string.Format("\\C[{0}]Create NoDestroy Area (Width={1}, Height={2})",
							fade_command_color, parameters[0], parameters[1]);

					case Code.Remove_NoDestroy_Area:
						return tabs + ">" + string.Format("\\C[{0}]Remove NoDestroy Area",
							fade_command_color);
					case Code.DamageTile:
						// The coordinates and the damage amount are all shown as variables:
						// ints[6] to [8] hold the coordinate types and ints[3] to [5] their ids.
						var _ssx = "[" + DataBase.system.make_var_name(ints[6], ints[3], true) + "]";
						var _ssy = "[" + DataBase.system.make_var_name(ints[7], ints[4], true) + "]";
						var _ssz = "[" + DataBase.system.make_var_name(ints[8], ints[5], true) + "]";
						var _sxs = "[" + DataBase.system.make_var_name(ints[1], ints[0], true) + "]";
						var _FilterName = DataBase.filters[ints[2]];

						return tabs + ">" + string.Format("\\C[{0}]Cause {1} to tile at ({2},{3},{4}) from {5}",
							fade_command_color, _sxs, _ssx, _ssy, _ssz, _FilterName);

					case Code.GetLocationInfo:
						var _locInfo_ssx = "[" + DataBase.system.make_var_name(ints[6], ints[3], true) + "]";
						var _locInfo_ssy = "[" + DataBase.system.make_var_name(ints[7], ints[4], true) + "]";
						var _locInfo_ssz = "[" + DataBase.system.make_var_name(ints[8], ints[5], true) + "]";
						var _locInfo_sxss = "";

						_locInfo_sxss = location_info_options[ints[1]];
						var _locInfo_FilterName = DataBase.filters[ints[2]];

						// With ten or more ints the result variable type is ints[9]; shorter
						// layouts show type 0.
						if (ints.Count > 9) {
							return tabs + ">" + string.Format("\\C[{0}]Set {1} for ({2},{3},{4}) from {5} to [{6}]",
								fade_command_color, _locInfo_sxss, _locInfo_ssx, _locInfo_ssy, _locInfo_ssz, _locInfo_FilterName,
								DataBase.system.make_var_name(ints[9], ints[0], true));
						} else { // OLD VERSION OF COMMAND HAD NO RESULTS
							return tabs + ">" + string.Format("\\C[{0}]Set {1} for ({2},{3},{4}) from {5} to [{6}]",
							fade_command_color, _locInfo_sxss, _locInfo_ssx, _locInfo_ssy, _locInfo_ssz, _locInfo_FilterName,
							DataBase.system.make_var_name(0, ints[0], true));
						}



					case Code.GetItemInfo:
						var item_itemid = ints[0];
						var _item_name = ints[1] >= 0 ? DataBase.system.make_var_name(ints[1], ints[0], true) : DataBase.get_item(ints[0]).ToStringEx(ListDisplayMode.IconColoredName);
						var _itemInfoLabel = "";
						var feature_enumid = ints[2];
						// Feature 0 is the plain ID entry, matching the "Item ID" entry at the
						// head of ItemInfoFeatureCodes. Other codes print with their parameter
						// index ints[3].
						if (feature_enumid == 0) {
							_itemInfoLabel = "ID";
						} else {
							_itemInfoLabel = string.Format("{0}:Param[{1}]", (FeatureCode)ints[2], ints[3]);
						}
						return tabs + ">" + string.Format("\\C[{0}]Set Item Info -> Item[{1}]:{2}->[{3}]",
							fade_command_color, _item_name, _itemInfoLabel, DataBase.system.make_var_name(ints[5], ints[4], true));
					case Code.GetEventInfo:
						var _event_name = ints[6] >= 0 ? DataBase.system.make_var_name(ints[1], ints[0], true) : DataBase.event_templates[(int)parameters[0]].ToString();
						return tabs + ">" + string.Format("\\C[{0}]Set Event Info -> Event[{1}]:{2}:Param[{3}]->[{4}]",
							fade_command_color, _event_name, ((FeatureCode)ints[2]),
							ints[3], DataBase.system.make_var_name(ints[5], ints[4], true));

					case Code.BattleProcessing:
						var temporary_statement = tabs + ">" + string.Format("\\C[{0}]Battle Processing: ", fade_command_color);
						// parameters[0] picks the troop source: 0 is a fixed troop, 1 a variable
						// and 2 a random encounter. parameters[2] and [3] add Escape and Continue.
						switch ((int)parameters[0]) {
							case 0:
								temporary_statement += "Direct-Troop:" + parameters[1].ToString() + " ";
								break;
							case 1:
								temporary_statement += "Variable " + DataBase.system.make_var_name((int)parameters[4], (int)parameters[1], true);
								break;
							case 2:
								temporary_statement += "Random Encounter ";
								break;
						}
						temporary_statement += Convert.ToBoolean(parameters[2]) ? " [Escape]" : "";
						temporary_statement += Convert.ToBoolean(parameters[3]) ? " [Continue]" : "";
						return temporary_statement;
					case Code.ShopProcessing:
						temporary_statement = tabs + ">" + string.Format("\\C[{0}]Shop Processing: ", fade_command_color);
						var shoprules = (ShopRule.FromListInt(parameters[0] as List<int[]>));
						// Only the first three rules are printed, followed by ", ..." when there
						// are more.
						if (shoprules.Count > 3) {
							temporary_statement += string.Join(" , ", shoprules.Take(3)) + " , ...";
						} else {
							temporary_statement += string.Join(" , ", shoprules);
						}
						return temporary_statement;

					case Code.FishingProcessing:
						temporary_statement = tabs + ">" + string.Format("\\C[{0}]Fishing Processing: ", fade_command_color);
						var fishingrules = (FishingRule.FromListInt(parameters[0] as List<int[]>));
						if (fishingrules.Count > 3) {
							temporary_statement += string.Join(" , ", fishingrules.Take(3)) + " , ...";
						} else {
							temporary_statement += string.Join(" , ", fishingrules);
						}
						return temporary_statement;

					case Code.InvisibleWalls:
						// ints[0] above 0 means removal. The values shown are all parameters from
						// the third onward.
						if (ints[0] > 0) { // remove
							return tabs + ">" + string.Format("\\C[{0}]Remove invisible wall ({1})", important_event_color, string.Join(",", parameters.Skip(2)));

						} else {
							return tabs + ">" + string.Format("\\C[{0}]Create invisible wall ({1})", important_event_color, string.Join(",", parameters.Skip(2)));
						}
					case Code.HeatingZone:
						if (ints[0] > 0) { // remove
							return tabs + ">" + string.Format("\\C[{0}]Remove HeatingZone ({1})", important_event_color, string.Join(",", parameters.Skip(2)));

						} else {
							return tabs + ">" + string.Format("\\C[{0}]Create HeatingZone ({1})", important_event_color, string.Join(",", parameters.Skip(2)));
						}
					case Code.PinMapCartography:
						var deletePins = false;
						string parsedIsland, parsedCharacter;
						// get_map_location decides whether the row names a character or an island.
						get_map_location(out deletePins, out parsedIsland, out parsedCharacter);
						string pinMapLocation = null;
						if (deletePins) {
							pinMapLocation = "Remove all pins to";
						} else {
							pinMapLocation = string.Format("Add pin \\I[{0}]to", ints[1]);
						}

						if (parsedCharacter != null) {
							pinMapLocation += " " + parsedCharacter;
						} else {
							if (parsedIsland != null) {
								pinMapLocation += " " + parsedIsland;
							}
						}
						// Coordinates are shown when an island was resolved or x or y is nonzero.
						// With more than eight ints they come from kind/value pairs.
						if (parsedIsland != null || ints[2] != 0 || ints[3] != 0) {
							if (ints.Count > 8) {
								pinMapLocation += " (x:" + get_int_or_variable(8, 2) + ",y: " + get_int_or_variable(9, 3) + ")";
							} else {
								pinMapLocation += string.Format(" (x:{0},y: {1})", ints[2], ints[3]);
							}
						}
						return tabs + ">" + string.Format("\\C[{0}]", important_event_color) + pinMapLocation;

					case Code.ExploreMapCartography:
						deletePins = false;
						get_map_location(out deletePins, out parsedIsland, out parsedCharacter);
						string whatToDo = "";
						// Layouts with more than seven ints keep the radius and coordinates as
						// kind/value pairs; shorter ones hold literals in ints[5], [2] and [3].
						if (ints.Count > 7) {
							whatToDo = "Explore Radius:" + get_int_or_variable(9, 5);
						} else {
							whatToDo = string.Format("Explore Radius:{0}", ints[5]);
						}

						if (parsedCharacter != null) {
							whatToDo += " " + parsedCharacter;
						} else {
							if (parsedIsland != null) {
								whatToDo += " " + parsedIsland;
							}
						}
						if (parsedIsland != null || ints[2] != 0 || ints[3] != 0) {
							if (ints.Count > 7) {
								whatToDo += " (x:" + get_int_or_variable(7, 2) + ",y: " + get_int_or_variable(8, 3) + ")";
							} else {
								whatToDo += string.Format(" (x:{0},y: {1})", ints[2], ints[3]);
							}
						}
						return tabs + ">" + string.Format("\\C[{0}]", important_event_color) + whatToDo;
					case Code.BrowseProcessing:
						return tabs + ">" + string.Format("\\C[{0}]Browse Inventory", fade_command_color);
					case Code.BuildingProcessing:
						return tabs + ">" + string.Format("\\C[{0}]Start Building -> ", fade_command_color)
							+ ((int)parameters[0] == 0 ? "Standard" : "PavimentiMappaInterna");

					case Code.CraftingProcessing:
						return tabs + ">" + string.Format("\\C[{0}]Start Crafting", fade_command_color);

					case Code.ChangeHP:
						return tabs + ">" + string.Format("\\C[{0}]Change HP ", party_command_color)
							+ traduci_actor_command_section(parameters);

					case Code.ChangeMP:
						return tabs + ">" + string.Format("\\C[{0}]Change MP ", party_command_color)
							+ traduci_actor_command_section(parameters);

					case Code.ChangeState:
						return tabs + ">" + string.Format("\\C[{0}]Change State ", party_command_color)
							+ traduci_actor_command_section_part_1(parameters) + " - State:" + (string)DataBase.states[(int)parameters[3]].name;

					case Code.RecoverAll:
						// parameters[0] equal to 0 makes parameters[1] an actor id, with 0 meaning
						// the entire party. Any other mode prints parameters[1] as a variable id.
						var the_var_id = (int)parameters[1];
						var param_0 = (int) parameters[0];
						return tabs + ">" + string.Format("\\C[{0}]Recover All -> ", party_command_color)
							+ (param_0 == 0 ? ((the_var_id == 0) ? "Entire party" : DataBase.actors[the_var_id].name?.ToString()) :
							"Variable: " + the_var_id.ToString());

					case Code.ChangeExp:
						return tabs + ">" + string.Format("\\C[{0}]Change EXP ", party_command_color)
							+ traduci_actor_command_section(parameters);
					case Code.ChangeLevel:
						return tabs + ">" + string.Format("\\C[{0}]Change Level ", party_command_color)
							+ traduci_actor_command_section(parameters);
					case Code.ChangeParams:
						// The label comes from change_parameter_options[parameters[2]], the target
						// from ints[0], [1] and [6], and the change from ints[3], [4], [5] and
						// [7].
						return tabs + ">" + string.Format("\\C[{0}]Change Params: {1} {2} {3}", party_command_color, change_parameter_options[(int)parameters[2]]
							, traduci_iterate_actor_var(ints[0], ints[1], ints[6]),
							traduci_operate_value(ints[3], ints[4], ints[5], ints[7]));
					case Code.ChangeSkill:
						return tabs + ">" + string.Format("\\C[{0}]Change Skill: ", party_command_color)
							+ (string)DataBase.skills[(int)parameters[3]].name;
					case Code.ChangeEquip:
						return tabs + ">" + string.Format("\\C[{0}]Change Equip: ", party_command_color)
							+ (string)DataBase.actors[(int)parameters[0]].name + " - " + traduci_equip(parameters);
					case Code.ChangeActorName:
						return tabs + ">" + string.Format("\\C[{0}]Change Actor Name -> ", party_command_color)
							+ (string)DataBase.actors[(int)parameters[0]].name + " in " + parameters[1].ToString();
					case Code.ChangeActorClass:
						return tabs + ">" + string.Format("\\C[{0}]Change Actor Class -> ", party_command_color)
							+ (string)DataBase.actors[(int)parameters[0]].name + " becomes " + (string)DataBase.classes[(int)parameters[1]].name;
					case Code.ChangeDurability:
						return tabs + ">" + string.Format("\\C[{0}]Change Durability {1} {2} {3}", party_command_color, DataBase.system.terms.etypes[ints[2]],
						traduci_iterate_actor_var(ints[0], ints[1], ints[6]),
						traduci_operate_value(ints[3], ints[4], ints[5], ints[7]));


					case Code.ChangeEnemyHp:
						return tabs + ">" + string.Format("\\C[{0}]Change {1} HP ", party_command_color, IterateEnemy());
					case Code.ChangeEnemyMp:
						return tabs + ">" + string.Format("\\C[{0}]Change {1} MP ", party_command_color, IterateEnemy());
					case Code.ChangeEnemyState:
						return tabs + ">" + string.Format("\\C[{0}]Change {1} State {2} {3}", party_command_color, IterateEnemy(), ints[1] == 0 ? "Add" : "Remove",
							DataBase.states[ints[2]].ToStringEx(ListDisplayMode.IconColoredName));

					case Code.EnemyRecover:
						return tabs + ">" + string.Format("\\C[{0}]{1} Recover ", party_command_color, IterateEnemy());
					case Code.EnemyAppear:
						return tabs + ">" + string.Format("\\C[{0}]{1} Appear ", party_command_color, IterateEnemy());
					case Code.EnemyTransform:
						return tabs + ">" + string.Format("\\C[{0}]{1} transforms to ", party_command_color, IterateEnemy()) + get_list_or_variable(1, 2, DataBase.enemies);

					case Code.EnemyBattleAnim:
						return tabs + ">" + string.Format("\\C[{0}]{1} Battle Anim: ", party_command_color, IterateEnemy()) + DataBase.animations[(int)parameters[1]].name;
					case Code.ForceAction:
						return tabs + ">" + string.Format("\\C[{0}]Force Action ", party_command_color);
					case Code.AbortBattle:
						return tabs + ">" + string.Format("\\C[{0}]Abort Battle", party_command_color);
					case Code.MenuScreen:
						return tabs + ">" + string.Format("\\C[{0}]Menu Screen", party_command_color);
					case Code.SaveScreen:
						return tabs + ">" + string.Format("\\C[{0}]Save Screen", party_command_color);
					case Code.SaveGameProcessing:
						return tabs + ">" + string.Format("\\C[{0}]Save Game", party_command_color);
					case Code.SpawnPointProcessing:
						return tabs + ">" + string.Format("\\C[{0}]Spawn Point Processing", party_command_color);
					case Code.CartographyScreen:
						var shouldDelete = false;
						get_map_location(out shouldDelete, out parsedIsland, out parsedCharacter);
						string test_pinMapLocation = string.Format("Show Map (zoom:{0})",ints[5]);
						if (parsedCharacter != null) {
							test_pinMapLocation += " " + parsedCharacter;
						} else {
							if (parsedIsland != null) {
								test_pinMapLocation += " " + parsedIsland;
							}
						}
						if (parsedIsland != null || ints[2] != 0 || ints[3] != 0) {
							if (ints.Count > 7) {
								test_pinMapLocation += " (x:" + get_int_or_variable(7, 2) + ",y: " + get_int_or_variable(8, 3) + ")";
							} else {
								test_pinMapLocation += string.Format(" (x:{0},y: {1})", ints[2], ints[3]);
							}
						}
						return tabs + ">" + string.Format("\\C[{0}]", party_command_color) + test_pinMapLocation;
					case Code.GameOver:
						return tabs + ">" + string.Format("\\C[{0}]Game Over", party_command_color);
					case Code.TitleScreen:
						return tabs + ">" + string.Format("\\C[{0}]Title Screen", party_command_color);
					case Code.Drop:
						var drop_string = string.Format(">\\C[{0}]Drop - ", fade_command_color);
						// Type 3 drops the whole inventory. Otherwise the amount is parameters[2]
						// and traduci_item_type describes the item, with ints[4] as the variable
						// type when present.
						if (ints[0] == 3) {
							drop_string += "WHOLE inventory contents";
						} else {
							if (ints.Count > 4) {
								drop_string += ((int)parameters[2]).ToString() + "x " + traduci_item_type(ints[0], ints[1], ints[4]);
							} else {
								drop_string += ((int)parameters[2]).ToString() + "x " + traduci_item_type(ints[0], ints[1]);
							}
						}
						return tabs + drop_string;

					case Code.ChangeEventTemplateID:
						return tabs + ">" + string.Format("\\C[{0}]Change EventTemplate ID -> ", important_event_color) +
							DataBase.event_templates[(int)parameters[0]].name + translate_event_variants(DataBase.event_templates[(int)parameters[0]], (int)parameters[1]);



					case Code.ChangeMenuAccess:
					case Code.ChangeSaveAccess:
					case Code.ChangeFormationAccess:
					case Code.ChangeGUIVisibility:
					case Code.ChangeBenchmarking:
					case Code.LockMovementAllPlayers:
						// These toggles share one row: the code's enum name, then Disabled when
						// ints[0] is 0 and Enabled otherwise.
						return tabs + ">" + string.Format("\\C[{0}]{1} : {2}", party_command_color, code, (ints[0] == 0 ? "Disabled" : "Enabled"));


					case Code.MessageTextLine:
						// A continuation line has no marker glyph, only padding before the text.
						return tabs + string.Format("            : \\C[{0}]{1}", text_display_color, parameters[0]);

					case Code.WhenBranch:
						return tabs + "X" + string.Format("\\C[{0}]When {1}:[{2}.{3}]", flow_command_color, parameters[0], parameters[1], parameters[0]);
					case Code.WhenCancel:
						return tabs + "X" + string.Format("\\C[{0}]Else", flow_command_color);

					case Code.BranchEnd:
						return tabs + "^" + string.Format("\\C[{0}]Branch End", flow_command_color);

					case Code.WhenSkip:
						return tabs + "X" + string.Format("\\C[{0}]When Skipped:", skippable_color);


					case Code.SkippableEnd:
						return tabs + "^" + string.Format("\\C[{0}]Skippable End", skippable_color);
					case Code.TryEnd:
						return tabs + "^" + string.Format("\\C[{0}]Try-Catch-Finally End", skippable_color);



					case Code.CommentLine:
						return tabs + ": " + string.Format("\\C[{0}]{1}", comment_color, parameters[0]);

					case Code.ElseBranch:
						return tabs + "X" + string.Format("\\C[{0}]Else", flow_command_color);

					case Code.RepeatAbove:
						return tabs + "^" + string.Format("\\C[{0}]Repeat Above", flow_command_color);

					case Code.IfWinBranch:
						return tabs + " :  " + string.Format("\\C[{0}]If Win", flow_command_color);

					case Code.IfEscapeBranch:
						return tabs + " :  " + string.Format("\\C[{0}]If Escape", flow_command_color);

					case Code.IfLoseBranch:
						return tabs + " :  " + string.Format("\\C[{0}]If Lose", flow_command_color);


					case Code.MoveRouteLine:
						return tabs + string.Format(":  \\C[{0}] {1}", movement_command_color, moveCommands[0]);

					case Code.DebugBreakpoint:
						return tabs + string.Format(":  \\C[{0}] DEBUG >> Break", debug_command_color);
					case Code.DebugWriteToOutput:
						return tabs + string.Format(":  \\C[{0}] DEBUG >> Write to Output :{1}", debug_command_color, strings[0]);

					default:
						// Codes without a hand-written row are rendered from their descriptor.
						return default_command(tabs);
				}


			} catch {
				return default_command(tabs) + " WITH INVALID PARAMETERS";
			}
		}
		//command descriptions

		private string default_command(string tabs) {
			// Renders from the descriptor. i walks parameters and ind walks the descriptor inputs,
			// and each input adds one display value. Variable, Switch, IntOrVariable and
			// ListOrVariable consume two parameter slots; a Label consumes none, because its i--
			// cancels the loop's i++. More parameters than inputs gives "DEFAULT INVALID", a
			// failing format gives "Invalid description", and codes with no descriptor print the
			// code and raw parameters.
			CommandDescriptor cd = null;
			if (code_commanddescriptor_map.TryGetValue(code, out cd)) {
				var printed_params = new List<object>(parameters.Length);
				int ind = 0;
				for (int i = 0; i < parameters.Length; i++) {
					if (cd.parameters.Length <= ind)
						return "DEFAULT INVALID";
					CommandParameter par = cd.parameters[ind];
					ind++;
					switch (par.type) {
						case InputParameterType.IListItem:
							var alternatives = (IListItem[])par.choices;
							printed_params.Add(alternatives.FirstOrDefault((c) => c.list_id == (int)parameters[i]).ToStringEx());
							break;
						case InputParameterType.IListItemGetterMethod:
							var alternatives2 = par.getter_ilistitems(parameters);
							var ilistelem = alternatives2.FirstOrDefault((c) => c.list_id == (int)parameters[i]);
							if (ilistelem == null)
								printed_params.Add("[null]");
							else
								printed_params.Add(ilistelem.ToStringEx());
							break;
						case InputParameterType.ListOrVariable:
							var alternatives3 = par.getter_ilistitems(parameters);
							printed_params.Add(get_list_or_variable(i, i + 1, alternatives3));
							i++;
							break;
						case InputParameterType.Label:
							i--;
							break;
						case InputParameterType.Variable:
							printed_params.Add(DataBase.system.make_var_name((int)parameters[i], (int)parameters[i + 1], true));
							i++;
							break;
						case InputParameterType.Switch:
							printed_params.Add(DataBase.system.make_sw_name((int)parameters[i], (int)parameters[i + 1], true));
							i++;
							break;
						case InputParameterType.IntOrVariable:
							printed_params.Add(get_int_or_variable(i, i + 1));
							i++;
							break;
						case InputParameterType.EnumList:
							// EnumList choices keep the name array as the first element of an
							// object[], and the stored value indexes it.
							var ll = (par.choices as object[])[0] as string[];
							printed_params.Add(ll[(int)parameters[i]]);
							break;
						default:
							printed_params.Add(parameters[i]);
							break;
					}
				}
				string res = null;
				try {
					res = string.Format(cd.toStringFormat, printed_params.ToArray());
					return string.Format("{0}>{1}", tabs, res);
				} catch {
					return "Invalid description";
				}
			} else {
				return tabs + ">" + string.Format("Code: {0} Params: {1}", code, string.Join(",", parameters));
			}
		}

		private string IterateEnemy() {
			// Shifts by one so that -1 maps to "All".
			return battle_enemy_options[ints[0] + 1];
		}

		/// <summary>
		/// A negative kind means value is a literal passed to p. Otherwise kind is a variable type
		/// and value its id, printed through make_var_name.
		/// </summary>
		private string get_list_or_variable(int v1, int v2, Func<int, string> p) {
			int kind = (int)parameters[v1];
			int value = (int)parameters[v2];
			if (kind < 0) {
				return p(value);
			} else {
				return DataBase.system.make_var_name(kind, value, true);
			}
		}

		/// <summary>
		/// Follows the same rule, but the literal value indexes p directly and the variable name is
		/// bracketed.
		/// </summary>
		private string get_list_or_variable(int v1, int v2, IListItem[] p) {
			int kind = (int)parameters[v1];
			int value = (int)parameters[v2];
			if (kind < 0) {
				return p[value].ToStringEx();
			} else {
				return string.Format("[{0}]", DataBase.system.make_var_name(kind, value, true));
			}
		}

		/// <summary>
		/// Prints a literal number for a negative kind, otherwise the bracketed variable name.
		/// </summary>
		private string get_int_or_variable(int v1, int v2) {
			int kind = (int)parameters[v1];
			int value = (int)parameters[v2];
			if (kind < 0) {
				return value.ToString();
			} else {
				return string.Format("[{0}]", DataBase.system.make_var_name(kind, value, true));
			}
		}



		/// <summary>
		/// ints[0] above 0 flags deletion. ints[6], or 0 when absent, selects the target: 0 is the
		/// filter ints[4]; 1 is an island, read from the kind/value pair (10,4) when more than ten
		/// ints exist and from ints[4] otherwise; 2 is neither. Any other mode also leaves both
		/// outputs null.
		/// </summary>
		private void get_map_location(out bool delete, out string par_island_id, out string character) {
			delete = ints[0] > 0;
			var EventLocationMode = ints.Count > 6 ? ints[6] : 0;
			var FitlerId = ints[4];
			par_island_id = null;
			character = null;
			switch (EventLocationMode) { // xxx = 0 use character, xxx = 1 = use island, xxx = 2/3 - use X, Y
				case 0:

					character = DataBase.filters[FitlerId].ToStringEx();
					break;
				case 1:
					if (ints.Count > 10) {
						par_island_id = get_list_or_variable(10, 4, (ii) => ii == 0 ? "Same Island" : DataBase.world.islands[ii].editor_name);

					} else {
						par_island_id = DataBase.world.islands[ints[4]].editor_name;
					};
					break;
				case 2:
					par_island_id = null;
					break;
			}
		}

		/// <summary>
		/// -1 prints Retain and 0 prints Base. Other ids are looked up, and an unknown one prints
		/// "ERROR VARIANT".
		/// </summary>
		private string translate_event_variants(EventTemplate ev_template, int variant_id) {
			if (variant_id == -1)
				return " (Retain)";

			if (variant_id == 0)
				return " (Base)";

			var variant_name = ev_template.GetVariant(variant_id);

			if (variant_name == null)
				return "ERROR VARIANT";

			return " (" + variant_name.list_name + ")";
		}

		/// <summary>
		/// The id only selects the -1 case; in every other case the template shown is read from
		/// ints[0].
		/// </summary>
		private string get_event_template_id(int id) {
			if (id == -1) {
				return "Party_LastItemUsed";
			} else {
				return DataBase.event_templates[ints[0]].ToStringEx();

			}


		}


		/// <summary>
		/// Renames the localization key stored at parameter_index, then pushes the change into the
		/// typed lists through ReverseDigest, since binary_write saves only those lists. Keys
		/// starting with "*" are left alone and the method returns false.
		/// </summary>
		public bool change_localization_parameter_key(int parameter_index, string new_key) {
			var	current_key = (string)parameters[parameter_index];
			if (current_key.StartsWith("*")) {
				return false;
			}

			var lk = new LocString(current_key);
			lk.ChangeKey(new_key);
			parameters[parameter_index] = lk.key;
			ReverseDigest();
			return true;
		}

		#endregion

		#region Old Automated String replication

		/// <summary>
		/// param1 equal to 0 is a fixed actor, with 0 meaning all members; 1 is an actor id from a
		/// variable of type param3; anything else means the player.
		/// </summary>
		private static string traduci_iterate_actor_var(int param1, int param2, int param3) {
			if (param1 == 0) {
				if (param2 == 0) {
					return "All Members";
				} else {
					return DataBase.actors[param2].name;
				}
			} else if (param1 == 1) {
				return "ActorId [" + DataBase.system.make_var_name(param3, param2, true) + "]";
			}

			return "Player";
		}

		/// <summary>
		/// Operation 0 adds and any other value subtracts. operand_type 0 prints the constant;
		/// otherwise it prints a variable of variable_type.
		/// </summary>
		private static string traduci_operate_value(int operation, int operand_type, int operand, int variable_type) {
			if (operand_type == 0) {
				return ((operation == 0) ? "+" : "-") + operand.ToString();
			} else {
				return ((operation == 0) ? "+" : "-") + " [" + DataBase.system.make_var_name(variable_type, operand, true) + "]";
			}
		}

		/// <summary>
		/// A var_type_id of 0 or more makes the id a variable. Otherwise type 2 ids are split by
		/// range: above 10000 is a preconfigured item (10007 reads entry 7), above 2000 a placeable
		/// event (2005 reads entry 5), above 1000 a placeable tile, and anything lower a plain
		/// item. An id of exactly 10000 falls in the placeable-event range.
		/// </summary>
		private string traduci_item_type(int type, int id, int var_type_id = -1) {
			if (var_type_id >= 0) {
				switch (type) {
					case 0:
						return "Armor by Variable : [" + DataBase.system.make_var_name(var_type_id, id, true) + "]";
					case 1:
						return "Weapon by Variable : [" + DataBase.system.make_var_name(var_type_id, id, true) + "]";
					case 2:
						return "Item by Variable : [" + DataBase.system.make_var_name(var_type_id, id, true) + "]";
					default:
						return ("item type traduction problems");
				}
			}
			switch (type) {
				case 0:
					return "Armor : " + DataBase.getPreconfArmor(id).gameplay_name;
				case 1:
					return "Weapon : " + DataBase.getPreconfWeapon(id).gameplay_name;
				case 2:
					if (id > 10000) {
						return "Item: [" + DataBase.getPreconfItem(id - 10000).gameplay_name + "]";

					} else
						if (id > 2000) {
						return "Item: " + (DataBase.placeable_events[id - 2000].name);
					} else if (id > 1000) {
						return "Item: " + (DataBase.placeable_tiles[id - 1000].name);
					} else {
						return "Item: " + (DataBase.items[id].name);
					}
				default:
					return ("item type traduction problems");
			}
		}

		/// <summary>
		/// Needs nine entries: [0] is the filter, [1] the formation shape, [2] and [3] add the
		/// "-Avanti:On" flag to line shapes when either is above 0, [4] the direction, [5] and [6]
		/// the offset, [7] the distance for circle shapes, and [8] the include-player flag.
		/// </summary>
		private string traduci_formation(object[] formation_data) {
			if (formation_data.Length < 9) {
				return "VERSIONE OBSOLETA COMANDO! CANCELLARLO E RICREARLO";
			}

			var filter_name = DataBase.filters[(int)formation_data[0]].name;

			var dist_offset = new Tuple<int, int>((int)formation_data[5], (int)formation_data[6]);

			var level = (int)formation_data[7];

			string dir_string;

			var dir_int = (int)formation_data[4];
			// Direction codes 0 to 3 map to four compass labels, with cases 3 and 2 listed in that
			// order. Any other value prints Default.
			switch (dir_int) {
				case 0:
					dir_string = "Dir:Nord-"; break;
				case 1:
					dir_string = "Dir:Sud-"; break;
				case 3:
					dir_string = "Dir:Est-"; break;
				case 2:
					dir_string = "Dir:Ovest-"; break;
				default:
					dir_string = "Dir:Default-"; break;
			}

			var and_also = "";
			if ((int)formation_data[2] > 0 || (int)formation_data[3] > 0) {
				and_also = "-Avanti:On";
			}

			switch ((int)formation_data[1]) {
				case 0:
					return "Raggruppa-" + filter_name + "-Offset(" + dist_offset.Item1.ToString() + "," + dist_offset.Item2.ToString() + ")-" + dir_string + (Convert.ToBoolean(formation_data[8]) ? "IncludePlayer" : "");
				case 1:
					return "Cerchio-" + filter_name + "-Distance:" + level.ToString() + "-Offset(" + dist_offset.Item1.ToString() + "," + dist_offset.Item2.ToString() + ")-" + dir_string + (Convert.ToBoolean(formation_data[8]) ? "IncludePlayer" : "");
				case 2:
					return "Cerchio(Pg Invertiti)-" + filter_name + "-Distance:" + level.ToString() + "-Offset(" + dist_offset.Item1.ToString() + "," + dist_offset.Item2.ToString() + ")-" + dir_string + (Convert.ToBoolean(formation_data[8]) ? "IncludePlayer" : "");
				case 3:
					return "Linea (Orizz) follwers DX-" + filter_name + and_also + "-Offset(" + dist_offset.Item1.ToString() + "," + dist_offset.Item2.ToString() + ")-" + dir_string + (Convert.ToBoolean(formation_data[8]) ? "IncludePlayer" : "");
				case 4:
					return "Linea(Oriz) follwers SX-" + filter_name + and_also + "-Offset(" + dist_offset.Item1.ToString() + "," + dist_offset.Item2.ToString() + ")-" + dir_string + (Convert.ToBoolean(formation_data[8]) ? "IncludePlayer" : "");
				case 5:
					return "Coda(Vert) Followers UP-" + filter_name + and_also + "-Offset(" + dist_offset.Item1.ToString() + "," + dist_offset.Item2.ToString() + ")-" + dir_string + (Convert.ToBoolean(formation_data[8]) ? "IncludePlayer" : "");
				case 6:
					return "Coda(Vert) Followers Down-" + filter_name + and_also + "-Offset(" + dist_offset.Item1.ToString() + "," + dist_offset.Item2.ToString() + ")-" + dir_string + (Convert.ToBoolean(formation_data[8]) ? "IncludePlayer" : "");
				case 7:
					return "Default";
				default:
					return "Formation not recognized";
			}
		}

		/// <summary>
		/// parameters[1] equal to 0 is a weapon slot and 1 to 4 are armor slots, both read from
		/// parameters[2]. Any other slot gives an empty string.
		/// </summary>
		private string traduci_equip(object[] parameters) {
			switch ((int)parameters[1]) {
				case 0:
					return "Weapon: " + (string)DataBase.weapons[(int)parameters[2]].name;
				case 1:
				case 2:
				case 3:
				case 4:
					return "Armor: " + (string)DataBase.armors[(int)parameters[2]].name;
			}
			return "";
		}

		/// <summary>
		/// parameters[0] chooses a fixed actor (0 meaning the entire party), a variable or the
		/// player. parameters[2] equal to 0 increases, and any other value decreases.
		/// </summary>
		private static string traduci_actor_command_section_part_1(object[] parameters) {
			var temp = "";
			switch ((int)parameters[0]) {
				case 0:
					temp += " Fixed(" + (((int)parameters[1] == 0) ? "Entire Party" : DataBase.actors[(int)parameters[1]].name?.ToString()) + ") ";
					break;
				case 1:
					temp += " Var(" + ((int)parameters[1]).ToString() + ") ";
					break;
				case 2:
					temp += " Player";
					break;
				default:
					temp += " ACTSECNOTIMPLE ";
					break;
			}
			switch ((int)parameters[2]) {
				case 0:
					temp += "Increase:";
					break;
				default:
					temp += "Decrease:";
					break;
			}
			return temp;
		}

		/// <summary>
		/// Adds the amount: parameters[3] equal to 0 means the constant parameters[4]; otherwise it
		/// is a variable of type parameters[7] with id parameters[4].
		/// </summary>
		private string traduci_actor_command_section(object[] parameters) {
			var temp = "";
			temp = traduci_actor_command_section_part_1(parameters);

			switch ((int)parameters[3]) {
				case 0:
					temp += "const->" + ((int)parameters[4]).ToString();
					break;
				default:
					temp += "var->" + DataBase.system.make_var_name((int)parameters[7], (int)parameters[4], true);
					break;
			}

			return temp;
		}

		/// <summary>
		/// Weather 1 to 3 print rain, storm or snow together with the power; anything else prints
		/// "None".
		/// </summary>
		private string traduci_weather(int v, int p) {
			switch (v) {
				case 1:
					return "Rain - Power: " + p.ToString();
				case 2:
					return "Storm - Power: " + p.ToString();
				case 3:
					return "Snow - Power: " + p.ToString();
				default:
					return "None";
			}
		}

		/// <summary>
		/// parameters[0] and [1] give the target range, a single variable with type parameters[8]
		/// when they are equal. [2] is the operator from 0 to 5 and [3] the operand kind. For
		/// example, {7, 7, 1, 0, 5, ...} prints the bracketed name make_var_name gives for variable
		/// 7, then " += 5". Any exception returns "error".
		/// </summary>
		private string traduci_ControlVarParam(object[] parameters) {
			string var_string = "",
				res = "";

			try {
				if ((int)parameters[0] == (int)parameters[1]) {
					var_string = "[" + DataBase.system.make_var_name((int)parameters[8], (int)parameters[0], true) + "]";
				} else {
					var_string = "[Batch(" + ((int)parameters[0]).ToString() + "," + ((int)parameters[1]).ToString() + ")]";
				}

				switch ((int)parameters[2]) {
					case 0:
						res = var_string + " = "; break;
					case 1:
						res = var_string + " += "; break;
					case 2:
						res = var_string + " -= "; break;
					case 3:
						res = var_string + " *= "; break;
					case 4:
						res = var_string + " /= "; break;
					case 5:
						res = var_string + " %= "; break;
				}

				// Operand kinds: 0 is a constant, 1 a variable, 2 a random range from [4] to [5],
				// 3 game data and 4 script text.
				switch ((int)parameters[3]) {
					case 0:
						res += ((int)parameters[4]).ToString(); break;
					case 1:
						res += DataBase.system.make_var_name((int)parameters[7], (int)parameters[4], true); break;
					case 2:
						res += string.Format("Random({0}:{1})", parameters[4], parameters[5]); break;
					case 3:
						res += traduci_GameDataOperand(parameters); break;
					case 4:
						res += "Script= " + parameters[4].ToString(); break;
				}
				return res;
			} catch {

				return "error";
			}
		}
		/// <summary>
		/// parameters[4] picks the game-data source. [5] is usually the id and [6] the field index
		/// into the matching gameData_ table, while inventory sources take a filter in a later
		/// slot.
		/// </summary>
		private string traduci_GameDataOperand(object[] parameters) {
			var res = "";
			switch ((GameDataOperand)(int)parameters[4]) {
				case GameDataOperand.Item:
					res = string.Format("Item({0}) in [{1}] Inventory", DataBase.all_items_enumerable.FirstOrDefault(x => x.id == (int)parameters[5])?.ToStringEx(ListDisplayMode.IconColoredName), DataBase.filters[(int)parameters[6]]);
					break;
				case GameDataOperand.VariableItem:
					res = string.Format("VariableItem({0}) in [{1}] Inventory", DataBase.system.make_var_name((int)parameters[5], (int)parameters[6], true), DataBase.filters[(int)parameters[7]]);
					break;
				case GameDataOperand.FirstItemTag:
					res = string.Format("First Item with Tag ({0}) in [{1}] Inventory", DataBase.system.terms.it_tags[(int)parameters[5]], DataBase.filters[(int)parameters[6]]);
					break;
				case GameDataOperand.Weapon:
					res = "Weapon(" + DataBase.weapons[(int)parameters[5]].ToStringEx(Base.ListDisplayMode.IconColoredName) + ") in Inventory";
					break;
				case GameDataOperand.Armor:
					res = "Armor(" + DataBase.armors[(int)parameters[5]].ToStringEx(Base.ListDisplayMode.IconColoredName) + ") in Inventory";
					break;
				case GameDataOperand.Actor:
					res = "Actor(" + DataBase.actors[(int)parameters[5]].ToStringEx(Base.ListDisplayMode.IconColoredName) + ")'s " + gameData_actors[(int)parameters[6]];
					break;
				case GameDataOperand.EnemyBattle:
					res = battle_enemy_options[(int)parameters[5] + 1] + "'s " + gameData_enemies_battle[(int)parameters[6]];
					break;
				case GameDataOperand.EnemyDatabase:
					res = DataBase.enemies[(int)parameters[5]].ToStringEx(Base.ListDisplayMode.IconColoredName) + "'s " + gameData_enemies_db[(int)parameters[6]];
					break;
				case GameDataOperand.Character:
					res = "Char(" + DataBase.filters[(int)parameters[5]].ToStringEx() + ")'s " + gameData_charsParams[(int)parameters[6]];
					break;
				case GameDataOperand.Party:
					res = "Party " + gameData_party[(int)parameters[5]];
					break;
				case GameDataOperand.IslandFeature:
					var mode = (int)parameters[5];
					// Mode 0 is the current island, and any other value indexes
					// DataBase.world.islands.
					res = ((mode == 0) ? "Current Island" : "Island " + (DataBase.world.islands[mode]?.ToString())) + " " + gameData_island[(int)parameters[6]];
					break;
				case GameDataOperand.Other:
					res = "Other(" + gameData_other[(int)parameters[5]] + ")";
					break;
				case GameDataOperand.PlayerFeature:
					res = "Feature( " + ((FeatureCode)((int)parameters[5])).ToString() + " )";
					break;
				case GameDataOperand.InventoryTag:
					res = "Tag(" + DataBase.system.terms.it_tags[(int)parameters[5]].ToStringEx() + ") " +
						string.Format("in [{0}] Inventory", DataBase.filters[(int)parameters[6]]);
					break;
				case GameDataOperand.InventorySpaceVar:
					res = "Space for " + ((ItemType)(parameters[5])).ToString() + " with id [" + DataBase.system.make_var_name((int)parameters[6], (int)parameters[7], true) + "]" +
						string.Format("in [{0}] Inventory", DataBase.filters[(int)parameters[8]]);
					break;
			}
			return res;
		}
		/// <summary>
		/// Event names come from the filter table.
		/// </summary>
		private string GetEventName(int v) {
			return DataBase.filters[v].ToStringEx();
		}
		#endregion

		#region StringProc
		/// <summary>
		/// Runs after .NET deserialization. For text commands whose key does not start with "*", it
		/// generates a key in the newer form, copies the localizations from the old key and writes
		/// the new key back into its parameter slot. ReverseDigest then refreshes the typed lists
		/// whenever a key was present.
		/// </summary>
		[OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context) {
			LocString locString = null;
			switch (code) {
				case Code.ShowText:
					locString = new LocString((string)parameters[4]);
					break;
				case Code.ShowScrollingText:
					locString = new LocString((string)parameters[2]);
					break;
				case Code.ShowChoices:
					locString = new LocString((string)parameters[0]);
					break;
				case Code.InstantMessage:
					locString = new LocString((string)parameters[0]);
					break;
				case Code.InputNumber:
				case Code.SelectKeyItem:
					return;
			}
			if (locString == null)
				return;

			if (string.IsNullOrWhiteSpace(locString.key))
				return;

			// Keys starting with "*" are kept as they are.
			if (!locString.key.StartsWith("*")) {
				// have to regenerate key to the new format
				var oldkey = locString.key;
				// The new key is generated from the part of the old key before the first '#'.
				locString.generate_key(oldkey.Split('#')[0]);

				locString.copy_localizations_from(oldkey);

				if (code == Code.ShowText) {
					parameters[4] = locString.key;
				} else if (code == Code.ShowScrollingText) {
					parameters[2] = locString.key;
				} else {
					parameters[0] = locString.key;
				}
			}
			ReverseDigest();
		}
		#endregion

		
	}
}
