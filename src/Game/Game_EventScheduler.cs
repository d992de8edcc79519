using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using PELRILOR.Rpg;

namespace PELRILOR.Game {
	/// <summary>
	/// Game Event Scheduler (delayed event execution).
	/// This class implements delayed event execution functionality and stores the status of the delayed execution.
	/// </summary>
	public class Game_EventScheduler : IBinarizable {

		public override string ToString() {
			return String.Join("\n", scheduleList.Select( x => x.Value.ToString()));
		}

		/// <summary>
		/// List of schedules
		/// </summary>
		SortedDictionary<long, EventSchedule> scheduleList;

		/// <summary>
		/// Next ticket to be executed
		/// </summary>
		EventSchedule next_scheduled_item = null;

		bool _paused = false;
		public bool paused {
			get { return _paused; }
		}
		long _paused_time;

		//this is # of updates 
		int counter;

		EventSchedule currently_running_schedule = null;
		bool currently_running_schedule_removed = false;


		/// <summary>
		/// Delayed execution ticket class
		/// </summary>
		public class EventSchedule : IBinarizable { 

			/**<summary>the_game.current_player_index at the time scheduled</summary>*/
			internal int player_index; 
			/** <summary>id of the island on which this schedule runs.</summary> */
			internal int island_id;
			/** <summary> id of the map in which this schedule runs.</summary> */
			internal int map_id;
			/** <summary>id of the Event (Game_Event ) which initiated the schedule. (should be 0 for remote scheduled calls)</summary>*/
			internal int event_id; 
			/**<summary>call stack depth</summary>*/
			internal int depth;
			/**<summary>id of the Common Event data to run</summary>*/
			internal int cevent_id;
			/**<summary>in seconds</summary>*/
			internal float delay;

			public override string ToString() {
				return $"P:{player_index} CE:{DataBase.common_events[cevent_id].name} {time} Eid:{event_id}";
			}

			/**<summary>time in engine ticks</summary>*/
			internal long time;

			/**<summary>Time in seconds between iterations.<br />
			 * To schedule a clock, set to a nonzero value.<br />
			 * The clocks are subject to a slight amount of randomness - <b>never</b> use <c>period</c> for synchronised events!</summary>*/
			internal float period;

			/**<summary>If true this schedule will be deleted if the Game_Event specified by map_id and event_id is erased.</summary>*/
			internal bool event_required;

			/**<summary>If the schedule has already started executing this will be an interpreter to run the associated common event, which will be running.</summary>*/
			internal Game_Interpreter interpreter_temp;

			/**<summary>When to next reschedule if the execution of the common event was blocked or necessary map or event was not loaded.</summary> */
			internal float reschedule_time = 3;

			internal int last_counter = 0;

			public EventSchedule() { }

			/// <summary>
			/// Create a new delayed execution ticket
			/// </summary>
			/// <param name="player_index">The_game.current_player_index index of the player</param>
			/// <param name="island_id">Identification number of the island in which the schedule runs.</param>
			/// <param name="map_id">Identifier of the map where this schedule runs, or 0 for global</param>
			/// <param name="event_id">Identification number of the event that initiated this schedule, or 0 for global (note this field is used to determine if interpreter that ran the schedule was on the same map as the new scheduled event)</param>
			/// <param name="depth">Call stack depth</param>
			/// <param name="cevent_id">common event id to execute</param>
			/// <param name="delay">Delay until execution in seconds (0 for immediate)</param>
			/// <param name="event_required">Should this schedule run only when player is on the same map and the scheduling event is not erased</param>
			public EventSchedule(int player_index, int island_id, int map_id, int event_id, int depth, int cevent_id, float delay, bool event_required) {
				this.player_index = player_index;
				this.island_id = island_id;
				this.map_id = map_id;
				this.event_id = event_id;
				this.depth = depth;
				this.cevent_id = cevent_id;

				this.delay = delay;
				this.event_required = event_required;
				// Up to GM.rand()/60 seconds of jitter is added, so two tickets made in the same
				// frame seldom share a key. Example: a delay of 2 s with rand() = 30 gives 2.5 s,
				// which is 2.5 * 60 * 10 = 1500 ticks past now.
				double delay1 = delay + GM.rand() / 60d;
				time = GameLogic.system.game_ticks * 10 + SecondsToSchedulerTicks(delay1); 
			}

