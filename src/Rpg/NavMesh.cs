/*
 * Builds a navigation graph over a layered 3D tile map and searches it for walking paths.
 * create_mesh places nodes in the sparse matrix while scanning rows and then columns, slices them
 * by constant x and y, links consecutive nodes along each slice, and finally adds diagonal links.
 * Nodes and connections live in list_nodes and connections, indexed by id; freed ids go to the
 * recycle queues and leave null slots, so readers skip nulls. find_path picks start and end nodes
 * near the given positions, algoritm_a_star stores back-pointers in the nodes, and after_a_star
 * follows and trims them. binary_write and binary_read persist the lists and counters, and set_map
 * rebuilds the matrices from them.
 */
namespace PELRILOR.Rpg
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using PELRILOR.Base;
    using PELRILOR.Base.Performance;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Persisted through binary_write and binary_read, which must stay in the same field order. The
    /// spatial matrix and the event matrix are not written; set_map rebuilds both after a read, so
    /// binary_read must run before set_map.
    /// </summary>
    public class NavMesh : IBinarizable
    {
        /// <summary>
        /// Nodes indexed by id. create_node keeps index equal to id: it either appends with the
        /// next counter value or writes into the slot of a recycled id. Slots freed by dispose_node
        /// hold null until reused.
        /// </summary>
        public List<MapNode> list_nodes;
        /// <summary>
        /// Connections indexed by id. create_connection_if_doesnt_exist appends with id
        /// incrementalIdConn++, so index and id match while the list and the counter stay in step.
        /// dispose_node sets freed slots to null, and other nodes may still list those ids.
        /// </summary>
        public List<MapNode.Connection> connections;
        /// <summary>
        /// Ids freed by dispose_node. create_node takes from here before growing
        /// incrementalIdNodes, so live ids stay compact.
        /// </summary>
        public Queue<int> id_nodes_to_recycle;
        /// <summary>
        /// Ids of connections freed by dispose_node; cleared by clean_up_for_setup and saved and
        /// restored with the rest of the state.
        /// </summary>
        public Queue<int> id_connections_to_recycle;
        /// <summary>
        /// Next fresh node id when no recycled id is waiting; reset to zero by clean_up_for_setup
        /// so ids start at 0 together with an empty list_nodes.
        /// </summary>
        int incrementalIdNodes;
        /// <summary>
        /// Next fresh connection id; reset to zero with incrementalIdNodes, and persisted so
        /// connections added after a load keep index and id in step.
        /// </summary>
        int incrementalIdConn;
        /// <summary>
        /// Map whose tiles, land heights and sizes drive every placement and obstacle test; set by
        /// setup, setup_enumerable or set_map, and cleared by dispose.
        /// </summary>
        Map map;

        /// <summary>
        /// Scan step. create_nodes_hor_vert walks with +delta, or -delta in opposite mode, and
        /// delta * 3 = 3 sets the spacing of filler nodes on flat ground.
        /// </summary>
        const int delta = 1;
        const int delta_open_node = 3;
        public const int IMPOSSIBLE_JUMP = 2;
        public const int INCREMENT_COST_USED = 3;

        /// <summary>
        /// Half-width, in cells, of the box searched around the start and the destination, and the
        /// largest offset for which find_path tries a direct walk. The constructor always sets it
        /// to 3.
        /// </summary>
        int range;
        /// <summary>
        /// One node per cell (x, y, z), or null. create_node fills cells, dispose_node and dispose
        /// clear them, and clean_up_for_setup keeps the matrix only while its size matches the map.
        /// </summary>
        private SparseMatrix3Bin<MapNode> nodes;
        /// <summary>
        /// Events per cell from map.create_eventimp_matrix. Any non-null cell is treated as
        /// blocking in the placement, floor and obstacle checks, so it must be built before
        /// create_mesh runs.
        /// </summary>
        public SparseMatrix3Bin<EventImplementation> event_matrix_map;

        public NavMesh()
        {
            // Math.Round(1.5) gives 2 under the default round-half-to-even rule, and Math.Max(2,
            // 3) then gives 3.
            range = Math.Max((int)Math.Round(1.5), 3);
            // The lists and queues start empty so that setup can clear them and binary_read can
            // replace them.
            this.id_nodes_to_recycle = new Queue<int>();
            this.id_connections_to_recycle = new Queue<int>();
            this.list_nodes = new List<MapNode>();
            this.connections = new List<MapNode.Connection>();
        }

        public IEnumerable<int> create_mesh(int init_x, int init_y, int end_x, int end_y)
        {
            TC.tick(".. create_nodes_hor_vert");
            // Each row or column finished by the placement pass comes through here as one step.
            foreach (int step in this.create_nodes_hor_vert(init_x, init_y, end_x, end_y, false))
                yield return step;
            TC.tocktick_console(".. nodes.slice_constant_xy");
            // Fills slist_cx and slist_cy with one sorted set per coordinate value. Compare_CX
            // orders by y then z and Compare_CY by x then z, so try_make_connections_between meets
            // the nodes of a slice in walking order.
            nodes.slice_constant_xy(new Compare_CX(), new Compare_CY(),
                out this.slist_cx, out this.slist_cy);
            TC.tocktick_console(".. try_make_connections_between CX");
            // criar conexões entre nós com cordenada x constantes
            for (int x = 0; x < this.slist_cx.Length; x++)
            {
                var sortedNodeSet = this.slist_cx[x];
                // A slice with fewer than two nodes cannot hold a link, so it is skipped without a
                // yield.
                if (sortedNodeSet.Count >= 2)
                {
                    // horz is false for constant-x slices, so try_make_connection checks the +y
                    // side and uses the +y flag (obstacles[0]).
                    this.try_make_connections_between(x, this.slist_cx[x], false);
                    yield return 0;
                }
            }
            TC.tocktick_console(".. try_make_connections_between CX");

            // criar conexões entre nós com cordenada y constantes
            for (int x = 0; x < this.slist_cy.Length; x++)
            {
                var sortedNodeSet = this.slist_cy[x];
                if (sortedNodeSet.Count >= 2)
                {
                    // horz is true for constant-y slices: the +x side and its flag (obstacles[2])
                    // are used.
                    this.try_make_connections_between(x, this.slist_cy[x], true);
                    yield return 0;
                }
            }
            TC.tock_console(".. try_make_connections_between CY");

            // Diagonal links come last and without yields, so the final MoveNext covers all of
            // them.
            this.create_diagonal_connections();
        }

        // Esse código faz conexões diagonais entre nodes mais próximos
        void create_diagonal_connections()
        {
            foreach (var item in this.nodes)
            {
                var item_cx_ = this.nodes[item.x + 1, item.y - 1, item.z];
                if (item_cx_ != null)
                {
                    this.create_connection_if_doesnt_exist(item, item_cx_);
                }

                var item_cy = this.nodes[item.x + 1, item.y + 1, item.z];
                if (item_cy != null)
                {
                    this.create_connection_if_doesnt_exist(item, item_cy);
                }
            }
        }

        /// <summary>
        /// Removes the node at one cell and places nodes again for that cell only.
        /// create_nodes_conn_all_direction places nodes and sets side flags but makes no
        /// connections.
        /// </summary>
        public void refresh_part_mesh(int x, int y, int z)
        {
            List<int> nodes_conns = this.dispose_node(x, y, z);
            foreach (var nid in nodes_conns)
            {
            }
            this.create_nodes_conn_all_direction(x, y, z);
        }

        /// <summary>
        /// Builds the whole mesh synchronously. The event matrix is rebuilt before create_mesh
        /// because the placement and obstacle tests read it.
        /// </summary>
        public void setup(Map map, bool is_editor)
        {
            this.map = map;
            this.clean_up_for_setup();
            if (is_editor)
            {
                // In editor mode the static collider id set on Map is reset to null before the
                // event matrix is built from the map.
                Map.eventTemplateIdsThatAreColliders = null;
            }
            this.event_matrix_map = map.create_eventimp_matrix();
            // The empty while loop drains the iterator and discards the yielded values, running
            // every phase to the end.
            var proc_create_mesh = this.create_mesh(1, map.height - 1, 1, map.width - 1).GetEnumerator();
            while (proc_create_mesh.MoveNext()) ;
        }
        /// <summary>
        /// Step-wise variant of setup. It does not rebuild event_matrix_map or handle is_editor, so
        /// the checks read whichever event matrix was set earlier by setup or set_map.
        /// </summary>
        public IEnumerator<int> setup_enumerable(Map map, bool is_editor)
        {
            this.map = map;
            this.clean_up_for_setup();

            foreach (var item in this.create_mesh(1, map.height - 1, 1, map.width - 1))
            {
                yield return item;
            }
        }

        /// <summary>
        /// Resets all graph state before a build while reusing the matrix allocation where
        /// possible. The counters return to zero together with the emptied lists, so new ids again
        /// equal list indices.
        /// </summary>
        void clean_up_for_setup()
        {
            if (this.nodes != null)
            {
                // A matrix whose size differs from the map is dropped. For example, after a map
                // grows from 64 × 64 to 80 × 64 a new matrix of the new size is made.
                if (this.nodes.size_x != this.map.width ||
                    this.nodes.size_y != this.map.height ||
                    this.nodes.size_z != this.map.depth)
                {
                    this.nodes.Clear();
                    this.nodes = null;
                }
            }
            if (this.nodes == null)
            {
                this.nodes = new SparseMatrix3Bin<MapNode>(
                map.width, map.height, map.depth);
            }
            else
            {
                this.nodes.Clear();
            }

            this.id_nodes_to_recycle.Clear();
            this.id_connections_to_recycle.Clear();
            // The lists may be null after dispose, so they are recreated before being cleared.
            if (this.list_nodes == null)
                this.list_nodes = new List<MapNode>();
            if (this.connections == null)
                this.connections = new List<MapNode.Connection>();
            this.list_nodes.Clear();
            this.connections.Clear();

            this.incrementalIdConn = 0;
            this.incrementalIdNodes = 0;
        }

        /// <summary>
        /// Frees the node at a cell and returns the ids of nodes next to it. With a node present,
        /// the returned ids are the other ends of its live links. With an empty cell, they are the
        /// first nodes met when scanning outward along x and y. The returned list is empty when the
        /// node has no live links.
        /// </summary>
        public List<int> dispose_node(int x, int y, int z)
        {
            var node = this.nodes[x, y, z];
            List<int> connected_nodes = new List<int>();
            if (node != null)
            {
                foreach (var id_conn in node.connections)
                {
                    // A slot is null when the link was already freed by disposing its other
                    // endpoint.
                    var conn = this.connections[id_conn];
                    if (conn == null)
                    {
                        continue;
                    }
                    int n;
                    // The neighbour is whichever end of the link is not this node.
                    if (conn.node_id_a == node.id)
                    {
                        n = conn.node_id_b;
                    }
                    else
                    {
                        n = conn.node_id_a;
                    }
                    connected_nodes.Add(n);
                }
                // Links are freed only after the loop above, so their endpoints are read while the
                // slots are still live. Each freed id is queued and its slot nulled; the
                // neighbours keep the id in their own lists and readers skip the null slot.
                for (int i = 0; i < node.connections.Count; i++)
                {
                    this.id_connections_to_recycle.Enqueue(node.connections[i]);
                    this.connections[node.connections[i]] = null;
                }
                node.connections.Clear();
                this.id_nodes_to_recycle.Enqueue(node.id);
                // The node's id is queued for reuse and its list slot nulled, so create_node can
                // give the id to a new node.
                this.list_nodes[node.id] = null;
                this.nodes[x, y, z] = null;
            }
            else
            {
                // Each loop runs until it meets a node or the edge of the map.
                int c_x = x;
                int c_y = y;
                // The loop stops at size_x - 1, so c_x + 1 stays in range. Example: with size_x
                // 10, x = 7 and cells 8 and 9 empty, c_x ends at 9 with nothing added.
                while (c_x < this.nodes.size_x - 1 && this.nodes[c_x, c_y, z] == null)
                {
                    c_x++;
                    if (this.nodes[c_x, c_y, z] != null)
                    {
                        connected_nodes.Add(this.nodes[c_x, c_y, z].id);
                    }
                }
                c_x = x;
                while (c_x > 0 && this.nodes[c_x, c_y, z] == null)
                {
                    c_x--;
                    if (this.nodes[c_x, c_y, z] != null)
                    {
                        connected_nodes.Add(this.nodes[c_x, c_y, z].id);
                    }
                }
                while (c_y < this.nodes.size_y - 1 && this.nodes[c_x, c_y, z] == null)
                {
                    c_y++;
                    if (this.nodes[c_x, c_y, z] != null)
                    {
                        connected_nodes.Add(this.nodes[c_x, c_y, z].id);
                    }
                }
                c_y = y;
                while (c_y > 0 && this.nodes[c_x, c_y, z] == null)
                {
                    c_y--;
                    if (this.nodes[c_x, c_y, z] != null)
                    {
                        connected_nodes.Add(this.nodes[c_x, c_y, z].id);
                    }
                }
            }
            return connected_nodes;
        }

        /// <summary>
        /// Places nodes for one cell and the cells beside it. The cell is solid when its tile is
        /// non-zero; each neighbour's z index is the value map.calc_land_height returns for it. A
        /// solid cell with an empty neighbour is an edge: it gets a node, and the side flags map
        /// obstacles[1] to -x, [2] to +x, [3] to -y and [0] to +y. Where heights change, nodes are
        /// added on the neighbouring floor; otherwise filler nodes go on a grid of every third
        /// cell.
        /// </summary>
        public void create_nodes_conn_all_direction(int x, int y, int z)
        {
            MapNode nodeA;
            int cool_h = map.calc_land_height(x - 1, y, z);
            int cool_h1 = map.calc_land_height(x + 1, y, z);
            int cool_h2 = map.calc_land_height(x, y - 1, z);
            int cool_h3 = map.calc_land_height(x, y + 1, z);

            bool tile_alive = map.tiles[x, y, z] != 0;

            // Each open_* flag is true when the cell is solid and the neighbour tile on that side,
            // at the neighbour's land height, is empty. The index-0 checks keep x - 1 and y - 1 in
            // range.
            bool open_line_1 = tile_alive
                && x != 0
                && map.tiles[x - 1, y, cool_h] == 0;

            bool open_line_2 = tile_alive
                && (x != map.height - 1)
                && (map.tiles[x + 1, y, cool_h1] == 0);

            bool open_col_1 = tile_alive
                && y != 0
                && (map.tiles[x, y - 1, cool_h2] == 0);

            bool open_col_2 = tile_alive
            && (y != map.width - 1)
            && (map.tiles[x, y + 1, cool_h3] == 0);

            // (z != a || z != b) is false only when both neighbours sit at the cell's own z.
            // Example: z = 4 with cool_h = 4 and cool_h1 = 4 gives false, while cool_h1 = 5 gives
            // true. An event on the cell at height cool_h also sets the flag.
            bool is_floor_line_1 = this.event_matrix_map[x, y, cool_h] != null
                || (z != cool_h || z != cool_h1);

            bool is_floor_col_1 = this.event_matrix_map[x, y, cool_h] != null
                ||  (z != cool_h2 || z != cool_h3);

            // Any edge or height change makes a node at the cell itself; plain ground falls to the
            // grid rule at the end of the method.
            if (open_line_1 || open_line_2 ||
                open_col_1 || open_col_2 ||
                is_floor_line_1 || is_floor_col_1)
            {
                // nodeA is reassigned by the later create_node calls, so the cell's own node is
                // kept in node_cell for its side flags.
                var nodeCreate = create_node(x, y, z, out nodeA);
                var node_cell = nodeA;
                // Each of the four sides runs the same chain: an edge flags the cell's own node;
                // else, across a step in height with an event beside it, a node is placed on the
                // neighbouring floor; else a filler node is placed on the neighbour when it lies
                // on the every-third-cell grid.
                if (nodeCreate)
                {
                    if (open_line_1)
                    {
                        node_cell.obstacles[1] = true;
                    }
                    else if (is_floor_line_1 && z != cool_h)
                    {
                        // The neighbouring floor node is made only when that neighbour cell holds
                        // an event at its land height.
                        if (this.event_matrix_map[x - 1, y, cool_h] != null)
                        {
                            var node_current_floor = create_node(x - 1, y, cool_h, out nodeA);
                            if (node_current_floor)
                            {
                                // The new floor node gets side flags where the land two cells away
                                // differs from its height by more than 2 or holds an event, so
                                // slice linking does not try to pass through those sides.
                                var nie_cool_h1 = map.calc_land_height(x + 2, y, cool_h);
                                if (Math.Abs(nie_cool_h1 - cool_h) > 2 ||
                                    this.event_matrix_map[x + 2, y, nie_cool_h1] != null)
                                {
                                    nodeA.obstacles[2] = true;
                                }

                                var nie_cool_h2 = map.calc_land_height(x - 2, y, cool_h);
                                if (Math.Abs(nie_cool_h1 - cool_h) > 2 ||
                                    this.event_matrix_map[x - 2, y, nie_cool_h2] != null)
                                {
                                    nodeA.obstacles[1] = true;
                                }
                            }
                        }
                    }
                    else if ((x - 1) % (delta * 3) == 0
                        && y % (delta * 3) == 0
                        && map.tiles[x - 1, y, cool_h] != 0)
                    {
                        create_node(x - 1, y, cool_h, out nodeA);
                    }

                    if (open_line_2)
                    {
                        node_cell.obstacles[2] = true;
                    }
                    else if (is_floor_line_1 && z != cool_h1)
                    {
                        if (this.event_matrix_map[x + 1, y, cool_h1] != null)
                        {
                            var node_current_floor = create_node(x + 1, y, cool_h1, out nodeA);
                            if (node_current_floor)
                            {
                                var nie_cool_h1 = map.calc_land_height(x + 2, y, cool_h1);
                                if (Math.Abs(nie_cool_h1 - cool_h1) > 2 ||
                                    this.event_matrix_map[x + 2, y, nie_cool_h1] != null)
                                {
                                    nodeA.obstacles[2] = true;
                                }

                                var nie_cool_h2 = map.calc_land_height(x - 2, y, cool_h1);
                                if (Math.Abs(nie_cool_h1 - cool_h1) > 2 ||
                                    this.event_matrix_map[x - 2, y, nie_cool_h2] != null)
                                {
                                    nodeA.obstacles[1] = true;
                                }
                            }
                        }
                    }
                    else if ((x + 1) % (delta * 3) == 0
                        && y % (delta * 3) == 0
                        && map.tiles[x + 1, y, cool_h1] != 0)
                    {
                        create_node(x + 1, y, cool_h1, out nodeA);
                    }

                    if (open_col_1)
                    {
                        node_cell.obstacles[3] = true;
                    }
                    else if (is_floor_col_1 && z != cool_h2)
                    {
                        if (this.event_matrix_map[x, y - 1, cool_h2] != null)
                        {
                            var node_current_floor = create_node(x, y - 1, cool_h2, out nodeA);
                            if (node_current_floor)
                            {
                                var nie_cool_h1 = map.calc_land_height(x, y + 2, cool_h2);
                                if (Math.Abs(nie_cool_h1 - cool_h2) > 2 ||
                                    this.event_matrix_map[x, y + 2, nie_cool_h1] != null)
                                {
                                    nodeA.obstacles[0] = true;
                                }

                                var nie_cool_h2 = map.calc_land_height(x, y - 2, cool_h2);
                                if (Math.Abs(nie_cool_h1 - cool_h2) > 2 ||
                                    this.event_matrix_map[x, y - 2, nie_cool_h2] != null)
                                {
                                    nodeA.obstacles[3] = true;
                                }
                            }
                        }
                    }
                    else if (x % (delta * 3) == 0
                        && (y - 1) % (delta * 3) == 0
                        && map.tiles[x, y - 1, cool_h2] != 0)
                    {
                        create_node(x, y - 1, cool_h2, out nodeA);
                    }

                    if (open_col_2)
                    {
                        node_cell.obstacles[0] = true;
                    }
                    else if (is_floor_col_1 && z != cool_h3)
                    {
                        if (this.event_matrix_map[x, y + 1, cool_h3] != null)
                        {
                            var node_current_floor = create_node(x, y + 1, cool_h3, out nodeA);
                            if (node_current_floor)
                            {
                                var nie_cool_h1 = map.calc_land_height(x, y + 2, cool_h3);
                                if (Math.Abs(nie_cool_h1 - cool_h3) > 2 ||
                                    this.event_matrix_map[x, y + 2, nie_cool_h1] != null)
                                {
                                    nodeA.obstacles[0] = true;
                                }
                                var nie_cool_h2 = map.calc_land_height(x, y - 2, cool_h3);
                                if (Math.Abs(nie_cool_h1 - cool_h3) > 2 ||
                                    this.event_matrix_map[x, y - 2, nie_cool_h2] != null)
                                {
                                    nodeA.obstacles[3] = true;
                                }
                            }
                        }
                    }
                    else if (x % (delta * 3) == 0
                        && (y + 1) % (delta * 3) == 0
                        && map.tiles[x, y + 1, cool_h3] != 0)
                    {
                        create_node(x, y + 1, cool_h3, out nodeA);
                    }
                }
            }
            else
            if (x % (delta * 3) == 0
                 && y % (delta * 3) == 0 && map.tiles[x, y, z] != 0)
            {
                this.create_node(x, y, z, out nodeA);
            }
        }

        /// <summary>
        /// Result of one link attempt, which try_make_connections_between uses to decide which
        /// pending nodes to keep. None means a link was created, AlreadyExists that the pair was
        /// already linked, and Obstacle that the tile ahead, the cells between, or a height
        /// difference over 2 blocked it.
        /// </summary>
        enum ConnectionError
        {
            None,
            Obstacle,
            AlreadyExists,
            DifferentZ,
            BetweenSea,
        }

        /// <summary>
        /// Links the nodes of one slice in sort order. mapNodeList holds the nodes still waiting
        /// for a link forward (+x when horz, +y otherwise). A new node is first tried against the
        /// pending nodes. On success it replaces the pending node it linked to, or removes it when
        /// the new node's forward side is flagged. On an obstacle it joins the pending list if its
        /// forward side is open. Example: a slice x = 5 holding open nodes at y = 3, 6 and 9 yields
        /// the links 3–6 and 6–9.
        /// </summary>
        void try_make_connections_between(
            int coohord,
            SortedSet<MapNode> sortedNodeSet,
            bool horz)
        {
            List<MapNode> mapNodeList = new List<MapNode>();
            // Para cada node com mesma coordenada verificar se existe alguma Connection
            for (int n = sortedNodeSet.Count, i = 0; i < n; i++)
            {
                // ElementAt walks the set from its start, so the nodes are visited in the
                // comparer's order: y then z for constant-x slices, x then z for constant-y
                // slices.
                var newNode = sortedNodeSet.ElementAt(i);
                if (mapNodeList.Count == 1)
                {
                    var oldNode = mapNodeList[0];
                    // caso seja uma parte da mesma estrutura.
                    if (newNode.x == oldNode.x && newNode.y == oldNode.y)
                    {
                        mapNodeList.Add(newNode);
                        continue;
                    }

                    var mke_con = this.try_make_connection(horz, oldNode, newNode);
                    if (mke_con == ConnectionError.DifferentZ)
                    {
                        mapNodeList.Add(newNode);
                    }
                    else if (mke_con == ConnectionError.Obstacle)
                    {
                        if (horz)
                        {
                            if (!newNode.obstacles[2])
                            {
                                mapNodeList.Add(newNode);
                            }
                        }
                        else
                        {
                            if (!newNode.obstacles[0])
                            {
                                mapNodeList.Add(newNode);
                            }
                        }
                    }
                    else
                    {
                        // Once linked, the new node takes over the old node's place, unless its
                        // forward side is flagged; then it cannot link further and the list is
                        // emptied.
                        if (horz)
                        {
                            if (newNode.obstacles[2])
                            {
                                mapNodeList.RemoveAt(0);
                            }
                            else
                            {
                                mapNodeList[0] = newNode;
                            }
                        }
                        else
                        {
                            if (newNode.obstacles[0])
                            {
                                mapNodeList.RemoveAt(0);
                            }
                            else
                            {
                                mapNodeList[0] = newNode;
                            }
                        }
                    }
                    continue;
                }
                else
                if (mapNodeList.Count == 0)
                {
                    // With nothing pending, a node whose forward side is flagged cannot start a
                    // link and is dropped.
                    if (horz)
                    {
                        if (!newNode.obstacles[2])
                        {
                            mapNodeList.Add(newNode);
                        }
                    }
                    else
                    {
                        if (!newNode.obstacles[0])
                        {
                            mapNodeList.Add(newNode);
                        }
                    }
                    continue;
                }

                // With several pending nodes, each is tried in turn until one links.
                for (int index = 0; index < mapNodeList.Count; index++)
                {
                    var oldNode = mapNodeList[index];
                    if (oldNode == newNode)
                    {
                        continue;
                    }

                    // caso seja uma parte da mesma estrutura.
                    if (newNode.x == oldNode.x && newNode.y == oldNode.y)
                    {
                        mapNodeList.Add(newNode);
                        continue;
                    }
                    ConnectionError ConnectionError = this.try_make_connection(horz, oldNode, newNode);
                    if (ConnectionError == ConnectionError.DifferentZ)
                    {
                        if (!oldNode.obstacles[2])
                        {
                            if (index == mapNodeList.Count - 1)
                            {
                                mapNodeList.Add(newNode);
                            }
                        }
                        continue;
                    }
                    else if (ConnectionError == ConnectionError.Obstacle)
                    {
                        // The new node is added only after the last pending node has been tried
                        // and failed, so it is added once.
                        if (horz)
                        {
                            if (index == mapNodeList.Count - 1)
                            {
                                if (!newNode.obstacles[2])
                                {
                                    mapNodeList.Add(newNode);
                                }
                            }
                        }
                        else
                        {
                            if (index == mapNodeList.Count - 1)
                            {
                                if (!newNode.obstacles[0])
                                {
                                    mapNodeList.Add(newNode);
                                }
                            }
                        }
                        continue;
                    }
                    else if (ConnectionError == ConnectionError.None
                        || ConnectionError == ConnectionError.AlreadyExists)
                    {
                        if (horz)
                        {
                            if (newNode.obstacles[2])
                            {
                                mapNodeList.RemoveAt(index);
                                index--;
                                break;
                            }
                            else
                            {
                                mapNodeList[index] = newNode;
                                break;
                            }
                        }
                        else
                        {
                            if (newNode.obstacles[0])
                            {
                                mapNodeList.RemoveAt(index);
                                index--;
                                break;
                            }
                            else
                            {
                                mapNodeList[index] = newNode;
                                break;
                            }
                        }
                    }
                }
            }
        }

        #region binarização de NavMesh
        /// <summary>
        /// Restores the runtime matrices after binary_read has filled list_nodes. The event matrix
        /// is rebuilt from the map, every loaded node goes back into its cell, and the slices are
        /// recomputed from the loaded nodes. The map's width, height and depth must cover every
        /// stored node coordinate.
        /// </summary>
        internal void set_map(Map map)
        {
            TC.tick(".. nodes.create_nodes_hor_vert");
            this.map = map;
            this.event_matrix_map = map.create_eventimp_matrix();
            this.nodes = new SparseMatrix3Bin<MapNode>(
                       map.width, map.height, map.depth);
            // Each loaded node returns to its own cell. A null entry in list_nodes, left by a
            // freed id, is skipped.
            foreach (var node in this.list_nodes)
            {
                if (node != null)
                    this.nodes[node.x, node.y, node.z] = node;
            }

            // The iterator is created but MoveNext is not called on it, so no placement code runs
            // here.
            var proc_create_nodes_hor_vert = this.create_nodes_hor_vert(1, 1, map.width - 1, map.height - 1, false).GetEnumerator();
            TC.tocktick_console(".. nodes.slice_constant_xy");
            nodes.slice_constant_xy(new Compare_CX(), new Compare_CY(),
                out this.slist_cx, out this.slist_cy);
            TC.tock_console(".. nodes.slice_constant_xy");
        }

        /// <summary>
        /// Scans every line of the matrix, along y, or along x with the indices swapped when
        /// horizontal is true. The last node seen is carried forward and each new node found is
        /// linked to it. In opposite mode the scan runs from the far end down to index 1.
        /// </summary>
        private void create_connections_between(bool horizontal, bool opposite = false)
        {
            MapNode nodeA;
            if (opposite)
            {
                for (int x = this.nodes.size_x - 1; x > 0; x--)
                {
                    nodeA = null;
                    for (int y = this.nodes.size_y - 1; y > 0; y--)
                    {
                        nodeA = this.connect_and_find_next_node_to_connect(horizontal, nodeA, x, y);
                    }
                }
            }
            else
            {
                for (int x = 0; x < this.nodes.size_x; x++)
                {
                    nodeA = null;
                    for (int y = 0; y < this.nodes.size_y; y++)
                    {
                        nodeA = this.connect_and_find_next_node_to_connect(horizontal, nodeA, x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the column at (x, y), or at (y, x) when horizontal, from z = 0 for its lowest
        /// node. When found, that node is linked to nodeA if nodeA is set and becomes the next
        /// nodeA. An empty tile at z = 0 resets the chain so nothing links across it. Without a
        /// node the current nodeA is returned.
        /// </summary>
        private MapNode connect_and_find_next_node_to_connect(bool horizontal, MapNode nodeA, int x, int y)
        {
            for (int z = 0; z < this.nodes.size_z; z++)
            {
                var nodeB = this.nodes[x, y, z];
                uint terrain_b = map.tiles[x, y, z];

                if (horizontal)
                {
                    nodeB = this.nodes[y, x, z];
                    terrain_b = map.tiles[y, x, z];
                }

                if (z == 0 && terrain_b == 0)
                {
                    nodeA = null;
                }

                if (nodeB != null)
                {
                    if (nodeA == null)
                    {
                        return nodeB;
                    }
                    else
                    {
                        this.try_make_connection(horizontal, nodeA, nodeB);
                        return nodeB;
                    }
                }
            }
            return nodeA;
        }

        /// <summary>
        /// Links two nodes if the way between them is open. The tile one step from nodeA toward +x
        /// (or +y), taken at its land height, must be solid. The cells between the two nodes are
        /// then tested with for_build_mesh set, so water rules do not apply while building. Finally
        /// the link is created unless the pair is already linked or their z differs by more than 2.
        /// </summary>
        ConnectionError try_make_connection(bool horizontal, MapNode nodeA, MapNode nodeB)
        {
            if (horizontal)
            {
                int h = this.map.calc_land_height(nodeA.x + 1, nodeA.y, nodeA.z);
                if (this.map.tiles[nodeA.x + 1, nodeA.y, h] == 0)
                {
                    return ConnectionError.Obstacle;
                }
            }
            else
            {
                int h = this.map.calc_land_height(nodeA.x, nodeA.y + 1, nodeA.z);
                if (this.map.tiles[nodeA.x, nodeA.y + 1, h] == 0)
                {
                    return ConnectionError.Obstacle;
                }
            }
            var there_is_ostacle = this.there_is_an_ostacle_between(
            new Vector3(nodeA.x, nodeA.y, nodeA.z), new Vector3(nodeB.x, nodeB.y, nodeB.z), horizontal,
                    true, water_behave.WALK_BETWEEN_WATERANDGROUND);
            if (there_is_ostacle)
            {
                return ConnectionError.Obstacle;
            }
            return this.create_connection_if_doesnt_exist(nodeA, nodeB);
        }

        /// <summary>
        /// Only nodeA's links are checked for an existing link, since each created link is added to
        /// both endpoints. Example: A at (2, 2, 4) and B at (2, 5, 5) get jump 1 and cost sqrt(9 +
        /// 1) ≈ 3.162. A z difference over 2 is refused as Obstacle.
        /// </summary>
        private ConnectionError create_connection_if_doesnt_exist(MapNode nodeA, MapNode nodeB)
        {
            foreach (var id_conn in nodeA.connections)
            {
                var conn = this.connections[id_conn];
                if (conn != null &&
                    (conn.node_id_a == nodeB.id || conn.node_id_b == nodeB.id))
                {
                    return ConnectionError.AlreadyExists;
                }
            }

            var cost = this.calc_connection_cost(nodeB, nodeA);
            int d_z = Math.Abs(nodeB.z - nodeA.z);
            if (d_z > 2)
            {
                return ConnectionError.Obstacle;
            }

            // jump keeps the absolute z difference for the impossible_jump test in
            // algoritm_a_star. underwater is set when the map has water and either end lies below
            // z 3.
            var conn_ = new MapNode.Connection
            {
                id = incrementalIdConn++,
                node_id_a = nodeA.id,
                node_id_b = nodeB.id,
                jump = d_z,
                cost = cost,
                underwater = map.has_water && (nodeA.z < 3 || (nodeB.z < 3)),
            };

            // The link is appended before the nodes record its id, so index and id match through
            // incrementalIdConn.
            this.connections.Add(conn_);
            nodeB.connections.Add(conn_.id);
            nodeA.connections.Add(conn_.id);

            return ConnectionError.None;
        }

        /// <summary>
        /// Straight-line distance, with a floor of 0.01 so that every link cost stays above zero
        /// for A*.
        /// </summary>
        private double calc_connection_cost(MapNode start, MapNode destination)
        {
            double dist = calculate_distance_with_xyz(start.x, start.y, start.z, destination.x, destination.y, destination.z);
            return Math.Max(0.01, dist);
        }
        #endregion

        /// <summary>
        /// Clears each cell and then drops the matrices, the map and the lists. setup can run
        /// afterwards: it sets map, recreates the null lists and matrix in clean_up_for_setup, and
        /// rebuilds the event matrix. The recycle queues are left in place.
        /// </summary>
        internal void dispose()
        {
            for (int i = 0; i < this.nodes.size_x; i++)
            {
                for (int j = 0; j < this.nodes.size_y; j++)
                {
                    for (int k = 0; k < this.nodes.size_z; k++)
                    {
                        if (this.nodes[i, j, k] != null)
                        {
                            this.nodes[i, j, k] = null;
                        }
                    }
                }
            }
            this.nodes.Clear();
            this.nodes = null;
            this.map = null;
            this.connections.Clear();
            this.connections = null;
            this.list_nodes.Clear();
            this.list_nodes = null;
            this.event_matrix_map.Clear();
            this.event_matrix_map = null;
        }

        /// <summary>
        /// Places nodes in two passes: the first walks each line (y) across its columns (x) through
        /// create_nodes_in_horizontal; the second swaps the loops and walks each x column along y
        /// through create_nodes_in_vertical. It yields once per line or column finished. In
        /// opposite mode the ranges are reversed and the step is -1, with each loop stopping before
        /// its end value.
        /// </summary>
        private IEnumerable<int> create_nodes_hor_vert(
          int init_x, int end_x, int init_y, int end_y, bool opposite = false)
        {
            int start_line = init_x, start_col = init_y;
            int end_line = end_x, end_col = end_y;

            int d = delta;

            int line = 0, col;
            if (!opposite)
            {
                TC.tick("+++create_nodes_in_horizontal");
                for (line = start_line; line < end_line; line += d)
                {
                    for (col = start_col; col < end_col; col += d)
                    {
                        this.create_nodes_in_horizontal(d, line, ref col, start_col, start_line);
                    }
                    yield return 0;
                };
                TC.tock_console("+++create_nodes_in_horizontal");

                TC.tick("+++create_nodes_in_vertical");
                // The second pass swaps roles: the outer variable runs over the x range and the
                // inner one over the y range, matching the (col, ref line) parameter order of
                // create_nodes_in_vertical.
                for (line = start_col; line < end_col; line += d)
                {
                    for (col = start_line; col < end_line; col += d)
                    {
                        this.create_nodes_in_vertical(d, line, ref col);
                    }
                    yield return 0;
                }
                TC.tock_console("+++create_nodes_in_vertical");
            }
            else
            {
                start_line = end_x;
                start_col = end_y;
                end_line = init_x;
                end_col = init_y;
                d = -delta;

                for (line = start_line; line > end_line; line += d)
                {
                    for (col = start_col; col > end_col; col += d)
                    {
                        this.create_nodes_in_horizontal(d, line, ref col, start_col, start_line);
                    }
                    yield return 0;
                };
                for (line = start_col; line > end_col; line += d)
                {
                    for (col = start_line; col > end_line; col += d)
                    {
                        this.create_nodes_in_vertical(d, line, ref col);
                    }
                    yield return 0;
                }
            }
            // The static version_node rises once per full enumeration; it is not reached when a
            // caller stops iterating early.
            version_node++;
        }

        /// <summary>
        /// Handles one cell (col, line) for the column pass, once per land height listed for it, or
        /// at z = 0 when the map has no list. An edge along y gives a node flagged on its -y
        /// (obstacles[3]) or +y (obstacles[0]) side. A change in height or an event walks past
        /// event cells in each direction and puts a floor node on the first solid cell reached.
        /// Otherwise a filler node is placed on the grid.
        /// </summary>
        private void create_nodes_in_vertical(int d, int col, ref int line)
        {
            MapNode nodeA;

            int[] array_land_height = map.new_land_height_map[col, line];
            int height_count = 1;
            if (array_land_height != null)
                height_count = array_land_height.Length;
            for (int i = 0; i < height_count; i++)
            {
                int z = 0;
                if (array_land_height != null)
                    z = array_land_height[i];
                // Heights at depth - 2 and above end the loop; create_node refuses them anyway.
                // For example, with depth 10, z = 8 stops it.
                if (z >= map.depth - 2)
                {
                    break;
                }
                int prev_h = map.calc_land_height(col, line - d, z);
                int next_h = map.calc_land_height(col, line + d, z);

                var tile_alive = map.tiles[col, line, z] != 0;

                bool open_line_1 = tile_alive
                       && (line != 0 && map.tiles[col, line - 1, prev_h] == 0);

                bool open_line_2 = tile_alive
                       && (line != map.width - 1)
                       && (map.tiles[col, line + 1, next_h] == 0);

                bool is_floor_line_1 = this.event_matrix_map[col, line, prev_h] != null
                   || (z != prev_h || z != next_h);

                if (open_line_1 || open_line_2)
                {
                    var nodeCreate = create_node(col, line, z, out nodeA);
                    if (nodeCreate)
                    {
                        if (open_line_1)
                        {
                            nodeA.obstacles[3] = true;
                        }
                        if (open_line_2)
                        {
                            nodeA.obstacles[0] = true;
                        }
                    }
                }
                else if (is_floor_line_1)
                {
                    int new_line = line;
                    int new_line_a = line;

                    int nie_next_h = z;
                    int nie_prev_h = z;

                    // When the cell behind differs in height, the walk starts one step back; it
                    // then keeps stepping back past cells whose event matrix entry is set.
                    if (z != prev_h)
                    {
                        new_line -= d;
                        nie_next_h = map.calc_land_height(col, new_line, z);
                    }
                    while (this.event_matrix_map[col, new_line, nie_next_h] != null)
                    {
                        new_line -= d;
                        nie_next_h = map.calc_land_height(col, new_line, z);
                    }
                    if (map.tiles[col, new_line, nie_next_h] != 0)
                    {
                        var node_floor = create_node(col, new_line, nie_next_h, out nodeA);
                        if (node_floor)
                        {
                            var nie_nie_next_h = map.calc_land_height(col, new_line + d, nie_next_h);
                            // The floor node is flagged on its +y side when the next cell differs
                            // by more than 2 in height or holds an event.
                            if (Math.Abs(nie_nie_next_h - nie_next_h) > 2 ||
                                this.event_matrix_map[col, new_line + d, nie_nie_next_h] != null)
                            {
                                nodeA.obstacles[0] = true;
                            }
                        }
                    }

                    // The second walk runs forward from the cell itself past event cells, and a
                    // node is placed on the first solid cell reached.
                    while (this.event_matrix_map[col, new_line_a, nie_prev_h] != null)
                    {
                        new_line_a += d;
                        nie_prev_h = map.calc_land_height(col, new_line_a, z);
                    }
                    if (map.tiles[col, new_line_a, nie_prev_h] != 0)
                    {
                        var node_floor = create_node(col, new_line_a, nie_prev_h, out nodeA);
                        if (node_floor)
                        {
                            var nie_nie_prev_h = map.calc_land_height(col, new_line_a - d, nie_next_h);
                            if (Math.Abs(nie_nie_prev_h - nie_prev_h) > 2 ||
                                this.event_matrix_map[col, new_line_a - d, nie_nie_prev_h] != null)
                            {
                                nodeA.obstacles[3] = true;
                            }
                        }
                    }
                }
                else
                {
                    if (col % (d * 3) == 0 && line % (d * 3) == 0 ||
                        (col - line % 3) % (d * 3) == 0)
                    {
                        if (map.tiles[col, line, z] != 0)
                        {
                            create_node(col, line, z, out nodeA);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Row counterpart of create_nodes_in_vertical: the same three cases are applied along x,
        /// with obstacles[1] for the -x side and obstacles[2] for the +x side.
        /// </summary>
        private void create_nodes_in_horizontal(int d, int line, ref int col, int start_col, int start_line)
        {
            MapNode nodeA;

            int[] array_land_height = map.new_land_height_map[col, line];
            int height_count = 1;
            if (array_land_height != null)
                height_count = array_land_height.Length;
            for (int i = 0; i < height_count; i++)
            {
                int z = 0;
                if (array_land_height != null)
                    z = array_land_height[i];
                if (z >= map.depth - 2)
                {
                    break;
                }
                int prev_h = map.calc_land_height(col - d, line, z);
                int next_h = map.calc_land_height(col + d, line, z);
                // A missing tile array stops placement with an explicit exception naming
                // map.tiles.
                if (map.tiles == null)
                    throw new NullReferenceException("map.tiles was null");
                var tile_alive = map.tiles[col, line, z] != 0;

                bool open_col_1 = tile_alive && (col != 0 &&
                        (map.tiles[col - 1, line, prev_h] == 0));
                bool open_col_2 = tile_alive
                    && (col != map.height - 1)
                    && (map.tiles[col + 1, line, next_h] == 0);

                bool is_floor_col_1 = this.event_matrix_map[col, line, prev_h] != null
                    || (z != prev_h || z != next_h);

                if (open_col_1 || open_col_2)
                {
                    var nodeCreate = create_node(col, line, z, out nodeA);
                    if (nodeCreate)
                    {
                        if (open_col_1)
                        {
                            nodeA.obstacles[1] = true;
                        }
                        if (open_col_2)
                        {
                            nodeA.obstacles[2] = true;
                        }
                    }
                }
                else if (is_floor_col_1)
                {
                    // new_col walks back past event cells for the floor node behind, and new_col_a
                    // walks forward for the one ahead.
                    int new_col = col;
                    int new_col_a = col;

                    int nie_next_h = z;
                    int nie_prev_h = z;
                    if (z != prev_h)
                    {
                        new_col -= d;
                        nie_next_h = map.calc_land_height(new_col, line, z);
                    }
                    while (this.event_matrix_map[new_col, line, nie_next_h] != null)
                    {
                        new_col -= d;
                        nie_next_h = map.calc_land_height(new_col, line, z);
                    }

                    if (map.tiles[new_col, line, nie_next_h] != 0)
                    {
                        var node_floor = create_node(new_col, line, nie_next_h, out nodeA);
                        if (node_floor)
                        {
                            var nie_nie_next_h = map.calc_land_height(new_col + d, line, nie_next_h);
                            if (Math.Abs(nie_nie_next_h - nie_next_h) > 2 ||
                                this.event_matrix_map[new_col + d, line, nie_nie_next_h] != null)
                            {
                                nodeA.obstacles[2] = true;
                            }
                        }
                    }
                    while (this.event_matrix_map[new_col_a, line, nie_prev_h] != null)
                    {
                        new_col_a += d;
                        nie_prev_h = map.calc_land_height(new_col_a, line, z);
                    }
                    if (map.tiles[new_col_a, line, nie_prev_h] != 0)
                    {
                        var node_floor = create_node(new_col_a, line, nie_prev_h, out nodeA);
                        if (node_floor)
                        {
                            var nie_nie_prev_h = map.calc_land_height(new_col_a - d, line, nie_next_h);
                            if (Math.Abs(nie_nie_prev_h - nie_prev_h) > 2 ||
                                this.event_matrix_map[new_col_a - d, line, nie_nie_prev_h] != null)
                            {
                                nodeA.obstacles[1] = true;
                            }
                        }
                    }
                }
                else
                {
                    // Same grid rule as the column pass, so both passes put filler nodes on the
                    // same cells.
                    if (col % (d * 3) == 0 && line % (d * 3) == 0 ||
                        (col - line % 3) % (d * 3) == 0)
                    {
                        if (map.tiles[col, line, z] != 0)
                        {
                            create_node(col, line, z, out nodeA);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true with the existing node when the cell is already filled, leaving it
        /// unchanged. Returns false with a null node when z is at depth - 2 or above, so callers
        /// read the out node only after a true result. Otherwise a new node takes a recycled id or
        /// the next counter value. Example: with 7 waiting in the queue, the new node gets id 7 and
        /// is written into list_nodes[7].
        /// </summary>
        bool create_node(int x, int y, int z, out MapNode node)
        {
            node = null;
            if (nodes[x, y, z] != null)
            {
                node = nodes[x, y, z];
                return true;
            }

            if (z >= map.depth - 2)
            {
                return false;
            }
            int key;
            if (this.id_nodes_to_recycle.Count > 0)
            {
                key = this.id_nodes_to_recycle.Dequeue();
                node = new MapNode(key, x, y, z, new List<int>());
                // dispose of data from previous node.
                this.list_nodes[key] = node;
            }
            else
            {
                key = this.incrementalIdNodes++;
                node = new MapNode(key, x, y, z, new List<int>());
                this.list_nodes.Add(node);
            }

            nodes[x, y, z] = node;
            return true;
        }

        /// <summary>
        /// Returns NEAR_DESTINATION with an empty path when the target is close and open. Otherwise
        /// it picks a start node and an end node from the candidates around each point, runs A*,
        /// and on success fills pathToFollow from start to end. It returns START_OR_END_NOT_FOUND
        /// when either pick fails and NO_RESULT when A* cannot reach the end.
        /// </summary>
        public find_path_error find_path(
        Vector3 init, Vector3 destination, water_behave water_behave,
        out List<MapNode> pathToFollow,
        int impossible_jump
        )
        {
            pathToFollow = new List<MapNode>();
            // Direct walk: within 3 cells in x and y and under 2 in z. Example: init (10, 10, 4)
            // and destination (12, 10, 4) have the same Y, so the horizontal check tests the cell
            // x = 11 only, with water rules applied.
            bool bypass_walkability =
                Math.Abs(init.X - destination.X) <= range &&
                Math.Abs(init.Y - destination.Y) <= range &&
                Math.Abs(init.Z - destination.Z) < 2;
            if (bypass_walkability && !this.there_is_an_ostacle_between(
                    init, destination, Math.Abs(init.Y - destination.Y) <= 0,
                    false, water_behave))
            {
                return find_path_error.NEAR_DESTINATION;
            }

            List<MapNode> mapNodes_in_range_init = new List<MapNode>();
            List<MapNode> mapNodes_in_range_destination = new List<MapNode>();
            // Integer division gives 3 / 2 = 1, so the near zone around the destination is under
            // one cell in x and y.
            int minor_range = range / 2;
            List<MapNode> mapNodes_in_minor_range_destination = new List<MapNode>();

            this.find_better_init_nodes(init, water_behave, mapNodes_in_range_init);
            this.find_better_end_nodes(
                destination, water_behave, mapNodes_in_range_destination, minor_range,
                mapNodes_in_minor_range_destination
            );

            MapNode nodeA = null;
            float dist_init = float.MaxValue;
            // The candidate nearest to init wins. A candidate within 0.25 of the best distance and
            // within minor_range of init wins instead when it is nearer the destination, which
            // breaks near-ties toward the goal.
            foreach (var item in mapNodes_in_range_init)
            {
                var distCalc = calculate_distance_with_xyz(item.x, item.y, item.z,
                        init.X, init.Y, init.Z);
                if (distCalc < dist_init)
                {
                    nodeA = item;
                    dist_init = distCalc;
                }
                else if (Math.Abs(distCalc - dist_init) < 0.25f
                && distCalc <= minor_range)
                {
                    var dist_b = calculate_distance_with_xyz(item.x, item.y, item.z,
                        destination.X, destination.Y, destination.Z);
                    var dist_a = calculate_distance_with_xyz(nodeA.x, nodeA.y, nodeA.z,
                        destination.X, destination.Y, destination.Z);
                    if (dist_b < dist_a)
                    {
                        nodeA = item;
                        dist_init = distCalc;
                    }
                }
            }

            MapNode nodeB = null;
            float dist_end = float.MaxValue;
            // Candidates in the near zone of the destination come first, and among them the one
            // closest to init is chosen.
            if (mapNodes_in_minor_range_destination.Count > 0)
            {
                foreach (var item in mapNodes_in_minor_range_destination)
                {
                    float distCalc = calculate_distance_with_xyz(item.x, item.y, item.z,
                            init.X, init.Y, init.Z);
                    if (distCalc < dist_end)
                    {
                        nodeB = item;
                        dist_end = distCalc;
                    }
                }
            }

            // Without a near-zone candidate, the candidate closest to the destination is used.
            if (nodeB == null && mapNodes_in_range_destination.Count > 0)
            {
                foreach (var item in mapNodes_in_range_destination)
                {
                    var distCalc = calculate_distance_with_xyz(item.x, item.y, item.z,
               destination.X, destination.Y, destination.Z);
                    if (distCalc < dist_end)
                    {
                        nodeB = item;
                        dist_end = distCalc;
                    }
                }
            }
            if (nodeA == null || nodeB == null)
            {
                return find_path_error.START_OR_END_NOT_FOUND;
            }

            // A* leaves back-pointers in the nodes, which after_a_star reads through
            // BuildShortestPath.
            var has_path = this.algoritm_a_star(nodeA, nodeB, water_behave,
            impossible_jump);
            if (has_path)
            {
                return after_a_star(init, destination, water_behave, pathToFollow, mapNodes_in_range_init, mapNodes_in_range_destination, nodeB);
            }
            return find_path_error.NO_RESULT;
        }

        /// <summary>
        /// Collects at most one node per map column in the box from init - 3 up to init + 3,
        /// exclusive, clipped to the map. A node qualifies when it passes the water rule, lies
        /// within 1 of init.Z, has at least one link and sits under 3 cells from init in x and y.
        /// Example: init (5, 5, 4) scans x and y from 2 to 7, and the 3-cell test removes 2, so 25
        /// columns remain.
        /// </summary>
        private void find_better_init_nodes(Vector3 init, water_behave water_behave, List<MapNode> mapNodes_in_range_init)
        {
            int init_lim_x = Math.Max(0, (int)init.X - range);
            int init_lim_y = Math.Max(0, (int)init.Y - range);
            int end_lim_x = Math.Min(this.map.width, (int)init.X + range);
            int end_lim_y = Math.Min(this.map.height, (int)init.Y + range);
            if (map == null)
                throw new NullReferenceException("map");
            for (int x = init_lim_x; x < end_lim_x; x++)
            {
                if (x < 0)
                    continue;
                for (int y = init_lim_y; y < end_lim_y; y++)
                {
                    if (y < 0)
                        continue;

                    int[] h = map.new_land_height_map[x, y];
                    int h_count = 1;
                    if (h != null)
                        h_count = h.Length;
                    for (int hi = 0; hi < h_count; hi++)
                    {
                        int the_high = 0;
                        if (h != null)
                            the_high = h[hi];
                        var nodeI = this.nodes[x, y, the_high];
                        if (nodeI != null)
                        {
                            // On a map with water, ONLY_ABOVEWATER rejects nodes below z 3 and
                            // ONLY_UNDERWATER rejects nodes at z 3 or above;
                            // WALK_BETWEEN_WATERANDGROUND accepts both.
                            if (!map.has_water
                                || (
                                (nodeI.z >= 3 || water_behave != water_behave.ONLY_ABOVEWATER)
                                && (nodeI.z < 3 || water_behave != water_behave.ONLY_UNDERWATER)
                                ))
                            {
                                if (Math.Abs(nodeI.z - init.Z) >= 2)
                                {
                                    continue;
                                }
                                if (nodeI.connections.Count == 0)
                                {
                                    continue;
                                }
                                if (Math.Abs(nodeI.x - init.X) >= range ||
                                    Math.Abs(nodeI.y - init.Y) >= range)
                                {
                                    continue;
                                }
                                mapNodes_in_range_init.Add(nodeI);
                                // The first qualifying height in a column ends that column, so
                                // each column gives at most one candidate.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same search around the destination; the names of the limits are swapped but the box is
        /// the same. Nodes under minor_range (1) from the destination in both x and y also go to
        /// the near-zone list. Example: destination (5.5, 5.0) admits x 5 and 6 but only y 5.
        /// </summary>
        private void find_better_end_nodes(Vector3 destination, water_behave water_behave, List<MapNode> mapNodes_in_range_destination, int minor_range, List<MapNode> mapNodes_in_minor_range_destination)
        {
            int end_lim_x = Math.Max(0, (int)(destination.X - range));
            int end_lim_y = Math.Max(0, (int)(destination.Y - range));
            int init_lim_x = Math.Min(
                this.map.width, (int)(destination.X + range));
            int init_lim_y = Math.Min(
                this.map.height, (int)(destination.Y + range));
            for (int x = end_lim_x; x < init_lim_x; x++)
            {
                for (int y = end_lim_y; y < init_lim_y; y++)
                {
                    int[] h = map.new_land_height_map[x, y];
                    int h_count = 1;
                    if (h != null)
                        h_count = h.Length;
                    for (int hi = 0; hi < h_count; hi++)
                    {
                        int the_high = 0;
                        if (h != null)
                            the_high = h[hi];
                        var nodeI = this.nodes[x, y, the_high];
                        if (nodeI != null)
                        {
                            if (!map.has_water
                                || (
                                (nodeI.z >= 3 || water_behave != water_behave.ONLY_ABOVEWATER)
                                && (nodeI.z < 3 || water_behave != water_behave.ONLY_UNDERWATER)
                                ))
                            {
                                if (Math.Abs(nodeI.z - destination.Z) >= 2)
                                {
                                    continue;
                                }
                                if (nodeI.connections.Count == 0)
                                {
                                    continue;
                                }
                                if (Math.Abs(nodeI.x - destination.X) >= range ||
                                    Math.Abs(nodeI.y - destination.Y) >= range)
                                {
                                    continue;
                                }

                                if (Math.Abs(nodeI.x - destination.X) < minor_range &&
                                    Math.Abs(nodeI.y - destination.Y) < minor_range)
                                {
                                    mapNodes_in_minor_range_destination.Add(nodeI);
                                }

                                mapNodes_in_range_destination.Add(nodeI);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the path from the end node through the back-pointers, reverses it to run start
        /// to end, and trims it at the start. The path begins at the node just before the last path
        /// node that was also a start candidate. Example: path A, B, C, D, E with B and C as
        /// candidates starts at B.
        /// </summary>
        private find_path_error after_a_star(
                Vector3 init,
                Vector3 destination,
                water_behave water_behave,
                List<MapNode> pathToFollow,
                List<MapNode> mapNodes_in_range_init,
                List<MapNode> mapNodes_in_range_destination,
                MapNode node_end
        )
        {
            var endNode = list_nodes[node_end.id];
            pathToFollow.Add(endNode);
            this.BuildShortestPath(pathToFollow, endNode, destination);

            // The first entry is dropped when the second repeats the end node's id.
            if (pathToFollow.Count > 1 && pathToFollow[1].id == node_end.id)
            {
                pathToFollow.RemoveAt(0);
            }

            pathToFollow.Reverse();
            int n = pathToFollow.Count - 1;
            int index_first_range_destination = -1;
            int index_first_range_init = -1;

            // Later matches overwrite earlier ones, so the last candidate on the path, not
            // counting the path's first and last entries, sets the cut point.
            for (int i = 1; i < n; i++)
            {
                MapNode item = pathToFollow[i];
                if (mapNodes_in_range_init.Contains(item))
                {
                    index_first_range_init = i - 1;
                }
            }

            if (index_first_range_init > 0 && index_first_range_init < pathToFollow.Count)
            {
                pathToFollow.RemoveRange(0,
                index_first_range_init);
                index_first_range_destination -=
                    index_first_range_init;
            }

            if (index_first_range_destination > 0 &&
                index_first_range_destination < pathToFollow.Count)
            {
                pathToFollow.RemoveRange(
                    index_first_range_destination,
                    pathToFollow.Count - index_first_range_destination);
            }

            // Bug adhoc para retirar o Aventureiro movendo para posição anterior.
            if (pathToFollow.Count > 1)
            {
                // The first node is dropped when the actor is already past it in the direction of
                // travel. Example: path x values 10 then 13 with init.X 11 moves +x, and 11 > 10
                // removes node 10.
                var is_horizontal =
                    pathToFollow[0].x != pathToFollow[1].x;

                if (is_horizontal)
                {
                    if (pathToFollow[0].x < pathToFollow[1].x)
                    {
                        if (init.X > pathToFollow[0].x)
                        {
                            pathToFollow.RemoveAt(0);
                        }
                    }
                    else
                    if (init.X < pathToFollow[0].x)
                    {
                        pathToFollow.RemoveAt(0);
                    }
                }
                else
                {
                    if (pathToFollow[0].y < pathToFollow[1].y)
                    {
                        if (init.Y > pathToFollow[0].y)
                        {
                            pathToFollow.RemoveAt(0);
                        }
                    }
                    else
                    if (init.Y < pathToFollow[0].y)
                    {
                        pathToFollow.RemoveAt(0);
                    }
                }
            }
            return find_path_error.NONE;
        }


        public enum find_path_error
        {
            NONE,
            NO_RESULT,
            NEAR_DESTINATION,
            START_OR_END_NOT_FOUND,
        }

        /// <summary>
        /// Tests the cells strictly between two positions. When both the x and y gaps exceed 1,
        /// every interior cell of their bounding box is tested. Otherwise it steps along x
        /// (horizontal) or y from nodea toward nodeb. A cell blocks when it holds an event or its
        /// land height differs from nodea.Z by more than dim_ostacle; outside mesh building, water
        /// rules also block it. Adjacent cells test nothing and return false.
        /// </summary>
        internal bool there_is_an_ostacle_between(
            Vector3 nodea, Vector3 nodeb,
            bool horizontal,
            bool for_build_mesh, water_behave water_behave, int dim_ostacle = 2, bool left_to_right = true)
        {
            double z_lim1, z_lim2;
            // z_lim1/z_lim2 hold the smaller and larger X, and ya_lim1/ya_lim2 the smaller and
            // larger Y, for the box scan.
            if (nodeb.X < nodea.X)
            {
                z_lim1 = nodeb.X;
                z_lim2 = nodea.X;
            }
            else
            {
                z_lim1 = nodea.X;
                z_lim2 = nodeb.X;
            }

            double ya_lim1, ya_lim2;
            if (nodeb.Y < nodea.Y)
            {
                ya_lim1 = nodeb.Y;
                ya_lim2 = nodea.Y;
            }
            else
            {
                ya_lim1 = nodea.Y;
                ya_lim2 = nodeb.Y;
            }

            int dif_yb_ya = (int)Math.Abs(nodea.Y - nodeb.Y);
            int dif_xb_xa = (int)Math.Abs(nodea.X - nodeb.X);
            int step_x = nodeb.X < nodea.X ? -1 : 1;
            int step_y = nodeb.Y < nodea.Y ? -1 : 1;
            if (dif_yb_ya > delta && dif_xb_xa > delta)
            {
                if (left_to_right)
                {
                    // Box example: (2, 2) to (5, 4) tests x 3 and 4 at y 3, two cells.
                    for (int x = (int)z_lim1 + 1; x < z_lim2; x++)
                    {
                        for (int y = (int)ya_lim1 + 1; y < ya_lim2; y++)
                        {
                            int z = map.calc_land_height(x, y, 3);
                            if (this.event_matrix_map[x, y, z] != null || Math.Abs(z - nodea.Z) > dim_ostacle)
                            {
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    for (int x = (int)z_lim2; x > z_lim1 - 1; x--)
                    {
                        for (int y = (int)ya_lim1 + 1; y > ya_lim2; y--)
                        {
                            int z = map.calc_land_height(x, y, (int)nodea.Z);
                            if (this.event_matrix_map[x, y, z] != null || Math.Abs(z - nodea.Z) > dim_ostacle)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            else
            if (horizontal)
            {
                if (left_to_right)
                {
                    // Example: nodea x = 2 and nodeb x = 6 test x = 3, 4 and 5 on nodea's row.
                    for (int i = 1; i < dif_xb_xa; i++)
                    {
                        int z = map.calc_land_height(
                            (int)nodea.X + i * step_x, (int)nodea.Y, (int)nodea.Z
                        );
                        bool return_stuf;
                        if (for_build_mesh)
                        {
                            return_stuf =
                                 this.event_matrix_map[(int)nodea.X + i * step_x, (int)nodea.Y, z] != null
                                  || Math.Abs(z - nodea.Z) > dim_ostacle;
                        }
                        else
                        {
                            // For path finding, a cell below z 3 blocks ONLY_ABOVEWATER and one at
                            // z 3 or above blocks ONLY_UNDERWATER.
                            return_stuf =
                                 this.event_matrix_map[(int)nodea.X + i * step_x, (int)nodea.Y, z] != null
                                 || Math.Abs(z - nodea.Z) > dim_ostacle
                                     ||
                                 (
                                    (z < 3 && water_behave == water_behave.ONLY_ABOVEWATER) ||
                                    (z >= 3 && water_behave == water_behave.ONLY_UNDERWATER)
                                 );
                        }
                        if (return_stuf)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    for (int i = dif_xb_xa - 1; i > 1; i--)
                    {
                        int z = map.calc_land_height((int)nodea.X - i, (int)nodea.Y, (int)nodea.Z);
                        bool return_stuf;
                        if (for_build_mesh)
                        {
                            return_stuf = this.event_matrix_map[(int)nodea.X - i, (int)nodea.Y, z] != null || Math.Abs(z - nodea.Z) > dim_ostacle;
                        }
                        else
                        {
                            return_stuf = this.event_matrix_map[(int)nodea.X - i, (int)nodea.Y, z] != null || Math.Abs(z - nodea.Z) > dim_ostacle
                                 || (
                                     (z < 3 && water_behave == water_behave.ONLY_ABOVEWATER) ||
                                     (z >= 3 && water_behave == water_behave.ONLY_UNDERWATER)
                                  );
                        }
                        if (return_stuf)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            else
            {
                if (left_to_right)
                {

                    // Vertical counterpart: steps along y from nodea toward nodeb in the column
                    // nodea.X, with the same blocking rules.
                    for (int i = 1; i < dif_yb_ya; i++)
                    {
                        int z = map.calc_land_height((int)nodea.X, (int)nodea.Y + i * step_y, (int)nodea.Z);
                        bool return_stuf;
                        if (for_build_mesh)
                        {
                            return_stuf = this.event_matrix_map[(int)nodea.X, (int)nodea.Y + i * step_y, z] != null || Math.Abs(z - nodea.Z) > dim_ostacle;
                        }
                        else
                        {
                            return_stuf = this.event_matrix_map[(int)nodea.X, (int)nodea.Y + i * step_y, z] != null || Math.Abs(z - nodea.Z) > dim_ostacle
                                 || (
                                     (z < 3 && water_behave == water_behave.ONLY_ABOVEWATER) ||
                                     (z >= 3 && water_behave == water_behave.ONLY_UNDERWATER)
                                  );
                        }

                        if (return_stuf)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    for (int i = dif_yb_ya - 1; i > 1; i--)
                    {
                        int z = map.calc_land_height((int)nodea.X, (int)nodea.Y - i, (int)nodea.Z);
                        bool return_stuf;
                        if (for_build_mesh)
                        {
                            return_stuf = this.event_matrix_map[(int)nodea.X, (int)nodea.Y - i, z] != null || Math.Abs(z - nodea.Z) > dim_ostacle;
                        }
                        else
                        {
                            return_stuf = this.event_matrix_map[(int)nodea.X, (int)nodea.Y - i, z] != null
                            || Math.Abs(z - nodea.Z) > dim_ostacle
                                || (
                                    (z < 3 && water_behave == water_behave.ONLY_ABOVEWATER) ||
                                    (z >= 3 && water_behave == water_behave.ONLY_UNDERWATER)
                                );
                        }

                        if (return_stuf)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Follows nearestToCurrentNode back from node and appends each predecessor, stopping at
        /// -1. The start node keeps -1: A* marks it visited after its first expansion, so no
        /// neighbour can point it back. Recursion depth equals the path length.
        /// </summary>
        private void BuildShortestPath(List<MapNode> nodes, MapNode node,
            Vector3 destination)
        {
            if (node.nearestToCurrentNode == -1)
            {
                return;
            }

            MapNode nearestNode;
            int nearest = node.nearestToCurrentNode;
            nearestNode = list_nodes[nearest];

            nodes.Add(nearestNode);

            BuildShortestPath(nodes, nearestNode, destination);
        }

        // https://www.geeksforgeeks.org/a-search-algorithm/ Algoritmo A*.
        public bool algoritm_a_star(MapNode node_start, MapNode node_end,
        water_behave water_behave, int impossible_jump)
        {
            // Clears g, h, the visited flag and the back-pointer on every node in the matrix, so
            // each search scans width × height × depth cells before it starts.
            for (int i = 0; i < this.nodes.size_x; i++)
            {
                for (int j = 0; j < this.nodes.size_y; j++)
                {
                    for (int k = 0; k < this.nodes.size_z; k++)
                    {
                        var currentNode = this.nodes[i, j, k];
                        if (currentNode != null)
                        {
                            currentNode.nearestToCurrentNode = -1;
                            currentNode.visited = false;
                            currentNode.minCostStart = -1;
                            currentNode.distanceToEnd = -1;
                        }
                    }
                }
            }

            List<int> openList = new List<int>();
            List<MapNode> openListNode = new List<MapNode>();

            // minCostStart is g, the cost so far, and distanceToEnd is h, the straight-line
            // distance to the end; -1 marks either value as unset.
            node_start.minCostStart = 0;
            node_start.distanceToEnd = calculate_distance_with_xyz(node_start.x, node_start.y, node_start.z, node_end.x, node_end.y, node_end.z);
            openList.Add(node_start.id);
            openListNode.Add(node_start);

            while (openList.Count > 0)
            {
                // Ordered by g + h before each expansion, so the open node with the lowest g + h
                // is expanded first.
                openList = openList.OrderBy(x => list_nodes[x].minCostStart + list_nodes[x].distanceToEnd).ToList();
                // The open node with the lowest g + h is removed and expanded.
                var currentNodeId = openList.First();
                var currentNode = list_nodes[currentNodeId];
                openList.RemoveAt(0);

                // Links are tried cheapest first. Null link slots from dispose_node are skipped.
                foreach (var conn_current in currentNode.connections.Where(x => connections[x] != null).OrderBy(x => connections[x].cost))
                {
                    var connection_current = connections[conn_current];
                    int n;

                    // The neighbour is the end of the link that is not the current node.
                    if (connection_current.node_id_b != currentNode.id)
                    {
                        n = connection_current.node_id_b;
                    }
                    else
                    {
                        n = connection_current.node_id_a;
                    }

                    MapNode neighbourNode = list_nodes[n];
                    // Visited nodes are final and are not relaxed again.
                    if (neighbourNode.visited)
                        continue;

                    bool nei_cost_is_il_def = neighbourNode.minCostStart == -1;
                    bool nei_cost_is_gr_gscore =
                        currentNode.minCostStart + connection_current.cost < neighbourNode.minCostStart;

                    // Links whose height change exceeds impossible_jump are skipped for this
                    // search only.
                    if (connection_current.jump > impossible_jump)
                        continue;

                    // With water, ONLY_ABOVEWATER refuses to enter nodes below z 3, and
                    // ONLY_UNDERWATER refuses to leave a node at z 3 or above.
                    if (map.has_water
                            && (
                                (neighbourNode.z < 3 && water_behave == water_behave.ONLY_ABOVEWATER)
                                || (currentNode.z >= 3 && water_behave == water_behave.ONLY_UNDERWATER)
                            )
                        )
                    {
                        continue;
                    }
                    // The neighbour is updated when it has no cost yet or this route is cheaper.
                    // Example: a start with g 0 and a link of cost 3 give the neighbour g 3 and a
                    // back-pointer to the start.
                    if (nei_cost_is_il_def || nei_cost_is_gr_gscore)
                    {

                        // update neighbour status
                        neighbourNode.minCostStart =
                                    currentNode.minCostStart + (float)connection_current.cost;
                        neighbourNode.nearestToCurrentNode = currentNode.id;

                        if (!openList.Contains(n))
                        {
                            // h is computed once, the first time the node enters the open list;
                            // the reset value -1 marks it as unset.
                            if (neighbourNode.distanceToEnd <=0)
                            {
                                neighbourNode.distanceToEnd = calculate_distance_with_xyz(neighbourNode.x, neighbourNode.y, neighbourNode.z, node_end.x, node_end.y, node_end.z);
                            }
                            openList.Add(n);
                        }

                        this.list_nodes[n] = neighbourNode;
                    }
                }

                currentNode.visited = true;
                list_nodes[currentNodeId] = currentNode;
                // Success is reported only after the end node itself has been taken from the open
                // list and expanded.
                if (currentNode.id == node_end.id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Euclidean distance in 3D, in float. Example: (0, 0, 0) to (3, 4, 0) gives 5.
        /// </summary>
        public static float calculate_distance_with_xyz(
            float xnodea, float ynodea, float znodea,
            float xvector, float yvector, float zvector)
        {
            float dif_x = xvector - xnodea;
            float dif_y = yvector - ynodea;
            float dif_z = zvector - znodea;
            return (float)Math.Sqrt(
                Math.Pow(dif_x, 2) + Math.Pow(dif_y, 2) + Math.Pow(dif_z, 2));
        }

        /// <summary>
        /// Sorted node sets per x (slist_cx, ordered by y then z) and per y (slist_cy, ordered by x
        /// then z), filled by slice_constant_xy in create_mesh and set_map.
        /// </summary>
        SortedSet<MapNode>[] slist_cx;
        SortedSet<MapNode>[] slist_cy;

        /// <summary>
        /// Water rule for a search, with z 3 as the dividing height on maps with water:
        /// ONLY_UNDERWATER keeps to heights below 3, ONLY_ABOVEWATER to 3 and above, and
        /// WALK_BETWEEN_WATERANDGROUND applies no height filter.
        /// </summary>
        public enum water_behave
        {
            ONLY_UNDERWATER,
            ONLY_ABOVEWATER,
            WALK_BETWEEN_WATERANDGROUND,
        }
        /// <summary>
        /// Writes the nodes, the connections, both recycle queues as arrays, and both counters, in
        /// the order binary_read reads them back.
        /// </summary>
        public void binary_write(BinaryWriter bw)
        {
            bw.Write(this.list_nodes);
            bw.Write(this.connections);
            bw.Write(this.id_nodes_to_recycle.ToArray());
            bw.Write(this.id_connections_to_recycle.ToArray());
            bw.Write(incrementalIdNodes);
            bw.Write(incrementalIdConn);
        }

        /// <summary>
        /// Queue.ToArray lists items from the front, and the Queue constructor enqueues them in
        /// that order, so the recycle order is kept across a save. set_map must follow to rebuild
        /// the matrices.
        /// </summary>
        public void binary_read(BinaryReader br)
        {
            this.list_nodes = br.ReadArrayOfBin<MapNode>().ToList();
            this.connections = br.ReadArrayOfBin<MapNode.Connection>().ToList();
            this.id_nodes_to_recycle = new Queue<int>(br.ReadArrayOf<int>(false));
            this.id_connections_to_recycle = new Queue<int>(br.ReadArrayOf<int>(false));
            this.incrementalIdNodes = br.ReadInt32();
            this.incrementalIdConn = br.ReadInt32();
        }
        /// <summary>
        /// Within a constant-x slice, nodes run along y, and the levels of one column sit together
        /// with the lowest z first. Nodes in one slice with equal y and z would share a cell, which
        /// the matrix does not allow, so a zero result never drops a distinct node from the set.
        /// </summary>
        private class Compare_CX : IComparer<MapNode>
        {
            public int Compare(MapNode A, MapNode B)
            {
                int result = A.y.CompareTo(B.y);
                if (result == 0)
                {
                    return A.z.CompareTo(B.z);
                }
                return result;
            }
        }

        /// <summary>
        /// Same ordering for constant-y slices, using x in place of y.
        /// </summary>
        private class Compare_CY : IComparer<MapNode>
        {
            public int Compare(MapNode A, MapNode B)
            {
                int result = A.x.CompareTo(B.x);
                if (result == 0)
                {
                    return A.z.CompareTo(B.z);
                }
                return result;
            }
        }
        /// <summary>
        /// Static, so it is shared by every NavMesh; create_nodes_hor_vert raises it after each
        /// full placement pass.
        /// </summary>
        internal static int version_node;
    }
}
