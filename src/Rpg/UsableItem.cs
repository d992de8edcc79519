/*
 * Defines the shared data of usable items: targeting scope, usage occasion and hit type, with
 * read-only predicates derived from them. It also holds a list of Effect records and the code that
 * turns an item into the text of its description line. Effect and the item both serialize their
 * fields in a fixed order, so each binary_read must stay in step with the matching binary_write.
 * make_description_line builds text from hit chance, scope icon, repeat count, the damage preview
 * from make_damage_string_preview and each shown effect's ToStringEx. Talent bonuses from a
 * features array are counted in the damage preview or in the effect texts, not both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELRILOR.Base;
using Microsoft.Xna.Framework;

namespace PELRILOR.Rpg
{
	// base definition for usable items
	[Serializable]
	public class UsableItem : BaseItem
	{
		// Scope enum	
		// these are common accross all usable items
		// Each one displays a fitting icon in RPG Maker
		public enum Scope { None, OneEnemy, AllEnemies, RandomEnemy, _2_RandomEnemies, _3_RandomEnemies, _4_RandomEnemies, OneAlly, AllAllies, DeadAlly, DeadAlliesAll, TheUser
			, _2_DistinctEnemies, _3_DistinctEnemies, _4_DistinctEnemies }

		// Occasion enum

		public enum Occasion { Always, BattleOnly, MenuOnly, Never, BuildingOnly }

		// HitType enum

		public enum HitType { CertainHit, PhysicalAttack, MagicalAttack }

		// true when scope targets one enemy
		public bool for_one { get { return scope == Scope.OneEnemy || scope == Scope.RandomEnemy || scope == Scope.OneAlly || scope == Scope.DeadAlly || scope == Scope.TheUser; } }
		// true when scope targets two enemies
		public bool for_two { get { return scope == Scope._2_RandomEnemies || scope == Scope._2_DistinctEnemies; } }
		// true when scope targets three enemies
		public bool for_three { get { return scope == Scope._3_RandomEnemies || scope == Scope._3_DistinctEnemies; } }
		// true when scope targets four enemies
		public bool for_four { get { return scope == Scope._4_RandomEnemies || scope == Scope._4_DistinctEnemies; } }
		// true when scope targets a random enemy
		public bool for_random { get { return scope == Scope.RandomEnemy || scope == Scope._2_RandomEnemies || scope == Scope._3_RandomEnemies || scope == Scope._4_RandomEnemies
				|| scope == Scope._2_DistinctEnemies || scope == Scope._3_DistinctEnemies || scope == Scope._4_DistinctEnemies; } }
		// true when scope targets unique enemies
		public bool for_distinct { get { return scope == Scope._2_DistinctEnemies || scope == Scope._3_DistinctEnemies || scope == Scope._4_DistinctEnemies; } }
		// number of targets
		public int number_of_targets { get { return for_one ? 1 : (for_two ? 2 : (for_three ? 3 : (for_four ? 4 : 0))); } }
		// true when scope targets for all
		public bool for_all { get { return scope == Scope.AllEnemies || scope == Scope.AllAllies || scope == Scope.DeadAlliesAll; } }
		// true when scope targets a given enemy
		public bool for_opponent { get { return scope == Scope.OneEnemy || scope == Scope.AllEnemies || scope == Scope.RandomEnemy || scope == Scope._2_RandomEnemies || scope == Scope._3_RandomEnemies
				|| scope == Scope._4_RandomEnemies || scope == Scope._2_DistinctEnemies || scope == Scope._3_DistinctEnemies || scope == Scope._4_DistinctEnemies; } }
		// true when scope targets a ally
		public bool for_friend { get { return scope == Scope.OneAlly || scope == Scope.AllAllies || scope == Scope.DeadAlly || scope == Scope.DeadAlliesAll || scope == Scope.TheUser; } }
		// true when scope targets a dead ally
		public bool for_dead_friend { get { return scope == Scope.DeadAlly || scope == Scope.DeadAlliesAll; } }
		// true when scope targets the user
		public bool for_user { get { return scope == Scope.TheUser; } }
		// true when scope will need a target selection
		public bool need_selection { get { return scope == Scope.OneEnemy || scope == Scope.OneAlly || scope == Scope.DeadAlly; } }
		// check if usable in the context of battle
		public bool battle_ok { get { return occasion == Occasion.Always || occasion == Occasion.BattleOnly; } }
		// check if usable in a menu
		public bool menu_ok { get { return occasion == Occasion.Always || occasion == Occasion.MenuOnly; } }
		// certain hit
		public bool certain { get { return hit_type == HitType.CertainHit; } }
		// check if uses physical attacks
		public bool physical { get { return hit_type == HitType.PhysicalAttack; } }
		// check if uses magical attacks
		public bool magical { get { return hit_type == HitType.MagicalAttack; } }

		
		/// <summary> Effect defition class </summary>
		[Serializable]
		public class Effect : IBinarizable
		{
			/// <summary>
			/// code decides how the other three fields are read: data_id indexes states, skills,
			/// params, ingredient tags, common events or a vocab entry, depending on the code.
			/// </summary>
			public EffectCode code;		/// <summary> Effect ID	</summary>
			public int data_id;			/// <summary> Effect data	</summary>
			public float value1;		/// <summary> Effect value 1	</summary>
			public float value2;		/// <summary> Effect value 2	</summary>

			public Effect() { }
			public Effect(BinaryReader br) { binary_read(br); }
			/// <summary>
			/// Reads two Int32 values and then two Singles; this must match the write order in
			/// binary_write below.
			/// </summary>
			public void binary_read(BinaryReader br) { 
				code = (EffectCode)br.ReadInt32();
				data_id = br.ReadInt32();
				value1 = br.ReadSingle();
				value2 = br.ReadSingle();
			}
			public void binary_write(BinaryWriter bw) {
                bw.Write((int)code);
                bw.Write(data_id);
                bw.Write(value1);
                bw.Write(value2);
			}

			public Effect(EffectCode code, int data_id, float value1, float value2)
			{
				this.code = code;
				this.data_id = data_id;
				this.value1 = value1;
				this.value2 = value2;
			}
			// so-called icon mode
			public string ToStringEx(int bonus)
			{
				// Icon-mode text. Recovery codes show percent and flat parts followed by the
				// param's icon, and only HP/SP/MP take the talent bonus; codes not listed here use
				// ToString.
				switch (code) {
                // Example: value1 = 10, value2 = 50, bonus = 5 gives "+10%+55\I[n]", where n is
                // the icon of params[0].
                case EffectCode.RECOVER_HP:
                        // Recover HP
					return string.Format("{0}\\I[{1}]", format_percent_effect(bonus), DataBase.system.terms.@params[0].icon_index); // HP
                case EffectCode.RECOVER_SP:
						// Recover SP
                    return string.Format("{0}\\I[{1}]", format_percent_effect(bonus), DataBase.system.terms.@params[1].icon_index); // SP
                case EffectCode.RECOVER_MP:
						// Recover MP
                    return string.Format("{0}\\I[{1}]", format_percent_effect(bonus), DataBase.system.terms.@params[2].icon_index); // MP
                // Hunger, thirst and sleep ignore the bonus and show value2 divided by 10, e.g.
                // value2 = 200 gives "+20".
                case EffectCode.RECOVER_HUNGER:
                        // Recover fullness
                    return string.Format("{0}\\I[{1}]", format_percent_effect_10th(), DataBase.system.terms.@params[30].icon_index);
                case EffectCode.RECOVER_THIRST:
                        // Recover hydration
                    return string.Format("{0}\\I[{1}]", format_percent_effect_10th(), DataBase.system.terms.@params[31].icon_index);
                case EffectCode.RECOVER_SLEEP:
                        // Recover stamina
                    return string.Format("{0}\\I[{1}]", format_percent_effect_10th(), DataBase.system.terms.@params[32].icon_index);
                // value1 is truncated to int and signed, and the vocab key uses data_id + 1 with
                // two digits, so data_id 0 reads "scope_01".
                case EffectCode.HATE:
                    return string.Format("{0:+#;-#;0} \\I[{1}] {2}", (int) value1, DataBase.system.terms.@params[22].icon_index, DataBase.system.terms.vocab[string.Format("scope_{0:00}", data_id + 1)].ToStringEx(true));
                // data_id 0 shows the "effect_carry_wp_state" text instead of a state. value1 is a
                // percent chance: at 100 or more only the icon appears, while 30 gives "\I[n]
                // 30%".
                case EffectCode.ADD_STATE:
                        // Add State
                        if (data_id == 0)
                            return Vocab.get("effect_carry_wp_state");
                        else if (value1 >= 100)
                            return string.Format(@"\I[{0}]", DataBase.states[data_id].icon_index);
                        else
                            return string.Format(@"\I[{0}] {1}%", DataBase.states[data_id].icon_index, value1);
                // Same threshold as ADD_STATE, but the text starts with a minus and has no space
                // before the percent.
                case EffectCode.REMOVE_STATE:
                        // Remove state
                        if (value1 >= 100)
                            return string.Format(@"-\I[{0}]", DataBase.states[data_id].icon_index);
                        else
                            return string.Format(@"-\I[{0}]{1}%", DataBase.states[data_id].icon_index, value1);
                // Shows the chained skill's icon, with the percent appended only when value1 is
                // below 100.
                case EffectCode.CHAINED_SKILL:
                        // Chained Skill
                        if (value1 >= 100)
                            return "Chain " + DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconOnly);
                        else
                            return "Chain " + string.Format("{0}{1}%", DataBase.skills[data_id].ToStringEx(ListDisplayMode.IconOnly), value1);
				// Every code not handled above falls back to the labelled text from ToString.
				default:
						// Other
                    return ToString();
				}
			}
			// must match the switch of ToStringEx()
			public object GetTagForDescription() {
					// Returns the database object whose icon ToStringEx shows for the same code: a
					// param term, a state or a skill. It returns null for any other code, so both
					// switches must be kept in step.
					switch (code) {
					case EffectCode.RECOVER_HP:
							return DataBase.system.terms.@params[0];
					case EffectCode.RECOVER_SP:
							return DataBase.system.terms.@params[1];
					case EffectCode.RECOVER_MP:
							return DataBase.system.terms.@params[2];
					case EffectCode.RECOVER_HUNGER:
							return DataBase.system.terms.@params[30];
					case EffectCode.RECOVER_THIRST:
							return DataBase.system.terms.@params[31];
					case EffectCode.RECOVER_SLEEP:
							return DataBase.system.terms.@params[32];
					case EffectCode.HATE:
							return DataBase.system.terms.@params[22];
					case EffectCode.ADD_STATE:
					case EffectCode.REMOVE_STATE:
							return DataBase.states[data_id];
					case EffectCode.CHAINED_SKILL:
							return DataBase.skills[data_id];
					default:
							// Other
							return null;
					}
				}

			/// <summary>
			/// Labelled text form: it uses IconName display mode, passes a bonus of 0 to the
			/// recovery formats, and covers more codes than ToStringEx.
			/// </summary>
			public override string ToString()
			{
				ListDisplayMode mode = ListDisplayMode.IconName;
				switch (code) {
				case EffectCode.RECOVER_HP:
						// Recover HP
                    return string.Format("{0}\\I[{1}]", format_percent_effect(0), DataBase.system.terms.@params[0].icon_index); // HP
                case EffectCode.RECOVER_SP:
						// Recover SP
                    return string.Format("{0}\\I[{1}]", format_percent_effect(0), DataBase.system.terms.@params[1].icon_index); // SP
                case EffectCode.RECOVER_MP:
						// Recover MP
                    return string.Format("{0}\\I[{1}]", format_percent_effect(0), DataBase.system.terms.@params[2].icon_index); // MP
                case EffectCode.RECOVER_HUNGER:
						// Recover fullness
					return string.Format("{0}\\I[{1}]", format_percent_effect_10th(), DataBase.system.terms.@params[30].icon_index);
                case EffectCode.RECOVER_THIRST:
						// Recover hydration
					return string.Format("{0}\\I[{1}]", format_percent_effect_10th(), DataBase.system.terms.@params[31].icon_index);
                case EffectCode.RECOVER_SLEEP:
						// Recover stamina
					return string.Format("{0}\\I[{1}]", format_percent_effect_10th(), DataBase.system.terms.@params[32].icon_index);
                case EffectCode.HATE:
					// Here the scope vocab key uses data_id as is, so data_id 3 reads "scope_03";
					// the param term itself is formatted rather than its icon.
					return string.Format("{0:+#;-#;0} {1} {2}", (int)value1, DataBase.system.terms.@params[22], DataBase.system.terms.vocab[string.Format("scope_{0:00}", data_id)].ToStringEx(true));
                case EffectCode.GAIN_TP:
					return string.Format("Gain TP - {0}", value1);
                // Below 100 the chance is shown in parentheses; data_id 0 again shows the
                // "effect_carry_wp_state" text.
                case EffectCode.ADD_STATE:
						// Add State
						if (value1 < 100)
							return string.Format("{0}: {1} ({2}%)", Vocab.get("effect_add_state"),data_id == 0 ? Vocab.get("effect_carry_wp_state") : DataBase.states[data_id].ToStringEx(mode), value1);
						else
							return Vocab.get("effect_add_state") + ": " + (data_id == 0 ? Vocab.get("effect_carry_wp_state") : DataBase.states[data_id].ToStringEx(mode));
                case EffectCode.REMOVE_STATE:
						// Remove state
						if (value1 < 100)
							return string.Format("{0}: {1} ({2}%)", Vocab.get("effect_rem_state"), DataBase.states[data_id].ToStringEx(mode), value1);
						else
							return Vocab.get("effect_rem_state") + ": " + DataBase.states[data_id].ToStringEx(mode);
                case EffectCode.CHAINED_SKILL:
						// Chained Skill
						return string.Format("Chained Skill - {0} - {1}%", DataBase.skills[data_id].ToStringEx(mode), value1);
                case EffectCode.DIRECT_INGREDIENT:
						// Direct ingredient
						return string.Format("Direct Ingredient - {0} - {1}%", DataBase.system.terms.it_tags[data_id], value1);
                case EffectCode.REVERT_INGREDIENT:
						// Revert ingredient
						return string.Format("Revert Ingredient - {0} - {1}%", DataBase.system.terms.it_tags[data_id], value1);
                // For the four buff codes, data_id indexes params and value1 is printed as a count
                // of turns.
                case EffectCode.ADD_BUFF:
						// Add buff
						return string.Format("Add Buff - {0} - {1} turns", DataBase.system.terms.@params[data_id], value1);
                case EffectCode.ADD_DEBUFF:
						// Add Debuff
						return string.Format("Add Debuff - {0} - {1} turns", DataBase.system.terms.@params[data_id], value1);
                case EffectCode.REMOVE_BUFF:
						// Remove Buff
						return string.Format("Remove Buff - {0} - {1} turns", DataBase.system.terms.@params[data_id], value1);
                case EffectCode.REMOVE_DEBUFF:
						// Remove Debuff
						return string.Format("Remove Debuff - {0} - {1} turns", DataBase.system.terms.@params[data_id], value1);
                // The text comes from the vocab entry "special_effect_" followed by data_id.
                case EffectCode.SPECIAL:
						// Special
						return Vocab.get_ex(string.Format("special_effect_{0}", data_id));
                case EffectCode.GROW:
						// Grow
						return string.Format("Grow - {0} - +{1}p", DataBase.system.terms.@params[data_id], value1);
                case EffectCode.LEARN_SKILL:
						// Learn Skill
						return string.Format("Learn Skill - {0}", DataBase.skills[data_id].name);
                case EffectCode.COMMON_EVENT:
						// Common Event
						return "Common Event - " + DataBase.common_events[data_id].name;
				// Any code without a case returns this fixed literal.
				default:
						// Other
					return "??? Feature non traducibile ???";
				}
			}
                /// <summary>
                /// Builds a signed percent from value1 and a signed flat amount from value2 +
                /// bonus, and leaves out each part whose raw value is 0. The bonus is therefore
                /// dropped when value2 is 0, and the result is empty when both values are 0.
                /// </summary>
                string format_percent_effect(int bonus)
                {
                    string s = "";
                    if (value1 != 0) s += string.Format("{0:+#;-#;0}%", value1);
                    if (value2 != 0) s += string.Format("{0:+#;-#;0}", value2 + bonus);
                    return s;
                }
                /// <summary>
                /// Like format_percent_effect but takes no bonus and scales the flat part down by
                /// 10.
                /// </summary>
                string format_percent_effect_10th()
                {
                    string s = "";
                    if (value1 != 0) s += string.Format("{0:+#;-#;0}%", value1);
                    if (value2 != 0) s += string.Format("{0:+#;-#;0}", value2 / 10f);
                    return s;
                }
            
			/// <summary>
			/// Resets to RECOVER_HP with data_id 0 and both values at 0.
			/// </summary>
			public void clear()
			{
				code = EffectCode.RECOVER_HP;
				data_id = 0;
				value1 = value2 = 0;
			}
		}

			/// <summary>
			/// scope, occasion and hit_type are the inputs of every predicate above.
			/// </summary>
			public Scope scope;
			public Occasion occasion;
			public int sp_gain;
			/// <summary>
			/// A new item starts with a 100 success rate and a single repeat; binary_read
			/// overwrites both.
			/// </summary>
			public int success_rate = 100;
			public int repeats = 1;
			public HitType hit_type;
			public int battleclip_id;
			public int animation_1;
			public int animation_2;
	        [Obsolete]
	        public Damage damage { get { return damages[0]; } }
	        /// <summary>
	        /// A new item starts with one default Damage, which keeps the damage property usable.
	        /// </summary>
	        public Damage[] damages = new Damage[]{new Damage()};
			public Effect[] effects = new Effect[0];
            public LocString naming_bits = new LocString(string.Empty);
            public int naming_format;
			/// <summary>
			/// recipe is read by references to tell whether another item is used in it.
			/// </summary>
			public Recipe recipe = null;	// null for no recipe
	        public bool no_durability_damage;		// don't consume durability when used.
            public LocString MessageUsing = new LocString(string.Empty);
	        public int ingredient_color;
	        /// <summary>
	        /// Fields are read in this exact order after the base fields. It is not the declaration
	        /// order (success_rate comes before repeats and sp_gain), and binary_write must mirror
	        /// it.
	        /// </summary>
	        public override void binary_read(BinaryReader br) {
			base.binary_read(br);
			scope = (Scope)br.ReadInt32();
			occasion = (Occasion)br.ReadInt32();
			success_rate = br.ReadInt32();
			repeats = br.ReadInt32();
			sp_gain = br.ReadInt32();
			hit_type = (HitType)br.ReadInt32();
			battleclip_id = br.ReadInt32();
			damages = br.ReadArrayOfBin<Damage>();
			effects = br.ReadArrayOfBin<Effect>();
			recipe = br.Read<Recipe>();
            no_durability_damage = br.ReadBoolean();
			animation_1 = br.ReadInt32();
			animation_2 = br.ReadInt32();
			naming_format = br.ReadInt32();
            naming_bits = new LocString(br.ReadString()); 
            // When LocString.dic_locked is false, Simplify runs with this item, its id and the key
            // pattern "{0}_BITS", and a true result sets touched.
            if (!LocString.dic_locked && naming_bits.Simplify(this, id, "{0}_BITS"))
                touched = true;
            MessageUsing = new LocString(br.ReadString()); 
            if (!LocString.dic_locked && MessageUsing.Simplify(this, id, "{0}_USINGMESS"))
                touched = true;
            ingredient_color = br.ReadInt32();
        }
        /// <summary>
        /// The two LocStrings are written as their key strings, which binary_read wraps back into
        /// LocString objects.
        /// </summary>
        public override void binary_write(BinaryWriter bw) {
            base.binary_write(bw);
            bw.Write((int)scope);
            bw.Write((int)occasion);
            bw.Write(success_rate);
            bw.Write(repeats);
            bw.Write(sp_gain);
            bw.Write((int)hit_type);
            bw.Write(battleclip_id);
			bw.Write<Damage>(damages);
			bw.Write<Effect>(effects);
			bw.Write<Recipe>(recipe);
			bw.Write(no_durability_damage);
            bw.Write(animation_1);
            bw.Write(animation_2);
			bw.Write(naming_format);
			bw.Write(naming_bits.key);
			bw.Write(MessageUsing.key);
			bw.Write(ingredient_color);
        }

		/// <summary>
		/// default constructor
		/// </summary>
		public UsableItem()
		{

		}
		/// <summary>
		/// Performs a binary deserialization of a UsableItem
		/// </summary>
		/// <param name="br"></param>
		public UsableItem(BinaryReader br) {
			// Fills every field from the stream through the virtual binary_read.
			binary_read(br);
		}

		/// <summary>
		/// Extended description for item list
		/// </summary>
		public virtual string make_description_line(int user_atk, int user_sat, int user_mat, int user_element, float user_hit, Feature[] features, bool ClassicMode) {
			// The hit chance is shown only for non-certain items with user_hit below 1, e.g. 0.754
			// gives "75%".
			string desc = "";
			if (!certain && user_hit < 1) desc += string.Format("{0}%", (int)Math.Round(user_hit * 100));	// 75%

			// The icon index is 671 plus the scope ordinal, so AllEnemies (ordinal 2) gives icon
			// 673.
			if (scope != Scope.None) desc += string.Format(" \\I[{0}] ", 671 + (int)scope); // scope icon
			if (repeats > 1) desc += string.Format("x{0}", repeats);

		// When the damage preview returns text, features is cleared so that recovery effects below
		// get no second talent bonus.
		var mess = make_damage_string_preview(user_atk, user_sat, user_mat, user_element, features, ClassicMode);
			if (mess != null) {
				features = null;
				desc = string.Format("{0} {1}", desc, mess);
			}

            // String for effects
            //  common events are hidden
			foreach (var effect in effects.Where(e => e.code != EffectCode.COMMON_EVENT && e.code != EffectCode.DIRECT_INGREDIENT && e.code != EffectCode.REVERT_INGREDIENT).ToArray()) {
                if (effect.code == EffectCode.ADD_STATE && effect.data_id == 0) continue;	// don't display carry_wp_state
                if (effect.code != EffectCode.COMMON_EVENT)	// avoid displaying chained common events
				{
                	int bonus = 0;
					// Hunger, thirst and sleep effects appear only when DataBase.IsSurvivalMode is
					// set.
					if (DataBase.IsSurvivalMode || (effect.code != EffectCode.RECOVER_HUNGER && effect.code != EffectCode.RECOVER_THIRST && effect.code != EffectCode.RECOVER_SLEEP))
					{
						// Only HP, MP and SP recovery take the talent bonus, and only while
						// features still holds entries.
						if (features != null && features.Length > 0 && (effect.code == EffectCode.RECOVER_HP || effect.code == EffectCode.RECOVER_MP || effect.code == EffectCode.RECOVER_SP))
							bonus = check_bonus_effect_from_talent(features, effect);
						string effectText = effect.ToStringEx(bonus);
						desc += " " + effectText;
					}
                }
			}
			return desc;
		}

        /// <summary>
        ///     This function is similar to Vocab.ItemDescription
        /// </summary>
		/// <returns></returns>
        string make_damage_string_preview(int user_atk, int user_sat, int user_mat, int user_element, Feature[] features, bool ClassicMode)	{
			// Only a Skill supplies a base preview bonus; any other usable item starts from 0.
			int bonus = 0;

			// Convert user destination to value
			Skill skill = this as Skill;
			if (skill != null) {
				// user_element is dropped here
				bonus = skill.make_damage_value_preview(user_atk, user_sat, user_mat, ClassicMode);
			}
			// A nonzero skill bonus takes the talent bonus once, for all effects (null effect).
			// Clearing the local features then stops any per-damage talent bonus below.
			if (bonus != 0 && features != null && features.Length > 0) {
				bonus += check_bonus_effect_from_talent(features, null);
				features = null;
			}
			// Display every damage formula of the item
			List< string> ret = new List< string>();

			// Display damage
			foreach (var d in damages)	{
				// Damages marked none are skipped. The first displayed damage takes the talent
				// damage bonus, and every damage gets the skill bonus.
				if (!d.none) {
					// Full display elemental bonus
					int d_bonus = 0;
					if (features != null && features.Length > 0) {
						d_bonus += check_bonus_damage_from_talent(features, d);
						features = null;	// ensure bonus from features are counted once only
					}
					string r = d.ToStringEx(bonus + d_bonus, user_element);
					ret.Add(r);
				}
			}
			
			// Displayable damages are joined with single spaces and the method returns early.
			if (ret.Count > 0) {
				return string.Join(" ", ret);
			}
			// With no displayable damage but a positive bonus, the icon comes from the first
			// damage's element or else from user_element. If both are negative, icon 84 is used,
			// e.g. bonus 12 gives "\I[84]12".
			if (bonus > 0) {
				var atk_mod_d = damages.ElementAtOrDefault(0);
				int e = atk_mod_d != null ? atk_mod_d.element_id : -1;
				if (e < 0) e = user_element;
				if (e >= 0) {
					return string.Format("\\I[{0}]{1}", DataBase.system.elements[e].icon_index, bonus);
				} else {
					return string.Format("\\I[84]{0}", bonus);
				}
			}
			// Returning null tells make_description_line to keep features for the effect texts.
			return null;
		}
		/// <summary> Compute the bonus based on the talebnt effects of the hero. </summary>
		/// <param name="effect"></param>
		/// <returns></returns>
        public int check_bonus_effect_from_talent(Feature[] features, Effect effect)
        {
            // Each feature's value, truncated to int, is a tag index, and its value2 is added when
            // this item has that tag. Tags 41, 40 and 39 count only for HP, SP and MP recovery; a
            // null effect accepts all of them. Example: tag 41 with value2 15 adds 15 for
            // RECOVER_HP and nothing for RECOVER_MP.
            int result = 0;
            if (features == null) return 0;
            foreach (var f in features)
            {
                int index = (int)f.value;
                if (has_tag(index))
                {
                    if (effect == null || ((index != 41 || effect.code == EffectCode.RECOVER_HP) && (index != 40 || effect.code == EffectCode.RECOVER_SP) && (index != 39 || effect.code == EffectCode.RECOVER_MP)))
                        result += (int)f.value2;
                }
            }
            return result;
        }
		/// <summary> Compute the bonus based on the talebnt effects of the hero. </summary>
		/// <param name="damage"></param>
		/// <returns></returns>
        public int check_bonus_damage_from_talent(Feature[] features, Damage damage)
        {
            // Same summing as the effect version. Tags 41, 40 and 39 count only when the damage
            // targets HP, SP or MP respectively, or when it recovers.
            int result = 0;
            if (features == null) return 0;
            foreach (var f in features)
            {
                int index = (int)f.value;
                if (has_tag(index))
                {
                    if (damage == null || ((index != 41 || damage.to_hp || damage.recover) && (index != 40 || damage.to_sp || damage.recover) && (index != 39 || damage.to_mp || damage.recover)))
                        result += (int)f.value2;
                }
            }
            return result;
        }

        /// <summary>
        /// An item is referenced when it is used in this item's recipe; otherwise the base class
        /// decides.
        /// </summary>
        public override bool references(BaseItem current_item)
        {
            if (recipe != null && current_item.usedInRecipe(recipe))
                return true;
            return base.references(current_item);
        }

		/// <summary>
		/// Returns the name's key, or an empty string when the key is null.
		/// </summary>
		public override string ToString() {
			return name.key ?? "";
		}
    }
}
