using System.Linq;
using System;
using System.Collections.Generic;

namespace PELRILOR.Base
{
	/// <summary>
	/// A task run by Scheduler after an initial delay, then every period_seconds. A period of 0 or
	/// less makes it run once.
	/// </summary>
	public class ScheduledTask
	{
		/// <summary>
		/// NotStarted: created, never started
		/// Started: started, to be executed
		/// Looping: first execution has already happened
		/// Retrying: failed first execution, will retry, will no go to looping
		/// </summary>
		public enum State { NotStarted, Started, Looping, Retrying, Stopped }
		public string name { get; private set; }
		public State state { get; private set; }
		public int delay_seconds { get; private set; }
		public int period_seconds { get; private set; }
		public int seconds_between_retry { get; private set; }
		public DateTime next_launch { get; private set; }
		public bool terminated { get { return _terminated; } }

		private object persistent_state;
		private Func<object, bool> action;
		private bool _terminated;

		/// <summary>
		/// Wraps a plain Action as always succeeding, so it never enters Retrying.
		/// </summary>
		public ScheduledTask(string name, Action action, int start_delay_seconds, int period_seconds)
			:this (name, new Func<object, bool>((o) => { action(); return true; }), start_delay_seconds, period_seconds)
		{
		}

		public ScheduledTask(string name, Func<object, bool> action, int start_delay_seconds, int period_seconds) : this(name, action, start_delay_seconds, period_seconds, 0)
        {
        }

        public ScheduledTask(string name, Func<object, bool> action, int start_delay_seconds, int period_seconds, int seconds_between_retry)
        {
			this.name = name;
			this.delay_seconds = start_delay_seconds;
			this.period_seconds = period_seconds;
			this.seconds_between_retry = seconds_between_retry;
			this.action = action;
			this.state = State.NotStarted;
			// MaxValue keeps an unstarted task last in the sort and never due.
			this.next_launch = DateTime.MaxValue;
        }

        public void Start()
        {
			this.state = State.Started;
			this.next_launch = Time.systemClock.Now.UtcDateTime.AddSeconds(this.delay_seconds);
        }

        /// <summary>
        /// Scheduler will call this at next_launch time.
        /// </summary>
        public void Execute()
        {
			// execute
			var res = action(this.persistent_state);

			// prepare for next execution
			if (!res && this.seconds_between_retry > 0)
			{
				// retry
				this.state = State.Retrying;
				// With seconds_between_retry at 0, a failure is treated like success and the task
				// goes on looping.
				this.next_launch = Time.systemClock.Now.UtcDateTime.AddSeconds(this.seconds_between_retry);
			}
			else
			{
				// no retry
				this.state = State.Looping;
				
				// loop
				if(this.period_seconds > 0)
                    {
					// The next run is measured from the end of this execution, so the schedule
					// drifts by the run time.
					this.next_launch = Time.systemClock.Now.UtcDateTime.AddSeconds(this.period_seconds);
                }
                else
                {
					this._terminated = true;
                }
            }			
        }

        public override string ToString()
        {
            return string.Format("{0} {1} in {2} seconds", name, state, (next_launch - Time.systemClock.Now.UtcDateTime).TotalSeconds);
        }
        
	}
    /// <summary>
    /// Manages a list of actions scheduled to be executed at a certain time
    /// Implemented as a list
    /// O(n) insertion
    /// O(n) searches
    /// O(1) depletion
    /// </summary>
    public class Scheduler
	{
		/// <summary>
		/// Tasks are kept sorted by next_launch, so only the head needs checking.
		/// </summary>
		public bool paused { get; private set; }
		private List<ScheduledTask> tasks = new List<ScheduledTask>();
		private int frame;
		private int refresh_period_frames;
		protected bool runlock;

		/// <summary>
		/// General constructor
		/// </summary>
		/// <param name="refresh_period_frames"></param>
		public Scheduler(int refresh_period_frames)
		{
			// Refresh runs every refresh_period_frames+1 Update calls, because the counter must
			// exceed the period. It starts paused until Start.
			this.refresh_period_frames = refresh_period_frames;			
			Pause();
		}

		public void Pause()
		{
			this.paused = true;
		}

		public void Start()
		{
			this.paused = false;
		}

		/// <summary>
		/// Update: general per-frame-update
		/// </summary>
		public void Update()
		{
			if (paused)
				return;
						
			this.frame++;
			if (this.frame > this.refresh_period_frames)
			{
				this.frame = 0;
				Refresh();
			}
		}
		
		/// <summary>
		/// Executes the first due task
		/// </summary>
		protected virtual void Refresh() {
			// At most one due task runs per refresh. Terminated tasks at the head are dropped
			// first.
			while(tasks.Count > 0)
            {
				var task = tasks[0];
				if (task.terminated)
                {
					tasks.RemoveAt(0);
					continue;
                }

				if (Time.systemClock.Now.UtcDateTime > task.next_launch)
                {
					task.Execute();
					if (task.terminated)
						tasks.RemoveAt(0);

					if (tasks.Count <= 0)
						break;

					// A resort is needed because Execute moved this task's next_launch.
					Sort();
					return;
				}
                else
                {
					break;
                }				
            }
		}
		

		public void Schedule(ScheduledTask task)
        {
			tasks.Add(task);
			task.Start();
			Sort();
        }

        private void Sort()
        {
			tasks.Sort(new Comparison<ScheduledTask>((a,b) => a.next_launch.CompareTo(b.next_launch)));
        }

        /// <summary>
        /// Request: Performs a scheduled operation immediately
        /// O(n)
        /// </summary>
        /// <param name="operationName"></param>
        public void Request(string operationName)
        {
			// Runs the task outside its schedule without resorting, and a task that terminates
			// stays in the list until it reaches the head.
			var selected_task = tasks.FirstOrDefault(t => t.name == operationName);
			if (selected_task != null)
				selected_task.Execute();
        }
    }
}
