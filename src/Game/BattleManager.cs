/*
 * Runs one turn-based battle for the player at _player_index, whose troop, player and party are
 * looked up in GameLogic's global arrays on each access. setup resets state and pairs the party
 * with a troop. turn_start builds the action queue, next_subject pops battlers from it, and
 * judge_win_loss feeds process_win_loss, which ends the battle through battle_end. In classic mode
 * two initiative-sorted lists, battler_turn_list and next_battler_turn_list, are updated alongside
 * action_battlers whenever battlers are inserted, moved or added. Reinforcement troops and parties
 * wait in reinforcements, and while any has not finished joining no result is judged.
 */
using PELRILOR.Rpg;
using System;
using System.Collections.Generic;
using System.Linq;

using PELRILOR.Base;

namespace PELRILOR.Game 
{
    public class BattleManager
	{
		/// <summary>
		/// Returned by player_can_escape; None means the given party may try to escape now.
		/// </summary>
		public enum CanEscapeError { None, NotFirstAction, BattleNotEscapable }
		/// <summary>
		/// init_members sets Init, turn_start sets Turn, turn_end sets TurnEnd, abort sets Aborting
		/// and battle_end sets Ended.
		/// </summary>
		public enum Phase { Init, Turn, TurnEnd, Aborting, Ended }

		public Phase phase;

		/// <summary>
		/// Reset to false by init_members, then assigned by setup, so setup must assign it after
		/// calling init_members.
		/// </summary>
		bool _can_escape;
		/// <summary>
		/// When false and every party in GameLogic.parties is dead, process_defeat schedules a game
		/// over.
		/// </summary>
		bool can_lose;

        /// <summary>
        /// On the first turn this leaves enemies out of the action order, and it makes every escape
        /// attempt succeed; turn_end clears it.
        /// </summary>
        public bool preemptive;
		/// <summary>
		/// On the first turn this leaves the party's members out of the action order; turn_end
		/// clears it.
		/// </summary>
		public bool surprise;

		/// <summary>
		/// The procedures invoke this without a null check and keep yielding while it returns true,
		/// so it has to be assigned before they run.
		/// </summary>
		Func<bool> _condition_wait_for_message;

		Game_Battler _action_forced_battler;

		/// <summary>
		/// The queue for the current turn; next_subject takes battlers from index 0. Outside
		/// classic mode it holds party members first, then troop members.
		/// </summary>
		List<Game_Battler> action_battlers = new List<Game_Battler>();

        /// <summary>
        /// Classic mode only: the initiative-ordered roster for this turn, refilled by
        /// reset_battle_turn_list.
        /// </summary>
        public List<Game_Battler> battler_turn_list = new List<Game_Battler>();
        public List<Game_Battler> next_battler_turn_list = new List<Game_Battler>();

        int _player_index;
        public int player_index { get { return _player_index; } }

        /// <summary>
        /// Recomputed on every access, so set_new_player_index changes troop, player and party all
        /// at once.
        /// </summary>
        Game_Troop troop { get { return GameLogic.troops[_player_index]; } }
        Game_Player player { get { return GameLogic.players[_player_index]; } }
        public Game_Party party { get { return GameLogic.parties[_player_index]; } }


        /// <summary>
        /// True from the end of setup until battle_end.
        /// </summary>
        public bool running { get; private set; }
		public Game_Battler active_battler;

		public List<Game_Battler> selected_battlers;

		/// <summary>
		/// Holds Undecided until battle_end stores the result; after that judge_win_loss and
		/// process_win_loss do nothing.
		/// </summary>
		public BattleResult battle_result = BattleResult.Undecided;

		/// <summary>
		/// Holds both Game_Troop and Game_Party entries; battle_end and set_new_player_index tell
		/// them apart by type.
		/// </summary>
		public List<Game_Unit> reinforcements = new List<Game_Unit>();
		public List<int> player_index_to_lvup_check = new List<int>();

        int event_id;

		/// <summary>
		/// setup sets all three to int.MinValue; distance_from_character measures from this point.
		/// </summary>
		public float battle_center_x;
		public float battle_center_y;
		public int battle_center_z;
        
        public int battle_direction = 0;

