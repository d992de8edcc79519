/*
 * Runs the first scene of the game: it steps through a startup procedure one step per frame,
 * showing each step's status text over the title logo, and then changes to the title scene. The
 * startup steps are written as an iterator. Each step yields a status string while it waits on
 * sign-in, a low-disk-space dialog, cloud save metadata, and (once per process) permissions,
 * queued messages and the license check. update calls update_startup every frame until the
 * iterator ends, then waits for AchievementInit to report ready and for any screen transition or
 * fade to finish.
 */
using System;
using System.Collections.Generic;

using PELRILOR.Base;

using System.Threading.Tasks;

using PELRILOR.Drawing;
using PELRILOR.Rpg;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.SpriteSet;
using PELRILOR.Sprites;
using PELRILOR.Windows;

namespace PELRILOR.Scene
{
	public class Scene_PreLoading : Scene_MenuBase
	{
		/// <summary>
		/// Called once at the start of the startup procedure and then polled every frame by update;
		/// the scene does not leave until it returns true. When null, both uses are skipped.
		/// </summary>
		public static Func<bool> AchievementInit;
		/// <summary>
		/// Advanced one step per frame by update_startup and set to null once exhausted, so the
		/// procedure runs at most once per scene instance.
		/// </summary>
		IEnumerator<string> startup_procedure;
		/// <summary>
		/// Static, so the permission and license stage runs only for the first instance of this
		/// scene; later instances skip it.
		/// </summary>
		static bool one_shot_startup_procedure_completed;
		/// <summary>
		/// Set by onCloudMetadataReceived, the callback handed to the cloud metadata request that
		/// is started on a separate task.
		/// </summary>
		bool cloud_metadata_received;

		public Scene_PreLoading(bool resize = false) : base()
		{
			MyActivity = Microsoft.Xna.Framework.Game.Activity as DoomAndDestiny3.DND_Activity;
			startup_procedure = android_pre_loading_procedure().GetEnumerator();
			DebugRpg.reproduction_speed = 0;

			// The shared text palette is built only once. Each of the 32 colours is sampled from
			// the window skin on a 4-pixel grid, 8 per row, and scaled to 66%. For example, i = 10
			// reads pixel (8, 100).
			if (PELRILOR.Base.Color.textColors == null)
			{
				PELRILOR.Base.Color.textColors = new Base.Color[32];
				var cache = PELRILOR.Drawing.GraphicCache.system("gui_window_editor");
				for (var i = 0; i < 32; ++i)
				{
					PELRILOR.Base.Color.textColors[i] = new Base.Color(cache.get_pixel(i % 8 * 4, 96 + i / 8 * 4).ToVector4() * 0.66f);
				}
			}
			initialize();
		}

		void initialize()
		{
		}

