using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace PELRILOR.Base
{
	/// <summary>
	/// Curves for smooth paths in map coordinates.
	/// </summary>
	public static class InterpolationUtils
	{
		/// <summary>
		/// One cubic Bezier piece from p0 to p3, pulled toward p1 and p2.
		/// </summary>
		public class BeizerCurveSegment : ICurve<Vector2>
		{
			public Vector2 p0, p1, p2, p3;

			public BeizerCurveSegment(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
			{
				this.p0 = p0;
				this.p1 = p1;
				this.p2 = p2;
				this.p3 = p3;
			}

			public Vector2 point_at(float t)
			{
				float u = 1 - t;
				return u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3;
			}

			// nsamples points from p0 to p3, both ends included.
			public IEnumerable<Vector2> Sample(int nsamples)
			{
				if (nsamples == 1)
				{
					yield return p0;
					yield break;
				}
				for (int i = 0; i < nsamples; i++)
					yield return point_at((float)i / (nsamples - 1));
			}
		}
	}
}
