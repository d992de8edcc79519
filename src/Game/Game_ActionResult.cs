/*
 * Holds the outcome of one action on one battler: hit flags, damage and drain per resource,
 * hunger, thirst and sleep losses, and added or removed states and buffs. make_damage turns a raw
 * amount into signed per-resource damage and limits MP damage and drains to what the battler has.
 * The text properties build HP, MP and SP messages from Vocab templates chosen by whether the
 * battler is an actor. copy moves a simulated result into this one.
 */
using System;
using PELRILOR.Base;

namespace PELRILOR.Game {
   public class Game_ActionResult {
      
      public bool used = false;
      public bool missed = false;
      public bool evaded = false;
      public bool critical = false;
      public bool success = false;
      public int hp_damage = 0;
      public int sp_damage = 0;
      public int mp_damage = 0;
      public int trample_damage = 0;
      public int hp_drain = 0;
      public int mp_drain = 0;
      public int sp_drain = 0;
      /// <summary>
      /// Declared as 0, but clear_damage_values sets it to -1.
      /// </summary>
      public int dr_element = 0;

      public int hunger_damage = 0;
      public int thirst_damage = 0;
      public int sleep_damage = 0;

      /// <summary>
      /// Needed by make_damage for its limits and by the text properties for name and actor check;
      /// the parameterless constructor leaves it null.
      /// </summary>
      public Game_Battler battler = null;
      public RList<int> added_states = new RList<int>();
      public RList<int> removed_states = new RList<int>();
      public RList<int> added_buffs = new RList<int>();
      public RList<int> added_debuffs = new RList<int>();
      public RList<int> removed_buffs = new RList<int>();
      internal string state_changes_text = "";
      
      /// <summary>
      /// Does not call clear, so dr_element stays 0 instead of -1.
      /// </summary>
      public Game_ActionResult() {
      }
      
      internal Game_ActionResult(Game_Battler battler) {
         this.battler = battler;
         clear();
      }
      
      public void clear() {
         clear_hit_flags();
         clear_damage_values();
         clear_status_effects();
      }
      
      public void clear_hit_flags() {
         used = missed = evaded = critical = success = false;
      }
      
      public void clear_damage_values() {
         hp_damage = mp_damage = trample_damage = sp_damage = 0;
         hp_drain = mp_drain = sp_drain = 0;
         dr_element = -1;
         hunger_damage = thirst_damage = sleep_damage = 0;
      }

      /// <summary>
      /// A zero amount cancels critical, and recover flips the sign so negative means recovery.
      /// Every flagged resource gets the same amount before limits apply. MP damage is capped at
      /// current MP, which leaves negative recovery unchanged. Drains are copied after that cap,
      /// and HP and SP drains are capped at current HP and SP: 40 HP drain on a battler with 25 HP
      /// keeps hp_damage 40 but hp_drain 25. An HP-targeting damage counts as success even when its
      /// amount is 0.
      /// </summary>
      public void make_damage(int value, Rpg.Damage damage) {
         if (value == 0) {
            critical = false;
         }
         if (damage.recover) {
            value = -value;
         }
         if (damage.to_hp) {
            hp_damage = value;
         }
         if (damage.to_mp) {
            mp_damage = value;
         }
         if (damage.to_sp) {
            sp_damage = value;
         }
         if (damage.type == Rpg.Damage.DamageType.Trample) {
            trample_damage = value;
         }
         mp_damage = Math.Min(battler.mp, mp_damage);
         if (damage.drain) {
            hp_drain = hp_damage;
            mp_drain = mp_damage;
            sp_drain = sp_damage;
         }
         hp_drain = Math.Min(battler.hp, hp_drain);
         sp_drain = Math.Min(battler.sp, sp_drain);
         if (damage.to_hp || mp_damage != 0 || sp_damage != 0 || trample_damage != 0) {
            success = true;
         }
      }
      
      public void clear_status_effects() {
         added_states.Clear();
         removed_states.Clear();
         added_buffs.Clear();
         added_debuffs.Clear();
         removed_buffs.Clear();
         state_changes_text = "";
      }
      
      public bool status_affected {
         get {
            return added_states.Count != 0 || removed_states.Count != 0 || added_buffs.Count != 0 ||
                   added_debuffs.Count != 0 || removed_buffs.Count != 0;
         }
      }
      
      /// <summary>
      /// Requires used, so a result that was never applied is not a hit even with both miss flags
      /// false.
      /// </summary>
      public bool hit {
         get {
            return used && !missed && !evaded;
         }
      }
      
