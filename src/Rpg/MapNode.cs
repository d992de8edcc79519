/*
 * Describes a navigation node with an id, integer coordinates, a cost and a list of connected ids,
 * with a nested Connection record for an edge between two node ids. Both types serialize their
 * fields to a binary stream in a fixed order, and each binary_read has to mirror its binary_write.
 * No code here sets the internal fields or persists them.
 */
using PELRILOR.Base;
using System.Collections.Generic;
using System.IO;

namespace PELRILOR.Rpg
{
    public class MapNode : IBinarizable
    {
        public int id;

        public int x, y, z;

        public List<int> connections;

        public float node_cost;

        internal bool visited;

        internal int nearestToCurrentNode;

        internal float minCostStart;

        internal double distanceToEnd;

        public int version;

        /// <summary>
        /// Read and write handle the same six fields in the same order, and changing one side alone
        /// shifts every later value in the stream.
        /// </summary>
        public class Connection : IBinarizable
        {
            public int id;
            public int node_id_a, node_id_b;
            public bool underwater;
            public double cost;
            public int jump;

            public Connection()
            {

            }

            public void binary_read(BinaryReader br)
            {
                id = br.ReadInt32();
                node_id_a = br.ReadInt32();
                node_id_b = br.ReadInt32();
                underwater = br.ReadBoolean();
                cost = br.ReadDouble();
                jump = br.ReadInt32();
            }

            public void binary_write(BinaryWriter bw)
            {
                bw.Write(id);
                bw.Write(node_id_a);
                bw.Write(node_id_b);
                bw.Write(underwater);
                bw.Write(cost);
                bw.Write(jump);
            }
        }

        public bool[] obstacles = new bool[4];

        public MapNode()
        {

        }

        /// <summary>
        /// Only this constructor stamps version from NavMesh.version_node, and binary_read never
        /// sets it.
        /// </summary>
        public MapNode(int id, int x, int y, int z, List<int> connections)
        {
            this.id = id;
            this.x = x;
            this.y = y;
            this.z = z;
            this.connections = connections;
            version = NavMesh.version_node;
        }

        public void binary_read(BinaryReader br)
        {
            id = br.ReadInt32();
            x = br.ReadInt32();
            y = br.ReadInt32();
            z = br.ReadInt32();
            node_cost = br.ReadSingle();
            // Copies the array into a new List, which replaces any earlier connections list.
            var list = br.ReadArrayOf<int>(false);
            connections = new List<int>(list);
        }

        /// <summary>
        /// obstacles, version and the internal fields are not written, so they do not survive a
        /// write and read round trip.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(id);
            bw.Write(x);
            bw.Write(y);
            bw.Write(z);
            bw.Write(node_cost);
            bw.Write(connections);
        }
    }
}