		/// <summary>
		/// The order matters: init_members clears preemptive, surprise and both flags, so all four
		/// are assigned after it. The party is set up against the troop before the troop itself is
		/// set up with troop_id.
		/// </summary>
		public void setup(int index, int troop_id, bool escape, bool lose, Game_Character source_character, Action<BattleResult> event_proc, int event_id, bool preemptive, bool surprise)
		{
            // Outside classic mode the turn lists are left as they are.
            if (GameLogic.IsClassicMode)
            {
                battler_turn_list.Clear();
                next_battler_turn_list.Clear();
            }

            reinforcements.Clear();
			this.event_id = event_id;
			this.battle_center_x = int.MinValue;
			this.battle_center_y = int.MinValue;
			this.battle_center_z = int.MinValue;
			_player_index = index;
			battle_result = BattleResult.Undecided;
			player_index_to_lvup_check.Clear();
            // Starts with only this battle's own player; setup_reinforcement_player adds others.
            player_index_to_lvup_check.Add(_player_index);
            init_members();
            this.preemptive = preemptive;
            this.surprise = surprise;
			this.party.battle_setup(troop);
			troop.setup(troop_id, source_character, event_proc, event_id);
            troop.battle_setup(this.party);
			_can_escape = escape;
			can_lose = lose;
			running = true;
        }

        internal void init_members()
        {
			phase = Phase.Init;
			_can_escape = false;
			can_lose = false;
			preemptive = false;
			surprise = false;
            _action_forced_battler = null;
			action_battlers.Clear();
		}
		#region Show Messages

		public Game_Battler current_subject;
        public bool subject_changed;

        public bool refresh_battle_queue;

        /// <summary>
        /// Skipped while battle music is already counted as playing, so map_bgm is recorded only
        /// before the first battle track starts.
        /// </summary>
        public static void save_bgm_and_bgs()
		{
			if (GameLogic.temp.playing_battle_music > 0) 
			{
				return;
			}

			GameLogic.temp.map_bgm = BGM.last;
		}
		/// <summary>
		/// playing_battle_music acts as a reference count, and the track only starts on the 0 to 1
		/// step. Two overlapping calls give 0→1, which plays, then 1→2, which does not.
		/// </summary>
		public static void play_battle_bgm()
		{
			if (GameLogic.temp.playing_battle_music == 0)
			{
				GameLogic.system.battle_bgm.play();
			}
			GameLogic.temp.playing_battle_music++;
		}

		internal void play_battle_end_me()
		{
			GameLogic.system.battle_end_me.play();
		}
		/// <summary>
		/// Each call undoes one play_battle_bgm. The map track returns only when the count reaches
		/// 0, so with a count of 2 the first call does nothing and the second restores. With no
		/// saved track, or a blank name, the music fades instead.
		/// </summary>
		internal static void replay_bgm_and_bgs()
		{
			GameLogic.temp.playing_battle_music--;
			if (GameLogic.temp.playing_battle_music == 0)
			{
				if (GameLogic.temp.map_bgm != null && !string.IsNullOrWhiteSpace(GameLogic.temp.map_bgm.name)) 
				{
					GameLogic.temp.map_bgm.replay();
				}
                else
                {
					BGM.fade(1000);
                }
			}
		}
		#endregion
		internal bool in_turn { get { return phase == Phase.Turn; } }
		public bool is_turn_end { get { return phase == Phase.TurnEnd; } }
		public bool is_battle_start { get { return phase == Phase.Init; } }
		internal bool aborting { get { return phase == Phase.Aborting; } }

		public bool battle_escapeable { get { return _can_escape; } }

		/// <summary>
		/// Returns current_subject only when it is a Game_Actor, otherwise null.
		/// </summary>
		public Game_Actor actor { get { var actor = current_subject; return actor != null && (actor is Game_Actor) ? actor as Game_Actor : null;  } }

		/// <summary>
		/// True while the current actor still has a command to enter, or while the head of the
		/// action queue is an actor. It is false when the queue is empty or starts with an enemy.
		/// </summary>
		public bool next_command()
		{
			if (actor == null || !actor.next_command)
			{
				var battler = action_battlers.FirstOrDefault();
				if (battler == null || !(battler is Game_Actor)) {
					return false;
				}
			}
			return true;
		}

        public Func<bool> condition_wait_for_message
        {
			set { _condition_wait_for_message = value; }
		}