			public EventSchedule(int player_index, int island_id, int map_id, int event_id, int depth, int cevent_id, float delay, float period, bool event_required) : 
				this(player_index, island_id, map_id, event_id, depth, cevent_id, delay, event_required) {
				
				this.period = period;
			}

			public void binary_read(BinaryReader br) {
				
				// Saves older than version 181 store an absolute DateTime, which is converted to
				// ticks since game start. binary_write has to mirror this branch, or older saves
				// will not load.
				if (GameData_World.version_id < 181) {
					DateTime time_s = new DateTime(br.ReadInt64());
					time = SecondsToSchedulerTicks((time_s - GameLogic.game_start_datetime).TotalSeconds);
				} else
					time = br.ReadInt64();
				island_id = br.ReadInt32();
				map_id = br.ReadInt32();
				event_id = br.ReadInt32();
				depth = br.ReadInt32();
				cevent_id = br.ReadInt32();
				
				delay = br.ReadSingle();
				period = br.ReadSingle();
				event_required = br.ReadBoolean();
			}

			public void binary_write(BinaryWriter bw) {
				if (GameData_World.version_id < 181) {
					DateTime dt_time = GameLogic.game_start_datetime + TimeSpan.FromSeconds(SchedulerTicksToSeconds(time));
					bw.Write(dt_time.Ticks);
				} else
					bw.Write(time);

				bw.Write(island_id);
				bw.Write(map_id);
				bw.Write(event_id);
				bw.Write(depth);
				bw.Write(cevent_id);
				
				bw.Write(delay);
				bw.Write(period);
				bw.Write(event_required);
			}

			internal void next_iteration() {
				// Repeating tickets drift by up to 10 ticks per iteration, which is why period
				// must not be used for synchronised events.
				time += SecondsToSchedulerTicks(period) + (uint)GM.rand(10);
			}

			/// <summary>
			/// Seconds become 60 steps per second, truncated, then scaled by 10 to scheduler ticks,
			/// so 1.5 s gives 90 * 10 = 900. Fractions below one sixtieth of a second are lost.
			/// </summary>
			internal static long SecondsToSchedulerTicks(float seconds) => (long) (seconds * 60f) * 10;
			internal static long SecondsToSchedulerTicks(double seconds) => (long) (seconds * 60d) * 10;
			/// <summary>
			/// This is the inverse of the conversion above: 600 scheduler ticks make one second.
			/// </summary>
			static double SchedulerTicksToSeconds(long ticks) => ticks / 600d;

		}
		List<Game_Interpreter> running_interpreters = new List<Game_Interpreter>();

		/// <summary>
		/// Create a new delay execution scheduler
		/// </summary>
		public Game_EventScheduler() {
			scheduleList = new SortedDictionary<long, EventSchedule>();
		}

		public void binary_read(BinaryReader br) {
			if (GameData_World.version_id < 181) {
				long game_start_ticks = br.ReadInt64();
				long time_zone_ticks = br.ReadInt64();
			
				DateTimeOffset start_time = new DateTimeOffset(game_start_ticks, new TimeSpan(time_zone_ticks));
				TimeSpan span = DateTimeOffset.Now - start_time;				
				GameLogic.game_start_datetime = start_time.UtcDateTime;
				
				var old_list = br.ReadArrayOfBin<EventSchedule>();

				scheduleList = new SortedDictionary<long, EventSchedule>();
				for (int i = 0; i < old_list.Length; i++)
					internal_add_single(old_list[i]);
				
				//old
				refresh();
			} else {
				var server_events = br.ReadArrayOfBin<EventSchedule>();
				scheduleList = new SortedDictionary<long, EventSchedule>();
				// Very large loaded lists keep only the first ticket per island for each common
				// event, map and event combination, which drops duplicates left by earlier
				// sessions.
				if (server_events.Length > 1_000) {
					Dictionary<int, List<EventSchedule>>  dict_by_island = new();
					for (int i = 0; i < server_events.Length; i++) {
						EventSchedule ev = server_events[i];
						if (!dict_by_island.TryGetValue(ev.island_id, out var ev_list)) {
							ev_list = new List<EventSchedule>();
							dict_by_island[ev.island_id] = ev_list;
							// The first ticket seen for an island is always kept.
							ev_list.Add(ev);
						} else if (!ev_list.Any( x => x.cevent_id == ev.cevent_id && x.map_id == ev.map_id && x.event_id == ev.event_id)) {
							ev_list.Add(ev);
						}
					}
					server_events = dict_by_island.SelectMany( x => x.Value).ToArray();
				}

				foreach (var item in server_events) {
					internal_add_single(item);
				}

				refresh();
			}
		}