      /// <summary>
      /// Drain is checked before plain damage. The no-damage template gets only the name, the
      /// damage template gets name and amount, and the others also get the HP term, with recovery
      /// shown as a positive number.
      /// </summary>
      public string hp_damage_text {
         get {
            string fmt;
            if (hp_drain > 0) {
               fmt = (battler.actor != null ?
                      Rpg.Vocab.get("ActorDrain") :
                      Rpg.Vocab.get("EnemyDrain"));
               return string.Format(fmt, battler.name, Rpg.Vocab.hp, hp_drain);
            } else if (hp_damage > 0) {
               fmt = (battler.actor != null ? 
                      Rpg.Vocab.get("ActorDamage") :
                      Rpg.Vocab.get("EnemyDamage"));
               return string.Format(fmt, battler.name, hp_damage);
            } else if (hp_damage < 0) {
               fmt = (battler.actor != null ?
                      Rpg.Vocab.get("ActorRecovery") :
                      Rpg.Vocab.get("EnemyRecovery"));
               return string.Format(fmt, battler.name, Rpg.Vocab.hp, -hp_damage);
            } else {
               fmt = (battler.actor != null ?
                      Rpg.Vocab.get("ActorNoDamage") :
                      Rpg.Vocab.get("EnemyNoDamage"));
               return string.Format(fmt, battler.name);
            }
         }
      }
      
      /// <summary>
      /// Empty when MP is unchanged; a negative value uses the recovery template with its sign
      /// removed.
      /// </summary>
      public string mp_damage_text {
         get {
            string fmt;
            if (mp_drain > 0) {
               fmt = (battler.actor != null ?
                      Rpg.Vocab.get("ActorDrain") :
                      Rpg.Vocab.get("EnemyDrain"));
               return string.Format(fmt, battler.name, Rpg.Vocab.mp, mp_drain);
            } else if (mp_damage > 0) {
               fmt = (battler.actor != null ?
                      Rpg.Vocab.get("ActorLoss") :
                      Rpg.Vocab.get("EnemyLoss"));
               return string.Format(fmt, battler.name, Rpg.Vocab.mp, mp_damage);
            } else if (mp_damage < 0) {
               fmt = (battler.actor != null ?
                      Rpg.Vocab.get("ActorRecovery") :
                      Rpg.Vocab.get("EnemyRecovery"));
               return string.Format(fmt, battler.name, Rpg.Vocab.mp, -mp_damage);
            }
            return "";
         }
      }
      
      /// <summary>
      /// Has no drain case; negative SP damage uses the Gain templates with a positive amount.
      /// </summary>
      public string sp_damage_text {
         get {
            string fmt;
            if (sp_damage > 0) {
               fmt = (battler.actor != null ?
                      Rpg.Vocab.get("ActorLoss") :
                      Rpg.Vocab.get("EnemyLoss"));
               return string.Format(fmt, battler.name, Rpg.Vocab.sp, sp_damage);
            } else if (sp_damage < 0) {
               fmt = (battler.actor != null ?
                      Rpg.Vocab.get("ActorGain") :
                      Rpg.Vocab.get("EnemyGain"));
               return string.Format(fmt, battler.name, Rpg.Vocab.sp, -sp_damage);
            }
            return "";
         }
      }
      
      /// <summary>
      /// Scalar fields and battler are overwritten, but state and buff lists are appended, so
      /// entries already present remain. Hunger, thirst, sleep and state_changes_text are not
      /// copied.
      /// </summary>
      internal void copy(Game_ActionResult simulated_result) {
         used          = simulated_result.used;
         missed        = simulated_result.missed;
         evaded        = simulated_result.evaded;
         critical      = simulated_result.critical;
         success       = simulated_result.success;
         hp_damage     = simulated_result.hp_damage;
         sp_damage     = simulated_result.sp_damage;
         mp_damage     = simulated_result.mp_damage;
         trample_damage = simulated_result.trample_damage;
         hp_drain      = simulated_result.hp_drain;
         mp_drain      = simulated_result.mp_drain;
         sp_drain      = simulated_result.sp_drain;
         dr_element    = simulated_result.dr_element;
         battler       = simulated_result.battler;
         added_states.AddRange(simulated_result.added_states);
         removed_states.AddRange(simulated_result.removed_states);
         added_buffs.AddRange(simulated_result.added_buffs);
         added_debuffs.AddRange(simulated_result.added_debuffs);
         removed_buffs.AddRange(simulated_result.removed_buffs);
      }
      
   }
}
