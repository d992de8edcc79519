/*
 * Runs the game on the XNA/MonoGame Game loop as a small state machine. Update moves it from Begin
 * through LoadingDb, where the database loader is stepped once per frame, and FirstFrame, into a
 * cycle in which Update sets Draw and Draw sets Update again. Until the data is loaded, Draw shows
 * only a scaled title logo. A window resize is not applied at once: it starts a frame countdown
 * that passes through the Resizing and Resuming states. Dispose and OnDeactivated wait while a
 * frame is in Drawing before they tear down or pause. View_Manager adds three debug overlays that
 * are updated and drawn each frame and switched on with Ctrl hotkeys.
 */
using PELRILOR;
using System;
using System.Collections.Generic;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Base.Performance;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Input;
using PELRILOR.Rpg;
using PELRILOR.Scene;
using PELRILOR.Sprites;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Color = Microsoft.Xna.Framework.Color;

namespace DoomAndDestiny3
{
	public class DoomAndDestiny3Game : Game
	{
#pragma warning disable 0162
		/// <summary>
		/// Set in the constructor; AchievementInit uses it to create the achievement provider.
		/// </summary>
		public static DoomAndDestiny3Game Instance;
		public const String gameName = "Doom and Destiny Worlds Dev";


        #region Fields

		readonly internal GraphicsDeviceManager graphics;
		internal SpriteBatch spriteBatch;
        internal HbContentManager ContentAudio ;

		/// <summary>
		/// Frames left before a pending size change is applied; HandleSizeChanged sets it to 10,
		/// UpdateResizing counts it down and GameState_Update checks it.
		/// </summary>
		int resizing_timer = 0;

		internal static Boolean restart_on_exit = false;

        #endregion

		private Bitmap title_logo;
		private Boolean active = false;

        /// <summary>
        /// The order of the members matters: OnActivated and OnDeactivated test state &gt;= Update,
        /// so Update through Resizing count as running, while Begin, LoadingDb, FirstFrame and
        /// Resuming do not.
        /// </summary>
        enum GameState
        {
          Begin, LoadingDb, FirstFrame,  Resuming, Update, Paused, Draw, Drawing, Exit, Resizing
        }

        GameState state = GameState.Begin;

		public DoomAndDestiny3Game()
		{
			Instance = this;
			EventCommand.Initalize();

            
			MyDebug.WriteLine("-----------------------------------", MyDebug.LogFlags.General);
			MyDebug.WriteLine("thread id "+TaskSupport.CurrentId.ToString() , MyDebug.LogFlags.General);
            MyDebug.WriteLine(String.Format("{0} starting, V: {1}.{2}.{3}", gameName, ApplicationSettings.maj_version,DataBase.version, ApplicationSettings.svn_version) , MyDebug.LogFlags.General);

			// GamePlatform must already be initialized before the game object is constructed.
			if (!GamePlatform.Initialized)
			{
				throw new InvalidOperationException();
			}

			// The preloading scene gets this as a callback it can poll until it returns true.
			Scene_PreLoading.AchievementInit = AchievementInit;

			GamePlatform.game_instance = this;
			graphics = new GraphicsDeviceManager(this);




			writeScreenState("StartCtor");

			Services.AddService(typeof(GraphicsDeviceManager), graphics);

			graphics.SupportedOrientations = DisplayOrientation.Portrait | DisplayOrientation.LandscapeLeft | DisplayOrientation.LandscapeRight;

			graphics.SynchronizeWithVerticalRetrace = GraphicSettings.VSync;
			Content.RootDirectory = "Content";
			graphics.IsFullScreen = true;
			GraphicSettings.window_width = Window.ClientBounds.Width;
			GraphicSettings.window_height = Window.ClientBounds.Height;

            GamePlatform.CreateServiceProvider(this);

		

            Graphics.fullscreen = graphics.IsFullScreen;



			writeScreenState("EndCtor");

		}



