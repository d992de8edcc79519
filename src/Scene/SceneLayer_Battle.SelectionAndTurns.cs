/*
 * Handles the battle menu callbacks that choose targets for attacks, skills and items, and applies
 * equipment changes made during battle. It also drives battle start and each turn's start and end.
 * The handlers switch the status window between party and target modes, show or hide the skill,
 * item, equip and help windows, and set battle_manager.active_battler and selected_battlers. A
 * confirmed choice pushes process_action_procedure onto procedure_stack, so the action plays out
 * over later frames. Procedures are IEnumerator<bool> coroutines that yield false on each frame
 * they wait, and callers run nested ones with while (MoveNext()) yield return false. Each cancel
 * handler reads actor_command_window.current_symbol to return to the window the selection came
 * from.
 */
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Windows;
using PELRILOR.Base;
using PELRILOR.Sprites;

using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

namespace PELRILOR.Scene;
public partial class SceneLayer_Battle : SceneLayer_Base_Linearized {
    #region Menu call events
    /// <summary>
    /// Confirms an ally target. A negative status window index means no row is selected, so the
    /// window is simply reactivated and nothing is committed. When the actor's input holds an item,
    /// the chosen ally is checked with item_test; a failed check plays the buzzer and keeps the
    /// selection open.
    /// </summary>
    public void on_actor_ok() {
        MyDebug.LogMessage("on_actor_ok" + window_state_log());
        help_window.set_target(null);
        spriteset.hide_prompt();
        if (status_window.index < 0) {
            status_window.activate();
            return;
        }
        if (battle_manager.actor.input.item != null) {
            // The status window index is a position in party.battle_actors, and the entry found
            // there is used as the key into GameLogic.actors.
            var id = party.battle_actors.ElementAt(status_window.index);
            var target = GameLogic.actors[id];
            var valid = target.item_test(battle_manager.actor, battle_manager.actor.input.item);
            if (!valid) {
                Sound.play_buzzer();
                status_window.activate();
                return;
            }
        }
        // The target index is stored on the actor's input before the action procedure is pushed,
        // because that procedure only runs on later frames.
        battle_manager.actor.input.target_index = status_window.index;
        status_window.mode = BattleStatusMode.PartyStatus;
        skill_window.hide();
        item_window.hide();
        equip_window.hide();
        status_window.show();
        procedure_stack.Push(process_action_procedure());
        restore_gauges(party.members);
    }

    /// <summary>
    /// Returns from ally targeting to the window that opened it, chosen by the command symbol. Any
    /// other symbol reactivates no list window, and only the status window is shown again.
    /// </summary>
    public void on_actor_cancel() {
        status_window.mode = BattleStatusMode.PartyStatus;
        switch (actor_command_window.current_symbol) {
            case ":change_equip":
                equip_window.activate();
                break;
            case ":skill":
                skill_window.show();
                skill_window.activate();
                break;
            case ":item":
                item_window.show();
                // select_last puts the item cursor back on the previously chosen entry before the
                // list regains focus.
                item_window.select_last();
                item_window.activate();
                break;
        }
        help_window.set_target(null);
        spriteset.hide_prompt();
        status_window.show();
    }
    /// <summary>
    /// Starts enemy targeting. The quick bar is blocked here and on_enemy_cancel unblocks it again
    /// for the ":attack" path. The status window is switched to EnemyTarget mode and activated
    /// before the selection list is built.
    /// </summary>
    public void start_enemy_selection() {
        active_battler_player.block_quick_bar(true);
        status_window.mode = BattleStatusMode.EnemyTarget;
        status_window.activate();
        // The selection starts with the highlighted enemy. For a usable item with repeats above
        // one, that same enemy is appended once for each extra repeat, so repeats 3 gives [e, e,
        // e].
        var orig_battlers = new List<Game_Battler>() { status_window.enemy };
        var game_item = battle_manager.actor.current_action.game_item;
        if (game_item is not null) {
            if (game_item.is_usableItem) {
                if ((game_item.@object as UsableItem).repeats > 1) {
                    for (var i = 1; i < (game_item.@object as UsableItem).repeats; i++) {
                        orig_battlers.Add(orig_battlers.FirstOrDefault());
                    }
                }
            }
        }

        // The active battler is cleared while targeting is in progress; on_enemy_cancel sets it
        // back to battle_manager.actor.
        battle_manager.active_battler = null;
        battle_manager.selected_battlers = orig_battlers;
        help_window.set_target(orig_battlers.FirstOrDefault());
        status_window.mode = BattleStatusMode.EnemyTarget;
        show_prompt(Vocab.command("battle_prompt_targetenemy"));
    }

