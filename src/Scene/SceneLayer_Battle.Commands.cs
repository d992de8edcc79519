/*
 * Runs the command phase of a battle. It picks the next battler, opens the party or actor command
 * windows, turns the chosen command into an action for the current actor, and previews that
 * action's effect on its targets before the choice is confirmed. next_action_procedure and
 * command_escape_procedure are coroutines that yield false for each step of a nested procedure
 * they drive. command_escape and command_wait push procedures onto procedure_stack instead of
 * running them directly. The previews share state: battle_manager.selected_battlers, temp_targets,
 * and the hp/sp/mp change rates of each battler, which show_effect_target resets and then
 * rebuilds. When the escaping player owns the scene, change_master_player hands the scene, troop,
 * interpreter and battle manager to a reinforcing party, and after_reinforce_player_change then
 * resizes and refreshes every window.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.SpriteSet;
using PELRILOR.Sprites;
using PELRILOR.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static PELRILOR.Scene.Scene_Base;

#nullable enable

namespace PELRILOR.Scene;

public partial class SceneLayer_Battle : SceneLayer_Base_Linearized
{
    /// <summary>
    /// Indicese di targettamento
    /// </summary>
    public void target_index_refresh()
    {
        // Cleared before the actor check, so even the early return below leaves no battler marked
        // as active while a target is being chosen.
        battle_manager.active_battler = null;

        // With no acting actor there is no action to preview, so selected_battlers and the gauge
        // preview keep their previous values.
        if (battle_manager.actor == null)
        {
            return;
        }

        List<Game_Battler> battlers = new List<Game_Battler>();

        // A pointed target is added only while the status window takes input for a single target.
        // With cursor_all set, nothing is added here and the for_all branch below fills the list.
        if (status_window.active && !status_window.cursor_all)
        {
            if (status_window.mode == BattleStatusMode.EnemyTarget)
            {
                battlers.Add(status_window.enemy);
                help_window.set_target(status_window.enemy);
            }
            else if (status_window.mode == BattleStatusMode.ActorTarget)
            {
                battlers.Add(status_window.actor!);
                help_window.set_target(status_window.actor!);
            }
        }

        Game_BaseItem action_game_item = battle_manager.actor?.current_action?.game_item;
        if (action_game_item != null && action_game_item.is_usableItem)
        {
            UsableItem ui = ((action_game_item.@object as UsableItem)!);
            // numero di ripetizioni di ogni colpo segnato con quel bersaglio
            if (ui.repeats > 1)
            {
                // The loop starts at 1 because the first hit is already in the list, so the list
                // holds one entry per hit. For example, repeats 3 with one enemy under the cursor
                // gives [enemy, enemy, enemy].
                for (int i = 1; i < (action_game_item.@object as UsableItem)!.repeats; i++)
                {
                    battlers.Add(battlers.FirstOrDefault()!);
                }
            }
            // Whole-side items append that side after any pointed target: every alive troop member
            // for opponents, otherwise the party members whose dead flag equals for_dead_friend.
            if (ui.for_all)
            {
                if (ui.for_opponent)
                {
                    battlers.AddRange(troop.alive_members);
                }
                else
                {
                    battlers.AddRange(party.members.Where(x => x.dead == ui.for_dead_friend));
                }
            }
        }

        // Fallback for actor-target mode. When nothing was collected, for example because the
        // status window is inactive or in cursor_all mode and the item is not for_all, the actor
        // under the cursor is still selected.
        if (battlers.Count == 0 && status_window.mode == BattleStatusMode.ActorTarget)
        {
            battlers.Add(status_window.actor!);
            help_window.set_target(status_window.actor!);
        }

        // The list is replaced as a whole, and the gauge preview is then rebuilt to match it.
        battle_manager.selected_battlers = battlers;

        show_effect_target();
    }

    /// <summary>
    /// Resetta barra salute e barra petulanza al 0%
    /// </summary>
    protected static void restore_gauges(IEnumerable<Game_Battler> members)
    {
        // Zeroing the pending change rates makes each preview start from "no change". Without
        // this, rates from an earlier preview would add up with the new one.
        foreach (Game_Battler battler in members)
        {
            battler.hp_change_rate = 0;
            battler.sp_change_rate = 0;
            battler.mp_change_rate = 0;
        }
    }

    public void show_effect_target()
    {
        // Gauges are reset only on the side being shown: alive troop members in enemy-target mode,
        // party members in any other mode. members is also the list used for the whole-side and
        // single-target checks below.
        IEnumerable<Game_Battler> members = status_window.mode == BattleStatusMode.EnemyTarget ? troop.alive_members : party.members;
        restore_gauges(members);
        if (temp_targets == null)
        {
            throw new System.NullReferenceException("temp_targets");
        }

        // Cleared on every call, so targets from a previous preview never carry over. Every return
        // path below leaves it empty or holding only the new targets.
        temp_targets.Clear();

        // With no acting subject there is no user to compute damage from, so the gauges stay at
        // the reset values.
        if (subject == null)
        {
            return;
        }

        if (spriteset == null)
        {
            throw new System.NullReferenceException("spriteset");
        }

        if ((procedure_stack != null && procedure_stack.Count > 0) || spriteset.animation)
        {
            // se sono in una procedura non terminata oppure lo spriteset viene animato, fermo l'effetto
            return;
        }

        UsableItem? current_item = null;

        if (actor_command_window == null)
        {
            throw new System.NullReferenceException("actor_command_window");
        }

        // The previewed item follows the command under the cursor. ":attack" uses skill 1 from the
        // database, ":skill" and ":item" use the highlighted entry, and ":change_equip" or any
        // other symbol gives none. Empty or nil slots, and menu icons in the item list, also give
        // no preview.
        switch (actor_command_window.current_symbol)
        {
            case ":attack":
                current_item = DataBase.skills[1];
                break;
            case ":skill":
                if (skill_window.item == null || skill_window.item.is_nil)
                {
                    break;
                }
                current_item = (Skill)skill_window.item.@object;
                break;
            case ":item":
                if (item_window.item == null || item_window.item.is_nil || item_window.item.is_menu_icon)
                {
                    break;
                }
                current_item = (Item)item_window.item.@object;
                break;
            case ":change_equip":
                current_item = null;
                break;
        }

        if (current_item == null)
        {
            return;
        }

        // Targets are collected when the item needs a selection, or when the side being shown
        // matches the side the item aims at. For example, an item with for_opponent false passes
        // this test when previewed outside enemy-target mode.
        if (current_item.need_selection || ((status_window.mode == BattleStatusMode.EnemyTarget) == current_item.for_opponent))
        {
            if (current_item.for_all) // SELEZIONA TUTTI
            {
                if (members == null)
                {
                    throw new System.NullReferenceException("members");
                }

                // The first shown member decides whether the whole side is valid: for_friend must
                // equal whether that member shares the subject's unit. If it does, only members
                // whose dead flag equals for_dead_friend are added.
                Game_Battler? member = members.FirstOrDefault();

                if (member != null && current_item.for_friend == (member.friends_unit == subject.friends_unit))
                {
                    foreach (Game_Battler battler in members)
                    {
                        if (battler != null && battler.dead == current_item.for_dead_friend)
                        {
                            temp_targets.Add(battler);
                        }
                    }
                }
            }
            else if (!current_item.for_one) // SELEZIONA PIU'
            {
                // Items that are neither for_all nor for_one take their targets from the set the
                // spriteset is collecting in temp_selected. Null entries are skipped.
                if (spriteset != null && spriteset.temp_selected != null)
                {
                    foreach (Game_Battler battler in spriteset.temp_selected)
                    {
                        if (battler != null)
                        {
                            temp_targets.Add(battler);
                        }
                    }
                }
            }
            else if (current_item.for_user) // SELEZIONA L'UTENTE
            {
                temp_targets.Add(subject);
            }
            else // SELEZIONA UNO
            {
                // Single target: the battler at the status window cursor within members. An index
                // outside the list, such as -1 after unselect, gives null. The method then returns
                // before the subject's fix_changes, so the gauges stay reset.
                int index = status_window.index;
                Game_Battler? enemy = members.ElementAtOrDefault(index);
                if (enemy == null)
                {
                    return;
                }

                // Same side test as for whole-side items, applied to the one battler under the
                // cursor.
                if (current_item.for_friend == (enemy.friends_unit == subject.friends_unit))
                {
                    temp_targets.Add(enemy);
                }
            }
        }

        // creo il risultato dell'azione di spriteset
        Game_ActionResult result = new Game_ActionResult();
        // One result object is reused for every target and every repeat. Only its battler field is
        // switched per target, and make_damage_value and item_effect_value fill in the damage
        // values each time.
        if (temp_targets == null || temp_targets.Count > 0)
        {
            foreach (Game_Battler target in temp_targets)
            {
                if (target == null)
                {
                    throw new System.NullReferenceException("target");
                }

                result.battler = target;
                // Each repeat recomputes damage into result and subtracts it from the change
                // rates, so the rates add up over the repeats. For example, two repeats that each
                // leave 30 hp damage on a target with mhp 100 give hp_change_rate -0.6 in classic
                // mode.
                for (int count = 0; count < current_item.repeats; count++)
                {
                    // creo una pseudo sequenza dell'azione ripetuta
                    target.make_damage_value(subject, current_item, result, true);

                    if (current_item.effects == null)
                    {
                        throw new System.NullReferenceException("current_item.effects");
                    }

                    foreach (UsableItem.Effect effect in current_item.effects)
                    {
                        target.item_effect_value(subject, current_item, effect, result);
                    }

                    // The sp rate is taken before this repeat changes anything. before_sp_rate
                    // plus sp_change_rate is then the projected level of the sp bar, which the
                    // branches below test against zero.
                    float before_sp_rate = target.sp_rate;

                    // aggiorno indicatori di variazione di salute ecc.
                    if (GameLogic.IsClassicMode)
                    {
                        // Classic mode charges hp, sp and trample damage all to hp, as a fraction
                        // of mhp.
                        target.hp_change_rate -= (float)(result.hp_damage + result.sp_damage +
                                                         result.trample_damage) / target.mhp;
                    }
                    else if (result.hp_damage < 0)
                    {
                        // A negative hp_damage raises the rate, because a negative value is
                        // subtracted. For example, -20 against mhp 80 adds 0.25. A negative
                        // sp_damage raises the sp rate only inside this branch.
                        target.hp_change_rate -= (float)result.hp_damage / target.mhp;

                        if (result.sp_damage < 0)
                        {
                            target.sp_change_rate -= (float) result.sp_damage / target.msp;
                        }
                    }
                    else if (before_sp_rate + target.sp_change_rate <= 0 && result.hp_damage > 0)
                    {
                        // se la barra grigia arriva a zero uno dei danni e tra salute o forza è applicabile per forza
                        target.hp_change_rate -= 1f / target.mhp;
                    }
                    else
                    {
                        // se la barra variante è la forza allora scalo prima quella
                        if (target.msp > 0)
                        {
                            target.sp_change_rate -= (float)(result.sp_damage + result.hp_damage +
                                                         result.trample_damage) / target.msp;
                        }
                        else
                        {
                            target.sp_change_rate = 0;
                        }

                        // se pesta la forza va a zero allora applico anche danno da hp
                        if (result.trample_damage > 0 && before_sp_rate + target.sp_change_rate <= 0)
                        {
                            target.hp_change_rate -= 1f / target.mhp;
                        }
                    }

                    // The mp rate changes only for battlers with an mp pool. mmp 0 skips the
                    // division.
                    if (target.mmp > 0)
                    {
                        target.mp_change_rate -= (float)result.mp_damage / target.mmp;
                    }
                }

                // The subject is left out here. Its changes are fixed once at the end, after the
                // skill cost is added, so a skill aimed at the user shows its effect and its cost
                // together.
                if (target != subject)
                {
                    target.fix_changes();
                }
            }
        }

        // scalo mp o comunque risorse dal soggetto
        if (current_item is Skill skill && status_window.mode != BattleStatusMode.EnemyTarget)
        {
            if (subject.mmp > 0)
            {
                subject.mp_change_rate -= (float)subject.skill_mp_cost(skill) / subject.mmp;
            }

            if (subject.msp > 0)
            {
                subject.sp_change_rate -= (float)subject.skill_sp_cost(skill) / subject.msp;
            }
        }

        // Reached by every path that got past the target collection, including when no target was
        // found.
        subject.fix_changes();
    }

    /// <summary>
    /// Coroutine that moves the battle to the next acting battler. Nested procedures are run to
    /// completion inside it, with false yielded for each step, so the caller keeps calling MoveNext
    /// until they finish.
    /// </summary>
    public IEnumerator<bool> next_action_procedure()
    {
        fast_target_selected = false;

        bool no_command_left = battle_manager.next_command();

        // se non c'è un attore da status_window.selected lo sfaccio e lo cancello
        if (status_window.selected && !no_command_left)
        {
            // Index -1 clears the status window cursor when the window is still marked selected
            // and next_command returned false.
            status_window.selected = false;
            status_window.index = -1;
        }

        // imposto variabili di stato
        last_subject = subject;
        subject = battle_manager.next_subject();

        // The player records the acting actor's id, or -1 when the subject has no actor. With no
        // subject, the recorded value is left as it was.
        if (subject != null)
        {
            if (subject.actor == null)
            {
                GameLogic.players[player_index].id_actor_acting_in_battle = -1;
            }
            else
            {
                GameLogic.players[player_index].id_actor_acting_in_battle = subject.actor.id;
            }
        }
        if (last_subject != subject)
        {
            recalc_hidden_in_shadows();
        }

        refresh_sprite_talents();
        // Classic mode ends and starts a round for both sides on every call, in this order: troop
        // end, party end, party start, troop start. Otherwise, rounds change only at phase
        // boundaries: with no previous subject and no surprise, the troop phase ends and the party
        // phase starts. An enemy following an actor, or any surprise, ends the party phase and
        // starts the troop phase.
        if (GameLogic.IsClassicMode)
        {
            battle_manager.round_end(troop);
            battle_manager.round_end(party);
            battle_manager.round_start(party);
            battle_manager.round_start(troop);
        }
        else
        {
            if(last_subject == null && !battle_manager.surprise)
            {
                battle_manager.round_end(troop);
                battle_manager.round_start(party);
            }
            else if (((subject is Game_Enemy && last_subject is Game_Actor) || battle_manager.surprise))
            {
                battle_manager.round_end(party);
                battle_manager.round_start(troop);

            }
        }
        battle_manager.active_battler = subject;
        // Outside a surprise, an acting enemy is not marked as the active battler.
        if (subject is Game_Enemy && !battle_manager.surprise)
        {
            battle_manager.active_battler = null;
        }
        battle_manager.selected_battlers = null;

        IEnumerator<bool> waiter;
        // With no subject left, or once battle_result is 0 or more, the turn-end procedure runs
        // instead of an action.
        if (subject == null || battle_manager.battle_result >= 0)
        {
            waiter = turn_end_procedure();
            while (waiter.MoveNext())
            {
                yield return false;
            }
        }
        else if(!subject.inputable || subject is Game_Enemy)
        {
            // Enemies and battlers that cannot take input act without a command window, through
            // process_action_procedure.
            MyDebug.LogMessage($"processing_turn cs:{battle_manager.current_subject} {window_state_log()}");
            if (!subject.inputable)
            {
                // il soggetto è fuori controllo
                if (subject.confusion)
                {
                    // è confuso
                    Game_BattleCharacter? cc = character_for_battler(subject);
                    // A confused battler shows its first state whose restriction is between 1 and
                    // AttackAlly (the confusion restrictions). The message shows for 2 seconds (120 frames); it does not
                    // hold the action back.
                    State? st = subject.states.FirstOrDefault(x => x.restriction > 0 && x.restriction <= State.Restriction.AttackAlly);
                    // mostra azione
                    if (cc != null && st != null)
                    {
                        Game_InstantMessage.Show(cc, st.ToStringEx(ListDisplayMode.IconColoredName), 120);
                    }
                }
                else
                {
                    // non si può muovere
                    Game_BattleCharacter? cc = character_for_battler(subject);
                    // A battler that cannot take input and is not confused shows its first
                    // CannotMove state the same way, for 120 frames.
                    State? st = subject.states.FirstOrDefault(x => x.restriction == State.Restriction.CannotMove);
                    if (cc != null && st != null)
                    {
                        Game_InstantMessage.Show(cc, st.ToStringEx(ListDisplayMode.IconColoredName), 120);
                    }
                }
            }
            // A confused actor gets its actions rebuilt before they are processed.
            if (subject is Game_Actor && subject.confusion)
            {
                subject.make_actions();
            }

            waiter = process_action_procedure();
            while (waiter.MoveNext())
            {
                yield return false;
            }
        }
        else if (first_turn_first_action)
        {
            // Only on the very first action of the battle does party command selection open
            // instead of actor command selection. The flag is cleared, so later calls go straight
            // to actor commands.
            first_turn_first_action = false;
            MyDebug.LogMessage(string.Format("start_party_command_selection first_turn_first_action=true"));
            start_party_command_selection();
        }
        else if (!battle_manager.reinforcements.Any(x => !x.join_completed))
        {
            MyDebug.LogMessage(LogType.BattleFlow,
                                $"starting actor command selection : in next_action_procedure battle_manager.reinforcements are {battle_manager.reinforcements.Count}");

            start_actor_command_selection();
        }

    }

    public void start_party_command_selection()
    {
        // In survival mode the survival GUI for this player is refreshed with no actor, before the
        // party command window opens.
        if (GameLogic.IsSurvivalMode)
        {
            if (SceneManager.scene is Scene_Map sceneMap)
            {
                Spriteset_SurvivalGUI spriteset_SurvivalGUI = sceneMap.survival_spritesets![player_index];
                spriteset_SurvivalGUI.refresh_actor_states(null);
            }
        }

        // Input moves to the acting actor's player if there is one; otherwise the current player
        // keeps control.
        change_player_index(battle_manager.actor?.player_index ?? player_index);
        status_window.mode = BattleStatusMode.PartyStatus;
        status_window.show();
        status_window.unselect();
        status_window.open();
        GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
        actor_command_window.close();
        party_command_window.help_window = help_window;
        MyDebug.LogMessage($"party_command_window.setup in start_party_command_selection");
        // The help window is attached before setup, so the party command window has it while it
        // sets itself up. The actor command window is closed, and the status window shows party
        // status with no cursor.
        party_command_window.setup();

        if (back_sprite != null)
        {
            change_back_sprite_visibility(false);
        }

        party_command_window.show();
    }

    public void command_fight()
    {
        MyDebug.LogMessage("command_fight" + window_state_log());
        
        // With no acting actor, the command does nothing and the party command window stays open.
        if (battle_manager.actor == null)
        {
            return;
        }

        party_command_window.close();
        actor_command_window.close();
        GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
        status_window.unselect();
        status_window.open();
        MyDebug.LogMessage(LogType.BattleFlow, "starting actor command selection : in command_fight");

        // Selection opens first. The active battler is set to the actor and the target list
        // cleared only afterwards, so those values hold once command selection has started.
        start_actor_command_selection();
        battle_manager.selected_battlers = null;
        battle_manager.active_battler = battle_manager.actor;
    }

    public void command_escape()
    {
        MyDebug.LogMessage("command_escape" + window_state_log());
        MyDebug.LogMessage(LogType.Escape, $"battle escape begin PL: {party_command_window.player_index} {window_state_log()}");

        // A debug shortcut: in debug mode, holding CTRL forces the result. escape_ratio becomes 1,
        // or 0 if SHIFT is also held.
        bool forcedEscape = ApplicationSettings.DebugMode && InputManager.press(party_command_window.player_index, Command.CTRL);

        if (turn_list_sprites != null)
        {
            turn_list_sprites.visible = false;
        }

        if (forcedEscape)
        {
            bool forceSucceedEscape = !InputManager.press(party_command_window.player_index, Command.SHIFT);
            GameLogic.parties[party_command_window.player_index].escape_ratio = forceSucceedEscape ? 1 : 0;
        }

        // The escape runs later as a procedure on procedure_stack. The turn list and talent
        // sprites are hidden until it ends.
        procedure_stack.Push(command_escape_procedure());
        sprite_talents.visible = false;
    }

    public IEnumerator<bool> command_escape_procedure()
    {
        // The escaping player is captured at the start, because change_master_player below changes
        // player indices and window ownership.
        int escaping_player_index = party_command_window.player_index;

        IEnumerator<bool?> escape_procedure = battle_manager.process_escape_procedure(escaping_player_index);
        bool escape_success = false;
        // The escape procedure yields null while it is still working and a bool for the outcome.
        // The last bool seen wins, and a procedure that never yields one counts as a failure.
        while (escape_procedure.MoveNext())
        {
            if (escape_procedure.Current == null)
            {
                yield return false;
            }
            else
            {
                escape_success = escape_procedure.Current.Value;
            }
        }

        if (!escape_success)
        {
            MyDebug.LogMessage(LogType.Escape, $"battle escape FAIL PL:{escaping_player_index} {window_state_log()}");
            if (turn_list_sprites != null)
            {
                turn_list_sprites.visible = true;
                recreate_turn_list_sprites();
            }
            actor_command_window.refresh();
            party_command_window.refresh();
            status_window.show();
            status_window.open();
            if (actor_command_window.active)
            {
                actor_command_window.close();
                actor_command_window.active = false;
                WindowManager.Select(escaping_player_index, party_command_window);
            }
            party_command_window.show();
            party_command_window.open();
            GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
            action_end();
            yield break;
        }

        MyDebug.LogMessage(LogType.Escape, $"battle escape SUCCESS PL:{escaping_player_index} {window_state_log()}");
        if (player_count == 1)
        {
            update_win_loss(BattleResult.Abort);
            yield break;
        }

        if (escaping_player_index == player_index)
        {
            change_master_player();
        }

        if (turn_list_sprites != null)
        {
            turn_list_sprites.visible = true;
        }
        Game_Party escaping_party = GameLogic.parties[escaping_player_index];
        // The escaping fighters are captured before their party's reinforcements are removed. Each
        // member is cast to Game_Actor to reach its map character.
        Game_BattleCharacter[] escaping_party_fighters = escaping_party.members.Select(actor => (actor as Game_Actor)!.character).ToArray();
        battle_manager.remove_reinforcment_actors(escaping_party.members, escaping_player_index);
        party.clear_reinforcements(escaping_party.battle_actors.ToArray());
        List<Game_BattleCharacter> new_fighters_array = actor_characters.ToList();
        foreach (Game_BattleCharacter ef in escaping_party_fighters)
        {
            new_fighters_array.Remove(ef);
        }
        // The remaining fighters are copied to the front and the array is then cut to length. For
        // example, [A, B, C, D] with C and D escaping becomes [A, B].
        Array.Copy(new_fighters_array.ToArray(), actor_characters, new_fighters_array.Count);
        Array.Resize(ref actor_characters, new_fighters_array.Count);
        escaping_party.on_battle_end(BattleResult.Abort);
        GameLogic.players[escaping_player_index].inhibit_battle_reinf_join = 300;
        status_window.show();
        status_window.open();
        GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
        actor_command_window.active = false;
        battle_manager.active_battler = subject == null ? (battle_manager.actor) : subject;
        battle_manager.selected_battlers = null;
        foreach (Game_BattleCharacter sp in escaping_party_fighters)
        {
            if (sp == null)
            {
                continue;
            }

            // Only fighters with saved original data are restored: index 3 is the through flag,
            // and indices 0 to 2 are the x, y and z they jump back to. The entry is removed, so
            // the restore happens once. Dead fighters get their through flag back but do not jump.
            if (!character_original_data.TryGetValue(sp, out object[]? original_data))
            {
                continue;
            }
            character_original_data.Remove(sp);
            sp.through = (bool)original_data![3];
            if (sp.battler == null || !sp.battler.dead)
            {
                sp.step_anime = true;
                sp.original_pattern = 1;
                float desired_x = (float)original_data[0];
                float desired_y = (float)original_data[1];
                int desired_z = (int)original_data[2];
                sp.jump(desired_x - sp.x, desired_y - sp.y, desired_z - sp.z, Game_CharacterBase.JumpMode.Mantain);
            }
        }

        // The spriteset drops the escaping player's reinforcement and rebuilds its actor sprites.
        // The party leaves the reinforcement list, the layout is refreshed, and win/loss is
        // checked again as Undecided.
        spriteset.reinf_players.Remove(escaping_party.player_index);
        spriteset.create_actors();
        battle_manager.reinforcements.Remove(escaping_party);
        after_reinforce_player_change();
        action_end();
        update_win_loss(BattleResult.Undecided);
    }

    /// <summary>
    /// Counts this scene's own player plus every other player whose party is in battle reinforcing
    /// this player. For example, two such reinforcing players give 3.
    /// </summary>
    private int player_inbattle()
    {
        int count = 1;
        foreach (Game_Player p in GameLogic.players)
        {
            if (p.player_index == player_index)
            {
                continue;
            }
            if (p.party.in_battle && player_index == p.party.reinforcement_player_index)
            {
                count++;
            }
        }
        return count;
    }
    internal void change_master_player()
    {
        int current_player_index = player_index;
        Game_Party current_master_party = party;
        // The first Game_Party among the reinforcements becomes the new master. At least one must
        // exist, because the result is used without a null check.
        Game_Party new_master_party = (Game_Party)battle_manager.reinforcements.FirstOrDefault(x => x is Game_Party)!;
        int new_master_index = new_master_party.player_index;
        // Actors lent by reinforcing parties, that is battle actors whose own party has a
        // reinforcement player index of 0 or more, are taken out of the old master's party. The
        // old master then becomes a reinforcement of the new one.
        int[] new_party_actor_ids = current_master_party.battle_actors.Where(x => GameLogic.actors[x].party.reinforcement_player_index >= 0).ToArray();
        current_master_party.clear_reinforcements(new_party_actor_ids);

        current_master_party.reinforcement_player_index = new_master_party.player_index;
        // The new master receives the lent actors that are not already its own, plus the old
        // master's remaining battle actors.
        new_master_party.reinforce(new_party_actor_ids.Where(x => GameLogic.actors[x].party != new_master_party).Concat(current_master_party.battle_actors));
        spriteset.change_player_index(new_master_index);
        change_player_index(new_master_index);
        status_window.battleparty = new_master_party;

        GameLogic.temp.battlestatus_needs_refresh[new_master_index] = true;

        (GameLogic.troops[current_player_index].source_character as Game_Event)?.interpreter?.set_player(new_master_index);
        // The running map interpreter moves to the new master's slot and the old slot gets a fresh
        // one. The troops and battle managers are swapped the same way, and each troop is told its
        // new index.
        GameLogic.map.interpreters[current_player_index].set_player(new_master_index);
        GameLogic.map.interpreters[new_master_index] = GameLogic.map.interpreters[current_player_index];
        GameLogic.map.interpreters[current_player_index] = new Game_Interpreter();

        Game_Troop swap_troop = GameLogic.troops[new_master_index];
        GameLogic.troops[new_master_index] = GameLogic.troops[current_player_index];
        GameLogic.troops[current_player_index] = swap_troop;
        GameLogic.troops[new_master_index].set_player_index(new_master_index);
        GameLogic.troops[current_player_index].set_player_index(current_player_index);
        GameLogic.battlemanager_swap(current_player_index, new_master_index);

        int index = battle_manager.reinforcements.IndexOf(new_master_party);
        // The new master's place in the reinforcement list is taken by the old master, so the list
        // still holds every other party.
        battle_manager.reinforcements[index] = current_master_party;
        if (message_window != null)
        {
            // The message window's depth is moved to the master scene around the base hand-over.
            // Afterwards it goes back to just above the status window, in the new viewport.
            message_window.set_depth_params(master_scene.GetViewportFor(message_window), master_scene.GetZFor(message_window));
        }

        base.change_master_player(new_master_index);

        if (message_window != null)
        {
            message_window.set_depth_params(status_window.viewport, status_window.z + 1);
        }
    }
    private void after_reinforce_player_change()
    {
        // Window height follows the party size, clamped to 3 to 4. Three members give 3 * 27 + 24
        // = 105, and four give 4 * 28 + 24 = 136.
        int party_size = Mathf.Clamp(party.members.Count(), 3, 4);
        bottom_win_height = party_size * (24 + party_size) + 24;
        status_window.width = medium_win_width;
        party_command_window.width = small_win_width;
        actor_command_window.width = small_win_width;
        skill_window.width = medium_win_width + small_win_width;
        item_window.width = medium_win_width + small_win_width;
        equip_window.width = medium_win_width + small_win_width;
        help_window.width = medium_win_width + small_win_width;
        // Each index is assigned its own current value, so the index setters run again after the
        // resize.
        party_command_window.index = party_command_window.index;
        actor_command_window.index = actor_command_window.index;
        status_window.index = status_window.index;
        status_window.height = bottom_win_height;
        party_command_window.height = bottom_win_height;
        actor_command_window.height = bottom_win_height;
        skill_window.height = bottom_win_height;
        item_window.height = bottom_win_height;
        equip_window.height = bottom_win_height;
        if (status_window != null)
        {
            status_window.refresh();
        }

        if (skill_window != null && skill_window.visible)
        {
            skill_window.refresh();
        }

        if (item_window != null && item_window.visible)
        {
            item_window.refresh();
        }

        if (equip_window != null && equip_window.visible)
        {
            equip_window.refresh();
        }

        if (actor_command_window != null && actor_command_window.visible)
        {
            actor_command_window.refresh();
        }

        if (party_command_window != null)
        {
            party_command_window.refresh();
        }

        if (help_window != null)
        {
            help_window.refresh();
        }

        GameLogic.temp.battlestatus_needs_refresh[player_index] = true;

        if (status_window != null && status_window.mode == BattleStatusMode.ActorTarget)
        {
            status_window.refresh();
        }

        // When check_player_in_control returns false, the acting actor is alive and the actor
        // command window is not both active and selected, actor command selection is opened again.
        if (!check_player_in_control() && battle_manager.actor != null && battle_manager.actor.alive && (!actor_command_window.active || !actor_command_window.selected))
        {
            MyDebug.LogMessage(LogType.BattleFlow,
                                $"starting actor command selection : in after_reinforce_player_change battle_manager.actor is {battle_manager.actor} ACW active:{actor_command_window.active} selected:{actor_command_window.selected}");

            start_actor_command_selection();
        }
    }

    public void start_actor_command_selection()
    {
        // Input moves to the acting actor's player. In debug mode, a missing actor stops in the
        // debugger.
        if (battle_manager.actor != null)
        {
            change_player_index(battle_manager.actor.player_index);
        }
        else if (ApplicationSettings.DebugMode)
        {
            Debugger.Break();
        }
        active_battler_player.block_quick_bar(false);
        if (GameLogic.IsSurvivalMode && SceneManager.scene is Scene_Map scene_Map)
        {
            Spriteset_SurvivalGUI spriteset_SurvivalGUI = scene_Map.survival_spritesets![player_index];
            spriteset_SurvivalGUI.refresh_actor_states(battle_manager.actor);
        }

        if (status_window == null)
        {
            throw new System.NullReferenceException("status window was null");
        }
        status_window.mode = BattleStatusMode.PartyStatus;
        status_window.show();
        status_window.open();
        // The status cursor goes to the actor's position in party.battle_actors. If the actor is
        // not found, no row is selected.
        int index = party.battle_actors.IndexOf(battle_manager.actor.actor_id);
        if (index >= 0)
        {
            status_window.select(index);
        }

        party_command_window.close();

        if (battle_manager == null)
        {
            throw new System.NullReferenceException("battle manager was null");
        }

        if (battle_manager.actor == null)
        {
            throw new System.NullReferenceException("battle manager.actor was null");
        }

        battle_manager.actor.make_actions();

        object next_action_battler = battle_manager.next_action_battler;
        if (next_action_battler == null && !GameLogic.IsClassicMode)
        {
            bool stillSomeonesArriving = battle_manager.reinforcements.Any(x => !x.join_completed);
        }
        // Waiting is offered only when another battler will act next, and that battler is an actor
        // or the game is in classic mode. For example, an enemy acting next outside classic mode
        // means no wait.
        battle_manager.actor.can_wait = next_action_battler != null && (next_action_battler is Game_Actor || GameLogic.IsClassicMode);

        if (actor_command_window == null)
        {
            throw new System.NullReferenceException("actor_command_window was null");
        }
        actor_command_window.setup(battle_manager.actor);
        if (back_sprite != null)
        {
            change_back_sprite_visibility(true);
        }

        actor_command_window.show();
    }

    private void change_player_index(int player_index)
    {
        // The rumble fires only when input actually changes hands. All three command windows then
        // follow the new player.
        if (status_window.player_index != player_index)
        {
            InputManager.rumbleOrNotify(player_index, InputManager.NotificationType.Rumble10);
        }
        status_window.player_index = player_index;
        actor_command_window.player_index = player_index;
        party_command_window.player_index = player_index;
    }

    public void command_attack()
    {
        MyDebug.LogMessage("command_attack" + window_state_log());

        //ricomincio lista delle posizioni per quello che sono arrivato a toccare con il dito
        if (!InputManager.turbo_activated_by_touch)
        {
            old_touches?.Clear();
        }

        //blocco quick bar touch
        if (active_battler_player == null)
        {
            throw new Exception("active_battler_player is null");
        }

        active_battler_player.block_quick_bar(true);

        //procedura nuova scelta comando
        if (battle_manager == null)
        {
            throw new Exception("battle manager is null");
        }

        // With no acting actor, the action phase ends at once.
        if (battle_manager.actor == null)
        {
            process_action_end();
            return;
        }

        if (battle_manager.actor.current_action == null)
        {
            battle_manager.actor.make_actions();
        }

        // An action is created if needed, then set to a normal attack. The help window shows that
        // attack's item before enemy selection starts, and it stays hidden in turbo_mode.
        battle_manager.actor.input.set_attack();
        if (help_window == null)
        {
            throw new Exception("help window is null");
        }
        
        if (!turbo_mode)
        {
            help_window.show();
        }
        
        help_window.player_index = status_window.player_index;
        help_window.set_actor(battle_manager.actor);
        if (battle_manager.actor.input == null)
        {
            throw new Exception("battle_manager.actor.input is null");
        }
        if (battle_manager.actor.input.item == null)
        {
            throw new Exception("battle_manager.actor.input.item is null");
        }
        help_window.set_item(new Game_BaseItem(battle_manager.actor.input.item));
        start_enemy_selection();
    }

    public void command_skill()
    {
        MyDebug.LogMessage("command_skill" + window_state_log());
        active_battler_player.block_quick_bar(true);
        party.refresh_water();
        skill_window.player_index = status_window.player_index;
        help_window.player_index = status_window.player_index;
        skill_window.actor = battle_manager.actor;
        // The skill type comes from the actor command window's current_ext, which must hold an
        // int.
        skill_window.stype_id = (int)actor_command_window.current_ext!;
        skill_window.refresh();
        skill_window.show();
        skill_window.activate(true);
    }

    public void command_change_equip()
    {
        MyDebug.LogMessage("command_change_equip" + window_state_log());
        active_battler_player.block_quick_bar(true);
        equip_window.player_index = status_window.player_index;
        equip_window.actor = battle_manager.actor;
        equip_window.update_inventory();
        equip_window.refresh();
        equip_window.show();
        equip_window.activate(true);
    }

    public void command_wait()
    {
        MyDebug.LogMessage("command_wait" + window_state_log());
        if (battle_manager == null)
        {
            throw new System.NullReferenceException("battle_manager");
        }
        if (battle_manager.actor == null)
        {
            throw new System.NullReferenceException("battle_manager.actor");
        }
        if (battle_manager.actor == null)
        {
            throw new System.NullReferenceException("battle_manager.actor.input");
        }
        if (procedure_stack == null)
        {
            throw new System.NullReferenceException("procedure_stack");
        }

        if (battle_manager.actor.current_action == null)
        {
            battle_manager.actor.make_actions();
        }

        // The wait is stored on the actor's action. It is processed later, when procedure_stack
        // runs the pushed procedure.
        battle_manager.actor.input.set_wait();
        procedure_stack.Push(process_action_procedure());
    }

    public void command_item()
    {
        MyDebug.LogMessage("command_item" + window_state_log());
        active_battler_player.block_quick_bar(true);
        item_window.player_index = status_window.player_index;
        help_window.player_index = status_window.player_index;
        item_window.actor = battle_manager.actor;
        item_window.update_inventory();
        item_window.refresh();
        item_window.show();
        item_window.activate(true);
        // Called after activation, so the item window reopens on the last category used.
        item_window.select_last_cat();
    }

    public void start_actor_selection(UsableItem usableItem)
    {
        MyDebug.LogMessage("start_actor_selection" + window_state_log());
        active_battler_player.block_quick_bar(true);
        status_window.refresh();
        status_window.unselect();
        status_window.usableItem = usableItem;
        status_window.mode = BattleStatusMode.ActorTarget;
        status_window.activate(true);
        battle_manager.active_battler = null;
        // The target list starts with the actor under the status window cursor. Multi-hit items
        // then add that actor once per extra repeat, as in target_index_refresh.
        List<Game_Battler> battlers = new List<Game_Battler>
        {
            (Game_Battler)status_window.actor!
        };

        Game_BaseItem action_game_item = battle_manager.actor.current_action.game_item;
        if (action_game_item != null && action_game_item.is_usableItem)
        {
            // numero di ripetizioni di ogni colpo segnato con quel bersaglio
            if ((action_game_item.@object as UsableItem)!.repeats > 1)
            {
                for (int i = 1; i < (action_game_item.@object as UsableItem)!.repeats; i++)
                {
                    battlers.Add(battlers.FirstOrDefault()!);
                }
            }
        }
        battle_manager.selected_battlers = battlers;
        // The help window names the first target, and the prompt text comes from the vocabulary
        // entry for this command.
        help_window.set_target(battlers.FirstOrDefault()!);
        show_prompt(PELRILOR.Rpg.Vocab.command("battle_prompt_targetactor"));
    }

    void show_prompt(string v)
    {

    }
}
