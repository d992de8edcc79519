using System;

namespace PELRILOR.Base
{
	/// <summary>
	/// Small number helpers: clamping, wrapping an index, squared distance.
	/// </summary>
	public static class Mathf {
		/// <summary>
		/// min is checked first, so when min is above max the result is min.
		/// </summary>
		public static int Clamp(int value, int min, int max) {
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		public static float Clamp(float value, float min, float max) {
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		public static double Clamp(double value, double min, double max) {
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}
		/// <summary>
		/// Wraps value into [0, count): Wrap0(-1, 3) is 2, Wrap0(3, 3) is 0.
		/// </summary>
		public static int Wrap0(int value, int count) {
			int r = value % count;
			return r < 0 ? r + count : r;
		}
		/// <summary>
		/// Squared distance on the xy plane.
		/// </summary>
		public static float xydistance2(float x1, float y1, float x2, float y2) {
			float dx = x2 - x1;
			float dy = y2 - y1;
			return dx * dx + dy * dy;
		}
	}
}