		/// <summary>
		/// Both messages are shown if both flags are set.
		/// </summary>
		public void battle_start()
		{
			party.on_battle_start();
			troop.on_battle_start();

			if (surprise)
			{
				Game_InstantMessage.Show(player, LocString.get("battle_surprise"), 1f, true);
			}
			
			if (preemptive)
			{
				Game_InstantMessage.Show(player, LocString.get("battle_preemptive"), 1f, true);
			}
		}



		/// <summary>
		/// Only changes the phase; judge_win_loss reports Abort on its next call unless an escape
		/// or a death check comes first.
		/// </summary>
		public void abort()
		{
			phase = Phase.Aborting;
		}

		/// <summary>
		/// Once a result is stored this returns Undecided, not the stored result, and it also
		/// returns Undecided while a reinforcement is still joining. The checks run in this order:
		/// all escaped, party dead, troop dead, aborting. If the party and the troop die together,
		/// the result is Defeat.
		/// </summary>
		public BattleResult judge_win_loss()
		{
			if (battle_result != BattleResult.Undecided)
			{
				return BattleResult.Undecided;
			}

			if (pending_reinforcment_add)
			{
				return BattleResult.Undecided;
			}

			if (phase != Phase.Ended)
			{
				if (party.all_escaped)
				{
					return BattleResult.Abort;
				}

				if (party.all_dead)
				{
					return BattleResult.Defeat;
				}

				if (troop.all_dead)
				{
					return BattleResult.Victory;
				}

				if (aborting)
				{
					return BattleResult.Abort;
				}
			}

			return BattleResult.Undecided;
		}
		/// <summary>
		/// An Undecided result reaches the default branch and changes nothing; each process_* call
		/// ends in battle_end, so a second call returns at the guard.
		/// </summary>
		public void process_win_loss(BattleResult result)
		{
			if (phase == Phase.Ended)
			{
				return;
			}

			if (battle_result != BattleResult.Undecided)
			{
				return;
			}
			switch (result)
			{
				default: return;
				case BattleResult.Victory: 	process_victory(); break;
				case BattleResult.Abort: 	process_abort(); break;
				case BattleResult.Defeat: 	process_defeat(); break;
			}
			return;
		}

		/// <summary>
		/// The end jingle is started before the map music is restored; replay_bgm_and_bgs also
		/// lowers the music count.
		/// </summary>
		internal bool process_victory()
        {
			play_battle_end_me();
			replay_bgm_and_bgs();
			battle_end(BattleResult.Victory);
			return true;
		}

		/// <summary>
		/// A coroutine: it yields null while messages are still showing, then yields success once.
		/// The result is fixed before any message: a preemptive battle always escapes, otherwise
		/// GM.rand() is compared with escape_ratio.
		/// </summary>
		public IEnumerator<bool?> process_escape_procedure(int escaping_player_index)
		{
			bool success = preemptive || GM.rand() < GameLogic.parties[escaping_player_index].escape_ratio;
			
            GameLogic.messages[escaping_player_index].clear();
            Sound.play_escape();
			GameLogic.messages[escaping_player_index].add(string.Format(Vocab.get("EscapeStart"), GameLogic.parties[escaping_player_index].name));

			while (_condition_wait_for_message())
				yield return null;
			
			if (!success)
			{
				// A failure raises the ratio for the next try, capped at 1. With normal difficulty
				// 0.5 becomes 0.7; with easy 0.9 becomes 1.0.
				float tempRatio = GameLogic.parties[escaping_player_index].escape_ratio;
				if (GameLogic.options.easy)
				{
					GameLogic.parties[escaping_player_index].escape_ratio = Math.Min(tempRatio + 0.3f, 1.0f);
				}
				else
				{
					GameLogic.parties[escaping_player_index].escape_ratio = Math.Min(tempRatio + 0.2f, 1.0f);
				}
				GameLogic.messages[escaping_player_index].add("\n\\." + Vocab.get("EscapeFailure"));
				
				int[] actors_no_reinforcements = GameLogic.parties[escaping_player_index].actors_no_reinf;
				// The party's own non-reinforcement actors lose their remaining place in this
				// turn's queue.
				skip_actors(actors_no_reinforcements, escaping_player_index);
				
				while (_condition_wait_for_message())
					yield return null;
			}
			else
			{
				// A successful escape halves the ratio, for example 0.6 becomes 0.3.
				GameLogic.parties[escaping_player_index].escape_ratio *= .5f;
				GameLogic.temp.recovery_message_shown = false;
			}
			yield return success;
			yield break;
		}

