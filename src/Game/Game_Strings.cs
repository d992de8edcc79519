/*
 * Stores string lists keyed by a global event reference made of island, map and event ids; each
 * list also carries two integer coordinates. The dictionary is created on the first set, and
 * assigning null removes the entry. Writing passes the whole dictionary to a writer extension, and
 * reading expects a presence flag followed by a key array and a value array.
 */
using System;
using System.IO;
using System.Collections.Generic;
using PELRILOR.Base;

namespace PELRILOR.Game{
	public class Game_Strings : IBinarizable {
        /// <summary>
        /// Struct key: its three ids decide dictionary lookups. It serializes island, map, event in
        /// that order, the reverse of the constructor's argument order.
        /// </summary>
        public struct global_event_reference : IBinarizable {
            public int island_id;
            public int map_id;
            public int event_id;

            public global_event_reference(int event_id, int map_id, int island_id) {
				this.event_id = event_id;
				this.map_id = map_id;
				this.island_id = island_id;
            }

            public void binary_read(BinaryReader br) {
                island_id = br.ReadInt32();
				map_id = br.ReadInt32();
				event_id = br.ReadInt32();
			}

			public void binary_write(BinaryWriter bw) {
				bw.Write(island_id);
				bw.Write(map_id);
				bw.Write(event_id);
			}
		}

		public class global_string_data : IBinarizable {
			public int x;
			public int y;
			public List<string> data;

			/// <summary>
			/// Each entry comes after a presence flag, and null entries are dropped on read.
			/// Example: [a, null, b] is written with size 3 and comes back as [a, b], with 3 used
			/// only as capacity.
			/// </summary>
			public void binary_read(BinaryReader br) {
				x = br.ReadInt32();
				y = br.ReadInt32();

				int size = br.ReadInt32();

				data = new List<string>(size);

				for (int i = 0; i < size; i++) {
					bool is_null = !br.ReadBoolean();

					if (!is_null) {
						data.Add(br.ReadString());
                    }
				}
			}

			public void binary_write(BinaryWriter bw) {
				bw.Write(x);
				bw.Write(y);

				bw.Write(data.Count);

				foreach (string _data in data) {
					bool is_null = _data == null;
					bw.Write(!is_null);

					if (!is_null) {
						bw.Write(_data);
                    }
                }
            }
        }

        SDictionary<global_event_reference, global_string_data> data;

		public int count {
			get {
				return data != null ? data.Count : 0;
            }
        }

		public Game_Strings() {
        }

		/// <summary>
		/// Returns null when the table is absent or has no entry; setting null removes the key and
		/// creates the table if needed.
		/// </summary>
		public global_string_data this[global_event_reference string_id] {
			get {
				if (data == null) {
					return null;
				}
				global_string_data result = null;

				data.TryGetValue(string_id, out result);
				return result;

			}
			set {
				if (data == null) {
					data = new SDictionary<global_event_reference, global_string_data>();
				}
				if (value == null) {
					if (data.ContainsKey(string_id)) {
						data.Remove(string_id);
					}
				} else {
					data[string_id] = value;
				}
			}
		}
		/// <summary>
		/// Takes event, map and island ids in that order and builds the struct key.
		/// </summary>
		public global_string_data this[int event_id, int map_id, int island_id] {
			get {
				global_event_reference key = new global_event_reference(event_id, map_id, island_id);
				return this[key];
			}
			set {
				global_event_reference key = new global_event_reference(event_id, map_id, island_id);
				this[key] = value;
			}
		}

		public void binary_write(BinaryWriter bw) {
			bw.Write(data);
		}

		public void binary_read(BinaryReader br) {
			if (br.ReadBoolean()) {
				var keys = br.ReadArrayOfBin<global_event_reference>();
				var datas = br.ReadArrayOfBin<global_string_data>();
				data = new SDictionary<global_event_reference, global_string_data>(keys, datas);
			}
		}
	}
}
