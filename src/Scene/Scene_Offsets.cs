/*
 * Lets the player set pixel offsets from each screen edge for where the HUD bars sit, either by
 * dragging four corner markers or by stepping them with directional input. Time bar, survival and
 * quick bar pictures preview the result. Offsets are read from options on construction, and a
 * negative top value means the graphics defaults apply. The drag and click handlers registered in
 * start only set fields or flags; update acts on those flags and on input triggers, and on confirm
 * it writes, applies and saves the options, then returns. refresh_sprites turns the four offsets
 * into sprite positions, so every path that changes them calls it afterwards.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Input;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework;
using PELRILOR.Rpg;
using PELRILOR.Game;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Scene
{
	//Quite similar to the overscan which is a fullscreen safeguard of the screen
	//The safezone allow the player to choose what area he wants to have the information bars he uses
	public class Scene_Offsets : Scene_MenuBase
	{
		Sprite angle_up_left;
		Sprite angle_up_right;
		Sprite angle_down_left;
		Sprite angle_down_right;
		Sprite hint_sprite;
		Sprite ok_sprite;
		Sprite cancel_sprite;

		//If we have the default offsets, the user can not reset them anymore via the restore button
		bool is_default = false;

		/// <summary>
		/// Each offset is in render pixels from its matching edge; drags and steps clamp top and
		/// bottom to 0..30 and left and right to 0..80.
		/// </summary>
		int offset_bot;
		int offset_top;
		int offset_left;
		int offset_right;

		/// <summary>
		/// dragging becomes true on the first update_drag of a gesture and false in end_drag;
		/// drag_start and drag_start_values (top, left, right, bottom in that order) anchor the
		/// whole gesture.
		/// </summary>
		bool  dragging = false;
		Vector2 drag_start;
		int[] drag_start_values;

		/// <summary>
		/// all_sprites holds every sprite except hint_sprite, so terminate can dispose them in one
		/// loop.
		/// </summary>
		List<Sprite> all_sprites;
		/// <summary>
		/// The click handlers set these flags and update consumes them; only clicked_on_reset is
		/// cleared there, because cancel and OK leave the scene.
		/// </summary>
		bool clicked_on_cancel;
		bool clicked_on_ok;
		Sprite timebar_sprite;
		Sprite survival_sprite;
		Sprite quickbar_sprite;
		bool clicked_on_reset;
		Sprite restore_sprite;

		/// <summary>
		/// A negative stored offset_top marks "no custom offsets", which confirm writes as -1 to
		/// all four fields. In that case the graphics defaults are loaded and is_default is set,
		/// which hides the restore button. Only offset_top is tested.
		/// </summary>
		private void read_offsets_from_config()
		{
			if (GameLogic.options.offset_top < 0)
			{
				is_default = true;
				offset_top = GraphicSettings.safezone_offset_top_px;
				offset_left = GraphicSettings.safezone_offset_left_px;
				offset_right = GraphicSettings.safezone_offset_right_px;
				offset_bot = GraphicSettings.safezone_offset_bottom_px;
			}
			else
			{
				is_default = false;
				offset_top = GameLogic.options.offset_top;
				offset_left = GameLogic.options.offset_left;
				offset_right = GameLogic.options.offset_right;
				offset_bot = GameLogic.options.offset_bot;
			}
		}


		public Scene_Offsets()
		{
			read_offsets_from_config();
		}

		internal override void start()
		{
			// The lock is taken under the same key that terminate releases, so the two strings
			// must match.
			InputManager.add_virtualgamepad_lock("SCENE_LOCK");

			base.start();
			viewport.z = 250;

			create_sprite_hint();
			create_sprites_angle();
		}

		void create_sprite_hint()
		{
			int width = 500;
			// The base height covers two prompt lines starting at y 12. When the shift command has
			// hotkey text, 72 more pixels hold the shrink and enlarge lines at y 72 and 96, so 72
			// becomes 144.
			int height = 48 + 24;
			var shift = GameTextHelper.convert_hotkey(player_index, Command.SHIFT);
			var trans = GameTextHelper.convert_hotkey(player_index, Command.Move);
			if (!string.IsNullOrWhiteSpace(shift))
				height += 24 + 24 + 24;

			hint_sprite = Sprite.Create();
			hint_sprite.viewport = viewport;
			hint_sprite.x = (GraphicSettings.render_width / 2) - (width / 2);
			hint_sprite.y = (GraphicSettings.render_height / 2) - (height / 2);

			AdvancedBitmap bmp = new AdvancedBitmap(width, height);
			// Alpha 128 gives a half-transparent black panel behind the prompt text.
			bmp.clear(new Color(0f, 0f, 0f, 128f));

			bmp.begin_batch(false);
			bmp.draw_text(new Rect(0, 12, width, 24), Vocab.get("options_offsets_prompt_1"), 1);
			bmp.draw_text(new Rect(0, 12 + 24, width, 24), Vocab.get("options_offsets_prompt_2"), 1);

			if (!string.IsNullOrWhiteSpace(shift))
			{
				bmp.draw_text_ex(0, 48 + 24, trans + " + " + Vocab.get("options_offsets_shrink"), width, 24, 1);
				bmp.draw_text_ex(0, 48 + 24 + 24, shift + " + " + trans + " " + Vocab.get("options_offsets_enlarge"), width, 24, 1);
			}
			bmp.end_batch();

			hint_sprite.bitmap = bmp;
			hint_sprite.z = 10;
		}

		void create_sprites_angle()
		{
			all_sprites = new List<Sprite>();

			var arrow = GraphicCache.system("arrow");
			int width = arrow.width;

			angle_up_left = Sprite.Create();
			angle_up_left.bitmap = arrow;
			// Each corner gets its own DragOperation sharing update_drag and end_drag; the sprite
			// passed back tells update_drag which edges to move.
			InputManager.AddHandler(new DragOperation(update_drag, end_drag, angle_up_left), this);
			all_sprites.Add(angle_up_left);


			angle_up_right = Sprite.Create();
			angle_up_right.bitmap = new AdvancedBitmap(width, width);
			// The arrow is drawn rotated 90 degrees about the canvas centre, and ox equal to width
			// puts the sprite's right edge on its x, so the marker hugs the top-right corner.
			angle_up_right.bitmap.blt(width / 2, width / 2, arrow, arrow.rect, 255, 1, Vector2.One * width / 2, 90);
			angle_up_right.ox = width;
			angle_up_right.oy = 0;
			InputManager.AddHandler(new DragOperation(update_drag, end_drag, angle_up_right), this);
			all_sprites.Add(angle_up_right);


			angle_down_left = Sprite.Create();
			angle_down_left.bitmap = new AdvancedBitmap(width, width);
			// Rotated -90 with oy equal to width, so the bottom edge sits on y for the bottom-left
			// corner.
			angle_down_left.bitmap.blt(width / 2, width / 2, arrow, arrow.rect, 255, 1, Vector2.One * width / 2, -90);
			angle_down_left.ox = 0;
			angle_down_left.oy = width;
			InputManager.AddHandler(new DragOperation(update_drag, end_drag, angle_down_left), this);
			all_sprites.Add(angle_down_left);


			angle_down_right = Sprite.Create();
			angle_down_right.viewport = viewport;
			angle_down_right.bitmap = new AdvancedBitmap(width, width);
			// Rotated 180 with both origins at width, so the marker's bottom-right corner lands on
			// its x, y.
			angle_down_right.bitmap.blt(width / 2, width / 2, arrow, arrow.rect, 255, 1, Vector2.One * width / 2, 180);
			angle_down_right.ox = width;
			angle_down_right.oy = width;
			InputManager.AddHandler(new DragOperation(update_drag, end_drag, angle_down_right), this);
			all_sprites.Add(angle_down_right);


			int button_width = 148;
			int button_height = 48;
			int corner_width = 32;
			Rect cursor_rect = new Rect(0, 0, 32, 32);
			// One panel colour and one border graphic are reused for the OK, cancel and restore
			// buttons, each 148 by 48.
			Microsoft.Xna.Framework.Color panel_color = (Microsoft.Xna.Framework.Color)Bitmap.ui_color(4, "gui_window_game");

			var panel_color_2 = new Color(panel_color);
			var panel_bmp = GraphicCache.system("gui_panel_game");

			ok_sprite = Sprite.Create();
			ok_sprite.bitmap = new AdvancedBitmap(button_width, button_height);
			ok_sprite.bitmap.fill_rect(ok_sprite.bitmap.rect, (Microsoft.Xna.Framework.Color)panel_color_2);
			ok_sprite.bitmap.draw_with_border(corner_width, cursor_rect, panel_color_2, ok_sprite.bitmap.rect, panel_bmp);
			string hint_ok = GameTextHelper.convert_hotkey(player_index, Command.C);
			string ok_text = Vocab.get("Window_Ok");
			// The hotkey text is prefixed only when the current input scheme yields one; otherwise
			// the label is the bare word.
			if (!string.IsNullOrWhiteSpace(hint_ok))
				ok_text = hint_ok + " " + ok_text;
			((AdvancedBitmap)ok_sprite.bitmap).draw_text_ex(0, 0, ok_text, ok_sprite.width, ok_sprite.height, 1);
			all_sprites.Add(ok_sprite);
			InputManager.AddHandler(new PELRILOR.Input.ClickOperation(ok_clicked, ok_sprite), this);

			cancel_sprite = Sprite.Create();
			cancel_sprite.bitmap = new AdvancedBitmap(button_width, button_height);
			cancel_sprite.bitmap.fill_rect(cancel_sprite.bitmap.rect, (Microsoft.Xna.Framework.Color)panel_color_2);
			cancel_sprite.bitmap.draw_with_border(corner_width, cursor_rect, panel_color_2, cancel_sprite.bitmap.rect, panel_bmp);
			string hint_cancel = GameTextHelper.convert_hotkey(player_index, Command.B);
			string cancel_text = Vocab.get("Window_Cancel");
			if (!string.IsNullOrWhiteSpace(hint_cancel))
				cancel_text = hint_cancel + " " + cancel_text;
			((AdvancedBitmap)cancel_sprite.bitmap).draw_text_ex(0, 0, cancel_text, cancel_sprite.width, cancel_sprite.height, 1);
			all_sprites.Add(cancel_sprite);
			InputManager.AddHandler(new PELRILOR.Input.ClickOperation(cancel_clicked, cancel_sprite), this);

			restore_sprite = Sprite.Create();
			restore_sprite.bitmap = new AdvancedBitmap(button_width, button_height);
			restore_sprite.bitmap.fill_rect(restore_sprite.bitmap.rect, (Microsoft.Xna.Framework.Color)panel_color_2);
			restore_sprite.bitmap.draw_with_border(corner_width, cursor_rect, panel_color_2, restore_sprite.bitmap.rect, panel_bmp);
			string hint_restore = GameTextHelper.convert_hotkey(player_index, Command.X);
			// The restore label comes from the database command terms rather than Vocab.
			string rest_text = (string)DataBase.system.terms.commands["options_restore"].name;
			if (!string.IsNullOrWhiteSpace(hint_restore))
				rest_text = hint_restore + " " + rest_text;
			((AdvancedBitmap)restore_sprite.bitmap).draw_text_ex(0, 0, rest_text, restore_sprite.width, restore_sprite.height, 1);
			all_sprites.Add(restore_sprite);
			InputManager.AddHandler(new PELRILOR.Input.ClickOperation(restore_clicked, restore_sprite), this);

			timebar_sprite = Sprite.Create();
			timebar_sprite.bitmap = GraphicCache.picture("Offsets/Timebar");
			timebar_sprite.ox = 0;
			timebar_sprite.oy = 0;
			all_sprites.Add(timebar_sprite);

			survival_sprite = Sprite.Create();
			survival_sprite.bitmap = GraphicCache.picture("Offsets/Survival");
			survival_sprite.ox = 0;
			survival_sprite.oy = 0;
			all_sprites.Add(survival_sprite);

			quickbar_sprite = Sprite.Create();
			quickbar_sprite.bitmap = GraphicCache.picture("Offsets/Quickbar");
			// ox equal to its width makes the quick bar's right edge line up with the right offset
			// in refresh_sprites.
			quickbar_sprite.ox = quickbar_sprite.width;
			all_sprites.Add(quickbar_sprite);


			// All sprites join the scene viewport at z 10, then the three HUD previews drop to z 5
			// so the markers and buttons draw over them.
			foreach (var spr in all_sprites)
			{
				spr.viewport = viewport;
				spr.z = 10;
			}

			timebar_sprite.z = 5;
			survival_sprite.z = 5;
			quickbar_sprite.z = 5;

			refresh_sprites();
		}

		/// <summary>
		/// Ending the gesture makes the next update_drag capture a new start point and new start
		/// values.
		/// </summary>
		private bool end_drag(Vector2 current, IScreenElement sprite)
		{
			dragging = false;
			return true;
		}

		private bool update_drag(Vector2 current, Vector2 last, IScreenElement sprite)
		{
			// The first callback of a gesture records the pointer and all four offsets; later
			// callbacks measure from there, so offsets follow total movement rather than per-frame
			// steps.
			if (!dragging)
			{
				dragging = true;
				drag_start = current;
				drag_start_values = new int[] { offset_top, offset_left, offset_right, offset_bot };
			}

			Vector2 diff = current - drag_start;
			// Movement of one pixel or more on either axis marks the offsets as custom, which
			// shows the restore button.
			if (Math.Abs(diff.X) >= 1)
				is_default = false;
			if (Math.Abs(diff.Y) >= 1)
				is_default = false;

			// Top and left grow as the pointer moves down and right; bottom and right grow as it
			// moves up and left, hence the subtraction. If right starts at 20 and the pointer
			// moves 15 px right, right becomes 20 - 15 = 5; moving 100 px left gives 120, which
			// clamps to 80.
			if (sprite == angle_up_left)
			{
				offset_top = Mathf.Clamp(drag_start_values[0] + (int)diff.Y, 0, 30);
				offset_left = Mathf.Clamp(drag_start_values[1] + (int)diff.X, 0, 80);
			}
			if (sprite == angle_down_left)
			{
				offset_bot = Mathf.Clamp(drag_start_values[3] - (int)diff.Y, 0, 30);
				offset_left = Mathf.Clamp(drag_start_values[1] + (int)diff.X, 0, 80);
			}
			if (sprite == angle_down_right)
			{
				offset_bot = Mathf.Clamp(drag_start_values[3] - (int)diff.Y, 0, 30);
				offset_right = Mathf.Clamp(drag_start_values[2] - (int)diff.X, 0, 80);
			}
			if (sprite == angle_up_right)
			{
				offset_top = Mathf.Clamp(drag_start_values[0] + (int)diff.Y, 0, 30);
				offset_right = Mathf.Clamp(drag_start_values[2] - (int)diff.X, 0, 80);
			}

			refresh_sprites();

			return true;
		}

		void refresh_sprites()
		{
			// Left and top offsets are measured from 0, while right and bottom are subtracted from
			// the render size: with width 1280 and right 20, the right markers sit at x 1260.
			angle_up_left.x = offset_left;
			angle_up_left.y = offset_top;
			angle_up_right.x = GraphicSettings.render_width - offset_right;
			angle_up_right.y = offset_top;
			angle_down_left.x = offset_left;
			angle_down_left.y = GraphicSettings.render_height - offset_bot;
			angle_down_right.x = GraphicSettings.render_width - offset_right;
			angle_down_right.y = GraphicSettings.render_height - offset_bot;
			// Buttons sit 24 px below the hint panel, OK aligned to its left edge and cancel to
			// its right edge.
			ok_sprite.x = hint_sprite.x;
			ok_sprite.y = hint_sprite.bottom + 24;
			cancel_sprite.x = hint_sprite.right - cancel_sprite.width;
			cancel_sprite.y = ok_sprite.y;
			// Restore is hidden while the defaults are in use, and it is centred in the gap
			// between OK's right edge and cancel's left edge.
			restore_sprite.visible = !is_default;
			restore_sprite.x = (cancel_sprite.left + ok_sprite.right - restore_sprite.width) / 2;
			restore_sprite.y = ok_sprite.y;


			timebar_sprite.x = offset_left;
			// Centres the time bar vertically in the band between the top and bottom offsets. With
			// height 720, top 30 and bottom 10, the band centre is (720 - 40) / 2 + 30 = 370, from
			// which half the bar height is subtracted.
			timebar_sprite.y = (GraphicSettings.render_height - offset_top - offset_bot) / 2 + offset_top - timebar_sprite.height / 2;

			// The survival preview starts where the time bar ends and sits along the top offset.
			survival_sprite.x = timebar_sprite.right;
			survival_sprite.y = offset_top;

			quickbar_sprite.x = GraphicSettings.render_width - offset_right;
			quickbar_sprite.y = offset_top;
		}

		internal override void create_background()
		{
			background_sprite = new Sprite();
			background_sprite.bitmap = GraphicCache.picture("beach");
			// The zoom scales the picture to exactly the render height while keeping its aspect
			// ratio.
			background_sprite.zoom_x = background_sprite.zoom_y = (float)GraphicSettings.render_height / (float)background_sprite.bitmap.height;
			background_sprite.color.set(255f, 255f, 255f, 255f);
			background_sprite.center();
		}

		public override void dispose_background()
		{
			background_sprite.dispose();
		}

		bool cancel_clicked(Vector2 arg)
		{
			clicked_on_cancel = true;
			return true;
		}

		bool restore_clicked(Vector2 arg)
		{
			// A click on the hidden restore button returns false and sets nothing.
			if (restore_sprite.visible)
			{
				clicked_on_reset = true;
				return true;
			}

			return false;
		}

		bool ok_clicked(Vector2 arg)
		{
			clicked_on_ok = true;
			return true;
		}

		internal override void update()
		{
			// base.update runs first, so the handlers may already have set the click flags tested
			// below.
			base.update();

			// Only the first matching branch runs per frame, in the order cancel, confirm,
			// restore, arrows; cancel wins over confirm if both are pending.
			if (InputManager.trigger(player_index, Command.B) || clicked_on_cancel)
			{
				Sound.play_cancel();
				SceneManager.@return();
				return;
			}
			else if(InputManager.trigger(player_index, Command.C) || clicked_on_ok)
			{
				Sound.play_ok();

				// When defaults are kept, the screen-space default safezone is applied if one
				// exists, and all four stored offsets become -1 so the next
				// read_offsets_from_config falls back to the defaults again.
				if (is_default)
				{
					//Apply the default offsets at runtime
					var default_offsets = GraphicSettings.defaultSafezoneScreenSpace;
					if (default_offsets != null)
						GraphicSettings.set_offsets_pt_screen(default_offsets[0], default_offsets[1], default_offsets[2], default_offsets[3]);

					GameLogic.options.offset_left = -1;
					GameLogic.options.offset_right = -1;
					GameLogic.options.offset_bot = -1;
					GameLogic.options.offset_top = -1;
				}
				else
				{
					//Apply the changed offsets at runtime
					GameLogic.options.offset_left = offset_left;
					GameLogic.options.offset_right = offset_right;
					GameLogic.options.offset_bot = offset_bot;
					GameLogic.options.offset_top = offset_top;
					// The argument order here is bottom, left, right, top.
					GraphicSettings.set_offsets_px_render(offset_bot, offset_left, offset_right, offset_top);
				}

				// After applying and saving, the scene draws once and rebuilds the touch
				// rectangles and pause button so they reflect the new safezone before returning.
				GameLogic.applyOptions();
				DataManager.apply_save_options();
				refresh_sprites();

				Graphics.Draw();
				InputManager.CreateTouchRectanglesAndPauseButton();


				SceneManager.@return();
				return;
			}
			else if(InputManager.trigger(player_index, Command.X) || clicked_on_reset)
			{
				clicked_on_reset = false;

				Sound.play_ok();
				// The stored options are kept, set to -1 so read_offsets_from_config loads the
				// defaults and sets is_default, then put back; the defaults are persisted only if
				// the player then confirms.
				int[] kept_offsets = { GameLogic.options.offset_top, GameLogic.options.offset_left, GameLogic.options.offset_right, GameLogic.options.offset_bot };
				GameLogic.options.offset_top = -1;
				GameLogic.options.offset_left = -1;
				GameLogic.options.offset_right = -1;
				GameLogic.options.offset_bot = -1;
				read_offsets_from_config();
				GameLogic.options.offset_top = kept_offsets[0];
				GameLogic.options.offset_left = kept_offsets[1];
				GameLogic.options.offset_right = kept_offsets[2];
				GameLogic.options.offset_bot = kept_offsets[3];
				refresh_sprites();
				return;
			}
			else if(InputManager.trigger(player_index, Command.UP))
			{
				// Up and Down change the top and bottom offsets, Right and Left the right and left
				// ones, one step per trigger.
				offset_top = change_offset_v(offset_top);
				refresh_sprites();
				return;
			}
			else if(InputManager.trigger(player_index, Command.DOWN))
			{
				offset_bot = change_offset_v(offset_bot);
				refresh_sprites();
				return;
			}
			else if(InputManager.trigger(player_index, Command.RIGHT))
			{
				offset_right = change_offset_h(offset_right);
				refresh_sprites();
				return;
			}
			else if(InputManager.trigger(player_index, Command.LEFT))
			{
				offset_left = change_offset_h(offset_left);
				refresh_sprites();
				return;
			}
		}

		/// <summary>
		/// Steps a horizontal offset by 10 px, up by default and down while SHIFT is held, clamped
		/// to 0..80: 75 goes to 80, and 5 with SHIFT goes to 0. Any step clears is_default.
		/// </summary>
		int change_offset_h(int offset)
		{
			is_default = false;
			if (InputManager.press(player_index, Command.SHIFT))
				return Mathf.Clamp(offset - 10, 0, 80);
			else
				return Mathf.Clamp(offset + 10, 0, 80);
		}

		/// <summary>
		/// Works like change_offset_h for top and bottom but clamps to 0..30, so 25 becomes 30.
		/// </summary>
		int change_offset_v(int offset)
		{
			is_default = false;
			if (InputManager.press(player_index, Command.SHIFT))
				return Mathf.Clamp(offset - 10, 0, 30);
			else
				return Mathf.Clamp(offset + 10, 0, 30);
		}

		internal override void terminate()
		{
			// Handlers registered against this scene are detached before the sprites they
			// reference are disposed.
			InputManager.DetachAllHandlersFrom(this, player_index);
			InputManager.remove_virtualgamepad_lock("SCENE_LOCK");
			base.terminate();
			//INFO: Test if we are in background or not to prevent a crash
			if (angle_down_left == null)
				return;

			foreach (var v in all_sprites)
				v.dispose();
			all_sprites.Clear();

			hint_sprite.dispose();
			hint_sprite = null;
			viewport.dispose();
			viewport = null;
		}

		internal override void return_scene()
		{
			// Input for this player is put to sleep with a count of 5 before the base return runs.
			InputManager.sleep(player_index, 5);
			base.return_scene();
		}
	}
}
