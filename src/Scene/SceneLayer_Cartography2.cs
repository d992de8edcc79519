/*
 * Builds and steps the pin icon wheel and turns the crosshair position into map pins.
 * create_icon_wheel creates the background, the icon sprites and the selector on first use, and
 * afterwards steps the selection through drag_wheel_movement. find_pin converts the crosshair
 * pixel into world or island-relative coordinates, and find_pin_if_exist looks for a stored pin
 * near that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Windows;
using PELRILOR.Rpg;
using PELRILOR.Input;

namespace PELRILOR.Scene
{
	internal partial class SceneLayer_Cartography : SceneLayer_MenuBase
	{
		#region ~icon wheel and pin~

		/// <summary>
		/// Plays the confirm sound on every call. The first call only allocates sprites;
		/// refresh_icon_wheel has to place them afterwards.
		/// </summary>
		private void create_icon_wheel()
		{
			Sound.play_ok();
			if (icon_wheel == null)
			{
				sprite_fillrect = Drawing.Sprite.Create();
				sprite_fillrect.viewport = this.viewport;
				int wide = 124;
				sprite_fillrect.bitmap = new Drawing.Bitmap(124, 28);
				// Background is a 124x28 gradient: the left half goes from translucent dark grey
				// to opaque white and the right half back, so the middle is brightest.
				sprite_fillrect.bitmap.gradient_fill_rect(new Base.Rect(0, 0, wide / 2, 28), new Base.Color(64, 64, 64, 64), new Base.Color(255, 255, 255, 255));
				sprite_fillrect.bitmap.gradient_fill_rect(new Base.Rect(wide / 2, 0, wide / 2, 28), new Base.Color(255, 255, 255, 255), new Base.Color(64, 64, 64, 64));

				if (Game.GameLogic.options.zoom_ui)
				{
					sprite_fillrect.zoom_x = 1.5f;
					sprite_fillrect.zoom_y = 1.5f;
				}

				sprite_fillrect.z = main_window.z + 1;
				icon_wheel = new List<Drawing.Sprite>();

				for (int i = 0; i < visible_icon_count; i++)
				{
					Drawing.Sprite spr = Drawing.Sprite.Create();
					spr.viewport = this.viewport;
					spr.bitmap = Drawing.GraphicCache.system("IconSetSquared");
					spr.z = main_window.z + 1;
					spr.src_rect_set(0, 0, 24, 24);
					if (Game.GameLogic.options.zoom_ui)
					{
						spr.zoom_x = 1.5f;
						spr.zoom_y = 1.5f;
					}
					icon_wheel.Add(spr);
				}
				selector = Drawing.Sprite.Create();
				selector.viewport = this.viewport;
				selector.bitmap = Drawing.GraphicCache.system("IconSetSquared");
				selector.z = main_window.z + 1;
				int index = 651;
				// The icon sheet has 42 cells of 24 px per row: index 651 gives column 21, row 15,
				// so the source rect starts at 504,360.
				selector.src_rect_set(index % 42 * 24, index / 42 * 24, 24, 24);

				if (Game.GameLogic.options.zoom_ui)
				{
					selector.zoom_x = 1.5f;
					selector.zoom_y = 1.5f;
				}
			}
			else if (selector != null && selector.visible)//those icons are exist before icon selected
			{
				drag_wheel_movement();
			}
		}

		/// <summary>
		/// Steps by whole drag units and leaves the fraction in drag_movement: 2.5 steps 2 and
		/// keeps 0.5. A held L or a positive drag moves back, jumping to the last entry (34)
		/// whenever the index is below the step count. A held R or a negative drag moves forward,
		/// wrapping to 0 only from the last entry.
		/// </summary>
		void drag_wheel_movement()
		{
			int step_count = 1;
			int change_pin_id = Math.Sign(drag_movement) * (int)Math.Abs(drag_movement);
			if (change_pin_id != 0)
			{
				step_count = Math.Abs(change_pin_id);
				drag_movement -= change_pin_id;
			}

			if (Input.InputManager.press(player_index, Command.L)
				|| change_pin_id > 0)
			{
				if (icon_index_selected < step_count)
					icon_index_selected = list_icon_id.Count - 1;//0==count => 1- step_count < 0 == -1
				else
					icon_index_selected -= step_count;// 1-(1) < 1
			}
			else if (Input.InputManager.press(player_index, Command.R)
					|| change_pin_id < 0)
			{
				if (icon_index_selected < list_icon_id.Count - 1)
					icon_index_selected += step_count;
				else
					icon_index_selected = 0;
			}
		}
		#endregion

		/// <summary>
		/// Builds a pin with the selected icon at the crosshair without adding it to the world
		/// list. It starts from the player position (halved when not outside) plus the pan offset.
		/// It then shifts by the crosshair's pixel distance from the window center times
		/// pixelsToTiles: a crosshair 40 px left of center at 0.5 gives -20.
		/// </summary>
		private Game.Game_World.MapPin find_pin()
		{
			if (Game.GameLogic.map == null)
				throw new NullReferenceException("GameLogic.map");

			if (main_window == null)
				throw new NullReferenceException("main_window");

			if (PELRILOR.Game.GameLogic.world == null)
				throw new NullReferenceException("GameLogic.world");

			if (PELRILOR.Game.GameLogic.island == null)
				throw new NullReferenceException("GameLogic.island");

			if (list_icon_id == null)
				throw new NullReferenceException("list_icon_id");

			if (crossair == null)
				throw new NullReferenceException("crossair");

			var zoomscale = Game.GameLogic.map.outside ? 1f : 0.5f;
			double x = player.x * zoomscale;
			double y = player.y * zoomscale;
			var x_spriteset = x + main_window.Offset_x_t;
			var y_spriteset = y + main_window.Offset_y_t;

			x_spriteset = x_spriteset - (main_window.rectangle.Center.X - crossair.x) * main_window.pixelsToTiles;
			y_spriteset = y_spriteset - (main_window.rectangle.Center.Y - crossair.y) * main_window.pixelsToTiles;

			int isl_id = PELRILOR.Game.GameLogic.world.next_island_id(PELRILOR.Game.GameLogic.island.island_id, x_spriteset, y_spriteset);

			// An out-of-range selection falls back to entry 0.
			if (icon_index_selected >= list_icon_id.Count)
				icon_index_selected = 0;

			// A non-zero island id converts the point into that island's reference system;
			// otherwise island bounds and map_border are added.
			if (isl_id != 0)
			{
				float x_rel, y_rel;
				PELRILOR.Game.GameLogic.world.change_reference_system(PELRILOR.Game.GameLogic.island.island_id, (float)x_spriteset, (float)y_spriteset, isl_id, out x_rel, out y_rel);

				return new PELRILOR.Game.Game_World.MapPin(list_icon_id[icon_index_selected], isl_id, PELRILOR.Game.GameLogic.map.map_id, -1, (int)x_rel, (int)y_rel, 5, -1);
			}
			else
			{
				x_spriteset += PELRILOR.Game.GameLogic.island.bounds.X + Base.GraphicSettings.map_border;
				y_spriteset += PELRILOR.Game.GameLogic.island.bounds.Y + Base.GraphicSettings.map_border;
				return new PELRILOR.Game.Game_World.MapPin(list_icon_id[icon_index_selected], isl_id, PELRILOR.Game.GameLogic.map.map_id, -1, (int)x_spriteset, (int)y_spriteset, 5, -1);
			}
		}
		/// <summary>
		/// NOTE: <paramref name="island_id"/> on static is = 0
		/// </summary>
		private Game.Game_World.MapPin find_pin_if_exist(int x, int y, int island_id)
		{
			// The pick radius is 12 px in tiles (24/2 times pixelsToTiles), compared squared: at 2
			// tiles per pixel the radius is 24, so a pin 10,20 away (500 < 576) matches. The first
			// match on the same island is returned, null if none.
			double minimum_distance = delta_move_px / 2 * main_window.pixelsToTiles;
			var dist_2 = minimum_distance * minimum_distance;
			foreach (PELRILOR.Game.Game_World.MapPin item in PELRILOR.Game.GameLogic.world.mapPins)
			{
				if (item.island_id == island_id)
				{
					int x2 = x - item.X;
					int y2 = y - item.Y;
					int dist = x2 * x2 + y2 * y2;
					if (dist < dist_2)
					{
						if (item.event_id == -1
							|| (item.icon_id == 598 || item.icon_id == 267))//NOTA: la bussola e il templare non sono modificabili per aggiornamenti
							return item;
					}
				}
			}
			return null;
		}
		#region Misc

		/// <summary>
		/// Hides an open quest-name window before showing the text on the map window.
		/// </summary>
		public override void show_feedback(string text, int posx = -1)
		{
			if (small_quest_window != null && small_quest_window.visible)
				small_quest_window.hide();

			main_window.show_feedback(text);
		}
		#endregion
	}
}
