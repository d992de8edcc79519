/*
 * Editor form of the game map: it sets the editor flag, serializes only what the base map writes,
 * and rebuilds events straight from the map definition.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Base;
using PELRILOR.Drawing;
namespace PELRILOR.Game {
	public class Game_CreativeMap : Game_Map, IBinarizable {

        public Game_CreativeMap() {
			is_editor = true;
        }

        public override void binary_write(BinaryWriter bw) {

			base.binary_write(bw);

        }
        public override void binary_read(BinaryReader br) {
			base.binary_read(br);
		}

		/// <summary>
		/// The main flag is ignored; each frame steps water only when present and then applies
		/// pending event changes.
		/// </summary>
		public override void update(bool main = false) {

			if (has_water) {
				water.update();
			}
			refresh_event_changes(false);
		}

		/// <summary>
		/// Rebuilds the event table inside an edit session on the island. Comparing the content
		/// checksum before and after marks the island touched only when this setup changed its
		/// contents.
		/// </summary>
		public override void setup_events() {
            events = new RDictionary<int, Game_Event>();

			Rpg._IListItemExt.StartEditing(GameLogic.island.island);
			var cks = GameLogic.island.island.local_contents.GetChecksum();
			GameLogic.island.remove_bookmarks(GameLogic.island.island_id, _map_id);
			foreach(var event_id in map.events.Keys) {
				create_gameevent(event_id, map.events[event_id]);
            }
			// Clears queued event changes once every event has been created from the definitions.
			map.event_changes.Clear();
			if (outside) {
				GameLogic.screen.set_outside();
            } else {
				GameLogic.screen.set_inside();
            }
			Rpg._IListItemExt.EndEdititng(GameLogic.island.island);
			if (GameLogic.island.island.local_contents.GetChecksum() != cks) {
				GameLogic.island.island.touched = true;
			}
		}

		public override void setup_for_edit(int map_id) {
			base.setup_for_edit(map_id);
		}
	}
}
