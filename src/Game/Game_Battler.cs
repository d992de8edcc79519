using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Rpg;
using PELRILOR.Input;

namespace PELRILOR.Game
{
	/// <summary>
	/// Base for every fighter, adding status effects, timed boosts, damage and healing rolls, item
	/// and skill effects, threat, regeneration, controller feedback, battle previews and save data
	/// on top of Game_BattlerBase.
	/// </summary>
	public abstract class Game_Battler : Game_BattlerBase, IBinarizable
	{
		public enum HateType
		{
			Hp,
			Sp,
			Mp,
		}

		const int SPECIAL_EFFECT_ESCAPE = 0;

		public string character_name;
		public int character_index;
		public int idle_character_index;
		internal int action_times;
		internal Game_BattleCharacter battlecharacter;
		internal List<Game_Action> actions;
		public float speed;
		public int last_target_index;
		public int animation_id;
		public bool animation_mirror;
		public SpriteEffectType sprite_effect_type;
		public string _name = "";
		bool guarding;
		internal Game_CharacterBase.Character_Config pre_dead_character_config;

		protected int _initiative_roll;

		// Initializes a new instance of the Game_Battler class
		public Game_Battler()
		{
			character_name = "";
			character_index = 0;
			actions = new List<Game_Action>();
			speed = 0;
			result = new Game_ActionResult(this);
			last_target_index = 0;
			guarding = false;
			clear_sprite_effects();
		}

		// Clear Sprite Effects
		internal virtual void clear_sprite_effects()
		{
			animation_id = 0;
			animation_mirror = false;
			sprite_effect_type = SpriteEffectType.none;
		}
		
		// Clear all actions
		internal virtual void clear_actions()
		{
			actions.Clear();
		}

		// Clear all states and status effects
		internal override void clear_states()
		{
			base.clear_states();
			result.clear_status_effects();
		}

		// Add new state
		public override void add_state(int state_id)
		{
			if (!state_addable(state_id))
				return;
			if (!state(state_id))
				add_new_state(state_id);
			reset_state_counts(state_id);
			// State 1 is never reported in added_states; every other added state is listed once,
			// even when it was already present and only its counts were reset.
			if (state_id != 1)
				result.added_states = result.added_states.push(state_id).uniq;
		}

		// Determine whether additional state is possible that you do not have
		//   state_id : state ID
		internal virtual bool state_addable(int state_id)
		{
			// A state can only be added to a living fighter, and not when it is resisted, was
			// already removed by this same result, or is cancelled by the fighter's current
			// restriction.
			return alive && DataBase.states[state_id] != null &&
				!state_resist(state_id) && !state_removed(state_id) &&
				!state_restrict(state_id);
		}

		// Determining the necessity of canceling the state
		//   state_id : state ID
		internal virtual bool state_removed(int state_id)
		{
			return result.removed_states.Contains(state_id);
		}

		// Determination of restrictions requiring cancel
		//   state_id : State ID
		internal virtual bool state_restrict(int state_id)
		{
			return DataBase.states[state_id].remove_by_restriction && restriction > 0;
		}

		// Add new state (processing unique to set of state added)
		//   state_id : state ID
		public virtual void add_new_state(int state_id)
		{
			// If the new state offsets any current state, those states are erased and the new one
			// is not added at all; only when nothing is offset is the state pushed.
			var states = state_offset_by(state_id);
			if (states.Count > 0)
				foreach (var s in states)
					erase_state(s);
			else
			{
				var states_rem = states_removed_by(state_id);
				foreach (var s in states_rem)
					erase_state(s);
				_states.push(state_id);
				states_dirty = true;
				if (state_id == death_state_id)
				{
					// Adding the death state drops HP to zero through die() unless HP is already
					// zero; the death effect plays in both cases.
					if (_hp != 0)
						die();
					perform_death_effect();
				}
				// The restriction is checked after the push, so a state that restricts acting
				// clears the queued actions and drops states that end under restriction.
				if (restriction > 0)
					on_restrict();
				if (DataBase.states[state_id].has_feature(FeatureCode.PARTICLES))
					particles_dirty = true;
				if (DataBase.states[state_id].has_feature(FeatureCode.LIGHTING))
					lighting_dirty = true;
			}
			sort_states();
			refresh();
		}

		// Processing at the time of restricted acquisition
		internal virtual void on_restrict()
		{
			clear_actions();
			// remove_state is called while iterating states; this relies on states returning a
			// collection separate from the one remove_state edits.
			foreach (var state in states)
				if (state.remove_by_restriction)
					remove_state(state.id);
		}

		// Us to Reset the state counts
		internal virtual void reset_state_counts(int state_id)
		{
			State state = DataBase.states[state_id];
			// r counts the possible turn lengths, so the roll covers min_turns to max_turns
			// inclusive. With min 2 and max 5, r is 4 and turns fall in 2..5; if max is below min,
			// r is 1 and turns equal min.
			int r = 1 + Math.Max(state.max_turns - state.min_turns, 0);
			if (state.remove_by_strike)
				_state_turns[state_id + 1000] = state.count_by_strike;
			_state_turns[state_id] = state.min_turns + GM.rand(r);
			_state_ticks[state_id] = state.ticks_to_remove;
		}

		// Release state
		//   state_id : state ID
		public override void remove_state(int state_id)
		{
			if (state(state_id))
			{
				// The death state is cleared through revive() first, so HP is at least 1 before
				// the state goes.
				if (state_id == death_state_id)
					revive();
				erase_state(state_id);
				refresh();
				result.removed_states = result.removed_states.push(state_id).uniq;
				GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
			}
		}

		public override void die()
		{
			// A fighter already at zero HP with the death state is left as it is, so states and
			// buffs are not cleared a second time.
			if (_hp == 0 && state(death_state_id))
				return;
			_hp = 0;
			clear_states();
			clear_buffs();
			base.die();
		}

        internal virtual void revive()
		{
			// Reviving sets HP to 1 only when it is at or below zero; any positive HP is kept.
			if (_hp <= 0)
				hp = 1;
			var actor = this as Game_Actor;
			if (actor?.character == null)
				return;
			// The character pose saved before death is restored once and then dropped, so a later
			// revive does not apply it again.
			if (actor != null && pre_dead_character_config != null)
			{
				actor.character.set_configuration(pre_dead_character_config);
				pre_dead_character_config = null;
				actor.character.step_anime = this is Game_Actor || actor.character.step_anime;
			}

			// Outside battle the character is always reset to a fixed pose, overriding any
			// restored pose.
			if (!actor.friends_unit.in_battle)
			{
				actor.character.set_configuration(new Game_CharacterBase.Character_Config
				{
					angle = 0,
					pattern = 1,
					index = 1,
					center = 4,
				});
				actor.character.step_anime = this is Game_Actor;
			}
		}

        internal virtual void escape()
		{
			if (in_battle)
				hide();
			clear_actions();
			clear_states();
			Sound.play_escape();
		}

