/*
 * Debug window that lists ten consecutive switches or variables starting at top_id and lets the
 * user edit them. refresh fetches the switch or variable set from GameLogic using the inspector
 * mode, event, map, island and player, and keeps it in a field that draw_item and the update
 * methods read. Setting mode or top_id refreshes only when the value changes. In switch mode, C
 * flips the selected switch. In variable mode, arrow keys change the value by 1 and L/R change it
 * by 10. Y adds the selected id to a tracking list or removes it.
 */
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using Microsoft.Xna.Framework;

namespace PELRILOR.Windows
{
	public class Window_DebugRight : Window_Selectable
	{
		/// <summary>
		/// update acts only on "switch" or "variable", while refresh and draw_item treat any value
		/// other than "switch" as variables.
		/// </summary>
		internal string _mode;

		internal int _top_id;

		Game_Variables var_set;

		Game_Switches sw_set;

		#region CONSTRUCTORS

		public Window_DebugRight() : base() { }

		public Window_DebugRight(int x, int y, int width):base()
		{
			initialize(x, y, width);
		}

		public new void initialize(int x, int y, int width)
		{
			base.initialize(x, y,width, fitting_height(10));
			_mode = "switch";
			_top_id = 1;
			refresh();
		}

		#endregion

		internal override int item_max { get { return 10; } }

		public override void refresh()
		{
			// Inspector modes above 3 are handled as mode 2, so mode 5 becomes 2 and mode 1 stays
			// 1; draw_item and toggle_tracking clamp the same way.
			int imode0123 = GameLogic.debug.inspector_varswitch_gameislplay_mode > 3? 2: GameLogic.debug.inspector_varswitch_gameislplay_mode; //fix temporaneo per estensione debug view event
			if (mode == "switch")
			{
				sw_set = GameLogic.get_switch_set(this,imode0123, GameLogic.debug.inspector_varswitch_eventid, GameLogic.map.map_id, GameLogic.island.island_id, player_index);
			}
			else
			{
				var_set = GameLogic.get_variable_set(imode0123,  GameLogic.debug.inspector_varswitch_eventid,
					GameLogic.map.map_id, GameLogic.island.island_id,player_index);
			}
			contents.clear();
			draw_all_items();
		}

		internal override void draw_item(int index)
		{
			// The row index is an offset from top_id, so with top_id 1 row 3 shows id 4.
			int id = top_id + index;
			string name;
			string value;
			int imode0123 = GameLogic.debug.inspector_varswitch_gameislplay_mode > 3 ? 2 : GameLogic.debug.inspector_varswitch_gameislplay_mode; //fix temporaneo per estensione debug view event
			if (mode == "switch")
			{
                try
                {
					name = DataBase.system.make_sw_name(imode0123, id, true);
					value = sw_set[id] ? "[ON]" : "[OFF]";
				}
				catch {
					name = "MISSING";
					value = string.Empty;
				}
			}
			else
			{
				try
				{
					name = DataBase.system.make_var_name(imode0123, id, true);
					if (imode0123 == 2)
					{
						name = $"[{GameLogic.map.map.events[GameLogic.debug.inspector_varswitch_eventid]}] {name}";
					}
					value = var_set[id].ToString();
				}
                catch
                {
					name = "MISSING";
					value = string.Empty;
				}
			}

			if (name == null) name = "";
			var rect = item_rect_for_text(index);
			// The name is kept 60 units short so it does not run into the value. The width is then
			// restored, and the value is drawn across the full row.
			rect.width -= 60;
			
			draw_text_ex(rect.x, rect.y, name, rect.width, rect.height);
			rect.width += 60;
			draw_text(rect, value, 2);
		}

		internal string mode { get { return _mode; } set { if (_mode != value) { _mode = value; refresh(); } } }

		internal int top_id { get { return _top_id; } set { if (_top_id != value) { _top_id = value; refresh(); } } }

		internal int current_id { get { return top_id + index; } }

		#region UPDATE

		public override void update()
		{
			base.update();
			if (active && mode == "switch")
			{
				update_switch_mode();
			}
			if (active && mode == "variable") {
				update_variable_mode();
			}
		}

		/// <summary>
		/// Paging is turned off; in variable mode, L and R instead change the value by 10.
		/// </summary>
		internal override bool cursor_pagedown() { return false; }

		internal override bool cursor_pageup() { return false; }

		public void update_switch_mode()
		{
			if (InputManager.trigger(player_index, Command.C))
			{
				PELRILOR.Rpg.Sound.play_ok();
				sw_set[current_id] = !sw_set[current_id];
				redraw_current_item();
			}
			if (InputManager.repeat(0, Command.Y))
			{
				toggle_tracking(current_id);
			}
		}

		public void update_variable_mode()
		{
			int value = var_set[current_id];
			// Keys held in the same frame add together, so RIGHT and R together give +11.
			if (InputManager.repeat(0, Command.RIGHT)) { value += 1; }
			if (InputManager.repeat(0, Command.LEFT)) { value -= 1; }
			if (InputManager.repeat(0, Command.R)) { value += 10; }
			if (InputManager.repeat(0, Command.L)) { value -= 10; }
			if (InputManager.repeat(0, Command.Y))
			{
				toggle_tracking(current_id);
			}
			// The value is written back and the sound plays only if the keys changed it.
			if (var_set[current_id] != value)
			{
				var_set[current_id] = value;
				PELRILOR.Rpg.Sound.play_cursor(player_index);
				redraw_current_item();
			}
		}

		void toggle_tracking(int current_id)
		{
			int imode0123 = GameLogic.debug.inspector_varswitch_gameislplay_mode > 3 ? 2 : GameLogic.debug.inspector_varswitch_gameislplay_mode; //fix temporaneo per estensione debug view event
			
			if (mode == "switch")
			{
				// Entries are [mode, id] pairs, so the same id is tracked separately for each
				// inspector mode.
				int index = GameLogic.temp.tracked_switches.FindIndex(x => x[0] == imode0123 && x[1] == current_id);
				if (index >= 0)
				{
					GameLogic.temp.tracked_switches.RemoveAt(index);
				}
				else
				{
					GameLogic.temp.tracked_switches.Add(new int[] { imode0123, current_id });
				}
			}
			else
			{
				int index = GameLogic.temp.tracked_variables.FindIndex(x => x[0] == imode0123 && x[1] == current_id);
				if (index >= 0)
				{
					GameLogic.temp.tracked_variables.RemoveAt(index);
				}
				else
				{
					GameLogic.temp.tracked_variables.Add(new int[] { imode0123, current_id });
				}
			}
		}

		#endregion

		public override void select(int iindex)
		{
			base.select(iindex);
		}
	}
		
}