		internal bool process_abort()
        {
			replay_bgm_and_bgs();
			battle_end(BattleResult.Abort);
			return true;
		}

		/// <summary>
		/// A game over is scheduled only if every party in GameLogic.parties is dead and the battle
		/// does not allow losing. This party is marked as out of battle after battle_end has
		/// notified it.
		/// </summary>
		internal bool process_defeat()
        {
			replay_bgm_and_bgs();
			battle_end(BattleResult.Defeat);
			if (GameLogic.parties.All(p => p.all_dead) && !can_lose)
			{
				GameLogic.world.scheduled_gameover = true;
			}
			party.in_battle = false;
			return true;
		}
		/// <summary>
		/// It clears the selection state, stores the result and sets Ended before notifying anyone.
		/// The order is end procs for the main troop and reinforcement troops, then the parties,
		/// and last the main troop's on_battle_end. On Defeat the parties get on_battle_defeat
		/// instead of on_battle_end.
		/// </summary>
		internal void battle_end(BattleResult result)
		{
			active_battler = null;
			selected_battlers = null;
			battle_result = result;
			running = false;
			phase = Phase.Ended;
			troop.invoke_battle_end_proc(result);
            foreach (var reinf in reinforcements)
            {
                if (reinf is Game_Troop)
                {
                    (reinf as Game_Troop).invoke_battle_end_proc(result);
                }
            }

			// Collects each distinct owner of a battle actor, so every player's party is notified
			// once. Actors owned by players 0, 0 and 1 give the list [0, 1].
			List<int> all_players = new List<int>();
			foreach (int aid in party.battle_actors)
			{
				if (!all_players.Contains(GameLogic.actors[aid].player_index))
				{
					all_players.Add(GameLogic.actors[aid].player_index);
				}
			}

            if (result == BattleResult.Defeat)
            {
                foreach (int plr in all_players)
                {
                    GameLogic.players[plr].party.on_battle_defeat();
                }

                foreach (var reinf in reinforcements)
                {
                    Game_Party p = reinf as Game_Party;
                    // Reinforcement parties are notified only while still in battle.
                    if (p != null && p.in_battle)
                    {
                        p.on_battle_defeat();
                    }
                }
            }
            else
            {
                foreach (int plr in all_players)
                {
                    GameLogic.players[plr].party.on_battle_end(result);
                }

                foreach (var reinf in reinforcements)
                {
                    if (reinf is Game_Party && reinf.in_battle)
                    {
                        reinf.on_battle_end(result);
                    }
                }
            }
			
            troop.on_battle_end(result);
		}

		/// <summary>
		/// startup is true only when the turn count has just become 1, so the preemptive and
		/// surprise exclusions apply only to the first turn.
		/// </summary>
		public void turn_start()
        {
			phase = Phase.Turn;
			troop.increase_turn();
            make_action_orders(troop.turn_count == 1);
		}

        public void round_start(Game_Unit unit)
        {
            unit.make_actions();
        }

        public void round_end(Game_Unit unit)
        {
            unit.on_round_end();
        }

		public void turn_end()
        {
			phase = Phase.TurnEnd;   
            preemptive = false;
            surprise = false;
        }
        
		/// <summary>
		/// Only queues the message; nothing is awarded here.
		/// </summary>
		internal void display_exp()
		{
			if (troop.exp_total > 0)
			{
				string result = string.Format(Vocab.get("ObtainExp"), troop.exp_total);
				GameLogic.messages[_player_index].add("\\." + result, 0);
			}
		}
		/// <summary>
		/// Gold is added as the message is queued. The method still waits for messages when there
		/// is no gold.
		/// </summary>
		internal IEnumerator<bool> gain_gold_procedure()
		{
			if (troop.gold_total > 0)
			{
				string result = string.Format(Vocab.get("ObtainGold"), troop.gold_total);
				GameLogic.messages[_player_index].add("\\." + result, 0);
				party.gain_gold(troop.gold_total);
			}
			while (_condition_wait_for_message())
				yield return false;
		}
        /// <summary>
        /// A first turn with surprise set holds only troop members, and with preemptive set only
        /// party members. Null members are dropped.
        /// </summary>
        internal void make_action_orders(bool startup)
        {
			action_battlers.Clear();
			bool ignore_actors = startup && surprise;
			bool ignore_enemies = startup && preemptive;

			if (!ignore_actors)
			{
				action_battlers.AddRange(party.members);
			}
			if (!ignore_enemies)
			{
				action_battlers.AddRange(troop.members);
			}
			action_battlers.RemoveAll(x => x == null);
            if (GameLogic.IsClassicMode)
            {
                reset_battle_turn_list();
            }
		}

