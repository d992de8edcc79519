/*
 * Builds and runs one player's battle layer on top of the map. The constructor marks the party and
 * troop as in battle, takes the player's position as the battle center, and pushes the
 * constructor-phase event procedure onto a stack of enumerators. start() then creates and places
 * the battle characters, builds the spriteset and windows, and, unless restoring, gets a battle
 * manager, copies the center into it and clears map events away from the field. Touch input is
 * ignored while any procedure is on that stack; otherwise a tap is matched to the nearest enemy or
 * actor and drives the command and status windows. The state that events and battlers had before
 * the battle is kept in transparent_events and character_original_data.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using PELRILOR.Scene;
using PELRILOR.Sprites;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Windows;
using System.Linq;
using PELRILOR.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace PELRILOR.Scene
{
    public partial class SceneLayer_Battle : SceneLayer_Base_Linearized
    {
        /// <summary>
        /// Tag id checked by make_event_transparent: an unforced call leaves any event whose
        /// template tags contain it where it is.
        /// </summary>
        int non_jumping_event_tag = 23;
        /// <summary>
        /// Per battle character, its state before placement as x, y, z, through. Enemies record the
        /// troop's source character's position instead of their own. An entry is written only when
        /// the key is absent, so a second call to create_character_units keeps the first values.
        /// </summary>
        Dictionary<Game_BattleCharacter, object[]> character_original_data = new Dictionary<Game_BattleCharacter, object[]>();

        /// <summary>
        /// start() assigns this only when restoring is false.
        /// </summary>
        public BattleManager battle_manager;

        public Window_SpecialMessage scroll_text_window
        {
            get
            {
                return (master_scene as Scene_Map).special_text_window;
            }
        }

        public Window_Message message_window
        {
            get
            {
                // Null when master_scene is not a Scene_Map, through the null-conditional;
                // otherwise the message window at this layer's player_index.
                return (master_scene as Scene_Map)?.message_windows[player_index];
            }
        }
        public Window_Help help_window;
        [DontDump]
        public Window_BattleLog log_window;
        public Window_BattleStatus status_window;
        public Window_PartyCommand party_command_window;
        public Window_ActorCommand actor_command_window;

        /// <summary>
        /// Yields the same eight fields that clear_all_windows nulls, in a fixed order, including
        /// any that are still null.
        /// </summary>
        internal override System.Collections.Generic.IEnumerable<Window_Base> get_all_windows()
        {
            yield return equip_window;
            yield return skill_window;
            yield return item_window;
            yield return help_window;
            yield return log_window;
            yield return status_window;
            yield return party_command_window;
            yield return actor_command_window;
        }

        protected override void clear_all_windows()
        {
            equip_window = null;
            skill_window = null;
            item_window = null;
            help_window = null;
            log_window = null;
            status_window = null;
            party_command_window = null;
            actor_command_window = null;
        }

        /// <summary>
        /// Narrow widths apply only when more than one player exists and player_inbattle() is below
        /// 2; for example two players with one in battle gives 256 here and 128 below, otherwise
        /// 394 and 152.
        /// </summary>
        internal int medium_win_width { get { return (GameLogic.players.Length > 1 && player_inbattle() < 2) ? 256 : 394; } }
        internal int small_win_width { get { return (GameLogic.players.Length > 1 && player_inbattle() < 2) ? 128 : 152; } }
        int large_win_width = 512;
        /// <summary>
        /// Recomputed from the party size in the constructor, so this starting value is replaced
        /// before any window is built.
        /// </summary>
        int bottom_win_height = 136;
        int log_win_height = 200;

        Game_Battler last_subject;
        /// <summary>
        /// The battler whose talent icons refresh_sprite_talents draws; only a Game_Actor subject
        /// shows the strip.
        /// </summary>
        internal Game_Battler subject;
        [DontDump]
        internal SpritesetLayer_Battle spriteset;
        Window_BattleEquip equip_window;
        Window_BattleSkill skill_window;
        Window_BattleItem item_window;
        /// <summary>
        /// Each player has its own troop, picked from GameLogic.troops by this layer's
        /// player_index.
        /// </summary>
        public Game_Troop troop { get { return GameLogic.troops[this.player_index]; } }
        /// <summary>
        /// The player that owns the actor the manager is currently handling; falls back to this
        /// layer's player when there is no manager or no current actor.
        /// </summary>
        public Game_Player active_battler_player { get { return battle_manager != null && battle_manager.actor != null ? GameLogic.players[battle_manager.actor.player_index] : player; } }
        public int current_turn = 0;
        bool multiplayer_mode = false;
        Game_BattleCharacter[] actor_characters;
        Game_BattleCharacter[] enemy_characters;
        /// <summary>
        /// Set by create_character_units when the tallest enemy sprite is more than 96 pixels high.
        /// </summary>
        bool tall_troop;
        /// <summary>
        /// Enemies not flagged hidden; only these are handed to the position finder and placed.
        /// </summary>
        Game_BattleCharacter[] visible_enemy_characters;

        List<Game_Actor> lv_up_done = new List<Game_Actor>();
        List<Tuple<Window, Vector2>> allwinpos = new List<Tuple<Window, Vector2>>();

        bool big_buttons = false;
        public float battle_center_x;
        public float battle_center_y;
        public int battle_center_z;
        public int battle_direction;
        bool started;

        /// <summary>
        /// Map event to its state before the battle moved or hid it, in this order: transparent,
        /// through, footsteps running, bubbles running, position as a Vector3, battle_locked.
        /// </summary>
        [DontDump] public Dictionary<Game_Event, object[]> transparent_events = new Dictionary<Game_Event, object[]>();
        /// <summary>
        /// Events nearer than this plus 1 tile to the center are cleared away, and a displaced
        /// event aims to land this plus 2 tiles out, so 5 and 6 tiles with the value 4.
        /// </summary>
        float jump_away_spacing = 4f;

        bool action_completed;

        /// <summary>
        /// Pending procedures as enumerators. While the stack is not empty,
        /// update_mouse_touch_movement turns input processing off and returns early.
        /// </summary>
        Stack<IEnumerator<bool>> procedure_stack = new Stack<IEnumerator<bool>>();

        bool first_turn_first_action;
        public const int frame_between_battlers_regeneration = 15;
        public const int frame_between_battlers_regeneration_classicmode = 5;
        public const int frame_between_last_attack_and_start_regeneration = 30;
        public const float regen_animation_duration_sec = 1.25f;

        List<Game_Battler> temp_targets = new List<Game_Battler>();

        bool testing_sprite_collision = true;

        /// <summary>
        /// Gives the slots for both sides around the battle center; make_events_transparent reads
        /// its all_character_positions and character_spacing.
        /// </summary>
        BattlePositionFinder battleposition_calculator = new BattlePositionFinder();

        bool is_nontarget_selection = false;
        Dictionary<Window, bool> pause_visibility_dic;

        int light_event_id;

        /// <summary>
        /// When true, start() keeps the current battle_manager and skips clearing events; start()
        /// then sets it back to false.
        /// </summary>
        public bool restoring = false;
        bool battle_ended = false;

        Window_Selectable[] additional_windows;
        /// <summary>
        /// Only records state and queues the first procedure; characters, spriteset and windows are
        /// built later in start().
        /// </summary>
        public SceneLayer_Battle(int player_index, int direction) : base(player_index)
        {
            MyDebug.LogMessage(7, string.Format("battle start with player index {0} {1}", player_index, window_state_log()));
            touch_mode = InputManager.touch_friendly_ui;
            party.in_battle = true;
            party.switch_to_battle_formation();
            troop.in_battle = true;
            battle_center_x = player.x;
            battle_center_y = player.y;
            battle_center_z = player.z;
            battle_direction = direction;
            int nplayers = GameLogic.players.Length;
            multiplayer_mode = true;
            // Party size is clamped to 3..4, so the bottom window is 3*28+24 = 108 high for up to
            // three members and 4*28+24 = 136 for four or more.
            int n_mates = Mathf.Clamp(party.members.Count(), 3, 4);
            bottom_win_height = n_mates * 28 + 24;

            big_buttons = InputManager.touch_friendly_ui;

            // As the only entry on the stack, this keeps touch input off until the
            // constructor-phase procedure is popped.
            procedure_stack.Push(process_event_interpreter_procedure(Game_Troop.BattleEventPhase.Constructor));
        }



        internal override void start()
        {
            base.start();
            Scene_Map smap = master_scene as Scene_Map;
            if (singleplayer)
                smap.clock_spriteset.interaction_enabled = false;
            // The survival-mode party state toggle is applied only in single player without the
            // touch-friendly UI.
            if (smap != null)
                if (GameLogic.IsSurvivalMode && singleplayer && !InputManager.touch_friendly_ui)
                    smap.toggle_party_states_for_player(player_index, true);
            // The touch layout hides the clock spriteset and track 0 of the map scene.
            if (touch_mode && smap != null)
            {
                smap.clock_spriteset.hide();
                smap.hide_show_track(0, true);
            }
            // Placement in create_character_units can change battle_center_* and battle_direction,
            // and those final values are the ones copied into the manager below.
            create_character_units();
            create_spriteset();
            create_all_windows();
            if(!restoring)
            {
                battle_manager = GameLogic.get_appropriate_battlemanager(player_index);
                battle_manager.condition_wait_for_message = new Func<bool>(wait_for_message_current_player);
                battle_manager.battle_center_x = battle_center_x;
                battle_manager.battle_center_y = battle_center_y;
                battle_manager.battle_center_z = battle_center_z;
                battle_manager.battle_direction = battle_direction;
                battle_manager.battle_result = BattleResult.Undecided;
                // The manager's center y is moved 1.5 down only while make_events_transparent
                // runs, since its distance test goes through
                // battle_manager.distance_from_character, and is set back right after.
                battle_manager.battle_center_y = battle_center_y + 1.5f;
                make_events_transparent();
                battle_manager.battle_center_y = battle_center_y;
                // Signals a change to the BATTLE_PROXIMITY page condition after events have been
                // cleared from the field.
                GameLogic.temp.on_change(EventTemplate.Page.ConditionCode.BATTLE_PROXIMITY);
            }
            restoring = false;

            if (smap != null)
                smap.spriteset.update_all_sprites();
            create_sprite_talents();

            // Classic mode turn list width is a third of the help window, or the full status
            // window width in touch mode; the list stays hidden while the manager reports the
            // battle start.
            if (GameLogic.IsClassicMode)
            {
                int width = help_window.width / 3;
                if (touch_mode)
                    width = status_window.width;
                turn_list_sprites = new Spriteset_BattleTurn(player_index, viewport, spriteset, width);
                turn_list_sprites.visible = !battle_manager.is_battle_start;
            }
        }

        /// <summary>
        /// Builds an empty strip of 6 slots of 26 pixels plus a 2-pixel margin, 2+6*26 = 158 wide
        /// and 26 high, drawn one step above the viewport's z.
        /// </summary>
        private void create_sprite_talents()
        {
            int h = 26;
            int slots = 6;
            int w = 2 + slots * h;
            sprite_talents = Sprite.Create();
            sprite_talents.viewport = viewport;
            sprite_talents.visible = true;
            sprite_talents.bitmap = new AdvancedBitmap(w, h, 0);
            sprite_talents.oy = 0;
            sprite_talents.ox = 0;
            sprite_talents.z = viewport.z + 1;
        }

        /// <summary>
        /// Redraws the strip for the current subject, hiding it when the subject is not an actor or
        /// has no talent icons to show.
        /// </summary>
        private void refresh_sprite_talents()
        {
            var actor = subject as Game_Actor;
            if (actor == null)
            {
                sprite_talents.visible = false;
                return;
            }
            int n_talents = actor.special_talent_icons_to_show_battle.Count;
            if (n_talents == 0)
            {
                sprite_talents.visible = false;
                return;
            }

            sprite_talents.visible = true;
            sprite_talents.bitmap.clear();
            var iconset = GraphicCache.system("IconSetSquared");
            sprite_talents.bitmap.begin_batch();

            // The backdrop starts 6 pixels down, is 20 high and n*26+2 wide, e.g. 80 pixels for
            // three icons, shading from transparent to the UI color.
            sprite_talents.bitmap.gradient_fill_rect(
                new Rect(0, 6, n_talents * 26 + 2, 20),
                new PELRILOR.Base.Color(0, 0, 0, 0),
                Bitmap.ui_color(2, GameLogic.get_back_filename()),
                true);


            // Icons are 24x24 and step by 26, so icon k is drawn at x = 2+26k, with a 2-pixel gap
            // between neighbours.
            int rect_x = 2;
            foreach (int item_index in actor.special_talent_icons_to_show_battle)
            {
                sprite_talents.bitmap.blt(new Rect(rect_x, 0, 24, 24), iconset, IconSet.rect(item_index));

                rect_x += 26;
            }
            sprite_talents.bitmap.end_batch();
        }

        /// <summary>
        /// Sets the strip's bottom 4 pixels above an anchor: the top-left of higher_window() when
        /// there is one, otherwise 4 right and 6 below the bottom-right corner of the actor command
        /// window if it is visible or opening, else of the party command window.
        /// </summary>
        public void reposition_sprite_talent()
        {
            var w = higher_window();
            var newpos = Vector2.Zero;
            if (w != null)
                newpos = new Vector2(w.x, w.y);
            else if (actor_command_window.visible || actor_command_window.opening)
                newpos = new Vector2(actor_command_window.right + 4, actor_command_window.bottom + 6);
            else
                newpos = new Vector2(party_command_window.right + 4, party_command_window.bottom + 6);
            sprite_talents.x = (int)newpos.X;
            sprite_talents.y = (int)(newpos.Y - sprite_talents.height - 4);
        }

        /// <summary>
        /// Wait condition handed to the manager: true while the message window of the actor command
        /// window's player, or of this layer's player when there is no such window, is visible or
        /// still holds text.
        /// </summary>
        bool wait_for_message_current_player()
        {
            var index = player_index;
            if (actor_command_window != null)
                index = actor_command_window.player_index;
            return GameLogic.messages[index].visible || GameLogic.messages[index].has_text;
        }

        /// <summary>
        /// Shows the text in the status window, when there is one, for 1.5 seconds; posx does not
        /// affect where it appears.
        /// </summary>
        public override void show_feedback(string text, int posx = -1)
        {
            var sb = status_window;
            if (sb != null)
                sb.show_feedback(text, 1.5f, new Point(), 164);
        }

        bool fast_target_selected;
        protected override void update_mouse_touch_movement()
        {
            // Any pending procedure blocks input; turbo is cleared once no finger is down, so a
            // hold that began before the procedure still counts.
            if (procedure_stack.Count() > 0)
            {
                no_input_processing = true;
                if (!InputManager.has_touches)
                    InputManager.turbo_activated_by_touch = false;
                return;
            }
            if (InputManager.sleeping(0) || spriteset.intro_animation_going)
                return;
            no_input_processing = false;
            var nottap = true;
            InputManager.turbo_activated_by_touch = false;
            // Only actor command entries 0 and 1 get a quick-action rect, turned into screen space
            // with the viewport's draw transform; any other index clears it.
            if (InputManager.has_touches)
            {
                if (actor_command_window.index <= 1)
                {
                    quick_action_rect = actor_command_window.get_item_rect(actor_command_window.index);
                    quick_action_rect.transform(viewport.draw_transform);
                }
                else
                    quick_action_rect = null;
            }

            foreach (TouchLocation touch in InputManager.game_space_touches)
            {
                // Each current touch is matched by Id against the tracked touches.
                for (int i = 0; i < old_touches.Count; i++)
                {
                    TouchLocation old_touch = old_touches[i];
                    if (old_touch.Id == touch.Id)
                    {

                        switch (touch.State)
                        {
                            case TouchLocationState.Released:
                                // The i-- keeps the loop from skipping the entry that moves into
                                // the removed slot.
                                old_touches.Remove(old_touch);
                                i--;
                                // Releasing inside the quick-action rect confirms the focused
                                // window, but only while the actor command window itself is not
                                // active.
                                if (quick_action_rect != null && quick_action_rect.contains(touch.Position) && !actor_command_window.active)
                                    confirm_any_window();
                                if (status_window.active || is_nontarget_selection || party_command_window.active || actor_command_window.active)
                                    select_target_by_click(touch);
                                if (is_nontarget_selection)
                                {
                                    if (status_window.rect_cursor_all != null && status_window.rect_cursor_all.contains(touch.Position))
                                        status_window.process_ok_from_scene();
                                }
                                break;

                            case TouchLocationState.Pressed:
                            case TouchLocationState.Moved:
                                // Once the help window's counter has run down to zero and a
                                // quick-action rect exists, holding turns turbo on; in a
                                // target-selection state the first successful target pick during
                                // the hold sets fast_target_selected so it happens only once.
                                if (help_window.counter_turbo_touch <= 0 && quick_action_rect != null)
                                {
                                    InputManager.turbo_activated_by_touch = true;
                                    nottap = false;
                                    if (!fast_target_selected && !skill_window.visible && (status_window.active || is_nontarget_selection) && (subject is Game_Actor) && select_target_by_click(touch))
                                        fast_target_selected = true;
                                }
                                else
                                {
                                    // NaN y means no anchor yet, so the first held position
                                    // becomes the anchor; each update that stays within 8 units of
                                    // it counts the help window's counter down.
                                    if (float.IsNaN(turbo_touch_position.Y))
                                        turbo_touch_position = touch.Position;
                                    if ((turbo_touch_position - touch.Position).Length() <= turbo_touch_position_radius)
                                    {
                                        help_window.counter_turbo_touch--;
                                        nottap = false;
                                    }
                                }
                                break;

                            default:
                                if (old_touch.Position != touch.Position)
                                {
                                    old_touches.Remove(old_touch);
                                    old_touches.Add(touch);
                                }


                                break;
                        }
                    }
                }
                // A new press is tracked and replaces the contents of first_touches.
                if (touch.State == TouchLocationState.Pressed)
                {
                    old_touches.Add(touch);
                    first_touches.Clear();
                    first_touches.Add(touch);
                }
            }
            // Any update without a counting or turbo hold resets the anchor, refills the counter
            // to its maximum and allows a new fast selection.
            if (nottap)
            {
                turbo_touch_position = new Vector2(float.NaN, float.NaN);
                help_window.counter_turbo_touch = help_window.max_counter_turbo_touch;
                fast_target_selected = false;
            }
        }

        /// <summary>
        /// Checks non-erased, non-creature events; any within jump_away_spacing+1 of the center, or
        /// nearer than character_spacing to a battle slot offset by the center, goes to
        /// make_event_transparent unforced, which skips ones already recorded.
        /// </summary>
        private void make_events_transparent()
        {
            foreach (Game_Event evento in GameLogic.map.events.Values)
            {
                if (!evento.erased && !evento.creature)
                {
                    if (battle_manager.distance_from_character(evento) < jump_away_spacing + 1)
                        make_event_transparent(evento, false);
                    else
                    {
                        foreach (var v in battleposition_calculator.all_character_positions)
                        {
                            float xx = v.X + battle_center_x - evento.x;
                            float yy = v.Y + battle_center_y - evento.y;
                            var s = battleposition_calculator.character_spacing;
                            if (xx * xx + yy * yy < s * s)
                                make_event_transparent(evento, false);

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds the enemy or actor whose screen position is nearest to the touch. Within 48 units
        /// it acts on it; within 78 the touch counts as inside the battle area. Returns that inside
        /// flag, or false when the touch confirmed a non-target action or hit an actor the item
        /// cannot be used on.
        /// </summary>
        private bool select_target_by_click(TouchLocation obj)
        {
            Vector2 pos = obj.Position;
            float player_status_height = 48f;
            float max_radius = player_status_height + 30;
            if (status_window.mode == BattleStatusMode.EnemyTarget || status_window.mode == BattleStatusMode.None)
            {
                // Starts from the first non-transparent enemy; the loop from index 1 skips
                // transparent ones, so hidden or dead enemies are never picked.
                Game_BattleCharacter leftmost = enemy_characters.Where(x => !x.transparent).FirstOrDefault();
                if (leftmost == null)
                    return false;
                float dist = Vector2.Distance(pos, leftmost.screen_pos);
                for (int i = 1; i < enemy_characters.Length; i++)
                {
                    Game_BattleCharacter current = enemy_characters[i];
                    if (!current.transparent)
                    {
                        Vector2 pt = current.screen_pos;
                        float current_dist = Vector2.Distance(pos, pt);
                        if (current_dist < dist)
                        {
                            leftmost = current;
                            dist = current_dist;
                        }
                    }
                }
                if (dist < player_status_height)
                {
                    if (is_nontarget_selection)
                    {
                        MyDebug.LogMessage("nontarget_ok via click" + window_state_log());
                        on_nontarget_ok();
                        if (status_window.active) status_window.deactivate();
                        return false;
                    }
                    not_an_outside_click = true;
                    // Touching a different enemy while a target mode is on moves the cursor to
                    // that enemy's index among alive members; an index of -1 changes nothing.
                    if (status_window.enemy != leftmost.battler && status_window.mode != BattleStatusMode.None)
                    {
                        var index = troop.alive_members.FindIndex(leftmost.battler);
                        if (index >= 0)
                        {
                            if (status_window.index != index)
                            {
                                MyDebug.LogMessage("status_window.select via tocco sull'enemy" + window_state_log());
                            }
                            status_window.select(index);
                        }
                    }
                    else
                    {
                        // With no target mode, touching an enemy works as Fight in the party
                        // command or Attack in the actor command, and if that switches the status
                        // window to enemy targeting the touched enemy is selected.
                        if (status_window.mode == BattleStatusMode.None)
                        {
                            Sound.play_ok();
                            if (party_command_window.active)
                            {
                                MyDebug.LogMessage("seleziona fight via tocco" + window_state_log());
                                party_command_window.select(0);
                                party_command_window.process_ok_from_scene();
                            }
                            if (actor_command_window.active)
                            {
                                MyDebug.LogMessage("seleziona attack via tocco" + window_state_log());
                                actor_command_window.select(0);
                                actor_command_window.process_ok_from_scene();
                                reposition();
                            }

                            if (status_window.mode == BattleStatusMode.EnemyTarget)
                            {
                                var index = troop.alive_members.FindIndex(leftmost.battler);
                                if (status_window.index != index)
                                {
                                    MyDebug.LogMessage("status_window.select via tocco" + window_state_log());
                                }
                                if (index >= 0)
                                    status_window.select(index);
                            }
                        }
                        else
                        {
                            // Touching the enemy that is already selected confirms it.
                            MyDebug.LogMessage("status_window.process_ok_from_scene perchè non è partystatus" + window_state_log());
                            status_window.process_ok_from_scene();
                        }
                    }
                }
                else
                {
                    // A touch 48 to 78 units from the nearest enemy is a near miss and still
                    // counts as inside.
                    if (dist < max_radius)
                        not_an_outside_click = true;
                    else
                        not_an_outside_click = false;
                }
            }
            else if (status_window.mode == BattleStatusMode.ActorTarget)
            {
                // Every actor character is considered, with no transparency filter, starting from
                // the first element.
                Game_BattleCharacter leftmost = actor_characters.FirstOrDefault();
                float dist = Vector2.Distance(pos, actor_characters.FirstOrDefault().screen_pos);
                for (int i = 1; i < actor_characters.Length; i++)
                {
                    Game_BattleCharacter current = actor_characters[i];
                    Vector2 pt = current.screen_pos;
                    float current_dist = Vector2.Distance(pos, pt);
                    if (current_dist < dist)
                    {
                        leftmost = current;
                        dist = current_dist;
                    }
                }
                if (dist < player_status_height)
                {
                    not_an_outside_click = true;
                    if (is_nontarget_selection)
                    {
                        Sound.play_ok();
                        on_nontarget_ok();
                        return false;
                    }
                    else if (leftmost.battler.item_test(null, status_window.usableItem, false))
                    {
                        Sound.play_ok();
                        if (status_window.actor != leftmost.battler)
                        {
                            status_window.select(leftmost.battler.index);
                        }
                        else
                        {
                            if (procedure_stack.Count() == 0)
                                status_window.process_ok_from_scene();
                        }
                    }
                    else
                    {
                        Sound.play_cancel();
                        return false;
                    }
                }
                else
                {
                    if (dist < max_radius)
                        not_an_outside_click = true;
                    else
                        not_an_outside_click = false;
                }
            }
            return not_an_outside_click;
        }

        private void make_event_transparent(Game_Event evento, bool forced)
        {
            // Unforced calls leave events alone unless they sit at character priority, are not yet
            // recorded, not battle-locked and not tagged with non_jumping_event_tag; forced calls
            // skip all of these checks.
            if (!forced)
            {
                if (evento.priority_type != EventTemplate.Page.PriorityType.SameAsCharacters)
                    return;
                if (transparent_events.ContainsKey(evento))
                    return;
                if (evento.battle_locked)
                    return;
                if ((evento.template.tags?.Contains(non_jumping_event_tag)).GetValueOrDefault())
                    return;

            }
            Vector3 evento_position = new Vector3(evento.x, evento.y, evento.z);
            object[] original_data = new object[] { evento.transparent, evento.through, evento.footsteps_generator != null && !evento.footsteps_generator.paused, evento.bolle_generator != null && !evento.bolle_generator.paused, evento_position, evento.battle_locked };
            evento.battle_lock(false);
            // The troop's source character, or a reinforcement troop's, is hidden outright; every
            // other event tries to jump clear instead.
            evento.transparent = evento == troop.source_character;
            if (battle_manager != null && battle_manager.reinforcements.Count > 0)
                foreach (Game_Troop tt in battle_manager.reinforcements.Where(x => x is Game_Troop))
                    if (tt.source_character == evento)
                        evento.transparent = true;

            evento.through = true;
            evento.pause_particles(Game_Character.CharacterParticleGen.Footsteps);
            evento.pause_particles(Game_Character.CharacterParticleGen.Bubbles);
            if (!evento.transparent)
            {
                // Direction is from the center to the event, falling back to +X when the event
                // stands exactly on the center; the landing point is jump_away_spacing+2 tiles
                // along it at the center's height.
                Vector2 dir_released = new Vector2(evento.x - battle_center_x, evento.y - battle_center_y);
                if (dir_released.Length() == 0)
                    dir_released = Vector2.UnitX;
                dir_released.Normalize();

                Vector2 dir = dir_released * (jump_away_spacing + 2);
                Vector3 pos = new Vector3(battle_center_x + dir.X, battle_center_y + dir.Y, battle_center_z);

                bool v_pos = GameLogic.map.character_valid((int)pos.X, (int)pos.Y, (int)pos.Z);
                bool v_lck = GameLogic.map.isLockedTile((int)pos.X, (int)pos.Y, (int)pos.Z);
                // Indoors, a landing tile that is invalid for characters or locked hides the event
                // instead of moving it.
                if (!GameLogic.map.outside && (!v_pos || v_lck))
                {
                    evento.transparent = true;
                }
                else
                {
                    // Landing height is the water level when the map reports the tile invalid,
                    // otherwise the land height there.
                    if (!GameLogic.map.valid((int)pos.X, (int)pos.Y, (int)pos.Z))
                        pos.Z = WaterSettings.water_z;
                    else
                        pos.Z = GameLogic.map.map.calc_land_height((int)pos.X, (int)pos.Y, (int)pos.Z);

                    // A jump that would go from below height 3 to 3 or above hides the event
                    // instead; the same holds for a drop from 3 or above to below 3, but only on
                    // outside maps.
                    if (GameLogic.map.outside && evento.z >= 3 && pos.Z < 3 || (evento.z < 3 && pos.Z >= 3))
                    {
                        evento.transparent = true;
                    }
                    else
                    {
                        // jump takes offsets relative to the event's current position.
                        evento.jump(pos.X - evento.x, pos.Y - evento.y, (int)pos.Z - evento.z);
                    }
                }
                evento.reset_updateable();
            }
            // A forced call can reach here for an event already recorded, and the first snapshot
            // is kept.
            if (!(transparent_events.ContainsKey(evento)))
                transparent_events[evento] = original_data;
        }

        /// <summary>
        /// Builds both sides' battle characters, records their starting state, settles the battle
        /// center and direction, and places both sides.
        /// </summary>
        private void create_character_units()
        {
            var other_followers = player.followers.Where(x => x.actor != null && x.actor.player_index == player.player_index);
            // The player comes first, followed by followers whose actor belongs to the same
            // player; characters of reinforcement parties are appended after them.
            actor_characters = (new Game_BattleCharacter[] { player }.Concat(other_followers)).ToArray();
            if (battle_manager != null)
            {
                foreach (Game_Party party in battle_manager.reinforcements.Where((x => x is Game_Party)))
                {
                    if (party != null)
                    {
                        var other_characters = party.members.Select((actor) => (actor as Game_Actor).character).ToArray();
                        Array.Resize(ref actor_characters, actor_characters.Length + other_characters.Length);
                        Array.Copy(other_characters, 0, actor_characters, actor_characters.Length - other_characters.Length, other_characters.Length);
                    }
                }
            }
            foreach (Game_BattleCharacter current in actor_characters)
                if (!(character_original_data.ContainsKey(current)))
                    character_original_data[current] = new object[] { current.x, current.y, current.z, current.through };
            this.party.direction = battle_direction;

            // Enemy characters are built only once, so later calls reuse the same objects and
            // their recorded original data.
            if (this.enemy_characters == null)
                this.enemy_characters = this.troop.members.Select((Game_Battler enemy) => new Game_EnemyBattleCharacter(enemy as Game_Enemy, player_index)).ToArray();
            // The troop faces 10 minus the party's direction, e.g. 2 gives 8 and 4 gives 6.
            troop.direction = 10 - battle_direction;
            var source_character = troop.source_character;
            foreach (Game_BattleCharacter current in enemy_characters)
            {
                if (!(character_original_data.ContainsKey(current)))
                    character_original_data[current] = new object[] { source_character.x, source_character.y, source_character.z, current.through };

                current.copy_light_settings_from(source_character);
                // Every enemy starts at the source character's position with its light settings,
                // and is transparent if hidden or dead.
                current.moveto(source_character.x, source_character.y, source_character.z);
                var _enemy = ((Game_EnemyBattleCharacter)current);
                current.transparent = ((Game_EnemyBattleCharacter)current).enemy.hidden || _enemy.enemy.dead;
                current.update();
            }
            // Index 1 of GetCharacterSize is taken as the sprite height, compared to 96 for
            // tall_troop.
            int max_cs = enemy_characters.Max((x) => Sprite.GetCharacterSize(x.character_name)[1]);
            tall_troop = max_cs > 96;
            visible_enemy_characters = enemy_characters.Where(x => !((Game_EnemyBattleCharacter)x).enemy.hidden).ToArray();
            // The source event is always processed, bypassing the tag, priority and lock checks.
            if (source_character is Game_Event)
                make_event_transparent(source_character as Game_Event, true);
            // Without a battle-center character the finder searches for center and direction, with
            // rotations turned off when the troop forces a direction; otherwise the center is
            // fixed to that character.
            if (troop.battlecenter_character == null)
            {
                var allow_rotations = true;
                if (troop.forced_direction != 0)
                {
                    battle_direction = troop.forced_direction;
                    allow_rotations = false;
                }


                battleposition_calculator.Setup(actor_characters, visible_enemy_characters, battle_center_x, battle_center_y, battle_center_z, battle_direction, 0, bottom_win_height);
                var results = battleposition_calculator.find_optimal_battlecenter(allow_rotations);
                battle_center_x = results.Item1;
                battle_center_y = results.Item2;
                battle_center_z = results.Item3;
                battle_direction = results.Item4;
            }
            else
            {
                battle_center_x = troop.battlecenter_character.x;
                battle_center_y = troop.battlecenter_character.y;
                battle_center_z = troop.battlecenter_character.z;
                if (troop.forced_direction != 0)
                    battle_direction = troop.forced_direction;
                battleposition_calculator.Setup(actor_characters, visible_enemy_characters, battle_center_x, battle_center_y, battle_center_z, battle_direction, 0, bottom_win_height);
            }
            // Directions are applied again because battle_direction may have been changed by the
            // finder or the forced direction.
            party.direction = battle_direction;
            troop.direction = 10 - battle_direction;
            // Actors are placed first, then only the visible enemies.
            battleposition_calculator.place_characters(actor_characters, true, troop);
            battleposition_calculator.place_characters(visible_enemy_characters, false, troop);
        }

        List<SceneLayer_LevelUp2> levelup_to_wait_for = null;

        /// <summary>
        /// Written by select_target_by_click: true when the last touch landed within 78 units of a
        /// target.
        /// </summary>
        bool not_an_outside_click = false;
        Rect quick_action_rect;

        float turbo_touch_position_radius = 8f;
        /// <summary>
        /// NaN marks that no turbo-hold anchor is set.
        /// </summary>
        Vector2 turbo_touch_position = new Vector2(float.NaN, float.NaN);
        bool turbo_mode = false;
        bool touch_mode;
        Vector2 battle_screen_tl;
        Sprite sprite_talents;
        Spriteset_BattleTurn turn_list_sprites;
        bool turn_started = false;
    }
}
