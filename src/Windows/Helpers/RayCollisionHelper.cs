/*
 * Tests whether a line segment crosses any edge of an axis-aligned rectangle. It checks the top,
 * right, bottom and left edges in turn with a signed-area straddle test, and returns on the first
 * hit.
 */
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows.Helpers
{
	public static class RayCollisionHelper
	{
		public static bool intersect(Vector2 start, Vector2 end, Rectangle rect)
		{
			var pLeftTop = new Vector2(rect.X, rect.Y);
			var pRightTop = new Vector2(rect.Right, rect.Y);

			if (testSegmentsIntersection(start, end, pLeftTop, pRightTop))
				return true;

			var pRightBottom = new Vector2(rect.Right, rect.Bottom);

			if (testSegmentsIntersection(start, end, pRightTop, pRightBottom))
				return true;

			var pLeftBottom = new Vector2(rect.X, rect.Bottom);

			if (testSegmentsIntersection(start, end, pLeftBottom, pRightBottom))
				return true;

			if (testSegmentsIntersection(start, end, pLeftBottom, pLeftTop))
				return true;

			return false;
		}
		private static float signedTriangleArea(Vector2 pointA, Vector2 pointB, Vector2 pointC)
		{
			// Gives twice a signed triangle area; only its sign is used, to tell which side of
			// line AB point C lies on.
			return (pointA.X - pointC.X) * (pointC.Y - pointB.Y) - (pointC.Y - pointA.Y) * (pointB.X - pointC.X);
		}

		private static bool testSegmentsIntersection(Vector2 pointA, Vector2 pointB, Vector2 pointC, Vector2 pointD)
		{
			var area = signedTriangleArea(pointA, pointB, pointD);
			var areaB = signedTriangleArea(pointA, pointB, pointC);
			// The strict comparison means touching or collinear cases count as no intersection.
			if (area * areaB < 0)
			{
				var areaC = signedTriangleArea(pointC, pointD, pointA);
				// Gets the fourth area from the three already computed instead of calling
				// signedTriangleArea again.
				var areaD = areaC + areaB - area;
				if (areaC * areaD < 0)
				{
					return true;
				}
			}
			return false;
		}
	}
}
