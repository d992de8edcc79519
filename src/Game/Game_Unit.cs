/*
 * Shared battle-side logic in which subclasses supply members; the base list is empty. The alive,
 * dead and movable views are recomputed from members on every access, and the random picks weight
 * alive members by tgr. battle_setup sets the opponent, and on_battle_start and on_battle_end
 * forward to each member and toggle in_battle. begin_simulator copies live stats into simulated
 * ones, and apply_generic_hate spreads threat over alive members.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using System.Linq;

namespace PELRILOR.Game
{
	//Game_PartyとGame_Troopをまとめて扱うとき用
	public abstract class Game_Unit
	{
		public bool in_battle = false;
		public int direction;
		public bool join_completed = false;//updateのAIが1回しか呼ばれないように
		/// <summary>
		/// A value of -1 means none, and on_battle_end restores it.
		/// </summary>
		public int reinforcement_player_index = -1;

		public Game_Unit(){}
		internal virtual void initialize()
		{
			this.in_battle = false;
		}
		/// <summary>
		/// Must run before anything reads opponents_unit, such as gold_rate or conditions_met in
		/// Game_Troop.
		/// </summary>
		public void battle_setup(Game_Unit opponents_unit)
		{
			this.opponents_unit = opponents_unit;
			foreach (Game_Battler member in this.members)
			{
				member.battle_setup();
			}
		}
		public Game_Unit opponents_unit { get; protected set; }
		public virtual IEnumerable<Game_Battler> members
		{
			get { return new List<Game_Battler>(); }
		}
		public IEnumerable<Game_Battler> alive_members
		{
			get
			{
				return this.members.Where(member => member.alive);
			}
		}
		public IEnumerable<Game_Battler> dead_members
		{
			get
			{
				return this.members.Where(member => member.dead);
			}
		}
		public IEnumerable<Game_Battler> movable_members
		{
			get
			{
				return this.members.Where(member => member.movable);
			}
		}
		public void clear_actions()
		{
			this.members.each((Game_Battler member) => { member.clear_actions(); });
		}
		[Obsolete]
		public int agi { get { return 1; } }
		#region アルゴリズムが複雑だったから新規で先にまとめて作成
		/// <summary>
		/// Total tgr of alive members, the range for the weighted picks.
		/// </summary>
		internal float tgr_sum{get{return this.alive_members.Sum(member => member.tgr);}}
		/// <summary>
		/// Subtracts each tgr from a roll scaled by the total until the roll drops below zero. With
		/// tgr 1 and 3 and a roll of 2.5, the roll becomes 1.5 and then -1.5, so the second member
		/// is chosen. If it never drops below zero, the first alive member or null is returned.
		/// </summary>
		public Game_Battler random_target
		{
			get
			{
				float tgr_rand = GM.rand() * this.tgr_sum;
				foreach (Game_Battler member in this.alive_members)
				{
					tgr_rand -= member.tgr;
					if (tgr_rand < 0.0f)
					{
						return member;
					}
				}
				return this.alive_members.FirstOrDefault();
			}
		}
		/// <summary>
		/// Walks the given list, but scales the roll by this unit's tgr_sum rather than by that
		/// list's own total.
		/// </summary>
		public Game_Battler random(List<Game_Battler> alive_members)
		{
			float tgr_rand = GM.rand() * this.tgr_sum;
			foreach (Game_Battler member in alive_members)
			{
				tgr_rand -= member.tgr;
				if (tgr_rand < 0f) {
					return member;
				}
			}
			return alive_members.FirstOrDefault();
		}
		/// <summary>
		/// Re-sums tgr after each pick so later picks are weighted over the members that remain. It
		/// returns fewer than count when too few are alive, and an empty array for a count of 0 or
		/// less.
		/// </summary>
		public Game_Battler[] random_distinct_targets(int count)
		{
			List<Game_Battler> alive_targets = this.alive_members.ToList();
			List<Game_Battler> result = new List<Game_Battler>();
			while (result.Count < count && alive_targets.Count > 0)
			{
				float sum = 0f; 
				foreach (Game_Battler member in alive_targets)
				{
					sum += member.tgr;
				}
				float tgr_rand = GM.rand() * sum;
				int count_before = alive_targets.Count;
				foreach (Game_Battler member in alive_targets)
				{
					tgr_rand -= member.tgr;
					if (tgr_rand < 0.0f)
					{
						result.Add(member);
						alive_targets.Remove(member);
						break;
					}
				}
				// Covers a value that ends up not below zero, such as a total threat of 0.
				if (alive_targets.Count == count_before)
				{
					result.Add(alive_targets[0]);
					alive_targets.RemoveAt(0);
				}
			}
			return result.ToArray();
		}
		public virtual Game_Battler random_dead_target
		{
			get
			{
				// Picks the dead member at the index GM.rand returns for the dead count; an index
				// out of range yields null.
				if (this.dead_members == null)
					return null;
				int count = this.dead_members.Count();
				return this.dead_members.ElementAtOrDefault(GM.rand(count, null));
			}
		}
		/// <summary>
		/// Falls back to the first alive member when the index is out of range or the member there
		/// is not alive.
		/// </summary>
		public virtual Game_Battler smooth_target(int index)
		{
			Game_Battler member = this.members.ElementAtOrDefault(index);
			return (member == null || !member.alive) ? this.alive_members.FirstOrDefault() : member;
		}
		public virtual Game_Battler smooth_dead_target(int index)
		{
			Game_Battler member = this.members.ElementAtOrDefault(index);
			return (member == null || !member.dead) ? this.dead_members.FirstOrDefault() : member;
		}
		#endregion
		internal virtual void clear_results()
		{
			this.members.each((Game_Battler member) => { member.result.clear(); });
		}
		/// <summary>
		/// Clears queued simulated results and copies HP, MP and SP so a simulation changes only
		/// the copies.
		/// </summary>
		internal void begin_simulator()
		{
			foreach (Game_Battler gbat in this.members)
			{
				gbat.simulated_result_queue.Clear();
				gbat.simulated_hp = gbat.hp;
				gbat.simulated_mp = gbat.mp;
				gbat.simulated_sp = gbat.sp;
			}
		}
		public virtual void on_battle_start()
		{
			this.members.each((Game_Battler member) => { member.on_battle_start(); });
			this.in_battle = true;
		}
		public virtual void on_battle_end(BattleResult result)
		{
			this.in_battle = false;

			// An actor's level-up particle generator is removed from the map and cleared before
			// the member's own battle end handling.
			foreach (Game_Battler battler in this.members)
			{
				Game_Actor member = battler as Game_Actor;
				if (member != null && member.level_up_gen != null)
				{
					GameLogic.map.remove_particlegen(member.level_up_gen);
					member.level_up_gen = null;
				}
				battler.on_battle_end();
			}
			this.reinforcement_player_index = -1;
		}
		public virtual void make_actions()
		{
			this.members.each((Game_Battler member) => { member.make_actions(); });
		}
		public virtual bool all_dead
		{
			// Also true for a unit with no members.
			get { return this.alive_members.Count() == 0; }
		}
		//最初に進行できるプレイヤがサブ状態異常＝waryのものを探しだしす。
		public Game_Battler substitute_battler
		{
			get { return this.members.FirstOrDefault(member => member.substitute); }
		}
		public void on_round_end()
		{
			// Alive members are snapshotted first, so deaths or revivals during the loop do not
			// change who is called.
			Game_Battler[] alive = this.alive_members.ToArray();
			foreach (Game_Battler member in alive)
				member.on_unit_round_end();
		}
		/// <summary>
		/// Directions 2, 4 and 8 reorient the offset, and any other value returns it unchanged.
		/// (1,0) rotated by -90 degrees is about (0,-1), which direction 8 keeps; direction 2 flips
		/// Y to about (0,1), and direction 4 gives (-1,0).
		/// </summary>
		public static Vector2 rotate(Vector2 delta_center, int direction)
		{
			switch (direction)
			{
			case 2: delta_center = Vector2.Transform(delta_center, Matrix.CreateRotationZ(-MathHelper.PiOver2));
				delta_center.Y = -delta_center.Y; break;
			case 4: delta_center.X = -delta_center.X; break;
			case 8: delta_center = Vector2.Transform(delta_center, Matrix.CreateRotationZ(-MathHelper.PiOver2)); break;
			}
			return delta_center;
		}
		public virtual IEnumerable<Game_Battler.ActionResultTuple> get_action_result_to_visualize()
		{
			yield break;
		}
		/// <summary>
		/// The destination gets the absolute value, halved for Mp; every other alive member gets
		/// that amount divided by the alive count, which is at least 1. For Mp with value -40 and 4
		/// alive, the destination gets 20 and the others 5 each. A destination that is not alive
		/// gets nothing.
		/// </summary>
		internal void apply_generic_hate(Game_Battler origin, Game_Battler destination, Game_Battler.HateType mp, int value)
		{
			Game_Battler[] alive_members = this.alive_members.ToArray();
			int member_count = Math.Max(alive_members.Length, 1);
			float value_mp = Math.Abs(value);
			switch (mp)
			{
				case Game_Battler.HateType.Mp: value_mp *= 0.5f; break;
				case Game_Battler.HateType.Hp: value_mp *= 1.0f; break;
				case Game_Battler.HateType.Sp: value_mp *= 1.0f; break;
			}
			float value_hp = value_mp / member_count;
			foreach (Game_Battler member in alive_members)
			{
				if (member == destination)
				{
					member.apply_hate(origin, value_mp);
				}
				else
				{
					member.apply_hate(origin, value_hp);
				}
			}
		}
	}
}
