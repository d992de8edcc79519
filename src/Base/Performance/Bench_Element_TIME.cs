/*
 * Times spans between tick and tock in seconds using Bench_HiPerfTimer. After each span it keeps
 * the latest value, the max, the min and a running average.
 */
using System;
using System.Collections.Generic;

namespace PELRILOR.Base.Performance
{
    public class Bench_Element_TIME : Bench_Element {

		Bench_HiPerfTimer timer;
        public double value;
        public double max;
        public double min;
        public double average;
        bool running;

        public int count { get { return samples.Count; } }
        List<double> samples = new List<double>(60);

        public override void reset()
        {
            running = false;
            max = double.NegativeInfinity;
            min = double.PositiveInfinity;
            samples.Clear();
            // Each reset installs a new timer. The average field is not cleared here, but the
            // empty sample list makes the next tock overwrite it.
            timer = new Bench_HiPerfTimer();
        }

        internal void tick()
        {
            timer.Start();
            running = true;
        }

        internal void tock()
        {
            // A tock with no tick before it is ignored, and so is a second tock in a row.
            if (!running)
                return;
            running = false;
            timer.Stop();
            value = timer.Duration;
            this.max = Math.Max(this.max, this.value);
            min = Math.Min(min, value);
            // This is an incremental mean: an average of 2 over 3 samples plus a new value of 6
            // gives (6 + 6) / 4 = 3. With no samples, the old average is multiplied by zero, so
            // the first value becomes the average.
            average = ((average * samples.Count) + value) / (samples.Count + 1);
            samples.Add(value);
        }

        public double stopped_max;
        public double stopped_average;

		internal void stop(out double average, out double max, out double min)
		{
			min = this.min;
			max = this.max;
			average = this.average;
			// Copies are kept so the results can still be read after base.stop calls reset.
			stopped_max = max;
			stopped_average = average;
			base.stop();
		}
    }
}
