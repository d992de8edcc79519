/*
 * Runs a fishing minigame as a layer over the map scene, with one shared attempt counter for every
 * player on the vehicle. The constructor reads the rule list to fill two prize tables and to set
 * the area sizes, step count, cursor speed and the counter, which comes from an event variable.
 * start switches the music, builds one Game_FishingInfo per player and the spriteset, then plays
 * an intro animation; its callback arms a short countdown that sends every player to Wait. update
 * then drives each player through Wait, ChooseActor, Minigame, MinigamePause and WinLose, and back
 * to Wait or out of the game. When at most one active player is left, recap windows open; closing
 * them ends the layer, and terminate writes the counter back and restores the music.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Scene;
using PELRILOR.Sprites;
using PELRILOR.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using System;
using System.Collections.Generic;
using System.Linq;
using Tuple_item_amount = System.Tuple<PELRILOR.Game.Game_BaseItem, int>;

namespace PELRILOR.Scene
{
    /// <summary>
    /// A layer pushed over a Scene_Map: create_fishing_spriteset and create_message cast
    /// master_scene to Scene_Map and use its members without a null check.
    /// </summary>
    public class SceneLayer_Fishing : SceneLayer_MenuBase
    {
        // VARIABLES
        //Spritesets
        private Spriteset_Fishing spriteset;
        //Contenuti
        //Contenuti in base al player_index correlato
        int attempts_varid;
        /// <summary>
        /// Attempts left, shared by all players; other_trial_or_remove takes one away per finished
        /// try, and terminate writes the value back to the event variable numbered attempts_varid.
        /// </summary>
        int attempts;

        //Minigioco

        public const int max_timer_between_anim_and_wait = 15;
        /// <summary>
        /// The Wait branch of update plays the cast sound and prepares the character again on the
        /// frame where a player's init_wait equals this value; a retry sets init_wait to 150.
        /// </summary>
        private static int max_init_wait = 180;
        /// <summary>
        /// Default per-frame cursor step, passed to each Game_FishingInfo; the CursorSpeed rule
        /// replaces it.
        /// </summary>
        float speed = 1f/60f; //tempo impiegato per percorrere la sbarra in sec /60 fps
        /// <summary>
        /// Main player first, then the vehicle's additional players; once recap_fishing has run,
        /// index i here matches windows_recap[i].
        /// </summary>
        List<Game_FishingInfo> players_fishing = new List<Game_FishingInfo>();
        // 
        int timer_between_anim_and_wait = -1;
        /// <summary>
        /// While set, update only refreshes sprites and returns, so every player is frozen until
        /// the exit prompt is answered.
        /// </summary>
        Game_FishingInfo pl_request_exit = null; //player che ha chiesot uscita ad esempio con il tasto select
        /// <summary>
        /// Strikes per attempt: minigame_step runs from 0 to num_stars - 1 and the prize is decided
        /// at the last step.
        /// </summary>
        int num_stars = 2; //numero di lanci/tentativi/stelle per uscire dal minigioco
        /// <summary>
        /// Map event that owns the attempts variable; the constructor makes its variables, and
        /// terminate writes to them.
        /// </summary>
        int event_id;
        //Fornitura oggetti
        List<Rpg.Enemy.Drop_item> list_yellow_items = new List<Rpg.Enemy.Drop_item>();
        /// <summary>
        /// Prize tables for the final strike; the constructor puts rules whose data_id is 0 into
        /// the green table and all others into the yellow table.
        /// </summary>
        List<Rpg.Enemy.Drop_item> list_green_items = new List<Rpg.Enemy.Drop_item>();
        //Configurazioni Barra
        public float dim_yellow_area = 0.3f; //circa 30% della dimensione
        /// <summary>
        /// Area sizes as fractions of the 0..1 bar; the rules give them in percent.
        /// </summary>
        public float dim_green_area = 0.07f; //circa 7% della dimensione
        //Finestre dedicate per cattura
        List<Window_Fishing_Result> windows_recap = new List<Window_Fishing_Result>();

        /// <summary>
        /// The message window of the player who asked to leave, taken from the map scene in
        /// create_message.
        /// </summary>
        Window_Message window_message;
        /// <summary>
        /// Cleared at the start of each update and set by update_mouse_touch; the minigame treats
        /// it as a strike, and the single-player recap treats it as close.
        /// </summary>
        bool clickonscreen;
        
        /// <summary>
        /// Rules are read in list order, so a later rule of the same scalar code overrides an
        /// earlier one, while item rules add up.
        /// </summary>
        public SceneLayer_Fishing(int player_index,int event_id,List<Rpg.FishingRule> rules) : base(player_index)
        {
            this.event_id = event_id;
            // The event makes its variables on first use; the attempts rule and terminate use them.
            if (GameLogic.map.events[event_id].variables == null) GameLogic.map.events[event_id].init_variables();
            //Si consultano le regole del minigioco
            foreach(var v in rules) {
                switch (v.code) {
                    case Rpg.FishingRule.RuleCode.NumberOfUsesVar:
                        this.attempts_varid = v.data_id;
                        // The starting attempt count is read from the event variable, which the
                        // check above guarantees exists.
                        this.attempts = GameLogic.map.events[event_id].variables[attempts_varid];
                        break;
                    case Rpg.FishingRule.RuleCode.Weapon:
                        var item_data_w = new Rpg.Enemy.Drop_item(3, v.value1, v.value2, v.value3);
                        // Only data_id 0 goes to green; any other value, negative included, goes
                        // to yellow. The same split repeats for armor and items.
                        if (v.data_id == 0) {
                            list_green_items.Add(item_data_w);
                        } else {
                            list_yellow_items.Add(item_data_w);
                        }
                        break;
                    case Rpg.FishingRule.RuleCode.Armor:
                        var item_data_a = new Rpg.Enemy.Drop_item(2, v.value1, v.value2, v.value3);
                        if(v.data_id == 0) {
                            list_green_items.Add(item_data_a);
                        }
                        else {
                            list_yellow_items.Add(item_data_a);
                        }
                        break;
                    case Rpg.FishingRule.RuleCode.Item:
                        var item_data_i = new Rpg.Enemy.Drop_item(1, v.value1, v.value2, v.value3);
                        if (v.data_id == 0) {
                            list_green_items.Add(item_data_i);
                        } else {
                            list_yellow_items.Add(item_data_i);
                        }
                        break;
                    case Rpg.FishingRule.RuleCode.GreenAreaSize:
                        // Percent to fraction: data_id 30 gives 0.3 of the bar.
                        this.dim_green_area = (float)v.data_id/100;
                        break;
                    case Rpg.FishingRule.RuleCode.YellowAreaSize:
                        this.dim_yellow_area = (float)v.data_id/100;
                        break;
                    case Rpg.FishingRule.RuleCode.NumberOfHits:
                        // A value of 0 leaves no step index to reach, so the last-step check in
                        // update never matches.
                        this.num_stars = v.data_id;
                        break;
                    case Rpg.FishingRule.RuleCode.CursorSpeed:
                        // data_id 100 gives 100/1000 × 1/60, about 0.00167, a tenth of the default
                        // 1/60.
                        this.speed = (float)v.data_id/1000 * (float)1/60; //Si parte come 100, circa 0,1 sec
                        break;
                    default:
                        break;
                }
            }
            // Set again after the rule pass, as in the short constructor.
            this.player_index = player_index;
        }

        //Costruttore da usare per uscire in base al player index specificato
        public SceneLayer_Fishing(int player_index) : base(player_index)
        {
            // No rules are read here, so the fields keep their declared defaults, and event_id and
            // attempts_varid stay 0.
            this.player_index = player_index;
        }

        internal override void create_main_viewport()
        {
            base.create_main_viewport();
            // Recap windows are later given this same viewport in recap_fishing, so they share its
            // depth.
            this.viewport.z = 150;
        }

        internal override void start()
        {
            base.start();
            // Must come before play_battle_bgm: that call raises playing_fishing_music, and
            // save_bgm_and_bgs returns without saving once the counter is above zero.
            save_bgm_and_bgs();
            play_battle_bgm();
            // Players are built before the spriteset because the spriteset takes players_fishing
            // in its constructor.
            add_player_fishing();
            create_fishing_spriteset();
            // The callback only arms a countdown; update ticks it and moves the players to Wait
            // when it reaches 0.
            spriteset.start_fish_animation(on_end_fish_animation);
        }
        private void on_end_fish_animation()
        {
            // Starts the 15-frame pause between the intro animation and the players' wait phase.
            timer_between_anim_and_wait = max_timer_between_anim_and_wait;
        }

        private void prepare_character_fishing(int player_index)
        {
            // player_index here is an index into players_fishing, not a player number.
            var pl = players_fishing[player_index];
            pl.change_state_wait();
        }

        //Aggiunge i giocatori da mettere in scena, in realtà dovrebbero già essere tipizzati nella lista aggiunta!
        private void add_player_fishing()
        {
            bool busy = player.player_index != player.player_index && player.busy;
            // With no vehicle the list stays empty and nobody plays.
            if (player.vehicle != null && !busy) {
                var player_fishing = player.vehicle;
                // Actor indexes run on across players: a leader with three battle actors gets 0, 1
                // and 2, and the next player starts at 3.
                int counter = 0;
                var actor_indexes = new List<int>();
                foreach (int actor_id in player.party.battle_actors) {
                    actor_indexes.Add(counter);
                    counter++;
                }
                // The main player is added first; recap_fishing and getMainWindow depend on this
                // order.
                players_fishing.Add(new Game_FishingInfo(player.player_index, actor_indexes, this.num_stars, this.speed,dim_yellow_area,dim_green_area));
                //Controllo giocatore intero
                //Controllo giocatori aggiuntivi su veicolo
                var other_pl = player_fishing.additional_players;
                foreach (var v in other_pl) {
                    actor_indexes = new List<int>();
                    foreach (int actor_id in GameLogic.parties[v].battle_actors) {
                        actor_indexes.Add(counter);
                        counter++;
                    }
                    var pl_fishing_info = new Game_FishingInfo(v, actor_indexes, this.num_stars, this.speed,dim_yellow_area,dim_green_area);
                    players_fishing.Add(pl_fishing_info);
                }
                
            }
            // Everyone starts as Stopped so that the per-player loop in update skips them until
            // the intro countdown calls prepare_character_fishing.
            foreach(var v in players_fishing) {
                v.change_state_stop();
            }
            // Map centering is locked only when some players in the game are not fishing.
            if(GameLogic.players.Length > 1 && GameLogic.players.Length > players_fishing.Count) {
                GameLogic.map.centering_locked = true;
            }
        }

        private void create_fishing_spriteset()
        {
            var c = master_scene as Scene_Map;
            // The spriteset gets the map's tilemap viewport as well as this layer's viewport, and
            // keeps the same players_fishing list.
            this.spriteset = new Spriteset_Fishing(player_index, this.viewport, c.spriteset.viewport1_tilemap, this.players_fishing, this.num_stars);
        }

        //Metodi binding

        internal Tuple_item_amount select_item(List<Rpg.Enemy.Drop_item> items)
        {
            // Weighted draw: with chances 30, 50 and 20 the total is 100; a draw of 65 fails 65 <
            // 30, drops to 35, then passes 35 < 50 and picks the second entry.
            var total_chance = 0;
            foreach (var v in items) {
                total_chance += v.percent_chance;
            }
            // An empty table or all-zero chances gives null, which update treats as no prize.
            if (total_chance <= 0) {
                return null;
            }
            var total_num = total_chance; //Per mantenere il valore intero fisso
            // A draw at or above the total falls through every entry and returns null.
            float r = GM.rand(total_num);
            foreach (var v in items) {
                if (r < v.percent_chance) {
                    Game_BaseItem obj = null;
                    switch (v.kind) {
                        case Rpg.Enemy.Drop_item.Type.Item:
                            obj = GameLogic.implementItem(v.data_id);
                            break;
                        case Rpg.Enemy.Drop_item.Type.Armor:
                            obj = GameLogic.implementPreconfArmor(v.data_id);
                            break;
                        case Rpg.Enemy.Drop_item.Type.Weapon:
                            obj = GameLogic.implementPreconfWeapon(v.data_id);
                            break;
                        default:
                            // A kind outside the three handled types throws rather than giving no
                            // prize.
                            throw new Exception("Invalid drop type");
                    }
                    // The tuple carries the entry's amount, but the WinLose branch of update adds
                    // one of Item1 and does not read Item2.
                    return new Tuple_item_amount(obj, v.amount);
                }
                r -= v.percent_chance;
            }
            return null;
        }

        /// <summary>
        /// Plain message when choices or actions are missing; otherwise each choice runs the action
        /// at the same index.
        /// </summary>
        private void create_message(string message, int player_index, string[] choices = null, Action[] actions = null, MessageCancelType cancel_type = MessageCancelType.Second)
        {
            var c = master_scene as Scene_Map;
            this.window_message = c.message_windows[player_index];
            // Registers the window as blocking for this player.
            Game_Temp.player_blocking_windows[player_index] = window_message;
            if(choices == null || actions == null) {
                MessageManager.create(player_index, message, Game_Message.Mode.Normal);
            }
            else {
                MessageManager.create_with_choices(player_index, message, choices, actions, cancel_type);
            }
            if(window_message != null) {
                // Updated twice before SetXY, so the position below uses the width the window has
                // after those updates.
                window_message.update();
                window_message.update();
            }
            // Centred horizontally on the player's vehicle event, with its top at the event's
            // screen Y.
            window_message.SetXY((int)GameLogic.players[player_index].vehicle.original_event.screen_pos.X - window_message.width/2, (int)GameLogic.players[player_index].vehicle.original_event.screen_pos.Y);
        }

        private void exit_start(int player_index)
        {
            // The first choice runs exit_minigame and the second runs exit_minigame_cancel,
            // matching the order of the actions array.
            create_message(Rpg.DataBase.system.terms.commands["FishingExit"].name, player_index, new string[] { Rpg.DataBase.system.terms.commands["FishingExitYes"].name, Rpg.DataBase.system.terms.commands["FishingExitNo"].name }, new Action[] { exit_minigame, exit_minigame_cancel });
        }

        private void exit_minigame()
        {
            Rpg.Sound.play_cancel();
            // Removes only the player who asked; if it was the last active one,
            // remove_player_fishing opens the recap.
            remove_player_fishing(this.pl_request_exit);
            this.pl_request_exit = null;
        }

        private void exit_minigame_cancel()
        {
            InputManager.sleep(pl_request_exit.player_index);
            // Clearing the request lets update resume the state machine on the next frame.
            pl_request_exit = null;
        }

        internal override void update()
        {
            // The touch flag is cleared and rebuilt before anything else reads it this frame.
            clickonscreen = false;
            update_mouse_touch();
            base.update();
            // Sprites and fishing-line characters keep updating even while an exit prompt or
            // countdown returns early below.
            update_spriteset_and_characters();
            if(pl_request_exit != null) {
                return;
            }
            //SE HA ATTIVATO LA FINESTRA DI MESSAGGIO DI FINE MINIGIOCO
            if(windows_recap.Count > 0 && windows_recap[0] != null && windows_recap[0].active) {
                update_cursor_movement();
                update_handling();

                //SE CI SI TOCCA LO SCHERMO O SI PREME IN TASTO B SI ESCE DALLA FINESTRA CHE RESTITUISCE IL RECAP, TRAMITE UPDATE_HANDLING E PROPAGAZIONE EVENTI!
                if(GameLogic.players.Length <= 1 && clickonscreen && !terminating) {
                    close_all();
                }
            }

            // Intro countdown, -1 when idle: at 0 it plays the cast sound and prepares every
            // player, and while it runs the players' states do not advance.
            if(timer_between_anim_and_wait >= 0) {
                if(timer_between_anim_and_wait == 0) {
                    timer_between_anim_and_wait = -1;
                    Rpg.Sound.play_SE("Audio/SE/Wind7", 80, 100);
                    for (int i = 0; i < this.players_fishing.Count; i++) {
                        prepare_character_fishing(i);
                    }
                }
                else {
                    timer_between_anim_and_wait--;
                }
                return;
            }
            
            // One pass per player per frame; several branches return or break, which leaves later
            // players for the next frame.
            for (int i = 0; i < this.players_fishing.Count; i++) {
                var pl = players_fishing[i];
                //Se viene chiesto di interrompere prima della fine.
                //Se vengono catturati tutti i pesci possibili allora termina
                if (windows_recap.Count > 0 && windows_recap[i] !=null && windows_recap[i].active && pl.player_index != player_index && InputManager.trigger(pl.player_index, Command.C) && pl.get_state != Game_FishingInfo.State.EndWait) {
                    closepl(pl);
                }
                // Keeps each recap window selected under the layer's player_index on every frame.
                if (windows_recap.Count>0 && windows_recap[i] != null && !windows_recap[i].selected) {
                    WindowManager.Select(player_index, windows_recap[i]);
                    windows_recap[i].tab_pressed(false);
                }
                // Stopped players are skipped, so once everyone is stopped only the recap code
                // above runs.
                if (pl.get_state != Game_FishingInfo.State.Stopped) {
                    if (InputManager.trigger(pl.player_index,Command.B) || InputManager.trigger(pl.player_index,Command.START)) {
                        //Se è in questa fase non viene chiesto di uscire dal pesca
                        if(pl.get_state == Game_FishingInfo.State.MinigamePause) {
                            // During MinigamePause, B or START does not open the prompt and ends
                            // this frame's loop, so later players are not processed either.
                            break;
                        }
                        pl_request_exit = pl;
                        exit_start(pl.player_index);
                        return;
                    }
                    // Wait counts init_wait down to 0, then moves to ChooseActor and shows balloon
                    // 1 over the fishing actor.
                    if (pl.get_state == Game_FishingInfo.State.Wait) {
                        if (pl.init_wait <= 0) {
                            pl.change_state_chooseactor();
                            draw_balloon_on_character(pl, 1);
                            return;
                        }
                        else {
                            if (pl.init_wait == max_init_wait) {
                                Rpg.Sound.play_SE("Audio/SE/Wind7", 80, 100);
                                prepare_character_fishing(i);
                            }
                            pl.init_wait--;
                        }
                    }
                    else if (pl.get_state == Game_FishingInfo.State.ChooseActor) {
                        // ChooseActor first runs wait_afterchoose_actor_counter down, then builds
                        // the bar once, guarded by the flag, then runs wait_show_bar_before_begin
                        // down before starting the minigame.
                        if (pl.wait_afterchoose_actor_counter <= 0) {
                            if (!pl.multiplayer_sprite_create_in_chooseactor) {
                                change_multiplayer_state_create_sprite(pl);
                            }
                            pl.multiplayer_sprite_create_in_chooseactor = true;
                            if (pl.wait_show_bar_before_begin <= 0) {
                                pl.change_state_minigame(pl.minigame_step);
                                pl.multiplayer_sprite_create_in_chooseactor = false;
                                // After the minigame starts, the counter is set to half of
                                // max_wait_show_bar_before_begin.
                                pl.wait_show_bar_before_begin = Game_FishingInfo.max_wait_show_bar_before_begin /2;
                                return;
                            }
                            else {
                                pl.wait_show_bar_before_begin--;
                            }
                        }
                        else {
                            pl.wait_afterchoose_actor_counter--;
                        }

                    }
                    else if (pl.get_state == Game_FishingInfo.State.Minigame) {
                        update_minigame_fishing(pl);
                    }
                    else if (pl.get_state == Game_FishingInfo.State.MinigamePause) {
                        if (pl.timer_between_step_minigame <= 0) {
                            // A miss at any step ends the whole attempt: one attempt is spent and
                            // the player waits again or is removed.
                            if (pl.strike_results[pl.minigame_step] == -1) {
                                other_trial_or_remove(pl);
                                return;
                            }
                            else {
                                //Se è l'ultimo step
                                if (pl.minigame_step == num_stars - 1) {
                                    // Last step hit: move to WinLose and pick the prize now; it is
                                    // granted when the WinLose timer runs out.
                                    pl.change_state_winlose();
                                    pl.timer_between_step_minigame = Game_FishingInfo.max_timer_receive_prize;

                                    // The prize depends on the last two strikes: a final yellow
                                    // hit draws from the yellow table, and a final green hit draws
                                    // from green only if the step before was also green. With
                                    // num_stars of 1, a single green hit draws from green.
                                    switch (pl.strike_results[pl.minigame_step]) {
                                        // A final yellow hit always draws from the yellow table,
                                        // whatever came before.
                                        case 0:
                                            pl.prize_tuple = select_item(list_yellow_items);
                                            break;
                                        case 1:
                                            if (pl.minigame_step == 0 || pl.strike_results[pl.minigame_step - 1] == 1) {
                                                pl.prize_tuple = select_item(list_green_items);
                                            }
                                            else {
                                                pl.prize_tuple = select_item(list_yellow_items);
                                            }
                                            break;
                                    }
                                    //Anche se l'oggetto catturato è null nessun problema, semplicemente non sarà nella lista recap di cattura
                                    pl.items_fish.Add(pl.prize_tuple); //Si aggiunge anche se null
                                    if (pl.prize_tuple != null) {
                                        // The prize icon appears at the current cursor position on
                                        // the bar.
                                        this.spriteset.create_sprite_item(pl.player_index, pl.prize_tuple.Item1.@object.icon_index, pl.cursor_minigame);
                                    }
                                    Rpg.Sound.play_SE("Audio/SE/Item_Pickup1", 80, 100);

                                }
                                else {
                                    // The step goes up before the bar is rebuilt, so
                                    // generate_dim_cursor_minigame makes the areas for the new
                                    // step.
                                    pl.minigame_step++;
                                    this.change_multiplayer_state_create_sprite(pl);
                                    pl.change_state_minigame(pl.minigame_step);
                                    pl.timer_between_step_minigame = Game_FishingInfo.max_timer_step_minigame;
                                }
                            }
                        }
                        else {
                            pl.timer_between_step_minigame--;
                        }
                    }
                    else if (pl.get_state == Game_FishingInfo.State.WinLose) {
                        // When the prize timer runs out, the prize goes to the party, a loot
                        // notification is queued and the prize sprite is disposed.
                        if (pl.timer_between_step_minigame <= 0) {
                            if(pl.prize_tuple != null) {
                                //Aggiunta oggetto nell'inventario e nel loot
                                var it = pl.prize_tuple.Item1;
                                int amount = 1;
                                int result = GameLogic.players[pl.player_index].party.gain_item(it, amount);
                                if(result > 0) {
                                    // A positive result from gain_item is passed to
                                    // create_map_loot with the layer's own player.
                                    it.create_map_loot(result, player);
                                }
                                var loot_notification = new LootNotification(pl.player_index, amount, it);
                                GameLogic.players[pl.player_index].game_loot_raccolti_list.Enqueue(loot_notification);
                                spriteset.dispose_prize(pl.player_index);
                            }
                            pl.change_state_wait();
                            refresh_content_sprite(pl);
                            if (other_trial_or_remove(pl)) {
                                // true means the player goes on to another attempt, and the loop
                                // stops for this frame; after a removal the loop goes on to the
                                // next player.
                                break;
                            }
                        }
                        else {
                            pl.timer_between_step_minigame--;
                        }
                    }
                }
            }
        }

        private void closepl(Game_FishingInfo pl)
        {
            // With two players, the first to close only goes to EndWait and its window waits; when
            // the second closes, no other player is outside EndWait, so everything closes.
            if(this.players_fishing.Any(x => x.player_index != pl.player_index && x.get_state != Game_FishingInfo.State.EndWait)) {
                pl.change_state_endwait();
                windows_recap[players_fishing.IndexOf(pl)].wait();
            }
            else {
                close_all();
            }
        }

        private void update_mouse_touch()
        {
            foreach (TouchLocation point in InputManager.game_space_touches) {
                // Any touch released this frame counts, wherever it is on screen.
                if (point.State == TouchLocationState.Released) {
                    clickonscreen = true;
                }
            }
        }


        //result -1 -> esce a vuoto;
        //result 0 -> yellow area
        //result 1 -> green area
        private int result_fishing(Game_FishingInfo pl)
        {
            // Green is checked first, so where it overlaps yellow a hit counts as green; both
            // bounds are inclusive. With start_green_area 0.4 and dim_green_area 0.07, a cursor at
            // 0.45 returns 1.
            if (pl.cursor_minigame >= pl.start_green_area && pl.cursor_minigame <= pl.start_green_area + pl.dim_green_area) {
                return 1;
            }
            else if (pl.cursor_minigame >= pl.start_yellow_area && pl.cursor_minigame <= pl.start_yellow_area + pl.dim_yellow_area) {
                return 0;
            }
            return -1;
        }

        private void change_multiplayer_state_create_sprite(Game_FishingInfo pl)
        {
            // Areas are regenerated for the current step before the bar sprite is rebuilt from
            // them.
            pl.generate_dim_cursor_minigame(pl.minigame_step);
            spriteset.create_or_refresh_bar(pl.player_index, pl.dim_green_area, pl.dim_yellow_area, pl.start_green_area, pl.start_yellow_area);
            // Integer division shows whole seconds at 60 frames per second: 240 frames shows 4.
            spriteset.modify_text_timer(pl.player_index, pl.timer_minigame/60);
            if (players_fishing.Count > 1) {
                var index = pl.get_fishing_index_leader_character();
                var total_index = get_index_fishing_ch(index, pl.player_index);
                char lastchar = pl.fishingline_characters[index].character_name.LastOrDefault();
                // With several players each bar sits in its player's slot, and the last character
                // of the leader's character_name goes to the spriteset with it.
                spriteset.change_pos_cursor(generatepos_based_onplayer(spriteset.sprites_bar[pl.player_index].width,pl.player_index), pl.player_index, lastchar);
            }
            else {
                //Un giocatore avviene in single player -> la canna come cursore
                spriteset.change_pos_cursor(this.player);
            }
        }

        public Vector2 generatepos_based_onplayer(int width_obj, int playerindex)
        {
            var pos = new Vector2();
            var event_pos = GameLogic.players[playerindex].vehicle.original_event.screen_pos;
            switch (playerindex) {
                case 0:
                    return new Vector2(event_pos.X - (width_obj) - width_obj / 2, event_pos.Y - 5 * 32);
                case 1:
                    return new Vector2(event_pos.X + width_obj - width_obj / 2, event_pos.Y - 5 * 32);
                case 2:
                    return new Vector2(event_pos.X - width_obj - width_obj / 2, event_pos.Y);
                case 3:
                    return new Vector2(event_pos.X + width_obj - width_obj / 2, event_pos.Y);
                default:
                    return pos;
            }
        }

        public int get_index_fishing_ch(int index, int player_index)
        {
            int sum = 0;
            foreach (var pl in players_fishing) {
                if (pl.player_index == player_index) {
                    sum += index;
                    break;
                }
                else {
                    sum += pl.fishingline_characters.Length;
                }
            }
            return sum;
        }

        //Nel caso in cui ce ne siano per cui si fa ritornare all'action choose, altrimenti viene eliminato il player dalla pesca
        //e si reivalorizza la posizione dei clickable rectangle
        //Nel caso in cui tutti i player abbiano terminato i tentativi si chiude minigioco
        private bool other_trial_or_remove(Game_FishingInfo pl)
        {
            // One attempt is spent for any player. With 2 players and 3 attempts, the first end
            // leaves 2, which is not below 2, so play goes on; the next leaves 1 and removes the
            // player.
            attempts--;
            if (there_are_other_trials()) {
                pl.timer_between_step_minigame = Game_FishingInfo.max_timer_step_minigame;
                // The new attempt gets 240 frames on the clock and 150 frames of waiting before
                // ChooseActor.
                pl.timer_minigame = 240;
                pl.change_state_wait(); 
                pl.init_wait = 150;
            }
            else {
                remove_player_fishing(pl);
                // false means the player was removed; the WinLose branch keeps looping in that
                // case.
                return false;
            }
            return true;
        }
        private void refresh_content_sprite(Game_FishingInfo pl)
        {
            // Hides the moving cursor and clears the stars, but leaves the bar itself.
            spriteset.change_visibility_moving_cursor(false, pl.player_index);
            spriteset.clean_state_stars(pl.player_index);
        }
        private void remove_player_fishing(Game_FishingInfo pl)
        {
            pl.stop_fishing();
            spriteset.clean_state_stars(pl.player_index);
            // The count runs before this player's change_state_stop, so a value of 1 means this is
            // the last active player, and the recap opens.
            if(players_fishing.Count(x => x.get_state != Game_FishingInfo.State.Stopped) <= 1) {
                spriteset.change_visibility_moving_cursor(false,pl.player_index);
                pl.change_state_stop();
                recap_fishing();
            }
            else {
                pl.change_state_stop();
                // With other players still active, only this player's cursor is disposed.
                spriteset.dispose_cursor(pl.player_index);
            }
        }

        public static void save_bgm_and_bgs()
        {
            // Nested fishing layers keep the map music saved by the first one.
            if(GameLogic.temp.playing_fishing_music > 0) {
                return;
            }
            GameLogic.temp.map_bgm = Rpg.BGM.last;
        }

        public static void play_battle_bgm()
        {
            // playing_fishing_music counts open fishing layers; the fishing track starts only when
            // the first one opens.
            if (GameLogic.temp.playing_fishing_music == 0) {
                Rpg.DataBase.system.fishing_bgm.play();
            }
            GameLogic.temp.playing_fishing_music++;
        }

        internal static void replay_bgm_and_bgs()
        {
            // Only the last closing layer changes the music: the saved map track is replayed, or
            // the current music fades if none was saved.
            if (GameLogic.temp.playing_fishing_music > 0) {
                GameLogic.temp.playing_fishing_music--;
                if (GameLogic.temp.playing_fishing_music == 0) {
                    if (GameLogic.temp.map_bgm != null && !string.IsNullOrWhiteSpace(GameLogic.temp.map_bgm.name)) {
                        Rpg.BGM.stop();
                        GameLogic.temp.map_bgm.replay();
                    }
                    else {
                        Rpg.BGM.fade(1000);
                    }
                }
            }
        }

        private void recap_fishing()
        {
            int index = 0;
            foreach (var v in players_fishing) {
                // A player with no completed catch goes straight to EndWait, so closepl will not
                // wait for them.
                if (v.items_fish.Count == 0) {
                    v.change_state_endwait();
                }
                var temp_win = new Window_Fishing_Result(v.items_fish, 330, v.player_index);
                temp_win.viewport = this.viewport;
                temp_win.center();
                // With several players each window goes to its player's slot instead of staying
                // centred.
                if (players_fishing.Count > 1) {
                    var pos_pl = generatepos_based_onplayer(temp_win.width, v.player_index);
                    temp_win.x = (int)pos_pl.X;
                    temp_win.y = (int)pos_pl.Y;
                }
                temp_win.activate(true);
                WindowManager.Select(v.player_index, temp_win);
                temp_win.tab_pressed(false);
                // Only the first window, the main player's, gets the ok and cancel handlers.
                if(index == 0) {
                    temp_win.ok_clicked += close_main_playerindex;
                    temp_win.cancel_clicked += close_main_playerindex;
                }
                windows_recap.Add(temp_win);
                index++;
            }
        }

        private void close_main_playerindex()
        {
            foreach(var v in players_fishing) {
                // Finds the entry of the layer's own player so that closepl can decide between
                // waiting and closing everything.
                if(v.player_index == this.player_index) {
                    closepl(v);
                    break;
                }
            }
        }

        private void close_all()
        {
            for(int i=0; i<this.players_fishing.Count; i++) {
                // Frees every fishing player before the list is cleared.
                GameLogic.players[this.players_fishing[i].player_index].busy = false;
            }
            // The list is emptied before close, which leaves terminate with no players to loop
            // over.
            this.players_fishing.Clear(); //da rimuovere se no va in loop, invocato in close
            close(false);
        }

        private void update_minigame_fishing(Game_FishingInfo pl)
        {
            // The cursor bounces between 0 and 1, reflecting any overshoot: at 0.98 with speed
            // 0.05 it reaches 1.03, is set to 0.97, and the speed turns to -0.05.
            pl.cursor_minigame += pl.cursor_speed;
            if (pl.cursor_speed > 0) {
                if (pl.cursor_minigame > 1) {
                    float padding = pl.cursor_minigame - 1;
                    pl.cursor_minigame = 1 - padding;
                    pl.cursor_speed *= -1;
                }
            }
            else if(pl.cursor_speed < 0 && pl.cursor_minigame < 0) {
                float padding = -pl.cursor_minigame;
                pl.cursor_minigame = (0 + padding);
                pl.cursor_speed *= -1;
            }
            spriteset.update_bars();
            spriteset.modify_text_timer(pl.player_index, pl.timer_minigame/60);
            spriteset.move_cursor(pl.player_index, pl.cursor_minigame);
            // A released touch anywhere strikes just like C.
            if (InputManager.trigger(pl.player_index, Command.C) || this.clickonscreen) {
                pl.strike_results[pl.minigame_step] = result_fishing(pl);
                switch (pl.strike_results[pl.minigame_step]) {
                    case -1:
                        Rpg.Sound.play_SE("Audio/SE/Buzzer1", 80, 100);
                        break;
                    case 0:
                        Rpg.Sound.play_SE("Audio/SE/Ex_Dig1", 80, 100);
                        break;
                    case 1:
                        Rpg.Sound.play_SE("Audio/SE/Favourite1", 80, 100);
                        break;
                }

                pl.change_state_minigamepause();
                spriteset.createormodify_sprite_result(pl);
                // A hit fills star number minigame_step, green when the result is 1; a miss shows
                // balloon 6 and hides the cursor, and the balloon call sets the pause timer.
                if (pl.strike_results[pl.minigame_step] != -1) {
                    spriteset.modify_state_stars(pl.player_index, pl.minigame_step,pl.strike_results[pl.minigame_step] == 1);
                    pl.timer_between_step_minigame = Game_FishingInfo.max_timer_step_minigame;
                }
                else {
                    draw_balloon_on_character(pl, 6);
                    refresh_content_sprite(pl);
                }
            }
            //Scade il timer, se è arrivato alla fine o ha fallito la pesca si passa adattanto -1
            if (pl.timer_minigame <= 0) {
                draw_balloon_on_character(pl, 6); //Fail
                refresh_content_sprite(pl);
                other_trial_or_remove(pl);
            }
            else {
                pl.timer_minigame--;
            }
        }

        private void draw_balloon_on_character(Game_FishingInfo pl, int balloon_id)
        {
            // The balloon goes on the vehicle's first sub-character whose name matches the fishing
            // actor's character; with no match, no balloon is shown.
            var actor_character = GameLogic.actors[pl.id_actor_fishing].character;
            var sub_character = GameLogic.players[pl.player_index].vehicle.original_event.sub_characters.FirstOrDefault(x => x.character_name == actor_character.character_name);
            if(sub_character != null) {
                sub_character.balloon_id = balloon_id;
            }
            // The pause timer is set to three times the step pause even when no balloon is found.
            pl.timer_between_step_minigame = Game_FishingInfo.max_timer_step_minigame * 3;
        }

        private bool there_are_other_trials()
        {
            // Counts every entry in players_fishing, stopped players included, so each player who
            // goes on needs at least that many attempts left.
            if (attempts < players_fishing.Count) {
                return false;
            }
            return true;
        }

        public void update_spriteset_and_characters()
        {
            // Runs every frame before any early return in update.
            spriteset.update();
            foreach (var v in players_fishing) {
                foreach (var v2 in v.fishingline_characters) {
                    v2.update();
                }
            }
        }

        public void dispose_spriteset()
        {
            // The field is set to null after disposal.
            spriteset.dispose();
            spriteset = null;
        }

        internal override void terminate()
        {
            // Writes the remaining attempts back, so the next game on this event starts from them.
            GameLogic.map.events[event_id].variables[attempts_varid] = attempts;
            dispose_spriteset();
            for(int i=0; i<players_fishing.Count; i++) {
                GameLogic.players[i].busy = false;
            }
            // Clears the lock that add_player_fishing may have set.
            GameLogic.map.centering_locked = false;
            foreach(var v in windows_recap) {
                v.dispose();
            }
            this.players_fishing.Clear();
            // Runs the shared music counter down; only the last fishing layer to close restores
            // the map track.
            replay_bgm_and_bgs();
            base.terminate();
        }
        public override void close(bool KeepUIHidden)
        {
            base.close(KeepUIHidden);
        }
        protected override Rectangle rectangle_scene
        {
            get
            {
                // A fixed 20 by 20 rectangle at the origin.
                return new Rectangle(0, 0, 20, 20);
            }
        }

        public override void show_feedback(string text, int posx = -1)
        {
        }

        internal override IEnumerable<Window_Base> get_all_windows()
        {
            // Empty until recap_fishing runs, so before then the layer reports no windows.
            foreach(var v in windows_recap) {
                yield return v;
            }
        }

        protected override void clear_all_windows()
        {
            if (windows_recap != null) {
                // Clears the list without disposing the windows; terminate disposes them.
                this.windows_recap.Clear();
            }
        }

        protected override Window_Base getMainWindow()
        {
            // The main player joins first, so its recap window is the first in windows_recap,
            // which follows the order of players_fishing.
            return windows_recap[0];
        }
    }
}