        /// <summary>
        /// OrderByDescending is a stable sort, so battlers with equal initiative keep the
        /// party-before-troop order. Each list gets its own copy.
        /// </summary>
        public void reset_battle_turn_list()
		{
			action_battlers = action_battlers.OrderByDescending(x => x.initiative).ToList();
			battler_turn_list = action_battlers.ToList();
			next_battler_turn_list = action_battlers.ToList();
		}

        public void force_action(Game_Battler battler)
        {
			_action_forced_battler = battler;
		}

		public Game_Battler action_forced_battler { get { return _action_forced_battler; } }

        public void clear_action_force()
        {
			_action_forced_battler = null;
		}

        /// <summary>
        /// Pops from the front and skips battlers with a negative index or that are not alive, so
        /// the popped entries are gone either way. It returns null when the queue empties or holds
        /// a null entry.
        /// </summary>
        public Game_Battler next_subject()
        {
			do
			{
				if (action_battlers.Count == 0)
				{
					return null;
				}
				current_subject = action_battlers[0];
				action_battlers.RemoveAt(0);

				if (current_subject == null)
				{
					return null;
				}
			} while (current_subject.index < 0 || !current_subject.alive);
            
			// subject_changed is only ever set here, never cleared.
			if (current_subject.actor != null)
			{
				subject_changed = true;
			}
			
			
            return current_subject;
		}

        internal void process_turn_escape_failure()
        {
        }
        /// <summary>
        /// In classic mode the actor goes to the second slot of the queue. In the turn list it
        /// moves one place later: [A, X, B] with X becomes [A, B, X], and an actor not found there
        /// goes to the front. Otherwise it goes just before the first non-actor.
        /// </summary>
        public void insert_actor_after_actors(Game_Actor actor_to_insert)
        {
			MyDebug.WriteLine("Pre Insert : " + string.Join(",", battler_turn_list.Select(b => string.Format("{0}:{1}", b.name, b.initiative))), MyDebug.LogFlags.General);
            if (actor_to_insert == null)
                throw new NullReferenceException("actor cannot be null");

            if (GameLogic.IsClassicMode)
            {
                insert_actor(action_battlers, actor_to_insert, 1);
				
				int index = 0;
				for (var i = 0; i < battler_turn_list.Count; i++)
				{
					if (battler_turn_list[i] == actor_to_insert)
					{
						index = i + 2;
						break;
					}
				}

                insert_actor(battler_turn_list, actor_to_insert, index);
            }
            else
            {
                // If every queued battler is an actor, start stays 0 and the actor goes to the
                // front.
                int start = 0;
                for (int i = 0; i < action_battlers.Count; i++)
                {
                    if (!(action_battlers[i] is Game_Actor))
                    {
                        start = i;
                        break;
                    }
                }

                // For [A1, A2, E1], a new A3 gives [A1, A2, A3, E1], while A1 already queued gives
                // [A2, A1, E1].
                insert_actor(action_battlers, actor_to_insert, start);
            }
            MyDebug.WriteLine("Post Insert : " + string.Join(",", battler_turn_list.Select(b => string.Format("{0}:{1}", b.name, b.initiative))), MyDebug.LogFlags.General);
		}

        /// <summary>
        /// When the actor was already in the list its removal shifts later entries left, so id - 1
        /// is used; a new actor goes at id. An empty list simply receives the actor.
        /// </summary>
        private void insert_actor(List<Game_Battler> battlers, Game_Actor actor_to_insert, int id)
        {
            if (battlers.Count() == 0)
            {
				battlers.Add(actor_to_insert);
			}
            else
			{
                bool contains = battlers.Remove(actor_to_insert);

                 if (contains)
                 {
                     battlers.Insert(Math.Max(0, id - 1), actor_to_insert);
                 }
                 else
                 {
                     battlers.Insert(Math.Max(0, id), actor_to_insert);
                 }
             }
            battlers.RemoveAll(x => x == null);
        }

