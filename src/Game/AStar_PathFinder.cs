using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PELRILOR.Base
{
	/// <summary>
	/// A* search over a walkable grid (SearchParameters.Map, indexed [x, y]) with 8-way moves;
	/// a diagonal move needs both orthogonal neighbours walkable, so no corner is cut.
	/// </summary>
	public class AStar_PathFinder
	{
		private int width;
		private int height;
		private Node[,] nodes;
		private Node startNode;
		private Node endNode;
		private SearchParameters searchParameters;

		public AStar_PathFinder(SearchParameters searchParameters)
		{
			this.searchParameters = searchParameters;
			InitializeNodes(searchParameters.Map);
			this.startNode = this.nodes[searchParameters.StartLocation.X, searchParameters.StartLocation.Y];
			this.startNode.State = NodeState.Open;
			this.endNode = this.nodes[searchParameters.EndLocation.X, searchParameters.EndLocation.Y];
		}

		/// <summary>
		/// The steps from the start (excluded) to the end (included); empty when there is no way.
		/// </summary>
		public List<Point> FindPath()
		{
			List<Point> path = new List<Point>();
			if (Search(startNode))
			{
				Node node = this.endNode;
				while (node.ParentNode != null)
				{
					path.Add(node.Location);
					node = node.ParentNode;
				}
				path.Reverse();
			}
			return path;
		}

		private void InitializeNodes(bool[,] map)
		{
			this.width = map.GetLength(0);
			this.height = map.GetLength(1);
			this.nodes = new Node[this.width, this.height];
			for (int y = 0; y < this.height; y++)
				for (int x = 0; x < this.width; x++)
					this.nodes[x, y] = new Node(x, y, map[x, y], this.searchParameters.EndLocation);
		}

		// Expands the most promising open node until the end is reached or nothing is left open.
		private bool Search(Node start)
		{
			var open = new List<Node> { start };
			while (open.Count > 0)
			{
				Node current = open.OrderBy(n => n.F).First();
				open.Remove(current);
				current.State = NodeState.Closed;
				if (current == this.endNode)
					return true;
				foreach (var next in GetAdjacentWalkableNodes(current))
					if (!open.Contains(next))
						open.Add(next);
			}
			return false;
		}

		private List<Node> GetAdjacentWalkableNodes(Node fromNode)
		{
			List<Node> walkableNodes = new List<Node>();
			foreach (var location in GetAdjacentLocations(fromNode.Location))
			{
				int x = location.X;
				int y = location.Y;
				if (x < 0 || x >= this.width || y < 0 || y >= this.height)
					continue;
				Node node = this.nodes[x, y];
				if (!node.IsWalkable || node.State == NodeState.Closed)
					continue;
				if (x != fromNode.Location.X && y != fromNode.Location.Y
					&& (!this.nodes[x, fromNode.Location.Y].IsWalkable || !this.nodes[fromNode.Location.X, y].IsWalkable))
					continue;
				if (node.State == NodeState.Open)
				{
					// An open node is re-parented when this way to it is shorter.
					float traversalCost = Node.GetTraversalCost(node.Location, node.ParentNode.Location);
					float gTemp = fromNode.G + traversalCost;
					if (gTemp < node.G)
					{
						node.ParentNode = fromNode;
						walkableNodes.Add(node);
					}
				}
				else
				{
					node.ParentNode = fromNode;
					node.State = NodeState.Open;
					walkableNodes.Add(node);
				}
			}
			return walkableNodes;
		}

		private static IEnumerable<Point> GetAdjacentLocations(Point fromLocation)
		{
			for (int dx = -1; dx <= 1; dx++)
				for (int dy = -1; dy <= 1; dy++)
					if (dx != 0 || dy != 0)
						yield return new Point(fromLocation.X + dx, fromLocation.Y + dy);
		}
	}
}
