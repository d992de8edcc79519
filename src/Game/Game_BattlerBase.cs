/*
 * Holds the state that actors and enemies share and derives their numbers from it. Parameters come
 * from param_base, param_plus, feature sums and conditional sums, times the buff rate, and are
 * then clamped. Features are collected afresh on every query from feature_objects, which here are
 * only the held states. The hp and mp setters raise a changing flag and call refresh, which clamps
 * the values and may call die; update then moves the slow gauges. Subclasses supply add_state,
 * remove_state and both units, and binary_write and binary_read must keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Game
{
	/// <summary>
	/// Common ground of actors and enemies: HP, SP and MP with their clamping, parameters built
	/// from base values, bonuses, features and buffs, states with their turn and tick counters,
	/// and the skill, item and equipment conditions that follow from the features.
	/// </summary>
	public abstract class Game_BattlerBase
	{
		// Parameter ids (the order of the params terms and of the @params arrays).
		public const int PARAM_MHP = 0;
		public const int PARAM_MSP = 1;
		public const int PARAM_MMP = 2;
		public const int PARAM_ATK = 3;
		public const int PARAM_SAT = 4;   // bonus of skills that cost SP
		public const int PARAM_MAT = 5;   // bonus of skills that cost MP
		public const int PARAM_SPR = 6;   // SP regeneration per turn
		public const int PARAM_MPR = 7;   // MP regeneration per turn
		public const int PARAM_CRP = 8;   // critical power, added on a critical hit
		public const int PARAM_SPST = 9;  // SP at battle start, on top of the maximum
		public const int PARAM_MPST = 10; // MP at battle start
		/// <summary>
		/// Added to a skill's SP cost by skill_sp_cost. A cost of 10 with this param at -3 becomes
		/// 7, and at -15 it becomes 0.
		/// </summary>
		public const int PARAM_SP_COST = 11;
		public const int PARAM_MP_COST = 12;
		// Classic mode has no SP pool: the SP regeneration slot regenerates HP and the SP maximum
		// slot is the initiative bonus.
		public const int PARAM_HPR = PARAM_SPR;
		/// <summary>
		/// Classic mode makes msp and quick read the same value, and the sp setter clamps against
		/// it.
		/// </summary>
		public const int PARAM_QUICK = PARAM_MSP;

		// Ex-parameter ids (xparams terms): evasion, critical rate and hit rate come first,
		// xparam 10 is the durability rate of equipment.
		public const int XPARAM_EVA = 0;
		public const int XPARAM_CRI = 1;
		public const int XPARAM_HIT = 2;
		public const int XPARAM_CEV = 3;
		public const int XPARAM_MEV = 4;
		public const int XPARAM_MRF = 5;
		public const int XPARAM_CNT = 6;
		public const int XPARAM_HRG = 7;

		// Sp-parameter ids (sparams terms).
		public const int SPARAM_TGR = 0;
		public const int SPARAM_GRD = 1;
		public const int SPARAM_REC = 2;
		public const int SPARAM_PHA = 3;
		public const int SPARAM_PDR = 6;
		public const int SPARAM_MDR = 7;
		public const int SPARAM_FDR = 8;
		public const int SPARAM_EXR = 9;

		// Special flags and their ids (BaseItem.Feature.options_special_flag).
		public const int FLAG_ID_AUTO_BATTLE = 0;
		public const int FLAG_ID_GUARD = 1;
		public const int FLAG_ID_SUBSTITUTE = 2;
		public const int FLAG_ID_PRESERVE_TP = 3;

		// Slot type 0 of BaseItem.Feature.options_slot_type.
		public const int SLOT_TYPE_DUAL_WIELD = 0;

		// Icons of buff levels: level 1 and 2 of each param, debuffs after buffs.
		public const int ICON_BUFF_START = 64;
		public const int ICON_DEBUFF_START = 80;

		// Reasons of why_unequippable that are not params.
		public const int UNEQUIPPABLE_NOT_EQUIP = 100;
		/// <summary>
		/// These start at 100, above the param ids, so both kinds of reason can share one list.
		/// </summary>
		public const int UNEQUIPPABLE_TYPE_SEALED = 101;
		public const int UNEQUIPPABLE_NO_SLOT = 102;

		// How much of a gauge the slow rate moves toward the real rate each update.
		const float SLOW_RATE_STEP = 0.02f;

		/// <summary>
		/// Raw values. The hp and mp setters clamp them through refresh, and the sp setter clamps
		/// its own.
		/// </summary>
		protected int _hp;
		protected int _mp;
		protected int _sp;
		protected int _player_index = -1;
		/// <summary>
		/// One slot per param id, sized Actor.ACTOR_PARAM_COUNT. add_param adds to it, and saves
		/// store it.
		/// </summary>
		protected int[] _param_plus;
		/// <summary>
		/// Buff level per param id. param_buff_rate turns level 2 into a factor of 1.5 and level -1
		/// into 0.75.
		/// </summary>
		protected RList<int> _buffs;
		protected RList<int> _buff_turns;
		public RList<int> _states;
		/// <summary>
		/// Keyed by state id. erase_state also drops the key state_id + 1000, so a second counter
		/// per state can live under that key.
		/// </summary>
		protected RDictionary<int, int> _state_turns;
		protected RDictionary<int, int> _state_ticks;
		bool _hidden;
		/// <summary>
		/// Filled by cache_param. param returns these entries unchanged, even after HP, states or
		/// features change, until clear_cached_params runs.
		/// </summary>
		Dictionary<int, int> _cached_params = new Dictionary<int, int>();

		// Result of the last action on this battler; Game_Battler gives it its own battler.
		public Game_ActionResult result = new Game_ActionResult();

		/// <summary>
		/// Set by hide and appear only when the hidden flag really flips.
		/// </summary>
		public bool hidden_changed;
		/// <summary>
		/// Set by erase_state only when a held state was actually removed.
		/// </summary>
		public bool states_dirty;
		public bool particles_dirty;
		public bool lighting_dirty;
		public bool can_wait;
		public int start_turn = -1;

		// Gauges: the slow rates trail the real ones after a change, the change rates preview a
		// pending change.
		public float slow_hp_rate;
		public float slow_sp_rate;
		public float slow_mp_rate;
		public float hp_change_rate;
		public float sp_change_rate;
		public float mp_change_rate;
		/// <summary>
		/// Raised by a setter whose value changes. update_slow_rate lowers it once the slow gauge
		/// has caught up.
		/// </summary>
		protected bool _hp_changing;
		protected bool _sp_changing;
		protected bool _mp_changing;

		public Game_BattlerBase()
		{
			// Fields are written directly, not through the setters, so refresh and its die call do
			// not run on a half-built battler.
			_hp = _mp = _sp = 0;
			_hidden = false;
			clear_param_plus();
			clear_states();
			clear_buffs();
		}

		public int player_index
		{
			get { return _player_index; }
			set { _player_index = value; }
		}

		//
		// HP, SP, MP
		//

		public virtual int hp
		{
			get { return _hp; }
			// The changing flag starts the slow gauge moving. refresh then clamps the value and
			// handles death: with mhp 100, setting 150 leaves hp at 100.
			set
			{
				if (_hp != value)
					_hp_changing = true;
				_hp = value;
				refresh();
			}
		}

		public virtual int mp
		{
			get { return _mp; }
			set
			{
				if (_mp != value)
					_mp_changing = true;
				_mp = value;
				refresh();
			}
		}

		public virtual int sp
		{
			get { return _sp; }
			set
			{
				// The clamp happens here, without refresh, so setting sp never touches states.
				// With msp 30, a value of 45 gives 30 and -5 gives 0.
				var new_sp = Math.Max(Math.Min(value, msp), 0);
				if (_sp != new_sp)
					_sp_changing = true;
				_sp = new_sp;
			}
		}

		// Changes HP by value; without enable_death a loss that would kill leaves 1 HP.
		public void change_hp(int value, bool enable_death)
		{
			// With _hp 10 and no death, value -10 sets hp to 1 and -9 also leaves 1. With death,
			// -15 makes -5, which refresh clamps to 0 and turns into a death.
			if (!enable_death && _hp + value <= 0)
				hp = 1;
			else
				hp += value;
		}

		/// <summary>
		/// A maximum of 0 gives a rate of 0 rather than a division by zero. hp 30 of mhp 120 gives
		/// 0.25.
		/// </summary>
		public float hp_rate { get { return mhp > 0 ? (float)_hp / mhp : 0; } }
		public float mp_rate { get { return mmp > 0 ? (float)_mp / mmp : 0; } }
		public float sp_rate { get { return msp > 0 ? (float)_sp / msp : 0; } }

		// Keeps the previewed changes inside the gauges.
		public void fix_changes()
		{
			// With hp_rate 0.8, a preview of +0.5 becomes +0.2 and a preview of -1 becomes -0.8,
			// so rate plus change stays within 0..1.
			hp_change_rate = Math.Max(Math.Min(hp_change_rate, 1 - hp_rate), -hp_rate);
			sp_change_rate = Math.Max(Math.Min(sp_change_rate, 1 - sp_rate), -sp_rate);
			mp_change_rate = Math.Max(Math.Min(mp_change_rate, 1 - mp_rate), -mp_rate);
		}

		// Moves the slow gauges toward the real rates after a change.
		public virtual void update()
		{
			slow_hp_rate = update_slow_rate(slow_hp_rate, hp_rate, ref _hp_changing);
			slow_sp_rate = update_slow_rate(slow_sp_rate, sp_rate, ref _sp_changing);
			slow_mp_rate = update_slow_rate(slow_mp_rate, mp_rate, ref _mp_changing);
		}

		static float update_slow_rate(float slow_rate, float rate, ref bool changing)
		{
			if (!changing)
				return slow_rate;
			// From a slow rate of 0.50 toward 0.45: 0.48, then 0.46, then the gap of 0.01 is
			// within a step, so it snaps to 0.45 and clears the flag. A full drop from 1 to 0
			// takes about 50 updates.
			if (Math.Abs(rate - slow_rate) <= SLOW_RATE_STEP)
			{
				changing = false;
				return rate;
			}
			return slow_rate + (rate > slow_rate ? SLOW_RATE_STEP : -SLOW_RATE_STEP);
		}

		// Drops resisted states, clamps HP and MP; HP 0 kills a living battler through die(), which
		// adds the death state, and HP above 0 removes it.
		internal virtual void refresh()
		{
			// Resisted states are erased before the clamping because their features feed params,
			// so mhp and mmp are read without them.
			foreach (var state_id in state_resist_set)
				erase_state(state_id);
			_hp = Math.Max(Math.Min(_hp, mhp), 0);
			_mp = Math.Max(Math.Min(_mp, mmp), 0);
			// alive needs exist and no death state. A hidden battler at 0 HP is therefore not
			// killed here, and a dead one is not killed again.
			if (_hp != 0)
				remove_state(death_state_id);
			else if (alive)
				die();
		}

		internal virtual void recover_all()
		{
			// States are cleared first so mhp and mmp are read without their features. The fields
			// are written directly, so no refresh runs.
			clear_states();
			_hp = mhp;
			_mp = mmp;
		}

		// Game_Battler.die has set HP to 0 and cleared states and buffs by now.
		public virtual void die()
		{
			add_state(death_state_id);
		}

		//
		// Parameters
		//

		internal void clear_param_plus()
		{
			_param_plus = new int[Actor.ACTOR_PARAM_COUNT];
		}

		internal virtual void add_param(int param_id, int value)
		{
			// refresh clamps HP and MP to a lowered maximum. _hp 95 with mhp falling from 100 to
			// 80 becomes 80.
			_param_plus[param_id] += value;
			refresh();
		}

		internal virtual int param_base(int param_id)
		{
			// No base here; subclasses give one.
			return 0;
		}

		internal virtual int param_plus(int param_id)
		{
			return _param_plus[param_id];
		}

		internal virtual int param_min(int param_id)
		{
			// Ids above 5 (regeneration, critical power, start values, costs) may fall to -999.
			// mhp stays at least 1, and ATK through MAT stay at least 0.
			if (param_id > 5)
				return -999;
			return param_id == PARAM_MHP ? 1 : 0;
		}

		internal virtual int param_max(int param_id)
		{
			if (param_id == PARAM_MHP)
				return 999999;
			return 9999;
		}

		// PARAM features add to the value; buffs change it by a quarter a level.
		internal virtual float param_buff_rate(int param_id)
		{
			return _buffs[param_id] * 0.25f + 1.0f;
		}

		public virtual int param(int param_id)
		{
			int cached;
			// A cached value wins over any fresh computation.
			if (_cached_params.TryGetValue(param_id, out cached))
				return cached;
			// Base 50 plus 10, features +15 and conditional +5 make 80. Buff level -1 scales that
			// by 0.75 to 60, which is then clamped to min..max and truncated to int.
			float value = param_base(param_id) + param_plus(param_id);
			value += features_sum(FeatureCode.PARAM, param_id) + conditional_sum(FeatureCode.CONDITIONAL_PARAM, param_id);
			value *= param_buff_rate(param_id);
			return (int)Math.Max(Math.Min(value, param_max(param_id)), param_min(param_id));
		}

		// Keeps param(param_id) fixed until clear_cached_params, while a row is drawn.
		public void cache_param(int param_id)
		{
			// Removed first, otherwise param would hand back the old cached value instead of
			// recomputing.
			_cached_params.Remove(param_id);
			_cached_params[param_id] = param(param_id);
		}

		public void clear_cached_params()
		{
			_cached_params.Clear();
		}

		public virtual float xparam(int xparam_id)
		{
			// No base value: with no features, eva, cri and hit are 0.
			return features_sum(FeatureCode.XPARAM, xparam_id) + conditional_sum(FeatureCode.CONDITIONAL_XPARAM, xparam_id);
		}

		// SPARAM features are changes of a rate of 1: +0.15 makes 1.15.
		public virtual float sparam(int sparam_id)
		{
			return 1f + features_sum(FeatureCode.SPARAM, sparam_id) + conditional_sum(FeatureCode.CONDITIONAL_SPARAM, sparam_id);
		}

		// Conditional features count only while the battler has the tag held in value2.
		float conditional_sum(FeatureCode code, int id)
		{
			// value2 is read as a tag id, and has_tag rebuilds the whole feature list for each
			// feature checked.
			float value = 0;
			foreach (var ft in features_with_id(code, id))
				if (has_tag((int)ft.value2))
					value += ft.value;
			return value;
		}

		public int mhp { get { return param(PARAM_MHP); } }
		public int msp { get { return param(PARAM_MSP); } }
		public int mmp { get { return param(PARAM_MMP); } }
		public int atk { get { return param(PARAM_ATK); } }
		public int sat { get { return param(PARAM_SAT); } }
		public int mat { get { return param(PARAM_MAT); } }
		public int spr { get { return param(PARAM_SPR); } }
		public int mpr { get { return param(PARAM_MPR); } }
		public int crp { get { return param(PARAM_CRP); } }
		public int spst { get { return param(PARAM_SPST); } }
		public int mpst { get { return param(PARAM_MPST); } }
		public int hpr { get { return param(PARAM_HPR); } }
		public int quick { get { return param(PARAM_QUICK); } }

		// Only the penalties on SP regeneration: the floor a fading regeneration stops at.
		public int spr_neg { get { return (int)all_features.features_neg_sum(FeatureCode.PARAM, PARAM_SPR); } }

		public float eva { get { return xparam(XPARAM_EVA); } }
		public float cri { get { return xparam(XPARAM_CRI); } }
		public float hit { get { return xparam(XPARAM_HIT); } }
		public float mrf { get { return xparam(XPARAM_MRF); } }
		public float cnt { get { return xparam(XPARAM_CNT); } }
		public float hrg { get { return xparam(XPARAM_HRG); } }

		public float tgr { get { return sparam(SPARAM_TGR); } }
		public float grd { get { return sparam(SPARAM_GRD); } }
		public float rec { get { return sparam(SPARAM_REC); } }
		public float pha { get { return sparam(SPARAM_PHA); } }
		public float pdr { get { return sparam(SPARAM_PDR); } }
		public float mdr { get { return sparam(SPARAM_MDR); } }
		public float fdr { get { return sparam(SPARAM_FDR); } }
		public float exr { get { return sparam(SPARAM_EXR); } }

		//
		// Features
		//

		internal virtual IEnumerable<BaseItem> feature_objects
		{
			// Only states' features count here; overrides can add other sources.
			get { return states.Cast<BaseItem>(); }
		}

		internal virtual RList<BaseItem.Feature> all_features
		{
			get
			{
				// Rebuilt on every call, skipping null objects and null feature lists. Nothing is
				// cached apart from cache_param.
				var list = new RList<BaseItem.Feature>();
				foreach (BaseItem obj in feature_objects)
					if (obj != null && obj.features != null)
						list.AddRange(obj.features);
				return list;
			}
		}

		internal virtual RList<BaseItem.Feature> features(FeatureCode code)
		{
			return new RList<BaseItem.Feature>(all_features.with_code(code));
		}

		internal virtual RList<BaseItem.Feature> features_with_id(FeatureCode code, int id)
		{
			return new RList<BaseItem.Feature>(all_features.with_id(code, id));
		}

		internal virtual float features_pi(FeatureCode code, int id)
		{
			return all_features.features_pi(code, id);
		}

		internal virtual float features_sum(FeatureCode code, int id)
		{
			return all_features.features_sum(code, id);
		}

		internal virtual float features_sum_all(FeatureCode code)
		{
			return all_features.features_sum_all(code);
		}

		internal virtual RList<int> features_set(FeatureCode code)
		{
			// One entry per feature, so ids can repeat, which is why all_tags applies Distinct.
			return new RList<int>(all_features.set_datas(code));
		}

		public bool has_tag(int tag_id)
		{
			return features_set(FeatureCode.TAG).Contains(tag_id);
		}

		public IEnumerable<int> all_tags
		{
			get { return features_set(FeatureCode.TAG).Distinct(); }
		}

		internal virtual float damage_reduction(int element_id)
		{
			return features_sum(FeatureCode.DAMAGE_REDUCTION, element_id);
		}

		internal virtual float debuff_rate(int param_id)
		{
			return features_pi(FeatureCode.DEBUFF_RATE, param_id);
		}

		internal virtual float state_rate(int state_id)
		{
			return features_pi(FeatureCode.STATE_RATE, state_id);
		}

		internal virtual RList<int> state_resist_set
		{
			get { return features_set(FeatureCode.STATE_RESIST); }
		}

		internal virtual bool state_resist(int state_id)
		{
			return state_resist_set.Contains(state_id);
		}

		public virtual RList<int> atk_elements
		{
			get { return features_set(FeatureCode.ATK_ELEMENT); }
		}

		internal virtual RList<int> atk_states
		{
			get { return features_set(FeatureCode.ATK_STATE); }
		}

		internal virtual float atk_states_rate(int state_id)
		{
			return features_sum(FeatureCode.ATK_STATE, state_id);
		}

		internal virtual float atk_speed
		{
			get { return features_sum_all(FeatureCode.ATK_SPEED); }
		}

		internal virtual float atk_times_add
		{
			// A negative total counts as 0: -2 gives 0 extra attacks.
			get { return Math.Max(features_sum_all(FeatureCode.ATK_TIMES), 0); }
		}

		public RList<int> added_skill_types
		{
			get { return features_set(FeatureCode.STYPE_ADD); }
		}

		internal bool skill_type_sealed(int stype_id)
		{
			return features_set(FeatureCode.STYPE_SEAL).Contains(stype_id);
		}

		internal RList<int> added_skills
		{
			get { return features_set(FeatureCode.SKILL_ADD); }
		}

		internal bool skill_sealed(int skill_id)
		{
			return features_set(FeatureCode.SKILL_SEAL).Contains(skill_id);
		}

		// Skills that hit their own battler at every turn.
		public RList<int> sustain_skill_set
		{
			get { return features_set(FeatureCode.SKILL_SELF_HIT_TURN_END); }
		}

		public RList<int> start_state_set
		{
			get { return features_set(FeatureCode.START_STATE); }
		}

		internal bool equip_wtype_ok(int wtype_id)
		{
			return features_set(FeatureCode.EQUIP_WTYPE).Contains(wtype_id);
		}

		internal bool equip_atype_ok(int atype_id)
		{
			return features_set(FeatureCode.EQUIP_ATYPE).Contains(atype_id);
		}

		internal bool equip_type_fixed(int etype_id)
		{
			return features_set(FeatureCode.EQUIP_FIX).Contains(etype_id);
		}

		internal bool equip_type_sealed(int etype_id)
		{
			return features_set(FeatureCode.EQUIP_SEAL).Contains(etype_id);
		}

		public bool dual_wield
		{
			get { return features_set(FeatureCode.SLOT_TYPE).Contains(SLOT_TYPE_DUAL_WIELD); }
		}

		// Chances of one more action each.
		internal IEnumerable<float> action_plus_set
		{
			// Not summed: features of 0.5 and 0.3 give two separate chances.
			get { return features(FeatureCode.ACTION_PLUS).Select(ft => ft.value); }
		}

		internal bool special_flag(int flag_id)
		{
			return features(FeatureCode.SPECIAL_FLAG).Any(ft => ft.data_id == flag_id);
		}

		internal int collapse_type
		{
			get
			{
				var set = features_set(FeatureCode.COLLAPSE_TYPE);
				// The highest collapse id among the features, or 0 when there are none.
				return set.Count > 0 ? set.Max() : 0;
			}
		}

		public bool party_ability(int ability_id)
		{
			return features(FeatureCode.PARTY_ABILITY).Any(ft => ft.data_id == ability_id);
		}

		public bool auto_battle { get { return special_flag(FLAG_ID_AUTO_BATTLE); } }
		public bool guard { get { return special_flag(FLAG_ID_GUARD) && movable; } }
		public bool substitute { get { return special_flag(FLAG_ID_SUBSTITUTE) && movable; } }
		public bool preserve_tp { get { return special_flag(FLAG_ID_PRESERVE_TP); } }

		//
		// States
		//

		public int death_state_id { get { return 1; } }

		internal virtual void clear_states()
		{
			_states = new RList<int>();
			_state_turns = new RDictionary<int, int>();
			_state_ticks = new RDictionary<int, int>();
		}

		internal virtual void erase_state(int state_id)
		{
			// states_dirty changes only if the state was held. Turns are dropped under both id and
			// id + 1000, and ticks under id. No refresh runs.
			if (_states.Remove(state_id))
				states_dirty = true;
			_state_turns.Remove(state_id);
			_state_turns.Remove(state_id + 1000);
			_state_ticks.Remove(state_id);
		}

		public abstract void add_state(int state_id);

		public abstract void remove_state(int state_id);

		public bool state(int state_id)
		{
			return _states.Contains(state_id);
		}

		public bool death_state { get { return state(death_state_id); } }

		// A copy: callers remove states while they go through it.
		public IEnumerable<State> states
		{
			get { return _states.Select(id => DataBase.states[id]).ToList(); }
		}

		internal virtual List<int> state_offset_by(int state_id)
		{
			// Held states with a STATE_OFFSET feature that names state_id.
			return states.Where(x => x.features.Any(f => f.code == FeatureCode.STATE_OFFSET && f.data_id == state_id)).Select(x => x.id).ToList();
		}

		internal virtual List<int> states_removed_by(int state_id)
		{
			// Read from the database state's own features, whether or not the battler holds it.
			return DataBase.states[state_id].features.Where(x => x.code == FeatureCode.STATE_REMOVE).Select(x => x.data_id).ToList();
		}

		internal virtual void sort_states()
		{
			// Ascending spriority, so lower values come first in states, state_icons and the
			// search of most_important_state_text.
			_states.Sort((int a, int b) => DataBase.states[a].spriority.CompareTo(DataBase.states[b].spriority));
		}

		public IEnumerable<int> state_icons
		{
			get { return states.Select(s => s.icon_index).Where(i => i != 0).ToList(); }
		}

		public List<int> state_icons_reverse
		{
			get
			{
				var icons = state_icons.ToList();
				icons.Reverse();
				return icons;
			}
		}

		public IEnumerable<int> buff_icons
		{
			get
			{
				var icons = new List<int>();
				for (var i = 0; i < _buffs.Count; i++)
					if (_buffs[i] != 0)
						icons.Add(buff_icon_index(_buffs[i], i));
				return icons;
			}
		}

		internal int buff_icon_index(int buff_level, int param_id)
		{
			// Level 2 on param 3 gives 64 + 8 + 3 = 75. Level -1 on param 3 gives 80 + 0 + 3 = 83.
			if (buff_level > 0)
				return ICON_BUFF_START + (buff_level - 1) * 8 + param_id;
			if (buff_level < 0)
				return ICON_DEBUFF_START + (-buff_level - 1) * 8 + param_id;
			return 0;
		}

		public State.Restriction restriction
		{
			get
			{
				// The highest restriction of any held state, or None with no states.
				var value = State.Restriction.None;
				foreach (var s in states)
					if (s.restriction > value)
						value = s.restriction;
				return value;
			}
		}

		public string most_important_state_text
		{
			get
			{
				// The first held state, in sorted order, whose message3 is non-empty.
				foreach (var s in states)
					if (!string.IsNullOrEmpty(s.message3))
						return s.message3;
				return "";
			}
		}

		internal void clear_buffs()
		{
			_buffs = new RList<int>(new int[Actor.ACTOR_PARAM_COUNT]);
			_buff_turns = new RList<int>(new int[Actor.ACTOR_PARAM_COUNT]);
		}

		//
		// Existence and ability to act
		//

		public bool hidden { get { return _hidden; } }

		public void hide()
		{
			if (!_hidden)
				hidden_changed = true;
			_hidden = true;
		}

		public void appear()
		{
			if (_hidden)
				hidden_changed = true;
			_hidden = false;
		}

		/// <summary>
		/// A hidden battler counts as neither dead nor alive, and is neither movable nor normal.
		/// </summary>
		public bool exist { get { return !hidden; } }
		public bool dead { get { return exist && death_state; } }
		public bool alive { get { return exist && !death_state; } }
		public bool normal { get { return exist && restriction == State.Restriction.None; } }
		public bool inputable { get { return normal && !auto_battle; } }
		public bool movable { get { return exist && restriction < State.Restriction.CannotMove; } }
		/// <summary>
		/// Confused only while the restriction lies from AttackAnEnemy through AttackAlly.
		/// </summary>
		public bool confusion { get { return exist && restriction >= State.Restriction.AttackAnEnemy && restriction <= State.Restriction.AttackAlly; } }
		public State.Restriction confusion_level { get { return confusion ? restriction : State.Restriction.None; } }

		public virtual bool in_battle
		{
			get { return friends_unit != null && friends_unit.in_battle; }
		}

		public virtual Actor actor { get { return null; } }
		public virtual Rpg.Enemy enemy { get { return null; } }
		public abstract Game_Unit friends_unit { get; }
		public abstract Game_Unit opponents_unit { get; }

		//
		// Skills, items and equipment
		//

		internal virtual bool skill_wtype_ok(Skill skill)
		{
			// Any weapon type passes here; overrides can restrict it.
			return true;
		}

		// Cost params change the cost of skills that have that cost.
		public int skill_mp_cost(Skill skill)
		{
			// Only a skill that already has an MP cost is changed. Cost 8 with param -10 gives 0,
			// not -2.
			return skill.mp_cost > 0 ? Math.Max(skill.mp_cost + param(PARAM_MP_COST), 0) : 0;
		}

		public int skill_sp_cost(Skill skill)
		{
			return skill.sp_cost > 0 ? Math.Max(skill.sp_cost + param(PARAM_SP_COST), 0) : 0;
		}

		internal bool skill_cost_payable(Skill skill)
		{
			// Compared against the costs after the cost params are applied.
			return sp >= skill_sp_cost(skill) && mp >= skill_mp_cost(skill);
		}

		internal void pay_skill_cost(Skill skill)
		{
			// The mp setter refreshes and clamps at 0, and the sp setter clamps at 0.
			mp -= skill_mp_cost(skill);
			sp -= skill_sp_cost(skill);
		}

		internal bool occasion_ok(UsableItem item)
		{
			return in_battle ? item.battle_ok : item.menu_ok;
		}

		internal bool usable_item_conditions_met(UsableItem item)
		{
			return movable && occasion_ok(item);
		}

		internal bool skill_conditions_met(Skill skill)
		{
			// A null skill fails the first test, so a non-skill passed in through the other
			// overload also gives false.
			return skill != null && usable_item_conditions_met(skill) &&
				skill_wtype_ok(skill) && skill_cost_payable(skill) &&
				!skill_sealed(skill.id) && !skill_type_sealed(skill.stype_id);
		}

		internal bool skill_conditions_met(Game_BaseItem item)
		{
			return skill_conditions_met(item.@object as Skill);
		}

		public virtual bool usable(Game_BaseItem item)
		{
			if (item == null)
				return false;
			if (item.is_skill)
				return skill_conditions_met(item);
			if (item.is_item)
				return usable_item_conditions_met((UsableItem)item.@object);
			return false;
		}

		public virtual bool equippable(Game_BaseItem item)
		{
			return unequippable_reasons(item).Count == 0;
		}

		// Reasons from 100 up: not equipment, its slot type sealed, no slot for its kind.
		public virtual List<int> why_unequippable(Game_BaseItem item)
		{
			return unequippable_reasons(item);
		}

		List<int> unequippable_reasons(Game_BaseItem item)
		{
			var reasons = new List<int>();
			// At most one reason, tested in this order. Equipment that is neither a weapon nor an
			// armor gets UNEQUIPPABLE_NO_SLOT.
			var equip = item?.@object as EquipItem;
			if (equip == null || !item.is_equip)
				reasons.Add(UNEQUIPPABLE_NOT_EQUIP);
			else if (equip_type_sealed(equip.etype_id))
				reasons.Add(UNEQUIPPABLE_TYPE_SEALED);
			else
			{
				var weapon = equip as Weapon;
				var armor = equip as Armor;
				bool kind_ok = weapon != null ? equip_wtype_ok(weapon.wtype_id)
					: armor != null && equip_atype_ok(armor.atype_id);
				if (!kind_ok)
					reasons.Add(UNEQUIPPABLE_NO_SLOT);
			}
			return reasons;
		}

		public int attack_skill_id { get { return 1; } }
		public int guard_skill_id { get { return 2; } }

		public bool attack_usable
		{
			// Database skill 1, checked under the same cost, seal and occasion rules as any skill.
			get { return skill_conditions_met(DataBase.skills[attack_skill_id]); }
		}

		protected virtual void apply_battlestart_states()
		{
			// Each START_STATE feature adds its state through the subclass's add_state.
			foreach (var state_id in start_state_set)
				add_state(state_id);
		}

		//
		// Save data
		//

		/// <summary>
		/// binary_read reads the same fields in the same order.
		/// </summary>
		public virtual void binary_write(BinaryWriter bw)
		{
			// The order must match binary_read, or saves read back into the wrong fields. Cached
			// params, gauges, dirty flags and result are not saved.
			bw.Write(_hp);
			bw.Write(_mp);
			bw.Write(_sp);
			bw.Write(_param_plus);
			bw.Write(_buffs);
			bw.Write(_buff_turns);
			bw.Write(_states);
			bw.Write(_state_turns);
			bw.Write(_state_ticks);
			bw.Write(_hidden);
		}

		public virtual void binary_read(BinaryReader br)
		{
			_hp = br.ReadInt32();
			_mp = br.ReadInt32();
			_sp = br.ReadInt32();
			// When a collection reads back as null, a fresh one of the constructor's sizes takes
			// its place. Fields are set directly, so no refresh runs.
			_param_plus = br.ReadArrayOf<int>(false) ?? new int[Actor.ACTOR_PARAM_COUNT];
			_buffs = br.ReadRListV<int>() ?? new RList<int>(new int[Actor.ACTOR_PARAM_COUNT]);
			_buff_turns = br.ReadRListV<int>() ?? new RList<int>(new int[Actor.ACTOR_PARAM_COUNT]);
			_states = br.ReadRListV<int>() ?? new RList<int>();
			_state_turns = br.Read<RDictionary<int, int>>() ?? new RDictionary<int, int>();
			_state_ticks = br.Read<RDictionary<int, int>>() ?? new RDictionary<int, int>();
			_hidden = br.ReadBoolean();
		}
	}
}
