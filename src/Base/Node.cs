using System;
using System.Linq;

using Microsoft.Xna.Framework;




namespace PELRILOR.Base
{
    /// <summary>
    /// One grid cell in a path search. F ranks candidates, and G depends on the chain of parents.
    /// </summary>
    public class Node
    {
        public Point Location { get; private set; }
        public bool IsWalkable { get; set; }

        // Actual movement cost to move from the starting point to this node
        public float G { get; private set; }
        // Estimated movement cost to move from this node to the ending point
        public float H { get; private set; }

        // G + H
        public float F
        {
            get { return this.G + this.H; }
        }

        public NodeState State { get; set; }

        // Parent Node
        private Node parentNode;
        public Node ParentNode
        {
            get { return this.parentNode; }
            // G is computed from the parent's G at assignment time. A later change to the parent's
            // G does not reach this node. The value must not be null.
            set
            {
                this.parentNode = value;

                // This node's G value is the parent's G value + cost of traversal to this node
                this.G = this.parentNode.G + GetTraversalCost(this.Location, this.parentNode.Location);
            }
        }

        /// <summary>
        /// H is the straight-line distance to the goal. For example, (0,0) to (3,4) gives 5.
        /// </summary>
        public Node(int x, int y, bool isWalkable, Point endLocation)
        {
            this.Location = new Point(x, y);
            this.State = NodeState.Untested;
            this.IsWalkable = isWalkable;

            // Compute the estimated cost of movement from this Node to the ending Node
            this.H = GetTraversalCost(this.Location, endLocation);

            // We haven't done any moving yet so default the G value to 0
            this.G = 0.0f;
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}: {2}", Location.X, Location.Y, State);
        }

        /// <summary>
        /// Euclidean distance: an orthogonal step costs 1 and a diagonal step costs about 1.414.
        /// </summary>
        internal static float GetTraversalCost(Point location, Point otherLocation)
        {
            float deltaX = otherLocation.X - location.X;
            float deltaY = otherLocation.Y - location.Y;

            return (float)Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        }

    }
    
}
