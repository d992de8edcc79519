/*
 * Keeps the player's progress for each achievement in a dictionary keyed by achievement id,
 * creating entries on first use from the indexer, IncreaseSteps, SetStepCodeCompleted and
 * Complete. Step changes raise onAchievementCompletionChanged, while the reset methods only
 * forward to their callbacks and change no data. Count and CompletedCount are cached, with -1
 * meaning not yet computed. Saving writes all keys and then all records, and loading pairs them
 * back up by position.
 */
using PELRILOR.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RM3 = PELRILOR.Rpg.DataBase;

namespace PELRILOR.Game
{
	/// <summary>
	/// Game_Achievements, progress of all achievements and their number of steps
	/// </summary>
	public class Game_Achievements : IBinarizable, IEnumerable<Game_Achievement>
	{
		#region Fields
		/// <summary>
		/// ID, Achievement
		/// </summary>
		private SDictionary<int, Game_Achievement> data = new SDictionary<int, Game_Achievement> ();
		/// <summary>
		/// -1 marks a cached count as stale, so the next read of Count or CompletedCount recounts
		/// it. IncreaseSteps, SetStepCodeCompleted and Complete set _countCompl back to -1 when an
		/// achievement ends up completed.
		/// </summary>
		private int _count = -1, _countCompl = -1;

		public Action<int> onAchievementCompletionChanged;
		public Action onAchievementResetChoose;
		public Action<int> onAchievementSingleResetChoose;
		public Action<bool, int> onShowAchi;
		public HashSet<int> achievements_out_of_sync = new HashSet<int> ();
		#endregion
		#region Properties
		public Game_Achievement this[int id]
		{
			get
			{
				Game_Achievement a = null;
				// An entry is created only when the static database has an element at this id.
				// Otherwise TryGetValue leaves a null, so the indexer returns null instead of
				// throwing.
				if (!data.ContainsKey (id) && RM3.achievements.ElementAtOrDefault (id) != null)
					data[id] = new Game_Achievement { id = id };
				data.TryGetValue (id, out a);
				return a;
			}
		}
		/// <summary>
		/// Number of achievements that can be loaded
		/// </summary>
		public int Count
		{
			get
			{
				if (_count == -1) {
					_count = data.Count (x => x.Value.steps_max > 0 && x.Value.enabled);
				}
				return _count;
			}
		}
		/// <summary>
		/// Number of achievements completed
		/// </summary>
		public int CompletedCount
		{
			get
			{
				if (_countCompl == -1)
					_countCompl = data.Count (x => x.Value.steps_max > 0 && x.Value.enabled && x.Value.steps == x.Value.steps_max);
				return _countCompl;
			}
		}
		public IEnumerable<int> Keys
		{
			get
			{
				return data.Keys.ToArray ();
			}
		}
		/// <summary>
		/// All the achievements loaded
		/// </summary>
		public IEnumerable<Game_Achievement> Values
		{
			get
			{
				return data.Values.ToArray ();
			}
		}
		#endregion
		#region Operators
		public void binary_write (System.IO.BinaryWriter bw)
		{
			// binary_read pairs the i-th key with the i-th record, so keys and values must be
			// written in the same enumeration order.
			var keys = data.Keys.ToArray ();
			bw.Write (keys.Length);
			for (int i = 0; i < keys.Length; i++)
				bw.Write (keys[i]);
			var achi = data.Values.ToArray ();
			for (int i = 0; i < achi.Length; i++)
				bw.Write (achi[i]);
		}