        /// <summary>
        /// In classic mode, a battler that has acted this turn is only removed from the queue and
        /// the turn list. It is always put back into the next-turn list, whose re-sort by
        /// initiative decides its place there. Outside classic mode the battler always moves to the
        /// end.
        /// </summary>
        public void insert_battler_in_action_list_end(Game_Battler enemy)
        {
            if (enemy == null)
                throw new NullReferenceException("enemy cannot be null");

            if (GameLogic.IsClassicMode)
            {
                action_battlers.Remove(enemy);
                if (!enemy.acted_this_turn)
                {
                    action_battlers.Add(enemy);
                }
                action_battlers.RemoveAll(x => x == null);

                battler_turn_list.Remove(enemy);
                if (!enemy.acted_this_turn)
                {
                    battler_turn_list.Add(enemy);
                }
                battler_turn_list.RemoveAll(x => x == null);

                next_battler_turn_list.Remove(enemy);
                next_battler_turn_list.Add(enemy);
                next_battler_turn_list.RemoveAll(x => x == null);
                next_battler_turn_list = next_battler_turn_list.OrderByDescending(x => x.initiative).ToList();
            }
            else
            {
                action_battlers.Remove(enemy);
                action_battlers.Add(enemy);
                action_battlers.RemoveAll(x => x == null);
            }
		}

        /// <summary>
        /// The height difference counts only when the center is more than 2 above the character. A
        /// center z of 5 and a character z of 2 give 3 and a 3D distance, while a character z of 8
        /// gives -3 and a flat distance.
        /// </summary>
        public float distance_from_character(Game_Character game_Event)
        {
			float diffX = this.battle_center_x - game_Event.x;
			float diffY = this.battle_center_y - game_Event.y;
			int diffZ = this.battle_center_z - game_Event.z;
			if (diffZ > 2)
            {
				return (float)(Math.Sqrt(diffX * diffX + diffY * diffY + diffZ * diffZ));
			}
			else
			{
				return (float)(Math.Sqrt(diffX * diffX + diffY * diffY));
			}
		}

        /// <summary>
        /// The new troop shares this battle's event_id and is set up against the main party.
        /// Setting join_completed to false holds judge_win_loss at Undecided until the flag is set.
        /// </summary>
        public void setup_reinforcements_troop(int troop_id, Game_Character event_triggering_reinf, Action<BattleResult> event_proc)
        {
			Game_Troop troop = new Game_Troop(_player_index);
			troop.reinforcement_player_index = _player_index;
			troop.setup(troop_id, event_triggering_reinf, event_proc, event_id);
			troop.battle_setup(party);
			troop.on_battle_start();
            troop.join_completed = false;
			reinforcements.Add(troop);
        }

        /// <summary>
        /// The player's index is added once for level-up checks. The party is set up against the
        /// main troop and its actions are made right away.
        /// </summary>
        public void setup_reinforcement_player(Game_Player player)
        {
            if (!player_index_to_lvup_check.Contains(player.player_index))
            {
                player_index_to_lvup_check.Add(player.player_index);
            }

			Game_Party party = player.party;
			party.reinforcement_player_index = _player_index;
			party.battle_setup(troop);
			party.on_battle_start();
			party.make_actions();
            party.join_completed = false;
			reinforcements.Add(party);
        }

        public bool pending_reinforcment_add { get { return reinforcements.Any(x => !x.join_completed); } }

        /// <summary>
        /// Reinforcements may join only before a result exists and while the main troop still has a
        /// living member.
        /// </summary>
        public bool can_join { get { return battle_result == BattleResult.Undecided && troop.alive_members.Count() > 0; } }

		public object next_action_battler { get { return action_battlers.ElementAtOrDefault(0); } }

        /// <summary>
        /// The new enemies go to the end of the queue and the turn list, and into the next-turn
        /// list at their initiative position.
        /// </summary>
        public void add_reinforcment_enemies(IEnumerable<Game_Battler> new_battlers)
        {
			action_battlers.AddRange(new_battlers);
			action_battlers.RemoveAll(x => x == null);

            if (GameLogic.IsClassicMode)
            {
                battler_turn_list.AddRange(new_battlers);
                battler_turn_list.RemoveAll(x => x == null);

                next_battler_turn_list.AddRange(new_battlers);
                next_battler_turn_list.RemoveAll(x => x == null);
                next_battler_turn_list = next_battler_turn_list.OrderByDescending(x => x.initiative).ToList();
            }
		}

