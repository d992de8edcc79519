using System;

namespace PELRILOR.Base.Performance
{
	/// <summary>
	/// Samples the managed memory in use.
	/// </summary>
	public class MemorySensor
	{
		public MemorySensor()
		{
		}
		private int _sampling_rate;
		public int sampling_rate
		{
			get { return _sampling_rate; }
			set { _sampling_rate = Math.Max(1, value); }
		}
		private int t = 1;

		/// <summary>
		/// Call this method to signal
		/// a tick in a cycle.
		/// </summary>
		public void MemoryTick()
		{

#if NETFX_CORE || ANDROID
			memtick = GC.GetTotalMemory(false);
#else
			memtick = GC.GetTotalMemory(false);
#endif

		}

		long memtick = 0;
		/// <summary>
		/// Call this method to signal
		/// a tock in a cycle, returning
		/// Memory delta from Tick to Tock
		/// </summary>
		/// <returns>memtock-memtick</returns>
		public long MemoryTock()
		{

			long delta = memtick;
#if NETFX_CORE || ANDROID
			memtick = GC.GetTotalMemory(false);
#else
			memtick = GC.GetTotalMemory(false);
#endif
			return memtick - delta;
		}

		/// <summary>
		/// Updates the internal sampling.
		/// Returns the memtick value.
		/// </summary>
		/// <returns></returns>
		public long Update()
		{
			t++;
			if (t > sampling_rate)
			{
				t = 1;
				this.MemoryTick();
			}
			return memtick;
		}
	}
}