		// Add buffer
		//   param_id : parameter ID (0, 1, 2, 3 = maximum HP, maximum MP, attack, defense)
		//   turns : Turn
		internal virtual void add_buff(int param_id, int turns)
		{
			if (!alive)
				return;
			// Buff levels step by one and are capped at 2 by buff_max.
			if (!buff_max(param_id))
				_buffs[param_id] += 1;
			// After the increment the level can still be below zero; in that case the debuff is
			// wiped to zero instead of being raised one step.
			if (debuff(param_id))
				erase_buff(param_id);
			// Turn counts are only ever extended here, never shortened.
			overwrite_buff_turns(param_id, turns);
			result.added_buffs = result.added_buffs.push(param_id).uniq;
			refresh();
		}

		// Enhanced Disadvantage
		//   param_id : Parameter ID (0, 1, 2, 3 = maximum HP, maximum MP, attack, defense)
		//   turns : Turn
		internal virtual void add_debuff(int param_id, int turns)
		{
			if (!alive)
				return;
			// Debuff levels step down by one and stop at -2 by debuff_max.
			if (!debuff_max(param_id))
				_buffs[param_id] -= 1;
			// Mirror of add_buff: if the level is still positive after the decrement, the buff is
			// wiped to zero.
			if (buff(param_id))
				erase_buff(param_id);
			overwrite_buff_turns(param_id, turns);
			result.added_debuffs = result.added_debuffs.push(param_id).uniq;
			refresh();
		}

		// determine hate on this target from enemy
		internal virtual float get_target_rating(Game_Battler x) {
			return 0f;
		}

		// Erse buff
		//   param_id: parameter id (0, 1, 2, 3 = maximum hp, maximum mp, attack power, defense power)
		internal virtual void remove_buff(int param_id)
		{
			if (!alive)
				return;
			if (_buffs[param_id] == 0)
				return;
			erase_buff(param_id);
			result.removed_buffs = result.removed_buffs.push(param_id).uniq;
			refresh();
		}

		// Erase buffer (not including refresh)
		//   param_id : parameter ID (0, 1, 2, 3 = maximum HP, maximum MP, attack, defense)
		internal virtual void erase_buff(int param_id)
		{
			_buffs[param_id] = 0;
			_buff_turns[param_id] = 0;
		}

		// Buffed Determine?
		//   param_id : Parameter ID (0, 1, 2, 3 = HP maximum, MP maximum, attack, defense)
		public bool buff(int param_id)
		{
			return _buffs[param_id] > 0;
		}

		// Determine if it is in the state of disadvantage?
		//   param_id : parameter ID (0, 1, 2, 3 = maximum HP, maximum MP, attack, defense)
		public bool debuff(int param_id)
		{
			return _buffs[param_id] < 0;
		}

		// Determine the maximum buff?
		//   param_id : Parameter ID (0, 1, 2, 3 = HP maximum, MP maximum, attack, defense)
		internal virtual bool buff_max(int param_id)
		{
			return _buffs[param_id] == 2;
		}

		// Determining the maximum downdraft?
		//   param_id : Parameter ID (0, 1, 2, 3 = HP maximum, mp maximum, attack, defense)
		internal virtual bool debuff_max(int param_id)
		{
			return _buffs[param_id] == -2;
		}

		// Overwriting the number of turn
		//   param_id : parameter ID (0, 1, 2, 3 = maximum HP, maximum MP, attack, defense)
		//   turns : Turn
		internal virtual void overwrite_buff_turns(int param_id, int turns)
		{
			// A shorter duration never cuts down a longer one already running.
			if (_buff_turns[param_id] < turns)
				_buff_turns[param_id] = turns;
		}

		// Update turn count of transition
		//   timing : automatic cancellation timing
		internal virtual void update_state_turns(AutoRemovalTiming timing)
		{
			foreach (var state in states)
				if (_state_turns[state.id] > 0 && state.auto_removal_timing == timing)
					_state_turns[state.id] -= 1;
		}
        
		// Update turn count of buffering
		internal virtual void update_buff_turns()
		{
			for (var i = 0; i < _buff_turns.Count; i++)
				if (_buff_turns[i] > 0)
					_buff_turns[i] -= 1;
		}

		// Cancelling state that is canceled after battle
		internal virtual void remove_battle_states()
		{
			foreach (var state in states)
				if (state.remove_at_battle_end)
					remove_state(state.id);
		}

		// Cancelling buff
		internal virtual void remove_all_buffs()
		{
			// This loop always runs; remove_buff returns early for a dead fighter or an unbuffed
			// parameter.
			for (var i = 0; i < _buffs.Count; i++)
				remove_buff(i);
		}

		// Cancelling status that automatically cancels
		//   timing : automatic cancellation timing
		internal virtual void remove_states_auto(AutoRemovalTiming timing)
		{
			// Counts are lowered before the check, so a state with one turn left is removed at
			// this same timing.
			update_state_turns(timing);
			// The states are copied to an array because remove_state changes the state list during
			// the loop.
			foreach (var state in states.ToArray())
				if (_state_turns[state.id] == 0 && state.auto_removal_timing == timing)
					remove_state(state.id);
		}

		// Release buff that is automatically canceled
		internal virtual void remove_buffs_auto()
		{
			for (var i = 0; i < _buffs.Count; i++)
				if (_buffs[i] != 0 && _buff_turns[i] <= 0)
					remove_buff(i);
		}

		// Cancelling state according to the size of job
		internal virtual void remove_states_by_damage()
		{
			foreach (var state in states.ToArray())
				if (state.remove_by_damage && GM.rand(100) < state.chance_by_damage)
					remove_state(state.id);
		}

		// Cancelling state according to the number of hits
		internal virtual void remove_states_by_strike()
		{
			foreach (var state in states.ToArray())
				if (state.remove_by_strike && GM.rand(100) < state.chance_by_strike) {
					// Only successful rolls use up a strike; the state ends when its strike
					// counter, stored at id + 1000, reaches zero.
					_state_turns[state.id + 1000] -= 1;
					if (_state_turns[state.id + 1000] <= 0)
						remove_state(state.id);
				}
		}

		// Get number of deck action times
		//   : Generate number of action times
		internal virtual int make_action_times
		{
			get
			{
				// Always at least one action, plus one more for each action_plus_set chance that
				// beats a fresh roll; chances of 0.5 and 0.2 give 1 to 3 actions.
				var _b = 1;
				foreach (
					var ft in action_plus_set)
					_b = (GM.rand()) < ft ? _b + 1 : _b;
				return _b;
			}
		}

		// Action deck creation
		public virtual void make_actions()
		{
			clear_actions();
			// A fighter that cannot move gets no actions, except in the editor.
			if (!movable && !ApplicationSettings.is_editor) return;
			actions = new RList<Game_Action>();
			// make_action_times rolls again each time it is read, so the loop bound is re-rolled
			// on every pass and the final count can differ from any single roll.
			for (var i = 0; i < make_action_times; i++)
				actions.Add(new Game_Action(this));
		}