        private void writeScreenState(String v)
        {
            MyDebug.WriteLine("------------------------------", MyDebug.LogFlags.General);
            MyDebug.WriteLine("%---" + v + "---%", MyDebug.LogFlags.General);
            MyDebug.WriteLine(String.Format("PreferredBBS:{0},{1}", graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight), MyDebug.LogFlags.General);

            if (graphics.GraphicsDevice != null)
            {
                MyDebug.WriteLine(String.Format("PresParsBBS:{0},{1}", graphics.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                                                       graphics.GraphicsDevice.PresentationParameters.BackBufferHeight)
                                  , MyDebug.LogFlags.General);
            }
            MyDebug.WriteLine(String.Format("WindowClientBS:{0},{1}", Window.ClientBounds.Width, Window.ClientBounds.Height), MyDebug.LogFlags.General);
            MyDebug.WriteLine("%---" + v + "---%", MyDebug.LogFlags.General);
        }

        /// <summary>
        /// Creates the provider on the first call, then reports false while a connection is pending
        /// or has just been started, and true once connected or after too many failed attempts, so
        /// the caller keeps polling.
        /// </summary>
        private static Boolean AchievementInit()
		{
			MyDebug.WriteLine("Game AchievementInit started", MyDebug.LogFlags.General);
			if (GamePlatform.AchievementProvider == null)
			{
				GamePlatform.InitializeAchievements(Instance);
			}

			if (!GamePlatform.AchievementProvider.Connected)
			{
				if (GamePlatform.AchievementProvider.Connecting)
				{
					return false;
				}
				if (GamePlatform.AchievementProvider.TooManyFailedConnectionAttempts)
				{
					// mark the connection as succeeded.
					return true;
				}
				GamePlatform.AchievementProvider.Connect();
				return false;
			}
			return true;
		}

		private void TouchPanel_mouseSleepChanged(Boolean obj)
		{
			IsMouseVisible = !obj;

		}



		/// <summary>
		/// base.Initialize runs LoadContent, so spriteBatch exists before View_Manager.Initialize
		/// receives it.
		/// </summary>
		protected override void Initialize()
		{
			writeScreenState("StartInit");
			InputManager.add_virtualgamepad_lock(InputManager.SCENE_LOCK);
			InputManager.disablePause();

          

			base.Initialize();

            // The remainder of the division by Int32.MaxValue is below Int32.MaxValue, so the cast
            // keeps it intact; GM and ReplayManager get the same seed.
            Int32 seed = unchecked((Int32)(DateTime.Now.Ticks % Int32.MaxValue));
			GM.init(seed);
			InputManager.init(this);
			TaskSupport.initialize();
			Platform.Initialize(gameName, graphics, this);
			Graphics.pre_init(this, GraphicsDevice, graphics, InputManager.testing_touch, on_graphics_resolution_changed);
			
			// Must run before GraphicCache.init and Sound.init, which take these managers.
			InitilizeContentManagers();

            String ddb;
            // Leaves ddb null when the startup options have no "ddb" entry.
            ApplicationSettings.startup_options.TryGetValue("ddb", out ddb);
			ReplayManager.init(seed, ddb);

			GraphicCache.init(Content);
			CommandList.Setup();
			View_Manager.Initialize(spriteBatch);

			Sound.init(ContentAudio);

			GlobalTimers.Initialize();

			InitDraw();

			WindowSettings settings = null;
			Game.licenseErrorShown = false;
			Graphics.CalculateSize(Window, GraphicsDevice, settings);

			Components.Add(GraphicSettings.BenchmarkComponent = new Bench_Component(this));

			finishInitialization();

			writeScreenState("EndInit");

		}

		private void finishInitialization()
		{
			// HandleSizeChanged is called directly at the end of this method while state is still
			// Begin, so the size is applied at once instead of through the countdown.
			Graphics.window = Window;
			Graphics.init();
			Window.RequestSaveBeforeExit += SceneManager.OnQuitOperationStarted;
			
			Window.ClientSizeChanged += HandleSizeChanged;

			HandleSizeChanged(null, null);
		}

		

