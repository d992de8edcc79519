/*
 * Saved per-event state: inventory, switches, variables, template and variant, optional position
 * and movement speed. It is captured from a live event, written to and read from a binary stream,
 * and injected back into a new event. The binary layout depends on the world save version, so
 * reader and writer must keep the same field order and version gates. The static helpers decide
 * whether an event's switches and variables still equal the defaults built from template, variant
 * and map-event customizations, reusing two static dictionaries as scratch space.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Rpg;
namespace PELRILOR.Game {

	public class Game_EventData : IBinarizable{
		/// <summary>
		/// An erased event stores only this flag; nothing after it is serialized.
		/// </summary>
		internal bool erased = false;
		internal Game_Inventory inventory;

		

		public Game_Switches switches;


		internal Game_Variables variables;
		public int template_id;
		internal int variant_id;

		/// <summary>
		/// Set only by setPosition or a read; it decides whether x, y, z and dir appear in the
		/// stream.
		/// </summary>
		internal bool position_changed;

		internal float x;
		internal float y;
		internal int z;

		internal int move_speed;

		/// <summary>
		/// Stays -1 until a position is recorded or read.
		/// </summary>
		internal int dir = -1;
		/// <summary>
		/// Scratch tables cleared and refilled by each default-state check instead of being
		/// allocated per call.
		/// </summary>
		static Dictionary<int, int> defvars = new Dictionary<int, int>();
		static Dictionary<int, bool> defswitches = new Dictionary<int, bool>();
		public Game_EventData() {

        }
        /// <summary>
        /// The switches and variables objects are shared with the event, not copied. Template id
        /// falls back to 0 when the event has no template. Position is not captured here; use
        /// setPosition.
        /// </summary>
        public Game_EventData(Game_Event new_event) {
			inventory = new_event.inventory;
			switches = new_event.switches;
			variables = new_event.variables;
			erased = new_event.erased;

			template_id = new_event.template?.id ?? 0;
			variant_id = new_event.variant_id;

			move_speed = new_event.move_speed;

		}
		/// <summary>
		/// Reads in the order binary_write writes: erased flag, then the three collections,
		/// template, variant, position flag with optional x, y, z, move speed from version 132, and
		/// dir from version 196 only when a position was saved. Example: a version 150 save with a
		/// position reads x, y, z and move_speed but no dir, so dir stays -1.
		/// </summary>
		public void binary_read(BinaryReader br) {
			erased = br.ReadBoolean();

			if (erased) {
				return;
			}

			inventory = br.Read<Game_Inventory>();
			switches = br.Read<Game_Switches>();
			variables = br.Read<Game_Variables>();

			template_id = br.ReadInt32();
			variant_id = br.ReadInt32();

			position_changed = br.ReadBoolean();
			if (position_changed) {
				x = br.ReadSingle();
				y = br.ReadSingle();
				z = br.ReadInt32();
			}
			if (GameData_World.version_id >= 132) {
				move_speed = br.ReadInt32();
			}



			if (GameData_World.version_id >= 196 && position_changed) {
				dir = br.ReadInt32();
			}


			
			// Once switches are loaded, interaction switches are recomputed if the character base
			// requests it.
			if (switches != null && Game_CharacterBase.update_interaction_switches_required) {
				Game_Event.update_interaction_switches(template_id, variant_id, null, switches);
			}
		}

		public void binary_write(BinaryWriter bw) {
			bw.Write(erased);
			if (erased) {
				return;
            }

			bw.Write(inventory);
			bw.Write(switches);
			bw.Write(variables);
			bw.Write(template_id);
			bw.Write(variant_id);
			bw.Write(position_changed);
            if (position_changed) {
				bw.Write(x);
				bw.Write(y);
				bw.Write(z);
            } 
			// These gates mirror binary_read; an older version id stops writing before fields that
			// reader would not expect.
			if (GameData_World.version_id < 132) { return; }
			bw.Write(move_speed);
			if (GameData_World.version_id < 196) { return; }
            if (position_changed) {
				bw.Write(dir);
			}
		}

		/// <summary>
		/// The template is looked up by id in the database. An invalid variant id is logged and
		/// reset to 0 before the variant object is resolved.
		/// </summary>
		public void Inject(Game_Event new_event) {
			new_event.inventory = inventory;
			new_event.switches = switches;
			new_event.variables = variables;
			new_event.erased = erased;
			new_event.template = DataBase.event_templates[template_id];

			new_event.variant_id = variant_id;
			if (!new_event.template.variant_valid(new_event.variant_id)) {
				MyDebug.LogMessage(8, string.Format("variants[{0}] should not be null: impl = [{1}] templ = [{2}] x={3} y={4} is={5} mp={6}", variant_id-1, new_event.implementation, new_event.template, x, y, GameLogic.island.island_id, GameLogic.map._map_id));
				MyDebug.LogMessage(6, "Fixing in Game_EventData.Inject");
				new_event.variant_id = 0;
			}

			new_event.variant = new_event.template.GetVariant(new_event.variant_id);

			
			// Move speed is applied only from version 132, matching when binary_read starts
			// reading it; before that the event keeps its own speed.
			if (GameData_World.version_id < 132) { return; }
			new_event.move_speed = move_speed;
		}
		/// <summary>
		/// Marks the position as saved so that x, y, z and dir are serialized.
		/// </summary>
		internal void setPosition(Game_Event new_event) {
            position_changed = true;
            x = new_event.x;
            y = new_event.y;
            z = new_event.z;
			dir = new_event.direction;
		}

        /// <summary>
        /// Template name plus variable and switch counts; a count prints empty when its collection
        /// is null.
        /// </summary>
        public override string ToString() {
            if (DataBase.event_templates[template_id] != null) {
				return string.Format("{0} v:{1} s:{2}", DataBase.event_templates[template_id].name, variables?.count, switches?.count);
			}
			return base.ToString();
        }





        #region Static Tools

        /// <summary>
        /// True when both collections are null, or when each one present is untouched; otherwise
        /// each present, touched collection is checked against its defaults. Example: switches null
        /// and variables touched returns default_state_variables.
        /// </summary>
        internal static bool null_or_default_state_variables_switches(int id, Game_Variables variables, Game_Switches switches, Map map, EventTemplate template, EventTemplateVariant variant) {
			if (switches == null) {
				if (variables == null) {
					return true;
				} else {
					if (!variables.touched) {
						return true;
					}
					return default_state_variables(id, variables, GameLogic.map.map, template, variant);
				}
			}
			if (variables == null) {
				if (!switches.touched) {
					return true;
				}
				return default_state_switches(id, switches, GameLogic.map.map, template, variant);
			}

			if (!switches.touched && !variables.touched) {
				return true;
			}

			return default_state_variables(id, variables, GameLogic.map.map, template, variant)
				&& default_state_switches(id, switches, GameLogic.map.map, template, variant);
        }
		/// <summary>
		/// Expected values come from Variable customizations in layers: template, then variant,
		/// then the map event with this id. Each later layer overwrites earlier keys. Zero values
		/// are skipped, so a later zero does not clear an earlier nonzero default.
		/// </summary>
		internal static bool default_state_variables(int imple_id, Game_Variables variables, Map map, EventTemplate template, EventTemplateVariant variant) {
			if (!variables.touched) {
				return true;
			}
			defvars.Clear();

			if (template.customizations != null) {
				foreach (var cz in template.customizations) {
					if (cz.type == Customization.Type.Variable) {
						int val = cz.get_parameter(1);
						if (val != 0) {
							defvars[cz.get_parameter(0)] = cz.get_parameter(1);
						}
					}
				}
			}
			if (variant != null && variant.customizations != null) {
				foreach (Customization cz in variant.customizations) {
					if (cz.type == Customization.Type.Variable) {
						int v = cz.get_parameter(1);
						if (v != 0) {
							defvars[cz.get_parameter(0)] = cz.get_parameter(1);
						}
                    }
				}
            }
			
			if (map.events.TryGetValue(imple_id, out var impl) && impl.customizations != null) {
				foreach (Customization cz in impl.customizations) {
					if (cz.type == Customization.Type.Variable) {
						int val = cz.get_parameter(1);
						if (val != 0) {
							defvars[cz.get_parameter(0)] = cz.get_parameter(1);
						}
					}
				}
			}
			

			// With no stored data, the state is default only when there are no nonzero defaults.
			if (variables == null || variables.data == null) {
				if(defvars.Count == 0) {
					return true;
                }
				return false;
			}
			// Only nonzero stored entries are counted. Example: defaults {5:3} and data {5:3, 7:0}
			// count 1 and 1 and pass.
			if(defvars.Count != variables.data.Count(kv => kv.Value != 0)) {
				return false;
            }
			
			foreach(var kv in defvars) {
				// Key 106 is skipped in this pass only; the reverse pass below still compares it.
				if (kv.Key == 106) {continue;}

				int val = 0;
				variables.data.TryGetValue(kv.Key, out val);
				if(val != kv.Value) {
					return false;
                }
            }
			// Reverse pass for stored entries missing from the defaults; a stored 0 matches
			// because TryGetValue yields 0 for an absent key.
			foreach (var kv in variables.data) {

				int val = 0;
				defvars.TryGetValue(kv.Key, out val);
				if (val != kv.Value) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Same layering for Switch customizations, except that every entry is kept, false ones
		/// included, and the map event comes from GameLogic.map.map.
		/// </summary>
		internal static bool default_state_switches(int imple_id, Game_Switches switches, Map map, EventTemplate template, EventTemplateVariant variant) {

			if (!switches.touched) { return true; }


			defswitches.Clear();

			if (template.customizations != null) {
				foreach (var cz in template.customizations) {
					if (cz.type == Customization.Type.Switch) {
						
						defswitches[cz.get_parameter(0)] = cz.get_parameter(1) != 0;

					}
				}
			}

			if (variant != null && variant.customizations != null) {
				foreach (Customization cz in variant.customizations) {
					if (cz.type == Customization.Type.Switch) {
						defswitches[cz.get_parameter(0)] = cz.get_parameter(1) != 0;

                    }
				}
            }

			if (GameLogic.map.map.events.TryGetValue(imple_id, out var impl) && impl.customizations != null) {
				foreach (Customization cz in impl.customizations) {
					if (cz.type == Customization.Type.Switch) {
						defswitches[cz.get_parameter(0)] = cz.get_parameter(1) != 0;

					}
				}
			}
			
			if (switches == null || switches.data == null) {
				if (defswitches.Count == 0) {
					return true;
				}
                return false;
            }
			// Defaults can hold false entries, yet all of them are counted against true stored
			// switches only. Example: defaults {4:false} with no true switch gives 1 against 0 and
			// returns false.
			if (defswitches.Count != switches.data.Count(x => x.Value)) {
				return false;
			}
			foreach (var kv in defswitches) {

				bool val = false;
				switches.data.TryGetValue(kv.Key, out val);
				if (val != kv.Value) {
					return false;
				}
			}
			// Reverse pass: a stored switch with no default must be false.
			foreach (var kv in switches.data) {
				bool val = false;
				defswitches.TryGetValue(kv.Key, out val);
				if (val != kv.Value) {
					return false;
				}
			}
			return true;
		}

		#endregion

	}
}
