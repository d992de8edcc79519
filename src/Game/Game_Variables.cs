/*
 * Holds integer variables keyed by id in a dictionary created on first write; absent ids read as
 * 0. Indexer writes mark the set touched and call on_change. on_change runs the action registered
 * for the id and schedules a map event refresh for each subscribed id; unlike switches, id 0 gets
 * no world-level handling. Common events are stored under negated ids, and binary_read also marks
 * the set touched.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;




using System.Runtime.CompilerServices;

using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Game {
	public class Game_Variables : IBinarizable{
		/// <summary>
		/// Written before the data and passed to the name formatter in ToString.
		/// </summary>
		public int type = 2;
		internal SDictionary<int, int> data;




		SDictionary<int, HashSet<int>> subscribed_event_ids;
		SDictionary<int, Action> subscribed_actions;


		public const int halloween_year_var_id = 67;
		public const int XMAS_year_var_id = 200;
		public const int CARNIVAL_year_var_id = 219;
		public const int halloween_year_to_skip_var_id = 201;
		public const int XMAS_year_to_skip_var_id = 202;
		public const int CARNIVAL_year_to_skip_var_id = 220;

		public const int event_displayeffectscale = 1000;
		public const int event_displayeffectoffy = 1001;
		public const int event_displayeffectoffx = 1002;
		internal const int daynight_mode_id = 12;
		






		/// <summary>
		/// Set by indexer writes and binary_read; default-state checks treat an untouched set as
		/// default.
		/// </summary>
		internal bool touched;

		public int count {
			get {
				return data?.Count ?? 0;
            }
        }

		public Game_Variables() {
        }

		/// <summary>
		/// Copies only a non-empty source, so data stays null otherwise; subscriptions and touched
		/// are not copied.
		/// </summary>
		public Game_Variables(Game_Variables data) {
			if (data != null && data.data != null && data.data.Count > 0) {
				this.data = new SDictionary<int, int>(data.data);
			}
        }

		public int this[int variable_id] {
			get {
				if (data == null) {
					return 0;
				}
				int result = 0;

				data.TryGetValue(variable_id, out result);
				return result;
			}
			set {
				if (data == null) {
					data = new SDictionary<int, int>();
				}
				// Storing 0 keeps the key and counts toward count, but default-state checks treat
				// such entries like absent ones.
				data[variable_id] = value;
				touched = true;
				on_change(variable_id);
			}
		}

        public void binary_write(BinaryWriter bw) {
			bw.Write(type);
			bw.Write(data);
		}

		public void binary_read(BinaryReader br) {
			type = br.ReadInt32();
			data = br.Read<SDictionary<int, int>>();

			touched = true;
		}

		public override string ToString() {
			if (this.data == null) {
				return base.ToString();
			}

			// Lists every id sorted, without the 1000 cutoff used for switches.
			return "Variables:\n" + String.Join("\n", this.data.OrderBy(kv => kv.Key).Select(kv => string.Format("{0}:{1}", Rpg.DataBase.system.make_var_name(this.type, kv.Key, false), kv.Value)));
		}
		public void on_change(int variable_id) {
            if (subscribed_actions != null) {
				Action action = null;
				if (subscribed_actions.TryGetValue(variable_id, out action)) {
					action();
                }
            }
			if (subscribed_event_ids == null) return;

			HashSet<int> event_ids = null;

			if (!subscribed_event_ids.TryGetValue(variable_id, out event_ids)) {
				return;
			}


			// Each subscriber, negated common event ids included, goes to schedule_event_refresh
			// unchanged.
			foreach (int event_id in event_ids) {
				GameLogic.map.schedule_event_refresh(event_id);
			}
		}

		//subscribing to events 

		public void Subscribe_Action(int variable_id, Action action) {
			if (subscribed_actions == null) {
				subscribed_actions = new SDictionary<int, Action>();
			}

			// One action per id; a later subscription replaces it.
			subscribed_actions[variable_id] = action;
		}

		
		public void Subscribe_Event(int variable_id, int event_id) {
			if (subscribed_event_ids == null) {
				subscribed_event_ids = new SDictionary<int, HashSet<int>>();
			}
			Subscribe_Id(variable_id, event_id);
		}
		public void Subscribe_CommonEvent(int variable_id, int cevent_id) {
			if (subscribed_event_ids == null) {
				subscribed_event_ids = new SDictionary<int, HashSet<int>>();
			}
			Subscribe_Id(variable_id, -cevent_id);
		}
		void Subscribe_Id(int variable_id, int event_id) {
			HashSet<int> events = null;
			if (!subscribed_event_ids.TryGetValue(variable_id, out events)) {
				events = new HashSet<int>();
				subscribed_event_ids.Add(variable_id, events);
			}
			// Duplicate subscriptions are ignored by the HashSet.
			events.Add(event_id);
		}
		public void Unsubscribe_Event(int variable_id, int event_id) {
			if (subscribed_event_ids == null) return;
			Unsubscribe_Id(variable_id, event_id);
		}
		public void Unsubscribe_CommonEvent(int variable_id, int cevent_id) {
			if (subscribed_event_ids == null) return;
			Unsubscribe_Id(variable_id, -cevent_id);
		}
		void Unsubscribe_Id(int variable_id, int event_id) {
			HashSet<int> events = null;


			if (!subscribed_event_ids.TryGetValue(variable_id, out events)) {
				return;
			}
			// An emptied set stays in the table.
			events.Remove(event_id);
		}

		/// <summary>
		/// Clears actions, subscriptions and values; touched keeps its value.
		/// </summary>
		public void dispose() {
			if (subscribed_actions != null) {
				foreach (var kv in subscribed_actions.ToArray()) {
					subscribed_actions.Remove(kv.Key);
				}
				subscribed_actions.Clear();
			}
			if (subscribed_event_ids != null) {
				subscribed_event_ids.Clear();
			}
			if (data != null) {
				data.Clear();
			}
		}
	}
}