		void refresh() {
			// On an empty list FirstOrDefault returns a default pair, so next_scheduled_item
			// becomes null, and update then does nothing.
			var item = scheduleList.FirstOrDefault();
			
			next_scheduled_item =  item.Value;
		}

		public void binary_write(BinaryWriter bw) {    

			if (GameData_World.version_id < 181) {
				bw.Write(DateTimeOffset.Now.Ticks);
				bw.Write(DateTimeOffset.Now.Offset.Ticks);
			}

			// Paused tickets hold stale times, so unpausing first shifts them by the paused span
			// before they are written. The paused state is restored afterwards.
			bool was_paused = false;
			if (_paused) {
				unpause();
				was_paused = true;
			}

			EventSchedule[] schedule_list;
			schedule_list = scheduleList.Values.ToArray();

			bw.Write(schedule_list);
			
			if (was_paused) {
				pause();
			}
		}

		public void add_to_scheduler(EventSchedule[] schedule_arr_island) {
			if (schedule_arr_island is null)
				return;
			
			add(schedule_arr_island);
		}

		public void remove_from_scheduler() {
			var item_queue = scheduleList.Where(x => x.Value.event_required && x.Value.island_id == GameLogic.island.island_id && x.Value.map_id == GameLogic.map.map_id).ToArray();
			if (item_queue.Length == 0)
				return;

			// Tickets bound to the current map are moved into the map's own data so they can come
			// back with add_to_scheduler. An array that already exists is left as it is, and it is
			// only written into if it was just created here.
			if (GameLogic.island.maps_data[GameLogic.map.map_id].schedule_array == null) 
				GameLogic.island.maps_data[GameLogic.map.map_id].schedule_array = new EventSchedule[item_queue.Length];
			else
				MyDebug.BreakDisabled();

            for (int i = 0; i < item_queue.Length; i++)
                GameLogic.island.maps_data[GameLogic.map.map_id].schedule_array[i] = item_queue[i].Value;


            foreach (var item in item_queue) {
				scheduleList.Remove( item.Key);
			}

			refresh();
		}

		/// <summary>
		/// Add ticket to execute common event after a given time
		/// </summary>
		/// <param name="event_id">Identifier of the Game_Event to execute this common event</param>
		/// <param name="cevent_id">Identifier of the common event to execute</param>
		/// <param name="delay">Delay time in seconds</param>
		/// <param name="player_index">Index of player who scheduled this, 0 for first local player</param>
		/// <param name="event_required">Should we cancel the execution if this game_event is erased</param>
		/// <exception cref="InvalidOperationException">If you try to schedule while the scheduler is paused</exception>
		internal void delay(int player_index, int island_id, int map_id, int event_id, int depth, int cevent_id, float delay, bool event_required) {
			
			var item = new EventSchedule(player_index, island_id, map_id, event_id, depth, cevent_id, delay, event_required);
			add(item);
		}
		
