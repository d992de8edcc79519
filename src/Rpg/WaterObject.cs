/*
 * Simulates flowing water on a grid of cells. Each WaterCell holds an integer level up to its
 * capacity, a fractional or overflow pressure, and a signed source. TryConnect links a cell to a
 * neighbour below, above or beside it; when their levels match, it gathers both into a WaterNode
 * whose capacity is the sum of its members and whose connections are their outward links.
 * CreateChanges moves a cell's water towards lower neighbours by greedy averaging and adds the
 * amounts to each cell's change. It yields each touched cell whose changed flag was clear and sets
 * that flag, which it never clears. WaterNode.RemoveCell detaches a member and ejects members that
 * no longer reach the first of its former member neighbours.
 */
using PELRILOR.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PELRILOR.Rpg
{
    /// <summary>
    /// This object contains all the data required to compute the water simulation. It contains references to neighbour cells,
    /// but it does store world coordinates.
    /// </summary>
    public class WaterCell : IBinarizable
    {
        /// <summary>
        /// Counter for ids handed out by the capacity constructor; ids key the connections and
        /// childs dictionaries. The parameterless constructor leaves id at 0, the same id the first
        /// counted cell gets.
        /// </summary>
        private static int max_id = 0;
        /// <summary>
        /// Scratch list that CreateChanges swaps with its working list on each pass, so the
        /// filtering loop alternates between two lists instead of allocating one per pass.
        /// </summary>
        private static List<WaterConnection> pooled_array = new List<WaterConnection>();

        public int x;
        public int y;
        public int z;
        public int id;
        public bool awake;
        /// <summary>
        /// baseToString prints positive values as inflow (I:) and negative ones as outflow (O:).
        /// total_pressure adds this value to the stored water, and CreateChanges adds source
        /// divided by the simulation steps to change on each call.
        /// </summary>
        public int source;
        /// <summary>
        /// A fraction below one when the cell is not full, or the amount above capacity when it is;
        /// see the total_pressure setter.
        /// </summary>
        public float pressure;
        public int level;
        /// <summary>
        /// change accumulates the amounts CreateChanges moves in or out; changed marks a cell
        /// already yielded, so it is returned only once until something clears the flag.
        /// </summary>
        public float change;        
        public bool changed;
        public int capacity;
        private WaterConnection topconn = null;
        public WaterNode parent;
        public WaterConnection botconn = null;
        public bool has_below_connection = false;
        public float last_change = 0f;
        public int display_level = 0;

        public bool visible
        {
            get
            {
                // A cell is drawn when it holds water and either nothing is linked above it or the
                // cell above is empty. Example: level 4 with an above cell at level 0 is visible;
                // with the above cell at level 2 it is not.
                return level > 0 && (this.topconn == null || this.topconn.cell.level == 0);
            }
        }

        public string state_string
        {
            get
            {
                // Example: level 3, pressure 0.5 and source 0 give "TP:3.5 WL:3 "; a positive
                // source appends "WS:n ".
                return
                    string.Format("TP:{0} WL:{1} ", this.total_pressure, this.level) +
                    (source > 0 ? string.Format("WS:{0} ", this.source) : "");
            }
        }

        public override string ToString()
        {
            var base_desc = baseToString();
            // Coordinates are added only when x or y is nonzero, so a cell at 0,0 prints without
            // them whatever its z.
            if (x != 0 || y != 0)
            {
                base_desc += string.Format(" p:{0},{1},{2}", x, y, z);
            }
            return base_desc;
        }

        public string baseToString()
        {
            // Example: source 2 gives "I:2", source -3 gives "O:3", and source 0 with level 7
            // gives "L:7".
            return
                source > 0 ?
                string.Format("I:{0}", source) : source < 0 ?
                string.Format("O:{0}", -source) :
                string.Format("L:{0}", level);
        }

        /// <summary>
        /// Outgoing links are keyed by the id of the linked cell, so each neighbour has at most one
        /// link from this cell.
        /// </summary>
        public Dictionary<int, WaterConnection> connections = new Dictionary<int, WaterConnection>();
        /// <summary>
        /// Marks cells during the breadth-first walks; each walk resets it afterwards.
        /// </summary>
        internal bool visited;

        public WaterCell(int capacity)
        {
            this.id = max_id++;
            this.capacity = capacity;
        }

        // needed for some internal operation
        public WaterCell() { }

        /// <summary>
        /// Capacity comes from GraphicSettings.new_water_subdivisions, the same value
        /// can_merge_with treats as a full cell below.
        /// </summary>
        public WaterCell(int x, int y, int z) : this(GraphicSettings.new_water_subdivisions)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        // property that divides water level and remaining pressure
        public float total_pressure
        {
            get
            {
                // Sum of stored water, overflow and source; neighbours read this value through
                // their connections.
                return this.level + this.pressure + this.source;
            }
            set
            {
                // The setter removes source first and clamps at zero. Example with capacity 10 and
                // source 0: 7.25 gives level 7 and pressure 0.25, and 15.5 gives level 10 and
                // pressure 5.5. With source 3, setting 1 clamps to 0 water, so the getter then
                // returns 3, not 1.
                value -= source;
                value = Math.Max(0, value);
                if (value < capacity)
                {
                    this.level = (int)value;
                    this.pressure = value - this.level;
                }
                else
                {
                    this.pressure = value - capacity;
                    this.level = capacity;
                }
            }
        }

        public void TryConnect(WaterCell xcell, WaterConnection.Type type)
        {
            WaterConnection connection = null;
            // The lookup reuses an existing link to the other cell from this cell's dictionary.
            if (!this.connections.TryGetValue(xcell.id, out connection))
            {
                // A link is created only on the first call for a neighbour; later calls reuse it
                // but still rerun the steps below.
                connection = new WaterConnection(this, xcell, type);
                this.connections[xcell.id] = connection;                
            }

            #region pressure drop calculation
            // pressure_drop shifts how this cell sees the neighbour by this cell's own capacity.
            // Example with capacity 10: a cell below at total 12 reads as 2 through a Below link.
            // A cell above at total 3 reads as 13 through an Over link, and a side neighbour reads
            // as its own total.
            switch (type)
            {
                case WaterConnection.Type.Below:
                    this.botconn = connection;
                    connection.pressure_drop = -capacity;
                    this.has_below_connection = true;
                    break;
                case WaterConnection.Type.Over:
                    this.topconn = connection;
                    connection.pressure_drop = capacity;
                    break;
                case WaterConnection.Type.Sides:
                    connection.pressure_drop = 0;
                    break;
            }
            #endregion

            // There are four merge cases. If both cells are grouped, the two groups combine. If
            // only this cell is grouped, the neighbour joins its group. If only the neighbour is
            // grouped, this cell joins that group. If neither is grouped, a new node seeded with
            // this cell's level takes both.
            if (can_merge_with(xcell, type))
            {
                if (parent != null && xcell.parent != null)
                {
                    parent.Combine(xcell.parent);
                }
                else
                {
                    if (parent != null)
                    {
                        parent.AddChild(xcell);
                    }
                    else
                    {
                        if (xcell.parent != null)
                        {
                            xcell.parent.AddChild(this);
                        }
                        else
                        {
                            var super_cell = new WaterNode(this.level);
                            super_cell.AddChild(this);
                            super_cell.AddChild(xcell);
                        }
                    }
                }
            }
            else
            {
                // connection goes to parent
                if (parent != null)
                {
                    // A link that does not merge is repeated on the group, so the group's outward
                    // links include it.
                    parent.TryConnect(xcell, type);
                }
            }
        }

        private bool can_merge_with(WaterCell xcell, WaterConnection.Type type)
        {
            // Merging compares group levels when cells are grouped, and their own levels
            // otherwise. Example with subdivisions 10: a cell at z 3 level 4 merges with a z 3
            // neighbour at level 4 or with a z 2 neighbour at level 10. An empty cell never
            // merges.
            if (this.level == 0) return false;
            if (xcell == null) return false;
            int level1 = (this.parent == null ? this.level : this.parent.level);
            int level2 = (xcell.parent == null ? xcell.level : xcell.parent.level);
            if (xcell.z == this.z && level2 == level1) return true;
            if (xcell.z == z - 1 && level2 == GraphicSettings.new_water_subdivisions) return true;
            return false;
        }

        public virtual void remove_connection(WaterCell cell)
        {
            WaterConnection c = null;
            // A cell with no link to the given cell makes this a no-op.
            if (!this.connections.TryGetValue(cell.id, out c))
            {
                return;
            }
            // remove from own subgraph
            this.connections.Remove(cell.id);

            // remove from subgraph hierarchy
            if (this.parent != null)
            {
                // The group's override drops its own link to the same cell.
                this.parent.remove_connection(cell);
            }

            // remove link if any
            if (c.type == WaterConnection.Type.Below)
            {
                this.botconn = null;
            }
            else if (c.type == WaterConnection.Type.Over)
            {
                this.topconn = null;
            }
        }

        /// <summary>
        /// Determines all the working changes to apply to neighbour subgraphs. This method performs a recursive cascading behavior.
        /// </summary>
        public IEnumerable<WaterCell> CreateChanges()
        {
            // A fresh list is needed because the loop below hands it over to pooled_array for
            // reuse.
            var connections = this.connections.Values.ToList();

            List<WaterConnection> high_connections = null;

            // Forces: the combination of the pressure interplays with the uniformity. We apply a greedy selection
            // algorithm to remove iteratively the highest levels in subgraph A to mantain a
            // uniform level, and keeping the rest stable
            float level_test = 0;
            // Neighbours are summed as seen through their links, so each link's pressure_drop
            // applies.
            float prediction = connections.Sum(x => x.total_pressure) + this.total_pressure;
            var count = connections.Count;
            // Worked example: own total 10, neighbours 2, 6 and 12. Pass 1 (sum 30, count 3) drops
            // 12, since (30-12)/3=6 is below it. Pass 2 (sum 18, count 2) drops 6, since
            // (18-6)/2=6 is not above it. Pass 3 (sum 12, count 1) keeps 2, and the sum stays 12,
            // which ends the loop. The strict comparison drops a neighbour sitting exactly at the
            // average. With no neighbours, the first pass already repeats the sum and stops.
            do // so we stop simulating once we discard no more nodes
            {                
                level_test = prediction;
                high_connections = WaterCell.pooled_array;
                high_connections.Clear();
                foreach (var c in connections)
                {                            
                    var cell_level = c.total_pressure;

                    // calculate average of node level when removed from tested list
                    var new_level = (level_test - cell_level) / (float)count;

                    // remove the ones higher than average (the greedy step)
                    if (cell_level < new_level) 
                    {
                        high_connections.Add(c);
                    }
                }
                // The list just filtered becomes the scratch list for the next pass, while
                // high_connections becomes the working list.
                WaterCell.pooled_array = connections;
                count = high_connections.Count;

                // perform recalculation of average
                prediction = high_connections.Sum(x => x.total_pressure) + this.total_pressure;
                connections = high_connections;
            }
            while (prediction != level_test); // so we stop simulating once we discard no more nodes

            // propagate the changes and wake up subgraphs that should be modified
            // floodfill differences
            if (count > 0)
            {
                // Continuing the example: the common level is 12/2=6, so the neighbour at 2 gains
                // 4 and this cell's change loses 10-6=4, keeping the total unchanged.
                var liv_com = prediction / (count + 1);

                var rimosso = this.total_pressure - liv_com;

                foreach (var conn in high_connections)
                {
                    conn.cell.change += (liv_com - conn.total_pressure);
                    // A cell already yielded only accumulates more change.
                    if (!conn.cell.changed)
                    {
                        conn.cell.changed = true;
                        yield return conn.cell;
                    }
                }
                this.change -= rimosso;
            }

            // Sources: there's still one special node type which represents assoc. between the subnodes
            // and a fixed source of water
            if (this.source != 0)
            {
                // Example: source 3 with 30 simulation steps adds 0.1 per call.
                change += (float)this.source / (float)WaterSettings.water_simulation_steps;
            }

            // This cell is yielded last, and only if its changed flag is still clear.
            if (!this.changed)
            {
                this.changed = true;
                yield return this;
            }
        }        

        public void binary_write(BinaryWriter bw)
        {
            // Water cells cannot be serialized; both methods throw NotSupportedException.
            throw new NotSupportedException();
        }

        public void binary_read(BinaryReader br)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Link from one or more cells to a destination cell. When a group adopts several members'
    /// links to the same destination, each member is recorded in source_cells. WaterCell.TryConnect
    /// sets pressure_drop.
    /// </summary>
    public class WaterConnection
    {
        public List<WaterCell> source_cells;
        public WaterCell cell;
        public float pressure_drop;        
        public float flux;
        public Type type;

        internal void AddSource(WaterCell xcell)
        {
            this.source_cells.Add(xcell);
        }

        public enum Type { Below, Over, Sides }

        public float total_pressure
        {
            get
            {
                // Clamped at zero: a cell below at total 4, seen through a Below link with drop
                // -10, reads 0, not -6.
                return Math.Max(0, cell.total_pressure + this.pressure_drop);
            }
        }

        public WaterConnection(WaterCell source, WaterCell destination, Type type)
        {
            this.source_cells = new List<WaterCell> { source };
            this.cell = destination;
            this.type = type;
        }

        public override string ToString()
        {
            // Example: "Sides => L:4 s:[3,7]" for a side link to a level 4 cell from cells 3 and
            // 7.
            return string.Format("{0} => {1} s:[{2}]", type, cell.ToString(), string.Join(",", this.source_cells.Select(x => x.id)));
        }
    }

    /// <summary>
    /// Group of merged cells. Its capacity grows by each member's capacity, while its level is set
    /// only by the constructor and is not recomputed as members join.
    /// </summary>
    public class WaterNode : WaterCell
    {
        public Dictionary<int, WaterCell> childs = new Dictionary<int, WaterCell>();
        /// <summary>
        /// base(0) takes a fresh id from the counter and starts capacity at 0.
        /// </summary>
        public WaterNode(int starting_level) : base(0)
        {
            level = starting_level;
        }

        internal void AddChild(WaterCell xcell)
        {
            // Adding a cell twice to the same node is a no-op. A cell with another parent is not
            // removed from that node's childs here; Combine covers this by clearing the other
            // node.
            if (xcell.parent == this) return;
            capacity += xcell.capacity;
            this.childs[xcell.id] = xcell;
            xcell.parent = this;
            // merge connections
            foreach (var conn in xcell.connections)
            {
                // Only links leaving the group are adopted. If the node already links to that
                // cell, the member is added as another source. Otherwise the member's own
                // connection object is stored, shared between member and node.
                if (!this.childs.ContainsKey(conn.Value.cell.id))
                {
                    WaterConnection mine;
                    if (this.connections.TryGetValue(conn.Key, out mine))
                    {
                        mine.AddSource(xcell);
                    }
                    else
                    {
                        this.connections[conn.Key] = conn.Value;
                    }
                }
            }
            // The node's outward link to the new member is now internal, so it is dropped.
            if (this.connections.ContainsKey(xcell.id))
            {
                this.connections.Remove(xcell.id);
            }
        }

        internal void Combine(WaterNode other_parent)
        {
            // Moves every member of the other node here, then empties it; the emptied node keeps
            // its capacity and level.
            if (other_parent == this) return;

            foreach (var child in other_parent.childs.Values)
            {
                this.AddChild(child);
            }

            other_parent.dispose();
        }

        private void dispose()
        {
            this.childs.Clear();
            this.connections.Clear();
        }

        public override string ToString()
        {
            return string.Format("{0} childs, {1} conns, ", childs.Count, connections.Count) + base.ToString();
        }

        public void RemoveCell(WaterCell cell_to_remove)
        {
            cell_to_remove.parent = null;

            // at this point we will have a splitting connection
            List<WaterConnection> splitting_connections = new List<WaterConnection>();
            // Splitting links are the removed cell's links to cells the node has no outward link
            // to, meaning other members. Each marks a place where the group may fall apart.
            foreach (var third_party_connection in cell_to_remove.connections.Values)
            {
                bool is_splitting_connection = !this.connections.ContainsKey(third_party_connection.cell.id);

                if (is_splitting_connection)
                {
                    splitting_connections.Add(third_party_connection);
                }
            }
            // Links are cut both ways: each neighbour forgets the removed cell, and the node drops
            // its outward link to that neighbour.
            foreach (var third_party_cell in cell_to_remove.connections.Values)
            {
                third_party_cell.cell.remove_connection(cell_to_remove);
                this.remove_connection(third_party_cell.cell);
            }
            this.remove_connection(cell_to_remove);
            childs.Remove(cell_to_remove.id);

            // With fewer than two splitting links, no other member is ejected.
            if (splitting_connections.Count >= 2)
            {
                var equivalent_to_id = new bool[splitting_connections.Count, splitting_connections.Count];
                for (int i = 0; i < splitting_connections.Count; i++)
                {
                    equivalent_to_id[i, i] = true;

                    for (int j = i + 1; j < splitting_connections.Count; j++)
                    {
                        bool connected_to_i = false;
                        // Reachability is tested only through current members, via the within
                        // predicate, and the walk stops as soon as neighbour j is found.
                        this.traverse_topology(splitting_connections[i].cell, (cell) =>
                        {
                            if (cell == splitting_connections[j].cell)
                            {
                                connected_to_i = true;
                                return true; // this way we stop traversal
                            }
                            else return false;
                        }, c => childs.ContainsKey(c.id));

                        test_connection(splitting_connections[i].cell, splitting_connections[j].cell);

                        equivalent_to_id[i, j] = connected_to_i;
                        equivalent_to_id[j, i] = connected_to_i;
                    }
                }
                // normalize splitting connections (eliminate redundant connections)
                var visited = new bool[splitting_connections.Count];
                for (int k = 0; k < splitting_connections.Count; k++)
                {
                    visited[k] = equivalent_to_id[0, k];
                }
                for (int i = 0; i < splitting_connections.Count; i++)
                {
                    for (int j = i + 1; j < splitting_connections.Count; j++)
                    {
                        if (!equivalent_to_id[i, j])
                        {
                            if (!visited[i] && i != 0)
                            {
                                unsplitting_remove(splitting_connections[i].cell);
                                this.traverse_topology(splitting_connections[i].cell, (cell) =>
                                {
                                    unsplitting_remove(cell);
                                    return false;
                                }, c => childs.ContainsKey(c.id));
                                visited[i] = true;
                            }
                            if (!visited[j])
                            {
                                unsplitting_remove(splitting_connections[j].cell);
                                this.traverse_topology(splitting_connections[j].cell, (cell) =>
                                {
                                    unsplitting_remove(cell);
                                    return false;
                                }, c => childs.ContainsKey(c.id));
                                visited[j] = true;
                            }
                        }
                    }
                }
            }
        }

        public void unsplitting_remove(WaterCell cell_to_remove)
        {
            // Detaches a member from the node only; the cell keeps its own connections, and its
            // neighbours keep their links to it.
            cell_to_remove.parent = null;
            this.remove_connection(cell_to_remove);
            childs.Remove(cell_to_remove.id);
        }

        /// <summary>
        /// Breadth-first search over all links with no member limit; returns whether cell2 is
        /// reachable and resets the visited flags.
        /// </summary>
        private bool test_connection(WaterCell cell1, WaterCell cell2)
        {
            Queue<WaterCell> visited = new Queue<WaterCell>();
            bool found = false;
            cell1.visited = true;
            Queue<WaterCell> queue = new Queue<WaterCell>(cell1.connections.Select(c => c.Value.cell));
            visited.Enqueue(cell1);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current == cell2)
                {
                    found = true;
                    break;
                }
                else
                {
                    foreach (var child in current.connections.Values)
                    {
                        if (!child.cell.visited)
                        {
                            queue.Enqueue(child.cell);
                        }
                    }
                    current.visited = true;
                    visited.Enqueue(current);
                }
            }
            foreach (var cell in visited)
            {
                cell.visited = false;
            }
            return found;
        }

        /// <summary>
        /// Breadth-first walk that stops once the predicate returns true. The starting node is
        /// never passed to the predicate, and the visited flags are reset afterwards. With within, only
        /// the cells it accepts are walked.
        /// </summary>
        public void traverse_topology(WaterCell starting_node, Predicate<WaterCell> stay_or_break_predicate, Predicate<WaterCell> within = null)
        {
            Queue<WaterCell> visited = new Queue<WaterCell>();
            // The start is marked first so it is never queued again. Other cells are marked on
            // dequeue rather than enqueue, so a cell reached by two paths before its turn can be
            // queued, and passed to the predicate, more than once.
            starting_node.visited = true;
            Queue<WaterCell> queue = new Queue<WaterCell>(starting_node.connections.Select(c => c.Value.cell).Where(c => within == null || within(c)));
            visited.Enqueue(starting_node);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (stay_or_break_predicate(current))
                {
                    break;
                }
                else
                {
                    foreach (var child in current.connections.Values)
                    {
                        if (!child.cell.visited && (within == null || within(child.cell)))
                        {
                            queue.Enqueue(child.cell);
                        }
                    }
                    current.visited = true;
                    visited.Enqueue(current);
                }
            }
            foreach (var cell in visited)
            {
                cell.visited = false;
            }
        }

        public override void remove_connection(WaterCell cell_to_lose_connection_to)
        {
            // Unlike the base version, this removes the target from the link's sources and drops
            // the link, without recursing to a parent or clearing botconn and topconn.
            WaterConnection conn;
            if (connections.TryGetValue(cell_to_lose_connection_to.id, out conn))
            {
                conn.source_cells.Remove(cell_to_lose_connection_to);
                connections.Remove(cell_to_lose_connection_to.id);
            }
        }
    }

    /// <summary>
    /// Static tuning values and colour state shared by the water code.
    /// </summary>
    public class WaterSettings
    {
        public static float water_simulation_steps;
        public static int water_z;
        public static int water_refresh_rate = 120;
        public static float water_opacity = 228f;
        public static int water_subdivisions = 10;
        public static int std_water_z = 3;
        public static int std_water_shore = 5;
        /// <summary>
        /// Copies std_water_shore at initialization; later changes to either field do not affect
        /// the other.
        /// </summary>
        public static int water_shore = std_water_shore;
        /// <summary>
        /// Static fields initialize in declaration order, so the three values above are already
        /// set: (3*10+5)/10 = 3.5.
        /// </summary>
        public static float std_float_water_z = ((std_water_z * water_subdivisions) + std_water_shore) / (float)water_subdivisions;
        public static float float_water_z = std_float_water_z;
        public static int diving_min_waterlevel = 4;
        public static int water_steps = 6;
        public static int splash_animation_id = 194;
        public static int drowning_animation_id = 193;
        public static int drowning_animation_id_multiplayer = 540;
        public static int boat_crash_animation_id = 396;
        public const int water_abyss_area_id = 1;
        public static uint[] abyss_area_bgs_falloff = new uint[] { 
            0x000103E8u };
        public static Microsoft.Xna.Framework.Color water_xcolor = new Microsoft.Xna.Framework.Color(0, 0, 0, 0);
        public static bool water_xcolor_changing;

        public static Microsoft.Xna.Framework.Vector4 water_v4color_current;
        public static Microsoft.Xna.Framework.Vector4 water_v4color_target;

        public static Microsoft.Xna.Framework.Color water_default_xcolor = new Microsoft.Xna.Framework.Color(0, 0, 0, 0);

        public static float water_max_color_change_per_frame = 1.0f / 200;

        public static void set_player_depth(int v)
        {
            switch (v)
            {
                // Depths 0, 1 and 2 give opacity 228, 176 and 156; any other value leaves the
                // current opacity unchanged.
                case 2: water_opacity = 156f; break;
                case 1: water_opacity = 176f; break;
                case 0: water_opacity = 228f; break;
            }
        }

        public static void change_watercolor(Microsoft.Xna.Framework.Color target, bool immediate)
        {
            // In the editor, or when immediate is set, the colour is applied at once and any
            // running fade is stopped.
            if (ApplicationSettings.is_editor || immediate)
            {
                water_xcolor = target;
                water_v4color_target = target.ToVector4();
                WaterSettings.water_xcolor_changing = false;
            }
            else
            {
                var new_water_v4color_target = target.ToVector4();
                // An unchanged target returns early and leaves water_xcolor_changing as it was.
                // Otherwise only the target moves, and water_xcolor is left unchanged while the
                // changing flag is raised.
                if (water_v4color_target == new_water_v4color_target) {
                    return;
                }
                water_v4color_target = new_water_v4color_target;
                WaterSettings.water_xcolor_changing = true;
            }
        }
    }
}
