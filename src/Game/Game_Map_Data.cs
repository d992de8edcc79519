/*
 * Stores the per-map changes that a save keeps (event data, loot, changed tiles, carpets and
 * shadows, player-added events, schedules, special areas, sync changes) and reads or writes them
 * as one binary block whose layout depends on a version id. binary_read and binary_write set
 * Map.current_version_id to GameData_World.version_id for the duration of the call, so every
 * version check in the internal methods sees that id. fix removes redundant event data recorded
 * under older builds and then stamps the current build. add_event and Gameplay_Clear edit the
 * stored collections in place.
 */
using System;
using System.IO;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Game;
using System.Linq;
namespace PELRILOR.Game
{
	public class Game_Map_Data : IBinarizable
	{
		/// <summary>
		/// Build number that fix compares against its thresholds; it is only read from or written
		/// to the stream when the version id is at least 198.
		/// </summary>
		public int version;

		public int user_syncronization_autoincrement_version;
		public int user_syncronization_syncronized_with_external_version;
		public int map_database_version;
		//==============================================
		//binarization - conteudo de Game_Map salvo no save
		public SDictionary<int, Game_EventData> eventData;
		public SDictionary<int, Game_Loot> loot;
		public SparseMatrix3Val<uint> changed_tiles;
		internal SparseMatrix3Val<uint[]> changed_carpets;
		public EventImplementation[] player_added_events;
		public int water_z;
		//==============================================
		internal int[] eventsThatChangedChunk;

		/// <summary>
		/// The version in this attribute matches the check that guards this field in
		/// binary_read_internal.
		/// </summary>
		[BinarizedFrom(137)]
		public SparseMatrix3Val<uint> changed_shadows;

		[BinarizedFrom(182)]
		public Game_EventScheduler.EventSchedule[] schedule_array; 

		[BinarizedFrom(190)]
		internal Game_Map.SpecialArea[] special_areas;

		[BinarizedFrom(204)]
		internal MapSyncHelper.MapSyncOperationData syncronization_changes;



		public Game_Map_Data ()
		{
			version = ApplicationSettings.svn_version;
		}



		/// <summary>
		/// Saves the caller's version id and puts it back after reading, so the override only lasts
		/// for this call.
		/// </summary>
		public void binary_read(BinaryReader br)
		{
			int existing_version_id = Map.current_version_id;
			Map.current_version_id = GameData_World.version_id;
			binary_read_internal(br);
			Map.current_version_id = existing_version_id;
		}

		/// <summary>
		/// Gives one line per collection with its size, or just the water level; binary_write logs
		/// this text when writing fails.
		/// </summary>
		public string DebugToString()
		{
			string txt = string.Format("Game Map Data: wz: {0}", water_z);
			if(eventData != null) { txt += string.Format("\nGameEventData: size:{0}", eventData.Count); foreach(var item in eventData.Values) { if(item != null) txt += $"\ndata: {item}"; else txt += "\ndata: NULL";}}
			if(loot != null) { txt += string.Format("\nloot: size:{0}", loot.Count);}
			if(changed_tiles != null) { txt += string.Format("\nchanged_tiles: size:{0}", changed_tiles.Count);}
			if (changed_carpets != null) { txt += string.Format("\nchanged_carpets: size:{0}", changed_carpets.Count);}
			if (changed_shadows != null) { txt += string.Format("\nchanged_shadows: size:{0}", changed_shadows.Count);}
			if(eventsThatChangedChunk != null) { txt += string.Format("\neventsThatChangedChunk: size:{0}", eventsThatChangedChunk.Length);}
			if(player_added_events != null) { txt += string.Format("\nplayer_added_events: size:{0}", player_added_events.Length);}
			if (schedule_array != null) { txt += string.Format("\nschedule_array: size:{0}", schedule_array.Length); }
			return txt;
		}

