/*
 * Tracks each quest's Progress record, plus an ordered list of active [quest_id, step_id] pairs
 * whose end is the most recent step. AddStep, CompleteStep, HideStep and Complete create a
 * Progress on first use, change its step sets, and push notifications onto the static
 * quest_notifications queue for consumers to dequeue. Completing a step pops completed pairs off
 * the end of the active list until it reaches a pair that is still open. The active list is saved
 * after the progress array, but only above a version threshold.
 */
using PELRILOR.Base;
using System.Collections.Generic;
using System.Linq;
using RL = PELRILOR.Rpg.DataBase;

namespace PELRILOR.Game
{
	/// <summary>
	/// Game_Quests, Quest Related
	/// </summary>
	public class Game_Quests : IBinarizable
	{
		#region Properties
		/// <summary>
		/// This queue is static, so every instance shares it, and entries stay until something
		/// dequeues them.
		/// </summary>
		public static Queue<QuestNotification> quest_notifications = new Queue<QuestNotification> ();

		/// <summary>
		/// Unfinished quests sort first because false orders before true. Ties are broken by the
		/// most recent change, then by higher quest priority.
		/// </summary>
		public Progress[] get_active_progress ()
		{
			return progresses
				.OrderBy (x => x.completed)
				.ThenByDescending (x => x.last_changed_total_s)
				.ThenByDescending (x => RL.quests [x.quest_id].priority)
				.ToArray ();
		}

		public Progress get_progress (int quest_id)
		{
			return progresses.FirstOrDefault (x => x.quest_id == quest_id);
		}
		#endregion
		#region IO
		List<Progress> progresses = new List<Progress> ();

		public void binary_read (System.IO.BinaryReader br)
		{
			// A null array is treated as empty, so the list is never null after loading.
			var ps = br.ReadArrayOfBin<Progress> ();
			if (ps == null)
				ps = new Progress[0];
			progresses = new List<Progress> (ps);
			// Saves below version 216 have no active-step section. The read entries are appended
			// to whatever active_quest_steps already holds.
			if (GameData_Player.version_id < 216)
				return;
			int l = br.ReadInt32 ();
			for (int i = 0; i < l; ++i)
			{
				// Array initializers evaluate left to right, so the quest id is read before the
				// step id, matching the write order.
				int[] ar = { br.ReadInt32 (), br.ReadInt32 () };
				active_quest_steps.Add (ar);
			}
		}

		public void binary_write (System.IO.BinaryWriter bw)
		{
			bw.Write (progresses.ToArray ());
			// Reading checks the player save version, while writing checks the database system
			// version.
			if (RL.system.version_id < 216)
				return;
			bw.Write (active_quest_steps.Count);
			for (int i = 0; i < active_quest_steps.Count; ++i)
			{
				int[] c = active_quest_steps[i];
				bw.Write (c[0]);
				bw.Write (c[1]);
			}
		}
		#endregion

		/// <summary>
		/// Last=most recent step added
		/// </summary>
		public int[] last_active_step
		{
			get
			{
				// Returns null when the list is empty.
				return active_quest_steps?.LastOrDefault ();
			}
			set
			{
				// Pairs are compared by their values, so an equal pair anywhere in the list is
				// removed before this one is placed at the end.
				active_quest_steps.RemoveAll (X => X[0] == value[0] && X[1] == value[1]);
				active_quest_steps.Add (value);
			}
		}
		List<int[]> active_quest_steps = new List<int[]> ();

		#region Methods
		internal void AddStep (int quest_id, int step_id)
		{
			Progress p = progresses.FirstOrDefault (x => x.quest_id == quest_id);
			if (p == null)
			{
				p = new Progress (quest_id);
				progresses.Add (p);
			}
			var r = p.AddStep (step_id);
			// Progress.AddStep returns false for a step that is already started or completed, so
			// repeat calls add no duplicate pair and no notification.
			if (r)
			{
				active_quest_steps.Add (new[] { quest_id, step_id });
				quest_notifications.Enqueue (new QuestNotification (QuestNotification.Type.StepAdded, quest_id, step_id));
			}
		}

		internal void CompleteStep (int quest_id, int step_id)
		{
			Progress p = progresses.FirstOrDefault (x => x.quest_id == quest_id);
			if (p == null)
			{
				p = new Progress (quest_id);
				progresses.Add (p);
			}
			// This marks the step completed even if it was never started, and it notifies only the
			// first time.
			var r = p.CompleteStep (step_id);
			if (r)
				quest_notifications.Enqueue (new QuestNotification (QuestNotification.Type.StepCompleted, quest_id, step_id));
			int[] l = active_quest_steps.LastOrDefault ();
			// Only completed pairs at the end are popped. For example, with [[1,2],[3,4]] where
			// 1/2 is already done, completing 3/4 pops both pairs, but a completed pair below an
			// open one stays.
			if (l != null)
				while (l != null && isQuestStepCompleted (l[0], l[1]) && active_quest_steps.Count > 0)
				{
					active_quest_steps.RemoveAt (active_quest_steps.Count - 1);
					l = active_quest_steps.LastOrDefault ();
				}
		}
		
		public bool isQuestStepCompleted(int quest_id, int step_id)
		{
			Progress p = progresses.FirstOrDefault (x => x.quest_id == quest_id);
			if (p == null) return false;
			return p.isStepCompleted (step_id);
		}

		internal void HideStep (int quest_id, int step_id)
		{
			Progress p = progresses.FirstOrDefault (x => x.quest_id == quest_id);
			if (p == null)
			{
				p = new Progress (quest_id);
				progresses.Add (p);
			}
			// Hiding changes neither the active list nor the notification queue.
			p.HideStep (step_id);
		}

