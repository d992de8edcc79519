/*
 * Runs one enemy in battle, built from a database enemy record and optionally from the map
 * character it came from. The constructor copies name and graphics, fills HP/MP and seeds
 * per-action cooldowns and, in classic mode, SP and MP pools taken from pool actions. Each turn,
 * make_actions filters the record's actions through conditions_met and skill checks, then draws
 * one per action slot, weighted by rating. Cooldowns and pools are shared state: on_turn_end ticks
 * and refills them, pay_special_action_cost spends them, and execute_damage adds negative damage
 * results to them. make_drop_items reads the drop list as a small script of If/Else/End blocks,
 * with command_skip jumping over branches that are not taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
	public class Game_Enemy : Game_Battler, IBinarizable
	{
		/// <summary>
		/// Pool fields stay -1 unless a classic-mode pool action sets them; damage_test,
		/// execute_damage and on_turn_end treat a negative pool as absent. The r field is added
		/// each turn and m is the upper clamp.
		/// </summary>
		private int classic_pool_sp = -1;
		private int classic_pool_spr = -1;
		private int classic_pool_spm;
		private int classic_pool_mp = -1;
		private int classic_pool_mpr = -1;
		private int classic_pool_mpm;
		/// <summary>
		/// Keyed by the action object itself. A value starts at condition_params[0], drops by
		/// condition_params[2] at each turn end and is reset to condition_params[1] when the action
		/// is paid for; the action is usable at zero or below.
		/// </summary>
		private Dictionary<Rpg.Enemy.Action, int> action_cooldown = new Dictionary<Rpg.Enemy.Action, int>();
		
		/// <summary>
		/// Summed per battler by apply_hate, cleared at battle start and returned as the target
		/// rating.
		/// </summary>
		public Dictionary<Game_Battler, float> hate;
		
		internal int enemy_id;
		internal string original_name;
		/// <summary>
		/// Appended to the displayed name only while plural is true.
		/// </summary>
		internal string letter;
		internal bool plural;
		private int _index;
		public bool start_auto;
		public int start_x;
		public int start_y;
		public bool transformed;
		
		/// <summary>
		/// True when graphics were copied from original_character rather than from the enemy
		/// record.
		/// </summary>
		public bool character_index_locked = false;
		public int character_direction_override;
		public int character_pattern_override;
		public Game_Character original_character = null;
		
		/// <summary>
		/// At battle start, these states are skipped unless GameLogic.IsDemo is set.
		/// </summary>
		private int[] demo_state_ids = { 96, 97, 98, 99 };
		
		/// <summary>
		/// Only creates hate; the id, names and index keep their defaults until set elsewhere.
		/// </summary>
		public Game_Enemy() 
		{
			hate = new Dictionary<Game_Battler, float>();
			
		}

		public override int index
		{
			get
			{
				return _index;
			}
		}


		public override void perform_death_effect()
		{
			perform_collapse_effect();
		}
		
		
		public Game_Enemy(int player_index, int index, int enemy_id, Game_Character original_character = null)
		{
			this.player_index = player_index;
			this._index = index;
			// Set before anything else, because enemy, used by setup_graphics, reads
			// DataBase.enemies[enemy_id].
			this.enemy_id = enemy_id;

			Rpg.Enemy data = DataBase.enemies[enemy_id];
			original_name = data.name;
			letter = "";
			plural = false;

			this.original_character = original_character;
			setup_graphics();
				
			hp = mhp;
			mp = mmp;
			
			hate = new Dictionary<Game_Battler, float>();
			if (data.actions != null)
			{
				foreach (Rpg.Enemy.Action action in data.actions)
				{
					if (action == null)
						continue;
					//on a cooldown condition, store the initial value
					if (action.condition_type == 
					    Rpg.Enemy.Action.Type.Cooldown)
					{
						// The first condition parameter is the starting cooldown, so a nonzero
						// value keeps the action locked for the opening turns.
						action_cooldown[action] = action.condition_params[0];
					}
				}

				if (GameLogic.IsClassicMode)
				{
					// Only the first pool action of each kind is read; its parameters are the
					// start value, the per-turn refill and the cap.
					var pool_sp = data.actions.FirstOrDefault( x => x != null && x.condition_type == Rpg.Enemy.Action.Type.ClassicPoolSP);
					if (pool_sp != null)
					{
						classic_pool_sp = pool_sp.condition_params[0];
						classic_pool_spr = pool_sp.condition_params[1];
						classic_pool_spm = pool_sp.condition_params[2];
					}
					var pool_mp = data.actions.FirstOrDefault(x => x != null && x.condition_type == Rpg.Enemy.Action.Type.ClassicPoolMP);
					if (pool_mp != null)
					{
						classic_pool_mp = pool_mp.condition_params[0];
						classic_pool_mpr = pool_mp.condition_params[1];
						classic_pool_mpm = pool_mp.condition_params[2];						
					}
				}
			}
		}
		
		/// <summary>
		/// Graphics come from original_character when the record asks for the battle event's
		/// graphic, or in the editor when the record has no character name. Otherwise they come
		/// from the record, and an idle index of 0 falls back to 1.
		/// </summary>
		void setup_graphics()
		{		
			bool from_template = GameLogic.map.is_editor
				&& string.IsNullOrEmpty(enemy.character_name) 
				&& original_character != null;
				
			if (enemy.use_battleevent_graphic || from_template) 
			{
				character_name = original_character.character_name;
				character_index = original_character.character_index;
				character_direction_override = original_character.direction;
				character_pattern_override = original_character.pattern;
				
				character_index_locked = true;
			} else {
				character_name = enemy.character_name;
				character_index = enemy.character_index;
				
				if (enemy.character_index != 0)
					idle_character_index = enemy.character_index;
				else
					idle_character_index = 1;

				character_index_locked = false;
			}

			// features reads feature_objects, which includes the enemy record, so a record with
			// particle or lighting features marks them for rebuilding.
			if (features(FeatureCode.PARTICLES).Count > 0)
				particles_dirty = true;
			if (features(FeatureCode.LIGHTING).Count > 0)
				lighting_dirty = true;
		}
		
		internal override void on_battle_start()
		{
			base.on_battle_start();
			hate.Clear();
		}

		public event Action on_battler_death;

		public override void die()
		{
			// The early return makes the death event fire once per death, even if die is called
			// again.
			if (dead) return;
			base.die();

			// The handler is copied to a local so an unsubscribe between the null check and the
			// call cannot leave a null delegate.
			var handler = on_battler_death;
			if (handler != null)
				handler();
		}

		
		public override Game_Unit friends_unit
		{
			get { return GameLogic.troops[player_index]; }
		}
		public override Game_Unit opponents_unit
		{
			get { return friends_unit.opponents_unit; }
		}

		public override Rpg.Enemy enemy
		{
			get { return DataBase.enemies[enemy_id]; }
		}

		internal override IEnumerable<BaseItem> feature_objects
		{
			get
			{
				// Adds the enemy record itself as a feature source after those from the base
				// class.
				return base.feature_objects.Concat(new List<BaseItem>() { enemy });
			}
		}

		public override string name
		{
			// For example, original_name "Slime" with letter "B" and plural set gives "SlimeB".
			get { return plural ? original_name + letter : original_name; }
		}

		internal override int param_base(int param_id)
		{
			return enemy.@params[param_id];
		}

		public int exp { get { return enemy.exp; } }
		internal int gold { get { return enemy.gold; } }
		
		internal int drop_item_rate
		{
			// Doubles the drop roll: a 30% item is then kept when the roll is below 0.6.
			get { return (opponents_unit as Game_Party).drop_item_double ? 2 : 1; }
		}
		/// <summary>
		/// With genemy null, no roll is made and condition checks run only for sets 0 and 3; other
		/// conditions count as failed. state is a stack with +10 for a taken branch and -10 for a
		/// skipped one, and only End pops it. Example: [IfSwitch (false), Item A, Else, Item B,
		/// End] skips to just before the Else, which runs because the top is -10, so only B is
		/// returned.
		/// </summary>
		public static RList<int[]> make_drop_items(int player_index, Game_Enemy genemy, Rpg.Enemy enemy)
		{
			RList<int[]> ret = new RList<int[]>();
			
			int depth = 0;
			List<int> state = new List<int>();
			
			bool make_probability = genemy == null;
			int event_id = 0;
            int rate = 1;
			if (!make_probability)
			{
				event_id = (genemy.friends_unit as Game_Troop).event_id;
				rate = genemy.drop_item_rate;
				
			}
			
			for (int i = 0; i < enemy.drop_items.Length; i++)
			{
				var item = enemy.drop_items[i];
				
				switch (item.kind) 
				{
					case Rpg.Enemy.Drop_item.Type.Item:
					case Rpg.Enemy.Drop_item.Type.Armor:
					case Rpg.Enemy.Drop_item.Type.Weapon:
					{
						// The item is kept when GM.rand() is below percent_chance / 100 × rate; in
						// probability mode every item entry is listed.
						if (!make_probability 
						    && !(GM.rand() < (item.percent_chance / 100f) * rate)) 
						    {
						    	continue;
						    }
						
						ret.Add(new int[] {
							(int)item.kind,
							item.data_id,
							item.amount
						});

					}
					// continue skips the stack pop below, which only End reaches.
					continue;
					
					
					case Rpg.Enemy.Drop_item.Type.IfSwitch:
					{
						// Parameter 0 selects the switch set, parameter 1 the switch and parameter
						// 2 the wanted value (above zero means on).
						bool target_value = item.get_parameter(2) > 0;
						
						int stype = item.get_parameter(0);
						
						bool skip_state = true;
						if (!make_probability || stype == 0 || stype == 3) 
						{
							var switches = GameLogic.get_switch_set(genemy, 
								stype,
								event_id,
								GameLogic.map.map_id,
								GameLogic.island.island_id,
								player_index);							
							skip_state = switches[item.get_parameter(1)] != target_value;
						} 
						
						
						if (skip_state)
						{
							// command_skip leaves i one before the Else or End that closes this
							// If, so the loop's increment lands on it next.
							command_skip(enemy.drop_items, ref depth, ref i);
							state.Add(-10);
						} else {
							state.Add(10);
						}
						
					}
					continue;
					
					case Rpg.Enemy.Drop_item.Type.IfVariable:
					{
						int target_value = item.get_parameter(2);
						int stype = item.get_parameter(0);
						bool skip_state = true;
						if (!make_probability || stype == 0 || stype == 3) 
						{
							var switches = GameLogic.get_variable_set(stype, 
								event_id,
								GameLogic.map.map_id,
								GameLogic.island.island_id,
								player_index);
							
							// The branch is taken when the variable is at least parameter 2; for
							// example, a variable of 4 against 5 skips it.
							skip_state = switches[item.get_parameter(1)] < target_value;
						} 
						
						
						if (skip_state)
						{
							command_skip(enemy.drop_items, ref depth, ref i);
							state.Add(-10);
						} else {
							state.Add(10);
						}						

						
					}
					continue;
					case Rpg.Enemy.Drop_item.Type.Else:
					{
						// An Else after a skipped If, or with no open If, does nothing, so the
						// entries after it run.
						if (state.Count == 0 || state.Last() < 0)
						{
							continue;
						}

						// The If branch ran, so the Else body is skipped: step past the Else and
						// start at depth 1, so command_skip stops just before the matching End,
						// which then pops the stack.
						i++;
						depth++;
						command_skip(enemy.drop_items, ref depth, ref i);
					}
					continue;
					
					
						
					
					
					// Only End falls through to the pop after the switch; entries of unknown kinds
					// are ignored.
					case Rpg.Enemy.Drop_item.Type.End:break;
					default: continue;
				}
				state.RemoveAt(state.Count - 1);
			}
			
			return ret;
		}
		
		
		/// <summary>
		/// Walks forward while counting nesting: each If adds one, End subtracts one, and Else
		/// subtracts one only at depth 1. When depth reaches zero, i steps back one so the caller's
		/// increment lands on the closing entry. If the list ends first, i is left at Length.
		/// </summary>
		private static void command_skip(
			Rpg.Enemy.Drop_item[] drop_items,
			ref int depth,
			ref int i)
		{
			while (i < drop_items.Length)
			{
				var type = drop_items[i].kind;
				
				if (type == Rpg.Enemy.Drop_item.Type.IfSwitch) {
					depth++;
				} else if (type == Rpg.Enemy.Drop_item.Type.IfVariable) {
					depth++;
				} else 	if (type == Rpg.Enemy.Drop_item.Type.Else && depth == 1) {
					// Else lowers depth like End only at the skipped branch's own level, so
					// skipping an If body stops at its Else, which then runs.
					depth--;	
				} else if (type == Rpg.Enemy.Drop_item.Type.End) {
					depth--;
				}
					
				if (depth <= 0)
				{
					i--;
					return;
				}
				i++;
			}
		}
		
		public override int screen_z { get { return 100; } }
		public override void perform_damage_effect()
		{
			// The damage sound plays only while the blink effect is active.
			if (sprite_effect_type != SpriteEffectType.blink)return;	
			Sound.play_enemy_damage();
		}
		
		public override void perform_collapse_effect()
		{
			// Any other collapse_type leaves the sprite effect and sound unchanged.
			switch (collapse_type)
			{
				case 0:
					sprite_effect_type = SpriteEffectType.collapse;
					Sound.play_enemy_collapse();
				break;
				case 1:
					sprite_effect_type = SpriteEffectType.boss_collapse;
					Sound.play_boss_collapse1();
				break;
				case 2:
					sprite_effect_type = SpriteEffectType.instant_collapse;
				break;
			}
		}
		
		public void transform(int enemy_id)
		{
			this.enemy_id = enemy_id;
			// The letter and plural flag are reset only when the new record's name differs, so a
			// same-named transform keeps its "B" suffix.
			if (enemy.name != original_name) {
				original_name = enemy.name;
				letter = "";
				plural = false;
			}

			
			setup_graphics();
			
			apply_battlestart_states();
			refresh();
			transformed = true;
			
			// Action slots are rolled again at once, so the new record's action list takes effect
			// this turn.
			if (actions.Count > 0)
				make_actions();
		}
		
		/// <summary>
		/// Condition types not listed here, and Level, always pass.
		/// </summary>
		internal bool conditions_met(Rpg.Enemy.Action action)
		{
			switch (action.condition_type)
			{
				case Rpg.Enemy.Action.Type.Turn:
					return conditions_met_turns
						(action.condition_params[0],
						 action.condition_params[1]);
				case Rpg.Enemy.Action.Type.HP:
					return condition_met_hp(action);
				case Rpg.Enemy.Action.Type.SP:
					return condition_met_sp(action);		
				case Rpg.Enemy.Action.Type.MP:
					return condition_met_mp(action);						
				case Rpg.Enemy.Action.Type.State:
					return condition_met_state(action);
				case Rpg.Enemy.Action.Type.Level:
					return condition_met_party_level(action);
				
				case Rpg.Enemy.Action.Type.Switch:
					var party = opponents_unit as Game_Party;
					return condition_met_switch(party.player_index, action);

				case Rpg.Enemy.Action.Type.Variable:
					var vparty = opponents_unit as Game_Party;
					return condition_met_variable(vparty.player_index, action);
				
				case Rpg.Enemy.Action.Type.Cooldown:
					var cparty = opponents_unit as Game_Party;
					return condition_met_cooldown(cparty.player_index, action);
				
				case Rpg.Enemy.Action.Type.ClassicPoolSP:
					var pcparty = opponents_unit as Game_Party;
					return condition_met_pool_sp(pcparty.player_index, action);
	
				case Rpg.Enemy.Action.Type.ClassicPoolMP:
					var pc2party = opponents_unit as Game_Party;
					return condition_met_pool_mp(pc2party.player_index, action);

				default: return true;
			}
		}
		
		private bool condition_met_cooldown(int player_index, Rpg.Enemy.Action action)
		{
			int cd = 0;
			// An action that is missing from the map reads as 0 and counts as ready.
			action_cooldown.TryGetValue(action, out cd);
			return cd <= 0;
		}
		
		private bool condition_met_pool_sp(int player_index, Rpg.Enemy.Action action)
		{
			// The action needs the pool strictly above its second parameter, while
			// pay_special_action_cost takes the fourth parameter; the payment stops at zero.
			return (classic_pool_sp > action.condition_params[1]);
		}
		
		/// <summary>
		/// Same rule as the SP pool: the pool must be strictly above the second parameter.
		/// </summary>
		private bool condition_met_pool_mp(int player_index, Rpg.Enemy.Action action)
		{
			return (classic_pool_mp > action.condition_params[1]);
		}
		
		internal override float get_target_rating(Game_Battler x)
		{
			float val = 0;
			
			// A battler that has never added hate rates 0.
			hate.TryGetValue(x, out val);
			
			return val;
		}
		
		public override void apply_hate(Game_Battler user, float value)
		{
			if (user == null) return;
			
			float current = 0f;
			hate.TryGetValue(user, out current);
			
			// Values are summed, so a negative value lowers existing hate.
			hate[user] = current + value;
		}
		
		/// <summary>
		/// With a zero step, the action fires only on turn param1. Otherwise it fires on param1 and
		/// every step after that; for example, 2 and 3 give turns 2, 5, 8.
		/// </summary>
		private bool conditions_met_turns(float param1, float param2)
		{
			int n = GameLogic.troops[player_index].turn_count;
			if (param2 == 0) 
			{
				return n == param1;
			}
			return n > 0 && n >= param1 && n % param2 == param1 % param2;
		}
		
	
		/// <summary>
		/// Parameter 0 selects the set and parameter 1 the switch, which must be on; a missing set
		/// fails the condition.
		/// </summary>
		private bool condition_met_switch(int pindex, Rpg.Enemy.Action action)
		{
			Game_Switches switches = get_switches(action.condition_params[0]);
			if (switches == null)
				return false;
			int n = action.condition_params[1];
			if (!switches[n]) 
				return false;
			return true;
		}
		
		/// <summary>
		/// Parameter 0 is the set, 1 the variable, 2 the comparison (0 is ==, 1 is &gt;=, 2 is
		/// &lt;=, 3 is &gt;, 4 is &lt;, 5 is !=) and 3 the operand; any other comparison passes.
		/// </summary>
		private bool condition_met_variable(int pindex, Rpg.Enemy.Action action)
		{
			var variables = get_variables(action.condition_params[0]);
			if (variables == null)
				return false;

			int n = variables[action.condition_params[1]];
			int n2 = action.condition_params[3];
			switch (action.condition_params[2]) 
			{
				case 0: 
					return n == n2;
				case 1:	
					return n >= n2;
				case 2: 
					return n <= n2;
				case 3:	
					return n > n2;
				case 4:	
					return n < n2;
				case 5:	
					return n != n2;
			}
			return true;
		}
		
		/// <summary>
		/// 0 is global, 1 the island and 3 this enemy's party. Any other type uses the originating
		/// Game_Event's own variables, created on first use, or null if the enemy did not come from
		/// an event.
		/// </summary>
		private Game_Variables get_variables(int type)
		{
			switch (type)
			{
				case 0: return GameLogic.variables;
				case 1: return GameLogic.island.variables;
				case 3: return GameLogic.parties[player_index].variables;
				default:
				if (original_character == null)
					return null;
				

				var evt = original_character as Game_Event;
				if (evt == null)
					return null;
		
				if (evt.variables == null)
					evt.init_variables();

				return evt.variables;
			}	
		}
		
		private Game_Switches get_switches(int stype)
		{
			switch (stype)
			{
				case 0: return GameLogic.switches;
				case 1: return GameLogic.island.switches;
				case 3: return GameLogic.parties[player_index].switches;
				default:
				if (original_character == null)
					return null;
				

				var evt = original_character as Game_Event;
				if (evt == null)
					return null;
		
				if (evt.switches == null)
					evt.init_switches();

				return evt.switches;
			}	
		}
		
		private static bool condition_met_party_level(Rpg.Enemy.Action action)
		{
			return true;
		}
		
		private bool condition_met_state(Rpg.Enemy.Action action)
		{
			if (!state(action.condition_params[0])) {
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// HP as a percent of max, with inclusive bounds: 30 of 120 is 25, which passes the range
		/// 20 to 50.
		/// </summary>
		private bool condition_met_hp(Rpg.Enemy.Action action)
		{
			double n = (double)this.hp * 100 / mhp;
			
			if (n < action.condition_params[0]) {
				return false;
			}
			if (n > action.condition_params[1]) {
				return false;
			}
			return true;
		}
		
		private bool condition_met_sp(Rpg.Enemy.Action action)
		{
			double n = (double)this.sp * 100 / this.msp;
			
			if (n < action.condition_params[0]) {
				return false;
			}
			if (n > action.condition_params[1]) {
				return false;
			}
			return true;
		}
		
		private bool condition_met_mp(Rpg.Enemy.Action action)
		{
			double n = (double)this.mp * 100 / mmp;
			
			if (n < action.condition_params[0]) {
				return false;
			}
			if (n > action.condition_params[1]) {
				return false;
			}
			return true;
		}
		
		internal void set_player_index(int new_player_index)
		{
			player_index = new_player_index;
		}
		
		internal bool action_valid(Rpg.Enemy.Action action)
		{
			return conditions_met(action) && 
				skill_conditions_met(DataBase.skills[action.skill_id]);
		}
		
		/// <summary>
		/// Each action's weight is its rating minus rating_zero, and weights are laid end to end in
		/// list order. A random value below the total picks the action whose slice contains it; for
		/// example, with weights 3, 2 and 1, values below 3 pick the first. A total of zero or less
		/// returns null.
		/// </summary>
		internal Rpg.Enemy.Action select_enemy_action
			(IEnumerable<Rpg.Enemy.Action> action_list, int rating_zero)
		{
			int n = 0;
			
			foreach (var rpg_action in action_list)
			{
				n += rpg_action.rating - rating_zero;
			}


			int total_ratings = n;
			if (total_ratings <= 0) {
				return null;
			}
			
			
			float random_value = GM.rand(total_ratings);
			foreach (var rpg_action in action_list)
			{
				if (random_value < (rpg_action.rating - rating_zero))
				{
					return rpg_action;
				}
				random_value -= rpg_action.rating - rating_zero;
			}

			return null;
		}
		
		public override void make_actions()
		{
			// this.actions holds the action slots; the local actions below holds the record's
			// candidate actions.
			base.make_actions();
			//check if the enemy has actions to make
			if (this.actions.Count == 0)
			{
				return;
			}
			
			//check if the enemy has actions that the enemy can perform
			//ie ones with valid conditions and such
			var actions = (from a in enemy.actions 
			               where a != null && action_valid(a) select a);
			
			if (actions.Count() == 0)
			{
				return;
			}
			
			//calculate the minimum score
			int max_rating = actions.Max(a => a.rating);
			// Only ratings within two of the best survive; for example, a best of 9 keeps 7, 8 and
			// 9, with weights 1, 2 and 3.
			int rating_zero = max_rating - 3;
			
			//remove all actions that have the minimum score or lower
			actions = actions.Where(a => a.rating > rating_zero);
			
			// Each slot is drawn independently, so two slots can get the same action.
			foreach (var action in this.actions)
			{
				//pick an action
                var rpg_action = select_enemy_action(actions, rating_zero);
				action.set_enemy_action(rpg_action);
			}
		}


		internal void set_reinforcment_index(int new_index)
		{
			_index = new_index;
		}

		/// <summary>
		/// Recovery counts as useful only if it can restore something: HP below max, MP or SP below
		/// max, or a classic pool below its cap.
		/// </summary>
		protected override bool damage_test(Damage damage)
		{
			if (damage.recover && damage.to_hp && hp < mhp)
			{
				return true;
			}
			if (damage.recover && damage.to_mp)
			{
				if (mp < mmp || (classic_pool_mp >= 0 && classic_pool_mp < classic_pool_mpm))
				{
					return true;
				}
			}
			if (damage.recover && damage.to_sp)
			{
				if (sp < this.msp || (classic_pool_sp >= 0 && classic_pool_sp < classic_pool_spm))
				{
					return true;
				}
			}
			return false;
		}
		
		internal override void execute_damage(Game_Battler user, Game_ActionResult result)
		{
			base.execute_damage(user, result);
			
			if (classic_pool_sp >= 0)
			{
				//sp damage is negative, healing is positive
				//so you must negate them to proceed
				if (result.sp_damage < 0  || result.hp_damage < 0)
				{

					// Negative results raise the pool: sp_damage -5 with hp_damage 0 adds 5,
					// clamped between 0 and spm.
					classic_pool_sp = Mathf.Clamp(classic_pool_sp -  (result.sp_damage + result.hp_damage), 0, classic_pool_spm);
				}
			}
			
			if (classic_pool_mp >= 0)
			{
				//mp damage is negative, healing is positive
				//so you must negate them to proceed
				if (result.mp_damage < 0)
				{
					classic_pool_mp = Mathf.Clamp(classic_pool_mp - result.mp_damage, 0, classic_pool_mpm);
				}
			}
		}
		
		/// <summary>
		/// Must read in the same order binary_write writes. Cooldowns, pools, hate and graphics
		/// fields are not part of the stream.
		/// </summary>
		public override void binary_read(BinaryReader br)
		{
			base.binary_read(br);
			
			enemy_id = br.ReadInt32();
			original_name = br.ReadString();
			
			letter = br.ReadString();
			plural = br.ReadBoolean();
			_index = br.ReadInt32();
		}
		
		public override void binary_write(BinaryWriter bw)
		{
			base.binary_write(bw);
			
			bw.Write(enemy_id);
			bw.Write(original_name);
			bw.Write(letter);
			bw.Write(plural);
			bw.Write(_index);
		}

		internal override void battle_setup()
		{
			this.hp = this.mhp;
			if (GameLogic.IsClassicMode)
			{
				this.mp = this.mmp;
				// The initiative roll is taken only in classic mode.
				_initiative_roll = GM.rand(20);
			}
			else
			{
				this.mp = this.mpst;
				// Non-classic SP starts at msp plus spst, but never below 0.
				this.sp = Math.Max(this.msp + this.spst, 0);
			}
			start_turn = -1;
			
			apply_battlestart_states();
			
			// Set after battle-start states are applied, so they match the final values.
			slow_hp_rate = hp_rate;
			slow_sp_rate = sp_rate;
			slow_mp_rate = mp_rate;
			
			_hp_changing = false;
			_sp_changing = false;
			_mp_changing = false;
		}

		protected override void apply_battlestart_states()
		{
			foreach (int state in this.start_state_set) 
			{
				if (demo_state_ids.Contains(state))
				{
					if (!GameLogic.IsDemo)
					{
						continue;
					}
				}
				
				// States 48 to 52 are applied only when the easy option is on.
				if (state >= 48 && state <= 52
					&& !GameLogic.options.easy) continue;
				
				add_state(state);
			}
		}
		
		public override bool acquatic
		{
			get 
			{ 
				return enemy.has_tag(35);
			}
		}
		
		public override AnchorPoint get_anchor(AnchorType anchorType)
		{
			// The anchor array on the record is indexed by the enum's numeric value.
			return enemy.anchors[(int)anchorType];
		}

		public string get_formatted_hate_string()
		{
			// Example output is "S:15", from a battler named "slime" with hate 1.57: the first
			// letter is uppercased and the hate, times ten, is truncated.
			return string.Join(",",
			                   hate.Select(x =>
			                     string.Format("{0}:{1}", 
			                                   x.Key.name[0].upcase(), 
			                                   (int)(x.Value * 10))));
		}
		
		//tick the cooldowns
		public override void on_turn_end(int current_turn)
		{
			base.on_turn_end(current_turn);
			
			if (action_cooldown.Count > 0)
			{
				// The keys are copied to an array first, because assigning to a Dictionary while
				// enumerating its live key collection throws.
				foreach (var k in action_cooldown.Keys.ToArray())
				{
					action_cooldown[k] -= k.condition_params[2];
				}
			}
			
			if (classic_pool_mp >= 0)
			{
				classic_pool_mp = Mathf.Clamp(classic_pool_mp + classic_pool_mpr, 0, classic_pool_mpm);
			}
			if (classic_pool_sp >= 0)
			{
				classic_pool_sp = Mathf.Clamp(classic_pool_sp + classic_pool_spr, 0, classic_pool_spm);
				// SP refill itself decays: a rate of 3 adds 3, then 2, then 1, then nothing.
				if (classic_pool_spr > 0)
					classic_pool_spr = Math.Max(classic_pool_spr - 1, 0);
			}
		}

		/// <summary>
		/// The cooldown resets to parameter 1, and pool costs are parameter 3, floored at zero.
		/// </summary>
		public void pay_special_action_cost(Game_Action current_action)
		{
			//start cooldown if the skill is a cooldown
			var rpg_action = current_action.enemy_action;
			if (rpg_action != null)
			{
				if (rpg_action.condition_type == Rpg.Enemy.Action.Type.Cooldown)
				{
					action_cooldown[rpg_action] = rpg_action.condition_params[1];
				}
				else if (rpg_action.condition_type == Rpg.Enemy.Action.Type.ClassicPoolMP)
				{
					classic_pool_mp = Math.Max(classic_pool_mp - rpg_action.condition_params[3], 0);
				}
				else if (rpg_action.condition_type == Rpg.Enemy.Action.Type.ClassicPoolSP)
				{
					classic_pool_sp = Math.Max(classic_pool_sp - rpg_action.condition_params[3], 0);
				}
			}				  
		}

	}
}
