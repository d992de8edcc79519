/*
 * Lists the grid neighbours of a cell, either the four sharing an edge or all eight including
 * corners, as 3D points on the same z layer or as 2D points.
 */
using Microsoft.Xna.Framework;

using System.Collections.Generic;

namespace PELRILOR.Base {
    public class Helpers {
        public static IEnumerable<Point3> confining_tiles(int x, int y, int z, bool include_corners = false) {
            // With corners, goes clockwise from the cell above (y - 1), so edge and corner
            // neighbours alternate; z never changes.
            if (include_corners) {
                yield return new Point3(x, y - 1, z);
                yield return new Point3(x + 1, y - 1, z);
                yield return new Point3(x + 1, y, z);
                yield return new Point3(x + 1, y + 1, z);
                yield return new Point3(x, y + 1, z);
                yield return new Point3(x - 1, y + 1, z);
                yield return new Point3(x - 1, y, z);
                yield return new Point3(x - 1, y - 1, z);
            }
            else {
                // Without corners, yields the same four edge cells in the same clockwise order,
                // starting above.
                yield return new Point3(x, y - 1, z);
                yield return new Point3(x + 1, y, z);
                yield return new Point3(x, y + 1, z);
                yield return new Point3(x - 1, y, z);
            }
        }
        /// <summary>
        /// The 2D version yields the four edge cells first (left, up, right, down) and only then
        /// the corners, so the first four results are always edge neighbours.
        /// </summary>
        public static IEnumerable<Point> confining_tiles(int x, int y, bool include_corners = false) {
            var xy_array = new Point[] {
                new Point(x - 1, y),
                new Point(x, y - 1),
                new Point(x + 1, y),
                new Point(x, y + 1) };
            foreach (var xy_adj in xy_array)
                yield return xy_adj;
            
            if (include_corners)
            {
                var xy_array_corner = new Point[] {
                    new Point(x - 1, y - 1),
                    new Point(x + 1, y - 1),
                    new Point(x - 1, y + 1),
                    new Point(x + 1, y + 1)};
                foreach (var xy_adj in xy_array_corner)
                    yield return xy_adj;
            }
        }
    }
}