        public void add_reinforcment_actors(IEnumerable<Game_Battler> new_battlers)
        {
            if (GameLogic.IsClassicMode)
			{
				action_battlers.AddRange(new_battlers);
				action_battlers.RemoveAll(x => x == null);

				battler_turn_list.AddRange(new_battlers);
				battler_turn_list.RemoveAll(x => x == null);

				next_battler_turn_list.AddRange(new_battlers);
				next_battler_turn_list.RemoveAll(x => x == null);
				next_battler_turn_list = next_battler_turn_list.OrderByDescending(x => x.initiative).ToList();
			}
			else
			{
				// The actors go before the first enemy and keep their given order, so [A1, E1]
				// plus [R1, R2] gives [A1, R1, R2, E1]. A result of -1 from FindIndex is clamped
				// to 0 for the first insert.
				int start_index = action_battlers.FindIndex(x => x is Game_Enemy);
				foreach (var battler in new_battlers)
				{
					action_battlers.Insert(Math.Max(start_index++, 0), battler);
				}
				action_battlers.RemoveAll(x => x == null);
			}
        }

        /// <summary>
        /// next_battler_turn_list is left unchanged. The escaping player stops being checked for
        /// level-up as soon as any battler is passed; an empty collection leaves that list alone.
        /// </summary>
        public void remove_reinforcment_actors(IEnumerable<Game_Battler> new_battlers, int escaping_player_index)
        {
			foreach (var battler in new_battlers)
			{
				action_battlers.Remove(battler);
				if (GameLogic.IsClassicMode)
				{
					battler_turn_list.Remove(battler);
				}

				if (player_index_to_lvup_check.Contains(escaping_player_index))
				{
					player_index_to_lvup_check.Remove(escaping_player_index);
				}
			}
		}

