using System.Collections.Generic;

using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Rpg;

namespace PELRILOR.Game {
	public partial class Game_Chunk : IBinarizable{
		int u, w;
		public List<int> events {
			get {
				return chunk?.events;
			}
		}

		/// <summary>
		/// Looked up on each access from the current map's chunk grid; null when the map has no
		/// chunks.
		/// </summary>
		public Chunk chunk {
			get {
				return GameLogic.map.map.chunks?[u, w];
			}
		}

		public Game_Chunk() {
			u = 0;
			w = 0;
			initialize();

		}

		
		public Game_Chunk(int u, int w) {
			this.u = u;
			this.w = w;
			initialize();

		}

		void initialize() {
		}
		internal void dispose() {
        }

		/// <summary>
		/// The chunk's place in the map's chunk grid; binary_read reads it back in this order.
		/// </summary>
		public void binary_write(System.IO.BinaryWriter bw) {
			bw.Write(u);
			bw.Write(w);
		}

		public void binary_read(System.IO.BinaryReader br) {
			u = br.ReadInt32();
			w = br.ReadInt32();
		}
	}
}
