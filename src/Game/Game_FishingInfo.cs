/*
 * Holds one player's fishing minigame: the chosen actor, strike results, cursor and target-zone
 * values, timers, and one fishing-line character per seated party member, at most four. The
 * change_state_* methods move through the State values. change_state_wait and
 * change_state_minigame set the state first and then rebuild the line characters, because
 * prepare_actor_game_character picks each line's animation from get_state. A line is placed by
 * finding its actor's sprite among the vehicle event's sub-characters, turning that sub-character
 * for its seat, and offsetting the line from it. stop_fishing turns the sub-characters back and
 * hides the lines.
 */
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Game {

    public class Game_FishingInfo {
        /// <summary>
        /// Index into GameLogic.players and GameLogic.parties; the player and party properties
        /// resolve through it on every access.
        /// </summary>
        public int player_index;
        /// <summary>
        /// Actor id of the party member chosen to fish, or -1 when none is chosen.
        /// change_state_chooseactor picks it and change_state_wait clears it.
        /// </summary>
        public int id_actor_fishing = -1;
        /// <summary>
        /// Seat number, 0 to 3, for each line character, matched by index with
        /// fishingline_characters and party.battle_actors; prepare_actor_game_character switches on
        /// it.
        /// </summary>
        private List<int> memberlist;
        /// <summary>
        /// Length of each WAIT step in the looping Wait-state route built in
        /// prepare_actor_game_character.
        /// </summary>
        private int wait_frames = 10;

        public enum State
        {
            Wait,
            ChooseActor,
            Minigame,
            MinigamePause,
            WinLose,
            Stopped,
            EndWait
        }

        private State _state;
        public State get_state {
            get {
                return _state;
            }
        }

        /// <summary>
        /// One line sprite per seated actor, indexed like party.battle_actors. The constructor
        /// creates them and prepare_actor_game_character names and positions them.
        /// </summary>
        public Game_Character[] fishingline_characters;

        public float cursor_minigame = 0;
        public float cursor_speed;

        /// <summary>
        /// Zone widths as fractions of the bar, so 0.3 is 30 percent; generate_dim_cursor_minigame
        /// scales them by 100 to whole percents.
        /// </summary>
        public float dim_green_area;
        public float dim_yellow_area;

        /// <summary>
        /// Left edges of the zones as fractions, written by generate_dim_cursor_minigame; the green
        /// zone is drawn to start and end inside the yellow one.
        /// </summary>
        public float start_green_area;
        public float start_yellow_area;

        public const float max_timer_minigame = 240;
        public const int max_wait_afterchoose_actor = 60;
        /// <summary>
        /// 30 * 5 = 150.
        /// </summary>
        public const int  max_wait_choose_actor = 30 * 5;
        /// <summary>
        /// Starts at 60 and is set back to max_wait_afterchoose_actor by both change_state_wait and
        /// change_state_chooseactor.
        /// </summary>
        public int wait_afterchoose_actor_counter = 60;
        public int timer_between_step_minigame = max_timer_step_minigame;
        public int minigame_step = 0;
        public int wait_show_bar_before_begin = max_wait_show_bar_before_begin;
        public int init_wait;
        public float timer_minigame = 240;
        public bool multiplayer_sprite_create_in_chooseactor = false;

        /// <summary>
        /// One entry per star, with -1 meaning no result yet. The count is fixed by num_stars in
        /// the constructor; change_state_wait resets the values but keeps the count.
        /// </summary>
        public List<int> strike_results = new List<int>();
        public List<System.Tuple<Game_BaseItem, int>> items_fish = new List<System.Tuple<Game_BaseItem, int>>();
        public System.Tuple<Game_BaseItem, int> prize_tuple;
        public static int max_timer_receive_prize = 120;
        public static int max_timer_step_minigame = 30;
        public static int max_wait_show_bar_before_begin = 30 * 2;

        /// <summary>
        /// Returns the position i at which party.battle_actors[i] is the chosen actor, scanning
        /// only the first number_characters slots. Returns -1 while id_actor_fishing is -1 or the
        /// chosen actor sits outside that range.
        /// </summary>
        public int get_fishing_index_leader_character() {
            // Busca el personaje que esté buscando cebo en la party.
            for (int i = 0; i < fishingline_characters.Length; i++) {
                Game_Actor actor = GameLogic.actors[this.party.battle_actors[i]];
                if (this.id_actor_fishing == actor.id) {
                    return i;
                }
            }
            return -1;
        }

        public int number_characters;

        /// <summary>
        /// Fills strike_results with num_stars entries of -1 and marks the player busy.
        /// number_characters caps the lines at four, matching the seats 0 to 3 handled in
        /// prepare_actor_game_character, so memberlist needs a seat for each of those indices. The
        /// lines are created here but not positioned; change_state_wait or change_state_minigame
        /// places them.
        /// </summary>
        public Game_FishingInfo(int player_index, List<int> memberlist, int num_stars, float speed, float dim_yellow_area, float dim_green_area) {
            this.player_index = player_index;
            this.memberlist = memberlist;
            for (int i = 0; i < num_stars; i++) {
                this.strike_results.Add(-1);
            }


            this.cursor_speed = speed;
            this.dim_yellow_area = dim_yellow_area;
            this.dim_green_area = dim_green_area;

            this.player.busy = true;

            number_characters = System.Math.Min(this.party.actors.Count, 4);
            this.fishingline_characters = new Game_Character[number_characters];
            for (int i = 0; i < number_characters; i++) {
                if (this.fishingline_characters[i] == null) {
                    this.fishingline_characters[i] = new Game_Character();
                }
            }
        }


        /// <summary>
        /// Both properties look up GameLogic by player_index on each access instead of keeping a
        /// reference.
        /// </summary>
        private Game_Player player { get { return GameLogic.players[player_index]; } }
        private Game_Party party { get { return GameLogic.parties[player_index]; } }

        /// <summary>
        /// Positions every line only when the leader's sprite, battle_actors[0], is found among the
        /// vehicle's sub-characters. Otherwise the call with -1 returns at once and the lines stay
        /// as they were.
        /// </summary>
        private void initialize_game_characters() {
            Game_Actor actor;

            actor = GameLogic.actors[this.party.battle_actors[0]];
            Game_BattleCharacter actor_character = actor.character;

            var vehicle = GameLogic.players[this.player_index].vehicle;
            int idx = vehicle.original_event.sub_characters.FindIndex(x => x.character_name == actor_character.character_name);
            if (idx == -1) {
                this.prepare_actor_game_character(-1);
            } else {
                for (int i = 0; i < number_characters; i++) {
                    if (this.fishingline_characters[i] == null) {
                        this.fishingline_characters[i] = new Game_Character();
                    }

                    this.prepare_actor_game_character(i);
                }
            }
        }

        /// <summary>
        /// Re-places every line without the leader check in initialize_game_characters. Each of the
        /// first number_characters battle actors must then have a matching sub-character on the
        /// vehicle event.
        /// </summary>
        public void prepare_game_characters() {
            for (int i = 0; i < number_characters; i++) {
                this.prepare_actor_game_character(i);
            }
        }
        /// <summary>
        /// Sets actor i's sub-character dir to 0 for the vehicle's current facing and makes line i
        /// transparent. It returns early when the first line's name is empty.
        /// </summary>
        public void internal_stop_fishing(int i) {
            var character = this.fishingline_characters.FirstOrDefault();
            if (character.character_name.Length <= 0) {
                return;
            }

            Game_Actor actor = GameLogic.actors[this.party.battle_actors[i]];
            Game_BattleCharacter actor_character = actor.character;

            var vehicle = GameLogic.players[this.player_index].vehicle;
            int idx = vehicle.original_event.sub_characters.FindIndex(x => x.character_name == actor_character.character_name);
            var sub_character = vehicle.original_event.sub_characters[idx];
            var player_sub_character = vehicle.original_event.sub_character_slots[idx];
            // The slot keeps one entry per facing. Vehicle event direction 2, 4, 6 or 8 maps to
            // entry 0, 1, 2 or 3 through direction / 2 - 1, so direction 6 uses entry 2.
            var sub_character_direction = player_sub_character.directions[(vehicle.original_event.direction / 2) - 1];
            sub_character_direction.dir = 0;
            // The changed entry is written back into the slot before the event updates.
            player_sub_character.directions[(vehicle.original_event.direction / 2) - 1] = sub_character_direction;
            vehicle.original_event.update();
            fishingline_characters[i].transparent = true;
        }
        private void prepare_actor_game_character(int i) {
            // Initialization after the event vehicle has been setup.
            if (i == -1) {
                return;
            }

            // i indexes battle_actors, memberlist and fishingline_characters together.
            Game_Actor actor = GameLogic.actors[this.party.battle_actors[i]];
            Game_BattleCharacter actor_character = actor.character;

            var vehicle = GameLogic.players[this.player_index].vehicle;
            Game_Character sub_character;
            Rpg.SubGraphic player_sub_character;
            int idx = vehicle.original_event.sub_characters.FindIndex(x => x.character_name == actor_character.character_name);
            sub_character = vehicle.original_event.sub_characters[idx];
            player_sub_character = vehicle.original_event.sub_character_slots[idx];
            var sub_character_direction = player_sub_character.directions[(vehicle.original_event.direction / 2) - 1];

            // Two seat tables, one for template 701 and one for all other vehicles. Each picks dir
            // from the seat in memberlist[i] and vehicle.direction. For example, template 701 with
            // seat 1 and vehicle direction 4 gives dir 4. A seat outside 0 to 3, or a direction
            // other than 2, 4, 6 or 8, leaves dir as it was read.
            if (vehicle.original_event.implementation.template_id == 701) {
                // boat mode.
                switch (memberlist[i]) {
                    case 0:
                        if (vehicle.direction == 6) {
                            sub_character_direction.dir = 2;
                        } else if (vehicle.direction == 4) {
                            sub_character_direction.dir = 3;
                        } else if (vehicle.direction == 2) {
                            sub_character_direction.dir = 3;
                        } else if (vehicle.direction == 8) {
                            sub_character_direction.dir = 2;
                        } break;
                    case 1:
                        if (vehicle.direction == 6) {
                            sub_character_direction.dir = 1;
                        } else if (vehicle.direction == 4) {
                            sub_character_direction.dir = 4;
                        } else if (vehicle.direction == 2) {
                            sub_character_direction.dir = 2;
                        } else if (vehicle.direction == 8) {
                            sub_character_direction.dir = 3;
                        } break;
                    case 2:
                        if (vehicle.direction == 6) {
                            sub_character_direction.dir = 4;
                        } else if (vehicle.direction == 4) {
                            sub_character_direction.dir = 1;
                        } else if (vehicle.direction == 2) {
                            sub_character_direction.dir = 3;
                        } else if (vehicle.direction == 8) {
                            sub_character_direction.dir = 2;
                        } break;
                    case 3:
                        if (vehicle.direction == 6) {
                            sub_character_direction.dir = 2;
                        } else if (vehicle.direction == 4) {
                            sub_character_direction.dir = 3;
                        } else if (vehicle.direction == 2) {
                            sub_character_direction.dir = 2;
                        } else if (vehicle.direction == 8) {
                            sub_character_direction.dir = 1;
                        } break;
                }
            } else {
                switch (memberlist[i]) {
                    case 0:
                        if (vehicle.direction == 6) {
                            sub_character_direction.dir = 2;
                        } else if (vehicle.direction == 4) {
                            sub_character_direction.dir = 3;
                        } else if (vehicle.direction == 2) {
                            sub_character_direction.dir = 4;
                        } else if (vehicle.direction == 8) {
                            sub_character_direction.dir = 1;
                        } break;
                    case 1:
                        if (vehicle.direction == 6) {
                            sub_character_direction.dir = 4;
                        } else if (vehicle.direction == 4) {
                            sub_character_direction.dir = 1;
                        } else if (vehicle.direction == 2) {
                            sub_character_direction.dir = 3;
                        } else if (vehicle.direction == 8) {
                            sub_character_direction.dir = 2;
                        } break;
                    case 2:
                        if (vehicle.direction == 6) {
                            sub_character_direction.dir = 1;
                        } else if (vehicle.direction == 4) {
                            sub_character_direction.dir = 4;
                        } else if (vehicle.direction == 2) {
                            sub_character_direction.dir = 2;
                        } else if (vehicle.direction == 8) {
                            sub_character_direction.dir = 3;
                        } break;
                    case 3:
                        if (vehicle.direction == 6) {
                            sub_character_direction.dir = 3;
                        } else if (vehicle.direction == 4) {
                            sub_character_direction.dir = 2;
                        } else if (vehicle.direction == 2) {
                            sub_character_direction.dir = 1;
                        } else if (vehicle.direction == 8) {
                            sub_character_direction.dir = 4;
                        } break;
                }
            }

            
            // Taken from the chosen dir so that the z and depth adjustment further down can use
            // it.
            bool hide_behind = sub_character_direction.dir == 1;
            player_sub_character.directions[(vehicle.original_event.direction / 2) - 1] = sub_character_direction;
            vehicle.original_event.update();


            // The line's sheet follows the sub-character's own facing after the update, so facing
            // 4 selects "$fishingline_4".
            int dir = sub_character.direction;
            var fishingline_character = this.fishingline_characters[i];
            fishingline_character.character_name = "$fishingline_" + dir.ToString();
            fishingline_character.character_index = 0;
            fishingline_character.move_speed = 1;
            fishingline_character.sprite_id = 0;
            fishingline_character.move_frequency = 1;
            fishingline_character.pattern = 0;
            fishingline_character.verticality = 1;
            fishingline_character.update();

            // Offsets are in tiles, with pixel amounts divided by 32. For sheet '4' with a
            // 56-pixel-wide frame, fx moves left by (56 - 24) / 32 = 1 tile and fy down by 8 / 32
            // = 0.25. Sheet '2' shifts right by 28 pixels, 0.875 tile. A name ending in any other
            // character gets no offset.
            float fx = sub_character.real_x;
            float fy = sub_character.real_y;
            int width = 0, height = 0;
            PELRILOR.Drawing.Sprite.GetCharacterSize(fishingline_character.character_name, out width, out height);
            switch (fishingline_character.character_name.LastOrDefault()) {
                case '2':
                    if (vehicle.direction == 2) {
                        fy += (height - 34) / 32f;
                    } else {

                        fy += (height - 42) / 32f;
                    }
                    fx += 32 * 0.875f / 32f;
                    break;
                case '4':
                    fx -= (width - 24) / 32f;
                    fy += 8 / 32f;
                    break;
                case '6':
                    fx += (width - 24) / 32f;
                    fy += 12 / 32f;
                    break;
                case '8':
                    // An upward line is lifted by its height plus 4 pixels for template 701, or
                    // plus 8 for other vehicles. It then moves left a full tile when the vehicle
                    // faces 6 and three quarters of a tile for the other three facings.
                    if (vehicle.original_event.implementation.template_id == 701) {
                        fy -= (height + 4) / 32f;
                    } else {
                        fy -= (height + 8) / 32f;
                    }

                    if (vehicle.direction == 6) {
                        fx -= 1;
                    }
                    else if (vehicle.direction == 4) {
                        fx -= 0.75f;
                    }
                    else if (vehicle.direction == 8) {
                        fx -= 0.75f;
                    }
                    else if (vehicle.direction == 2) {
                        fx -= 0.75f;
                    }
                    break;
            }

            int fz = sub_character.z;
            // A hide_behind line is drawn one z level higher and moved down by one tile depth.
            if (hide_behind) {
                fz++;
                fy += PELRILOR.Base.GraphicSettings.tileDepth / 32f;
            }
            fishingline_character.moveto_ns(fx, fy, fz);
            fishingline_character.update();
            // The pose depends on the state already set. Wait loops the four facings. Minigame
            // turns the chosen actor's line up (8) and the others left (4), with stepping
            // animation. Other states leave the line's route and facing as they were.
            switch (this.get_state) {
                case State.Wait:
                    fishingline_character.step_anime = false;
                    fishingline_character.direction = 2;
                    // The four branch poses are the four directions of the line's sheet, and the
                    // route repeats to loop through them.
                    Rpg.MoveRoute mr = new Rpg.MoveRoute(false, false,
                        new Rpg.MoveCommand(Rpg.MoveCommand.Code.TURN_DOWN, null),
                        new Rpg.MoveCommand(Rpg.MoveCommand.Code.WAIT, new object[]{wait_frames, 0}),
                        new Rpg.MoveCommand(Rpg.MoveCommand.Code.TURN_LEFT, null),
                        new Rpg.MoveCommand(Rpg.MoveCommand.Code.WAIT, new object[]{wait_frames, 0}),
                        new Rpg.MoveCommand(Rpg.MoveCommand.Code.TURN_UP, null),
                        new Rpg.MoveCommand(Rpg.MoveCommand.Code.WAIT, new object[]{wait_frames, 0}),
                        new Rpg.MoveCommand(Rpg.MoveCommand.Code.TURN_RIGHT, null),
                        new Rpg.MoveCommand(Rpg.MoveCommand.Code.WAIT, new object[]{wait_frames, 0})
                    );
                    mr.repeat = true;
                    // ReverseDigest runs only on commands that carry parameters, which here are
                    // the four WAIT commands.
                    foreach (var command in mr.list) {
                        if (command.parameters != null) command.ReverseDigest();
                    }
                    fishingline_character.force_move_route(mr);
                    break;
                case State.Minigame:
                    if (this.id_actor_fishing == actor.actor_id) {
                        fishingline_character.direction = 8;
                    }
                    else {
                        fishingline_character.direction = 4;
                    }
                    fishingline_character.step_anime = true;
                    break;
            }
        }

        /// <summary>
        /// Draws a uniform index from 0 to number_characters - 1 and stores the battle actor id at
        /// that index, so the choice always falls within the lines that exist.
        /// </summary>
        private void generate_random_actor_fishing() {
            System.Random rng = new System.Random();
            this.id_actor_fishing = GameLogic.players[this.player_index].party.battle_actors[rng.Next(number_characters)];
        }

        /// <summary>
        /// Resets the round: chosen actor, strike values, cursor and step. The state is set before
        /// initialize_game_characters so the lines get the Wait loop.
        /// </summary>
        public void change_state_wait() {
            this._state = State.Wait;
            PELRILOR.Rpg.Sound.play_SE("Audio/SE/Wind7", 80, 100);
            this.wait_afterchoose_actor_counter = max_wait_afterchoose_actor;
            this.id_actor_fishing = -1;
            for (int i = 0; i < strike_results.Count; i++) {
                this.strike_results[i] = -1;
            }
            this.cursor_minigame = 0;
            this.minigame_step = 0;
            initialize_game_characters();
        }

        /// <summary>
        /// The lines are re-placed after the state change so the chosen actor's line faces up and
        /// the others face left.
        /// </summary>
        public void change_state_minigame(int step) {
            this._state = State.Minigame;
            initialize_game_characters();
        }

        /// <summary>
        /// Picks random left edges in whole percents. Example with yellow 0.30 and green 0.10:
        /// phase 0 draws ly from 60 to 69, since its lower bound is max_wait_afterchoose_actor;
        /// other phases draw from 0 to 9. Yellow spans ly to ly + 30, and the green start is drawn
        /// from ly to ly + 19, so the 10-wide green ends inside yellow. Random.Next throws when its
        /// lower bound exceeds the upper, so yellow must be at most 0.40 and green no wider than
        /// yellow.
        /// </summary>
        public void generate_dim_cursor_minigame(int phase) {
            float pre_scale = this.dim_yellow_area * 100f;
            float pre_scale2 = this.dim_green_area * 100f;
            System.Random rng = new System.Random();
            int ly, ry;
            if (phase == 0) {
                // yellow_zone
                ly = rng.Next(max_wait_afterchoose_actor, 100 - (int)pre_scale);
            }
            else {
                ly = rng.Next(0, 40 - (int)pre_scale);
            }
            ry = ly + (int)pre_scale;
            int ref_zone = rng.Next(ly, ry - (int)pre_scale2);

            this.start_green_area = (float)ref_zone / 100;
            this.start_yellow_area = (float)ly / 100;
        }

        /// <summary>
        /// Turns back each seated actor's sub-character and hides every line, without changing the
        /// state.
        /// </summary>
        public void stop_fishing() {
            for (int i = 0; i < number_characters; i++) {
                this.internal_stop_fishing(i);
            }
        }

        public void change_state_stop() {
            this._state = State.Stopped;
        }
        public void change_state_endwait() {
            this._state = State.EndWait;
        }

        /// <summary>
        /// Plays a cue, restarts the post-choice counter and picks a random fishing actor; the
        /// lines are not re-placed here.
        /// </summary>
        public void change_state_chooseactor() {
            this._state = State.ChooseActor;
            PELRILOR.Rpg.Sound.play_SE("Audio/SE/Hit_Bush2", 80, 100);
            this.wait_afterchoose_actor_counter = max_wait_afterchoose_actor;
            this.generate_random_actor_fishing();
        }

        public void change_state_winlose() {
            this._state = State.WinLose;
        }
        public void change_state_minigamepause() {
            this._state = State.MinigamePause;
        }
    }
}
