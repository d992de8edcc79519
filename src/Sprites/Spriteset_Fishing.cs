/*
 * Draws the fishing minigame for up to MultiplayerSettings.maxPlayers players: a spinning "start
 * fishing" badge that zooms in over the player, fishing-line character sprites on the tilemap, and
 * per-player bar widgets (colored bar, moving cursor, prompt and timer text, star row, caught item
 * icon, result label). Per-player sprites sit in parallel arrays indexed by player index.
 * create_or_refresh_bar has to run before positioning, cursor moves, star changes, timer text,
 * item or result creation, because those read sprites_bar and its siblings without null checks.
 * update drives the badge, characters, results, prizes and particles each frame, but not
 * update_bars, which the owner calls on its own. dispose_cursor tears down one player's widgets
 * and dispose tears down everything.
 */
using System;
using System.Collections.Generic;
using PELRILOR.Base;
using PELRILOR.Drawing;
using Microsoft.Xna.Framework;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Input;

using PELRILOR.SpriteSet;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Sprites
{
	public class Spriteset_Fishing : SpriteSet_Base{
		/// <summary>
		/// Player whose map position anchors the start badge at construction; the methods with
		/// their own player_index parameter shadow this field.
		/// </summary>
		public 	int player_index;
		/// <summary>
		/// Pixel margin around the white bar, so the bar bitmap is 200+16 by 12+16, that is 216×28.
		/// </summary>
		const int border = 8;
		const int width_white_bar = 200;
		const int height_white_bar = 12;

		/// <summary>
		/// Yields character sprites first, then each player's cursor, bar, item, lower text and
		/// star row, skipping empty slots; result labels, the start badge and the particle sprite
		/// are not yielded.
		/// </summary>
		public override IEnumerable<Sprite> sprites { get {
			foreach(Sprite_Character sp in sprite_characters) yield return sp;
			if (sprites_moving_cursor != null) foreach (Sprite sp in sprites_moving_cursor) if (sp != null) yield return sp;
			if (sprites_bar != null) foreach (Sprite sp in sprites_bar) if (sp != null) yield return sp;
			if (sprites_item != null) foreach (Sprite sp in sprites_item) if (sp != null) yield return sp;
			if (sprites_text_down != null) foreach (Sprite sp in sprites_text_down ) if (sp != null) yield return sp;
			if (sprites_text_up != null) foreach (Sprite sp in sprites_text_up) if (sp != null) yield return sp;
		} }

		public Sprite[] sprites_bar = new Sprite[MultiplayerSettings.maxPlayers];
		public Sprite[] sprites_moving_cursor = new Sprite[MultiplayerSettings.maxPlayers];
		public Sprite[] sprites_text_down = new Sprite[MultiplayerSettings.maxPlayers];
		public Sprite[] sprites_text_up = new Sprite[MultiplayerSettings.maxPlayers];
		public Sprite[] sprites_item = new Sprite[MultiplayerSettings.maxPlayers];
		public Sprite[] sprites_result = new Sprite[MultiplayerSettings.maxPlayers];
		public Sprite[] sprites_hold;
		public Sprite[] sprites_to_exit;
		public SpriteSet_CircularGauge[] spritesets_gauge;

		/// <summary>
		/// Start badge state: start_anim is the zoom phase, start_fish_pause the hold countdown,
		/// start_end_anim the fade phase, and b_c_x/b_c_y the badge center in tile units.
		/// </summary>
		Sprite start_fish_sprite;
		Action start_fish_callback;
		public bool start_anim = false;
		bool start_end_anim;
		int start_fish_pause;
		float b_c_x, b_c_y;

		List<Game_FishingInfo> fishingInfos;

		List<Sprite_Character> sprite_characters;

		Viewport tilemap_viewport;

		int num_stars;

		Game_ParticleGenerator particle_gen;
		Sprite_ParticleGenerator particle_effect;

		/// <summary>
		/// Builds the badge from the current position of GameLogic.players[player_index], then one
		/// sprite per fishing-line character.
		/// </summary>
		public Spriteset_Fishing(int player_index,Viewport viewport,Viewport tilemap_viewport,List<Game_FishingInfo> fishingInfos, int num_stars){
			this.player_index = player_index;
			this.num_stars = num_stars;

			sprite_characters = new List<Sprite_Character>();

			this.viewport = viewport;
			this.tilemap_viewport = tilemap_viewport;
			this.fishingInfos = fishingInfos;
			create_fishstart(GameLogic.players[player_index].x, GameLogic.players[player_index].y, GameLogic.players[player_index].z);

			create_characters();

			this.num_stars = num_stars;
		}

		/// <summary>
		/// Disposes any existing character sprites and rebuilds one per fishing-line character
		/// across every fishing info, drawn 5 above the tilemap viewport's z.
		/// </summary>
		void create_characters(){

			if (sprite_characters != null) foreach(Sprite_Character ch in sprite_characters) ch.dispose();
			sprite_characters = new List<Sprite_Character>();


			foreach(Game_FishingInfo f in fishingInfos) {
				foreach(Game_Character c in f.fishingline_characters){
				Sprite_Character sp = Sprite_Character.Create(tilemap_viewport, c);
				sp.z = tilemap_viewport.z + 5;
				sprite_characters.Add(sp);
				}
			}
		}
		
		public void create_fishstart(float fish_center_x, float fish_center_y, int fish_center_z)
		{
			// Adding 0.5 centers on the tile; height z lifts the point by z*tileDepth/32 tiles, so
			// z=32 raises it by exactly tileDepth.
			b_c_x = fish_center_x + 0.5f;
			b_c_y = fish_center_y - (fish_center_z * GraphicSettings.tileDepth / 32f);

			start_fish_sprite = Sprite.Create();
			start_fish_sprite.bitmap = GraphicCache.system("start_fishing",true);
			start_fish_sprite.visible = true;
			// Starts at zoom 0 so it grows in; with no viewport it draws in screen space, and
			// update_fishstart maps its position through the tilemap transform.
			start_fish_sprite.zoom_x = start_fish_sprite.zoom_y = 0;
			start_fish_sprite.z = 100;
			start_fish_sprite.viewport = null;
			// The badge stays idle and invisible at zoom 0 until start_fish_animation sets
			// start_anim.
			start_anim = false;
		}
		public void update_fishstart()
		{
			// Zoom phase: +0.0111111 per update reaches 1 after about 90 updates, while the angle
			// rises 20 per update and stops at 1080 after 54, so three turns end before the zoom
			// does.
			if (start_anim)
			{
				// Centering the origin makes zoom and rotation pivot around the middle of the
				// image.
				start_fish_sprite.ox = start_fish_sprite.bitmap.width / 2;
				start_fish_sprite.oy = start_fish_sprite.bitmap.height / 2;
				start_fish_sprite.zoom_x = Math.Min(start_fish_sprite.zoom_x + 0.0111111f, 1.0f);
				start_fish_sprite.zoom_y = Math.Min(start_fish_sprite.zoom_y + 0.0111111f, 1.0f);
				if (start_fish_sprite.zoom_x >= 1)
				{
					// Full size reached: switch to a 30-update hold before fading.
					start_anim = false;
					start_fish_pause = 30;
				}

				if(start_fish_sprite.angle < 1080)
					start_fish_sprite.angle += 20;

				// Tile units to pixels, then through the tilemap's draw transform so the badge
				// follows the camera.
				start_fish_sprite.x = (int)(b_c_x * GraphicSettings.tileSize * 1);
				start_fish_sprite.y = (int)(b_c_y * GraphicSettings.tileSize * 1);

				var pos = Vector2.Transform(new Vector2(start_fish_sprite.x, start_fish_sprite.y), tilemap_viewport.draw_transform);
				start_fish_sprite.x = (int)pos.X;
				start_fish_sprite.y = (int)pos.Y;
				start_fish_sprite.update();
				return;
			}

			// Hold phase; when the countdown hits zero, end_fish_animation starts the fade.
			if (start_fish_pause > 0)
			{
				start_fish_pause--;
				if (start_fish_pause == 0) end_fish_animation();
				return;
			}

			if (start_end_anim)
			{
				// Fades 10 per update, so from 255 it takes 26 updates; at zero the badge is
				// disposed and the stored callback runs.
				start_fish_sprite.opacity = Math.Max(start_fish_sprite.opacity - 10, 0);

				if (start_fish_sprite.opacity == 0)
				{
					start_anim = false;
					start_end_anim = false;
					dispose_fishstart();
					if(start_fish_callback != null) start_fish_callback();
				}
			}
		}

		/// <summary>
		/// The callback is added with +=, so repeated calls stack handlers and all of them run when
		/// the fade ends.
		/// </summary>
		public void start_fish_animation(Action callback)
		{
			Sound.play_SE("Audio/SE/Dive", 80, 100);
			start_fish_callback += callback;
			start_anim = true;
			start_end_anim = false;
		}
		/// <summary>
		/// Called during the zoom it jumps straight to the fade; during the hold, update_fishstart
		/// checks the countdown first, so the hold still finishes.
		/// </summary>
		public void end_fish_animation()
		{
			start_anim = false;
			start_end_anim = true;
		}
		/// <summary>
		/// Nulls the sprite after disposing, so further calls only reset the flags.
		/// </summary>
		public void dispose_fishstart()
		{
			start_anim = false;
			start_end_anim = false;
			if (start_fish_sprite != null) 
			{
				start_fish_sprite.dispose();
				start_fish_sprite = null;
			}
		}

		/// <summary>
		/// Area values are fractions of the bar scaled by 200 px: start_yellow 0.3 and dim_yellow
		/// 0.4 give a yellow strip at x=8+1+60=69, 78 px wide. Widgets are built once; the colored
		/// strips are repainted on every call, and all four widgets end up visible.
		/// </summary>
		public void create_or_refresh_bar(int player_index, float dim_green_area, float dim_yellow_area, float start_green_area, float start_yellow_area)
		{
			int yellow_x = (int)(start_yellow_area * 200);
			int green_x = (int)(start_green_area * 200);

			int yellow_x_end = (int)(dim_yellow_area * 200);
			int green_x_end = (int)(dim_green_area * 200);

			if (sprites_bar[player_index] == null)
			{
				sprites_bar[player_index] = Sprite.Create();
				sprites_bar[player_index].viewport = this.viewport;
				sprites_bar[player_index].visible = true;
				sprites_bar[player_index].bitmap = new PELRILOR.Game.AdvancedBitmap(width_white_bar + border * 2, height_white_bar + border * 2);
				var bmp = sprites_bar[player_index].bitmap;
				string set = "gui_window_game";
				// With several players the window frame is tinted by player index; a single player
				// gets the untinted frame (-1).
				if (GameLogic.players.Length > 1)
				{
					GraphicsWindowHelpers.window_back(bmp, bmp.width, bmp.height, set, player_index, GraphicSettings.ui_recolor, Bitmap.ui_color(3, set), GraphicSettings.ui_background);
				}
				else GraphicsWindowHelpers.window_back(bmp, bmp.width, bmp.height, set, -1, GraphicSettings.ui_recolor, Bitmap.ui_color(3, set), GraphicSettings.ui_background);
			}

			// Layer order matters: white 200×12 outline, light-blue 198×10 inside it, then yellow,
			// then green painted over the yellow.
			sprites_bar[player_index].bitmap.fill_rect(new Rect(border, border, width_white_bar, height_white_bar), new Color(255, 255, 255, 255));
			sprites_bar[player_index].bitmap.fill_rect(new Rect(border + 1, border + 1, width_white_bar - 2, 10), new Color(134, 232, 255, 255));
			sprites_bar[player_index].bitmap.fill_rect(new Rect(border + 1 + yellow_x, border + 1, yellow_x_end - 2, 10), new Color(255, 196, 0, 255));
			sprites_bar[player_index].bitmap.fill_rect(new Rect(border + 1 + green_x, border + 1, green_x_end - 2, 10), new Color(55, 210, 0, 255));


			if (sprites_moving_cursor[player_index] == null)
			{
				sprites_moving_cursor[player_index] = Sprite.Create();
				sprites_moving_cursor[player_index].viewport = this.viewport;
				sprites_moving_cursor[player_index].visible = true;
				sprites_moving_cursor[player_index].bitmap = GraphicCache.system("fish_cursor");
				// Origin at half width, so the cursor's x marks its center.
				sprites_moving_cursor[player_index].ox = sprites_moving_cursor[player_index].bitmap.width / 2;
			}

			// Lower text: the "fishing_press_" prompt with this player's hotkey for Command.C,
			// escape codes converted for that player, plus icon 1117 at the left.
			if (sprites_text_down[player_index] == null)
			{
				sprites_text_down[player_index] = Sprite.Create();
				sprites_text_down[player_index].viewport = this.viewport;
				sprites_text_down[player_index].visible = true;

				var bmp = new AdvancedBitmap(width_white_bar + border * 2, height_white_bar * 2);
				string hotkey = GameTextHelper.convert_hotkey(player_index, Command.C);
				string cmd_text = "\\}" + string.Format(Vocab.get("fishing_press_"), "\\{" + hotkey);
				string converted_text = CompiledRegexGame.convert_escape_characters_game(cmd_text, player_index);
				bmp.begin_batch();
				bmp.draw_text_ex(0, 0, converted_text, bmp.width, bmp.height, (int)DrawTextStyle.Outline);
				bmp.font.size = height_white_bar * 2;
				bmp.draw_icon(1117, 0, 0);
				bmp.end_batch();
				sprites_text_down[player_index].bitmap = bmp;
			}

			if (sprites_text_up[player_index] == null)
			{
				sprites_text_up[player_index] = Sprite.Create();
				sprites_text_up[player_index].viewport = this.viewport;
				sprites_text_up[player_index].visible = true;

				// Star row: num_stars copies of icon 1305, right-aligned, 24 px each; star i sits
				// at x=200-24i-24, so 176, 152, and so on.
				var bmp = new AdvancedBitmap(width_white_bar, 24);
				for (int i = 0; i < num_stars; i++)
				{
					bmp.draw_icon(1305, width_white_bar - i * 24 - 24, 0);
				}
				sprites_text_up[player_index].bitmap = bmp;
			}

			change_visibility_moving_cursor(true, player_index);
		}

		/// <summary>
		/// Clears a 45×24 area at x=22 and draws the timer with two decimals (3.5 becomes "3.50")
		/// at x=12, a quarter of the sprite width wide (216/4=54).
		/// </summary>
		public void modify_text_timer(int player_index, float timer)
		{
			sprites_text_down[player_index].bitmap.clear_rect(new Rect(22, 0, 45, 24));
			sprites_text_down[player_index].bitmap.draw_text(height_white_bar, 0, sprites_text_down[player_index].width / 4, height_white_bar * 2, timer.ToString("0.00"), (int)(DrawTextStyle.Outline));
		}

		/// <summary>
		/// Only one particle effect exists at a time; the previous one is disposed first. id
		/// indexes DataBase.particle_generators, and the effect sits one z above the player's star
		/// row.
		/// </summary>
		public void play_particle_effect(Point point, int id, int player_index)
		{
			if (particle_effect != null) {
				particle_gen.dispose();
				particle_effect.dispose(false);
			}
			particle_gen = new Game_ParticleGenerator(DataBase.particle_generators[id], 
			point.X, point.Y, sprites_text_up[player_index].z + 1);
			particle_gen.window_mode = true;
			particle_effect = new Sprite_ParticleGenerator(particle_gen, viewport);
		}

		/// <summary>
		/// step picks the star slot with the same formula as the star row; green uses icon 1307 and
		/// particle 336, otherwise 1306 and 335. The burst appears 4 px left of the cursor and
		/// border px above it.
		/// </summary>
		public void modify_state_stars(int player_index, int step, bool green)
		{
			int x = width_white_bar - step * 24 - 24;
			int icon = green? 1307 : 1306;
			int particle = green? 336 : 335;

			Point p = new Point(sprites_moving_cursor[player_index].x - 24 + 20, sprites_moving_cursor[player_index].y - border);

			sprites_text_up[player_index].bitmap.clear_rect(new Rect(x, 0, 24, 24));
			play_particle_effect(p, particle, player_index);
			(sprites_text_up[player_index].bitmap as AdvancedBitmap).draw_icon( icon, x, 0);
		}

		/// <summary>
		/// Restores the full row of icon 1305 stars; does nothing if this player has no widgets.
		/// </summary>
		public void clean_state_stars(int player_index)
		{
			if (sprites_text_up[player_index] == null) return;
			sprites_text_up[player_index].bitmap.clear();
			for (int i = 0; i < num_stars; i++)
			{
				(sprites_text_up[player_index].bitmap as AdvancedBitmap).draw_icon(1305, width_white_bar - i * 24 - 24, 0);
			}
		}

		/// <summary>
		/// Centers the bar horizontally on the vehicle's original event and puts it 160 px above
		/// it, then lays out the text below, the stars above and the cursor at the left end.
		/// </summary>
		public void change_pos_cursor(Game_Player player)
		{
			var vehicle = player.vehicle;
			float x = vehicle.original_event.screen_pos.X;
			float y = vehicle.original_event.screen_pos.Y;
			sprites_bar[player.player_index].x = (int)x - (sprites_bar[player.player_index].width / 2);
			sprites_bar[player.player_index].y = (int)y - 160;

			sprites_text_down[player.player_index].x = sprites_bar[player.player_index].x;
			sprites_text_down[player.player_index].y = sprites_bar[player.player_index].bottom;
			sprites_text_up[player.player_index].x = sprites_bar[player.player_index].right - sprites_text_up[player.player_index].width;
			// The bar is 28 px tall, so the star row starts 23 px above the bar's top.
			sprites_text_up[player.player_index].y = sprites_bar[player.player_index].y - sprites_bar[player.player_index].height + 5;

			move_cursor(player.player_index, 0);

			// 14 up plus border 8 down puts the cursor 6 px above the bar's top.
			sprites_moving_cursor[player.player_index].y = sprites_bar[player.player_index].y - 14 + border;
		}


		/// <summary>
		/// Same layout as the other overload, but anchored at an explicit top-left with the bar 5
		/// px lower.
		/// </summary>
		public void change_pos_cursor(Vector2 pos, int player_index, char dir)
		{
			sprites_bar[player_index].x = (int)(pos.X);
			sprites_bar[player_index].y = (int)(pos.Y) + 5;

			sprites_text_down[player_index].x = sprites_bar[player_index].x;
			sprites_text_down[player_index].y = sprites_bar[player_index].bottom;
			sprites_text_up[player_index].x = sprites_bar[player_index].right - sprites_text_up[player_index].width;
			sprites_text_up[player_index].y = sprites_bar[player_index].y - sprites_bar[player_index].height + 5;

			move_cursor(player_index, 0);

			sprites_moving_cursor[player_index].y = sprites_bar[player_index].y - 14 + border;
		}

		/// <summary>
		/// value is a fraction of the bar: 0.5 gives left+100+8, and with the centered origin the
		/// cursor's middle lands there.
		/// </summary>
		public void move_cursor(int player_index, float value)
		{
			// En el white bar, el cursor se dibuja a partir de border + 1, asi que aparece descolocado
			sprites_moving_cursor[player_index].x = sprites_bar[player_index].left + (int)(value * width_white_bar) + border;
		}

		/// <summary>
		/// Checks only the bar, since all four widgets are created together in
		/// create_or_refresh_bar.
		/// </summary>
		public void change_visibility_moving_cursor(bool visible, int player_index)
		{
			if (sprites_bar[player_index] == null) return;
			sprites_bar[player_index].visible = visible;
			sprites_moving_cursor[player_index].visible = visible;
			sprites_text_down[player_index].visible = visible;
			sprites_text_up[player_index].visible = visible;
		}


		/// <summary>
		/// Updates only players whose bar exists; update() does not call this.
		/// </summary>
		public void update_bars()
		{
			for (int i = 0; i < sprites_bar.Length; i++)
			{
				if (sprites_bar[i] != null) {
					sprites_bar[i].update();
					sprites_moving_cursor[i].update();
					sprites_text_down[i].update();
					sprites_text_up[i].update();
				}
			}
		}

		/// <summary>
		/// Each frame the item icon rises 1 px, or fades once high enough (see item_animation).
		/// </summary>
		public void update_prize()
		{
			for (int i = 0; i < sprites_item.Length; i++)
			{
				if (sprites_item[i] != null)
				{
					sprites_item[i].update();
					item_animation(i, 1);
				}
			}
		}

		const float max_timer_onexit = 90;

		/// <summary>
		/// Animates a result only while its bar exists and it is not fully transparent, so a faded
		/// label stops moving.
		/// </summary>
		public void update_result()
		{
			for (int i = 0; i < sprites_result.Length; i++)
			{
				if (sprites_result[i] != null && sprites_bar[i] != null && sprites_result[i].opacity != 0)
				{
					sprites_result[i].update();
					result_animation(i, 1);
				}
			}
		}

		public void update()
		{
			update_fishstart();
			update_characters();
			update_result();
			update_prize();
			if (particle_gen != null) {
				particle_gen.update();
				particle_effect.update();
			}
		}

		public void update_characters(){
			foreach(Sprite_Character ch in sprite_characters) ch.update();
		}

		/// <summary>
		/// Hides, then disposes every widget of one player, including the result label; empty slots
		/// are skipped, and create_or_refresh_bar rebuilds them from scratch afterwards.
		/// </summary>
		public void dispose_cursor(int index)
		{
			change_visibility_moving_cursor(false, index);
			if (sprites_moving_cursor[index] != null){ sprites_moving_cursor[index].dispose();sprites_moving_cursor[index] = null;}
			if (sprites_bar[index] != null){ sprites_bar[index].dispose();sprites_bar[index] = null;}
			if (sprites_item[index] != null) { sprites_item[index].dispose();sprites_item[index] = null;}
			if (sprites_text_down[index] != null) { sprites_text_down[index].dispose();sprites_text_down[index] = null;}
			if (sprites_text_up[index] != null) { sprites_text_up[index].dispose();sprites_text_up[index] = null;}
			dispose_result(index);
		}

		/// <summary>
		/// Base first, then particles, badge and every player's widgets; the arrays are nulled
		/// afterwards, so per-player methods can't be used after this.
		/// </summary>
		public override void dispose()
		{
			base.dispose();
			dispose_particles();
			dispose_fishstart();
			
			for (int i = 0; i < sprites_moving_cursor.Length; i++) dispose_cursor(i);
			sprites_moving_cursor = null;
			sprites_bar = null; sprites_item = null; sprites_text_down = null; sprites_text_up = null;

			sprite_characters.Clear();
			sprite_characters = null;
		}

		void dispose_particles()
		{
			if (particle_effect != null)
			{
				particle_effect.dispose(false);
				particle_effect = null;
			}
			if (particle_gen != null) {
				particle_gen.dispose(); particle_gen = null;
			}
			
		}

		public void dispose_prize(int player_index)
		{
			if (sprites_item[player_index] != null)
			{
				sprites_item[player_index].dispose();
				sprites_item[player_index] = null;
			}
		}

		public void dispose_result(int player_index)
		{
			if (sprites_result[player_index] != null)
			{
				sprites_result[player_index].dispose();
				sprites_result[player_index] = null;
			}
		}

		/// <summary>
		/// Hides the cursor and puts a 24×24 icon where the catch happened: pos_in_bar 0.5 gives
		/// x=bar.x+100-12+8=bar.x+96, starting 2 px below the bar's top.
		/// </summary>
		public void create_sprite_item(int player_index, int index_icon, float pos_in_bar)
		{
			sprites_moving_cursor[player_index].visible = false;
			sprites_item[player_index] = Sprite.Create();
			sprites_item[player_index].viewport = this.viewport;
			sprites_item[player_index].visible = true;
			var bmp = new AdvancedBitmap(24, 24);
			bmp.draw_icon(index_icon, 0, 0);
			sprites_item[player_index].bitmap = bmp;

			int x = sprites_bar[player_index].x + (int)(width_white_bar * pos_in_bar) - height_white_bar + border;
			sprites_item[player_index].x = x;
			sprites_item[player_index].y = sprites_bar[player_index].top - 6 + border;
		}


		/// <summary>
		/// The label is created once, 100 px wide and centered on the bar (bar.x+108-50). Each call
		/// resets opacity and height and redraws the text for strike_results[minigame_step]: 0 is
		/// good, 1 perfect, anything else missed.
		/// </summary>
		public void createormodify_sprite_result(Game_FishingInfo pl)
		{
			int player_index = pl.player_index;
			if (sprites_result[player_index] == null)
			{
				sprites_result[player_index] = Sprite.Create();
				sprites_result[player_index].viewport = this.viewport;
				sprites_result[player_index].visible = true;
				sprites_result[player_index].bitmap = new AdvancedBitmap(100, 24);
				int x = sprites_bar[player_index].x + (sprites_bar[player_index].width / 2) - (sprites_result[player_index].width / 2);
				sprites_result[player_index].x = x;
			}

			sprites_result[player_index].opacity = 255;
			sprites_result[player_index].y = sprites_bar[player_index].top - 6 + border;
			sprites_result[player_index].bitmap.clear();
			int r = pl.strike_results[pl.minigame_step];
			string text = Vocab.get("fishing_result_missed");
			switch (r)
			{
				case 0: text = "\\C[21] " + Vocab.get("fishing_result_good"); break;
				case 1: text = "\\C[3] " + Vocab.get("fishing_result_perfect"); break;
				default: break;
			}
			(sprites_result[player_index].bitmap as AdvancedBitmap).draw_text_ex(0, 0, text, sprites_result[player_index].width, 24, (int)DrawTextStyle.Center);
		}

		/// <summary>
		/// Rises by value until 20 px above the bar's top, 22 steps from its start at top+2, then
		/// loses 2 opacity per call; disposal is left to dispose_prize.
		/// </summary>
		public void item_animation(int player_index, int value)
		{
			if (sprites_item[player_index].y <= sprites_bar[player_index].top - 20)
			{
				sprites_item[player_index].opacity -= 2;
				return;
			}
			sprites_item[player_index].y -= value;
		}

		/// <summary>
		/// Same as the item but rises to 25 px above the bar's top, 27 steps from top+2, before
		/// fading by 2 per call.
		/// </summary>
		public void result_animation(int player_index, int value)
		{
			if (sprites_result[player_index].y <= sprites_bar[player_index].top - (5 + 20))
			{
				sprites_result[player_index].opacity -= 2;
				return;
			}
			sprites_result[player_index].y -= value;
		}
	}
}