    /// <summary>
    /// Commits an enemy target. Without a highlighted enemy or an acting actor, it only logs the
    /// state and returns, leaving every window as it was.
    /// </summary>
    public void on_enemy_ok() {
        if (status_window.enemy == null || battle_manager.actor == null) {
            MyDebug.LogMessage($"on_enemy_ok, {status_window.enemy == null} {battle_manager.actor == null} {this.window_state_log()}");
            return;
        }
        MyDebug.LogMessage($"on_enemy_ok, {status_window.enemy} {battle_manager.actor} {this.window_state_log()}");
        Sound.play_ok();
        status_window.active = false;
        // The enemy's own index becomes the target index. Gauges are then restored only for living
        // troop members.
        battle_manager.actor.input.target_index = status_window.enemy.index;
        equip_window.hide();
        skill_window.hide();
        item_window.hide();
        help_window.set_target(null);
        spriteset.hide_prompt();
        procedure_stack.Push(process_action_procedure());
        restore_gauges(troop.alive_members);
    }
    /// <summary>
    /// Undoes enemy targeting by restoring the active battler and clearing the selection. Only the
    /// ":attack" symbol unblocks the quick bar and reopens the actor command window; skill, item
    /// and equip return to their own lists.
    /// </summary>
    public void on_enemy_cancel() {
        MyDebug.LogMessage("on_enemy_cancel, " + actor_command_window.current_symbol + " " + this.window_state_log());
        battle_manager.active_battler = battle_manager.actor;
        battle_manager.selected_battlers = null;
        help_window.set_target(null);
        spriteset.hide_prompt();
        status_window.mode = BattleStatusMode.PartyStatus;
        switch (actor_command_window.current_symbol) {
            case ":attack":
                active_battler_player.block_quick_bar(false);
                help_window.hide();
                actor_command_window.open();
                actor_command_window.activate();
                break;
            case ":skill":
                skill_window.show();
                skill_window.activate();
                break;
            case ":item":
                item_window.show();
                item_window.select_last();
                item_window.activate();
                break;
            case ":change_equip":
                equip_window.activate();
                break;
        }
    }

    /// <summary>
    /// Each reference the handler needs is checked first and throws a NullReferenceException naming
    /// it, so a failure points at the missing part rather than at a later dereference.
    /// </summary>
    public void on_skill_ok() {
        if (active_battler_player == null) {
            throw new System.NullReferenceException("active_battler_player");
        }
        if (skill_window == null) {
            throw new System.NullReferenceException("this.skill_window");
        }
        if (skill_window.item == null) {
            throw new System.NullReferenceException("this.skill_window.item");
        }
        if (skill_window.item.@object == null) {
            throw new System.NullReferenceException("this.skill_window.item.@object");
        }
        if (battle_manager.current_subject == null) {
            throw new System.NullReferenceException("battle_manager.current_subject");
        }
        if (battle_manager.actor == null) {
            throw new System.NullReferenceException("battle_manager.actor");
        }
        // When the actor has no input action, the state is logged, the input index is reset to 0
        // and actions are built if there is no current action. If input is still null after that,
        // the handler throws.
        if (battle_manager.actor.input == null) {
            MyDebug.LogMessage(LogType.NULL, $"Battle manager: {battle_manager.actor.character_name}, Skill used: {skill_window.item.@object}, Troop Enemies: {string.Join(", ", troop.alive_members.Select(x => x.name).ToArray())} " + this.window_state_log());
            battle_manager.actor.action_input_index = 0;
            if (battle_manager.actor.current_action == null) {
                battle_manager.actor.make_actions();
            }
            if (battle_manager.actor.input == null) {
                throw new System.NullReferenceException("battle_manager.actor.input");
            }
        }
        active_battler_player.block_quick_bar(false);
        // The skill is recorded both on the input and as the actor's last skill.
        // target_skill_or_item_translate returns the initial selected battlers and writes the
        // random, distinct and target count flags straight into spriteset fields through its out
        // parameters.
        var skill = (skill_window.item.@object as Skill);
        battle_manager.actor.input.set_skill(skill.id);
        battle_manager.actor.last_skill = skill;
        if (spriteset == null) {
            throw new System.NullReferenceException("spriteset");
        }
        battle_manager.selected_battlers = battle_manager.target_skill_or_item_translate(skill_window.item, out spriteset.is_random, out spriteset.is_distinct, out spriteset.target_count);
        skill_window.hide();
        // The help window appears only outside turbo mode.
        if (!turbo_mode) {
            help_window.show();
        }
        if (party == null) {
            throw new System.NullReferenceException("party");
        }
        MyDebug.LogMessage(LogType.NULL, $"on_skill_ok: {skill} {battle_manager.actor.character_name} {this.window_state_log()}");
        restore_gauges(party.members);
        // Dispatch order: a skill that needs no target choice goes to confirmation, an opponent
        // skill goes to enemy selection, and any other skill goes to ally selection.
        if (!skill.need_selection) {
            start_nontarget_selection(skill);
            return;
        }
        if (skill.for_opponent) {
            start_enemy_selection();
            return;
        }
        start_actor_selection(skill);
    }
    /// <summary>
    /// Builds a debug string from the type names of every active window returned by
    /// get_all_windows, skipping null entries. It appends the status window mode when that window
    /// is active.
    /// </summary>
    private string window_state_log() {
        var result = " Window state_log: ";
        foreach (var window in get_all_windows()) {
            if (window is null) {
                continue;
            }
            if (window.active) {
                result += $"{window.GetType().Name}, ";
            }
        }
        if (status_window is not null && status_window.active) {
            result += $"sw: {status_window.mode}";
        }
        return result;
    }