		/// <summary>
		/// The read order must match binary_write_internal exactly, and each version check must
		/// match its counterpart there, or every later field is read from the wrong bytes.
		/// </summary>
		private void binary_read_internal(BinaryReader br)
		{
			if(Map.current_version_id >= 198) { version = br.ReadInt32();}
			else { version = 0; }

			if(Map.current_version_id >= 203)
			{
				map_database_version = br.ReadInt32();
				user_syncronization_autoincrement_version = br.ReadInt32();
				user_syncronization_syncronized_with_external_version = br.ReadInt32();
			}
			else
			{
				map_database_version = 0;
				user_syncronization_autoincrement_version = 0;
				user_syncronization_syncronized_with_external_version = 0;
			}

			water_z = br.ReadInt32();

			// A presence flag comes first, then the key array and the value array, which are
			// paired into the dictionary.
			if(br.ReadBoolean()) //Tem
			{
				eventData = new SDictionary<int, Game_EventData>(br.ReadArrayOf<int>(true), br.ReadArrayOfBin<Game_EventData>());
			}
			if(br.ReadBoolean())
			{
				loot = new SDictionary<int, Game_Loot>(br.ReadArrayOf<int>(true), br.ReadArrayOfBin<Game_Loot>());
			}





			{ // align ids
				// In data older than id 127, loot keys and ids can disagree. If any one differs,
				// every value's id is set to its key; for example, key 5 holding id 3 becomes id
				// 5.
				if(Map.current_version_id < 127 && loot != null)
				{
					bool any_key_different = false;
					foreach(var kv in loot)
					{
						if(kv.Key != kv.Value.id) { any_key_different = true; break; }

					}

					if(any_key_different)
					{
						foreach(var kv in loot)
						{
							kv.Value.id = kv.Key;
						}
					}
				}

			}



			changed_tiles = br.Read<SparseMatrix3Val<uint>>();
			player_added_events = br.ReadArrayOfBin<EventImplementation>();
			changed_carpets = br.Read<SparseMatrix3Val<uint[]>>();
			eventsThatChangedChunk = br.ReadArrayOf<int>(true);
			// A missing array becomes empty so that code reading Length never sees null.
			if(eventsThatChangedChunk == null)
			{
				eventsThatChangedChunk = new int[0];
			}

			if(Map.current_version_id < 137)
			{
				// Older data has no shadows, so an empty matrix is made with the same size as
				// changed_tiles, which must already have been read.
				changed_shadows = new SparseMatrix3Val<uint>(changed_tiles.size_x, changed_tiles.size_y, changed_tiles.size_z);
			}
			else
			{
				changed_shadows = br.Read<SparseMatrix3Val<uint>>();
			}

			// Older data stops here, and schedule_array, special_areas and syncronization_changes
			// keep whatever they already held.
			if(Map.current_version_id < 182) return;
			schedule_array = br.ReadArrayOfBin < Game_EventScheduler.EventSchedule>();

			if(Map.current_version_id < 190) return;
			{
				special_areas = br.ReadArrayOfBin < Game_Map.SpecialArea>();
			}



			if(Map.current_version_id >= 204)
			{
				syncronization_changes = br.Read<MapSyncHelper.MapSyncOperationData>();
			}


		}
		/// <summary>
		/// If writing throws, the data summary is logged and the exception is rethrown with its
		/// original trace.
		/// </summary>
		public void binary_write(BinaryWriter bw)
		{
			int existing_version_id = Map.current_version_id;
			Map.current_version_id = GameData_World.version_id;
			try
			{
				binary_write_internal(bw);

			}
			catch(Exception e)
			{
				MyDebug.LogMessage(LogType.ErrorReport, "An exception " + e.GetType().Name + " was thrown when writing Game_Map_Data.\n" + DebugToString());
				MyDebug.RethrowWithOriginalTrace(e);
			}
			Map.current_version_id = existing_version_id;
		}

		private void binary_write_internal(BinaryWriter bw)
		{
			if(Map.current_version_id >= 198) { bw.Write(version); }

			if(Map.current_version_id >= 203)
			{
				bw.Write(map_database_version);
				bw.Write(user_syncronization_autoincrement_version);
				bw.Write(user_syncronization_syncronized_with_external_version);
			}

			bw.Write(water_z);
			bw.Write(eventData);
			bw.Write(loot);
			bw.Write(changed_tiles);
			bw.Write(player_added_events);
			bw.Write(changed_carpets);
			bw.Write(eventsThatChangedChunk);

			if(Map.current_version_id >= 137)
			{
				bw.Write(changed_shadows);
			}

			if(Map.current_version_id < 182) return;
			{
				bw.Write(schedule_array);
			}


			if(Map.current_version_id < 190) return;
			{
				bw.Write(special_areas);
			}

			if(Map.current_version_id < 204) return;
			bw.Write(syncronization_changes);
		}
		/// <summary>
		/// Player-added events get negative ids below -1000. The next id is one past the largest
		/// negated id. For example, with ids -1001 and -1005 the new id is -1006, and with no
		/// events it is -1001. The event's data is stored in eventData under that same id.
		/// </summary>
		internal void add_event(Game_World.WorldEvent_Data wedata)
		{
			int meta_current_id = 1000;
			if(player_added_events.Length > 0)
				meta_current_id = Math.Max(meta_current_id, player_added_events .Max(e => -e.id));

			List<EventImplementation> list = player_added_events.ToList();
			wedata.implementation.id = -(meta_current_id + 1);
			list.Add(wedata.implementation);
			player_added_events = list.ToArray();
			eventData[wedata.implementation.id] = wedata.data;

		}





