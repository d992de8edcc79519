/*
 * Named-timer hooks that do nothing: tock always returns 0, and timer_refresh_rate is not read by
 * any member here.
 */
namespace PELRILOR.Base.Performance
{
    public static class TC
    {
        public static void tick(string name)
        {
        }

        public static double tock(string name)
        {
            return 0;
        }

        public static void Update()
        {
        }

        public static int timer_refresh_rate = 60;

		public static void tocktick_console(string v)
		{
		}

		public static void tock_console(string v)
		{
		}
	}
}
