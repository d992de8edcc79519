/*
 * Keeps one player's party: the member actor ids in three orders (actors, battle_actors,
 * caterpillar), party-wide hunger, thirst and sleep meters with the party states they trigger,
 * owned recipes and gadgets, and map-event subscriptions keyed by item or actor. Inventory queries
 * and changes are spread over the member actors' inventories, and sorting redistributes stacks
 * across them. add_actor and remove_actor keep the id lists, actors_no_reinf and the survival
 * totals in step, then refresh_survival clamps the meters and adds or removes tier states, which
 * collect in refreshResult until update or show_state_changes displays and clears them. Battle end
 * and defeat strip cooperative reinforcements and return to caterpillar formation, and
 * binary_write and binary_read must keep the same field order and version thresholds.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using System.Linq;
using System.IO;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
	/// <summary>
	/// A Game_Unit whose members are actor ids looked up in GameLogic.actors; in caterpillar mode
	/// actors mirrors caterpillar, in battle formation it mirrors battle_actors, and
	/// after_order_changed restores that pairing whenever an order changes.
	/// </summary>
	public class Game_Party : Game_Unit, IBinarizable
	{
		/// <summary>
		/// Party hunger is a total over the non-reinforcement actors, not a per-actor value: its
		/// maximum scales with actors_no_reinf.Length through param_base, and it is saved and
		/// loaded only from version 185.
		/// </summary>
		[BinarizedFrom(185)]
		public int _hunger;
		/// <summary>
		/// Party thirst, also a sum whose maximum grows with the number of non-reinforcement
		/// actors.
		/// </summary>
		[BinarizedFrom(185)]
		public int _thirst;
		/// <summary>
		/// Party sleep is averaged rather than summed: param_base leaves index 29 unscaled and
		/// add_actor blends a newcomer's temp_sleep into it.
		/// </summary>
		[BinarizedFrom(185)]
		public int _sleep;

		/// <summary>
		/// Ids of party-level states, kept sorted by spriority through sort_states; the states
		/// property reads them from a copy so states may be erased during enumeration.
		/// </summary>
		public List<int> _states;
		/// <summary>
		/// Per-parameter base values sized to DataBase.system.terms.@params; only indices 27, 28
		/// and 29 are seeded, and binary_read rebuilds this array instead of loading it.
		/// </summary>
		public int[] _param_base;
		/// <summary>
		/// Flat bonuses added by add_param and saved; binary_read replaces a missing or too-short
		/// array with zeros.
		/// </summary>
		public int[] _param_plus;

		/// <summary>
		/// Map events to refresh when something changes: positive keys are item object ids,
		/// negative keys are negated actor ids, so actor 3 is stored under -3 and cannot collide
		/// with item 3.
		/// </summary>
		public SDictionary<int, List<int>> subscribed_event_ids;
		public bool block_state_messages;
		/// <summary>
		/// Remaining turns per state id; a state removed by strike also keeps its strike counter
		/// under state_id + 100.
		/// </summary>
		public SDictionary<int, int> _state_turns;
		/// <summary>
		/// Remaining ticks per state id, decremented by update_state_steps; reaching 0 removes the
		/// state.
		/// </summary>
		public SDictionary<int, int> _state_ticks;

		/// <summary>
		/// Ability ids passed to each actor's party_ability by the encounter, surprise, gold and
		/// drop properties below.
		/// </summary>
		private const int ABILITY_ENCOUNTER_HALF = 0;
		private const int ABILITY_ENCOUNTER_NONE = 1;
		private const int ABILITY_CANCEL_SURPRISE = 2;
		private const int ABILITY_RAISE_PREEMPTIVE = 3;
		private const int ABILITY_GOLD_DOUBLE = 4;
		private const int ABILITY_DROP_ITEM_DOUBLE = 5;

		public const int QUICK_SLOT_COUNT = 3;
		public const int QUICK_BAR_SLOT_COUNT = 4;

		/// <summary>
		/// Extra events and inventories held by the party; additional_inventories are counted by
		/// item_number, item_number_from_id and item_number_from_tag and drained by lose_item, but
		/// gain_item never places items in them.
		/// </summary>
		public Game_Event[] additional_events = new Game_Event[0];
		public Game_Inventory[] additional_inventories = new Game_Inventory[0];
		/// <summary>
		/// Index into GameLogic.players and the per-player arrays of GameLogic.temp; set by the
		/// constructor, setup_player or binary_read.
		/// </summary>
		public int player_index { get; private set; }

		/// <summary>
		/// Clamped to 0..max_gold by gain_gold.
		/// </summary>
		public int gold;
		public int steps;

		public Game_BaseItem last_item;

		public Game_Variables variables;
		public Game_Switches switches;

		/// <summary>
		/// Backing id for menu_actor; target_actor_id is only initialized and saved in this class.
		/// </summary>
		private int menu_actor_id;
		private int target_actor_id;

		/// <summary>
		/// Active order: a copy of caterpillar in caterpillar mode, of battle_actors in battle
		/// formation; reinforcements are appended to it and to battle_actors but never to
		/// caterpillar.
		/// </summary>
		public List<int> actors;

		/// <summary>
		/// Chooses which list actors mirrors; set by the two formation methods and read by
		/// after_order_changed.
		/// </summary>
		private bool caterpillar_mode = true;
		public List<int> caterpillar;

		public List<int> battle_actors;

		/// <summary>
		/// The map player this party belongs to; every use assumes GameLogic.players has an entry
		/// at player_index.
		/// </summary>
		private Game_Player player
		{
			get
			{
				return GameLogic.players[player_index];
			}
		}

		/// <summary>
		/// Recipe item ids gained through set_recipe; a List, so the has_recipe_item checks in
		/// callers are what keep ids from repeating.
		/// </summary>
		public List<int> owned_recipes = new List<int>();

		[BinarizedFrom(175)]
		public List<int> owned_gadgets = new List<int>();


		/// <summary>
		/// Reset to 1 by process_defeat; saved from version 138.
		/// </summary>
		[BinarizedFrom(138)]
		public float escape_ratio = 1.0f;
		/// <summary>
		/// Derived from owned_gadgets by keeping items whose menu_ok is set; not saved, so
		/// add_gadget, remove_gadget and binary_read each rebuild it.
		/// </summary>
		[NonSerialized]
		public List<int> activable_gadgets = new List<int>();

		/// <summary>
		/// Battle actors whose own party is not reinforcing this player, rebuilt by
		/// refresh_noreinf_actors; survival maxima and refresh_survival work on this set.
		/// </summary>
		public int[] actors_no_reinf;

		/// <summary>
		/// Running crafted totals keyed by DataBase.baseitem_to_wasiid, saved from version 122; an
		/// absent key means never crafted.
		/// </summary>
		private Dictionary<int, int> crafted_amount_by_baseitem = new Dictionary<int, int>();
		/// <summary>
		/// Keys of base items ever picked up, recorded by item_found and saved from version 199.
		/// </summary>
		private HashSet<int> found_by_baseitem = new HashSet<int>();

		/// <summary>
		/// Leaves player_index at 0.
		/// </summary>
		public Game_Party()
        {
			initialize();
        }
		public Game_Party(int player_index)
		{
			this.player_index = player_index;
			initialize();
		}

		/// <summary>
		/// Rebinds the party to another player and stamps the new index on every battle actor so
		/// they report the same owner.
		/// </summary>
		public void setup_player(int player_index)
		{
			this.player_index = player_index;
			foreach (var actorid in battle_actors)
			{
				GameLogic.actors[actorid].player_index = this.player_index;
			}

		}

		/// <summary>
		/// Resets everything except player_index; survival meters start at their base settings, and
		/// indices 27 to 29 of the base params receive those same base values.
		/// </summary>
		internal override void initialize()
		{
			base.initialize();


			gold = 0;
			steps = 0;
			last_item = new Game_BaseItem();

			menu_actor_id = 0;
			target_actor_id = 0;

			actors = new List<int>();
			battle_actors = new List<int>();
			caterpillar = new List<int>();
			actors_no_reinf = new int[0];
			variables = new Game_Variables();
			switches = new Game_Switches();

			_hunger = GameplaySettings.BaseHunger;
			_thirst = GameplaySettings.BaseThirst;
			_sleep = GameplaySettings.BaseSleep;


			_param_base = new int[DataBase.system.terms.@params.Length];
			_param_base[27] = GameplaySettings.BaseHunger;
			_param_base[28] = GameplaySettings.BaseThirst;
			_param_base[29] = GameplaySettings.BaseSleep;
			_param_plus = new int[_param_base.Length];
			_states = new List<int>();

			_state_turns = new SDictionary<int, int>();
			_state_ticks = new SDictionary<int, int>();

			subscribed_event_ids = new SDictionary<int, List<int>>();
		}

		/// <summary>
		/// Per-frame step: when refreshResult holds state changes it builds the plus and minus icon
		/// text, shows it above every battle actor and clears the result, then updates each battle
		/// actor.
		/// </summary>
		public void update()
		{
			if (refreshResult.added_states.Count > 0 || refreshResult.removed_states.Count > 0)
			{
				show_added_states();
				show_removed_states();
				if (refreshResult.state_changes_text.Length > 0)
				{
					foreach (var actorid in battle_actors)
					{
						var actor = GameLogic.actors[actorid];
						Game_InstantMessage.Show(actor.character, refreshResult.state_changes_text, 2, true);
					}
					clear_result();
				}
			}
			foreach (var actorid in battle_actors)
			{
				var actor = GameLogic.actors[actorid];
				actor.update();
			}
		}


		/// <summary>
		/// Handler for each member inventory's on_item_changed, hooked in add_actor and
		/// binary_read: schedules a refresh of the map events subscribed to the changed item's
		/// object id.
		/// </summary>
		public void on_change_item(Game_BaseItem item_id)
		{
			List<int> target_event_ids;
			if (subscribed_event_ids.TryGetValue(item_id.@object.id,out target_event_ids))
				foreach (var id in target_event_ids)
				{
					GameLogic.map.schedule_event_refresh(id);
				}
		}

		/// <summary>
		/// Total room for item across every battle actor's inventory; additional inventories are
		/// not counted.
		/// </summary>
		public int available_space_for(Game_BaseItem item)
		{
			int avspace = 0;
			foreach (var actor_id in battle_actors)
			{
				avspace += GameLogic.actors[actor_id].inventory.available_space_for(item);
			}
			return avspace;
		}

		/// <summary>
		/// Flags this player's quick window, guarded because quick_window_needs_refresh may be
		/// shorter than player_index + 1, then refreshes events subscribed under the negated actor
		/// id.
		/// </summary>
		public void on_change_actor(int actor_id)
		{
			if (GameLogic.temp.quick_window_needs_refresh.Length > player_index)
				GameLogic.temp.quick_window_needs_refresh[player_index] = true;

			List<int> target_event_ids;
			if (subscribed_event_ids.TryGetValue(-actor_id, out target_event_ids))
				foreach (var id in target_event_ids)
				{
					GameLogic.map.schedule_event_refresh(id);
				}
		}


		#region event management

		/// <summary>
		/// Appends without a duplicate check, so subscribing the same event twice makes it refresh
		/// twice per change until it is unsubscribed twice.
		/// </summary>
		private void Subscribe_Id(int variable_id, int event_id)
		{
			List<int> target_event_ids;
			if (!subscribed_event_ids.TryGetValue(variable_id, out target_event_ids))
			{
				target_event_ids = new List<int>();
				subscribed_event_ids.Add(variable_id, target_event_ids);
			}
			target_event_ids.Add(event_id);
		}

		/// <summary>
		/// Removes one occurrence; an emptied list stays in the dictionary, and an unknown key is
		/// ignored.
		/// </summary>
		private void Unsubscribe_Id(int variable_id, int event_id)
		{
			List<int> target_event_ids = null;
			if (!subscribed_event_ids.TryGetValue(variable_id, out target_event_ids))
				return;
			target_event_ids.Remove(event_id);
		}

		internal void subscribe_event_to_item_change(int item_id, int event_id)
		{
			Subscribe_Id(item_id, event_id);
		}

		/// <summary>
		/// Actor subscriptions are stored under the negated id so they share the dictionary with
		/// item ids.
		/// </summary>
		internal void subscribe_event_to_actor_change(int actor_id, int event_id)
		{
			Subscribe_Id(-actor_id, event_id);
		}

		internal void unsubscribe_event_to_item_change(int item_id, int event_id)
		{
			Unsubscribe_Id(item_id, event_id);
		}

		internal void unsubscribe_event_to_actor_change(int actor_id, int event_id)
		{
			Unsubscribe_Id(-actor_id, event_id);
		}



		#endregion

		/// <summary>
		/// True while at least one actor is in battle_actors, dead or not.
		/// </summary>
		public bool exists
		{
			get
			{
				return (battle_actors.Count > 0);
			}
		}


		/// <summary>
		/// Enters battle formation: the current walking order is saved to caterpillar and actors
		/// takes the battle order, then the party order is flagged for redraw.
		/// </summary>
		public void switch_to_battle_formation()
		{
			caterpillar_mode = false;
			foreach (var id in battle_actors)
			{
				GameLogic.actors[id].character.update_battler();
			}
			caterpillar = actors.ToList();
			actors = battle_actors.ToList();
			GameLogic.temp.party_order_dirty = true;
		}

		/// <summary>
		/// Leaves battle formation: any reordering done in battle, held in actors at that point,
		/// becomes the new battle order, and actors returns to the saved caterpillar order. Exp
		/// gain display and party order are flagged for refresh.
		/// </summary>
		public void switch_to_caterpillar_formation()
		{
			caterpillar_mode = true;
			GameLogic.temp.expgain_needs_update = true;
			foreach (var id in battle_actors)
			{
				GameLogic.actors[id].character.update_battler();
			}
			battle_actors = actors.ToList();
			actors = caterpillar.ToList();
			GameLogic.temp.party_order_dirty = true;
		}


		/// <summary>
		/// In battle only existing members count; outside it every battle actor does.
		/// </summary>
		public override IEnumerable<Game_Battler> members
		{
			get
			{
				if (in_battle)
					return battle_members;
				return all_members;
			}
		}

		/// <summary>
		/// Lazily maps battle_actors to actors, so each enumeration sees the current list.
		/// </summary>
		public IEnumerable<Game_Battler> all_members
		{
			get
			{
				return battle_actors.Select(id => GameLogic.actors[id]);
			}
		}

		public bool has_recipe_item(int item_id)
		{
			return owned_recipes.Contains(item_id);
		}

		/// <summary>
		/// Records the recipe and, only when it unlocks at least one item that
		/// GameLogic.is_recipe_valid accepts, queues an acquired notice for this player. Common
		/// event 581 is reserved only if no reservation of it is pending, so several recipes gained
		/// together share one event run while each notice is still queued.
		/// </summary>
		public void set_recipe(Game_BaseItem item_recipe)
		{
			owned_recipes.Add(item_recipe.@object.id);

			List<Tuple<ItemType,int>> unlocked;
			DataCache.items_unlocked_by_recipe_id.TryGetValue(item_recipe.@object.id, out unlocked);
			if (unlocked == null)
				return;
			if (!unlocked.Any(x => GameLogic.is_recipe_valid(DataBase.GetBaseItem(x.Item1, x.Item2))))
				return;
			
			GameLogic.temp.recipe_aquired.Enqueue(new Tuple<int, Game_BaseItem>(player_index,item_recipe));

			if (!GameLogic.temp.reserved_events.Any(x => x.common_event_id == 581))
            {
				GameLogic.temp.reserve_common_event(player_index, 581, 0);
            }
		}

		public bool has_gadget_item(int item_id)
		{
			return owned_gadgets.Contains(item_id);
		}

		/// <summary>
		/// Adds the gadget and rebuilds activable_gadgets; in multiplayer the tracking,
		/// tracked-item and quick-window flags are raised, otherwise only the day-night clock is
		/// flagged for refresh.
		/// </summary>
		public void add_gadget(int id)
		{
			owned_gadgets.Add(id);
			activable_gadgets = owned_gadgets.Where(x => DataBase.items[x].menu_ok).ToList();
			if (GameLogic.players.Length > 1)
            {
				GameLogic.temp.player_tracking_change(player_index, true);
				GameLogic.temp.someone_add_remove_item_tracked = true;
				GameLogic.temp.quick_window_needs_refresh[player_index] = true;
			}
            else
            {
				GameLogic.temp.daynight_clock_need_refresh = true;
			}
		}

		/// <summary>
		/// Removes the id through GameLogic.players[player_index].party, rebuilds activable_gadgets
		/// from owned_gadgets and raises the refresh flag that matches single or multiplayer.
		/// </summary>
		public void remove_gadget(int id)
		{
			GameLogic.players[player_index].party.owned_gadgets.Remove(id);
			activable_gadgets = owned_gadgets.Where(x => DataBase.items[x].menu_ok).ToList();
			if (GameLogic.players.Length > 1)
            {
				GameLogic.temp.quick_window_needs_refresh[player_index] = true;
			}
            else
            {
				GameLogic.temp.daynight_clock_need_refresh = true;
			}
		}

		/// <summary>
		/// True if any non-reinforcement actor holds a positive count of an item whose id is in
		/// DataCache.all_boat_item_ids; boats carried by reinforcing actors do not count.
		/// </summary>
		public bool has_boat_item()
        {
			foreach (var actId in actors_no_reinf)
			{
				foreach (var itTup in GameLogic.actors[actId].inventory.all_inventory_with_count())
				{
					if (itTup.Item1.is_item && itTup.Item2 > 0 && DataCache.all_boat_item_ids.Contains((int)itTup.Item1._item_id) )
						return true;
				}
			}
			return false;
        }

		/// <summary>
		/// Returns how many of amount still need an inventory slot after party-level items are
		/// claimed. Non-positive amounts and nil items come back unchanged; anything else is first
		/// marked as found. An unowned blueprint becomes a recipe and an unowned gadget is added,
		/// each consuming one unit, so picking up 3 copies of a new blueprint returns 2. Unlocker
		/// items also become recipes but consume nothing.
		/// </summary>
		internal int gain_recipe_gadget_remainder(Game_BaseItem item_to_test, int amount)
        {
			if (amount <= 0)
				return amount;
			if (item_to_test == null || item_to_test.is_nil)
				return amount;

			item_found(item_to_test.@object);
			if (!item_to_test.is_item)
				return amount;


			if (item_to_test.has_tag((int)ItemTags.blueprint) && !has_recipe_item(item_to_test.@object.id))
			{

				achievement_get_blueprint((int)item_to_test._item_id);

				set_recipe(item_to_test);
				return amount - 1;
			}
			if (DataCache.unlocker_item_ids.Contains(item_to_test.@object.id) && !has_recipe_item(item_to_test.@object.id))
			{
				set_recipe(item_to_test);
				//progression of tech tree
			}
			if (item_to_test.has_tag((int)ItemTags.gadget) && !has_gadget_item(item_to_test.@object.id))
			{
				add_gadget(item_to_test.@object.id);
				return amount - 1;
			}



			return amount;
		}

		/// <summary>
		/// Logs and returns when achievements are not set up, so a pickup still completes without
		/// them.
		/// </summary>
		void achievement_get_blueprint(int code)
		{
			if (GameLogic.achievements == null)
			{
				MyDebug.LogMessage(LogType.Error, "achievements is null in achievement_get_blueprint in game party");
				return;
			}
			GameLogic.achievements.SetStepCodeCompleted((int)Achievements.AchievementCodes.ACHIEVEMENT_BLUEPRINTS, code);
		}


		/// <summary>
		/// Predicts whether gain_recipe_gadget_remainder would consume a unit: true for a blueprint
		/// not yet known or a gadget not yet owned. Unlocker items return false here even though
		/// the gain path turns them into recipes.
		/// </summary>
		internal bool can_take_recipe_partytool(Game_BaseItem item_to_test)
		{
			if (!item_to_test.is_item)
				return false;

			if (item_to_test.has_tag((int)ItemTags.blueprint))
			{
				return !has_recipe_item(item_to_test.@object.id);
			}

			if (item_to_test.has_tag((int)ItemTags.gadget) && !has_gadget_item(item_to_test.@object.id))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Runs the player's battle start before the base unit's.
		/// </summary>
		public override void on_battle_start()
		{
			player.on_battle_start();
			base.on_battle_start();
		}

		/// <summary>
		/// While another player's party is reinforcing this one, targeting is delegated to that
		/// party.
		/// </summary>
		public override Game_Battler smooth_target(int index)
		{

			if (reinforcement_player_index >= 0)
				return GameLogic.parties[reinforcement_player_index].smooth_target(index);
			return base.smooth_target(index);
		}


		/// <summary>
		/// True if any party in the game, not just this one, has a battle actor with the talent.
		/// </summary>
		public bool check_owned_talents(int talent_id)
		{
			return GameLogic.parties.Any(x => x.check_talent_local(talent_id));
		}

		public bool check_talent_local(int talent_id)
		{
			foreach (var actorId in battle_actors)
			{
				if (GameLogic.actors[actorId].talents_ids.Contains(talent_id))
					return true;
			}
			return false;
		}

		public IEnumerable<Game_Battler> battle_members
		{
			get
			{
				return all_members.Where(actor => actor.exist);
			}
		}

		/// <summary>
		/// Needs at least one existing battle member; First throws on an empty sequence.
		/// </summary>
		internal Game_Actor leader
		{
			get
			{
				return (Game_Actor)battle_members.First();
			}
		}

		/// <summary>
		/// Lazy concatenations over the battle actors' inventories, re-evaluated on each
		/// enumeration; the exist filter of battle_members does not apply.
		/// </summary>
		internal IEnumerable<Game_BaseItem> items
		{
			get
			{
				return battle_actors.SelectMany(actor_id => GameLogic.actors[actor_id].inventory.items);
			}
		}

		internal IEnumerable<Game_BaseItem> weapons
		{
			get
			{
				return battle_actors.SelectMany(actor_id => GameLogic.actors[actor_id].inventory.weapons);
			}
		}

		internal IEnumerable<Game_BaseItem> armors
		{
			get
			{
				return battle_actors.SelectMany(actor_id => GameLogic.actors[actor_id].inventory.armors);
			}
		}

		internal IEnumerable<Game_BaseItem> equip_items
		{
			get
			{
				return weapons.Concat(armors);
			}
		}

		public IEnumerable<Game_BaseItem> all_items
		{
			get
			{
				return battle_actors.SelectMany(actor_id => GameLogic.actors[actor_id].inventory.all_inventory);
			}
		}

		/// <summary>
		/// sets actors according to doom party or other party override
		/// leader ecc.
		/// </summary>
		public void setup_starting_members(int index = 0)
		{
			// Only actors and actors_no_reinf are reset; battle_actors and caterpillar keep what
			// they held, and add_actor skips ids already in battle_actors.
			actors = new RList<int>();
			actors_no_reinf = new int[0];
			add_starting_actor(index);
			refresh_noreinf_actors();


			// Survival states in an actor's start_state_set are forced on in easy mode and
			// stripped otherwise; add_actor does the same for each actor it adds.
			foreach (var actorId in battle_actors)
			{
				var actor = GameLogic.actors[actorId];
				foreach (var state_id in actor.start_state_set)
				{
					if (state_id >= (int)States.survival_1 && state_id <= (int)States.survival_6)
					{
						if (!GameLogic.options.easy)
						{
							actor.remove_state(state_id);
						}
						else
						{
							actor.add_state(state_id);
						}
					}

				}
			}
		}


		/// <summary>
		/// Chooses the starting actor for player slot index. With no selection (0) every system
		/// party member joins. Slot 0 gets the selected actor; other slots get their stored choice
		/// from players_choosen_pg, which holds zero-based ids, so 2 means actor 3. Without a
		/// stored choice, ids 1 to 4 are tried in order, skipping slot 0's selection, any id
		/// someone chose and any id already in a party's battle_actors; if none is free the loop
		/// leaves next_actor_index at 4.
		/// </summary>
		void add_starting_actor(int index)
		{

			int player_selection = GameLogic.playerInfo.player_selected;
			if (player_selection == 0)
			{
				foreach (var actor_id in DataBase.system.party_members)
				{
					add_actor(actor_id);
				}
				return;
			}
			else
			{
				if (index == 0)
				{
					add_actor(player_selection);
					return;
				}
				else // index > 0
				{
					if (GameLogic.players_choosen_pg[index] != -1)
					{
						add_actor(GameLogic.players_choosen_pg[index] + 1);
						return;
					}

					int next_actor_index = 0;
					for (int i = 1; i < 5; i++)
					{
						next_actor_index = i;

						if (i == player_selection)
						{
							continue;
						}
						// players_choosen_pg stores id - 1, hence the i - 1 lookup.
						if (PELRILOR.Base.Extensions.Contains(GameLogic.players_choosen_pg, i - 1))
						{
							continue;
						}

						bool already_taken = false;
						foreach (var pp in GameLogic.parties)
						{
							if (pp.battle_actors != null && pp.battle_actors.Contains(next_actor_index))
							{
								already_taken = true;
								break;
							}
						}
						if (!already_taken)
						{
							break;
						}
					}
					add_actor(next_actor_index);
				}


			}
			return;
		}



		/// <summary>
		/// Empty for no existing members, the leader's name for one, otherwise the PartyName format
		/// filled with the leader's name.
		/// </summary>
		public string name
		{
			get
			{
				if (battle_members.Count() == 0)
					return "";
				else if (battle_members.Count() == 1)
					return leader.name;
				else
					return string.Format(Vocab.get("PartyName"), leader.name);
			}
		}

		/// <summary>
		/// Max throws on an empty sequence, so callers need at least one member.
		/// </summary>
		internal int highest_level
		{
			get
			{
				return members.Max(actor => ((Game_Actor)actor).level);
			}
		}

		/// <summary>
		/// Inserts actor_id at index in all three order lists, appending when index is -1 or past
		/// the end. An actor already in battle_actors is not reinserted but is still rebound to
		/// this player and refreshed; only a newly added actor changes the survival meters.
		/// </summary>
		public void add_actor(int actor_id, int index = -1)
		{
			var changed = false;
			if (index == -1)
				index = actors.Count;
			if (!battle_actors.Contains(actor_id))
			{
				if (index >= actors.Count)
				{
					actors.Add(actor_id);
					battle_actors.Add(actor_id);
					caterpillar.Add(actor_id);
				}
				else
				{
					actors.Insert(index, actor_id);
					battle_actors.Insert(index,  actor_id);
					caterpillar.Insert(index, actor_id);
				}
				changed = true;
			}
			var inter_actorActor = GameLogic.actors[actor_id];
			inter_actorActor.set_party(player_index);


			if (changed)
				refresh_noreinf_actors();
			player.refresh();
			inter_actorActor.inventory.on_item_changed += on_change_item;
			inter_actorActor.quickbar_states_dirty = true;
			on_change_actor(actor_id);


			// Hunger and thirst are party totals, so a newcomer brings its stored share, or a
			// fresh base amount when its temp value is negative. Sleep is averaged: with 2 actors
			// after the add, party sleep 80 and temp_sleep 40 give (80 * 1 + 40) / 2 = 60; a
			// negative temp_sleep leaves sleep unchanged.
			if (changed)
            {
				if (inter_actorActor.temp_hunger >= 0)
					_hunger += inter_actorActor.temp_hunger;
				else
					_hunger += GameplaySettings.BaseHunger;
				if (inter_actorActor.temp_thirst >= 0)
					_thirst += inter_actorActor.temp_thirst;
				else
					_thirst += GameplaySettings.BaseThirst;
				if (inter_actorActor.temp_sleep >= 0)
					_sleep = (sleep* (battle_actors.Count -1) + inter_actorActor.temp_sleep) / battle_actors.Count;
				refresh_survival();
			}


			GameLogic.temp.party_order_dirty = true;





			foreach (var state_id in inter_actorActor.start_state_set)
			{
				if (state_id >= (int)States.survival_1 && state_id <= (int)States.survival_6)
				{
					if (!GameLogic.options.easy)
					{
						inter_actorActor.remove_state(state_id);
					}
                    else
                    {
						inter_actorActor.add_state(state_id);
                    }
				}

			}

			//refresh touchscreen if is in testing mode
			if (PELRILOR.Input.InputManager.testing_touch)
				GameLogic.refresh_touch_screen_limits();


		}

		/// <summary>
		/// Only a current battle actor gives up survival: it takes an equal share of the hunger and
		/// thirst totals and the whole sleep value into its temp fields, which add_actor reads back
		/// if it rejoins. With hunger 300 over 3 actors the share is 100, leaving 200 for two. The
		/// unhooking, subscription refresh and order flag run even for non-members.
		/// </summary>
		public void remove_actor(int actor_id)
		{
			var actor = GameLogic.actors[actor_id];
			if (battle_actors.Contains(actor_id))
			{
				var num_battle_actors = battle_actors.Count;
				var actor_hunger = hunger / num_battle_actors;
				var actor_thirst = thirst / num_battle_actors;
				actor.temp_hunger = actor_hunger;
				actor.temp_thirst = actor_thirst;
				actor.temp_sleep = sleep;

				actors.Remove(actor_id);
				battle_actors.Remove(actor_id);
				caterpillar.Remove(actor_id);
				refresh_noreinf_actors();
				// The shares are subtracted before refresh_survival clamps the totals to the
				// smaller maximum of the remaining party.
				_hunger -= actor_hunger;
				_thirst -= actor_thirst;
				refresh_survival();
            }


			if (battle_actors.Count > 0)
				player.refresh();

			GameLogic.actors[actor_id].inventory.on_item_changed -= on_change_item;


			on_change_actor(actor_id);
			GameLogic.temp.party_order_dirty = true;

			//refresh touchscreen if is in testing mode
			if (PELRILOR.Input.InputManager.testing_touch)
				GameLogic.refresh_touch_screen_limits();
		}

		/// <summary>
		/// Each existing member drops its inventory, and its equipment unless IsUnbreakableMode is
		/// on; escape_ratio returns to 1.
		/// </summary>
		public void process_defeat()
		{
			foreach (var actor in battle_members)
			{
				((Game_Actor)actor).character.drop_inventory();
				if (!GameLogic.IsUnbreakableMode)
					((Game_Actor)actor).character.drop_equipment();
			}
			escape_ratio = 1.0f;
		}

		//should only be called for cooperative reinforcement
		public void reinforce(IEnumerable<int> additional_actors)
		{
			// Reinforcements join actors and battle_actors but not caterpillar, so the caterpillar
			// restore at battle end leaves them out; ids already present are skipped.
			foreach (var actor_id in additional_actors)
			{
				if (!battle_actors.Contains(actor_id))
				{
					actors.Add(actor_id);
					battle_actors.Add(actor_id);
				}
			}

			// Rebuilding excludes actors whose party reinforces this player, so the hunger and
			// thirst maxima keep counting only the party's own actors.
			refresh_noreinf_actors();
		}

		/// <summary>
		/// Removes the given ids from actors and battle_actors, ignoring ids not present, then
		/// rebuilds actors_no_reinf.
		/// </summary>
		public void clear_reinforcements(IEnumerable<int> actors_to_remove)
		{
			foreach (var actor_id in actors_to_remove)
			{
				if (battle_actors.Contains(actor_id))
				{
					actors.Remove(actor_id);
					battle_actors.Remove(actor_id);
				}
			}
			refresh_noreinf_actors();
		}

		/// <summary>
		/// Keeps battle actors that have a party and whose party is not reinforcing this player.
		/// Followers then move one step toward actors_no_reinf.Length - 1: with 3 own actors and 1
		/// follower, delta 2 adds one follower; with 1 actor and 1 follower, delta 0 removes one.
		/// </summary>
		void refresh_noreinf_actors()
		{
			actors_no_reinf = battle_actors.Where(x => GameLogic.actors[x].party != null && !(GameLogic.actors[x].party.reinforcement_player_index == player_index)).ToArray();

			if (player.followers != null)
			{
				var delta = actors_no_reinf.Length - player.followers.Count();
				if (delta > 1)
					player.followers.add();
				else if (delta < 1)
					player.followers.remove_last();
			}

		}

		/// <summary>
		/// should ONLY be called from the in_battle party (the one that initiated it)
		/// </summary>
		/// <param name="result"></param>
		public override void on_battle_end(BattleResult result)
		{
			// Actors from other parties that are reinforcing are dropped from this party's lists;
			// i-- keeps the scan on the element that shifted into the removed slot. Each helping
			// player's party is noted once and then ends its own battle, before this party's base
			// cleanup and return to caterpillar formation.
			List<int> rows_to_update = new List<int>();
			for (int i = 0; i < battle_actors.Count; i++)
			{
				var actor_id = battle_actors[i];
				var actor = GameLogic.actors[actor_id];
				if (actor.party != this)
				{
					if (actor.party.reinforcement_player_index >= 0)
					{
						actors.Remove(actor_id);
						battle_actors.Remove(actor_id);
						i--;
						if (!rows_to_update.Contains(actor.player_index))
							rows_to_update.Add(actor.player_index);
					}
				}
			}

			foreach (var row in rows_to_update)
				GameLogic.players[row].party.on_battle_end(result);

			base.on_battle_end(result);
			switch_to_caterpillar_formation();
		}

		/// <summary>
		/// should ONLY be called from the in_battle party (the one that initiated it)
		/// </summary>
		public void on_battle_defeat()
		{
			// Defeat penalties apply first, while reinforcing actors are still in battle_actors,
			// so they drop their inventories too.
			process_defeat();

			// Reinforcements are stripped as in on_battle_end and their parties run their own
			// defeat; in_battle and reinforcement_player_index are reset here directly rather than
			// through a base call.
			List<int> rows_to_update = new List<int>();
			for (int i = 0; i < battle_actors.Count; i++)
			{
				var actor_id = battle_actors[i];
				if (GameLogic.actors[actor_id].party != this)
				{
					if (GameLogic.actors[actor_id].party.reinforcement_player_index >= 0)
					{
						actors.Remove(actor_id);
						battle_actors.Remove(actor_id);
						i--;
						if (!rows_to_update.Contains(GameLogic.actors[actor_id].player_index))
							rows_to_update.Add(GameLogic.actors[actor_id].player_index);
					}
				}
			}

			foreach (var row in rows_to_update)
				GameLogic.players[row].party.on_battle_defeat();

			in_battle = false;
			reinforcement_player_index = -1;
			switch_to_caterpillar_formation();
		}

		/// <summary>
		/// Clamps to 0..max_gold: gold 50 with gain_gold(-80) ends at 0, and a gain past max_gold
		/// stops at 99999999.
		/// </summary>
		public void gain_gold(int amount)
		{
			gold = Math.Min(Math.Max(gold + amount, 0), max_gold);
		}

		public void lose_gold(int amount)
		{
			gain_gold(-amount);
		}

		internal int max_gold
		{
			get
			{
				return 99999999;
			}
		}

		/// <summary>
		/// Only ingredients whose slot type is Recipe need to be owned; a recipe with none of them
		/// returns true.
		/// </summary>
		public bool has_recipe_for(BaseItem item)
		{
			Recipe crafting_recipe = item.get_recipe();
			foreach (Recipe.RecipeIngredient ingr in crafting_recipe.ingredients)
			{
				if (ingr.slot_type == Recipe.RecipeSlotType.Recipe)
				{
					if (!has_recipe_item(ingr.id))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Scans the battle actors of this player's party: a weapon matches the actor's battle
		/// weapon by item id and class, any item matches a favorite by id and class, and equipment
		/// matches worn gear by item id alone.
		/// </summary>
		internal bool someone_has_item_as_favorite_or_equip_item_or_battle_weapon(Game_BaseItem item)
		{
			foreach (var par in player.party.battle_actors)
			{
				if (item.is_weapon)
				{
					var battleWeapon = GameLogic.actors[par].battle_weapon;
					if (battleWeapon != null && item.is_weapon && battleWeapon._item_id == item._item_id && battleWeapon._class == item._class)
					{
						return true;
					}
				}
				foreach (var fav_item in GameLogic.actors[par].favorite_items)
				{
					if (fav_item != null && fav_item._item_id == item._item_id && fav_item._class == item._class)
					{
						return true;
					}
				}
				if (item.is_equip)
				{
					foreach (var equip in GameLogic.actors[par].equips)
					{
						if (equip != null && equip._item_id == item._item_id)
						{
							return true;
						}
					}
				}
			}
			return false;
		}



		public void increase_steps()
		{
			steps++;
		}

		/// <summary>
		/// survival_states_dirty can change here, so no clear after
		/// </summary>
		public void increase_state_steps()
		{
			// Actors step before party states; a party state whose ticks run out is removed during
			// the loop, which works because states enumerates a copy of _states.
			foreach (var actorId in battle_actors)
			{
				var actor = GameLogic.actors[actorId];
				actor.increase_state_steps();
			}
			foreach (var state in states)
			{
				update_state_steps(state);
			}
			if (survival_states_dirty)
				show_state_changes();
		}

		public void clear_result()
		{
			refreshResult.clear();
		}


		/// <summary>
		/// The same display step as in update, run on demand: icon text is appended, shown over
		/// every battle actor and the result cleared.
		/// </summary>
		internal void show_state_changes()
		{

			show_added_states();
			show_removed_states();
			if (refreshResult.state_changes_text.Length > 0)
			{
				foreach (var actorId in battle_actors)
				{
					var actor = GameLogic.actors[actorId];
					Game_InstantMessage.Show(actor.character, refreshResult.state_changes_text, 2, true);
				}
				clear_result();
			}
		}

		/// <summary>
		/// Appends a plus sign followed by an \I[n] icon code for each added state with a nonzero
		/// icon_index; the Debugger.Break calls stop an attached debugger when the text grows past
		/// 30 characters.
		/// </summary>
		public void show_added_states()
		{
			if (refreshResult.added_states.Count > 0)
			{
				if (refreshResult.state_changes_text.Length > 30)
				{
					System.Diagnostics.Debugger.Break();
				}
				refreshResult.state_changes_text += "+" + refreshResult.added_states.Select(id => DataBase.states[id]).Where(i => i.icon_index != 0).Select(i => string.Format("\\I[{0}]", i.icon_index)).join();
				if (refreshResult.state_changes_text.Length > 30)
				{
					System.Diagnostics.Debugger.Break();
				}
			}
		}

		/// <summary>
		/// Appends a minus sign and the icons of removed states the same way, after the added part,
		/// giving text such as +\I[12]-\I[7].
		/// </summary>
		public void show_removed_states()
		{
			if (refreshResult.removed_states.Count > 0)
			{
				refreshResult.state_changes_text += "-" + refreshResult.removed_states.Select(id => DataBase.states[id]).Where(i => i.icon_index != 0).Select(i => string.Format("\\I[{0}]", i.icon_index)).join();
				if (refreshResult.state_changes_text.Length > 60)
					System.Diagnostics.Debugger.Break();
			}
		}


		/// <summary>
		/// Counts copies across battle actors and, unless not_additional_inventory is set, the
		/// additional inventories. Blueprints and gadgets report ownership as 1 or 0 rather than a
		/// count. Instance items (is_istance) are counted by equality with this exact item in
		/// all_inventory, other items through number_by_baseitem.
		/// </summary>
		public int item_number(Game_BaseItem item, bool not_additional_inventory = false)
		{
			if (item == null) return 0;
			if (item.@object.has_tag((int)ItemTags.blueprint))
				return has_recipe_item(item.@object.id) ? 1 : 0;
			if (item.@object.has_tag((int)ItemTags.gadget))
				return has_gadget_item(item.@object.id) ? 1 : 0;

			int result;
			if (item.is_istance)
			{
				result = battle_actors.Sum(id => GameLogic.actors[id].inventory.all_inventory.Count(x => x == item));
				if (!not_additional_inventory)
					result += additional_inventories.Sum(inv => inv.all_inventory.Count(x => x == item));

				return result;
			}
			result = battle_actors.Sum(id => GameLogic.actors[id].inventory.number_by_baseitem(item));
			if (!not_additional_inventory)
				result += additional_inventories.Sum(inv => inv.number_by_baseitem(item));
			return result;
		}

		/// <summary>
		/// Always includes the additional inventories.
		/// </summary>
		public int item_number_from_id(int item_id)
		{
			return battle_actors.Sum(id => GameLogic.actors[id].inventory.item_number_from_id(item_id)) + additional_inventories.Sum(inv => inv.item_number_from_id(item_id));
		}

		/// <summary>
		/// Returns the largest single-inventory count for the tag, not a party sum: 5 fuel in one
		/// inventory and 3 in another give 5. When the player's crafting tags allow kindling as
		/// fuel, or fuel as kindling, the other tag's best count competes for the maximum.
		/// Additional inventories are compared the same way. Max throws if battle_actors is empty.
		/// </summary>
		public int item_number_from_tag(int tag_id)
		{
			var return_value = battle_actors.Max(id => GameLogic.actors[id].inventory.max_item_count_with_tag(tag_id));
			if (tag_id == (int)ItemTags.fuel && player.all_crafting_tags.Contains(110 /*kindling as fuel*/))
			{
				return_value = Math.Max(
					return_value,
					battle_actors.Max(id => GameLogic.actors[id].inventory.max_item_count_with_tag((int)ItemTags.kindling))
				);
			}
			else if (tag_id == (int)ItemTags.kindling && player.all_crafting_tags.Contains(111 /*fuel as kindling*/))
			{
				return_value = Math.Max(
					return_value,
					battle_actors.Max(id => GameLogic.actors[id].inventory.max_item_count_with_tag((int)ItemTags.fuel))
				);
			}
			if (additional_inventories.Length == 0)
				return return_value;
			var additional_value = additional_inventories.Max(inv => inv.max_item_count_with_tag(tag_id));
			if (tag_id == (int)ItemTags.fuel && player.all_crafting_tags.Contains(110 /*kindling as fuel*/))
			{
				additional_value = Math.Max(
					additional_value,
					additional_inventories.Max(inv => inv.max_item_count_with_tag((int)ItemTags.kindling))
				);
			}
			else if (tag_id == (int)ItemTags.kindling && player.all_crafting_tags.Contains(111 /*fuel as kindling*/))
			{
				additional_value = Math.Max(
					additional_value,
					additional_inventories.Max(inv => inv.max_item_count_with_tag((int)ItemTags.fuel))
				);
			}
			return Math.Max(return_value, additional_value);
		}

		/// <summary>
		/// Finds the first slot, scanning members, then bags 0 to 2, then slots, that holds at
		/// least count of this exact item and is not listed in forbidden_slots as {actor id, bag,
		/// slot}. Out values are -1 when nothing matches; which actors are scanned depends on
		/// in_battle through members.
		/// </summary>
		public bool get_same_ingredient_cell_by_id(Game_BaseItem ing, int count, List<int[]> forbidden_slots, out int new_actor_id, out int new_bag_id, out int new_item_id)
		{
			foreach (Game_Actor actor in this.members)
			{
				for (int bag_id = 0; bag_id < 3; bag_id++)
				{
					for (int j = 0; j < actor.inventory.bag_capacity(bag_id); j++)
					{
						if (actor.inventory.count_at_slot(bag_id, j) >= count && (actor.inventory.item_at_slot(bag_id, j) == ing) &&
							(forbidden_slots == null || !forbidden_slots.Any(x => x[0] == actor.id && x[1] == bag_id && x[2] == j)))
						{
							new_actor_id = actor.id;
							new_bag_id = bag_id;
							new_item_id = j;
							return true;
						}
					}
				}
			}
			new_actor_id = -1;
			new_bag_id = -1;
			new_item_id = -1;
			return false;
		}

		/// <summary>
		/// Like get_same_ingredient_cell_by_id, but an ItemTag ingredient matches any item carrying
		/// tag ing.id while other types match the object id, and the required count comes from
		/// ing.count.
		/// </summary>
		public bool get_ingredient_cell_by_tag(Recipe.RecipeIngredient ing, List<int[]> forbidden_slots, out int new_actor_id, out int new_bag_id, out int new_item_id)
		{
			foreach (Game_Actor actor in this.members)
			{
				for (int bag_id = 0; bag_id < 3; bag_id++)
				{
					for (int j = 0; j < actor.inventory.bag_capacity(bag_id); j++)
					{
						if (actor.inventory.count_at_slot(bag_id, j) >= ing.count &&
							(
								(
								(ing.type == Recipe.IngredientType.ItemTag)
								&& actor.inventory.item_at_slot(bag_id, j).@object.has_tag(ing.id)
								) ||
								(
								(ing.type != Recipe.IngredientType.ItemTag)
								&& actor.inventory.item_at_slot(bag_id, j).@object.id == ing.id
								)
							) &&
							(forbidden_slots == null || !forbidden_slots.Any(x => x[0] == actor.id && x[1] == bag_id && x[2] == j)))
						{
							new_actor_id = actor.id;
							new_bag_id = bag_id;
							new_item_id = j;
							return true;
						}
					}
				}
			}
			new_actor_id = -1;
			new_bag_id = -1;
			new_item_id = -1;
			return false;
		}

		/// <summary>
		/// Searches every battle actor, regardless of in_battle, for a positive inventory count or
		/// an equip slot equal to the item.
		/// </summary>
		public bool has_item_in_equip_or_inventory(Game_BaseItem item_id)
		{
			return battle_actors.Select(id => GameLogic.actors[id]).Any(x => (x.inventory.number_by_baseitem(item_id) > 0) || x.equips.Any(eq => eq == item_id));
		}

		/// <summary>
		/// Collects each occupied slot of members whose object id is at least 1000, with its slot
		/// count; the same item in several slots gives several tuples.
		/// </summary>
		public List<Tuple<Game_BaseItem, int>> get_item_piazzabili()
		{
			var list = new List<Tuple<Game_BaseItem, int>>();
			foreach (Game_Actor party_member in members)
			{
				for (int bag_i = 0; bag_i < 3; bag_i++)
				{
					for (int item_i = 0; item_i < party_member.inventory.bag_capacity(bag_i); item_i++)
					{
						var item = party_member.inventory.item_at_slot(bag_i, item_i);
						if (item != null && item.@object != null && item.@object.id >= 1000)
							list.Add(new Tuple<Game_BaseItem, int>(item, party_member.inventory.count_at_slot(bag_i, item_i)));
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Same slot scan, selecting seeds instead.
		/// </summary>
		public List<Tuple<Game_BaseItem, int>> get_item_Seed_piazzabili()
		{
			var list = new List<Tuple<Game_BaseItem, int>>();
			foreach (Game_Actor party_member in members)
			{
				for (int bag_i = 0; bag_i < 3; bag_i++)
				{
					for (int item_i = 0; item_i < party_member.inventory.bag_capacity(bag_i); item_i++)
					{
						var item = party_member.inventory.item_at_slot(bag_i, item_i);
						if (item != null && item.@object != null && item.is_seed)
							list.Add(new Tuple<Game_BaseItem, int>(item, party_member.inventory.count_at_slot(bag_i, item_i)));
					}
				}
			}
			return list;
		}


		/// <summary>
		/// Sorts the given inventories, or the battle actors' inventories when none are passed:
		/// every inventory gets the mode before any sorting, each is sorted with false, stacks are
		/// redistributed across all of them, and each is sorted again with true.
		/// </summary>
		public void sort_all_item_in_inventories(int sorting_mode, Game_Inventory[] inventories = null)
		{
			Sound.play(SystemSound.InventorySort);

			if (inventories == null)
				inventories = battle_actors.Select(x => GameLogic.actors[x].inventory).ToArray();
			foreach (var inv in inventories)
			{
				inv.sorting_mode = sorting_mode;
			}

			foreach (var inv in inventories)
			{
				inv.sort(false);
			}

			redistribute_items_btw_inventories(inventories);
			foreach (var inv in inventories)
			{
				inv.sort(true);
			}
		}

		/// <summary>
		/// Moves items between inventories inside a start_sorting and end_sorting pair that must
		/// stay around the loop. Each entry comes from a snapshot of the inventory because the
		/// moves change it. An item kind is redistributed once: sort_item_between_all_inventories
		/// returns the items it handled, and those are skipped later. An owned equipment piece may
		/// move one unit to the actor chosen by sort_equip_between_all_inventories.
		/// </summary>
		void redistribute_items_btw_inventories(Game_Inventory[] inventories)
		{
			List<Game_BaseItem> already_sorted_items = new List<Game_BaseItem>();
			foreach (Game_Inventory grp in inventories)
			{
				grp.start_sorting();
			}
			// ora fai redistribuzione
			// riordina per riempire i pacchetti se stackabili
			// riordina per mettere negli inventari nel giusto ordine:
			foreach (var grp in inventories)
			{
				var all_inv = grp.ToArray();
				foreach (var item in all_inv)
				{
					var it_to_ord = item.Item1;
					if (it_to_ord != null)
					{
						Game_Actor owner = grp.owner_actor;
						if (it_to_ord.is_item && !already_sorted_items.Contains(it_to_ord))
						{
							var new_itemlist = sort_item_between_all_inventories(it_to_ord, inventories);
							if (new_itemlist != null)
								already_sorted_items = already_sorted_items.Concat(new_itemlist).ToList();
						}
						else if (owner != null && it_to_ord.is_equip)
						{

							var actor_id = owner.id;
							var new_actor_it_b_id = sort_equip_between_all_inventories(it_to_ord, actor_id);
							if (new_actor_it_b_id > -1)
							{
								GameLogic.actors[actor_id].inventory.gain_item(it_to_ord, -1, -1, false, false);
								GameLogic.actors[new_actor_it_b_id].inventory.gain_item(it_to_ord, 1, -1, false, false);
							}
						}
					}
				}
			}
			foreach (Game_Inventory grp in inventories)
			{
				grp.end_sorting();
			}
		}

		/// <summary>
		/// Returns the actor that should hold equip, or -1 to leave it. An owner holding it both as
		/// favorite and as battle weapon keeps it. Otherwise, if the owner has no favorite for it,
		/// the first other battle actor with space whose battle weapon or favorites match receives
		/// it. Failing that, equipment the owner cannot equip goes to the first other actor with
		/// space who can; equipment the owner can equip stays.
		/// </summary>
		private int sort_equip_between_all_inventories(Game_BaseItem equip, int actor_who_got_equip)
		{
			if (GameLogic.actors[actor_who_got_equip].contains_favorite_items(equip))
				if (GameLogic.actors[actor_who_got_equip].battle_weapon != null && equip.is_weapon && GameLogic.actors[actor_who_got_equip].battle_weapon._item_id == equip._item_id && GameLogic.actors[actor_who_got_equip].battle_weapon._class == equip._class)
				{
					return -1;
				}

			foreach (var actor_id_battle in battle_actors)
			{
				if (actor_id_battle != actor_who_got_equip && !GameLogic.actors[actor_who_got_equip].contains_favorite_items(equip))
				{
					if (GameLogic.actors[actor_id_battle].battle_weapon != null && GameLogic.actors[actor_id_battle].battle_weapon._item_id == equip._item_id && GameLogic.actors[actor_id_battle].battle_weapon._class == equip._class &&
						GameLogic.actors[actor_id_battle].inventory.available_space_for(equip) > 0)
					{
						return actor_id_battle;
					}

					foreach (var equip_item_sub in GameLogic.actors[actor_id_battle].favorite_items)
					{
						if (equip_item_sub != null && equip_item_sub._item_id == equip._item_id && equip_item_sub._class == equip._class &&
							GameLogic.actors[actor_id_battle].inventory.available_space_for(equip) > 0)
						{
							return actor_id_battle;
						}
					}
				}
			}
			if (!GameLogic.actors[actor_who_got_equip].equippable(equip))
			{
				List<int> suitable_actors = new List<int>();
				foreach (var actor_id_battle in battle_actors)
				{
					if (actor_id_battle != actor_who_got_equip && GameLogic.actors[actor_id_battle].equippable(equip) && GameLogic.actors[actor_id_battle].inventory.available_space_for(equip) > 0)
					{
						suitable_actors.Add(actor_id_battle);
					}
				}
				if (suitable_actors.Count() > 0)
				{
					return suitable_actors.First();
				}
				else
				{
					return -1;
				}
			}
			else
			{
				return -1;
			}
		}

		/// <summary>
		/// Builds and ranks the bags where item may go across all_inventories. sort_for_actor is -1
		/// for favorite or battle-weapon items, otherwise the item's category among food,
		/// ammunition and potion. Favorite and equipped actor lists reach Bag_information through
		/// static fields that its comparison reads, so they must be assigned right before Sort and
		/// left alone while it runs.
		/// </summary>
		public List<Game_Inventory.Bag_information> find_bags_allactors_for_item(Game_BaseItem item, Game_Inventory[] all_inventories)
		{
			var list = new List<Game_Inventory.Bag_information>();
			List<int> potential_bags_idx = new List<int>();
			List<int> owner_actor_ids = new List<int>();
			foreach (var invgroup in all_inventories)
			{
				potential_bags_idx.AddRange(invgroup.find_bag_limited_to_tag_in_inventory(item));
				if (invgroup.owner_actor != null)
					owner_actor_ids.Add(invgroup.owner_actor.id);
			}
			var sort_for_actor = item.item_is_favorite_or_battleweapon(battle_actors) ? -1 : item.category_tag_id_from_list(new List<int> { (int)ItemTags.food, (int)ItemTags.ammunition, (int)ItemTags.potion });
			bool spec_bag_found_in_inventory = potential_bags_idx.Count > 0;

			for (var i = 0; i < all_inventories.Length; i++)
			{
				var inv_grp = all_inventories[i];
				var adding = inv_grp.obtain_actor_BagsInformationForItem(item, sort_for_actor, owner_actor_ids, i, spec_bag_found_in_inventory, false);
				if (adding.Count() > 0)
					list = list.Concat(adding).ToList();
			}

			var item_for_sorting = item;
			var favorite_actors = battle_actors.Where(c =>   //sort after specific dest
			{
				var battleWeapon = GameLogic.actors[c].battle_weapon;
				if (battleWeapon != null && battleWeapon._item_id == item._item_id && battleWeapon._class == item._class)
				{
					return true;
				}
				foreach (var fav_item in GameLogic.actors[c].favorite_items)
				{
					if ((fav_item != null && fav_item._item_id == item._item_id && fav_item._class == item._class))
					{
						return true;
					}
				}
				return false;
			}
			).ToList();

			var hasinequip_actors = new List<int>();
			if (item.is_equip)
			{
				foreach (var c in battle_actors)
				{
					foreach (var equip_item in GameLogic.actors[c].equips)
					{
						if (equip_item != null && equip_item._item_id == item._item_id && equip_item._class == item._class)
						{
							hasinequip_actors.Add(GameLogic.actors[c].actor_id);
							break;
						}
					}
				}
			}
			Game_Inventory.Bag_information.item_for_sorting = item_for_sorting;
			Game_Inventory.Bag_information.favorite_actors_for_sorting = favorite_actors;
			Game_Inventory.Bag_information.hasinequip_actors_for_sorting = hasinequip_actors;
			list.Sort(Game_Inventory.Bag_information.comparison);

			return list;
		}

		/// <summary>
		/// Gathers the bags holding or accepting item, sums how many of each distinct item they
		/// hold, and reinserts those totals in ranked order. A lone full stack, one bag with
		/// n_item_tot equal to max_stack_size, returns null: nothing moves and the item stays
		/// unmarked. Otherwise every distinct item counted is returned so the caller does not
		/// process it again.
		/// </summary>
		public List<Game_BaseItem> sort_item_between_all_inventories(Game_BaseItem item, Game_Inventory[] all_inventories)
		{
			var list = new List<Game_Inventory.Bag_information>();
			List<int> potential_bags_idx = new List<int>();
			List<int> owner_actor_ids = new List<int>();
			foreach (var invgroup in all_inventories)
			{
				potential_bags_idx = potential_bags_idx.Concat(invgroup.find_bag_limited_to_tag_in_inventory(item)).ToList();
				if (invgroup.owner_actor != null)
					owner_actor_ids.Add(invgroup.owner_actor.id);
			}

			var list_of_item_sorter = new List<int> { (int)ItemTags.food, (int)ItemTags.ammunition, (int)ItemTags.potion };
			var sort_for_actor = item.item_is_favorite_or_battleweapon(owner_actor_ids) ? -1 : item.category_tag_id_from_list(list_of_item_sorter);
			if (sort_for_actor != -1)
				list_of_item_sorter.Remove(sort_for_actor);
			bool spec_bag_found_in_inventory = potential_bags_idx.Count() > 0;

			for (var i = 0; i < all_inventories.Length; i++)
			{
				var inv_grp = all_inventories[i];
				var adding = inv_grp.obtain_actor_BagsInformationForItem(item, sort_for_actor, owner_actor_ids, i, spec_bag_found_in_inventory, true);
				if (adding.Count() > 0)
					list.AddRange(adding);
			}

			if (list.Count() == 1 && list.First().n_item_tot == item.@object.max_stack_size)
			{
				return null;
			}


			Dictionary<Game_BaseItem, int> dic_no_Zero = new Dictionary<Game_BaseItem, int>();
			foreach (var inf in list)
			{
				foreach (KeyValuePair<Game_BaseItem, int> entry in inf.number_for_different_item)
				{
					if (!dic_no_Zero.ContainsKey(entry.Key))
						dic_no_Zero.Add(entry.Key, entry.Value);
					else
						dic_no_Zero[entry.Key] += entry.Value;
				}
			}
			var sorted_items_in_bags = dic_no_Zero.Keys.ToList();
			sorted_items_in_bags.Sort(Game_BaseItem.sorting_methods[0]);

			//giving eventually more favorites for insertion

			var favorite_actors=new List<int>();
			foreach (var inv_grp in all_inventories)
			{
				if (inv_grp.owner_actor != null)
				{
					var battleWeapon = inv_grp.owner_actor.battle_weapon;
					if (battleWeapon != null && item.is_weapon && battleWeapon._item_id == item._item_id && battleWeapon._class == item._class)
					{
						favorite_actors.Add(inv_grp.owner_actor.id);
					}
					else
					{
						foreach (var fav_item in inv_grp.owner_actor.favorite_items)
						{
							if ((fav_item != null && fav_item._item_id == item._item_id && fav_item._class == item._class))
							{
								favorite_actors.Add(inv_grp.owner_actor.id);
							}
						}
					}
				}
			}

			// LINQ ordering is stable and the final OrderByDescending sorts the already ordered
			// sequence, so bags of favorite-holding actors come first and the special-then-fullest
			// order breaks ties.
			list = list.OrderByDescending(x => x.special).ThenByDescending(x => x.n_item_tot).
				OrderByDescending(x => favorite_actors.Contains(x.actor_id)).ToList();


			foreach (var it1 in sorted_items_in_bags)
			{
				// Zero totals are skipped.
				if (dic_no_Zero[it1] != 0)
				{
					insert_item_in_inventories(list, it1, dic_no_Zero[it1], all_inventories);
				}
			}
			var returning_items = new List<Game_BaseItem>();
			foreach (KeyValuePair<Game_BaseItem, int> entry in dic_no_Zero)
			{
				returning_items.Add(entry.Key);
			}
			return returning_items;
		}

		/// <summary>
		/// Fills bags in list order and returns what did not fit: 25 units with bags taking 20 then
		/// 10 stops after the second bag with 0 left.
		/// </summary>
		public int insert_item_in_inventories(List<Game_Inventory.Bag_information> bag_infos, Game_BaseItem item, int amount, Game_Inventory[] inventories, bool sort = true)
		{
			foreach (var bag in bag_infos)
			{
				amount = add_while_there_is_space(bag, item, amount, inventories, sort);
				if (amount == 0)
				{
					return 0;
				}
			}
			return amount;
		}

		/// <summary>
		/// Offers the item to each slot of the bag, occupied slots first (Union keeps their order
		/// and drops repeats), stopping early at 0. With sort false the slot argument is 0 on every
		/// call. Returns the remainder.
		/// </summary>
		private int add_while_there_is_space(Game_Inventory.Bag_information bag, Game_BaseItem item, int amount, Game_Inventory[] inventories, bool sort = true)
		{
			var all_bag_slots = bag.items_in_slots.Union(bag.empty_slots).ToList();
			var max_cycles = all_bag_slots.Count();
			for (var i = 0; i < max_cycles; i++)
			{
				if (amount == 0)
				{
					return amount;
				}
				amount = inventories[bag.index_inventory].gain_item_selective(item, amount, bag.index_bag, sort ? all_bag_slots[i] : 0, false, -1, sort);
			}
			return amount;
		}


		/// <summary>
		/// Returns the amount that found no room. smart_target first spreads the item by bag
		/// ranking without sorting. What remains goes to the actor at suggested_actor_battle_index,
		/// then to the other battle actors in order, skipping that index. ElementAtOrDefault yields
		/// 0 for an index past the end, and 0 is treated as no actor, so then the loop alone places
		/// the item.
		/// </summary>
		public int gain_item(Game_BaseItem item, int amount, int suggested_actor_battle_index = 0, int bag_index = -1, bool prevent_stack = false, bool smart_target = false)
		{
			if (smart_target)
			{
				var all_inventories = battle_actors.Select(actor_id => GameLogic.actors[actor_id].inventory).ToArray();

				var bags_infos = find_bags_allactors_for_item(item, all_inventories);
				amount = insert_item_in_inventories(bags_infos, item, amount, all_inventories, false);
			}

			if (amount > 0)
			{
				var actor_id = battle_actors.ElementAtOrDefault(suggested_actor_battle_index);
				if (actor_id != 0)
				{
					amount = GameLogic.actors[actor_id].inventory.gain_item(item, amount, bag_index, prevent_stack);
				}

				var i = 0;
				while (amount > 0 && i < battle_actors.Count)
				{
					if (i == suggested_actor_battle_index)
					{
						i++;
						continue;
					}

					actor_id = battle_actors[i];
					amount = GameLogic.actors[actor_id].inventory.gain_item(item, amount, bag_index, prevent_stack);
					i++;
				}
			}
			return amount;
		}

		/// <summary>
		/// Mirrors gain_item for removal, defaulting to bag 2: the suggested actor first, then the
		/// other battle actors, then the additional inventories, returning how many could not be
		/// removed.
		/// </summary>
		public int lose_item(Game_BaseItem item, int amount, int suggested_actor_battle_index = 0, int bag_index = 2)
		{
			var actor_id = battle_actors.ElementAtOrDefault(suggested_actor_battle_index);
			if (actor_id != 0)
				amount = GameLogic.actors[actor_id].inventory.lose_item(item, amount, bag_index);

			var i = 0;
			while (amount > 0 && i < battle_actors.Count)
			{
				if (i == suggested_actor_battle_index)
				{
					i++;
					continue;
				}

				actor_id = battle_actors[i];
				amount = GameLogic.actors[actor_id].inventory.lose_item(item, amount, bag_index);
				i++;
			}

			//see if additional inventories own the item
			i = 0;
			if (additional_inventories != null)
				while (amount > 0 && i < additional_inventories.Length)
				{

					amount = additional_inventories[i].lose_item(item, amount, bag_index);
					i++;
				}

			return amount;
		}

		/// <summary>
		/// Keeps slots whose object id lies strictly between 1000 and 2000 and whose tile,
		/// DataBase.tiles[id - 1000], is on layer 0.
		/// </summary>
		public List<Tuple<Game_BaseItem, int>> get_item_TileInterniLayer0_piazzabili()
		{
			var list = new List<Tuple<Game_BaseItem, int>>();

			foreach (Game_Actor party_member in members)
			{
				for (int bag_i = 0; bag_i < 3; bag_i++)
				{
					for (int item_i = 0; item_i < party_member.inventory.bag_capacity(bag_i); item_i++)
					{
						var item = party_member.inventory.item_at_slot(bag_i, item_i);
						if (item != null && item.@object != null && item.@object.id > 1000 && item.@object.id < 2000)
						{
							var itTile = DataBase.tiles[item._item_id - 1000];
							if (itTile.layer == 0)
								list.Add(new Tuple<Game_BaseItem, int>(item, party_member.inventory.count_at_slot(bag_i, item_i)));
						}
					}
				}
			}
			return list;
		}

		internal bool has_item(Game_BaseItem item)
		{
			return has_item(item, false);
		}

		/// <summary>
		/// Inventory and additional inventory counts come first; worn equipment is checked only
		/// when include_equip is set.
		/// </summary>
		internal bool has_item(Game_BaseItem item, bool include_equip)
		{
			if (item_number(item) > 0)
				return true;

			if (!include_equip)
				return false;

			return members_equip_include(item);
		}

		internal bool members_equip_include(Game_BaseItem item)
		{
			return members.Any(actor => ((Game_Actor)actor).equips.Contains(item));
		}

		public bool usable(Game_BaseItem item)
		{
			return members.Any(actor => ((Game_Actor)actor).usable(item));
		}

		public bool inputable
		{
			get
			{
				return members.Any(actor => actor.inputable);
			}
		}

		/// <summary>
		/// An empty party outside battle is not considered dead, even when the base check over zero
		/// members passes.
		/// </summary>
		public override bool all_dead
		{
			get
			{
				return base.all_dead && (in_battle || members.Count() > 0);
			}
		}

		internal void die()
		{
			foreach (var actor in members)
			{
				actor.die();
			}
		}

		public void on_player_walk()
		{
			members.each<Game_Battler>(actor => ((Game_Actor)actor).on_player_walk());
		}

		/// <summary>
		/// Falls back to the first existing member when GameLogic.actors has no actor at
		/// menu_actor_id; the setter keeps only the id.
		/// </summary>
		public Game_Actor menu_actor
		{
			get
			{
				return (Game_Actor)(GameLogic.actors[menu_actor_id] ?? battle_members.FirstOrDefault());
			}
			set
			{
				menu_actor_id = value.id;
			}
		}

		/// <summary>
		/// Returns -1, not 0, for an item never crafted, so callers can tell it apart from a
		/// recorded total.
		/// </summary>
		public int amount_crafted(BaseItem x)
		{
			var wasi_id = DataBase.baseitem_to_wasiid(x);
			int found;
			if (!crafted_amount_by_baseitem.TryGetValue(wasi_id, out found))
				return -1;
			return found;
		}

		/// <summary>
		/// Adds amount to the running total, starting from amount on the first craft.
		/// </summary>
		public void item_crafted(BaseItem x, int amount)
		{
			var wasi_id = DataBase.baseitem_to_wasiid(x);
			int found = -1;
			if (!crafted_amount_by_baseitem.TryGetValue(wasi_id, out found))
				crafted_amount_by_baseitem[wasi_id] = amount;
			else
				crafted_amount_by_baseitem[wasi_id] = found + amount;
		}

		public bool was_item_ever_found(BaseItem x)
		{
			var wasi_id = DataBase.baseitem_to_wasiid(x);
			return found_by_baseitem.Contains(wasi_id);
		}

		/// <summary>
		/// Repeated finds of the same item leave the set unchanged.
		/// </summary>
		public void item_found(BaseItem x)
		{
			var wasi_id = DataBase.baseitem_to_wasiid(x);
			found_by_baseitem.Add(wasi_id);
		}

		/// <summary>
		/// First member whose slot for the item's etype_id is empty or nil and who can equip it, or
		/// null.
		/// </summary>
		public Game_Actor find_autoequip_actor(Game_BaseItem eq)
		{
			foreach (var actor in members)
				if ((actor as Game_Actor).equips.ElementAt(eq.equip_object.etype_id) == null || (actor as Game_Actor).equips.ElementAt(eq.equip_object.etype_id).is_nil)
				{
					if ((actor as Game_Actor).equippable(eq))
					{
						return (Game_Actor)actor;
					}
				}
			return null;
		}

		/// <summary>
		/// Rotates the caterpillar so it starts one place after the current head in battle order:
		/// battle_actors [4, 7, 9] with head 7 gives [9, 4, 7]. A head missing from battle_actors
		/// makes IndexOf -1, so the new order starts at battle_actors[0]. Parties of one are left
		/// alone.
		/// </summary>
		public void cycle_caterpillar_order()
		{
			if (actors.Count <= 1) return;
			var actor_0_battle_index = battle_actors.IndexOf(caterpillar[0]) + 1;
			if (actor_0_battle_index < 0)
                {
				return;
			}
			caterpillar = new List<int>();
			for (int i = 0; i < battle_actors.Count; i++)
			{
				caterpillar.Add(battle_actors[(actor_0_battle_index + i) % battle_actors.Count]);
			}

			actors = caterpillar.ToList();
			after_order_changed();
		}

		/// <summary>
		/// Swaps two positions, then resyncs actors and dependent state through
		/// after_order_changed; both indices must be in range.
		/// </summary>
		public void swap_caterpillar_order(int index1, int index2)
		{
			var save = caterpillar[index1];
			caterpillar[index1] = caterpillar[index2];
			caterpillar[index2] = save;
			after_order_changed();
		}

		public void swap_battle_order(int index1, int index2)
		{
			var save = battle_actors[index1];
			battle_actors[index1] = battle_actors[index2];
			battle_actors[index2] = save;
			after_order_changed();
		}

		/// <summary>
		/// Resyncs actors to the active order, then refreshes the player and each follower, since
		/// each map position may now be held by a different actor. Quick window and quickbar states
		/// are flagged, subfavorites are cleared for every member except the player's actor, and
		/// actors_no_reinf is rebuilt.
		/// </summary>
		void after_order_changed()
		{
			if (caterpillar_mode)
				actors = caterpillar.ToList();
			else
				actors = battle_actors.ToList();

			player.refresh();
			player.update_basic();
			player.check_water();
			player.on_swimming_changed();
			foreach (var follower in player.followers)
			{
				follower.update();
				follower.check_water();
				follower.on_swimming_changed();
			}
			GameLogic.temp.quick_window_needs_refresh[player_index] = true;

			foreach (var m in members)
			{
				var act = m as Game_Actor;
				act.quickbar_states_dirty = true;
				if (act != player.actor)
					act.clear_subfavorites();
			}
			refresh_noreinf_actors();
		}

		/// <summary>
		/// One entry per existing member with its character name and index.
		/// </summary>
		public IEnumerable<SaveFile_Character> characters_for_savefile()
		{
			return battle_members.Select(actor => new SaveFile_Character(((Game_Actor)actor).character.character_name, ((Game_Actor)actor).character_index));
		}

		/// <summary>
		/// A party ability holds when any existing battle member has it.
		/// </summary>
		internal bool party_ability(int ability_id)
		{
			return battle_members.Any(actor => ((Game_Actor)actor).party_ability(ability_id));
		}

		internal bool encounter_half
		{
			get
			{
				return party_ability(ABILITY_ENCOUNTER_HALF);
			}
		}
		internal bool encounter_none
		{
			get
			{
				return party_ability(ABILITY_ENCOUNTER_NONE);
			}
		}
		internal bool cancel_surprise
		{
			get
			{
				return party_ability(ABILITY_CANCEL_SURPRISE);
			}
		}
		internal bool raise_preemptive
		{
			get
			{
				return party_ability(ABILITY_RAISE_PREEMPTIVE);
			}
		}
		internal bool gold_double
		{
			get
			{
				return party_ability(ABILITY_GOLD_DOUBLE);
			}
		}
		internal bool drop_item_double
		{
			get
			{
				return party_ability(ABILITY_DROP_ITEM_DOUBLE);
			}
		}

		/// <summary>
		/// Base chance 0.05 when party agi is at least the troop's, else 0.03, quadrupled with
		/// raise_preemptive: agi 40 against 30 with the ability gives 0.2.
		/// </summary>
		public float rate_preemptive(float troop_agi)
		{
			return (agi >= troop_agi ? 0.05f : 0.03f) * (raise_preemptive ? 4 : 1);
		}
		/// <summary>
		/// Zero with cancel_surprise; otherwise the reverse of preemptive, 0.03 when the party is
		/// at least as agile and 0.05 when not.
		/// </summary>
		public float rate_surprise(float troop_agi)
		{
			return cancel_surprise ? 0 : (agi >= troop_agi ? 0.03f : 0.05f);
		}


		/// <summary>
		/// Writes fields in the exact order binary_read consumes them; each later block is guarded
		/// by the same GameData_Player.version_id threshold, and returning early omits every block
		/// after it. An empty int array goes where the base params sit, and binary_read reads and
		/// discards it.
		/// </summary>
		public void binary_write(BinaryWriter bw)
		{
			bw.Write(gold);
			bw.Write(steps);
			bw.Write(last_item);
			bw.Write(actors);
			bw.Write(menu_actor_id);
			bw.Write(target_actor_id);
			bw.Write(variables);
			bw.Write(switches);

			bw.Write(player_index);
			bw.Write(owned_recipes);
			if (GameData_Player.version_id < 122)
				return;

			bw.Write(crafted_amount_by_baseitem.Count);
			foreach (var entry in crafted_amount_by_baseitem)
			{
				bw.Write(entry.Key);
				bw.Write(entry.Value);
			}
			if (GameData_Player.version_id < 138)
				return;
			bw.Write(escape_ratio);
			if (GameData_Player.version_id < 175)
				return;
			bw.Write(owned_gadgets);
			if (GameData_Player.version_id < 185)
				return;

			bw.Write(_hunger);
			bw.Write(_thirst);
			bw.Write(_sleep);
			bw.Write(_states);
			bw.Write(new int[0]);
			bw.Write(_param_plus);

			if (GameData_Player.version_id < 187)
				return;
			bw.Write(_state_turns);
			bw.Write(_state_ticks);

			if (GameData_Player.version_id < 199)
				return;
			bw.Write(found_by_baseitem.ToArray());

			if (GameData_Player.version_id < 208)
				return;
			bw.Write(battle_actors);
			bw.Write(caterpillar);
			bw.Write(caterpillar_mode);

		}

		/// <summary>
		/// Reads in binary_write's order. Member inventories are hooked to on_change_item and
		/// stamped with the loaded player_index. Missing arrays become empty, blocks absent from
		/// older versions get defaults, and saves before 208 copy actors into both battle_actors
		/// and caterpillar. actors_no_reinf is set from actors first and from battle_actors at the
		/// end, without the reinforcement filter of refresh_noreinf_actors.
		/// </summary>
		public void binary_read(BinaryReader br)
		{
			gold = br.ReadInt32();
			steps = br.ReadInt32();
			last_item = br.Read<Game_BaseItem>();
			actors = br.ReadRListV<int>();
			actors_no_reinf = actors.ToArray();
			menu_actor_id = br.ReadInt32();
			target_actor_id = br.ReadInt32();
			variables = br.Read<Game_Variables>();
			variables.type = Game_Variable.VARIABLE_CHARACTER;
			switches = br.Read<Game_Switches>();
			switches.type = Game_Switch.SWITCH_CHARACTER;

			player_index = br.ReadInt32();

			foreach (var item in actors)
			{
				GameLogic.actors[item].inventory.on_item_changed += on_change_item;
				GameLogic.actors[item].player_index = player_index;
			}

			owned_recipes = br.ReadArrayOf<int>(true)?.ToList();
			if (owned_recipes == null)
				owned_recipes = new List<int>();

			if (GameData_Player.version_id >= 122)
			{
				var count = br.ReadInt32();
				crafted_amount_by_baseitem = new Dictionary<int, int>(count);
				for (int i = 0; i < count; i++)
				{
					var key = br.ReadInt32();
					var value = br.ReadInt32();
					crafted_amount_by_baseitem.Add(key, value);
				}
			}

			if (GameData_Player.version_id >= 138)
            {
				escape_ratio = br.ReadSingle();
			}

			int[] read_array = null;

			if (GameData_Player.version_id >= 175)
				read_array = br.ReadArrayOf<int>(true);
			if (read_array == null)
				read_array = new int[0];
			owned_gadgets = read_array.ToList();
			activable_gadgets = owned_gadgets.Where(x => DataBase.items[x].menu_ok).ToList();

			if (GameData_Player.version_id >= 185)
            {
				_hunger = br.ReadInt32();
				_thirst = br.ReadInt32();
				_sleep = br.ReadInt32();

				_states = br.ReadRListV<int>();

				// Read so the stream stays aligned; _param_base is rebuilt from settings below.
				var _param_base_read = br.ReadArrayOf<int>(true);


				_param_base = new int[DataBase.system.terms.@params.Length];
				_param_base[27] = GameplaySettings.BaseHunger;
				_param_base[28] = GameplaySettings.BaseThirst;
				_param_base[29] = GameplaySettings.BaseSleep;

				_param_plus = br.ReadArrayOf<int>(true);
				// A shorter saved array is replaced by zeros rather than padded.
				if (_param_plus == null || _param_plus.Length < _param_base.Length)
				{
					_param_plus = new int[_param_base.Length];
				}
			}

			if (GameData_Player.version_id < 187)
            {
				_state_turns = new SDictionary<int, int>();
				_state_ticks = new SDictionary<int, int>();
			}
            else
            {
				_state_turns = br.Read<SDictionary<int, int>>();
				_state_ticks = br.Read<SDictionary<int, int>>();
			}

			if (GameData_Player.version_id < 199)
            {
				found_by_baseitem.Clear();
			}
            else
            {
				read_array = br.ReadArrayOf<int>(true);
				if (read_array == null)
					read_array = new int[0];
				found_by_baseitem = new HashSet<int>(read_array);
			}


			if (GameData_Player.version_id < 208)
			{
				battle_actors = actors.ToList();
				caterpillar = actors.ToList();
			}
			else
			{
				br.ReadList(ref battle_actors);
				br.ReadList(ref caterpillar);
				caterpillar_mode = br.ReadBoolean();
			}
			actors_no_reinf = battle_actors.ToArray();
		}

		/// <summary>
		/// Checks the same actors that supply battle items, per item_pool_for_battle_actor_ids.
		/// </summary>
		public bool party_has_usable_item_in_battle()
		{
			foreach (var it in item_pool_for_battle_actor_ids)
			{
				bool yes = GameLogic.actors[it].inventory.usableitem_owned();
				if (yes)
					return true;
			}
			return false;
		}


		/// <summary>
		/// With individual inventories only this party's battle actors supply items; otherwise
		/// other players' battle actors follow this party's own.
		/// </summary>
		public IEnumerable<int> item_pool_for_battle_actor_ids
		{
			get
			{
				if (GameLogic.options.individual_inventories_for_multiplayer)
					return battle_actors;
				else
					return battle_actors.Concat(GameLogic.parties.Where(p => p.player_index != player_index).SelectMany(p => p.battle_actors));
			}
		}

		/// <summary>
		/// Collects every equippable item from the item pool for actor_to_equip, returning an empty
		/// list for null. With add_shed_weapon_voice and something in equip slot 0, a new item
		/// built from DataBase.items[200] is appended as an extra entry.
		/// </summary>
		public List<Game_BaseItem> get_allowed_equip_for_actor(Game_Actor actor_to_equip, bool add_shed_weapon_voice = false)
		{

			var it_list = new List<Game_BaseItem>();
			if (actor_to_equip == null) return it_list;
			foreach (var it in item_pool_for_battle_actor_ids)
			{
				List<Game_BaseItem> i_list = GameLogic.actors[it].inventory.item_equip_list();
				var new_add = i_list.Where(x => actor_to_equip.equippable(x)).ToList();
				it_list.AddRange(new_add);
			}
			if (add_shed_weapon_voice && actor_to_equip.equips.ElementAt(0) != null && actor_to_equip.equips.ElementAt(0).@object != null)
				it_list.Add(new Game_BaseItem(DataBase.items[200]));
			return it_list;
		}

		/// <summary>
		/// First member with a free slot per check_free_slot(false), or null.
		/// </summary>
		public Game_Actor get_free_inventory_cell()
		{
			foreach (var actor in members)
			{
				if ((actor as Game_Actor).inventory.check_free_slot(false))
				{
					return (Game_Actor)actor;
				}
			}
			return null;
		}

		public Game_Actor get_free_inventory_cell_for_item(Game_BaseItem inv_id)
		{
			foreach (var actor in members)
			{
				if ((actor as Game_Actor).inventory.available_space_for(inv_id) > 0)
				{
					return (Game_Actor)actor;
				}
			}
			return null;
		}

		/// <summary>
		/// First member who can equip it and has room for it, or null.
		/// </summary>
		public Game_Actor get_free_equip_cell_for_equipitem(Game_BaseItem it)
		{
			foreach (var actor in members)
			{
				if (actor.equippable(it) && (actor as Game_Actor).available_space_for_equip(it))
				{
					return (Game_Actor)actor;
				}
			}
			return null;
		}


		/// <summary>
		/// Holds the preloaded composite bitmaps so the party keeps a reference to each one.
		/// </summary>
		List<Drawing.Bitmap> bitmaps = new List<Drawing.Bitmap>();
		/// <summary>
		/// Builds the composite character bitmap for every actor that has hair set, iterating by
		/// DataBase.actors length and skipping missing actors.
		/// </summary>
		public void preload_actor_graphics()
        {
			for (var i=0; i < DataBase.actors.Length; i++)
            {
				if (GameLogic.actors[i] != null && !String.IsNullOrEmpty(GameLogic.actors[i].actor.character_hairs))
                {
					var composite_name = new Game_Character.CompositeCharacterDefinition(GameLogic.actors[i]).GetCompositeName();
					var bitmap = Drawing.GraphicCache.composite_bitmap(composite_name);
					bitmaps.Add(bitmap);
				}
			}
        }

		/// <summary>
		/// True only when no living actor exists and at least one living actor is absent; a living
		/// actor still present returns false at once, and an all-dead party returns false.
		/// </summary>
		public bool all_escaped
		{
			get
			{
				bool result = false;
				foreach (var actor in all_members)
				{
					if (!actor.dead)
					{
						if (!actor.exist)
							result = true;
						else
							return false;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Maps a party tool tag to a keyboard key plus the first button bound to a command; other
		/// tags return null.
		/// </summary>
		public Input.CommandList commandListForPartyTool(int item_id)
		{
			switch (item_id)
			{
				case (int)ItemTags.slingshot:
					return new Input.CommandList { Microsoft.Xna.Framework.Input.Keys.B, (PELRILOR.Input.InputManager.input_mapping[Input.Command.B].buttons.FirstOrDefault()) };
				case (int)ItemTags.gun:
					return new Input.CommandList { Microsoft.Xna.Framework.Input.Keys.T, (PELRILOR.Input.InputManager.input_mapping[Input.Command.X].buttons.FirstOrDefault()) };
				case (int)ItemTags.drone:
					return new Input.CommandList { Microsoft.Xna.Framework.Input.Keys.M, (PELRILOR.Input.InputManager.input_mapping[Input.Command.Y].buttons.FirstOrDefault()) };
			}

			return null;
		}

		/// <summary>
		/// Snapshots _states before yielding, so erase_state or remove_state may run while callers
		/// iterate.
		/// </summary>
		public virtual IEnumerable<State> states
		{
			get
			{
				foreach(var stateid in _states.ToArray())
                {
					
					yield return DataBase.states[stateid];
                }
			}
		}

		internal virtual void add_param(int param_id, int value)
		{
			_param_plus[param_id] += value;
		}

		/// <summary>
		/// Party states are the only feature sources; the as cast yields null for anything else,
		/// which all_features skips.
		/// </summary>
		internal virtual IEnumerable<BaseItem> feature_objects
		{
			get
			{
				return states.Select(s => {
					return s as BaseItem;
				});
			}
		}
		internal virtual RList<BaseItem.Feature> all_features
		{
			get
			{
				RList<BaseItem.Feature> list = new RList<BaseItem.Feature>();
				foreach (BaseItem obj in feature_objects)
				{
					if (obj != null)
					{
						list.AddRange(obj.features);
					}
				}
				return list;
			}
		}
		internal virtual RList<BaseItem.Feature> features(FeatureCode code)
		{
			RList<BaseItem.Feature> list = new RList<BaseItem.Feature>();
			foreach (BaseItem.Feature ft in all_features)
			{
				if (ft.code == code)
				{
					list.Add(ft);
				}
			}
			return list;
		}
		internal virtual RList<BaseItem.Feature> features_with_id(FeatureCode code, int id)
		{
			RList<BaseItem.Feature> list = new RList<BaseItem.Feature>();
			foreach (BaseItem.Feature ft in all_features)
			{
				if (ft.code == code && ft.data_id == id)
				{
					list.Add(ft);
				}
			}
			return list;
		}
		/// <summary>
		/// Product of matching feature values, 1 when none match, so 0.5 and 0.8 give 0.4.
		/// </summary>
		internal virtual float features_pi(FeatureCode code, int id)
		{
			float value = 1.0f;
			foreach (BaseItem.Feature ft in features_with_id(code, id))
			{
				value *= ft.value;
			}
			return value;
		}
		/// <summary>
		/// Sum of matching values, 0 when none.
		/// </summary>
		internal virtual float features_sum(FeatureCode code, int id)
		{
			float value = 0.0f;
			foreach (BaseItem.Feature ft in features_with_id(code, id))
			{
				value += ft.value;
			}
			return value;
		}
		internal virtual RList<int> features_set(FeatureCode code)
		{
			RList<int> list = new RList<int>();
			foreach (BaseItem.Feature ft in features(code))
			{
				list.Add(ft.data_id);
			}
			return list;
		}
		/// <summary>
		/// Index 29 is used as stored; every other base value scales with the number of
		/// non-reinforcement actors, so a base of 100 with three actors gives 300.
		/// </summary>
		internal virtual int param_base(int param_id)
		{
			if (param_id == 29)
				return _param_base[param_id];
			else
				return _param_base[param_id] * actors_no_reinf.Length;
		}
		internal virtual int param_plus(int param_id)
		{
			return _param_plus[param_id];
		}
		/// <summary>
		/// Ids above 5 may drop to -999; id 0 has a floor of 1 and ids 1 to 5 a floor of 0.
		/// </summary>
		internal virtual int param_min(int param_id)
		{
			if (param_id > 5)
				return -999;
			return param_id == 0 ? 1 : 0;
		}
		internal virtual int param_max(int param_id)
		{
			if (param_id == 0)
				return 999999;  // MHP
									// Other than MHP
			return 9999;
		}
		internal virtual float param_rate(int param_id)
		{
			return 1;
		}
		internal virtual float param_add(int param_id)
		{
			return features_sum(FeatureCode.PARAM, param_id);
		}

		/// <summary>
		/// The setter refreshes survival only on an actual change; refresh_survival writes _hunger
		/// directly, so it does not re-enter the setter.
		/// </summary>
		public int hunger
		{
			get { return _hunger; }
			set {
				if (_hunger != value)
				{
					_hunger = value;
					refresh_survival();
				}
			}


		}


		/// <summary>
		/// Same change-only refresh as hunger.
		/// </summary>
		public int sleep
		{
			get { return _sleep; }
			set
			{ 
				if (_sleep != value)
				{
					_sleep = value;
					refresh_survival();
				}
			}

		}


		public int thirst
		{
			get { return _thirst; }
			set
			{ 
				if (_thirst != value)
				{
					_thirst = value;
					refresh_survival();
				}
			}

		}


		/// <summary>
		/// (base + plus + feature sum) times rate, then clamped: base 300, plus 20 and a feature
		/// sum of -50 give 270, inside -999..9999 for an id above 5.
		/// </summary>
		public virtual int param(int param_id)
		{
			
			float value = param_base(param_id) + param_plus(param_id);
			value += param_add(param_id);
			value *= param_rate(param_id);
			return (int)Math.Max(Math.Min(value, param_max(param_id)), param_min(param_id));
		}

		/// <summary>
		/// Survival recovery effects apply only in survival mode; any other effect code passes.
		/// </summary>
		internal bool item_effect_test(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			switch (effect.code)
			{
				case (EffectCode.RECOVER_HUNGER):
					if (!GameLogic.IsSurvivalMode)
						return false;
					//if item has no effect effect.value1 = effect.value2 = 0 leads to result=true
					return (hunger < mhunger ||  effect.value1 < 0f || effect.value2 < 0f);
				case (EffectCode.RECOVER_THIRST):
					if (!GameLogic.IsSurvivalMode)
						return false;
					return (thirst < mthirst ||  effect.value1 < 0f || effect.value2 < 0f);
				case (EffectCode.RECOVER_SLEEP):
					if (!GameLogic.IsSurvivalMode)
						return false;
					return (sleep < msleep ||  effect.value1 < 0f || effect.value2 < 0f);


			}
			return true;
		}


		/// <summary>
		/// Collects party state changes and regen amounts between displays; update,
		/// show_state_changes and get_action_result_to_visualize read it.
		/// </summary>
		private Game_ActionResult refreshResult = new Game_ActionResult();

		/// <summary>
		/// Does nothing outside survival mode. before_equip_change and after_equip_change bracket
		/// the state changes for each non-reinforcement actor. Each meter is clamped to 0..max and
		/// mapped to a tier: 0 gives the worst state, up to a third of max the middle one, up to
		/// two thirds the mild one, above that all three are removed. With mhunger 300, hunger 90
		/// is at most 100 and adds Starving. Lower tiers are not erased here; only STATE_OFFSET or
		/// STATE_REMOVE features in add_new_state do that.
		/// </summary>
		public void refresh_survival()
		{
			if (!GameLogic.IsSurvivalMode) return;

			for (int i = 0; i < actors_no_reinf.Length; i++)
			{
				GameLogic.actors[actors_no_reinf[i]].before_equip_change();
			}

			var base_value = mhunger;
			_hunger = Mathf.Clamp(_hunger, 0, base_value);
			if (_hunger == 0)
			{
				add_state((int)States.Famished);
			}
			else if (_hunger <= base_value / 3)
			{
				add_state((int)States.Starving);
			}
			else if (_hunger <= base_value * 2 / 3)
			{
				add_state((int)States.Hungry);
			}
			else
			{
				// remove_states calls refresh_survival again when it erases something; that second
				// pass lands in the same branch with nothing left to erase, so the recursion
				// stops.
				remove_states((int)States.Hungry, (int)States.Starving, (int)States.Famished);
			}

			base_value = mthirst;
			_thirst = Mathf.Clamp(_thirst, 0, mthirst);
			if (_thirst == 0)
			{
				add_state((int)States.Dehydrated);
			}
			else if (_thirst <= base_value / 3)
			{
				add_state((int)States.Parched);
			}
			else if (_thirst <= base_value * 2 / 3)
			{
				add_state((int)States.Thirsty);
			}
			else
			{
				remove_states((int)States.Thirsty, (int)States.Parched, (int)States.Dehydrated);
			}


			base_value = msleep;
			_sleep = Mathf.Clamp(_sleep, 0, msleep);
			if (_sleep == 0)
			{
				add_state((int)States.Insomniac);
			}
			else if (_sleep <= base_value / 3)
			{
				add_state((int)States.Tired);
			}
			else if (_sleep <= base_value * 2 / 3)
			{
				add_state((int)States.Sleepy);
			}
			else
			{
				remove_states((int)States.Sleepy, (int)States.Tired, (int)States.Insomniac);
			}

			for (int i = 0; i < actors_no_reinf.Length; i++)
			{
				GameLogic.actors[actors_no_reinf[i]].after_equip_change();
			}

			survival_stats_dirty = true;
		}


		/// <summary>
		/// Adds the heating zone's delta at the player's position to the given temperature before
		/// each battle actor checks it.
		/// </summary>
		internal void refresh_survival_temps(int new_temp)
		{
			var temp_client = new_temp + GameLogic.map.heating_zone.delta_t_from_xy(player.x, player.y);

			foreach (var actorBattleId in battle_actors)
			{
				var actor = GameLogic.actors[actorBattleId];
				actor.check_temperature(temp_client);
			}
		}

		/// <summary>
		/// Erases each listed state that is present, records it once in removed_states and, if any
		/// went, reruns refresh_survival.
		/// </summary>
		internal void remove_states(params int[] values)
		{
			bool something_removed = false;
			foreach (var state_id in values)
				if (state(state_id))
				{
					erase_state(state_id);
					refreshResult.removed_states = refreshResult.removed_states.push(state_id).uniq;
					something_removed = true;
					survival_states_dirty = true;
				}
			if (something_removed)
			{
				refresh_survival();
			}

		}

		/// <summary>
		/// Unlike remove_states this does not rerun refresh_survival.
		/// </summary>
		internal void remove_state(int state_id)
		{
			if (state(state_id))
			{
				erase_state(state_id);
				refreshResult.removed_states = refreshResult.removed_states.push(state_id).uniq;
			}
		}

		/// <summary>
		/// Only a state not yet held is added; its counters are reset and it is recorded for
		/// display unless it is the normal state.
		/// </summary>
		internal void add_state(int state_id)
		{
			if (!state(state_id))
			{
				add_new_state(state_id);
				reset_state_counts(state_id);
				if (state_id != (int)State.defaults.IDS.NormalStateIndex)
				{
					refreshResult.added_states = refreshResult.added_states.push(state_id).uniq;
				}
			}
		}

		/// <summary>
		/// If held states offset the new one, those are erased and the new one is not added;
		/// otherwise the states it removes are erased and it is appended. The list is then resorted
		/// by priority.
		/// </summary>
		public void add_new_state(int state_id)
		{
			List<int> state_offsetted = state_offset_by(state_id);

			if (state_offsetted.Count() > 0)
			{
				foreach (var old_stid in state_offsetted)
				{
					erase_state(old_stid);
				}
			}
			else
			{
				List<int> state_removed = states_removed_by(state_id);
				foreach (var rem_stid in state_removed)
				{
					erase_state(rem_stid);
				}
				_states.Add(state_id);
			}

			sort_states();
			survival_states_dirty = true;
		}

		internal virtual void clear_states()
		{
			_states = new RList<int>();

			_state_turns = new SDictionary<int, int>();
			_state_ticks = new SDictionary<int, int>();
		}

		/// <summary>
		/// Turns are min_turns plus GM.rand(variance) with variance = 1 + max(max_turns -
		/// min_turns, 0), so min 2 and max 5 give variance 4. Strike-removable states also get
		/// count_by_strike under state_id + 100, and ticks restart at ticks_to_remove.
		/// </summary>
		internal virtual void reset_state_counts(int state_id)
		{
			State state = DataBase.states[state_id];
			int variance = 1 + Math.Max(state.max_turns - state.min_turns, 0);
			if (state.remove_by_strike)
				_state_turns[state_id + 100] = state.count_by_strike;
			_state_turns[state_id] = state.min_turns + GM.rand(variance);
			_state_ticks[state_id] = state.ticks_to_remove;

		}

		/// <summary>
		/// Counts down the positive turn counters of states with this removal timing, flagging
		/// states dirty.
		/// </summary>
		internal virtual void update_state_turns(AutoRemovalTiming timing)
		{

			foreach (var state in states)
			{
				if (_state_turns[state.id] > 0 && state.auto_removal_timing == timing)
				{
					_state_turns[state.id] -= 1;
					survival_states_dirty = true;
				}
			}
		}

		/// <summary>
		/// For tick-removed states, a positive count drops by one and a count at 0 removes the
		/// state, so a state with 1 tick left goes on this step.
		/// </summary>
		public void update_state_steps(State state)
		{
			if (state.remove_by_ticks)
			{
				if (_state_ticks[state.id] > 0)
				{
					_state_ticks[state.id] -= 1;
					survival_states_dirty = true;
				}
				if (_state_ticks[state.id] == 0)
				{
					remove_state(state.id);
				}
			}
		}


		/// <summary>
		/// Clears the state's turn and tick entries along with the id.
		/// </summary>
		internal virtual void erase_state(int state_id)
		{
			_states.Remove(state_id);
			_state_turns.Remove(state_id);
			_state_ticks.Remove(state_id);
			survival_states_dirty = true;
		}
		internal virtual bool state(int state_id)
		{
			return _states.Contains(state_id);
		}

		internal virtual bool state_resist(int state_id)
		{
			return state_resist_set.Contains(state_id);
		}
		internal virtual List<int> state_offset_by(int state_id)
		{
			return states.Where(x => x.features.Any(f => f.code == FeatureCode.STATE_OFFSET && f.data_id == state_id)).Select(x => x.id).ToList();
		}
		internal virtual List<int> states_removed_by(int state_id)
		{
			return DataBase.states[state_id].features.Where(x => x.code == FeatureCode.STATE_REMOVE).Select(x => x.data_id).ToList();
		}

		internal virtual RList<int> state_resist_set
		{
			get
			{
				return features_set(FeatureCode.STATE_RESIST);
			}
		}

		/// <summary>
		/// Ascending spriority.
		/// </summary>
		internal virtual void sort_states()
		{
			_states.Sort((int a, int b) =>
			DataBase.states[a].spriority.CompareTo(DataBase.states[b].spriority));
		}

		/// <summary>
		/// 0 when the state has no tick entry.
		/// </summary>
		public int state_steps(int state_id)
		{
			int value = 0;
			_state_ticks.TryGetValue(state_id, out value);
			return value;
		}

		/// <summary>
		/// Counts down first, then removes states of this timing whose turns reached 0, so a state
		/// with 1 turn left is removed on this call.
		/// </summary>
		internal virtual void remove_states_auto(AutoRemovalTiming timing)
		{
			update_state_turns(timing);

			foreach (var state in states)
			{
				if (_state_turns[state.id] == 0 && state.auto_removal_timing == timing)
				{
					remove_state(state.id);
				}
			}
		}

		/// <summary>
		/// Item id of the first battle actor match, 0 when none.
		/// </summary>
		internal int first_item_with_tag(int tag)
		{
			for (int i = 0; i < battle_actors.Count; i++)
			{
				int itId = GameLogic.actors[battle_actors[i]].inventory.first_item_with_tag(tag);
				if (itId != 0)
					return itId;
			}
			return 0;
		}

		/// <summary>
		/// Same water and swimming refresh as after_order_changed, without the order work.
		/// </summary>
		public void refresh_water()
		{
			player.update_basic();
			player.check_water();
			player.on_swimming_changed();
			foreach (var follower in player.followers)
			{
				follower.update();
				follower.check_water();
				follower.on_swimming_changed();
			}
		}

		public int mhunger { get { return param((int)CharParams.id.MHUNGER); } }
		public int mthirst { get { return param((int)CharParams.id.MTHIRST); } }
		public int msleep { get { return param((int)CharParams.id.MSLEEP); } }

		/// <summary>
		/// Goes through the property setters so a change triggers refresh_survival; other param ids
		/// are ignored.
		/// </summary>
		internal void heal_param(int param_id, int value)
		{
			switch (param_id)
			{
				case (int)CharParams.id.HUNGER:
					hunger = hunger + value;
					break;
				case (int)CharParams.id.THIRST:
					thirst = thirst + value;
					break;
				case (int)CharParams.id.SLEEP:
					sleep = sleep + value;
					break;
			}
		}

		public bool survival_stats_dirty = true;
		/// <summary>
		/// Set whenever states are added, erased or their counters change; increase_state_steps
		/// shows changes while it is set.
		/// </summary>
		public bool survival_states_dirty = true;

		/// <summary>
		/// Yields icons only for added or removed states marked is_party_state, then any negative
		/// hunger, thirst or sleep damage as regen entries.
		/// </summary>
		public override IEnumerable<Game_Battler.ActionResultTuple> get_action_result_to_visualize()
		{
			if (refreshResult.added_states.Count > 0)
			{
				foreach (var state_id in refreshResult.added_states)
				{
					if (DataBase.states[state_id].is_party_state)
						yield return new Game_Battler.ActionResultTuple(DataBase.states[state_id].icon_index, MessDamageType.State_Add, false);
				}
			}
			if (refreshResult.removed_states.Count > 0)
			{
				foreach (var state_id in refreshResult.removed_states)
				{
					if (DataBase.states[state_id].is_party_state)
						yield return new Game_Battler.ActionResultTuple(DataBase.states[state_id].icon_index, MessDamageType.State_Removal, false);
				}
			}
			if (refreshResult.hunger_damage < 0)
				yield return new Game_Battler.ActionResultTuple(refreshResult.hunger_damage, MessDamageType.Hunger_Regen, refreshResult.critical);
			if (refreshResult.thirst_damage < 0)
				yield return new Game_Battler.ActionResultTuple(refreshResult.thirst_damage, MessDamageType.Thirst_Regen, refreshResult.critical);
			if (refreshResult.sleep_damage < 0)
				yield return new Game_Battler.ActionResultTuple(refreshResult.sleep_damage, MessDamageType.Sleep_Regen, refreshResult.critical);
		}


		/// <summary>
		/// Recorded damage drops by a tenth of the recovery before the hunger setter clamps and
		/// refreshes: recovering 35 subtracts 3 from hunger_damage. The recorded figure uses the
		/// requested amount, not what the clamp allowed.
		/// </summary>
		internal void item_effect_recover_hunger(Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result)
		{
			int value = item_effect_recover_hunger_value(user, item, effect, result);
			refreshResult.hunger_damage -= value / 10;

			hunger += value;
		}


		internal void item_effect_recover_thirst(Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result)
		{
			int value = item_effect_recover_thirst_value(user, item, effect, result);
			refreshResult.thirst_damage -= value / 10;
			thirst += value;
		}

		internal void item_effect_recover_sleep(Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result)
		{

			int value = item_effect_recover_sleep_value(user, item, effect, result);

			refreshResult.sleep_damage -= value / 10;
			sleep += value;
		}

		/// <summary>
		/// max * value1 + value2, truncated: mhunger 300, value1 0.1 and value2 5 give 35. Any
		/// nonzero result, negative included, marks the action a success.
		/// </summary>
		private int item_effect_recover_hunger_value(Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result)
		{
			float value = mhunger * effect.value1 + effect.value2;
			int value_i = (int)value;
			if (value_i != 0) result.success = true;
			return value_i;
		}

		/// <summary>
		/// Same formula with mthirst.
		/// </summary>
		private int item_effect_recover_thirst_value(Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result)
		{
			int value = (int)(mthirst * effect.value1 + effect.value2);
			if (value != 0) result.success = true;
			return value;
		}

		/// <summary>
		/// Same formula with msleep.
		/// </summary>
		private int item_effect_recover_sleep_value(Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result)
		{
			int value = (int)(msleep * effect.value1 + effect.value2);
			if (value != 0) result.success = true;
			return value;
		}

		/// <summary>
		/// Removes party states with ids from States.Hungry through 81, then lets each
		/// non-reinforcement actor clear its own, ORing their reports into survival_states_dirty.
		/// </summary>
		public void clear_suvival_states()
        {
			bool b = true;
			foreach (var st in states.ToList())
			{
				if (st != null && st.id >= (int)States.Hungry && st.id <= 81)
                {
					remove_state(st.id);
					survival_states_dirty |= b;
				}
			}
			foreach (var actId in actors_no_reinf)
            {
				var actor = GameLogic.actors[actId];
				if (actor != null)
                {
					survival_states_dirty |= actor.clear_suvival_states();
				}
			}
        }
	}
}
