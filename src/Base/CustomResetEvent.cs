using System.Threading;

namespace PELRILOR.Base
{
	/// <summary>
	/// Wraps an AutoResetEvent: each Set releases one waiter, then the event resets itself.
	/// </summary>
	public class CustomResetEvent
	{
		internal AutoResetEvent implementation;

		public CustomResetEvent(bool initial_state)
		{
			implementation = new AutoResetEvent(initial_state);
		}

		internal void WaitOne()
		{
			implementation.WaitOne();
		}

		// returns: true if the wait completed due to an event. 
		// false if timeout
		internal bool WaitOne(int millisec)
		{
			return implementation.WaitOne(millisec);
		}

		internal void Set()
		{
			implementation.Set();
		}
	}
}
