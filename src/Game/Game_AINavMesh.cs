/*
 * Wraps a navigation mesh for one map: it fills the mesh's event matrix from the map, then runs
 * the mesh build either to completion or one yielded step at a time. When the node debug setting
 * is on, it also draws nodes and connections as debug points and segments. find_path turns the
 * mesh's node path into lists of node ids and connection ids, raising the cost of each connection
 * it uses.
 */
namespace PELRILOR.Game
{
	using System; 
	using System.Collections.Generic; 
	using System.Linq;
	using PELRILOR.Base; 
	using PELRILOR.Rpg; 
	using PELRILOR.Drawing;
	using Microsoft.Xna.Framework; 
	using Microsoft.Xna.Framework.Graphics;
	using Color = Microsoft.Xna.Framework.Color;
	

	public class Game_AINavMesh
	{
		public PELRILOR.Rpg.NavMesh mesh;
		public Game_Map map;
		
		public Game_AINavMesh(Game_Map map, PELRILOR.Rpg.NavMesh mesh)
		{
			this.map = map;
			this.mesh = mesh;			
		}

		/// <summary>
		/// Collects a cyan segment for each connection walked by find_path; it is added to and
		/// never cleared here.
		/// </summary>
		public List<Game_DebugInfo.DebugSegment> temp_path = new List<Game_DebugInfo.DebugSegment>();

		public void draw_mesh()
		{
			GameLogic.debug.ClearMapSetup();

			foreach (var i in mesh.list_nodes)
			{
				// The node colour cycles through 32 text colours by version, so version 35 uses
				// index 3. On water maps, nodes below the water level keep their blue and alpha
				// but halve their red and green.
				var color = (Color)Bitmap.text_color(i.version % 32, "gui_window_game");
				if (i.z < WaterSettings.water_z && map.has_water)
				{
					color = new Color(color.ToVector4() * new Vector4(0.5f, 0.5f, 1f, 1f));
				}

				GameLogic.debug.new_points.Add(Game_DebugInfo.DebugPoint.Create(i.x, i.y, i.z, 12, color));
			}

			foreach (var connection in mesh.connections)
			{
				var color = Color.Green;
				if (connection.underwater)
				{
					color = Color.Blue;
				}
				else if (connection.jump > 1 && !connection.underwater)
				{
					color = Color.Red;
				}
				else if (connection.jump > 1 && connection.underwater)
				{
					color = Color.BlueViolet;
				}

				var node1 = mesh.list_nodes[connection.node_id_a];
				var node2 = mesh.list_nodes[connection.node_id_b];
				GameLogic.debug.new_segments.Add(Game_DebugInfo.DebugSegment.Create(node1.x, node1.y, node1.z, node2.x, node2.y, node2.z, 2f, color));
			}
		}

		internal void setup(Game_Map map)
		{
			if (DebugSettings.draw_IA_nodes)
			{
				GameLogic.debug.ClearMapSetup(); 
				map.characters_changed = true; 
			}
			if (map.is_editor)
			{
				PELRILOR.Rpg.Map.eventTemplateIdsThatAreColliders = null; // force recalc. 
			}
			// The event matrix is assigned before the build is started.
			mesh.event_matrix_map = map.create_eventimp_matrix(); 
			var a = mesh.setup_enumerable(map.map, map.is_editor);
			// Drains the build enumerator: each MoveNext runs one step, and the loop stops when it
			// returns false.
			do 
			{
				
			} while (a.MoveNext());
			if (DebugSettings.draw_IA_nodes)
			{
				draw_mesh();
			}
		}
	

		/// <summary>
		/// Does the same steps as setup but passes on each value from the mesh build. The debug
		/// drawing runs only if the caller enumerates to the end.
		/// </summary>
		internal IEnumerable<int> setup_enumerable(Game_Map map)
		{
			if (DebugSettings.draw_IA_nodes)
			{
				GameLogic.debug.ClearMapSetup(); 
				map.characters_changed = true; 
			}
			if (map.is_editor)
			{
				PELRILOR.Rpg.Map.eventTemplateIdsThatAreColliders = null; // force recalc. 
			}
			mesh.event_matrix_map = map.create_eventimp_matrix(); 
			var proc_create_mesh = mesh.setup_enumerable(map.map, map.is_editor);
			while(proc_create_mesh.MoveNext()){
				yield return proc_create_mesh.Current;; 
			}
			if (DebugSettings.draw_IA_nodes)
			{
				draw_mesh();
			}
		}

		public static void refresh(EventImplementation @event, Game_MapChange.Type type)
		{
			Game_AINavMesh.refresh((Game_MapChange)new Game_EventChange(@event.id, type, @event.x, @event.y, @event.z));
		}
		/// <summary>
		/// Uses the event's feet tile position rather than its x and y.
		/// </summary>
		public static void refresh(Game_Event @event, Game_MapChange.Type type)
		{
			Game_AINavMesh.refresh((Game_MapChange)
				new Game_EventChange(@event.id, type, @event.feet_xi, @event.feet_yi, @event.z));
		}
		public static void refresh(Game_MapChange mapchangeresult)
		{
		}

		internal NavMesh.find_path_error find_path(Vector3 origin, Vector3 destination, NavMesh.water_behave water_behave, 
			out List<int> id_path, out List<int> id_connections, int impossible_jump)
		{
			List<MapNode> path = null;
			var ret = this.mesh.find_path(origin, destination, water_behave, out path, impossible_jump);
			// Both out lists are created before the error check, so a failed search returns them
			// empty along with the error code.
			id_path = new List<int>();
			id_connections = new List<int>();
			if (ret != NavMesh.find_path_error.NONE)
			{
				return ret; 
			}
			for (var i = 1; i < path.Count; i++)
			{
				var node1 = path[i - 1];
				var node2 = path[i];
				MapNode.Connection connection = null;
				// Two nodes next to each other on the path share exactly one connection id in
				// their lists. FirstOrDefault gives 0 when none is shared, which the check below
				// treats as not found.
				var connection_id = node1.connections.Where(x => node2.connections.Contains(x)).FirstOrDefault();
				if (connection_id > 0)
				{
					connection = mesh.connections.Where(x => x.id == connection_id).FirstOrDefault();
				}
				if (connection == null)
				{
					throw new Exception("New connection method by Riley @13113 not working as expected"); 
				}
				// Every call raises the cost of each connection on the path by 3.
				connection.cost += 3; 
				if (connection != null)
				{
					temp_path.Add(Game_DebugInfo.DebugSegment.Create(path[i - 1].x, path[i - 1].y, path[i - 1].z,
						path[i].x, path[i].y, path[i].z, (float)(2 * connection.cost / 2), Color.Cyan));
				}
				
				id_connections.Add(connection.id);
			}
			// id_path holds the node ids in path order and has one more entry than id_connections.
			// A path of 4 nodes gives 4 node ids and 3 connection ids.
			foreach (var i in path)
			{
				id_path.Add(i.id);
			}
			return NavMesh.find_path_error.NONE;
		}
	}
}
