/*
 * Enumerates integer grid points lazily for axis-aligned rectangles and for ellipses centred on a
 * point, either as outlines or as filled areas. Both methods are iterators, so points are produced
 * only as the caller enumerates them, and the same point can be yielded more than once.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PELRILOR.Base;

namespace PELRILOR.Drawing
{
	public class GeometryHelper
	{
		/// Iterates over all points in a rectangle's border
		/// or (if fill) its area.
		public static IEnumerable<Point> rectangle(int min_x, int min_y, int max_x, int max_y, bool fill)
		{
			if (fill)
			{
				for (int x = min_x; x <= max_x; ++x)
				{
					for (int y = min_y; y <= max_y; ++y)
					{
						yield return new Point(x, y);
					}
				}
			}
			else
			{
				// Top and bottom edges span the full width, corners included; when min_y equals
				// max_y both yields give the same point.
				for (int x = min_x; x <= max_x; ++x)
				{
					yield return new Point(x, min_y);
					yield return new Point(x, max_y);
				}
				// Side edges skip the corner rows already yielded, and x here holds a y
				// coordinate; with max_y equal to min_y + 1 this loop runs zero times.
				for (int x = min_y + 1; x <= max_y - 1; ++x)
				{
					yield return new Point(min_x, x);
					yield return new Point(max_x, x);
				}
			}
		}

		/// Iterates over all points in an ellipsis' border
		/// or (if fill) its area.
		///
		/// Implementation based on Bresenham's midpoint ellipsis algorithm
		/// https://en.wikipedia.org/wiki/Ellipse#Discrete_approximations
		public static IEnumerable<Point> ellipses(int xc, int yc, int half_width, int half_height, bool fill)
		{
			// With half_width 2 and half_height 1, a2 is 4 and b2 is 1: the first loop yields rows
			// at x 0 and 1 and drops y to 0, then the second loop yields x 2 at y 0 and stops at y
			// 1 because 4 exceeds 1.
			int a2 = half_width * half_width;
			int b2 = half_height * half_height;
			int fa2 = 4 * a2, fb2 = 4 * b2;
			int x, y, sigma;

			/* first half */
			for (x = 0, y = half_height, sigma = 2 * b2 + a2 * (1 - 2 * half_height);
					b2 * x <= a2 * y; x++)
			{
				if (fill)
				{
					// Filled mode emits the whole horizontal span between the mirrored points on
					// both rows; at y 0 the two rows coincide.
					for (int xi = xc - x; xi <= xc + x; ++xi)
					{
						yield return new Point(xi, yc + y);
						yield return new Point(xi, yc - y);
					}
				}
				else
				{
					yield return new Point(xc - x, yc + y);
					yield return new Point(xc - x, yc - y);
					yield return new Point(xc + x, yc + y);
					yield return new Point(xc + x, yc - y);
				}

				if (sigma >= 0)
				{
					sigma += fa2 * (1 - y);
					y--;
				}
				sigma += b2 * ((4 * x) + 6);
			}

			/* second half */
			for (x = half_width, y = 0, sigma = 2 * a2 + b2 * (1 - 2 * half_width);
					a2 * y <= b2 * x; y++)
			{
				if (fill)
				{
					for (int xi = xc - x; xi <= xc + x; ++xi)
					{
						yield return new Point(xi, yc + y);
						yield return new Point(xi, yc - y);
					}
				}
				else
				{
					yield return new Point(xc - x, yc + y);
					yield return new Point(xc - x, yc - y);
					yield return new Point(xc + x, yc + y);
					yield return new Point(xc + x, yc - y);
				}

				if (sigma >= 0)
				{
					sigma += fb2 * (1 - x);
					x--;
				}
				sigma += a2 * ((4 * y) + 6);
			}
		}
	}
}
