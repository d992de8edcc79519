/*
 * Previews a screen overscan percentage by placing four corner arrows at the edges of a centred
 * rectangle covering that share of the render size. Right raises the value by 1 while it is below
 * 120, and Left lowers it by 1 while 100 minus it is at most 20. The constructor applies 100
 * immediately. Cancel restores the value stored in Game_Options, while confirm stores, applies and
 * saves the new value, then returns.
 */
using PELRILOR.Base;
using PELRILOR.Input;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;

namespace PELRILOR.Scene
{
	public class Scene_Overscan : Scene_MenuBase
	{
		Sprite angle_up_left;
		Sprite angle_up_right;
		Sprite angle_down_left;
		Sprite angle_down_right;
		Sprite hint_sprite;
		/// <summary>
		/// Percentage of the render size the preview rectangle covers; 100 means the full screen.
		/// </summary>
		float overscan_safearea = 100f;

		public Scene_Overscan()
		{
			// Applied in the constructor, so the preview starts from the full screen rather than
			// the saved value.
			Graphics.set_overscan_safearea_perc(overscan_safearea);
		}

		internal override void start()
		{
			base.start();
			viewport.z = 250;

			create_sprites_angle();
			create_sprite_hint();
		}

		void create_sprite_hint()
		{
			int width = 500;
			int height = 170;

			hint_sprite = Sprite.Create();
			// The hint and corner sprites have no viewport and are layered one above the
			// viewport's z instead.
			hint_sprite.viewport = null;
			hint_sprite.x = (GraphicSettings.render_width / 2) - (width / 2);
			hint_sprite.y = (GraphicSettings.render_height / 2) - (height / 2);

			AdvancedBitmap bmp = new AdvancedBitmap(width, height);
			bmp.begin_batch(false);
			bmp.draw_text(new Rect(0, 0, width, 24), Vocab.get("overscan_prompt_1"), 1);
			bmp.draw_text(new Rect(0, 24, width, 24), Vocab.get("overscan_prompt_2"), 1);

			bmp.draw_text_ex(0, 72, "\\I[838] " + Vocab.get("overscan_shrink"), width, 24, 1);
			bmp.draw_text_ex(0, 96, "\\I[839] " + Vocab.get("overscan_enlarge"), width, 24, 1);

			// The cancel and OK labels share the row at y 144, each half the panel width.
			string hint_button_b = GameTextHelper.convert_hotkey(player_index, Command.B);
			string cancel_text = hint_button_b + " " + Vocab.get("Window_Cancel");
			bmp.draw_text_ex(0, 144, cancel_text, width / 2, 24, 1);

			string hint_button_c = GameTextHelper.convert_hotkey(player_index, Command.C);
			cancel_text = hint_button_c + " " + Vocab.get("Window_Ok");
			bmp.draw_text_ex(width / 2, 144, cancel_text, width / 2, 24, 1);
			bmp.end_batch();

			hint_sprite.bitmap = bmp;
			hint_sprite.z = viewport.z + 1;
		}

		void create_sprites_angle()
		{
			angle_up_left = Sprite.Create();
			angle_up_left.viewport = null;
			angle_up_left.bitmap = new AdvancedBitmap(48, 48);
			angle_up_left.bitmap = GraphicCache.system("arrow");
			angle_up_left.z = viewport.z + 1;

			angle_up_right = Sprite.Create();
			angle_up_right.viewport = null;
			angle_up_right.bitmap = new AdvancedBitmap(48, 48);
			angle_up_right.bitmap = GraphicCache.system("arrow");
			// Rotation is set on the sprite rather than drawn into the bitmap.
			angle_up_right.angle = 90;
			angle_up_right.z = viewport.z + 1;


			angle_down_left = Sprite.Create();
			angle_down_left.viewport = null;
			angle_down_left.bitmap = new AdvancedBitmap(48, 48);
			angle_down_left.bitmap = GraphicCache.system("arrow");
			angle_down_left.angle = -90;
			angle_down_left.z = viewport.z + 1;


			angle_down_right = Sprite.Create();
			angle_down_right.viewport = null;
			angle_down_right.bitmap = new AdvancedBitmap(48, 48);
			angle_down_right.bitmap = GraphicCache.system("arrow");
			angle_down_right.angle = 180;
			angle_down_right.z = viewport.z + 1;
			refresh_sprites(overscan_safearea);
		}

		internal override void create_background()
		{
		}

		public override void dispose_background()
		{
		}

		internal override void update()
		{
			if (InputManager.trigger(player_index, Command.B))
			{
				Sound.play_cancel();
				// Reapplying the saved percentage undoes the preview set by the constructor and
				// the arrows.
				Graphics.set_overscan_safearea_perc(Game_Options.overscan_safearea_value);
				SceneManager.@return();
			}
			else if (InputManager.trigger(player_index, Command.C))
			{
				Sound.play_ok();
				Game_Options.overscan_safearea_value = overscan_safearea;
				Graphics.set_overscan_safearea_perc(overscan_safearea);
				GameLogic.applyOptions();
				DataManager.apply_save_options();
				// After applying, the markers are reset to the full render area before the final
				// draw.
				refresh_sprites(100f);
				Graphics.Draw();
				SceneManager.@return();
			}
			else if (InputManager.trigger(player_index, Command.RIGHT))
			{
				if (overscan_safearea < 120f)
					overscan_safearea += 1f;
				refresh_sprites(overscan_safearea);
			}
			else if (InputManager.trigger(player_index, Command.LEFT))
			{
				// At 100 the test is 0 <= 20, so the value drops to 99.
				if (100f - overscan_safearea <= 20f)
					overscan_safearea -= 1f;
				refresh_sprites(overscan_safearea);
			}

			// base.update runs after this scene's own input checks.
			base.update();
		}

		private void refresh_sprites(float overscan)
		{
			// The corners sit at half the margin on each side. With width 1280 at 90, x = 1280 *
			// 10 / 100 / 2 = 64 and the rectangle is 1152 wide, so the right markers sit at 64 +
			// 1152 = 1216. Above 100 the margin is negative, so 110 gives x -64.
			var width = GraphicSettings.render_width * (overscan / 100);
			var height = GraphicSettings.render_height * (overscan / 100);


			angle_up_left.x = (int)(GraphicSettings.render_width * (100f - overscan) / 100f * 1f / 2f);
			angle_up_left.y = (int)(GraphicSettings.render_height * (100f - overscan) / 100f * 1f / 2f);
			angle_up_right.x = angle_up_left.x + (int)width;
			angle_up_right.y = angle_up_left.y;
			angle_down_left.x = angle_up_left.x;
			angle_down_left.y = angle_up_left.y + (int)height;
			angle_down_right.x = angle_up_right.x;
			angle_down_right.y = angle_down_left.y;
		}

		internal override void terminate()
		{
			// A null angle_down_left means the sprites were never created or are already disposed,
			// so disposal is skipped.
			base.terminate();
			//INFO: Test if we are in background or not to prevent a crash
			if (angle_down_left == null)
				return;

			angle_down_left.dispose();
			angle_down_left = null;
			angle_down_right.dispose();
			angle_down_right = null;
			angle_up_left.dispose();
			angle_up_left = null;
			angle_up_right.dispose();
			angle_up_right = null;
			hint_sprite.dispose();
			hint_sprite = null;
			viewport.dispose();
			viewport = null;
		}

		public void command_to_title()
		{
		}

		internal override void return_scene()
		{
			// Input for this player is put to sleep with a count of 5 before the base return runs.
			InputManager.sleep(player_index, 5);
			base.return_scene();
		}
	}
}