    /// <summary>
    /// Builds the affected list for an item whose targets are fixed and asks for confirmation.
    /// Opponent items take every living troop member. Friend items take the subject if for_user, or
    /// else the whole living party if for_all. Any other item adds nobody, so the list stays empty.
    /// </summary>
    void start_nontarget_selection(UsableItem item) {
        active_battler_player.block_quick_bar(true);
        var orig_battlers = new List<Game_Battler>();

        if (item.for_opponent) {
            status_window.mode = BattleStatusMode.EnemyTarget;
            restore_gauges(party.members);
            status_window.nontarget_select(item, subject);
            orig_battlers.AddRange(troop.alive_members);
        } else if (item.for_friend) {
            status_window.usableItem = item;
            status_window.mode = BattleStatusMode.ActorTarget;
            status_window.nontarget_select(item, subject);
            if (item.for_user) {
                orig_battlers.Add(subject);
            } else if (item.for_all) {
                orig_battlers.AddRange(party.alive_members);
            }
        }

        // Repeats duplicate the first entry, so a for_all friend item with repeats 2 on party [A,
        // B] gives [A, B, A]. On an empty list, FirstOrDefault is null and null entries are
        // appended.
        if (item.repeats > 1) {
            for (var i = 1; i < item.repeats; i++) {
                orig_battlers.Add(orig_battlers.FirstOrDefault());
            }
        }

        battle_manager.active_battler = null;
        battle_manager.selected_battlers = orig_battlers;
        // This flag marks confirmation mode until on_nontarget_ok or on_nontarget_cancel clears
        // it.
        is_nontarget_selection = true;
        show_effect_target();
        show_prompt(Vocab.command("battle_prompt_confirmnontarget"));
        status_window.activate();
    }

    /// <summary>
    /// Undoes confirmation: it shows the cursor again, clears the random flag and the mode flag,
    /// and sets the active battler back to the subject, or to battle_manager.actor when there is no
    /// subject. It then returns to the skill or item list.
    /// </summary>
    void on_nontarget_cancel() {
        status_window.hideCursor = false;
        spriteset.is_random = false;
        is_nontarget_selection = false;
        battle_manager.active_battler = subject == null ? battle_manager.actor : subject;
        battle_manager.selected_battlers = null;
        spriteset.hide_prompt();
        status_window.mode = BattleStatusMode.PartyStatus;
        show_effect_target();
        switch (actor_command_window.current_symbol) {
            case ":skill":
                skill_window.show();
                skill_window.activate();
                break;
            case ":item":
                item_window.show();
                item_window.select_last();
                item_window.activate();
                break;
        }
    }
    /// <summary>
    /// Commits a confirmed action by pushing process_action_procedure. Gauges are restored for the
    /// party and for all troop members, dead ones included.
    /// </summary>
    void on_nontarget_ok() {
        MyDebug.LogMessage(string.Format("on_nontarget_ok cs:{0} {1}", battle_manager.current_subject, this.window_state_log()));
        active_battler_player.block_quick_bar(false);
        help_window.hide();
        spriteset.hide_prompt();
        is_nontarget_selection = false;
        procedure_stack.Push(process_action_procedure());
        restore_gauges(party.members);
        restore_gauges(troop.members);
    }

