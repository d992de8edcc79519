/*
 * Computes calls per second from the gaps between GameTime.TotalGameTime readings passed to Call.
 * The gaps are kept in a ring buffer of average_count slots, and a new value is produced after
 * every average_count + 1 gaps. Each value updates max and min, is optionally stored in samples,
 * and is passed to value_updated. stop returns the min, the max and the mean of the stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PELRILOR.Base.Performance
{
	class Bench_Element_CPS : Bench_Element
	{
		int average_count;
		bool store_samples;
		int index;
		int counter;
		List<double> samples;
		long last_ticks;

		public double value;
		public double max;
		public double min;

		double[] steps;
		internal Action<double> value_updated;

		public Bench_Element_CPS(int average_count = 10, bool store_samples = true)
		{
			this.average_count = average_count;
			this.store_samples = store_samples;
			// steps is created after the base constructor has already run reset, and reset never
			// clears it; the full-buffer rule in Call keeps old gaps out of a value.
			steps = new double[average_count];
			index = 0;
		}

		public override void reset()
		{
			max = double.NegativeInfinity;
			min = double.PositiveInfinity;
			counter = 0;
			last_ticks = 0;
			samples = new List<double>();
		}

		internal void Call(GameTime gameTime)
		{
			long new_ticks = gameTime.TotalGameTime.Ticks;

			// After construction, reset or pause, last_ticks is 0, so the first call only records
			// a timestamp and adds no gap.
			if (last_ticks != 0)
			{
				steps[index] = new_ticks - last_ticks;
				index = (index + 1) % average_count;
				counter++;
			}

			last_ticks = new_ticks;

			// A value needs average_count + 1 new gaps, so every ring slot has been rewritten
			// since the last reset or pause. With average_count 10, the first value appears on the
			// twelfth call.
			if (counter > average_count)
			{
				// Ticks are 100 ns, so 10,000,000 per second. Ten gaps of 166,666 ticks average to
				// 166,666, giving 10,000,000 / 166,666, about 60.0 calls per second.
				value = 10000000 / ((steps.Sum() / average_count));
				max = Math.Max(max, value);
				min = Math.Min(min, value);
				counter = 0;
				if (store_samples)
					samples.Add(value);
                if (value_updated != null)
                    value_updated(value);
			}
		}

		public override void pause()
		{
			base.pause();
			// Clearing last_ticks keeps the paused stretch from counting as one long gap when
			// sampling resumes.
			counter = 0;
			last_ticks = 0;
		}

		internal void stop(out double average, out double max, out double min)
		{
			min = this.min;
			max = this.max;
			// If no value was ever produced, the average is reported as 0, while max and min keep
			// their infinite starting values.
			if (samples.Count > 0)
                average = samples.Average();
			else
				average = 0;
			base.stop();
		}
	}
}
