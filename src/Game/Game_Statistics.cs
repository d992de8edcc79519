/*
 * Tracks per-player progression counters keyed by StatType and saves them, along with save-file
 * header data, through binary readers and writers. Game_Statistics holds one Game_Statistic per
 * stat, plus pairs of id sets (new since the last total, and previous) for found islands,
 * completed islands, recipes and tools. RefreshProgression scans switches, islands, recipes and
 * party gadgets and feeds AddNewSteps, which counts only ids that are in neither set. AddToTotal
 * folds today's counts and new ids into the previous ones, and Combine merges several players'
 * statistics into one. The header classes serialize character entries, playtime text and optional
 * flags, and accept shorter streams.
 */
using PELRILOR.Base;
using PELRILOR.Rpg;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Game
{
	public class Game_Statistics : PELRILOR.Base.IBinarizable
	{
		/// <summary>
		/// Item icon indices that createRecipesViewDataAndGetOwnedOnes uses to recognise recipe
		/// items and choose their color; items with any other icon are ignored there.
		/// </summary>
		public const int red_recipe_icon_index = 646;
		public const int blue_recipe_icon_index = 576;
		public const int green_recipe_icon_index = 648;
		public const int yellow_recipe_icon_index = 647;

		public Action onStatisticResetChoose = null;
		public Action<int> onStatisticSingleResetChoose = null;

		public int player_index = 0;

		/// <summary>
		/// Ids counted since the last AddToTotal. AddNewSteps adds an id here only while it is
		/// absent from this set and from the matching previous set.
		/// </summary>
		public HashSet<int> new_recipes = null;
		public HashSet<int> new_tools = null;
		public HashSet<int> new_islands = null;
		public HashSet<int> new_completed_islands = null;

		/// <summary>
		/// Ids already folded into previous_total_steps; AddToTotal merges the new set into these
		/// and then clears the new set.
		/// </summary>
		public HashSet<int> previous_recipes = null;
		public HashSet<int> previous_tools = null;
		public HashSet<int> previous_islands = null;
		public HashSet<int> previous_completed_islands = null;

		/// <summary>
		/// Entries are created lazily by the indexer, IncreaseSteps and AddNewSteps.
		/// </summary>
		private PELRILOR.Base.SDictionary<PELRILOR.Rpg.StatType, Game_Statistic> data = new PELRILOR.Base.SDictionary<PELRILOR.Rpg.StatType, Game_Statistic>();

		/// <summary>
		/// Rebuilt from scratch on each call to createRecipesViewDataAndGetOwnedOnes; Combine hands
		/// the first input's list reference to its result.
		/// </summary>
		public List<RecipeProgressViewData> all_recipes_viewdata_temp = new List<RecipeProgressViewData>();

		/// <summary>
		/// Leaves all eight id sets null until binary_read assigns them.
		/// </summary>
		public Game_Statistics()
		{

		}
		public Game_Statistics(int player_index)
		{
			this.player_index = player_index;

			this.new_recipes = new HashSet<int>();
			this.new_tools = new HashSet<int>();
			this.new_islands = new HashSet<int>();
			this.new_completed_islands = new HashSet<int>();

			this.previous_recipes = new HashSet<int>();
			this.previous_tools = new HashSet<int>();
			this.previous_islands = new HashSet<int>();
			this.previous_completed_islands = new HashSet<int>();
		}

		/// <summary>
		/// Never returns null: a missing stat gets an empty Game_Statistic, which is stored and
		/// returned, so even reads add entries that binary_write then saves. Entries made here
		/// don't get their id set, unlike those made by IncreaseSteps and AddNewSteps.
		/// </summary>
		public Game_Statistic this[PELRILOR.Rpg.StatType id]
		{
			get
			{
				Game_Statistic r = null;
				if (!this.data.TryGetValue(id, out r))
				{
					r = new Game_Statistic();
					this.data[id] = r;
				}
				return r;
			}
		}

		public void binary_write(System.IO.BinaryWriter bw)
		{
			bw.Write(this.player_index);

			// Keys are written as one block, followed by the values in the order that Values
			// yields them. binary_read pairs them by position, so the two enumerations must line
			// up.
			var keys = this.data.Keys.ToArray();

			bw.Write(keys.Length);
			for (int i = 0; i < keys.Length; ++i)
				bw.Write((int)keys[i]);

			var values = this.data.Values.ToArray();
			for (int i = 0; i < values.Length; ++i)
				bw.Write(values[i]);

			// The eight id sets are in the stream only at version 191 and above. binary_read
			// applies the same test, so version_id must match between writing and reading.
			if (PELRILOR.Game.GameData_Player.version_id >= 191)
			{
				bw.Write(this.new_recipes.ToArray());
				bw.Write(this.new_tools.ToArray());
				bw.Write(this.new_islands.ToArray());
				bw.Write(this.new_completed_islands.ToArray());

				bw.Write(this.previous_recipes.ToArray());
				bw.Write(this.previous_tools.ToArray());
				bw.Write(this.previous_islands.ToArray());
				bw.Write(this.previous_completed_islands.ToArray());

				// Saving also recomputes both island stats from the sets, so a write changes their
				// today and previous counts.
				configure_max_islands();
			}
		}

		/// <summary>
		/// Sets the maximum of both island stats to the active island count and overwrites their
		/// counts with the set sizes. For example, 2 new and 5 previous completed islands give
		/// today_steps 2 and previous_total_steps 5. Does nothing while the database or world isn't
		/// loaded.
		/// </summary>
		void configure_max_islands()
		{
			if (PELRILOR.Rpg.DataBase.world == null || PELRILOR.Game.GameLogic.switches == null || GameLogic.world == null || GameLogic.world.active_islands == null)
				return;

			GameLogic.world.refresh_active_islands();
			int completed_count = GameLogic.world.active_islands.Count();

			this[PELRILOR.Rpg.StatType.IslandsCompleted].max_possible_value = completed_count;
			this[PELRILOR.Rpg.StatType.IslandsCompleted].today_steps = this.new_completed_islands.Count;
			this[PELRILOR.Rpg.StatType.IslandsCompleted].previous_total_steps = this.previous_completed_islands.Count;

			this[PELRILOR.Rpg.StatType.IslandsFound].max_possible_value = completed_count;
			this[PELRILOR.Rpg.StatType.IslandsFound].today_steps = this.new_islands.Count;
			this[PELRILOR.Rpg.StatType.IslandsFound].previous_total_steps = this.previous_islands.Count;
		}

		public void binary_read(System.IO.BinaryReader br)
		{
			// The stored player index is read and discarded; player_index keeps the value set at
			// construction.
			br.ReadInt32();

			int count = br.ReadInt32();
			int[] keys = new int[count];

			for (int i = 0; i < count; ++i)
				keys[i] = br.ReadInt32();

			// Values follow the whole key block and are matched to keys by position.
			for (int i = 0; i < count; ++i)
				this.data[(PELRILOR.Rpg.StatType)keys[i]] = PELRILOR.Base.BinaryExtensions.Read<Game_Statistic>(br);

			if (PELRILOR.Game.GameData_Player.version_id >= 191)
			{
				this.new_recipes = new HashSet<int>(br.ReadArrayOf<int>(false));
				this.new_tools = new HashSet<int>(br.ReadArrayOf<int>(false));
				this.new_islands = new HashSet<int>(br.ReadArrayOf<int>(false));
				this.new_completed_islands = new HashSet<int>(br.ReadArrayOf<int>(false));

				this.previous_recipes = new HashSet<int>(br.ReadArrayOf<int>(false));
				this.previous_tools = new HashSet<int>(br.ReadArrayOf<int>(false));
				this.previous_islands = new HashSet<int>(br.ReadArrayOf<int>(false));
				this.previous_completed_islands = new HashSet<int>(br.ReadArrayOf<int>(false));

				configure_max_islands();
			}
			else
			{
				// Streams below version 191 carry no id sets, so the sets start empty and the
				// island stats are not recomputed.
				this.new_recipes = new HashSet<int>();
				this.new_tools = new HashSet<int>();
				this.new_islands = new HashSet<int>();
				this.new_completed_islands = new HashSet<int>();

				this.previous_recipes = new HashSet<int>();
				this.previous_tools = new HashSet<int>();
				this.previous_islands = new HashSet<int>();
				this.previous_completed_islands = new HashSet<int>();
			}
		}

		/// <summary>
		/// Adds to today's count with no duplicate check, unlike AddNewSteps; a missing stat is
		/// created with its id.
		/// </summary>
		public void IncreaseSteps(PELRILOR.Rpg.StatType stat_id, int additional)
		{
			if (!this.data.ContainsKey(stat_id))
				this.data[stat_id] = new Game_Statistic() { id = stat_id };

			var stat = this.data[stat_id];

			stat.today_steps += additional;
		}

		public void RefreshProgression()
		{
			configure_max_islands();

			// Switches 18, 19 and 20 each raise one kill stat to 1, and only while its
			// current_total_steps is below 1, so repeated refreshes don't count the same kill
			// again.
			if (GameLogic.switches[18])
			{
				if (!data.ContainsKey(PELRILOR.Rpg.StatType.TakittothuKilled) || data[PELRILOR.Rpg.StatType.TakittothuKilled].current_total_steps < 1)
				{
					IncreaseSteps(PELRILOR.Rpg.StatType.TakittothuKilled, 1);
				}
			}

			if (GameLogic.switches[19])
			{
				if (!data.ContainsKey(PELRILOR.Rpg.StatType.KalimeraKilled) || data[PELRILOR.Rpg.StatType.KalimeraKilled].current_total_steps < 1)
				{
					IncreaseSteps(PELRILOR.Rpg.StatType.KalimeraKilled, 1);
				}
			}

			if (GameLogic.switches[20])
			{
				if (!data.ContainsKey(PELRILOR.Rpg.StatType.SolomonStoneKilled) || data[PELRILOR.Rpg.StatType.SolomonStoneKilled].current_total_steps < 1)
				{
					IncreaseSteps(PELRILOR.Rpg.StatType.SolomonStoneKilled, 1);
				}
			}


			// Islands Found
            int[] found_islands = (from island in GameLogic.world.islands_data
                                   where (island.Value.switches != null && island.Value.switches[23])
								   select island.Key).ToArray();

            // Islands with switch 23 on count as found, and those with switch 18 on as completed;
            // islands without switches are skipped.
            AddNewSteps(PELRILOR.Rpg.StatType.IslandsFound, found_islands);

            // Islands Completed
            int[] completed_islands = (from island in GameLogic.world.islands_data
                                       where (island.Value.switches != null && island.Value.switches[18])
                                       select island.Key).ToArray();

            AddNewSteps(PELRILOR.Rpg.StatType.IslandsCompleted, completed_islands);

            // Recipes
            List<int> owned_recipes_ids = this.createRecipesViewDataAndGetOwnedOnes();
			// This call also rebuilds all_recipes_viewdata_temp as a side effect.
			this.AddNewSteps(PELRILOR.Rpg.StatType.Recipes, owned_recipes_ids.ToArray());

			// Tools
			int[] owned_gadgets_ids = GameLogic.parties[player_index].owned_gadgets.ToArray();
            // Tools count once per gadget id the party owns.
            AddNewSteps(PELRILOR.Rpg.StatType.PartyToolsFound, owned_gadgets_ids.ToArray());
		}

		/// <summary>
		/// Builds one view row per visible recipe item, in database order, and returns the ids of
		/// the rows the party owns.
		/// </summary>
		public List<int> createRecipesViewDataAndGetOwnedOnes()
		{
			List<int> owned_recipes_ids = new List<int>();

			all_recipes_viewdata_temp.Clear();
			foreach (var recipe_item in PELRILOR.Rpg.DataBase.items)
			{
				RecipeColor color = RecipeColor.None;

				// The four recipe icons map to colors; any other item is skipped by the continue.
				switch (recipe_item.icon_index)
				{
					case blue_recipe_icon_index: color = RecipeColor.Blue; break;
					case yellow_recipe_icon_index: color = RecipeColor.Yellow; break;
					case green_recipe_icon_index: color = RecipeColor.Green; break;
					case red_recipe_icon_index: color = RecipeColor.Red; break;
					default: continue;
				}

				// Find if there is a switch restraint
				var recipe = recipe_item.get_recipe();
				// A recipe is hidden while any of its switch-type ingredients names a switch that
				// is off. Items whose recipe is null are kept.
				if (recipe != null)
					if (recipe.ingredients.Any(x => x.slot_type == PELRILOR.Rpg.Recipe.RecipeSlotType.Switch && !GameLogic.switches[x.id]))
						continue;

				RecipeProgressViewData vd = new RecipeProgressViewData();
				vd.color = color;
				vd.item = recipe_item;
				// Ownership is read from this statistics object's own party, indexed by
				// player_index.
				vd.owned = GameLogic.parties[player_index].owned_recipes.Contains(recipe_item.id);

				if (recipe_item.has_tag(90))
				{
					vd.seasonal = true;
				}

				if (vd.owned)
				{
					owned_recipes_ids.Add(vd.item.id);
				}

				all_recipes_viewdata_temp.Add(vd);
			}

			return owned_recipes_ids;
		}

		/// <summary>
		/// Counts only ids absent from both the previous and new sets, recording each in the new
		/// set. For example, with prevs {1,2}, news {3} and added [2,3,4,4], only the first 4 is
		/// new: res is 1 and news becomes {3,4}.
		/// </summary>
		public void AddNewSteps(PELRILOR.Rpg.StatType stat_id, int[] added_ids)
		{
			if (!this.data.ContainsKey(stat_id))
				this.data[stat_id] = new Game_Statistic() { id = stat_id };

			var stat = this.data[stat_id];

			HashSet<int> prevs, news;
			switch (stat_id)
			{
				case PELRILOR.Rpg.StatType.IslandsFound:
					prevs = this.previous_islands;
					news = this.new_islands;
					break;
				case PELRILOR.Rpg.StatType.IslandsCompleted:
					prevs = this.previous_completed_islands;
					news = this.new_completed_islands;
					break;
				case PELRILOR.Rpg.StatType.Recipes:
					prevs = this.previous_recipes;
					news = this.new_recipes;
					break;
				case PELRILOR.Rpg.StatType.PartyToolsFound:
				// Any stat without its own sets falls through to the tool sets here, whereas
				// get_sets returns null for such stats.
				default:
					prevs = this.previous_tools;
					news = this.new_tools;
					break;
			}

			int res = 0;
			foreach (int id in added_ids)
			{
				if (!prevs.Contains(id) && !news.Contains(id))
				{
					news.Add(id);
					++res;
				}
			}
			stat.today_steps += res;
		}

		/// <summary>
		/// For each listed stat, moves today's count into the previous total and resets it to zero.
		/// For set-backed stats, it also merges the new ids into the previous set.
		/// </summary>
		public void AddToTotal(IEnumerable<PELRILOR.Rpg.StatType> stats_to_add)
		{
			foreach (var sid in stats_to_add)
			{
				this[sid].previous_total_steps += this[sid].today_steps;
				this[sid].today_steps = 0;

				// Check if it is special, if so, then move the new set too
				HashSet<int> prevset, newset;
				get_sets(sid, out prevset, out newset);

				// Both sets are null for stats that have no id sets, so only their counts move.
				if (prevset != null)
				{
					foreach (int id in newset)
						prevset.Add(id);
					newset.Clear();
				}
			}
		}

		/// <summary>
		/// Only the statistics map is emptied; the id sets and the view data list keep their
		/// contents.
		/// </summary>
		public void Clear()
		{
			this.data.Clear();
		}

		/// <summary>
		/// Builds a fresh object for player 0 holding, for each shown stat, the summed counts, the
		/// largest maximum and the union of the inputs' id sets.
		/// </summary>
		public static Game_Statistics Combine(Game_Statistics[] statistics, PELRILOR.Rpg.StatType[] stats_to_show)
		{
			Game_Statistics res = new Game_Statistics(0);

			foreach (var stat in stats_to_show)
			{
				// Reading s[stat] creates the entry in each input if it is absent. Sum over an
				// empty array gives 0, but Max and First throw, so statistics must be non-empty.
				res[stat].previous_total_steps = statistics.Sum(s => s[stat].previous_total_steps);
				res[stat].today_steps = statistics.Sum(s => s[stat].today_steps);
				res[stat].max_possible_value = statistics.Max(s => s[stat].max_possible_value);

				HashSet<int> prevset, newset;
				res.get_sets(stat, out prevset, out newset);

				foreach (var s in statistics)
				{
					HashSet<int> prevs, newset_;
					s.get_sets(stat, out prevs, out newset_);

					if (prevs != null)
					{
						foreach (int added_id in prevs)
							prevset.Add(added_id);

						// Inputs are processed in order, so a new id is kept only if no input
						// handled so far, including the current one, lists it as previous.
						foreach (int added_id in newset_)
							if (!prevset.Contains(added_id))
								newset.Add(added_id);
					}
				}

				// Island counts are replaced by the union sizes, so an island shared by players
				// counts once. For example, previous sets {1,2} and {2,3} give 3, not 4. Recipe
				// and tool counts stay summed.
				if (stat == PELRILOR.Rpg.StatType.IslandsCompleted || stat == PELRILOR.Rpg.StatType.IslandsFound)
				{
					res[stat].previous_total_steps = prevset.Count;
					res[stat].today_steps = newset.Count;
				}
			}

			res.all_recipes_viewdata_temp = statistics.First().all_recipes_viewdata_temp;

			return res;
		}


		/// <summary>
		/// Only the four set-backed stats return their sets; every other stat gets null for both.
		/// </summary>
		private void get_sets(StatType stat, out HashSet<int> prevset, out HashSet<int> newset)
		{
			switch (stat)
			{
				case PELRILOR.Rpg.StatType.IslandsFound:
					prevset = this.previous_islands;
					newset = this.new_islands;
					break;
				case PELRILOR.Rpg.StatType.IslandsCompleted:
					prevset = this.previous_completed_islands;
					newset = this.new_completed_islands;
					break;
				case PELRILOR.Rpg.StatType.Recipes:
					prevset = this.previous_recipes;
					newset = this.new_recipes;
					break;
				case PELRILOR.Rpg.StatType.PartyToolsFound:
					prevset = this.previous_tools;
					newset = this.new_tools;
					break;
				default:
					prevset = null;
					newset = null;
					break;
			}
		}

	}

	/// <summary>
	/// createRecipesViewDataAndGetOwnedOnes sets owned, seasonal, item and color, and leaves index
	/// and new_achieved at their defaults.
	/// </summary>
	public class RecipeProgressViewData
	{
		public bool owned = false;
		public bool seasonal = false; 
        public bool new_achieved = false;
		public PELRILOR.Rpg.BaseItem item = null;
		public int index = 0;
		public RecipeColor color = RecipeColor.None;
	}

    /// <summary>
    /// Optional flags and controller mapping stored in a save header, read inside GameHeader's try
    /// block.
    /// </summary>
    public class AdditionalInfos : PELRILOR.Base.IBinarizable
    {
        public bool mod1enabled = false;
        public bool mod2enabled = false;
        public bool mod3enabled = false;
        public bool mod4enabled = false;
        public bool mod5enabled = false;
        public bool demoModeEnabled = false;
        

        public PELRILOR.Base.LoadFileError load_error;
        public int[] player_controlling_actors = null;


        public void binary_read(System.IO.BinaryReader br)
        {
            this.mod1enabled = br.ReadBoolean();
            this.mod2enabled = br.ReadBoolean();
            this.mod3enabled = br.ReadBoolean();
            this.mod4enabled = br.ReadBoolean();
            // Stream order is mod1 to mod4, then demo mode, then mod5, which differs from field
            // order. binary_write uses the same order, and both must change together.
            this.demoModeEnabled = br.ReadBoolean();

            // The last two values are read inside catch-all blocks, so a stream that ends early or
            // fails in any way leaves mod5enabled false and player_controlling_actors null.
            try { this.mod5enabled = br.ReadBoolean(); } catch { this.mod5enabled = false; }
            try { this.player_controlling_actors = br.ReadArrayOf<int>(true); } catch { player_controlling_actors = null; }
        }

        public void binary_write(System.IO.BinaryWriter bw)
        {
            bw.Write(this.mod1enabled);
            bw.Write(this.mod2enabled);
            bw.Write(this.mod3enabled);
            bw.Write(this.mod4enabled);
            bw.Write(this.demoModeEnabled);
            bw.Write(this.mod5enabled);
            bw.Write(this.player_controlling_actors);
        }
    }

	/// <summary>
	/// Stream layout: the character list, then the playtime string, then the optional infos.
	/// </summary>
	public class GameHeader : PELRILOR.Base.IBinarizable
	{
		public PELRILOR.Base.RList<SaveFile_Character> characters;
		public string playtime_s;
        public AdditionalInfos infos;

		public void binary_write(System.IO.BinaryWriter bw)
		{
			bw.Write(this.characters);
			bw.Write(this.playtime_s);
            bw.Write(this.infos);
		}
		public void binary_read(System.IO.BinaryReader br)
		{
			this.characters = br.ReadRListB<SaveFile_Character>();
			this.playtime_s = br.ReadString();

            // Any failure while reading infos leaves it null rather than failing the whole header.
            try
            {
                this.infos = br.Read<AdditionalInfos>();
            }
            catch { this.infos = null; }
		}
	}
	/// <summary>
	/// Written as a string followed by an int; binary_read reads them back in the same order.
	/// </summary>
	public class SaveFile_Character : PELRILOR.Base.IBinarizable
	{
		public string character_name;
		public int character_index;

		public SaveFile_Character()
		{

		}
		public SaveFile_Character(string character_name, int character_index)
		{
			this.character_name = character_name;
			this.character_index = character_index;
		}

		public void binary_write(System.IO.BinaryWriter bw)
		{
			bw.Write(this.character_name);
			bw.Write(this.character_index);
		}

		public void binary_read(System.IO.BinaryReader br)
		{
			this.character_name = br.ReadString();
			this.character_index = br.ReadInt32();
		}
	}
}
