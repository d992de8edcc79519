/*
 * Runs one frame of a battle layer and builds its windows. update_basic first handles quick-bar
 * input and refresh flags for this player, then takes one of three branches. While the intro
 * animation plays, holding C skips it. A click outside any window backs selection windows out
 * toward the actor command window. Otherwise the normal battle tick runs, including light creation
 * and reinforcement joining. Each branch calls the base update, and then all characters, the
 * troop, the spriteset and message-driven window opening are updated. create_all_windows builds
 * the windows in an order where later ones read sizes of earlier ones, then reposition lays them
 * out around the battle centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Sprites;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using PELRILOR.Input;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Battle : SceneLayer_Base_Linearized
    {
        /// <summary>
        /// 基本的な更新を行う
        /// </summary>
        internal override void update_basic()
        {
            // 必要なすべての更新を実行する

            Game_Actor actor = battle_manager.actor;
            // Quick-bar input is polled for the player index stored on the current actor, not for
            // this layer's player_index; with no current actor this step is skipped.
            if (actor != null)
            {
                int player_index_ = actor.player_index;
                GameLogic.players[player_index_].update_quick_bar_input();
            }
            // When this player's quick window flag is set, the enabled state of the actor command
            // options is re-evaluated. A full redraw happens only when the window is both active
            // and dirty. The flag is not cleared in this method.
            if (GameLogic.temp.quick_window_needs_refresh[player_index])//refresh the quick bar if any of the actors were updated
            {
                actor_command_window.refresh_actor_enabled_options();
                if (actor_command_window.active & actor_command_window.dirty)
                {
                    actor_command_window.refresh();
                }
            }
            // The status refresh flag is consumed once. The status window redraws only if visible,
            // and the actor command window only if dirty. The per-player flag is then reset so the
            // work does not repeat next frame.
            if (GameLogic.temp.battlestatus_needs_refresh[player_index])
            {
                if(status_window.visible)
                {
                    status_window.refresh();
                }
                if (actor_command_window.dirty)
                {
                    actor_command_window.refresh();
                }
                GameLogic.temp.battlestatus_needs_refresh[player_index] = false;
            }

            if (spriteset.intro_animation_going)
            {
                // press (held) rather than a one-shot trigger is checked, so holding C ends the
                // intro animation on the first frame it is seen.
                if (InputManager.press(player_index, Command.C))
                {
                    spriteset.end_battle_animation();
                }
                base.update_basic();
            }
            else if (InputManager.clicked_outside_window)
            {
                // The flag is cleared at once so a single outside click is handled only on this
                // frame.
                InputManager.clicked_outside_window = false;
                MyDebug.LogMessage(string.Format("Clicked outside (update-basic) turbo mode: {0} {1} is non target selection: {2}",turbo_mode,window_state_log(), is_nontarget_selection));
                // deal with all the windows confusion
                if (!turbo_mode || status_window.active || item_window.active || equip_window.active || skill_window.active)
                {
                    // The screen position of the click is mapped into the actor command window's
                    // viewport space through the inverse draw transform, so the rectangle test
                    // stays correct under zoom.
                    Vector2 mouse_pos_scr = Vector2.Transform(InputManager.clicked_outside_window_location.Position, actor_command_window.viewport.inverse_draw_transform);
                    if (actor_command_window.rectangle.Contains(mouse_pos_scr))
                    {
                        // A click over the actor command window's area first cancels any pending
                        // non-target selection, then unwinds selection windows until the actor
                        // command window is active.
                        if (is_nontarget_selection)
                        {
                            on_nontarget_cancel();
                        }
                        // done starts true so the loop runs at least once. Each pass cancels the
                        // first visible, active, selectable window that is not the party command
                        // window. If a pass finds none, done stays false and the loop ends instead
                        // of spinning.
                        bool done = true;
                        while (!actor_command_window.active && done)
                        {
                            done = false;
                            foreach (Window_Base window in get_all_windows())
                            {
                                if (window == null)
                                {
                                    continue;
                                }

                                if (window.visible && window.active
                                    && window is Window_Selectable && (!(window is Window_PartyCommand)))
                                {
                                    (window as Window_Selectable).process_cancel_from_scene();
                                    done = true;
                                    break;
                                }
                            }
                        }
                        // The touch is forwarded only if unwinding actually made the actor command
                        // window active; otherwise the click is dropped.
                        if (actor_command_window.active)
                        {
                            actor_command_window.process_single_touch(InputManager.clicked_outside_window_location);
                        }
                    }
                    else if (is_nontarget_selection)
                    {
                        // A click elsewhere while a non-target option is being chosen cancels that
                        // choice.
                        on_nontarget_cancel();
                    }
                    else
                    {

                        // Otherwise only one level is backed out: the first visible, active,
                        // selected, selectable window other than the party command window receives
                        // a cancel, and the search stops there.
                        foreach (Window_Base window in get_all_windows())
                        {
                            if (window == null)
                            {
                                continue;
                            }
                            if (window.visible && window.active && window is Window_Selectable && window.selected
                                && !(window is Window_PartyCommand))
                            {
                                (window as Window_Selectable).process_cancel_from_scene();
                                break;
                            }
                        }
                    }
                }
                base.update_basic();
            }
            else
            {
                // With ApplicationSettings.DebugMode on, F9 for player 0 or the win_battle flag
                // sets HP to 0 for every enemy that exists and is not dead, and grants that
                // enemy's experience through gain_exp.
                if (ApplicationSettings.DebugMode)
                {
                    if (InputManager.trigger(0, Command.F9,true) || GameLogic.temp.win_battle)
                    {
                        // 全ての敵を撃破
                        foreach (Game_Battler enemy in troop.members)
                        {
                            if (!enemy.dead && enemy.exist)
                            {
                                enemy.hp = 0;
                                gain_exp(enemy);
                            }
                        }
                    }
                }

                // The base update runs first in this branch. The steps that follow only run after
                // the battle and turn have started and while the battle has not ended.
                base.update_basic();

                // 作業室が活性化された後の、光の作業など。
                if (started && turn_started && (!battle_ended))
                {
                    // A battle light is created only while light_event_id is negative and the
                    // screen's diffuse intensity is below 0.2. For example, 0.1 creates a light
                    // and stores its id; 0.5 leaves the id at -1, so the check repeats on the next
                    // frame.
                    if (light_event_id < 0)
                    {
                        if (GameLogic.screen.diffuse_intensity < 0.2f)
                        {
                            light_event_id = GameLogic.map.battle_create_light(player_index, battle_center_x, battle_center_y, battle_center_z);
                        }
                        else
                        {
                            light_event_id = -1;
                        }
                    }
                    // 敵が行動中であれば、敵選択作業室ではなく、パーティー状態作業室にする
                    if (subject is Game_Enemy && status_window.mode == BattleStatusMode.EnemyTarget)
                    {
                        status_window.mode = BattleStatusMode.PartyStatus;
                    }
                    // 増援unitを追加していく
                    update_reinforcements_join();
                }
            }

            // A battle character that is a Game_Player updates through update_battle and also
            // updates its party; any other battle character gets a plain update.
            foreach (Game_BattleCharacter actor_character in actor_characters)
            {
                if (actor_character is Game_Player)
                {
                    Game_Player player = (actor_character as Game_Player);
                    player.update_battle();
                    player.party.update();
                }
                else
                {
                    actor_character.update();
                }
            }


            foreach (Game_BattleCharacter enemy_character in enemy_characters)
            {
                enemy_character.update();
            }
            // Each enemy character is updated individually, then the troop as a whole.
            troop.update();

            // The spriteset is updated with the battle manager's active battler and selected
            // battlers. update_message_open then decides whether the battle windows should be open
            // or closed this frame.
            spriteset.update(battle_manager.active_battler, battle_manager.selected_battlers);
            update_message_open();

        }

        #region メインバトル処理
        /// <summary>
        /// Grants experience for one defeated enemy. The world kill counter for the enemy id is
        /// incremented first. The enemy's exp is then split across living party members, rounding
        /// up. For example, 10 exp over 3 members gives 4 each.
        /// </summary>
        private void gain_exp(Game_Battler battler)
        {
            Game_Enemy game_enemy = battler as Game_Enemy;
            GameLogic.world.enemies_killed[game_enemy.enemy.id]++;

            int exp = game_enemy.exp;
            Game_Battler[] victorious_party_members = party.alive_members.ToArray();
            int exp_per_person = (int)Math.Ceiling(exp / (float)victorious_party_members.Count());

            // When the current scene is not a Scene_Map, the method returns after the kill count
            // is recorded. In that case no experience, messages, level-up animation or statistics
            // are applied.
            Scene_Map master_map_scene = SceneManager.scene as Scene_Map;
            if (master_map_scene == null) {
                return;
            }
            foreach (Game_Battler victory_battler in victorious_party_members)
            {
                Game_Actor victory_actor = victory_battler as Game_Actor;
                // Each surviving member gains the share. The floating EXP message appears only
                // below max level and shows the share scaled by the actor's exr, truncated: a
                // share of 4 with exr 1.5 displays 6.
                victory_actor.gain_exp(exp_per_person);

                if (!victory_actor.is_max_level)
                {
                    Game_BattleCharacter battle_character = character_for_battler(victory_battler);
                    if (Game_BattleMessage.ParametersValid(battle_character, MessDamageType.EXP))
                    {
                        spriteset.addMessage(
                            new Game_BattleMessage((int)(exp_per_person * victory_actor.exr), master_map_scene.ui_viewport,
                            1f, battle_character, MessDamageType.EXP, false, 0.0f));
                    }
                }
                // lv_up_done ensures the level-up animation id is set and level_up_gen is resumed
                // at most once per actor while that actor is in the set. The step is skipped when
                // level_up_gen is null.
                if ((!lv_up_done.Contains(victory_actor)) && victory_actor.level_up_gen != null)
                {
                    // レベルアップ演出を始める
                    victory_actor.animation_id = DataBase.system.levelup_animation_id;
                    victory_actor.level_up_gen.resume();
                    lv_up_done.Add(victory_actor);
                }
            }

            // Statistics are counted per player, not per member. Distinct gives a player with
            // several surviving members one EnemiesDefeated step for this kill.
            var players = victorious_party_members.Select(x => x.player_index).Distinct();
            foreach (int p in players)
            {
                GameLogic.statistics[p].IncreaseSteps(StatType.EnemiesDefeated, 1);
            }
        }
        #endregion

        #region 敵の増援参加

        /// <summary>
        /// Called from update_basic only during an active turn. It first applies enemy hidden-flag
        /// changes, then walks the pending reinforcement units in order. Every break leaves the
        /// current unit and all later ones for a later frame. changed records whether the enemy set
        /// must be re-spaced and its sprites recreated.
        /// </summary>
        private void update_reinforcements_join()
        {
            bool changed = false;
            foreach (Game_EnemyBattleCharacter enemy_character in enemy_characters)
            {
                // For a living enemy whose hidden flag flipped, the hidden state becomes its
                // transparency. hidden_changed is reset so the change is applied once.
                if (enemy_character.enemy.alive && enemy_character.enemy.hidden_changed)
                {
                    changed = true;
                    enemy_character.transparent = enemy_character.enemy.hidden;
                    enemy_character.enemy.hidden_changed = false;
                }
            }
            foreach (Game_Unit reinf_unit in battle_manager.reinforcements)
            {
                if (!reinf_unit.join_completed)
                {
                    // Joining waits while a spriteset animation plays or messages are showing;
                    // break stops processing all remaining units this frame.
                    if (spriteset.animation)
                    {
                        break;
                    }
                    if (spriteset.showing_messages)
                    {
                        break;
                    }
                    MyDebug.LogMessage(7, string.Format("processing reinforcement player index : {0}, reinf_unit: {1} {2}"
                        , reinf_unit.reinforcement_player_index, reinf_unit, window_state_log()));
                    Game_BattleCharacter[] battle_characters;
                    // Enemy reinforcements wait until no enemy character is jumping. The members
                    // are then added to the troop and to the battle manager, and a new enemy
                    // battle character is created for each member.
                    if (reinf_unit is Game_Troop)
                    {
                        bool moving = false;
                        foreach (Game_BattleCharacter actor_character in enemy_characters)
                        {
                            if (actor_character.jumping)
                            {
                                moving = true;
                            }
                        }
                        if (moving)
                        {
                            break;
                        }
                        troop.reinforce(reinf_unit.members.Cast<Game_Enemy>());

                        // バトルマネージャーに登録
                        battle_manager.add_reinforcment_enemies(reinf_unit.members);

                        // バトルキャラクターを生成
                        battle_characters = reinf_unit.members.Select(enemy => new Game_EnemyBattleCharacter(enemy as Game_Enemy, player_index)).ToArray();
                        // The enemy array grows and the new characters are copied onto its tail.
                        // For example, 3 existing plus 2 new gives length 5, with the new
                        // characters at indices 3 and 4.
                        Array.Resize(ref enemy_characters, enemy_characters.Length + battle_characters.Length);
                        Array.Copy(battle_characters, 0, enemy_characters, enemy_characters.Length - battle_characters.Length, battle_characters.Length);
                        // tall_troop is recomputed from the tallest enemy sprite height across the
                        // whole array. A value over 96 later lifts the midpoint in
                        // average_battlers_pos when facing direction 8.
                        int max_height = enemy_characters.Max(x => Sprite.GetCharacterSize(x.character_name)[1]);
                        tall_troop = max_height > 96;
                        // 現在位置キャラと敵増援のソース確認(Troopの場合は敵、eventの場合はイベント)

                        Game_Character troop_source_character = (reinf_unit as Game_Troop).source_character;
                        // When the troop's source is a map event, that event is made transparent
                        // so the new enemies, moved onto its position below, stand in its place.
                        if (troop_source_character is Game_Event)
                        {
                            make_event_transparent(troop_source_character as Game_Event, true);
                        }

                        // 重なっている可能性がある場合は、透過にして重ねあわせ状態にしておく。
                        foreach (Game_BattleCharacter battle_character in battle_characters)
                        {

                            // Each new enemy takes the source character's light settings and
                            // position, and its transparency follows its own hidden flag. After
                            // one update, its x, y, z and through are stored in
                            // character_original_data.
                            battle_character.copy_light_settings_from(troop_source_character);
                            battle_character.moveto(troop_source_character.x, troop_source_character.y, troop_source_character.z);
                            battle_character.transparent = (battle_character as Game_EnemyBattleCharacter).enemy.hidden;
                            battle_character.update();
                            character_original_data[battle_character] = new object[] {
                                battle_character.x, battle_character.y, battle_character.z, battle_character.through };

                        }
                        changed = true;

                    }
                    else
                    {
                        // Actor reinforcements wait until no actor character is jumping. Actor ids
                        // are then added to the party, the unit faces the party's direction, and
                        // its members are registered with the battle manager.
                        bool moving = false;
                        foreach (Game_BattleCharacter actor_character in actor_characters)
                        {
                            if (actor_character.jumping)
                            {
                                moving = true;
                            }
                        }
                        if (moving)
                        {
                            break;
                        }
                        party.reinforce(reinf_unit.members.Select(x => x.actor.id));
                        reinf_unit.direction = party.direction;
                        // バトルマネージャーに登録
                        battle_manager.add_reinforcment_actors(reinf_unit.members);
                        // バトルキャラクターを生成
                        battle_characters = reinf_unit.members.Select(actor => (actor as Game_Actor).character).ToArray();
                        // Same tail-append as for enemies, but the battle characters are the
                        // actors' own existing characters rather than new ones.
                        Array.Resize(ref actor_characters, actor_characters.Length + battle_characters.Length);
                        Array.Copy(battle_characters, 0, actor_characters, actor_characters.Length - battle_characters.Length, battle_characters.Length);

                        foreach (Game_BattleCharacter battle_character in battle_characters)
                        {
                            character_original_data[battle_character] = new object[] {
                                battle_character.x, battle_character.y, battle_character.z, battle_character.through };
                            // Each joining actor's starting data is recorded, and its actions are
                            // prepared at once.
                            battle_character.battler.make_actions();
                        }
                        // 増援参加した場合、すべてのキャラを参加可能範囲内に配置する
                        battleposition_calculator.place_characters(actor_characters, true, troop);
                        spriteset.reinf_players.Add((reinf_unit as Game_Party).player_index);
                        spriteset.create_actors();
                        after_reinforce_player_change();
                        // In classic mode the turn list is rebuilt here only when changed is
                        // false. When changed is true, it is rebuilt once in the block at the end
                        // of the method, which avoids a double rebuild in the same frame.
                        if (!changed && GameLogic.IsClassicMode && turn_list_sprites != null)
                        {
                            recreate_turn_list_sprites();
                        }
                    }
                    // Only a unit that gets this far is marked joined, so it is skipped on later
                    // frames.
                    PELRILOR.Rpg.Sound.play(SystemSound.Reinforcement);
                    reinf_unit.join_completed = true;

                }
            }
            if (changed)
            {
                // A null enemy array, or any enemy character without a battler, throws before
                // positioning. The message includes the first offending character's name.
                enemy_characters = enemy_characters ?? throw new NullReferenceException("enemy_characters");
                if (enemy_characters.Any(x => x.battler == null))
                {
                    throw new NullReferenceException("enemy_characters.battler " + enemy_characters.FirstOrDefault(x => x.battler == null).character_name);
                }
                // Only visible enemies are spaced and placed. If make_valid_positions reports that
                // it needs a higher relaxation level than the current one, all character units and
                // actor sprites are rebuilt instead of placing just the enemies.
                visible_enemy_characters = enemy_characters.Where(x => (!((Game_EnemyBattleCharacter)x).enemy.hidden)).ToArray();
                battleposition_calculator.calc_enemy_spacing(visible_enemy_characters);
                var all_pos = battleposition_calculator.make_valid_positions(visible_enemy_characters, false, 0, out _, out int relaxation_needed);
                if (relaxation_needed > battleposition_calculator.current_relaxation_level)
                {
                    create_character_units();
                    spriteset.create_actors();
                }
                else
                {
                    battleposition_calculator.place_characters(visible_enemy_characters, false, troop);
                }
                // Enemy sprites are disposed and recreated from the full enemy array, hidden
                // enemies included.
                spriteset.dispose_enemies();
                spriteset.create_enemies(enemy_characters);

                if (status_window.mode == BattleStatusMode.EnemyTarget)
                {
                    status_window.refresh();
                }
                // Outside action processing, with an actor as current subject, command selection
                // may restart. is_next_battler_actor becomes true exactly when that actor has
                // acted this turn and the next action battler is null or not an actor. In that
                // case the restart is skipped.
                if (!currently_processing_action && (battle_manager.current_subject is Game_Actor))
                {
                    bool is_next_battler_actor = false;
                    if (battle_manager.current_subject.acted_this_turn)
                    {
                        var next_actor = battle_manager.next_action_battler;
                        if (next_actor == null || (!(next_actor is Game_Actor)))
                        {
                            is_next_battler_actor = true;
                        }
                    }
                    if (!is_next_battler_actor)
                    {
                        // Selection restarts only when no command, status, item, skill or equip
                        // window is active and no non-target selection is pending, so a player
                        // already choosing is not interrupted.
                        if (!check_player_in_control())
                        {
                            MyDebug.LogMessage(7, string.Format(
                      "starting actor command selection : in update_reinforcements_join current_subject is {0}/{1} and player was not in control", battle_manager.current_subject, battle_manager.next_action_battler));
                            start_actor_command_selection();
                        }
                    }
                }
                // 増援参加状態があるかどうか
                // 最初の参加ではない場合(changedに記録される場合), ターンリストを更新しなければいけない
                if (GameLogic.IsClassicMode && turn_list_sprites != null)
                {
                    recreate_turn_list_sprites();
                }
            }
        }

        /// <summary>
        /// Rebuilds the turn list sprites from the spriteset, then positions them against the
        /// current subject and the window returned by higher_window(false).
        /// </summary>
        private void recreate_turn_list_sprites()
        {
            turn_list_sprites.recreate_after_reinforcment_enter(spriteset);

            turn_list_sprites.update_position_sprites_battle(battle_manager, subject, higher_window(false));
        }

        /// <summary>
        /// True while any battle input window is active or a non-target selection is in progress.
        /// </summary>
        private bool check_player_in_control()
        {
            return party_command_window.active || actor_command_window.active || status_window.active || item_window.active || skill_window.active || equip_window.active || is_nontarget_selection;
        }
        #endregion

        /// <summary>
        /// Iterator that yields false once per step for duration/2 steps, then for another
        /// duration/2 unless A or C is held at that moment. Integer division drops an odd step. For
        /// example, duration 7 yields 3 then 3 more, or only 3 when a button is held.
        /// </summary>
        public IEnumerator<bool> wait_procedure(int duration)
        {
            int ticknext = 0;
            for (; ticknext < (duration / 2); ++ticknext)
            {
                yield return false;
            }
            if (!show_fast)
            {
                for (ticknext = 0; ticknext < (duration / 2); ++ticknext)
                {
                    yield return false;
                }
            }
        }

        /// <summary>
        /// Evaluated on each read, so wait_procedure sees the buttons held when its first half
        /// ends, not when it started.
        /// </summary>
        internal bool show_fast
        {
            get
            {
                return InputManager.press(player_index, Command.A) || InputManager.press(player_index, Command.C);
            }
        }

        /// <summary>
        /// Keeps battle windows clear of a bottom-positioned message for the current actor's
        /// player. While that message is busy and the status window is not closed, open sub-menus
        /// are cancelled first. Only then are the status, party and actor command windows closed.
        /// Once the message ends and the battle has started, the status window reopens, along with
        /// whichever command window is active.
        /// </summary>
        public void update_message_open()
        {
            if (battle_manager.actor == null)
            {
                return;
            }
            if (GameLogic.messages[battle_manager.actor.player_index].busy)
            {
                if ((!status_window.is_close) && GameLogic.messages[battle_manager.actor.player_index].position == Game_Message.Position.Bottom)
                {
                    bool done = false;
                    // The loop repeats while a pass cancelled anything. If a cancelled window is
                    // still not closed after its update, the method returns and the main windows
                    // stay open until a later frame.
                    do
                    {
                        done = false;
                        for (int i = 0; i < additional_windows.Length; i++)
                        {
                            if (additional_windows[i] == null)
                                continue;
                            if (additional_windows[i].active && !additional_windows[i].is_close)
                            {
                                done = true;
                                additional_windows[i].process_cancel_from_scene();
                                additional_windows[i].update();
                                if (!additional_windows[i].is_close)
                                    return;
                            }
                        }

                    } while (done);
                    status_window.close();
                    party_command_window.close();
                    actor_command_window.close();
                }
            }
            else
            {
                if (status_window.is_close && started)
                {
                    status_window.open();
                    if (party_command_window.active)
                        party_command_window.open();
                    if (actor_command_window.active)
                        actor_command_window.open();

                }
            }

        }
        /// <summary>
        /// バトルクラスでバトルが開始し、スプライトセットが作られて
        /// が終わる
        /// </summary>
        public void create_spriteset()
        {
            // The battle spriteset is layered on the master scene's map spriteset and uses the
            // current enemy characters, battle centre and this layer's viewport; master_scene is
            // cast to Scene_Map here.
            PELRILOR.Sprites.Spriteset_Map super_spriteset = (master_scene as Scene_Map).spriteset;
            this.spriteset = new SpritesetLayer_Battle(player_index, super_spriteset, enemy_characters, battle_center_x, battle_center_y, battle_center_z, this.viewport);
        }

        /// <summary>
        /// After this the spriteset field is null, so create_spriteset must run again before
        /// update_basic uses it.
        /// </summary>
        public void dispose_spriteset()
        {
            spriteset.dispose();
            spriteset = null;
        }

        public void create_all_windows()
        {
            // Zoom is set before any window is created, so both the windows and reposition below
            // use the new draw transform.
            if (GameLogic.options.zoom_windows)
            {
                if (touch_mode)
                {
                    // Touch mode fits the original menu size into the render size by the smaller
                    // ratio. For example, a height ratio of 2 and a width ratio of 1.5 give zoom
                    // 1.5.
                    float zoom = Math.Min(GraphicSettings.render_height / (float)GraphicSettings.original_menu_height, GraphicSettings.render_width / (float)GraphicSettings.original_menu_width_max);
                    viewport.zoom = zoom;
                }
                else
                {
                    viewport.zoom = GameLogic.options.zoom_f_wind;
                }
                viewport.update_draw_transform();
            }
            this.create_log_window();
            this.create_status_window();
            this.create_party_command_window();
            this.create_actor_command_window();
            this.create_help_window();
            this.create_skill_window();
            this.create_change_equip_window();
            this.create_item_window();
            // additional_windows holds the sub-menus that update_message_open cancels before it
            // closes the main battle windows.
            additional_windows = new Window_Selectable[] { skill_window, equip_window, item_window };
            // A fresh battle sets the message window's depth one above the status window, opens an
            // unsafe resume segment and starts the intro animation with battle_start as its
            // callback. When restoring, command selection restarts only if no action was
            // completed, no procedure is stacked and an actor is set; the party command window is
            // then deactivated.
            if (!restoring)
            {
                message_window.set_depth_params(status_window.viewport, status_window.z + 1);
                //対象選択の開始
                SceneManager.begin_resume_unsafe_segment();
                this.spriteset.start_battle_animation(new Action(battle_start));
            }
            else
            {
                if (!action_completed && procedure_stack.Count == 0 && battle_manager.actor != null)
                {
                    MyDebug.LogMessage(7, string.Format("starting actor command selection : in create_all_windows is restoring and battle_manager.actor is {0}",battle_manager.actor));
                    start_actor_command_selection();
                    party_command_window.deactivate();
                }

            }

            reposition();
        }

        private void reposition()
        {
            // turbo_touch_position_radius is updated in every case, as 24 scaled by zoom: zoom 1.5
            // gives 36. Layout continues only in multiplayer mode with a master scene.
            turbo_touch_position_radius  = 24 * viewport.zoom;
            if(!multiplayer_mode || master_scene == null)
            {
                return;
            }
            // overlap_width is half the party command width plus the status width. For example,
            // (160 + 320) / 2 = 240 shifts the pair left so it sits around the centre.
            int overlap_width = (small_win_width + medium_win_width) / 2;
            // The battle midpoint is scaled by 32 and passed through the map tilemap's draw
            // transform to get a screen point. That point is stored on this player and on every
            // player whose party reinforces this one.
            Vector2 battle_center_screen = Vector2.Transform(average_battlers_pos() * 32f, 
                (master_scene as Scene_Map).spriteset.viewport1_tilemap.draw_transform);
            player.battle_center_screen = battle_center_screen;
            foreach (var p in GameLogic.players)
            {
                if(p.party.reinforcement_player_index == player.player_index)
                {
                    p.battle_center_screen = battle_center_screen;
                }
            }
            if (touch_mode)
            {
                // Touch mode anchors windows to the bottom safe zone. The corners are built in
                // screen pixels, with the top edge raised by the zoomed status height, then
                // converted back into viewport space.
                Vector2 safe_zone_bottom_left = new Vector2(GraphicSettings.safezone_offset_left_px, 
                    GraphicSettings.render_height - (status_window.height * viewport.zoom) - GraphicSettings.safezone_offset_bottom_px);
                Vector2 safe_zone_bottom_right = new Vector2(GraphicSettings.render_width - GraphicSettings.safezone_offset_left_px, 
                    GraphicSettings.render_height - (GraphicSettings.safezone_offset_bottom_px));
                battle_screen_tl = Vector2.Transform(safe_zone_bottom_left, 
                    this.viewport.inverse_draw_transform);
                Vector2 battle_screen_br = Vector2.Transform(safe_zone_bottom_right, 
                    this.viewport.inverse_draw_transform);
                // Target positions are collected in allwinpos and applied together by
                // PositionBatch. Windows that are not visible are left out of the batch.
                allwinpos.Clear();
                allwinpos.Add(new Tuple<Window, Vector2>(party_command_window, 
                    new Vector2(battle_screen_tl.X, battle_screen_br.Y - (party_command_window.height))));
                allwinpos.Add(new Tuple<Window, Vector2>(status_window, 
                    new Vector2(party_command_window.right + help_window.width, battle_screen_tl.Y)));
                if (actor_command_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(actor_command_window, 
                        new Vector2(battle_screen_tl.X, battle_screen_tl.Y)));
                }
                if (help_window.visible)
                {
                    if (actor_command_window.visible)
                    {
                        allwinpos.Add(new Tuple<Window, Vector2>(help_window, 
                            new Vector2(battle_screen_tl.X, battle_screen_tl.Y) + new Vector2(actor_command_window.width, actor_command_window.height - help_window.height)));
                    }
                    else
                    {
                        allwinpos.Add(new Tuple<Window, Vector2>(help_window, 
                            new Vector2(party_command_window.x + party_command_window.width,party_command_window.bottom - help_window.height)));
                    }
                }
                if (skill_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(skill_window, 
                        new Vector2(actor_command_window.x + actor_command_window.width,help_window.bottom - skill_window.height - help_window.height)));
                }
                if (equip_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(equip_window, 
                        new Vector2(actor_command_window.x + actor_command_window.width,help_window.bottom - skill_window.height - help_window.height)));
                }
                if (item_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(item_window, 
                        new Vector2(actor_command_window.x + actor_command_window.width,help_window.bottom - skill_window.height - help_window.height)));
                }
            }
            else
            {
                // Without touch, the party command window sits overlap_width left of and 128 below
                // the battle centre. The status window is to its right and the actor command
                // window on the same spot, with help and sub-menus stacked upward above it.
                battle_screen_tl = battle_center_screen + new Vector2(-overlap_width, 128);
                allwinpos.Clear();
                allwinpos.Add(new Tuple<Window, Vector2>(party_command_window, battle_screen_tl));
                allwinpos.Add(new Tuple<Window, Vector2>(status_window, battle_screen_tl + new Vector2(small_win_width, 0)));
                if (actor_command_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(actor_command_window, battle_screen_tl));
                }
                if (help_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(help_window, battle_screen_tl - new Vector2(0, help_window.height)));
                }
                if (skill_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(skill_window, battle_screen_tl - new Vector2(0, skill_window.height + help_window.height)));
                }
                if (equip_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(equip_window, battle_screen_tl - new Vector2(0, skill_window.height + help_window.height)));
                }
                if (item_window.visible)
                {
                    allwinpos.Add(new Tuple<Window, Vector2>(item_window, battle_screen_tl - new Vector2(0, skill_window.height + help_window.height)));
                }
            }
            WindowManager.PositionBatch(allwinpos);

            if (sprite_talents != null)
            {
                // Talent sprites are repositioned after the windows have moved, when they exist.
                reposition_sprite_talent();
            }

            if (GameLogic.IsClassicMode && turn_list_sprites != null)
            {
                // In classic mode a pending refresh_battle_queue flag is cleared and answered with
                // a full turn list rebuild; otherwise the list is only repositioned.
                if (GameLogic.get_appropriate_battlemanager(player_index).refresh_battle_queue)
                {
                    GameLogic.get_appropriate_battlemanager(player_index).refresh_battle_queue = false;
                    recreate_turn_list_sprites();
                }
                else
                {
                    turn_list_sprites.update_position_sprites_battle(battle_manager, subject, higher_window(false));
                }
            }
        }

        //バトルログウィンドウ作成
        public void create_log_window()
        {
            // The log window spans the large width, shares this layer's viewport and starts
            // hidden.
            log_window = new PELRILOR.Windows.Window_BattleLog(player_index,large_win_width, log_win_height);
            log_window.viewport = viewport;
            log_window.visible = false;

        }

        //パーティステータスウィンドウ作成
        public void create_status_window()
        {
            int status_window_width = medium_win_width;
            int window_y = bottom_win_height;
            // With big_buttons the status window is half the medium width and its second size
            // argument is fixed at 282; otherwise bottom_win_height is used.
            if (big_buttons)
            {
                status_window_width = medium_win_width / 2;
                window_y = 282;
            }
            status_window = new Window_BattleStatus(player_index, party, troop, status_window_width, window_y);
            status_window.viewport = viewport;
            // ok, cancel and cursor selection are routed to dispatchers that act according to the
            // status window's current mode.
            status_window.set_handler(":ok", new Action(on_status_ok));
            status_window.set_handler(":cancel", new Action(on_status_cancel));
            status_window.set_handler(":selection", new Action(status_target_index_refresh));
            status_window.x = 128;
        }

        //パーティコマンドウィンドウ作成
        public void create_party_command_window()
        {
            int window_y = bottom_win_height;
            if (big_buttons)
            {
                // With big_buttons the command window's second size argument takes the status
                // window's height, so the status window must already exist.
                window_y = status_window.height;
            }
            party_command_window = new Window_PartyCommand(player_index, small_win_width, window_y);
            party_command_window.help_window = help_window;
            party_command_window.viewport = viewport;
            party_command_window.set_handler(":fight", new Action(command_fight));
            party_command_window.set_handler(":escape", new Action(command_escape));
            // The party command window starts unselected and hidden.
            party_command_window.unselect();
            party_command_window.hide();

        }

        //アクターコマンドウィンドウ作成
        public void create_actor_command_window()
        {
            int window_y = bottom_win_height;
            if (big_buttons)
            {
                window_y = status_window.height;
            }
            actor_command_window = new Window_ActorCommand(player_index, small_win_width, window_y);
            actor_command_window.help_window = help_window;
            actor_command_window.viewport = viewport;
            actor_command_window.set_handler(":attack", new Action(command_attack));
            actor_command_window.set_handler(":skill", new Action(command_skill));
            actor_command_window.set_handler(":wait", new Action(command_wait));
            actor_command_window.set_handler(":item", new Action(command_item));
            actor_command_window.set_handler(":change_equip", new Action(command_change_equip));
            // Cancelling from the actor command window goes back to party command selection
            // through a wrapper that logs the call first.
            actor_command_window.set_handler(":cancel", new Action(start_party_command_selection_from_cancel));

        }

        private void start_party_command_selection_from_cancel()
        {
            MyDebug.LogMessage("start_party_command_selection_from_cancel");
            start_party_command_selection();
        }

        public Vector2 average_battlers_pos()
        {
            // The midpoint folds height into Y by subtracting z × tileDepth / 32. For example, y
            // 10, z 2 and tileDepth 16 give 9. It is lifted another 0.5 when facing direction 8
            // with a tall troop and the player count matching GameLogic.players.
            Vector2 midpos = new Vector2(battle_center_x, battle_center_y - battle_center_z * GraphicSettings.tileDepth / 32);
            if (battle_manager != null && battle_direction == 8 && tall_troop && GameLogic.players.Length == player_count)
            {
                midpos.Y -= 0.5f;
            }
            return midpos;
        }

        //パーティヘルプウィンドウ作成
        public void create_help_window()
        {
            int help_window_width = medium_win_width + small_win_width;
            if (big_buttons)
            {
                // With big_buttons the help window fills the safe-zone width, converted to
                // viewport units, minus the actor command and status widths. This is why those two
                // windows are created before it.
                help_window_width = (int)((GraphicSettings.render_width - GraphicSettings.safezone_offset_left_px - GraphicSettings.safezone_offset_right_px) / viewport.zoom - actor_command_window.width - status_window.width);
            }
            help_window = new Window_Help(help_window_width, 1);
            help_window.viewport = viewport;
            help_window.visible = false;
            // Showing or hiding the help window triggers repositioning of the talent sprites.
            help_window.hidden_or_shown = reposition_sprite_talent;
            help_window.clear();
        }

        //スキルウィンドウ作成
        public void create_skill_window()
        {
            int skill_window_width = medium_win_width + small_win_width;
            int skill_window_height = bottom_win_height;
            // With big_buttons the skill window matches the help width and fills the status height
            // left over under the help window.
            if (big_buttons)
            {
                skill_window_width = help_window.width;
                skill_window_height  = status_window.height - help_window.height;
            }
            
            skill_window = new Window_BattleSkill(player_index, help_window, skill_window_width, skill_window_height);
            skill_window.viewport = viewport;
            skill_window.set_handler(":ok", new Action(on_skill_ok));
            skill_window.set_handler(":cancel", new Action(on_skill_cancel));
            skill_window.set_handler(":selection", new Action(cursor_index_refresh));
            // The current subject is bound as the skill window's actor only when it is set; a
            // non-actor subject becomes null through the as cast.
            if (subject != null)
            {
                skill_window.actor = subject as Game_Actor;
            }
        }

        /// <summary>
        /// Each cursor move in the skill or item window refreshes the displayed effect target.
        /// </summary>
        private void cursor_index_refresh()
        {
            show_effect_target();
        }

        //アイテムウィンドウ作成
        public void create_item_window()
        {
            int window_width = medium_win_width + small_win_width;
            int window_height = bottom_win_height;
            // The item window uses the same size rule as the skill window.
            if (big_buttons)
            {
                window_width = help_window.width;
                window_height = status_window.height - help_window.height;
            }
            item_window = new Window_BattleItem(player_index, help_window, window_width, window_height);
            item_window.viewport = viewport;
            item_window.set_handler(":ok", new Action(on_item_ok));
            item_window.set_handler(":cancel", new Action(on_item_cancel));
            item_window.set_handler(":selection", new Action(cursor_index_refresh));
            if (subject != null)
            {
                item_window.actor = subject as Game_Actor;
            }
        }

        //装備変更ウィンドウ作成
        public void create_change_equip_window()
        {
            int window_width = medium_win_width + small_win_width;
            int window_height = bottom_win_height;
            // The equip window uses the same size rule as the skill window and has no cursor
            // selection handler.
            if (big_buttons)
            {
                window_width = help_window.width;
                window_height = status_window.height - help_window.height;
            }
            equip_window = new Window_BattleEquip(player_index, help_window, window_width, window_height);
            equip_window.viewport = viewport;
            equip_window.set_handler(":ok", new Action(on_change_equip_ok));
            equip_window.set_handler(":cancel", new Action(on_change_equip_cancel));
            if (subject != null)
            {
                equip_window.actor = subject as Game_Actor;
            }
        }

        private void status_target_index_refresh()
        {
            BattleStatusMode mode = status_window.mode;
            // Target index refresh happens only in the enemy and actor targeting modes; cursor
            // moves in other modes are ignored.
            if (mode == BattleStatusMode.EnemyTarget || mode == BattleStatusMode.ActorTarget)
            {
                target_index_refresh();
            }
        }

        private void on_status_cancel()
        {
            // Cancel checks non-target selection first, then enemy targeting, then actor
            // targeting; party status and other modes do nothing.
            if (is_nontarget_selection)
            {
                on_nontarget_cancel();
                return;
            }
            BattleStatusMode mode = status_window.mode;
            if (mode == BattleStatusMode.EnemyTarget)
            {
                on_enemy_cancel();
                return;
            }
            if (mode != BattleStatusMode.ActorTarget)
            {
                return;
            }
            on_actor_cancel();
        }

        private void on_status_ok()
        {
            // OK checks non-target selection first. Party status and enemy targeting both go to
            // on_enemy_ok, actor targeting goes to on_actor_ok, and any other mode is ignored.
            if (is_nontarget_selection)
            {
                on_nontarget_ok();
                return;
            }
            BattleStatusMode mode = status_window.mode;
            if (mode == BattleStatusMode.PartyStatus || mode == BattleStatusMode.EnemyTarget)
            {
                on_enemy_ok();
                return;
            }
            if (mode != BattleStatusMode.ActorTarget)
            {
                return;
            }
            on_actor_ok();
        }
    }
}
