/*
 * Keeps one player's ordered chain of followers: it moves them each frame, snaps them onto a given
 * tile, saves and loads their state, and arranges characters into formations around a map event.
 * update first advances a pending gather, then updates every follower. A gather lasts from the
 * gather() call until every visible follower reports gather. While it lasts, followers are stepped
 * whenever none is moving, and a frame counter makes them all jump at fixed intervals.
 * set_formation collects the characters and orders them. It then asks circle_position,
 * inline_position or queue_position for target tiles, each checked by controlla_cella, and
 * teleports each character to its tile. Indexing and enumeration go straight to data, so list
 * order is follow order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace PELRILOR.Game
{
    public class Game_Followers: IBinarizable, IEnumerable<Game_Follower>
    {
        public bool visible;
        public RList<Game_Follower> data;
        /// <summary>
        /// True from gather() until a frame where every visible follower reports gather. It is
        /// saved with the collection, so a gather in progress carries over a save and load.
        /// </summary>
        public bool _gathering;

        /// <summary>
        /// Owning player. It is set by the player constructor or by set_player, and stays null
        /// after the parameterless constructor or binary_read until set_player is called.
        /// </summary>
        private Game_Player player;

        internal bool chase = true;
        /// <summary>
        /// While true, synchronize does nothing. set_formation raises it around a player's
        /// teleport.
        /// </summary>
        public bool frozen;

        /// <summary>
        /// Frames since the last gather jump. The check in update is strictly greater, so with the
        /// default of 90 the jump fires on the 91st counted frame and the counter then restarts at
        /// 0.
        /// </summary>
        int gather_counter;
        private int max_gather_counter = 90;

        /// <summary>
        /// Leaves data and player null. Only the field initialisers run (chase true,
        /// max_gather_counter 90).
        /// </summary>
        public Game_Followers() { }

        /// <summary>
        /// Resolves the party through the owner's player_index, so player must be set before this
        /// is read.
        /// </summary>
        private Game_Party party { get { return GameLogic.parties[player.player_index]; } }


		public Game_Followers(Game_Player player)
		{
			// The initial visibility comes from the system option. The per-follower visible flags
			// filtered below are separate from this field.
			visible = DataBase.system.opt_followers;
			_gathering = false;
			this.player = player;
			data = new RList<Game_Follower>();
		}
		
		/// <summary>
		/// Same bounds as data: an index outside the list throws rather than returning null.
		/// </summary>
		internal Game_Follower this[int index] { get { return data[index]; } }

		/// <summary>
		/// The follower at index that has an actor, as a sequence of one; empty otherwise.
		/// </summary>
		internal IEnumerable<Game_Follower> get_follower(int index)
		{
			// ElementAtOrDefault returns null for a negative or too-large index, so a bad index
			// yields an empty sequence instead of throwing.
			var follower = data.ElementAtOrDefault(index);
			if (follower != null && follower.actor != null)
				yield return follower;
		}
		public void refresh()
		{
			foreach (var follower in this)
				follower.refresh();
		}
		
		public void update()
		{
			if (gathering)
			{
				// A new follow step is issued only when no visible follower is mid-move, so steps
				// do not pile up.
				if (!moving)
					move();
				// is_gather uses All, which is true on an empty set. With no visible followers,
				// the gather ends on the first update.
				if (is_gather)
					_gathering = false;
				else
				{
					gather_counter++;
					// Followers that are still not gathered after the interval jump, presumably to
					// reach their spot in one move; the counter resets so the next jump needs
					// another full interval.
					if (gather_counter > max_gather_counter)
					{
						gather_counter = 0;
						foreach (Game_Follower follower in this)
							follower.gather_jump();
					}
				}
			}
            
            // This runs every frame whether or not a gather is in progress.
            foreach (var follwer in this)
                follwer.update();
		}
		
		public void move()
		{
			// The loop walks from the tail to the head. Each follower therefore takes its step
			// before the character it follows moves in this pass.
			foreach (Game_Follower follower in this.Reverse())
				follower.follow_preceding_character();
		}
		
		/// <summary>
		/// Places all followers on one tile with one facing, stacked on each other. The bush depth
		/// is refreshed after the move so it matches the new tile.
		/// </summary>
		public void synchronize(float x, float y, int z, int d)
		{
			if (!this.frozen)
			{
				foreach (Game_Follower follower in this)
				{
					follower.moveto(x, y, z);
					follower.update_bush_depth();
					follower.sett_direction(d);
				}
			}
		}
		public void gather()
		{
			// The counter resets so that the first jump comes a full interval after the gather
			// starts.
			gather_counter = 0;
			_gathering = true;
		}

        internal bool gathering { get { return _gathering; } }
		/// <summary>
		/// Filters by each follower's own visible flag. moving, is_gather and collide consider only
		/// these, so hidden followers never block a tile or delay a gather.
		/// </summary>
		internal IEnumerable<Game_Follower> visible_followers { get { return data.Where(follower => follower.visible); } }
		internal bool moving { get { return visible_followers.Any(follower => follower.moving); } }
		internal bool is_gather { get { return visible_followers.All(follower => follower.gather); } }
		internal bool collide(int x, int y, int z)
		{
			return visible_followers.Any(follower => follower.pos(x, y, z));
		}

		#region IBinarizable implementation

		/// <summary>
		/// Write the specified BinaryWriter.
		/// </summary>
		/// <param name="bw">Bw.</param>
		public void binary_write(System.IO.BinaryWriter bw)
		{
			// The write order must match binary_read exactly: visible, data, then _gathering. The
			// owning player is not written and has to be restored with set_player.
			bw.Write(visible);
			bw.Write(data);
			bw.Write(_gathering);
		}
		
		/// <summary>
		/// Read the specified BinaryReader.
		/// </summary>
		/// <param name="br">Br.</param>
		public void binary_read(System.IO.BinaryReader br)
		{
			visible = br.ReadBoolean();

			data = br.ReadRListB<Game_Follower>();

			_gathering = br.ReadBoolean();

		}
		#endregion
		#region Codici sparsi riguardanti il cerchio degli Followeres

		/// <summary>
		/// Dispone i personaggi in formazione attorno al bersaglio.
		/// </summary>
		/// <param name="filter">filtro.</param>
		/// <param name="mode"></param>
		/// <param name="orientation"></param>
		/// <param name="actor_id_1">Id dell'eroe in prima posizione.</param>
		/// <param name="off_x">Off x.</param>
		/// <param name="off_y">Off y.</param>
		/// <param name="distance">istanza tra un pg e il pg di riferimento.</param>
		/// <param name="simmetrico">If set to <c>true</c> simmetrico.</param>
		/// <param name="add_player">Maschera per ciascun giocatore</param>
		/// <param name="event_id">Id evento di riferimento</param>
		public void set_formation(int filter, int mode, int orientation, int actor_id_1, int actor_id_2, int off_x, int off_y, int distance,
			bool include_player, bool simmetrico, bool[] add_player, int event_id)
		{
			// The target is the first event the filter returns for this player. A null or empty
			// result aborts with nothing moved.
			var target_s = GameLogic.map.filter_events(this.player, event_id, DataBase.filters[filter]);
			if (target_s == null)
				return;
			var target = target_s.FirstOrDefault();
			if (target == null)
				return;

			Dictionary<Game_Character, Vector2> target_positions = new Dictionary<Game_Character, Vector2>();



			// Candidates, in order: this player when include_player is set, this player's
			// followers that have an actor and a non-empty character_name, then every other player
			// flagged in add_player together with their qualifying followers. Duplicates are
			// skipped.
			List<Game_Character> target_formation = new List<Game_Character>();

			if (include_player)
				target_formation.Add(player);

			foreach (var item in this.data)
			{
				if (item.actor != null && (!string.IsNullOrEmpty(item.character_name)))
				{
					target_formation.Add(item);
				}
			}

			// Se il player deve essere considerato devo andare ad aggiungere i dati del player in target_formation
			for (int i = 0; i < GameLogic.players.Length; i++)
			{
				// add_player is indexed by player slot, so it needs at least
				// GameLogic.players.Length entries. The owner's own slot is skipped by the check
				// below, so only include_player decides whether the owner takes part.
				if (add_player[i])
				{
					Game_Player pl = GameLogic.players[i];
					if (pl != this.player)
					{
						if (!target_formation.Contains(pl))
							target_formation.Add(pl);

						foreach (var item in pl.followers)
						{
							if (item.actor != null && (!string.IsNullOrEmpty(item.character_name)))
							{
								if (!target_formation.Contains(item))
									target_formation.Add(item);
							}
						}
					}
				}
			}

			// il target deve guardare lo scontro
			if (target_formation.Contains(target))
				target_formation.Remove(target);

			// The target never takes a slot. If removing it leaves no one to place, nothing moves.
			if (target_formation.Count == 0)
				return;


			// Orientation 0 to 3 picks one fixed facing for everyone. Any other value gives -1,
			// which leaves facings alone, except in the circle modes, where each slot gets its own
			// facing.
			int direction = this.translate_actors_orientation(orientation);


			// Characters matching these actor ids are added to the dictionary first, so they come
			// first when it is enumerated and take the first slots. An id of 0 is ignored, and an
			// id matching a character already taken by the first id finds nothing.
			int[] actors = new int[] { actor_id_1, actor_id_2 };
			foreach (var id in actors)
			{
				if (id != 0)
				{
					Game_Character character = target_formation.FirstOrDefault(x => ((x as Game_Player)?.actor?.id ?? (x as Game_Follower)?.actor?.id) == id);
					if (character != null)
					{
						target_formation.Remove(character);
						// Each entry starts at the character's current tile. The placement helpers
						// copy these values, restore them on a reset and leave them unchanged when
						// a character gets no slot.
						target_positions.Add(character, new Vector2(character.x, character.y));
					}
				}
			}

			foreach (var item in target_formation)
			{
				target_positions.Add(item, new Vector2(item.x, item.y));
			}



			switch (mode)
			{
				// Mode 0 only starts a gather. The positions stay the current tiles, so the loop
				// below teleports each character onto the tile it already stands on and applies
				// the fixed facing.
				case 0:
					this.gather();
					break;
				case 1:
				case 2:
					Dictionary<Game_Character, Vector2> new_target_positions = new Dictionary<Game_Character, Vector2>();
					// Mode 2 is mode 1 with the order reversed, so the last candidate takes the
					// first circle slot.
					if (mode == 2)
					{
						foreach (var item in target_positions.Reverse())
						{
							new_target_positions.Add(item.Key, item.Value);
						}
					}
					else
					{
						new_target_positions = target_positions;
					}
					target_positions = this.circle_position(new_target_positions, target, off_x, off_y, distance);
					break;
				case 3:
				case 4:
					// Modes 3 and 4 select the row placement with a different follower_dx flag.
					// Modes 5 and 6 select the column placement with a different follower_down
					// flag.
					var follower_dx = mode == 3;
					target_positions = this.inline_position(target_positions, target, off_x, off_y, distance, follower_dx, simmetrico, include_player);
					break;
				case 5:
				case 6:
					var follower_down = mode == 5;
					target_positions = this.queue_position(target_positions, target, off_x, off_y, distance, follower_down, simmetrico);
					break;
				// An unknown mode aborts before anyone is moved.
				default:
					return;
			}

			// In the circle modes with a free orientation, each successive character gets
			// set_cerchio_direction(0), (1), (2) and so on. The fifth and later characters get the
			// same facing as the first.
			var direction_inc = 0;
			var orientation_free = direction == -1;


			foreach (var idpos in target_positions)
			{
				if (((mode == 1) || (mode == 2)) & orientation_free)
				{
					direction = this.set_cerchio_direction(direction_inc);
					direction_inc++;
				}

				// Height is taken for the destination cell at the moving character's own z. A
				// helper that gave up returns an empty dictionary, and then this loop moves no
				// one.
				int height = GameLogic.map.map.calc_land_height((int)idpos.Value.X, (int)idpos.Value.Y, idpos.Key.z);
				if (idpos.Key is Game_Player)
				{
					Game_Player pl = GameLogic.players.Where(x => (x == (idpos.Key as Game_Player))).FirstOrDefault();
					// While the player is teleported, frozen is raised so that any synchronize
					// call reached through the move leaves that player's followers where they are.
					// It is lowered again afterwards.
					pl.followers.frozen = true;
					pl.moveto_nsnoCenter(idpos.Value.X, idpos.Value.Y, height);
					if (direction != -1)
						pl.sett_direction(direction);
					pl.followers.frozen = false;
				}
				else
				{
					// The owning player is found by membership, because the dictionary may hold
					// followers of other players. If the follower cannot be found, the remaining
					// placements are abandoned.
					Game_Player pl = GameLogic.players.Where(x => x.followers.Contains(idpos.Key)).FirstOrDefault();
					Game_Follower fol = pl.followers.Where(x => x == idpos.Key).FirstOrDefault();
					if (fol == null)
						return;

					fol.moveto(idpos.Value.X, idpos.Value.Y, height);
					// Queued waypoints are dropped after the teleport, so they do not pull the
					// follower back toward its old trail.
					fol.clear_waypoints();
					if (direction != -1)
						fol.sett_direction(direction);
				}
			}
		}


		/// <summary>
		/// Translates the actors orientation.
		/// </summary>
		/// <returns>The actors orientation.</returns>
		/// <param name="orientation_indx">Orientation indx.</param>
		private int translate_actors_orientation(int orientation_indx)
		{
			// These are fixed lookup values. Anything outside 0 to 3 returns -1, which callers
			// treat as keeping the current facing.
			switch (orientation_indx)
			{
				case 0:
					return 8;
				case 1:
					return 2;
				case 2:
					return 4;
				case 3:
					return 6;
				default:
					return -1;
			}
		}

		private int set_cerchio_direction(int direction_inc)
		{
			// The slot index picks a facing. Indices above 3 fall back to the same facing as slot
			// 0.
			switch (direction_inc)
			{
				case 0:
					return 2;
				case 1:
					return 8;
				case 2:
					return 4;
				case 3:
					return 6;
				default:
					return 2;
			}
		}

		public void setXY_instant(Game_Follower fol, float x, float y, int z, int face_direction)
		{
		}

		/// <summary>
		/// For each actor id it first tries to shift that character one column sideways (right when
		/// direction_dx is true). If that cell is blocked, it looks for another character not yet
		/// handled whose sideways cell is free. The first character then takes that character's
		/// shifted position, and the other takes the first character's old tile. The changes are
		/// written back into the input dictionary, which is also returned.
		/// </summary>
		private Dictionary<Game_Character, Vector2> move_queue_forward(Dictionary<Game_Character, Vector2> new_gameChar_pos,
			 List<int> actor_ids_to_move_forward, bool direction_dx, bool evaluate_eventi)
		{


			Dictionary<Game_Character, Vector2> temp_new_gameChar_pos = new Dictionary<Game_Character, Vector2>();

			Dictionary<Game_Character, Vector2> src_tg_characters = new_gameChar_pos;
			List<Game_Character> target_characters_added = new List<Game_Character>();


			// Ciclo è drivato sull'id e non sugli oggetti. A questo punto quello che dovrei testare è se l'elemento è già stato aggiunto oppure no!!!!!!
			foreach (var actor_id in actor_ids_to_move_forward)
			{
				foreach (var actorPos in src_tg_characters)
				{

					int temp_actor_id = -1;

					if (actorPos.Key is Game_Player)
					{
						temp_actor_id = this.player.actor.id;
					}
					else if (actorPos.Key is Game_Follower)
					{
						temp_actor_id = (actorPos.Key as Game_Follower).actor.id;
					}

					if (temp_actor_id == actor_id)
					{
						Game_Character targ_char = actorPos.Key;

						if (controlla_cella(targ_char, src_tg_characters[targ_char].X, src_tg_characters[targ_char].Y, targ_char, evaluate_eventi, direction_dx ? 1 : -1))
						{
							if (temp_new_gameChar_pos.ContainsKey(targ_char))
								temp_new_gameChar_pos[targ_char] = new Vector2(src_tg_characters[targ_char].X + (direction_dx ? 1 : -1), src_tg_characters[targ_char].Y);
							else
								temp_new_gameChar_pos.Add(targ_char, new Vector2(src_tg_characters[targ_char].X + (direction_dx ? 1 : -1), src_tg_characters[targ_char].Y));

							if (target_characters_added.Contains(targ_char))
								break;
							target_characters_added.Add(targ_char);
							break;
						}

						foreach (var src_tg_char in src_tg_characters)
						{
							if (!target_characters_added.Contains(src_tg_char.Key) && targ_char != src_tg_char.Key)
							{
								if (controlla_cella(src_tg_char.Key, src_tg_characters[src_tg_char.Key].X, src_tg_characters[src_tg_char.Key].Y, src_tg_char.Key,
							  evaluate_eventi, direction_dx ? 1 : -1))
								{
									var temp_char_pos = new Vector2(src_tg_characters[targ_char].X, src_tg_characters[targ_char].Y);

									if (temp_new_gameChar_pos.ContainsKey(targ_char))
										temp_new_gameChar_pos[targ_char] = new Vector2(src_tg_characters[src_tg_char.Key].X + (direction_dx ? 1 : -1), src_tg_characters[src_tg_char.Key].Y);
									else
										temp_new_gameChar_pos.Add(targ_char, new Vector2(src_tg_characters[src_tg_char.Key].X + (direction_dx ? 1 : -1), src_tg_characters[src_tg_char.Key].Y));


									if (temp_new_gameChar_pos.ContainsKey(src_tg_char.Key))
										temp_new_gameChar_pos[src_tg_char.Key] = temp_char_pos;
									else
										temp_new_gameChar_pos.Add(src_tg_char.Key, temp_char_pos);


									if (!target_characters_added.Contains(targ_char))
									{
										target_characters_added.Add(targ_char);
									}
									if (target_characters_added.Contains(src_tg_char.Key))
										break;
									target_characters_added.Add(src_tg_char.Key);
									break;
								}
							}
						}
					}

				}
			}

			foreach (var item in temp_new_gameChar_pos)
			{
				src_tg_characters[item.Key] = item.Value;
			}

			return src_tg_characters;


		}


		private Dictionary<Game_Character, Vector2> queue_position(Dictionary<Game_Character, Vector2> elem_to_place,
			Game_Character target, int off_x, int off_y, int distance, bool follower_down, bool simmetrico)
		{
			// Scans column by column, moving away from the target. In each column it looks for
			// consecutive free rows for every character. The first four columns from x_start also
			// reject cells occupied by characters; after that, the scan returns to x_start and
			// checks only the map.
			int eval_range = 4;

			float x_start = target.x + off_x;
			float y_start = target.y + off_y;

			Dictionary<Game_Character, Vector2> new_positions = new Dictionary<Game_Character, Vector2>();
			foreach (var item in elem_to_place)
			{
				new_positions.Add(item.Key, item.Value);
			}



			bool cond = true;
			bool indx_founded = true;
			int temp_x = (int)x_start;
			// Example: target.x = 10 with off_x = -2 gives x_start = 8. target_sx is then true, so
			// the columns tried are 8, 7, 6, 5 with collision checks, then 8, 7, 6 and onward
			// without them.
			bool target_sx = target.x > x_start;
			bool evaluate_char = true;
			int stop_loop_counter = 0;
			do
			{
				indx_founded = false;
				int i = 0;

				if (evaluate_char)
				{
					if (target_sx)
					{
						cond = temp_x > (x_start - eval_range);
					}
					else
						cond = temp_x < (x_start + eval_range);
				}

				if (cond == false)
				{
					// cond is never recomputed once evaluate_char is false. Every later column
					// therefore skips character collisions.
					if (evaluate_char)
					{
						evaluate_char = false;
						temp_x = (int)x_start;
					}
				}

				int simme = 0;

				if (simmetrico)
				{
					// When the layout is symmetric, the column starts simme rows before y_start so
					// the group straddles the target, and the target's own row is skipped.
					// Example: 5 characters and y_start 10 give simme 2, so rows 8 to 14 are
					// tried.
					simme = elem_to_place.Count() / 2;
					if (simme == 0)
						simme++;
				}

				if (follower_down)
				{
					for (int temp_y = (int)y_start - simme; temp_y <= y_start + Math.Max(0, elem_to_place.Count() - 1); temp_y++)
					{
						if (simmetrico && (temp_y == target.y))
							continue;

						// The i-th character in dictionary order takes the next acceptable row.
						// Once all are placed, the column is accepted.
						Game_Character elem = new_positions.ElementAt(i).Key;
						bool condition = controlla_cella(target, temp_x, temp_y, elem, cond);
						if (condition)
						{
							new_positions[elem] = new Vector2(temp_x, temp_y);
							i++;
							if (i < new_positions.Count())
								continue;

							indx_founded = true;
							break;
						}
						else
						{
							// One blocked cell cancels the whole partial column: positions are
							// restored and i restarts at 0. A column succeeds only if the
							// remaining rows hold an unbroken run long enough for every character.
							new_positions.Clear();
							foreach (var item in elem_to_place)
							{
								new_positions.Add(item.Key, item.Value);
							}
							i = 0;

                            ++stop_loop_counter;
						}
					}
				}
				else
				{
					for (int temp_y = (int)y_start + simme; temp_y >= y_start - Math.Max(0, elem_to_place.Count() - 1); temp_y--)
					{
						if (simmetrico && (temp_y == target.y))
							continue;

						var elem = new_positions.ElementAt(i).Key;
						bool condition = controlla_cella(target, temp_x, temp_y, elem, cond);
						if (condition)
						{
							new_positions[elem] = new Vector2(temp_x, temp_y);
							i++;
							if (i < new_positions.Count())
								continue;

							indx_founded = true;
							break;
						}
						else
						{
							new_positions.Clear();
							foreach (var item in elem_to_place)
							{
								new_positions.Add(item.Key, item.Value);
							}
							i = 0;

                            ++stop_loop_counter;
                        }
					}
				}

				if (target_sx)
					temp_x = temp_x - 1;
				else
					temp_x = temp_x + 1;

                // After 1000 blocked cells in total, the search gives up and returns an empty
                // dictionary, so set_formation moves nobody.
                if (stop_loop_counter >= 1000)
                    return new Dictionary<Game_Character, Vector2>();

            } while (!indx_founded);

			// The symmetric case then reorders the result so the leading characters stand in the
			// middle.
			if (simmetrico)
				new_positions = ordina_posizioni(new_positions);

			return new_positions;
		}


		/// <summary>
		/// This is the vertical counterpart of move_queue_forward. Each listed actor either shifts
		/// one row, if the cell is free, or trades places with the first unhandled character whose
		/// vertical neighbour cell is free. The merged result is written back into the input
		/// dictionary.
		/// </summary>
		private Dictionary<Game_Character, Vector2> move_forward(Dictionary<Game_Character, Vector2> new_gameChar_pos,
			 List<int> actor_ids_to_move_forward, bool evaluate_eventi, bool direction_down)
		{
			Dictionary<Game_Character, Vector2> temp_new_gameChar_pos = new Dictionary<Game_Character, Vector2>();

			Dictionary<Game_Character, Vector2> src_tg_characters = new_gameChar_pos;
			List<Game_Character> target_characters_added = new List<Game_Character>();


			foreach (var actor_id in actor_ids_to_move_forward)
			{
				foreach (var actorPos in src_tg_characters)
				{
					int temp_actor_id = -1;
					if (actorPos.Key is Game_Player)
					{
						temp_actor_id = (actorPos.Key as Game_Player).actor.id;
					}
					else if (actorPos.Key is Game_Follower)
					{
						temp_actor_id = (actorPos.Key as Game_Follower).actor.id;
					}

					if (temp_actor_id == actor_id)
					{
						Game_Character targ_char = actorPos.Key;

						if (controlla_cella(targ_char, src_tg_characters[targ_char].X, src_tg_characters[targ_char].Y, targ_char, evaluate_eventi,
					0, !direction_down ? 1 : -1)) // 0 indica nessuno spostamento in orizzontale
						{
							if (temp_new_gameChar_pos.ContainsKey(targ_char))
								temp_new_gameChar_pos[targ_char] = new Vector2(src_tg_characters[targ_char].X, src_tg_characters[targ_char].Y - (!direction_down ? 1 : -1));
							else
								temp_new_gameChar_pos.Add(targ_char, new Vector2(src_tg_characters[targ_char].X, src_tg_characters[targ_char].Y - (!direction_down ? 1 : -1)));


							if (target_characters_added.Contains(targ_char))
								break;
							target_characters_added.Add(targ_char);
							break;
						}

						foreach (var src_tg_char in src_tg_characters)
						{
							if (!target_characters_added.Contains(src_tg_char.Key) && targ_char != src_tg_char.Key)
							{
								if (controlla_cella(src_tg_char.Key, src_tg_characters[src_tg_char.Key].X, src_tg_characters[src_tg_char.Key].Y, src_tg_char.Key,
							 evaluate_eventi, 0, !direction_down ? 1 : -1))
								{
									var temp_char_pos = new Vector2(src_tg_characters[targ_char].X, src_tg_characters[targ_char].Y);

									if (temp_new_gameChar_pos.ContainsKey(actorPos.Key))
										temp_new_gameChar_pos[actorPos.Key] = new Vector2(src_tg_characters[src_tg_char.Key].X, src_tg_characters[src_tg_char.Key].Y - (!direction_down ? 1 : -1));
									else
										temp_new_gameChar_pos.Add(targ_char, new Vector2(src_tg_characters[src_tg_char.Key].X, src_tg_characters[src_tg_char.Key].Y - (!direction_down ? 1 : -1)));



									if (temp_new_gameChar_pos.ContainsKey(src_tg_char.Key))
										temp_new_gameChar_pos[src_tg_char.Key] = temp_char_pos;
									else
										temp_new_gameChar_pos.Add(src_tg_char.Key, temp_char_pos);


									if (!target_characters_added.Contains(targ_char))
									{
										target_characters_added.Add(targ_char);
									}
									if (target_characters_added.Contains(src_tg_char.Key))
										break;
									target_characters_added.Add(src_tg_char.Key);
									break;
								}
							}
						}
					}
				}
			}

			foreach (var item in temp_new_gameChar_pos)
			{
				src_tg_characters[item.Key] = item.Value;
			}

			return src_tg_characters;


		}

		private Dictionary<Game_Character, Vector2> inline_position(Dictionary<Game_Character, Vector2> elem_to_place,
			Game_Character target, int off_x, int off_y, int distance, bool follower_dx, bool simmetrico, bool include_player)
		{
			// This is the row-based counterpart of queue_position. It scans row by row, moving
			// away from the target, and checks character collisions in the first four rows. It
			// then restarts at y_start and checks only the map.
			int eval_range = 4;

			float x_start = target.x + off_x;
			float y_start = target.y + off_y;


			Dictionary<Game_Character, Vector2> new_positions = new Dictionary<Game_Character, Vector2>();

			foreach (var item in elem_to_place)
			{
				new_positions.Add(item.Key, item.Value);
			}

			// With include_player, the owner is added at its current tile if it is not already
			// present, so the owner also gets a slot in the row.
			if (include_player && !new_positions.ContainsKey(player))
			{
				new_positions.Add(player, new Vector2(player.x, player.y));
			}


			bool cond = true;
			bool indx_founded = true;
			int temp_y = (int)y_start;
			bool target_up = target.y > y_start;
			bool evaluate_char = true;
			int stop_loop_counter = 0;
			do
			{
				indx_founded = false;
				int i = 0;

				if (evaluate_char)
				{
					if (target_up == true)
						cond = temp_y > (y_start - eval_range);
					else
						cond = temp_y < (y_start + eval_range);
				}


				if (cond == false)
				{
					if (evaluate_char)
					{
						evaluate_char = false;
						temp_y = (int)y_start;
					}
				}

				int simme = 0;

				if (simmetrico)
				{
					simme = elem_to_place.Count() / 2;
					if (simme == 0)
						simme++;
				}

				if (follower_dx)
				{

					int start = (int)x_start - simme;
					// Example for the right-hand direction: x_start 6, three characters and
					// symmetric gives simme 1. Columns 5 to 8 are tried, skipping the target's
					// column.
					for (int temp_x = start; temp_x <= (x_start + Math.Max(0, elem_to_place.Count() - 1)); temp_x++)
					{
						if (simmetrico && (temp_x == target.x))
							continue;

						var elem = new_positions.ElementAt(i).Key;
						bool condition = controlla_cella(target, temp_x, temp_y, elem, cond);
						if (condition)
						{
							new_positions[elem] = new Vector2(temp_x, temp_y);
							i++;
							if (i < new_positions.Count())
								continue;

							indx_founded = true;
							break;
						}
						else
						{
							new_positions.Clear();
							foreach (var item in elem_to_place)
							{
								new_positions.Add(item.Key, item.Value);
							}
							i = 0;

                            ++stop_loop_counter;
                        }
					}
				}
				else
				{

					int start = (int)x_start + simme;
					// The leftward scan starts simme columns right of x_start and runs Count + 1
					// columns to the left.
					for (int temp_x = start; temp_x >= start - elem_to_place.Count(); temp_x--)
					{
						if (simmetrico && (temp_x == target.x))
							continue;

						var elem = new_positions.ElementAt(i).Key;
						bool condition = controlla_cella(target, temp_x, temp_y, elem, cond);
						if (condition)
						{
							new_positions[elem] = new Vector2(temp_x, temp_y);
							i++;
							if (i < new_positions.Count())
								continue;

							indx_founded = true;
							break;
						}
						else
						{
							new_positions.Clear();
							foreach (var item in elem_to_place)
							{
								new_positions.Add(item.Key, item.Value);
							}
							i = 0;

                            ++stop_loop_counter;
                        }
					}
				}

				if (target_up)
					temp_y = temp_y - 1;
				else
					temp_y = temp_y + 1;

				// The search stops with an empty result once the next row would lie within one row
				// of the top or bottom map edge.
				if (temp_y <= 1 || temp_y >= GameLogic.map.height - 1)
					return new Dictionary<Game_Character, Vector2>();

                if (stop_loop_counter >= 1000)
                    return new Dictionary<Game_Character, Vector2>();

            } while (!indx_founded);

			if (simmetrico)
				new_positions = ordina_posizioni(new_positions);

			return new_positions;
		}

		/// <summary>
		/// Sets the player.
		/// </summary>
		/// <param name="game_Player">Game player.</param>
		internal void set_player(Game_Player game_Player)
		{
			// Repoints the followers as well as the collection, for example after binary_read,
			// which does not restore the player.
			player = game_Player;
			foreach (var item in data)
			{
				item.player = game_Player;
			}
		}

		private Dictionary<Game_Character, Vector2> ordina_posizioni(Dictionary<Game_Character, Vector2> temp_el_to_place)
		{
			// Works on a copy and assigns new tiles by slot. The first character takes the middle
			// slot at index (n-1)/2, the second the slot just after it, the third slot 0, and the
			// rest keep their own. Example: with 3 characters, the first takes slot 1, the second
			// slot 2 and the third slot 0.
			Dictionary<Game_Character, Vector2> temp = temp_el_to_place.ToDictionary(k => k.Key, k => k.Value);

			Dictionary<Game_Character, Vector2> ordered_positions = new Dictionary<Game_Character, Vector2>();

			int i = 0;
			foreach (var item in temp)
			{
				if (i == 0)
				{
					ordered_positions.Add(item.Key, temp.ElementAt((temp.Count - 1) / 2).Value);
				}
				else if (i == 1)
				{
					ordered_positions.Add(item.Key, temp.ElementAt(((temp.Count - 1) / 2) + 1).Value);
				}
				else if (i == 2)
				{
					ordered_positions.Add(item.Key, temp.ElementAt(0).Value);
				}
				else
				{
					ordered_positions.Add(item.Key, item.Value);
				}
				i++;
			}
			return ordered_positions;
		}

		/// <summary>
		/// Up to five slots, in order: distance above the target, below, to the right, to the left,
		/// and diagonally up-right, all from target plus offset. A character past the fifth matches
		/// no case and keeps its current tile.
		/// </summary>
		private Dictionary<Game_Character, Vector2> circle_position(Dictionary<Game_Character, Vector2> elem_to_place, Game_Character target, int off_x, int off_y, int distance)
		{
			int eval_range = 2;

			int i = 0;
			Dictionary<Game_Character, Vector2> new_positions = new Dictionary<Game_Character, Vector2>();
			foreach (var item in elem_to_place)
			{
				new_positions.Add(item.Key, item.Value);
			}

			foreach (var elem in elem_to_place)
			{
				var start_point_x = target.x + off_x;
				var start_point_y = target.y + off_y;

				var offset_x = 0f;
				var offset_y = 0f;

				// When the straight cell and its side cells are all rejected, the search steps
				// further out from the target by half of PX.Tile.
				float half_tile = PX.Tile / 2f;

				switch (i)
				{
					case 0:
						start_point_y = start_point_y - distance;
						offset_y = -half_tile;
						break;
					case 1:
						start_point_y = start_point_y + distance;
						offset_y = half_tile;
						break;
					case 2:
						start_point_x = start_point_x + distance;
						offset_x = half_tile;
						break;
					case 3:
						start_point_x = start_point_x - distance;
						offset_x = -half_tile;
						break;
					case 4:
						start_point_y = start_point_y - distance;
						start_point_x = start_point_x + distance;
						offset_y = -half_tile;
						break;
				}


				float temp_x = start_point_x;
				float temp_y = start_point_y;
				bool founded = false;
				int indx = 0;
				bool eval_range_condition;

				eval_range_condition = false;

				founded = false;
				switch (i)
				{
					case 0:
					case 1:
					case 4:
						do
						{
							if (i == 0 || i == 4)
								eval_range_condition = temp_y < start_point_y + eval_range;
							else if (i == 1)
								eval_range_condition = temp_y > start_point_y - eval_range;

							// The straight-out cell is tried first. If it fails, the cells within
							// distance-1 on either side along the same row are tried before
							// stepping out. With distance 1 that side range holds only the skipped
							// centre cell.
							bool valido = controlla_cella(target, start_point_x, temp_y, elem.Key, eval_range_condition);

							if (valido)
							{
								new_positions[elem.Key] = new Vector2(start_point_x, temp_y);
								founded = true;
								break;
							}
							else
							{
								for (var k = start_point_x - (distance - 1); k <= start_point_x + (distance - 1); k++)
								{
									if (k != start_point_x)
									{
										valido = controlla_cella(target, k, temp_y, elem.Key, eval_range_condition);

										if (valido)
										{
											new_positions[elem.Key] = new Vector2(k, temp_y);
											founded = true;
											break;
										}
									}
								}
							}

							temp_y = temp_y + offset_y;
							indx++;

							// After 1000 steps for one slot, the search gives up, and the whole
							// formation result is empty, not just this character's slot.
							if (indx >= 1000)
								return new Dictionary<Game_Character, Vector2>();

						} while (!founded);
						break;
					case 2:
					case 3:

						do
						{
							if (i == 2)
								eval_range_condition = temp_x < start_point_x + eval_range;
							else if (i == 3)
								eval_range_condition = temp_x > start_point_x - eval_range;

							founded = false;
							// This is the horizontal case of the same search: the straight cell
							// first, then cells within distance-1 above and below it in the same
							// column.
							bool valido = controlla_cella(target, temp_x, start_point_y, elem.Key, eval_range_condition);

							if (valido)
							{
								new_positions[elem.Key] = new Vector2(temp_x, start_point_y);
								founded = true;
								break;
							}
							else
							{
								for (var k = start_point_y - (distance - 1); k <= start_point_y + (distance - 1); k++)
								{
									if (k != start_point_y)
									{
										valido = controlla_cella(target, temp_x, k, elem.Key, eval_range_condition);

										if (valido)
										{
											new_positions[elem.Key] = new Vector2(temp_x, k);
											founded = true;
											break;
										}
									}
								}
							}

							temp_x = temp_x + offset_x;
							indx++;

							if (indx >= 1000)
								return new Dictionary<Game_Character, Vector2>();

						} while (!founded);
						break;
				}

				i++;

			}
			return new_positions;
		}


		private bool controlla_cella(Game_Character target, float t_x, float t_y, Game_Character char_to_move, bool ev_eval, int spostamento_x = 0, int spostamento_y = 0)
		{
			// The cell is the truncated coordinate plus the optional shift. Validity and height
			// are always checked at the target's z, not the mover's.
			var posx = (int)t_x + spostamento_x;
			var posy = (int)t_y + spostamento_y;

			if (!GameLogic.map.map.valid(posx, posy, target.z))
				return false;

			int height = GameLogic.map.map.calc_land_height(posx, posy, target.z);

			if (ev_eval)
			{
				// Calcolo la posizione in pixel
				float temp_pix_x = (t_x + spostamento_x) * PX.Pixel;
				float temp_pix_y = (t_y + spostamento_y) * PX.Pixel;


				Game_Character char_coll = char_to_move.collision_character(temp_pix_x, temp_pix_y, height, 0);
				if (char_coll != null)
					return false;
			}

			// Cells in the outer band are rejected. Example: with width 20, posx must lie between
			// 2 and 18.
			if ((posx <= 1 || posx > GameLogic.map.width - 2) || (posy <= 1 || posy > GameLogic.map.height - 2))
				return false;


			return true;
		}
		#endregion

		#region Membri di IEnumerable<Game_Follower>

		public IEnumerator<Game_Follower> GetEnumerator()
		{
			// Enumerates data directly, so foreach over the collection visits followers from head
			// to tail.
			return data.GetEnumerator();
		}

		#endregion

		#region Membri di IEnumerable

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return data.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Sets the follow distance.
		/// </summary>
		/// <param name="v">V.</param>
		internal void set_follow_distance(float v)
		{
			// Only the first follower's allowed_distance is set.
			var f = data[0];
			if (f != null)
			{
				f.allowed_distance = v;
			}
		}

		/// <summary>
		/// Clears the waypoints.
		/// </summary>
		internal void clear_waypoints()
		{
			foreach (var item in data)
			{
				// The null-conditional call skips null entries in data.
				item?.clear_waypoints();
			}
		}

		/// <summary>
		/// Adds a follower behind the last one.
		/// </summary>
		internal void add()
		{
			int length = data.Count;

			// The new follower chases the current last follower, or the player when the list is
			// empty. It gets index length + 1, so the first follower is numbered 1.
			Game_Character target = player;

			if (length > 0)
			{
				target = data[length - 1];
			}

			Game_Follower follower = new Game_Follower(length + 1, target, player);
			data.push(follower);

			// It is placed on its target's tile only when a map is loaded. The map's characters
			// are flagged as changed in either case.
			if (GameLogic.map.map != null)
				follower.moveto_ns(target.x, target.y, target.z);
			GameLogic.map.characters_changed = true;
		}

		/// <summary>
		/// Removes the last.
		/// </summary>
		internal void remove_last()
		{
			int length = data.Count;
			// Pops the tail follower and disposes it. On an empty list nothing happens.
			if (length > 0)
			{
				Game_Follower last = data.pop();
				last.dispose();
			}

		}
	}
}
