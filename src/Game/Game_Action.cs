/*
 * Represents one battler's pending battle action: the skill or item it uses, optional clip and
 * animation overrides, a chosen target index and a score. Callers pick the item with set_skill,
 * set_item, set_attack, set_wait or set_enemy_action. prepare turns a confused, unforced action
 * into a plain attack, and make_targets then resolves the actual battlers from the item's scope
 * flags. evaluate scores the action by simulating its damage or recovery on each candidate, and
 * for single-target items it stores the best candidate's index in target_index. The binary read
 * and write overrides are empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Game {
   
   public class Game_Action : RubyObject {
      
      /// <summary>
      /// The acting battler; friends_unit and opponents_unit are taken relative to it, so most
      /// members need it set first.
      /// </summary>
      internal Game_Battler subject;
      /// <summary>
      /// -1 means no chosen target; make_targets then picks by rating for opponents or at random
      /// for friends.
      /// </summary>
      public int target_index;
      /// <summary>
      /// Score written by evaluate; stays 0 when the action is not valid or nothing scores above
      /// zero.
      /// </summary>
      internal float value = 0;
      /// <summary>
      /// A forced action skips the confusion swap in prepare and make_targets, and counts as valid
      /// whenever its item is set.
      /// </summary>
      internal bool _forcing = false;
      
      private Game_Battler target = null;
      internal Game_BaseItem _item;
      
      /// <summary>
      /// -1 means no override; set_skill and set_item reset all three on every call.
      /// </summary>
      public int clip_override = -1;
      public int animation_1_override = -1;
      public int animation_2_override = -1;

      internal Rpg.Enemy.Action enemy_action;
      
      /// <summary>
      /// Leaves subject and _item null until a setter or clear runs.
      /// </summary>
      public Game_Action() {}
      
      internal Game_Action(Game_Battler subject, bool forcing) {
         this.subject = subject;
         this._forcing = forcing;
         clear();
      }
      
      internal Game_Action(Game_Battler subject) {
         this.subject = subject;
         this._forcing = false;
         clear();
      }
      
      /// <summary>
      /// Resets the item and target, but keeps the overrides, enemy_action and _forcing.
      /// </summary>
      public void clear() {
         _item = new Game_BaseItem();
         target_index = -1;
         value = 0;
      }
      
      internal Game_Unit friends_unit { get { return subject.friends_unit; } }
      internal Game_Unit opponents_unit { get { return subject.opponents_unit; } }

      /// <summary>
      /// A null action clears the item and target index.
      /// </summary>
      public void set_enemy_action(Rpg.Enemy.Action action) {
         enemy_action = action;
         if (action != null) {
            set_skill(action.skill_id, action.clip_id, action.animation_1, action.animation_2);
         } else {
            clear();
         }
      }

      public Game_Action set_attack() {
         set_skill(subject.attack_skill_id, -1, -1, -1);
         return this;
      }
      
      public Game_Action set_wait() {
         set_skill(subject.guard_skill_id, -1, -1, -1);
         return this;
      }

      /// <summary>
      /// True only when the current object is an Rpg.Skill whose id is 2.
      /// </summary>
      public bool is_wait_skill() {
         return _item != null && _item.@object != null && _item.@object.id == 2  && ( _item.@object as Rpg.Skill) != null;
      }

      public Game_Action set_skill(int skill_id, int clip_override = -1, int animation_1_override = -1, int animation_2_override = -1) {
         // Replaces any previous item with a fresh wrapper around the database skill.
         _item = new Game_BaseItem(Rpg.DataBase.skills[skill_id]);
         this.clip_override = clip_override;
         this.animation_1_override = animation_1_override;
         this.animation_2_override = animation_2_override;
         return this;
      }
      
      public Game_Action set_item(Game_BaseItem item, int clip_override = -1, 
                                  int animation_1_override = -1, int animation_2_override = -1) {
         _item = item;
         this.clip_override = clip_override;
         this.animation_1_override = animation_1_override;
         this.animation_2_override = animation_2_override;
         return this;
      }
      
      
      /// <summary>
      /// Explicit cast of the wrapped object; a non-null object that is not a UsableItem throws.
      /// </summary>
      public Rpg.UsableItem item { get { return (Rpg.UsableItem)_item.@object; } }
      public Game_BaseItem game_item { get { return _item; } }
      
      /// <summary>
      /// Reference comparison against the database entry for the subject's attack skill.
      /// </summary>
      internal bool attack { get { return item == Rpg.DataBase.skills[subject.attack_skill_id]; } }
      
      [Obsolete]
      public void decide_random_target() {
         if (item.for_dead_friend) {
            target = friends_unit.random_dead_target;
         } else if (item.for_friend) {
            target = friends_unit.random_target;
         } else {
            target = opponents_unit.random_target;
         }
         if (target != null) {
            target_index = target.index;
         } else {
            clear();
         }
      }

      public void set_confusion() {
         set_attack();
      }
      
      public void prepare() {
         if (subject.confusion && !_forcing) {
            set_confusion();
         }
      }
      
      /// <summary>
      /// Forcing with an item set is enough; otherwise the subject's own usability check decides.
      /// </summary>
      public bool valid { get { return (_forcing && item != null) || subject.usable(game_item); } }
      
      [Obsolete]
      internal float speed {
         get {
            float speed = 0;
            if (attack) { speed += subject.atk_speed; }
            return speed;
         }
      }
      
      /// <summary>
      /// Confusion is checked before the item's scope; items aimed at neither side yield an empty
      /// list, and targets_for_friends may still return null.
      /// </summary>
      public IEnumerable<Game_Battler> make_targets(Game_Battler user) {
         if (!_forcing && subject.confusion) {
            return new [] { confusion_target };
         } else if (item.for_opponent) {
            return targets_for_opponents(user);
         } else if (item.for_friend) {
            return targets_for_friends;
         }
         return new List<Game_Battler>();
      }
      
      /// <summary>
      /// AttackAnyone picks a side on a coin flip, GM.rand(2) == 0 meaning opponents; AttackAnEnemy
      /// and any other level target opponents.
      /// </summary>
      internal Game_Battler confusion_target {
         get {
            switch (subject.confusion_level) {
               case Rpg.State.Restriction.AttackAnyone:
                  if (GM.rand(2) == 0) { return opponents_unit.random_target; }
                  return friends_unit.random_target;
               case Rpg.State.Restriction.AttackAlly:
                  return friends_unit.random_target;
               case Rpg.State.Restriction.AttackAnEnemy:
               default:
                  return opponents_unit.random_target;
            }
         }
      }
      
      internal IEnumerable<Game_Battler> targets_for_opponents(Game_Battler user) {
         if (item.for_random) {
            // Distinct random targets are shuffled, ordered by rating and cut to
            // number_of_targets, so each battler appears at most once.
            if (item.for_distinct) {
               var sorted_targets = sort_potential_targets(user, opponents_unit.alive_members);
               return sorted_targets.Take(item.number_of_targets);
            }
            var targets = new List<Game_Battler>();
            var dead_targets = new List<Game_Battler>();
            
            // create a simulator for this loop
            opponents_unit.begin_simulator();
            
            // Each pick is applied in simulation so later picks skip battlers predicted to fall:
            // with 3 picks and 2 opponents, if the first drops to 0 simulated HP the rest go to
            // the other, and if that one drops too the loop ends early.
            for (var i = 0; i < item.number_of_targets; i++) {
               var valid_targets = opponents_unit.alive_members.Except(dead_targets).ToList();
               if (valid_targets.Count == 0) {
                  break;
               }
               var target = opponents_unit.random(valid_targets);
               targets.Add(target);
               
               target.simulated_item_apply(user, item);
               
               if (target.simulated_hp <= 0) {
                  dead_targets.Add(target);
               }
            }
            
            return targets;
         } 
         if (item.for_one) {
            // A basic attack adds the subject's extra attack count, truncated: repeats 1 with
            // atk_times_add 1.5 gives 2 hits on one target.
            int num_targets = (item.repeats + (attack ? (int)subject.atk_times_add : 0));
            if (target_index < 0) {
               var sorted_targets_by_rating = sort_potential_targets(user, opponents_unit.alive_members);
               // Repeats the top-rated opponent; with no alive opponents every entry is null.
               return num_targets.Times().Select(i => sorted_targets_by_rating.FirstOrDefault()); // get n targets
            }
            var gb = opponents_unit.smooth_target(target_index);
            return num_targets.Times().Select(i => gb);
         } else {
            return opponents_unit.alive_members;
         }
      }
      
      /// <summary>
      /// Shuffling first makes ties in rating come out in random order, since OrderByDescending
      /// keeps the order of equal keys.
      /// </summary>
      private List<Game_Battler> sort_potential_targets(Game_Battler user, IEnumerable<Game_Battler> valid_targets) {
         var list = valid_targets.ToList();
         list.Shuffle();
         list = list.OrderByDescending(x => user.get_target_rating(x)).ToList();
         return list;
      }
      
      internal IEnumerable<Game_Battler> targets_for_friends {
         get {
            // Returns null when no friend scope flag matches.
            if (item.for_user) {
               return new [] {subject};
            } else if (item.for_dead_friend) {
               if (item.for_one) {
                  return new [] {friends_unit.smooth_dead_target(target_index)};
               } else {
                  return friends_unit.dead_members;
               }
            } else if (item.for_friend) {
               if (item.for_one) {
                  var repeats = item.repeats;
                  if (target_index < 0) {
                     // One random friend is chosen once and repeated for every hit.
                     var gb = friends_unit.random_target;
                     return repeats.Times().Select(i => gb);
                  }
                  var g = friends_unit.smooth_target(target_index);
                  return repeats.Times().Select(i => g);
               } else {
                  return friends_unit.alive_members;
               }
            }
            return null;
         }
      }
      
      /// <summary>
      /// Positive scores get a random amount from GM.rand() added so equal actions are not always
      /// ranked the same; zero scores stay zero.
      /// </summary>
      internal Game_Action evaluate() {
         value = 0;
         if (valid) {
            evaluate_item();
         }
         if (value > 0) {
            value += GM.rand();
         }
         return this;
      }
      
      /// <summary>
      /// Area items sum the scores of every candidate; single-target items keep the best score
      /// above the current value and record that target, e.g. scores 0.3 and 0.5 leave value 0.5
      /// with the second target's index.
      /// </summary>
      public void evaluate_item() {
         foreach (var target in item_target_candidates) {
            var curr = evaluate_item_with_target(target);
            if (item.for_all) {
               value += curr;
            } else if (curr > value) {
               value = curr;
               target_index = target.index;
            }
         }
      }
      
      internal IEnumerable<Game_Battler> item_target_candidates {
         get {
            if (item.for_opponent) {
               return opponents_unit.alive_members;
            } else if (item.for_user) {
               return new [] { subject };
            } else if (item.for_dead_friend) {
               return friends_unit.dead_members;
            } else {
               return friends_unit.alive_members;
            }
         }
      }
      
      /// <summary>
      /// Overwrites target.result with a damage calculation (last argument true). Opponents score
      /// damage over current HP, with HP floored at 1: 30 damage on 60 HP gives 0.5. Friends score
      /// healing capped to missing HP over max HP: a 50 heal on 80/100 gives 20/100 = 0.2.
      /// </summary>
      internal float evaluate_item_with_target(Game_Battler target) {
         target.result.clear();
         target.make_damage_value(subject, item, target.result, true);
         if (item.for_opponent) {
            return (float)target.result.hp_damage / (float)Math.Max(target.hp, 1);
         } else {
            int recovery = Math.Min(-target.result.hp_damage, target.mhp - target.hp);
            return (float)recovery / (float)target.mhp;
         }
      }

      public override void binary_read(System.IO.BinaryReader br) {
      }

      public override void binary_write(System.IO.BinaryWriter bw) {
      }
   }
}
