/*
 * Turns repeated Update calls into pulse flags. Every 60 calls raise the one-second flag, every
 * third one-second pulse raises the three-second flag, and every twentieth of those raises the
 * one-minute flag.
 */
namespace PELRILOR.Base
{
	public static class GlobalTimers
	{
		public static bool oneSecond_timer_flag;
		public static bool threeSecond_timer_flag;
		public static bool oneMinute_timer_flag;

		private static int oneSecond_timer_counter = 60;
		private static int threeSecond_timer_counter = 3;
		private static int oneMinute_timer_counter = 60;

		public static void Initialize()
		{
			oneSecond_timer_counter = 60;
			threeSecond_timer_counter = 180;
			oneMinute_timer_counter = 3600;
		}

		/// <summary>
		/// A flag set on one call is cleared at the start of the next call that reaches it. The
		/// three-second counter drops 60 per pulse (180/60 = 3) and the minute counter drops 180
		/// (3600/180 = 20).
		/// </summary>
		public static void Update()
		{
			if (oneSecond_timer_flag)
			{
				oneSecond_timer_flag = false;
				threeSecond_timer_counter -= 60;
				if (threeSecond_timer_counter <= 0)
				{
					threeSecond_timer_counter = 180;
					threeSecond_timer_flag = true;
				}
			}
			else if (threeSecond_timer_flag)
			{
				threeSecond_timer_flag = false;
				oneMinute_timer_counter -= 180;
				if (oneMinute_timer_counter <= 0)
				{
					oneMinute_timer_counter = 3600;
					oneMinute_timer_flag = true;
				}
			}
			else if (oneMinute_timer_flag)
			{
				oneMinute_timer_flag = false;
			}

			oneSecond_timer_counter--;
			if (oneSecond_timer_counter <= 0)
			{
				oneSecond_timer_flag = true;
				oneSecond_timer_counter = 60;
			}
		}
	}
}