    /// <summary>
    /// スキル/アイテム使用でのキャンセル処理
    /// </summary>
    public void on_skill_cancel() {
        // Returns from the skill list to the actor command window. It unblocks the quick bar,
        // restores the active battler (the subject, falling back to the actor), clears the
        // selection and resets the random flag and cursor hiding.
        active_battler_player.block_quick_bar(false);
        battle_manager.active_battler = subject == null ? battle_manager.actor : subject;
        battle_manager.selected_battlers = null;
        spriteset.is_random = false;
        status_window.hideCursor = false;
        MyDebug.LogMessage(string.Format("on_skill_cancel cs:{0} {1}", battle_manager.current_subject, this.window_state_log()));
        show_effect_target();
        skill_window.hide();
        actor_command_window.show();
        actor_command_window.activate();
        restore_gauges(party.members);
    }

    /// <summary>
    /// Leaves the equip list. The command window is reactivated but not shown again, unlike the ok
    /// path.
    /// </summary>
    void on_change_equip_cancel() {
        active_battler_player.block_quick_bar(false);
        MyDebug.LogMessage(string.Format("on_change_equip_cancel cs:{0} {1}", battle_manager.current_subject, this.window_state_log()));
        equip_window.hide();
        actor_command_window.activate();
    }

    /// <summary>
    /// Applies the chosen equipment. The unequip entry removes the weapon from
    /// battle_manager.actor. Any other item is forced into its slot and one copy is taken from the
    /// owning player's party. If that removal returns above zero, the handler returns early,
    /// leaving the equip window open and the refresh flags unset. Otherwise the old item goes back
    /// to this scene's party.
    /// </summary>
    void on_change_equip_ok() {
        MyDebug.LogMessage(string.Format("on_change_equip_ok cs:{0} {1}", battle_manager.current_subject, this.window_state_log()));
        active_battler_player.block_quick_bar(false);
        var item = equip_window.item;
        var curr_Actor = equip_window.actor;
        // The equipment type is read before anything changes. Favorites of that type are cleared
        // for every branch, including unequipping (item 200, no equipment: the weapon's type 0).
        int equip_type = (item.@object as EquipItem)?.etype_id ?? 0;
        curr_Actor.clear_subfavorites_by_etype_id(equip_type);
        // set/unset weapon
        if (item.@object == DataBase.items[200]) {
            // The unequip path acts on battle_manager.actor, not on equip_window.actor.
            // recalc_hidden_in_shadows runs after the change on both paths.
            battle_manager.actor.remove_equipped_weapon();
            recalc_hidden_in_shadows();
            Sound.play(SystemSound.Pickup);
        } else {
            var old_item = curr_Actor.get_equip((item.@object as EquipItem).etype_id);
            var old_target = actor_characters.Where(x => x == curr_Actor.character).FirstOrDefault();
            curr_Actor.force_change_equip((item.@object as EquipItem).etype_id, item);
            recalc_hidden_in_shadows();
            var player = GameLogic.players[equip_window.player_index];
            // This local party is the player's party and shadows the scene's field. That is why
            // gain_item below names this.party explicitly.
            var party = player.party;
            var result = party.lose_item(item, 1, 0, 2); // 装備は取り下げ
            if (result > 0) {
                return;
            } else if (old_item is not null && !old_item.is_nil && old_item.@object is not null) {
                // If gain_item returns above zero, curr_Actor is reused for the actor that has a
                // free cell for the old item. The item is added to that inventory only when such
                // an actor is found.
                result = this.party.gain_item(old_item, 1, curr_Actor.battle_index);
                if (result > 0) {
                    curr_Actor = party.get_free_inventory_cell_for_item(old_item);
                    if (curr_Actor is not null) {
                        curr_Actor.inventory.gain_item(old_item, 1);
                    }
                }
            }
        }
        // The equip list closes and the command options are refreshed. Quick window and battle
        // status refreshes are requested for this scene's player index.
        equip_window.hide();
        actor_command_window.show();
        actor_command_window.activate();
        actor_command_window.refresh_actor_enabled_options();
        GameLogic.temp.quick_window_needs_refresh[player_index] = true;
        GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
    }

    /// <summary>
    /// Mirrors on_skill_ok for items without the null checks and without recording a last item.
    /// Missing input is rebuilt with make_actions before set_item is given the whole game item. The
    /// dispatch to nontarget, enemy or ally selection follows the same order.
    /// </summary>
    public void on_item_ok() {
        MyDebug.LogMessage("on_item_ok" + window_state_log());
        var game_item = item_window.item;
        var item = (game_item.@object as UsableItem);
        if (battle_manager.actor.input == null) {
            battle_manager.actor.make_actions();
        }
        battle_manager.actor.input.set_item(item_window.item);
        battle_manager.selected_battlers = battle_manager.target_skill_or_item_translate(game_item, out spriteset.is_random, out spriteset.is_distinct, out spriteset.target_count);
        item_window.hide();
        if (!turbo_mode) {
            help_window.show();
        }
        if (!item.need_selection) {
            start_nontarget_selection(item);
            return;
        }
        if (item.for_opponent) {
            start_enemy_selection();
            return;
        }
        start_actor_selection(item);
    }