		// Speed Calculation
		[Obsolete]
		public virtual void make_speed()
		{
			speed = 0;
		}

		// Acquisition of the current action
		// : Game_Action
		public virtual Game_Action current_action
		{
			get
			{
				return actions.ElementAtOrDefault(0);
			}
		}

		// Erasure of the current action
		public virtual void remove_current_action()
		{
			if (actions.Count > 0)
				actions.RemoveAt(0);
		}

		// Acquisition of memory action
		//   skill_id : skill ID
		//   target_index : target index
		internal virtual void force_action(int skill_id, int target_index)
		{
			clear_actions();
			var force_action = new Game_Action(this, true);
			force_action.set_skill(skill_id, -1, -1, -1);
			// -2 reuses the last target, -1 picks a random target, and any other value is used as
			// the index.
			if (target_index == -2)
				force_action.target_index = last_target_index;
			else
				if (target_index == -1)
				force_action.decide_random_target();
			else
				force_action.target_index = target_index;
			actions.Add(force_action);
		}

		// Calculation of damage
		//   item : skill, item
		//   result : Results
		public virtual void make_damage_value(Game_Battler user, UsableItem item, Game_ActionResult result, bool for_preview)
		{
			// Talent bonus, attack power and critical apply only to the first damage entry; later
			// entries start from their own base_modifier.
			var first = true;
			foreach(var damage in item.damages)
			{
				float value = 0;
				// Base damage on user's creature feature
				if (first)
					value += check_bonus_effect_from_talent(user, item, BaseItem.Feature.BonusEffectOptions.BaseEffect, damage);
				// Base damage on user's attack power
				if (user != null && item is Skill && first) {
					var skill_item = item as Skill;
					value += user.atk;
					// Classic mode adds mat or sat by skill type. Otherwise a skill adds mat when
					// it costs MP and sat when it costs SP, so a skill with both costs gets both.
					if (GameLogic.IsClassicMode) {
						// Classic mode has spell power as well as attack power
						if (skill_item.stype_id == 1)
							value += user.mat;
						else if (skill_item.stype_id == 0)
							value += user.sat;
					} else {
						if (skill_item.mp_cost > 0)
							value += user.mat;
						if (skill_item.sp_cost > 0)
							value += user.sat;
					}
				}
				
				value += damage.base_modifier;
				// base_value is kept from before reduction so the chip-damage roll below can tell
				// whether the hit had any strength.
				var base_value = value;
				// You can reduce the damage by defense power and spirit power depending on the type of damage
				var damage_reduction = 0f;
				if (!damage.recover) {
					damage_reduction = item_damage_reduction(user, damage);
					if (damage_reduction > 0) {
						int penetration = check_bonus_effect_from_talent(user, item, BaseItem.Feature.BonusEffectOptions.DamagePenetration, damage);
						// Penetration lowers the reduction but never below zero. A reduction of 10
						// with penetration 3 and a talent of 4 leaves 3.
						damage_reduction = Math.Max(0, damage_reduction - damage.base_dr_penetration - penetration);
					}
					value -= damage_reduction;
				}

				// determine damage reductions
				if (item.physical)
					value *= pdr;
				if (item.magical)
					value *= mdr;
				if (damage.recover) {
					value *= rec;
				}

				// Applying critical correction
				if (result.critical && first)
					value = apply_critical(value, user);
				// Applying dispersion
				value = apply_variance(value, damage.variance);
				// Guard correction
				value = apply_guard(value);

				// When reduction takes the hit to zero or less, a real hit with base_value above
				// zero has a one-in-two chance to do 1 point; previews skip this roll.
				if (damage_reduction > 0 && (int)value <= 0 && !for_preview) {
					if (base_value > 0 && GM.rand(2) == 1)
						value = 1;
					else
						value = 0;
					if (value <= 0) {
						// The element that absorbed the hit is stored so the display can show it;
						// a damage with no element uses the user's first attack element.
						if (damage.element_id < 0)
							result.dr_element = user.atk_elements.FirstOrDefault();
						else
							result.dr_element = damage.element_id;
					}
				}

				result.make_damage((int)value, damage);
				
				first = false;
			}
		}

		internal virtual float item_damage_reduction(Game_Battler user, Damage damage)
		{
			if (damage.element_id < 0) {
				if (user == null)
					return 0f;
				// A damage with no element uses the strongest reduction among the user's attack
				// elements, and no reduction when the user has none.
				if (user.atk_elements.Count != 0) {
					return max_damage_reduction(user.atk_elements);
				} else {
					return 0f;
				}
			}
			return damage_reduction(damage.element_id);
		}

		internal virtual float max_damage_reduction(RList<int> elements)
		{
			var result = new RList<float> {};
			foreach (var id in elements)
				result.push(damage_reduction(id));
			// Assumes a non-empty list; item_damage_reduction only calls this when the user has
			// attack elements.
			return result.max();
		}

		public int initiative
		{
			get
			{
				return _initiative_roll + quick;
			}
		}

		// On critical correction
		//   user: both
		internal virtual float apply_critical(float damage, Game_Battler user)
		{
			// Critical adds the user's crp as a flat amount instead of multiplying.
			return damage + user.crp;
		}

		// Applying dispersion
		//   , variance: dispersion
		internal virtual float apply_variance(float damage, int variance)
		{
			// amp is the variance percent of the size of the damage. 100 damage at 20 percent
			// gives amp 20.
			var amp = (int)Math.Max((damage.abs() * variance / 100), 0);
			// Two rolls of 0..amp minus amp give a value in -amp..amp that peaks at zero; with amp
			// 20 it lies in -20..20.
			var v = GM.rand(amp + 1) + GM.rand(amp + 1) - amp;
			// For negative values the spread is subtracted, so it affects the size the same way
			// for healing.
			return damage >= 0 ? damage + v : damage - v;
		}

		// Application guard modification
		//   damage : Original damage
		internal virtual float apply_guard(float damage)
		{
			// Only positive damage is lowered when guarding, dividing by 2 times grd; grd of 1
			// halves it and healing is untouched.
			return damage / ((damage > 0 && guard) ? 2f * grd : 1f);
		}