		private void on_graphics_resolution_changed()
		{
            
			InputManager.CreateTouchRectanglesAndPauseButton();
		}

		/// <summary>
		/// Graphics and audio get separate managers on the same root, so each can be unloaded and
		/// disposed on its own.
		/// </summary>
		private void  InitilizeContentManagers()
		{
			this.Content = new HbContentManager(Services, "Content", ApplicationSettings.GetFileManagerFor(FileUsageContext.Content));
            ContentAudio = new HbContentManager(Services, "Content", ApplicationSettings.GetFileManagerFor(FileUsageContext.Content));
		}



		/// <summary>
		/// In Begin the size is applied at once. In Update or Draw, content is marked lost and a
		/// 10-frame countdown starts; state becomes Resizing only if the scene is safe for resume,
		/// otherwise GameState_Update switches later. Any other state ignores the event.
		/// </summary>
		public void HandleSizeChanged(Object sender, EventArgs e)
		{

            // Size events are skipped while GameLogic.temp asks for it.
            if (PELRILOR.Game.GameLogic.temp != null && PELRILOR.Game.GameLogic.temp.bypass_size_changed)
                return; // drawing stuff... nothing happened just ignore.
            if (state == GameState.Begin)
            {
                MyDebug.WriteLine("APPLY SIZE BEGIN", MyDebug.LogFlags.General);
                Apply_Size();
            }
            else if (state == GameState.Update || state == GameState.Draw)
            {
                MyDebug.WriteLine("RESIZING TIMER 10", MyDebug.LogFlags.General);
                GraphicSettings.content_was_lost = true;
                resizing_timer = 10;
                if (SceneManager.is_safe_for_resume)
                    state = GameState.Resizing;
                InputManager.sleep(0, 10);
            }
		}

		/// <summary>
		/// Runs once per Update frame in Resizing. With the timer at 10 it applies the size on the
		/// tenth frame, pauses the scene and moves to Resuming, so the following frame calls
		/// SceneManager.resume.
		/// </summary>
		private void UpdateResizing()
		{
			resizing_timer--;
			if (resizing_timer <= 0)
			{
                MyDebug.WriteLine("APPLY SIZE UpdateResizing", MyDebug.LogFlags.General);
				Apply_Size();
				SceneManager.pause();
                MyDebug.WriteLine("Resizing...", MyDebug.LogFlags.General);
                state = GameState.Resuming;

			}
		}

		/// <summary>
		/// Apart from logging the sizes involved, it only finalizes the graphics setup and rebuilds
		/// the touch rectangles and pause button.
		/// </summary>
		private void Apply_Size()
		{
            
            MyDebug.WriteLine("begin apply size", MyDebug.LogFlags.General);
			
			
			Graphics.finalize_init();
             MyDebug.WriteLine(String.Format("Preferred: {0} X {1}", graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight), MyDebug.LogFlags.General);
            MyDebug.WriteLine(String.Format("Window.ClientBounds: {0} X {1}", Window.ClientBounds.Width, Window.ClientBounds.Height), MyDebug.LogFlags.General);
			MyDebug.WriteLine(String.Format("Graphics: {0} X {1}", Graphics.width, Graphics.height), MyDebug.LogFlags.General);
			MyDebug.WriteLine(String.Format("Presentation parameters:{0} X {1}", GraphicsDevice.PresentationParameters.BackBufferWidth, GraphicsDevice.PresentationParameters.BackBufferHeight), MyDebug.LogFlags.General);
			MyDebug.WriteLine(String.Format("Render size: {0} X {1}", GraphicSettings.render_width, GraphicSettings.render_height), MyDebug.LogFlags.General);
			MyDebug.WriteLine(String.Format("Window: {0} X {1}", GraphicSettings.window_width, GraphicSettings.window_height), MyDebug.LogFlags.General);

			InputManager.CreateTouchRectanglesAndPauseButton();
		}

