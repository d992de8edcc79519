/*
 * Runs one battle action as a coroutine and works out where the battle centre should sit on the
 * map. execute_action_procedure picks the clip and animations, pays the item cost, and plays the
 * clip through show_battleclip_procedure. It passes execute_damage_proc as the per-target
 * callback, and that callback applies effects through invoke_item, apply_substitute and
 * apply_item_effects before display_action_results shows the numbers. After the clip it puts
 * revived battlers back into the turn order, awards experience and runs counters and chained
 * skills; these go back into execute_action_procedure through wait_for_additional_skill, so
 * actions can nest. Every procedure yields bool and is pumped by its caller through MoveNext.
 * BattlePositionFinder scores a grid of candidate centres (and, optionally, rotated directions) by
 * a summed "entropy" and keeps the lowest.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Windows;
using PELRILOR.Drawing;
using PELRILOR.Sprites;
using PELRILOR.Rpg;

using static PELRILOR.Game.GameLogic;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Battle : SceneLayer_Base_Linearized
    {
        /// <summary>
        /// Coroutine for one action: yields true while the battle clip plays and false while
        /// follow-up counter or chained skills run. When usable_item is given it is used as-is,
        /// with no per-action overrides and no enemy cost; when it is null, the item, overrides and
        /// game item all come from user.current_action.
        /// </summary>
        public IEnumerator<bool> execute_action_procedure(Game_Battler user, UsableItem usable_item,
            IEnumerable<Game_Battler> targets, bool is_passive_activation)
        {
            // Hidden here and shown again only when show_battleclip_procedure reaches its end, so
            // the cursor stays hidden if this coroutine is abandoned early.
            spriteset.hide_cursor = true;

            // -1 means "not chosen"; show_battleclip_procedure treats a negative clip as "pick
            // from the weapon" and animations of 0 or below as "fill in".
            int clip = -1, anim = -1, anim2 = -1;
            Game_BaseItem game_item;

            if (usable_item != null)
            {
                game_item = null;

                clip = usable_item.battleclip_id;
                anim = usable_item.animation_1;
                anim2 = usable_item.animation_2;
            }
            else
            {
                // Fallback path: the queued action supplies both the data item and the inventory
                // item, if any, that it consumes.
                var action = user.current_action;
                usable_item = action.item;
                game_item = action.game_item;

                if (usable_item != null)
                {
                    // An override of 0 or more wins over the item's own value; for example
                    // clip_override 5 with battleclip_id 12 plays clip 5.
                    clip = action.clip_override >= 0 ? action.clip_override : usable_item.battleclip_id;
                    anim = user.current_action.animation_1_override >= 0 ?
                        action.animation_1_override : usable_item.animation_1;
                    anim2 = user.current_action.animation_2_override >= 0 ?
                        action.animation_2_override : usable_item.animation_2;
                }

                // Only enemies pay an action cost here; on this path the cost for other users
                // comes from use_item further down.
                if (user is Game_Enemy enemy) enemy.pay_special_action_cost(action);
            }

            if (user != null)
            {
                log_window.display_use_item(user, usable_item);
            }

            // Only a user acting with an inventory item consumes it; every other case, including a
            // user-less action, runs the item's global effects through the first party member
            // instead.
            if (user != null && game_item != null)
            {
                user.use_item(game_item, -1, -1);
            }
            else
            {
                party.members.FirstOrDefault().item_global_effects(usable_item);
            }
            // Marks the status panel for redraw because MP, SP or item counts may have changed.
            temp.battlestatus_needs_refresh[player_index] = true;

            // Null targets means "let the action choose": wait_for_additional_skill relies on this
            // by passing null after it has set the skill on current_action.
            if (targets == null) targets = user.current_action.make_targets(user).ToArray();

            // Dead flags are taken before damage, in target order, so that they can be matched by
            // index after the clip; this needs targets to enumerate in the same order both times.
            List<bool> target_was_dead = new List<bool>();
            if (usable_item.for_dead_friend)
            {
                foreach (var target in targets)
                    target_was_dead.Add(target.dead);
            }

            IEnumerator<bool> battleclip_waiter;
            // Three cases: an explicit clip id above 0; no user, which uses fixed clip 75;
            // otherwise the default -1, which selects the clip from the weapon. A clip of 0 with a
            // user falls into the weapon case.
            if (clip > 0)
            {
                // The lambda runs once for each target character that the clip reports, so damage
                // lands in step with the animation instead of all at once.
                battleclip_waiter = show_battleclip_procedure(user, targets, target_battlechar =>
                {
                    execute_damage_proc(user, target_battlechar, usable_item, is_passive_activation);
                },
                    clip, anim, anim2);
            }
            else if (user == null)
            {
                battleclip_waiter = show_battleclip_procedure(user, targets, target_battlechar =>
                {
                    execute_damage_proc(user, target_battlechar, usable_item, is_passive_activation);
                },
                    75, anim, anim2);
            }
            else
            {
                battleclip_waiter = show_battleclip_procedure(user, targets, target_battlechar =>
                {
                    execute_damage_proc(user, target_battlechar, usable_item, is_passive_activation);
                });
            }


            while (battleclip_waiter.MoveNext()) yield return true;

            // Revival handling: a target that was dead before the clip and has HP now has to be
            // put back into the turn order, or it would never act again this round.
            if (usable_item.for_dead_friend)
            {
                for (int i = 0; i < targets.Count(); i++)
                {
                    var battler = targets.ElementAt(i);
                    if (target_was_dead.ElementAt(i) && battler.hp > 0)
                    {
                        // In classic mode, and for any non-actor, the revived battler goes to the
                        // end of the action list; otherwise a revived actor is placed after the
                        // other actors.
                        if (IsClassicMode || !(battler is Game_Actor))
                            battle_manager.insert_battler_in_action_list_end(battler);
                        else
                            battle_manager.insert_actor_after_actors(battler as Game_Actor);
                    }
                }
            }

            // Lets the log finish showing the action results before the follow-ups below add lines
            // of their own.
            log_window.wait_and_clear();
            foreach (var target in targets)
            {
                // Targets can be null here because the array may come from make_targets.
                if (target == null) continue;

                if (target.dead)
                {
                    // Experience is given for enemies killed by an actor or by a user-less effect,
                    // and never for kills made by other enemies.
                    if (target is Game_Enemy && (user == null || user is Game_Actor))
                        gain_exp(target);
                }
                else if (target.inputable && user != null && user != target)
                {
                    if (usable_item.for_opponent)
                    {
                        //Counters
                        foreach (var counter in target.features(FeatureCode.COUNTER_WITH_SKILL))
                        {
                            var skill = DataBase.skills[counter.data_id];

                            // A counter goes ahead when the roll is no greater than the feature
                            // value, so the value works as a probability in the same scale as
                            // GM.rand().
                            float chance = GM.rand();
                            if (chance > counter.value)
                            {
                                MyDebug.LogMessage(
                                    $"Counter {skill.name.key} check fail {chance}>{counter.value}");
                                continue;
                            }

                            Game_Battler current_user = target;

                            List<Game_Battler> current_targets = null;

                            // Only a single, non-random, opponent-targeting counter is aimed back
                            // at the attacker; every other kind leaves current_targets null so the
                            // action picks its own targets.
                            if (skill.for_opponent && skill.for_one && !skill.for_random)
                            {
                                //Counter targets the "attacker"
                                current_targets = new List<Game_Battler>() {user};
                            }
                            else if (skill.for_user)
                            {
                                // A self-targeted counter is skipped when the skill would have no
                                // effect on the counterer, for example healing at full HP.
                                if (!current_user.item_test(current_user, skill))
                                    continue;
                            }
                            else if (skill.for_friend || skill.for_dead_friend)
                            {
                                MyDebug.LogMessage(
                                    $"Counter-Skill {skill} is configured to target friend/s but " +
                                    "this is not implemented");
                            }

                            // Runs the counter as a nested action to the end before the next
                            // counter feature is rolled, so counters play one after another.
                            var waiter = wait_for_additional_skill(current_user, current_targets, skill);
                            while (waiter.MoveNext()) yield return false;

                            MyDebug.LogMessage($"Counter {skill.name.key} completed");
                        }
                    }
                }
            }

            // Chained skills run once counters are done, and each can chain further through its
            // own effects because it re-enters this procedure.
            if (usable_item != null)
            {
                //Chained skill
                foreach (var effect in usable_item.effects)
                {
                    if (effect.code != EffectCode.CHAINED_SKILL) continue;
                    var skill = DataBase.skills[effect.data_id];

                    float chance = GM.rand();
                    // value1 is a percentage: with value1 = 30, a roll of 0.25 passes (0.25 ≤
                    // 0.30) and a roll of 0.4 fails.
                    if (chance > effect.value1 / 100.0f)
                    {
                        MyDebug.LogMessage(
                            $"Chained {skill.name.key} check fail {chance}>{effect.value1}");
                        continue;
                    }

                    // The chained skill reuses this action's target list rather than picking new
                    // targets.
                    IEnumerator<bool> waiter = wait_for_additional_skill(user, targets.ToList(), skill);
                    while (waiter.MoveNext()) yield return false;

                    MyDebug.LogMessage($"Chained {skill.name.key} completed");
                }

            }
        }

        /// <summary>
        /// Not an iterator itself, so the log line, make_actions and set_skill all run at call
        /// time, before the caller starts pumping the returned enumerator. The skill is set on
        /// current_action so that, when targets is null, execute_action_procedure can build targets
        /// from it.
        /// </summary>
        IEnumerator<bool> wait_for_additional_skill(Game_Battler user, List<Game_Battler> targets, Skill skill)
        {
            MyDebug.LogMessage($"Performing counter {skill.name.key} by {user}");

            user.make_actions();
            user.current_action.set_skill(skill.id, -1, -1, -1);

            // A friend-targeting skill whose given targets all sit on the opposing side would hit
            // the wrong side, so targets are dropped and recomputed from the skill.
            if (skill.for_friend && targets != null &&
                targets.All(x => x.opponents_unit == user.friends_unit))
            {
                targets = null;
            }

            // Always flagged as a passive activation, which sets these follow-ups apart from the
            // main action when effects are applied.
            return execute_action_procedure(user, skill, targets, true);
        }

        /// <summary>
        /// Per-target callback that the battle clip fires: applies the item, then shows whatever
        /// results the target recorded. It does nothing for a character without a battler.
        /// </summary>
        public void execute_damage_proc(Game_Battler user,
            Game_BattleCharacter target_character, UsableItem item, bool is_passive_activation)
        {
            var target = target_character?.battler;
            if (target == null) return;

            invoke_item(user, target, item, is_passive_activation);

            var results = target.get_action_result_to_visualize().ToArray();

            // No recorded results means nothing to pop up, and the status window is not refreshed
            // either.
            if (results.Length == 0) return;
            display_action_results(target, results);

            // Troop targets are the enemies, whose state is shown in status_window; party targets
            // are refreshed through the quick window in display_action_results.
            if (target.friends_unit is Game_Troop)
                status_window.refresh();
        }

        /// <summary>
        /// Builds one floating number per result on the target's character and spreads several of
        /// them out side by side. It needs a Scene_Map to supply the UI viewport, and without one
        /// nothing is shown.
        /// </summary>
        private void display_action_results(Game_Battler target, Game_Battler.ActionResultTuple[] results)
        {
            List<Game_BattleMessage> disp_messages = new List<Game_BattleMessage>();
            Scene_Map scene = SceneManager.scene as Scene_Map;
            if (scene == null) return;

            foreach (var result in results)
            {
                float duration = 1.0f;
                // Regeneration ticks stay on screen for regen_animation_duration_sec, while all
                // other results last one second.
                if (result.messtype == MessDamageType.HP_Regen ||
                    result.messtype == MessDamageType.MP_Regen ||
                    result.messtype == MessDamageType.SP_Regen)
                {
                    duration = regen_animation_duration_sec;
                }

                Game_BattleCharacter target_battler_character = character_for_battler(target);
                // Results that Game_BattleMessage rejects for this character and type are skipped
                // and do not take part in the centring below.
                if (Game_BattleMessage.ParametersValid(target_battler_character, result.messtype))
                {
                    var target_battle_message = new Game_BattleMessage(result.value, scene.ui_viewport, duration,
                        character_for_battler(target),
                        result.messtype, result.critic);

                    if (target_battle_message != null)
                    {
                        spriteset.addMessage(target_battle_message);
                        disp_messages.Add(target_battle_message);
                    }
                }
            }

            //Reorder messages so they are centered in respect to the battling character
            if (disp_messages.Count > 1)
            {
                // update(0) lays the messages out so that GetRectangle returns real sizes before
                // they are placed.
                foreach (var mess in disp_messages)
                    mess.update(0);

                // Spacing: with n messages, total width W and mean width m, the messages are
                // spread over W - m in steps of (W - m)/(n-1), starting at -(W - m)/2. For widths
                // 30, 40 and 50: W = 120, m = 40, step 40, start -40, so the shifts are -40, 0 and
                // +40.
                var dimensions = disp_messages.Select(x => x.GetRectangle()).ToArray();
                var total_width = dimensions.Sum(x => x.Width);
                var mess_width = total_width / (float)dimensions.Length;
                var total_width_flt = total_width * 1.0f; //float
                var spot_width = (total_width_flt - mess_width) / (disp_messages.Count - 1);

                var x_adj = -(total_width_flt - mess_width) / 2.0f;

                // Adds to overridePos, so the spread is relative to the position each message
                // already has.
                for (int i = 0; i < disp_messages.Count; i++)
                    disp_messages[i].overridePos.X += x_adj + spot_width * i;

            }

            if (target.friends_unit is Game_Party)
                temp.quick_window_needs_refresh[player_index] = true;
        }

        /// <summary>
        /// Entry point for applying an item to one target. The substitute is resolved first, but
        /// last_target_index records the target that was originally picked, not the one that took
        /// the hit.
        /// </summary>
        public void invoke_item(Game_Battler user, Game_Battler target, UsableItem item,
            bool is_passive_activation)
        {
            apply_item_effects(user, apply_substitute(target, item), item, is_passive_activation);
            if (user != null)
                user.last_target_index = target.index;
        }

        /// <summary>
        /// Applies the item, then flags the status panel and logs the results; the log reads what
        /// item_apply has just recorded on the target, so this order matters.
        /// </summary>
        public void apply_item_effects(Game_Battler user, Game_Battler target, UsableItem item,
            bool is_passive_activation)
        {
            target.item_apply(user, item, is_passive_activation);
            temp.battlestatus_needs_refresh[player_index] = true;
            log_window.display_action_results(target, item);
        }

        /// <summary>
        /// Returns the battler who actually takes the item: a unit's substitute steps in for an
        /// endangered ally but never for itself, and the original target is returned when there is
        /// no substitute.
        /// </summary>
        internal Game_Battler apply_substitute(Game_Battler target, UsableItem item)
        {
            if (check_substitute(target, item))
            {
                var substitute = target.friends_unit.substitute_battler;
                if (substitute != null && target != substitute)
                {
                    log_window.display_substitute(substitute, target);
                    return substitute;
                }
            }

            return target;
        }

        /// <summary>
        /// A target is "endangered" below a quarter of its max HP (for example mhp 100 means hp
        /// under 25), and only for items that are not certain hits; a null item counts as eligible.
        /// </summary>
        internal bool check_substitute(Game_Battler target, UsableItem item)
        {
            return target.hp < (target.mhp / 4)
                   && (item == null || !item.certain);
        }

        /// <summary>
        /// Plays the clip and waits for it and for any remaining animations to finish, then shows
        /// the cursor again. A negative clip id means the clip is chosen from the attacker's
        /// weapon, and in that case nothing plays when there is no user.
        /// </summary>
        public IEnumerator<bool> show_battleclip_procedure
            (Game_Battler user, IEnumerable<Game_Battler> targets,
            Action<Game_BattleCharacter> dealDamageProc, int battleclip_id = -1,
            int animation_id_1 = -1, int animation_id_2 = -1)
        {
            if (battleclip_id < 0)
            {
                //BattleClipId < 0 means that the battleclipwill be selected depending on 
                //the equipped weapon

                if (user != null)
                {
                    IEnumerator<bool> battleclip_waiter =
                        show_attack_battleclip_procedure(user, targets, dealDamageProc);

                    while (battleclip_waiter.MoveNext()) yield return true;
                }
            }
            else
            {
                // Any animation id of 0 or below is filled in: from the actor's first equipment
                // slot when it holds a real weapon, otherwise with animation 1. Ids above 0 are
                // kept.
                if (animation_id_1 <= 0 || animation_id_2 <= 0)
                {
                    Weapon force_weapon = null;

                    if (user is Game_Actor actor)
                    {
                        var weapon = actor.equips.ElementAtOrDefault(0);
                        if (weapon != null && weapon.is_weapon && !weapon.is_nil)
                            force_weapon = weapon.@object as Weapon;
                    }

                    if (force_weapon == null)
                    {
                        if (animation_id_1 <= 0) animation_id_1 = 1;
                        if (animation_id_2 <= 0) animation_id_2 = 1;
                    }
                    else
                    {
                        if (animation_id_1 <= 0) animation_id_1 = force_weapon.animation_id_1;
                        if (animation_id_2 <= 0) animation_id_2 = force_weapon.animation_id_2;
                    }
                }


                IEnumerator<bool> battleclip_waiter = show_normal_battleclip_procedure(
                    user, targets,
                    battleclip_id, animation_id_1, animation_id_2, dealDamageProc);

                while (battleclip_waiter.MoveNext()) yield return true;
            }

            // After the clip, wait for the log, yield once so the caller gets a frame, then hold
            // until the spriteset reports no animation running.
            log_window.wait();

            yield return false;

            while (spriteset.animation) yield return false;

            spriteset.hide_cursor = false;
        }

        /// <summary>
        /// Weapon-based clip selection. It looks at the scene's subject rather than the user
        /// argument: an actor subject uses its first weapon's clip and animations, or clip 1 when
        /// unarmed, and any other subject uses clip 2. Animations are 1 whenever there is no
        /// weapon.
        /// </summary>
        public IEnumerator<bool> show_attack_battleclip_procedure(Game_Battler user,
            IEnumerable<Game_Battler> targets, Action<Game_BattleCharacter> dealDamageProc)
        {
            if (subject?.actor != null)
            {
                var actor = subject as Game_Actor;
                Weapon weapon = actor.weapons.ElementAtOrDefault(0);
                if (weapon != null)
                    return show_normal_battleclip_procedure(user, targets,
                        weapon.battleclip_id, weapon.animation_id_1, weapon.animation_id_2, dealDamageProc);
                else
                    return show_normal_battleclip_procedure(user, targets, 1, 1, 1, dealDamageProc);
            }
            else
            {
                return show_normal_battleclip_procedure(user, targets, 2, 1, 1, dealDamageProc);
            }
        }

        /// <summary>
        /// Plays one clip from the user's character, or from the first target's character when the
        /// user has none (user-less effects). It waits until that character's current clip has
        /// cleared first, so clips on the same character never overlap.
        /// </summary>
        public IEnumerator<bool> show_normal_battleclip_procedure(Game_Battler user, IEnumerable<Game_Battler> targets,
            int battleclip_id, int animation_id_1, int animation_id_2, Action<Game_BattleCharacter> dealDamageProc)
        {
            Game_BattleCharacter character = character_for_battler(user);
            var target_characters = targets?.Select(x => character_for_battler(x)).ToArray();
            // If both the user and the target list give no character, character stays null and the
            // calls below are skipped by ?., leaving only the wait.
            character = character ?? target_characters.FirstOrDefault();

            while (character?.clip != null)
                yield return false;

            // The damage callback and the target characters are handed to play_clip together,
            // which is how execute_damage_proc gets called per target.
            character?.play_clip(battleclip_id, target_characters,
                animation_id_1, animation_id_2, dealDamageProc);

            // Pauses for frame_between_battlers_regeneration frames after the clip has been
            // started.
            var waiter = wait_procedure(frame_between_battlers_regeneration);
            while (waiter.MoveNext()) yield return false;
        }

        /// <summary>
        /// Linear search of actor characters, then enemy characters, matched by reference; returns
        /// null when the battler has no character on screen.
        /// </summary>
        public Game_BattleCharacter character_for_battler(Game_Battler battler)
        {
            var result = actor_characters.Concat(enemy_characters).
                FirstOrDefault(x => x.battler == battler);

            return result;
        }

        /// <summary>
        /// Adds the current troop state to a layer report: dumped four levels deep, with a
        /// 10-character limit for crash reports and 20 otherwise, followed by the base report.
        /// </summary>
        internal override void create_local_layer_report(StringBuilder stringBuilder, bool for_crash_report)
        {
            stringBuilder.AppendLine(ObjectDumper.Dump(troops[player_index], 
                recursionLevel: 4, indentLevel: 2, charLimit: for_crash_report ? 10 : 20));

            base.create_local_layer_report(stringBuilder, for_crash_report);
        }

        private partial class BattlePositionFinder
        {
            /// <summary>
            /// Characters whose positions get scored; each needs a non-null battler, which
            /// find_optimal_battlecenter checks.
            /// </summary>
            private Game_BattleCharacter[] actor_characters;

            private Game_BattleCharacter[] visible_enemy_characters;

            /// <summary>
            /// Handed in through Setup and kept for the position code.
            /// </summary>
            public int current_relaxation_level;

            /// <summary>
            /// Height of the bottom window, taken off the render height when checking whether the
            /// vertical spread fits the screen.
            /// </summary>
            private int bottom_win_height;

            /// <summary>
            /// Working battle centre: the search overwrites these for each candidate, and
            /// find_optimal_battlecenter sets them to the winner at the end.
            /// </summary>
            private float battle_center_x, battle_center_y;
            private int battle_center_z, battle_direction;

            private const float entropy_threshold_for_direction_change = 0.25f;
            private const float entropy_bcenter_dir_weight = 0.25f;
            private const float entropy_bcenter_distance_weight = 0.33333334f;
            private const float entropy_hero_weight = 1.0f;
            private const float entropy_enemy_weight = 1.2f;
            /// <summary>
            /// Penalty added when the group spreads too far on screen; the same 1.5 is also the
            /// indoor base spacing in Setup.
            /// </summary>
            private const float entropy_character_too_distant = 1.5f;
            private const float skipped_positions_weight = 0.083333336f;
            private const float entropy_z_difference_limit = 3;

            /// <summary>
            /// Has to run before find_optimal_battlecenter, since it supplies the characters and
            /// the starting centre and direction that the search begins from.
            /// </summary>
            internal void Setup(
                Game_BattleCharacter[] actor_characters,
                Game_BattleCharacter[] visible_enemy_characters,
                float battle_center_x,
                float battle_center_y,
                int battle_center_z,
                int battle_direction,
                int current_relaxation_level,
                int bottom_win_height)
            {
                // Outdoors the characters start 2 tiles apart; indoors they start 1.5 tiles apart.
                if (map.outside)
                   character_base_spacing = 2.0f;
                else
                {
                   character_base_spacing = entropy_character_too_distant;
                }

                this.actor_characters = actor_characters;
                this.visible_enemy_characters = visible_enemy_characters;
                this.battle_center_x = battle_center_x;
                this.battle_center_y = battle_center_y;
                this.battle_center_z = battle_center_z;
                this.battle_direction = battle_direction;
                this.current_relaxation_level = current_relaxation_level;
                this.bottom_win_height = bottom_win_height;
            }

            /// <summary>
            /// Returns (x, y, z, direction) for the lowest-scoring centre. Scores add up the
            /// distance moved, the actor and enemy placement entropy, the height change and a
            /// screen-spread penalty, and lower is better. Each partial sum is checked against the
            /// best so far, so a candidate is dropped as soon as it can no longer win.
            /// </summary>
            public Tuple<float, float, int, int> find_optimal_battlecenter(bool allow_rotations)
            {
                float entropy = 0.0f;
                // Starts at float.MaxValue so that the first candidate scored always becomes the
                // best.
                float best_entropy = 3.40282347E+38f;
                Tuple<float, float, int, int> best_offset = new Tuple<float, float, int, int>(0f, 0f, 0, 0);
                // Candidate offsets in tiles; 0 comes first, so the unmoved centre is tried first
                // and can end the search at once if it scores 0.
                float[] offsets_x = new float[]
                {
                    0f,
                    -8f,
                    -4f,
                    -3f,
                    -2f,
                    -1f,
                    -0.5f,
                    0.5f,
                    1f,
                    2f,
                    3f,
                    4f,
                    8f
                };
                float[] offsets_y = new float[]
                {
                    0f,
                    -8f,
                    -4f,
                    -3f,
                    -2f,
                    -1f,
                    -0.5f,
                    0.5f,
                    1f,
                    2f,
                    3f,
                    4f,
                    8f
                };
                float origin_x = battle_center_x;
                float origin_y = battle_center_y;
                int origin_z = battle_center_z;
                int origin_direction = battle_direction;

                // Checked up front so that a missing battler fails with the character's name
                // rather than deep inside the position code.
                if (actor_characters == null)
                    throw new NullReferenceException("actor_characters");
                if (actor_characters.Any(x => x.battler == null))
                    throw new NullReferenceException("actor_characters.battler " + 
                        actor_characters.FirstOrDefault(x => x.battler == null).character_name);
                if (visible_enemy_characters == null)
                    throw new NullReferenceException("visible_enemy_characters");
                if (visible_enemy_characters.Any(x => x.battler == null))
                    throw new NullReferenceException("visible_enemy_characters.battler " + 
                        visible_enemy_characters.FirstOrDefault(x => x.battler == null).character_name);

                for (int i = 0; i < offsets_x.Length; i++)
                {
                    float dx = offsets_x[i];
                    for (int j = 0; j < offsets_y.Length; j++)
                    {
                        float dy = offsets_y[j];
                        battle_center_x = origin_x + dx;
                        battle_center_y = origin_y + dy;
                        battle_center_z = origin_z;
                        // Moving costs a third of the straight-line distance: offset (3, 4) costs
                        // 5/3 ≈ 1.67.
                        float distance_entropy = (float)Math.Sqrt((double)(dx * dx + dy * dy)) * 0.333333325f;

                        float total_entropy = distance_entropy;
                        if (total_entropy <= best_entropy)
                        {
                            this.character_spacing = this.character_base_spacing;
                            int skipped_actors;
                            // make_valid_positions places the actors around the current
                            // battle_center_* fields, which is why those fields are changed for
                            // every candidate.
                            var actor_positions = make_valid_positions(actor_characters, true, add_for_actors, 
                            out entropy, out skipped_actors);

                            float actor_entropy = entropy * 1.0f;
                            total_entropy += actor_entropy;
                            if (total_entropy <= best_entropy)
                            {
                                // Enemy spacing is chosen from the widest enemy sprite, so large
                                // enemies are spread further apart.
                                this.character_spacing = calc_enemy_spacing_internal(visible_enemy_characters);
                                int skipped_enemies;
                                var enemy_positions = make_valid_positions(visible_enemy_characters, 
                                    false, add_for_enemies, out entropy, out skipped_enemies);

                                float enemy_entropy = entropy * entropy_enemy_weight;
                                total_entropy += enemy_entropy;
                                // The candidate's height is the rounded average Z of all placed
                                // characters, and moving away from origin_z costs 2/3 per level
                                // (dz = 3 adds 2).
                                battle_center_z = (int)Math.Round(actor_positions.
                                    Concat(enemy_positions).Average(x => x.Z));

                                int dz = battle_center_z - origin_z;
                                total_entropy += (float)(2.0 * Math.Sqrt((double)(dz * dz)) * 0.333333325f);
                                if (total_entropy <= best_entropy)
                                {
                                    // Spread checks: more than 90% of the screen width, or of the
                                    // height above the bottom window, adds 1.5 each, and a Z
                                    // spread above 3 adds Z/3 × 1.5 (Z = 6 adds 3).
                                    Vector3 vector = this.calc_max_distance(actor_positions, enemy_positions);
                                    if (vector.X > GraphicSettings.render_width * 0.9f)
                                    {
                                        total_entropy += entropy_character_too_distant;
                                    }
                                    if (vector.Y > (GraphicSettings.render_height - bottom_win_height) * 0.9f)
                                    {
                                        total_entropy += entropy_character_too_distant;
                                    }
                                    if (vector.Z > 3f)
                                    {
                                        total_entropy += vector.Z / 3f * entropy_character_too_distant;
                                    }
                                    if (total_entropy < best_entropy)
                                    {
                                        best_offset = new Tuple<float, float, int, int>(dx, dy, dz, battle_direction);
                                        best_entropy = total_entropy;
                                        // A perfect 0 cannot be beaten, so both loops stop early.
                                        if (best_entropy == 0f)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (best_entropy == 0f)
                    {
                        break;
                    }
                }

                // Rotation passes run only while the best score stays above 0.25.
                // rotated_direction starts at origin + 8 and then steps to origin + 10, origin + 6
                // and origin + 14; the pass after that stops the loop.
                int rotated_direction = origin_direction + 8;
                bool rotations_done = false;
                while (allow_rotations && best_entropy > 0.25f)
                {
                    int rotation_step = rotated_direction - (origin_direction + 8);
                    if (rotation_step != 0)
                    {
                        if (rotation_step != 2)
                        {
                            if (rotation_step != -2)
                            {
                                rotations_done = true;
                            }
                            else
                            {
                                rotated_direction = origin_direction + 8 + 6;
                            }
                        }
                        else
                        {
                            rotated_direction = origin_direction + 8 - 2;
                        }
                    }
                    else
                    {
                        rotated_direction = origin_direction + 8 + 2;
                    }
                    if (rotations_done)
                    {
                        break;
                    }

                    //Make a "rotation" setting the battle_direction to any of the 2-8 values
                    //This means that while the heroes will align to the battle_direction 
                    //(and so, actually "change the angle of the battle_center"), the 
                    //enemies will stay on the same place in the map, changing the distance
                    //between the heroes and the enemies for the battle.

                    battle_direction = (rotated_direction - 2) % 8 + 2;
                    for (int k = 0; k < offsets_x.Length; k++)
                    {
                        float dx = offsets_x[k];
                        for (int l = 0; l < offsets_y.Length; l++)
                        {
                            float dy = offsets_y[l];
                            this.battle_center_x = origin_x + dx;
                            this.battle_center_y = origin_y + dy;
                            this.battle_center_z = origin_z;
                            // In this pass the candidate's height starts at the land height under
                            // the shifted centre, where that map cell is valid, before the
                            // characters are placed.
                            if (map.valid((int)this.battle_center_x, (int)this.battle_center_y, origin_z))
                            {
                                this.battle_center_z = map.map.calc_land_height(
                                    (int)this.battle_center_x, (int)this.battle_center_y, origin_z);
                            }
                            // Rotated candidates pay an extra 0.25 on top of the distance cost, so
                            // a rotation only wins by beating the unrotated best by more than
                            // that.
                            float distance_entropy = 0.25f + (float)Math.Sqrt(
                                (double)(dx * dx + dy * dy)) * entropy_bcenter_distance_weight;
                            float total_entropy = distance_entropy;
                            if (total_entropy > best_entropy) continue;

                            this.character_spacing = this.character_base_spacing;
                            int skipped_actors;
                            var actor_positions = make_valid_positions(
                                this.actor_characters, true, BattlePositionFinder.add_for_actors, 
                                out entropy, out skipped_actors);

                            float actor_entropy = entropy * 1.0f;
                            total_entropy += actor_entropy;
                            if (total_entropy > best_entropy) continue;

                            this.calc_enemy_spacing(this.visible_enemy_characters);
                            int skipped_enemies;
                            var enemy_positions = make_valid_positions(
                                this.visible_enemy_characters, false, BattlePositionFinder.add_for_enemies, 
                                out entropy, out skipped_enemies);

                            float enemy_entropy = entropy * entropy_enemy_weight;
                            total_entropy += enemy_entropy;
                            this.battle_center_z = (int)Math.Round(actor_positions.
                                Concat(enemy_positions).Average(x => x.Z));

                            int dz = this.battle_center_z - origin_z;
                            total_entropy += (float)(2.0 * Math.Sqrt((double)(dz * dz)) * 0.333333325f);
                            if (total_entropy > best_entropy) continue;

                            Vector3 vector = this.calc_max_distance(actor_positions, enemy_positions);
                            if (vector.X > GraphicSettings.render_width * 0.9f)
                            {
                                total_entropy += entropy_character_too_distant;
                            }
                            if (vector.Y > (GraphicSettings.render_height - bottom_win_height) * 0.9f)
                            {
                                total_entropy += entropy_character_too_distant;
                            }
                            if (vector.Z > 3f)
                            {
                                total_entropy += vector.Z / 3f * entropy_character_too_distant;
                            }
                            if (total_entropy < best_entropy)
                            {
                                best_offset = new Tuple<float, float, int, int>(dx, dy, dz, battle_direction);
                                best_entropy = total_entropy;
                            }
                        }
                    }
                }
                // Offsets are turned back into absolute values; Item3 holds the height change and
                // Item4 the direction of the winning candidate.
                Tuple<float, float, int, int> result = new Tuple<float, float, int, int>(
                    origin_x + best_offset.Item1, origin_y + best_offset.Item2, origin_z + best_offset.Item3, best_offset.Item4);

                // The winner is written back into the working fields, which the search has left
                // set to the last candidate tried.
                this.battle_center_x = result.Item1;
                this.battle_center_y = result.Item2;
                this.battle_center_z = result.Item3;
                this.battle_direction = result.Item4;
                return result;
            }

            public void calc_enemy_spacing(Game_BattleCharacter[] visible_enemy_characters)
            {
                this.character_spacing = calc_enemy_spacing_internal(visible_enemy_characters);
            }

            /// <summary>
            /// Enemy spacing from the widest sprite: up to 64 gives 2, 65 to 128 gives 3, and above
            /// 128 gives 4. For widths 48 and 96 the widest is 96, so the spacing is 3. It reads
            /// element 0, so the array must not be empty.
            /// </summary>
            public float calc_enemy_spacing_internal(Game_BattleCharacter[] visible_enemy_characters)
            {
                float widest = Sprite.GetCharacterSize(visible_enemy_characters[0].character_name)[0];
                for (int i = 1; i < visible_enemy_characters.Length; i++)
                {
                    int width = Sprite.GetCharacterSize(visible_enemy_characters[i].character_name)[0];
                    if (width > widest)
                    {
                        widest = width;
                    }
                }
                if (widest > 64f && widest <= 128f)
                {
                    return 3f;
                }
                if (widest > 128f)
                {
                    return 4f;
                }
                return 2f;
            }

            /// <summary>
            /// Returns the extent of all characters in pixels as max minus min per axis: X and Y
            /// are screen pixels and Z is height levels.
            /// </summary>
            private Vector3 calc_max_distance(BattleCharacterPosition[] actor_positions,
                BattleCharacterPosition[] enemy_positions)
            {
                Vector3 min_pos = new Vector3(float.MaxValue);
                Vector3 max_pos = new Vector3(float.MinValue);
                Vector3 distance;
                foreach (BattleCharacterPosition battleCharacterPosition in
                    actor_positions.Concat(enemy_positions))
                {
                    float x = battleCharacterPosition.X + PX.Body_Axis[0] + battle_center_x;
                    float y = battleCharacterPosition.Y + PX.Body_Axis[1] + battle_center_y;
                    int z = battleCharacterPosition.Z;
                    // Screen Y is the tile row times 32 shifted up by the height times tileDepth,
                    // so a character standing higher is drawn higher up the screen.
                    y = y * 32f - z * GraphicSettings.tileDepth;
                    x *= 32f;
                    if (x < min_pos.X)
                    {
                        min_pos.X = x;
                    }
                    if (x > max_pos.X)
                    {
                        max_pos.X = x;
                    }
                    if (y < min_pos.Y)
                    {
                        min_pos.Y = y;
                    }
                    if (y > max_pos.Y)
                    {
                        max_pos.Y = y;
                    }
                    if (z < min_pos.Z)
                    {
                        min_pos.Z = z;
                    }
                    if (z > max_pos.Z)
                    {
                        max_pos.Z = z;
                    }
                }
                distance = max_pos - min_pos;
                return distance;
            }
        }
    }
}