    /// <summary>
    /// Returns from the item list to the actor command window, restoring the active battler and
    /// clearing the selection and random flag as the skill cancel does.
    /// </summary>
    public void on_item_cancel() {
        MyDebug.LogMessage("on_item_cancel");
        active_battler_player.block_quick_bar(false);
        MyDebug.LogMessage(string.Format("on_item_cancel cs:{0} {1}", battle_manager.current_subject, this.window_state_log()));
        battle_manager.active_battler = subject == null ? battle_manager.actor : subject;
        battle_manager.selected_battlers = null;
        spriteset.is_random = false;
        show_effect_target();
        item_window.hide();
        actor_command_window.show();
        actor_command_window.activate();
    }
    #endregion
    #region Battle start and turn flow control procedures
    /// <summary>
    /// Pushes the start procedure onto procedure_stack so it runs over the following frames. On a
    /// touch-friendly UI, a back sprite is created hidden, 6 pixels right of the party command
    /// window and 8 pixels above its top.
    /// </summary>
    public void battle_start() {
        active_battler_player.block_quick_bar(false);
        procedure_stack.Push(battle_start_procedure());
        if (InputManager.touch_friendly_ui) {
            create_back_sprite();
            positionate_back_sprite(
                party_command_window.x + 6,
                party_command_window.y - back_sprite.height - 8);
            change_back_sprite_visibility(false);
        }
    }
    /// <summary>
    /// Order matters here. The manager starts the battle and the windows are reset, then actors get
    /// their initial stats, and battle-start events run to completion before started is set. Next,
    /// the turn-start skills run, turn_start begins the first player turn, and the unsafe resume
    /// segment is closed.
    /// </summary>
    public IEnumerator<bool> battle_start_procedure() {
        battle_manager.battle_start();
        change_player_index(player_index);

        status_window.show();
        status_window.unselect();
        status_window.open();
        actor_command_window.close();
        MyDebug.LogMessage("party_command_window.setup in battle_start_procedure");
        party_command_window.setup();
        party_command_window.show();
        party_command_window.deactivate();

        all_battle_members.each(battler => {
            if (battler is Game_Actor) {
                battler.set_initial_stats();
            }
        });

        // Each frame the battle-start event is still busy yields false, so started stays false
        // until it finishes.
        var proc = process_event_interpreter_procedure(Game_Troop.BattleEventPhase.BattleStart);
        while (proc.MoveNext()) {
            yield return false;
        }
        started = true;
        first_turn_first_action = true;

        var turn_start_waiter = turn_start_procedure();
        while (turn_start_waiter.MoveNext()) {
            yield return false;
        }
        turn_start();
        foreach (var character in actor_characters) {
            character.update();
        }
        // Classic mode shows the turn order sprites once the first turn has begun.
        if (GameLogic.IsClassicMode) {
            turn_list_sprites.visible = true;
            turn_list_sprites.update_position_sprites_battle(battle_manager, subject, higher_window(false));
        }
        SceneManager.end_resume_unsafe_segment();
        yield break;
    }

    /// <summary>
    /// Begins a player turn. It clears the subject, notifies the manager, clears the log and marks
    /// the last action as completed. The PlayerTurn event procedure is stepped once.
    /// </summary>
    public void turn_start() {
        MyDebug.LogMessage("turn_start" + window_state_log());
        subject = null;
        battle_manager.turn_start();
        log_window.wait();
        log_window.clear();
        action_completed = true;
        var waiter = process_event_interpreter_procedure(Game_Troop.BattleEventPhase.PlayerTurn);
        // MoveNext runs the first step immediately. The rest is pushed onto the stack only if it
        // did not finish in that step.
        if (waiter.MoveNext()) {
            procedure_stack.Push(waiter);
        }
        turn_started = true;
    }

