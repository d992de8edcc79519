/*
 * Collects double measurements and reports their mean and population standard deviation,
 * recomputing both only when a measure has been added since the last read. StatisticalArray does
 * the arithmetic over index ranges, with start inclusive and end exclusive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRILOR.Base
{
	/// <summary>
	/// Basic NON-incremental statistical tool, for demonstration only
	/// </summary>
	public class Statistical
	{
		StatisticalArray values = new StatisticalArray();
		double cached_mean = double.NaN;
		double cached_dev = double.NaN;
		/// <summary>
		/// Set by addMeasure and cleared by recalc, so repeated reads of mean and dev do not repeat
		/// the full pass over the values.
		/// </summary>
		bool changed;

		public void addMeasure(double value)
		{
			values.Add(value);
			this.changed = true;
		}

		void recalc()
		{
			this.cached_mean = double.NaN;
			this.cached_dev = double.NaN;
			changed = false;

			// With no values both results stay NaN; with no measures at all, changed is never set
			// and the initial NaN values are returned.
			if(values.Count == 0) return;

			cached_mean = values.Mean();
			// Divides by the full count (population deviation). Example: 2 and 4 give mean 3,
			// variance (1 + 1) / 2 = 1, dev 1.
			cached_dev = values.StandardDeviation(cached_mean, 0, values.Count);
		}

		public double mean
		{
			get
			{
				if (changed)
					recalc();
				return this.cached_mean;
			}
		}

		public double dev
		{
			get
			{
				if (changed)
					recalc();
				return cached_dev;
			}
		}

		public override string ToString()
		{
			return string.Format("{0:0.0} +- {1:0.0}", mean, dev);
		}

		/// <summary>
		/// Distance from the mean in units of dev. Example: mean 3, dev 1, value 5 gives 2.
		/// </summary>
		public double Discordancy(double value)
		{
			return Math.Abs(value - mean) / dev;
		}

		public int sample_count { get { return values.Count; } }

		internal class StatisticalArray : List<double>
		{
			public double Mean()
			{
				// An empty list returns 0 instead of dividing by a zero count.
				if (this.Count == 0)
					return 0;
				return Mean(0, this.Count);
			}

			public double Mean(int start, int end)
			{
				double sum = 0;
				for (int i = start; i < end; ++i)
					sum += this[i];
				return sum / (end - start);
			}

			public double Variance()
			{
				return Variance(Mean(), 0, Count);
			}

			public double Variance(double mean)
			{
				return Variance(mean, 0, Count);
			}

			public double Variance(double mean, int start, int end)
			{
				double variance = 0;
				for (int j = start; j < end; j++)
				{
					variance += Math.Pow(this[j] - mean, 2);
				}
				int n_elements = end - start;
				if (start > 0) n_elements--;
				return variance / n_elements;
			}

			public double StandardDeviation()
			{
				if (Count == 0)
					return 0;
				return StandardDeviation(0, Count);
			}

			/// <param name="start">inclusive</param>
			/// <param name="end">exclusive</param>
			public double StandardDeviation(int start, int end)
			{
				var mean = Mean(start, end);
				return StandardDeviation(mean, start, end);
			}

			public double StandardDeviation(double mean, int start, int end)
			{
				double variance = Variance(mean, start, end);
				return Math.Sqrt(variance);
			}
		}
	}
}
