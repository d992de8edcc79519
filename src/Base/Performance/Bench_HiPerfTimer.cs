/*
 * Measures elapsed time between Start and Stop from DateTime.Now ticks, which are 100 ns units,
 * and reports it in seconds. FPSUpdate and TimeUpdate use the same Start/Stop pair to refresh
 * timerValue every few calls, as a rate or as microseconds.
 */
using System;

namespace PELRILOR.Base.Performance
{
    /// <summary>
    /// Provides a high-resolution timer that allows you to do some fairly accurate performance tests. 
    /// </summary> 
    public class Bench_HiPerfTimer
    {
        private long startTime, stopTime;
        private long freq;

        // Constructor
        public Bench_HiPerfTimer()
        {
            startTime = 0;
            stopTime = 0;

            // Frequency is fixed at 10,000,000, matching the number of DateTime ticks in one
            // second.
            freq = Frequency;
        }

        // Start the timer
        public long Start()
        {
            startTime= DateTime.Now.Ticks;
            return startTime;
        }

        // Stop the timer
        public long Stop()
        {
            stopTime= DateTime.Now.Ticks;
            return stopTime;
        }

        // Returns the duration of the timer (in seconds)
        public double Duration
        {
            get
            {
                // 5,000,000 ticks divided by 10,000,000 gives 0.5 seconds. Before Stop has been
                // called, the difference can be negative.
                return (double)(stopTime - startTime) / (double)freq;
            }
        }
        public long Frequency { get { return 10000000; } }

        public int timerUpdate;
        public int timerValue;
        double lastticks;
        /// <summary>
        /// Measures the gap since the previous Start, then restarts the timer, so successive calls
        /// time back-to-back intervals. timerValue changes on the seventh call and then on every
        /// sixth call after that. It comes from that one latest gap alone: 0.0166 s gives 60.
        /// </summary>
        internal void FPSUpdate()
        {
            Stop();
            if (timerUpdate > 5)
            {
                timerValue = (int)(1 / this.Duration);
                timerUpdate = 0;
            }
            timerUpdate++;
            Start();
        }

        /// <summary>
        /// Unlike FPSUpdate, this never calls Start, so each reading counts from the last Start
        /// made elsewhere. The value is in microseconds: 0.002 s gives 2000.
        /// </summary>
        internal void TimeUpdate()
        {
            Stop();
            if (timerUpdate > 5)
            {
                timerValue = (int)(this.Duration * 1000000);
                if (timerValue == 0)
                {
                    timerUpdate = 0;
                }
                timerUpdate = 0;
            }
            timerUpdate++;
        }
    }
}