    /// <summary>
    /// Runs start-of-turn skills in three passes: party sustain skills, then troop sustain skills,
    /// then party autoskills and periodic skills. ToArray snapshots the living members so deaths
    /// during a skill do not change the enumerated collection. Sustain skills run with no subject
    /// and target the battler itself.
    /// </summary>
    IEnumerator<bool> turn_start_procedure() {
        foreach (var target in party.alive_members.ToArray()) {
            foreach (var skill_id in target.sustain_skill_set) {
                var skill = DataBase.skills[skill_id];
                var waiter = execute_action_procedure(null, skill, new Game_Battler[] { target }, true);
                while (waiter.MoveNext()) {
                    yield return false;
                }
            }
        }
        foreach (var target in troop.alive_members.ToArray()) {
            foreach (var skill_id in target.sustain_skill_set) {
                var skill = DataBase.skills[skill_id];
                var waiter = execute_action_procedure(null, skill, new Game_Battler[] { target }, true);
                while (waiter.MoveNext()) {
                    yield return false;
                }
            }
        }
        foreach (var target in party.alive_members.ToArray()) {
            // Alive is checked again because the snapshot was taken before the sustain skills ran,
            // and they can kill. Only battlers that can take input fire autoskills or periodic
            // skills.
            if (target.alive) {
                if (target.inputable) {
                    // autoskills
                    foreach (var autoskill in target.features(FeatureCode.AUTOSKILL)) {
                        // An autoskill fires only on the turn equal to its value, so a value of 3
                        // fires on turn 3 alone.
                        if (troop.turn_count != autoskill.value_int) {
                            continue;
                        }
                        var skill = DataBase.skills[autoskill.data_id];
                        // Actions are rebuilt and the skill is set on the current action before
                        // execution, because execute_action_procedure receives the battler with no
                        // explicit targets.
                        target.make_actions();
                        target.current_action.set_skill(autoskill.data_id);
                        var waiter = execute_action_procedure(target, skill, null, true);
                        while (waiter.MoveNext()) {
                            yield return false;
                        }
                    }

                    // periodic skills
                    foreach (var periodic_skill in target.features(FeatureCode.PERIODIC_SKILL)) {
                        // A periodic skill first fires on turn value_int and then every value2_int
                        // turns, with 0 meaning every turn. For value_int 2 and value2_int 3, turn
                        // 5 fires because (5-2)%3 is 0, turn 4 is skipped because (4-2)%3 is 2,
                        // and turn 1 is skipped as being before the start.
                        if (troop.turn_count < periodic_skill.value_int) {
                            continue;
                        }
                        if (periodic_skill.value2_int != 0 && (troop.turn_count - periodic_skill.value_int) % periodic_skill.value2_int != 0) {
                            continue;
                        }
                        var skill = DataBase.skills[periodic_skill.data_id];
                        target.make_actions();
                        target.current_action.set_skill(periodic_skill.data_id);
                        var waiter = execute_action_procedure(target, skill, null, true);
                        while (waiter.MoveNext()) {
                            yield return false;
                        }
                    }
                }
            }
        }

        yield break;

    }

