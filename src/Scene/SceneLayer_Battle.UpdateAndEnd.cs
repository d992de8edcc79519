/*
 * Per-frame driver and shutdown for the battle layer. Each frame, update runs update_internal,
 * which advances a stack of bool-yielding procedures one step and returns while the top one is
 * still running. When no procedure is running, it starts reserved events or the next action, reads
 * START and confirm/cancel input, and checks for a result. A decided result pushes
 * battle_end_procedure, which jumps displaced characters back, applies the result and closes the
 * layer. terminate then frees sprites and either resumes exploration at once or waits for level-up
 * layers to close. The static emulate_battlepositions computes a battle centre and slots without
 * starting a battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Drawing;

using PELRILOR.Sprites;
using PELRILOR.Windows;
using PELRILOR.Input;
using PELRILOR.Base;

namespace PELRILOR.Scene
{
	public partial class SceneLayer_Battle : SceneLayer_Base_Linearized
	{
		/// <summary>
		/// Runs the battle position finder for a player without opening a battle and returns the
		/// centre plus party and troop slots. A player whose party is already in battle gets
		/// Vector3.Zero and two empty arrays.
		/// </summary>
		public static void emulate_battlepositions(int feet_xi, int feet_yi, int z, int player_index, out Vector3 battleCenter, out BattleCharacterPosition[] valid_positions_party, out BattleCharacterPosition[] valid_positions_troop){
			Game_Player player = GameLogic.players[player_index];
			if(player.party.in_battle){
				battleCenter = Vector3.Zero;
				valid_positions_party = new BattleCharacterPosition[0];
				valid_positions_troop = new BattleCharacterPosition[0];
				return;
			}
			Game_Party party = player.party;
			// The party count is clamped to 3..4 before it sizes the search. One member gives
			// 3*28+24 = 108, and six members give 4*28+24 = 136.
			int party_size = Mathf.Clamp(party.members.Count(), 3, 4);
			int search_size = party_size * 28 + 24;
			BattlePositionFinder finder = new BattlePositionFinder();
			Game_BattleCharacter[] party_characters = party.members.Select(x => (x as Game_Actor).character).ToArray();
			int direction = player.direction;
			Game_Troop enemy_troop = GameLogic.troops[player_index];
			// With no troop assigned, the party's own characters stand in as the opposing side, so
			// the finder always gets two non-null lists.
			Game_BattleCharacter[] troop_characters = party_characters.ToArray();
			bool free_direction = true;
			if(enemy_troop != null){
				// A non-zero forced direction from the troop replaces the player's facing and
				// stops the finder from choosing its own.
				if(enemy_troop.troop.force_battle_dir != 0){
					direction = enemy_troop.troop.force_battle_dir;
					free_direction = false;
				}
				// Temporary enemy battle characters are built for each troop member. Hidden
				// enemies stay transparent and are left out of the characters passed to the
				// finder.
				Game_EnemyBattleCharacter[] enemies = enemy_troop.members.Select(enemy => new Game_EnemyBattleCharacter(enemy as Game_Enemy, player_index)).ToArray();
				foreach (Game_EnemyBattleCharacter enemy in enemies)
				{
					enemy.battler.player_index = player_index;
					enemy.transparent = enemy.enemy.hidden;
				}
				int max_height = enemies.Max(x => Sprite.GetCharacterSize(x.character_name)[1]);
				troop_characters = enemies.Where(x => !x.enemy.hidden).ToArray();
			}
			finder.Setup(party_characters, troop_characters, feet_xi, feet_yi, z, direction, 0, search_size);
			// The tuple carries x, y and z of the chosen centre, then the chosen direction. That
			// direction overwrites the local value and becomes the party's facing.
			Tuple<float, float, int, int> center = finder.find_optimal_battlecenter(free_direction);
			battleCenter = new Vector3(center.Item1, center.Item2, center.Item3);
			direction = center.Item4;
			party.direction = direction;
			float offset = 0f;
			int count = 0;
			// The offset and count outputs are not used.
			valid_positions_party = finder.make_valid_positions(party_characters, true, 0, out offset, out count);
			// The troop faces the opposite way: 10 - direction turns 2 into 8 and 4 into 6.
			if(enemy_troop != null) enemy_troop.direction = 10 - direction;
			valid_positions_troop = finder.make_valid_positions(troop_characters, false, 0, out offset, out count);
			foreach (Game_BattleCharacter character in troop_characters)
			{
				if(character.battler.friends_unit != party){
					character.dispose();
				}
			}
		}

		/// <summary>
		/// Tears the battle layer down. With no map scene underneath, it only clears events and the
		/// spriteset. Otherwise it reacts to the result. An undecided result marks the layer as
		/// restoring. A victory opens one level-up layer per checked player with points to assign.
		/// The spriteset is disposed now only when neither case applies; otherwise disposal waits
		/// for after_levelup_closed.
		/// </summary>
		internal override void terminate(){
			MyDebug.LogMessage(7, $"battle terminate with player index {player_index}, [{string.Join(",", battle_manager.reinforcements.Select(x => x.join_completed))}] {window_state_log()}");
			if(sprite_talents != null){
				sprite_talents.dispose();
				sprite_talents = null;
			}
			if(turn_list_sprites != null){
				turn_list_sprites.dispose();
				turn_list_sprites = null;
			}
			Scene_Map map_scene = SceneManager.scene as Scene_Map;
			map_scene?.hide_show_track(0, false);
			
			// The virtual gamepad lock is released only when no map scene exists or the map has
			// just this one layer left.
			if(map_scene == null || map_scene.layers.Count == 1) InputManager.remove_virtualgamepad_lock("SCENELAYER_LOCK");
			if(map_scene != null && GameLogic.IsSurvivalMode){
				map_scene.toggle_party_states_for_player(player_index,false,false); //refreshing the actor stats
				//show again party
				map_scene.survival_spritesets[player_index].refresh_actor_states();
			}
			
			// Unblocks the quick bar for the battle's own player and for every reinforcement party
			// whose player index is still in range.
			if(GameLogic.players.Length > player_index){
				player.block_quick_bar(false);
				foreach (Game_Unit unit in battle_manager.reinforcements)
				{
					Game_Party party = unit as Game_Party;
					if (party != null && GameLogic.players.Length > party.player_index)
					{
						GameLogic.players[party.player_index].block_quick_bar(false);
					}
				}
			}
			// Without a map scene there is nothing to restore on the map, so the layer ends here
			// and skips the result handling below.
			if(map_scene == null){
				transparent_events.Clear();
				dispose_spriteset();
				base.terminate();
				return;
			}
			switch (battle_manager.battle_result)
			{
			case BattleResult.Undecided:
				restoring = true;
				break;
			case BattleResult.Victory:
				//check for level ups
				levelup_to_wait_for = new List<SceneLayer_LevelUp2>();
				// In benchmark mode no level-up layers are created. The list is then empty, and
				// exploration resumes immediately below.
				if (!GraphicSettings.benchmark_enabled)
				{
					foreach (int index in battle_manager.player_index_to_lvup_check)
					{
						var members = GameLogic.players[index].party.members;
						List<int> list = (from x in members where ((x as Game_Actor)).levelup_points_to_assign > 0 select ((x as Game_Actor)).actor_id).ToList();
						if(list.Count > 0)
						{
							// Each level-up layer calls after_levelup_closed when it closes, which
							// is what eventually finishes the resume when this branch was taken.
							SceneLayer_LevelUp2 levelUpScene = new SceneLayer_LevelUp2(index, list, false, new Action(after_levelup_closed));
							levelup_to_wait_for.Add(levelUpScene);
							SceneManager.add_layer(levelUpScene);
							list.Clear();
						}
					}
				}
				battle_manager.player_index_to_lvup_check.Clear();
				break;
			}

			// Defeat or any other result, or a victory with nothing to level, resumes exploration
			// at once. Otherwise the map sprites are only refreshed here.
			if (!restoring && (levelup_to_wait_for == null || levelup_to_wait_for.Count == 0))
			{
				before_resume_exploration();
			}
			else{
				map_scene.spriteset.update_all_sprites();
			}

			foreach (Game_BattleCharacter ec in enemy_characters)
			{
				ec.dispose();
			}
			enemy_characters = null;
			base.terminate();

			GameLogic.temp.gui_visibility_changed = true;

			if(singleplayer) map_scene.clock_spriteset.interaction_enabled = true;
		}
		
		/// <summary>
		/// Returns the map to exploration state by removing the battle light, restoring the events
		/// recorded in transparent_events, refreshing map sprites and disposing the battle
		/// spriteset. It assumes a Scene_Map is current.
		/// </summary>
		private void before_resume_exploration(){
			GameLogic.map.battle_remove_light(light_event_id);
			make_transparent_event_visible_pt2();
			Scene_Map map_scene = SceneManager.scene as Scene_Map;
			map_scene.spriteset.update_all_sprites();
			dispose_spriteset();
		}

        private void after_levelup_closed()
        {
            // Finishes the resume only when every pending level-up layer is terminated or
            // terminating. Earlier callbacks return without doing anything.
            if (levelup_to_wait_for == null) return;
            if (levelup_to_wait_for.All(scene => scene.is_terminated || scene.terminating))
            {
                before_resume_exploration();
                levelup_to_wait_for.Clear();
            }
        }

        /// <summary>
        /// Moves each recorded event back to its stored position. It jumps by the difference
        /// between slot 4 of the stored array and the current coordinates, with through set so the
        /// jump is not blocked.
        /// </summary>
        private void make_transparent_events_jump_back()
		{
			foreach (KeyValuePair<Game_Event, object[]> kvp in transparent_events)
			{
				kvp.Key.through = true;
				Vector3 pos = (Vector3)kvp.Value[4];
				kvp.Key.jump(pos.X-kvp.Key.x, pos.Y-kvp.Key.y, (int)pos.Z - kvp.Key.z, Game_CharacterBase.JumpMode.Mantain);
				kvp.Key.reset_updateable();
			}
		}
		/// <summary>
		/// Restores event state from the stored array: slot 0 transparent, 1 through, 2 footsteps
		/// particles, 3 bubble particles, 5 a lock flag. Events without a template are skipped but
		/// still dropped by the final Clear.
		/// </summary>
		private void make_transparent_event_visible_pt2()
		{
			foreach (KeyValuePair<Game_Event, object[]> kvp in transparent_events)
            {
                var event_ = kvp.Key;
                if (event_.template == null) continue;

                event_.transparent = (bool)kvp.Value[0];
				event_.through = (bool)kvp.Value[1];
				// Particle emitters are resumed only for events that are not erased.
				if (!event_.erased)
				{
					if ((bool)kvp.Value[2])
					{
						event_.resume_particles(Game_CharacterBase.CharacterParticleGen.Footsteps, 0);
					}
					if ((bool)kvp.Value[3])
					{
						event_.resume_particles(Game_CharacterBase.CharacterParticleGen.Bubbles, 0);
					}
				}
				if (!(bool)kvp.Value[5])
				{
					event_.battle_unlock();
				}
			}
			transparent_events.Clear();
		}
		/// <summary>
		/// Turbo is active while CTRL is held by the active battler's player, or when touch turbo
		/// is on. It confirms any pending window and runs two extra internal updates with window
		/// input ignored, before the regular input-enabled update. Turbo frames therefore advance
		/// battle logic three times.
		/// </summary>
		internal override void update() {
			// Shadow hiding is recalculated only on frames where the three-second timer flag is
			// set.
			if (GlobalTimers.threeSecond_timer_flag){
				recalc_hidden_in_shadows();
			}
			
			turbo_mode = InputManager.press(active_battler_player.player_index, Command.CTRL) || InputManager.turbo_activated_by_touch;
			if(turbo_mode){
				confirm_any_window();
				foreach (var win in get_all_windows())
				{
					win.ignore_input = true;
				}
				for (int i = 0; i < 2; i++){
					update_internal(false);	
				}
				foreach (var win in get_all_windows())
				{
					win.ignore_input = false;
				}
			}
			
			//onlly enable turbo in battle actions, not in command selection
			if(((actor_command_window.active && actor_command_window.index <= 0) ||
			(party_command_window.active && party_command_window.index <= 0)) &&
			help_window.counter_turbo_touch < help_window.max_counter_turbo_touch - help_window.min_turbo_to_show && help_window.counter_turbo_touch > 0){
				help_window.set_turbo_mode(true);
			}
			else{
				help_window.set_turbo_mode(false);
				// Outside the turbo hint case, an empty help window is hidden while a command
				// window is active.
				if((party_command_window.active || actor_command_window.active) && help_window.visible && string.IsNullOrEmpty(help_window.get_text())){
                        help_window.hide();
                }
			}
			if(help_window.turbo_mode){
				help_window.need_refresh = true;
			}
			
			
			update_internal(true);
			
			// reposition runs after the logic update so window placement reflects the state just
			// produced.
			reposition();
		}
		
		/// <summary>
		/// Toggles state 129 on living battlers from the light around them. The whole pass is
		/// skipped while a battle animation plays.
		/// </summary>
		private void recalc_hidden_in_shadows()
		{
			if(spriteset.animation){
				return;
			}
			Game_BattleCharacter[] battlers = (actor_characters.Concat(enemy_characters)).Where(x=> x.battler.exist && x.battler.alive).ToArray();
			bool has_active_sight = false;
			// If the acting subject's own battle character carries a light, everyone can see and
			// nobody is hidden.
			if(subject != null){
				foreach (Game_BattleCharacter character in battlers)
				{
					if(character.battler == subject && character.light_size > 0f){
						has_active_sight = true;
						break;
					}
				}
			}
			if (!has_active_sight && GameLogic.map.outside)
			{
				// Outdoors, brightness is 255 plus the average screen tone. A tone of -100 on each
				// channel gives 155, which counts as lit. A tone of -120 gives 135, which falls
				// below the 140 threshold.
				float clarity_values = 255 + (GameLogic.screen.tone.red + GameLogic.screen.tone.green + GameLogic.screen.tone.blue) / 3f;
				if (clarity_values > 140f)
				{
					has_active_sight = true;
				}
			}
			if(has_active_sight){
				foreach (Game_BattleCharacter character in battlers)
				{
					character.battler.remove_state(129);
				}
				return;
			}
			Game_Map map = GameLogic.map;
			// The returned intensities are parallel to battlers, so index i belongs to
			// battlers[i]. Each value is compared with the same 140 threshold.
			float[] intensities = map.calc_multiple_light_intensity_battle(battlers, 140, battlers);
			for(int i = 0; i < battlers.Length; i++){
				if(intensities[i] < 140f)
				{
					battlers[i].battler.add_state(129);//hidden in shadows
				}
				else{
					battlers[i].battler.remove_state(129);
				}
			}
		}
		
		/// <summary>
		/// Used by turbo to auto-confirm the first active window whose current item is enabled. It
		/// checks party command, actor command, status, item, skill and equip in that order, and
		/// confirms at most one per call. Nothing is confirmed during animations, before the battle
		/// starts, or on the first action of the first turn.
		/// </summary>
		private void confirm_any_window(){
			if(spriteset.animation || spriteset.intro_animation_going || !started || first_turn_first_action) return;
			if(party_command_window.active && party_command_window.current_item_enabled){
				MyDebug.LogMessage("Turbo confirm party_command_window" + window_state_log());
				party_command_window.process_ok_from_scene();
				return;
			}
			if(actor_command_window.active && actor_command_window.current_item_enabled){
				MyDebug.LogMessage("Turbo confirm actor_command_window" + window_state_log());
				actor_command_window.process_ok_from_scene();
				return;
			}
			if(status_window.active && status_window.current_item_enabled){
				MyDebug.LogMessage("Turbo confirm status_window" + window_state_log());
				status_window.process_ok_from_scene();
				return;
			}
			if(item_window.active && item_window.current_item_enabled){
				MyDebug.LogMessage("Turbo confirm item_window" + window_state_log());
				item_window.process_ok_from_scene();
				return;
			}
			if(skill_window.active && skill_window.current_item_enabled){
				MyDebug.LogMessage("Turbo confirm skill_window" + window_state_log());
				skill_window.process_ok_from_scene();
				return;
			}
			if(equip_window.active && equip_window.current_item_enabled){
				MyDebug.LogMessage("Turbo confirm equip_window" + window_state_log());
				equip_window.process_ok_from_scene();
				return;
			}
		}
		
		/// <summary>
		/// Picks the window that sits on top for the left or right side. List windows (skill,
		/// equip, item) win, including while opening. Then comes the help window, then status for
		/// the right side. Touch mode yields null on the left, and otherwise the command window is
		/// returned.
		/// </summary>
		protected Window_Base higher_window(bool left = true){
			if(!left && touch_mode) return status_window;
			if(skill_window.visible || skill_window.opening) return skill_window;
			if(equip_window.visible || equip_window.opening) return equip_window;
			if(item_window.visible || item_window.opening) return item_window;
			if(actor_command_window.visible || actor_command_window.opening) 
			{

				
				if(help_window.visible || help_window.opening) return help_window;
				if(!left) return status_window;
				if(touch_mode) return null;
				return actor_command_window;	
				
			}
			if(help_window.visible || help_window.opening) return help_window;
			if(!left) return status_window;
			if(touch_mode) return null;
			return party_command_window;
		}
		
		protected override Microsoft.Xna.Framework.Rectangle rectangle_scene
		{
			get{
				// A one-shot flag: the next read returns the full render area and resets it, so
				// later reads go back to the window-based rectangle.
				if(not_an_outside_click){//mantain a complete size rect
					not_an_outside_click = false;
					return (Microsoft.Xna.Framework.Rectangle)new PELRILOR.Base.Rect(0,0,GraphicSettings.render_width,GraphicSettings.render_height);}
				
				if(status_window.mode == BattleStatusMode.EnemyTarget) return quick_action_rect != null? (Microsoft.Xna.Framework.Rectangle)quick_action_rect : status_window.rectangle;
				// List windows report their own rectangle extended by the help window's height.
				if(skill_window.visible) return (Microsoft.Xna.Framework.Rectangle)new Rect(skill_window.x, skill_window.y, skill_window.width, skill_window.height+help_window.height);
				if(equip_window.visible) return (Microsoft.Xna.Framework.Rectangle)new Rect(equip_window.x, equip_window.y, equip_window.width, equip_window.height+help_window.height);
				if(item_window.visible) return (Microsoft.Xna.Framework.Rectangle)new Rect(item_window.x, item_window.y, item_window.width, item_window.height+help_window.height);
				if(actor_command_window.visible) return actor_command_window.rectangle;
				return party_command_window.rectangle;
			}
		}
		
		protected override List<Microsoft.Xna.Framework.Rectangle> other_rectangles_scene
		{
			get{
				List<Microsoft.Xna.Framework.Rectangle> ret = new List<Microsoft.Xna.Framework.Rectangle>();
				ret.Add(status_window.rectangle);
				return ret;
			}
		}
		
		protected override bool there_is_active_window
		{
			get{
				// True when any listed window is active. Null entries are skipped.
				Window_Selectable win = (from x in new Window_Selectable[]{log_window, actor_command_window, equip_window, skill_window, item_window, status_window} where x != null && x.active select x).FirstOrDefault();
				return win != null;
			}
		}
		
		/// <summary>
		/// Runs one logic step. The loop resumes the top procedure. If it yields, the frame ends
		/// there. If it finishes, it is popped only when the stack size is unchanged, because a
		/// procedure that pushed a child during MoveNext leaves the child on top. The loop then
		/// runs that child in the same frame.
		/// </summary>
		private void update_internal(bool input_allowed){
			base.update();
			while (procedure_stack.Count > 0)
			{
				int count = procedure_stack.Count;
				IEnumerator<bool> ienumerator = procedure_stack.Peek();
				if (ienumerator.MoveNext())
				{
					update_call_pause();
					return;
				}
				if (count == procedure_stack.Count)
				{
					procedure_stack.Pop();
				}
			}
			// Reserved common events for this player are run as a new procedure before any further
			// action processing.
			if (GameLogic.temp.commonevent_reserved && GameLogic.temp.reserved_events.Any(x => x.player_index == player_index))
			{
				procedure_stack.Push(process_event_interpreter_procedure(Game_Troop.BattleEventPhase.ReservedEvent));
				update_call_pause();
				return;
			}
			// A completed action, or a dead active battler, triggers the next action. While
			// reinforcements are still joining, the flag is set back so the check repeats on later
			// frames until the join finishes.
			if (action_completed || (battle_manager.active_battler != null && !battle_manager.active_battler.alive))
			{
				action_completed = false;
				if (battle_manager.battle_result == BattleResult.Undecided)
				{
					if (battle_manager.pending_reinforcment_add)
					{
						action_completed = true;
						update_reinforcements_join();
						update_call_pause();
						return;
					}
					IEnumerator<bool> action_end_procedure = next_action_procedure();
					// The next-action procedure is stepped once right away and is pushed only if
					// it did not finish in that first step.
					if (action_end_procedure.MoveNext())
					{
						procedure_stack.Push(action_end_procedure);
						update_call_pause();
						return;
					}
				}
			}
			if (spriteset.intro_animation_going)
			{
				update_call_pause();
				return;
			}
			if (spriteset.targets_changed_via_randomization){//trigger if any animation changed the selection of targets
				spriteset.targets_changed_via_randomization = false; //reset var
				show_effect_target();
			}
			// Input is read only on the normal pass. The extra turbo passes call this with input
			// disabled, so START and confirm cannot fire twice in one frame.
			if (input_allowed)
			{
				// Input comes from the acting actor's player when there is one, and otherwise from
				// this layer's player.
				int p_index = battle_manager.actor?.player_index ?? player_index;
				if (InputManager.trigger(p_index, Command.START, true))
				{
					call_pause_menu(p_index);
					return;
				}

				if (is_nontarget_selection)
				{
					if (InputManager.trigger(p_index, Command.C, true))
					{
						on_nontarget_ok();
					}
					else if (InputManager.trigger(p_index, Command.B, true))
					{
						on_nontarget_cancel();
					}
				}
			}
			// The result is checked only after no procedure is pending this frame. Each earlier
			// branch returns before reaching this.
			if (battle_manager.running)
			{
				update_win_loss(BattleResult.Undecided);
			}
		}
		
		/// <summary>
		/// Lets START open the pause menu even while a procedure or the intro holds the frame.
		/// </summary>
		private void update_call_pause(){
			int p_index = battle_manager.actor?.player_index ?? player_index;
			if (InputManager.trigger(p_index, Command.START, true))
			{
				call_pause_menu(p_index);
				return;
			}
		}
		
		public override bool move_survival(){
			return false;
		}

        /// <summary>
        /// With the party command window visible, START selects and confirms its first entry.
        /// Otherwise it backs out of one selection level per press: target choice, then skill, item
        /// or equip lists. Only when none is open does it hide every window and stack the pause
        /// menu. It is refused with a buzzer during animations.
        /// </summary>
        private void call_pause_menu(int player_index)
        {
            if (spriteset.animation || spriteset.intro_animation_going)
            {
                Sound.play_buzzer();
                return;
            }
            if (party_command_window != null && party_command_window.visible)
            {
                MyDebug.LogMessage("party_command_window from call pause menu" + window_state_log());
                party_command_window.select(0);
                party_command_window.process_ok_from_scene();
                return;
            }
            if (is_nontarget_selection)
            {
                on_nontarget_cancel();
            }
            else if (status_window.mode == BattleStatusMode.EnemyTarget)
            {
                status_window.deactivate();
                on_enemy_cancel();
            }
            else if (status_window.mode == BattleStatusMode.ActorTarget)
            {
                status_window.deactivate();
                on_actor_cancel();
            }
            else if (skill_window.visible)
            {
                skill_window.deactivate();
                on_skill_cancel();
            }
            else if (item_window.visible)
            {
                item_window.deactivate();
                on_item_cancel();
            }
            else if (equip_window.visible)
            {
                equip_window.deactivate();
                on_change_equip_cancel();
            }
            else
            {
                // Each window's visibility is recorded here so resume_from_stack can show exactly
                // the windows that were visible before pausing.
                pause_visibility_dic = new Dictionary<Drawing.Window, bool>();
                foreach (Window_Base win in get_all_windows())
                {
                    pause_visibility_dic[win] = win.visible;
                    if (win != null)
                    {
                        win.hide();
                    }
                    else
                    {
                        win.visible = false;
                    }
                }
                if (turn_list_sprites != null) turn_list_sprites.visible = false;
                if (sprite_talents != null) sprite_talents.visible = false;
                SceneManager.stack_scene(new Scene_PauseMenu(player_index, Scene_Map.CannotSaveError.InBattle));
            }
        }

        /// <summary>
        /// Restores only windows recorded at pause time. Clearing the dictionary afterwards means a
        /// later resume with no new pause leaves visibility unchanged. An active actor command
        /// window that lost selection during the pause is selected again for this player.
        /// </summary>
        internal override void resume_from_stack()
        {
			base.resume_from_stack();
            if (pause_visibility_dic == null) return;
			
            foreach (Window_Base win in get_all_windows())
            {
                bool visibility_;
                if (pause_visibility_dic.ContainsKey(win))
                {
                    visibility_ = pause_visibility_dic[win];
                    if (win != null && visibility_)
                    {
                        win.show();
                    }
                    else
                    {
                        win.visible = visibility_;
                    }
                }
            }
			if(actor_command_window.visible && actor_command_window.active && !actor_command_window.selected){
				WindowManager.Select(player_index, actor_command_window);
			}
			if(turn_list_sprites != null) turn_list_sprites.visible = true;
			
			if(sprite_talents != null) sprite_talents.visible = true;
            pause_visibility_dic.Clear();
        }

		/// <summary>
		/// battle_ended makes sure the end procedure is pushed only once, however many frames still
		/// reach this check. An Undecided argument means the manager is asked to judge.
		/// </summary>
		private void update_win_loss(BattleResult battleresult = BattleResult.Undecided){
			if(battle_ended) return;
			
			if(battleresult == BattleResult.Undecided){
				battleresult = battle_manager.judge_win_loss();
			}
			
			if(battleresult == BattleResult.Undecided) return;
			MyDebug.LogMessage($"update_win_loss, {battleresult} {window_state_log()}");
			battle_ended = true;
			procedure_stack.Push(battle_end_procedure(battleresult));
			
		}
		/// <summary>
		/// Ends the battle over several frames. It waits for animations, then in classic mode after
		/// a victory shows HP and then MP regeneration for each living actor. Each message starts 5
		/// frames after the previous one, so two actors regaining both get delays of 0, 5, 10 and
		/// 15. It then waits until messages finish before moving anyone.
		/// </summary>
		public IEnumerator<bool> battle_end_procedure(BattleResult battleresult){
			if(status_window != null && status_window.mode != BattleStatusMode.None) status_window.mode = BattleStatusMode.PartyStatus;
			while(spriteset.animation) { yield return false; }
			int time_to_wait = 0;
			if(battleresult == BattleResult.Victory && GameLogic.IsClassicMode){
				var actors_arr = (from x in all_battle_members where x is Game_Actor && !x.dead select x ).ToArray();
				
				foreach(Game_Actor actor in actors_arr){
					int hp_to_rec = actor.regenerate_hp_classic(current_turn);
					if(hp_to_rec != 0){
						create_regen_message(actor, hp_to_rec, MessDamageType.HP_Regen, -16, time_to_wait);
						time_to_wait += 5;
					}
				}
				foreach(Game_Actor actor in actors_arr){
					int mp_to_rec = actor.regenerate_mp_classic(current_turn);
					if(mp_to_rec != 0){
						create_regen_message(actor, mp_to_rec, MessDamageType.MP_Regen, 16, time_to_wait);
						time_to_wait += 5;
					}
				}
			}
			while(spriteset.animation || spriteset.showing_messages) { yield return false; }
			
			SceneManager.begin_resume_unsafe_segment();
			
			make_transparent_events_jump_back();
			
			// Stored character data holds x (0), y (1), z (2) and through (3). Through is restored
			// for every character, but only characters whose battler is missing or not dead jump
			// back. Index-locked characters keep their current animation settings.
			foreach (KeyValuePair<Game_BattleCharacter, object[]> kvp in character_original_data)
			{
				Game_BattleCharacter character = kvp.Key;
				character.through = (bool)kvp.Value[3];
				if (character.battler == null || !character.battler.dead)
				{
					if(!character.index_locked){
						character.step_anime = true;
						character.original_pattern = 1;
					}
					float playerX = (float)kvp.Value[0];
					float playerY = (float)kvp.Value[1];
					int playerZ = (int)kvp.Value[2];
					character.jump(playerX - character.x, playerY - character.y, playerZ - character.z, Game_CharacterBase.JumpMode.Mantain);
				}			
			}
			
			Game_Character[] jumping_chars = character_original_data.Keys.Cast<Game_Character>().Concat(transparent_events.Keys.Cast<Game_Character>()).ToArray();
			// The landing wait is capped at 300 yields. Once the counter runs out, every later
			// yield also calls update on each character still jumping, to push them toward
			// landing.
			int maxTimer = (5 * 60); // 5 seconds
			while(jumping_chars.Any(x => x.jumping))
			{
				if (--maxTimer <= 0)
				{
					// Force land
					if (transparent_events != null)
					{
						jumping_chars = character_original_data.Keys.Cast<Game_Character>().Concat(transparent_events.Keys.Cast<Game_Character>()).ToArray();
					}
					else
					{
						jumping_chars = character_original_data.Keys.Cast<Game_Character>().ToArray();
					}
					foreach (Game_Character item in jumping_chars)
					{
						if (item.jumping)
						{
							item.update();
						}
					}
				}
				yield return false;
			}
			
			
            character_original_data.Clear();

			// The result is applied and the layer closed only after every character has landed and
			// the stored data is cleared. The unsafe-resume segment opened earlier is closed last.
			battle_manager.process_win_loss(battleresult);
            
            close(false);
			
			SceneManager.end_resume_unsafe_segment();
			
			yield return true;
        }
		
        /// <summary>
        /// The message window gets its viewport and depth from the master scene before the base
        /// close runs.
        /// </summary>
        public override void close(bool KeepUIHidden)
        {
            if (message_window != null)
            {
                message_window.set_depth_params(master_scene.GetViewportFor(message_window), master_scene.GetZFor(message_window));
            }

            base.close(KeepUIHidden);
        }
		
		/// <summary>
		/// Forwards the manager's active battler and its currently selected battlers to the
		/// spriteset update.
		/// </summary>
		public void update_spriteset(){
			spriteset.update(battle_manager.active_battler, battle_manager.selected_battlers);
		}
	}
}