		/// <summary>
		/// The layout is a count, that many ids, then that many achievement records. Entries with
		/// those ids are overwritten, and other entries already present are kept.
		/// </summary>
		public void binary_read (System.IO.BinaryReader br)
		{
			int l = br.ReadInt32 ();
			int[] keys = new int[l];
			for (int i = 0; i < l; i++)
			{
				keys[i] = br.ReadInt32 ();
			}
			for (int i = 0; i < l; i++)
				data[keys[i]] = br.Read<Game_Achievement> ();
		}
		#endregion
		#region Methods
		public void IncreaseSteps (int achi_id, int additional, bool force_refresh = false)
		{
			if (!data.ContainsKey (achi_id))
				data[achi_id] = new Game_Achievement { id = achi_id };
			var a = data[achi_id];
			int n = a.steps + additional;
			// last_val is a truncated whole percentage, while new_val keeps its fraction. With
			// steps_max 3, going from 1 to 2 steps compares 33 with 66.67, which fires the event.
			// Totals past steps_max are clamped, so 2 + 5 becomes 3.
			int last_val = (int)((float)a.steps / (float)a.steps_max * 100);
			if (n > a.steps_max)
				n = a.steps_max;
			// force_refresh re-applies an unchanged value, which can fire the event again for an
			// achievement that is already completed.
			if (n != a.steps || force_refresh)
			{
				a.steps = n;
				float new_val = ((float)a.steps / (float)a.steps_max * 100);
				if (a.completed)
					_countCompl = -1;
				if (a.completed || new_val != last_val)
					onAchievementCompletionChanged?.Invoke (achi_id);
				return;
			}
			return;
		}

		/// <summary>
		/// Progress here is the number of distinct required codes reached, not a sum. With required
		/// codes {5, 7, 9} and steps_max 3, completing 7 first sets steps to 1, and repeating 7
		/// returns early.
		/// </summary>
		public void SetStepCodeCompleted (int achi_id, int code)
		{
			if (!data.ContainsKey (achi_id))
			{
				data[achi_id] = new Game_Achievement { id = achi_id };
				if (RM3.achievements.ElementAtOrDefault (achi_id) == null)
					throw new IndexOutOfRangeException (string.Format ("{0} was required", achi_id));
			}
			var a = data[achi_id];
			if (!a.required_special_steps.Contains (code) || a.completed_special_steps.Contains (code))
				return; //Invalid/Already accounted for or doesn't need
			a.completed_special_steps.Add (code);
			int n = a.completed_special_steps.Count ();
			int last_val = (int)((float)a.steps / (float)a.steps_max * 100);
			if (n > a.steps_max)
				n = a.steps_max;
			if (n != a.steps)
			{
				a.steps = n;
				float new_val = ((float)a.steps / (float)a.steps_max * 100);
				if (a.completed)
					_countCompl = -1;
				if (a.completed || new_val != last_val)
					onAchievementCompletionChanged?.Invoke (achi_id);
				return;
			}
		}

		public void Clear ()
		{
			data.Clear ();
		}

		public void Remove (int achi_id)
		{
			data.Remove (achi_id);
		}

		public void ResetAllAchi ()
		{
			onAchievementResetChoose?.Invoke ();
		}

		public void ResetAchi (int achi_id)
		{
			onAchievementSingleResetChoose?.Invoke (achi_id);
		}

		/// <summary>
		/// Already completed achievements return before the event, so it fires once per completion
		/// through this path.
		/// </summary>
		public void Complete (int achi_id)
		{
			if (!data.ContainsKey (achi_id))
				data[achi_id] = new Game_Achievement { id = achi_id };
			var a = data[achi_id];
			if (a.completed)
				return;
			a.set_completed ();
			_countCompl = -1;
			onAchievementCompletionChanged?.Invoke (achi_id);
		}

		public void SetAchi (int id, Game_Achievement achi)
		{
			data[id] = achi;
		}
		#endregion
		#region Enumerables
		/// <summary>
		/// This enumerates the live dictionary, whereas Keys and Values return array copies that
		/// stay valid if the dictionary changes, for example when the indexer adds an entry during
		/// a loop.
		/// </summary>
		public IEnumerator<Game_Achievement> GetEnumerator ()
		{
			return data.Values.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return data.Values.GetEnumerator ();
		}
		#endregion

		internal void Reveal (int achi_id)
		{
			MyDebug.Break ();
		}
	}
}