    /// <summary>
    /// Ends a turn. It waits for the last animation, runs turn-end effects and regeneration for
    /// each living battler, and advances current_turn. If the battle is still undecided, it runs
    /// the end-of-troop-turn event and starts the next turn.
    /// </summary>
    public IEnumerator<bool> turn_end_procedure() {
        turn_started = false;
        MyDebug.LogMessage("turn_end_procedure" + this.window_state_log());
        var waiter = wait_procedure(frame_between_last_attack_and_start_regeneration); // Wait for ending the last shown animation
        while (waiter.MoveNext()) {
            yield return false;
        }

        // Living actors and enemies are snapshotted once, before any turn-end effect runs.
        var all_actors = all_battle_members.Where(x => x is Game_Actor && !x.dead).ToArray();
        var all_enemies = all_battle_members.Where(x => x is Game_Enemy && !x.dead).ToArray();
        // Regen popups are staggered. Each shown message adds frame_between_battlers_regeneration
        // to the delay, so the first starts at 0 and the next one gap later. Battlers with nothing
        // shown add no delay.
        var start_delay_index = 0;
        foreach (var battler in all_actors) {
            battler.on_turn_end(current_turn);
            // SP regeneration and actor MP regeneration are skipped in classic mode, but enemy MP
            // regeneration runs in every mode.
            if (!GameLogic.IsClassicMode) {
                var regen = battler.regenerate_sp(current_turn);
                if (regen != 0) {
                    create_regen_message(battler, regen, MessDamageType.SP_Regen, 0, start_delay_index);
                    start_delay_index += frame_between_battlers_regeneration;
                }
            }
        }
        foreach (var battler in all_enemies) {
            battler.on_turn_end(current_turn);
            if (!GameLogic.IsClassicMode) {
                var regen = battler.regenerate_sp(current_turn);
                if (regen != 0) {
                    create_regen_message(battler, regen, MessDamageType.SP_Regen, 0, start_delay_index);

                    start_delay_index += frame_between_battlers_regeneration;
                }
            }
        }
        foreach (var battler in all_actors) {
            bool has_mp_skills = false;
            // An actor's MP gain is shown only if it has max MP above zero and a skill that costs
            // MP. Since && binds tighter than ||, a negative regen is always shown.
            if ((battler as Game_Actor).mmp > 0) {
                if ((battler as Game_Actor).skills.Any(x => x.mp_cost > 0)) {
                    has_mp_skills = true;
                }
            }
            if (!GameLogic.IsClassicMode) {
                var regen = battler.regenerate_mp();
                if (regen > 0 && has_mp_skills || regen < 0) {
                    create_regen_message(battler, regen, MessDamageType.MP_Regen, 0, start_delay_index);

                    start_delay_index += frame_between_battlers_regeneration;
                }
            }
            GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
            log_window.display_auto_affected_status(battler);
            log_window.wait_and_clear();
        }
        foreach (var enemy in all_enemies) {
            bool has_mp_skills = false;
            // An enemy counts as having MP skills if any of its action patterns uses a skill with
            // an MP cost. Only gains are shown for enemies, never losses.
            if (enemy.enemy.actions.Any(x => x != null && DataBase.skills[x.skill_id].mp_cost > 0)) {
                has_mp_skills = true;
            }
            var regen = enemy.regenerate_mp();
            if (regen > 0 && has_mp_skills) {
                create_regen_message(enemy, regen, MessDamageType.MP_Regen, 0, start_delay_index);
                start_delay_index += frame_between_battlers_regeneration;
            }
            GameLogic.temp.battlestatus_needs_refresh[player_index] = true;
            log_window.display_auto_affected_status(enemy);
            log_window.wait_and_clear();
        }
        // current_turn increases only after all battlers received the old value in on_turn_end and
        // regenerate_sp.
        current_turn++;
        battle_manager.turn_end();
        if (battle_manager.battle_result == BattleResult.Undecided) {
            var event_waiter = process_event_interpreter_procedure(Game_Troop.BattleEventPhase.EndOfTroopTurn);
            while (event_waiter.MoveNext()) {
                yield return false;
            }
            var turn_start_waiter = turn_start_procedure();
            while (turn_start_waiter.MoveNext()) {
                yield return false;
            }
            turn_start();
        }
    }
    /// <summary>
    /// Spawns a floating regen number. A loss keeps its negative value and switches to the plain SP
    /// or MP type. A gain keeps the regen type but negates the value, so n = 5 shows -5 as SP_Regen
    /// and n = -5 shows -5 as SP. Nothing is shown for invalid parameters or when the current scene
    /// is not a Scene_Map. The frame delay is divided by 60, so 120 frames gives 2.0.
    /// </summary>
    void create_regen_message(Game_Battler battler, int n, MessDamageType type, int x_off = 0, int delay_frames = 0)
    {
        var value = n;
        if (n < 0) {
            if (type == MessDamageType.SP_Regen) {
                type = MessDamageType.SP;
            } else {
                type = MessDamageType.MP;
            }
        } else {
            value = -n;
        }
        var character = this.character_for_battler(battler);
        if (!Game_BattleMessage.ParametersValid(character, type)) {
            return;
        }
        var scene = SceneManager.scene as Scene_Map;
        if (scene is null) {
            return;
        }
        var battleMessage = new Game_BattleMessage(value, scene.ui_viewport, regen_animation_duration_sec, character, type, false, delay_frames / 60f);
        if (x_off != 0) {
            battleMessage.overridePos.X += x_off;
        }
        spriteset.addMessage(battleMessage);
    }
    #endregion
    #region Etc

    /// <summary>
    /// Party members followed by troop members, dead ones included; callers filter them as needed.
    /// </summary>
    internal IEnumerable<Game_Battler> all_battle_members => party.members.Concat(troop.members);

    /// <summary>
    /// Counts this player plus each reinforcement that is a Game_Party.
    /// </summary>
    public int player_count => 1 + battle_manager.reinforcements.Count(x => x is Game_Party);
    /// <summary>
    /// Runs one troop event phase. Each pass updates the interpreter and sets up the phase event.
    /// While this player's message window is visible, it keeps updating and yields, and START opens
    /// the pause menu. It waits for effects when the troop is all dead, runs any forced action and
    /// checks win or loss. It stops once the interpreter is idle, otherwise it yields and repeats.
    /// </summary>
    private IEnumerator<bool> process_event_interpreter_procedure(Game_Troop.BattleEventPhase phase) {
        while (master_scene != null) // Forzada a volver al mapa
        {
            troop.interpreter.update();
            troop.setup_battle_event(phase);
            while (GameLogic.messages[this.player_index].visible) {
                troop.interpreter.update();
                // This local shadows the field and prefers the acting actor's player, falling back
                // to the scene's player when there is no actor.
                int player_index = battle_manager.actor?.player_index ?? this.player_index;
                if (InputManager.trigger(player_index, Command.START, true)) {
                    call_pause_menu(player_index);
                }
                yield return false;
            }
            if (troop.all_dead) {
                while (spriteset.effect) {
                    yield return false;
                }
            }
            if (battle_manager.action_forced_battler is not null) {
                var waiter = process_forced_action_procedure();
                while (waiter.MoveNext()) {
                    yield return false;
                }
            }
            update_win_loss(BattleResult.Undecided); // Revisa cuántos enemigos estan vivos
            if (!troop.interpreter.is_running) {
                break;
            }
            yield return false;

        }
        yield break;
    }