		/// <summary>
		/// Turns an item's scope into targets from the current order of alive_members, together
		/// with flags for random picks. Scopes with no case return null. If no member matches,
		/// single-target scopes give a list holding null.
		/// </summary>
		public List<Game_Battler> target_skill_or_item_translate(Game_BaseItem selected, out bool random, out bool distinct, out int random_target_count)
		{
			random = false;
			distinct = true;
			random_target_count = 0;

			if (selected == null)
			{
				return null;
			}
			int i;
			int target_count = 0;
			List<Game_Battler> battlers = null;
            List<Game_Battler> actors = new List<Game_Battler>();
            UsableItem us = selected.@object as UsableItem;

			switch (us.scope)
			{
				case UsableItem.Scope.None:
				{
					return null;
				}
				case UsableItem.Scope.OneEnemy:
				{
					// Repeats the same first living enemy; with repeats 3 it appears three times.
					battlers = new List<Game_Battler>() { this.troop.alive_members.FirstOrDefault() };
					for (i = 1; i < us.repeats; i++)
					{
						battlers.Add(this.troop.alive_members.FirstOrDefault());
					}
					distinct = true;
					break;
				}
				case UsableItem.Scope.AllEnemies:
				{
					battlers = this.troop.alive_members.ToList();
					break;
				}
				case UsableItem.Scope.RandomEnemy:
				{
					actors = new List<Game_Battler>();
					actors.AddRange(this.troop.alive_members.ToList());
					actors.Shuffle();
					battlers = new List<Game_Battler>() { actors.FirstOrDefault() };
					random = true;
					distinct = false;
					random_target_count = 1;
					break;
				}
				case UsableItem.Scope._2_RandomEnemies:
				{
					actors = new List<Game_Battler>();
					actors.AddRange(this.troop.alive_members.ToList());
					actors.Shuffle();
					battlers = new List<Game_Battler>();
					// Takes up to two from a shuffled copy. With one living enemy the list has one
					// entry, while random_target_count still reports 2.
					battlers.AddRange(actors.Take(Math.Min(actors.Count(), 2)).ToList());
					random = true;
					distinct = false;
					random_target_count = 2;
					break;
				}
				case UsableItem.Scope._3_RandomEnemies:
				{
					actors = new List<Game_Battler>();
					actors.AddRange(this.troop.alive_members.ToList());
					actors.Shuffle();
					battlers = new List<Game_Battler>();
					battlers.AddRange(actors.Take(Math.Min(actors.Count(), 3)).ToList());
					random = true;
					distinct = false;
					random_target_count = 3;
					break;
				}
				case UsableItem.Scope._4_RandomEnemies:
				{
					actors = new List<Game_Battler>();
					actors.AddRange(this.troop.alive_members.ToList());
					actors.Shuffle();
					battlers = new List<Game_Battler>();
					battlers.AddRange(actors.Take(Math.Min(actors.Count(), 4)).ToList());
					random = true;
					distinct = false;
					random_target_count = 4;
					break;
				}
				case UsableItem.Scope.OneAlly:
				{
					actors.Add(this.party.alive_members.FirstOrDefault());
					battlers = new List<Game_Battler>();
					battlers.AddRange(actors);
					distinct = true;
					break;
				}
				case UsableItem.Scope.AllAllies:
				{
					actors.AddRange(this.party.alive_members.ToList());
					battlers = new List<Game_Battler>();
					battlers.AddRange(actors);
					distinct = true;
					break;
				}
				case UsableItem.Scope.DeadAlly:
				{
					actors.Add(this.party.dead_members.FirstOrDefault());
					battlers = new List<Game_Battler>();
					battlers.AddRange(actors);
					distinct = true;
					break;
				}
				case UsableItem.Scope.DeadAlliesAll:
				{
					actors.AddRange(this.party.dead_members.ToList());
					battlers = new List<Game_Battler>();
					battlers.AddRange(actors);
					distinct = true;
					break;
				}

                // Targets whoever is current_subject when the call is made.
                case UsableItem.Scope.TheUser:
                {
                    battlers = new List<Game_Battler>();
                    battlers.Add(this.current_subject);
					distinct = true;
					break;
                }
				
                case UsableItem.Scope._2_DistinctEnemies: 
				{
					// Unlike the random scopes, these take the first living enemies in order
					// without shuffling. With three alive, _4_DistinctEnemies gives 3.
					target_count = Math.Min(2, troop.alive_members.Count());
					battlers = new List<Game_Battler>();
					battlers.AddRange(troop.alive_members.Take(target_count));
					random = true; 
                    distinct = true;
					random_target_count = 2;
					break;
				}
                case UsableItem.Scope._3_DistinctEnemies:
				{
					target_count = Math.Min(3, troop.alive_members.Count());
					battlers = new List<Game_Battler>();
					battlers.AddRange(troop.alive_members.Take(target_count));
					random = true; 
                    distinct = true;
					random_target_count = 3;
					break;
				}
				
				case UsableItem.Scope._4_DistinctEnemies:
				{
					target_count = Math.Min(4, troop.alive_members.Count());
					battlers = new List<Game_Battler>();
					battlers.AddRange(troop.alive_members.Take(target_count));
					random = true; 
                    distinct = true;
					random_target_count = 4;
					break;
				}
                default:
                    {
                        break;
                    }
            }
			return battlers;
		}

		/// <summary>
		/// Reinforcement troops follow the new index, but reinforcement parties keep theirs.
		/// </summary>
		public void set_new_player_index(int new_player_index)
		{
			this._player_index = new_player_index;
			foreach(var reinf in reinforcements)
			{
                Game_Troop tr = reinf as Game_Troop;
                if (tr != null)
                {
                    tr.set_player_index(new_player_index);
                }
			}
		}

        /// <summary>
        /// Escape is refused while any of the party's non-reinforcement actors who is inputable and
        /// not dead has already left the queue and is not the current subject. In practice that
        /// means an actor who has already acted this turn.
        /// </summary>
        public BattleManager.CanEscapeError player_can_escape(int player_index)
        {
            if (!battle_escapeable)
                return BattleManager.CanEscapeError.BattleNotEscapable;

			foreach(var actor_id in GameLogic.parties[player_index].actors_no_reinf)
			{
				Game_Actor actor = GameLogic.actors[actor_id];
				if (actor.inputable && !action_battlers.Contains(actor) && current_subject != actor && !actor.dead)
				{
					return BattleManager.CanEscapeError.NotFirstAction;
				}
			}
            return BattleManager.CanEscapeError.None;
        }

    /// <summary>
    /// Negative ids are skipped. Only the current queue is changed, not the classic turn lists.
    /// </summary>
    internal void skip_actors(int[] actors_no_reinforcements, int escaping_player_index)
    {
        foreach (int actor in actors_no_reinforcements)
        {
            if (actor >= 0)
                action_battlers.Remove(GameLogic.actors[actor]);
        }
    }
}
}