		// Perform damage
		//   result : Results
		internal virtual void execute_damage(Game_Battler user, Game_ActionResult result)
		{
			// Strike counters tick on every call, even when the hit does no damage.
			remove_states_by_strike();
			var amount = result.hp_damage + result.sp_damage + result.trample_damage;
			if (amount > 0) {
				on_damage(result.hp_damage);
				// Take damage to your life
				if (GameLogic.IsClassicMode) {
					// Classic mode puts the whole amount on HP.
					result.hp_damage = amount;
					friends_unit?.apply_generic_hate(user, this, HateType.Hp, amount);
					hp -= amount;
				} else if (sp > 0) {
					var prev_sp = sp;
					// Threat is based on the SP actually lost. With sp 10 and amount 15, sp_damage
					// is 10, not 15.
					var sp_damage = Math.Max(sp - Math.Min(sp - amount, msp), 0);
					friends_unit?.apply_generic_hate(user, this, HateType.Sp, sp_damage);
					sp = Math.Max(0, sp - amount);
					result.sp_damage = amount;
					// subtract damage in hp for trample damage
					if (result.trample_damage > 0 && prev_sp < amount) {
						result.hp_damage = Math.Max(result.hp_damage, 1);
						friends_unit?.apply_generic_hate(user, this, HateType.Hp, 1);
						hp -= 1;
					}
					else
						result.hp_damage = 0;
				} else if (result.hp_damage > 0 || result.trample_damage > 0) {
					result.hp_damage = Math.Max(result.hp_damage, 1);
					friends_unit?.apply_generic_hate(user, this, HateType.Hp, 1);
					hp -= 1;
				}
			} else if (result.sp_damage < 0) {
				// Healing gives threat only for the part that fits under the maximum. With sp 8,
				// msp 10 and a 5 heal, threat uses 2.
				var sp_rec = Math.Max(Math.Min(sp - result.sp_damage, msp) - sp, 0);
				// Recovery raises the opponents' threat toward the user, while damage above uses
				// friends_unit.
				opponents_unit?.apply_generic_hate(user, this, HateType.Sp, sp_rec);
				sp -= result.sp_damage;
			} else if (result.hp_damage < 0) {
				var hp_rec = Math.Max(Math.Min(hp - result.hp_damage, mhp) - hp, 0);
				opponents_unit?.apply_generic_hate(user, this, HateType.Hp, hp_rec);
				hp -= result.hp_damage;
			}
			// mp damage
			if (result.mp_damage != 0) {
				if (result.mp_damage > 0) {
					var mp_damage = Math.Max(mp - Math.Min(mp - result.mp_damage, mmp), 0);
					friends_unit?.apply_generic_hate(user, this, HateType.Mp, mp_damage);
				}
				else {
					var mp_rec = Math.Max(Math.Min(mp - result.mp_damage, mmp) - mp, 0);
					opponents_unit?.apply_generic_hate(user, this, HateType.Mp, mp_rec);
				}
				mp -= result.mp_damage;
			}
			// Only the user's controller rumbles when hitting an enemy; the target's own
			// controller rumbles when it is hit.
			if (enemy != null) {
				if (user != null) {
					// user must hit to damage enemies
					if (result.critical || result.hp_damage > 0) {
						InputManager.rumbleOrNotify(user.player_index, InputManager.NotificationType.Rumble30);
					} else {
						InputManager.rumbleOrNotify(user.player_index, InputManager.NotificationType.Rumble20);
					}
				}
			} else {
				if (result.critical || result.hp_damage > 0) {
					InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble40);
				} else {
					InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble30);
				}
			}
			if (user == null)
				return;
			// drain on user
			user.hp += result.hp_drain;
			user.mp += result.mp_drain;
			user.sp += result.sp_drain;
		}

		/// <summary>
		/// Same rules as execute_damage, but on simulated values only, with no threat, rumble,
		/// drain or state change, so previews leave the real fighter as it was.
		/// </summary>
		internal virtual void simulated_execute_damage(Game_Battler user, Game_ActionResult result)
		{
			var amount = result.hp_damage + result.sp_damage + result.trample_damage;
			if (amount > 0) {
				// take damage to your life
				if (GameLogic.IsClassicMode) {
					result.hp_damage = amount;
					simulated_hp -= amount;
				} else if (simulated_sp > 0) {
					var p_sp = simulated_sp;
					simulated_sp = Math.Max(0, simulated_sp - amount);
					// subtract damage in hp for trample damage
					if (result.trample_damage > 0 && p_sp < amount)
						simulated_hp--;
				} else if (result.hp_damage > 0 || result.trample_damage > 0) {
					simulated_hp -= 1;
				}
			}
			else if (result.sp_damage < 0)
				simulated_sp -= result.sp_damage;
			else if (result.hp_damage < 0)
				simulated_hp -= result.hp_damage;
			// MP damage
			simulated_mp -= result.mp_damage;
		}

		// reactions from damage received
		internal virtual void on_damage(int value) {
			// If it has "Influenced by the size of damage" State, cancel it
			remove_states_by_damage();
			if (this is Game_Actor) {
				// Actors and enemies queue different clips.
				pending_clip = 39;
			} else {
				pending_clip = 40;
			}
			// A pending damage callback is dropped once damage has landed.
			dealDamageProc = null;
		}

		// Application of item
		//   item : skill, item
		public virtual void use_item(Game_BaseItem item, int fav_bag = -1, int fav_slot = -1)
		{
			if (item.is_skill)
				pay_skill_cost(item.@object as Skill);
			if (item.is_item && (item.@object as Item).consumable)
				consume_item(item, fav_bag, fav_slot);
			// Outside battle item effects such as common events run straight away; in battle they
			// go through item_apply.
			if (!in_battle)
				item_global_effects(item.@object as UsableItem);
		}

		// Consumption of items
		//   item : item
		public virtual void consume_item(Game_BaseItem item, int fav_bag = -1, int fav_slot = -1) {}

		// Effect
		internal virtual void item_global_effect_apply(UsableItem.Effect effect)
		{
			if (effect.code == EffectCode.COMMON_EVENT) {
				GameLogic.temp.reserve_common_event(((this as Game_Actor)?.player_index ?? 0), effect.data_id, 0, -1, -1);
			}
		}


        // Item / skill effect check
        //   item : Skill, item
        public virtual bool item_test(Game_Battler user, UsableItem item, bool without_survival_effects = false)
		{
            // Determine attribute for holding resurrection / non-holding
            if (item.for_dead_friend != dead)
				return false;
            // Target enemy can use items to the target without further judgment
            if (item.for_opponent)
				return true;
			// Healing damage counts only when the target is below the maximum of that resource.
			foreach (Damage damage in item.damages)
				if (damage_test(damage))
				    return true;
			if (item_has_any_valid_effects(user, item, without_survival_effects))
				return true;
			return false;
		}

		// Item damage effect check
		//   damage : Item Skill, Damage Object of Item
		protected virtual bool damage_test(Damage damage)
		{
			// The value of the value is equal to / more than the maximum value If it is small it is effective
			if (damage.recover && damage.to_hp && hp < mhp)
				return true;
			if (damage.recover && damage.to_mp && mp < mmp)
				return true;
			if (damage.recover && damage.to_sp && sp < msp)
				return true;
		    return false;
		}
		// Item / Skill Effect Check
		//   item : Skill, item
		//   without_survival : true-If there is only survival recovery effect, ignore effect check of it
		internal virtual bool item_has_any_valid_effects(Game_Battler user, UsableItem item, bool without_survival)
		{
			foreach (UsableItem.Effect effect in item.effects)
				if (!without_survival || 
					(effect.code != EffectCode.RECOVER_HUNGER &&
					effect.code != EffectCode.RECOVER_SLEEP &&
					effect.code != EffectCode.RECOVER_THIRST))
					if (item_effect_test(user, item, effect, without_survival))
						return true;
			return false;
		}

		// Determine possibility of blocking using the item's weapon
		//   item : Skill, item
		public virtual float item_cnt(Game_Battler user, UsableItem item)
		{
			if (user == null)
				return 0;
			if (!item.physical)
				return 0;
			if (!opposite(user))
				return 0;
			// Counter chance applies only to physical items from an opposing fighter.
			return this.cnt;
		}

		// Determining item's magic blocking
		//   item : Skill, item
		[Obsolete]
		public virtual float item_mrf(Game_Battler user, UsableItem item)
		{
			if (item.magical)
				return this.mrf;
			return 0;
		}

		// Derivation of item hit enemy correction value
		//   user : Source
		//   item : Skill, item
		internal virtual float item_hit_by_user(Game_Battler user, UsableItem item)
		{
			float hit = item.success_rate;
			if (item.certain)
				return hit;
			var negative_eva = 0f;
			// Negative evasion on this target adds to the user's hit rate.
			if (eva < 0)
				negative_eva = -eva;
			if (user != null) {
				// a negative evasion on this target raises the user's hit rate by that much
				hit *= user.hit + negative_eva;
			}
			return hit;
		}

		// Item's evasion correction value derivation
		//   user : Source
		//   item : Skill, item
		internal virtual float item_eva_by_this(Game_Battler user, UsableItem item)
		{
			if (item.certain)
				return 0;
			var hit = 0f;
			if (user != null && user.hit > 1)
				// hit rate above one lowers this target's evasion by the excess
				hit = user.hit - 1;
			// Evasion becomes a percent after removing hit above 1. eva 0.2 against hit 1.1 gives
			// 10.
			return (eva - hit) * 100;
		}

		// Item's Critical Coefficient Derivation
		//   user : Source
		//   item : Skill, item
		internal virtual float item_cri(Game_Battler user, Damage damage)
		{
			if (user == null)
				return 0;
			if (!damage.critical)
				return 0;
			return user.cri;
		}

		// Effect application
		//   attacker: source of attack
		public virtual void attack_apply(Game_Battler attacker)
		{
			item_apply(attacker, DataBase.skills[attacker.attack_skill_id], false);
		}

		// Apply item
		//   user : Source
		//   item : Skill, item
		public virtual void item_apply(Game_Battler user, UsableItem item, bool is_passive_activation = false)
		{
			result.clear();
			// If a preview queued a result, the real application replays it instead of rolling
			// again, so the outcome matches what the preview showed.
			if (simulated_result_queue.Count > 0) {
				var new_result = simulated_result_queue.Dequeue();
				result.copy(new_result);
				if (!new_result.hit) {
					return;
				}
				// Effect Calculation
				if (!item.damages.All(x => x.none)) {
					execute_damage(user, result);
					if (!item.no_durability_damage)
						execute_armor_durability_damage(item);
				}
				// effect application
				foreach (UsableItem.Effect effect in item.effects)
					item_effect_apply(user, item, effect);
				item_user_effect(user, item);
				// Skill cost of skill, killing test
				if (item is Skill && !is_passive_activation && user != null)
					user.execute_weapon_durability_damage(item);
			} else {
				result.used = item_test(user, item);
				// The name is inverted: missed is true when the roll is at or above the hit
				// chance.
				result.missed = result.used && item_hit_test(user, item);
				result.evaded = !result.missed && item_eva_test(user, item);

				if (!result.hit) {
					return;
				}
				// Effect Calculation
				if (!item.damages.All(x => x.none)) {
					// Can you add critical?
					result.critical = GM.rand() < item_cri(user, item.damages[0]);
					// Critical is rolled once using the first damage entry and used only on that
					// entry.
					make_damage_value(user, item, result, false);
					execute_damage(user, result);
					if (!item.no_durability_damage)
						execute_armor_durability_damage(item);
				}

				// effect application
				foreach (UsableItem.Effect effect in item.effects)
					item_effect_apply(user, item, effect);
				item_user_effect(user, item);
				// Skill cost of skill, killing test
				if (item is Skill && !is_passive_activation && user != null)
					user.execute_weapon_durability_damage(item);
			}
		}

		private bool item_hit_test(Game_Battler user, UsableItem item)
		{
			// Hit judgment
			int rnd = GM.rand(100);
			float hit = item_hit_by_user(user, item);
			// rnd is 0..99 against a percent hit, so a hit of 95 misses when the roll is 95 or
			// higher.
			return rnd >= hit;
		}

		private bool item_eva_test(Game_Battler user, UsableItem item)
		{
			// Evasion determination
			int rnd = GM.rand(100);
			float eva = item_eva_by_this(user, item);
			return rnd < eva;
		}

		public virtual void simulated_item_apply(Game_Battler user, UsableItem item)
		{
			var result_detail = new Game_ActionResult();
			result_detail.clear();
			result_detail.battler = this;
			// Each preview rolls hit, evasion, critical and variance and queues the result for
			// item_apply, so the queue has to be used up in the same order as the previews.
			result_detail.used = item_test(user, item);
			result_detail.missed = result_detail.used && item_hit_test(user, item);
			result_detail.evaded = !result_detail.missed && item_eva_test(user, item);
			if (result_detail.hit) {
				if (!item.damages.All(x => x.none)) {
					// Can you add critical?
					result_detail.critical = GM.rand() < item_cri(user, item.damages[0]);
					make_damage_value(user, item, result_detail, false);
					simulated_execute_damage(user, result_detail);
				}
			}
			simulated_result_queue.Enqueue(result_detail);
		}

		// Bonus effect of creature feature is considered in the results
		//   item : Skill, item
		//   bonusEffectType : See BaseItem.Feature.BonusEffectOptions
		//   damage : Item data Damage
		private int check_bonus_effect_from_talent(Game_Battler user, UsableItem item, BaseItem.Feature.BonusEffectOptions bonusEffectType, Damage damage) {
			if (user == null)
				return 0;
			var features = user.features_with_id(
				FeatureCode.BONUS_EFFECT,
				(int)bonusEffectType
			).ToArray();
			return item.check_bonus_damage_from_talent(features, damage);
		}

		// Bonus effect of creature feature is considered in the results
		//   item : Skill, item
		//   bonusEffectType : See BaseItem.Feature.BonusEffectOptions
		//   effect : Item data Effect
		private int check_bonus_effect_from_talent(Game_Battler user, UsableItem item, BaseItem.Feature.BonusEffectOptions bonusEffectType, UsableItem.Effect effect) {
			if (user == null)
				return 0;
			var features = user.features_with_id(
				FeatureCode.BONUS_EFFECT,
				(int)bonusEffectType
			).ToArray();
			return item.check_bonus_effect_from_talent(features, effect);
		}

		protected virtual void execute_weapon_durability_damage(UsableItem item) {}
		protected virtual void execute_armor_durability_damage(UsableItem item) {}

		// Effect application determination
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual bool item_effect_test(Game_Battler user, UsableItem item, UsableItem.Effect effect, bool without_survival)
		{
			switch (effect.code)
			{
			case EffectCode.RECOVER_HP:
				// A negative value always passes, so draining effects work on a fighter at full
				// health.
				return hp < mhp || effect.value1 < 0 || effect.value2 < 0;
			case EffectCode.RECOVER_SP:
				return in_battle && (sp < msp || effect.value1 < 0 || effect.value2 < 0);
			case EffectCode.RECOVER_MP:
				if (GameLogic.IsClassicMode)
					return mp < mmp || effect.value1 < 0 || effect.value2 < 0;
				else
					return in_battle && (mp < mmp || effect.value1 < 0 || effect.value2 < 0);
			case EffectCode.ADD_STATE:
				return !state(effect.data_id);
			case EffectCode.REMOVE_STATE:
				return state(effect.data_id);
			case EffectCode.ADD_BUFF:
				return !buff_max(effect.data_id);
			case EffectCode.ADD_DEBUFF:
				return !debuff_max(effect.data_id);
			case EffectCode.REMOVE_BUFF:
				return buff(effect.data_id);
			case EffectCode.REMOVE_DEBUFF:
				return debuff(effect.data_id);
			case EffectCode.LEARN_SKILL:
				// Passes only for a fighter that has not learned the skill.
				return actor != null && !(this as Game_Actor).skills.Contains(DataBase.skills[effect.data_id]);
			case EffectCode.HATE:
				// Threat effects only apply to fighters that are not actors.
				return actor == null;
			case EffectCode.DIRECT_INGREDIENT:
			case EffectCode.REVERT_INGREDIENT:
				return false;
			case EffectCode.CHAINED_SKILL:
				// A chained skill counts when the linked skill has any valid effect.
				return item_has_any_valid_effects(user, DataBase.skills[effect.data_id], without_survival);
			default:
				return true;
			}
		}

		// Skill Learning Effect
		internal virtual bool skill_learn(Skill skill)
		{
			return false;
		}

		// Item Effect Mass Expression Application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_apply(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			switch (effect.code)
			{
			case EffectCode.RECOVER_HP:
				item_effect_recover_hp(user, item, effect);
				break;
			case EffectCode.RECOVER_SP:
				item_effect_recover_sp(user, item, effect);
				break;
			case EffectCode.RECOVER_MP:
				item_effect_recover_mp(user, item, effect);
				break;
			case EffectCode.HATE:
				item_effect_hate(user, item, effect);
				break;
			case EffectCode.GAIN_TP:
				item_effect_gain_sp(user, item, effect);
				break;
			case EffectCode.ADD_STATE:
				item_effect_add_state(user, item, effect);
				break;
			case EffectCode.REMOVE_STATE:
				item_effect_remove_state(user, item, effect);
				break;
			case EffectCode.ADD_BUFF:
				item_effect_add_buff(user, item, effect);
				break;
			case EffectCode.ADD_DEBUFF:
				item_effect_add_debuff(user, item, effect);
				break;
			case EffectCode.REMOVE_BUFF:
				item_effect_remove_buff(user, item, effect);
				break;
			case EffectCode.REMOVE_DEBUFF:
				item_effect_remove_debuff(user, item, effect);
				break;
			case EffectCode.SPECIAL:
				item_effect_special(user, item, effect);
				break;
			case EffectCode.GROW:
				item_effect_grow(user, item, effect);
				break;
			case EffectCode.LEARN_SKILL:
				item_effect_learn_skill(user, item, effect);
				break;
			case EffectCode.COMMON_EVENT:
				item_effect_common_event(user, item, effect);
				break;
			}
		}

		// Item Effect Quantity Expression Application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		public void item_effect_value(Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result)
		{
			switch (effect.code)
			{
			case EffectCode.RECOVER_HP: item_effect_recover_hp_value(user, item, effect, result); break;
			case EffectCode.RECOVER_SP: item_effect_recover_sp_value(user, item, effect, result); break;
			case EffectCode.RECOVER_MP: item_effect_recover_mp_value(user, item, effect, result); break;
			case EffectCode.GAIN_TP: item_effect_gain_sp_value(user, item, effect, result); break;
			}
		}
		
		// Item / skill recover hp effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_recover_hp(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			var value = item_effect_recover_hp_value(user, item, effect, result);
			var hp_gain = Math.Max(Math.Min(hp + value, mhp) - hp, 0);
			opponents_unit?.apply_generic_hate(user, this, HateType.Hp, hp_gain);
			hp += value;
		}

		private int item_effect_recover_hp_value (Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result) {
			// value1 scales with maximum HP and value2 adds a flat amount. mhp 200, value1 0.1,
			// value2 5 and rec 1 give 25.
			float value = (mhp * effect.value1 + effect.value2) * rec;
			// Item healing is also scaled by the user's pha, so an item with no user would fail
			// here.
			if (item is Item)
				value *= user.pha;
			int amount = (int)value;
			int bonusDmg = check_bonus_effect_from_talent(user, item, BaseItem.Feature.BonusEffectOptions.BaseEffect, effect);
			amount += bonusDmg;
			// Recovery is stored as negative damage.
			result.hp_damage -= amount;
			result.success = true;
			return amount;
		}

		// Item / skill recover sp effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_recover_sp(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			var value = item_effect_recover_sp_value(user, item, effect, result);
			var sp_gain = Math.Max(Math.Min(sp + value, msp) - sp, 0);
			opponents_unit?.apply_generic_hate(user, this, HateType.Sp, sp_gain);
			sp += value;
		}

		private int item_effect_recover_sp_value (Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result) {
			float value = (msp * effect.value1 + effect.value2) * rec;
			int amount = (int)value;
			int bonusDmg = check_bonus_effect_from_talent(user, item, BaseItem.Feature.BonusEffectOptions.BaseEffect, effect);
			amount += bonusDmg;
			result.sp_damage -= amount;
			result.success = true;
			return amount;
		}

		// Item / skill recover mp effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_recover_mp(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			var value = item_effect_recover_mp_value(user, item, effect, result);
			var mp_gain = Math.Max(Math.Min(mp + value, mmp) - mp, 0);
			opponents_unit?.apply_generic_hate(user, this, HateType.Mp, mp_gain);
			mp += value;
		}

		// put a hate modifier on self or the enemy party
		internal virtual void item_effect_hate(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			var value = (int)effect.value1;
			// data_id 0 sets threat on this fighter only; any other value applies it to the whole
			// enemy troop: this fighter's troop, or else the opponents.
			if (effect.data_id == 0) {
				apply_hate(user, value);
			} else {
				if (friends_unit is Game_Troop) {
					foreach (var battler in friends_unit.members) {
						battler.apply_hate(user, value);
					}
				} else {
					foreach (var battler in opponents_unit.members) {
						battler.apply_hate(user, value);
					}
				}
			}
		}

        public virtual void apply_hate(Game_Battler user, float value)
        {
        }

        private int item_effect_recover_mp_value (Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result) {
			float value = (mmp * effect.value1 + effect.value2) * rec;
			if (item is Item)
				value *= user.pha;
			int amount = (int)value;
			int bonusDmg = check_bonus_effect_from_talent(user, item, BaseItem.Feature.BonusEffectOptions.BaseEffect, effect);
			amount += bonusDmg;
			result.mp_damage -= amount;
			// MP recovery only marks success for a non-zero amount, unlike HP and SP recovery.
			if (amount != 0)
				result.success = true;
			return amount;
		}

		// Item TP Recovery Effect Application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_gain_sp(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			var value = item_effect_gain_sp_value(user, item, effect, result);
			var sp_gain = Math.Max(Math.Min(sp + value, msp) - sp, 0);
			opponents_unit?.apply_generic_hate(user, this, HateType.Sp, sp_gain);
			sp += value;
		}

		private int item_effect_gain_sp_value (Game_Battler user, UsableItem item, UsableItem.Effect effect, Game_ActionResult result) {
			var value = (int)effect.value1;
			result.sp_damage -= value;
			if (value != 0)
				result.success = true;
			return value;
		}

		// Item State Effect Applied
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_add_state(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			if (effect.data_id == 0) {
				item_effect_add_state_attack(user, item, effect);
				return;
			}
			item_effect_add_state_normal(user, item, effect);
		}

		// Item attack state effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_add_state_attack(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			// data_id 0 tries each of the user's attack states, each with its own roll.
			foreach (int atkstate_id in user.atk_states)
			{
				float chance = effect.value1;
				chance *= state_rate(atkstate_id);
				chance *= user.atk_states_rate(atkstate_id);
				chance *= luk_effect_rate(user);
				// value1 is a percent, so it is divided by 100 against a 0..1 roll.
				if (GM.rand() < chance / 100)
				{
					add_state(atkstate_id);
					result.success = true;
				}
			}
		}

		// Item Normal State Effect Applied
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_add_state_normal(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			float chance = effect.value1;
			if (user != null) {
				// Resistance only counts against opponents; allies get the base chance.
				if (opposite(user)) {
					chance *= state_rate(effect.data_id);
				}
				if (opposite(user)) {
					chance *= luk_effect_rate(user);
				}
			}
			if (GM.rand() < chance / 100)
			{
				add_state(effect.data_id);
				result.success = true;
			}
		}

		// Item state removal effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_remove_state(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			float chance = effect.value1;
			// value1 is compared with a 0..1 roll directly, so it is read as a fraction here,
			// unlike add state.
			if (GM.rand() < chance)
			{
				remove_state(effect.data_id);
				result.success = true;
			}
		}

		// Item buff effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_add_buff(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			add_buff(effect.data_id, (int)effect.value1);
			result.success = true;
		}

		// Item debuff effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_add_debuff(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			float chance = debuff_rate(effect.data_id) * luk_effect_rate(user);
			if (GM.rand() < chance)
			{
				add_debuff(effect.data_id, (int)effect.value1);
				result.success = true;
			}
		}

		// Item buff canceling effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_remove_buff(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			// Only a positive level is removed; success is set either way.
			if (_buffs[effect.data_id] > 0)
			{
				remove_buff(effect.data_id);
			}
			result.success = true;
		}

		// Item debuff canceling effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_remove_debuff(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			if (_buffs[effect.data_id] < 0)
			{
				remove_buff(effect.data_id);
			}
			result.success = true;
		}

		// Applying item special effect
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_special(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			int sp_i = effect.data_id;
			if (sp_i == SPECIAL_EFFECT_ESCAPE) {
				// Escape here
				escape();
			}
			result.success = true;
		}

		// Add item parameter effect
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_grow(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			add_param(effect.data_id, (int)effect.value1);
			result.success = true;
		}

		// Item skill learning effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_learn_skill(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			if (actor != null)
				learn_skill(effect.data_id);
			result.success = true;
		}

		// Item common event effect application
		//   item : Skill, item
		//   effect : Item effect (UsableItem.Effect)
		internal virtual void item_effect_common_event(Game_Battler user, UsableItem item, UsableItem.Effect effect)
		{
			if (in_battle)
				item_global_effect_apply(effect);
		}

		internal virtual void item_user_effect(Game_Battler user, UsableItem item) {}

		[Obsolete]
		internal virtual float luk_effect_rate(Game_Battler user)
		{
			return 1f;
		}

		// Determining if it is user's company
		internal virtual bool opposite(Game_Battler battler)
		{
			return opponents_unit == battler.friends_unit;
		}

		// event on using map skill
		internal virtual void perform_map_damage_effect() {}

		// Init base tp with a randomised amount
		internal virtual void init_sp()
		{
			sp = (int)(GM.rand() * 25.0f);
		}
		// Empty tp
		internal virtual void clear_sp()
		{
			sp = 0;
		}
		// HP regeneration
		internal virtual void regenerate_hp()
		{
			// hrg is negated, so a negative hrg gives positive slip damage and a positive one
			// heals.
			var slip = (int)-(mhp * hrg);
			if (in_battle && slip > 0) {
				perform_map_damage_effect();
			}
			// Slip damage is capped by max_slip_damage; any healing goes through uncapped.
			result.hp_damage = Math.Min(slip, max_slip_damage);
			hp -= result.hp_damage;
		}

		// get max slip damage
		internal virtual int max_slip_damage {
			get {
				// Without slip death the cap leaves at least 1 HP.
				if (!DataBase.system.opt_slip_death)
					return Math.Max(hp - 1, 0);
				return hp;
			}
		}

		// Regenerate mana
		public virtual int regenerate_mp()
		{
			var old_mp = mp;
			mp = Math.Min(mp + this.mpr, mmp);
			if (mp > old_mp)
				return mp - old_mp;
			return 0;
		}

		// Regenerate tp
		public virtual int regenerate_sp(int turn)
		{
			// The first call stores the starting turn.
			if (start_turn < 0)
				start_turn = turn;
			var old_sp = sp;
			var spr_neg = this.spr_neg;
			// Gain drops by one for each turn since the start but never below spr_neg. spr 5 after
			// three turns gives 2.
			sp = Math.Min(sp + Math.Max(spr - (turn - start_turn), spr_neg), msp);
			// Reports the gain only when sp rose by at least spr_neg; otherwise 0.
			if (sp >= old_sp + spr_neg)
				return sp - old_sp;
			return 0;
		}

		public class ActionResultTuple {
			public int value;
			public MessDamageType messtype;
			public bool critic;
			public ActionResultTuple(int value, MessDamageType type, bool critic) {
				this.value = value;
				messtype = type;
				this.critic = critic;
			}
		}

		// results of the last action to show on screen
		public IEnumerable<ActionResultTuple> get_action_result_to_visualize() {
			if (!result.hit) {
				if (result.evaded)
					yield return new ActionResultTuple(0, MessDamageType.Evaded, false);
				else if (result.missed)
					yield return new ActionResultTuple(0, MessDamageType.Miss, false);
				else
					yield return new ActionResultTuple(0, MessDamageType.Ineffective, false);
				yield break;
			}
			if (result.dr_element >= 0)
				yield return new ActionResultTuple(result.dr_element, MessDamageType.None, result.critical);
			if (result.hp_damage > 0) {
				if (GameLogic.IsClassicMode)
					yield return new ActionResultTuple(result.hp_damage, MessDamageType.HP, result.critical);
				else {
					// Outside classic mode any HP loss shows as 1.
					yield return new ActionResultTuple(1, MessDamageType.HP, result.critical);
				}
			}
			if (result.sp_damage > 0)
				yield return new ActionResultTuple(result.sp_damage, MessDamageType.SP, result.critical);
			if (result.mp_damage > 0)
				yield return new ActionResultTuple(result.mp_damage, MessDamageType.MP, result.critical);
			if (result.sp_damage < 0)
				yield return new ActionResultTuple(result.sp_damage, MessDamageType.SP_Regen, result.critical);
			if (result.mp_damage < 0)
				yield return new ActionResultTuple(result.mp_damage, MessDamageType.MP_Regen, result.critical);
			if (result.hp_damage < 0)
				yield return new ActionResultTuple(result.hp_damage, MessDamageType.HP_Regen, result.critical);

			// Process state change
			var result_exist = result.added_states.Count + result.removed_states.Count > 0;
			if (result_exist)
			{
				if (result.added_states.Count > 0) {
					// Shown states are removed from the result so they are not shown twice; party
					// states stay for other handlers.
					foreach (var sta_id in result.added_states.ToArray()) {
						if (!DataBase.states[sta_id].is_party_state) {
							((List<int>)result.added_states).Remove(sta_id);
							var state_data = DataBase.states[sta_id];
							if (state_data.icon_index > 0)
								yield return new ActionResultTuple(
									state_data.icon_index,
									MessDamageType.State_Add,
									false);
						}
					}
				}
				if (result.removed_states.Count > 0) {
					foreach (var sta_id in result.removed_states.ToArray()) {
						if (!DataBase.states[sta_id].is_party_state) {
							((List<int>)result.removed_states).Remove(sta_id);
							var state_data = DataBase.states[sta_id];
							if (state_data.icon_index > 0)
								yield return new ActionResultTuple(
									state_data.icon_index,
									MessDamageType.State_Removal,
									false);
						}
					}
				}
				if (this is Game_Actor)
					(this as Game_Actor).quickbar_states_dirty = true;
				// The dirty flag is cleared only when every change has been shown.
				if (result.added_states.Count + result.removed_states.Count == 0)
					states_dirty = false;
			}
		}

		// regen all resources
		internal virtual void regenerate_all(int current_turn)
		{
			if (alive) {
				regenerate_hp();
			}
		}

		// Initialize both HP and TP
		public void set_initial_stats()
		{
		}

		// battle start processing
		internal virtual void on_battle_start()
		{
			slow_hp_rate = hp_rate;
			slow_mp_rate = mp_rate;
			acted_this_turn = false;
		}

		public virtual void on_action_end()
		{
			result.clear();
			remove_states_auto(AutoRemovalTiming.ActionEnd);
			remove_buffs_auto();
			acted_this_turn = true;
		}

		public virtual void on_turn_end(int current_turn)
		{
			result.clear();
			update_buff_turns();
			remove_states_auto(AutoRemovalTiming.TurnEnd);
			acted_this_turn = false;
		}

		public virtual void on_unit_round_end() {
			remove_states_auto(AutoRemovalTiming.UnitRoundEnd);
		}

		internal virtual void on_battle_end()
		{
			result.clear();
			remove_battle_states();
			remove_all_buffs();
			clear_actions();
			// SP is kept after battle only when preserve_tp is set.
			if (!preserve_tp)
				clear_sp();
			slow_hp_rate = hp_rate;
			slow_sp_rate = sp_rate;
			slow_mp_rate = mp_rate;
			appear();
		}

		public virtual void perform_collapse_effect()
		{
		}

		public virtual void perform_death_effect() {
		}

		public virtual string name
		{
			get {
				return _name;
			}
			set
			{
				_name = value;
			}
		}
		
		public virtual int index
		{
			get {
				return -1;
			}
		}

        internal virtual void learn_skill(int s)
		{
		}

		public virtual int screen_z
		{
			get
			{
				return 100;
			}
		}

		public virtual int weapon_icon_index
		{
			get
			{
				return 0;
			}
		}

		internal static Game_CharacterBase.Character_Config death_configuration = new Game_CharacterBase.Character_Config
		{
			center = 3,
			index = 1,
			index_locked = true,
			direction = 8,
			pattern = 1,
			angle = 90,
			step_anime = false,
			verticality = 0,
		};

        internal int pending_clip;

		public virtual void perform_damage_effect()
		{
		}

		public System.Action<Game_BattleCharacter> dealDamageProc;

		public int simulated_sp = 0;
		public int simulated_hp = 0;
		public int simulated_mp = 0;
		public Queue<Game_ActionResult> simulated_result_queue = new Queue<Game_ActionResult>();

		/// <summary>
		/// binary_read must read fields in exactly this order and with these types.
		/// </summary>
		public override void binary_write(BinaryWriter bw)
		{
			base.binary_write(bw);

			bw.Write(character_name);
			bw.Write(character_index);
			bw.Write(action_times);
			bw.Write(speed);
			bw.Write(last_target_index);
			bw.Write(animation_id);
			bw.Write(animation_mirror);
			bw.Write((Int32)sprite_effect_type);
			bw.Write(_name);
		}

		public override void binary_read(BinaryReader br)
		{
			base.binary_read(br);

			character_name = br.ReadString();
			character_index = br.ReadInt32();
			action_times = br.ReadInt32();
			speed = br.ReadSingle();
			last_target_index = br.ReadInt32();
			animation_id = br.ReadInt32();
			animation_mirror = br.ReadBoolean();
			sprite_effect_type = (SpriteEffectType)br.ReadInt32();
			_name = br.ReadString();
		}

		// applying item effect to persistent stats
		public void item_global_effects(UsableItem item) {
			foreach (var effect in item.effects) {
				item_global_effect_apply(effect);
			}
		}

		public override string ToString() => name ?? "";

		internal abstract void battle_setup();

		public abstract Rpg.AnchorPoint get_anchor(Rpg.AnchorType anchorType);

		public bool acted_this_turn = false;
		
		public abstract bool acquatic {get;}

	}
}
