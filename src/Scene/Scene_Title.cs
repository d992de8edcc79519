/*
 * Runs the title screen: the command menu, options, credits, DLC banner popups, player-profile
 * selection and the hand-off into a loaded or new game on Scene_Map. start() builds the command
 * window, subscribes to DLC changes and may resume straight from a restart file. update() runs
 * each frame: it waits for the title spriteset's animation, then acts on the deferred
 * ready_to_continue or ready_to_play flag and sends cursor, touch and shoulder-button input to
 * whichever popup has priority. The play path runs internal_command_continue, then do_continue
 * (player select), then on_file_selected, then do_play, which loads or creates the save and
 * changes scene. Any new window field also has to be listed in get_all_windows, clear_all_windows
 * and rectangle_scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using PELRILOR.Rpg;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Input;
using PELRILOR.Windows;
using PELRILOR.Game;
using PELRILOR.Sprites;
using Color = PELRILOR.Base.Color;

namespace PELRILOR.Scene
{
	/// <summary>
	/// Uses members inherited from Scene_MenuBase, such as viewport, player_index, first_touches,
	/// old_touches, clicked_outside_window, update_handling and update_cursor_movement, alongside
	/// its own window fields.
	/// </summary>
	internal class Scene_Title : Scene_MenuBase
	{

		protected override bool can_sleep { get { return false; } }

		PELRILOR.Sprites.Spriteset_TitleAnimation spriteset;
        Drawing.Sprite version_sprite;
		/// <summary>
		/// Hit area around the version label, grown by Inflate(32, 32) in create_background; taps
		/// inside it count toward the debug toggle in update_sequence_touch_on_version_sprite.
		/// </summary>
		Rect rectangle_version_sprite;
        /// <summary>
        /// -1 means no bookmark has been chosen. Bookmark_select_win_ok_clicked sets it, and
        /// setup_new_game and ApplyStartingPoint receive it. Once it is 0 or more, the CTRL
        /// shortcut in command_new_game and internal_command_continue is skipped, so the next call
        /// starts the game instead of reopening the list.
        /// </summary>
        int overridden_bookmark_id = -1;
		Windows.Window_TitleCommand command_window;
		Windows.Window_DB_Options options_window;
		Windows.Window_Pop_List bookmark_select_win;
		Window_Selection_Player_MK2 select_player_popup_window;
        /// <summary>
        /// One slot per possible player. create_dummy_windows fills only indexes 1 and up, and
        /// get_all_windows and clear_all_windows also start at index 1.
        /// </summary>
        public Windows.Window_Selectable[] character_select_dummy_window = new Windows.Window_Selectable[Base.MultiplayerSettings.maxPlayers]; 
		Windows.Window_Command window_generic_popup_command;
		int saved_language;
		const float delta = 1.0f / 240.0f;
		/// <summary>
		/// Deferred requests: internal_command_continue and on_file_selected set these, and
		/// update() consumes them only once spriteset.animation_running is false. The flag checked
		/// first wins that frame.
		/// </summary>
		bool ready_to_continue = false;
		bool ready_to_play = false;

		/// <summary>
		/// Arguments saved by on_file_selected for the deferred do_play call;
		/// command_continue(PlayerInfo) passes day -1 with a null filename.
		/// </summary>
		int day_to_play = 0;
		string filename_to_play = null;

		/// <summary>
		/// resume() sets this when the options window was open; start() clears it and reopens
		/// options.
		/// </summary>
		bool start_with_options = false;

		Windows.Window_ScrollText credits_window = null;

		/// <summary>
		/// Number of releases counted inside the version label;
		/// update_sequence_touch_on_version_sprite resets it on a release anywhere else.
		/// </summary>
		int touch_on_version = 0;
		int touch_needed_to_activate_debug = 5;
		/// <summary>
		/// Countdown that update() decrements on touch frames without a release while
		/// touch_on_version is above zero; reaching 0 resets the tap count and refills the
		/// countdown from max_counter_activate_debug.
		/// </summary>
		int counter_activate_debug = 0;
        int max_counter_activate_debug = 60;

		Windows.Window_DlcDescription popup_dlc_window = null;
		Windows.Window_Help wait_window = null;
		/// <summary>
		/// Banner currently drawn with the active bitmap; banner_clicked and the DLC window's
		/// closed handler swap it back to the inactive bitmap.
		/// </summary>
		Drawing.Sprite last_active_banner = null;
		/// <summary>
		/// Filled from the "ddws" startup option in update(). Because it is static it outlasts this
		/// scene instance. When it is not blank, create_command_window builds the title menu with
		/// the debug flag and registers the ":load_ddws" handler.
		/// </summary>
		static string DDWS_FILE_PRESENT;

        public bool load_attract_mode;

		public Scene_Title(bool from_game = false) : base()
		{
			initialize();
		}

		/// <summary>
		/// Handler for GamePlatformProxyBase.DlcChangedEvent. It marks the banners for rebuilding.
		/// If the open DLC popup shows a DLC that is now installed locally and visible, it closes
		/// any message window, disposes the popup and its sale sprite, and reactivates the window
		/// underneath in the order player select, options, command window.
		/// </summary>
		void Setup_Banners()
		{
			if (spriteset != null) spriteset.banners_dirty = true;
			if (popup_dlc_window != null && !popup_dlc_window.disposed && popup_dlc_window.visible) {
				var data = popup_dlc_window.ext as DlcData;
				if (data.installed_locally && data.visible) {
					if (MessageManager.window_visible) {
						MessageManager.force_close_window();
					}
					// A sub-popup of the DLC window that holds the selection is dismissed before
					// the DLC window's own active state is checked.
					if (!popup_dlc_window.active && popup_dlc_window.popup_selected)
						popup_dlc_window.dismiss_popup(popup_dlc_window.popup_window);
					if(popup_dlc_window.active) {
						// Resets the highlighted banner index here too, alongside the closed
						// handler that banner_clicked registers.
						spriteset.active_dlc_index = -1;
						popup_dlc_window.dispose();
						popup_dlc_window = null;
						if (sprite_sale != null) { sprite_sale.dispose(); sprite_sale = null; }
						if (select_player_popup_window != null && select_player_popup_window.visible) select_player_popup_window.activate(true);
						else if (options_window != null && options_window.visible) options_window.activate(true);
						else if (command_window != null && command_window.visible) command_window.activate(true);
					}
				}
			}
		}
		void initialize()
		{
		}

		PELRILOR.Drawing.Sprite join_discord_sprite = null;
		/// <summary>
		/// Screen-space hit box of the join sprite, computed in create_sprite_join_discord and
		/// tested against released touches in update_mouse_touch_movement.
		/// </summary>
		Rectangle join_discord_rectangle;
		/// <summary>
		/// Sets up the title scene. The resolution is set before base.start(), the command window
		/// is created only after SceneManager.clear(), and the restart file is handled last, so a
		/// resumed game starts from a fully built scene.
		/// </summary>
		internal override void start()
		{
			GameLogic.clear_game_object();
			SceneManager.on_var_12_change_refresh_ui();
			
			counter_activate_debug = max_counter_activate_debug;
			PELRILOR.Rpg.DebugRpg.reproduction_speed = 0;

			// Builds the shared text palette once. The 32 colours are read from the windowskin on
			// a 4-pixel grid, 8 per row from y = 96, with all four channels scaled by 0.66. For
			// example, i = 10 reads x = (10 % 8) * 4 = 8 and y = 96 + (10 / 8) * 4 = 100.
			if (Color.textColors == null)
			{
				Color.textColors = new Color[32];
				Bitmap windowskin = GraphicCache.system("Window_Editor");
				for (int i = 0; i < 32; i++)
				{
					Color.textColors[i] = new Color(windowskin.get_pixel(i % 8 * 4, 96 + i / 8 * 4).ToVector4() * 0.66f);
				}
			}
            
			CHECK_sufficient_disk_space();

			// Starts from no locks and adds SCENE_LOCK. GAMEPAD_LOCK is added as well unless
			// player 0 prefers the hybrid virtual gamepad. terminate() removes SCENE_LOCK again.
			InputManager.clear_virtualgamepad_lock();
			InputManager.add_virtualgamepad_lock("SCENE_LOCK");
			if (InputManager.favoriteInput[0] != InputMode.VirtualGamepad_Hybrid)
			{
				InputManager.add_virtualgamepad_lock("GAMEPAD_LOCK");
			}
			Graphics.ClearColor = Color.Transparent;
			DataManager.reset_player_objects();
			LocString.lang = GameLogic.options.active_language_id;
			InputManager.reset();
			ApplicationSettings.is_editor = false;
			Font.default_name = DataBase.system.get_default_game_font_name();
			
			SceneManager.SetTitleResolution();
			base.start();
			SceneManager.clear();
            
			create_command_window();
			
			create_sprite_join_discord(new Vector2(GraphicSettings.render_width - 8, GraphicSettings.render_height - 8));


			if (start_with_options)
			{
				start_with_options = false;
				command_options();
			}
		
		    VirtualGamepad_Hybrid.makeDpadDests(-1, -1, -1, -1, false);
			// Removing before adding keeps a repeated start() from registering the handler twice;
			// delegates built from the same instance method compare equal, so the removal matches.
			GamePlatformProxyBase.DlcChangedEvent -= new Action(Setup_Banners);
			GamePlatformProxyBase.DlcChangedEvent += new Action(Setup_Banners);
			GamePlatformProxyBase.OnRefreshPurchases();
			
			// A restart file with last_save_error 0 resumes at once through
			// command_continue(PlayerInfo). Any other value is cast to CannotSaveError: None and
			// DontSave stay silent, GenericError shows one message, and every other value shows
			// the "impossible" message.
			var playerrestart = DataManager.load_restart_file();
			if (playerrestart != null)
			{
				if (playerrestart.last_save_error == 0)
				{
					command_continue(playerrestart);
				}
				else
				{
					switch ((Scene_Map.CannotSaveError)playerrestart.last_save_error)
					{
						case Scene_Map.CannotSaveError.None:
						case Scene_Map.CannotSaveError.DontSave:
							break;
						case Scene_Map.CannotSaveError.GenericError:
							MessageManager.create(0, Vocab.get("mobile_resume_save_error"), false);
							break;
						default:
							MessageManager.create(0, Vocab.get("mobile_resume_save_impossible"), false);
							break;
					}
				}
			}
            
		}

		/// <summary>
		/// Compares free space with 5120 * 1024 = 5,242,880. Below that it asks DataManager to
		/// clean up, measures again and, if space is still short, shows both figures divided by
		/// 1024; 3,145,728 available is shown as 3072 against 5120. Exceptions are swallowed so the
		/// check never stops start().
		/// </summary>
		static void CHECK_sufficient_disk_space()
		{
			try
			{
				long space_available = DataManager.fileManager.getAvailableSpace();
				int preferredSpace = 5120 * 1024;
				if (space_available < preferredSpace)
				{
					DataManager.cleanup_disk_space();
				}
				space_available = DataManager.fileManager.getAvailableSpace();
				if (space_available < preferredSpace)
				{
					string format = Vocab.get("save_insufficient_space_format2");
					string message = string.Format(format, space_available / 1024, preferredSpace / 1024);
					MessageManager.create(0, message, false);
				}
			}
			catch { }
		}
		/// <summary>
		/// Rebuilds the corner sprite that opens the community invite. In TV mode it stays null, so
		/// every later null check skips it.
		/// </summary>
		private void create_sprite_join_discord(Vector2 pos)
		{
			if (join_discord_sprite != null)
			{
				join_discord_sprite.dispose(); join_discord_sprite = null;
			}

			if (ApplicationSettings.TVMode)
			{
				return;
			}

			join_discord_sprite = PELRILOR.Drawing.Sprite.Create();
			join_discord_sprite.viewport = viewport;
			join_discord_sprite.visible = true;
			join_discord_sprite.bitmap = new AdvancedBitmap(96, 96);
			join_discord_sprite.bitmap = GraphicCache.picture("discord");

			// The sprite is scaled so its height is 48, or 64 on touch-friendly UI; a
			// 128-pixel-high bitmap gets zoom 0.375 or 0.5.
			int spriteSize = 48;
			if (InputManager.touch_friendly_ui)
				spriteSize = 64;
			join_discord_sprite.zoom_y = join_discord_sprite.zoom_x = (float)spriteSize / (float)join_discord_sprite.bitmap.height;
			
			// The origin is set to the bottom-right corner, so pos names where that corner goes;
			// it is mapped into viewport space before being assigned.
			join_discord_sprite.oy = join_discord_sprite.height;
			join_discord_sprite.ox = join_discord_sprite.width;
			join_discord_sprite.z = viewport.z + 1;
			if (join_discord_sprite.viewport != null)
			{
				pos = Vector2.Transform(pos, join_discord_sprite.viewport.inverse_draw_transform);
			}
			join_discord_sprite.x = (int)pos.X;
			join_discord_sprite.y = (int)pos.Y;

			// The hit box is the scaled sprite measured back from that corner. With a 128 x 128
			// image, zoom 0.375 and the corner at (1000, 700), it is (952, 652, 48, 48).
			join_discord_rectangle = new Rectangle(join_discord_sprite.x - (int)(join_discord_sprite.ox * join_discord_sprite.zoom_x), join_discord_sprite.y - (int)(join_discord_sprite.oy * join_discord_sprite.zoom_y), (int)(join_discord_sprite.width * join_discord_sprite.zoom_x), (int)(join_discord_sprite.height * join_discord_sprite.zoom_y));
		}

		public override void resume()
		{
			// Asks the next start() to reopen options, so they reappear after a stacked scene
			// returns.
			if (options_window != null) start_with_options = true;
			base.resume();
		}

		protected override void resume_from_stack()
		{
			// Repeats start()'s player, language and input resets, because a stacked scene may
			// have changed them.
			DataManager.reset_player_objects();
			LocString.lang = GameLogic.options.active_language_id;
			InputManager.reset();
			base.resume_from_stack();
		}

		internal override int transition_speed
		{
			get
			{
				return 20;
			}
		}


		internal override void terminate()
		{
			// SCENE_LOCK stays on when moving to Scene_LoadDays.
			if (!(SceneManager.scene is Scene_LoadDays))
			{
				InputManager.remove_virtualgamepad_lock("SCENE_LOCK");
			}
			if (spriteset != null)
			{
				// Clears the input-mode callback only if it is still the spriteset's own, leaving
				// any handler another scene installed.
				if (InputManager.FavoriteInputModeChanged != null && InputManager.FavoriteInputModeChanged == spriteset.inputModeChanged) InputManager.FavoriteInputModeChanged = null;
			}

			GamePlatformProxyBase.DlcChangedEvent -= new Action(Setup_Banners);
			base.terminate();
			
			if (join_discord_sprite != null) { join_discord_sprite.dispose(); join_discord_sprite = null; }
			if (select_player_popup_window != null) { select_player_popup_window.dispose(); select_player_popup_window = null; }
			if (bookmark_select_win != null) { bookmark_select_win.dispose(); bookmark_select_win = null; }
			if (options_window != null) { options_window.dispose(); options_window = null; }
			for (int i = 0; i < character_select_dummy_window.Length; i++)
			{
				if (character_select_dummy_window[i] != null) character_select_dummy_window[i].dispose();
				character_select_dummy_window[i] = null;
			}
			// The background snapshot is taken only when the scene is not marked invalid.
			if (!invalid)
				SceneManager.snapshot_for_background();
			if (window_generic_popup_command != null) { window_generic_popup_command.dispose(); window_generic_popup_command = null; }
		}

		internal override void create_background()
		{
			// The spriteset calls banner_clicked when a DLC banner is selected, and it receives
			// the input-mode change callback that terminate() later clears.
			spriteset = new PELRILOR.Sprites.Spriteset_TitleAnimation(banner_clicked);
			InputManager.FavoriteInputModeChanged = spriteset.inputModeChanged;

			// The version label is anchored at its bottom-left: x = 6 and y = render_height put it
			// in the screen's lower-left corner. Because viewport is null it stays outside the
			// scene viewport, and its hit rectangle is built from the label's top-left.
			version_sprite = Drawing.Sprite.Create_Label(null, DataBase.ApplicationFullVersionText, new Color(0f, 0f, 0f, 0f), true, 16);
			version_sprite.ox = 0;
			version_sprite.oy = version_sprite.height;
			version_sprite.x = 6;
			version_sprite.y = GraphicSettings.render_height;
			version_sprite.viewport = null;
			version_sprite.z = spriteset.viewport.z + 1;
			rectangle_version_sprite = new Rect(version_sprite.x, version_sprite.y - version_sprite.height, version_sprite.width, version_sprite.height);
			rectangle_version_sprite.Inflate(32, 32);
		}

		/// <summary>
		/// Opens or updates the DLC popup for a banner and returns whether a popup is showing. An
		/// existing popup is reused through setup(). Otherwise a new one is opened over the
		/// foremost context, and its closed handlers reactivate the window it displaced and re-show
		/// the join sprite. It is refused while a purchase runs or the credits are visible.
		/// </summary>
		bool banner_clicked(DLC arg, Drawing.Sprite banner)
		{
			// Checks if a purchase is currently running
			if (GameServices.PurchaseOnGoing)
				return false;

			// The index is set before any checks so that selection follows the banner even when
			// the call ends with a buzzer.
			spriteset.active_dlc_index = spriteset.dlc_to_show.FindIndex(arg);
			DlcData data = DlcData.data [arg];
            if (last_active_banner != null)
            {
                last_active_banner.bitmap = spriteset.inactive_banner_bitmap;
                last_active_banner = null;
            }
			// An existing popup that was disposed elsewhere is dropped and a new one is built
			// below.
			if (popup_dlc_window != null)
			{
                if (popup_dlc_window.disposed)
                {
                    popup_dlc_window = null;
				} else {
					last_active_banner = banner;
					last_active_banner.bitmap = spriteset.active_banner_bitmap;
					popup_dlc_window.setup(data);
					Sound.play_cursor(player_index);
					return true;
				}
			}
			if (credits_window != null && credits_window.visible)
			{
				Sound.play_buzzer();
			}
			else if (select_player_popup_window != null && select_player_popup_window.visible)
			{
				// The player selection window must be active; while it is inactive a child window
				// holds focus and the click is refused.
				if (select_player_popup_window.active)
				{
					select_player_popup_window.deactivate();

					popup_dlc_window = new Windows.Window_DlcDescription(data, spriteset);
					popup_dlc_window.closed += () => select_player_popup_window.activate(true);
					popup_dlc_window.closed += () => join_discord_visibility_true();
					if (join_discord_sprite != null) join_discord_sprite.visible = false;
					generate_spritesale(data);
				}
				else
				{
					Sound.play_buzzer();
				}
			}
			else if (options_window != null && options_window.visible)
			{
				options_window.deactivate();

				popup_dlc_window = new Windows.Window_DlcDescription(data, spriteset);
				popup_dlc_window.closed += () => options_window.activate(true);
				popup_dlc_window.closed += () => join_discord_visibility_true();
				if (join_discord_sprite != null) join_discord_sprite.visible = false;
				generate_spritesale(data);
			}
			else if (command_window != null && command_window.active)
			{
				command_window.deactivate();

				popup_dlc_window = new Windows.Window_DlcDescription(data, spriteset);
				popup_dlc_window.closed += () => command_window.activate(true);
				popup_dlc_window.closed += () => join_discord_visibility_true();
				if(join_discord_sprite != null) join_discord_sprite.visible = false;
				generate_spritesale(data);
			}
			else
			{
				Sound.play_buzzer();
			}
			// Reached with no popup only when a buzzer branch ran.
			if (popup_dlc_window == null) return false;
				
			last_active_banner = banner;
			last_active_banner.bitmap = spriteset.active_banner_bitmap;
			popup_dlc_window.viewport = viewport;
			popup_dlc_window.cancel_clicked += Popup_dlc_window_cancel_clicked;
			// Registered after the reactivation handlers, so the banner highlight and index are
			// reset last on close.
			popup_dlc_window.closed += () => {
				last_active_banner.bitmap = spriteset.inactive_banner_bitmap;
				last_active_banner = null;
				spriteset.active_dlc_index = -1;
			};
			WindowManager.Select(0, popup_dlc_window);
			Sound.play_cursor(player_index);

			return true;
		}

		/// <summary>
		/// When the DLC has a sale above 0, puts a sale sprite on the popup's right edge, a third
		/// of the way down and one z above it, and returns true.
		/// </summary>
		private bool generate_spritesale(DlcData dlc)
		{
			int sale = Game_Temp.get_sale_for(Game.Game_Temp.get_indexforDlc(dlc.code.ToString()));
			if (sale > 0)
			{
				sprite_sale = make_sale_sprite("sale_banner", popup_dlc_window.right, popup_dlc_window.y+ popup_dlc_window.height/3, popup_dlc_window.z +1, sale);
				return true;
			}
			return false;
		}

		PELRILOR.Drawing.Sprite sprite_sale = null;
		/// <summary>
		/// Draws a 245 x 155 badge: the cached image plus the text "N%" at 3.4x scale, rotated by
		/// 16 * π / 180 ≈ 0.279 radians. A sale of 30 prints "30%". The origin is the top centre,
		/// so xc is the badge's horizontal centre.
		/// </summary>
		private PELRILOR.Drawing.Sprite make_sale_sprite(string name,int xc, int yc, int z, int sale)
		{
			PELRILOR.Drawing.Sprite newsprite = PELRILOR.Drawing.Sprite.Create();
			var bit =new AdvancedBitmap(245,155);
			bit.blt(0, 0, PELRILOR.Drawing.GraphicCache.title1(name), new Rect(0, 0, 245, 155));
			bit.draw_text(65,-25,245,155,string.Format("{0}%",sale),0,3.4f,3.4f,16.0f * MathHelper.Pi / 180.0f);
			newsprite.bitmap = bit;
			newsprite.ox = newsprite.bitmap.width / 2;
			newsprite.oy = 0;
			newsprite.x = xc;
			newsprite.y = yc;
			newsprite.z = z;
			newsprite.viewport = viewport;
			return newsprite;
		}

		/// <summary>
		/// Called from the DLC popup's closed handlers; the sprite stays hidden while a DLC popup
		/// exists but is not visible.
		/// </summary>
		private void join_discord_visibility_true()
		{
			if (join_discord_sprite != null)
			{
				if (popup_dlc_window == null || popup_dlc_window.visible)
				{
					join_discord_sprite.visible = true;
				}
			}
		}

		private void Popup_dlc_window_cancel_clicked()
		{
			popup_dlc_window.close();
			if (join_discord_sprite != null) join_discord_sprite.visible = true;
		}

		public override void dispose_background()
		{
			if (spriteset != null) spriteset.dispose();
            if (version_sprite != null)
            {
                if (version_sprite != null) version_sprite.dispose();
                version_sprite = null;
            }
			
		}

		/// <summary>
		/// The title menu is built with the debug flag when a DDWS path is known. Each handler is
		/// keyed by a command symbol.
		/// </summary>
		public void create_command_window()
		{
		    var debug_on = false;
			debug_on = !string.IsNullOrWhiteSpace(DDWS_FILE_PRESENT);
		
		
			command_window = new Windows.Window_TitleCommand(debug_on);
			command_window.set_handler(":new_game_demo", command_continue_demo);
			// The cast picks the parameterless command_continue over the PlayerInfo overload.
			command_window.set_handler(":new_game", (Action)command_continue);
			command_window.set_handler(":options", command_options);
			command_window.set_handler(":credits", command_credits);

			if (!string.IsNullOrWhiteSpace(DDWS_FILE_PRESENT)) 
			   command_window.set_handler(":load_ddws", command_load_ddws);

			// The debug command is offered only in debug mode and when touch testing is off.
			if (!InputManager.testing_touch && ApplicationSettings.DebugMode) command_window.set_handler(":debug", command_debug);
			
			command_window.set_handler(":to_background", command_background);
		}

		public void command_background()
		{
			InputManager.sleep(player_index, 5);
			GameLogic.serviceprovider.sendToBackground();
			command_window.activate(true);
		}

		/// <summary>
		/// Shows the scrolling credits at z 102 over a full-height background at z 101; a
		/// 540-pixel-high image on a 720-pixel render gets zoom 720 / 540 ≈ 1.33. The command
		/// window is hidden until the credits raise activate_comm_wind.
		/// </summary>
		void command_credits()
		{
			var nomi = new LocString("*ET_CREDIT").localization_array;
			if (join_discord_sprite != null) { join_discord_sprite.visible = false; }

			credits_window = new Windows.Window_ScrollText(0,500,500,nomi);
			credits_window.x = 0; credits_window.y = 0; credits_window.z = 102;
			credits_window.viewport = viewport;
			credits_window.center();
			credits_window.open();
			credits_window.show();
			credits_window.activate_comm_wind += comm_wind_reactivate;
			WindowManager.Select(0, credits_window);
            new BGM("Island1",100,100).play();
			background_sprite = Drawing.Sprite.Create();
			background_sprite.viewport = viewport;
			background_sprite.bitmap = GraphicCache.title1("Credits");
			background_sprite.z = 101;
			background_sprite.zoom_x =  background_sprite.zoom_y = (float)GraphicSettings.render_height / background_sprite.bitmap.height;
			background_sprite.center();
			command_window.hide();
		}

		/// <summary>
		/// Reverses command_credits and restarts the title music through the spriteset.
		/// </summary>
		private void comm_wind_reactivate()
		{
			if (join_discord_sprite != null) { join_discord_sprite.visible = true; }
			background_sprite.dispose(); background_sprite = null;
			command_window.show();
			command_window.activate(true);
			credits_window = null;

			spriteset.play_title_music();
		}

		/// <summary>
		/// update() deactivates the command window once this opens, and disposes it and reactivates
		/// the command window once it reports is_close.
		/// </summary>
		public void command_options()
		{
			saved_language = LocString.lang;

			options_window = new Windows.Window_DB_Options(0,false, open_advise_report_error, 480);
			options_window.viewport = viewport;
			options_window.on_close += new Action(options_closed);
			options_window.center(); options_window.y -= 14;
			options_window.open();
			if (join_discord_sprite != null) { join_discord_sprite.visible = false; }

			WindowManager.Select(0, options_window);
		}

        /// <summary>
        /// Raised from the options window. It deactivates options and shows a message whose cancel
        /// is disallowed, so one of the two choices must be taken.
        /// </summary>
        private void open_advise_report_error(Window_Base win)
        {
            options_window.deactivate();
            MessageManager.create_with_choices(player_index, Vocab.get("advise_report_error_from_title"), new string[] { DataBase.system.terms.commands[19].name, DataBase.system.terms.commands[22].name }, new System.Action[] { report_error, cancel_report_error }, MessageCancelType.Disallow);
            GameLogic.messages[player_index].visible = true;
        }
        internal void report_error() {
            ErrorReportManager.ReportError(options_window);
            return;
        }
        /// <summary>
        /// Restores the blocking message's depth and state before handing control back to options.
        /// </summary>
        internal void cancel_report_error() {
            var window = Game_Temp.player_blocking_windows[player_index] as Window_Message;
            if (window != null)
            {
                window.set_depth_params(GetViewportFor(window), GetZFor(window));
            }
            MessageManager.restore_blocking_message(player_index);
            options_window.activate(true);
            return;
        }

		/// <summary>
		/// Saves the changed options and redraws the command window when its language differs from
		/// the favoured language.
		/// </summary>
		void options_closed()
		{
			if (join_discord_sprite != null) join_discord_sprite.visible = true;
            DataManager.apply_save_options();
			if (command_window.language != GameLogic.options._favored_language) command_window.refresh();
		}

		/// <summary>
		/// Blocks until the close finishes by running this scene's own update() repeatedly, so the
		/// whole frame logic runs on each pass.
		/// </summary>
		public void close_command_window()
		{
			if (join_discord_sprite != null) join_discord_sprite.visible = false;
            command_window.close();
			if (bookmark_select_win != null) bookmark_select_win.close();
			while (!command_window.is_close) update();
		}

		/// <summary>
		/// While this popup exists, update() returns right after base.update(), which freezes the
		/// rest of the title input.
		/// </summary>
		public void command_debug()
		{
			window_generic_popup_command = Scene_Test.setup_choice_in_scene_test();
			window_generic_popup_command.viewport = viewport;
			window_generic_popup_command.z = command_window.z + 1;
		}

		/// <summary>
		/// Holding CTRL with no bookmark chosen opens a bookmark list and sets a placeholder
		/// "DebugStarted" player. Otherwise it sets the water parameters, creates the new game from
		/// overridden_bookmark_id, and enters Scene_Map with a single player mapped.
		/// </summary>
		public void command_new_game()
		{
			if (InputManager.press(0, Command.CTRL) && overridden_bookmark_id < 0)
            {
                var items = DataBase.world.make_bookmarks().Select(x=>x.ToString()).ToList();
				bookmark_select_win = new Window_Pop_List(256,(int)(GraphicSettings.render_height * 0.8f), items);
                bookmark_select_win.ok_clicked += Bookmark_select_win_ok_clicked;
				bookmark_select_win.cancel_clicked += () => { bookmark_select_win.dispose(); bookmark_select_win = null; command_window.activate(true); };
				bookmark_select_win.center(); bookmark_select_win.open();
				bookmark_select_win.activate(true);
				GameLogic.playerInfo = new PlayerInfo() { name = "DebugStarted" };

				WindowManager.Select(0, bookmark_select_win);
			}
			else
			{
				ApplicationSettings.is_editor = false;
				WaterSettings.water_z = 3;
				WaterSettings.water_shore = WaterSettings.std_water_shore;
                WaterSettings.float_water_z = 3.5f;
				DataManager.setup_new_game(overridden_bookmark_id);
				close_command_window();
				fadeout_all();

				SceneManager.SetGamePlayResolution(0);
				// A one-element array maps exactly one player to an input.
				InputManager.player_to_input_index = new int[1];
				InputManager.on_player_to_input_index_changed();
				MyDebug.WriteLine("PLAYER TO INPUT INDEX :" + InputManager.player_to_input_index.ArrayToString(), MyDebug.LogFlags.General);
				InputManager.free_gamepad_index = InputManager.GetDefaultFreeInputIndex();
				SceneManager.change_scene(new Scene_Map());
                
            }
		}
        /// <summary>
        /// The selected list position indexes a freshly built bookmark list, so the order must
        /// match the list shown; picking the third entry gives 2. Because overridden_bookmark_id is
        /// then 0 or more, command_new_game takes its start branch. Island alternative versions are
        /// turned off only for that call.
        /// </summary>
        private void Bookmark_select_win_ok_clicked()
        {
            ApplicationSettings.disable_island_alternative_versions = true;
            overridden_bookmark_id = bookmark_select_win.selectedIndex;
            var bookmark = DataBase.world.make_bookmarks()[overridden_bookmark_id];
            GameLogic.set_island_set(DataBase.world.islands[bookmark.island_id].island_set);
            command_new_game();
            ApplicationSettings.disable_island_alternative_versions = false;
        }

		public void command_continue_demo()
		{
			GameLogic.set_island_set (1);
			DataBase.system.start_island_id = 82;// demo start
			internal_command_continue ();
		}
		
		public void command_continue()
		{
			GameLogic.set_island_set (0);
			DataBase.system.start_island_id = 6;// normal starts
			internal_command_continue ();
		}

		/// <summary>
		/// Disposes any earlier player selection window. A debug CTRL press is sent to
		/// command_new_game, and holding SHIFT and L reveals hidden save files. It then refreshes
		/// the save list, closes the menu and starts the continue animation; do_continue runs from
		/// update() once that animation ends.
		/// </summary>
		void internal_command_continue()
		{
            if (select_player_popup_window != null)
            {
                select_player_popup_window.dispose();
                select_player_popup_window = null;
            }
			if (ApplicationSettings.DebugMode && InputManager.press(0, Command.CTRL) && overridden_bookmark_id < 0)
			{
				command_new_game();
                InputManager.sleep(0, 30);
				return;
			}
            Font.default_name = DataBase.system.get_default_game_font_name();
            DebugSettings.show_hidden_files = InputManager.press(0, Command.SHIFT) && InputManager.press(0, Command.L);
            MyDebug.WriteLine($"Debug: SHOW HIDDEN FILES = {DebugSettings.show_hidden_files}", MyDebug.LogFlags.General);
			DataManager.update_saved_games();
			if (command_window != null)
				close_command_window();
			spriteset.Setup_Continue();
			ready_to_continue = true;
		}

		/// <summary>
		/// Builds the player selection window and routes its events. Continue and load both reach
		/// on_file_selected, while remove and create call DataManager directly.
		/// </summary>
		void do_continue()
		{
			LocString.lang = GameLogic.options.active_language_id;

			select_player_popup_window = new Windows.Window_Selection_Player_MK2();
			select_player_popup_window.viewport = viewport;
			select_player_popup_window.on_additional_player_window_should_create = create_dummy_windows;
			select_player_popup_window.continue_pressed += command_continue;
			select_player_popup_window.load_pressed += load_pressed;
			select_player_popup_window.remove_pressed += DataManager.remove_player_slot;
			select_player_popup_window.create_pressed += DataManager.add_playerworld;
			select_player_popup_window.rename_pressed += rename_playerworld;
			select_player_popup_window.cancel_clicked += Select_player_popup_cancel_clicked;
			WindowManager.Select(0, select_player_popup_window);
		}

		/// <summary>
		/// For players 1 to PlayerCount - 1, builds a dummy window at the new-game window's
		/// character_select_top_xy offset, one z above it, and stores it in both arrays;
		/// PlayerCount 3 fills slots 1 and 2. The earlier windows are disposed first.
		/// </summary>
		void create_dummy_windows()
		{
			var window = select_player_popup_window.popup_window as Windows.Window_NewGameMode;
			foreach (var w in character_select_dummy_window) { if (w != null) w.dispose(); }
			character_select_dummy_window = new Windows.Window_Selectable[Base.MultiplayerSettings.maxPlayers];
			for (int k = 1; k < InputManager.PlayerCount; k++)
			{
				var w = new Windows.Window_NewGameMode_Dummy(k);
				w.viewport = window.viewport;
				character_select_dummy_window[k] = w;
				window.character_select_dummy_window[k] = w;
				w.SetXY(window.x + window.character_select_top_xy.X, window.y + window.character_select_top_xy.Y);
				w.z = window.z + 1;
			}
		}

		private void rename_playerworld(PlayerInfo info)
		{
			ProcedureManager.EnqueueProcedure(rename_player_proc(info, select_player_popup_window));
		}

		/// <summary>
		/// Coroutine run by ProcedureManager. It yields until the text popup closes, and ok stores
		/// the text while cancel sets exit. Cancelling or keeping the same name changes nothing. A
		/// blank name, a name already used (exact string match) or an exception counts as failure.
		/// In every case after that, a hint is shown and the panels are refreshed.
		/// </summary>
		IEnumerator<int> rename_player_proc(PlayerInfo info, Windows.Window_Selection_Player_MK2 base_win)
		{
			select_player_popup_window.deactivate();
			bool exit = false;
			string final_name = null;
			var window_text = new Windows.Window_Pop_Text(DataBase.system.terms.commands["scene_title_rename_prompt"].name, info.name, ApplicationSettings.max_playername_length);
			base_win.show_popup(window_text);
			window_text.tab_pressed(false);

			var awaiter = ProcedureManager.await_window(window_text, () => final_name = window_text.get_text(), () => exit = true);
			while (awaiter.MoveNext())
				yield return 1;
			window_text.dispose();
			if (exit || info.name == final_name)
			{
				select_player_popup_window.activate(true);
				yield break;
			}

			Exception error = null;
			bool success = true;
			try
			{
				if (string.IsNullOrWhiteSpace(final_name) || DataBase.playerInfos.Any(x => x.name == final_name))
				{
					Sound.play_buzzer();
					success = false;
				}
				else
				{
					DataManager.rename_player_slot(info, final_name);
				}
			}
			catch (Exception e)
			{
				error = e;
				Sound.play_buzzer();
				success = false;
			}
			string error_text = null;
			if (!success)
				error_text = DataBase.system.terms.commands["scene_title_rename_fail"].name;
			else error_text = DataBase.system.terms.commands["scene_title_rename_success"].name;

			show_hint_text(error_text, select_player_popup_window, 6);
			select_player_popup_window.refresh_info_panels();
			select_player_popup_window.activate(true);
			if (success)
				Sound.play_ok();



		}

		/// <summary>
		/// Skips day selection: day -1 and a null filename go straight to on_file_selected.
		/// </summary>
		void command_continue(PlayerInfo info)
		{
			configure_player_info(info);
			on_file_selected(-1, null);
		}
		/// <summary>
		/// Scene_LoadDays is stacked above the title, so its on_file_selected callback runs while
		/// another scene is current and plays at once.
		/// </summary>
		void load_pressed(PlayerInfo info)
		{
			configure_player_info(info);
			SceneManager.stack_scene(new Scene_LoadDays(info, on_file_selected));
		}

		private static void configure_player_info(PlayerInfo info)
		{
			GameLogic.playerInfo = info;
		}

		void command_quick_game()
		{
			PlayerInfo info = new PlayerInfo() { name = "DebugStarted" };
			command_continue(info);
		}

		void command_load()
		{
			SceneManager.stack_scene(new Scene_Load());
		}

		/// <summary>
		/// When the title is not the current scene (called back from Scene_LoadDays), it plays
		/// immediately. Otherwise it hides and closes the selection windows, keeps the arguments
		/// and starts the second animation, leaving do_play to update() through ready_to_play. In
		/// attract mode the animation is skipped.
		/// </summary>
		void on_file_selected(int day, string filename)
		{
			if (SceneManager.scene is Scene_Title == false)
			{
				do_play(day, filename);
				return;
			}
			if (select_player_popup_window?.popup_windows_rpg != null) foreach (var win in select_player_popup_window.popup_windows_rpg) { win.visible = false; }
			if (select_player_popup_window != null) select_player_popup_window.close();
			SceneManager.scene.dispose_all_windows();
			day_to_play = day;
			filename_to_play = filename;
            if(!ReplayManager.AttractModeRunning) spriteset.Setup_Scene2();
			
			ready_to_play = true;
		}
		/// <summary>
		/// Returns to the first title state. It restores banners and the join sprite, disposes the
		/// selection window, and spins update() until the command window is fully open before
		/// activating it.
		/// </summary>
		void Select_player_popup_cancel_clicked()
		{
            InputManager.sleep(0, 30);
			{
				if (join_discord_sprite != null) join_discord_sprite.visible = true;
				spriteset.Setup_Scene1();
                spriteset.setup_Banners();
                select_player_popup_window.dispose(); select_player_popup_window = null;
				command_window.open();
				while (!command_window.is_open) update();
				command_window.activate(true);
			}
		}

		public void command_shutdown()
		{
			close_command_window();
			fadeout_all();
			SceneManager.exit();
		}

		/// <summary>
		/// Yields every window field even when it is null; dummy windows are listed from index 1.
		/// </summary>
		protected override IEnumerable<Window_Base> get_all_windows()
		{
			foreach (var a in base.get_all_windows())
				yield return a;
			yield return window_generic_popup_command;
			yield return command_window;
			yield return options_window;
			yield return select_player_popup_window;
			yield return bookmark_select_win;
			yield return credits_window;
            for (int i = 1; i < character_select_dummy_window.Length; i++)
                yield return character_select_dummy_window[i];
			yield return popup_dlc_window;
		}

		/// <summary>
		/// Only drops references, in the same order as get_all_windows; disposing is not done here.
		/// </summary>
		protected override void clear_all_windows()
		{
			base.clear_all_windows();
			window_generic_popup_command = null;
			command_window = null;
			options_window = null;

			select_player_popup_window = null;

			bookmark_select_win = null;
			credits_window = null;
			for (int i = 1; i < character_select_dummy_window.Length; i++)
				character_select_dummy_window[i] = null;

			
		}
		 
		/// <summary>
		/// Per-frame logic. After the early exits for a purchase or a running animation, the first
		/// existing window among generic popup, DLC popup, options, player select and bookmark list
		/// gets the input. Touch releases then drive outside-click cancel and the version-tap
		/// sequence.
		/// </summary>
		internal override void update()
		{
			Windows.Window_DB_Base win = null;
			spriteset.update();

			// While a purchase runs, a wait window is made once and attached to the DLC popup or
			// the new-game window, and all title input is skipped for the frame.
			if (GameServices.PurchaseOnGoing)
			{
				if (wait_window == null)
				{
					wait_window = new Windows.Window_Help(0, 256, 64);
					wait_window.center();
					wait_window.set_text(Vocab.get("iap_please_wait_window"));
					if (popup_dlc_window != null && popup_dlc_window.active) { popup_dlc_window.show_popups(wait_window); }
					else if (select_player_popup_window?.new_game_window != null) { select_player_popup_window.new_game_window.show_popups(wait_window); }
					wait_window.z = 190;
				}
				
                base.update(); 
				return;
			}
            else
            {
                if (popup_dlc_window != null && popup_dlc_window.visible) popup_dlc_window.dismiss_popups_rpg(wait_window);
                else if (select_player_popup_window?.new_game_window != null) select_player_popup_window.new_game_window.dismiss_popups_rpg(wait_window);
            }
			// The wait window is disposed once the purchase ends.
			if (wait_window != null) { if (wait_window.disposed == false) wait_window.dispose(); wait_window = null; }
            if (spriteset.animation_running) 
            {
               base.update(); return;
            }
			// At most one deferred action runs per frame, and continue is checked before play.
			if (ready_to_continue)
			{
				ready_to_continue = false;
				do_continue();
				InputManager.sleep(0, 30);
			}
			else if (ready_to_play)
			{
				ready_to_play = false;
				do_play(day_to_play, filename_to_play);
				InputManager.sleep(0, 30);
			}
			
            update_sequence_unlock();

			// The DDWS startup option is taken once: the path is stored, loading starts, and the
			// key is removed so the next frame does not load again.
			if (ApplicationSettings.startup_options.ContainsKey("ddws"))
			{
				DDWS_FILE_PRESENT = ApplicationSettings.startup_options["ddws"];
				command_load_ddws();
				ApplicationSettings.startup_options.Remove("ddws");
			}

			base.update();

			if (window_generic_popup_command != null)
			{
				return;
			}
			else if (popup_dlc_window != null)
			{
				// A closed DLC popup is disposed on the next pass, together with its sale sprite.
				if (popup_dlc_window.is_close)
				{
					popup_dlc_window.dispose(); popup_dlc_window = null;
					if (sprite_sale != null){ sprite_sale.dispose(); sprite_sale = null;}
				}
				else
				{
					win = popup_dlc_window; 
				}
			}
			else if (options_window != null)
			{
				// Deactivates the command window while options are open and reactivates it after
				// options close; when options are active, the inherited handlers process input.
				if (options_window.is_open && command_window.active)
				{
					command_window.deactivate();
				}
				else if (options_window.is_close && !command_window.active)
				{
					options_window.dispose(); options_window = null;
					command_window.activate(true);
				}
				else if (options_window.active || options_window.popup_selected)
				{
					if (update_handling())
						return;
					update_cursor_movement();
                }
			}
			else if (select_player_popup_window != null)
			{ 
				win = select_player_popup_window; 
			}
			else if (bookmark_select_win != null)
			{
				win = bookmark_select_win; 
			}

			if (win != null)
			{ 
				while (win.popup_window != null) win = win.popup_window;
				// A click outside while an RPG-style popup is active cancels that popup when it is
				// a Window_Command.
				if (win.popup_windows_rpg != null)
				{
                    var popup = win.popup_windows_rpg.FirstOrDefault(p=>p.active);
					if (popup != null&&clicked_outside_window) {clicked_outside_window = false;if (popup is Window_Command) (popup as Window_Command).process_cancel_from_scene(); }
				}
				// Handles one input per frame, in priority order: direction, Tab (Shift reverses),
				// confirm, then outside-click cancel. Movement uses repeat, and trigger tells the
				// window whether this is the first press.
				if (win.active)
				{
					int player = win.player_index;
					if (InputManager.repeat(player, Command.UP))
					{
						win.cursor_up(InputManager.trigger(player, Command.UP), false);
					}
					else if (InputManager.repeat(player, Command.DOWN))
					{
						win.cursor_down(InputManager.trigger(player, Command.DOWN), false);
					}
					else if (InputManager.repeat(player, Command.LEFT))
					{
						win.cursor_left(InputManager.trigger(player, Command.LEFT), false);
					}
					else if (InputManager.repeat(player, Command.RIGHT))
					{
						win.cursor_right(InputManager.trigger(player, Command.RIGHT), false);
					}
					else if (InputManager.keyClick(Keys.Tab))
					{
						win.tab_pressed(InputManager.keyPress(Keys.LeftShift));
					}
					else if(InputManager.trigger(player,Command.C))
                    {
                        if (win != null && !win.disposed)
                            win.on_accept_pressed();
					}
					else if (clicked_outside_window)
					{
						Sound.play(Rpg.SystemSound.Cancel);
						clicked_outside_window = false;
						// Maps an outside click to the matching cancel for each window that can be
						// foremost.
						if (win == select_player_popup_window) Select_player_popup_cancel_clicked();
						else if (select_player_popup_window != null && win == select_player_popup_window.new_game_window) select_player_popup_window.new_game_window.clicked_Annulla();
						else if (win == popup_dlc_window) popup_dlc_window.clicked_Annulla();
						else if (win == bookmark_select_win)
						{
							bookmark_select_win.dispose(); bookmark_select_win = null;
							command_window.activate(true);
						}
					}
				}
			}
			
			// L and R step through DLCs only while a visible popup allows it. Otherwise banners
			// are shown only when credits and options are hidden, and there Y opens the next DLC.
			if (popup_dlc_window != null && popup_dlc_window.visible && popup_dlc_window.allow_change_dlc)
			{
				if (InputManager.trigger(player_index, Command.L))
				{
					select_prev_dlc();
				}
				else if (InputManager.trigger(player_index, Command.R))
				{
					select_next_dlc();
				}
			} else {
                var window_credits_hidden = credits_window == null || !credits_window.visible;
                var window_options_hidden = options_window == null || !options_window.visible;
                if (window_credits_hidden && window_options_hidden)
                {
                    if (!spriteset.banners_visible)
                        spriteset.show_banners();
					
					if (InputManager.trigger(player_index, Command.Y))
					{
						select_next_dlc();
					}
                }
                else if (spriteset.banners_visible) {
                    spriteset.hide_banners();
                }
			}
			if (InputManager.touch_interaction_ui)
			{
				update_mouse_touch_movement();
				if (InputManager.has_touches)
				{
					// Only the release of a tracked touch counts. A release of the first touch
					// over another scene rectangle, such as the banners, is ignored.
					if (InputManager.touch_release_left(out releasedTouch))
					{
						if(first_touches.Count == 0) return; // come se non ci fosse il touch di release
						foreach (var first_touch in first_touches)
						{
							if(first_touch.Id == releasedTouch.Id && !click_outside_rect(first_touch.Position))
								return; // se il release era su un other rectangle esco
						}
						var releasePosition = releasedTouch.Position;
						PELRILOR.Windows.Control.last_finalized_forced = true;

						update_sequence_touch_on_version_sprite(releasePosition);

						// An outside click counts only when a popup window is up, direct touch
						// interaction is on, and the release is strictly inside the render area.
						if (click_outside_rect(releasePosition))
						{
							if (there_is_active_window && InputManager.direct_mouse_touch_interaction
								&& releasePosition.X > 0 && releasePosition.Y >0
								&& releasePosition.X < GraphicSettings.render_width && releasePosition.Y < GraphicSettings.render_height)
							{
								clicked_outside_window = true;
								InputManager.sleep(player_index, 20);
								return;
							}
						}
					}
					else if (touch_on_version > 0)
					{

						if (counter_activate_debug == 0)
						{
							touch_on_version = 0;
							counter_activate_debug = max_counter_activate_debug;
						}
						else
						{
							counter_activate_debug--;
						}
					}
				}
			}
		}

		private void command_load_ddws()
		{
			SceneManager.stack_scene(new Scene_Load(DDWS_FILE_PRESENT));
		}

		/// <summary>
		/// Keeps old_touches as the latest copy of each live touch and first_touches as the newest
		/// press. An outside click or no touches clears both lists.
		/// </summary>
		protected override void update_mouse_touch_movement()
		{
			if (clicked_outside_window)
			{
				first_touches.Clear();
				old_touches.Clear();
				return;
			}
			if (InputManager.game_space_touches.Count() == 0)
			{
				first_touches.Clear();
				old_touches.Clear();
				return;
			}
			foreach (var touch in InputManager.game_space_touches)
			{
				if (touch.State != TouchLocationState.Invalid)
				{
					//controllo se l'ho già salvato come tocco nuovo come prima cosa
					for (var i = 0; i < old_touches.Count; i++) // salvati
					{
						var otherTouch = old_touches[i];
						if (otherTouch.Id == touch.Id)
						{
							// On release, a visible join sprite whose rectangle contains the point
							// opens the invite address. The entry is removed and i is stepped back
							// so that the next entry is not skipped.
							if (touch.State == TouchLocationState.Released)
							{
								if (  join_discord_sprite != null
									&& join_discord_sprite.visible
									&&join_discord_rectangle.Contains (touch.Position) ){
									var url = @"https://discord.gg/INVITE_CODE";
									GameServices.open_http(url);
								}
								old_touches.Remove(otherTouch);
								i--;
							}
							else if (otherTouch.Position != touch.Position)//sto guardando un tocco esistente
							{
								old_touches.Remove(otherTouch);
								old_touches.Add(touch);
							}
						}
					}
					// A new press resets first_touches to just this touch.
					if (touch.State == TouchLocationState.Pressed)
					{
						old_touches.Add(touch);
						first_touches.Clear();
						first_touches.Add(touch);
					}
				}
			}
		}

		/// <summary>
		/// Refused while the player selection window is visible but inactive. The new index must be
		/// valid in both dlc_to_show and banner_sprites, and banner_clicked then reuses any open
		/// popup, so the content changes in place.
		/// </summary>
		private void select_prev_dlc()
		{
			if (select_player_popup_window != null && select_player_popup_window.visible && !select_player_popup_window.active)
			{
				return;
			}
			spriteset.active_dlc_index = spriteset.previous_dlc_index();
			if (spriteset.dlc_to_show.Count > 0 && spriteset.banner_sprites.Count > 0)
				banner_clicked(spriteset.dlc_to_show[spriteset.active_dlc_index], spriteset.banner_sprites[spriteset.active_dlc_index]);
		}
		private void select_next_dlc()
		{
			if (select_player_popup_window != null && select_player_popup_window.visible && !select_player_popup_window.active)
			{
				return;
			}
			spriteset.active_dlc_index = spriteset.next_dlc_index();
			if (spriteset.dlc_to_show.Count > 0 && spriteset.banner_sprites.Count > 0)
				banner_clicked(spriteset.dlc_to_show[spriteset.active_dlc_index], spriteset.banner_sprites[spriteset.active_dlc_index]);
		}

		/// <summary>
		/// Five taps inside raise the count from 0 to 5, and the sixth toggles debug mode and
		/// resets the count; any tap outside resets it.
		/// </summary>
		private void update_sequence_touch_on_version_sprite(Vector2 touchPos)
		{
			if (rectangle_version_sprite != null && rectangle_version_sprite.contains(touchPos))
			{
				if(touch_on_version >= touch_needed_to_activate_debug)
				{
					activate_deactivate_debug_mode(-1, -1);
					touch_on_version = 0;
				}
				else
				{
					touch_on_version++;
				}
			}
			else
			{
				touch_on_version = 0;
			}
		}

		/// <summary>
		/// Returns one rectangle bounding all banners, in buffer space, or an empty list when there
		/// are none. Banners spanning (100, 50)–(300, 150) and (100, 170)–(300, 270) give Rect(100,
		/// 50, 200, 220) before transforming.
		/// </summary>
		protected override List<Rectangle> other_rectangles_scene
		{
			get
			{
				List<Rectangle> result = new List<Rectangle>();
                if (spriteset.banner_sprites.Count == 0) return result;
				int minx = spriteset.banner_sprites.Min(x => x.left);
				int maxx = spriteset.banner_sprites.Max(x => x.right);
				int miny = spriteset.banner_sprites.Min(x => x.top);
				int maxy = spriteset.banner_sprites.Max(x => x.bottom);
				var r = new Rect(minx, miny, maxx-minx, maxy-miny);
				r.transform(Graphics.BackViewportToBufferSpaceTransform);
				result.Add(r._xna_rectangle);
				return result;
			}
		}

		/// <summary>
		/// The first window that exists in this order defines the scene rectangle used for
		/// outside-click tests; with none, it is an empty Rectangle.
		/// </summary>
		protected override Rectangle rectangle_scene
		{
			get
			{
				if (popup_dlc_window != null)
					return popup_dlc_window.rectangle;
				if (options_window != null)
					return options_window.rectangle;
				if (select_player_popup_window != null && select_player_popup_window.new_game_window != null)
					return select_player_popup_window.new_game_window.rectangle;
				if (select_player_popup_window != null)
					return select_player_popup_window.rectangle;
				if (bookmark_select_win != null)
					return bookmark_select_win.rectangle;
				if (command_window != null)
					return command_window.rectangle;
				return new Rectangle();
			} 
		}



		/// <summary>
		/// Tries a combined load first. A DLC mismatch or a broken archive shows a message,
		/// rebuilds the menu and stays on the title. Any other error falls back to loading the
		/// player, then the world. A missing world means new players and a new world are created.
		/// The island set, map, scene change and post-load steps follow.
		/// </summary>
		void do_play(int day_to_play, string filename_to_play)
		{
			MyDebug.WriteLine($"do_play({day_to_play},{filename_to_play})", MyDebug.LogFlags.General);
			BGM.last = null;// record bgm reset
			BGS.last = null; //record bgs reset
			ApplicationSettings.is_editor = false;
            GameLogic.ClearPreconfCache();
			DataManager.setup_all_items();
			bool player_loaded = false;
			bool world_loaded = false;
			var outcome = DataManager.try_load_day_from_file(GameLogic.playerInfo, day_to_play, filename_to_play);
			if (outcome == LoadFileError.None)
			{
				world_loaded = true;
				player_loaded = true;
			} else {
				if (outcome == LoadFileError.InvalidDlcConfiguration)
				{
					MyDebug.WriteLine($"error: try_load_day_from_file {outcome}", MyDebug.LogFlags.General);

					// Lists the gameplay names of the offending DLCs joined by ", ".
					var dlcs = (List<DLC>)DataManager.error_extra;
					string dlcs_display = string.Join(", ", dlcs.Select(x => DlcData.data[x].gameplay_name));
					MessageManager.create(0, string.Format(DataBase.system.terms.commands["title_savefile_dlcinvalid_f"].name, dlcs_display), false);
					create_command_window();
					try
					{
						spriteset?.Setup_Scene1();
					} catch { }
					Sound.play_buzzer();
					return;
				}
				else if (outcome == LoadFileError.ExceptionWhileOpeningZip)
				{
					MyDebug.WriteLine($"error: try_load_day_from_file {outcome}", MyDebug.LogFlags.General);
					MessageManager.create(0, DataBase.system.terms.commands["title_savefile_corrupted"].name, false);
					create_command_window();
					try
					{
						spriteset?.Setup_Scene1();
					} catch { }
					Sound.play_buzzer();
					return;
				}
				else
				{
					// The world is loaded only after a successful player load.
					player_loaded = DataManager.load_player(GameLogic.playerInfo, day_to_play, filename_to_play);
					if (player_loaded)
						world_loaded = DataManager.load_world(GameLogic.playerInfo, day_to_play, filename_to_play);
                }
            }

			if (!world_loaded)
			{
				DataManager.setup_new_players();
				DataManager.setup_new_world();
            }
			
			var oldIslandSet = DataBase.island_set;
			// An island_id of 0 leaves the island set unchanged, and active islands are refreshed
			// only when the set changed.
			if (GameLogic.island.island_id != 0) GameLogic.set_island_set(DataBase.world.islands[GameLogic.island.island_id].island_set);
			if (oldIslandSet != DataBase.island_set)
			{
				GameLogic.world.refresh_active_islands();
			}

			// Measured before refresh_player_count: one saved player with two connected inputs
			// makes this true, so a common event is reserved for the last player's index.
			var should_run_common_event_jump_to_world_map = GameLogic.players.Count() < InputManager.PlayerCount;
			if (player_loaded)
			{
				DataManager.refresh_player_count();
			}
			if (world_loaded)
			{
                GameLogic.temp = new Game_Temp();
				DataManager.configure_map_after_loading();
			}

			DataManager.perform_final_operations(!world_loaded);
			// Only a full load plays the load sound and repeats the last quest message; anything
			// else applies the starting point, using the bookmark when one was chosen.
			if (world_loaded & player_loaded)
			{
				Sound.play_load();
				MessageManager.create_last_quest_message();
			}
			else //Inizio di una nuova partita
			{
				DataManager.ApplyStartingPoint(overridden_bookmark_id);
			}

			LocString.lang = GameLogic.options.active_language_id;
			
			if (!ReplayManager.AttractModeRunning) {
				fadeout_all();
			}

			// A newly created world needs its map built before the scene change.
			if (!world_loaded) { 
				GameLogic.map.map = GameLogic.island.setup_map(GameLogic.map.map_id);
			}
			GameLogic.on_after_load_map();
			SceneManager.SetGamePlayResolution(-1);
			SceneManager.change_scene(new Scene_Map());
			GameLogic.screen.on_after_load();
			GameLogic.island.apply_graphic_configurations(true);
			if (should_run_common_event_jump_to_world_map)
			{
				int player_index = 0;
				var player = GameLogic.players.LastOrDefault();
				if (player != null) player_index = player.player_index;
                GameLogic.temp.reserve_common_event(player_index, 502, 0); //launch "continue" common event...
			}
		}

		/// <summary>
		/// Leaves out the command window and credits, so a click outside on the bare title menu
		/// never counts as a cancel.
		/// </summary>
		private bool there_is_active_window
		{
			get
			{
				return options_window != null || select_player_popup_window != null || bookmark_select_win != null || popup_dlc_window != null;
			}
		}

	}
}
