/*
 * Tests whether a month and day fall inside a seasonal event window, with each end day exclusive.
 */
namespace PELRILOR.Game
{
    public class SeasonalEvent
    {
        public const int Hallowen_Start_Month = 10;
        public const int Hallowen_Start_Day = 15;

        public const int Hallowen_End_Month = 11;
        public const int Hallowen_End_Day = 15;

        public const int Xmas_Start_Month = 12;
        public const int Xmas_Start_Day = 15;

        public const int Xmas_End_Month = 1;
        public const int Xmas_End_Day = 15;

        public const int Carnival_Month = 2;
        public const int Carnival_Start_Day = 4;
        public const int Carnival_End_Day = 22;

        /// <summary>
        /// Covers October 15 through November 14, so November 15 returns false.
        /// </summary>
        public static bool IsHalloween(int month, int day)
        {
            return (month == Hallowen_Start_Month && day >= Hallowen_Start_Day) ||
                (month == Hallowen_End_Month && day < Hallowen_End_Day);
        }

        /// <summary>
        /// Spans the year change, December 15 through January 14, by testing the two months
        /// separately.
        /// </summary>
        public static bool IsXmas(int month, int day)
        {
            return (month == Xmas_Start_Month && day >= Xmas_Start_Day) ||
                (month == 1 && day < Xmas_End_Day);
        }

        /// <summary>
        /// Stays within February, covering days 4 through 21.
        /// </summary>
        public static bool IsCarnival(int month, int day)
        {
            return (month == Carnival_Month && day >= Carnival_Start_Day
                && day < Carnival_End_Day);
        }
    }
}
