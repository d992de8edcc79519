namespace PELRILOR.Base
{
	using System;

	/// <summary>
	/// Static class offering convenient access to the time. This is required for netowrk functions. This is to be used instead of DateTime.
	/// </summary>
	public static class Time
	{
		public static Clock systemClock { get { return _systemClock; } }
		public static Clock networkClock { get { return _networkClock; } }

		/// <summary>
		/// Time offset from Network Time Protocol. Positive if the system clock is late.
		/// </summary>
		public static double NetworkCompensation
		{
			// Reads and writes the network clock only, and systemClock is never compensated here.
			get { return networkClock.CompensationSeconds; }
			set { networkClock.CompensationSeconds = value; }
		}

		static Clock _systemClock = new Clock(0);
		static Clock _networkClock = new Clock(0);
	}

	public class Clock
	{
		/// <summary>
		/// Correction to apply if the local clock is erroneous
		/// Positive if late, negative if fast
		/// </summary>
		internal double CompensationSeconds;

		/// <summary>
		/// Ready to use clock, not compensated.
		/// </summary>
		/// <param name="compensation"></param>
		public Clock(double compensation)
		{
			this.CompensationSeconds = compensation;
		}

		/// <summary>
		/// Gets current time, compensated according to CompensationSeconds
		/// </summary>
		public DateTimeOffset Now
		{
			get
			{
				if (CompensationSeconds == 0)
					return DateTimeOffset.Now;

				// Adds the offset. For example, 5 gives a time 5 seconds later than the
				// device clock.
				return DateTimeOffset.Now + TimeSpan.FromSeconds(CompensationSeconds);
			}
		}

		public DateTimeOffset Compensate(DateTimeOffset dateTimeOffset)
		{
			if (CompensationSeconds == 0)
				return dateTimeOffset;

			return dateTimeOffset + TimeSpan.FromSeconds(CompensationSeconds);
		}
	}
}