    /// <summary>
    /// Makes the forced battler the subject for one action. The force is cleared before processing
    /// so the same action is not picked up again, and the previous subject is restored afterwards.
    /// </summary>
    public IEnumerator<bool> process_forced_action_procedure() {
        if (battle_manager.action_forced_battler is not null) {
            MyDebug.LogMessage("process_forced_action_procedure" + window_state_log());
            var last_subject = subject;
            subject = battle_manager.action_forced_battler;
            battle_manager.clear_action_force();
            var waiter = process_action_procedure();
            while (waiter.MoveNext()) {
                yield return false;
            }
            subject = last_subject;
        }
        yield break;
    }

    /// <summary>
    /// True while process_action_procedure runs; it is reset only when that procedure reaches its
    /// end.
    /// </summary>
    public bool currently_processing_action { get; private set; }

    /// <summary>
    /// Runs the subject's action. With no subject, it only calls action_end. A missing action just
    /// ends. A wait skill ends an enemy's action but reinserts an actor after the other actors,
    /// without removing its action. Otherwise the action is prepared, rebuilt and prepared once
    /// more if invalid, executed only when valid, then ended and removed.
    /// </summary>
    public IEnumerator<bool> process_action_procedure() {
        currently_processing_action = true;
        battle_manager.active_battler = null;
        battle_manager.selected_battlers = null;
        if (subject is not null) {
            if (subject.current_action == null) {
                process_action_end();
            } else if (subject.current_action.is_wait_skill()) {
                if (subject is Game_Enemy) {
                    process_action_end();
                } else {
                    battle_manager.insert_actor_after_actors(subject as Game_Actor);
                }
            } else {
                subject.current_action.prepare();
                if (!subject.current_action.valid) {
                    subject.make_actions();
                    subject.current_action.prepare();
                }
                if (subject.current_action.valid) {
                    status_window.open();
                    var waiter = execute_action_procedure(subject, null, null, false);
                    while (waiter.MoveNext()) {
                        yield return false;
                    }
                }
                process_action_end();
                subject.remove_current_action();
            }
        }
        action_end();
        currently_processing_action = false;
        yield break;
    }

    /// <summary>
    /// Turns off the MP display for this player and requests a status refresh only when the flag
    /// actually changes. It then marks the action as completed.
    /// </summary>
    private void action_end() {
        var new_value_mp = false;
        if (GameLogic.temp.battlestatus_show_mp[this.player_index] != new_value_mp) {
            GameLogic.temp.battlestatus_show_mp[this.player_index] = new_value_mp;
            GameLogic.temp.battlestatus_needs_refresh[this.player_index] = true;
        }
        this.action_completed = true;
    }

    /// <summary>
    /// Finishes an action. It shows only results that are not Ineffective, and only when any
    /// remain. It logs status changes, checks win or loss, and resets the random flag and cursor
    /// hiding.
    /// </summary>
    public void process_action_end() {
        try {
            subject.on_action_end();
            GameLogic.temp.battlestatus_needs_refresh[this.player_index] = true;
            var results_not_ineffective = subject.get_action_result_to_visualize().Where(x => x.messtype != MessDamageType.Ineffective).ToArray();
            if (results_not_ineffective.Length > 0) {
                display_action_results(subject, results_not_ineffective);
            }
            log_window.display_auto_affected_status(subject);
            log_window.wait_and_clear();
            log_window.display_current_state(subject);
            log_window.wait_and_clear();
            this.update_win_loss(BattleResult.Undecided);
            spriteset.is_random = false;
            status_window.hideCursor = false;
        } catch {
            if (subject is null) {
                throw new System.Exception($"subject was null");
            } else if (log_window is null) {
                throw new System.Exception($"log_window was null");
            } else if (spriteset is null) {
                throw new System.Exception($"spriteset was null");
            }
        }
    }
    #endregion
}