		/// <summary>
		/// Add ticket to execute common event after a given time, and at given period after that
		/// </summary>
		/// <param name="event_id">Identifier of the Game_Event to execute this common event</param>
		/// <param name="cevent_id">Identifier of the common event to execute</param>
		/// <param name="delay">Delay time in seconds</param>
		/// <param name="period">Time in seconds between iterations</param>
		/// <param name="player_index">Index of player who scheduled this, 0 for first local player</param>
		/// <param name="event_required">Should we cancel the execution if this game_event is erased</param>
		/// <exception cref="InvalidOperationException">If you try to schedule while the scheduler is paused</exception>
		internal void schedule(int player_index, int island_id, int map_id, int event_id, int depth, int cevent_id, float delay, float period, bool event_required) {
			
			var item = new EventSchedule(player_index, island_id, map_id, event_id, depth, cevent_id, delay, period, event_required);
			add(item);
		}

		/// <summary>
		/// Add a ticket to the queue
		/// </summary>
		/// <param name="schedule">Ticket</param>
		/// <exception cref="InvalidOperationException">if attempted when paused</exception>
		void add(EventSchedule schedule) {
			// Adding while paused would mix unshifted times with the times unpause shifts later,
			// so it throws instead.
			if (_paused)
				throw new InvalidOperationException("Cannot schedule while scheduler is paused");

			// Pending removals are applied first, so a newly added ticket cannot be caught by a
			// removal queued earlier.
			if (events_to_remove.Count > 0) {
				remove_schedules();
				refresh();
			}
			
			internal_add_single(schedule);


			// A full refresh is only needed when the new ticket becomes the earliest one.
			if ((next_scheduled_item == null) || ((schedule != null) && (schedule.time < next_scheduled_item.time))) {
				refresh();
			}
		}

		/// <summary>
		/// Keys must be unique, so a clashing time is moved later one tick at a time. A ticket that
		/// is already stored under another key is removed first, so the same object is never held
		/// twice.
		/// </summary>
		void internal_add_single(EventSchedule schedule) {
			//We don't want to crash, there is some non-determinism involved that can cause the Key to exist twice
			while (scheduleList.ContainsKey(schedule.time))
				schedule.time = schedule.time + 1;

			try {
				while (scheduleList.ContainsValue(schedule)) {
					var item = scheduleList.Find(ts => ts.Value == schedule);
					long key = item.Key;
					// An entry stored under a key of 0 or less is never removed here, so the loop
					// would not end; the catch below only logs failures and then adds the ticket
					// anyway.
					if (key > 0)
                        scheduleList.Remove(key);
				}
			}
			catch (Exception ex) {
				MyDebug.LogError(7, "Unable fix in internal_add_single", ex);
			}
			scheduleList.Add(schedule.time, schedule);
		}

		/// <summary>
		/// Add multiple tickets to the queue, should be used when applying a lot of shedules
		/// ("Process common events" on debug events for example, or deserialising when adding remote schedules)
		/// so as to avoid unnecessary loops through the events (refresh).
		/// </summary>
		/// <param name="schedules">Ticket list (array)</param>
		/// <exception cref="InvalidOperationException">if attempted when paused</exception>
		void add(IEnumerable<EventSchedule> schedules) {
			if (_paused)
				throw new InvalidOperationException("Cannot schedule while scheduler is paused");

			if (events_to_remove.Count > 0) {
				remove_schedules();
				refresh();
			}

			foreach (var item in schedules) {
				internal_add_single(item);
			}

			refresh();
		}

		/// <summary>
		/// Number of scheduled events
		/// </summary>
		/// <returns></returns>
		public int Count() {
			return scheduleList.Count;
		}
		

