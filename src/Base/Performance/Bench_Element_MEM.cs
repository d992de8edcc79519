using System;
using System.Collections.Generic;

namespace PELRILOR.Base.Performance
{
    public class Bench_Element_MEM : Bench_Element
	{
		public long startMemory;
		public long value;
		public long max;
		public long min;
		public double average;

		public int count { get { return samples.Count; } }
		List<long> samples = new List<long>(60);

		public override void reset()
		{
			max = long.MinValue;
			min = long.MaxValue;
			average = 0;
			startMemory = 0;
			samples.Clear();
		}

		public override void start()
		{
			base.start();
			tick();
		}
		internal long getValue()
		{
#if NETFX_CORE || ANDROID || IOS
			return GC.GetTotalMemory(false);
#else
			return GC.GetTotalMemory(false);
#endif

		}

		public void tick()
		{
			startMemory = getValue();
		}

		internal void tock()
		{
			value = getValue() - startMemory;
			max = Math.Max(max, value);
			min = Math.Min(min, value);
			average = ((average * samples.Count) + value) / (samples.Count + 1);
			samples.Add(value);
		}

		public double stopped_average;

		internal void stop(out double average, out long max, out long min)
		{
			min = this.min;
			max = this.max;
			average = this.average;
			stopped_average = this.average;
			base.stop();
		}
	}
}