		internal void Complete (int quest_id)
		{
			Progress p = progresses.FirstOrDefault (x => x.quest_id == quest_id);
			if (p == null)
			{
				p = new Progress (quest_id);
				progresses.Add (p);
			}
			p.Complete ();
			int[] l = active_quest_steps.LastOrDefault ();
			if (l != null)
				while (l != null && isQuestStepCompleted (l[0], l[1]) && active_quest_steps.Count > 0)
				{
					// Unlike CompleteStep, a StepCompleted notification is queued for each popped
					// pair, because Progress.Complete queues nothing itself.
					quest_notifications.Enqueue (new QuestNotification (QuestNotification.Type.StepCompleted, l[0], l[1]));
					active_quest_steps.RemoveAt (active_quest_steps.Count - 1);
					l = active_quest_steps.LastOrDefault ();
				}
		}
		#endregion
		#region Subclasses
		/// <summary>
		/// Game_Quests.Progress, progress status of a quest
		/// </summary>
		public class Progress : IBinarizable
		{
			#region Fields
			public int quest_id;
			public HashSet<int> started_steps = new HashSet<int> ();
			public HashSet<int> hidden_steps = new HashSet<int> ();
			public HashSet<int> completed_steps = new HashSet<int> ();
			public int last_changed_total_s;
			#endregion
			#region Properties
			public bool completed
			{
				get
				{
					// A Progress with no started steps counts as completed, including a new one.
					// After AddStep it becomes unfinished.
					return started_steps == null || started_steps.Count == 0;
				}
			}
			public bool started = true;
			#endregion
			#region Constructors
			public Progress () { }
			public Progress (int quest_id)
			{
				this.quest_id = quest_id;
			}
			#endregion
			#region IO
			public void binary_read (System.IO.BinaryReader br)
			{
				quest_id = br.ReadInt32 ();
				// The stored flag is read only to advance the stream, since completed is derived
				// from started_steps.
				var _completed = br.ReadBoolean ();
				started = br.ReadBoolean ();
				var _started_steps = br.ReadArrayOf<int> (true);
				if (_started_steps == null)
					_started_steps = new int[0];
				started_steps = new HashSet<int> (_started_steps);
				var _hidden_steps = br.ReadArrayOf<int> (true);
				if (_hidden_steps == null)
					_hidden_steps = new int[0];
				hidden_steps = new HashSet<int> (_hidden_steps);
				var _completed_steps = br.ReadArrayOf<int> (true);
				if (_completed_steps == null)
					_completed_steps = new int[0];
				completed_steps = new HashSet<int> (_completed_steps);
				// last_changed_total_s exists only from version 172, and both read and write check
				// the same version field.
				if (GameData_Player.version_id < 172)
					return;
				last_changed_total_s = br.ReadInt32 ();
			}

			public void binary_write (System.IO.BinaryWriter bw)
			{
				bw.Write (quest_id);
				bw.Write (completed);
				bw.Write (started);
				bw.Write (started_steps.ToArray ());
				bw.Write (hidden_steps.ToArray ());
				bw.Write (completed_steps.ToArray ());
				if (GameData_Player.version_id < 172)
					return;
				bw.Write (last_changed_total_s);
			}
			#endregion
			#region Methods
			public Rpg.Quest.Step[] get_active_steps ()
			{
				var l = RL.quests[quest_id].steps;
				// Started step ids are matched to their step definitions by list_id and ordered
				// highest priority first.
				return started_steps.Select (step_id => l.FirstOrDefault (x => x.list_id == step_id)).OrderByDescending (x => x.priority).ToArray ();
			}
			public Rpg.Quest.Step[] get_completed_steps ()
			{
				var l = RL.quests[quest_id].steps;
				return completed_steps.Select (step_id => l.FirstOrDefault (x => x.list_id == step_id)).OrderByDescending (x => x.priority).ToArray ();
			}

			internal bool AddStep (int step_id)
			{
				// The timestamp is updated even when the step is already known. It drives the
				// recency sort in get_active_progress.
				last_changed_total_s = GameLogic.system.playtime;
				if (!completed_steps.Contains (step_id) && !started_steps.Contains (step_id))
				{
					started_steps.Add (step_id);
					return true;
				}
				return false;
			}

			internal void Complete ()
			{
				foreach (int i in started_steps)
				{
					if (!completed_steps.Contains (i))
						completed_steps.Add (i);
				}
				started_steps.Clear ();
			}

			internal void HideStep (int step_id)
			{
				if (started_steps.Contains (step_id))
					started_steps.Remove (step_id);
				if (!hidden_steps.Contains (step_id))
					hidden_steps.Add (step_id);
			}

			/// <summary>
			/// Returns true only when the step newly enters completed_steps, which decides whether
			/// a notification is queued.
			/// </summary>
			internal bool CompleteStep (int step_id)
			{
				if (started_steps.Contains (step_id))
					started_steps.Remove (step_id);
				if (!completed_steps.Contains (step_id))
				{
					completed_steps.Add (step_id);
					return true;
				}
				return false;
			}

			public bool isStepCompleted (int step_id)
			{
				return completed_steps.Contains (step_id);
			}
			#endregion
		}
		#endregion
	}

	public class QuestNotification
	{
		public enum Type
		{
			StepAdded, StepCompleted
		}
		Type _type;
		int quest_id, step_id;

		public QuestNotification (Type type, int quest_id, int step_id)
		{
			_type = type;
			this.quest_id = quest_id;
			this.step_id = step_id;
		}

		public Type type
		{
			get
			{
				return _type;
			}
		}

		public string StepName
		{
			get
			{
				// When no step definition has this list_id, the name is the literal text "null".
				var step = RL.quests[quest_id].steps.FirstOrDefault (x => x.list_id == step_id);
				if (step == null) return "null";
				return step.name.localization;
			}
		}
	}
}