		protected override void LoadContent()
		{
            spriteBatch = new SpriteBatch(GraphicsDevice);
            Graphics.SpriteBatch = spriteBatch;
		}

		protected override void UnloadContent()
		{
		}

		/// <summary>
		/// Autosaves first, then sleeps 1 ms at a time while Draw is mid-frame, so that nothing
		/// below is destroyed during rendering; setting Exit afterwards stops later Draw calls from
		/// rendering.
		/// </summary>
		protected override void Dispose(Boolean disposing)
		{
			SceneManager.autosave_from_lifecycle(true);
			
			// We need to ensure resources are cleaned up
			while (state == GameState.Drawing) {
				TaskSupport.Sleep(1);
			}

			state = GameState.Exit;

			SceneManager.destroy(); // just in case
			Graphics.Destroy();
			GameLogic.destroy();
			DataBase.destroy();
			DataManager.destroy();
			GameCache.Clear();
			DataCache.Clear();
			GraphicCache.destroy();
			Font.ClearCache();

            
            if (Content != null)
            {
                Content.Unload();
                Content.Dispose();
            }

            if (ContentAudio != null)
            {
                ContentAudio.Unload();
                ContentAudio.Dispose();
                ContentAudio = null;
            }
			Sprite.ClearPool();
			Game_Event.ClearPool();
			Sprite_Character.ClearPool();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Audio is stopped and the render target unbound before the base handler; the platform is
		/// shut down last.
		/// </summary>
		protected override void OnExiting(Object sender, ExitingEventArgs args)
		{
			Sound.Stop_audio();
			Graphics.SetRenderTarget(null);
			MyDebug.OnExiting();
			base.OnExiting(sender, args);
			GamePlatform.Shutdown();
		}

		/// <summary>
		/// The post-scaling callback draws the input overlay after scaling; the resize callback
		/// copies the window-to-game transform into InputManager so pointer positions map onto the
		/// game view.
		/// </summary>
		protected void InitDraw()
		{
			Graphics.postScalingDraw = post_scaling_draw;
			Graphics.ScreenResized = GraphicScreenResized;
		}

        void post_scaling_draw(SpriteBatch sb)
        {
            InputManager.draw(sb);
        }

		void GraphicScreenResized()
		{
			InputManager.window_to_game_transform = Graphics.window_to_game_transform;
		}


		/// <summary>
		/// An inactive window still gets the logo, if it and the sprite batch exist, with any
		/// exception logged; then it gets the debug text. Active frames render only in the loading
		/// states (logo) or in Draw.
		/// </summary>
		protected override void Draw(GameTime gameTime)
		{
			if (!IsActive)
			{
				// we must paint our logo or else it can take time
				// and the system give us a black screen.
                try
                {
                    if (spriteBatch != null && title_logo != null)
                    {
                        DrawFirstFrame();
                    }
                }
                catch (Exception e)
                {
                    MyDebug.WriteLine(e);
                }
				base.Draw(gameTime);
				draw_screen_buffer();
				return;
			}

			switch (state)
			{
                  case GameState.Begin:
                    case GameState.LoadingDb:
                    case GameState.FirstFrame:
                        DrawFirstFrame();
                        break;
                    case GameState.Draw:
                        // Drawing marks the frame in progress so Dispose and OnDeactivated can
                        // wait; afterwards state returns to Update so the next Update runs game
                        // logic.
                        state = GameState.Drawing;
                        PC.tick("Graphics DRAW");
                        Graphics.Draw();
                        PC.tock("Graphics DRAW");
                        View_Manager.Draw();
                        state = GameState.Update;
                        break;
                    default:
                        MyDebug.WriteLine(String.Format("Skipping Draw : {0}", state), MyDebug.LogFlags.General);
                        break;

			}

			// Binds the back buffer again so base.Draw and the debug text are not drawn into an
			// off-screen target.
			Graphics.SetRenderTarget(null);
			base.Draw(gameTime);
			draw_screen_buffer();
		}

		/// <summary>
		/// Each line of debug text is drawn twice: first in black offset one pixel down and right
		/// as a shadow, then in white. Lines start at y 16 and step 20 pixels, so the third line
		/// sits at y 56. The loop runs over an array taken from the buffer.
		/// </summary>
		private void draw_screen_buffer()
		{


			if (MyDebug.screen_buffer.Count > 0)
			{
                
				// Scale for both position and size; fixed at 1 here.
				float f=1;
                SpriteFont sf = PELRILOR.Drawing.Font.default_spritefont;
                if(sf != null && MyDebug.screen_buffer.Count > 0)
                {
                    spriteBatch.Begin();

                    Int32 line_y = 16;
                    foreach (String str in MyDebug.screen_buffer.ToArray())
                    {
                        spriteBatch.DrawString(sf, str,
                            new Vector2(17,line_y+1)*f,
                            Color.Black, 0, Vector2.Zero, f, SpriteEffects.None, 1f);
                            
                        spriteBatch.DrawString(sf, str,
                            new Vector2(16,line_y)*f,
                            Color.White, 0, Vector2.Zero, f, SpriteEffects.None, 1f);

                        line_y += 20;
                    }

                    spriteBatch.End();
                }
			}
		}
		protected override void EndDraw()
		{
			// Closes the "FRAME" timing that GameState_Update opens.
			PC.tock("FRAME");
			base.EndDraw();
		}
		/// <summary>
		/// Drops the logo reference once the game is running; DrawFirstFrame loads it again from
		/// GraphicCache if it is called later.
		/// </summary>
		private void ClearFirstFrameContent()
        {
            title_logo = null;
        }
        /// <summary>
        /// The logo is scaled so its height fills the back buffer and it is centred. For a
        /// 1920x1080 buffer and an 800x540 logo: scale 2, drawn width 1600, x = (1920-1600)/2 =
        /// 160, y = 0.
        /// </summary>
        private void DrawFirstFrame()
        {
            // Create a full screen sprite
            GraphicsDevice.SetRenderTarget(null as RenderTarget2D);
            GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin();

            if (title_logo == null)
            {
                title_logo = GraphicCache.picture("TitleLogo");
                MyDebug.WriteLine("TitleLogo Loaded", MyDebug.LogFlags.General);
            }

            Int32 ScreenH = GraphicsDevice.PresentationParameters.BackBufferHeight;
            Int32 ScreenW = GraphicsDevice.PresentationParameters.BackBufferWidth;
            Single scale = (float)ScreenH / (float)title_logo.height;

            spriteBatch.Draw(title_logo,
                new Vector2((ScreenW - title_logo.width * scale) / 2.0f, (ScreenH - title_logo.height * scale) / 2.0f), null,
                Color.White, 0, Vector2.Zero, scale, SpriteEffects.None, 0.5f);

            


            spriteBatch.End();
        }

		protected override void OnDeactivated(Object sender, EventArgs args)
		{
			// The active flag ignores repeated deactivations.
			if (!active) return;
			active = false;
			MyDebug.LogMessage("--DEACTIVATED--");
			InputManager.Active = false;

			if (state >= GameState.Update)
			{
				// While a frame is in Drawing it waits, with sleeps of 1 up to 59 ms (about 1.8 s
				// in all), before pausing the scene.
				for (Int32 i = 1; state == GameState.Drawing && i < 60; ++i)
				{
					MyDebug.LogMessage("** STILL DRAWING **");
					TaskSupport.Sleep(i);
				}
				SceneManager.pause();
			}
			base.OnDeactivated(sender, args);
		}

		protected override void OnActivated(Object sender, EventArgs args)
		{
			// The active flag ignores repeated activations.
			if (active) return;
			active = true;
			MyDebug.LogMessage("++  ACTIVATED  ++");
			InputManager.Active = true;
			// If the device lost its content while the game was running, the next Update resumes
			// the scene.
			if(GraphicsDevice != null && GraphicsDevice.IsContentLost && state >= GameState.Update)
			{
				state = GameState.Resuming;
			}
			base.OnActivated(sender, args);
		}

		/// <summary>
		/// An inactive window only runs base.Update. Otherwise the current state's work runs first,
		/// then task and performance updates run on every frame except when GameState_Update
		/// returns true.
		/// </summary>
		protected override void Update(GameTime gameTime)
		{
			if (!IsActive)
			{
				base.Update(gameTime);
				return;
			}

			switch (state)
			{
				// PostInitialize runs once; the database loader is started and its first step runs
				// in this same frame.
				case GameState.Begin:
                    GamePlatform.PostInitialize();
                    state = GameState.LoadingDb;
                    loadDbAsync();
					break;

                case GameState.LoadingDb:
                    
                        // Advances the loader by one step per frame and logs the string it yields;
                        // the move to FirstFrame depends only on DataManager.initialized, not on
                        // the enumerator ending.
                        if(loadDatabaseProcedure != null)
                            if (loadDatabaseProcedure.MoveNext())
                            {
                                MyDebug.WriteLine(loadDatabaseProcedure.Current, MyDebug.LogFlags.General);
                            }

                        if (DataManager.initialized)
                        {
                            // onto next state
                            loadDatabaseProcedure = null;
                            state = GameState.FirstFrame;
                        }
                    break;

				// Sets up the first running frame, releases the logo and goes straight to Update;
				// this frame draws nothing, since Draw only renders in Draw state.
				case GameState.FirstFrame:
					

                    setup_first_frame();
					ClearFirstFrameContent();
					state = GameState.Update;
					Platform.Update();
					Sound.update();
				
                    
					break;

				case GameState.Update:
					if (GameState_Update())
					{
						base.Update(gameTime);
						return;
					}
					break;
				
				case GameState.Resuming:
					SceneManager.resume();
					state = GameState.Update;
					break;
				case GameState.Resizing:
					UpdateResizing();
					break;
			}
			PC.tick("RUN and PERFORMANCE UPDATE");
			TaskSupport.Update();
			PC.Update();
			PC.tock("RUN and PERFORMANCE UPDATE");

			PC.tick("UPDATE_");
			base.Update(gameTime);
			PC.tock("UPDATE_");
		}

		/// <summary>
		/// Runs one frame of game logic. It returns true only when a pending resize holds the game
		/// in Resizing, so the caller returns early. Otherwise it sets Draw so the next Draw call
		/// renders, or Exit when no scene is left.
		/// </summary>
		private bool GameState_Update()
		{
			// Opened here and closed in EndDraw.
			PC.tick("FRAME");
			GamePlatform.Update();
			if (DlcData.dlcdata_dirty)
			{
				DlcData.Update();
			}

			InputManager.update(true);           
			Platform.Update();
            

			if (resizing_timer > 0)
			{
                // Covers a resize that arrived while the scene was not safe for resume: the switch
                // to Resizing happens on the first frame where it is safe.
                if (state != GameState.Resizing && SceneManager.is_safe_for_resume)
                {
                    state = GameState.Resizing;
                }

                if (state == GameState.Resizing)
                {
                    return true;
                }
			}
            SceneManager.update();
			View_Manager.Update();
			Sound.update();

			// A size change raised during this scene update leaves state at Resizing; returning
			// keeps it from being replaced by Draw.
			if (state == GameState.Resizing) // in isresume or update
				return false;


			if (SceneManager.scene == null)
			{
				state = GameState.Exit;
				Exit();
			}
			else
			{
				state = GameState.Draw;
			}
			return false;
		}

        /// <summary>
        /// The loader's enumerator; null outside LoadingDb.
        /// </summary>
        System.Collections.Generic.IEnumerator<String> loadDatabaseProcedure = null;
        void loadDbAsync()
        {
            loadDatabaseProcedure = DataManager.init().GetEnumerator();
            loadDatabaseProcedure.MoveNext();
        }

		void setup_first_frame()
		{
            MyDebug.WriteLine("setup_first_frame", MyDebug.LogFlags.General);
			SceneManager._xna_game = this;
			DeviceCapabilities.Update();
            
            // The sprite batch comes from LoadContent; without it the first frame cannot be drawn.
            if (spriteBatch == null) throw new NullReferenceException("spriteBatch");
            spriteBatch.Begin();
            // Draws Graphics.mono_t once at the origin before the scene starts.
            spriteBatch.Draw(Graphics.mono_t, Vector2.Zero, Color.White);
			spriteBatch.End();

			
			SceneManager.init_run();

			// Set only after init_run, taken from the loaded database's system data.
			Sound.data_system = PELRILOR.Rpg.DataBase.system;
		}
#pragma warning restore 0162
	}