		public IEnumerable<string> android_pre_loading_procedure()
		{
			// initialize achievement services
			if (AchievementInit != null)
				AchievementInit();

			// Fails on the first step, before any status is shown, if no service provider has been
			// set.
			if (GameLogic.serviceprovider == null)
				throw new NullReferenceException("GameLogic.serviceprovider");
			while (GameLogic.serviceprovider.IsConnecting)
				yield return "signing in progress";
			while (true)
			{
				// Integer division gives whole decimal megabytes. With 320 MB free, the dialog
				// reports 180, the shortfall to 500.
				var mb_remaining = Android.OS.Environment.DataDirectory.UsableSpace / 1000000;
				if (mb_remaining >= 500)
					break;

				// Choosing settings only ends the wait, so the loop checks the free space again.
				// Choosing continue also sets ignora, which leaves the loop even if space is still
				// low.
				bool completato = false, ignora = false;
				MessageManager.create_with_choices(0, string.Format(Vocab.get("disk_space_low"), 500 - mb_remaining),
					new string[] { Vocab.get("disk_space_settings"), Vocab.get("disk_space_continue") }, new Action[] {
					() => {
						DoomAndDestiny3.GamePlatform.StartAndroidStorageSettings();
						completato = true;
					},
					() => {
						ignora = true;
						completato = true;
					}
				}, MessageCancelType.Disallow, false);
				// The dialog answers through the lambdas above, so the procedure keeps yielding
				// frames until one of them runs.
				while (!completato)
					yield return "disk full";
				if (ignora)
					break;
			}
			// check save metadata cloud
			Task.Factory.StartNew(() => GameLogic.serviceprovider.GetCloudSaveMetadata(onCloudMetadataReceived, true));
			// Shows the provider's own status text while it is available, otherwise a generic
			// waiting message.
			while (!cloud_metadata_received)
			{
				var st = GameLogic.serviceprovider.status_string();
				if (st != null)
					yield return st;
				else
					yield return "waiting cloud metadata";
			}
			if (!one_shot_startup_procedure_completed)
			{
				// check android permissions
				if (MyActivity == null)
					throw new NullReferenceException("MyActivity");
				while (MyActivity.isRequestingPermissions)
					yield return "requesting permissions";
				// Queued or visible messages must be dismissed before the license check starts.
				while (message_busy)
					yield return "showing message";
				while (!checkLicense())
					yield return "waiting license";
			}
			one_shot_startup_procedure_completed = true;
		}
		/// <summary>
		/// &amp;&amp; binds tighter than ||, so this is true when the message window exists and is
		/// visible, or when any message is still queued.
		/// </summary>
		public bool message_busy
		{ get { return MessageManager.window != null && MessageManager.window.visible || MessageManager.messageQueueSize > 0; } }
		void onCloudMetadataReceived() { cloud_metadata_received = true; }
		/// <summary>
		/// Player objects, language, input, font and resolution are set before base.start, so the
		/// base setup sees these values; the scene manager is cleared afterwards.
		/// </summary>
		internal override void start()
		{
			DataManager.reset_player_objects();
			LocString.lang = GameLogic.options.active_language_id;

			InputManager.reset();
			ApplicationSettings.is_editor = false;

			Font.default_name = DataBase.system.get_default_game_font_name();
			SceneManager.SetGamePlayResolution(0);

			base.start();
			SceneManager.clear();
		}
		internal override int transition_speed
		{ get { return 20; } }
		internal override void terminate()
		{
			base.terminate();
			// Keeps a snapshot of the last frame for the next scene to use as a background, unless
			// this scene was marked invalid.
			if (!invalid)
				SceneManager.snapshot_for_background();
		}
		internal override void create_background()
		{
			background_sprite = new Sprite_Base();
			background_sprite.bitmap = GraphicCache.picture("TitleLogo");
			// Scales uniformly to fill the render height. A 540-pixel-high logo on a 1080-pixel
			// render height gets a zoom of 2.
			background_sprite.zoom_x = background_sprite.zoom_y = (float)GraphicSettings.render_height / (float)background_sprite.bitmap.height;
			center_sprite(background_sprite);

			version_sprite = Sprite.Create_Label(null, DataBase.ApplicationFullVersionText, new PELRILOR.Base.Color(0f, 0f, 0f, 0f), true);
			version_sprite.ox = 0;
			// With the origin at the label's bottom-left corner and y at the render height, the
			// version text sits on the bottom edge, 6 pixels from the left.
			version_sprite.oy = version_sprite.height;
			version_sprite.x = 6;
			version_sprite.y = GraphicSettings.render_height;
			version_sprite.viewport = null;
			status_sprite = Sprite.Create_Label(null, 512, new PELRILOR.Base.Color(0f, 0f, 0f, 0f), true);
			status_sprite.bitmap.rt_pool_disabled = true;
			// Pivot at the top centre, centred horizontally; y is then set so the status line sits
			// 48 pixels above the bottom.
			status_sprite.ox = status_sprite.width / 2;
			status_sprite.oy = 0;
			status_sprite.center();
			status_sprite.y = GraphicSettings.render_height - 48;
			status_sprite.viewport = null;
		}
		public override void dispose_background()
		{
			// Each bitmap is disposed with its sprite, and each sprite is checked for null, so
			// this is harmless if the background was never created.
			if (background_sprite != null)
			{
				background_sprite.bitmap.dispose();
				background_sprite.dispose();
			}
			if (version_sprite != null)
			{
				version_sprite.bitmap.dispose();
				version_sprite.dispose();
			}
			if (status_sprite != null)
			{
				status_sprite.bitmap.dispose();
				status_sprite.dispose();
			}
		}
		public void center_sprite(Sprite sprite)
		{
			// Puts the pivot at the bitmap centre and the sprite at the render centre, using
			// integer halves.
			sprite.ox = sprite.bitmap.width / 2;
			sprite.oy = sprite.bitmap.height / 2;
			sprite.x = GraphicSettings.render_width / 2;
			sprite.y = GraphicSettings.render_height / 2;
		}
		protected override IEnumerable<Window_Base> get_all_windows()
		{
			foreach (var w in base.get_all_windows())
				yield return w;
		}
		protected override void clear_all_windows()
		{
			base.clear_all_windows();
		}

		Sprite version_sprite, status_sprite;
		internal override void update()
		{
			base.update();
			if (!update_startup())
				return;
			if (AchievementInit != null && !AchievementInit())
				return;

			// The scene change waits until no transition or fade is running. If the screen is
			// still lit, a fade-out is started in the same frame the title scene is requested.
			if (!Graphics.IsTransitioning && !Graphics.IsFadingIn && !Graphics.IsFadingOut)
			{
				if (Graphics.brightness > 0)
					Graphics.fadeout(20);

				SceneManager.change_scene(new Scene_Title());
			}
		}
		/// <summary>
		/// Returns true only once the procedure has ended and contentDownload reports done. Until
		/// then each call advances one step, draws that step's status into the status sprite (if it
		/// exists), logs it and returns false.
		/// </summary>
		bool update_startup()
		{
			if (startup_procedure != null)
			{
				if (startup_procedure.MoveNext())
				{
					var status = startup_procedure.Current;
					if (status_sprite != null)
					{
						status_sprite.bitmap.clear();
						status_sprite.bitmap.draw_text(status_sprite.bitmap.rect, status, 1);
					}
					MyDebug.WriteLine(status);
					return false;
				}
				startup_procedure = null;
			}
			if (!contentDownload())
				return false;
			return true;
		}

		DoomAndDestiny3.DND_Activity MyActivity;
		bool contentDownload()
		{
			return true;
		}
		public void close_download_window()
		{
		}

		bool licenseCheckStarted = false;
		int licenseSleepCounter = 60;
		private Boolean checkLicense()
		{
			return true;
		}
		protected override bool can_sleep
		{ get { return false; } }
	}
}