		/// <summary>
		/// Update processing (every frame)
		/// </summary>
		public void update() {
			// The counter goes up even while paused; it gives the frame number stored in
			// last_counter.
			counter++;
			
			if (_paused == true)
				return;

			if (events_to_remove.Count > 0) {
				remove_schedules();
				refresh();
			}

			// Stepping the index back after RemoveAt keeps the element that moved into the freed
			// slot from being skipped.
			for (int i = 0; i < running_interpreters.Count; i++) {
				Game_Interpreter running_ce_interpreter = running_interpreters[i];
				running_ce_interpreter.update();
				if (running_ce_interpreter.scheduled_dispose) 
					running_ce_interpreter.Dispose();
				
				if (running_ce_interpreter.is_running == false) {
					running_interpreters.RemoveAt(i);
					i--;
				}					
			}

			long time = GameLogic.system.game_ticks * 10;
			int run_count = 0;
			// Keys are times in scheduler ticks (game_ticks * 10), so the first entry of the
			// sorted list is always the earliest due item. The strict ">" means an item keyed
			// exactly at the current time waits one more frame.
			while (next_scheduled_item != null && time > next_scheduled_item.time) {
				// The item is taken off the list before any branch below, so each branch has to
				// re-add it or refresh next_scheduled_item; otherwise this loop would see the same
				// item again and never end.
				scheduleList.Remove( next_scheduled_item.time);
				
				// event_required items are postponed, not dropped, while the player is on another
				// island or map or the owning event slot is null. remove2 holds back a run while
				// an earlier run of the same ticket is still executing.
				bool remove1 = next_scheduled_item.event_required && (GameLogic.island.island_id != next_scheduled_item.island_id || GameLogic.map.map_id != next_scheduled_item.map_id || GameLogic.map.events[next_scheduled_item.event_id] == null);
				bool remove2 = next_scheduled_item.interpreter_temp != null && next_scheduled_item.interpreter_temp.is_running;
				if (remove1 || remove2) {					
					// Example: with the default reschedule_time of 3 seconds, the next attempt is
					// 3 * 60 * 10 = 1800 ticks after now.
					next_scheduled_item.time = time + EventSchedule.SecondsToSchedulerTicks(next_scheduled_item.reschedule_time);
					add(next_scheduled_item);
					refresh();
				}
				else if (next_scheduled_item.event_required && GameLogic.map.events[next_scheduled_item.event_id].erased) {
					//just skip it - it has already been taken off the list
					refresh();
				}
				else {
					run(next_scheduled_item);
					run_count++;
				}
			}

			if (run_count > 5) 
				MyDebug.WriteLine($"scheduled executed {run_count}", MyDebug.LogFlags.General);
		}


		void remove_schedules() {
			while (events_to_remove.Count > 0) {
				var ceve_data_array = events_to_remove.Dequeue();
				// A zero island field marks a removal by common event id alone, matching every
				// location.
				if (ceve_data_array[1] == 0) {
					//this is old stuff
					var remove_queue = scheduleList.Where(x => x.Value.cevent_id == ceve_data_array[0]).ToArray();

					foreach (var item in remove_queue) {
						scheduleList.Remove(item.Key);
					}

					if (currently_running_schedule != null && currently_running_schedule.cevent_id == ceve_data_array[0]) {
						// This stops run() from re-adding a periodic ticket that was cancelled
						// while its common event was running.
						currently_running_schedule_removed = true;
					}



				} else {
					var remove_queue = scheduleList.Where(x => x.Value.cevent_id == ceve_data_array[0]
																&& x.Value.island_id == ceve_data_array[1]
																&& x.Value.map_id == ceve_data_array[2]
																&& x.Value.event_id == ceve_data_array[3]).ToArray();

					foreach (var item in remove_queue) {
						scheduleList.Remove(item.Key);
						// Interpreters of cancelled tickets are disposed; one is dropped from the
						// running list only when it is not in the middle of executing.
						if (item.Value.interpreter_temp != null) {
							item.Value.interpreter_temp.Dispose();
							if (item.Value.interpreter_temp.currently_running == false)
								running_interpreters.Remove( item.Value.interpreter_temp);
						}
					}

					if (currently_running_schedule != null 
						&& currently_running_schedule.cevent_id == ceve_data_array[0]
						&& currently_running_schedule.island_id == ceve_data_array[1]
						&& currently_running_schedule.map_id == ceve_data_array[2]
						&& currently_running_schedule.event_id == ceve_data_array[3]) {
						currently_running_schedule_removed = true;
					}
				}
			}
		}

		/// <summary>
		/// Halt execution of the scheduler
		/// </summary>
		public void pause() {
			if (_paused)
				return;

			_paused = true;
			_paused_time = GameLogic.system.game_ticks * 10;
		}

