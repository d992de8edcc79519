/*
 * Holds the per-step state of a phased routine: a frame countdown, an optional keep-waiting
 * condition with a completion callback, a phase counter, flags and scratch data. wait, wait_while
 * and wait_for_condition_phase arm a wait, and update_waiting is then called each step to report
 * whether to keep waiting.
 */
using System;

namespace PELRILOR.Base
{
	public class FiberData : IDisposable
	{
		public int method_phase;
		public int wait_count;
		public bool breaking;
		public bool yielding;
		public bool waiting_for_condition;
		public Func<bool> condition;
		public Action callback;
		public RList<object> method_data;

		public FiberData()
		{
			method_data = new RList<object>();
		}

		public void Dispose()
		{
			Clear();
		}

		// not in RUBY
		public void Clear()
		{
			method_phase = 0;
			if (!ReferenceEquals(method_data, null))
			{
				foreach (var element in method_data)
					if (element is IDisposable)
						(element as IDisposable).Dispose();
				method_data.Clear();
			}
			callback = null;
			condition = null;
			waiting_for_condition = false;
		}

		/// <summary>
		/// After wait(3) this returns true three times as wait_count goes 3 to 2 to 1 to 0, then
		/// false; a condition wait ends when condition() turns false, running callback once.
		/// </summary>
		public bool update_waiting()
		{
			if (wait_count > 0)
			{
				wait_count--;
				return true;
			}
			if (waiting_for_condition)
			{
				if (!condition())
				{
					callback?.Invoke();
					waiting_for_condition = false;
					callback = null;
					condition = null;
					return false;
				}
				return true;
			}
			return false;
		}


		public void wait(int duration)
		{
			wait_count = duration;
			breaking = true;
		}

		public bool wait_while(Func<bool> condition, Action callback = null)
		{
			if (!condition())
			{
				if (!ReferenceEquals(callback, null))
					callback();
				return false;
			}
			this.condition = condition;
			this.callback = callback;
			waiting_for_condition = true;
			breaking = true;
			return true;
		}

		public bool wait_for_condition_phase(int phase_waiting, Func<bool> condition, Action callback = null)
		{
			if (method_phase != phase_waiting)
				return false;
			// The phase advances even when the condition is already false, so this phase is not
			// entered again.
			method_phase++;
			if (!condition())
			{
				if (!ReferenceEquals(callback, null))
					callback();
				return false;
			}
			this.condition = condition;
			this.callback = callback;
			waiting_for_condition = true;
			yielding = true;
			return true;
		}
	}
}
