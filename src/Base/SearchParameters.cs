/*
 * Holds one path search request: a start point, an end point and a two-dimensional bool grid, all
 * settable after construction.
 */
using Microsoft.Xna.Framework;

namespace PELRILOR.Base
{
    public class SearchParameters
    {

        public Point StartLocation { get; set; }
        public Point EndLocation { get; set; }

        public bool[,] Map { get; set; }
        public SearchParameters(Point startLocation, Point endLocation, bool[,] map)
        {
            this.StartLocation = startLocation;
            this.EndLocation = endLocation;
            this.Map = map;
        }
    }

    
}