	/// <summary>
	/// Holds the three debug overlays as static state; the game calls Update and Draw on all three
	/// each frame after the scene.
	/// </summary>
	class View_Manager
	{
		public static View_Debug DebugView;
		public static View_AI AIView;
        public static View_Performance PerformanceView;
		
		private static Boolean enabled = false;

		/// <summary>
		/// Registers the hotkeys and recreates the overlays; if it runs again, the old DebugView is
		/// disposed before it is replaced.
		/// </summary>
		internal static void Initialize(SpriteBatch spriteBatch)
		{
			Enable();
			foreach (HotkeyOperation h in hotkey_enable_views)
			{
				h.SetStatic();
			}
			if (DebugView != null) DebugView.Dispose();
			DebugView = new View_Debug(spriteBatch);
			AIView = new View_AI(spriteBatch);
            PerformanceView = new View_Performance(spriteBatch);
		}
		internal static void Update()
		{
            AIView.Update();
			DebugView.Update();
            PerformanceView.Update();
		}

		internal static void Draw()
		{
            AIView.Draw();
			DebugView.Draw();
            PerformanceView.Draw();
		}

		/// <summary>
		/// Each Enable method calls Disable first, which detaches every "ViewManager" handler, so
		/// the hotkeys stop working until Enable is called again.
		/// </summary>
		private static void EnableDebug()
		{
            MyDebug.WriteLine("debug enabled", MyDebug.LogFlags.General);
			Disable();
			DebugView.Enable();
		}
        private static void EnablePerformances()
        {
            MyDebug.WriteLine("performance enabled", MyDebug.LogFlags.General);
            Disable();
            PerformanceView.Enable();
        }
		private static void EnableAI()
		{
			// The AI overlay cannot be opened while any party is in battle.
			if (GameLogic.parties.Any(x => x != null && x.in_battle))
				return;

            MyDebug.WriteLine("ai enabled", MyDebug.LogFlags.General);
			Disable();
			AIView.Enable();
		}

		private static void Disable()
		{
			if (!enabled) return;
			enabled = false;
			InputManager.DetachAllHandlersFrom("ViewManager");
		}
		/// <summary>
		/// Detaching before adding keeps each hotkey handler registered only once.
		/// </summary>
		internal static void Enable()
		{
			if (enabled) return;
			enabled = true;
			InputManager.DetachAllHandlersFrom("ViewManager");
			foreach (HotkeyOperation h in hotkey_enable_views)
			{
				InputManager.AddHandler(h, "ViewManager");
			}
		}


        /// <summary>
        /// Ctrl+F9 opens the performance overlay, Ctrl+F11 the debug overlay and Ctrl+F10 the AI
        /// overlay, each using the left Control key.
        /// </summary>
        static HotkeyOperation[] hotkey_enable_views = 
        {
            new HotkeyOperation(Keys.LeftControl,Keys.F9,EnablePerformances),
            new HotkeyOperation(Keys.LeftControl,Keys.F11,EnableDebug),
            new HotkeyOperation(Keys.LeftControl,Keys.F10,EnableAI),
        };

	}
}
