/*
 * Pans the map and the crosshair, changes zoom and closes the layer. Each direction has a float
 * overload, used by touch panning with a pixel distance, and a parameterless overload that
 * multiplies the step while Shift is held. With Ctrl held, both move the crosshair inside the
 * window instead of panning. Zoom changes store the level in GameLogic.temp so start can restore
 * it, and begin_close undoes start's clock and UI changes before the base close.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PELRILOR.Windows;
using PELRILOR.Rpg;
using PELRILOR.Input;

namespace PELRILOR.Scene
{
	internal partial class SceneLayer_Cartography : SceneLayer_MenuBase
	{
		#region Move Map

		/// <summary>
		/// movement -1 means one 24 px step. Panning converts pixels to tiles and truncates: 24 px
		/// at 0.5 tiles per pixel moves 12, but 1.5 px at 0.5 gives 0.75 and moves nothing. With
		/// Ctrl the crosshair steps crossair_move px while it stays more than 2*crossair_move from
		/// the right edge.
		/// </summary>
		private bool move_right(float movement = -1)
		{
			if (movement == -1)
				movement = delta_move_px;
			if (Input.InputManager.press(player_index, Command.CTRL))
			{
				if (crossair != null && main_window.width + main_window.x - crossair_move * 2 > crossair.x)
				{
					crossair.x = crossair.x + crossair_move;
					if (icon_wheel != null)
						refresh_icon_wheel();
				}
			}
			else
			{
				main_window.Offset_x_t += (int)(movement * main_window.pixelsToTiles);
				main_window.need_refresh = true;
			}

			return true;
		}

		/// <summary>
		/// Mirror of move_right toward the left edge of the window.
		/// </summary>
		private bool move_left(float movement = -1)
		{
			if (movement == -1)
				movement = delta_move_px;
			if (Input.InputManager.press(player_index, Command.CTRL))
			{

				if (crossair != null && main_window.x + crossair_move * 2 < crossair.x)
				{
					crossair.x = crossair.x - crossair_move;
					if (icon_wheel != null)
						refresh_icon_wheel();
				}
			}
			else
			{
				main_window.Offset_x_t -= (int)(movement * main_window.pixelsToTiles);
				main_window.need_refresh = true;
			}
			return true;
		}

		/// <summary>
		/// Same as move_right on the vertical axis, toward the bottom edge.
		/// </summary>
		private bool move_down(float movement = -1)
		{
			if (movement == -1)
				movement = delta_move_px;
			if (Input.InputManager.press(player_index, Command.CTRL))
			{

				if (crossair != null && main_window.height + main_window.y - crossair_move * 2 > crossair.y)
				{
					crossair.y = crossair.y + crossair_move;
					if (icon_wheel != null)
						refresh_icon_wheel();
				}
			}
			else
			{
				main_window.Offset_y_t += (int)(movement * main_window.pixelsToTiles);
				main_window.need_refresh = true;
			}

			return true;
		}

		/// <summary>
		/// Same as move_left on the vertical axis, toward the top edge.
		/// </summary>
		private bool move_up(float movement = -1)
		{
			if (movement == -1)
				movement = delta_move_px;
			if (Input.InputManager.press(player_index, Command.CTRL))
			{
				if (crossair != null && main_window.y + crossair_move * 2 < crossair.y)
				{
					crossair.y = crossair.y - crossair_move;
					if (icon_wheel != null)
						refresh_icon_wheel();
				}
			}
			else
			{
				main_window.Offset_y_t -= (int)(movement * main_window.pixelsToTiles);
				main_window.need_refresh = true;
			}
			return true;
		}

		/// <summary>
		/// With Shift held and int_shift_value 3, one press moves three steps: 72 px worth of
		/// panning, or 3*crossair_move for the crosshair, e.g. 54 px without zoom_ui.
		/// </summary>
		private bool move_right()
		{
			if (int_shift_value != 0
				&& Input.InputManager.press(player_index, Command.SHIFT))
			{
				if (Input.InputManager.press(player_index, Command.CTRL))
				{
					if (crossair != null && main_window.width + main_window.x - crossair_move * 2 > crossair.x)
					{
						crossair.x = crossair.x + crossair_move * int_shift_value;
						if (icon_wheel != null)
							refresh_icon_wheel();
					}
				}
				else
				{
					main_window.Offset_x_t += (int)(delta_move_px * int_shift_value * main_window.pixelsToTiles);
					main_window.need_refresh = true;
				}
			}
			else
			{
				if (Input.InputManager.press(player_index, Command.CTRL))
				{
					if (crossair != null && main_window.width + main_window.x - crossair_move * 2 > crossair.x)
					{
						crossair.x = crossair.x + crossair_move;
						if (icon_wheel != null)
							refresh_icon_wheel();
					}
				}
				else
				{
					main_window.Offset_x_t += (int)(delta_move_px * main_window.pixelsToTiles);
					main_window.need_refresh = true;
				}
			}

			return true;
		}

		/// <summary>
		/// Mirror of the parameterless move_right toward the left.
		/// </summary>
		private bool move_left()
		{
			if (int_shift_value != 0
				&& Input.InputManager.press(player_index, Command.SHIFT))
			{
				if (Input.InputManager.press(player_index, Command.CTRL))
				{
					if (crossair != null && main_window.x + crossair_move * 2 < crossair.x)
					{
						crossair.x = crossair.x - crossair_move * int_shift_value;
						if (icon_wheel != null)
							refresh_icon_wheel();
					}
				}
				else
				{
					main_window.Offset_x_t -= (int)(delta_move_px * int_shift_value * main_window.pixelsToTiles);
					main_window.need_refresh = true;
				}
			}
			else
			{
				if (Input.InputManager.press(player_index, Command.CTRL))
				{

					if (crossair != null && main_window.x + crossair_move * 2 < crossair.x)
					{
						crossair.x = crossair.x - crossair_move;
						if (icon_wheel != null)
							refresh_icon_wheel();
					}
				}
				else
				{
					main_window.Offset_x_t -= (int)(delta_move_px * main_window.pixelsToTiles);
					main_window.need_refresh = true;
				}
			}
			return true;
		}
		/// <summary>
		/// Parameterless vertical move toward the bottom, with the same Shift and Ctrl handling.
		/// </summary>
		private bool move_down()
		{
			if (int_shift_value != 0
				&& Input.InputManager.press(player_index, Command.SHIFT))
			{

				if (Input.InputManager.press(player_index, Command.CTRL))
				{
					if (crossair != null && main_window.height + main_window.y - crossair_move * 2 > crossair.y)
					{
						crossair.y = crossair.y + crossair_move * int_shift_value;
						if (icon_wheel != null)
							refresh_icon_wheel();
					}
				}
				else
				{
					main_window.Offset_y_t += (int)(delta_move_px * int_shift_value * main_window.pixelsToTiles);
					main_window.need_refresh = true;
				}
			}
			else
			{

				if (Input.InputManager.press(player_index, Command.CTRL))
				{

					if (crossair != null && main_window.height + main_window.y - crossair_move * 2 > crossair.y)
					{
						crossair.y = crossair.y + crossair_move;
						if (icon_wheel != null)
							refresh_icon_wheel();
					}
				}
				else
				{
					main_window.Offset_y_t += (int)(delta_move_px * main_window.pixelsToTiles);
					main_window.need_refresh = true;
				}
			}

			return true;
		}

		/// <summary>
		/// Parameterless vertical move toward the top, with the same Shift and Ctrl handling.
		/// </summary>
		private bool move_up()
		{
			if (int_shift_value != 0
				&& Input.InputManager.press(player_index, Command.SHIFT))
			{

				if (Input.InputManager.press(player_index, Command.CTRL))
				{
					if (crossair != null && main_window.y + crossair_move * 2 < crossair.y)
					{
						crossair.y = crossair.y - crossair_move * int_shift_value;
						if (icon_wheel != null)
							refresh_icon_wheel();
					}
				}
				else
				{
					main_window.Offset_y_t -= (int)(delta_move_px * int_shift_value * main_window.pixelsToTiles);
					main_window.need_refresh = true;
				}
			}
			else
			{
				if (Input.InputManager.press(player_index, Command.CTRL))
				{
					if (crossair != null && main_window.y + crossair_move * 2 < crossair.y)
					{
						crossair.y = crossair.y - crossair_move;
						if (icon_wheel != null)
							refresh_icon_wheel();
					}
				}
				else
				{
					main_window.Offset_y_t -= (int)(delta_move_px * main_window.pixelsToTiles);
					main_window.need_refresh = true;
				}
			}

			return true;
		}

		/// <summary>
		/// Shift multiplier for the parameterless move methods; 0 turns the Shift boost off.
		/// </summary>
		int int_shift_value = 3;

		/// <summary>
		/// X resets both pan offsets and marks the window centered; with Ctrl held it does nothing,
		/// so Ctrl+X only changes the pin filter.
		/// </summary>
		private bool center_map()
		{
			if (Input.InputManager.press(player_index, Command.CTRL))
				return false;
			Sound.play_ok();
			main_window.Offset_x_t = 0;
			main_window.Offset_y_t = 0;
			main_window.centered = true;
			main_window.need_refresh = true;
			return true;
		}

		/// <summary>
		/// Cycles Zoom upward, wrapping from max_zoom back to 1.
		/// </summary>
		private bool change_zoom()
		{
			if (Input.InputManager.press(player_index, Command.CTRL))
				return false;

			//up
			if (main_window.Zoom >= main_window.max_zoom)
				main_window.Zoom = 1;
			else
				main_window.Zoom += 1;


			Game.GameLogic.temp.map_cartography_zoom = main_window.Zoom;

			main_window.need_refresh = true;
			return true;
		}

		/// <summary>
		/// L zooms one level up, stopping at max_zoom; the level is stored for the next opening.
		/// </summary>
		private bool change_zoom_plus()
		{
			if (Input.InputManager.press(player_index, Command.CTRL))
				return false;
			Sound.play_cursor(player_index);
			//up
			if (main_window.Zoom >= main_window.max_zoom)
				main_window.Zoom = main_window.max_zoom;
			else
				main_window.Zoom += 1;


			Game.GameLogic.temp.map_cartography_zoom = main_window.Zoom;

			main_window.need_refresh = true;
			return true;
		}

		/// <summary>
		/// R zooms one level down, stopping at 1; the level is stored for the next opening.
		/// </summary>
		private bool change_zoom_minus()
		{
			if (Input.InputManager.press(player_index, Command.CTRL))
				return false;
			Sound.play_cursor(player_index);
			//down
			if (main_window.Zoom <= 1)
				main_window.Zoom = 1;
			else
				main_window.Zoom -= 1;


			Game.GameLogic.temp.map_cartography_zoom = main_window.Zoom;

			main_window.need_refresh = true;
			return true;
		}
		#endregion
		#region Close Layer

		/// <summary>
		/// Cancel path from update; closes with no follow-up scene.
		/// </summary>
		bool close_layer(Vector2 vector)
		{
			begin_close(false, null);

			return true;
		}


		bool close_layer_ctrl()
		{
			begin_close(false, null);

			return true;
		}
		/// <summary>
		/// Clears the outside-click flag first. In singleplayer, closing to no other scene
		/// re-enables the clock that start disabled and shows the island name when the player is
		/// inside a map and no quest message is up. Split screen hides the legend and calendar at
		/// once and shows the island name.
		/// </summary>
		public override void begin_close(bool KeepUIHidden, SceneLayer_Base next_scene = null)
		{
			Input.InputManager.clicked_outside_window = false;

			if (next_scene == null
				&& !creative_mode//non ci dovrebbe entrare mai
				&& singleplayer)
			{
				var sm = this.master_scene as Scene.Scene_Map;
				if (sm != null)
				{
					if (sm.clock_spriteset != null)
						sm.clock_spriteset.interaction_enabled = true;

					if (player != null && player.inside_map && !sm.spriteset.is_questmessage_visible())
						sm.show_island_name();
				}
			}
			if (Game.GameLogic.players.Length > 1)
			{
				if (instruction_sprite != null)
					instruction_sprite.visible = false;
				if (calendar_sprite != null)
					calendar_sprite.visible = false;
				var sm = this.master_scene as Scene.Scene_Map;
				if (sm != null && player != null && player.inside_map)
					sm.show_island_name();
			}

			if (small_quest_window != null)
				small_quest_window.close();

			base.begin_close(KeepUIHidden, next_scene);
		}
		#endregion

		/// <summary>
		/// Creative-mode jump: finds the bookmark drawn within 18 px of the clicked point,
		/// transfers there and closes the map. Positions are relative to the contents center; inc
		/// scales tile offsets by 4 - Zoom for Zoom up to 3 (Zoom 1 gives 3) and by 1 above.
		/// </summary>
		bool double_click(Vector2 global_pixel)
		{
			Vector2 final_pixel = global_pixel - main_window.contents_pos;

			List<Bookmark> bava = PELRILOR.Rpg.DataBase.world.make_bookmarks();

			float zoom = (float)main_window.Zoom - 3;
			float inc = 1;
			if (zoom <= 0)
			{
				inc = -zoom + 1;
			}

			float zoomscale = Game.GameLogic.map.outside ? 1f : 0.5f;
			float x = player.x * zoomscale + Game.GameLogic.island.bounds.X + Base.GraphicSettings.map_border;
			float y = player.y * zoomscale + Game.GameLogic.island.bounds.Y + Base.GraphicSettings.map_border;

			foreach (var item in bava)
			{
				// Only bookmarks with a non-negative island id and non-zero event on a
				// non-abstract island of the current island set are tested.
				if (item.island_id >= 0)
				{
					if (item.event_id != 0)
					{
						var island = DataBase.world.islands[item.island_id];
						if (!island.isabstract)
						{
							if (island.island_set == DataBase.island_set)
							{
								float pos_x = (island.bounds.X + Base.GraphicSettings.map_border - x - main_window.Offset_x_t + item.x) * inc;
								int final_x = (int)(pos_x);

								float pos_y = (island.bounds.Y + Base.GraphicSettings.map_border - y - main_window.Offset_y_t + item.y) * inc;
								int final_y = (int)(pos_y);

								var vec = (final_pixel - new Vector2(final_x + main_window.contents.width / 2, final_y + main_window.contents.height / 2));
								if (vec.Length() < 18)
								{
									Game.GameLogic.world.TransferToBookmarkCreative(item);
									close_layer(Vector2.Zero);
									return true;
								}
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Pans opposite to the pointer delta converted to tiles, so the map follows the pointer,
		/// and stores the delta's fractional part in remainder; it returns false in every case.
		/// </summary>
		private bool drag_update(Vector2 screen_position, Vector2 last_position, Base.IScreenElement sprite)
		{
			#region Setting delta position and size
			Vector2 change = screen_position - last_position;
			remainder.X = change.X - (int)change.X;
			remainder.Y = change.Y - (int)change.Y;

			if (change.X != 0 || change.Y != 0)
			{
				main_window.Offset_x_t -= (int)(change.X * main_window.pixelsToTiles);
				main_window.Offset_y_t -= (int)(change.Y * main_window.pixelsToTiles);

				main_window.need_refresh = true;
			}
			#endregion

			return false;
		}
	}
}