		/// <summary>
		/// Empties the tile, carpet and shadow changes, the player-added events and the schedules.
		/// Loot and special areas are left as they are.
		/// </summary>
		internal void Gameplay_Clear ()
		{
			changed_shadows.Clear();
			changed_carpets.Clear();
			changed_tiles.Clear();

			// Only eventData entries whose template id is in this set survive the clear.
			var hash = DataCache.tag_to_eventtemplates[115];
			List<Tuple<int, Game_EventData>> eventdatas_to_keep = new List<Tuple<int, Game_EventData>>();
			// The survivors are copied out first, because the dictionary is cleared and refilled
			// and cannot change while it is being enumerated.
			foreach(var e in eventData)
			{
				if(hash.Contains(e.Value.template_id))
				{
					eventdatas_to_keep.Add(new Tuple<int, Game_EventData>(e.Key, e.Value));
				}
			}

			eventData.Clear();
			foreach(var e in eventdatas_to_keep)
			{
				eventData[e.Item1] = e.Item2;
			}

			player_added_events = new EventImplementation[]{};
			schedule_array = new Game_EventScheduler.EventSchedule[0];

		}



		/// <summary>
		/// Each pass walks a snapshot made by ToArray, so removing entries while looping is
		/// allowed.
		/// </summary>
		internal void fix (Map map)
		{
			if(version < 12690)
			{
				//remover dupls!
				foreach(var kv in eventData.ToArray())
				{
					int id = kv.Key;
					EventImplementation event_i = null;
					bool keep = true;
					if(map.events.TryGetValue(id, out event_i))
					{
						var data = kv.Value;
						// An entry is a duplicate when its event moved but holds no switches or
						// variables, is not erased, has the same template and variant as the map's
						// event, and sits at that event's position plus offset within 0.01 on each
						// axis (a squared difference of at most 0.0001).
						if(data.position_changed && data.switches == null)
						{
							if(data.variables == null || data.variables.count == 0)
							{
								if(!data.erased && data.template_id == event_i.template_id && data.variant_id == event_i.variant_id)
								{
									float edx = data.x - (event_i.x + event_i.dx);
									if(edx*edx <= 0.0001f)
									{
										float edy = data.y - (event_i.y + event_i.dy);
										if(edy*edy <= 0.0001f)
										{
											keep = false;
										}
									}
								}
							}
						}
					}

					if(!keep)
					{
						eventData.Remove(id);
					}
				}
			}





			if(version < 12997) //Inutilmente salvo switch e variableis!
			{
				//remover dupls!
				foreach(var kv in eventData.ToArray())
				{
					int id = kv.Key;
					EventImplementation event_i = null;
					bool keep = true;
					if(map.events.TryGetValue(id, out event_i))
					{
						var data = kv.Value;
						// For events that did not move and are not erased, the entry is dropped
						// when it holds no switches or variables, or when the template says those
						// values are null or in their default state.
						if(!data.position_changed && !data.erased && data.template_id == event_i.template_id && data.variant_id == event_i.variant_id)
						{
							if(data.switches != null || (data.variables!=null && data.variables.count>0))
							{
								EventTemplate template = DataBase.event_templates[data.template_id];
								if(Game_EventData.null_or_default_state_variables_switches(id, data.variables, data.switches, map, template, template.GetVariant(data.variant_id)))
								{
									keep = false;
								}
							}
							else
							{
								keep = false;
							}
						}
					}

					if(!keep)
					{
						eventData.Remove(id);
					}
				}
			}




			//Atualizar!
			version = ApplicationSettings.svn_version;
		}
	}
}
