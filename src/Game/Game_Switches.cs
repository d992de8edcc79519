/*
 * Holds boolean switches keyed by id in a dictionary created on first write; missing ids read as
 * false. Each indexer write marks the set touched and calls on_change. on_change runs the action
 * registered for that id, then schedules refreshes for subscribed ids: 0 refreshes active islands
 * in the world, and any other id schedules a map event refresh. Common events subscribe under
 * their negated id, and reading from a stream also marks the set touched.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using PELRILOR.Base;



namespace PELRILOR.Game {
	public class Game_Switches : IBinarizable{
		/// <summary>
		/// Written before the data and passed to the name formatter in ToString.
		/// </summary>
		public int type = 2;
		public SDictionary<int, bool> data;
		public const int halloween_seasonal_enabled = 126;
		public const int xmas_seasonal_enabled = 127;
		public const int carnival_seasonal_enabled = 139;
		public const int playstation = 370;
		public const int xbox = 371;
		public const int steam = 372;
		public const int switch_nintendo = 373;
		public const int android = 374;
		public const int ios = 375;
		public const int fishing = 340;


		SDictionary<int, HashSet<int>> subscribed_event_ids;
		SDictionary<int, Action> subscribed_actions;

		/// <summary>
		/// Set by any indexer write or by binary_read; default-state checks treat an untouched set
		/// as default.
		/// </summary>
		internal bool touched;

		public int count {
			get {
				return data?.Count ?? 0;
            }
        }

		public Game_Switches() {
        }
		/// <summary>
		/// Copies the dictionary only when the source has entries, so a null or empty source leaves
		/// data null. touched and subscriptions are not copied.
		/// </summary>
		public Game_Switches(Game_Switches data) {
			if (data != null && data.data != null && data.data.Count > 0) {
				this.data = new SDictionary<int, bool>(data.data);
			}
        }

		
		public bool this[int switch_id] {
			get {
				if (data == null) {
					return false;
				}
				bool result = false;
				data.TryGetValue(switch_id, out result);
				return result;
			}
			set {
				if (data == null) {
					data = new SDictionary<int, bool>();
				}
				data[switch_id] = value;
				touched = true;
				on_change(switch_id);
			}
		}

        public void binary_write(BinaryWriter bw) {
			bw.Write(type);
			bw.Write(data);
		}

		public void binary_read(BinaryReader br) {
			type = br.ReadInt32();
			data = br.Read<SDictionary<int, bool>>();
			
			touched = true;

		}

		public override string ToString() {
            if(this.data == null) {
				return base.ToString() + ": empty";
            }

			// Lists only ids below 1000, sorted, each named through the system database.
			return "Switches:\n" + String.Join("\n", this.data.Where(kv => kv.Key < 1000).OrderBy(kv => kv.Key).Select(kv => string.Format("{0}:{1}",Rpg.DataBase.system.make_sw_name(this.type, kv.Key, false),kv.Value)));
		}
		public void on_change(int switch_id) {
			if (subscribed_actions != null) {
				Action action = null;
				if (subscribed_actions.TryGetValue(switch_id, out action)) {
					action();
				}
			}
			if (subscribed_event_ids != null) {
				HashSet<int> event_ids = null;

				if (subscribed_event_ids.TryGetValue(switch_id, out event_ids)) {
					foreach (int event_id in event_ids) {
						if (event_id == 0) {
							GameLogic.world.refresh_active_islands();
						} else {
							GameLogic.map.schedule_event_refresh(event_id);
						}
					}
				}

            }
		}

		/// <summary>
		/// One action per id; subscribing again replaces the previous action.
		/// </summary>
		public void Subscribe_Action(int variable_id, Action action) {
			if (subscribed_actions == null) {
				subscribed_actions = new SDictionary<int, Action>();
			}
			subscribed_actions[variable_id] = action;
		}
		public void Subscribe_World(int switch_id) {
			if (subscribed_event_ids == null) {
				subscribed_event_ids = new SDictionary<int, HashSet<int>>();
			}
			// Id 0 marks a world subscription, so on_change refreshes active islands instead of a
			// map event.
			Subscribe_Id(switch_id, 0);
		}
		public void Subscribe_Event(int switch_id, int event_id) {
			if (subscribed_event_ids == null) {
				subscribed_event_ids = new SDictionary<int, HashSet<int>>();
			}
			Subscribe_Id(switch_id, event_id);
		}
		public void Subscribe_CommonEvent(int switch_id, int cevent_id) {
			if (subscribed_event_ids == null) {
				subscribed_event_ids = new SDictionary<int, HashSet<int>>();
			}
			// Negated so common events share the set with map events without sharing ids; common
			// event 5 is stored as -5.
			Subscribe_Id(switch_id, -cevent_id);
		}
		void Subscribe_Id(int switch_id, int event_id) {
			HashSet<int> events = null;
			if (!subscribed_event_ids.TryGetValue(switch_id, out events)) {
				events = new HashSet<int>();
				subscribed_event_ids.Add(switch_id, events);
			}
			// The HashSet ignores duplicate subscriptions.
			events.Add(event_id);
		}
		public void Unsubscribe_Event(int switch_id, int event_id) {
			if (subscribed_event_ids == null) return;
			Unsubscribe_Id(switch_id, event_id);
		}
		public void Unsubscribe_CommonEvent(int switch_id, int cevent_id) {
			if (subscribed_event_ids == null) return;
			Unsubscribe_Id(switch_id, -cevent_id);
		}
		void Unsubscribe_Id(int switch_id, int event_id) {
			HashSet<int> events = null;

			if (!subscribed_event_ids.TryGetValue(switch_id, out events)) {
				return;
			}
			// A set whose last id is removed stays in the table, empty.
			events.Remove(event_id);
		}

		/// <summary>
		/// Clears actions, subscriptions and switch values but leaves touched unchanged.
		/// </summary>
		public void dispose() {
            if (subscribed_actions != null) {
				foreach(var kv in subscribed_actions.ToArray()) {
					subscribed_actions.Remove(kv.Key);
				}
				subscribed_actions.Clear();
            }
			if (subscribed_event_ids != null) {
				subscribed_event_ids.Clear();
			}
			if(data != null) {
				data.Clear();
            }
        }
	}


}