		/// <summary>
		/// Resume execution of the scheduler
		/// </summary>
		public void unpause() {
			if (!_paused)
				return;

			long time = GameLogic.system.game_ticks * 10;
			long delta = time - _paused_time;

			// Every key changes by the same delta, so the list is rebuilt. _paused must be cleared
			// before add, or add would throw.
			var items = scheduleList.Values.ToArray();
			scheduleList.Clear();

			_paused = false;

			foreach (var ticket in items) {
				ticket.time += delta;
				add(ticket);
			}

			refresh();
		}

		/// <summary>
		/// Execution of specified schedule
		/// </summary>
		/// <param name="sched">Schedule</param>
		void run(EventSchedule sched) {
			currently_running_schedule_removed = false;
			currently_running_schedule = sched;
			CommonEvent common_event = DataBase.common_events[sched.cevent_id];
			if (common_event != null) {
				Game_Interpreter running_ce_interpreter = new Game_Interpreter(sched.depth + 1, false);
				int index = sched.player_index;
				// A player index that no longer exists falls back to player 0.
				if (GameLogic.players.ElementAtOrDefault(index) == null) {
					index = 0;
				}
				// The owning event id is passed only when the player is on the ticket's map and
				// island, and 0 otherwise.
				running_ce_interpreter.setup(index, common_event.list, GameLogic.map.map_id == sched.map_id && GameLogic.island.island_id == sched.island_id ?  sched.event_id : 0, common_event.id, null);

				running_ce_interpreter.update();//this is needed (here, but not in running the CE)

				// An interpreter that finishes in its first update is disposed at once; only
				// interpreters still running are kept and stepped each frame.
				if (running_ce_interpreter.is_running) {
					running_interpreters.Add(running_ce_interpreter);
					sched.interpreter_temp = running_ce_interpreter;
				}
				else {
					sched.interpreter_temp = null;
					running_ce_interpreter.Dispose();
				}
			}

			// A periodic ticket is re-added after it runs unless it was cancelled during that run.
			if (events_to_remove.Count > 0) {
				remove_schedules();
				refresh();
			}
			if (sched.period != 0 && !currently_running_schedule_removed) {
				sched.last_counter = counter;
				sched.next_iteration();
				add(sched);
			}
			currently_running_schedule_removed = false;
			currently_running_schedule = null;
			refresh();
		}

		/// <summary>
		/// Remove calls to scheduled common event in the scheduler
		/// </summary>
		/// <param name="cevent_id">The i.d. of the common event to remove</param>
		internal void remove_calls_to(int cevent_id) {
			if (_paused) {
				MyDebug.LogMessage("Should not remove_calls while scheduler is paused");
			}

			// Removals are queued rather than applied at once, so the list is not changed while
			// update or run may be walking it.
			events_to_remove.Enqueue(new int[]{cevent_id, 0, 0, 0});
		}

		internal void event_id_changed(int island_id, int map_id, int old_id, int new_id) {
			// Only tickets on the given island and map with the old event id are changed.
			foreach (var pair in scheduleList) {
				if (pair.Value.event_id == old_id && pair.Value.island_id == island_id && pair.Value.map_id == map_id)
					pair.Value.event_id = new_id;
			}
		}

		/// <summary>
		/// Remove calls to a specified common event in the scheduler
		/// </summary>
		/// <param name="cevent_id">The CE id.</param>
		/// <param name="event_id">Id of the event relevant to the schedule</param>
		internal void remove_calls_to(int cevent_id, int island_id, int map_id, int event_id) {
			if (_paused) {
				MyDebug.LogMessage("Should not remove_calls while scheduler is paused");
			}

			events_to_remove.Enqueue(new int[]{cevent_id, island_id, map_id, event_id});
		}

		Queue<int[]> events_to_remove = new Queue<int[]>();


		/// <summary>
		/// Reschedule all schedules that were ment for given player to the another player
		/// </summary>
		public void swap_players(int index_A, int index_B) {
			foreach (var item in scheduleList.Values) {
				if (item.player_index == index_A)
					item.player_index = index_B;
				else if (item.player_index == index_B)
					item.player_index = index_A;
			}
		}

		
		public void reduce_player_count(int playerCount) {
		}

	}
}
