/*
 * Holds the enemy side of one player's battle. setup builds enemies from a database troop entry,
 * or takes ready-made ones, tags repeated names with letters, and sets the battle center and
 * direction. During battle, setup_battle_event runs either a queued reservation for this player or
 * the first troop page whose conditions hold, and increase_turn rearms per-turn pages. The stored
 * callback gets Victory once no enemy is alive while the troop is absent from GameLogic.troops, or
 * gets any result passed to invoke_battle_end_proc.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Base;
using System.Linq;


namespace PELRILOR.Game
{
	public class Game_Troop : Game_Unit, IBinarizable
	{
		/// <summary>
		/// Moments at which setup_battle_event is asked to start an event; BattleStart and
		/// Constructor bypass the reserved-event queue.
		/// </summary>
		public enum BattleEventPhase
		{
			PlayerTurn, //プレイヤーが戦闘行動を選んだ直後
			Constructor,
			BattleStart,
			EndOfTroopTurn,
			ReservedEvent, //汎用予約イベント
		};
		/// <summary>
		/// Suffixes handed out by make_unique_names through letter_table; each entry carries a
		/// leading space.
		/// </summary>
		private static string[] LETTER_TABLE_HALF = new string[] { " A", " B", " C", " D",
			" E", " F", " G", " H", " I", " J", " K", " L", " M", " N", " O", " P", " Q", " R",
			" S", " T", " U", " V", " W", " X", " Y", " Z" };
		private static string[] LETTER_TABLE_FULL = new string[] { "Ａ", "Ｂ", "Ｃ", "Ｄ", "Ｅ", "Ｆ", "Ｇ",
			"Ｈ", "Ｉ", "Ｊ", "Ｋ", "Ｌ", "Ｍ", "Ｎ", "Ｏ", "Ｐ", "Ｑ", "Ｒ", "Ｓ", "Ｔ", "Ｕ", "Ｖ", "Ｗ", "Ｘ", "Ｙ", "Ｚ" };
		public Game_Interpreter interpreter = null;
		/// <summary>
		/// Marks pages that already ran: conditions_met rejects a marked page, increase_turn
		/// unmarks pages with span 1, and clear empties the table.
		/// </summary>
		internal RDictionary<PELRILOR.Rpg.Troop.Page, bool> event_flags = null;
		internal RList<Game_Battler> enemies = null;
		/// <summary>
		/// Members flagged as reinforcement slots; setup keeps them here instead of creating
		/// enemies, and reinforce uses up one per matching arrival.
		/// </summary>
		private List<PELRILOR.Rpg.Troop.Member> reservation_slots;
		public int turn_count = 0;
		/// <summary>
		/// Count per original name, rebuilt by make_unique_names; a count of 2 or more marks every
		/// enemy of that name as plural.
		/// </summary>
		internal RDictionary<String, int> names_count = null;
		public int troop_id;
		public int player_index;
		public int event_id;  //イベントなら地形のイベントID
		public Game_Character source_character;
		public Game_Character battlecenter_character;
		public int forced_direction;

		public Game_Troop() { }
		public Game_Troop(int player_index)
		{
			this.player_index = player_index;
			initialize();
		}
		/// <summary>
		/// The interpreter and the flag table must exist before clear runs, because clear calls
		/// into both.
		/// </summary>
		internal override void initialize()
		{
			base.initialize();
			this.interpreter = new Game_Interpreter();
			this.event_flags = new RDictionary<PELRILOR.Rpg.Troop.Page, bool>();
			this.clear();
		}
		public override IEnumerable<Game_Battler> members
		{
			get
			{
				return enemies;
			}
		}
		/// <summary>
		/// Resets per-battle state, including the battle end callback, which is why setup registers
		/// its callback only after calling this.
		/// </summary>
		public void clear()
		{
			this.event_id = 0;
			this.event_proc = null;
			this.interpreter.clear();
			this.event_flags.Clear();
			this.enemies = new RList<Game_Battler>();
			this.turn_count = 0;
			this.names_count = new RDictionary<string, int>();
		}
		public Rpg.Troop troop
		{
			get { return Rpg.DataBase.troops[this.troop_id]; }
		}
		private event Action<BattleResult> event_proc;
		/// <summary>
		/// Enemy indices come from the list size before the reserved check, so with members
		/// [normal, reserved, normal] the third enemy gets index 1. If a member's enemy id has no
		/// database entry, setup returns at once, skipping later members, the battle center, the
		/// direction and naming.
		/// </summary>
		public void setup(int troop_id, Game_Character source_character, Action<BattleResult> event_proc, int event_id)
		{
			clear();
			this.event_id = event_id;
			this.event_proc += event_proc;
			this.source_character = source_character;
			this.troop_id = troop_id;
			this.enemies = new RList<Game_Battler>();
			this.reservation_slots = new List<PELRILOR.Rpg.Troop.Member>();
			foreach (Rpg.Troop.Member member in this.troop.members) {
				Rpg.Enemy actual_enemy = Rpg.DataBase.enemies[member.enemy_id];
				if (actual_enemy == null)
					return;
				Game_Enemy game_enemy = new Game_Enemy(player_index, this.enemies.Count, member.enemy_id, source_character);
				if (member.hidden)
					game_enemy.hide();
				if (member.reinforcement_reserved_slot) {
					this.reservation_slots.Add(member);
				} else {
					game_enemy.start_auto = member.assign_automatically;
					game_enemy.start_x = member.x;
					game_enemy.start_y = member.y;
					game_enemy.on_battler_death += Enemy_on_battler_death;
					this.enemies.push(game_enemy);
				}
			}
			// A positive filter id makes the first event the filter returns the battle center;
			// otherwise there is none.
			if (this.troop.battlecenter_filter_id > 0) {
				this.battlecenter_character = GameLogic.map.filter_events(GameLogic.players[player_index], source_character,
					Rpg.DataBase.filters[this.troop.battlecenter_filter_id], false).FirstOrDefault();
			} else {
				this.battlecenter_character = null;
			}
			this.forced_direction = this.troop.force_battle_dir;
			this.make_unique_names();
		}
		/// <summary>
		/// Subscribed to each enemy created by setup; the callback is cleared after firing so a
		/// second death cannot send Victory again.
		/// </summary>
		void Enemy_on_battler_death()
		{
			if (!all_dead)
				return;
			//１つのプレイヤの戦闘ループが完了した時のイベント
			if (GameLogic.troops.Contains(this))
				return;
			this.event_proc(BattleResult.Victory);
			this.event_proc = null;
		}
		/// <summary>
		/// Takes ready-made enemies: troop_id becomes 0, no callback or death handler is set, and
		/// the battle center and direction keep their previous values.
		/// </summary>
		public void setup(Game_Enemy[] enemies, Game_Character source_character)
		{
			this.clear();
			this.source_character = source_character;
			this.troop_id = 0;
			this.enemies = new RList<Game_Battler>(enemies.Cast<Game_Battler>());
			this.make_unique_names();
		}
		/// <summary>
		/// The first pass gives each enemy the next letter for its name, wrapping after 26: three
		/// of the same name get " A", " B", " C". The second pass sets plural on every enemy whose
		/// name occurred at least twice and never resets it.
		/// </summary>
		public void make_unique_names()
		{
			this.names_count = new RDictionary<String, int>();
			this.members.each((Game_Battler bat) =>
			{
				Game_Enemy enemy = bat as Game_Enemy;
				if (enemy == null)
					return;
				int count = this.names_count.ContainsKey(enemy.original_name) ? this.names_count[enemy.original_name] : 0;
				enemy.letter = this.letter_table[count % this.letter_table.Length];
				this.names_count[enemy.original_name] = count + 1;
			});
			this.members.each((Game_Battler bat) =>
			{
				Game_Enemy enemy = bat as Game_Enemy;
				int count = this.names_count.ContainsKey(enemy.original_name) ? this.names_count[enemy.original_name] : 0;
				if (count >= 2)
					enemy.plural = true;
			});
		}
		internal String[] letter_table
		{
			get
			{
				return LETTER_TABLE_HALF;
			}
		}
		/// <summary>
		/// Distinct original names in the order they first appear.
		/// </summary>
		public RList<string> enemy_names
		{
			get
			{
				RList<string> names = new RList<string>();
				this.members.each((Game_Battler enemy) =>
				{
					if (enemy == null) return;
					if (names.Contains((enemy as PELRILOR.Game.Game_Enemy).original_name))
						return;
					names.push((enemy as Game_Enemy).original_name);
				});
				return names;
			}
		}
		/// <summary>
		/// Pages with no conditions, or already marked, never match. Every sub-condition must hold,
		/// and unknown codes pass. opponents_unit must be a Game_Party, since its player_index
		/// selects the battle manager that reports the phase.
		/// </summary>
		internal bool conditions_met(Rpg.Troop.Page page)
		{
			if (page.conditions == null) return false;
			if (this.event_flags[page]) return false;
			BattleManager manager = GameLogic.get_appropriate_battlemanager((opponents_unit as Game_Party).player_index);
			foreach (Rpg.Troop.Page.SubCondition cond in page.conditions) {
				switch (cond.code) {
					case Rpg.Troop.Page.ConditionCode.BATTLE_INIT:
						if (!manager.is_battle_start) return false;
						break;
					case Rpg.Troop.Page.ConditionCode.IN_TURN:
						if (!manager.in_turn) return false;
						break;
					case Rpg.Troop.Page.ConditionCode.END_OF_TURN:
						if (!manager.is_turn_end) return false;
						break;
					case Rpg.Troop.Page.ConditionCode.TURN:
						// With span b of 0 the turn must equal a; otherwise it must be at least 1
						// and a, with the same remainder mod b as a. With a=2, b=3 this matches
						// turns 2, 5 and 8.
						int n = this.turn_count;
						int a = cond.parameters[0];
						int b = cond.parameters[1];
						if (b == 0 && n != a) return false;
						if (b > 0 && (n < 1 || n < a || n % b != a % b)) return false;
						break;
					case Rpg.Troop.Page.ConditionCode.ENEMY:
						// Parameter 0 is a member index and parameter 1 a percentage; the enemy's
						// HP must be at or below it, so 50 matches an hp_rate of 0.5 but not 0.51.
						Game_Battler enemy = this.members.ElementAtOrDefault(cond.parameters[0]);
						if (enemy == null) return false;
						if (enemy.hp_rate * 100 > cond.parameters[1]) return false;
						break;
					case Rpg.Troop.Page.ConditionCode.ACTOR:
						Game_Actor actor = GameLogic.actors[cond.parameters[0]];
						if (actor == null) return false;
						if (actor.hp_rate * 100 > cond.parameters[1]) return false;
						break;
					case Rpg.Troop.Page.ConditionCode.SWITCH_IS_ON:
						if (!GameLogic.switches[cond.parameters[0]]) return false;
						break;
				}
			}
			// During the start phase only pages that include BATTLE_INIT may run, so other pages
			// wait until it ends.
			if (manager.is_battle_start) {
				if (page.conditions.Any(x => x.code == Rpg.Troop.Page.ConditionCode.BATTLE_INIT) == false)
					return false;
			}
			return true;
		}
		/// <summary>
		/// Starts at most one script and returns while one is already running. A reservation for
		/// another player goes back into the queue. A map event runs only if it is on the current
		/// map and island; if it is not found, the reservation is dropped and page checks follow.
		/// </summary>
		public void setup_battle_event(BattleEventPhase phase)
		{
			if (this.interpreter.is_running)
				return;
			if (GameLogic.temp.event_reserved && phase != BattleEventPhase.BattleStart && phase != BattleEventPhase.Constructor) {
				//戦闘中のパーティイベントキュー
				EventReservation reservation = GameLogic.temp.reserved_events.Dequeue();
				if (reservation.player_index != this.player_index || this.interpreter.is_running) {
					GameLogic.temp.requeue_event(reservation);
				} else if (reservation.common_event_id <= 0) {
					//地形のイベント
					Game_Event game_event;
					if (reservation.map_id == GameLogic.map.map_id && reservation.island_id ==
						GameLogic.island.island_id && GameLogic.map.events.TryGetValue(reservation.map_event_id, out game_event)) {
						this.interpreter.setup(reservation.player_index, game_event.list, game_event.id, 0);
						return;
					}
				} else {
					//共有イベント
					this.interpreter.setup(reservation.player_index, Rpg.DataBase.common_events[reservation.common_event_id].list, event_id, reservation.common_event_id);
					this.interpreter.map_id = reservation.map_id;
					this.interpreter.island_id = reservation.island_id;
					return;//map_id,island_idはcommonにinterpretをsetupしたあとにいれないとリセットされるので注意
				}
			}
			// Get all pages that meet the conditions
			foreach (Rpg.Troop.Page page in this.troop.pages) {
				if (conditions_met(page) && page.list.Count > 0) {
					this.interpreter.setup(this.player_index, page.list, this.event_id);
					if (page.span <= 1) {
						this.event_flags[page] = true;
					}
					return;
				}
			}
		}
		/// <summary>
		/// Rearms span-1 pages, then advances the counter that TURN conditions read.
		/// </summary>
		public void increase_turn()
		{
			this.troop.pages.each((Rpg.Troop.Page page) => {
				if (page.span == 1) {
					this.event_flags[page] = false;
				}
			});
			this.turn_count++;
		}
		public int exp_total
		{
			get
			{
				// Counts dead members only, so surviving enemies add nothing.
				return dead_members.Inject(0, (int r, Game_Battler enemy) => r + (enemy as Game_Enemy).exp);
			}
		}
		public int gold_total
		{
			get
			{
				// Multiplied by gold_rate, so 30 gold from the dead becomes 60 when the opponents
				// are a Game_Party.
				return dead_members.Inject(0, (int r, Game_Battler enemy) => r + (enemy as Game_Enemy).gold) * gold_rate;
			}
		}
		internal int gold_rate
		{
			get { return (this.opponents_unit as Game_Party == null) ? 1 : 2; }
		}
		/// <summary>
		/// Field order must match binary_read. The callback, reservation slots and battle center
		/// are not written.
		/// </summary>
		public void binary_write(System.IO.BinaryWriter bw)
		{
			bw.Write(this.player_index);
			bw.Write<Game_Interpreter>(this.interpreter);
			bw.Write<RDictionary<PELRILOR.Rpg.Troop.Page, bool>>(this.event_flags);
			bw.Write<RList<Game_Battler>>(this.enemies);
			bw.Write(this.turn_count);
			bw.Write<RDictionary<String, int>>(this.names_count);
			bw.Write(this.troop_id);
		}
		public void binary_read(System.IO.BinaryReader br)
		{
			this.player_index = br.ReadInt32();
			this.interpreter = br.Read<Game_Interpreter>();
			RList<Game_Enemy> enemies;
			// A leading flag decides whether page and flag arrays follow; if it is false,
			// event_flags keeps its current value.
			if (br.ReadBoolean()) {
				Rpg.Troop.Page[] pages = br.ReadArrayOfBin<Rpg.Troop.Page>();
				bool[] contains = br.ReadArrayOf<bool>(true);
				this.event_flags = new RDictionary<PELRILOR.Rpg.Troop.Page, bool>(pages, contains);
			}
			enemies = new RList<Game_Enemy>();
			enemies = br.ReadRListB<Game_Enemy>();
			// Enemies are read as Game_Enemy and then widened to the battler list.
			this.enemies = new RList<Game_Battler>(enemies.Select<Game_Enemy, Game_Battler>((Game_Enemy enemy) => enemy));
			this.turn_count = br.ReadInt32();
			this.names_count = br.Read<RDictionary<String, int>>();
			this.troop_id = br.ReadInt32();
		}
		/// <summary>
		/// Arrivals get indices after the current highest, so with a highest of 3 two arrivals get
		/// 4 and 5. Each takes its start settings from the first remaining slot whose enemy id is 0
		/// or equals its own, and that slot is removed. Names are then recomputed over the whole
		/// troop.
		/// </summary>
		public void reinforce(IEnumerable<Game_Enemy> new_members)
		{
			int new_index = this.enemies.Max(x => x.index);
			foreach (Game_Enemy member in new_members) {
				member.set_reinforcment_index(++new_index);
				Rpg.Troop.Member member_setting = this.reservation_slots.FirstOrDefault(x => x.enemy_id == 0 || x.enemy_id == member.enemy_id);
				if (member_setting != null) {
					member.start_auto = member_setting.assign_automatically;
					member.start_x = member_setting.x;
					member.start_y = member_setting.y;
					reservation_slots.Remove(member_setting);
				}
			}
			this.enemies.AddRange(new_members.Cast<Game_Battler>());
			this.make_unique_names();
		}
		public void update()
		{
			foreach (Game_Battler member in this.enemies) {
				member.update();
			}
		}
		/// <summary>
		/// Moves the troop and each enemy to another player and makes that player's party the
		/// opponent.
		/// </summary>
		public void set_player_index(int new_player_index)
		{
			this.player_index = new_player_index;
			foreach (Game_Enemy member in this.enemies) {
				member.set_player_index(new_player_index);
			}
			opponents_unit = GameLogic.parties[new_player_index];
		}
		/// <summary>
		/// Unlike the death handler, this leaves the callback registered, so calling it again fires
		/// it again.
		/// </summary>
		public void invoke_battle_end_proc(BattleResult result)
		{
			if (this.event_proc != null)
				this.event_proc(result);
		}
		public override string ToString()
		{
			return string.Format("Game_Troop:{0},turn:{1}", this.troop.name, this.turn_count);
		}
	}
}
